/*
 * Reads values derived from Storage and the common data tables, such as league, skill totals, item
 * counts and VIP point. It batches client logging events, rolls and pays out the monster race,
 * formats system chat lines and orders inventory slots. The league queries map the stored rating
 * through CommonData, and GetSkillIntegrationLevelAbility builds on GetTotalSkillLevel.
 * PushClientLoggingData keeps accumulators in clientLogging, keyed by type and then subtype;
 * GetClientLoggingInfo reads them and resetClientLoggingData zeroes them. LeagueStageSource wraps
 * the player and ApiClient so a league stage session can start battles, refresh state, wait
 * between retries and report rejections.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using Random = UnityEngine.Random;
using GameStruct;

namespace TordeTec
{
    public partial class Player : SingletonObject<Player>
    {
        /// <summary>
        /// 전용 팝업으로 안내하고 확인 선택 시 init, 취소 선택 시 앱 종료합니다.
        /// </summary>
        private void ShowUserDataLoadPopup()
        {
            // The content text gets LastUpdated filled in as a 24-hour timestamp, so the user sees
            // when their stored data was last saved.
            var format = SingletonObject<DataText>.Instance.GetTextValue("TEXT_USERDATA_RESOLVE_LOAD_CONTENT", this.UserProperty.LastUpdated.ToString("yyyy-MM-dd HH:mm:ss"));
            Popup.ShowOKCancel(Popup.ExpandedSize,
                SingletonObject<DataText>.Instance.GetText("TEXT_USERDATA_LOAD_TITLE"),
                format, TMPro.TextAlignmentOptions.Center,
                () => {
                    // The binary log is force-saved before initGame runs, in that order, on the
                    // confirm path.
                    SingletonObject<BinaryLog>.Instance.ForceSaving();
                    initGame();
                },
                () => {
                    Application.Quit();
                });
        }

        public void Ban()
        {
            // Only sends the client ban request; no local state is changed here.
            SendPacket.User.ClientBanReq();
        }

        #region CALLBACK
        public void TriggerTutorialQuestEvent(TutorialQuestType type)
        {
            // The type is stored before the event fires, so handlers that read
            // _currentTutorialQuestType see the new value; with no subscribers, only the field
            // changes.
            _currentTutorialQuestType = type;
            TutorialQuestShortCutEvent?.Invoke(type);
        }
        #endregion

        public GameStruct.LeagueType GetCurrentLeague()
        {
            // The league is found from the stored ranking rating; when no league matches, BRONZE
            // is returned, while GetCurrentLeagueId returns 0 in the same case.
            var leagueData = SingletonObject<DataGame>.Instance.CommonData.GetLeague(Storage.RankingProp.Rating);
            if (leagueData == null)
            {
                return GameStruct.LeagueType.BRONZE;
            }
            return leagueData.League;
        }

        public int GetCurrentLeagueId()
        {
            var leagueData = SingletonObject<DataGame>.Instance.CommonData.GetLeague(Storage.RankingProp.Rating);
            if (leagueData == null)
            {
                return 0;
            }
            return leagueData.DataId;
        }

        public int GetLeagueScore(int leagueId)
        {
            // Looks up by league data id rather than by rating and returns that league's
            // StartingRating, or 0 for an unknown id.
            var leagueData = SingletonObject<DataGame>.Instance.CommonData.GetLeagueByDataId(leagueId);
            if (leagueData == null)
            {
                return 0;
            }
            return leagueData.StartingRating;
        }

        public int GetTotalSkillLevel()
        {
            // Sums the stored levels over every ROLE skill key in the common data; skills the user
            // has no property for add nothing, e.g. levels 2 and 5 plus one missing skill give 7.
            var skills = commonData.GetSkillDatas(GameStruct.CreatureType.ROLE);

            
            int  totalLevel = 0;
            foreach (var kvp in skills)
            {
                var skillProp = Storage.GetSkill(GameStruct.CreatureType.ROLE, kvp.Key);
                if  (skillProp != null)
                {
                    totalLevel += skillProp.Level;
                }
            }

            return totalLevel;
        }
        
        
        
        public float GetSkillIntegrationLevelAbility()
        {
            var totalSkillLevel = GetTotalSkillLevel();
            double  cooltimeReduction = 0;
            // The integration row is chosen by the total skill level, and its CooltimeReduction is
            // treated as a percent: 15 becomes 0.15f, and a missing row gives 0.
            var reductionData = commonData.GetSkillIntegrationLevelData(totalSkillLevel);
            if (reductionData != null)
            {
                cooltimeReduction = reductionData.CooltimeReduction;
            }
            return (float)(cooltimeReduction * 0.01);
        }

        /// <summary>
        /// 아이템 개수를 리턴한다
        /// </summary>
        public long GetItemCount(int itemId)
        {
            long count = 0;
            // Counts are looked up only under the POTION item type; an id with no stored property
            // returns 0.
            var itemProp = Storage.GetItem(GameStruct.ItemType.POTION, itemId);
            if (itemProp != null)
            {
                count = itemProp.Count;
            }
            return count;
        }

        public int GetVipPoint()
        {
            int point = 0;
            // The VIP point is the RepeatCount of the VIP point achievement, or 0 when that
            // achievement has no stored property.
            var achId = (int)GameStruct.AchievementDataId.ACHIEVEMENT_VIP_POINT;
            var prop = Storage.GetAchievement(achId);
            if (prop != null)
            {
                point = prop.RepeatCount;
            }
            return point;
        }

        /// <summary>
        /// Returns 0.0 for every ability type.
        /// </summary>
        public double GetVipBenefits(GameStruct.AbilityType type)
        {
            // VIP 혜택은 없어졌습니다.
            return 0.0;
        }

        public ClientLoggingInfo GetClientLoggingInfo(GameStruct.ClientLoggingType type, ClientLoggingSubType subType)
        {
            // Returns null when either the type or the subtype has no entry; it never creates
            // entries, unlike PushClientLoggingData.
            if (!clientLogging.ContainsKey(type))
            {
                return null;
            }
            if (!clientLogging[type].ContainsKey(subType))
            {
                return null;
            }
            return clientLogging[type][subType];
        }

        void resetClientLoggingData(ClientLoggingInfo info)
        {
            info.Count = 0;
            info.Cost = 0;
            info.ShopId = 0;
            info.Current = 0;
            info.Before = 0;
            // Updated is stamped with server time, so the reset entry starts a new two-second
            // window for the next push.
            info.Updated = SingletonObject<DataServer>.Instance.GetServerTime();
        }

        /// <summary>
        /// Accumulates repeated events per type and subtype and sends one combined log once a
        /// subtype's count threshold is reached. Events must arrive less than two seconds apart to
        /// be counted.
        /// </summary>
        public void PushClientLoggingData(GameStruct.ClientLoggingType type, ClientLoggingSubType subType, int shopId, long before, long current, long cost)
        {
            DateTime currentTime = SingletonObject<DataServer>.Instance.GetServerTime();
            if (!clientLogging.ContainsKey(type))
            {
                clientLogging.Add(type, new Dictionary<ClientLoggingSubType, ClientLoggingInfo>());
            }

            if (!clientLogging[type].ContainsKey(subType))
            {
                ClientLoggingInfo info = new ClientLoggingInfo();
                info.Cost = 0;
                info.Current = 0;
                info.Before = 0;
                info.ShopId = 0;
                info.Count = 0;
                info.Updated = currentTime;

                // A new entry carries the current time, so the gap check below sees zero seconds
                // and the first event is counted.
                clientLogging[type].Add(subType, info);
            }
            
            var cInfo = clientLogging[type][subType];
            // When two or more seconds have passed since the last update, the entry is reset and
            // this event is dropped rather than counted; e.g. last update at 10:00:00 and a push
            // at 10:00:03 only resets.
            if(2 <= (currentTime - cInfo.Updated).TotalSeconds)
            {
                resetClientLoggingData(cInfo);
                return;
            }

            // Count and Cost add up across the window, while ShopId and Current keep the latest
            // event's values.
            cInfo.Count += 1;
            cInfo.Cost += cost;
            cInfo.ShopId = shopId;
            cInfo.Current = current;
            cInfo.Updated = currentTime;

            // Before is set only while it is 0, which after a reset means it holds the first
            // event's before value for the whole batch.
            if(0 == cInfo.Before)
            {
                cInfo.Before = before;
            }

            // Only the CD_* subtypes listed here are flushed; any other subtype keeps accumulating
            // until the two-second gap resets it.
            switch (subType)
            {
                case ClientLoggingSubType.CD_DE:
                case ClientLoggingSubType.CD_DS:
                case ClientLoggingSubType.CD_DH:
                    var subTypeStr = "";
                    // The subtype name is turned into the short code used in the log message.
                    if (ClientLoggingSubType.CD_DH == subType)
                    {
                        subTypeStr = "DH";
                    }
                    else if (ClientLoggingSubType.CD_DE == subType)
                    {
                        subTypeStr = "DE";
                    }
                    else if (ClientLoggingSubType.CD_DS == subType)
                    {
                        subTypeStr = "DS";
                    }
                    // After ten events one log is sent with the summed cost negated, e.g. ten
                    // costs of 50 give val:-500, and the entry is then reset.
                    if (10 <= cInfo.Count)
                    {
                        SingletonObject<ClientLogging>.Instance.Send($"CD, {subTypeStr}, val:{-cInfo.Cost}, cur:{cInfo.Current}, shopId:{cInfo.ShopId}", (int)GameStruct.ClientLoggingType.CreatureDeal, -cInfo.Cost, cInfo.Before, cInfo.Current);
                        resetClientLoggingData(cInfo);
                    }
                    break;
                case ClientLoggingSubType.CD_DAF:
                    // DAF events flush after five instead of ten.
                    if( 5 <=cInfo.Count)
                    {
                        SingletonObject<ClientLogging>.Instance.Send($"CD, DAF, val:{-cInfo.Cost}, cur:{cInfo.Current}", (int)GameStruct.ClientLoggingType.CreatureDeal, -cInfo.Cost, cInfo.Before, cInfo.Current);
                        resetClientLoggingData(cInfo);
                    }
                    break;
                case ClientLoggingSubType.CD_DTT:
                    if (10 <= cInfo.Count)
                    {
                        SingletonObject<ClientLogging>.Instance.Send($"CD, DTT, val:{-cInfo.Cost}, cur:{cInfo.Current}", (int)GameStruct.ClientLoggingType.CreatureDeal, -cInfo.Cost, cInfo.Before, cInfo.Current);
                        resetClientLoggingData(cInfo);
                    }
                    break;
            }            
        }

        public void CreateMonsterRaceInfo()
        {
            // SelectedIndex of -1 marks that no monster has been picked for the new race.
            _monsterRaceInfo.SelectedIndex = -1;
            _monsterRaceInfo.MonsterIdList.Clear();
            // The integer Random.Range excludes its upper bound, so 0..7 plus one gives map ids 1
            // through 8.
            _monsterRaceInfo.MapId = (int)(Random.Range(0, 8) + 1);
            var mapData = commonData.GetMapData(_monsterRaceInfo.MapId);
            var monsterCount = commonData.GetMonsterRaceDataCount();
            // 3마리 몬스터를 중복 없이 선정
            for (int i = 0; i < 3; i++)
            {
                // Any index from 0 to monsterCount - 1 can be drawn; a null row uses up its
                // iteration without a retry, so the list can end with fewer than three ids.
                int index = Random.Range(0, monsterCount);
                var monsterData = commonData.GetMonsterRaceDataByIndex(index);
                if (monsterData == null)
                    continue;

                // 중복 체크
                bool duplicated = false;
                foreach (int monsterId in _monsterRaceInfo.MonsterIdList)
                {
                    if (monsterData.MonsterId == monsterId)
                    {
                        duplicated = true;
                        break;
                    }
                }
                if (duplicated)
                {
                    // 중복된 경우 다시 시도
                    i--;
                    continue;
                }

                _monsterRaceInfo.MonsterIdList.Add(monsterData.MonsterId);
            }
        }

        public void GiveMonsterRaceReward(int rank)
        {
            var ruleText = $"MONSTER_RACE_RANK_{rank}_REWARD";
            // The rule key is built from the rank, e.g. rank 2 reads MONSTER_RACE_RANK_2_REWARD,
            // and its value is cast to int and paid as CASH with id 0.
            var reward = (int)SingletonObject<DataGame>.Instance.CommonData.GetRuleServer(ruleText);
            GiveReward(GameStruct.ItemType.CASH, 0, reward);

            // The logged current diamond value is read after GiveReward has run.
            SingletonObject<ClientLogging>.Instance.Send($"AD, MR, val:{reward}, cur:{this.UserProperty.Diamond}", 0, 0, 0, 0);

            // Fired after the reward and the log, so listeners run once the payout has been
            // requested.
            MonsterRaceChangedEvent?.Invoke();
        }

        #region 튜토리얼 퀘스트

        /// <summary>
        /// Returns ACHIEVEMENT_34_34 on every call.
        /// </summary>
        public GameStruct.AchievementDataId GetCurrentTutorialQuestId()
        {
            // 튜토리얼 가이드는 사라졌습니다.
            return GameStruct.AchievementDataId.ACHIEVEMENT_34_34;
        }



        #endregion
        #region MISC
        public string ContentChat(GameStruct.Chat chat)
        {
            // Message types not handled below return this empty string.
            string result = "";

            switch (chat.SystemMsgType)
            {
                // 몬스터 영입
                case GameStruct.SystemMsgType.CREATURE_RECRUIT:
                    var creatureData = SingletonObject<DataGame>.Instance.CommonData.GetCreature(chat.DataId);
                    // The text key is the prefix plus the enum name, e.g.
                    // TEXT_SYSTEM_MSG_CREATURE_RECRUIT, filled with the player name, the grade
                    // text and the creature's localized name.
                    result = SingletonObject<DataText>.Instance.GetTextValue("TEXT_SYSTEM_MSG_" + GameStruct.SystemMsgType.CREATURE_RECRUIT,
                            chat.Name,
                            SingletonObject<DataGame>.Instance.GetItemClassText(chat.ItemGrade),
                            SingletonObject<DataText>.Instance.GetText(creatureData.NameAlias));
                    break;
                // 몬스터 진화
                case GameStruct.SystemMsgType.MONSTER_EVOLUTION:
                    {
                        var MonsterData = SingletonObject<DataGame>.Instance.CommonData.GetCreature(chat.DataId);
                        // Same pattern as recruit, with the transcendence level added as a fourth
                        // argument.
                        result = SingletonObject<DataText>.Instance.GetTextValue("TEXT_SYSTEM_MSG_" + GameStruct.SystemMsgType.MONSTER_EVOLUTION,
                                    chat.Name,
                                    SingletonObject<DataGame>.Instance.GetItemClassText(chat.ItemGrade),
                                    SingletonObject<DataText>.Instance.GetText(MonsterData.NameAlias),
                                    chat.TranscendenceLevel);
                    }
                    break;
                // 매직 타워 스테이지 갱신
                case GameStruct.SystemMsgType.MAGICTOWER_UPDATE:
                    // Page is zero-based and shown plus one, so page 4 displays as 5.
                    result = SingletonObject<DataText>.Instance.GetTextValue("TEXT_SYSTEM_MSG_" + GameStruct.SystemMsgType.MAGICTOWER_UPDATE,
                                    chat.Name,
                                    (chat.Page + 1));
                    break;
            }
            return result;
        }
        #endregion

        /// <summary>인벤토리 칸 정렬 — 높은 등급 먼저, 같은 등급이면 장비가 먼저.
        /// 장비끼리는 부위 순 → 레벨 내림차순 → 장비 id → 인스턴스 id,
        /// 그 외는 종류 → 아이템 id → 칸 단위 수 내림차순 → 칸 번호 순.</summary>
        int CompareEntries(InventorySlotProperty a, InventorySlotProperty b)
        {
            int gradeA = InventoryEntryGrade(a);
            int gradeB = InventoryEntryGrade(b);
            if (gradeA != gradeB)
            {
                // The operands are swapped so a higher grade sorts first.
                return gradeB.CompareTo(gradeA);
            }

            // Kind 0 is mapped to 0 and every other kind to 1, so kind-0 entries sort before all
            // others of the same grade.
            int kindA = a.Kind == 0 ? 0 : 1;
            int kindB = b.Kind == 0 ? 0 : 1;
            if (kindA != kindB)
            {
                return kindA.CompareTo(kindB);
            }

            if (a.Kind == 0)
            {
                int slotOrder = InventoryGearSlotOrder(a).CompareTo(InventoryGearSlotOrder(b));
                if (slotOrder != 0)
                {
                    return slotOrder;
                }

                // A gear instance missing from Storage compares as level 0 and gear id 0, so such
                // entries fall after leveled gear in the same slot group.
                var gearA = Storage.GetGearInstance(a.GearInstanceId);
                var gearB = Storage.GetGearInstance(b.GearInstanceId);
                int levelA = gearA != null ? gearA.Level : 0;
                int levelB = gearB != null ? gearB.Level : 0;
                if (levelA != levelB)
                {
                    return levelB.CompareTo(levelA);
                }

                int gearIdA = gearA != null ? gearA.GearId : 0;
                int gearIdB = gearB != null ? gearB.GearId : 0;
                if (gearIdA != gearIdB)
                {
                    return gearIdA.CompareTo(gearIdB);
                }
                return a.GearInstanceId.CompareTo(b.GearInstanceId);
            }

            if (a.ItemType != b.ItemType)
            {
                return a.ItemType.CompareTo(b.ItemType);
            }
            if (a.ItemId != b.ItemId)
            {
                return a.ItemId.CompareTo(b.ItemId);
            }

            long unitsA = ItemCellUnits(a);
            long unitsB = ItemCellUnits(b);
            if (unitsA != unitsB)
            {
                // Reversed so entries holding more units come first; Slot is the final
                // tie-breaker, so distinct slots never compare equal.
                return unitsB.CompareTo(unitsA);
            }
            return a.Slot.CompareTo(b.Slot);
        }

        /// <summary>새 값이 "owned"/"notOwned" 중 하나이고 현재 값과 다를 때만 true.</summary>
        internal static bool IsOwnershipStateChange(string current, string incoming)
        {
            // For example, owned to notOwned returns true, owned to owned returns false, and any
            // other incoming value returns false.
            return (incoming == "owned" || incoming == "notOwned") && current != incoming;
        }

        /// <summary>
        /// Holds one line of a box reward log: item type, id, count and a color index.
        /// </summary>
        sealed class BoxRewardLogLine
        {
            public GameStruct.ItemType Type;
            public int Id;
            public long Count;
            public int ColorIdx;
        }

        /// <summary>
        /// Adapts the player and ApiClient to the league stage session's source interface; the
        /// ApiClient instance is captured once when the source is constructed.
        /// </summary>
        sealed class LeagueStageSource : GameStruct.LeagueStageSession.ISource
        {
            readonly Player player; readonly ApiClient api;
            public LeagueStageSource(Player player){ this.player=player; api=ApiClient.Instance; }
            public long UserNo { get{return api.UserNo;} }
            public long Session { get{return api.SessionGeneration;} }
            /// <summary>
            /// The player's last server state version is sent with each start request and compared
            /// with the version the server returns.
            /// </summary>
            public long StateVersion { get{return player._lastServerStateVersion;} }
            public bool Revoked { get{return ApiClient.SessionRevoked;} }
            public bool IsCurrentSession(long session){ return api.IsCurrentSession(session); }
            public System.Collections.IEnumerator Start(GameStruct.LeagueStageSession.Attempt attempt,
                System.Action<GameStruct.LeagueStageSession.StartReply> onDone)
            {
                GameStruct.PropertyStorage storage=player.Storage;
                var order=GameStruct.HeroFormation.NormalizeOrder(storage.HeroFormationOrder);
                // The mask starts with the five low bits set, and each hero that is included
                // clears the bit HeroFormation.Bit gives for its type, so the sent mask keeps bits
                // only for skipped types.
                int inactive=31;
                var heroes=new System.Collections.Generic.List<GameStruct.BattleObservationHero>();
                var calculator=new BattleParameterCalculator();
                for(int i=0;i<order.Count;i++){
                    var type=order[i];
                    HeroStatusProperty hero=storage.GetEquippedHero(type);
                    // A hero is skipped when its type is marked inactive, its class is locked, or
                    // nothing is equipped for it.
                    if(storage.IsHeroInactive(type)||!player.IsClassUnlocked(type)||hero==null) continue;
                    inactive&=~GameStruct.HeroFormation.Bit(type);
                    var param=calculator.Calculate(hero,storage,new BattleFormula(),null);
                    // When the total relic level is 0 an empty bonus is used; otherwise RelicRules
                    // resolves the bonus from the stored relic levels using the server rules.
                    heroes.Add(new GameStruct.BattleObservationHero{
                        Type=type,Param=param,
                        Relics=GameStruct.RelicRules.Total(storage.RelicLevels)==0?new GameStruct.RelicContextBonus():
                            new GameStruct.RelicRules(SingletonObject<DataGame>.Instance.CommonData.GetRuleServer)
                                .Resolve(storage.RelicLevels)
                    });
                }
                // The observation is built from the included heroes only; it is sent with the
                // request and also copied into a successful reply.
                var observation=GameStruct.BattleObservationCalculator.Compute(heroes);
                yield return api.StartBattle(attempt.Stage,attempt.Difficulty,attempt.Session,StateVersion,
                    order,inactive,observation,response=>{
                        // The reply data is used only when a response arrived and reports Ok;
                        // otherwise a failure reply is built.
                        BattleStartResponseDto dto=response!=null&&response.Ok?response.Data:null;
                        // If the session has moved to another attempt or the server returned a
                        // different formation version, the started server attempt is abandoned in
                        // a separate coroutine, but onDone still receives the success reply.
                        if(dto!=null && (!ReferenceEquals(player._leagueStage.Current,attempt)
                            || dto.heroFormationDataVersion!=StateVersion))
                            api.StartCoroutine(api.AbandonBattle(dto.attemptToken));
                        // On failure, CHEAT_STAGE_LOCKED sets SelectionRejected and
                        // REJECT_BATTLE_START_STALE sets StateRejected; any other code with a
                        // definitive HTTP status becomes RejectionCode, defaulting to BAD_REQUEST
                        // when the code is null.
                        onDone(dto==null?new GameStruct.LeagueStageSession.StartReply{
                                SelectionRejected=response!=null && response.ErrorCode=="CHEAT_STAGE_LOCKED",
                                StateRejected=response!=null && response.ErrorCode=="REJECT_BATTLE_START_STALE",
                                RejectionCode=response!=null && GameStruct.LeagueStageSession.IsDefinitiveRejection(response.HttpStatus)
                                    && response.ErrorCode!="CHEAT_STAGE_LOCKED"
                                    && response.ErrorCode!="REJECT_BATTLE_START_STALE"
                                    ? response.ErrorCode??"BAD_REQUEST":null
                            }:new GameStruct.LeagueStageSession.StartReply{
                                Token=dto.attemptToken,Order=dto.heroFormationOrder,
                                InactiveMask=dto.heroInactiveMask,DataVersion=dto.heroFormationDataVersion,
                                Observation=observation,RelicLevels=dto.relicLevels
                            });
                    });
            }
            public System.Collections.IEnumerator Refresh(long session,bool selection,
                System.Action<bool> onDone)
            { return player.refreshStateRoutine(null,selection,null,null,false,onDone,session); }
            public System.Collections.IEnumerator RetryDelay()
            { yield return new WaitForSecondsRealtime(2f); }
            public void NotifyReconnect()
            { Popup.Notification(SingletonObject<DataText>.Instance.GetText("TEXT_NONE_CONNECTED_SERVER_BODY")); }
            public void NotifyRejected(string code)
            {
                // An active league match is handled by recovering the campaign fence, with no
                // warning, log entry or popup.
                if(code=="LEAGUE_MATCH_ACTIVE"){ api.RecoverLeagueCampaignFence(); return; }
                UnityEngine.Debug.LogWarning("BATTLE_START_REJECTED "+code);
                // An empty formation gets its own message, and every other code shares the generic
                // rejection text, which is then added to the stage-fail game log and shown as a
                // popup.
                string key=code=="REJECT_BATTLE_START_EMPTY"
                    ?"TEXT_HERO_FORMATION_EMPTY":"TEXT_BATTLE_START_REJECTED";
                string text=SingletonObject<DataText>.Instance.GetText(key);
                GameLog.Add(GameLogCategory.StageFail,text);
                Popup.Notification(text);
            }
        }

        /// <summary>
        /// Holds one member's league experience preview: base experience, overlevel multiplier and
        /// the whole preview experience.
        /// </summary>
        sealed class LeagueExpPreviewMember
        {
            public double BaseExp;
            public double OverlevelMult;
            public long PreviewWholeExp;
        }
    }
}
