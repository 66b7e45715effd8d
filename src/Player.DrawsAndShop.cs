/*
 * Handles the player's spending and rewards: paid hero and skill draws, shop and pet purchases,
 * pet level-ups, equipping heroes, pets and costumes, event dungeon entry and rewards, dimension
 * tower scores and the assist option page. Each purchase path checks the balance first, deducts
 * through UpdateMoney, TrySpendGold or Storage, then grants the reward. After that it fires the
 * matching change event so listeners can refresh. Hero and skill draws roll a grade from the
 * random box's weights and pick from per-box grade pools cached in drawHeros and drawSkills.
 * DrawHero feeds UpdateHeroCount, which can in turn call SyntheticHero when automatic synthesis is
 * on.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using GameStruct;
using UnityEngine;
using Newtonsoft.Json.Linq;

namespace TordeTec
{
    public partial class Player : SingletonObject<Player>
    {
        /// <summary>
        /// Threshold for client logging in UpdateHeroCount and UpdateSkillCount: only heroes and
        /// skills whose grade is at or above the grade four steps below NIHILITY get an extra log
        /// line.
        /// </summary>
        private const ItemGrade LOGGING_MIN_GRADE = ItemGrade.NIHILITY - 4;

        #region 영웅
        /// <summary>
        /// Runs one hero draw purchase and returns the creatures drawn. A cost is charged only when
        /// the looked-up shop entry's own ShopType is SHOP; other shop types skip payment and go
        /// straight to the draw. Lack of funds, or a price type other than diamond or item, returns
        /// an empty list with nothing charged. Quests, achievements and the draw notification also
        /// advance only for SHOP entries.
        /// </summary>
        public List<CreatureData> DrawHero(ShopType shopType, int shopId)
        {
            List<CreatureData> heroDatas = new List<CreatureData>();
            var shopData = commonData.GetShopData(shopType, shopId);
            long currentDiamond;

            if (ShopType.SHOP == shopData.ShopType)
            {
                if (ItemType.DIAMOND == shopData.PriceType)
                {
                    int price = shopData.PriceValue;

                    int discountDiamond = this.UserProperty.DiscountDiamond;

                    if (0 < discountDiamond)
                    {
                        // DiscountDiamond is a percentage, and the cast truncates. For example,
                        // price 300 with discount 10 gives 300 * 0.9 = 270, and price 299 with
                        // discount 10 gives 269.1, stored as 269.
                        price = (int)(price * (1 - discountDiamond * 0.01));
                    }

                    // The balance is checked against the discounted price, so a discount can let a
                    // purchase through that the list price would block.
                    if (UserProperty.Diamond < price)
                    {
                        Popup.Notification(SingletonObject<DataText>.Instance.GetText("TEXT_NOTIFICATION_NOT_ENOUGH_DIAMOND"));

                        return heroDatas;
                    }

                    // The balance is captured before the deduction so the log entry below can
                    // record both the before and after values along with the price.
                    currentDiamond = this.UserProperty.Diamond;

                    this.UpdateMoney(0, -price);

                    this.PushClientLoggingData(GameStruct.ClientLoggingType.GE_1CNT, ClientLoggingSubType.CD_DH, shopId, currentDiamond, this.UserProperty.Diamond, price);
                }
                else if (ItemType.ITEM == shopData.PriceType)
                {
                    var itemData = Storage.GetItem(ItemType.ITEM, shopData.PriceDataId);

                    // A null item means the player holds none of the price item. Both null and too
                    // few copies are reported as not enough goods.
                    if (itemData == null || itemData.Count < shopData.PriceValue)
                    {
                        Popup.Notification(SingletonObject<DataText>.Instance.GetText("TEXT_NOTIFICATION_NOT_ENOUGH_GROCERY"));

                        return heroDatas;
                    }

                    // Item prices are taken at full PriceValue; the diamond discount is not
                    // applied to item costs.
                    Storage.UpdateItem(ItemType.ITEM, shopData.PriceDataId, -shopData.PriceValue, false);
                }

                else
                {
                    // Any price type other than diamond or item ends the draw with an empty list
                    // and no notification.
                    return heroDatas;
                }
            }

            // Reward.DataId selects the random box, and Reward.Value below is the number of draws
            // made from it.
            var randomBox = commonData.GetRandomBoxData(shopData.Reward.DataId);

            for (int k = 0; k < shopData.Reward.Value; k++)
            {
                var grade = ItemGrade.COMMON;

                // The roll is drawn between 0 and the box's total weight, then walked through
                // GradeProbs to pick a grade.
                var prob = UnityEngine.Random.Range(0, randomBox.TotalGradeProb);
                
                // Cumulative weight walk. With GradeProbs {60, 30, 10} and a roll of 75: 75 is not
                // below 60, so the roll becomes 15 and the grade moves one step up from COMMON.
                // Then 15 < 30 breaks, so the result is COMMON + 1. A roll of 5 stays COMMON.
                foreach (var gradeProb in randomBox.GradeProbs)
                {
                    if (prob < gradeProb) break;
                    prob = prob - gradeProb;
                    grade = grade + 1;
                }

                // Only CHARACTER boxes produce heroes. Other draw types hit continue, so the
                // returned list can be shorter than Reward.Value, or empty.
                if (DrawType.CHARACTER == randomBox.DrawType)
                {
                    // The grade pool for a box is built once, on the first draw from that box id,
                    // and reused by every later draw. It therefore reflects the creature data as
                    // it was at that first draw.
                    if (!drawHeros.ContainsKey(randomBox.Id))
                    {
                        drawHeros.Add(randomBox.Id, new Dictionary<ItemGrade, List<CreatureData>>());

                        // The creature table is copied into a list before iterating, so the pool
                        // is built from a snapshot of GetCreatureDatas.
                        var creatures = new List<KeyValuePair<int, CreatureData>>(commonData.GetCreatureDatas());

                        foreach (var creature in creatures)
                        {
                            // Only creatures whose type lies from WARRIOR up to but not including
                            // TOTAL enter the pool. The pool content is the same for every
                            // CHARACTER box; only the cache key differs.
                            if ((CreatureType.WARRIOR <= creature.Value.Type) && (CreatureType.TOTAL > creature.Value.Type))
                            {
                                if (!drawHeros[randomBox.Id].ContainsKey(creature.Value.Grade))
                                {
                                    drawHeros[randomBox.Id].Add(creature.Value.Grade, new List<CreatureData>());
                                }

                                drawHeros[randomBox.Id][creature.Value.Grade].Add(creature.Value);
                            }
                        }
                    }

                    // Picks uniformly within the rolled grade. Random.Range with int arguments
                    // excludes the upper bound, so the index stays inside the list. Every grade
                    // the roll can reach must have at least one creature in the pool.
                    heroDatas.Add(drawHeros[randomBox.Id][grade].ElementAt(UnityEngine.Random.Range(0, drawHeros[randomBox.Id][grade].Count())));
                }
                else
                {
                    continue;
                }
            }

            // Quests and achievements advance by the configured draw count, not by the number of
            // heroes actually returned.
            var rewardCount = (int)shopData.Reward.Value;

            if (ShopType.SHOP == shopData.ShopType)
            {
                // These quest counters advance only for paid shop draws, once per call, by the
                // draw count.
                DoQuest((int)QuestType.MINING_GA_5CNT, rewardCount);
                DoQuest((int)QuestType.MINING_DC_5CNT, rewardCount);
                DoQuest((int)QuestType.PC_HR_GA_5CNT, rewardCount);
                DoQuest((int)QuestType.PC_HR_DC_5CNT, rewardCount);
                DoQuest((int)QuestType.PC_HR_FA_5CNT, rewardCount);
                DoQuest((int)QuestType.PC_HR_DB_5CNT, rewardCount);

                // The event shop quests count only while the server rule ENABLE_EVENT_ITEM_SHOP is
                // positive.
                if (0 < SingletonObject<DataGame>.Instance.CommonData.GetRuleServer(RuleServerType.ENABLE_EVENT_ITEM_SHOP))
                {
                    DoQuest((int)QuestType.PC_PQ_GA_5CNT, rewardCount);
                    DoQuest((int)QuestType.PC_PQ_DC_5CNT, rewardCount);
                    DoQuest((int)QuestType.PC_PQ_FA_5CNT, rewardCount);
                }
            }

            // Heroes at or above this league-dependent grade are announced in the all-players
            // chat.
            ItemGrade systemMsgGrade = commonData.GetSystemMsgItemGrade(SystemMsgType.NEW_CHARACTER, GetCurrentLeague());

            // 한번만 저장하기 위해 플래그 설정
            bool saveFlag = false;

            // Each drawn hero adds one copy through UpdateHeroCount, which may create the hero's
            // status or trigger automatic synthesis.
            foreach (var heroData in heroDatas)
            {
                UpdateHeroCount(heroData.Id, 1);

                if (systemMsgGrade <= heroData.Grade)
                {
                    // The system chat message carries the hero's grade and id. Any announcement
                    // sets saveFlag so storage is flushed once after the loop, not once per hero.
                    SendPacket.Chat.ChatReq(ChatType.ALL, SystemMsgType.NEW_CHARACTER, heroData.Grade, "", heroData.Id);

                    saveFlag = true;
                }

                if (SingletonObject<DataGame>.Instance.IsTestMode)
                {
                    // Test mode only: logs each drawn hero's name, base power and cost as a
                    // warning for inspection.
                    Debug.LogWarning(commonData.GetText(heroData.NameAlias)
                    + ", CP:" + heroData.GetBasePower()
                    + ", COST:" + heroData.Cost);
                }
            }

            if (saveFlag)
            {
                // A single SendAll covers every hero granted above, and runs only when at least
                // one hero was announced.
                Storage.SendAll();
            }

            // Raised once after all heroes are granted, with NONE as the type, even when the list
            // is empty.
            if (null != HeroChangedEvent)
            {
                HeroChangedEvent(CreatureType.NONE);
            }

            if (ShopType.SHOP == shopData.ShopType)
            {
                // Draw achievements are tracked per draw type, with the id offset from DRAW by the
                // box's DrawType.
                var achievementId = (int)AchievementType.DRAW + (int)randomBox.DrawType;
                var achievement = Storage.GetAchievement(achievementId);

                // On the first draw of this type, progress starts at SubId 1 with RepeatCount
                // equal to this call's draw count.
                if (achievement == null)
                {
                    var newAchievement = new AchievementProperty()
                    {
                        UserNo = this.UserNo,
                        Id = achievementId,
                        SubId = 1,
                        RepeatCount = rewardCount,
                        Finished = 0,
                        ResetTime = SingletonObject<DataServer>.Instance.GetServerTime(),
                    };

                    Storage.AddAchievement(newAchievement);
                }
                else
                {
                    // Existing progress is raised by this call's draw count and marked changed so
                    // it is persisted.
                    Storage.UpdateAchievementRepeatCount(achievementId, achievement.RepeatCount + rewardCount);
                    Storage.SetAchievementDataChanged();
                }

                // Runs after the repeat count is updated so the completion check sees the new
                // total.
                CheckEquipmentDrawAchievement();

                SingletonObject<ContentsNotification>.Instance.UpdateNotification(NotificationType.EQUIPMENT_DRAW_HERO_REWARD);
            }

            return heroDatas;
        }

        /// <summary>
        /// Adds count copies of a hero by creature data id. Unknown ids are ignored. A hero not yet
        /// owned is created with Count = count, but only when count is zero or positive; a negative
        /// count for an unowned hero does nothing.
        /// </summary>
        public void UpdateHeroCount(int dataId, int count)
        {
            var creatureData = commonData.GetCreature(dataId);

            if (null == creatureData)
            {
                return;
            }

            // The status is looked up by creature type and data id, so both must match the stored
            // entry.
            var heroStatpus = Storage.GetHeroStatus(creatureData.Type, dataId);

            // 추가하지 않기 위해 마이너스를 방지한다.
            if (null == heroStatpus)
            {
                if (0 > count)
                {
                    return;
                }
                // A newly acquired hero starts at level 1, no experience, transcendence level 1
                // and not equipped.
                heroStatpus = new HeroStatusProperty()
                {
                    UserNo = this.UserNo,
                    Type = (byte)creatureData.Type,
                    DataId = dataId,
                    Level = 1,
                    Exp = 0,
                    Count = count,
                    TranscendenceLevel = 1,
                    EquipState = 0,
                };

                // The collection achievement is rechecked only on first acquisition, since that is
                // the only time the set of owned heroes grows.
                Storage.AddHeroStatus(creatureData.Type, heroStatpus);
                checkHeroCollectionAchievement();
            }
            else
            {
                // Existing heroes receive count as a change, the same way SyntheticHero passes its
                // negative amount to this storage call.
                Storage.UpdateHeroCount(creatureData.Type, dataId, count);
            }

            if (LOGGING_MIN_GRADE <= creatureData.Grade)
            {
                // Logs the hero id and the change amount for heroes at or above LOGGING_MIN_GRADE.
                SingletonObject<ClientLogging>.Instance.Send(string.Format("AH, dataId:{0}, count:{1}", dataId, count), (int)GameStruct.ClientLoggingType.OTHERS);
            }

            if (AutoHeroSynthesis)
            {
                // Automatic synthesis needs a gain, transcendence level 7 or more, and a grade
                // below NIHILITY. A hero created in this call has transcendence 1, so it never
                // qualifies here.
                if ((0 < count) && (heroStatpus.TranscendenceLevel >= 7) && (creatureData.Grade < ItemGrade.NIHILITY))
                {
                    SyntheticHero(creatureData.Id, false);
                }
            }
        }

        /// <summary>
        /// Equips a hero of the given type. In online mode it sends an equip request and updates
        /// the event listeners and the battle view at once, without changing Storage or quests
        /// here. Offline, it changes the stored equipped hero first and then advances the equip
        /// quest.
        /// </summary>
        public void ChangeHero(CreatureType type, int dataId)
        {
            if (OnlineMode.Enabled)
            {
                // The request goes through submitOnlineAction with the label "EquipCostume". The
                // lambda receives the request id and callback and forwards them to the API call.
                submitOnlineAction(
                    (rid, cb) => ApiClient.Instance.EquipCostume((int)type, dataId, rid, cb),
                    "EquipCostume"
                );

                if (HeroChangedEvent != null)
                    HeroChangedEvent(type);
                SingletonObject<Battle>.Instance.ChangeHero(type, dataId);
            }
            else
            {
                Storage.ChangeEquippedHero(type, dataId);
                if (HeroChangedEvent != null)
                    HeroChangedEvent(type);
                SingletonObject<Battle>.Instance.ChangeHero(type, dataId);
                DoQuest((int)QuestType.MINING_JOB_OC_5CNT, 1);
            }
        }

        /// <summary>
        /// Merges surplus copies of a hero into the creature whose id is one higher. It returns
        /// false when the creature is unknown, is NIHILITY grade or above, is not owned, is below
        /// transcendence 7, or has fewer copies than the server rule requires.
        /// </summary>
        public bool SyntheticHero(int creatureId, bool notify = true)
        {
            var creatureData = commonData.GetCreature(creatureId);

            if (null == creatureData)
            {
                return false;
            }

            if (ItemGrade.NIHILITY <= creatureData.Grade)
            {
                return false;
            }

            var heroStatpus = Storage.GetHeroStatus(creatureData.Type, creatureId);

            if (null == heroStatpus)
            {
                return false;
            }

            if (heroStatpus.TranscendenceLevel < 7)
            {
                return false;
            }

            // Copies needed per synthesized hero, read from the server rules. It must be positive
            // for the division below.
            var availAbleCount = (int)commonData.GetRuleServer(RuleServerType.HERO_SYNTHESIS_AVAILABLE_COUNT);
            
            if (heroStatpus.Count < availAbleCount)
            {
                return false;
            }

            // Converts as many full groups as possible. With 13 copies and 5 needed, newCount is
            // 2; 10 copies are removed, 3 stay, and 2 copies of id + 1 are added.
            int newCount = ((int)heroStatpus.Count / availAbleCount);

            Storage.UpdateHeroCount(creatureData.Type, creatureId, -(availAbleCount * newCount));
            // The next tier is addressed as creatureId + 1 with the same creature type, so tier
            // ids must be consecutive within a type.
            Storage.UpdateHeroCount(creatureData.Type, creatureId + 1, newCount);

            // The popup is skipped when notify is false, as in automatic synthesis from
            // UpdateHeroCount, and also when the next-tier creature has no data.
            if (notify)
            {
                var newCreatureData = commonData.GetCreature(creatureId + 1);

                if (null != newCreatureData)
                {
                    Popup.Notification(SingletonObject<DataText>.Instance.GetTextValue("TEXT_NOTIFICATION_ACQUIRE_HERO", SingletonObject<DataText>.Instance.GetText(newCreatureData.NameAlias), newCount));
                }
            }

            if (null != HeroChangedEvent)
            {
                // Raised with the synthesized hero's type so listeners for that type can refresh.
                HeroChangedEvent(creatureData.Type);
            }

            return true;
        }
        #endregion

        #region 스킬
        /// <summary>
        /// Adds copies of a skill for a creature type. Unknown skills are ignored. The caller in
        /// this file passes 1, and a first acquisition is stored as Count 1 at level 0 and
        /// transcendence 1.
        /// </summary>
        public void UpdateSkillCount(CreatureType type, int dataId, int count)
        {
            var skillData = commonData.GetSkillData(type, dataId);

            if (null == skillData)
            {
                return;
            }

            var skillProperty = Storage.GetSkill(type, dataId);

            if (null == skillProperty)
            {
                skillProperty = new SkillProperty()
                {
                    UserNo = this.UserNo,
                    Type = (byte)type,
                    DataId = dataId,
                    Count = 1,
                    Level = 0,
                    TranscendenceLevel = 1,
                };

                Storage.AddSkill(skillProperty);
            }
            else
            {
                // Unlike the hero path, the skill storage call receives the new total, the current
                // count plus count, rather than the change.
                Storage.UpdateSkillCount(type, dataId, skillProperty.Count + count);
            }

            if (LOGGING_MIN_GRADE <= skillData.Grade)
            {
                // Logs the skill id and the change amount for skills at or above
                // LOGGING_MIN_GRADE.
                SingletonObject<ClientLogging>.Instance.Send(string.Format("AS, dataId:{0}, count:{1}", dataId, count), (int)GameStruct.ClientLoggingType.OTHERS);
            }
        }

        /// <summary>
        /// Skill counterpart of DrawHero, with the same charging, grade roll and quest and
        /// achievement flow. Here only MAGE boxes produce results, and they are drawn from the
        /// MAGIC_MAGE skill groups. Lack of funds or an unsupported price type returns an empty
        /// list with nothing charged.
        /// </summary>
        public List<SkillData> DrawSkill(ShopType shopType, int shopId)
        {
            List<SkillData> skillDatas = new List<SkillData>();
            var shopData = commonData.GetShopData(shopType, shopId);
            long currentDiamond;

            if (ShopType.SHOP == shopData.ShopType)
            {
                if (ItemType.DIAMOND == shopData.PriceType)
                {
                    int price = shopData.PriceValue;

                    int discountDiamond = this.UserProperty.DiscountDiamond;

                    if (0 < discountDiamond)
                    {
                        // Same percentage discount as hero draws, truncated by the cast. For
                        // example, 500 with a 20 discount costs 400.
                        price = (int)(price * (1 - discountDiamond * 0.01));
                    }

                    if (UserProperty.Diamond < price)
                    {
                        Popup.Notification(SingletonObject<DataText>.Instance.GetText("TEXT_NOTIFICATION_NOT_ENOUGH_DIAMOND"));

                        return skillDatas;
                    }

                    // The balance is saved before UpdateMoney so the log records before, after and
                    // price.
                    currentDiamond = this.UserProperty.Diamond;

                    this.UpdateMoney(0, -price);

                    this.PushClientLoggingData(GameStruct.ClientLoggingType.GE_1CNT, ClientLoggingSubType.CD_DS, shopId, currentDiamond, this.UserProperty.Diamond, price);
                }
                else if (ItemType.ITEM == shopData.PriceType)
                {
                    var itemData = Storage.GetItem(ItemType.ITEM, shopData.PriceDataId);

                    if (itemData == null || itemData.Count < shopData.PriceValue)
                    {
                        Popup.Notification(SingletonObject<DataText>.Instance.GetText("TEXT_NOTIFICATION_NOT_ENOUGH_GROCERY"));

                        return skillDatas;
                    }

                    // Item prices are deducted in full, without the diamond discount.
                    Storage.UpdateItem(ItemType.ITEM, shopData.PriceDataId, -shopData.PriceValue, false);
                }

                else
                {
                    return skillDatas;
                }
            }

            var randomBox = commonData.GetRandomBoxData(shopData.Reward.DataId);

            for (int k = 0; k < shopData.Reward.Value; k++)
            {
                var grade = ItemGrade.COMMON;

                // The grade roll works as in DrawHero: the roll is reduced by each weight it
                // passes, and each step raises the grade by one.
                var prob = UnityEngine.Random.Range(0, randomBox.TotalGradeProb);

                foreach (var gradeProb in randomBox.GradeProbs)
                {
                    if (prob < gradeProb) break;
                    prob = prob - gradeProb;
                    grade = grade + 1;
                }

                // Boxes of any other draw type add nothing; the loop moves on to the next draw.
                if (DrawType.MAGE == randomBox.DrawType)
                {
                    // One grade pool per box id, built on the first draw from that box and reused
                    // afterwards.
                    if (!drawSkills.ContainsKey(randomBox.Id))
                    {
                        drawSkills.Add(randomBox.Id, new Dictionary<ItemGrade, List<SkillData>>());

                        // Each entry is a skill group. Its first element represents the group in
                        // the pool and decides its grade, so every group must hold at least one
                        // skill.
                        var skillDataGroup = new List<KeyValuePair<int, List<SkillData>>>(commonData.GetSkillDatas(CreatureType.MAGIC_MAGE));

                        foreach (var skillData in skillDataGroup)
                        {
                            if (!drawSkills[randomBox.Id].ContainsKey(skillData.Value[0].Grade))
                            {
                                drawSkills[randomBox.Id].Add(skillData.Value[0].Grade, new List<SkillData>());
                            }

                            drawSkills[randomBox.Id][skillData.Value[0].Grade].Add(skillData.Value[0]);
                        }
                    }

                    // Uniform pick within the rolled grade; that grade must exist in the pool with
                    // at least one skill.
                    skillDatas.Add(drawSkills[randomBox.Id][grade].ElementAt(UnityEngine.Random.Range(0, drawSkills[randomBox.Id][grade].Count())));
                }
                else
                {
                    continue;
                }
            }

            // Quests and achievements count the configured draw count, not the skills returned.
            var rewardCount = (int)shopData.Reward.Value;

            if (ShopType.SHOP == shopData.ShopType)
            {
                DoQuest((int)QuestType.MINING_MRC_5CNT, rewardCount);
                // Shop skill draw quests; the event quest below also requires
                // ENABLE_EVENT_ITEM_SHOP to be positive.
                DoQuest((int)QuestType.PC_SR_MRC_5CNT, rewardCount);

                if (0 < SingletonObject<DataGame>.Instance.CommonData.GetRuleServer(RuleServerType.ENABLE_EVENT_ITEM_SHOP))
                {
                    DoQuest((int)QuestType.PC_PQ_MAC_5CNT, rewardCount);
                }
            }

            ItemGrade systemMsgGrade = commonData.GetSystemMsgItemGrade(SystemMsgType.NEW_SKILL, GetCurrentLeague());

            // 한번만 저장하기 위해 플래그 설정
            bool saveFlag = false;

            foreach (var skillData in skillDatas)
            {
                // Skills are granted by GroupId under MAGIC_MAGE, one copy per drawn entry.
                UpdateSkillCount(CreatureType.MAGIC_MAGE, skillData.GroupId, 1);

                if (systemMsgGrade <= skillData.Grade)
                {
                    // Announces high-grade skills with their group id and marks storage for a
                    // single flush.
                    SendPacket.Chat.ChatReq(ChatType.ALL, SystemMsgType.NEW_SKILL, skillData.Grade, "", skillData.GroupId);

                    saveFlag = true;
                }

                if (SingletonObject<DataGame>.Instance.IsTestMode)
                {
                    Debug.LogWarning(commonData.GetText(skillData.NameAlias)
                    + ", NO:" + skillData.NameAlias);
                }
            }

            if (saveFlag)
            {
                Storage.SendAll();
            }

            if (null != SkillChangedEvent)
            {
                // Raised once after all skills are granted, with 0 as the argument.
                SkillChangedEvent(0);
            }

            if (ShopType.SHOP == shopData.ShopType)
            {
                // Uses the same DRAW-plus-DrawType achievement id scheme as hero draws, so MAGE
                // draws have their own counter.
                var achievementId = (int)AchievementType.DRAW + (int)randomBox.DrawType;
                var achievement = Storage.GetAchievement(achievementId);

                if (achievement == null)
                {
                    var newAchievement = new AchievementProperty()
                    {
                        UserNo = this.UserNo,
                        Id = achievementId,
                        SubId = 1,
                        RepeatCount = rewardCount,
                        Finished = 0,
                        ResetTime = SingletonObject<DataServer>.Instance.GetServerTime(),
                    };

                    Storage.AddAchievement(newAchievement);
                }
                else
                {
                    Storage.UpdateAchievementRepeatCount(achievementId, achievement.RepeatCount + rewardCount);
                    Storage.SetAchievementDataChanged();
                }

                CheckEquipmentDrawAchievement();

                // Refreshes the same notification type that hero draws use.
                SingletonObject<ContentsNotification>.Instance.UpdateNotification(NotificationType.EQUIPMENT_DRAW_HERO_REWARD);
            }

            return skillDatas;
        }
        #endregion

        #region 장비, 퀘스트
        /// <summary>
        /// Marks draw achievements complete. For each id from DRAW_START up to but not including
        /// DRAW_END that has stored progress, it compares the progress against each definition
        /// whose SubId is at least the stored SubId. Once any such definition's RepeatCount is
        /// reached, Finished becomes 1 and is persisted with the server time.
        /// </summary>
        public void CheckEquipmentDrawAchievement()
        {
            for (int achievementId = (int)AchievementType.DRAW_START; achievementId < (int)AchievementType.DRAW_END; achievementId++)
            {
                var achievementProperty = Storage.GetAchievement(achievementId);

                // Draw types the player has never used have no stored progress and are skipped.
                if (achievementProperty == null)
                {
                    continue;
                }

                var achievementDatas = commonData.GetAchievementDatas(achievementId);

                foreach (var achievementData in achievementDatas)
                {
                    if (achievementData.SubId >= achievementProperty.SubId)
                    {
                        if (achievementData.RepeatCount <= achievementProperty.RepeatCount)
                        {
                            // Finished is set on the fetched property before persisting, so later
                            // definitions in the same loop see 1 and do not write again.
                            if (0 == achievementProperty.Finished)
                            {
                                achievementProperty.Finished = 1;

                                Storage.UpdateAchievementReward(achievementProperty.Id, achievementProperty.Finished, SingletonObject<DataServer>.Instance.GetServerTime());
                            }
                        }
                    }
                }
            }

            // EquipmentDrawEvent fires after the scan whether or not any achievement changed.
            if (null != EquipmentDrawEvent)
            {
                EquipmentDrawEvent();
            }
        }
        #endregion

        #region 이벤트 던전
        /// <summary>
        /// Starts an event dungeon run. It needs one entry from the event dungeon quota and enough
        /// of the dungeon's price item. Both are checked before anything is taken, so a failure
        /// leaves quota and items untouched and returns false. Unknown dungeon ids return false
        /// without a popup.
        /// </summary>
        public bool EnterEventDungeon(int dungeonId)
        {
            var eventDungeonData = SingletonObject<DataGame>.Instance.CommonData.GetEventDungeonData(dungeonId);

            if (null == eventDungeonData)
            {
                return false;
            }

            var eventDungeonQuota = Storage.GetContentQuota(ContentQuotaType.EVENT_DUNGEON_ENTRY_COUNT, (int)ContentsType.EVENT_DUNGEON);

            if (eventDungeonQuota == null || eventDungeonQuota.Value < 1)
            {
                Popup.Notification(SingletonObject<DataText>.Instance.GetText("TEXT_NOTIFICATION_NOT_ENOUGH_CONTENTQUOTA"));

                return false;
            }

            var eventItem = Storage.GetItem(ItemType.ITEM, eventDungeonData.PriceDataId);

            if (eventItem == null || eventItem.Count < eventDungeonData.PriceValue)
            {
                Popup.Notification(SingletonObject<DataText>.Instance.GetText("TEXT_NOTIFICATION_NOT_ENOUGH_GROCERY"));

                return false;
            }

            // The stored ChargingTime is passed back unchanged, so only the remaining entry count
            // drops by one.
            Storage.UpdateContentQuota(ContentQuotaType.EVENT_DUNGEON_ENTRY_COUNT, (int)ContentsType.EVENT_DUNGEON, eventDungeonQuota.ChargingTime, eventDungeonQuota.Value - 1);
            Storage.UpdateItem(ItemType.ITEM, eventDungeonData.PriceDataId, -eventDungeonData.PriceValue, false);

            // Logs the quota and item values read before the updates, together with the quota
            // type, contents type and value as numeric fields.
            SingletonObject<ClientLogging>.Instance.Send(string.Format("UQ, EDGE, cur:{0}, eventItem:{1}", eventDungeonQuota.Value, eventItem.Count), (int)GameStruct.ClientLoggingType.CONTENT_QUOTA, (long)ContentQuotaType.EVENT_DUNGEON_ENTRY_COUNT, (long)ContentsType.EVENT_DUNGEON, eventDungeonQuota.Value);

            // The battle starts only after the quota and item have been taken.
            SingletonObject<Battle>.Instance.ChallengeBoss(BattleContentsType.EVENT_DUNGEON, eventDungeonData.BattleId);

            return true;
        }
        #endregion

        #region 상점
        /// <summary>
        /// Buys a shop entry with gold, diamonds or an item, then grants the reward by its item
        /// type. Diamond prices here are not discounted. A lack of funds shows a popup and returns
        /// before anything is deducted. Other price types return silently, and reward types not
        /// listed below end without the success notification.
        /// </summary>
        public void BuyShopItem(ShopType shopType, int shopId)
        {
            var shopData = commonData.GetShopData(shopType, shopId);

            if (ItemType.GOLD == shopData.PriceType)
            {
                // A false result from TrySpendGold is reported as not enough gold.
                if (false == TrySpendGold(shopData.PriceValue))
                {
                    Popup.Notification(SingletonObject<DataText>.Instance.GetText("TEXT_NOTIFICATION_NOT_ENOUGH_GOLD"));
                    return;
                }
            }
            else if (ItemType.DIAMOND == shopData.PriceType)
            {
                if (UserProperty.Diamond < shopData.PriceValue)
                {
                    Popup.Notification(SingletonObject<DataText>.Instance.GetText("TEXT_NOTIFICATION_NOT_ENOUGH_DIAMOND"));
                    return;
                }

                // The balance before the deduction is kept for the log's before and after fields.
                long currentDiamond = this.UserProperty.Diamond;

                this.UpdateMoney(0, -shopData.PriceValue);

                SingletonObject<ClientLogging>.Instance.Send(string.Format("CD, BYS, val:{0}, cur:{1}, shoptype:{2}, shopId:{3}",
                                                                            -shopData.PriceValue,
                                                                            this.UserProperty.Diamond,
                                                                            (int)shopType,
                                                                            shopId),
                                                                            (int)GameStruct.ClientLoggingType.GE_1CNT,
                                                                            -shopData.PriceValue,
                                                                            currentDiamond,
                                                                            this.UserProperty.Diamond);
            }
            else if (ItemType.ITEM == shopData.PriceType)
            {
                var itemProperty = Storage.GetItem(ItemType.ITEM, shopData.PriceDataId);

                if (itemProperty == null || itemProperty.Count < shopData.PriceValue)
                {
                    Popup.Notification(SingletonObject<DataText>.Instance.GetText("TEXT_NOTIFICATION_NOT_ENOUGH_GROCERY"));
                    return;
                }

                // Item-priced entries can also consume a content quota. The quota is checked after
                // the item balance but before the item is deducted, so a missing or empty quota
                // returns silently with nothing taken.
                if (shopData.ContentQuotaType != ContentQuotaType.NONE)
                {
                    var contentQuota = Storage.GetContentQuota(shopData.ContentQuotaType, shopData.ContentQuotaSubType);

                    if (contentQuota == null || contentQuota.Value < 1) return;

                    // Keeps the quota's ChargingTime and lowers its value by one.
                    Storage.UpdateContentQuota(shopData.ContentQuotaType, shopData.ContentQuotaSubType, contentQuota.ChargingTime, contentQuota.Value - 1);

                    SingletonObject<ClientLogging>.Instance.Send(string.Format("UQ, BYS, cur:{0}, shopType:{1}, shopId:{2}",
                                                                                contentQuota.Value,
                                                                                (int)shopType,
                                                                                shopId),
                                                                                (int)GameStruct.ClientLoggingType.CONTENT_QUOTA,
                                                                                (int)shopData.ContentQuotaType,
                                                                                shopData.ContentQuotaSubType,
                                                                                contentQuota.Value);
                }

                Storage.UpdateItem(ItemType.ITEM, shopData.PriceDataId, -shopData.PriceValue, false);
            }
            else
            {
                return;
            }


            // Diamond rewards are added directly through UpdateMoney rather than GiveReward, then
            // shown and logged.
            if (ItemType.DIAMOND == shopData.Reward.ItemType)
            {
                UpdateMoney(0, (long)shopData.Reward.Value);
                ShowItemAcquisitionNotification(ItemType.DIAMOND, 0, shopData.Reward.Value, 0.65f);

                SingletonObject<ClientLogging>.Instance.Send(string.Format("AD, BYS, val:{0}, cur:{1}",
                                                                            shopData.Reward.Value,
                                                                            this.UserProperty.Diamond),
                                                                            (int)GameStruct.ClientLoggingType.GE_0CNT,
                                                                            (int)shopType,
                                                                            shopId,
                                                                            (long)shopData.Reward.Value);
            }
            else if (ItemType.ITEM == shopData.Reward.ItemType)
            {
                GiveReward(shopData.Reward);
                ShowItemAcquisitionNotification(shopData.Reward, 0.65f);

                SingletonObject<ClientLogging>.Instance.Send(string.Format("AG, BYS, dataId:{0}, val:{1}, cul:{2}, shoptype:{3}, shopId:{4}",
                                                                           shopData.Reward.DataId,
                                                                           shopData.Reward.Value,
                                                                           GetItemCount(shopData.DataId),
                                                                           (int)shopType,
                                                                           shopId),
                                                                           (int)GameStruct.ClientLoggingType.GE_0CNT);
            }
            else if (ItemType.HERO == shopData.Reward.ItemType)
            {
                // Hero rewards are granted without a popup of their own or an event raised here.
                GiveReward(shopData.Reward);
            }
            else if (ItemType.COSTUME == shopData.Reward.ItemType)
            {
                GiveReward(shopData.Reward);

                // Costume and vehicle rewards raise their change events so equipped-look displays
                // can refresh.
                if (null != CostumeChangedEvent)
                {
                    CostumeChangedEvent();
                }
            }
            else if (ItemType.VEHICLE == shopData.Reward.ItemType)
            {
                GiveReward(shopData.Reward);

                if (null != VehicleChangedEvent)
                {
                    VehicleChangedEvent();
                }
            }
            else
            {
                return;
            }

            Popup.Notification(SingletonObject<DataText>.Instance.GetText("TEXT_PURCHASE_SUCCESS"));
        }
        #endregion

        #region 펫
        /// <summary>
        /// Buys a pet through the PET shop entry that shares the pet's id. Unknown pets or missing
        /// shop entries return silently. Payment follows the same gold, diamond and item checks as
        /// BuyShopItem. After the reward is granted, ability options are recalculated and
        /// PetChangedEvent is raised.
        /// </summary>
        public void BuyPet(int petId)
        {
            var petData = commonData.GetPetData(petId);

            if (null == petData)
            {
                return;
            }

            var shopData = commonData.GetShopData(ShopType.PET, petId);

            if (null == shopData)
            {
                return;
            }

            if (ItemType.GOLD == shopData.PriceType)
            {
                if (false == TrySpendGold(shopData.PriceValue))
                {
                    Popup.Notification(SingletonObject<DataText>.Instance.GetText("TEXT_NOTIFICATION_NOT_ENOUGH_GOLD"));
                    return;
                }
            }
            else if (ItemType.DIAMOND == shopData.PriceType)
            {
                if (UserProperty.Diamond < shopData.PriceValue)
                {
                    Popup.Notification(SingletonObject<DataText>.Instance.GetText("TEXT_NOTIFICATION_NOT_ENOUGH_DIAMOND"));
                    return;
                }

                // The balance before the deduction goes into the log alongside the new balance.
                long currentDiamond = this.UserProperty.Diamond;

                this.UpdateMoney(0, -shopData.PriceValue);

                SingletonObject<ClientLogging>.Instance.Send(string.Format("CD, BYP, val:{0}, cur:{1}, petId:{2}",
                                                                            -shopData.PriceValue,
                                                                            this.UserProperty.Diamond,
                                                                            petId),
                                                                            (int)GameStruct.ClientLoggingType.GE_1CNT,
                                                                            -shopData.PriceValue,
                                                                            currentDiamond,
                                                                            this.UserProperty.Diamond);
            }
            else if (ItemType.ITEM == shopData.PriceType)
            {
                var itemProperty = Storage.GetItem(ItemType.ITEM, shopData.PriceDataId);

                if (itemProperty == null || itemProperty.Count < shopData.PriceValue)
                {
                    Popup.Notification(SingletonObject<DataText>.Instance.GetText("TEXT_NOTIFICATION_NOT_ENOUGH_GROCERY"));
                    return;
                }

                Storage.UpdateItem(ItemType.ITEM, shopData.PriceDataId, -shopData.PriceValue, false);

                SingletonObject<ClientLogging>.Instance.Send(string.Format("BP, BYP, val:{0}, cur:{1}, petId:{2}",
                                                                          -shopData.PriceValue,
                                                                           itemProperty.Count,
                                                                           petId),
                                                                           (int)GameStruct.ClientLoggingType.OTHERS);
            }
            else
            {
                return;
            }

            GiveReward(shopData.Reward);
            // Recalculated after the grant so the new pet's bonuses count toward the player's
            // abilities.
            updateAbilityOption();

            if (null != PetChangedEvent)
            {
                PetChangedEvent();
            }

            Popup.Notification(SingletonObject<DataText>.Instance.GetText("TEXT_PURCHASE_SUCCESS"));
        }

        /// <summary>
        /// Raises a pet by up to count levels. Each level costs BaseCost + LevelUpCost * (level -
        /// 1) of the pet's material item. For example, with BaseCost 10, LevelUpCost 5 and level 3,
        /// the cost is 20. The loop stops early at MaxLevel or when materials run short; the
        /// shortage shows a popup but keeps any levels already gained.
        /// </summary>
        public void LevelUpPet(int petId, int count)
        {
            var petData = commonData.GetPetData(petId);

            var petProperty = Storage.GetPet(petId);

            // Pets the player does not own are ignored.
            if (petProperty == null)
            {
                return;
            }

            long totalCost = 0;

            for (int i = 0; i < count; ++i)
            {
                if (petData.MaxLevel <= petProperty.Level)
                {
                    break;
                }

                // 업그레이드에 재료가 필요하다.
                int requireCount = petData.BaseCost + (petData.LevelUpCost * (petProperty.Level - 1));

                var itemProperty = Storage.GetItem(ItemType.ITEM, petData.CostGroceryId);

                if (itemProperty == null || itemProperty.Count < requireCount)
                {
                    Popup.Notification(SingletonObject<DataText>.Instance.GetText("TEXT_NOTIFICATION_NOT_ENOUGH_GROCERY"));
                    break;
                }

                Storage.UpdateItem(ItemType.ITEM, petData.CostGroceryId, -requireCount, false);
                totalCost += requireCount;

                Storage.UpdatePet(petId, (short)(petProperty.Level + 1));
            }

            // totalCost is positive only when at least one level was bought. Abilities, the event
            // and the upgrade quest then update once per call, however many levels were gained.
            if (0 < totalCost)
            {
                updateAbilityOption();

                if (null != PetChangedEvent)
                {
                    PetChangedEvent();
                }

                DoQuest((int)QuestType.PC_UPGR, 1);
            }
        }

        /// <summary>
        /// Equips one pet. Online mode only sends an equip request, with the label "EquipPet", and
        /// returns. Offline, every equipped pet is cleared first, so at most one stays equipped. A
        /// petId of 0 or less leaves none equipped. An unowned petId returns after clearing,
        /// without recalculating abilities or raising the event.
        /// </summary>
        public void ChangePet(int petId)
        {
            if (OnlineMode.Enabled)
            {
                submitOnlineAction(
                    (rid, cb) => ApiClient.Instance.MetaEquipPet(petId, rid, cb),
                    "EquipPet"
                );
                return;
            }
            foreach (var petPair in Storage.PetList)
            {
                if (0 < petPair.Value.EquipState)
                {
                    Storage.UpdateEquippedPet(petPair.Key, 0);
                }
            }

            if (petId > 0)
            {
                var petProperty = Storage.GetPet(petId);
                if (petProperty == null)
                {
                    return;
                }

                Storage.UpdateEquippedPet(petId, 1);
            }

            // Abilities are recalculated after the equip state settles so only the equipped pet's
            // bonuses apply.
            updateAbilityOption();

            if (null != EquippedPetChangedEvent)
            {
                EquippedPetChangedEvent();
            }

            // The equip quest advances on each successful offline change, including unequipping
            // all.
            DoQuest((int)QuestType.PET_EQUIP, 1);
        }
        #endregion

        #region 반지
        public void LevelUpSpecialRing(int ringId, int count)
        {
        }
        #endregion

        #region 차원검
        /// <summary>
        /// Keeps the best kill count per dimension tower entry. An existing record changes, and
        /// raises the event, only when the new count is higher. A first record is stored whatever
        /// its value. MaxKill is a short, so the count must fit in 16 bits.
        /// </summary>
        public void UpdateDimensionTowerScore(int dataId, int monsterKillCount)
        {
            var dimensionTowerProperty = Storage.GetDimensionTower(dataId);

            if (null != dimensionTowerProperty)
            {
                if (dimensionTowerProperty.MaxKill < monsterKillCount)
                {
                    Storage.UpdateDimensionTower(dataId, (short)monsterKillCount);

                    if (null != DimensionSwordChangedEvent)
                    {
                        DimensionSwordChangedEvent();
                    }
                }
            }
            else
            {
                var newDimensionTower = new DimensionTowerProperty() { UserNo = this.UserNo, DataId = dataId, MaxKill = (short)monsterKillCount };
                Storage.AddDimensionTower(newDimensionTower);

                if (null != DimensionSwordChangedEvent)
                {
                    DimensionSwordChangedEvent();
                }
            }
        }
        #endregion

        #region 코스튬 장착

        /// <summary>
        /// Equips a costume of the given type. All equipped costumes of that type are cleared
        /// first, and then costumeId is equipped if it is positive and owned. CostumeList must hold
        /// an entry for the type. An unowned id returns after clearing, without raising an event.
        /// </summary>
        public void ChangeCostume(CostumeType type, int costumeId)
        {
            foreach (var costumePair in Storage.CostumeList[type])
            {
                if (0 < costumePair.Value.EquipState)
                {
                    Storage.UpdateCostume(type, costumePair.Value.DataId, 0);
                }
            }

            if (costumeId > 0)
            {
                var costumeProperty = Storage.GetCostume(type, costumeId);

                if (costumeProperty == null)
                {
                    return;
                }

                Storage.UpdateCostume(type, costumeId, 1);
            }

            // Melee and ranged costumes raise CostumeChangedEvent and vehicles raise
            // VehicleChangedEvent; other costume types raise nothing.
            if ((CostumeType.MELEE == type) || (CostumeType.RANGED == type))
            {
                if (null != CostumeChangedEvent)
                {
                    CostumeChangedEvent();
                }
            }
            else if (CostumeType.VEHICLE == type)
            {
                if (null != VehicleChangedEvent)
                {
                    VehicleChangedEvent();
                }
            }
        }
        #endregion

        #region 이벤트 뽑기
        /// <summary>
        /// Buys one event shop draw. Only item-priced entries are accepted. The random box is
        /// resolved by CalcRandombox, and each result is granted, logged by reward type and shown.
        /// The return value is the last reward granted. It is null if payment failed, the price
        /// type is not item, or the box produced nothing.
        /// </summary>
        public RewardData EventDraw(int shopId)
        {
            RewardData rewardData = null;
            var shopData = commonData.GetShopData(ShopType.EVENT, shopId);
            var totalCost = shopData.PriceValue;

            if (ItemType.ITEM == shopData.PriceType)
            {
                var itemProperty = Storage.GetItem(ItemType.ITEM, shopData.PriceDataId);

                if (itemProperty == null || itemProperty.Count < totalCost)
                {
                    Popup.Notification(SingletonObject<DataText>.Instance.GetText("TEXT_NOTIFICATION_NOT_ENOUGH_GROCERY"));

                    return rewardData;
                }
                Storage.UpdateItem(ItemType.ITEM, shopData.PriceDataId, -totalCost, false);
            }
            else
            {
                return rewardData;
            }

            List<RandomRewardData> randomRewardDatas = new List<RandomRewardData>();
            // CalcRandombox fills randomRewardDatas through the ref argument. Rewards are then
            // granted in the order it lists them.
            commonData.CalcRandombox(shopData.Reward.DataId, ref randomRewardDatas);

            foreach (var randomReward in randomRewardDatas)
            {
                // The amount granted is ValueMin; no amount range is rolled here.
                rewardData = new RewardData() { ItemType = randomReward.RewardType, DataId = randomReward.Id, Value = randomReward.ValueMin };

                GiveReward(rewardData);

                if (ItemType.DIAMOND == rewardData.ItemType)
                {
                    SingletonObject<ClientLogging>.Instance.Send(string.Format("AD, ED, val:{0}, cul:{1}",
                                                                                rewardData.Value,
                                                                                this.UserProperty.Diamond),
                                                                                (int)GameStruct.ClientLoggingType.GE_0CNT);
                }
                else if (ItemType.ITEM == rewardData.ItemType)
                {
                    SingletonObject<ClientLogging>.Instance.Send(string.Format("AG, ED, dataId:{0}, val:{1}, cul:{2}",
                                                                                rewardData.DataId,
                                                                                rewardData.Value,
                                                                                GetItemCount(rewardData.DataId)),
                                                                                (int)GameStruct.ClientLoggingType.GE_0CNT);
                }
                else if (ItemType.VIP_POINT == rewardData.ItemType)
                {
                    SingletonObject<ClientLogging>.Instance.Send(string.Format("AV, ED, type:{0}, val:{1}, cul:{2}",
                                                                                rewardData.ItemType,
                                                                                rewardData.Value,
                                                                                GetVipPoint()),
                                                                                (int)GameStruct.ClientLoggingType.GE_0CNT);
                }

                ShowItemAcquisitionNotification(rewardData, 0.65f);
            }

            // When several rewards are produced, only the last one is returned, although all of
            // them were granted.
            return rewardData;
        }
        #endregion

        #region 이벤트 던전
        /// <summary>
        /// Grants an event dungeon's random box rewards, scaled by the wave reached. For example,
        /// ValueMin 3 at wave 4 grants 12, and wave 0 grants 0. Unknown dungeon ids do nothing.
        /// </summary>
        public void GiveEventDungeonReward(int eventDungeonId, int wave)
        {
            var eventDungeonData = commonData.GetEventDungeonData(eventDungeonId);

            if (null == eventDungeonData)
            {
                return;
            }

            List<RandomRewardData> randomRewardDatas = new List<RandomRewardData>();
            commonData.CalcRandombox(eventDungeonData.RandomBoxId, ref randomRewardDatas);

            foreach (var randomReward in randomRewardDatas)
            {
                var rewardData = new RewardData() { ItemType = randomReward.RewardType, DataId = randomReward.Id, Value = randomReward.ValueMin * wave };

                GiveReward(rewardData);

                // Each reward is logged with the item count read after it was granted.
                SingletonObject<ClientLogging>.Instance.Send(string.Format("AG, EDG, dataId:{0}, val:{1}, cul:{2}",
                                                                            rewardData.DataId,
                                                                            rewardData.Value,
                                                                            GetItemCount(rewardData.DataId)),
                                                                            (int)GameStruct.ClientLoggingType.GE_0CNT);

                ShowItemAcquisitionNotification(rewardData, 1.3f);
            }
        }
        #endregion

        #region 보조장치 ***********************************************
        /// <summary>
        /// Selects the active assist option page. Pages from 0 up to MAX_PAGE - 1 are accepted, and
        /// any other value is ignored. Abilities are recalculated before AssistOptionChangedEvent
        /// is raised.
        /// </summary>
        public void UpdateAssistOptionPage(int page)
        {
            if (0 > page || (int)AssistOptionDefine.MAX_PAGE <= page)
            {
                return;
            }

            Storage.UpdateAssistOptionPage((byte)page);
            updateAbilityOption();

            if (null != AssistOptionChangedEvent)
            {
                AssistOptionChangedEvent();
            }
        }

        /// <summary>
        /// Number of assist option slots unlocked by progress: one slot per full step of the server
        /// rule ASSIST_OPTION_UNLOCK_CONDITION in MaxLeagueId. With a step of 10, league 25 gives 2
        /// slots and league 9 gives 0. No upper cap is applied here, and the step must be positive
        /// for the division.
        /// </summary>
        public int GetAvailableAssistOptionSlotCount()
        {
            int maxChapter = MaxLeagueId;
            int unlockCondition = (int)commonData.GetRuleServer(RuleServerType.ASSIST_OPTION_UNLOCK_CONDITION);

            int openOptionCount = 0;
            if (unlockCondition <= maxChapter)
            {
                openOptionCount = maxChapter / unlockCondition;
            }

            return openOptionCount;
        }
        #endregion *****************************************************
    }
}
