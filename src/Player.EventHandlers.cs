/*
 * Declares the delegate signatures Player uses for its change notifications, covering gear,
 * companions, items, quotas, skills, guild, ads and other systems, along with enchanting enums and
 * a material-stack struct. It also holds a coroutine that sends the chosen stage and difficulty to
 * the server. The coroutine drains a choice held in shared fields: the pending stage, difficulty
 * and pending flag are read and cleared on each pass. It keeps sending while a newer choice is
 * waiting and skips any pair the server already holds. After each accepted request it compares the
 * reply's data versions with the last known state version to decide whether a full state refresh
 * is needed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DesignPatterns.Observer;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using GameStruct;

namespace TordeTec {
	//~ 플레이어의 모든 정보를 가지고있는 클래스, 모든시스템이 여기서 파생됨!
	public partial class Player : SingletonObject<Player> {
		#region 이벤트 핸들러 ================================
		// --------------------------------------------------------------
		// 장비착용

		public delegate void EquipmentChangedHandler(GameStruct.EquipmentType type);

		// 장비획득
		public delegate void EquipmentCollectedHandler();

		//장비 착용해제
		public delegate void EquipmentDrawHandler();


		// 장비 개수 변경(양초)
		public delegate void EquipmentCountChangedHandler(GameStruct.EquipmentType type);

		// 장비 강화
		public delegate void EquipmentEnhancementChangedHandler();

		// --------------------------------------------------------------
		//--------------------메인 동료

		// 메인 동료 변경
		public delegate void HeroChangedHandler(GameStruct.CreatureType type);

		// 메인 동료 획득
		public delegate void HeroCollectedHandler();

		// 메인 동료 레벨 변경
		public delegate void HeroLevelChangedHandler();

		// 동료 스킬 레벨업
		public delegate void HeroSkillLevelUpHandler();

		//-------------------------------------------------------------
		//----------------------탈것

		//탈것 레벨 변경,등급업,획득
		public delegate void VehicleChangedHandler();

		//-------------------------------------------------------------
		//------------------------펫

		//펫 변경
		public delegate void PetChangedHandler();

		//---------------------------------------------------------
		//---------------------아이템 입수
		//하드판박이 재화(골드,등등)에 대한 아이템 획득 핸들러
		public delegate void MoneyAcquiredHandler(GameStruct.ItemType type, int dataId = 0);
		//이외 아이템에 대한 아이템 획득 핸들러
		public delegate void ItemAcquisitionHandler(List<GameStruct.RewardData> rewards);
		/// <summary>
		/// Unlike MoneyAcquiredHandler, this carries an amount as a double and a shopPurchase flag.
		/// </summary>
		public delegate void ItemPurchaseHandler(GameStruct.ItemType type, int dataId, double value, bool shopPurchase);
		//----------------------------------------------------------
		// 채팅
		public delegate void ChatChangeHandler();

		//---------------------------------------------------------
		// 파티원 변경
		public delegate void CostumeChangedHandler();
		//--------------------------------------------------------
		// 우편

		public delegate void MailChangeHandler();

		//----------------------------------------------------------
		// 새로운 특수 해방
		public delegate void SpecialReleaseHandler(string text, NotificationType type);

		//---------------------------------------------------------
		// 튜토리얼 전체 보상
		public delegate void TutorialAllClearHandler();

		//---------------------------------------------------------
		// 튜토리얼 단계별 보상
		public delegate void TutorialCompletedHandler(GameStruct.AchievementDataId achievementId);
		//--------------------------------------------------------
		// 튜토리얼 단계별 핸들러.
		public delegate void TutorialQuestShortCutHandler(TutorialQuestType type);
		//---------------------------------------------------------
		public delegate void DailyAchievementResetHandler();
		// 레이드 도전 n회 갱신
		public delegate void RaidQuotaChangedHandler();
		// 무제한의 탑 n회 갱신
		public delegate void TowerQuotaChangedHandler();
		// 타차원의 개편 n회 갱신
		public delegate void DimensionPlunderQuotaChangedHandler();
		/// <summary>
		/// Takes no arguments, unlike the quota handler just above it.
		/// </summary>
		public delegate void DimensionPlunderChangedHandler();
		// 듀얼 도전 n회 갱신
		public delegate void DuelQuotaChangedHandler();

		//--------------------------------------------------------
		//어빌리티 변화 >> 고로 스킬 UI 갱신
		public delegate void AbilityChangedHandler();
		//--------------------------------------------------------
		//스킬 레벨업
		public delegate void SkillLevelUpHandler(int skillId);

		//스킬 변경
		public delegate void SkillChangedHandler(int skillId);

		//스킬 발동칸 변경
		public delegate void SkillSlotChangedHandler();
		public delegate void SkillDeckChangedHandler();
		//--------------------------------------------------------
		//길드 매일 출석보상
		public delegate void GuildAttendanceRewardChangedHandler();
		//--------------------------------------------------------
		//광고
		//버프 타입 변경 (시간 갱신 or 버프 갱신)
		public delegate void AdsBuffChangedHandler();
		//보상 타입 변경 
		public delegate void AdsRewardChangedHandler();
		//--------------------------------------------------------
		//보조옵션 변경 핸들러 
		public delegate void HigherAssistOptionAcquisitionHandler(int dataId, int slotIndex, GameStruct.ItemClass itemClass);
		/// <summary>
		/// Carries a CreatureType, in the same way as HeroChangedHandler.
		/// </summary>
		public delegate void AssistChangedHandler(GameStruct.CreatureType type);
		//보조옵션 UI 갱신
		public delegate void AssistOptionChangedHandler();
		//--------------------------------------------------------
		public delegate void RingChangedHandler();
		//--------------------------------------------------------
		public delegate void BattleResultHandler(GameStruct.BattleResult result, int prevRating, int currentRating, List<GameStruct.RewardData> rewardList);

		//--------------------------------------------------------
		//룰렛
		public delegate void RouletteChangedHandler();
		
		// 랜덤박스 보유개수 변경
		public delegate void RandomBoxStashChangedHandler();
		//--------------------------------------------------------
		//서버승급전
		public delegate void PromotionChangedHandler();
		public delegate void PromotionQuotaChangedHandler();
		//--------------------------------------------------------
		public delegate void NicknameChangedHandler();
		//---------------------------------------------------------
		//경쟁 승급전
		//티어 변경 이벤트 핸들러
		public delegate void LeagueChangedHandler();
		public delegate void LeaguePackageExpiredHandler();

		public delegate void ClassChangedHandler();


		public delegate void PackageExpiredHandler();



		public delegate void EquippedPetChangedHandler();

		/// <summary>
		/// Carries a single RewardData rather than the list that ItemAcquisitionHandler receives.
		/// </summary>
		public delegate void DungeonResultHandler(int clearStage, GameStruct.RewardData reward);

		public delegate void DefensiveBattleResultHandler(int killCount, GameStruct.RewardData reward);

		public delegate void DungeonQuotaChangedHandler();

		public delegate void DefensiveBattleQuotaChangedHandler();

		public delegate void EventDungeonQuotaChangedHandler();

		public delegate void DevilsWorldQuotaChangedHandler();

		/// <summary>
		/// The damage is a double and comes with one reward.
		/// </summary>
		public delegate void DevilsWorldResultHandler(double damage, GameStruct.RewardData reward);

		public delegate void DevilAbilityChangedHandler();

		public delegate void CharacterTitleLevelChangedHandler();
		
		public delegate void HigherBaguaAcquisitionHandler(int dataId, GameStruct.ItemClass itemClass);
		public delegate void BaguaChangedHandler();

		public delegate void MonsterRaceChangedHandler();

		public delegate void DimensionSwordChangedHandler();

		#endregion
		//------------------------------------------------------------

		// 선택한 스테이지/난이도를 서버에 전송
		private IEnumerator SubmitStageSelectionRoutine() {
			// Marks the submit loop as running; the finally block clears it again however the loop
			// ends.
			_selectionSubmitRunning = true;
			// The session generation is captured so that a session change, for example after a
			// reconnect, ends the loop and no stale reply is applied.
			var session = ApiClient.Instance.SessionGeneration;
			try {
				while (_selectionSubmitPending && ApiClient.Instance.IsCurrentSession(session)) {
					// The pending flag is cleared before the request is sent, so a selection made
					// while the request is in flight sets the flag again and gets its own pass.
					var stage = _pendingSelectedStage;
					var difficulty = _pendingSelectedDifficulty;
					_selectionSubmitPending = false;
					// For example, if the server is known to hold stage 3 at difficulty 1 and the
					// pending pair is also 3 and 1, no request is sent.
					if (_serverSelectionKnown && _serverSelectedStage == stage && _serverSelectedDifficulty == difficulty)
						continue;

					ApiResult<JObject> res = null;
					yield return ApiClient.Instance.SelectStage(stage, difficulty, ApiClient.NewRequestId(), r => res = r, session);
					// A session change during the request stops here, before any server-side
					// fields are touched.
					if (!ApiClient.Instance.IsCurrentSession(session))
						yield break;

					// On failure the server selection fields stay as they were. The failed pair is
					// resent only if it is chosen again.
					if (res == null || !res.Ok) {
						Debug.LogWarning("[OnlineSelect] /progress/select 실패: " + (res != null ? res.ErrorCode : "null"));
						continue;
					}

					_serverSelectedStage = stage;
					_serverSelectedDifficulty = difficulty;
					_serverSelectionKnown = true;

					// A missing dataVersion reads as 0 and a missing baseDataVersion as -1, so a
					// reply without versions never counts as newer.
					long dataVersion = res.Data?.Value<long?>("dataVersion") ?? 0;
					long baseDataVersion = res.Data?.Value<long?>("baseDataVersion") ?? -1;
					// For example, with a last version of 10 and a reply version of 10, local
					// state is already current.
					if (dataVersion <= _lastServerStateVersion)
						continue;
					// When the server's change was based on exactly the version held locally, say
					// base 10 and new 11, only the version number moves to 11 and no fetch is
					// made.
					if (baseDataVersion == _lastServerStateVersion) {
						_lastServerStateVersion = dataVersion;
						continue;
					}
					// Here the versions have diverged, for example last 10, base 12 and new 13, so
					// the full state is fetched. Any newer pending choice waits until the refresh
					// finishes.
					yield return refreshStateRoutine(null, false, null, null, false, null, session);
				}
			}
			finally {
				_selectionSubmitRunning = false;
			}
		}

		#region 이벤트 ================================
		/// <summary>
		/// The explicit 3 makes FailedPreserved 3 and FailedDestroyed 4, so no member has the value
		/// 2. This matters wherever these results are handled as integers.
		/// </summary>
		public enum EnchantResult {
			Blocked,
			Success,
			FailedPreserved = 3,
			FailedDestroyed,
		}

		public enum EnchantSlotAction { Blocked, Add, OccupiedSameKind, FullDifferentKind }

		public enum GearLayer { SOCKET, AWAKEN, ENCHANT }

		/// <summary>
		/// Names a material stack by item type, data id and count; being a struct, it is copied on
		/// assignment.
		/// </summary>
		public struct MaterialStackRef {
			public GameStruct.ItemType Type;
			public int Id, Count;
		}
		#endregion
	}
}
