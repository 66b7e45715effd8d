/*
 * Handles the player-side effects of progress: claiming achievement rewards, unlocking hero
 * collections, adding hero experience and levels, settling league and PvP battle results,
 * promotions, dimension plunder, and assist creatures. Each method reads static definitions
 * through commonData and the player's records through Storage, writes changes back to Storage,
 * then raises the matching C# events, refreshes ContentsNotification badges and sends
 * ClientLogging lines. Some methods depend on a fixed call order. UpdateHeroExp always ends by
 * calling HeroLevelUp. UpdateLeagueBattleResult takes the pre-battle rating and the enemy rating
 * before Storage.UpdateBattleResult changes the stored rating. GiveAchievementReward re-reads the
 * achievement on every pass because each pass rewrites its state.
 */
using GameStruct;
using UnityEngine;

namespace TordeTec
{
    /// <summary>
    /// Partial class — account-data authority for the current player.
    /// Wraps reads and writes of the account data (property storage, achievements, in-play data) behind gameplay methods.
    /// </summary>
    public partial class Player : SingletonObject<Player>
    {
        /// <summary>
        /// Claims up to count rewards for one achievement in a single call and merges identical
        /// rewards before granting them. For example, take count=3, an ACCUMULATED achievement with
        /// a threshold of 10 and stored progress of 25. Pass 1 deducts 10 to leave 15 and writes
        /// N_COMPLETED. Pass 2 leaves 5 and writes N_REWARDED. Pass 3 stops at the Finished check,
        /// so rewardCount ends at 2.
        /// </summary>
        public void GiveAchievementReward(int id, int count = 1)
        {
            AchievementProperty ach = Storage.GetAchievement(id);
            // An unknown id returns before any state change, reward, event or log.
            if (ach == null)
                return;

            // Only diamond rewards go into this packet, and it is sent to the server only when
            // more than one pass succeeded.
            var rewardPacket = new System.Collections.Generic.List<AchievementAllReqPacket.AchievementInfo>();
            long diamondReward = 0;
            var rewards = new System.Collections.Generic.List<GameStruct.RewardData>();
            // A single server timestamp is shared by every state write made in this call.
            var now = SingletonObject<DataServer>.Instance.GetServerTime();
            AchievementType achievementType = AchievementType.NONE;
            // Records the tier the player started claiming from; the single-claim log lines report
            // it.
            int preSubId = ach.SubId;
            int rewardCount = 0;
            for (int i = 0; i < count; i++)
            {
                // The record is re-read on every pass because the previous pass may have changed
                // its SubId, RepeatCount or Finished state.
                ach = Storage.GetAchievement(id);
                if (ach == null || (int)AchievementRewardType.N_COMPLETED != ach.Finished)
                    break;

                // The data row is chosen by the achievement's current SubId, so each pass claims
                // the tier the achievement is on at that moment.
                AchievementData achData = commonData.GetAchievementData(id, ach.SubId);
                if (achData == null)
                    break;

                // The claimed tier is saved here because the tiered branch below may move
                // ach.SubId forward before the diamond packet entry is built.
                int preSub = ach.SubId;
                achievementType = achData.Type;
                // A positive SubId marks a tiered achievement. The record moves to tier SubId+1.
                // If current progress already meets that tier's RepeatCount, the state stays
                // N_COMPLETED so the next pass can claim it too. When no next tier exists, the
                // achievement is marked N_COMPLETED_FINISHED.
                if (0 < ach.SubId)
                {
                    // Advance subId first so each subsequent satisfaction check evaluates against the next-tier threshold.
                    AchievementData nextAchData = commonData.GetAchievementData(id, achData.SubId + 1);
                    if(nextAchData != null)
                    {
                        ach.SubId = nextAchData.SubId;
                        Storage.UpdateAchievementSubId(ach.Id, ach.SubId);

                        if(nextAchData.RepeatCount <= ach.RepeatCount)
                            Storage.UpdateAchievementReward(id, (byte)AchievementRewardType.N_COMPLETED, now);
                        else
                            Storage.UpdateAchievementReward(id, (byte)AchievementRewardType.N_REWARDED, now);
                    }
                    else
                    {
                        Storage.UpdateAchievementReward(id, (byte)AchievementRewardType.N_COMPLETED_FINISHED, now);
                    }
                }
                else if (AchievementType.ACCUMULATED == achData.Type)
                {
                    // Defensive — RepeatCount <= 0 would deduct 0, leaving progress unchanged; break out on bad data
                    if (achData.RepeatCount <= 0)
                    {
                        UnityEngine.Debug.LogError($"[Achievement] Non-positive RepeatCount in data id={id}, subId={ach.SubId}; stopping reward traversal.");
                        break;
                    }
                    // Only one threshold's worth is deducted, so any surplus carries over toward
                    // the next claim.
                    Storage.UpdateAchievementRepeatCount(id, ach.RepeatCount - achData.RepeatCount);
                    // Re-reads the record so the comparison below uses the stored progress after
                    // the deduction.
                    ach = Storage.GetAchievement(id);
                    if (achData.RepeatCount <= ach.RepeatCount)
                        Storage.UpdateAchievementReward(id, (byte)AchievementRewardType.N_COMPLETED, now);
                    else
                        Storage.UpdateAchievementReward(id, (byte)AchievementRewardType.N_REWARDED, now);
                }
                else
                {
                    // Any achievement that is neither tiered nor ACCUMULATED is one-shot and is
                    // closed as finished after this claim.
                    Storage.UpdateAchievementReward(id, (byte)AchievementRewardType.N_COMPLETED_FINISHED, now);
                }

                // A reward row of type NONE grants nothing, but the state change above still
                // happened and the pass still counts toward rewardCount.
                if (ItemType.NONE != achData.Reward.ItemType)
                {
                    bool isExist = false;
                    // Merges by ItemType and DataId, so two passes that each grant 50 of one item
                    // leave one entry of 100. The += on the loop variable compiles only because
                    // RewardData is a reference type.
                    foreach(var curReward in rewards)
                    {
                        if(curReward.ItemType == achData.Reward.ItemType && curReward.DataId == achData.Reward.DataId)
                        {
                            curReward.Value += achData.Reward.Value;
                            isExist = true;
                            break;
                        }
                    }
                    if (false == isExist)
                    {
                        var reward = new GameStruct.RewardData
                        {
                            ItemType = achData.Reward.ItemType,
                            DataId = achData.Reward.DataId,
                            Value = achData.Reward.Value,
                        };
                        rewards.Add(reward);
                    }
                }
                // The equipment-draw check runs on every pass that claims an EQUIPMENT_DRAW tier,
                // not once per call.
                if(AchievementType.EQUIPMENT_DRAW == achData.Type)
                {
                    CheckEquipmentDrawAchievement();
                }

                // Diamonds are still granted through GiveReward from the rewards list. This
                // separate tally and packet are used only for logging and the server request.
                if (ItemType.DIAMOND == achData.Reward.ItemType)
                {
                    diamondReward += (long)achData.Reward.Value;
                    var info = new AchievementAllReqPacket.AchievementInfo
                    {
                        Id = achData.Id,
                        SubId = preSub,
                        Value = (long)achData.Reward.Value,
                    };
                    rewardPacket.Add(info);
                }
                // Counts passes that got past both break checks; the logging below uses it to
                // choose between detailed and summary formats.
                rewardCount++;
            }
            // achievementType holds the type from the last processed pass, so ability options are
            // recalculated at most once per call.
            if(AchievementType.PASS_LEVEL == achievementType)
            {
                updateAbilityOption();
            }
            // Events, notifications and item logs are skipped when no pass produced a non-NONE
            // reward.
            if (0 < rewards.Count)
            {
                foreach(var curReward in rewards)
                {
                    GiveReward(curReward);
                    if (ItemType.ITEM == curReward.ItemType)
                    {
                        // Only a single claim logs subId and repeat. At this point ach is the
                        // record as last read inside the loop.
                        if( 1 == rewardCount)
                            SingletonObject<ClientLogging>.Instance.Send($"AG, ACR, dataId:{curReward.DataId}, val:{curReward.Value}, cur:{GetItemCount(curReward.DataId)}, type:{achievementType}, AcvId:{id}, subId:{preSubId}, repeat:{ach.RepeatCount}");
                        else
                            SingletonObject<ClientLogging>.Instance.Send($"AG, ACR, dataId:{curReward.DataId}, val:{curReward.Value}, cur:{GetItemCount(curReward.DataId)}, type:{achievementType}, AcvId:{id}");
                    }
                }

                // One merged reward shows a notification with a 0.65f argument; several rewards go
                // to ItemAcquisitionEvent listeners instead.
                if (1 == rewards.Count)
                    ShowItemAcquisitionNotification(rewards[0], 0.65f);
                else
                    ItemAcquisitionEvent?.Invoke(rewards);

                EquipmentCollectedEvent?.Invoke();
                PromotionChangedEvent?.Invoke();
                // Every achievement-related badge is refreshed because the claimed achievement
                // could belong to any of these categories.
                SingletonObject<ContentsNotification>.Instance.UpdateNotification(NotificationType.ACHIEVEMENT_DAILY_COMPLETED);
                SingletonObject<ContentsNotification>.Instance.UpdateNotification(NotificationType.ACHIEVEMENT_REPEAT_COMPLETED);
                SingletonObject<ContentsNotification>.Instance.UpdateNotification(NotificationType.ACHIEVEMENT_PERMANENT_COMPLETED);
                SingletonObject<ContentsNotification>.Instance.UpdateNotification(NotificationType.ACHIEVEMENT_PASS_COMPLETED);
                SingletonObject<ContentsNotification>.Instance.UpdateNotification(NotificationType.ACHIEVEMENT_EVENT_PASS_COMPLETED);
                SingletonObject<ContentsNotification>.Instance.UpdateNotification(NotificationType.ACHIEVEMENT_EVENT_COMPLETED);
                SingletonObject<ContentsNotification>.Instance.UpdateNotification(NotificationType.ACHIEVEMENT_VIP_COMPLETED);
                SingletonObject<ContentsNotification>.Instance.UpdateNotification(NotificationType.HERO_PROMOTION_REWARD);
                SingletonObject<ContentsNotification>.Instance.UpdateNotification(NotificationType.GEAR_COLLECTION_REWARD);
                SingletonObject<ContentsNotification>.Instance.UpdateNotification(NotificationType.HERO_COLLECTION_REWARD);
                SingletonObject<ContentsNotification>.Instance.UpdateNotification(NotificationType.EQUIPMENT_DRAW_HERO_REWARD);
                SingletonObject<ContentsNotification>.Instance.UpdateNotification(NotificationType.EQUIPMENT_DRAW_WEAPON_REWARD);
                SingletonObject<ContentsNotification>.Instance.UpdateNotification(NotificationType.EQUIPMENT_DRAW_SKILL_REWARD);
            }

            // A single claim sends a structured ACH log entry. Multiple claims send a summary log
            // plus an AchievementAllReq listing each claimed tier with its diamond value.
            if (0 < diamondReward)
            {
                if (1 == rewardCount)
                    SingletonObject<ClientLogging>.Instance.Send($"AD, ACR, val:{diamondReward}, cur:{UserProperty.Diamond}, type:{achievementType}, dataId:{id}, subId:{preSubId}, repeat:{ach.RepeatCount}", (int)ClientLoggingType.ACH, ach.Id, preSubId, diamondReward);
                else
                {
                    SingletonObject<ClientLogging>.Instance.Send($"AD, ACR, val:{diamondReward}, cur:{UserProperty.Diamond}, type:{achievementType}, dataId:{id}");
                    SendPacket.Server.AchievementAllReq(rewardPacket);
                }
            }
        }

        /// <summary>
        /// Returns the number of heroes owned out of the total heroes in the hero-collection dataId.
        /// Level 0 — ownership only.
        /// </summary>
        public int GetCollectedHeroCount(int dataId)
        {
            // Counts the heroes listed in the collection that have a hero status record in
            // Storage; hero level is not considered. Unknown collection data yields 0.
            HeroCollectionData heroCollectionData = commonData.GetHeroCollectionData(dataId);
            if (heroCollectionData == null)
                return 0;

            int cnt = 0;
            for (int i = 0; i < heroCollectionData.HeroIdList.Count; i++)
            {
                int heroDataId = heroCollectionData.HeroIdList[i];
                // The creature definition supplies the Type and Id pair that Storage uses to look
                // up hero status.
                CreatureData heroData = commonData.GetCreature(heroDataId);
                HeroStatusProperty heroStatus = Storage.GetHeroStatus(heroData.Type, heroData.Id);
                if (heroStatus != null)
                    cnt++;
            }

            return cnt;
        }

        /// <summary>
        /// Unlocks hero collections whose heroes are all owned. Each HERO_COLLECTION achievement
        /// maps to its collection through Id % 100, so achievement 1203 checks collection 3. The
        /// check runs only while either the achievement record or the collection record is missing.
        /// </summary>
        private void checkHeroCollectionAchievement()
        {
            System.Collections.Generic.List<AchievementData> datas = commonData.GetAchievementDatasByType(AchievementType.HERO_COLLECTION);
            if (datas == null)
                return;
            bool completed = false;
            var ids = new System.Collections.Generic.List<int>();
            for (int i = 0; i < datas.Count; i++)
            {
                AchievementData achData = datas[i];
                int dataId = achData.Id % 100;

                HeroCollectionProperty prop = Storage.GetHeroCollection(dataId);
                AchievementProperty ach = Storage.GetAchievement(achData.Id);
                // When both records already exist, the collection is skipped, so each collection
                // unlocks at most once.
                if (ach == null || prop == null)
                {
                    HeroCollectionData heroCollectionData = commonData.GetHeroCollectionData(dataId);
                    bool isCompleted = true;
                    foreach (int heroDataId in heroCollectionData.HeroIdList)
                    {
                        CreatureData heroData = commonData.GetCreature(heroDataId);
                        HeroStatusProperty heroStatus = Storage.GetHeroStatus(heroData.Type, heroData.Id);
                        if (heroStatus == null)
                        {
                            isCompleted = false;
                            break;
                        }
                    }
                    // The achievement record (finished, RepeatCount 1) and a level 0 collection
                    // record are created together, which prevents the next call from unlocking the
                    // collection again.
                    if (isCompleted)
                    {
                        ach = new AchievementProperty
                        {
                            UserNo = this.UserNo,
                            Id = achData.Id,
                            SubId = achData.SubId,
                            RepeatCount = 1,
                            Finished = 1,
                            ResetTime = SingletonObject<DataServer>.Instance.GetServerTime(),
                        };
                        Storage.AddAchievement(ach);

                        prop = new HeroCollectionProperty
                        {
                            UserNo = this.UserNo,
                            DataId = heroCollectionData.Id,
                            Level = 0,
                        };
                        Storage.AddHeroCollection(prop);
                        ids.Add(heroCollectionData.Id);

                        SingletonObject<ClientLogging>.Instance.Send($"HC, dataId:{heroCollectionData.Id}");

                        completed = true;
                    }
                }
            }
            // The event and badge refresh happen once per call, however many collections unlocked.
            if(completed)
            {
                HeroCollectedEvent?.Invoke();
                SingletonObject<ContentsNotification>.Instance.UpdateNotification(NotificationType.HERO_COLLECTION_REWARD);
            }
        }

        /// <summary>
        /// The dataId argument is not read; the hero id comes from the type alone as
        /// ((type-1)*100)+1, so type value 3 gives 201. A hero at level 100 or higher gets no EXP,
        /// and its EXP is not added to PlayInfo.TotalExp.
        /// </summary>
        public void UpdateHeroExp(CreatureType type, int dataId, long exp)
        {
            int runtimeDataId = ((((int)type - 1) * 100) + 1);
            HeroStatusProperty heroStatus = Storage.GetHeroStatus(type, runtimeDataId);
            if (heroStatus == null)
                return; // Not owned

            if (100 <= heroStatus.Level)
                return; // Already at max level

            Storage.AddHeroExp(type, runtimeDataId, exp);

            // Record total EXP gained
            PlayInfo.TotalExp += exp;

            // Level-ups are applied right after the EXP is added, so callers do not need to call
            // HeroLevelUp themselves.
            HeroLevelUp(type, runtimeDataId);
        }

        /// <summary>
        /// Overwrites dataId with the same type-derived id used by UpdateHeroExp. Each iteration
        /// grants one level while the stored Exp reaches the cumulative total for the next level at
        /// this hero's grade. For example, a level 5 hero with enough EXP for level 7 but not 8
        /// gains two levels, provided the record reflects each AddHeroLevel.
        /// </summary>
        public void HeroLevelUp(CreatureType type, int dataId)
        {
            int runtimeDataId = ((((int)type - 1) * 100) + 1);
            HeroStatusProperty heroStatus = Storage.GetHeroStatus(type, runtimeDataId);
            if (heroStatus == null)
                return; // Not owned

            dataId = runtimeDataId;
            CreatureData creatureData = commonData.GetCreature(dataId);
            if (creatureData == null)
                return;

            ItemGrade grade = creatureData.Grade;
            bool level_up = false;
            int levelUpCount = 0;
            // The value 100 serves both as the level cap and as the loop bound, so one call can
            // grant at most 100 levels.
            int maxLoop = 100;
            for (int i = 0; i < maxLoop; i++)
            {
                if (maxLoop <= heroStatus.Level)
                    break; // Already at max level

                int nextLevel = heroStatus.Level + 1;
                if (heroStatus.Exp < (long)commonData.GetLevelTotalEXP(nextLevel, grade))
                    break; // EXP insufficient

                Storage.AddHeroLevel(type, dataId, 1);
                levelUpCount++;
                level_up = true;
                // On reaching the cap, stored EXP is set exactly to the cap threshold so no
                // surplus is kept.
                if (100 <= nextLevel)
                    Storage.SetHeroExp(type, dataId, (long)commonData.GetLevelTotalEXP(nextLevel, grade));

                // Grant stat points tied to hero level-up
                int statPointPerLevelUp = (int)commonData.GetRuleServer("LEVEL_UP_STATUS_POINT");
                // A LEVEL_UP_STATUS_POINT rule value of zero or less grants no stat points.
                if (0 < statPointPerLevelUp)
                {
                    HeroStatusProperty heroStatusAfterLevelUp = Storage.GetHeroStatus(type, dataId);
                    if (heroStatusAfterLevelUp != null)
                    {
                        heroStatusAfterLevelUp.StatPoint += statPointPerLevelUp;
                        // StatPoint is changed directly on the record, so HERO_STATUS is flagged
                        // for sync here.
                        Storage.SetDataChanged(PropertySyncType.HERO_STATUS);
                    }
                }
            }

            // Quests 24 and 43 advance by the number of levels gained, not by one.
            if (0 < levelUpCount)
            {
                DoQuest(24, levelUpCount);
                DoQuest(43, levelUpCount);
            }

            if (level_up)
            {
                HeroLevelChangedEvent?.Invoke();

                // Combat log
                if(null != DataText.Instance)
                {
                    // The combat log line is written only when the DataText instance exists, and
                    // it shows the level after all gains.
                    GameLog.Add(GameLogCategory.HeroLevelUp,
                            DataText.Instance.GetTextValue("TEXT_LOG_HERO_LEVELUP",
                                DataText.Instance.GetText(creatureData.NameAlias),
                                heroStatus.Level.ToString()
                                )
                            );
                }
            }
        }

        /// <summary>
        /// Settles a league or PvP battle. It first sets a stored client flag, then updates the win
        /// counter, rating and league for wins and losses, then grants gold, EXP and random-box
        /// rewards only outside LEAGUE contents, and finally raises BattleResultEvent with the
        /// ratings before and after.
        /// </summary>
        public void UpdateLeagueBattleResult(BattleContentsData contentsData, LeagueData league, BattleResult battleResult)
        {
            // League / boss PvP win — unlock speed selection in Battle Menu
            DataGame.Instance.clientStoredData.ReservedBoolValues[4] = true;
            // The flag is saved to client storage immediately, before any result processing.
            DataGame.Instance.SaveClientStoredData();

            // Per-dataId player-win counter for league battles.
            if (BattleResult.WIN == battleResult
                && null != Battle.Instance
                && BattleContentsType.LEAGUE == Battle.Instance.BattleContentsType
                && 1 <= contentsData.Id && contentsData.Id <= 200)
            {
                // Only wins in LEAGUE contents with a contents id from 1 to 200 update this
                // counter.
                RecordLeagueKillRate(contentsData.Id);
            }

            // The previous best league is kept so the league update below can tell a new high from
            // a return to an earlier league.
            int preMaxLeagueId = MaxLeagueId;
            int preRating = Storage.RankingProp.Rating;
            // Read before UpdateBattleResult.
            int enemyRating = Battle.Instance.EnemyPartyRating;
            // A draw leaves rating, league and quests untouched but still goes on to the reward
            // section.
            if (BattleResult.DRAW != battleResult)
            {
                // rtDiff is positive when beating a stronger opponent or losing to a weaker one,
                // which enlarges the swing in both cases.
                int rtDiff = 0;
                if (BattleResult.WIN == battleResult)
                    rtDiff = enemyRating - preRating;
                else
                    rtDiff = preRating - enemyRating;

                int winRating = 0;
                int loseRating = 0;
                int ratingPerBase = (int)DataGame.Instance.CommonData.GetRuleServer("PVP_RP_BASE");
                int pvpRpGapBase = (int)DataGame.Instance.CommonData.GetRuleServer("PVP_RP_GAP_BASE");
                int pvpRpBonusBase = (int)DataGame.Instance.CommonData.GetRuleServer("PVP_RP_BONUS_BASE");
                // Integer division truncates toward zero. With a gap base of 100 and a bonus base
                // of 5, a win at 1000 against 1250 gives rtDiff 250, a quotient of 2 and a bonus
                // of 10. A loss in that same matchup gives rtDiff -250, a quotient of -2 and a
                // bonus of -10. A zero PVP_RP_GAP_BASE throws DivideByZeroException.
                int ratingBonus = (rtDiff / pvpRpGapBase) * pvpRpBonusBase;
                int winMin = (int)DataGame.Instance.CommonData.GetRuleServer("PVP_WIN_MIN");
                int winMax = (int)DataGame.Instance.CommonData.GetRuleServer("PVP_WIN_MAX");
                int loseMin = (int)DataGame.Instance.CommonData.GetRuleServer("PVP_LOSE_MIN");
                int loseMax = (int)DataGame.Instance.CommonData.GetRuleServer("PVP_LOSE_MAX");
                // Both amounts are computed from the same base plus bonus and then clamped to
                // separate ranges; which one is applied depends on the result.
                winRating = GameUtil.Clamp((ratingPerBase + ratingBonus), winMin, winMax);
                loseRating = GameUtil.Clamp((ratingPerBase + ratingBonus), loseMin, loseMax);

                LeagueData lastLeagueData = commonData.GetLastLeague();
                // Caps the gain at the last league's EndRating. For example, with an EndRating of
                // 3000, a pre-rating of 2990 and a winRating of 30, the gain becomes 10.
                if (lastLeagueData.EndRating < preRating + winRating)
                    winRating = lastLeagueData.EndRating - preRating; // Cap winRating at top rating
                // Prevents a negative rating. With a pre-rating of 8 and a loss of 15, the loss
                // becomes 8 and the rating ends at 0.
                if (preRating - loseRating < 0)
                    loseRating = preRating; // Cap loseRating so rating stays non-negative

                if (BattleResult.WIN == battleResult)
                {
                    // LEAGUE battles use the five-argument overload, which passes two extra
                    // counters; other PvP contents pass only rating, win and loss.
                    if (BattleContentsType.LEAGUE == Battle.Instance.BattleContentsType)
                        Storage.UpdateBattleResult(winRating, 1, 0, 1, 0);
                    else
                        Storage.UpdateBattleResult(winRating, 1, 0);

                    DoQuest(703, 1);
                    DoQuest(706, 1);
                    DoQuest(709, 1);
                    DoQuest(714, 1);
                    DoQuest(717, 1);
                    DoQuest(724, 1);
                    DoQuest(726, 1);
                    DoQuest(732, 1);
                    DoQuest(748, 1);
                    DoQuest(755, 1);
                    DoQuest(759, 1);
                    DoQuest(764, 1);
                }
                else
                {
                    if (BattleContentsType.LEAGUE == Battle.Instance.BattleContentsType)
                        Storage.UpdateBattleResult(-loseRating, 0, 1, 0, 1);
                    else
                        Storage.UpdateBattleResult(-loseRating, 0, 1);
                }

                // The league is looked up again from the rating after the update. A null result
                // returns here, so the rewards and BattleResultEvent below are skipped.
                LeagueData curLeagueData = DataGame.Instance.CommonData.GetLeague(Storage.RankingProp.Rating);
                if (curLeagueData == null)
                    return; // Exceeds maximum league Rating - No operation.

                // Reaching a league above the previous best updates both the current and best
                // league and raises LeagueChangedEvent. Any other league change updates only the
                // current league and keeps MaxLeagueId.
                if (this.UserProperty.LeagueId != curLeagueData.DataId)
                {
                    if (preMaxLeagueId < curLeagueData.DataId)
                    {
                        Storage.UpdateLeagueId(curLeagueData.DataId, curLeagueData.DataId);
                        LeagueChangedEvent?.Invoke();
                    }
                    else
                    {
                        Storage.UpdateLeagueId(curLeagueData.DataId, MaxLeagueId);
                    }
                }

                // Only one of the two quests is credited per call, chosen from the best league
                // reached.
                if (4 <= MaxLeagueId)
                    DoQuest(746, 1);
                else if (3 <= MaxLeagueId)
                    DoQuest(740, 1);
            }

            var rewards = new System.Collections.Generic.List<GameStruct.RewardData>();

            // Draw penalty
            double ratio = 1.0;
            // A win keeps the full ratio of 1.0; a draw or loss scales gold and EXP by the
            // matching server rule ratio.
            if (battleResult == BattleResult.DRAW)
            {
                ratio = DataGame.Instance.CommonData.GetRuleServer("PVP_DRAW_REWARD_RATIO");
            }
            else if (BattleResult.LOSE == battleResult)
            {
                ratio = DataGame.Instance.CommonData.GetRuleServer("PVP_LOSE_REWARD_RATIO");
            }

            // Ability multipliers apply only above 1.0. With Gold 1000, a ratio of 0.5 and a
            // GoldRewardUp of 1.2, goldRaw becomes 600.
            double goldRaw = contentsData.Gold * ratio;
            if (1.0 < AbilityOpt.GoldRewardUp)
                goldRaw *= AbilityOpt.GoldRewardUp;

            double expRaw = contentsData.Exp * ratio;
            if (1.0 < AbilityOpt.ExpRewardUp)
                expRaw *= AbilityOpt.ExpRewardUp;

            // True when no battle exists or the contents are not LEAGUE; gold, EXP and random-box
            // rewards are granted only in that case.
            bool isNotInLeague = null == Battle.Instance || (BattleContentsType.LEAGUE != Battle.Instance.BattleContentsType);
            if (0.0 < goldRaw && isNotInLeague)
            {
                Battle.Instance.AddDropInfo(ItemType.GOLD, 0, goldRaw);
                UpdateMoney(goldRaw);

                var reward = new GameStruct.RewardData();
                reward.ItemType = GameStruct.ItemType.GOLD;
                reward.DataId = 0;
                reward.Value = goldRaw;
                rewards.Add(reward);
            }

            // Only equipped heroes below level 100 share the EXP. For example, 900 EXP with three
            // equipped heroes, one of them at level 100, gives 450 each to the other two.
            int equipedCnt = 0;
            for (CreatureType type = CreatureType.HERO1; type <= CreatureType.HERO5; type++)
            {
                HeroStatusProperty status = Storage.GetEquippedHero(type);
                if (status != null && status.Level < 100)
                    equipedCnt++;
            }

            // With no eligible heroes the share is 0 and no EXP is given. The cast drops any
            // fractional part of the share.
            long expPerHero = 0 < equipedCnt ? (long)(expRaw / equipedCnt) : 0;
            if (0 < expPerHero && isNotInLeague)
            {
                // Drop info and the reward entry record the full expRaw, not the per-hero share.
                Battle.Instance.AddDropInfo(ItemType.HERO_EXP, 0, expRaw);
                for (CreatureType type = CreatureType.HERO1; type <= CreatureType.HERO5; type++)
                {
                    // Maxed equipped heroes are still passed to UpdateHeroExp, which returns early
                    // for them.
                    HeroStatusProperty status = Storage.GetEquippedHero(type);
                    if(status != null)
                        UpdateHeroExp(type, 0, expPerHero);
                }

                var reward = new GameStruct.RewardData();
                reward.ItemType = GameStruct.ItemType.HERO_EXP;
                reward.DataId = 0;
                reward.Value = expRaw;
                rewards.Add(reward);
            }

            var tempRewards = new System.Collections.Generic.List<GameStruct.RandomRewardData>();
            if(null == Battle.Instance ||
                BattleContentsType.LEAGUE != Battle.Instance.BattleContentsType)
            {
                // Rolls the stage's random box with a count of at least 1, taken from a stored
                // client value, at the current global stage level.
                DataGame.Instance.CommonData.CalcRandombox(contentsData.RandomBoxId, ref tempRewards, System.Math.Max(1, DataGame.Instance.clientStoredData.ReservedIntValues[1]), CurrentGlobalStageLevel());
            }

            // Batch inventory changes so the view refreshes only once.
            bool prevBatch = this.BatchInventoryOps;
            // The previous batching state is saved so that a call made inside an outer batch
            // restores that batch rather than clearing it.
            this.BatchInventoryOps = true;
            try
            {
            foreach (var data in tempRewards)
            {
                // A value of 0 means no multiplier. Only ITEM and EQUIPMENT rewards can receive
                // their ability multiplier, and only when it is above 1.0.
                double ratioUpValue = 0;
                if (ItemType.ITEM == data.RewardType)
                {
                    if ( 1.0 < AbilityOpt.ItemRewardUp)
                        ratioUpValue = AbilityOpt.ItemRewardUp;
                }
                else if (ItemType.EQUIPMENT == data.RewardType)
                {
                    if (1.0 < AbilityOpt.EquipmentRewardUp)
                        ratioUpValue = AbilityOpt.EquipmentRewardUp;
                }

                if(ItemType.NONE != data.RewardType)
                {
                    // The roll is scaled and then truncated to long. A roll of 3 with a multiplier
                    // of 1.5 gives 4.
                    long value = (long)GameUtil.Random(data.ValueMin, data.ValueMax + 1);
                    value = (long)(value * (ratioUpValue > 0 ? ratioUpValue : 1.0f));

                    GameStruct.RewardData reward = new GameStruct.RewardData();
                    reward.ItemType = data.RewardType;
                    reward.DataId = data.Id;
                    reward.Value = value;
                    // Every granted entry is worth at least 1, even when the roll or truncation
                    // produced 0.
                    if (reward.Value < 1)
                        reward.Value = 1;
                    // Gear grade stored on the reward so notifications and logs can resolve the tier.
                    if (ItemType.EQUIPMENT_GEAR == reward.ItemType)
                        reward.GearGradeTier = data.GradeTier;
                    GiveReward(reward);
                    rewards.Add(reward);
                }
            }
            }
            finally
            {
                this.BatchInventoryOps = prevBatch;
                // Only the outermost batch refreshes costume collections and raises the inventory
                // change, so a run of rewards triggers one refresh.
                if (!this.BatchInventoryOps)
                {
                    RefreshCostumeCollections();
                    RaiseInventoryChanged();
                }
            }

            // Monster-kill achievement progress is checked after every settled result, including
            // draws and LEAGUE battles.
            checkAchievementRepeatCount(AchievementDataId.MONSTER_KILL);

            // On a draw the before and after ratings are equal; the rewards list is empty when
            // nothing was granted.
            BattleResultEvent?.Invoke(battleResult, preRating, Storage.RankingProp.Rating, rewards);
        }

        /// <summary>
        /// Records the next unacquired promotion as a finished achievement whose id is the
        /// promotion id plus 200, so promotion 3 becomes achievement 203. This mirrors the minus
        /// 200 in GetNextPromotionId. When no promotion remains, it returns with no changes.
        /// </summary>
        public void GetPromoted()
        {
            int nextPromotionId = GetNextPromotionId();
            if(0 == nextPromotionId)
            {
                return;
            }

            int promotionAchievementId = nextPromotionId + 200;
            var achievement = new AchievementProperty()
            {
                UserNo = this.UserNo,
                Id = promotionAchievementId,
                SubId = 0,
                RepeatCount = 1,
                Finished = 1,
                ResetTime = SingletonObject<DataServer>.Instance.GetServerTime(),
            };

            Storage.AddAchievement(achievement);

            PromotionChangedEvent?.Invoke();

            DoQuest(42, 1);
            DoQuest(725, 1);
            DoQuest(742, 1);
            DoQuest(754, 1);
            DoQuest(767, 1);

            SingletonObject<ContentsNotification>.Instance.UpdateNotification(NotificationType.HERO_PROMOTION_REWARD);

            SingletonObject<ClientLogging>.Instance.Send($"P, dataId:{promotionAchievementId}");
        }

        /// <summary>
        /// Returns the first promotion id not yet acquired.
        /// 0 means none found.
        /// </summary>
        public int GetNextPromotionId()
        {
            // Scans PROMOTION achievement data in list order and returns Id minus 200 for the
            // first entry that has no stored record and a positive result.
            var promotions = commonData.GetAchievementDatasByType(AchievementType.PROMOTION);
            int ret = 0;
            foreach (AchievementData data in promotions)
            {
                if (AchievementType.PROMOTION == data.Type)
                {
                    AchievementProperty prop = Storage.GetAchievement(data.Id);
                    if (prop == null)
                    {
                        // An entry whose Id is 200 or less leaves ret at a non-positive value and
                        // the scan continues with the next entry.
                        ret = data.Id - 200;
                        if (0 < ret)
                            break;
                    }
                }
            }
            return ret;
        }

        public int GetCurrentPromotionId()
        {
            // The current promotion is computed by GameLogic from the same data and Storage.
            return GameLogic.Instance.GetCurrentPromotionId(commonData, Storage);
        }

        /// <summary>
        /// Creates a level 0 plunder record for the region, then refreshes the plunder view and
        /// quota badge.
        /// </summary>
        public void DimensionUnlocked(int regionId)
        {
            var plunder = new DimensionPlunderProperty()
            {
                UserNo = this.UserNo,
                DataId = regionId,
                Level = 0,
            };
            Storage.AddDimensionPlunder(plunder);

            // Notify view so the list rebuilds
            DimensionPlunderChangedEvent?.Invoke();
            SingletonObject<ContentsNotification>.Instance.UpdateNotification(NotificationType.DIMENSION_PLUNDER_QUOTA_REMAINED);
        }

        /// <summary>
        /// Spends one quota charge for an owned dimension and grants dimension stones. The amount
        /// is drawn from a range that grows with the dimension's level. An unknown dimension, an
        /// unowned dimension, or a quota below 1 ends the call without spending anything; only the
        /// quota case shows a popup.
        /// </summary>
        public void PlunderDimensionResources(int dataId)
        {
            DimensionPlunderData dimensionData = commonData.GetDimensionPlunderData(dataId);
            if (dimensionData == null)
                return;

            DimensionPlunderProperty dimension = Storage.GetDimensionPlunder(dataId);
            if (dimension == null)
                return;

            // Block when the content quota has no remaining count
            ContentQuotaProperty quota = Storage.GetContentQuota(ContentQuotaType.DIMENSIONPLUNDER_QUOTA_REMAINED, dataId);
            if (quota == null || quota.Value < 1)
            {
                Popup.Notification(DataText.Instance.GetText("TEXT_NOTIFICATION_NOT_ENOUGH_CONTENTQUOTA"));
                return;
            }
            // The charge is taken before the reward is rolled, and the quota's existing
            // ChargingTime is kept.
            Storage.UpdateContentQuota(ContentQuotaType.DIMENSIONPLUNDER_QUOTA_REMAINED, dataId, quota.ChargingTime, quota.Value - 1);

            // Example with BaseReward 100, LevelUpReward 10, level 3 and RandomRewardRatio 0.2:
            // base is 130, the random extra is 26, and max is 156.
            int baseReward = dimensionData.BaseReward + dimensionData.LevelUpReward * dimension.Level;
            int maxRandomReward = baseReward + (int)(baseReward * dimensionData.RandomRewardRatio);
            // The integer form of Unity's Random.Range excludes its upper bound, so the +1 makes
            // maxRandomReward reachable. In the example above the roll falls from 130 to 156.
            int randomReward = UnityEngine.Random.Range(baseReward, maxRandomReward + 1);

            // The stone's item id is looked up by its grocery key each time.
            int dataId3 = commonData.GetGroceryData("ITEM_DIMENSION_STONE").Id;
            var reward = new GameStruct.RewardData();
            reward.ItemType = GameStruct.ItemType.ITEM;
            reward.DataId = dataId3;
            reward.Value = randomReward;

            // Plunder stone reward — adds Item to Inventory
            GiveReward(reward);

            SingletonObject<ClientLogging>.Instance.Send($"UQ, PLR, cur:{quota.Value}, id:{dataId}, val:{reward.Value}, PLv:{dimension.Level}", (int)ClientLoggingType.QUO, (long)ContentQuotaType.DIMENSIONPLUNDER_QUOTA_REMAINED, 1, quota.Value);
            ShowItemAcquisitionNotification(reward, 0.65f);

            DimensionPlunderChangedEvent?.Invoke();
            SingletonObject<ContentsNotification>.Instance.UpdateNotification(NotificationType.DIMENSION_PLUNDER_QUOTA_REMAINED);
        }

        /// <summary>
        /// Invests Diamond into a dimensional plunder resource to raise its level.
        /// </summary>
        public bool DevelopDimension(int dataId, int count)
        {
            // Buys up to count levels one at a time. Each step re-reads the level and costs
            // BaseCost plus LevelUpCost times the current level. With BaseCost 50 and LevelUpCost
            // 25, three steps from level 2 cost 100, 125 and 150. The loop stops at MaxLevel, at a
            // missing record, or when diamonds run short.
            DimensionPlunderData dimensionData = commonData.GetDimensionPlunderData(dataId);
            if (dimensionData == null)
                return false;

            int dimensionLevel = 0;
            for (int i = 0; i < count; i++)
            {
                DimensionPlunderProperty dimensionPlunderData = Storage.GetDimensionPlunder(dataId);
                if (dimensionPlunderData == null)
                    break;

                dimensionLevel = dimensionPlunderData.Level;
                // Reaching MaxLevel stops the loop without a popup.
                if (dimensionData.MaxLevel <= dimensionLevel)
                    break;

                long cost = dimensionData.BaseCost;
                if (0 < dimensionLevel)
                    cost += dimensionData.LevelUpCost * dimensionLevel;

                // Levels already bought in earlier steps are kept when diamonds run out partway.
                if (UserProperty.Diamond < cost)
                {
                    Popup.Notification(DataText.Instance.GetText("TEXT_NOTIFICATION_NOT_ENOUGH_DIAMOND"));
                    break;
                }

                // The diamond balance before the charge is kept for the MON log, which records the
                // amount, the balance before and the balance after.
                long bfMoney = SingletonObject<Player>.Instance.UserProperty.Diamond;

                UpdateMoney(0, -cost);
                SingletonObject<ClientLogging>.Instance.Send($"CD, PLU, val:{-cost}, cur:{SingletonObject<Player>.Instance.UserProperty.Diamond}", (int)ClientLoggingType.MON, -cost, bfMoney, SingletonObject<Player>.Instance.UserProperty.Diamond);

                Storage.UpdateDimensionPlunder(dataId, (short)(dimensionPlunderData.Level + 1));
            }

            // Returns false only for unknown dimension data. It returns true and raises the event
            // even when no level was bought.
            DimensionPlunderChangedEvent?.Invoke();
            return true;
        }

        public void GetAssist(int monsterId)
        {
            // The hundreds digit of monsterId % 1000 selects the slot: 5123 gives 123, so ASSIST2,
            // while 5045 gives 45, so ASSIST1. No other digit affects the result.
            int optionDataId = monsterId % 1000;
            CreatureType type = CreatureType.ASSIST1;
            if( 1 == optionDataId / 100)
                type = CreatureType.ASSIST2;
            // The new assist's DataId is one above the highest owned in that slot, or 1 when none
            // is owned; it is then equipped at once.
            int maxLevelDataId = 0;
            AssistProperty prop = Storage.GetTopLevelAssist(type);
            if(prop != null)
                maxLevelDataId = prop.DataId;
            AssistProperty newProp = new AssistProperty()
            {
                UserNo = this.UserNo,
                CreatureType = (byte)type,
                DataId = maxLevelDataId + 1,
                EquipState = 0,
            };
            Storage.AddAssist(newProp);
            ChangeAssist(type, newProp.DataId);

            AssistChangedEvent?.Invoke(type);
        }

        /// <summary>Returns the current level for each equipment draw achievement.</summary>
        public int GetEquipmentDrawLevel(DrawType drawType, int achievementId)
        {
            // Counts the EQUIPMENT_DRAW rows with this achievement id, in list order, whose
            // RepeatCount the stored progress meets, and stops at the first unmet row. Thresholds
            // of 10, 50 and 100 with progress 60 give level 2. A missing record gives 0.
            AchievementProperty ach = Storage.GetAchievement(achievementId);
            if (ach == null)
                return 0;
            System.Collections.Generic.List<AchievementData> datas = commonData.GetAchievementDatasByType(AchievementType.EQUIPMENT_DRAW);
            int level = 0;
            foreach (var data in datas)
            {
                if (data.Id == achievementId)
                {
                    if (ach.RepeatCount < data.RepeatCount)
                        break;
                    level++;
                }
            }
            return level;
        }
    }
}
