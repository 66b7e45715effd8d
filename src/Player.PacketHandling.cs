/*
 * Reconciles the player's saved data with the server and keeps it in step during play. It turns
 * market error codes into localized text, loads, repairs or builds a local property storage, and
 * dispatches server packets by protocol id into Storage, the three chat lists and the lottery
 * fields. On CONNECT_SUCCESS_RES it compares the on-disk save with the server's copy and picks
 * which survives, and only after that branch finishes does initGame run, unless the load popup
 * path returns first. Update then runs three frame-time timers: storage sync, play-time quests and
 * notification checks, with the sync timer shared with ForceStorageSync.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using FreeNet;
using GameStruct;

using UnityEngine.UI;
using DG.Tweening;
using Steamworks;
using UnityEngine.AddressableAssets;
using Newtonsoft.Json;
using System.Linq;

namespace TordeTec
{
    //! 유저 데이터(게임 상에서 저장되는 데이터) 담당
    public partial class Player : SingletonObject<TordeTec.Player>
    {
        /// <summary>
        /// Maps a server market error code to display text. Known codes pick a text alias, and
        /// several codes share the generic alias. Codes with no case get the generic text with the
        /// raw code in brackets, so "X" yields generic + " (X)".
        /// </summary>
        private static string MarketErrorText(string code)
        {
            string alias = null;
            switch (code)
            {
                case "MARKET_GRADE_TOO_LOW": alias = "TEXT_MARKET_ERR_GRADE"; break;
                case "MARKET_GEAR_BOUND": alias = "TEXT_MARKET_ERR_BOUND"; break;
                case "MARKET_GEAR_LOCKED": alias = "TEXT_MARKET_ERR_LOCKED"; break;
                case "MARKET_GEAR_EQUIPPED": alias = "TEXT_MARKET_ERR_EQUIPPED"; break;
                case "MARKET_GEAR_ENHANCED": alias = "TEXT_MARKET_ERR_ENHANCED"; break;
                case "MARKET_VESSEL_COOLDOWN": alias = "TEXT_MARKET_ERR_COOLDOWN"; break;
                case "MARKET_BUNDLE_SIZE_MISMATCH": alias = "TEXT_MARKET_ERR_BUNDLE"; break;
                case "MARKET_VESSEL_FULL": alias = "TEXT_MARKET_ERR_FULL"; break;
                case "MARKET_ITEM_SHORTAGE": alias = "TEXT_MARKET_ERR_SHORTAGE"; break;
                case "MARKET_TRADE_RESTRICTED": alias = "TEXT_MARKET_ERR_RESTRICTED"; break;
                case "MARKET_INVENTORY_FULL": alias = "TEXT_MARKET_ERR_INV_FULL"; break;
                case "MARKET_ASSET_BLOCKED": alias = "TEXT_MARKET_ERR_BLOCKED"; break;
                case "STEAM_MARKET_NOT_CONFIGURED": alias = "TEXT_MARKET_ERR_NOT_READY"; break;
                case "MARKET_NOT_TRADABLE": alias = "TEXT_MARKET_ERR_NOT_TRADABLE"; break;
                case "MARKET_GEAR_NOT_FOUND": alias = "TEXT_MARKET_ERR_GEAR_NOT_FOUND"; break;
                case "MARKET_NO_STEAM_IDENTITY": alias = "TEXT_MARKET_ERR_NO_STEAM"; break;
                case "MARKET_ASSET_NOT_FOUND": alias = "TEXT_MARKET_ERR_ASSET_NOT_FOUND"; break;
                case "MARKET_ASSET_NOT_OWNED": alias = "TEXT_MARKET_ERR_ASSET_NOT_OWNED"; break;
                case "MARKET_BAD_QUANTITY": alias = "TEXT_MARKET_ERR_BAD_QTY"; break;
                case "MARKET_STEAM_CONTRACT_MISMATCH": alias = "TEXT_MARKET_ERR_CONTRACT"; break;
                case "MARKET_DEPOSIT_PENDING": alias = "TEXT_MARKET_ERR_TRANSIENT"; break;
                case "MARKET_DEPOSIT_REVIEW_REQUIRED": alias = "TEXT_VESSEL_SETTLEMENT_PENDING"; break;
                case "MARKET_DEPOSIT_INTENT_CONFLICT": alias = "TEXT_MARKET_ERR_GENERIC"; break;
                case "MARKET_STEAM_ADD_REJECTED": alias = "TEXT_MARKET_ERR_GENERIC"; break;
                case "MARKET_DEPOSIT_ROLLED_BACK": alias = "TEXT_MARKET_ERR_GENERIC"; break;
            }

            // Any known code ends here, so a code mapped to TEXT_MARKET_ERR_GENERIC shows the
            // generic text without the bracketed code.
            if (alias != null)
            {
                return GetMarketText(alias);
            }

            // Fallback path: null or empty codes return the generic text alone, with no empty
            // brackets.
            string generic = GetMarketText("TEXT_MARKET_ERR_GENERIC");
            if (!string.IsNullOrEmpty(code))
            {
                return generic + " (" + code + ")";
            }
            return generic;
        }

        /// <summary>
        /// When the DataText singleton is not available, the alias string itself is returned, so
        /// callers always get a non-null key or a translation to show.
        /// </summary>
        private static string GetMarketText(string alias)
        {
            return SingletonObject<DataText>.Instance != null
                ? SingletonObject<DataText>.Instance.GetText(alias)
                : alias;
        }

        /// <summary>
        /// Returns a usable offline save or null. It needs stored-data version 26, an existing user
        /// file, a successful load and a positive user number, and each failed check returns null
        /// without touching other state.
        /// </summary>
        GameStruct.PropertyStorage TryLoadOfflineStorage()
        {
            if (26 != SingletonObject<DataGame>.Instance.clientStoredData.PropertyStorageVer) return null;
            if (!SingletonObject<BinaryLog>.Instance.FileExists(PropertySyncType.User)) return null;
            var loaded = new GameStruct.PropertyStorage(true);
            if (!SingletonObject<BinaryLog>.Instance.LoadStorage(loaded)) return null;
            // A loaded file with no user block or a user number of zero or less counts as no save.
            if (null == loaded.UserProp || 0L >= loaded.UserProp.UserNo) return null;
            return loaded;
        }

        /// <summary>
        /// Repairs a storage after it is loaded, and does nothing for null. It makes sure a gear
        /// inventory exists or rebuilds its id counter, resets the formation when it is missing or
        /// not exactly 5 entries, forces transcendence to 1 on every hero and skill, and marks each
        /// changed group for sync.
        /// </summary>
        void NormalizeAfterLoad(GameStruct.PropertyStorage s)
        {
            if (null == s) return;
            // 장비 인벤토리가 비어 있으면 새 목록 생성, 있으면 고유번호 카운터 재구성
            if (null == s.GearInventory) s.SetGearInventory(new List<GearInstanceProperty>());
            else s.RebuildGearInstanceIdCounter();
            // The formation is rebuilt from the inactive mask whenever the order list is not 5
            // entries long, for example 4 after a bad load.
            if (null == s.HeroFormationOrder || 5 != s.HeroFormationOrder.Count)
                s.SetHeroFormation(null, (int)s.HeroInactiveMask);
            // 모든 캐릭터는 초월 1로 정규화; 각 계열 첫 캐릭터 외에는 레벨/경험치/스탯포인트 리셋
            if (null != s.HeroStatusList)
            {
                bool heroNorm = false;
                foreach (var typeDict in s.HeroStatusList.Values)
                {
                    if (null == typeDict) continue;
                    foreach (var hs in typeDict.Values)
                    {
                        if (null == hs) continue;
                        if (1 != hs.TranscendenceLevel) { hs.TranscendenceLevel = 1; heroNorm = true; }
                        // Position of the hero within its block of 100 data ids: id 1 gives 0, id
                        // 101 gives 0, id 102 gives 1. Only position 0 keeps its progress,
                        // matching the default heroes 1, 101, 201, 301 and 401.
                        int slotFor = (hs.DataId - 1) % 100;
                        // A non-first hero is reset only when it actually has progress, so
                        // heroNorm stays false for data that is already clean and no needless sync
                        // is queued.
                        if (0 != slotFor && (1 < hs.Level || 0L != hs.Exp || 0 != hs.StatPoint))
                        {
                            hs.Level = 1;
                            hs.Exp = 0L;
                            hs.StatPoint = 0;
                            heroNorm = true;
                        }
                    }
                }
                // 정규화된 경우 저장 대상으로 표시
                if (heroNorm) s.SetDataChanged(PropertySyncType.Hero);
            }
            if (null != s.SkillList)
            {
                // Same transcendence rule for skills, tracked apart so only the Skill group is
                // flagged, and only if some entry changed.
                bool skillTrNorm = false;
                foreach (var typeDict in s.SkillList.Values)
                {
                    if (null == typeDict) continue;
                    foreach (var ss in typeDict.Values)
                    {
                        if (null != ss && 1 != ss.TranscendenceLevel) { ss.TranscendenceLevel = 1; skillTrNorm = true; }
                    }
                }
                if (skillTrNorm) s.SetDataChanged(PropertySyncType.Skill);
            }
        }

        /// <summary>
        /// Builds a fresh local storage for play without a server save: user number 1, id "local",
        /// zero currencies, every timestamp set to the current local time, and the starting stat
        /// points read from the server rule table.
        /// </summary>
        GameStruct.PropertyStorage BuildDefaultStorage()
        {
            var s = new GameStruct.PropertyStorage(true);
            DateTime now = DateTime.Now;
            // The rule value is cast to int here, so the rule table must already be loaded before
            // this runs.
            int initialStatPoint = (int)SingletonObject<DataGame>.Instance.CommonData.GetRuleServer("LEVEL_UP_STATUS_POINT");
            s.UserProp = new UserProperty
            {
                UserNo = 1L,
                UserId = "local",
                UserName = "Player",
                ServerLevel = 1,
                ServerNo = 1,
                LeagueId = 1,
                MaxLeagueId = 1,
                Gold = 0,
                Diamond = 0,
                StatPoint = initialStatPoint,
                Created = now, LastLogin = now, LastLogout = now, LastUpdated = now,
                AttendanceUpdated = now, FollowerQuestUpdated = now,
                GearSynthesisFailureCounts = new byte[56],
            };

            // 기본 캐릭터: 각각 초월 1
            addDefaultHero(s, CreatureType.Warrior, 1);     // 기사단
            addDefaultHero(s, CreatureType.Mage, 101);      // 마법사
            addDefaultHero(s, CreatureType.Priest, 201);    // 성직자
            addDefaultHero(s, CreatureType.Shaman, 301);    // 무당
            addDefaultHero(s, CreatureType.Doctor, 401);    // 의사

            // 액션 스킬 덱 5슬롯
            if (null == s.ActionSkillDeckList) s.ActionSkillDeckList = new Dictionary<int, ActionSkillDeckProperty>();
            // Creates deck slots 0 to 4, each keyed by and tagged with its own index.
            for (int i = 0; i < 5; ++i)
                s.ActionSkillDeckList[i] = new ActionSkillDeckProperty { DeckIndex = (byte)i };

            return s;
        }

        /// <summary>
        /// Adds one starter hero at level 1 with transcendence 1 and equipment on. It creates the
        /// hero dictionary and the per-type dictionary on demand, and a second call with the same
        /// data id replaces the earlier entry.
        /// </summary>
        void addDefaultHero(GameStruct.PropertyStorage s, CreatureType type, int dataId)
        {
            var prop = new HeroStatusProperty
            {
                Type = (byte)type, DataId = dataId, Level = 1, Exp = 0L, Count = 100,
                TranscendenceLevel = 1, EquipState = 1 // 초월 1, 장비장착 ON
            };
            if (null == s.HeroStatusList) s.HeroStatusList = new Dictionary<CreatureType, Dictionary<int, HeroStatusProperty>>();
            // The per-type dictionary is created only once, so heroes of one type added in
            // sequence share it.
            if (false == s.HeroStatusList.ContainsKey(type))
            {
                s.HeroStatusList[type] = new Dictionary<int, HeroStatusProperty>();
            }
            s.HeroStatusList[type][dataId] = prop;
        }

        /// <summary>
        /// Dispatches a received packet by protocol id. Each case pops its own payload type, so the
        /// case must match what the server wrote. Unknown ids fall through the switch and are
        /// ignored.
        /// </summary>
        public void ProcessPacket(CPacket msg)
        {
            switch ((PROTOCOL)msg.protocol_id)
            {
                case PROTOCOL.CONNECT_SUCCESS_RES:
                    {
                        GameStruct.ConnectSuccessResPacket pkt = msg.pop_object<GameStruct.ConnectSuccessResPacket>();
                        // Server time and the battle key are applied first, before any storage
                        // decision, so both are set even when the load popup path returns early.
                        SingletonObject<DataServer>.Instance.SetServerTime(pkt.ServerTime);
                        SingletonObject<DataPlay>.Instance.BattleKey = pkt.BattleKey;
                        serverProp = pkt.ServerProp;
                        serverMergerProp = pkt.ServerMergerProp;
                        // Baseline sync time taken from the current user data. Only the branches
                        // that replace or push storage overwrite it below.
                        lastUpdatedTime = UserProperty.LastUpdated;

                        GameStruct.PropertyStorage restoredProp = new GameStruct.PropertyStorage(true);
                        // Versions above 16 try to read the on-disk save. Older versions leave
                        // restoredProp as a fresh, unloaded storage.
                        if (16 < SingletonObject<DataGame>.Instance.clientStoredData.PropertyStorageVer)
                        {
                            bool dataRead = SingletonObject<BinaryLog>.Instance.LoadStorage(restoredProp);
                            // A failed read zeroes the restored user number so the match check
                            // below treats it as no matching save.
                            if (false == dataRead) restoredProp.UserProp.UserNo = 0L;
                        }

                        // Server level and number always come from the server packet, whichever
                        // storage wins.
                        this.UserProperty.ServerLevel = serverProp.ServerLevel;
                        this.UserProperty.ServerNo = serverProp.ServerNo;

                        // Only version 26 saves take part in the reconcile. Any other version
                        // skips straight to ForceSaving and initGame.
                        if (26 == SingletonObject<DataGame>.Instance.clientStoredData.PropertyStorageVer)
                        {
                            // The save must be for the same positive user number as the server
                            // data. Otherwise it belongs to someone else or failed to load and is
                            // wiped.
                            if (0L < restoredProp.UserNo && restoredProp.UserNo == this.Storage.UserNo)
                            {
                                // The local save is used only when it is strictly newer than the
                                // server's LastUpdated. Equal or older times take the popup
                                // branch.
                                if (this.Storage.UserProp.LastUpdated < restoredProp.UserProp.LastUpdated)
                                {
                                    // A positive ForceSync flag keeps the server's storage even
                                    // though the local copy is newer, saves it to disk and pushes
                                    // it. The sync baseline moves to the newer local time.
                                    if (0 < this.Storage.UserProp.ForceSync)
                                    {
                                        // 강제 동기화: 서버 데이터를 유지
                                        SingletonObject<BinaryLog>.Instance.ForceSaving();
                                        this.Storage.SendAll();
                                        lastUpdatedTime = restoredProp.UserProp.LastUpdated;
                                    }
                                    else
                                    {
                                        // 로컬 저장본이 더 최신이면 교체하되 서버가 관리하는 값은 유지
                                        RaidRankingProperty raidRankingProp = this.Storage.RaidRankingProp;
                                        // These values belong to the server (rankings, lottery
                                        // tickets, mail, block state, guild). They are read before
                                        // propStorage is swapped so the restored copy can be
                                        // patched with them after the swap.
                                        LotteryTicketProperty lotteryTicketProp = this.Storage.LotteryTicketProp;
                                        Dictionary<long, MailProperty> mailList = this.Storage.MailList;
                                        int duelRank = this.Storage.RankingProp.Rank;
                                        int duelRewardRank = this.Storage.RankingProp.RewardRank;
                                        byte duelGetReward = this.Storage.RankingProp.GetReward;
                                        byte blockReason = this.UserProperty.BlockReason;
                                        DateTime blockTime = this.UserProperty.BlockTime;
                                        long guildNo = this.UserProperty.GuildNo;

                                        // From here the newer local save becomes the active
                                        // storage, and the captured server values are written back
                                        // into it one by one.
                                        propStorage = restoredProp;
                                        propStorage.UpdateDuelRank(duelRank);
                                        propStorage.UpdateDuelRewardRank(duelRewardRank, duelGetReward);
                                        propStorage.SetRaidRankingProperty(raidRankingProp);
                                        propStorage.SetLotteryTicketProp(lotteryTicketProp);
                                        // Mail is re-added entry by entry from the captured
                                        // dictionary rather than replaced as a whole.
                                        foreach (var mail in mailList.Values) propStorage.AddMail(mail);
                                        propStorage.SetBlock(blockReason, blockTime);
                                        propStorage.UpdateGuildNo(guildNo);

                                        // Server level and number are applied again after the swap
                                        // so they are not lost to the restored copy.
                                        this.UserProperty.ServerLevel = serverProp.ServerLevel;
                                        this.UserProperty.ServerNo = serverProp.ServerNo;

                                        // The merged result is saved to disk, then sent to the
                                        // server, and the sync baseline is taken from the merged
                                        // user data.
                                        SingletonObject<BinaryLog>.Instance.ForceSaving();
                                        this.Storage.SendAll();
                                        lastUpdatedTime = UserProperty.LastUpdated;
                                    }
                                }
                                else
                                {
                                    // The server copy is at least as new. Stored data is updated
                                    // and the load popup is shown, and the early return skips
                                    // initGame on this path.
                                    this.updateStoredData();
                                    this.ShowUserDataLoadPopup();
                                    return;
                                }
                            }
                            else
                            {
                                // 다른 유저의 저장본이면 삭제
                                SingletonObject<BinaryLog>.Instance.DeleteAllProperty();
                                // After the other user's save is deleted, the current state is
                                // written out at once so a later load finds matching data.
                                SingletonObject<BinaryLog>.Instance.ForceSaving();
                            }
                        }
                        else
                        {
                            SingletonObject<BinaryLog>.Instance.ForceSaving();
                        }

                        // Runs on every path except the popup branch: stored data is refreshed and
                        // the game starts with whichever storage was chosen.
                        this.updateStoredData();
                        this.initGame();
                    }
                    break;
                case PROTOCOL.CONNECT_USER_NOTIFY:
                    {
                        var recvPacket = msg.pop_object<ConnectUserNotifyPacket>();
                        // Replaces the user property block in storage with the server's copy.
                        this.Storage.SetProperty(recvPacket.UserProperty);
                    }
                    break;
                case PROTOCOL.CONNECT_HERO_STATUS_NOTIFY:
                    {
                        GameStruct.ConnectHeroStatusNotifyPacket pkt = msg.pop_object<GameStruct.ConnectHeroStatusNotifyPacket>();
                        foreach (var prop in pkt.PropList)
                        {
                            var creatureData = SingletonObject<DataGame>.Instance.CommonData.GetCreature(prop.DataId);
                            // Hero entries whose data id has no creature data are dropped, because
                            // the creature type needed as the storage key comes from that data.
                            if (null != creatureData)
                            {
                                this.Storage.AddHeroStatus(creatureData.Type, prop);
                            }
                        }
                    }
                    break;
                case PROTOCOL.CONNECT_HERO_ABILITY_NOTIFY:
                    {
                        GameStruct.ConnectHeroAbilityNotifyPacket pkt = msg.pop_object<GameStruct.ConnectHeroAbilityNotifyPacket>();
                        foreach (var prop in pkt.PropList)
                        {
                            this.Storage.AddHeroAbility(prop);
                        }
                    }
                    break;
                case PROTOCOL.CONNECT_ITEM_NOTIFY:
                    {
                        var pkt = msg.pop_object<ConnectItemNotifyPacket>();
                        // Items, achievements, skills and the other lists below are added one
                        // entry at a time into storage as the connect notifies arrive.
                        foreach (var prop in pkt.ItemList) this.Storage.AddItem(prop);
                    }
                    break;
                case PROTOCOL.CONNECT_ACHIEVEMENT_NOTIFY:
                    {
                        var pkt = msg.pop_object<ConnectAchievementNotifyPacket>();
                        foreach (var prop in pkt.AchievementList)
                        {
                            this.Storage.AddAchievement(prop);
                        }
                    }
                    break;
                case PROTOCOL.CONNECT_SKILL_NOTIFY:
                    {
                        var pkt = msg.pop_object<ConnectSkillNotifyPacket>();
                        foreach (var prop in pkt.PropList)
                        {
                            this.Storage.AddSkill(prop);
                        }
                    }
                    break;

                case PROTOCOL.CONNECT_CONTENT_QUOTA_NOTIFY:
                    {
                        var pkt = msg.pop_object<ConnectContentQuotaNotifyPacket>();
                        foreach (var prop in pkt.QuotaList)
                        {
                            this.Storage.AddContentQuota(prop);
                        }
                    }
                    break;

                case PROTOCOL.CONNECT_LOTTERY_TICKET_NOTIFY:
                    {
                        var pkt = msg.pop_object<ConnectLotteryTicketNotifyPacket>();
                        this.Storage.SetLotteryTicketProp(pkt.Prop);
                    }
                    break;
                case PROTOCOL.CONNECT_ASSIST_NOTIFY:
                    {
                        var pkt = msg.pop_object<ConnectAssistNotifyPacket>();
                        foreach (var prop in pkt.PropList)
                        {
                            this.Storage.AddAssist(prop);
                        }
                    }
                    break;
                case PROTOCOL.CONNECT_ASSIST_OPTION_NOTIFY:
                    {
                        var pkt = msg.pop_object<ConnectAssistOptionNotifyPacket>();
                        foreach (var prop in pkt.PropList)
                        {
                            // Assist options and bagua entries are stored per page, using the page
                            // index carried in each entry.
                            this.Storage.AddAssistOption((int)prop.PageIndex, prop);
                        }
                    }
                    break;
                case PROTOCOL.CONNECT_GEAR_COLLECTION_NOTIFY:
                    {
                        var pkt = msg.pop_object<ConnectGearCollectionNotifyPacket>();
                        foreach (var prop in pkt.PropList)
                        {
                            this.Storage.AddGearCollection(prop);
                        }
                    }
                    break;
                case PROTOCOL.CONNECT_ACTION_SKILL_DECK_NOTIFY:
                    {
                        var pkt = msg.pop_object<ConnectActionSkillDeckNotifyPacket>();
                        foreach (var prop in pkt.PropList)
                        {
                            this.Storage.AddActionSkillDeck(prop);
                        }
                    }
                    break;
                case PROTOCOL.CONNECT_DUNGEON_NOTIFY:
                    {
                        var pkt = msg.pop_object<ConnectDungeonNotifyPacket>();
                        foreach (var prop in pkt.PropList)
                        {
                            this.Storage.AddDungeon(prop);
                        }
                    }
                    break;

                case PROTOCOL.CONNECT_COSTUME_NOTIFY:
                    {
                        var pkt = msg.pop_object<ConnectCostumeNotifyPacket>();
                        foreach (var prop in pkt.PropList)
                        {
                            this.Storage.AddCostume(prop);
                        }
                    }
                    break;
                case PROTOCOL.CONNECT_PET_NOTIFY:
                    {
                        var pkt = msg.pop_object<ConnectPetNotifyPacket>();
                        foreach (var prop in pkt.PropList)
                        {
                            this.Storage.AddPet(prop);
                        }
                    }
                    break;
                case PROTOCOL.CONNECT_RING_NOTIFY:
                    {
                        var pkt = msg.pop_object<ConnectRingNotifyPacket>();
                        foreach (var prop in pkt.PropList)
                        {
                            this.Storage.AddRing(prop);
                        }
                    }
                    break;
                case PROTOCOL.CONNECT_RING_COLLECTION_NOTIFY:
                    {
                        var pkt = msg.pop_object<ConnectRingCollectionNotifyPacket>();
                        foreach (var prop in pkt.PropList)
                        {
                            this.Storage.AddRingCollection(prop);
                        }
                    }
                    break;
                case PROTOCOL.CONNECT_BAGUA_NOTIFY:
                    {
                        var pkt = msg.pop_object<ConnectBaguaNotifyPacket>();
                        foreach (var prop in pkt.PropList)
                        {
                            this.Storage.AddBagua((int)prop.PageIndex, prop);
                        }
                    }
                    break;
                case PROTOCOL.CONNECT_DEVIL_CHALLENGE_NOTIFY:
                    {
                        var pkt = msg.pop_object<ConnectDevilChallengegNotifyPacket>();
                        foreach (var prop in pkt.PropList)
                        {
                            this.Storage.AddDevilChallenge(prop);
                        }
                    }
                    break;
                case PROTOCOL.CONNECT_SPECIAL_RING_NOTIFY:
                    {
                        var pkt = msg.pop_object<ConnectSpecialRingNotifyPacket>();
                        foreach (var prop in pkt.PropList)
                        {
                            this.Storage.AddSpecialRing(prop);
                        }
                    }
                    break;
                case PROTOCOL.CONNECT_DIMENSION_TOWER_NOTIFY:
                    {
                        var pkt = msg.pop_object<ConnectDimensionTowerNotifyPacket>();
                        foreach (var prop in pkt.PropList)
                        {
                            this.Storage.AddDimensionTower(prop);
                        }
                    }
                    break;
                case PROTOCOL.CONNECT_DIMENSION_SWORD_NOTIFY:
                    {
                        var pkt = msg.pop_object<ConnectDimensionSwordNotifyPacket>();
                        foreach (var prop in pkt.PropList)
                        {
                            this.Storage.AddDimensionSword(prop);
                        }
                    }
                    break;
                case PROTOCOL.CONNECT_HERO_PASSIVE_NOTIFY:
                    {
                        var pkt = msg.pop_object<ConnectHeroPassiveNotifyPacket>();
                        foreach (var prop in pkt.PropList)
                        {
                            this.Storage.AddHeroPassive(prop);
                        }
                    }
                    break;
                case PROTOCOL.CONNECT_DIMENSION_PLUNDER_NOTIFY:
                    {
                        var pkt = msg.pop_object<ConnectDimensionPlunderNotifyPacket>();
                        foreach (var prop in pkt.PropList)
                        {
                            this.Storage.AddDimensionPlunder(prop);
                        }
                    }
                    break;
                case PROTOCOL.CONNECT_HERO_COLLECTION_NOTIFY:
                    {
                        var pkt = msg.pop_object<ConnectHeroCollectionNotifyPacket>();
                        foreach (var prop in pkt.PropList)
                        {
                            this.Storage.AddHeroCollection(prop);
                        }
                    }
                    break;
                case PROTOCOL.CONNECT_ACCESSORY_NOTIFY:
                    {
                        var pkt = msg.pop_object<ConnectAccessoryNotifyPacket>();
                        foreach (var prop in pkt.PropList)
                        {
                            this.Storage.AddAccessory(prop);
                        }
                    }
                    break;
                case PROTOCOL.CONNECT_RANKING_NOTIFY:
                    {
                        var pkt = msg.pop_object<ConnectRankingNotifyPacket>();
                        // Ranking and raid ranking arrive as whole properties and replace what
                        // storage held.
                        this.Storage.SetRankingProperty(pkt.RankingProp);
                    }
                    break;
                case PROTOCOL.CONNECT_RAID_RANKING_NOTIFY:
                    {
                        var pkt = msg.pop_object<ConnectRaidRankingNotifyPacket>();
                        this.Storage.SetRaidRankingProperty(pkt.RaidRankingProp);
                    }
                    break;
                case PROTOCOL.CHANGE_NICKNAME_SUCCESS_RES:
                    {
                        var pkt = msg.pop_object<ChangeNickNameSuccessResPacket>();
                        // The new name is applied before the notification so the UI already shows
                        // it when the toast appears.
                        UpdateUserName(pkt.UserName);
                        Popup.Notification(SingletonObject<DataText>.Instance.GetText("TEXT_NOTIFICATION_CHANGE_NICKNAME"), 0f, false);
                    }
                    break;
                case PROTOCOL.CONNECT_MAIL_NOTIFY:
                    {
                        var pkt = msg.pop_object<ConnectMailNotifyPacket>();
                        foreach (var prop in pkt.MailList) this.Storage.AddMail(prop);
                    }
                    break;
                case PROTOCOL.CHAT_NOTIFY:
                    {
                        var pkt = msg.pop_object<GameStruct.ChatNotifyPacket>();
                        // Chat lists are filled under _poolLock, and the trims after the loop also
                        // run inside the lock.
                        lock (_poolLock)
                        {
                            foreach (var chatData in pkt.ChatList)
                            {
                                var chatInfo = chatData;
                                // Name and content get their own string instances before the entry
                                // is stored.
                                chatInfo.Name = string.Copy(chatData.Name);
                                chatInfo.Content = string.Copy(chatData.Content);

                                // Public entries go to chatList, guild to guildChatList,
                                // whole-server to wholeChatList. System entries may also land in
                                // chatList, and any other type is dropped.
                                if (ChatType.Public == chatData.Type)
                                {
                                    chatList.Add(chatInfo);
                                }
                                else if (ChatType.Guild == chatData.Type)
                                {
                                    guildChatList.Add(chatInfo);
                                }
                                else if (ChatType.WholeServer == chatData.Type)
                                {
                                    wholeChatList.Add(chatInfo);
                                }
                                else if (ChatType.System == chatData.Type)
                                {
                                    // A system message is kept only when its item grade reaches
                                    // the threshold for its message type in the player's current
                                    // league. Lower grades are discarded.
                                    GameStruct.ItemGrade itemGrade = commonData.GetSystemMsgItemGrade(chatData.SystemMsgType, GetCurrentLeague());
                                    if (chatData.ItemGrade >= itemGrade)
                                    {
                                        chatInfo.Content = ContentChat(chatInfo);
                                        chatList.Add(chatInfo);
                                    }
                                }
                            }

                            while (25 < chatList.Count) chatList.RemoveAt(0);
                            while (25 < guildChatList.Count) guildChatList.RemoveAt(0);
                            while (25 < wholeChatList.Count) wholeChatList.RemoveAt(0);
                        }
                        // After trimming, each list keeps its 25 newest entries, oldest first.
                        // Listeners are told of the change, then all four chat notification types
                        // are refreshed.
                        ChatChangedEvent?.Invoke();
                        SingletonObject<ContentsNotification>.Instance.UpdateNotification(NotificationType.NEW_CHATTING);
                        SingletonObject<ContentsNotification>.Instance.UpdateNotification(NotificationType.NEW_SERVER_CHATTING);
                        SingletonObject<ContentsNotification>.Instance.UpdateNotification(NotificationType.NEW_GUILD_CHATTING);
                        SingletonObject<ContentsNotification>.Instance.UpdateNotification(NotificationType.NEW_WHOLE_CHATTING);
                    }
                    break;
                case PROTOCOL.INSERT_MAIL_SUCCESS_RES:
                    {
                        var pkt = msg.pop_object<GameStruct.InsertMailSuccessRes>();
                        this.Storage.AddMail(pkt.MailProp);
                        SingletonObject<ContentsNotification>.Instance.UpdateNotification(NotificationType.MAIL_REMAINED);
                    }
                    break;
                case PROTOCOL.RECEIVE_MAIL_ITEM_SUCCESS_RES:
                    {
                        var pkt = msg.pop_object<GameStruct.ReceiveMailItemSuccessRes>();
                        this.GetMailItem(pkt.MailPropList);
                    }
                    break;
                case PROTOCOL.DELETE_MAIL_NOTIFY:
                    {
                        var pkt = msg.pop_object<GameStruct.DeleteMailNotifyPacket>();
                        this.Storage.RemoveMail(pkt.MailProp);
                        SingletonObject<ContentsNotification>.Instance.UpdateNotification(NotificationType.MAIL_REMAINED);
                    }
                    break;
                case PROTOCOL.USER_BLOCK_NOTIFY:
                    {
                        var pkt = msg.pop_object<GameStruct.UserBlockNotifyPakcet>();
                        this.Storage.SetBlock((byte)pkt.Type, pkt.BlockTime);
                        // The block is always stored. Only the Kick and PcChanging types also
                        // close the application at once.
                        if (GameStruct.BlockReasonType.Kick == pkt.Type || GameStruct.BlockReasonType.PcChanging == pkt.Type)
                        {
                            Application.Quit();
                        }
                    }
                    break;
                case PROTOCOL.GET_RAID_RANKING_REWARD_SUCCESS_RES:
                    {
                        var pkt = msg.pop_object<GameStruct.GetRaidRankingRewardSuccessResPacket>();
                        this.GetRaidRankingReward((RaidType)pkt.RaidType, pkt.Reward);
                    }
                    break;
                case PROTOCOL.LOTTERY_INFO_NOTIFY:
                    {
                        var pkt = msg.pop_object<GameStruct.LotteryInfoNotifyPacket>();
                        // Current and previous winnings and the previous draw number are
                        // overwritten on every info notify.
                        lotteryWinnings = pkt.LotteryWinnings;
                        prevLotteryWinnings = pkt.PrevLotteryWinnings;
                        prevLotteryNumber = pkt.PrevLotteryNumber;

                        if (null != pkt.PrevWinnerList)
                        {
                            // Winner names are joined with ", ", for example ["A","B"] gives "A,
                            // B". An empty list leaves an empty string and a count of 0.
                            prevLotteryWinnersCount = pkt.PrevWinnerList.Count;
                            lotteryWinners = "";
                            foreach (string s in pkt.PrevWinnerList)
                            {
                                if (lotteryWinners.Length < 1)
                                {
                                    lotteryWinners = s;
                                }
                                else
                                {
                                    lotteryWinners += ", " + s;
                                }
                            }
                        }
                        else
                        {
                            // With no winner list only the count is reset, and lotteryWinners
                            // keeps its earlier text.
                            prevLotteryWinnersCount = 0;
                        }
                    }
                    break;
                case PROTOCOL.BUY_LOTTERY_TICKETS_SUCCESS:
                    {
                        var pkt = msg.pop_object<GameStruct.BuyLotteryTicketsResPacket>();
                        this.Storage.UpdateLotteryNumbers(pkt.LotteryNumbers);
                    }
                    break;
                case PROTOCOL.LOTTERY_DRAW_RESULTS_NOTIFY:
                    {
                        var pkt = msg.pop_object<GameStruct.LotteryDrawResultsNotifyPacket>();
                        this.lotteryWinnings = pkt.NextLotteryWinnings;
                        // A finished draw sets the winnings to the next pot and resets the
                        // player's lottery numbers to 0.
                        this.Storage.UpdateLotteryNumbers(0);
                        DateTime serverTime = DataServer.Instance.GetServerTime();
                        List<Chat> addedChatList = new List<Chat>();

                        // Draw results appear as public admin chat messages stamped with server
                        // time. This message always carries the drawn numbers.
                        var todayChat = new Chat
                        {
                            UserNo = 0,
                            Name = $"[{SingletonObject<DataText>.Instance.GetText("TEXT_ADMIN")}]",
                            Content = SingletonObject<DataText>.Instance.GetTextValue("TEXT_TODAY_LOTTERY_NUMBERS", pkt.LotteryNumbers),
                            ServerNo = 0,
                            League = 0,
                            StageRanking = 0,
                            CostumeId = 1,
                            Index = 0,
                            ChatTime = serverTime,
                            Type = ChatType.Public
                        };
                        addedChatList.Add(todayChat);

                        // A null or empty winner list adds the carry-over message with the next
                        // pot. Otherwise the names are joined and the winners message is added.
                        if (null == pkt.WinnerList || pkt.WinnerList.Count < 1)
                        {
                            // 당첨자들이 없으면 당첨금이 차기회차로 이월됨
                            var nextWinningsChat = new Chat
                            {
                                UserNo = 0,
                                Name = $"[{SingletonObject<DataText>.Instance.GetText("TEXT_ADMIN")}]",
                                Content = SingletonObject<DataText>.Instance.GetTextValue("TEXT_NO_LOTTERY_WINNERS", pkt.NextLotteryWinnings),
                                ServerNo = 0,
                                League = 0,
                                StageRanking = 0,
                                CostumeId = 1,
                                Index = 0,
                                ChatTime = serverTime,
                                Type = ChatType.Public
                            };
                            addedChatList.Add(nextWinningsChat);
                        }
                        else
                        {
                            // Same join rule as the info notify: ["A","B","C"] becomes "A, B, C".
                            string names = "";
                            foreach (string s in pkt.WinnerList)
                            {
                                if (names.Length < 1)
                                {
                                    names = s;
                                }
                                else
                                {
                                    names += ", " + s;
                                }
                            }

                            var winnersChat = new Chat
                            {
                                UserNo = 0,
                                Name = $"[{SingletonObject<DataText>.Instance.GetText("TEXT_ADMIN")}]",
                                Content = SingletonObject<DataText>.Instance.GetTextValue("TEXT_LOTTERY_WINNERS", names, pkt.WinnerLotteryWinnings),
                                ServerNo = 0,
                                League = 0,
                                StageRanking = 0,
                                CostumeId = 1,
                                Index = 0,
                                ChatTime = serverTime,
                                Type = ChatType.Public
                            };
                            addedChatList.Add(winnersChat);
                        }
                        // These admin messages are added outside _poolLock, and the trim loop
                        // stops only below 25, so chatList holds at most 24 entries after a draw.
                        chatList.AddRange(addedChatList);
                        while (25 <= chatList.Count) chatList.RemoveAt(0);

                        ChatChangedEvent?.Invoke();
                        SingletonObject<ContentsNotification>.Instance.UpdateNotification(NotificationType.NEW_CHATTING);
                        SingletonObject<ContentsNotification>.Instance.UpdateNotification(NotificationType.NEW_SERVER_CHATTING);
                    }
                    break;
            }
        }

        /// <summary>
        /// Adds a full interval to the sync timer so the next Update reaches the threshold and
        /// sends storage, provided the connect success flag is set.
        /// </summary>
        public void ForceStorageSync()
        {
            propertySyncInterval += STORAGE_SYNC_INTERFAL;
        }

        void Update()
        {
            // All timers stay frozen until connect success has been received, so none of them
            // count time spent before that.
            if (false == connectSuccessReceived) return;

            // Storage
            this.propertySyncInterval += Time.deltaTime;
            // When the timer reaches the interval it resets to 0, dropping any overshoot.
            // Achievement data is flagged changed before SendAll so it goes out with each periodic
            // sync.
            if (STORAGE_SYNC_INTERFAL <= this.propertySyncInterval)
            {
                this.propertySyncInterval = 0f;

                this.Storage.SetAchievementDataChanged();

                this.Storage.SendAll();
            }

            // UserProperty-PlayTime
            this.playTimeUpdateInterval += Time.deltaTime;
            if (1f <= this.playTimeUpdateInterval)
            {
                // Subtracting 1 keeps the remainder, so 1.3 s leaves 0.3. A 2.5 s frame adds only
                // one second now, and the 1.5 s left over is counted in later frames.
                this.playTimeUpdateInterval = this.playTimeUpdateInterval - 1f;

                ++playInfo.TotalTime;

                DoQuest((int)QUEST_TYPE.PLAY_TIME, 1);
                DoQuest((int)QUEST_TYPE.PLAY_TIME_EVENT, 1);
                // The three package play-time quests advance only while the ENABLE_EVENT_ITEM_SHOP
                // rule is positive. The base play-time quests advance every second regardless.
                if (0 < (int)SingletonObject<DataGame>.Instance.CommonData.GetRuleServer("ENABLE_EVENT_ITEM_SHOP"))
                {
                    DoQuest((int)QUEST_TYPE.PLAY_TIME_EVENT_PACKAGE_S, 1);
                    DoQuest((int)QUEST_TYPE.PLAY_TIME_EVENT_PACKAGE_M, 1);
                    DoQuest((int)QUEST_TYPE.PLAY_TIME_EVENT_PACKAGE_L, 1);
                }
            }

            // 알림 체크
            this.checkNotificationInterval += Time.deltaTime;
            // Notifications are rechecked every 5 seconds of frame time. The timer resets to 0, so
            // any overshoot is dropped.
            if (5f <= this.checkNotificationInterval)
            {
                this.checkNotificationInterval = 0f;
                this.checkNotification();
            }
        }
    }
}
