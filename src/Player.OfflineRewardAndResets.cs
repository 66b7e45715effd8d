/*
 * Builds the player's reward multipliers, refreshes daily content quotas and repeat achievements
 * against server time, and works out offline rewards. updateAbilityOption adds up bonuses from
 * hero passives, pets and collections into abilityOption, then scales the gold and exp values by
 * guild buffs, assist options and pet gold/exp. It also adds raw percentages to the shared
 * BattleFormula. GiveOfflineReward clears offlineReward and measures the time since
 * lastUpdatedTime. From a reference stage's stored kill rate it estimates kills, then grants gold
 * and splits experience across equipped heroes, recording levels before and after.
 * RecordLeagueKillRate keeps those kill-rate items up to date, and buildOfflineRewardFromServer
 * fills offlineReward from a server JSON block instead.
 */
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using System.Collections.Generic;
using System;
using System.Linq;
using GameStruct;
using Newtonsoft.Json.Linq;

namespace TordeTec
{
    public partial class Player : SingletonObject<Player>
    {
        /// <summary>
        /// Percent values are turned into fractions (×0.01) and added together. Gold and exp first
        /// become 1 plus their additive sums, then are multiplied by a second factor. Example:
        /// passives give 0.2 and collections 0.1, so GoldRewardUp = 1.3. A guild buff of 0.1 and a
        /// pet bonus of 0.05 then give 1.3 × 1.15 = 1.495.
        /// </summary>
        private void updateAbilityOption()
        {
            // The shared formula object is changed in place here: its Pet and AssistOption fields
            // are added to with += further down.
            BattleFormula battleFormula = SingletonObject<DataGame>.Instance.battleFormula;

            // Runs before anything else, because the BattleFormula pet and assist-option fields
            // below are increased, not assigned.
            battleFormula.ResetAbilityOption();

            double stageGoldUpRate = 0;                 // 스테이지 골드 획득량 증가 배율
            double stageExpUpRate = 0;                  // 스테이지 경험치 획득량 증가 배율
            //영웅 패시브
            //스테이지 경험치 획득량 증가 배율
            //스테이지 골드 획득량 증가 배율
            for (GameStruct.CreatureType type = GameStruct.CreatureType.Warrior; type <= GameStruct.CreatureType.Assasin; type++)
            {
                // Base creature id of the class. An enum value of 2 gives (2-1)*100+1 = 101.
                int creatureId = ((int)type-1)*100 +1;

                // Checks 16 consecutive ids from the class base, for example 101 to 116.
                for (int i = creatureId; i < creatureId + 16; i++)
                {
                    HeroStatusProperty heroStatus = Storage.GetHeroStatus(type, i);

                    // A hero with no stored status still counts as transcendence level 1, so its
                    // first passive slot is still checked.
                    int transcendenceLevel = 1;

                    if(heroStatus !=  null)
                    {
                        transcendenceLevel = heroStatus.TranscendenceLevel;
                    }

                    // Passive slots open with transcendence. At level 3, slots 1 to 3 (k = 0, 1,
                    // 2) are read and the loop breaks at k = 3.
                    for (int k = 0; k < 7; k++)
                    {
                        if(transcendenceLevel <= k)
                        {
                            break;
                        }

                        // Passive ids start at 1, hence k + 1.
                        HeroPassiveData heroPassiveData = commonData.GetHeroPassiveData(i, k + 1);

                        if (heroPassiveData == null)
                        {
                            continue;
                        }

                        HeroPassiveAbilityData heroPassiveAbilityData = commonData.GetHeroPassiveAbilityData(heroPassiveData.WholeClass, heroPassiveData.AbilityType);

                        if (heroPassiveAbilityData == null)
                        {
                            continue;
                        }

                        int passiveLevel = 0;

                        // The learned level is looked up by the data row's own CreatureId and
                        // PassiveId, not by the loop variable i.
                        HeroPassiveProperty heroPassiveProperty = Storage.GetHeroPassive(heroPassiveData.CreatureId, heroPassiveData.PassiveId);
                        
                        if (heroPassiveProperty != null)
                        {
                            passiveLevel = heroPassiveProperty.Level;
                        }

                        // Unlearned passives are skipped. This also keeps the ValueList index
                        // passiveLevel - 1 at zero or above.
                        if (passiveLevel < 1)
                        {
                            continue;
                        }

                        double value;

                        if ((GameStruct.AbilityType)heroPassiveData.AbilityType == GameStruct.AbilityType.StageGoldUp)
                        {
                            // Example: AbilityValue 5 with ValueList[2] = 2 at passive level 3
                            // gives 5 × 2 × 0.01 = 0.1 added to the gold rate.
                            value = heroPassiveData.AbilityValue * heroPassiveAbilityData.PassiveInfo.ValueList[passiveLevel - 1] * 0.01;

                            stageGoldUpRate += value;
                        }
                        else if ((GameStruct.AbilityType)heroPassiveData.AbilityType == GameStruct.AbilityType.StageExpUp)
                        {
                            value = heroPassiveData.AbilityValue * heroPassiveAbilityData.PassiveInfo.ValueList[passiveLevel - 1] * 0.01;

                            stageExpUpRate += value;
                        }
                    }
                }
            }
            
            //포함 경험치, 골드 획득량 증가 배율
            double includedExpUp = 0;                 // 포함 경험치 획득량 증가 배율
            double includedGoldUp = 0;                 // 포함 골드 획득량 증가 배율
            double includedMaterialUp = 0;            // 포함 재료 획득량 증가 배율
            double includedEquipmentUp = 0;           // 포함 장비 획득량 증가 배율
            double includedLuckOddsUp = 0;            //포함 행운확률 증가배율

            double dungeonRewardUp = 0;               // 던전  골드 보상 증가 배율 (현재 미사용)
            //펫 
            //골드 획득량 증가 배율
            //경험치 획득량 증가 배율
            //재료 획득량 증가 배율
            //장비 획득량 증가 배율
            //1던 경험치 증가 배율
            //2던 경험치 증가 배율
            //3던 경험치 증가 배율
            //4던 경험치 증가 배율
            //5던 경험치 증가 배율
            //레이드 보상 증가 배율
            //타워 보상 증가 배율
            //방어전 보상 증가 배율

            double goldUpByPet = 0;
            double expUpByPet = 0;
            double materialUpByPet = 0;            // 재료 획득량 증가 배율
            double equipmentUpByPet = 0;           // 장비 획득량 증가 배율
            double dungeon1RewardUpByPet = 0;               // 1던 보상 증가 배율
            double dungeon2RewardUpByPet = 0;               // 2던 보상 증가 배율
            double dungeon3RewardUpByPet = 0;               // 3던 보상 증가 배율
            double dungeon4RewardUpByPet = 0;               // 4던 보상 증가 배율
            double dungeon5RewardUpByPet = 0;               // 5던 보상 증가 배율
            double raidChallengeRewardUpByPet = 0;               // 레이드 보상 증가 배율
            double towerRewardUpByPet = 0;               // 타워 보상 증가 배율
            double defensiveBattleRewardUpByPet = 0;               // 방어전 보상 증가 배율


            // Every pet data row is checked. Only pets the player owns (a stored PetProperty
            // exists) with UnlockMonsterId of zero or less contribute.
            foreach (GameStruct.PetData petData in commonData.GetPetDatas())
            {
                //펫
                PetProperty pet = Storage.GetPet(petData.Id);

                if (pet != null)
                {
                    if (petData.UnlockMonsterId <= 0)
                    {
                        // The bonus grows linearly with pet level. Value 10, EquipLevelUpValue 2
                        // and level 4 give 10 + 2 × 3 = 16, which is 0.16 as a fraction; level 1
                        // gives the base Value.
                        double unlockValue = petData.EquipAbilityInfo.Value + petData.EquipLevelUpValue * (pet.Level -1);

                        // Pet gold goes to goldUpByPet, which is only used in the final
                        // multiplicative step for gold, not in the additive base.
                        if ((GameStruct.AbilityType)petData.EquipAbilityInfo.Type == GameStruct.AbilityType.StageGoldUp)
                            goldUpByPet += unlockValue * 0.01;
                        else if ((GameStruct.AbilityType)petData.EquipAbilityInfo.Type == GameStruct.AbilityType.StageExpUp)
                        {
                            expUpByPet += unlockValue * 0.01;
                            // BattleFormula receives the raw percent, while the local sum stores
                            // the fraction.
                            battleFormula.PetAmpExp += unlockValue;
                        }
                        else if ((GameStruct.AbilityType)petData.EquipAbilityInfo.Type == GameStruct.AbilityType.InventoryMaterialUp)
                        {
                            materialUpByPet += unlockValue * 0.01;
                            battleFormula.PetItem += unlockValue;
                        }
                        else if ((GameStruct.AbilityType)petData.EquipAbilityInfo.Type == GameStruct.AbilityType.InventoryEquipmentUp)
                        {
                            equipmentUpByPet += unlockValue * 0.01;
                            battleFormula.PetEquipment += unlockValue;
                        }
                        else if ((GameStruct.AbilityType)petData.EquipAbilityInfo.Type == GameStruct.AbilityType.NormalDungeonExpUp)
                        {
                            // Dungeon, raid, tower and defensive battle pet bonuses reach
                            // abilityOption only as 1 plus the matching fraction.
                            dungeon1RewardUpByPet += unlockValue * 0.01;
                        }
                        else if ((GameStruct.AbilityType)petData.EquipAbilityInfo.Type == GameStruct.AbilityType.HardDungeonExpUp)
                        {
                            dungeon2RewardUpByPet += unlockValue * 0.01;
                        }
                        else if ((GameStruct.AbilityType)petData.EquipAbilityInfo.Type == GameStruct.AbilityType.InfernoDungeonExpUp)
                        {
                            dungeon3RewardUpByPet += unlockValue * 0.01;
                        }
                        else if ((GameStruct.AbilityType)petData.EquipAbilityInfo.Type == GameStruct.AbilityType.RagnarokDungeonExpUp)
                        {
                            dungeon4RewardUpByPet += unlockValue * 0.01;
                        }
                        else if ((GameStruct.AbilityType)petData.EquipAbilityInfo.Type == GameStruct.AbilityType.AscendedDungeonExpUp)
                        {
                            dungeon5RewardUpByPet += unlockValue * 0.01;
                        }
                        else if ((GameStruct.AbilityType)petData.EquipAbilityInfo.Type == GameStruct.AbilityType.RaidExpUp)
                        {
                            raidChallengeRewardUpByPet += unlockValue * 0.01;
                        }
                        else if ((GameStruct.AbilityType)petData.EquipAbilityInfo.Type == GameStruct.AbilityType.TowerExpUp)
                        {
                            towerRewardUpByPet += unlockValue * 0.01;
                        }
                        else if ((GameStruct.AbilityType)petData.EquipAbilityInfo.Type == GameStruct.AbilityType.DefensiveBattleExpUp)
                        {
                            defensiveBattleRewardUpByPet += unlockValue * 0.01;
                        }
                    }
                }
            }

            //수집 도감
            //골드 획득량 증가 배율
            //경험치 획득량 증가 배율

            double goldUpByCollection = 0;
            double expUpByCollection = 0;

            // Only collections whose ability is stage gold or stage exp are considered; others are
            // ignored entirely.
            foreach (GameStruct.HeroCollectionData heroCollection in commonData.GetHeroCollections())
            {
                if((GameStruct.AbilityType)GameStruct.AbilityType.StageGoldUp == (GameStruct.AbilityType)heroCollection.AbilityType
                    || (GameStruct.AbilityType)GameStruct.AbilityType.StageExpUp == (GameStruct.AbilityType)heroCollection.AbilityType)
                {
                    int count = 0;

                    // The number of collected heroes selects the tier. A count of 3 reads
                    // AbilityValueList[2]; a count of 0 is skipped, so the index never goes
                    // negative.
                    count = SingletonObject<Player>.Instance.GetCollectedHeroCount(heroCollection.Id); 

                    if (count < 1)
                    {
                        continue;
                    }

                    // The same tier value feeds either the gold or the exp sum, depending on the
                    // collection's AbilityType.
                    double goldUp = heroCollection.AbilityValueList[count - 1];

                    if ((GameStruct.AbilityType)heroCollection.AbilityType == GameStruct.AbilityType.StageGoldUp)
                        goldUpByCollection += goldUp * 0.01;
                    else if ((GameStruct.AbilityType)heroCollection.AbilityType == GameStruct.AbilityType.StageExpUp)
                        expUpByCollection += goldUp * 0.01;
                }
            }

            // Additive stage: 1 is the neutral multiplier, and each source adds its fraction on
            // top.
            abilityOption.GoldRewardUp = 1 + stageGoldUpRate + includedGoldUp + includedLuckOddsUp + goldUpByCollection;
            abilityOption.ExpRewardUp = 1 + stageExpUpRate + includedExpUp + expUpByCollection;

            abilityOption.ItemRewardUp = 1 + materialUpByPet + includedMaterialUp;
            abilityOption.EquipmentRewardUp = 1 + equipmentUpByPet + includedEquipmentUp;

            abilityOption.DungeonRewardUp = dungeonRewardUp;
            // With no matching pet, each of these stays at exactly 1.
            abilityOption.Dungeon1RewardUp = 1 + dungeon1RewardUpByPet;
            abilityOption.Dungeon2RewardUp = 1 + dungeon2RewardUpByPet;
            abilityOption.Dungeon3RewardUp = 1 + dungeon3RewardUpByPet;
            abilityOption.Dungeon4RewardUp = 1 + dungeon4RewardUpByPet;
            abilityOption.Dungeon5RewardUp = 1 + dungeon5RewardUpByPet;

            abilityOption.RaidChallengeRewardUp = 1 + raidChallengeRewardUpByPet;
            abilityOption.TowerRewardUp = 1 + towerRewardUpByPet;
            abilityOption.DefensiveBattleRewardUp = 1 + defensiveBattleRewardUpByPet;

            //길드버프
            //골드 획득량 증가 배율
            //경험치 획득량 증가 배율

            double guildGoldUpByBuff = 0;
            double guildExpUpByBuff = 0;

            // Buff expiry is compared with server time, not the device clock.
            DateTime currentServerTime = SingletonObject<DataServer>.Instance.GetServerTime();

            foreach (GameStruct.GuildBuffData guildBuffData in commonData.GetGuildBuffDatas())
            {
                GuildBuffProperty guildBuffProperty = SingletonObject<Guild>.Instance.GetGuildBuff(guildBuffData.Id);

                if (guildBuffProperty == null)
                {
                    continue;
                }

                // A buff is skipped only when it has already expired; one expiring exactly now
                // still counts.
                if (guildBuffProperty.BuffExpiredTime < currentServerTime)
                {
                    continue;
                }

                double guildBuffValue = guildBuffData.BuffValue;

                if ((AbilityType)guildBuffData.BuffAbility == GameStruct.AbilityType.StageGoldUp)
                    guildGoldUpByBuff += guildBuffValue * 0.01;
                else if ((AbilityType)guildBuffData.BuffAbility == GameStruct.AbilityType.StageExpUp)
                    guildExpUpByBuff += guildBuffValue * 0.01;
            }

            // 현재 어시스트 옵션 페이지의 골드/경험치 획득량 증가 배율
            double goldUpByAssistOpt = 0;
            double expUpByAssistOpt = 0;
            {
                // Only the currently selected assist option page is read.
                int aoPage = Storage.UserProp.AssistOptionPage;
                // Reads up to 8 slots and stops at the first empty one, so slots after a gap are
                // not read.
                for (int aoIdx = 0; aoIdx < 8; aoIdx++)
                {
                    AssistOptionProperty aoProp = Storage.GetAssistOptionByIndex(aoPage, aoIdx);
                    if (aoProp == null) break;
                    double aoValue = aoProp.AbilityValue;
                    // The ability type comes from static data keyed by DataId, and the amount
                    // comes from the player's rolled AbilityValue.
                    GameStruct.AssistOptionData aoData = commonData.GetAssistOptionData(aoProp.DataId);
                    if ((GameStruct.AbilityType)aoData.AbilityType == GameStruct.AbilityType.StageGoldUp)
                    {
                        goldUpByAssistOpt += aoValue * 0.01;
                        battleFormula.AssistOptionGold += aoValue;
                    }
                    else if ((GameStruct.AbilityType)aoData.AbilityType == GameStruct.AbilityType.StageExpUp)
                    {
                        expUpByAssistOpt += aoValue * 0.01;
                        battleFormula.AssistOptionExp += aoValue;
                    }
                }
            }

            // 길드버프, 어시스트 옵션, 펫 골드/경험치 획득량 증가 배율 적용
            abilityOption.GoldRewardUp *= 1 + guildGoldUpByBuff + goldUpByAssistOpt + goldUpByPet;
            abilityOption.ExpRewardUp *= 1 + guildExpUpByBuff + expUpByAssistOpt + expUpByPet;
        }

        // PlayInfo 초기화
        public void ResetPlayInfo()
        {
            // Clears the four accumulated play counters to zero.
            playInfo.TotalTime = 0;
            playInfo.TotalMonsterKillCount = 0;
            playInfo.TotalGold = 0;
            playInfo.TotalExp = 0;
        }


        //일일 컨텐츠 입장 횟수(퀘스트)를 처음으로 초기화 하는 메서드
        void initContentQuota()
        {
            // Creates any missing quota row with its full ChargingValue, stamped with the current
            // server time. Rows that already exist are left untouched, so calling again overwrites
            // nothing.
            DateTime currentServerTime = SingletonObject<DataServer>.Instance.GetServerTime();            

            // Walks every quota type from Battle up to, but not including, MAX, and each
            // configured subtype within it.
            for (GameStruct.ContentQuotaType type = GameStruct.ContentQuotaType.Battle; type < ContentQuotaType.MAX; type++)
            {
                foreach (GameStruct.ContentQuotaData contentQuotaData in commonData.GetContentQuotaDatas(type))
                {
                    ContentQuotaProperty contentQuota = Storage.GetContentQuota(type, contentQuotaData.SubType);

                    if(contentQuota == null)
                    {
                        // 초기 생성
                        contentQuota = new ContentQuotaProperty()
                        {
                            UserNo = UserNo,
                            Type = (byte)type,
                            SubType = (byte)contentQuotaData.SubType,
                            ChargingTime = currentServerTime,
                            Value = (int)contentQuotaData.ChargingValue
                        };

                        // The new row's ChargingTime is what checkContentQuotaExpiredTime later
                        // compares against the latest refill boundary.
                        Storage.AddContentQuota(contentQuota);
                    }                    
                }
            }
        }

        //일일 컨텐츠 입장 횟수(퀘스트)를 초기화 하는 메서드
        void checkContentQuotaExpiredTime()
        {
            // For each existing quota, finds the most recent refill boundary (ChargingHour:00:00
            // on or before now). If the stored ChargingTime is more than one second earlier, the
            // quota is refilled and the type-specific events and notifications fire.
            DateTime currentServerTime = SingletonObject<DataServer>.Instance.GetServerTime();

            for (GameStruct.ContentQuotaType type = GameStruct.ContentQuotaType.Battle; type < ContentQuotaType.MAX; type++)
            {
                foreach (GameStruct.ContentQuotaData contentQuotaData in commonData.GetContentQuotaDatas(type))
                {
                    ContentQuotaProperty contentQuota = Storage.GetContentQuota(type, contentQuotaData.SubType);

                    if (contentQuota != null)
                    {
                        DateTime expiredTime = currentServerTime;

                        if (0 < contentQuotaData.ChargingHour)
                        {
                            // Boundary is today. Example: ChargingHour 5 at 14:37:20 subtracts 9
                            // hours to 05:37:20; trimming minutes and seconds gives 05:00:00.
                            if (contentQuotaData.ChargingHour <= currentServerTime.Hour)
                            {
                                expiredTime = expiredTime.AddHours(-(currentServerTime.Hour - contentQuotaData.ChargingHour));
                            }
                            else//하루가 지난 후, 다음날
                            {
                                // Boundary is yesterday. Example: ChargingHour 5 at 03:10:00 gives
                                // h = 3 + 19 = 22, landing on 05:10 the previous day, trimmed to
                                // 05:00:00.
                                float h = currentServerTime.Hour + (24 - contentQuotaData.ChargingHour);

                                expiredTime = expiredTime.AddHours(-h);
                            }
                        }
                        else
                        {
                            // A ChargingHour of zero or less means the boundary is midnight today.
                            expiredTime = expiredTime.AddHours(-currentServerTime.Hour);
                        }

                        // Trims minutes and seconds so the boundary falls exactly on the hour.
                        expiredTime = expiredTime.AddMinutes(-currentServerTime.Minute);
                        expiredTime = expiredTime.AddSeconds(-currentServerTime.Second);

                        // The difference is positive only when the stored refill time is earlier
                        // than the boundary.
                        TimeSpan timeSpan = expiredTime - contentQuota.ChargingTime;

                        // The one-second margin means a quota whose ChargingTime equals the
                        // boundary is not refilled again.
                        if (1 < timeSpan.TotalSeconds)
                        {
                            // The boundary and the full ChargingValue are passed to storage for
                            // this type and subtype.
                            Storage.UpdateContentQuota((ContentQuotaType)type, contentQuotaData.SubType, expiredTime, (int)contentQuotaData.ChargingValue);

                            // Each type raises its own change event, if anyone is subscribed, and
                            // usually a matching notification.
                            if (ContentQuotaType.Ads == type)
                            {
                                //광고보상
                                if (null != AdsBuffChangedEvent)
                                {
                                    AdsBuffChangedEvent();
                                }
                                SingletonObject<ContentsNotification>.Instance.UpdateNotification(NotificationType.BUFF_ADS_READY);
                            }
                            else if (ContentQuotaType.AdsReward == type)
                            {
                                if (null != AdsRewardChangedEvent)
                                {
                                    AdsRewardChangedEvent();
                                }
                                
                                SingletonObject<ContentsNotification>.Instance.UpdateNotification(NotificationType.SHOP_ADS_READY);
                            }
                            else if (ContentQuotaType.EventAds == type)
                            {
                                // Event ads reuse the ads-reward change event but post their own
                                // notification.
                                if (null != AdsRewardChangedEvent)
                                {
                                    AdsRewardChangedEvent();
                                }

                                SingletonObject<ContentsNotification>.Instance.UpdateNotification(NotificationType.EVENT_ADS_READY);
                            }
                            else if (ContentQuotaType.Duel == type)
                            {
                                if (null != DuelQuotaChangedEvent)
                                {
                                    DuelQuotaChangedEvent();
                                }

                                SingletonObject<ContentsNotification>.Instance.UpdateNotification(NotificationType.DUEL_FREE_QUOTA_REMAINED);
                            }
                            else if (ContentQuotaType.Raid == type)
                            {
                                if (null != RaidQuotaChangedEvent)
                                {
                                    RaidQuotaChangedEvent();
                                }

                                SingletonObject<ContentsNotification>.Instance.UpdateNotification(NotificationType.RAID_FREE_QUOTA_REMAINED);
                            }
                            else if (ContentQuotaType.AttendanceReward == type)
                            {
                                if (null != GuildAttendanceRewardChangedEvent)
                                {
                                    GuildAttendanceRewardChangedEvent();
                                }

                                SingletonObject<ContentsNotification>.Instance.UpdateNotification(NotificationType.GUILD_ATTENDANCE_REWARD);
                            }
                            else if (ContentQuotaType.Tower == type)
                            {
                                if (null != TowerQuotaChangedEvent)
                                {
                                    TowerQuotaChangedEvent();
                                }

                                SingletonObject<ContentsNotification>.Instance.UpdateNotification(NotificationType.TOWER_FREE_QUOTA_REMAINED);
                            }
                            else if (ContentQuotaType.Dungeon1 == type || ContentQuotaType.Dungeon2 == type)
                            {
                                if (null != DungeonQuotaChangedEvent)
                                {
                                    DungeonQuotaChangedEvent();
                                }

                                SingletonObject<ContentsNotification>.Instance.UpdateNotification(NotificationType.DUNGEON_FREE_QUOTA_REMAINED);
                            }
                            else if (ContentQuotaType.Dungeon6 == type)
                            {                                
                                // Event dungeon, roulette and promotion refills raise only their
                                // events, with no notification.
                                if (null != EventDungeonQuotaChangedEvent)
                                {
                                    EventDungeonQuotaChangedEvent();
                                }
                            }
                            else if (ContentQuotaType.DevilsWorld == type)
                            {
                                if (null != DevilsWorldQuotaChangedEvent)
                                {
                                    DevilsWorldQuotaChangedEvent();
                                }

                                SingletonObject<ContentsNotification>.Instance.UpdateNotification(NotificationType.DEVILS_WORLD_FREE_QUOTA_REMAINED);
                            }
                            else if (ContentQuotaType.DefensiveBattle == type)
                            {
                                if (null != DefensiveBattleQuotaChangedEvent)
                                {
                                    DefensiveBattleQuotaChangedEvent();
                                }

                                SingletonObject<ContentsNotification>.Instance.UpdateNotification(NotificationType.DEFENSIVE_BATTLE_FREE_QUOTA_REMAINED);
                            }
                            else if (ContentQuotaType.DimensionPlunder == type)
                            {
                                if (null != DimensionPlunderQuotaChangedEvent)
                                {
                                    DimensionPlunderQuotaChangedEvent();
                                }

                                SingletonObject<ContentsNotification>.Instance.UpdateNotification(NotificationType.DIMENSION_PLUNDER_CHALLENGE_QUOTA_REMAINED);
                            }
                            else if (ContentQuotaType.MonsterRaceFree == type)//몬스터 레이스 - 무료 도전
                            {
                                if (null != MonsterRaceChangedEvent)
                                {
                                    MonsterRaceChangedEvent();
                                }

                                SingletonObject<ContentsNotification>.Instance.UpdateNotification(NotificationType.MONSTER_RACE_FREE_QUOTA_REMAINED);
                            }
                            else if( ContentQuotaType.RouletteFree == type ) //룰렛 무료
                            {
                                if( null != RouletteChangedEvent )
                                {
                                    RouletteChangedEvent();
                                }
                            }
                            else if (ContentQuotaType.PromotionFree == type) //승급
                            {
                                if (null != PromotionQuotaChangedEvent)
                                {
                                    PromotionQuotaChangedEvent();
                                }
                            }
                            else if( ContentQuotaType.Independence == type || ContentQuotaType.NoIndependenceAds == type )
                            {
                                // These two types only post a notification and raise no event.
                                SingletonObject<ContentsNotification>.Instance.UpdateNotification(NotificationType.FOLLOWER_CONTENT_REMAINING);
                            }
                            else if( ContentQuotaType.Gift == type )
                            {
                                // Gift refills insert a diamond mail instead. Subtype 1 is the
                                // afternoon mail; every other subtype is the morning mail.
                                double vipDailyGiftBuff = GetVipBenefits(AbilityType.DailyGiftDiamond);

                                // 오후 메일
                                if (1 == contentQuotaData.SubType)
                                {
                                    // The afternoon mail is inserted only when the refill happens
                                    // from 12:00 up to, but not including, 21:00.
                                    if (12 <= currentServerTime.Hour && currentServerTime.Hour < 21)
                                    {
                                        // Shifts to 03:00 the next day. Example: at 14:25 it adds
                                        // 15 - 2 = 13 hours to reach 03:25 next day, which
                                        // trimming makes 03:00.
                                        DateTime lastHour = (currentServerTime.AddHours(15 - (currentServerTime.Hour - 12)));
                                        // The base diamond amount comes from the rule server. A
                                        // positive VIP fraction raises it: 100 with 0.2 gives 120,
                                        // and the cast truncates any fraction.
                                        long reward = (long)commonData.GetRuleServer("DAILY_GIFT_DIAMOND_VALUE");

                                        if(0 < vipDailyGiftBuff)
                                        {
                                            reward = (long)(reward * (1 + vipDailyGiftBuff));
                                        }

                                        lastHour = lastHour.AddMinutes(-currentServerTime.Minute);
                                        lastHour = lastHour.AddSeconds(-currentServerTime.Second);
                                        InsertMail(SingletonObject<DataText>.Instance.GetText("TEXT_DAILY_GIFT_TITLE"), GameStruct.ItemType.Diamond, 0, reward, lastHour);
                                    }
                                }
                                // 오전 메일
                                else
                                {
                                    // The morning mail covers the rest of the day: before 12:00 or
                                    // from 21:00 on.
                                    if (currentServerTime.Hour < 12 || 21 <= currentServerTime.Hour)
                                    {
                                        long reward = (long)commonData.GetRuleServer("DAILY_GIFT_DIAMOND_VALUE");

                                        if(0 < vipDailyGiftBuff)
                                        {
                                            reward = (long)(reward * (1 + vipDailyGiftBuff));
                                        }

                                        DateTime lastHour;

                                        if (currentServerTime.Hour < 12)
                                        {
                                            // Before noon, adding 12 - hour hours lands on 12:00
                                            // the same day. Example: 09:40 + 3h = 12:40, trimmed
                                            // to 12:00.
                                            lastHour = currentServerTime.AddHours(15 - (currentServerTime.Hour + 3));
                                        }
                                        else
                                        {
                                            // From 21:00, adding 36 - hour hours lands on 12:00
                                            // the next day. Example: 22:10 + 14h = 12:10, trimmed
                                            // to 12:00.
                                            lastHour = currentServerTime.AddHours(15 - (currentServerTime.Hour - 21));
                                        }

                                        lastHour = lastHour.AddMinutes(-currentServerTime.Minute);
                                        lastHour = lastHour.AddSeconds(-currentServerTime.Second);
                                        InsertMail(SingletonObject<DataText>.Instance.GetText("TEXT_DAILY_GIFT_TITLE"), GameStruct.ItemType.Diamond, 0, reward, lastHour);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }


        //업적 초기화 시간 확인후 초기화 처리 메서드
        void checkAchievementResetTime()
        {
            // Repeat achievements reset at midnight server time, computed below by trimming hours,
            // minutes and seconds from now.
            DateTime currentServerTime = SingletonObject<DataServer>.Instance.GetServerTime();

            DateTime resetTime = currentServerTime;

            resetTime = resetTime.AddHours(-currentServerTime.Hour);
            resetTime = resetTime.AddMinutes(-currentServerTime.Minute);
            resetTime = resetTime.AddSeconds(-currentServerTime.Second);

            Dictionary<int, Dictionary<int, GameStruct.AchievementData>> achievementDatas = commonData.GetAchievementDatas();

            Dictionary<int, Dictionary<int, GameStruct.AchievementData>>.ValueCollection valueCollection = achievementDatas.Values;

            bool isResetAchievement = false;

            foreach (Dictionary<int, GameStruct.AchievementData> achievementSubDatas in valueCollection)
            {
                // Each group's first entry decides the type, Id and starting SubId. Each group
                // must be non-empty, since First throws on an empty sequence.
                GameStruct.AchievementData achievementSubData = achievementSubDatas.First().Value;

                if(achievementSubData.Type == GameStruct.AchievementType.Repeat)
                {

                    AchievementProperty achievement = Storage.GetAchievement(achievementSubData.Id);
                        
                    if(achievement != null)
                    {
                        // Only achievements with a stored row are checked. A ResetTime more than
                        // one second before midnight triggers a reset.
                        TimeSpan timeSpan = resetTime - achievement.ResetTime;

                        if (1 < timeSpan.TotalSeconds)
                        {
                            // Clears the repeat count and reward state, stamps the midnight time,
                            // and sets the sub id back to the group's first SubId.
                            Storage.UpdateAchievementRepeatCount(achievementSubData.Id, 0);
                            Storage.UpdateAchievementReward(achievementSubData.Id, 0, resetTime);
                            Storage.UpdateAchievementSubId(achievementSubData.Id, achievementSubData.SubId);

                            // Marks achievement data as changed so the updates are sent with the
                            // next storage send.
                            Storage.SetAchievementDataChanged();

                            isResetAchievement = true;
                        }
                    }
                }
                    
            }

            // The event and notification fire once after the loop, however many achievements were
            // reset.
            if (isResetAchievement)
            {
                if(null != DailyAchievementResetEvent)
                {
                    DailyAchievementResetEvent();
                }

                SingletonObject<ContentsNotification>.Instance.UpdateNotification(NotificationType.ACHIEVEMENT_DAILY_COMPLETED);
            }

        }

        //OfflineInfoPanel에서 호출됨      
        public void ResetOfflineReward()
        {
            // Restores offlineReward to an empty state. LastLogin becomes default(DateTime),
            // HeroExp is cleared only when it exists, and results is cleared in place.
            offlineReward.LeagueDefense = null;
            offlineReward.OfflineTime = 0;
            offlineReward.MaxSingleOfflineTime = 0;
            offlineReward.KillCountPerMin = 0;
            offlineReward.Gold = 0;
            offlineReward.Exp = 0;
            offlineReward.LastLogin = new DateTime();

            if (offlineReward.HeroExp != null)
            {
                offlineReward.HeroExp.Clear();
            }
            offlineReward.results.Clear();
        }

        // 클래스 1개의 [캐릭터 레벨, 레벨 진행도(0~1)]를 읽기전용으로 조회 — 상태/수정 없음
        void GetClassLevelProgress(CreatureType type, out int level, out double progress01)
        {
            // Reads the stored status of the class's base creature. The defaults (level 1,
            // progress 0) remain when the status is missing, and level alone is set when the
            // creature data is missing.
            level = 1;
            progress01 = 0;

            int creatureId = ((int)type - 1) * 100 + 1;

            HeroStatusProperty heroStatus = Storage.GetHeroStatus(type, creatureId);

            if (heroStatus == null)
            {
                return;
            }

            level = heroStatus.Level;

            CreatureData creature = commonData.GetCreature(creatureId);

            if (creature == null)
            {
                return;
            }

            try
            {
                // Progress is (Exp - curTotal) / (nextTotal - curTotal), clamped to 0..1. Example:
                // totals 1000 and 1500 with Exp 1200 give 0.4.
                double curTotal = commonData.GetLevelTotalEXP(heroStatus.Level, creature.Grade);
                double nextTotal = commonData.GetLevelTotalEXP(heroStatus.Level + 1, creature.Grade);

                // When the next total is not above the current one, progress stays 0.
                if (nextTotal > curTotal)
                {
                    progress01 = System.Math.Max(0, System.Math.Min(1, (heroStatus.Exp - curTotal) / (nextTotal - curTotal)));
                }
            }
            catch
            {
                // 최대 레벨 구간 등 — 진행도 100%로 간주
                progress01 = 1;
            }
        }

        // 총 경험치(exp)로부터 클래스 레벨과 레벨 진행도(0~1)를 메모리 연산으로 계산 — DB/상태/이벤트 없음
        void computeLevelProgress(CreatureType type, long exp, out int level, out double progress01)
        {
            // Works from an exp value alone, without reading the stored hero status. Negative exp
            // is treated as 0.
            level = 1;
            progress01 = 0;

            if(exp < 0)
            {
                exp = 0;
            }

            int creatureId = ((int)type - 1) * 100 + 1;

            CreatureData creature = commonData.GetCreature(creatureId);

            if (creature == null)
            {
                return;
            }

            int maxLevel = 100;

            // Linear scan for the first level whose next total exceeds exp. Example: totals 0, 100
            // and 250 for levels 1 to 3 with exp 180 give level 2 and progress (180 - 100) / 150 ≈
            // 0.53.
            for (int lv = 1; lv <= maxLevel; lv++)
            {
                double curTotal = commonData.GetLevelTotalEXP(lv, creature.Grade);
                // At level 100 nextTotal equals curTotal, so reaching the cap reports progress 1.
                double nextTotal = (lv < maxLevel) ? commonData.GetLevelTotalEXP(lv + 1, creature.Grade) : curTotal;

                if (lv == maxLevel || exp < nextTotal)
                {
                    level = lv;
                    progress01 = (nextTotal > curTotal)
                        ? System.Math.Max(0, System.Math.Min(1, (exp - curTotal) / (nextTotal - curTotal)))
                        : 1;
                    break;
                }
            }
        }

        // 서버 /OfflineReward 응답을 OfflineRewardData로 변환
        // data: 서버 Data 블록, gold/exp: 재화 획득량, rewardIdFallback: PendingId가 없을 때 업적 처리에 쓸 보상 id
        void buildOfflineRewardFromServer(JObject data, long gold, long exp, string rewardIdFallback = null)
        {
            // Builds a fresh object and assigns it to offlineReward only at the end, so any
            // earlier HeroExp or results are replaced, not merged.
            OfflineRewardData reward = new OfflineRewardData();
            reward.LeagueDefense = data["LeagueDefense"]?.ToObject<LeagueDefenseSummaryDto>();
            reward.Gold = gold;
            reward.Exp = exp;
            // A missing MasteryExpGranted converts to a null long?, which becomes 0.
            reward.MasteryExp = (long?)data["MasteryExpGranted"] ?? 0;

            JToken secondsToken = data["Seconds"];
            reward.OfflineTime = (secondsToken != null) ? (double)secondsToken : 0;

            JToken maxSecondsToken = data["MaxSingleOfflineSeconds"];
            // Without MaxSingleOfflineSeconds, the longest single period falls back to the total
            // Seconds.
            reward.MaxSingleOfflineTime = (maxSecondsToken != null) ? (double)maxSecondsToken : reward.OfflineTime;

            JToken pendingIdToken = data["PendingId"];
            {
                // The server PendingId is preferred; otherwise the caller's fallback id, which may
                // be null, is passed along with gold, and the call's result is kept in
                // _achOfflineCountedDurable.
                string _achRid = (pendingIdToken != null) ? pendingIdToken.ToString() : rewardIdFallback;
                _achOfflineCountedDurable = SteamAchievements.OnOnlineOfflineGold(_achRid, gold);
            }

            JToken killPerMinToken = data["KillPerMin"];
            reward.KillCountPerMin = (killPerMinToken != null) ? (double)killPerMinToken : 0;

            JToken lastLogoutToken = data["LastLogoutBefore"];
            try
            {
                // A missing or unconvertible LastLogoutBefore falls back to DateTime.Now, the
                // device's local time.
                reward.LastLogin = (lastLogoutToken != null) ? (DateTime)lastLogoutToken : DateTime.Now;
            }
            catch
            {
                reward.LastLogin = DateTime.Now;
            }

            // 역할별 경험치 정보
            reward.HeroExp = new List<OfflineHeroExpInfo>();
            reward.results = new List<GameStruct.RewardData>();

            // Heroes 배열 파싱: type별 ExpGained
            Dictionary<int, long> heroExpByType = new Dictionary<int, long>();
            Dictionary<int, long> heroMasteryExpByType = new Dictionary<int, long>();
            JArray heroes = data["Heroes"] as JArray;

            if (heroes != null)
            {
                foreach (JToken heroToken in heroes)
                {
                    // Entries without Type become 0 and fail the class range check, so they are
                    // ignored. If a type appears twice, the later entry overwrites the earlier
                    // one.
                    int type = (heroToken[@"Type"] != null) ? (int)heroToken[@"Type"] : 0;

                    if (type >= (int)CreatureType.Warrior && type <= (int)CreatureType.Assasin)
                    {
                        heroExpByType[type] = (heroToken[@"ExpGained"] != null) ? (long)heroToken[@"ExpGained"] : 0;
                        heroMasteryExpByType[type] = (long?)heroToken[@"MasteryExpGained"] ?? 0;
                    }
                }
            }

            // Only unlocked classes with an equipped hero get an entry. Classes missing from
            // Heroes report 0 gained.
            for (CreatureType type = CreatureType.Warrior; type <= CreatureType.Assasin; type++)
            {
                if (IsClassUnlocked(type) == false)
                {
                    continue;
                }

                HeroStatusProperty equippedHero = Storage.GetEquippedHero(type);

                if (equippedHero == null)
                {
                    continue;
                }

                int typeIndex = (int)type;
                int creatureId = ((int)type - 1) * 100 + 1;

                long expGained = 0;
                heroExpByType.TryGetValue(typeIndex, out expGained);

                long masteryGained = 0;
                heroMasteryExpByType.TryGetValue(typeIndex, out masteryGained);

                // 지급 전 경험치(총 exp) = 현재 총 경험치 - ExpGained → 레벨/진행도 메모리 연산
                HeroStatusProperty heroStatus = Storage.GetHeroStatus(type, creatureId);
                // The stored exp is treated as already including this grant.
                long currentExp = (heroStatus != null) ? heroStatus.Exp : 0;

                int levelAfter;
                double progressAfter;
                computeLevelProgress(type, currentExp, out levelAfter, out progressAfter);

                int levelBefore;
                double progressBefore;
                // The level before the grant is rebuilt as current minus gained. Example: current
                // 1200 and gained 300 are evaluated at 900. A result below zero is clamped inside
                // computeLevelProgress.
                computeLevelProgress(type, currentExp - expGained, out levelBefore, out progressBefore);

                OfflineHeroExpInfo info = new OfflineHeroExpInfo();
                info.Type = type;
                info.HeroDataId = equippedHero.DataId;
                info.LevelBefore = levelBefore;
                info.ProgressBefore = progressBefore;
                info.LevelAfter = levelAfter;
                info.ProgressAfter = progressAfter;
                info.ExpGained = expGained;
                info.MasteryExpGained = masteryGained;
                reward.HeroExp.Add(info);
            }

            offlineReward = reward;
        }

        // 결계(미궁) 층당 몬스터 수 — 스폰수(웨이브 수 × 파티 몬스터 수) + 보스 1마리
        public int GetLeagueMonstersPerStage(int stage, int difficulty)
        {
            // Monsters per stage is waves × party size plus one boss. Example: 3 waves of 4 give
            // 13.
            int waves = LeagueStage.GetMonsterWaves(stage, difficulty);

            GameStruct.MonsterPartyData party = commonData.GetMonsterParty(LeagueStage.GetMonsterPartyId(stage));

            // Casting to object makes this a plain reference null check. A missing party or
            // monster list counts as size 0, leaving only the boss.
            int partySize = ((object)party != null && party.MonsterList != null) ? party.MonsterList.Count : 0;

            int mpStage = waves * partySize + 1;

            // The result is never below 1, which protects callers that divide by it.
            return (mpStage >= 1) ? mpStage : 1;
        }

        // 결계(미궁) 층의 분당 처치 수를 해당 층 체류 시간 기준으로 측정·반영
        void RecordLeagueKillRate(int clearedContentsId)
        {
            // Measures one stay on a cleared stage and folds the kill rate into a KillCountPerMin
            // item keyed by contents id. GiveOfflineReward later reads these items.
            Battle battle = SingletonObject<Battle>.Instance;

            if (null == battle)
            {
                return;
            }

            // 시작 시각이 없거나 다른 국면이면(중간 진입 등) 이번 체류는 건너뜀
            if (battle.LeagueStageStartContentsId != clearedContentsId || battle.LeagueStageStartRealtime <= 0)
            {
                return;
            }

            // realtimeSinceStartup is unaffected by Time.timeScale, so the elapsed time here is
            // wall-clock seconds.
            double realtime = Time.realtimeSinceStartup - battle.LeagueStageStartRealtime;

            // 5초 미만 체류는 신뢰 불가, 30분 초과는 잠수로 간주해 제외
            if (realtime < 5 || realtime > 1800)
            {
                return;
            }

            // The stage number comes from the contents id, and the difficulty is derived from the
            // same id when counting monsters.
            int stage = LeagueStage.GetStageFromContentsId(clearedContentsId);

            // 보스층은 대표성이 낮아 반영하지 않음
            if (LeagueStage.IsActBossStage(stage))
            {
                return;
            }

            // Example: 13 monsters cleared in 39 seconds give 13 / 39 × 60 = 20 kills per minute.
            double mpStage = GetLeagueMonstersPerStage(stage, LeagueStage.GetDifficultyFromContentsId(clearedContentsId));
            double measuredKillPerMin = mpStage / realtime * 60;

            // 분당 처치 수 상한 제한
            if (measuredKillPerMin > OFFLINE_KILL_PER_MIN_MAX)
            {
                measuredKillPerMin = OFFLINE_KILL_PER_MIN_MAX;
            }

            ItemProperty storedKill = Storage.GetItem(ItemType.KillCountPerMin, clearedContentsId);
            long oldKill = (storedKill != null) ? storedKill.Count : 0;
            // The new measurement is blended with the stored rate rather than replacing it.
            long newKill = GameStruct.OfflineRewardRules.SmoothKillPerMinute(oldKill, measuredKillPerMin);

            // Nothing is written when the smoothed value is unchanged.
            if (newKill != oldKill)
            {
                // UpdateItem takes a delta, so only the difference is applied. Example: 18 → 19
                // adds 1.
                UpdateItem(ItemType.KillCountPerMin, clearedContentsId, newKill - oldKill);
            }
        }

        // 재접속 시 오프라인 보상 지급
        public void GiveOfflineReward()
        {
            // Starts from a cleared reward so any early return leaves an empty summary.
            ResetOfflineReward();

            DateTime timeNow = SingletonObject<DataServer>.Instance.GetServerTime();
            DateTime lastUpdate = lastUpdatedTime;
            TimeSpan timeSpan = timeNow - lastUpdate;
            double time = timeSpan.TotalSeconds;

            // lastUpdatedTime is moved forward before any early return, so the elapsed time is
            // consumed even when nothing is granted.
            lastUpdatedTime = timeNow;

            Storage.UpdateLastUpdateTime(timeNow);

            // 접속 시간이 일정 시간 이하일 경우 보상 없음
            if (time < 30)
            {
                Storage.SendAll();
                return;
            }

            // 오프라인 보상이 해금되지 않았으면 보상 계산을 하지 않음
            if (GetRuneBonus(RuneEffectType.OfflineRewardUnlock) <= 0)
            {
                Storage.SendAll();
                return;
            }

            // 오프라인 보상 최대 시간은 ruleserver에서 가져옴
            time = GameStruct.OfflineRewardRules.ClampSeconds(time, (double)commonData.GetRuleServer("MAX_OFFLINE_REWARD_TIME"));

            // 오프라인 보상 기준 층(참조층)
            int signatureChapter = SingletonObject<DataGame>.Instance.clientStoredData.ReservedIntValues[5];
            int signatureDifficulty = SingletonObject<DataGame>.Instance.clientStoredData.ReservedIntValues[6];
            // The callback lets the selector see each candidate stage's stored kill rate, or 0
            // where none has been measured.
            int keyId = LeagueStage.GetOfflineRewardReferenceContentsId(signatureChapter, signatureDifficulty, candidateContentsId =>
            {
                ItemProperty li = Storage.GetItem(ItemType.KillCountPerMin, candidateContentsId);
                if (li != null) return li.Count;
                return 0;
            });
            int stage = LeagueStage.GetStageFromContentsId(keyId);
            int diffTier = LeagueStage.GetDifficultyFromContentsId(keyId);
            BattleContentsData contents = commonData.GetBattleContentsData(keyId);

            // Stops with nothing granted when no contents row matches keyId (Id 0).
            if (contents.Id == 0)
            {
                return;
            }

            // 분당 처치 수 = 참조층 측정값(없으면 10), 상한 적용
            double killPerMin = 10;

            ItemProperty item = Storage.GetItem(ItemType.KillCountPerMin, keyId);

            if (item != null && item.Count > 0)
            {
                killPerMin = System.Math.Min(item.Count, OFFLINE_KILL_PER_MIN_MAX);
            }

            // Example: 3600 seconds at 20 kills per minute give 1200 kills.
            double killCount = time / 60 * killPerMin;

            int mpStage = GetLeagueMonstersPerStage(stage, diffTier);
            double runeCoinMultiRaw = GetRuneBonus(RuneEffectType.GoldMulcha);
            double runeAddValueRaw = GetRuneBonus(RuneEffectType.Gold);
            double mpStageD = System.Math.Max(1, mpStage);
            // Example: 13 monsters per stage give (12 + 8) / 13 ≈ 1.54.
            double leagueWaveFactor = (mpStageD - 1 + 8) / mpStageD; //(MpStage-1 + BossPointInc(8)) / MpStage
            double leagueBaseCoinEx = computeLeagueBaseCoin(contents, false, false);
            double leagueBaseCoinBoss = computeLeagueBaseCoin(contents, true, false);
            double runeValueGeneral = GameStruct.CoinRewardRules.Compute(leagueBaseCoinEx, runeCoinMultiRaw, GetRuneBonus(RuneEffectType.GoldEx), 0, 0);
            double runeValueBoss = GameStruct.CoinRewardRules.Compute(leagueBaseCoinBoss, runeCoinMultiRaw, GetRuneBonus(RuneEffectType.BossGold), 0, 0);
            // Per-kill gold is a weighted average: mpStage - 1 regular kills at the general value
            // and one boss kill at the boss value, divided by mpStage.
            double leagueCoinPerKillStage = ((mpStageD - 1) * runeValueGeneral + runeValueBoss) / mpStageD; //((MpStage-1) * Rune1 + Rune2) / MpStage
            double leagueSubRuneCoin = ((mpStageD - 1) * GetRuneBonus(RuneEffectType.NoExcludeGold) + GetRuneBonus(RuneEffectType.NoExcludeBossGold)) / mpStageD;
            // Exp runes are averaged the same way between regular and boss kills, on top of a flat
            // rune value.
            double leagueExpRuneValue = runeAddValueRaw + ((mpStageD - 1) * GetRuneBonus(RuneEffectType.Exp) + GetRuneBonus(RuneEffectType.BossExp)) / mpStageD;
            double offlineCoin = leagueCoinPerKillStage * killCount;
            // Base exp per kill is contents.Exp / 10 scaled by the wave factor, plus the rune
            // value, then multiplied by the kill count.
            double offlineExp = (contents.Exp / 10d * leagueWaveFactor + leagueExpRuneValue) * killCount;

            // Percent runes are summed and applied as 1 + sum × 0.01. Example: a total of 50
            // multiplies by 1.5.
            double runeGoldUp = GetRuneBonus(RuneEffectType.OfflineGoldUp) + GetRuneBonus(RuneEffectType.GoldAll) + GetRuneBonus(RuneEffectType.PetGoldUp);
            double runeExpUp = GetRuneBonus(RuneEffectType.OfflineExpUp) + GetRuneBonus(RuneEffectType.ExpAll) + GetRuneBonus(RuneEffectType.PetExpUp);

            if (0 < runeGoldUp)
            {
                offlineCoin *= 1 + runeGoldUp * 0.01;
            }

            if (0 < runeExpUp)
            {
                offlineExp *= 1 + runeExpUp * 0.01;
            }

            // The ability gold multiplier applies only when it is above 1, and only to gold.
            if (1 < AbilityOpt.GoldRewardUp)
            {
                offlineCoin *= AbilityOpt.GoldRewardUp;
            }

            // This coin is added after the rune and ability multipliers, so those do not scale it;
            // the base multiplier below does.
            offlineCoin += leagueSubRuneCoin * killCount;

            // 오프라인 기본 보상 비율 적용
            double offlineMultiplier = GameStruct.OfflineRewardRules.BaseRewardMultiplier(commonData.GetRuleServer("OFFLINE_BASE_REWARD_PCT"));

            // Gold and exp are both scaled by the rule server's base reward percentage.
            offlineCoin *= offlineMultiplier;
            offlineExp *= offlineMultiplier;

            offlineReward.KillCountPerMin = killPerMin;

            // Gold is granted before any exp is worked out.
            UpdateMoney(offlineCoin);

            //파티에 포함된 영웅 수
            int equipedHeroCount = 0;

            // Counts equipped heroes in unlocked classes; offline exp is split evenly among them.
            for (GameStruct.CreatureType type = GameStruct.CreatureType.Warrior; type <= GameStruct.CreatureType.Assasin; type++)
            {
                if (IsClassUnlocked(type) == false)
                {
                    continue;
                }

                HeroStatusProperty equipedHero = Storage.GetEquippedHero(type);
                    
                if (equipedHero != null)
                {
                    equipedHeroCount++;
                }
            }

            long runeExp = 0;
            offlineReward.HeroExp = new List<OfflineHeroExpInfo>();

            if (equipedHeroCount > 0)
            {
                for (GameStruct.CreatureType type = GameStruct.CreatureType.Warrior; type <= GameStruct.CreatureType.Assasin; type++)
                {
                    if (IsClassUnlocked(type) == false)
                    {
                        continue;
                    }

                    HeroStatusProperty equipedHero = Storage.GetEquippedHero(type);

                    if (equipedHero != null)
                    {
                        int creatureId = ((int)type - 1) * 100 + 1;

                        HeroStatusProperty heroStatus = Storage.GetHeroStatus(type, creatureId);

                        CreatureData creature = commonData.GetCreature(creatureId);

                        // 장착 영웅 수로 나눈 경험치 지급량 계산
                        long heroExp = 0;

                        if (heroStatus != null && creature != null)
                        {
                            // Each hero's share is offlineExp divided by the count, for example
                            // 9000 / 3 = 3000. ComputeHeroExp turns the share into granted exp
                            // from the hero's level and exp, using level totals and the stage's
                            // over-level multiplier.
                            heroExp = GameStruct.OfflineRewardRules.ComputeHeroExp(offlineExp / equipedHeroCount, heroStatus.Level, heroStatus.Exp, 100,
                                level => (long)commonData.GetLevelTotalEXP(level, creature.Grade),
                                level => GetOverlevelExpMultForLevel(level, stage, diffTier));
                        }

                        // 지급 전/후 레벨·진행도
                        GetClassLevelProgress(type, out int oldLv, out double oldPg);

                        if (0 < heroExp)
                        {
                            UpdateHeroExp(type, 0, heroExp);

                            // Adds up the exp actually granted, which becomes the reported Exp.
                            // The logged offlineExp is the amount before the split.
                            runeExp += heroExp;
                        }

                        GetClassLevelProgress(type, out int updateHeroLv, out double updateHeroPg);

                        OfflineHeroExpInfo offlineHeroExp = new OfflineHeroExpInfo();
                        offlineHeroExp.Type = type;
                        offlineHeroExp.HeroDataId = equipedHero.DataId;
                        offlineHeroExp.LevelBefore = oldLv;
                        offlineHeroExp.ProgressBefore = oldPg;
                        offlineHeroExp.LevelAfter = updateHeroLv;
                        offlineHeroExp.ProgressAfter = updateHeroPg;                        
                        offlineHeroExp.ExpGained = heroExp;

                        offlineReward.HeroExp.Add(offlineHeroExp);
                    }
                }
            }

            offlineReward.OfflineTime = time;
            // The local path treats the whole absence as one period, so both times are equal.
            offlineReward.MaxSingleOfflineTime = time;
            offlineReward.Gold = offlineCoin;
            offlineReward.Exp = runeExp;
            // Reports the previous update time, captured before lastUpdatedTime was overwritten.
            offlineReward.LastLogin = lastUpdate;

            // Flags achievement data as changed so it is included in the SendAll that follows.
            Storage.SetAchievementDataChanged();

            Storage.SendAll();

            SingletonObject<ClientLogging>.Instance.Send("OR, time:" + time + ", gold:" + offlineCoin + ", exp:" + offlineExp, (int)ClientLogType.ENTER_GAME, (long)time, 0, 0, 0, 0);
        }
    }
}
