/*
 * Applies rewards from guild attendance, raids, the tower, defensive battles, dungeons and sweeps,
 * raid rankings, devil challenges and mail, passing most of them through GiveReward(RewardData).
 * That method applies a reward by item type and returns false when inventory space runs short or
 * the type is not handled. Dungeon rewards start from a table value and are scaled by the
 * multiplier, ability factors and VIP benefit before being raised as an event, granted, shown and
 * logged. A sweep first checks quota and tickets through hasSweepTickets, then deducts sweep
 * quota, free entries and tickets, and calls GetDungeonReward with isSweep set. Online box opening
 * sets _boxOpenRunning and starts a coroutine on ApiClient. Server responses are turned into grant
 * records that feed logs, achievement hooks and the loot HUD while inventory updates are batched.
 */
using FreeNet;
using I2.Loc;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI.Extensions;
using GameStruct;
using static FreeNet.CPacket;
using static TordeTec.SendPacket;

namespace TordeTec
{
    public partial class Player : SingletonObject<Player>
    {
        /// <summary>
        /// Picks one entry from the current league's bonus-game reward table, rerolls its value,
        /// grants it and then records the attendance. Logging, the notification badge and
        /// GuildAttendanceRewardChangedEvent follow only after a successful grant.
        /// </summary>
        public void GiveGuildAttendanceReward()
        {
            // With no quota entry or a value below 1, nothing is granted. One quota is used only
            // once the reward has been granted.
            ContentQuotaProperty prop = Storage.GetContentQuota(GameStruct.ContentQuotaType.GuildAttendance, 1);
            if (null == prop || 1 > prop.Value)
            {
                return;
            }

            // The league id selects the reward table and is also written into each log line below.
            int l_leagueId = GetCurrentLeagueId();
            List<GameStruct.RewardData> rewardDatas = DataGame.Instance.CommonData.GetBonusGameRewardDatas(l_leagueId);

            // Integer Random.Range excludes its upper bound, so the index falls in 0..Count-1.
            int rndIdx = UnityEngine.Random.Range(0, rewardDatas.Count);
            GameStruct.RewardData reward = new GameStruct.RewardData
            {
                ItemType = rewardDatas[rndIdx].ItemType,
                DataId = rewardDatas[rndIdx].DataId,
                Value = rewardDatas[rndIdx].Value
            };

            // 랜덤보상치 
            reward.Value = UnityEngine.Random.Range((int)reward.Value, (int)(reward.Value * 1.5));
            // The value was just rerolled with integer Range between the base and 1.5 times the
            // base, upper bound excluded: a base of 100 gives 100..149, and a base of 1 gives 1.
            // If GiveReward refuses, for example when the inventory has no room, the method
            // returns before the quota is touched, so the reward can be claimed again later.
            if (!GiveReward(reward))
            {
                return;
            }
            ShowItemAcquisitionNotification(reward);
            // Uses one quota and keeps the existing charging time, so only the count changes.
            Storage.UpdateContentQuota(GameStruct.ContentQuotaType.GuildAttendance, 1, prop.ChargingTime, prop.Value - 1);

            Popup.Notification(DataText.Instance.GetText("TEXT_GUILD_ATTENDANCE_REWARD_DESC"));
            // The server is told about the attendance only after the local grant and the quota
            // update have both succeeded.
            SendPacket.Guild.UpdateGuildAttendanceReq();

            // The log format depends on the type. Diamonds go under the CashIncreased category
            // with the new balance, groceries carry the held count after the grant, and every
            // other type gets a plain line.
            if (GameStruct.ItemType.Diamond == reward.ItemType)
            {
                ClientLogging.Instance.Send(
                    string.Format("AD, GAR, val:{0}, cur:{1}, leagueId:{2}", reward.Value, UserProperty.Diamond, l_leagueId),
                    (int)ClientLogging.CategoryDetail.CashIncreased,
                    l_leagueId, (long)reward.Value, 0, 0, 0
                );
            }
            else if (GameStruct.ItemType.Grocery == reward.ItemType)
            {
                ClientLogging.Instance.Send(
                    string.Format("AG, GAR, dataId:{0}, val:{1}, cul:{2}, rankId:{3}", reward.DataId, reward.Value, GetItemCount(reward.DataId), l_leagueId)
                );
            }
            else
            {
                ClientLogging.Instance.Send(
                    string.Format("GAR, type:{0}, dataId:{1}, value:{2}", reward.ItemType, reward.DataId, reward.Value)
                );
            }
            // Refreshes the attendance badge now that the quota has gone down by one.
            ContentsNotification.Instance.UpdateNotification(NotificationType.GUILD_ATTENDANCE_REWARD);

            GuildAttendanceRewardChangedEvent?.Invoke();
        }

        /// <summary>
        /// 레이드 보상
        /// </summary>
        public void GetRaidReward(long diamond, double damage)
        {
            // Raid rewards are always diamonds with DataId 0. The amount arrives already computed
            // and is not scaled here.
            GameStruct.RewardData reward = new GameStruct.RewardData();
            reward.ItemType = GameStruct.ItemType.Diamond;
            reward.DataId = 0;
            reward.Value = diamond;

            // The return value is ignored. The Diamond branch of GiveReward calls UpdateMoney and
            // returns true.
            GiveReward(reward);

            // 보상 아이템 획득 UI 호출
            ShowItemAcquisitionNotification(reward, 0.65f);

            // The buff and VIP values are only read for the log line, so the amount granted above
            // is not changed by them.
            double buff = abilityOption.RaidChallengeRewardUp;
            double vip = GetVipBenefits(GameStruct.AbilityType.RaidChallengeRewardUp);
            ClientLogging.Instance.Send(
                $"AD, RD, val:{diamond}, cur:{UserProperty.Diamond}, damage:{damage}, buff:{buff:N2}, vip:{vip}"
            );
        }

        /// <summary>
        /// 마탑 보상
        /// </summary>
        public void GetTowerReward(GameStruct.RewardData reward)
        {
            // Grants the reward as given, with no scaling here. The return value is ignored, so
            // the notification shows even if an inventory grant was refused.
            GiveReward(reward);

            // 보상 아이템 획득 UI 호출
            ShowItemAcquisitionNotification(reward, 0.65f);

            // As with raids, the tower buff and the VIP benefit are read only for logging.
            double buff = abilityOption.TowerRewardUp;
            double vip = GetVipBenefits(GameStruct.AbilityType.MagicTowerRewardUp);

            // Only Diamond and Grocery rewards are logged. Any other type is granted without a log
            // line.
            if (GameStruct.ItemType.Diamond == reward.ItemType)
            {
                ClientLogging.Instance.Send(
                    $"AD, TW, val:{reward.Value}, cur:{UserProperty.Diamond}, buff:{buff:N2}, vip:{vip}"
                );
            }
            else if (GameStruct.ItemType.Grocery == reward.ItemType)
            {
                ClientLogging.Instance.Send(
                    $"AG, TW, dataId:{reward.DataId}, val:{reward.Value}, cul:{GetItemCount(reward.DataId)}, buff:{buff:N2}, vip:{vip}"
                );
            }
        }

        /// <summary>
        /// 공격 방어전 보상
        /// </summary>
        public void GetDefensiveBattleReward(GameStruct.RewardData reward)
        {
            // Grants the passed reward unscaled and then logs it with the grocery-style prefix,
            // whatever its type.
            GiveReward(reward);

            // 보상 아이템 획득 UI 호출
            ShowItemAcquisitionNotification(reward, 0.65f);

            double buff = abilityOption.DefensiveBattleRewardUp;
            double vip = GetVipBenefits(GameStruct.AbilityType.DefensiveBattleRewardUp);
            ClientLogging.Instance.Send(
                $"AG, DFB, dataId:{reward.DataId}, val:{reward.Value}, cul:{GetItemCount(reward.DataId)}, buff:{buff:N2}, vip:{vip}"
            );
        }

        /// <summary>
        /// 침공전 보상
        /// </summary>
        public void GiveDefensiveBattleReward(int regionId, int rewardUnit)
        {
            // Computes the reward but does not grant it. The result is handed to
            // DefensiveBattleResultEvent. An unknown region raises no event.
            var defensiveBattleData = DataGame.Instance.CommonData.GetDefensiveBattle(regionId);
            if (null == defensiveBattleData)
            {
                return;
            }

            GameStruct.RewardData reward = new GameStruct.RewardData
            {
                ItemType = defensiveBattleData.ChallengeReward.ItemType,
                DataId = defensiveBattleData.ChallengeReward.DataId,
                Value = defensiveBattleData.ChallengeReward.Value,
            };
            // Worked example: a challenge value of 10 with rewardUnit 3 gives 30. An ability
            // factor of 1.2 makes it 36, and a VIP benefit of 0.1 then gives 36 x 1.1 = 39.6.
            reward.Value *= rewardUnit;

            // The ability value is a direct factor and is used only above 1.0. The VIP benefit
            // below is a fraction added to 1.
            if (1.0f < AbilityOpt.DefensiveBattleRewardUp)
            {
                reward.Value *= AbilityOpt.DefensiveBattleRewardUp;
            }

            double buff = GetVipBenefits(GameStruct.AbilityType.DefensiveBattleRewardUp);
            if (0.0f < buff)
            {
                reward.Value *= (1.0f + buff);
            }
            
            DefensiveBattleResultEvent?.Invoke(rewardUnit, reward);
        }

        /// <summary>
        /// 던전 보상 (1) 던전 Id (2) 보상 배수 (3) 소탕 여부
        /// </summary>
        public void GetDungeonReward(int dungeonId, int rewardUnit, bool isSweep)
        {
            // An unknown dungeon id returns before anything is granted or raised.
            GameStruct.DungeonData dungeon = DataGame.Instance.CommonData.GetDungeonData(dungeonId);
            if (null == dungeon)
            {
                return;
            }

            // Progress is stored per region of the dungeon, not per dungeon id.
            DungeonProperty prop = Storage.GetDungeon(dungeon.RegionId);
            
            GameStruct.RewardData reward;
            int clearStage = 0;
            // The first table row sets the item type and data id and gives the default value when
            // no progress is stored.
            GameStruct.RewardData firstReward = DataGame.Instance.CommonData.GetDungeonRewardData(dungeonId)[0].Reward;
            reward = new GameStruct.RewardData()
            {
                ItemType = firstReward.ItemType,
                DataId = firstReward.DataId,
                Value = firstReward.Value,
            };

            // With stored progress, the value is replaced by the row for the cleared stage if one
            // exists. Without progress, clearStage stays 0 for the result event.
            if (null != prop)
            {
                clearStage = prop.ClearStage;
                GameStruct.RewardData rewardData = DataGame.Instance.CommonData.GetDungeonReward(dungeonId, clearStage);
                if (null != rewardData)
                {
                    reward.Value = rewardData.Value;
                }
            }
            // rewardUnit is the entry or sweep count, so the per-entry value is multiplied by it
            // before any buffs.
            reward.Value *= rewardUnit;

            // 던전 보상 증가 보유 능력치
            double abilityBuffed = 0.0f;
            // Only dungeon ids 1 to 5 have their own ability factor, and it is taken only when it
            // exceeds 1.0. For any other id the factor stays 0.
            if (1 == dungeonId)
            {
                if (1.0f < AbilityOpt.Dungeon1RewardUp)
                {
                    abilityBuffed = AbilityOpt.Dungeon1RewardUp;
                }
            }
            else if (2 == dungeonId)
            {
                if (1.0f < AbilityOpt.Dungeon2RewardUp)
                {
                    abilityBuffed = AbilityOpt.Dungeon2RewardUp;
                }
            }
            else if (3 == dungeonId)
            {
                if (1.0f < AbilityOpt.Dungeon3RewardUp)
                {
                    abilityBuffed = AbilityOpt.Dungeon3RewardUp;
                }
            }
            else if (4 == dungeonId)
            {
                if (1.0f < AbilityOpt.Dungeon4RewardUp)
                {
                    abilityBuffed = AbilityOpt.Dungeon4RewardUp;
                }
            }
            else if (5 == dungeonId)
            {
                if (1.0f < AbilityOpt.Dungeon5RewardUp)
                {
                    abilityBuffed = AbilityOpt.Dungeon5RewardUp;
                }
            }

            // 던전 보상 증가 공통 보유 능력치
            if (0.0f < AbilityOpt.DungeonRewardUp)
            {
                // The common bonus is a fraction. It is added to an existing factor, or to 1 when
                // none exists. A per-dungeon factor of 1.2 with a common bonus of 0.1 gives 1.3;
                // with no per-dungeon factor the result is 1.1.
                if (1.0f < abilityBuffed)
                {
                    abilityBuffed += AbilityOpt.DungeonRewardUp;
                }
                else
                {
                    abilityBuffed += (1.0f + AbilityOpt.DungeonRewardUp);
                }
            }

            // 골드 증가 보유 능력치
            if (GameStruct.ItemType.Gold == reward.ItemType)
            {
                if (0.0f < AbilityOpt.GoldRewardUp)
                {
                    if (0.0f < abilityBuffed)
                    {
                        abilityBuffed *= AbilityOpt.GoldRewardUp;
                    }
                    else
                    {
                        abilityBuffed = AbilityOpt.GoldRewardUp;
                    }
                }
            }
            // 경험치 증가 보유 능력치
            else if (GameStruct.ItemType.Exp == reward.ItemType)
            {
                if (0.0f < AbilityOpt.ExpRewardUp)
                {
                    if (0.0f < abilityBuffed)
                    {
                        abilityBuffed *= AbilityOpt.ExpRewardUp;
                    }
                    else
                    {
                        abilityBuffed = AbilityOpt.ExpRewardUp;
                    }
                }
            }
            // Full trace: a stage value of 100 with rewardUnit 2 gives 200. A factor of 1.95 then
            // gives 390, and a VIP benefit of 0.1 below gives 429. A factor of 1.0 or less is not
            // applied.
            if (1.0f < abilityBuffed)
            {
                reward.Value *= abilityBuffed;
            }

            // VIP 단계에 따른 보상 증가
            double vip = 0.0f;
            // Gold and Exp rewards use the DungeonGoldRewardUp VIP benefit, and all other types
            // use DungeonRewardUp. Either one multiplies by 1 plus the benefit.
            if (GameStruct.ItemType.Gold == reward.ItemType || GameStruct.ItemType.Exp == reward.ItemType)
            {
                vip = GetVipBenefits(GameStruct.AbilityType.DungeonGoldRewardUp);
                if (0.0f < vip)
                {
                    reward.Value *= (1.0f + vip);
                }
            }
            else
            {
                vip = GetVipBenefits(GameStruct.AbilityType.DungeonRewardUp);
                if (0.0f < vip)
                {
                    reward.Value *= (1.0f + vip);
                }
            }

            // Sweeps skip the result event. Both paths still grant, show and log the reward below.
            if (!isSweep)
            {
                DungeonResultEvent?.Invoke(clearStage, reward);
            }

            // The event is raised before the grant. The grant's return value is ignored.
            GiveReward(reward);

            // 보상 아이템 획득 UI 호출
            ShowItemAcquisitionNotification(reward, 0.65f);
            ClientLogging.Instance.Send(
                $"AG, DG, datatype:{(int)reward.ItemType}, dataid:{reward.DataId}, val:{reward.Value}, cul:{GetItemCount(reward.DataId)}, buff:{abilityBuffed:N2}, vip:{vip}, dungeonid:{dungeonId}, count:{rewardUnit}"
            );
        }

        /// <summary>
        /// Checks whether free entries and held dungeon tickets together cover the requested count,
        /// without deducting either one. For example, 5 requested with 2 free entries needs 3
        /// tickets. If free entries cover everything, it returns true without looking up the item.
        /// If no ticket item is stored, it returns false.
        /// </summary>
        private bool hasSweepTickets(int dungeonId, int countToConsume, bool consumeQuota)
        {
            int ticketsNeeded = countToConsume;
            if (true == consumeQuota)
            {
                ContentQuotaProperty freeQuotaProp = Storage.GetContentQuota(GameStruct.ContentQuotaType.DungeonFree, dungeonId);
                if (null != freeQuotaProp && 0 < freeQuotaProp.Value)
                {
                    // Math.Min keeps the needed count from going below zero when free entries
                    // exceed the request.
                    ticketsNeeded -= Math.Min(ticketsNeeded, freeQuotaProp.Value);
                }
            }
            if (0 >= ticketsNeeded)
            {
                return true;
            }
            int itemId = DataGame.Instance.CommonData.GetGroceryData("ITEM_DUNGEON_TICKET").Id;
            ItemProperty itemProp = Storage.GetItem(GameStruct.ItemType.Grocery, itemId);
            return null != itemProp && ticketsNeeded <= itemProp.Count;
        }

        /// <summary>
        /// 던전 소탕
        /// </summary>
        public void SweepDungeon(int dungeonId, int countToConsume, bool consumeQuota)
        {
            // The sweep quota and ticket stock are checked, then the quota is deducted before
            // free entries and tickets.
            ContentQuotaProperty prop = Storage.GetContentQuota(GameStruct.ContentQuotaType.DungeonSweep, dungeonId);
            // With no sweep quota entry, or with fewer sweeps left than requested, nothing is
            // deducted or granted.
            if (null == prop)
            {
                return;
            }
            if (prop.Value < countToConsume)
            {
                return;
            }
            // The whole ticket check runs before any deduction, so a refused sweep leaves every
            // quota and item unchanged.
            if (!hasSweepTickets(dungeonId, countToConsume, consumeQuota))
            {
                return;
            }

            // The sweep quota goes down by the full requested count, whether the entries are paid
            // with free quota or tickets.
            Storage.UpdateContentQuota(GameStruct.ContentQuotaType.DungeonSweep, dungeonId, prop.ChargingTime, prop.Value - countToConsume);
            ClientLogging.Instance.Send(
                string.Format("UQ, DGMS, cur:{0}, dungeonId:{1}", prop.Value, dungeonId)
            );

            // The original count is kept for quests and the reward, because countToConsume is
            // reused below as the number of tickets still to pay.
            int count = countToConsume;
            if (true == consumeQuota)   //무료 입장권 차감
            {
                ContentQuotaProperty freeQuotaProp = Storage.GetContentQuota(GameStruct.ContentQuotaType.DungeonFree, dungeonId);
                if (null != freeQuotaProp && 0 < freeQuotaProp.Value)
                {
                    // Example: 5 requested with 3 free entries uses all 3 as batchCount and leaves
                    // 2 to pay with tickets. 2 requested with 3 free entries uses 2 and leaves
                    // none.
                    int batchCount = 0;
                    //소모해야 할 입장권 수 <= 보유 입장권 수
                    if (countToConsume <= freeQuotaProp.Value)
                    {
                        batchCount = countToConsume;
                        countToConsume = 0;
                    }
                    else
                    {
                        countToConsume -= freeQuotaProp.Value;
                        batchCount = freeQuotaProp.Value;
                    }

                    //계산된 무료입장권 차감
                    Storage.UpdateContentQuota(GameStruct.ContentQuotaType.DungeonFree, dungeonId, freeQuotaProp.ChargingTime, freeQuotaProp.Value - batchCount);
                    // Refreshes the free-entry badge after the deduction.
                    ContentsNotification.Instance.UpdateNotification(NotificationType.DUNGEON_FREE_QUOTA_REMAINED);
                    
                    ClientLogging.Instance.Send(
                        string.Format("UQ, DGE, cur:{0}, dungeonId:{1}", freeQuotaProp.Value, dungeonId),
                        (int)ClientLogging.CategoryDetail.DungeonChallenge, (int)GameStruct.ContentQuotaType.DungeonFree, dungeonId, freeQuotaProp.Value
                    );
                }
            }

            // Any entries not covered by free quota are paid with dungeon tickets, taken off as a
            // negative item delta.
            if (0 < countToConsume)
            {
                int itemId = DataGame.Instance.CommonData.GetGroceryData("ITEM_DUNGEON_TICKET").Id;
                ItemProperty itemProp = Storage.GetItem(GameStruct.ItemType.Grocery, itemId);
                if (null != itemProp)
                {
                    // Rechecks stock before subtracting, so the ticket count cannot go below zero.
                    if (itemProp.Count < countToConsume)
                    {
                        return;
                    }
                    UpdateItem(GameStruct.ItemType.Grocery, itemId, -countToConsume);
                }
            }

            // Quest progress counts every swept entry, whether it was paid with free quota or
            // tickets.
            DoQuest((int)QuestType.AccumClearDugeon, count);

            // The three extra quest types progress only while the server rule
            // ENABLE_EVENT_ITEM_SHOP is positive.
            if (0 < (int)DataGame.Instance.CommonData.GetRuleServer("ENABLE_EVENT_ITEM_SHOP"))
            {
                DoQuest((int)QuestType.AccumClearDugeon1_2, count);
                DoQuest((int)QuestType.AccumClearDugeon1_3, count);
                DoQuest((int)QuestType.AccumClearDugeon1_4, count);
            }

            // The reward is scaled by the full count, and passing true suppresses the dungeon
            // result event.
            GetDungeonReward(dungeonId, count, true);

            DungeonQuotaChangedEvent?.Invoke();
        }
        
        /// <summary>
        /// Grants a raid ranking reward and records the claim for the personal or the guild
        /// ranking.
        /// </summary>
        public void GetRaidRankingReward(GameStruct.RaidType raidType, GameStruct.RewardData reward)
        {
            // If the grant is refused, the method returns first, so the ranking claim is not
            // recorded and can be retried.
            if (!GiveReward(reward))
            {
                return;
            }

            // 보상 아이템 획득 UI 호출
            ShowItemAcquisitionNotification(reward, 0.65f);

            // Personal raids update the personal reward rank. Every other raid type updates the
            // guild reward rank. The log reads the rank back from storage after the update.
            if (GameStruct.RaidType.Personal == raidType)
            {
                Storage.UpdateRaidRewardRank(Storage.RaidRankingProp.RewardRank, 1);
                ClientLogging.Instance.Send(
                    string.Format("AG, RDR, dataId:{0}, val:{1}, cul:{2}, rewardRank:{3}", reward.DataId, reward.Value, GetItemCount(reward.DataId), Storage.RaidRankingProp.RewardRank)
                );
            }
            else
            {
                Storage.UpdateGuildRaidRewardRank(Storage.RaidRankingProp.GuildRewardRank, 1);
                ClientLogging.Instance.Send(
                    string.Format("AG, GRDR, dataId:{0}, val:{1}, cul:{2}, rewardRank:{3}", reward.DataId, reward.Value, GetItemCount(reward.DataId), Storage.RaidRankingProp.GuildRewardRank)
                );
            }
            ContentsNotification.Instance.UpdateNotification(NotificationType.RAID_RANKING_REWARD_EXIST);
        }

        #region 악마 레이드 보상
        /// <summary>
        /// Looks up the reward tier for this challenge and damage. If a tier exists, the reward is
        /// granted and shown and the damage record is updated; otherwise the result event gets a
        /// null reward.
        /// </summary>
        public void GetDevilChallengeReward(int dataId, double damage)
        {
            GameStruct.DevilChallengeRewardData devilChallengeRewardData = commonData.GetDevilChallengeReward(dataId, damage);
            if (null != devilChallengeRewardData)
            {
                GameStruct.RewardData reward = new GameStruct.RewardData
                {
                    ItemType = devilChallengeRewardData.Reward.ItemType,
                    DataId = devilChallengeRewardData.Reward.DataId,
                    Value = devilChallengeRewardData.Reward.Value
                };

                // The reward is copied from the tier data, so changes to it do not touch the
                // table. The grant's return value is ignored.
                GiveReward(reward);

                // 보상 아이템 획득 UI 호출
                ShowItemAcquisitionNotification(reward, 0.65f);

                DevilsWorldResultEvent?.Invoke(damage, reward);

                // 이전 기록 보다 더 잘했다면...
                DevilChallengeProperty devilChallengeProperty = Storage.GetDevilChallenge(dataId);
                // A first attempt creates a record with both current and max damage set to this
                // damage. The ability options are recomputed because the max damage changed.
                if (null == devilChallengeProperty)
                {
                    devilChallengeProperty = new DevilChallengeProperty
                    {
                        UserNo = UserNo,
                        DataId = dataId,
                        CurrentDamage = damage,
                        MaxDamage = damage
                    };
                    Storage.AddDevilChallenge(devilChallengeProperty);
                    DevilAbilityChangedEvent?.Invoke();
                    updateAbilityOption();
                }
                else if (devilChallengeProperty.MaxDamage < damage)
                {
                    // A new best updates both current and max damage and recomputes abilities,
                    // just like a first record.
                    Storage.UpdateDevilChallenge(dataId, damage, damage);
                    DevilAbilityChangedEvent?.Invoke();
                    updateAbilityOption();
                }
                else
                {
                    // A lower or equal damage updates only the current damage and keeps the stored
                    // max, so abilities are not recomputed.
                    Storage.UpdateDevilChallenge(dataId, damage, devilChallengeProperty.MaxDamage);
                }
                ClientLogging.Instance.Send(
                    string.Format("AG, DVC, dataId:{0}, value:{1}, damage:{2}", dataId, devilChallengeRewardData.Reward.Value, damage)
                );
            }
            else
            {
                DevilsWorldResultEvent?.Invoke(damage, null);
            }
        }
        #endregion

        #region 메일 관련
        /// <summary>
        /// 우편 추가
        /// </summary>
        public void InsertMail(string title, GameStruct.ItemType itemType, int itemId, double itemValue, DateTime expiredTime)
        {
            // 온라인 모드: DB 직접 추가 불가 → no-op
            if (OnlineMode.Enabled)
            {
                return;
            }

            // The receive time comes from the server clock. The value is cast to int, so 12.7
            // becomes 12.
            DateTime serverTime = DataServer.Instance.GetServerTime();
            User.InsertMailReq(
                new MailProperty
                {
                    UserNo = UserNo,
                    Title = title,
                    Content = "",
                    AttachItemType = itemType,
                    AttachItemId = itemId,
                    Value = (int)itemValue,
                    ReceiveTime = serverTime,
                    ExpiredTime = expiredTime
                }
            );
        }

        /// <summary>
        /// Convenience overload that sets the expiry seven days after the current server time. In
        /// online mode the delegated call returns without sending anything.
        /// </summary>
        public void InsertMail(string title, GameStruct.ItemType itemType, int itemId, double itemValue)
        {
            DateTime serverTime = DataServer.Instance.GetServerTime();
            InsertMail(title, itemType, itemId, itemValue, serverTime.AddDays(7));
        }

        /// <summary>
        /// Merges the selected mails into one reward per (type, id) pair, grants each merged
        /// reward, removes the mails that were granted, then shows one popup or a list and
        /// refreshes the mail state.
        /// </summary>
        public void GetMailItem(List<MailProperty> propList)
        {
            // 온라인 모드: 로컬 적용 skip.
            if (OnlineMode.Enabled)
            {
                return;
            }

            // 하나로 묶어서 Popup 출력하기, ItemType이 하나라도 다르면 각각 출력 
            List<GameStruct.RewardData> rewardList = new List<GameStruct.RewardData>();
            // A running diamond balance used only for the per-mail log lines, starting from the
            // current balance.
            long curCount = UserProperty.Diamond;
            foreach (var prop in propList)
            {
                // curCount2 starts from the held item count only when the pair is first added to
                // the list. For a merged pair it stays at 0.
                long curCount2 = 0;
                bool isFind = false;
                // Example: mails of 100 gold and 50 gold merge into a single 150-gold entry.
                for (int i = 0; i < rewardList.Count; i++)
                {
                    if (rewardList[i].ItemType == prop.AttachItemType && rewardList[i].DataId == prop.AttachItemId)
                    {
                        isFind = true;
                        rewardList[i].Value += prop.Value;
                        break;
                    }
                }
                if (false == isFind)
                {
                    GameStruct.RewardData rewardData = new GameStruct.RewardData
                    {
                        ItemType = prop.AttachItemType,
                        DataId = prop.AttachItemId,
                        Value = prop.Value
                    };
                    rewardList.Add(rewardData);
                    curCount2 = GetItemCount(rewardData.DataId);
                }
                // Mails are removed below, after their merged reward is granted.

                if (GameStruct.ItemType.Diamond == prop.AttachItemType)
                {
                    // The running diamond balance grows by each mail's value cast to int, so the
                    // log shows the balance expected after each mail.
                    curCount += (int)prop.Value;
                    ClientLogging.Instance.Send(
                        string.Format("AD, ML, val:{0}, cur:{1}, title:{2}", (int)prop.Value, curCount, prop.Title)
                    );
                }
                else if (GameStruct.ItemType.Grocery == prop.AttachItemType)
                {
                    curCount2 += (int)prop.Value;
                    ClientLogging.Instance.Send(
                        string.Format("AG, ML, dataId:{0}, val:{1}, cur:{2}, title:{3}", prop.AttachItemId, (int)prop.Value, curCount2, prop.Title)
                    );
                }
            }

            // Mails for inventory types whose grant was refused stay in the mailbox. For any other
            // type the matching mails are removed whatever GiveReward returns.
            foreach (var reward in rewardList)
            {
                // Mails whose inventory reward cannot be granted stay in the mailbox.
                if (!GiveReward(reward) && (GameStruct.ItemType.Grocery == reward.ItemType || GameStruct.ItemType.Gear == reward.ItemType
                    || GameStruct.ItemType.Wing == reward.ItemType || GameStruct.ItemType.WingBox == reward.ItemType || GameStruct.ItemType.RandomBox == reward.ItemType))
                {
                    continue;
                }
                // Every selected mail that matches the merged pair is removed, since one grant
                // covered all of them.
                foreach (var prop in propList)
                {
                    if (prop.AttachItemType == reward.ItemType && prop.AttachItemId == reward.DataId)
                    {
                        Storage.RemoveMail(prop);
                    }
                }
            }

            // 보상 아이템 획득 UI 호출
            if (GameStruct.ItemType.UserInfoCustom != rewardList[0].ItemType)
            {
                if (1 == rewardList.Count)
                {
                    ShowItemAcquisitionNotification(rewardList[0]);
                }
                else
                {
                    ItemAcquisitionEvent?.Invoke(rewardList);
                }
            }

            MailChangedEvent?.Invoke();

            ContentsNotification.Instance.UpdateNotification(NotificationType.MAIL_REMAINED);
        }
        #endregion

        /// <summary>
        /// Wraps the values in a RewardData and shows the acquisition notification only when the
        /// grant succeeds.
        /// </summary>
        public void GiveReward(GameStruct.ItemType itemType, int dataId, double value)
        {
            GameStruct.RewardData reward = new GameStruct.RewardData
            {
                ItemType = itemType,
                DataId = dataId,
                Value = value
            };
            if (GiveReward(reward))
            {
                ShowItemAcquisitionNotification(reward);
            }
        }

        /// <summary>
        /// 보상 처리 (재화/그로서리/장비/펫 등)
        /// 인벤토리에 들어가는 보상은 공간이 전부 확보될 때만 지급한다.
        /// </summary>
        /// <returns>보상이 지급되었으면 true. 공간 부족이거나 처리하지 않는 타입이면 false.</returns>
        public bool GiveReward(GameStruct.RewardData reward)
        {
            // Each branch applies the reward for one item type and breaks to return true.
            // Inventory types return false early when cells are short, Gear returns false when
            // nothing was acquired, and unlisted types return false.
            switch (reward.ItemType)
            {
                case GameStruct.ItemType.Exp:
                    // Example: 1000 exp gives 200 to each equipped hero in the creature types from
                    // Tanker to Assassin. A result below 1 after truncation grants nothing, and
                    // the method still returns true.
                    long exp = (long)(reward.Value / 5d); // 획득 경험치의 20% 만큼 장착 영웅에게 부여
                    if (0 < exp)
                    {
                        for (var type = GameStruct.CreatureType.Tanker; type <= GameStruct.CreatureType.Assassin; ++type)
                        {
                            HeroStatusProperty heroStatusProperty = Storage.GetEquippedHero(type);
                            if (null != heroStatusProperty)
                            {
                                UpdateHeroExp(type, 0, exp);
                            }
                        }
                    }
                    break;
                case GameStruct.ItemType.Gold:
                    // Gold is passed as a double. Diamonds are truncated to long before
                    // UpdateMoney.
                    UpdateMoney(reward.Value, 0);
                    break;
                case GameStruct.ItemType.Diamond:
                    UpdateMoney(0, (long)reward.Value);
                    break;
                case GameStruct.ItemType.Grocery:
                    {
                        // An unknown grocery id grants nothing, and the branch still breaks to
                        // return true.
                        GameStruct.GroceryData gData = commonData.GetGroceryData(reward.DataId);
                        if (null != gData)
                        {
                            // 필요 칸 > 여유 칸이면 보상 미적용
                            long rewardDelta = (long)reward.Value;
                            // The grant happens only when every needed cell is free, so a reward
                            // is never partly added.
                            int requiredCells = GetRequiredInventoryCellsForItemDelta(gData.ItemType, gData.Id, rewardDelta);
                            if (requiredCells > GetInventoryFreeSlotCount())
                            {
                                return false;
                            }

                            UpdateItem(gData.ItemType, gData.Id, (int)reward.Value);
                            MarkNewItem(gData.ItemType, gData.Id, rewardDelta);

                            // Each karma stone grant advances the accumulation quest by one,
                            // whatever amount was granted.
                            if (commonData.GetGroceryData("ITEM_KARMA_STONE").Id == gData.Id)
                            {
                                DoQuest((int)QuestType.AccumKarmaStone, 1);
                            }
                        }
                    }
                    break;
                case GameStruct.ItemType.Gear:
                    // The count is floored at 1. Each gear is acquired on its own, so a partial
                    // result such as 2 of 3 still returns true, and false comes only when none
                    // were acquired.
                    int gearCount = (int)reward.Value;
                    if (gearCount < 1) gearCount = 1;   // 방어: 0 이하면 1개 fallback
                    int addedGearCount = 0;
                    for (int i = 0; i < gearCount; ++i)
                    {
                        if (AcquireGear(reward.DataId, reward.GearGradeTier) != null)
                        {
                            ++addedGearCount;
                        }
                    }
                    // 하나도 획득하지 못했으면 false 반환
                    if (addedGearCount == 0)
                    {
                        return false;
                    }
                    break;
                case GameStruct.ItemType.Wing:
                case GameStruct.ItemType.WingBox:
                case GameStruct.ItemType.RandomBox:
                    {
                        // Same all-or-nothing cell check as groceries, with the drop count floored
                        // at 1 before the cells are counted.
                        int dropCount = (int)reward.Value;
                        if (dropCount < 1)
                        {
                            dropCount = 1;
                        }

                        GameStruct.ItemType itemType = reward.ItemType;

                        long rewardDelta = (long)dropCount;
                        int requiredCells = GetRequiredInventoryCellsForItemDelta(itemType, reward.DataId, rewardDelta);
                        if (requiredCells > GetInventoryFreeSlotCount())
                        {
                            return false;
                        }

                        UpdateItem(itemType, reward.DataId, dropCount);
                        MarkNewItem(itemType, reward.DataId, dropCount);
                    }
                    break;

                case GameStruct.ItemType.WeatherQuest0:
                    // Advances every quest id from 601 to 630 inclusive, which is 30 quests, by
                    // the reward value cast to int.
                    for (int id = 601, maxId = 630; id <= maxId; ++id)
                    {
                        DoQuest(id, (int)reward.Value);
                    }
                    break;
                // A known pet id adds a level-1, unequipped pet. updateAbilityOption runs whether
                // or not the pet data was found.
                case GameStruct.ItemType.Pet:
                    GameStruct.PetData petData = commonData.GetPetData(reward.DataId);
                    if (null != petData)
                    {
                        PetProperty petProperty = new PetProperty
                        {
                            UserNo = UserNo,
                            DataId = (short)petData.Id,
                            Level = 1,
                            EquipState = 0
                        };
                        Storage.AddPet(petProperty);
                    }
                    updateAbilityOption();
                    break;

                default:
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the localised label for a box kind. Boss and CurrentWorldBoss have their own
        /// texts, and any other value uses the normal text. An empty string is returned when the
        /// text table is not loaded.
        /// </summary>
        static string logBoxKindName(int kind)
        {
            if (null == DataText.Instance)
            {
                return "";
            }
            if ((int)RandomBoxKind.Boss == kind)
            {
                return DataText.Instance.GetText("TEXT_LOG_BOX_KIND_BOSS");
            }
            if ((int)RandomBoxKind.CurrentWorldBoss == kind)
            {
                return DataText.Instance.GetText("TEXT_LOG_BOX_KIND_ACTBOSS");
            }
            return DataText.Instance.GetText("TEXT_LOG_BOX_KIND_NORMAL");
        }

        /// <summary>
        /// Skips missing lists, the None type and counts of zero or less. Lines with the same type,
        /// id and color index are merged.
        /// </summary>
        static void collectBoxRewardLog(List<BoxRewardLogLine> lines, GameStruct.ItemType type, int id, long count, int colorIdx = -1)
        {
            if (null == lines || GameStruct.ItemType.None == type || count <= 0)
            {
                return;
            }

            // Identical rewards (same item and grade) are merged into one line.
            for (int i = 0; i < lines.Count; i++)
            {
                BoxRewardLogLine line = lines[i];
                if (line.Type == type && line.Id == id && line.ColorIdx == colorIdx)
                {
                    // A saturating add: a line at long.MaxValue - 5 that receives 10 stays at
                    // long.MaxValue instead of wrapping around.
                    line.Count = count > long.MaxValue - line.Count ? long.MaxValue : line.Count + count;
                    return;
                }
            }
            lines.Add(new BoxRewardLogLine { Type = type, Id = id, Count = count, ColorIdx = colorIdx });
        }

        static string formatBoxRewardCount(long count)
        {
            return count.ToMoneyString();
        }

        /// <summary>
        /// Writes one game-log entry per merged line. Nothing is written when either data table is
        /// missing.
        /// </summary>
        void writeBoxRewardLogs(List<BoxRewardLogLine> lines)
        {
            if (null == lines || lines.Count == 0 || null == DataText.Instance || null == DataGame.Instance)
            {
                return;
            }

            for (int i = 0; i < lines.Count; i++)
            {
                BoxRewardLogLine line = lines[i];

                string name = DataGame.Instance.GetItemName(line.Type, line.Id);
                // Items with no resolvable name are left out of the log rather than written
                // without a name.
                if (string.IsNullOrEmpty(name))
                {
                    continue;
                }
                // Gear goes to the gear-obtain category and everything else to item-obtain, with
                // the line's color index passed along.
                GameLog.Add(line.Type == GameStruct.ItemType.Gear ? GameLogCategory.GearObtain : GameLogCategory.ItemObtain,
                    DataText.Instance.GetTextValue("TEXT_GETTING_ITEM_VALUE", name, formatBoxRewardCount(line.Count)), line.ColorIdx);
            }
        }


        /// <summary>
        /// 온라인 상자 열기 진행 여부.
        /// </summary>
        public bool IsBoxOpenRunning => _boxOpenRunning;

        public static event Action OnlineBoxBatchApplied;
        /// <summary>
        /// Raised with (kind, true) when an online open starts, and with (kind, false) if starting
        /// it throws.
        /// </summary>
        public static event Action<int, bool> OnlineBoxOpenStateChanged;

        /// <summary>온라인 상자 열기. kind: -1=전체, 0=일반, 1=보스, 2=현재세계보스.</summary>
        public bool OpenRandomBoxOnline(int kind, int count)
        {
            // Only one online open can run at a time, so a second call while one is in progress
            // returns false.
            if (_boxOpenRunning) return false;
            // kind -1 (all) is accepted with any count. A specific kind needs a positive count.
            if (kind >= 0 && count <= 0) return false;

            if (ApiClient.Instance == null) return false;
            // The flag is set before the coroutine starts. If notifying or starting throws, the
            // catch resets the flag and announces the stopped state before rethrowing.
            _boxOpenRunning = true;
            try
            {
                NotifyOnlineBoxOpenState(kind, true);
                ApiClient.Instance.StartCoroutine(openOnlineBoxesRoutine(kind, count));
            }
            catch
            {
                _boxOpenRunning = false;
                NotifyOnlineBoxOpenState(kind, false);
                throw;
            }
            return true;
        }

        /// <summary>
        /// Subscriber exceptions are logged as warnings, so a failing UI listener cannot interrupt
        /// the open flow.
        /// </summary>
        private void NotifyOnlineBoxOpenState(int kind, bool running)
        {
            try
            {
                OnlineBoxOpenStateChanged?.Invoke(kind, running);
            }
            catch (Exception exception)
            {
                UnityEngine.Debug.LogWarning("[OnlineBox] UI lifecycle subscriber failed: " + exception.Message);
            }
        }

        /// <summary>
        /// One request id is created and reused for every attempt. The request is tried up to 4
        /// times and stops early on success or a non-retriable failure.
        /// </summary>
        private static IEnumerator openBoxWithReplay(int kind, int count, Action<ApiResult<OpenBoxResponseDto>> onDone)
        {
            string requestId = ApiClient.NewRequestId();
            ApiResult<OpenBoxResponseDto> result = null;
            for (int attempt = 1; attempt <= 4; attempt++)
            {
                result = null;
                yield return ApiClient.Instance.OpenBox(kind, count, requestId, x => result = x);
                if ((result != null && result.Ok) || !IsRetriableOnlineFailure(result)) break;
                // Realtime waits of 0.5, 1.0 and 1.5 seconds follow attempts 1 to 3. There is no
                // wait after the last attempt.
                if (attempt < 4) yield return new WaitForSecondsRealtime(0.5f * attempt);
            }
            // onDone receives the last result, which can be null or a failure.
            onDone?.Invoke(result);
        }

        /// <summary>
        /// Turns one open-box response into a grant record and appends it only when it reports at
        /// least one opened box.
        /// </summary>
        static void collectOnlineBoxGrant(int requestedKind, OpenBoxResponseDto response, List<OpenBoxGrantDto> grants)
        {
            if (response == null || grants == null)
            {
                return;
            }

            OpenBoxGrantDto grant = null;
            if (response.grant != null)
            {
                try
                {
                    // The grant field is converted through JToken. A failed parse is logged and
                    // leaves grant null, so the fallback below can still apply.
                    grant = ((JToken)response.grant).ToObject<OpenBoxGrantDto>();
                }
                catch (Exception exception)
                {
                    UnityEngine.Debug.LogError("[OnlineBox] grant 응답 파싱 실패: " + exception.Message);
                }
            }

            // With no usable grant but a positive opened count, a minimal grant is built from the
            // requested kind.
            if (grant == null && 0 < response.opened)
            {
                grant = new OpenBoxGrantDto
                {
                    Kind = requestedKind,
                    Opened = response.opened
                };
            }
            else if (grant != null && grant.Opened <= 0)
            {
                // A parsed grant with no opened count takes the response's count: for example,
                // Opened 0 with response.opened 3 becomes 3 and is kept.
                grant.Opened = response.opened;
            }
            if (grant != null && 0 < grant.Opened)
            {
                grants.Add(grant);
            }
        }

        /// <summary>
        /// First pass writes open, reward, exp and mastery log lines and achievement updates for
        /// each grant. Second pass marks new gear and items and bursts loot icons on the HUD while
        /// inventory operations are batched.
        /// </summary>
        void applyOnlineBoxGrantFeedback(List<OpenBoxGrantDto> grants)
        {
            // The grant list is recorded before the null and empty check, so this call also
            // receives null or empty lists.
            BrateBex.ModSettings.RecordBoxGrants(grants);
            if (grants == null || grants.Count == 0)
            {
                return;
            }

            foreach (OpenBoxGrantDto grant in grants)
            {
                if (grant == null)
                {
                    continue;
                }

                // Achievement hooks get the opened count and gold for each non-null grant.
                SteamAchievements.OnBoxesOpened(grant.Kind, grant.Opened);
                SteamAchievements.OnGoldGained(grant.GoldGained);

                if (grant.Opened > 0 && null != DataText.Instance)
                {
                    string openKindName = logBoxKindName(grant.Kind);
                    string openLog = DataText.Instance.GetTextValue("TEXT_LOG_BOX_OPEN", openKindName);
                    if (grant.Opened > 1)
                    {
                        // More than one opened box adds a multiplier suffix, for example an open
                        // line followed by "×5".
                        openLog = $"{openLog} ×{grant.Opened}";
                    }
                    GameLog.Add(GameLogCategory.BoxOpen, openLog);
                }

                var rewardLines = new List<BoxRewardLogLine>();
                if (grant.GoldGained > 0)
                {
                    // Gold is clamped to long.MaxValue and otherwise rounded with Math.Round's
                    // default to-even rule: 12.5 becomes 12 and 13.5 becomes 14.
                    long goldCount = grant.GoldGained >= long.MaxValue
                        ? long.MaxValue
                        : (long)Math.Round(grant.GoldGained);
                    collectBoxRewardLog(rewardLines, GameStruct.ItemType.Gold, 0, goldCount);
                }
                if (grant.Gears != null)
                {
                    for (int i = 0; i < grant.Gears.Count; i++)
                    {
                        OpenBoxGrantedGearDto gear = grant.Gears[i];
                        if (gear != null)
                        {
                            // The one-based grade tier becomes a zero-based color index clamped at
                            // 0: tier 3 gives 2, and tier 0 gives 0.
                            collectBoxRewardLog(rewardLines, GameStruct.ItemType.Gear, gear.GearId, 1,
                                Math.Max(0, gear.GradeTier - 1));
                        }
                    }
                }
                if (grant.Items != null)
                {
                    for (int i = 0; i < grant.Items.Count; i++)
                    {
                        OpenBoxGrantedItemDto item = grant.Items[i];
                        if (item != null)
                        {
                            collectBoxRewardLog(rewardLines, (GameStruct.ItemType)item.ItemType, item.ItemId, item.Count);
                        }
                    }
                }
                writeBoxRewardLogs(rewardLines);

                if (grant.ExpGained > 0)
                {
                    GameLog.Add(GameLogCategory.BoxOpen, $"+{grant.ExpGained.ToString("N0")} EXP");
                }
                if (grant.MasteryExpGained > 0 && null != DataText.Instance)
                {
                    GameLog.Add(GameLogCategory.BoxOpen,
                        DataText.Instance.GetTextValue("TEXT_MASTERY_EXP_GAIN", grant.MasteryExpGained.ToString("N0")));
                }
            }

            // Batching is switched on for the HUD pass and the earlier state is restored in
            // finally. An inventory-changed event is raised once afterwards only if no outer
            // caller was already batching.
            bool previousBatch = BatchInventoryOps;
            BatchInventoryOps = true;
            // With several grants, every burst uses the multi-open presentation, as does a single
            // grant that opened more than one box.
            bool multipleGrants = grants.Count > 1;
            try
            {
                for (int g = 0; g < grants.Count; g++)
                {
                    OpenBoxGrantDto grant = grants[g];
                    if (grant == null)
                    {
                        continue;
                    }

                    var loot = new System.Collections.Generic.List<BattleRandomBoxHud.LootIconInfo>();
                    // The gold icon uses id 0 and carries no amount.
                    if (grant.GoldGained > 0)
                    {
                        loot.Add(new BattleRandomBoxHud.LootIconInfo
                        {
                            Type = GameStruct.ItemType.Gold,
                            Id = 0
                        });
                    }
                    if (grant.Gears != null)
                    {
                        for (int i = 0; i < grant.Gears.Count; i++)
                        {
                            OpenBoxGrantedGearDto gear = grant.Gears[i];
                            if (gear != null)
                            {
                                SteamAchievements.OnGearAcquired(gear.GradeTier);
                                // Each granted gear instance is marked new by its instance id
                                // before its icon is queued.
                                MarkNewGear(gear.InstanceId);
                                loot.Add(new BattleRandomBoxHud.LootIconInfo
                                {
                                    Type = GameStruct.ItemType.Gear,
                                    Id = gear.GearId,
                                    GearGradeIdx = Math.Max(0, gear.GradeTier - 1)
                                });
                            }
                        }
                    }
                    if (grant.Items != null)
                    {
                        for (int i = 0; i < grant.Items.Count; i++)
                        {
                            OpenBoxGrantedItemDto item = grant.Items[i];
                            // Item entries with no positive count produce neither a new-item mark
                            // nor an icon.
                            if (item == null || item.Count <= 0)
                            {
                                continue;
                            }
                            GameStruct.ItemType itemType = (GameStruct.ItemType)item.ItemType;
                            MarkNewItem(itemType, item.ItemId, item.Count);
                            loot.Add(new BattleRandomBoxHud.LootIconInfo
                            {
                                Type = itemType,
                                Id = item.ItemId
                            });
                        }
                    }

                    BattleRandomBoxHud.BurstLoot((RandomBoxKind)grant.Kind, loot, multipleGrants || grant.Opened > 1);
                    // Shows the inventory-full notice when the server flags a full inventory or
                    // reports gear dropped for overflow.
                    if ((grant.InventoryFull || 0 < grant.GearsDroppedOverflow) && null != DataText.Instance)
                    {
                        Popup.Notification(DataText.Instance.GetText("TEXT_INVENTORY_FULL"));
                    }
                }
            }
            finally
            {
                BatchInventoryOps = previousBatch;
                if (!BatchInventoryOps)
                {
                    RaiseInventoryChanged();
                }
            }
        }

        /// <summary>
        /// Forwards the reward's type, id and value with the same default duration of 0.65 seconds
        /// used by the callers above.
        /// </summary>
        public void ShowItemAcquisitionNotification(GameStruct.RewardData reward, float duration = 0.65f)
        {
            ShowItemAcquisitionNotification(reward.ItemType, reward.DataId, reward.Value, duration);
        }
    }
}
