/*
 * Grants a field monster's kill rewards and, in league battles, works out per-kill gold and
 * experience. GiveReward skips league units and calls GiveLeaguePerKillReward. Outside an online
 * league it then advances a quest and may drop an item, and it always counts the kill. In an
 * online league the player object accumulates the reward, and this code only records drops and
 * shows gold. Offline, gold and experience come from contents data, rune bonuses and boss
 * multipliers. afterAttack spawns an explosion, requests DEAD and reports the kill to the battle.
 */
using GameStruct;
using System;
using UnityEngine;

namespace TordeTec
{ 
	public class FieldMonster : Enemy
	{
		// Members of a monster party, one spawn marker each.
		public const int PARTY_MAN_MAX = 5;

		public override void GiveReward()
		{
			// 리그 유닛은 여기서 보상을 지급하지 않는다.
			if ( null != LeagueUnit )
			{
				return;
			}

			// This returns at once unless the battle is a league battle, so ordinary fields go
			// straight on to the quest and drop steps.
			GiveLeaguePerKillReward();

			// 온라인 리그 중에는 퀘스트 진행과 이벤트 아이템 드랍을 건너뛴다.
			if ( !( OnlineMode.Enabled && null != SingletonObject<Battle>.Instance && BattleContentsType.LEAGUE == SingletonObject<Battle>.Instance.BattleContentsType ) )
			{
				// 몬스터 처치 시 퀘스트 진행도가 오른다.(퀘스트 액션 타입 21)
				SingletonObject<Player>.Instance.DoQuest( 21, 1);

				// The rule value is read as parts per thousand. With 25, rolls 0 to 24 out of
				// 0..999 drop, a 2.5% chance.
				int ethermaliteProbability = (int)SingletonObject<DataGame>.Instance.CommonData.GetRuleServer( "EVENT_ITEM_DROP_PROB");
				// 0 (포함)~1000 (미포함) 사이의 난수가 확률 값보다 작으면 드랍한다. (Random.Range 는 최대값이 포함되지 않는다.)
				if ( UnityEngine.Random.Range( 0, 1000) < ethermaliteProbability)
				{
					// The dropped id is the price item of the first enhancement-stone shop entry,
					// so that list must not be empty.
					int etherMaliteId = SingletonObject<DataGame>.Instance.CommonData.GetShopDatas( ShopType.ENHANCEMENT_STONE)[0].PriceDataId;
					SingletonObject<Player>.Instance.GiveReward( ItemType.COSTUME/* 강화석 */, etherMaliteId, 1);
				}
			}

			// Counted for every kill that is not a league unit, whether or not it is in a league.
			SingletonObject<Player>.Instance.PlayInfo.TotalMonsterKillCount++;
		}

		private void GiveLeaguePerKillReward()
		{
			if ( null == SingletonObject<Battle>.Instance || BattleContentsType.LEAGUE != SingletonObject<Battle>.Instance.BattleContentsType )
			{
				return;
			}

			if ( null == SingletonObject<Player>.Instance || null == SingletonObject<Player>.Instance.Storage )
			{
				return;
			}
			// Contents id 0 earns no league reward.
			if ( _contentsData.Id == 0 )
			{
				return;
			}

			bool onlineLeague = OnlineMode.Enabled;
			Player player = SingletonObject<Player>.Instance;
			// Only offline kills are passed to OnLeagueMonsterKilled.
			if ( !onlineLeague )
			{
				player.OnLeagueMonsterKilled( CreatureId );
			}

			int actStageId = SingletonObject<Battle>.Instance.EnemyPartyId;
			// Killing the stage's boss creature is an act-boss kill on an act boss stage and a
			// stage-boss kill otherwise. isStageBossKill and isActBossStage are never both true.
			bool isActBossKill = CreatureId == LeagueStage.GetBossCreatureId( actStageId );
			bool isActBossStage = isActBossKill && LeagueStage.IsActBossStage( actStageId );
			bool isStageBossKill = isActBossKill && !isActBossStage;

			if ( onlineLeague )
			{
				long gold;
				long totalExp;
				// Online rewards are computed and stored by the player object. Here they are only
				// recorded as drops and shown, and UpdateMoney is not called.
				player.AccumulateOnlineLeagueKillReward( actStageId, SingletonObject<Battle>.Instance.CurrentDifficultyTier, isStageBossKill, isActBossStage, out gold, out totalExp );
				if ( 0 < gold )
				{
					SingletonObject<Battle>.Instance.AddDropInfo( ItemType.GOLD, 0, gold );
					showKillGoldText( gold );
				}
				if ( 0 < totalExp )
				{
					SingletonObject<Battle>.Instance.AddDropInfo( ItemType.EXP, 0, totalExp );
				}
				return;
			}

			// The experience multiplier is 30 for an act boss, 8 for a stage boss and 1 for any
			// other kill.
			double expMultiplier = isActBossStage ? 30.0 : ( isStageBossKill ? 8.0 : 1.0 );
			double goldRaw = player.ComputeLeagueKillGoldRaw( _contentsData, isStageBossKill, isActBossStage );
			// Any positive raw gold pays at least 1: 0.4 gives 1 and 12.7 gives 12. Zero or
			// negative raw gold gives 0.
			long goldReward = goldRaw > 0.0 ? System.Math.Max( 1L, (long)System.Math.Floor( goldRaw ) ) : 0L;
			long goldReceipt = goldReward;
			if ( 0 < goldReward )
			{
				player.UpdateMoney( goldReward );
				SingletonObject<Battle>.Instance.AddLeagueStageGold( goldReward );
			}
			if ( 0 < goldReceipt )
			{
				SingletonObject<Battle>.Instance.AddDropInfo( ItemType.GOLD, 0, goldReceipt );
				showKillGoldText( goldReceipt );
			}

			double killRuneExp = player.GetRuneBonus( RuneEffectType.LEAGUE_MONSTER_KILL_EXP );
			if ( isActBossStage )
			{
				killRuneExp += player.GetRuneBonus( RuneEffectType.LEAGUE_ACT_BOSS_KILL_EXP );
			}
			else if ( isStageBossKill )
			{
				killRuneExp += player.GetRuneBonus( RuneEffectType.LEAGUE_STAGE_BOSS_KILL_EXP );
			}
			else
			{
				killRuneExp += player.GetRuneBonus( RuneEffectType.LEAGUE_NORMAL_KILL_EXP );
			}
			double commonExpRune = player.GetRuneBonus( RuneEffectType.LEAGUE_COMMON_EXP_UP )
			    + player.GetRuneBonus( RuneEffectType.LEAGUE_COMMON_EXP_UP_ALT );
			// Example: contents Exp 500 on a stage-boss kill with 20 rune exp gives 500 / 10 × 8 +
			// 20 = 420. A common rune sum of 15 then makes 420 × 1.15 = 483.
			double killExp = _contentsData.Exp / 10.0 * expMultiplier
			    + killRuneExp;
			if ( 0.0 < commonExpRune )
			{
				killExp *= 1.0 + commonExpRune * 0.01;
			}
			// The amount recorded as dropped is the value returned by AccumulateLeagueKillExp, not
			// killExp.
			long expReward = player.AccumulateLeagueKillExp( killExp, actStageId, SingletonObject<Battle>.Instance.CurrentDifficultyTier );
			if ( 0 < expReward )
			{
				SingletonObject<Battle>.Instance.AddDropInfo( ItemType.EXP, 0, expReward );
			}
		}

		private void showKillGoldText( long gold )
		{
			Vector3 pos = getCenterPos();
			// The popup sits above the monster's centre by 42% of its UI height plus
			// STATUS_CHILL_SLOW.
			Vector3 textPos = new Vector3( pos.x, pos.y + _uiHeight * 0.42f + STATUS_CHILL_SLOW, 0.0f );
			Popup.KillRewardNotify( ItemType.GOLD, 0, "+" + gold.ToString( "N0" ), textPos );
		}

		protected override void afterAttack()
		{
			// After its attack the monster dies. A blue explosion prefab is spawned, then
			// destroyed after two seconds.
			GameObject originalObj = SingletonObject<ResourceManager>.Instance.GetResource<GameObject>("ActiveSkill/MagicSoftExplosionBlue");
			GameObject obj = GameObject.Instantiate<GameObject>( originalObj, new Vector3(0.0f, 0.0f, 0.0f), originalObj.transform.rotation);
			if ( null != obj)
			{
				// With false, SetParent keeps local values, so rotation and position are then set
				// again in world space to match this monster.
				obj.transform.SetParent(SingletonObject<Battle>.Instance.transform, false);
				obj.transform.rotation = originalObj.transform.rotation;
				obj.transform.position = transform.position;
				GameObject.Destroy( obj, 2.0f);
			}

			ChangeState(CreatureState.DEAD);			
			SingletonObject<Battle>.Instance.KillMonster();
		}


		private void OnTriggerEnter2D(Collider2D collision)
		{
		}
	}
}
