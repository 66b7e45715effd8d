/*
 * Player is the client-side singleton for one signed-in player. It holds the player's property
 * storage, chat lists, lottery and server data, offline reward totals, league preview state and a
 * large set of static change events that other code raises and listens to. Init builds all
 * containers and resets counters, and Storage and the user getters read through it. Skill preset
 * selection runs as a coroutine on ApiClient: it waits out league clears, freezes time for stage
 * presets, retries the request, and applies the server snapshot. A second coroutine shows a
 * recovery popup until the server's state is confirmed. TryApplyPrizeWallet writes prize gold only
 * when the session is current and drawWallet accepts the result's version.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using GameStruct;
using DG.Tweening;
using Spine.Unity;
using FreeNet;
using System;
using Newtonsoft.Json;
using Steamworks;
using Newtonsoft.Json.Linq;
using TMPro;

namespace TordeTec
{
    public partial class Player : SingletonObject<Player>
    {
        /// <summary>
        /// Decides whether a prize result's gold may be applied, given the user number,
        /// _lastServerStateVersion and the result's own DataVersion; TryApplyPrizeWallet is its
        /// caller here.
        /// </summary>
        private readonly DrawWalletOverlay drawWallet = new DrawWalletOverlay();
        public const float STORAGE_SYNC_INTERFAL = 10.0f;
        public const float PLAY_TIME_UPDATE_INTERFAL = 1.0f;
        public const float CHECK_NOTIFICATION_INTERFAL = 5.0f;

        /// <summary>
        /// Copied from DataGame's CommonData in Init, so it is null until Init has run.
        /// </summary>
        private CommonData commonData;
        /// <summary>
        /// Created in Init, so Storage is null before then, and UserProperty, UserNo, UserName and
        /// UserId, which read through it, cannot be used earlier.
        /// </summary>
        private PropertyStorage propStorage;
        private PropertySync propertySync;
        private AbilityOption abilityOption = new AbilityOption();

        /// <summary>
        /// Setting the AutoHeroSynthesis property also saves the value to client stored data;
        /// writing this public field directly does not.
        /// </summary>
        public bool autoHeroSynthesis = false;
        public bool autoEquipmentSynthesis = false;

        public bool autoEquipped = false;

        private bool connectSuccessReceived = false;

        private float propertySyncInterval = 0.0f;
        private float playTimeUpdateInterval = 0.0f;
        /// <summary>
        /// Starts at 5.0f, matching CHECK_NOTIFICATION_INTERFAL, and Init resets it to the same
        /// value, while the other two counters start at zero.
        /// </summary>
        private float checkNotificationInterval = 5.0f;

        /// <summary>
        /// Three separate lists, one each for NORMAL, GUILD and WHOLE chat; GetChatList picks among
        /// them and ClearChatList empties one under _poolLock.
        /// </summary>
        private List<Chat> chatList;
        private List<Chat> guildChatList;
        private List<Chat> wholeChatList;

        private ServerProperty serverProp;
        private ServerMergerReservationProperty serverMergerProp;

        /// <summary>
        /// Init resets all five lottery values to zero or empty; lastUpdatedTime is not reset
        /// there.
        /// </summary>
        private int lotteryWinnings = 0;
        private int prevLotteryWinnings = 0;
        private int prevLotteryNumber = 0;
        private string lotteryWinners = "";
        private int prevLotteryWinnersCount = 0;
        private DateTime lastUpdatedTime;

        private List<DuelRankingUser> duelTargetList;

        private OfflineRewardData offlineReward;
        
        /// <summary>
        /// Nested lookup keyed first by logging type, then by subtype; Init replaces it with an
        /// empty dictionary.
        /// </summary>
        private Dictionary<ClientLoggingType, Dictionary<ClientLoggingSubType, ClientLoggingInfo>> clientLogging;

        /// <summary>
        /// Keyed by an int first, then by item grade, each grade holding a list; Init creates both
        /// maps empty.
        /// </summary>
        private Dictionary<int, Dictionary<ItemGrade, List<CreatureData>>> drawHeros;
        private Dictionary<int, Dictionary<ItemGrade, List<SkillData>>> drawSkills;
        
        private Dictionary<int, AchievementData> achievementFirstDatas;
        
        /// <summary>
        /// All three flags go back to false together in ResetContentsLock.
        /// </summary>
        private bool assistOptionLocked = false;
        private bool tattooOptionLocked = false;
        private bool baguaOptionLocked = false;

        private PlayInfoData playInfo;
        private TutorialQuestType _currentTutorialQuestType;
        /// <summary>
        /// Lock object held by ClearChatList while it empties a chat list.
        /// </summary>
        private object _poolLock = new object();
        
        #region Monster Race
        private MonsterRaceInfo _monsterRaceInfo;
        #endregion

        public bool OfflineRewardNeedsPopup = false;
        private bool _achOfflineCountedDurable = false;

        public const double PER_MONSTER_REWARD_DIVISOR = 10.0;
        public const double OFFLINE_DEFAULT_KILL_PER_MIN = 10.0;
        public const double OFFLINE_KILL_PER_MIN_MAX = 140.0;
        public const double DROP_RUNE_SCALE = 0.02;

        private bool _boxOpenRunning = false;

        public const int PRE_HURDLE_MATERIAL_TOTAL_PER_ACT = 5;
        public const int MAX_STAT_POINT_SKILL_LEVEL = 10;
        public const int OVERLEVEL_EXP_GRACE = 5;
        public const double OVERLEVEL_EXP_PENALTY_PER_LEVEL = 0.1;
        public const double OVERLEVEL_EXP_MIN_MULTIPLIER = 0.1;

        private Dictionary<RuneEffectType, double> _runeBonusCache;
        private bool _runeBonusDirty;

        /// <summary>
        /// At WAREHOUSE_SLOTS_PER_PAGE of 36, SPACE_PACK_WAREHOUSE_PAGES of 3 gives 108 slots and
        /// MAX_WAREHOUSE_PAGES of 7 gives 252.
        /// </summary>
        public const int DEFAULT_INVENTORY_SLOT_COUNT = 30;
        public const int MAX_INVENTORY_SLOT_COUNT = 400;
        public const int WAREHOUSE_SLOTS_PER_PAGE = 36;
        public const int SPACE_PACK_WAREHOUSE_PAGES = 3;
        public const int MAX_WAREHOUSE_PAGES = 7;

        public bool BatchInventoryOps;
        private static readonly ItemType[] InventoryShownItemTypes = { ItemType.Gem, ItemType.AwakenMaterial, ItemType.Scroll, ItemType.Grocery };
        /// <summary>
        /// Static, so one map is shared across every Player instance and survives Init.
        /// </summary>
        public static readonly Dictionary<long, int> NewItemCounts = new Dictionary<long, int>();
        /// <summary>
        /// Twelve gear slot keys in a fixed order, weapon first and bracelet last.
        /// </summary>
        private static readonly string[] GearSlotSortOrder = { "WEAPON", "SUB_WEAPON", "HELMET", "GLOVES", "ARMOR", "PANTS", "BELT", "SHOES", "RING", "NECKLACE", "EARRING", "BRACELET" };

        public const int SYNTHESIS_INPUT_COUNT = 9;
        private const int CUBE_SELL_GRID_SLOTS = 9;
        public const int CRAFT_UNLOCK_BLACKSMITH_LEVEL = 5;
        public const int SELL_UNLOCK_BLACKSMITH_LEVEL = 2;
        /// <summary>
        /// Eight entries, each three times the one before, from 100 up to 218700.
        /// </summary>
        private static readonly long[] ExtractCoinByGrade = { 100, 300, 900, 2700, 8100, 24300, 72900, 218700 };
        private static readonly long[] CubeExpByGrade = { 10, 25, 60, 150, 400, 1000, 2500, 6000 };
        public const int MAX_CUBE_LEVEL = 70;
        public const int MAX_MAGETOWER_LEVEL = 30;
        public const int MAGETOWER_UNLOCK_BLACKSMITH_LEVEL = 3;
        public const int MAGETOWER_AWAKEN_MODE_LEVEL = 1;
        public const int MAGETOWER_ENCHANT_MODE_LEVEL = 3;
        public const int MAGETOWER_SOCKET_MODE_LEVEL = 6;
        public const int MAGETOWER_EXTRACT_MODE_LEVEL = 8;
        public const int MAGETOWER_ENCHANT_MASTERY_START_LEVEL = 3;
        public const float MAGETOWER_ENCHANT_BONUS_PER_LEVEL = 0.005f;
        private const double MAGETOWER_LV2_XP = 60.0;
        private const double MAGETOWER_EXP_GROWTH = 1.9;
        private const int MAGETOWER_RESAMPLE_START_LEVEL = 8;
        private const int MAGETOWER_LEGACY_MAX_LEVEL = 20;
        /// <summary>
        /// Built once by BuildMageTowerExpThresholds when the type is initialized; the constants it
        /// may read are compile-time values, so they are already available.
        /// </summary>
        private static readonly long[] MageTowerExpThreshold = BuildMageTowerExpThresholds();
        /// <summary>
        /// Has no initializer, unlike MageTowerExpThreshold, so it stays null until something
        /// assigns it.
        /// </summary>
        private static long[] _cubeExpThreshold;
        private const double CUBE_LV2_XP = 30.0;
        private const double CUBE_EXP_GROWTH = 1.22;
        private const int CUBE_RESAMPLE_START_LEVEL = 40;
        private const long CUBE_MAX_EXP = 8000000L;
        public const int GEAR_SALE_EXP_DIVISOR = 2;
        public const int MATERIAL_SALE_EXP_DIVISOR = 4;
        public const int SALE_BAND_GRADE_HEADROOM = 1;

        private bool _onlineBootRunning;
        private bool _sessionRevokedNotified;
        /// <summary>
        /// Release stops this coroutine and clears the reference.
        /// </summary>
        private Coroutine _dataFingerprintPopupRoutine;
        private GameObject _dataFingerprintPopup;

        public static string AutomationOwnershipHint;
        public static string SpacePackOwnershipHint;
        public static string SupporterOwnershipHint;
        public static bool DevForceSpacePackNotOwned;

        /// <summary>
        /// Returns false without touching gold when the result, Storage or ApiClient is missing, or
        /// when the session id passed in is no longer current. After drawWallet accepts the result,
        /// a NaN gold value leaves Gold unchanged, but the method still raises MoneyAcquiredEvent
        /// and returns true. Every MoneyAcquiredEvent handler is called through raiseGuardedEach
        /// under the "DrawMoney" tag with ItemType.MONEY and 0.
        /// </summary>
        public bool TryApplyPrizeWallet(PrizeResultDto result, long session)
        {
            if (result == null || Storage == null || ApiClient.Instance == null ||
                !ApiClient.Instance.IsCurrentSession(session))
                return false;
            if (!drawWallet.TryApply(UserNo, _lastServerStateVersion, result.DataVersion,
                result.GoldAfter, out var gold))
                return false;
            if (!double.IsNaN(gold))
                Storage.UserProp.Gold = gold;
            raiseGuardedEach<MoneyAcquiredHandler>("DrawMoney",
                MoneyAcquiredEvent, h => h(ItemType.MONEY, 0));
            return true;
        }

        public static event Action StagePresetActivatedEvent;
        public static event Action StagePresetDeactivatingEvent;
        /// <summary>
        /// True from the moment SelectSkillPreset starts a request until the routine's finally
        /// block clears it.
        /// </summary>
        public bool SkillPresetSelectionPending { get; private set; }
        /// <summary>
        /// Static and true only while a stage preset request has frozen Time.timeScale.
        /// </summary>
        public static bool SkillPresetCombatHeld { get; private set; }

        /// <summary>
        /// Selection is allowed only when no selection is pending, no online action is in flight,
        /// presets are loaded and the league UI is not locked.
        /// </summary>
        public bool CanSelectSkillPreset => !SkillPresetSelectionPending && _onlineActionsInFlight.Count == 0 &&
            Storage?.SkillPresets != null && !PopupManager.IsLeagueUiLocked;

        /// <summary>
        /// Returns without effect for an invalid page, for a page that is already selected in that
        /// mode (league or stage), or when RejectActBossChange(0) is true. The pending flag is set
        /// before the coroutine starts, so a second call in the same frame fails
        /// CanSelectSkillPreset. The mode's selection revision is read at call time and sent with
        /// the request.
        /// </summary>
        public void SelectSkillPreset(int page, bool league)
        {
            if (!CanSelectSkillPreset || !GameStruct.HeroSkillPresets.IsPage(page)) return;
            var presets = Storage.SkillPresets;
            if (page == (league ? presets.SelectedLeaguePage : presets.SelectedStagePage)) return;
            if (RejectActBossChange(0)) return;
            SkillPresetSelectionPending = true;
            ApiClient.Instance.StartCoroutine(selectSkillPresetRoutine(
                page, league, league ? presets.LeagueSelectionRevision : presets.StageSelectionRevision));
        }

        /// <summary>
        /// Runs on ApiClient's coroutine host and drops out at each step if the captured session
        /// stops being current or is revoked. It loops until one response is handled: retriable
        /// failures and null responses wait and retry. Any other response, success or not, goes
        /// through ApplyServerActionSnapshot until a snapshot applies.
        /// </summary>
        private IEnumerator selectSkillPresetRoutine(int page, bool league, long revision)
        {
            float previousScale = Time.timeScale;
            bool held = false;
            var api = ApiClient.Instance;
            // Captured once; comparing against it lets any later session change end the routine.
            long session = api.SessionGeneration;
            // Created with the start time in real seconds; it supplies the growing retry delays
            // and tells the watchdog when to show the recovery popup.
            var recovery = new ClientSkillPresetRecovery(Time.realtimeSinceStartupAsDouble);
            ServerStatePopup ownedPopup = null;
            // The watchdog reports the popup it showed through this callback, so the finally block
            // dismisses only a popup this request opened.
            Coroutine watchdog = api.StartCoroutine(watchSkillPresetRecovery(
                recovery, session, popup => ownedPopup = popup));
            try {
            // && binds tighter than ||, so this waits while a league clear is in flight, or while
            // a current league stage exists whose token is still empty.
            while (api.IsCurrentSession(session) && !ApiClient.SessionRevoked
                && (LeagueClearInFlight || _leagueStage.Current != null && string.IsNullOrEmpty(_leagueStage.Current.Token)))
                yield return null;
            if (!api.IsCurrentSession(session) || ApiClient.SessionRevoked || PopupManager.IsLeagueUiLocked) yield break;
            // Only stage selections freeze the game: the current scale is re-read here, just
            // before it is set to zero, so the finally block restores the value in effect at
            // freeze time. League selections run without pausing.
            if (!league) { previousScale = Time.timeScale; held = SkillPresetCombatHeld = true; Time.timeScale = 0f; }
            // Generated once outside the retry loop, so every retry sends the same request id.
            string requestId = ApiClient.NewRequestId();
            while (api.IsCurrentSession(session) && !ApiClient.SessionRevoked)
            {
                ApiResult<Newtonsoft.Json.Linq.JObject> response = null;
                yield return api.SelectSkillPreset(league, page, revision, requestId, result => response = result);
                if (!api.IsCurrentSession(session) || ApiClient.SessionRevoked) yield break;
                // A non-retriable failure does not retry; it falls through to the snapshot step so
                // local state matches the server's state.
                if (response == null || (!response.Ok && IsRetriableOnlineFailure(response)))
                {
                    // Real-time waits are needed because Time.timeScale may be zero here, and a
                    // scaled wait would never finish.
                    yield return new WaitForSecondsRealtime((float)recovery.NextRetryDelay());
                    continue;
                }
                ServerPlayerStateDto authoritativeState = null;
                // The authoritative state comes from the response's "state" object only on
                // success; a parse failure is logged and leaves it null, so the snapshot step
                // proceeds without one.
                if (response.Ok && response.Data?["state"] is Newtonsoft.Json.Linq.JObject state)
                    try { authoritativeState = state.ToObject<ServerPlayerStateDto>(); }
                    catch (Exception snapshotReadFailure) { UnityEngine.Debug.LogWarning($"[SkillPreset] State recovery: {snapshotReadFailure.Message}"); }
                var applied = false;
                yield return ApplyServerActionSnapshot(authoritativeState, value => applied = value, session);
                // While applying fails, it retries with a null state after each backoff delay,
                // until it succeeds or the session ends.
                while (!applied && api.IsCurrentSession(session) && !ApiClient.SessionRevoked)
                {
                    yield return new WaitForSecondsRealtime((float)recovery.NextRetryDelay());
                    yield return ApplyServerActionSnapshot(null, value => applied = value, session);
                }
                // Confirming authority ends the watchdog's loop, so the recovery popup is not
                // shown after this point.
                if (applied) recovery.ConfirmAuthority();
                // A failure message is shown only after state has been restored:
                // ACT_BOSS_CHANGE_BLOCKED gets its own text, and any other error code gets the
                // generic action-failed text.
                if (!response.Ok && applied)
                    Popup.Notification(SingletonObject<DataText>.Instance.GetText(
                        response.ErrorCode == "ACT_BOSS_CHANGE_BLOCKED" ? "TEXT_ACT_BOSS_CHANGE_BLOCKED" : "TEXT_CUBE_MSG_ACTION_FAILED"), 0, false);
                yield break;
            }
            } finally {
                if (watchdog != null) api.StopCoroutine(watchdog);
                if (ownedPopup != null && ServerStatePopup.Instance == ownedPopup) ServerStatePopup.Dismiss();
                // Time.timeScale is restored only if it is still zero, so a scale another system
                // set meanwhile is left alone; the pending flag is cleared last.
                if (held) { SkillPresetCombatHeld = false; if (Time.timeScale == 0f) Time.timeScale = previousScale; }
                SkillPresetSelectionPending = false;
            }
        }

        /// <summary>
        /// Polls every quarter second of real time until authority is confirmed or the session
        /// changes. When the recovery object says the delay is long enough and no ServerStatePopup
        /// exists yet, it shows one and hands the new instance to the caller.
        /// </summary>
        private IEnumerator watchSkillPresetRecovery(ClientSkillPresetRecovery recovery, long session, Action<ServerStatePopup> onOwnedPopup)
        {
            var api = ApiClient.Instance;
            while (!recovery.AuthorityConfirmed && api.IsCurrentSession(session) && !ApiClient.SessionRevoked)
            {
                if (recovery.ShouldShowRecovery(Time.realtimeSinceStartupAsDouble) && !ServerStatePopup.Instance)
                {
                    ServerStatePopup.Show();
                    onOwnedPopup(ServerStatePopup.Instance);
                }
                yield return new WaitForSecondsRealtime(0.25f);
            }
        }

        public static event AbilityChangedHandler AbilityChangedEvent;
        public static event HeroLevelChangedHandler HeroLevelChangedEvent;
        public static event EquipmentChangedHandler EquipmentChangedEvent;
        public static event EquipmentCountChangedHandler EquipmentCountChangedEvent;
        public static event EquipmentEnhancementChangedHandler EquipmentEnhancementChangedEvent;
        public static event ClassChangedHandler ClassChangedEvent;
        public static event HeroChangedHandler HeroChangedEvent;
        public static event HeroSkillLevelUpHandler HeroSkillLevelUpEvent;
        public static event RandomBoxStashChangedHandler RandomBoxStashChangedEvent;

        public static event System.Action<string, bool, bool> OnlineActionStateChanged;

        public static event System.Action InventoryChangedEvent;
        public static event System.Action RuneChangedEvent;
        public static event System.Action WarehouseChangedEvent;

        public static event HeroCollectedHandler HeroCollectedEvent;
        public static event EquipmentCollectedHandler EquipmentCollectedEvent;
        public static event SkillChangedHandler SkillChangedEvent;
        public static event SkillLevelUpHandler SkillLevelUpEvent;
        public static event PromotionChangedHandler PromotionChangedEvent;
        public static event EquipmentDrawHandler EquipmentDrawEvent;
        public static event PackageExpiredHandler PackageExpiredEvent;
        public static event LeaguePackageExpiredHandler LeaguePackageExpiredEvent;
        public static event ItemPurchaseHandler ItemPurchaseEvent;
        public static event AssistOptionChangedHandler AssistOptionChangedEvent;

        public static event HigherAssistOptionAcquisitionHandler HigherAssistOptionAcquisitionEvent;

        public static event BaguaChangedHandler BaguaChangedEvent;

        public static event HigherBaguaAcquisitionHandler HigherBaguaAcquisitionEvent;

        public static event NicknameChangedHandler NicknameChangedEvent;
        public static event SpecialReleaseHandler SpecialReleaseEvent;
        
        public static event AdsBuffChangedHandler AdsBuffChangedEvent;

        public static event AdsRewardChangedHandler AdsRewardChangedEvent;
        public static event DailyAchievementResetHandler DailyAchievementResetEvent;
        public static event MoneyAcquiredHandler MoneyAcquiredEvent;
        
        public static event MailChangeHandler MailChangedEvent;
        public static event ChatChangeHandler ChatChangedEvent;
        public static event TutorialCompletedHandler TutorialCompletedEvent;
        public static event TutorialAllClearHandler TutorialAllClearEvent;
        public static event DuelQuotaChangedHandler DuelQuotaChangedEvent;
        public static event RaidQuotaChangedHandler RaidQuotaChangedEvent;
        public static event PromotionQuotaChangedHandler PromotionQuotaChangedEvent;
        public static event GuildAttendanceRewardChangedHandler GuildAttendanceRewardChangedEvent;
        public static event TowerQuotaChangedHandler TowerQuotaChangedEvent;
        public static event CharacterTitleLevelChangedHandler CharacterTitleLevelChangedEvent;
        
        public static event AssistChangedHandler AssistChangedEvent;

        public static event SkillDeckChangedHandler SkillDeckChangedEvent;

        public static event SkillSlotChangedHandler SkillSlotChangedEvent;

        public static event DungeonQuotaChangedHandler DungeonQuotaChangedEvent;

        public static event DungeonResultHandler DungeonResultEvent;
        
        public static event DevilsWorldResultHandler DevilsWorldResultEvent;

        public static event EventDungeonQuotaChangedHandler EventDungeonQuotaChangedEvent;

        public static event DevilsWorldQuotaChangedHandler DevilsWorldQuotaChangedEvent;

        public static event CostumeChangedHandler CostumeChangedEvent;
        
        public static event VehicleChangedHandler VehicleChangedEvent;
        
        public static event PetChangedHandler PetChangedEvent;

        public static event EquippedPetChangedHandler EquippedPetChangedEvent;

        public static event ItemAcquisitionHandler ItemAcquisitionEvent;

        /// <summary>
        /// Does nothing for a null or empty list, and nothing when ItemAcquisitionEvent has no
        /// subscribers.
        /// </summary>
        public void ShowItemAcquisitionList(List<GameStruct.RewardData> rewards)
        {
            if (rewards == null || rewards.Count <= 0)
                return;

            ItemAcquisitionEvent?.Invoke(rewards);
        }
        
        public static event RingChangedHandler RingChangedEvent;
        public static event DevilAbilityChangedHandler DevilAbilityChangedEvent;
        
        public static event DimensionSwordChangedHandler DimensionSwordChangedEvent;

        public static event TutorialQuestShortCutHandler TutorialQuestShortCutEvent;

        public static event BattleResultHandler BattleResultEvent;

        public static event DefensiveBattleQuotaChangedHandler DefensiveBattleQuotaChangedEvent;

        public static event DefensiveBattleResultHandler DefensiveBattleResultEvent;

        public static event DimensionPlunderChangedHandler DimensionPlunderChangedEvent;

        public static event DimensionPlunderQuotaChangedHandler DimensionPlunderQuotaChangedEvent;

        public static event RouletteChangedHandler RouletteChangedEvent;

        public static event LeagueChangedHandler LeagueChangedEvent;
        
        public static event MonsterRaceChangedHandler MonsterRaceChangedEvent;

        public GameStruct.PropertyStorage Storage
        {
            get { return propStorage; }
        }
        public UserProperty UserProperty
        {
            get { return Storage.UserProp; }
        }
        
        public int MaxLeagueId
        {
            get { return Storage.UserProp.MaxLeagueId; }
        }
        
        public GameStruct.AbilityOption AbilityOpt
        {
            get { return abilityOption; }
        }
        public long UserNo
        {
            get { return this.UserProperty.UserNo; }
        }
        public string UserName
        {
            get { return this.UserProperty.UserName; }
        }
        public string UserId
        {
            get { return this.UserProperty.UserId; }
        }
        public bool ConnectSuccessReceived
        {
            get { return connectSuccessReceived; }
        }
        public ServerProperty ServerProp
        {
            get { return serverProp; }
        }
        public ServerMergerReservationProperty ServerMergerProp
        {
            get { return serverMergerProp; }
        }
        public List<DuelRankingUser> DuelTargetList
        {
            get { return duelTargetList; }
        }
        public OfflineRewardData OfflineRewardData
        {
            get { return offlineReward; }
        }
        #region Monster Race
        public MonsterRaceInfo MonsterRaceInfo
        {
            get { return _monsterRaceInfo; }
        }
        #endregion
        public int LotteryWinnings
        {
            get { return lotteryWinnings; }
        }
        public int PrevLotteryWinnings
        {
            get { return prevLotteryWinnings; }
        }
        public int PrevLotteryNumber
        {
            get { return prevLotteryNumber; }
        }
        public string LotteryWinner
        {
            get { return lotteryWinners; }
        }
        public int PrevLotteryWinnersCount
        {
            get { return prevLotteryWinnersCount; }
        }
        public TutorialQuestType CurrentTutorialQuestType
        {
            get { return _currentTutorialQuestType; }
        }

        public PlayInfoData PlayInfo
        {
            get { return playInfo; }
        }
        public List<Chat> ChatList => chatList;
        public List<Chat> GuildChatList => guildChatList;
        public List<Chat> WholeChatList => wholeChatList;
        /// <summary>
        /// Returns the live list rather than a copy, so callers see later changes; a chat type
        /// other than these three gives null.
        /// </summary>
        public List<Chat> GetChatList(ChatType chatType)
        {
            if (chatType == ChatType.NORMAL)
            {
                return chatList;
            }
            else if (chatType == ChatType.GUILD)
            {
                return guildChatList;
            }
            else if (chatType == ChatType.WHOLE)
            {
                return wholeChatList;
            }
            return null;
        }
        /// <summary>
        /// Only the list is cleared under _poolLock; the four chat notifications are refreshed
        /// afterwards outside the lock, whichever type was cleared, even for a type that matched no
        /// list.
        /// </summary>
        public void ClearChatList(ChatType chatType)
        {
            lock (_poolLock)
            {
                if (chatType == ChatType.NORMAL)
                {
                    chatList.Clear();
                }
                else if (chatType == ChatType.GUILD)
                {
                    guildChatList.Clear();
                }
                else if (chatType == ChatType.WHOLE)
                {
                    wholeChatList.Clear();
                }
            }
            
            SingletonObject<ContentsNotification>.Instance.UpdateNotification(NotificationType.NEW_CHATTING);
            SingletonObject<ContentsNotification>.Instance.UpdateNotification(NotificationType.NEW_SERVER_CHATTING);
            SingletonObject<ContentsNotification>.Instance.UpdateNotification(NotificationType.NEW_GUILD_CHATTING);
            SingletonObject<ContentsNotification>.Instance.UpdateNotification(NotificationType.NEW_WHOLE_CHATTING);
        }

        public bool AutoHeroSynthesis
        {
            get { return autoHeroSynthesis; }
            // Each assignment stores the value in DataGame's client data and saves it immediately.
            set
            {
                autoHeroSynthesis = value;
                SingletonObject<DataGame>.Instance.clientStoredData.AutoHeroSynthesis = autoHeroSynthesis;
                SingletonObject<DataGame>.Instance.SaveClientStoredData();
            }
        }

        public void ResetContentsLock()
        {
            assistOptionLocked = false;
            tattooOptionLocked = false;
            baguaOptionLocked = false;
        }

        protected override void PreInit()
        {

        }

        /// <summary>
        /// Unsubscribing before subscribing keeps a repeated Init from adding the handler twice. If
        /// the session was already revoked before Init ran, the handler is called at once, because
        /// the event will not fire again for it.
        /// </summary>
        protected override void Init()
        {
            commonData = SingletonObject<DataGame>.Instance.CommonData;
            ApiClient.SessionRevokedEvent -= onSessionRevokedByServer;
            ApiClient.SessionRevokedEvent += onSessionRevokedByServer;
            if (ApiClient.SessionRevoked)
                onSessionRevokedByServer();

            // RuneChestBonusProvider is static, so this assignment applies to every
            // PropertyStorage, not only the one created next.
            GameStruct.PropertyStorage.RuneChestBonusProvider = GetRuneChestBonus;
            propStorage = new GameStruct.PropertyStorage(true);
            propertySync = new PropertySync();
            propertySync.Init();

            drawHeros = new Dictionary<int, Dictionary<ItemGrade, List<CreatureData>>>();
            drawSkills = new Dictionary<int, Dictionary<ItemGrade, List<SkillData>>>();

            _monsterRaceInfo = new MonsterRaceInfo();
            _monsterRaceInfo.MonsterIdList = new List<int>();

            connectSuccessReceived = false;
            propertySyncInterval = 0.0f;
            playTimeUpdateInterval = 0.0f;
            checkNotificationInterval = 5.0f;

            lotteryWinnings = 0;
            prevLotteryWinnings = 0;
            prevLotteryNumber = 0;
            lotteryWinners = "";
            prevLotteryWinnersCount = 0;

            chatList = new List<Chat>();
            guildChatList = new List<Chat>();
            wholeChatList = new List<Chat>();
            duelTargetList = new List<DuelRankingUser>();

            serverProp = new ServerProperty();
            serverMergerProp = new ServerMergerReservationProperty();

            // Every total starts at zero and results gets an empty list, so after Init callers can
            // add to it without a null check.
            offlineReward = default(OfflineRewardData);
            offlineReward.OfflineTime = 0.0;
            offlineReward.MaxSingleOfflineTime = 0.0;
            offlineReward.Gold = 0.0;
            offlineReward.Exp = 0.0;
            offlineReward.results = new List<GameStruct.RewardData>();

            clientLogging = new Dictionary<ClientLoggingType, Dictionary<ClientLoggingSubType, ClientLoggingInfo>>();
            playInfo = new PlayInfoData();
            _currentTutorialQuestType = TutorialQuestType.NONE;

            // Guild buff changes now call updateAbilityOption for as long as this subscription
            // lasts.
            Guild.GuildBuffChangedEvent += updateAbilityOption;

            // Set last, after every container and counter above is ready.
            IsInitialized = true;
        }

        /// <summary>
        /// Detaches the session-revoked handler and stops the fingerprint popup coroutine if one is
        /// running, clearing its reference.
        /// </summary>
        protected override void Release()
        {
            ApiClient.SessionRevokedEvent -= onSessionRevokedByServer;
            if (_dataFingerprintPopupRoutine != null)
            {
                StopCoroutine(_dataFingerprintPopupRoutine);
                _dataFingerprintPopupRoutine = null;
            }
        }

        private int _leagueClearInFlightCount = 0;
        /// <summary>
        /// Its Current stage's Token is what the skill preset routine waits on before sending a
        /// request.
        /// </summary>
        private readonly LeagueStageSession _leagueStage = new LeagueStageSession();
        private bool _serverSelectionKnown;
        private int _serverSelectedStage;
        private int _serverSelectedDifficulty;
        private bool _selectionSubmitRunning;
        /// <summary>
        /// A selection submitted while _selectionSubmitRunning is true can be held here with the
        /// stage and difficulty in the two fields that follow.
        /// </summary>
        private bool _selectionSubmitPending;
        private int _pendingSelectedStage;
        private int _pendingSelectedDifficulty;

        private readonly Dictionary<CreatureType, double> _displayExpByType = new Dictionary<CreatureType, double>();
        private readonly Dictionary<CreatureType, double> _authoritativeDisplayExpByType = new Dictionary<CreatureType, double>();
        private readonly Dictionary<CreatureType, LeagueExpPreviewMember> _leagueExpPreviewMembers = new Dictionary<CreatureType, LeagueExpPreviewMember>();
        private bool _leagueExpPreviewActive;
        private int _leagueExpPreviewStage;
        private int _leagueExpPreviewDifficulty;
        private int _leagueExpPreviewPartyCount;
        private double _leagueExpPreviewRawTotal;
        private double _leagueGoldPreviewRawTotal;
        private long _leagueGoldPreviewWhole;
        private bool _leaguePreviewUsesKillCounts;
        private long _leaguePreviewNormalKills;
        private long _leaguePreviewStageBossKills;
        private long _leaguePreviewActBossKills;
        private int _leagueExpPreviewGeneration;
        /// <summary>
        /// Nullable, so "no settlement generation yet" is distinct from generation 0.
        /// </summary>
        private int? _leagueExpPreviewSettlementGeneration;
        private long _fieldKillGoldDisplayDelta;

        private int _refreshSeq = 0;

        private bool _layoutDirtyOnline;
        private bool _layoutSubmitRunning;
        private Coroutine _layoutSubmitCoroutine;
        private bool _layoutFlushImmediate;
        private string _lastCommittedLayoutJson;

        /// <summary>
        /// Layout changes wait this many seconds (1.5) before being submitted, unless
        /// _layoutFlushImmediate is set.
        /// </summary>
        private const float LAYOUT_SUBMIT_DEBOUNCE_SECONDS = 1.5f;

        private const int REFRESH_MAX_ATTEMPTS = 3;

        /// <summary>
        /// -1 means no refresh has happened yet, since Time.realtimeSinceStartup is never negative.
        /// </summary>
        private float _lastDlcOwnershipRefreshRealtime = -1f;
        private float _lastExplicitDlcRefreshRealtime = -1f;
        private bool _explicitDlcRefreshRunning;
        private bool _dlcOwnershipProbeRunning;
        /// <summary>
        /// 300 seconds, so routine ownership refreshes are at least five minutes apart; explicit
        /// refreshes need only 5 seconds between them.
        /// </summary>
        private const float DLC_OWNERSHIP_REFRESH_INTERVAL_SECONDS = 300f;
        private const float EXPLICIT_DLC_REFRESH_MIN_INTERVAL_SECONDS = 5f;

        /// <summary>
        /// Passed to drawWallet.TryApply as the state version the client last took from the server.
        /// </summary>
        private long _lastServerStateVersion;

        public GameStruct.AutomationConfigProperty AutomationConfig;
        public string AutomationConfirmedHash;
        /// <summary>
        /// Static, so fault counts keyed by event name are shared across instances and survive
        /// Init.
        /// </summary>
        private static readonly Dictionary<string, int> _snapshotEventFaults = new Dictionary<string, int>();
        /// <summary>
        /// Holds one pending request id per string key, for market requests.
        /// </summary>
        private readonly Dictionary<string, string> _pendingMarketReqId =
            new Dictionary<string, string>();
        private const int MARKET_MAX_ATTEMPTS = 4;
    }
}
