/*
 * Extends Player with class skill deck slots, gear collection upgrades, random gear creation,
 * costume collection unlocks, class and stage levels with an overlevel experience penalty, gear
 * equip and unequip, the rune board, pets, monster kills and a cache of summed bonuses. Most
 * state-changing methods have two paths. With OnlineMode enabled they send a request through
 * submitOnlineAction and return without touching local Storage. Offline they change Storage
 * directly and fire the matching changed event. Stage and difficulty are read from
 * ReservedIntValues[0] and [1] of the client stored data. Rune purchases, pet activation and
 * InvalidateRuneBonus set _runeBonusDirty, and RebuildRuneBonus refills _runeBonusCache and clears
 * that flag.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using GameStruct;
using UnityEngine.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace TordeTec
{
public partial class Player : SingletonObject<Player> 
{
	/// <summary>
	/// Accepts only classes from WARRIOR to ARCHER and needs the class's base hero status to exist.
	/// It passes the skill data, the class level and the learned skill level to
	/// SkillDomainRules.CanEquipProgressionActive.
	/// </summary>
	bool canEquipClassSkill(CreatureType type, int skillId)
	{
		if (type < CreatureType.WARRIOR || type > CreatureType.ARCHER || Storage == null || commonData == null)
			return false;
		// Base hero id of the class, for example type value 2 gives (2-1)*100+1 = 101.
		int heroId = ((int)type - 1) * 100 + 1;
		HeroStatusProperty status = Storage.GetHeroStatus(type, heroId);
		if (status == null)
			return false;
		GameStruct.SkillData skillData = commonData.GetSkillData(type, skillId);
		SkillProperty storedSkill = Storage.GetSkill(type, skillId);
		// A skill that has not been learned counts as level 0.
		int skillLevel = storedSkill == null ? 0 : storedSkill.Level;
		// A stored class level of 0 or less is treated as 1 for the equip rule.
		int classLevel = status.Level > 0 ? status.Level : 1;
		return SkillDomainRules.CanEquipProgressionActive(skillData, classLevel, skillLevel);
	}

	/// <summary>
	/// A skillId of 0 writes an empty slot. A positive skillId must fit within the unlocked action
	/// slot count and pass canEquipClassSkill. Slot indexes run from 0 to 3.
	/// </summary>
	public void ChangeClassSkillSlot(CreatureType type, int skillId, int slotIndex)
	{
		if (RejectActBossChange()) return;
		if (type < CreatureType.WARRIOR || type > CreatureType.ARCHER
			|| slotIndex < 0 || slotIndex >= 4
			|| skillId < 0)
			return;
		// With skillId 0 these checks are skipped, so any of the four slots can be cleared even
		// when it is beyond the unlocked count.
		if (skillId > 0 && (GetActionSkillSlotCount() <= slotIndex || !canEquipClassSkill(type, skillId)))
			return;
		if (OnlineMode.Enabled)
		{
			// The request carries the selected stage preset page and that page's revision. The
			// method then returns without changing the local deck.
			int p = Storage.SkillPresets.SelectedStagePage;
			long pr = Storage.SkillPresets.StagePage().Revision;
			submitOnlineAction((rid, cb) => ApiClient.Instance.DeckChangeSlot((int)type, skillId, slotIndex, p, pr, rid, cb), "DeckSlot");
			return;
		}
		int deckIndex = ClassDeckIndex(type);
		ActionSkillDeckProperty deck = GetClassSkillDeck(type);
		if (deck == null)
			return;
		// The skill is first removed from any slot that already holds it, so it cannot sit in two
		// slots of the same deck. The event is suppressed there so only the single event below
		// fires.
		if (skillId > 0)
			UnequipClassSkill(type, skillId, false);
		Storage.UpdateActionSkillDeckSlot(deckIndex, slotIndex, (short)skillId);
		SkillSlotChangedEvent?.Invoke();
	}

	/// <summary>
	/// Clears every slot of the class deck that holds skillId and fires SkillSlotChangedEvent
	/// unless fireEvent is false.
	/// </summary>
	public void UnequipClassSkill(CreatureType type, int skillId, bool fireEvent = true)
	{
		if (RejectActBossChange()) return;
		if (type < CreatureType.WARRIOR || type > CreatureType.ARCHER)
			return;
		// 온라인 모드: 슬롯 해제는 서버에 요청
		if (OnlineMode.Enabled)
		{
			int p = Storage.SkillPresets.SelectedStagePage;
			long pr = Storage.SkillPresets.StagePage().Revision;
			submitOnlineAction((rid, cb) => ApiClient.Instance.DeckUnequip((int)type, skillId, p, pr, rid, cb), "DeckUnequip");
			return;
		}
		ActionSkillDeckProperty deck = Storage.GetActionSkillDeck(ClassDeckIndex(type));
		if (deck == null)
			return;
		// Scans all four slots, so duplicate entries of the same skill are all cleared.
		for (int i = 0; i < 4; ++i)
		{
			if (skillId == deck.SkillIdList[i])
				Storage.UpdateActionSkillDeckSlot(ClassDeckIndex(type), i, (short)0);
		}
		if (fireEvent) SkillSlotChangedEvent?.Invoke();
	}

	public void UpdateTreasurePlateCount(int dataId, int count)
	{
		// 보물판 시스템 폐지됨. 호출 방어용 no-op.
	}

	/// <summary>장비 수집등급 1회 강화. 분쇄석을 소모한다 (최대 100).</summary>
	public bool UpdateGearCollectionLevel(int dataId)
	{
		// Raises a gear collection by one level. Cost is BaseCost + LevelUpCost * current level,
		// for example 10 + 5*3 = 25 grinding stones at level 3.
		GearCollectionProperty prop = Storage.GetGearCollection(dataId);
		if (prop == null) return false;
		if (prop.Level >= 100)
			return false;

		GearCollectionData gearCollectionData = SingletonObject<DataGame>.Instance.CommonData.GetGearCollectionData(dataId);
		double costVal = gearCollectionData.BaseCost + gearCollectionData.LevelUpCost * prop.Level;
		int stoneId = commonData.GetGroceryData("ITEM_GRINDING_STONE").Id;
		ItemProperty stoneProp = Storage.GetItem(GameStruct.ItemType.GROCERY, stoneId);
		// A missing stone item is treated like a count of zero, and only the notification is
		// shown.
		if (stoneProp == null || stoneProp.Count < costVal)
		{
			Popup.Notification(SingletonObject<DataText>.Instance.GetText("TEXT_NOTIFICATION_NOT_ENOUGH_GROCERY"), 0.0f);
			return false;
		}

		// The deduction uses the cost truncated to a whole number of stones, while the check above
		// compares with the double.
		Storage.UpdateItem(GameStruct.ItemType.GROCERY, stoneId, -((long)costVal));
		// The new level is at most 100, because levels of 100 or more are rejected above.
		Storage.UpdateGearCollection(dataId, (short)(prop.Level + 1));
		EquipmentCollectedEvent?.Invoke();
		return true;
	}

	/// <summary>자동 합성: 트랜센던스 7단계에 도달한 영웅을 모두 합성.</summary>
	public void ProcessAutoHeroSynthesis()
	{
		for (CreatureType type = CreatureType.WARRIOR; type <= CreatureType.ARCHER; ++type)
		{
			foreach (CreatureData creature in commonData.HeroList)
			{
				HeroStatusProperty status = Storage.GetHeroStatus(creature.Type, creature.Id);
				// Every hero whose transcendence level is 7 or higher is passed to SyntheticHero
				// with the flag set to true.
				if (status != null && status.TranscendenceLevel >= 7)
					SyntheticHero(creature.Id, true);
			}
		}
	}

	/// <summary>현재 전역 진행 레벨 ((난이도-1)·40 + 스테이지).</summary>
	public int CurrentGlobalStageLevel()
	{
		// Stage and difficulty below 1 are raised to 1. The result is (difficulty-1) *
		// CUBE_RESAMPLE_START_LEVEL + stage.
		int stage_level = DataGame.Instance.clientStoredData.ReservedIntValues[0];
		int difficulty = DataGame.Instance.clientStoredData.ReservedIntValues[1];
		if (stage_level < 1) stage_level = 1;
		if (difficulty < 1) difficulty = 1;
		return (difficulty - 1) * CUBE_RESAMPLE_START_LEVEL + stage_level;
	}

	/// <summary>진행도(stage: 1~40, difficulty: 1~5)로부터 스테이지 기준레벨 계산.
	/// ((difficulty-1)·40 + stage + 1) / 2, 1~100 범위.</summary>
	public static int ComputeStageReferenceLevel(int stage, int difficulty)
	{
		// Clamps stage to 1..CUBE_RESAMPLE_START_LEVEL and difficulty to 1..5 before computing the
		// level.
		if (stage < 1) stage = 1;
		if (stage > CUBE_RESAMPLE_START_LEVEL) stage = CUBE_RESAMPLE_START_LEVEL;
		if (difficulty < 1) difficulty = 1;
		if (difficulty > 5) difficulty = 5;
		// Integer division of (global level + 1) by 2 halves the level and rounds up. Difficulty
		// 1, stage 1 gives 2/2 = 1, and difficulty 1, stage 6 gives 7/2 = 3.
		int level = ((difficulty - 1) * CUBE_RESAMPLE_START_LEVEL + stage + 1) / 2;
		if (level < 1) level = 1;
		if (level > 100) level = 100;
		return level;
	}

	/// <summary>
	/// Same calculation, using the stored progress values.
	/// </summary>
	public int ComputeStageReferenceLevel()
	{
		int stage = DataGame.Instance.clientStoredData.ReservedIntValues[0];
		int difficulty = DataGame.Instance.clientStoredData.ReservedIntValues[1];
		return ComputeStageReferenceLevel(stage, difficulty);
	}

	/// <summary>제작 가능 여부 (장비 슬롯별 최소 등급 검사).</summary>
	public bool CanCreateGear(int gearId, int gradeTier)
	{
		// Applies the same checks as AcquireGear but leaves out the inventory space check. The
		// grade tier must be within 1..8, at least the slot's minimum tier, the gear's native
		// level must be at least 1, and a grade profile must exist.
		GearItemData gearData = commonData.GetGearData(gearId);
		if (gearData == null) return false;
		if (gradeTier < 1 || gradeTier > 8) return false;
		if (gradeTier < GearDomainRules.MinGradeTierForSlot(gearData.SlotType)) return false;
		if (gearData.NativeLevel < 1) return false;
		return commonData.GetGearGradeProfile(gearData.SlotType, gearData.CreatureType, gradeTier) != null;
	}

	public GearInstanceProperty AcquireGear(int gearId, int gradeTier)
	{
		GearItemData gearData = commonData.GetGearData(gearId);
		if (gearData == null) return null;
		if (gradeTier < 1 || gradeTier > 8) return null;
		if (gradeTier < GearDomainRules.MinGradeTierForSlot(gearData.SlotType)) return null;
		if (gearData.NativeLevel < 1) return null;

		GearGradeProfileData profile = commonData.GetGearGradeProfile(gearData.SlotType, gearData.CreatureType, gradeTier);
		if (profile == null) return null;

		// A full inventory returns null before any random value is rolled.
		if (IsInventoryFull()) return null;

		// 기본 스탯 난수 (BaseMin~BaseMax).
		double baseStatVal = profile.BaseMin;
		// When BaseMax is not above BaseMin the base stat is exactly BaseMin. Otherwise it is a
		// float roll in the range, rounded to 2 decimals.
		if (profile.BaseMax > profile.BaseMin)
		{
			baseStatVal = Math.Round(UnityEngine.Random.Range((float)profile.BaseMin, (float)profile.BaseMax), 2);
		}

		// The new instance starts unequipped with enhancement step 0, the gear's native level and
		// a free inventory slot.
		GearInstanceProperty prop = new GearInstanceProperty
		{
			UserNo = Storage.UserProp != null ? Storage.UserProp.UserNo : 0L,
			GearId = gearId,
			SlotType = gearData.SlotType,
			CreatureType = gearData.CreatureType,
			BaseStat = gearData.BaseStat,
			BaseStatValue = baseStatVal,
			Level = gearData.NativeLevel,
			GradeTier = gradeTier,
			EnhancementStep = 0,
			EquippedCreatureType = CreatureType.NONE,
			InventorySlot = FindFreeInventorySlot()
		};

		// 잠재옵션: 옵션 풀에서 중복 없이 뽑아 등급별 범위로 굴림.
		if (profile.OptionCount > 0 && gearData.OptionPool != null && gearData.OptionPool.Count > 0)
		{
			List<GearOptionProperty> rolled = new List<GearOptionProperty>();
			// Works on a copy so that removing picked entries leaves the gear data's pool
			// unchanged. Each removal keeps the same option from being picked twice.
			List<string> pool = new List<string>(gearData.OptionPool);
			// For example, OptionCount 3 with a pool of 2 gives 2 picks.
			int pickCount = Math.Min(profile.OptionCount, pool.Count);
			// The grade key uses a zero-based index, so tier 1 maps to index 0.
			string gradeKey = commonData.GradeIndexToString(gradeTier - 1);

			for (int i = 0; i < pickCount; ++i)
			{
				// The integer overload of Random.Range excludes the upper bound, so pickIdx stays
				// within the list.
				int pickIdx = UnityEngine.Random.Range(0, pool.Count);
				string stat = pool[pickIdx];
				pool.RemoveAt(pickIdx);

				// ELEM_RESIST 풀 항목은 저항 계열 스탯 중 하나로 치환.
				if (stat == "ELEM_RESIST")
					stat = GearDomainRules.ResolveResistanceFamilyStat(stat, UnityEngine.Random.Range(0, MAGETOWER_LEGACY_MAX_LEVEL));

				double minVal, maxVal;
				// A stat with no range for this grade adds no option but still uses up its pick,
				// so fewer than pickCount options may result.
				if (commonData.GetGearOptionRange(gradeKey, stat, out minVal, out maxVal))
				{
					double statVal = maxVal > minVal ? Math.Round(UnityEngine.Random.Range((float)minVal, (float)maxVal), 2) : minVal;
					rolled.Add(new GearOptionProperty { Stat = stat, Value = statVal });
				}
			}
			// Options are assigned only when the profile and pool allow options.
			prop.Options = rolled;
		}

		// Discovery, the log entry, the achievement call and new-gear marking all run only when
		// AddGear returns an instance.
		GearInstanceProperty added = Storage.AddGear(prop);
		if (added != null)
		{
			// 장비도감 발견 등록 — 실제 획득 즉시 수행.
			Storage.DiscoverGear(added.GearId, added.GradeTier);
			// 장비 획득 로그. DataText 미초기화 가능 → null 가드.
			if (null != DataText.Instance)
			{
				GameLog.Add(GameLogCategory.GearAcquire,
					DataText.Instance.GetTextValue("TEXT_LOG_GEAR_ACQUIRE", DataGame.Instance.GetGearDisplayName(added)),
					GearDomainRules.InstanceGradeIndex(added));
			}
			// The achievement hook receives the requested grade tier.
			SteamAchievements.OnGearAcquired(gradeTier);
		}

		// 배치 처리 중이 아니면 인벤 갱신 후 수집 상태를 재평가한다.
		if (!BatchInventoryOps)
			RefreshCostumeCollections();

		// 새 장비 표시용 마킹.
		if (added != null)
			MarkNewGear(added.InstanceId);

		// Returns null on any failed precondition or when storage did not add the gear.
		return added;
	}

	/// <summary>의상 수집 상태를 장비도감 발견과 동기화.
	/// 해당 수집의 장비를 요구 등급 티어로 모두 발견했으면 수집을 등록하고 코스튬 영웅을 1 추가한다.</summary>
	public void RefreshCostumeCollections()
	{
		// Only collections with an id of 10000 or more are handled here. The costume hero id is
		// the collection id minus 10000, for example 10105 gives hero 105.
		GameStruct.CommonData common = SingletonObject<DataGame>.Instance.CommonData;
		bool changed = false;
		foreach (GameStruct.GearCollectionData col in common.GetGearCollections())
		{
			if (col.Id < 10000) continue;
			// An already registered collection only goes through the offline hero repair and is
			// never registered again.
			if (Storage.GetGearCollection(col.Id) != null)
			{
				if (RepairOfflineCostumeHeroFromLegacyLatch(col.Id - 10000))
					changed = true;
				continue;
			}
			if (col.EquipmentIdList == null || col.EquipmentIdList.Count == 0) continue;
			// 의상 수집등급이 요구하는 장비 등급 티어.
			int gradeTier = GearDomainRules.CollectionGradeTier(col.Grade);
			int reqDiff = GearDomainRules.CollectionRequiredDifficulty(common, col);
			// A grade tier or required difficulty of 0 means the collection has no usable rule, so
			// it is skipped.
			if (gradeTier == 0 || reqDiff == 0) continue;
			// The player must have unlocked at least the required difficulty before the collection
			// can complete.
			if (GetMaxUnlockedDifficultyForRules() < reqDiff) continue;
			bool allDone = true;
			foreach (int gearId in col.EquipmentIdList)
			{
				// 장비도감 발견(gear_id + grade_tier) 검증.
				if (!Storage.HasDiscoveredGear(gearId, gradeTier)) { allDone = false; break; }
			}
			// A collection is registered at level 0 only when every listed gear was discovered at
			// the required tier. The matching costume hero count is then raised by one.
			if (allDone)
			{
				GearCollectionProperty gcp = new GearCollectionProperty();
				gcp.DataId = col.Id;
				gcp.Level = 0;
				Storage.AddGearCollection(gcp);
				int heroId = col.Id - 10000;
				UpdateHeroCount(heroId, 1);  // 캐릭터 수에 +1
				changed = true;
			}
		}
		// One event is fired for the whole pass, however many collections changed.
		if (changed) EquipmentCollectedEvent?.Invoke();
	}

	/// <summary>오프라인에서 의상 수집은 등록돼 있는데 코스튬 영웅이 없으면 영웅을 복구한다.</summary>
	private bool RepairOfflineCostumeHeroFromLegacyLatch(int costumeCreatureId)
	{
		// Returns true only when the offline hero was missing and exists after UpdateHeroCount.
		if (OnlineMode.Enabled)
			return false; // 온라인은 서버가 판정.
		CreatureData creature = commonData.GetCreature(costumeCreatureId);
		if (creature == null || Storage.GetHeroStatus(creature.Type, costumeCreatureId) != null)
			return false; // 이미 가지고 있다.
		UpdateHeroCount(costumeCreatureId, 1);
		return Storage.GetHeroStatus(creature.Type, costumeCreatureId) != null;
	}

	/// <summary>직군 진행 레벨.</summary>
	public int GetClassLevel(CreatureType creatureType)
	{
		// Reads the class's base hero, whose id is (type-1)*100+1. A missing hero gives level 1,
		// and a stored level is returned unchanged.
		HeroStatusProperty heroStatus = Storage.GetHeroStatus(creatureType, ((int)creatureType - 1) * 100 + 1);
		if (heroStatus == null) return 1;
		return heroStatus.Level;
	}

	/// <summary>직군 Lv 이 스테이지 기준레벨보다 5 넘게 높을 때의 경험치 배율 (초과 1당 -10%, 최소 0.1).</summary>
	public double GetOverlevelExpMult(CreatureType creatureType)
	{
		int stage = DataGame.Instance.clientStoredData.ReservedIntValues[0];
		int difficulty = DataGame.Instance.clientStoredData.ReservedIntValues[1];
		return GetOverlevelExpMult(creatureType, stage, difficulty);
	}

	public double GetOverlevelExpMult(CreatureType creatureType, int stage, int difficulty)
	{
		return GetOverlevelExpMultForLevel(GetClassLevel(creatureType), stage, difficulty);
	}

	private static double GetOverlevelExpMultForLevel(int classLevel, int stage, int difficulty)
	{
		// The penalty starts once class level exceeds the reference level by more than 5. Class 10
		// against reference 3 gives over 2 and a multiplier of 0.8. Class 20 against reference 3
		// gives over 12, which yields 1 - 1.2 = -0.2, clamped to 0.1.
		int over = classLevel - ComputeStageReferenceLevel(stage, difficulty) - 5;
		if (over <= 0) return 1d;
		double mult = 1d - 0.1 * over;
		return mult < 0.1 ? 0.1 : mult;
	}

	/// <summary>이 장비가 장착 가능해지는 요구 직군 Lv.</summary>
	public int GetGearReqLevel(long instanceId)
	{
		// Returns 0 when the instance or its gear data is missing.
		GearInstanceProperty prop = Storage.GetGearInstance(instanceId);
		if (prop == null) return 0;
		GearItemData data = commonData.GetGearData(prop.GearId);
		if (data == null) return 0;
		return data.ReqLevel;
	}

	/// <summary>직군 Lv 이 장비의 요구 직군 Lv 이상인가.</summary>
	public bool CanEquipLevel(long instanceId, CreatureType creatureType)
	{
		return GetClassLevel(creatureType) >= GetGearReqLevel(instanceId);
	}

	// 온라인 장비 action 의 로딩 target = 인벤토리 창 (없거나 비활성이면 null).
	private static RectTransform GetActiveInventoryLoadingTarget()
	{
		// FindObjectsInactive.Exclude skips inactive objects, and the activeInHierarchy check also
		// rejects a popup whose parent is inactive. Without an active popup there is no loading
		// target.
		InventoryPopup p = UnityEngine.Object.FindFirstObjectByType<InventoryPopup>(FindObjectsInactive.Exclude);
		if (p != null && p.gameObject.activeInHierarchy) return p.transform as RectTransform;
		return null;
	}

	// 제작 전용 action 의 로딩 target = 큐브 창.
	private static RectTransform GetActiveCubeLoadingTarget()
	{
		CubePopup p = UnityEngine.Object.FindFirstObjectByType<CubePopup>(FindObjectsInactive.Exclude);
		if (p != null && p.gameObject.activeInHierarchy) return p.transform as RectTransform;
		return null;
	}

	/// <summary>장비 장착. 착용 레벨(직군 Lv ≥ 요구 직군 Lv) 검사.
	/// true 반환 = 서버 요청 수락 또는 로컬 적용.</summary>
	public bool EquipGear(long instanceId, CreatureType creatureType)
	{
		if (RejectActBossChange()) return false;
		// The level check runs locally first, so a too-low class never sends a request. The return
		// value is submitOnlineAction's result.
		if (OnlineMode.Enabled)
		{
			// 요구 직군 Lv 미달이면 서버 호출 없이 거절.
			if (!CanEquipLevel(instanceId, creatureType))
				return false;
			return submitOnlineAction(
				(rid, cb) => ApiClient.Instance.EquipGearAction(instanceId, (int)creatureType, true, rid, cb),
				"Equip", null, true, GetActiveInventoryLoadingTarget());
		}
		if (!CanEquipLevel(instanceId, creatureType))
			return false;
		// After the storage equip succeeds, the instance is marked bound once and the equipment
		// sync type is flagged as changed.
		if (!Storage.EquipGear(instanceId, creatureType))
			return false;

		// 장착은 영구 귀속.
		GearInstanceProperty eqOffline = Storage.GetGearInstance(instanceId);
		if (eqOffline != null && !eqOffline.Bound)
		{
			eqOffline.Bound = true;
			Storage.SetDataChanged(GameStruct.PropertySyncType.EQUIPMENT);
		}

		EquipmentChangedEvent?.Invoke(EquipmentType.GEAR);
		return true;
	}

	/// <summary>장비 장착해제. 인벤토리가 가득 차 있으면 false.</summary>
	public bool UnequipGear(long instanceId)
	{
		if (RejectActBossChange()) return false;
		// The full-inventory check comes before both paths, because unequipped gear needs a free
		// inventory slot.
		if (IsInventoryFull()) return false;
		if (OnlineMode.Enabled)
		{
			return submitOnlineAction(
				(rid, cb) => ApiClient.Instance.EquipGearAction(instanceId, 0, false, rid, cb),
				"Unequip", null, true, GetActiveInventoryLoadingTarget());
		}
		GearInstanceProperty prop = Storage.GetGearInstance(instanceId);
		// The free slot is assigned before the storage unequip call.
		if (prop != null) prop.InventorySlot = FindFreeInventorySlot();
		if (!Storage.UnequipGear(instanceId)) return false;
		EquipmentChangedEvent?.Invoke(EquipmentType.GEAR);
		return true;
	}

	// ---- Rune board ----

	public void InvalidateRuneBonus() { _runeBonusDirty = true; }

	public int GetRuneLevel(int runeKey)
	{
		return Storage.GetRuneLevel(runeKey);
	}

	public bool IsRuneUnlocked(int runeKey)
	{
		RuneNodeData node = commonData != null ? commonData.GetRuneNode(runeKey) : null;
		if (node == null) return false;
		// Nodes with Parent of 0 or less are roots and always unlocked. Other nodes need their
		// parent at PrereqLevel or higher, which defaults to 1 when not set.
		if (node.Parent <= 0) return true; // 루트 노드
		int parentLv = Storage.GetRuneLevel(node.Parent);
		if (parentLv <= 0) return false;
		int req = node.PrereqLevel > 0 ? node.PrereqLevel : 1;
		return parentLv >= req;
	}

	public bool IsRuneMaxed(int runeKey)
	{
		RuneNodeData node = commonData != null ? commonData.GetRuneNode(runeKey) : null;
		return node != null && Storage.GetRuneLevel(runeKey) >= node.MaxLevel;
	}

	public bool IsRuneFreeWithAutomationDlc(int runeKey)
	{
		RuneNodeData node = commonData != null ? commonData.GetRuneNode(runeKey) : null;
		// A node is free only when its effect is an auto-open unlock and the automation box
		// benefits are active.
		return node != null
			&& RandomBoxAutoOpenRules.IsAutoOpenUnlockEffect(node.Effect)
			&& HasAutomationBoxBenefits;
	}

	/// <summary>다음 레벨 비용. 이미 만렙이거나 데이터가 없으면 -1.</summary>
	public double GetRuneNextCost(int runeKey)
	{
		RuneNodeData node = commonData != null ? commonData.GetRuneNode(runeKey) : null;
		if (node == null) return -1;
		int cur = Storage.GetRuneLevel(runeKey);
		// -1 means the rune is at max level or has no data. The same sentinel is returned when the
		// next level row is missing.
		if (cur >= node.MaxLevel) return -1;

		RuneLevelData levelData = commonData.GetRuneLevelData(runeKey, cur + 1);
		if (levelData == null) return -1;
		// A positive listed cost is reported as 0 for free nodes. A listed cost of 0 stays 0
		// either way.
		if (levelData.Cost > 0 && IsRuneFreeWithAutomationDlc(runeKey))
			return 0;

		return levelData.Cost;
	}

	/// <summary>잠긴/만렙 노드는 거절. 무료 노드가 아니면 골드 보유량 검사.</summary>
	public bool CanBuyRune(int runeKey)
	{
		if (!IsRuneUnlocked(runeKey) || IsRuneMaxed(runeKey)) return false;
		double cost = GetRuneNextCost(runeKey);
		// A free node needs no gold. Any other cost must pass the finite positive gold purchase
		// check against the current balance.
		if (cost == 0 && IsRuneFreeWithAutomationDlc(runeKey))
			return true;
		return IsFinitePositiveGoldPurchase(Storage.UserProp.Gold, cost);
	}

	/// <summary>룬 구매. 온라인 모드: 서버 권위.
	/// expectedCostGold: UI가 표시한 가격. 실제 가격이 다르면 거절 + 표시 갱신.</summary>
	public bool BuyRune(int runeKey, double? expectedCostGold = null)
	{
		// Without an expected cost the current price is used. NaN, infinite and negative values
		// are rejected, which also rejects the -1 sentinel.
		double cost = expectedCostGold ?? GetRuneNextCost(runeKey);
		if (double.IsNaN(cost) || double.IsInfinity(cost) || cost < 0d)
			return false;
		// When the displayed price differs from the current one, a notification is shown (with a
		// built-in Korean fallback text if DataText is missing) and RuneChangedEvent is fired so
		// the shown price is read again.
		if (cost != GetRuneNextCost(runeKey))
		{
			Popup.Notification(DataText.Instance != null ? DataText.Instance.GetText("TEXT_RUNE_PRICE_CHANGED") : "오브 구매 비용이 변경되었습니다. 갱신된 비용을 확인한 뒤 다시 시도해 주세요.", 0f);
			RuneChangedEvent?.Invoke();
			return false;
		}
		if (!CanBuyRune(runeKey)) return false;
		// The online success callback enables auto-open for unlock runes and reports the
		// achievement. The local rune level is not changed here.
		if (OnlineMode.Enabled)
		{
			return submitOnlineAction(
				(rid, cb) => ApiClient.Instance.MetaBuyOrb(runeKey, cost, rid, cb),
				"BuyOrb",
				(jo) =>
				{
					EnableAutoOpenWhenUnlockRunePurchased(runeKey);
					SteamAchievements.OnRunePurchased();
				},
				false, null);
		}

		int curLevel = Storage.GetRuneLevel(runeKey);
		// Gold is spent only for a positive cost, so free nodes level up without spending.
		if (cost > 0 && !TrySpendGold(cost))
			return false;
		// Raises the level by one and marks the bonus cache stale before both events fire.
		Storage.SetRuneLevel(runeKey, curLevel + 1);
		_runeBonusDirty = true;
		RuneChangedEvent?.Invoke();
		AbilityChangedEvent?.Invoke();
		EnableAutoOpenWhenUnlockRunePurchased(runeKey);
		SteamAchievements.OnRunePurchased();
		return true;
	}

	/// <summary>
	/// Maps the three auto-open unlock effects to bits 0, 1 and 2 of LootBoxAutoOpenDisabledMask.
	/// Clearing the bit turns auto-open on, for example NORMAL gives mask 2, which turns a stored 3
	/// into 1. It saves only when the bit was set.
	/// </summary>
	private void EnableAutoOpenWhenUnlockRunePurchased(int runeKey)
	{
		RuneNodeData node = commonData != null ? commonData.GetRuneNode(runeKey) : null;
		if (node == null)
			return;

		int keyIndex;
		switch (node.Effect)
		{
		case GameStruct.RuneEffectType.AUTO_OPEN_UNLOCK_SMALL: keyIndex = 0; break;
		case GameStruct.RuneEffectType.AUTO_OPEN_UNLOCK_NORMAL: keyIndex = 1; break;
		case GameStruct.RuneEffectType.AUTO_OPEN_UNLOCK_GORGEOUS: keyIndex = 2; break;
		default: return;
		}

		ClientStoredData store = DataGame.Instance != null ? DataGame.Instance.clientStoredData : null;
		if (store == null)
			return;

		int mask = 1 << keyIndex;
		if ((store.LootBoxAutoOpenDisabledMask & mask) == 0)
			return;

		store.LootBoxAutoOpenDisabledMask &= ~mask;
		DataGame.Instance.SaveClientStoredData();
	}

	// ─────────────────────────────────────────────
	// ★ 리그 확장 콘텐츠 (사냥터 / 펫 / 별·별자리)
	// ─────────────────────────────────────────────

	public void OnLeagueMonsterKilled(int creatureId)
	{
		// Ignores ids of 0 or less and calls that happen before Storage exists.
		if (creatureId <= 0 || Storage == null) return;
		Storage.AddMonsterKill(creatureId);
		SteamAchievements.OnMonsterKilled(this);
	}

	public int GetMonsterKillCount(int creatureId)
	{
		if (Storage == null) return 0;
		return Storage.GetMonsterKillCount(creatureId);
	}

	public bool IsPetOwned(int petId)
	{
		return Storage.GetPet(petId) != null;
	}

	public bool IsPetUnlockReady(int petId)
	{
		PetData data = commonData != null ? commonData.GetPetData(petId) : null;
		if (data == null) return false;
		// 후원자 전용 펫은 자동해금 대상 아님.
		if (data.SupporterDlc) return false;
		// The pet needs a positive monster id and a positive kill count. It is ready once that
		// monster's kill count reaches the required count.
		if (data.UnlockMonsterId <= 0 || data.UnlockKillCount <= 0) return false;
		return GetMonsterKillCount(data.UnlockMonsterId) >= data.UnlockKillCount;
	}

	public bool ActivatePet(int petId)
	{
		PetData data = commonData != null ? commonData.GetPetData(petId) : null;
		if (data == null) return false;
		// The online path skips the local ownership, unlock and gold checks below and submits the
		// gold cost directly.
		if (OnlineMode.Enabled)
		{
			return submitOnlineAction(
				(rid, cb) => ApiClient.Instance.MetaActivatePet(petId, data.CostGold, rid, cb),
				"ActivatePet", (jo) => SteamAchievements.OnPetActivated(petId), false, null);
		}
		if (IsPetOwned(petId)) return false;
		if (!IsPetUnlockReady(petId)) return false;
		if (!IsFinitePositiveGoldPurchase(Storage.UserProp.Gold, data.CostGold))
		{
			if (null != DataText.Instance)
				Popup.Notification(DataText.Instance.GetText("TEXT_NOT_ENOUGH_GOLD"));
			return false;
		}

		if (!TrySpendGold(data.CostGold)) return false;
		// The new pet starts at level 1 in the OWNED state. Because pets add to the bonus totals,
		// the cache is marked stale.
		Storage.AddPet(new PetProperty { UserNo = UserNo, DataId = petId, Level = 1, EquipState = (int)PetEquipState.OWNED });
		_runeBonusDirty = true;
		PetChangedEvent?.Invoke();
		AbilityChangedEvent?.Invoke();

		if (null != DataText.Instance)
		{
			string petName = DataText.Instance.GetText(data.NameAlias);
			Popup.Notification(DataText.Instance.GetTextValue("TEXT_PET_ACTIVATED", petName));
		}
		SteamAchievements.OnPetActivated(petId);
		return true;
	}

	public double GetGoldBalance()
	{
		if (Storage == null) return 0;
		return Storage.UserProp.Gold;
	}

	public long GetTotalMonsterKills()
	{
		if (Storage == null) return 0;
		long sum = 0;
		// Adds up every creature's kill count into a long.
		foreach (var kv in Storage.GetMonsterKillCounts()) sum += kv.Value;
		return sum;
	}

	public int GetPurchasedOrbCount()
	{
		if (Storage == null) return 0;
		// Counts the entries in the rune level map, not the sum of their levels.
		return Storage.GetRuneNodeLevels().Count;
	}

	public int GetOwnedPetCount()
	{
		if (Storage == null || Storage.PetList == null) return 0;
		return Storage.PetList.Count;
	}

	public bool HasAnyStarPurchased()
	{
		if (commonData == null || Storage == null) return false;
		List<ConstellationData> list = commonData.GetConstellationList();
		for (int c = 0; c < list.Count; c++)
		{
			ConstellationData cdata = list[c];
			for (int i = 0; i < cdata.Stars.Count; i++)
			{
				// True as soon as any star in any constellation has a level above 0.
				if (Storage.GetStarLevel(cdata.Stars[i].Id) > 0) return true;
			}
		}
		return false;
	}

	public bool HasCompletedConstellation()
	{
		if (commonData == null || Storage == null) return false;
		List<ConstellationData> list = commonData.GetConstellationList();
		for (int c = 0; c < list.Count; c++)
		{
			ConstellationData cdata = list[c];
			int total = 0;
			int done = 0;
			// A constellation counts as complete when its star levels add up to at least the sum
			// of their max levels. A constellation with a max total of 0 never counts.
			for (int i = 0; i < cdata.Stars.Count; i++)
			{
				StarNodeData star = cdata.Stars[i];
				total += star.MaxLevel;
				int lv = Storage.GetStarLevel(star.Id);
				if (lv > 0) done += lv;
			}
			if (total > 0 && done >= total) return true;
		}
		return false;
	}

	/// <summary>보유 장비 중 최고 등급 인덱스 (-1=없음). 인벤토리+장착 합산.</summary>
	public int GetMaxOwnedGearGradeIndex()
	{
		// Returns -1 when nothing is owned. It scans the inventory and then the equipped gear of
		// each class from WARRIOR to ARCHER.
		if (Storage == null) return -1;
		int maxIdx = -1;
		List<GearInstanceProperty> pool = Storage.GetGearInventory();
		if (pool != null)
		{
			foreach (GearInstanceProperty g in pool)
			{
				if (g == null) continue;
				int idx = GearDomainRules.InstanceGradeIndex(g);
				if (idx > maxIdx) maxIdx = idx;
			}
		}
		for (int ct = (int)CreatureType.WARRIOR; ct <= (int)CreatureType.ARCHER; ct++)
		{
			List<GearInstanceProperty> equipped = Storage.GetEquippedGears((CreatureType)ct);
			if (equipped == null) continue;
			foreach (GearInstanceProperty g in equipped)
			{
				if (g == null) continue;
				int idx = GearDomainRules.InstanceGradeIndex(g);
				if (idx > maxIdx) maxIdx = idx;
			}
		}
		return maxIdx;
	}

	// -----------------------------------------------------------------
	// ★ rune / star / constellation / pet effect 합계 캐시
	// -----------------------------------------------------------------

	private void RebuildRuneBonus()
	{
		// Reuses the dictionary instead of allocating a new one. Without data the cache stays
		// empty but is still marked fresh.
		if (_runeBonusCache == null)
			_runeBonusCache = new System.Collections.Generic.Dictionary<GameStruct.RuneEffectType, double>();
		else
			_runeBonusCache.Clear();

		if (commonData == null || Storage == null)
		{
			_runeBonusDirty = false;
			return;
		}

		// Adds an amount to the running total for an effect and ignores NONE.
		void Add(GameStruct.RuneEffectType effect, double amount)
		{
			if (effect == GameStruct.RuneEffectType.NONE) return;
			if (_runeBonusCache.TryGetValue(effect, out double cur))
				_runeBonusCache[effect] = cur + amount;
			else
				_runeBonusCache[effect] = amount;
		}

		// 1) 표준 룬 노드 — saved level 만큼 LevelData 를 합산
		foreach (var kv in Storage.GetRuneNodeLevels())
		{
			int runeKey = kv.Key;
			int lv = kv.Value;
			if (lv <= 0) continue;
			var node = commonData.GetRuneNode(runeKey);
			if (node == null || node.Effect == GameStruct.RuneEffectType.NONE) continue;
			double sum = 0;
			// Adds the level rows from 1 up to the saved level, for example values 2, 2 and 5 give
			// 9 at level 3. Missing rows add nothing.
			for (int l = 1; l <= lv; ++l)
			{
				var level = commonData.GetRuneLevelData(runeKey, l);
				if (level != null) sum += level.Value;
			}
			Add(node.Effect, sum);
		}

		// 2) 별 — star 자체 effect/value/level + 별자리 키스톤 진행도 보너스 합산
		var constellations = commonData.GetConstellationList();
		for (int cIdx = 0; cIdx < constellations.Count; cIdx++)
		{
			var c = constellations[cIdx];
			int starTotal = 0;
			int starDone = 0;
			for (int s = 0; s < c.Stars.Count; s++)
			{
				var star = c.Stars[s];
				starTotal += star.MaxLevel;
				int lv = Storage.GetStarLevel(star.Id);
				if (lv > 0)
				{
					starDone += lv;
					// A star adds ValuePerLevel times its level.
					if (star.Effect != GameStruct.RuneEffectType.NONE)
						Add(star.Effect, star.ValuePerLevel * lv);
				}
			}
			// 별자리 키스톤 — 진행도(보유 레벨 합 / 최대 레벨 합)에 따라 적용
			if (starTotal > 0 && c.KeystoneEffect != GameStruct.RuneEffectType.NONE)
			{
				// Only one keystone tier applies and the tiers do not stack. Max levels 3+3+3 = 9
				// with levels 2+2+2 = 6 give about 0.667 and Keystone66. A total of 3 gives about
				// 0.333 and Keystone33.
				double progress = (double)starDone / (double)starTotal;
				double valToAdd = 0;
				if (progress >= 1.0)      valToAdd = c.Keystone100; // 100%
				else if (progress >= 0.66) valToAdd = c.Keystone66;  // 66% 이상
				else if (progress >= 0.33) valToAdd = c.Keystone33;  // 33% 이상
				// Keystone values of 0 or less are not added.
				if (valToAdd > 0)
					Add(c.KeystoneEffect, valToAdd);
			}
		}

		// 3) 펫 (owned pet) — bonus entry 자체 effect/value
		if (Storage.PetList != null)
		{
			// Every entry in PetList is counted whatever its equip state, with the key used as the
			// pet data id.
			foreach (var kv in Storage.PetList)
			{
				var pet = commonData.GetPetData(kv.Key);
				if (pet == null) continue;
				addPetBonus(pet.BonusEffect1, pet.BonusValue1);
				addPetBonus(pet.BonusEffect2, pet.BonusValue2);
				addPetBonus(pet.BonusEffect3, pet.BonusValue3);
			}
		}

		_runeBonusDirty = false;
	}

	/// <summary>
	/// Unlike the local Add, this also ignores values of 0 or less.
	/// </summary>
	private void addPetBonus(GameStruct.RuneEffectType effect, double value)
	{
		if (effect == GameStruct.RuneEffectType.NONE || value <= 0) return;
		if (_runeBonusCache.TryGetValue(effect, out double cur))
			_runeBonusCache[effect] = cur + value;
		else
			_runeBonusCache[effect] = value;
	}

	/// <summary>별(Star)의 현재 레벨.</summary>
	public int GetStarLevel(int starId)
	{
		// Reads the stored level directly.
		return Storage.GetStarLevel(starId);
	}
}
}
