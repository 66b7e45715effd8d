/*
 * Player operations on items, gold, hero abilities, class number, stat-point skills and
 * action-skill decks; they read and write the shared Storage and commonData and raise Player
 * events after changes. Gold changes pass through UpdateMoney, which rounds the amount and throws
 * if the balance would leave the exact-integer range. Skill and passive changes take points from a
 * per-class hero status row. In online mode they only pre-check and send the selected stage preset
 * page and its revision to ApiClient through submitOnlineAction; offline they update Storage
 * directly and fire the level-up events. First-clear rewards go through GiveReward, with a direct
 * UpdateItem and MarkNewItem when it returns false.
 */
using System;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.SceneManagement;
using GameStruct;
using UnityEngine.UI.Extensions;
using Newtonsoft.Json.Linq;

namespace TordeTec
{
    /// <summary>
    /// 플레이어 정보.
    /// </summary>
    public partial class Player : SingletonObject<Player>
    {
        /********** 아이템 **********/
        // 아이템 획득, 사용, 구매 메서드 <-- 클라이언트에서 호출
        public void ShowItemAcquisitionNotification(
            GameStruct.ItemType type, int dataId, double count, float duration = 0.65f)
        {
            // Builds the popup text from the amount formatted by ToMoneyString and the item name
            // looked up by type and data id, both substituted into the TEXT_GETTING_ITEM_VALUE
            // template; the popup stays up for duration seconds, 0.65 by default.
            var text = count.ToMoneyString();
            var item = SingletonObject<DataGame>.Instance.GetItemName(type, dataId);
            Popup.Notification(
                SingletonObject<DataText>.Instance.GetTextValue(
                    "TEXT_GETTING_ITEM_VALUE", item, text),
                duration, true);
        }
        public void NotifyCoinChestAcquired(int count, bool playSound = true)
        {
            // A zero or negative count leaves no mark, popup or sound.
            if (count <= 0)
            {
                return;
            }
            MarkNewItem(GameStruct.ItemType.COIN, 601, count);
            // Uses 1.3 seconds, twice the default popup time.
            ShowItemAcquisitionNotification(
                GameStruct.ItemType.COIN, 601, count, 1.3f);
            // The sound is skipped when playSound is false or no SoundManager instance exists, so
            // the notice still shows without one.
            if (playSound &&
                SingletonObject<SoundManager>.Instance != null)
            {
                SingletonObject<SoundManager>.Instance.PlaySFX(
                    "SOUND_EFFECT_GET_ITEM");
            }
        }
        /********** 프로퍼티 **********/
        // 재화 설정
        public void UpdateMoney(double gold, long diamond = 0)
        {
            // Throws rather than returning when no player state is loaded, so callers cannot
            // mistake a skipped gold change for a successful one.
            if (Storage == null || Storage.UserProp == null)
                throw new InvalidOperationException(
                    "UpdateMoney requires a loaded player state.");
            var current = Storage.UserProp.Gold;
            // Rejects a non-finite amount and a stored balance that is not a whole number in
            // 0..9007199254740991 (2^53 − 1, the largest integer a double holds exactly); above
            // that, adding 1 may leave the value unchanged, so totals would drift.
            if (double.IsNaN(gold) || double.IsInfinity(gold) ||
                double.IsNaN(current) || double.IsInfinity(current) ||
                current < 0.0 ||
                current > 9007199254740991d ||
                current != Math.Truncate(current))
                throw new InvalidOperationException(string.Format(
                    "Invalid Gold mutation/state: {0} + {1}.",
                    current, gold));
            // Math.Round uses banker's rounding by default, so 2.5 becomes 2 and 3.5 becomes 4;
            // the amount applied is this whole delta, not the raw argument. Example: balance 100
            // and gold −30.4 give delta −30 and next 70; gold −150 gives next −50, which throws
            // below before anything is written.
            var delta = Math.Round(gold);
            var next = current + delta;
            if (double.IsNaN(delta) || double.IsInfinity(delta) ||
                double.IsNaN(next) || double.IsInfinity(next) ||
                next < 0.0 ||
                next > 9007199254740991d)
                throw new InvalidOperationException(string.Format(
                    "Gold mutation leaves the exact safe range: {0} + {1}.",
                    current, delta));
            // Diamond is passed to Storage without the checks applied to gold above.
            Storage.UpdateMoney(delta, diamond);
            // Only a gain fires the acquisition event, refreshes the hero-enhancement notification
            // and adds to TotalGold and the achievement counter; spending and zero-gold calls such
            // as diamond-only charges skip all four.
            if (0d < delta)
            {
                MoneyAcquiredEvent?.Invoke(GameStruct.ItemType.GOLD, 0);
                SingletonObject<ContentsNotification>.Instance.UpdateNotification(
                    NotificationType.HERO_ENHANCEMENT_AVAILABLE);
                PlayInfo.TotalGold += delta;
                SteamAchievements.OnGoldGained(delta);
            }
        }
        public void UpdateUserName(string userName)
        {
            // Works only offline; in online mode the call does nothing.
            if (OnlineMode.Enabled)
                return;
            // The cost comes from the server rule table; a player short of diamonds is returned
            // silently with no popup.
            int cost = (int)commonData.GetRuleServer("CHANGE_NICKNAME_COST");
            if (UserProperty.Diamond < cost)
                return;
            // The balance before charging is kept so the log line can record both the before and
            // after values.
            var prevDia = UserProperty.Diamond;
            // A gold delta of 0 passes UpdateMoney's checks without any gain side effects, so only
            // diamonds change; it still throws if the stored gold is invalid.
            UpdateMoney(0, -cost);
            SingletonObject<ClientLogging>.Instance.Send(
                $"CD, NMC, val:{-cost}, cur:{UserProperty.Diamond}",
                15,
                -cost,
                prevDia,
                UserProperty.Diamond);
            // The name is stored only after the charge and the log, so a throw while charging
            // leaves the old name.
            Storage.UpdateUserName(userName);
            NicknameChangedEvent?.Invoke();
        }

        /// <summary>
        /// Raises the same event UpdateUserName raises, without changing any stored name or
        /// balance.
        /// </summary>
        public void NotifyNicknameChanged()
        {
            NicknameChangedEvent?.Invoke();
        }

        public void ResetSkill()
        {
            return;
        }
        /// <summary>영웅 능력치 업그레이드</summary>
        /// <param name="creatureType">별자리 종류. 곧 영웅 클래스</param>
        /// <param name="type">능력치 종류</param>
        /// <param name="count">강화 횟수</param>
        public void UpgradeAbility(GameStruct.CreatureType creatureType,GameStruct.AbilityType type, int count)
        {
            // Starts from the stored level (0 when no row exists) and charges one level at a time,
            // capped by the class's max level from DataGame's common data.
            int maxLevel = SingletonObject<DataGame>.Instance.CommonData.GetLevelAbilityMaxLevel(creatureType,type);
            double cost = 0;
            var sp = Storage.GetHeroAbility((byte)creatureType, (byte)type);
            int currentLevel = 0;
            if (sp != null)
                currentLevel = sp.AbilityValue;
            int actualDelta = 0;
            // Each pass pays for the level being left, the cost at currentLevel + actualDelta, and
            // stops at the cap or at the first failed payment, which shows a popup; payments
            // already made stay spent. Example: level 3, max 5, count 4 charges levels 3 and 4,
            // then breaks with actualDelta 2 and target level 5.
            for (; actualDelta < count; actualDelta++)
            {
                if (maxLevel <= currentLevel + actualDelta)
                    break;
                cost = commonData.GetLevelAbilityCost(type, currentLevel + actualDelta);
                if (!TrySpendGold(cost))
                {
                    Popup.Notification(SingletonObject<DataText>.Instance.GetText("TEXT_NOTIFICATION_NOT_ENOUGH_GOLD"));
                    break;
                }
            }
            // Nothing was bought, either already at max or the first payment failed, so no level,
            // quest or event changes.
            if (actualDelta < 1)
                return;
            int targetLevel = currentLevel + actualDelta;
            // Reads the row again to choose between inserting a new row and updating the existing
            // one.
            var abilityData = Storage.GetHeroAbility((byte)creatureType, (byte)type);
            if (abilityData == null)
            {
                // 로컬 플레이어 최초 생성시엔 전부 0 으로 클라이언트에는 세팅 없이 처리하고
                // 강화할 경우 있으면 서버에서 뽑아온 데이터, 없으면 아예 새로 등록 처리
                abilityData = new HeroAbilityProperty()
                {
                    UserNo = UserNo,
                    DataId = (byte)creatureType,
                    AbilityType = (byte)type,
                    AbilityValue = targetLevel
                };
                Storage.AddHeroAbility(abilityData);
            }
            else
            {
                Storage.UpdateHeroAbility((byte)creatureType, (byte)type, targetLevel);
            }
            // 전사일 경우 중첩 퀘스트 처리. qno.tsv 에 미리 처리 해놓았음.
            if (GameStruct.CreatureType.WARRIOR == creatureType)
            {
                // Each quest below gets progress equal to the levels actually bought, not the
                // requested count.
                switch (type)
                {
                    case GameStruct.AbilityType.DEFENSIVE:
                        DoQuest(701, actualDelta);
                        DoQuest(704, actualDelta);
                        DoQuest(710, actualDelta);
                        DoQuest(718, actualDelta);
                        DoQuest(733, actualDelta);
                        DoQuest(749, actualDelta);
                        DoQuest(760, actualDelta);
                        break;
                    case GameStruct.AbilityType.STRENGTH:
                        DoQuest(702, actualDelta);
                        DoQuest(705, actualDelta);
                        DoQuest(711, actualDelta);
                        DoQuest(719, actualDelta);
                        DoQuest(734, actualDelta);
                        DoQuest(750, actualDelta);
                        DoQuest(761, actualDelta);
                        break;
                    case GameStruct.AbilityType.HEALTH:
                        DoQuest(707, actualDelta);
                        DoQuest(727, actualDelta);
                        DoQuest(751, actualDelta);
                        break;
                    default:
                        break;
                }
            }
            // These two quests advance for every class and ability type.
            DoQuest(22, actualDelta);
            DoQuest(44, actualDelta);
            // The event and the notification refresh come after the new level is stored, so
            // listeners read the updated value.
            AbilityChangedEvent?.Invoke();
            SingletonObject<ContentsNotification>.Instance.UpdateNotification(NotificationType.HERO_ENHANCEMENT_AVAILABLE);
        }
        public void AdjustMaxHeroAbility()
        {
            // Works only offline. Finds abilities stored above their current max level, lowers
            // them to the max and refunds the gold those extra levels cost.
            if (OnlineMode.Enabled)
                return;
            // Planned changes are collected first and written only after every cost has been
            // checked and summed, so a bad cost or an overflow leaves all levels and gold
            // untouched.
            var adjustments = new List<(CreatureType creatureType, AbilityType type, int level)>();
            long exactRollbackGold = 0;
            try
            {
                for (CreatureType creatureType = CreatureType.WARRIOR; creatureType <= CreatureType.TRANSCENDENCE; creatureType++)
                {
                    foreach (var kv in commonData.levelAbilityData[creatureType])
                    {
                        var sp = Storage.GetHeroAbility((byte)creatureType, (byte)kv.Key);
                        int currentLevel = sp?.AbilityValue ?? 0;
                        if (currentLevel <= kv.Value.MaxLevel)
                            continue;
                        // Sums the cost of each level from the max up to one below the stored
                        // level. Example: max 10 and stored 12 add the costs at levels 10 and 11.
                        for (int level = kv.Value.MaxLevel; level < currentLevel; level++)
                        {
                            double cost = commonData.GetLevelAbilityCost(kv.Key, level);
                            // Any cost that is not a positive whole number within 2^53 − 1 aborts
                            // the whole adjustment, since the refund must be an exact integer.
                            if (double.IsNaN(cost) || double.IsInfinity(cost) ||
                                cost <= 0.0 ||
                                cost > 9007199254740991d ||
                                cost != Math.Truncate(cost))
                                return;
                            // checked turns a long overflow into OverflowException, which the
                            // catch below ends in a silent return.
                            exactRollbackGold = checked(exactRollbackGold + (long)cost);
                        }
                        adjustments.Add((creatureType, kv.Key, kv.Value.MaxLevel));
                    }
                }
            }
            catch (OverflowException)
            {
                return;
            }
            // Skips when nothing is above max, when the refund sum is not positive, or when
            // CanCreditGold refuses the amount.
            if (adjustments.Count == 0 || exactRollbackGold <= 0 ||
                !CanCreditGold(exactRollbackGold))
                return;
            // Levels are lowered first, then the summed refund is credited through UpdateMoney,
            // which fires its gold-gain side effects.
            foreach (var adjustment in adjustments)
                Storage.UpdateHeroAbility((byte)adjustment.creatureType,
                    (byte)adjustment.type, adjustment.level);
            UpdateMoney(exactRollbackGold, 0);
        }

        private void checkLeagueBattleFinished()
        {
            // 리그 배틀 종료 처리 여부 확인
            bool bInNowLeagueBattle = SingletonObject<DataGame>.Instance.clientStoredData.ReservedBoolValues[(int)GameStruct.ReservedBoolValues.LEAGUE_BATTLE_IS_END];
            // Once the end flag is set the method returns at once, so the penalty below applies at
            // most once while the flag stays set.
            if (bInNowLeagueBattle == true)
                return;
            
            int point = (int)SingletonObject<DataGame>.Instance.CommonData.GetRuleServer("PVP_LOSE_MIN");
            // The deduction is the integer average of the two rule values: 10 and 30 give (30 +
            // 10) × 0.5 = 20.
            int highPoint = (int)(((int)SingletonObject<DataGame>.Instance.CommonData.GetRuleServer("PVP_LOSE_MAX") + point) * 0.5);
            // The rating is reduced only when it is at least that amount, so this step cannot take
            // it below zero; either way the flag is set and saved.
            if(highPoint <= Storage.RankingProp.Rating)
            {
                Storage.UpdateBattleResult(-highPoint, 0, 0, 0, 0);
            }
            SingletonObject<DataGame>.Instance.clientStoredData.ReservedBoolValues[
                (int)GameStruct.ReservedBoolValues.LEAGUE_BATTLE_IS_END] = true;
            SingletonObject<DataGame>.Instance.SaveClientStoredData();
        }
        /// <summary>
        /// 아이템 증감
        /// </summary>
        public void UpdateItem(ItemType itemType, int itemId, long itemValue, int durationMin = 0)
        {
            // Adds itemValue to an existing row, or creates a row when there is none.
            var item = Storage.GetItem(itemType, itemId);
            if (item == null)
            {
                // A negative change to an item the player does not hold is ignored.
                if (itemValue < 0)
                    return;
                // Created and Expired both use server time; Expired is durationMin minutes later,
                // so with the default 0 the two match.
                item = new ItemProperty()
                {
                    UserNo = UserNo,
                    ItemType = itemType,
                    ItemId = itemId,
                    Count = itemValue,
                    Created = SingletonObject<DataServer>.Instance.GetServerTime(),
                    Expired = SingletonObject<DataServer>.Instance.GetServerTime().AddMinutes(durationMin)
                };
                // If storage rejects the add or the update, no event or notification fires.
                if (!Storage.AddItem(item))
                    return;
            }
            else
            {
                if (!Storage.UpdateItem(itemType, itemId, itemValue))
                    return;
            }
            // Coin changes of either sign announce an acquisition and refresh the medal-promotion
            // and elixir level-up notifications.
            if (GameStruct.ItemType.COIN == itemType)
            {
                MoneyAcquiredEvent?.Invoke(GameStruct.ItemType.COIN, itemId);
                SingletonObject<ContentsNotification>.Instance.UpdateNotification(NotificationType.MEDAL_PROMOTION_AVAILABLE);
                SingletonObject<ContentsNotification>.Instance.UpdateNotification(NotificationType.ELIXIR_LEVEL_UP_AVAILABLE);
            }
        }
        public int GetActBossEntryItemOwned(int difficultyTier)
        {
            // Entry items are found by the alias for the difficulty tier; no alias or no grocery
            // data yields 0.
            string alias = LeagueStage.GetActBossEntryItemAlias(difficultyTier);
            if (string.IsNullOrEmpty(alias))
                return 0;
            var data = commonData.GetGroceryData(alias);
            if (data == null)
                return 0;
            // Adds the usable container count (with the 0 argument passed through) and the
            // warehouse count as a long.
            long count = (long)GetUsableItemContainerCount(
                GameStruct.ItemType.COIN, data.Id, 0)
                + GetUsableItemWarehouseCount(
                    GameStruct.ItemType.COIN, data.Id);
            // Clamps to int.MaxValue so a large combined total cannot wrap negative in the int
            // result.
            return count <= int.MaxValue ? (int)count : int.MaxValue;
        }
        public bool HasActBossEntryItem(int difficultyTier)
        {
            // True when at least one entry item is held across container and warehouse.
            return GetActBossEntryItemOwned(difficultyTier) >= 1;
        }
        public void ConsumeActBossEntryItem(int difficultyTier)
        {
            // Resolves the item the same way as GetActBossEntryItemOwned and does nothing if that
            // fails; otherwise consumes exactly one unit through ConsumeItemPreferBag.
            string alias = LeagueStage.GetActBossEntryItemAlias(difficultyTier);
            if (string.IsNullOrEmpty(alias))
                return;
            var data = commonData.GetGroceryData(alias);
            if (data == null)
                return;
            const int quantity = 1;
            ConsumeItemPreferBag(GameStruct.ItemType.COIN, data.Id, quantity, true);
        }

        private static GameStruct.ItemType GetPreparationItemType(
            int difficultyTier, int region)
        {
            // Maps difficulty tier and region to the first-clear reward type, where NONE means no
            // item. Tier 1 and below give HERO_SOUL in regions 1, 3, 5, 7 and 8.
            if (difficultyTier <= 1)
            {
                switch (region)
                {
                    case 1:
                    case 3:
                    case 5:
                    case 7:
                    case 8:
                        return GameStruct.ItemType.HERO_SOUL;
                    default:
                        return ItemType.NONE;
                }
            }
            if (difficultyTier == 2)
            {
                // At tier 2, regions 1, 3 and 7 give HERO_SOUL and regions 5 and 8 give EXTRACT.
                switch (region)
                {
                    case 1:
                    case 3:
                    case 7:
                        return GameStruct.ItemType.HERO_SOUL;
                    default:
                        if (region == 5 || region == 8)
                            return GameStruct.ItemType.EXTRACT;
                        return ItemType.NONE;
                }
            }
            // Tiers 3 and up: regions 1 and 3 give HERO_SOUL, 5 and 8 EXTRACT, 7 ARTIFACT_PIECE;
            // every other region gets nothing.
            if (region == 1 || region == 3)
                return GameStruct.ItemType.HERO_SOUL;
            if (region == 5 || region == 8)
                return GameStruct.ItemType.EXTRACT;
            if (region == 7)
                return GameStruct.ItemType.ARTIFACT_PIECE;
            return ItemType.NONE;
        }

        private static int GetPreparationMaterialId(int difficultyTier)
        {
            // Tiers 1 to 4 have their own ids; any other tier, including 5, 0 or a negative value,
            // takes the default.
            switch (difficultyTier)
            {
                case 1:
                    return 21;
                case 2:
                    return 93;
                case 3:
                    return 176;
                case 4:
                    return 287;
                default:
                    return 308;
            }
        }

        private static int GetPreparationItemId(
            int difficultyTier, int act, int region)
        {
            // The id follows the type chosen for the same tier and region, so both must get the
            // same arguments to pair up.
            GameStruct.ItemType itemType = GetPreparationItemType(
                difficultyTier, region);
            if (itemType == GameStruct.ItemType.HERO_SOUL)
                return GetPreparationMaterialId(difficultyTier);
            if (itemType == GameStruct.ItemType.EXTRACT)
            {
                // For EXTRACT, tier + 1 is clamped to 3..6 and region 8 adds 10. Example: tier 2
                // gives 3 in region 5 and 13 in region 8; tier 5 gives 6 or 16.
                int tier = Mathf.Clamp(difficultyTier + 1, 3, 6);
                return region == 8 ? tier + 10 : tier;
            }
            if (itemType == GameStruct.ItemType.ARTIFACT_PIECE)
            {
                // For ARTIFACT_PIECE, tier + 1 is clamped to 4..6 and offset by act: 100 for act
                // 2, 200 for act 3, 300 otherwise. Example: tier 4 in act 2 gives 105.
                int tier = Mathf.Clamp(difficultyTier + 1, 4, 6);
                int actOffset = act == 3 ? 200 : (act == 2 ? 100 : 300);
                return actOffset + tier;
            }
            // 0 means no item; the caller only rewards ids above 0.
            return 0;
        }

        public void GiveLeagueFirstClearReward(
            int clearedStage, int difficultyTier)
        {
            // Stages outside 1..40 give nothing, and the tier is clamped to 1..5 so the lookup
            // tables get a tier they handle.
            if (clearedStage < 1 || clearedStage > 40)
                return;

            if (difficultyTier < 1)
                difficultyTier = 1;
            if (difficultyTier > 5)
                difficultyTier = 5;

            // Region picks the reward type, and act picks the artifact-piece offset.
            int region = LeagueStage.GetRegion(clearedStage);
            int act = LeagueStage.GetMap(clearedStage);

            // Guaranteed direct first-clear material/item reward.
            GameStruct.ItemType firstClearItemType = GetPreparationItemType(
                difficultyTier, region);
            int firstClearItemId = GetPreparationItemId(
                difficultyTier, act, region);
            // Both a type and a positive id are needed, so regions mapped to NONE give no item.
            if (firstClearItemType != ItemType.NONE && firstClearItemId > 0)
            {
                var reward = new GameStruct.RewardData()
                {
                    ItemType = firstClearItemType,
                    DataId = firstClearItemId,
                    Value = 1,
                };
                // When GiveReward returns false the item is added directly and marked new instead;
                // the notification shows in both cases.
                if (!GiveReward(reward))
                {
                    UpdateItem(firstClearItemType, firstClearItemId, 1);
                    MarkNewItem(firstClearItemType, firstClearItemId, 1);
                }
                ShowItemAcquisitionNotification(reward);
            }

            // Boss clear ticket for the current difficulty tier.
            if (LeagueStage.GetRegion(clearedStage) == 9)
            {
                // Region 9 stages also grant act-boss entry tickets for the clamped tier, as many
                // as FirstClearActBossTicketCount; a missing alias or grocery entry skips the
                // ticket.
                string ticketAlias = LeagueStage.GetActBossEntryItemAlias(difficultyTier);
                GameStruct.GroceryData ticketData = string.IsNullOrEmpty(ticketAlias) ? null : commonData.GetGroceryData(ticketAlias);
                if (ticketData != null)
                {
                    int ticketCount = commonData.FirstClearActBossTicketCount;
                    var reward = new GameStruct.RewardData()
                    {
                        ItemType = GameStruct.ItemType.COIN,
                        DataId = ticketData.Id,
                        Value = ticketCount
                    };
                    // Same fallback as the item reward: a direct coin update and a new mark when
                    // GiveReward returns false.
                    if (!GiveReward(reward))
                    {
                        UpdateItem(GameStruct.ItemType.COIN, ticketData.Id, ticketCount);
                        MarkNewItem(GameStruct.ItemType.COIN, ticketData.Id, ticketCount);
                    }
                    ShowItemAcquisitionNotification(reward);
                }
            }

            // The log entry is skipped when DataText has no instance; the rewards have already
            // been given by then.
            if (null != SingletonObject<DataText>.Instance)
                GameLog.Add(GameLogCategory.StageClear,
                    SingletonObject<DataText>.Instance.GetTextValue(
                        "TEXT_LOG_FIRST_CLEAR",
                        LeagueStage.GetDisplay(clearedStage)));
        }

        /********** 캐릭터 **********/
        // 클래스 변경 <-- 클라이언트에서 호출
        public void UpdateClassNo(GameStruct.ItemGrade grade)
        {
            // The stored class number is the grade plus one, and choosing the class already held
            // stores 0 instead, so the same call toggles it off. Example: grade value 2 gives 3,
            // or 0 if the class is already 3.
            byte classNo = (byte)(grade + 1);

            if (UserProperty.ClassNo == classNo)
                classNo = 0;

            // The event fires after the write, so listeners read the new class number.
            Storage.UpdateClassNo(classNo);
            ClassChangedEvent.Invoke();
        }

        // 클래스별 스킬
        // 스킬 레벨 업 <-- 클라이언트에서 호출
        public int GetActiveSkillMaxLevel(GameStruct.CreatureType type, int skillGroupId)
        {
            // The authored MaxLevel is used only when positive; missing data or 0 falls back to
            // MAX_STAT_POINT_SKILL_LEVEL.
            var data = commonData.GetSkillData(type, skillGroupId);
            if (data != null && 0 < data.MaxLevel)
                return data.MaxLevel;
            return MAX_STAT_POINT_SKILL_LEVEL;
        }

        public int GetPassiveSkillMaxLevel(GameStruct.CreatureType type, int passiveId)
        {
            GameStruct.AbilityType[] stats;
            // passiveId is a 1-based index into the class's PassiveStats array, so id 1 reads
            // stats[0]; ids outside 1..Length, or a class with no entry, get the fallback cap.
            if (HeroSkillFrame.PassiveStats.TryGetValue(type, out stats) &&
                1 <= passiveId && passiveId <= stats.Length)
                return BattleParameterCalculator.PassiveMaxLevel(stats[passiveId - 1]);
            return MAX_STAT_POINT_SKILL_LEVEL;
        }

        private bool spendHeroStatPoint(GameStruct.CreatureType type,
            int chargeCreatureId, int cost)
        {
            // The class hero id is (class − 1) × 100 + 1, so class value 1 gives 1 and 2 gives
            // 101. Every stat-point helper below uses the same formula, so all draw from one pool
            // per class.
            int heroId = ((int)type - 1) * 100 + 1;
            var heroStatus = Storage.GetHeroStatus(type, heroId);
            // A missing status row counts as having no points; the popup is shown here, so callers
            // only return false.
            if (heroStatus == null || heroStatus.StatPoint < cost)
            {
                Popup.Notification(SingletonObject<DataText>.Instance.GetText(
                    "TEXT_NOT_ENOUGH_STAT_POINT"));
                return false;
            }
            // The row from storage is changed in place, then HERO_STATUS is flagged so the change
            // gets synced.
            heroStatus.StatPoint -= cost;
            Storage.SetDataChanged(GameStruct.PropertySyncType.HERO_STATUS);
            return true;
        }

        private bool refundHeroStatPoint(GameStruct.CreatureType type,
            int chargeCreatureId, int amount)
        {
            // Zero or negative refunds are refused, and nothing is refunded to a class with no
            // status row.
            if (amount <= 0)
                return false;
            int heroId = ((int)type - 1) * 100 + 1;
            var heroStatus = Storage.GetHeroStatus(type, heroId);
            if (heroStatus == null)
                return false;
            heroStatus.StatPoint += amount;
            Storage.SetDataChanged(GameStruct.PropertySyncType.HERO_STATUS);
            return true;
        }

        private bool hasHeroStatPoint(GameStruct.CreatureType type, int cost)
        {
            // A check with no popup, used before online requests; the caller shows the message.
            int heroId = ((int)type - 1) * 100 + 1;
            var heroStatus = Storage.GetHeroStatus(type, heroId);
            return heroStatus != null && heroStatus.StatPoint >= cost;
        }

        /// <summary>Whether any unlocked class hero still holds unspent stat points.</summary>
        public bool HasRemainingHeroStatPoint()
        {
            // Only unlocked classes count, and with no storage the answer is false.
            if (Storage == null)
                return false;
            for (GameStruct.CreatureType type = GameStruct.CreatureType.WARRIOR; type <= GameStruct.CreatureType.TRANSCENDENCE; type++)
            {
                if (!IsClassUnlocked(type))
                    continue;
                int heroId = ((int)type - 1) * 100 + 1;
                HeroStatusProperty heroStatus = Storage.GetHeroStatus(type, heroId);
                if (heroStatus != null && heroStatus.StatPoint > 0)
                    return true;
            }
            return false;
        }

        private int getClassHeroLevel(GameStruct.CreatureType type)
        {
            // A missing status reads as level 0, which the unlock checks then compare against.
            int heroId = ((int)type - 1) * 100 + 1;
            var heroStatus = Storage.GetHeroStatus(type, heroId);
            if (heroStatus == null)
                return 0;
            return heroStatus.Level;
        }

        private int getStatPointSkillRefund(int level, int authoredMaxLevel)
        {
            // The refund rule lives in SkillDomainRules and is shared by active and passive
            // resets.
            return GameStruct.SkillDomainRules.ResetRefundStatPoints(
                level, authoredMaxLevel);
        }

        /// <summary>
        /// 클래스별 스킬 강화([+]) — 스탯 포인트 1 소비.
        /// chargeCreatureId: 공통 주머니(HeroStatusProperty.StatPoint)에서 소비·환급하므로
        /// 소비·환급에 영향이 없는 인자다.
        /// </summary>
        public bool LevelUpActiveSkillByStatPoint(
            GameStruct.CreatureType type, int chargeCreatureId, int skillGroupId)
        {
            // Checks run in order: act-boss lock, skill data, unlock by class hero level, then the
            // max level; each failure returns false before any point is spent.
            if (RejectActBossChange())
                return false;
            var data = commonData.GetSkillData(type, skillGroupId);
            if (data == null)
                return false;
            if (!GameStruct.SkillDomainRules.IsActiveSkillUnlocked(
                    getClassHeroLevel(type), skillGroupId))
                return false;
            var skill = Storage.GetSkill(type, skillGroupId);
            // The stored level is clamped by the skill's rules before it is compared with the cap;
            // a missing row counts as level 0.
            int level = GameStruct.SkillDomainRules.ClampLevel(
                data, skill?.Level ?? 0);
            if (GetActiveSkillMaxLevel(type, skillGroupId) <= level)
            {
                Popup.Notification(SingletonObject<DataText>.Instance.GetText(
                    "TEXT_SKILL_MAX_LEVEL"));
                return false;
            }
            // Online, the point check is only a local pre-check: the request carries the selected
            // stage preset page and its revision, and the result is whatever submitOnlineAction
            // returns. This path makes no local level change and raises no SkillLevelUpEvent.
            if (OnlineMode.Enabled)
            {
                if (!hasHeroStatPoint(type, 1))
                {
                    Popup.Notification(SingletonObject<DataText>.Instance.GetText(
                        "TEXT_NOT_ENOUGH_STAT_POINT"));
                    return false;
                }
                int page = Storage.SkillPresets.SelectedStagePage;
                long pageRevision = Storage.SkillPresets.StagePage().Revision;
                return submitOnlineAction(
                    (rid, cb) => ApiClient.Instance.SkillActiveLevelUp(
                        (int)type, skillGroupId, page, pageRevision, rid, cb),
                    "SkillActiveUp");
            }
            else
            {
                // Offline, the point is spent first. A first purchase creates the row at level 1
                // with TranscendenceLevel 1; later ones write the clamped level + 1 and keep the
                // transcendence level.
                if (!spendHeroStatPoint(type, chargeCreatureId, 1))
                    return false;
                if (skill == null)
                {
                    Storage.AddSkill(new SkillProperty()
                    {
                        UserNo = UserNo,
                        Type = (byte)type,
                        DataId = skillGroupId,
                        Count = 0,
                        Level = 1,
                        TranscendenceLevel = 1,
                    });
                }
                else
                {
                    Storage.UpdateSkillLevel(type, skillGroupId,
                        (short)(level + 1),
                        skill.TranscendenceLevel);
                }
            }
            // Reached only on the offline path.
            SkillLevelUpEvent?.Invoke(skillGroupId);
            return true;
        }

        public bool AdjustActiveSkillByStatPoint(GameStruct.CreatureType type,
            int skillGroupId, bool maximum)
        {
            // Online only, and only for progression active groups; maximum is passed to
            // SkillActiveAdjust and also picks the action label.
            if (RejectActBossChange())
                return false;
            if (!OnlineMode.Enabled ||
                !GameStruct.SkillDomainRules.IsProgressionActiveGroup(skillGroupId))
                return false;
            if (commonData.GetSkillData(type, skillGroupId) == null)
                return false;
            int page = Storage.SkillPresets.SelectedStagePage;
            long pageRevision = Storage.SkillPresets.StagePage().Revision;
            return submitOnlineAction(
                (rid, cb) => ApiClient.Instance.SkillActiveAdjust(
                    (int)type, skillGroupId, maximum, page, pageRevision, rid, cb),
                maximum ? "SkillActiveMax" : "SkillActiveDown");
        }

        /// <summary>
        /// 클래스별 스킬 스탯포인트 회수([-]) — 레벨을 0으로 되돌리고 소비했던 SP를 돌려받는다.
        /// </summary>
        public bool ResetActiveSkillByStatPoint(
            GameStruct.CreatureType type, int chargeCreatureId, int skillGroupId)
        {
            if (RejectActBossChange())
                return false;
            if (!GameStruct.SkillDomainRules.IsProgressionActiveGroup(skillGroupId))
                return false;
            if (commonData.GetSkillData(type, skillGroupId) == null)
                return false;
            // The refund is computed from the stored level (0 with no row) and the cap; a zero
            // result stops before any request or removal.
            var skill = Storage.GetSkill(type, skillGroupId);
            int level = skill?.Level ?? 0;
            int refund = getStatPointSkillRefund(
                level, GetActiveSkillMaxLevel(type, skillGroupId));
            if (refund <= 0)
                return false;
            // 환급 대상 슬롯 기록을 먼저 확인 — 저장된 히어로 상태가 없으면 클래스를 시작한 적이 없는
            // 것이니 환급 대상이 아니다.
            int heroId = ((int)type - 1) * 100 + 1;
            if (Storage.GetHeroStatus(type, heroId) == null)
                return false;
            if (OnlineMode.Enabled)
            {
                int page = Storage.SkillPresets.SelectedStagePage;
                long pageRevision = Storage.SkillPresets.StagePage().Revision;
                return submitOnlineAction(
                    (rid, cb) => ApiClient.Instance.SkillActiveReset(
                        (int)type, skillGroupId, page, pageRevision, rid, cb),
                    "SkillActiveReset");
            }
            // 로컬 폴백: 부분 적용을 피하려고 환급 전에 제거 결과를 확인한다.
            if (!Storage.RemoveSkill(type, skillGroupId))
                return false;
            // 슬롯 장착도 같이 정리
            UnequipClassSkill(type, skillGroupId, false);
            // Runs after the row is removed and the skill unequipped, so points come back only
            // once the skill is gone; both events fire so level and slot views refresh.
            refundHeroStatPoint(type, chargeCreatureId, refund);
            SkillLevelUpEvent?.Invoke(skillGroupId);
            SkillSlotChangedEvent?.Invoke();
            return true;
        }

        /// <summary>
        /// 행동스킬 패시브별 강화([+]) — 스탯 포인트 1 소비.
        /// </summary>
        public bool LevelUpPassiveSkillByStatPoint(
            GameStruct.CreatureType type, int chargeCreatureId, int passiveId)
        {
            if (RejectActBossChange())
                return false;
            // Passive rows are keyed by the class hero id from the shared formula.
            int heroId = ((int)type - 1) * 100 + 1;
            if (!GameStruct.SkillDomainRules.IsPassiveSkillUnlocked(
                    getClassHeroLevel(type), passiveId))
                return false;
            var passive = Storage.GetHeroPassive(heroId, passiveId);
            // The cap combines the authored passive max with the class hero level through
            // PassiveInvestmentMaxLevel.
            int maxLevel = GameStruct.SkillDomainRules.PassiveInvestmentMaxLevel(
                GetPassiveSkillMaxLevel(type, passiveId),
                getClassHeroLevel(type));
            int level = passive?.Level ?? 0;
            // The stored level is clamped into 0..cap. Example: stored 7 with cap 5 gives 5, which
            // is at the cap and rejected; stored −1 gives 0.
            int safeLevel = Math.Max(0, Math.Min(level, maxLevel));
            if (maxLevel <= safeLevel)
            {
                Popup.Notification(SingletonObject<DataText>.Instance.GetText(
                    "TEXT_SKILL_MAX_LEVEL"));
                return false;
            }
            // As with active skills, online only pre-checks points and submits; storage and the
            // event change only offline.
            if (OnlineMode.Enabled)
            {
                if (!hasHeroStatPoint(type, 1))
                {
                    Popup.Notification(SingletonObject<DataText>.Instance.GetText(
                        "TEXT_NOT_ENOUGH_STAT_POINT"));
                    return false;
                }
                int page = Storage.SkillPresets.SelectedStagePage;
                long pageRevision = Storage.SkillPresets.StagePage().Revision;
                return submitOnlineAction(
                    (rid, cb) => ApiClient.Instance.SkillPassiveLevelUp(
                        (int)type, passiveId, page, pageRevision, rid, cb),
                    "SkillPassiveUp");
            }
            else
            {
                // Offline writes safeLevel + 1, or a new row at level 1.
                if (!spendHeroStatPoint(type, chargeCreatureId, 1))
                    return false;
                if (passive == null)
                {
                    Storage.AddHeroPassive(new HeroPassiveProperty()
                    {
                        UserNo = UserNo,
                        HeroId = heroId,
                        PassiveId = passiveId,
                        Level = 1,
                    });
                }
                else
                {
                    Storage.UpdateHeroPassive(heroId, passiveId,
                        (short)(safeLevel + 1));
                }
            }
            HeroSkillLevelUpEvent?.Invoke();
            return true;
        }

        public bool AdjustPassiveSkillByStatPoint(
            GameStruct.CreatureType type, int passiveId, bool maximum)
        {
            // Online only, restricted to progression passives; maximum is passed on and also picks
            // the action label.
            if (RejectActBossChange())
                return false;
            if (!OnlineMode.Enabled ||
                !GameStruct.SkillDomainRules.IsProgressionPassive(passiveId))
                return false;
            int page = Storage.SkillPresets.SelectedStagePage;
            long pageRevision = Storage.SkillPresets.StagePage().Revision;
            return submitOnlineAction(
                (rid, cb) => ApiClient.Instance.SkillPassiveAdjust(
                    (int)type, passiveId, maximum, page, pageRevision, rid, cb),
                maximum ? "SkillPassiveMax" : "SkillPassiveDown");
        }

        /// <summary>
        /// 행동스킬 패시브 스탯포인트 회수([-]) — 레벨을 0으로 되돌리고 소비했던 SP를 돌려받는다.
        /// </summary>
        public bool ResetPassiveSkillByStatPoint(
            GameStruct.CreatureType type, int chargeCreatureId, int passiveId)
        {
            if (RejectActBossChange())
                return false;
            if (!GameStruct.SkillDomainRules.IsProgressionPassive(passiveId))
                return false;
            int heroId = ((int)type - 1) * 100 + 1;
            var passive = Storage.GetHeroPassive(heroId, passiveId);
            // The refund uses the stored level and the authored passive max, not the
            // hero-level-limited cap that leveling uses.
            int level = passive?.Level ?? 0;
            int passiveMaxLevel = GetPassiveSkillMaxLevel(type, passiveId);
            int refund = getStatPointSkillRefund(level, passiveMaxLevel);
            if (refund <= 0)
                return false;
            // 환급 대상 슬롯 기록을 먼저 확인 — 저장된 히어로 상태가 없으면 클래스를 시작한 적이 없는
            // 것이니 환급 대상이 아니다.
            if (Storage.GetHeroStatus(type, heroId) == null)
                return false;
            if (OnlineMode.Enabled)
            {
                int page = Storage.SkillPresets.SelectedStagePage;
                long pageRevision = Storage.SkillPresets.StagePage().Revision;
                return submitOnlineAction(
                    (rid, cb) => ApiClient.Instance.SkillPassiveReset(
                        (int)type, passiveId, page, pageRevision, rid, cb),
                    "SkillPassiveReset");
            }
            else
            {
                // 로컬 폴백: lv 0은 행을 제거 — 부분 적용을 피해 환급 전에 먼저 확인한다.
                if (!Storage.RemoveHeroPassive(heroId, passiveId))
                    return false;
                // Points come back only after the row removal succeeded.
                refundHeroStatPoint(type, chargeCreatureId, refund);
            }
            HeroSkillLevelUpEvent?.Invoke();
            return true;
        }

        /********** 상호작용 스킬 **********/
        // 상호작용 스킬 변경
        public void ChangeSkillDeck(int index)
        {
            // The index is stored as a byte, so only 0..255 survive the cast.
            Storage.UpdateActionSkillDeckIndex((byte)index);
            SkillDeckChangedEvent?.Invoke();
        }
        public void ChangeSkillSlot(int skillId, int slotIndex)
        {
            // Works on the currently selected deck and does nothing when there is none.
            var deck = Storage.GetActionSkillDeck(Storage.UserProp.ActionSkillDeckIndex);
            if (deck == null)
                return;
            // Removing the skill from its other slot first keeps it from appearing twice in the
            // deck.
            UpequipSkill(skillId);
            Storage.UpdateActionSkillDeckSlot(
                (int)Storage.UserProp.ActionSkillDeckIndex, slotIndex, (short)skillId);
            SkillSlotChangedEvent?.Invoke();
            // Only a real skill id advances quest 729; clearing a slot with 0 does not.
            if (0 < skillId)
                DoQuest(729, 1); // 스킬 변경
        }
        public void UpequipSkill(int skillId)
        {
            var deck = Storage.GetActionSkillDeck(Storage.UserProp.ActionSkillDeckIndex);
            if (deck == null)
                return;
            // Only the first of the four slots holding the id is cleared; the slot event fires
            // even when none matched.
            for (int i = 0; i < 4; i++)
            {
                if (skillId == deck.SkillIdList[i])
                {
                    Storage.UpdateActionSkillDeckSlot((int)Storage.UserProp.ActionSkillDeckIndex, i, 0);
                    break;
                }
            }
            SkillSlotChangedEvent?.Invoke();
        }
        public bool IsEquippedSkill(int skillId)
        {
            var deck = Storage.GetActionSkillDeck(Storage.UserProp.ActionSkillDeckIndex);
            if (deck == null)
                return false;
            bool ret = false;
            // Scans the four slots of the currently selected deck.
            for (int i = 0; i < 4; i++)
            {
                if (skillId == deck.SkillIdList[i])
                {
                    ret = true;
                    break;
                }
            }
            return ret;
        }
        /********** 클래스별 슬롯바 **********/
        // 클래스별 덱 인덱스 = 클래스 번호 − 1 (전사 0..초월자 4).
        public static int ClassDeckIndex(GameStruct.CreatureType type)
        {
            // Class value 1 maps to deck 0.
            return (int)type - 1;
        }

        /// <summary>Returns the class's own equipped-skill deck, materializing an empty deck row on first access.</summary>
        public ActionSkillDeckProperty GetClassSkillDeck(GameStruct.CreatureType type)
        {
            // Types outside the class range get null and create nothing.
            if (type < CreatureType.WARRIOR || type > CreatureType.TRANSCENDENCE)
                return null;
            int deckIndex = ClassDeckIndex(type);
            var deck = Storage.GetActionSkillDeck(deckIndex);
            if (deck == null)
            {
                Storage.AddActionSkillDeck(new ActionSkillDeckProperty()
                {
                    DeckIndex = (byte)deckIndex,
                });
                // The deck is read back from storage after adding, so the caller gets the stored
                // row.
                deck = Storage.GetActionSkillDeck(deckIndex);
            }
            return deck;
        }

        /// <summary>Whether the class's skill is equipped in any of its 4 slots.</summary>
        public bool IsClassSkillEquipped(GameStruct.CreatureType type, int skillId)
        {
            // Needs both a valid class and canEquipClassSkill; unlike GetClassSkillDeck, a missing
            // deck reads as false and no row is created.
            if (type < CreatureType.WARRIOR || type > CreatureType.TRANSCENDENCE)
                return false;
            if (!canEquipClassSkill(type, skillId))
                return false;
            var deck = Storage.GetActionSkillDeck(ClassDeckIndex(type));
            if (deck == null)
                return false;
            for (int i = 0; i < 4; i++)
            {
                if (skillId == deck.SkillIdList[i])
                    return true;
            }
            return false;
        }
    }
}
