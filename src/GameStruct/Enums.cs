namespace GameStruct
{
    /// <summary>
    /// The data tables DataGame.readCommonData loads (one per Data/&lt;file&gt;), in its order. NULL asks LoadCommonData for
    /// every table; DataGame walks TEXT up to MAX and names the saved files data{(int)type}.
    /// </summary>
    public enum CommonDataType
    {
        NULL = 0,
        Player = NULL, // NetworkManager: reload all tables after a download
        TEXT = 1,
        TEXT_FIELD = 2,
        TEXT_HELP = 3,
        RULE_SERVER = 4,
        INSULT = 5,
        GROCERY = 6,
        RANDOM_BOX = 7,
        RANDOM_REWARD = 8,
        ACHIEVEMENT = 9,
        ACHIEVEMENT_EVENT = 10,
        CONTENT_QUOTA = 11,
        SHOP = 12,
        LEVEL = 13,
        LEVEL_STAT = 14,
        LEVEL_ABILITY = 15,
        PVP = 16,
        BATTLE_CONTENT = 17,
        GEAR = 18,
        GEAR_GRADE_PROFILE = 19,
        GEM = 20,
        AWAKEN_MATERIAL = 21,
        ENCHANT_AFFIX = 22,
        GEAR_OPTION = 23,
        RUNE = 24,
        RUNE_LEVEL = 25,
        CONSTELLATION = 26,
        MAP = 27,
        SKILL = 28,
        DUEL_RANKING_REWARD = 29,
        HELP = 30,
        BONUS_GAME_REWARD = 31,
        RAID_CHALLENGE_REWARD = 32,
        RAID_RANKING_REWARD = 33,
        GUILD_EMBLEM = 34,
        GUILD_LEVEL = 35,
        DIMENSION_TOWER = 36,
        GUILD_BUFF = 37,
        ASSIST_OPTION = 38,
        DUNGEON = 39,
        EVENT_DUNGEON = 40,
        CREATURE = 41,
        MONSTER_PARTY = 42,
        LEAGUE = 43,
        HERO_PASSIVE = 44,
        GEAR_COLLECTION = 45,
        PET = 46,
        RAID = 47,
        DEFENSIVE_BATTLE = 48,
        MILITARY_RANK = 49,
        DEVIL_ABILITY = 50,
        DEVIL_CHALLENGE_REWARD = 51,
        LEVEL_STAT_CALCULATION = 52,
        HERO_PASSIVE_ABILITY = 53,
        SKILL_INTEGRATION_LEVEL = 54,
        DUNGEON_REWARD = 55,
        SYSTEM_CHAT = 56,
        GEAR_COLLECTION_UPGRADE_ABILITY = 57,
        MONSTER_RACE = 58,
        DIMENSION_PLUNDER = 59,
        HERO_COLLECTION = 60,
        MAX = 61,
    }

    /// <summary>
    /// Languages. DataText keeps one text per value, so the 14 languages have distinct values; every other spelling is
    /// an alias (DataText: English..Thai; LanguageResolver: the two-letter codes; DataGame/ChangeLanguage: UPPER_CASE;
    /// HeroCollectionPopup: KR). None/Unknown (-1) is "not set / not detected" ((Language)(-1) in LanguageResolver).
    /// </summary>
    public enum Language
    {
        None = -1,
        Unknown = None,                 // ClientStoredData
        English = 0,
        en = English,
        ENGLISH = English,
        Korean = 1,
        kr = Korean,
        KOREAN = Korean,
        KR = Korean,
        Japanese = 2,
        jp = Japanese,
        JAPANESE = Japanese,
        ChineseSimplified = 3,
        sc = ChineseSimplified,
        ChineseTraditional = 4,
        tc = ChineseTraditional,
        Spanish = 5,
        es = Spanish,
        SPANISH_SPAIN = Spanish,
        SPANISH_LATIN_AMERICA = Spanish, // LanguageResolver maps Steam "latam" to es as well
        Portuguese = 6,
        pt = Portuguese,
        BRAZILIAN_PORTUGUESE = Portuguese,
        Turkish = 7,
        tr = Turkish,
        Russian = 8,
        ru = Russian,
        German = 9,
        de = German,
        GERMAN = German,
        French = 10,
        fr = French,
        FRENCH = French,
        Vietnamese = 11,
        vn = Vietnamese,
        Indonesian = 12,
        id = Indonesian,
        Thai = 13,
        th = Thai,
    }

    /// <summary>Badges shown by ContentsNotification. Player.BootAndQuests refreshes every value from BUFF_ADS_READY up to MAX.</summary>
    public enum NotificationType
    {
        BUFF_ADS_READY = 0,
        SHOP_ADS_READY = 1,
        EVENT_ADS_READY = 2,
        MAIL_REMAINED = 3,
        NEW_CHATTING = 4,
        NEW_GUILD_CHATTING = 5,
        NEW_SERVER_CHATTING = 6,
        NEW_WHOLE_CHATTING = 7,
        ACHIEVEMENT_DAILY_COMPLETED = 8,
        ACHIEVEMENT_REPEAT_COMPLETED = 9,
        ACHIEVEMENT_PERMANENT_COMPLETED = 10,
        ACHIEVEMENT_EVENT_COMPLETED = 11,
        ACHIEVEMENT_VIP_COMPLETED = 12,
        ACHIEVEMENT_PASS_COMPLETED = 13,
        ACHIEVEMENT_EVENT_PASS_COMPLETED = 14,
        DUEL_FREE_QUOTA_REMAINED = 15,
        RAID_FREE_QUOTA_REMAINED = 16,
        TOWER_FREE_QUOTA_REMAINED = 17,
        DUNGEON_FREE_QUOTA_REMAINED = 18,
        DEVILS_WORLD_FREE_QUOTA_REMAINED = 19,
        DEFENSIVE_BATTLE_FREE_QUOTA_REMAINED = 20,
        DIMENSION_PLUNDER_QUOTA_REMAINED = 21,
        DIMENSION_PLUNDER_CHALLENGE_QUOTA_REMAINED = 22,
        MONSTER_RACE_FREE_QUOTA_REMAINED = 23,
        FOLLOWER_CONTENT_REMAINING = 24,
        GUILD_ATTENDANCE_REWARD = 25,
        DUEL_RANKING_REWARD_EXIST = 26,
        RAID_RANKING_REWARD_EXIST = 27,
        HERO_PROMOTION_REWARD = 28,
        HERO_COLLECTION_REWARD = 29,
        GEAR_COLLECTION_REWARD = 30,
        EQUIPMENT_DRAW_HERO_REWARD = 31,
        EQUIPMENT_DRAW_WEAPON_REWARD = 32,
        EQUIPMENT_DRAW_SKILL_REWARD = 33,
        HERO_ENHANCEMENT_AVAILABLE = 34,
        MEDAL_PROMOTION_AVAILABLE = 35,
        ADVANCED_MEDAL_AVAILABLE = 36,
        MEDAL_LEVEL_EXPANSION = 37,
        ELIXIR_LEVEL_UP_AVAILABLE = 38,
        ELIXIR_LEVEL_EXPANSION = 39,
        ADVANCED_TATTOO_AVAILABLE = 40,
        TATTOO_PAGE_EXPANSION = 41,
        TRAINING_EXPANSION = 42,
        SKILL_SLOT_OPEN = 43,
        BAGUA_OPEN = 44,
        RING_COLLECTION_OPEN = 45,
        SPECIAL_RING_OPEN = 46,
        DIMENSION_SWORD_OPEN = 47,
        DAILY_FREE_PACKAGE = 48,
        EVENT_DAILY_FREE_PACKAGE = 49,
        MAX = 50,
    }

    /// <summary>Text keys passed to DataText.GetText; the name is the text alias.</summary>
    public enum TextType
    {
        TEXT_ACCOUNT_BLOCKED_BODY = 0,
        TEXT_ACCOUNT_BLOCKED_BODY_UNTIL = 1,
        TEXT_ACCOUNT_BLOCKED_TITLE = 2,
        TEXT_APP_CLOSE_TITLE = 3,
        TEXT_CANCEL = 4,
        TEXT_HOMEPAGE = 5,
        TEXT_NOTIFICATION_NOT_ENOUGH_GROCERY = 6,
        TEXT_NOTMATCH_VERSION_CONTENT_1 = 7,
        TEXT_NOTMATCH_VERSION_TITLE = 8,
        TEXT_OK = 9,
        TEXT_RETRY = 10,
        TEXT_SERVER_MAINTENANCE_GATE_BODY = 11,
        TEXT_SERVER_MAINTENANCE_GATE_TITLE = 12,
        TEXT_SESSION_REVOKED_BODY = 13,
        TEXT_SESSION_REVOKED_TITLE = 14,
        TEXT_TATTOO_ALL_SLOT_LOCKED = 15,
    }

    /// <summary>Quest (achievement data) ids advanced by DoQuest((int)QuestType.X); the achievement table must use these ids.</summary>
    public enum QuestType
    {
        AccumClearDugeon = 9001,
        AccumClearDugeon1_2 = 9002,
        AccumClearDugeon1_3 = 9003,
        AccumClearDugeon1_4 = 9004,
        AccumKarmaStone = 9005,
        MINING_DC_5CNT = 9006,
        MINING_GA_5CNT = 9007,
        MINING_JOB_OC_5CNT = 9008,
        MINING_MRC_5CNT = 9009,
        PC_HR_DB_5CNT = 9010,
        PC_HR_DC_5CNT = 9011,
        PC_HR_FA_5CNT = 9012,
        PC_HR_GA_5CNT = 9013,
        PC_PQ_DC_5CNT = 9014,
        PC_PQ_FA_5CNT = 9015,
        PC_PQ_GA_5CNT = 9016,
        PC_PQ_MAC_5CNT = 9017,
        PC_SR_MRC_5CNT = 9018,
        PC_UPGR = 9019,
        PET_EQUIP = 9020,
        WATCH_AD_ROULETTE = 9021,
    }

    /// <summary>
    /// Content quotas (ContentQuotaProperty / ContentQuotaData keys, with a sub type). Player.OfflineRewardAndResets refills every type from
    /// Battle up to MAX and spells them CamelCase; the content screens use UPPER_CASE names for the same quotas.
    /// </summary>
    public enum ContentQuotaType
    {
        NONE = 0,
        Battle = 1,
        Ads = 2,
        AdsReward = 3,
        EventAds = 4,
        Gift = 5,
        Independence = 6,
        NoIndependenceAds = 7,
        Duel = 8,
        DUEL = Duel,                                    // ContentsNotification
        Raid = 9,
        RAID = Raid,                                    // ContentsNotification, UIContentsRaid
        AttendanceReward = 10,
        GuildAttendance = AttendanceReward,             // GuildPopup, Player.RewardsAndBoxes
        GUILD_ATTENDANCE = AttendanceReward,            // ContentsNotification
        Tower = 11,
        TOWER = Tower,                                  // ContentsNotification, UIContentsTower
        Dungeon1 = 12,
        DUNGEON = Dungeon1,                             // ContentsNotification, DungeonDetailPopup, UIContentsDungeon
        DungeonFree = Dungeon1,                         // Player.RewardsAndBoxes
        DUNGEON_ENTRY = Dungeon1,                       // DungeonSweepPopup
        Dungeon2 = 13,
        DungeonSweep = Dungeon2,                        // Player.RewardsAndBoxes
        DUNGEON_SWEEP = Dungeon2,                       // DungeonSweepPopup
        Dungeon6 = 14,
        DevilsWorld = 15,
        DEVILS_WORLD = DevilsWorld,                     // UIContentsDevilsWorld
        DEVIL = DevilsWorld,                            // DevilsWorldDetailPopup
        DEVIL_WORLD_QUOTA = DevilsWorld,                // ContentsNotification
        DefensiveBattle = 16,
        DEFENSIVE_BATTLE = DefensiveBattle,             // ContentsNotification
        DimensionPlunder = 17,
        DIMENSION_PLUNDER = DimensionPlunder,           // ContentsNotification, UIContentsDimensionPlunder
        DIMENSIONPLUNDER_QUOTA_REMAINED = DimensionPlunder, // Player.HeroesAndLeagueResult
        MonsterRaceFree = 18,
        MONSTER_RACE = MonsterRaceFree,                 // ContentsNotification, UIContentsMonsterRace
        RouletteFree = 19,
        ROULETTE = RouletteFree,                        // RoulettePopup
        MINIGAME_ROULETTE = RouletteFree,               // UIWorld
        PromotionFree = 20,
        INSIGHT = PromotionFree,                        // UIGrowthPromotion
        DUEL_RANKING = 21,
        CARRYOVER_CHANCE = 22,
        EVENT_DUNGEON_ENTRY_COUNT = 23,
        EVENT_DUNGEON_PARTY = 24,
        DIMENSION_PLUNDER_RESOURCE = 25,
        MAX = 26,
    }

    /// <summary>Sub type of a content quota.</summary>
    public enum ContentQuotaKind
    {
        NORMAL = 1,
    }

    /// <summary>
    /// Parts of the account state that BinaryLog saves one file each and PropertySync sends. BinaryLog walks UserProp up
    /// to Max, PropertySync UserInformation up to End. UserProp is 0, so Player.SellAndCraft's
    /// "TYPE_BASIC_GEAR | TYPE_USER_PROPERTY" names the gear part (the user part is always sent).
    /// </summary>
    public enum PropertySyncType
    {
        UserProp = 0,
        UserInformation = UserProp,     // PropertySync
        USERPROP = UserProp,            // Player.CubeLevelsAndItemCells
        TYPE_USER_PROPERTY = UserProp,  // Player.SellAndCraft
        User = UserProp,                // Player.PacketHandling
        HeroStatus = 1,
        HeroCommon = HeroStatus,        // PropertySync
        Hero = HeroStatus,              // Player.PacketHandling
        HERO_STATUS = HeroStatus,       // Player.ItemsAndSkillPoints, Player.HeroesAndLeagueResult
        HeroAbility = 2,
        Item = 3,
        ContentQuota = 4,
        Achievement = 5,
        Skill = 6,
        Assist = 7,
        AssistOption = 8,
        ActionSkillDeck = 9,
        Dungeon = 10,
        Costume = 11,
        Pet = 12,
        Ring = 13,
        RingCollection = 14,
        Bagua = 15,
        DevilChallenge = 16,
        SpecialRing = 17,
        DimensionTower = 18,
        DimensionSword = 19,
        Ranking = 20,
        HeroPassive = 21,
        GearCollection = 22,
        DimensionPlunder = 23,
        HeroCollection = 24,
        Accessory = 25,
        GearInventory = 26,
        GEAR_INSTANCE = GearInventory,  // Player.CubeLevelsAndItemCells
        TYPE_BASIC_GEAR = GearInventory,// Player.SellAndCraft
        EQUIPMENT = GearInventory,      // Player.GearAndRunes, Player.CubeLevelsAndItemCells
        InventoryLayout = 27,
        LAYOUT = InventoryLayout,       // Player.LeagueExpAndLayout
        RuneNode = 28,
        StarLevel = 29,
        MonsterKillCount = 30,
        GearDiscovery = 31,
        Max = 32,
        End = Max,                      // PropertySync
        All = 33,                       // PropertySync: send every changed part
    }

    /// <summary>Achievement table types (AchievementData.Type).</summary>
    public enum AchievementType
    {
        NONE = 0,
        DAILY = 1,
        ACHIEVEMENT_DAILY = DAILY,          // AchievementPopup
        REPEAT = 2,
        Repeat = REPEAT,                    // Player.OfflineRewardAndResets
        ACHIEVEMENT_REPEAT = REPEAT,        // AchievementPopup
        PERMANENT = 3,
        ACHIEVEMENT_PERMANENT = PERMANENT,  // AchievementPopup
        EVENT = 4,
        EVENT_PASS = 5,
        BATTLE_PASS = 6,
        VIP_PASS = 7,
        PASS_LEVEL = 8,
        ACCUMULATED = 9,
        HERO = 10,
        PROMOTION = HERO,                   // Player.HeroesAndLeagueResult, UIGrowthPromotion (ContentsNotification: HERO_PROMOTION_REWARD)
        EQUIPMENT = 11,                     // ContentsNotification: GEAR_COLLECTION_REWARD
        IMMORTAL = 12,
        HERO_COLLECTION = IMMORTAL,         // Player.HeroesAndLeagueResult (ContentsNotification: HERO_COLLECTION_REWARD)
        EQUIPMENT_DRAW = 13,
        CHARACTERTITLE_LEVEL = 14,
        EVENT_STONE = 15,
        BEST_STAGE = 16,
        // Achievement ids of the draw counters: DRAW + (int)RandomBoxData.DrawType, DRAW_END exclusive.
        DRAW_START = 9100,
        DRAW = DRAW_START,
        DRAW_END = DRAW_START + 3,
    }

    /// <summary>Fixed achievement data ids the code names. The achievement table must use the same ids.</summary>
    public enum AchievementDataId
    {
        NONE = 0,
        TEST_ALAN_QUEST_TUTORIAL_FIRST = 701,
        BEGINNER_QUEST_FIRST = TEST_ALAN_QUEST_TUTORIAL_FIRST,  // Player.BootAndQuests
        TEST_ALAN_QUEST_TUTORIAL_LAST = 752,
        ID_752 = TEST_ALAN_QUEST_TUTORIAL_LAST,                 // UIWorld: the tutorial is over from here
        BEGINNER_QUEST_END = 753,                               // Player.BootAndQuests: one past the last beginner quest
        MONSTER_KILL = 9001,
        RANKING_RATING = 9002,
        ACHIEVEMENT_VIP_POINT = 9003,
        ACHIEVEMENT_34_34 = 9004,
    }

    /// <summary>Fixed achievement ids passed to CommonData.GetAchievementData.</summary>
    public enum ACHIEVEMENT_FIXED_ID
    {
        TUTORIAL_DONE = AchievementDataId.TEST_ALAN_QUEST_TUTORIAL_LAST,
    }

    /// <summary>AchievementProperty.Finished: 0 in progress, then completed, rewarded, or completed with no repeat left.</summary>
    public enum AchievementRewardType : byte
    {
        N_COMPLETED = 1,
        N_REWARDED = 2,
        N_COMPLETED_FINISHED = 3,
    }

    /// <summary>A reward row's state, cast from AchievementProperty.Finished (EventPopupQuest) or set by AchievementPopup.</summary>
    public enum REWARD_STATE
    {
        LOCKED = 0,
        IMPOSSIBLE = LOCKED,        // AchievementPopup
        READY = 1,
        CAN_RECEIVE = READY,        // AchievementPopup
        SUCCESS = 2,
        RECEIVED = SUCCESS,         // AchievementPopup
    }

    /// <summary>Play-time quest ids advanced by DoQuest((int)QUEST_TYPE.X).</summary>
    public enum QUEST_TYPE
    {
        PLAY_TIME = 9201,
        PLAY_TIME_EVENT = 9202,
        PLAY_TIME_EVENT_PACKAGE_S = 9203,
        PLAY_TIME_EVENT_PACKAGE_M = 9204,
        PLAY_TIME_EVENT_PACKAGE_L = 9205,
    }

    public enum TutorialQuestType
    {
        NONE = 0,
        HERO = 1,
        MY_INFO = 2,
        LEAGUE_SCORE = 3,
        PROMOTION = 4,
        WEAPON = 5,
        DUNGEON = 6,
        DUEL = 7,
        RAID = 8,
        DEFENSE = 9,
        ACHIEVEMENT = 10,
        CHATTING = 11,
    }

    /// <summary>
    /// Log categories sent with ClientLogging.Send (logType). Quota use ("UQ ...") is category 18 in every file that
    /// names it (UIContentsRaid and UIContentsTower pass 18 directly).
    /// </summary>
    public enum ClientLoggingType
    {
        OTHERS = 0,
        ACH = 10,                   // "AD ..." diamonds gained
        MON = 11,                   // "CD ..." diamonds spent
        CreatureDeal = MON,         // Player.Callbacks: "CD ..."
        GE_0CNT = 12,
        GE_1CNT = 13,
        QUO = 18,                   // "UQ ..."
        CONTENT_QUOTA = QUO,        // Player.DrawsAndShop: "UQ ..."
    }

    /// <summary>Sub types of ClientLoggingType.CreatureDeal (Player.Callbacks builds "CD, DH/DE/DS/DAF/DTT").</summary>
    public enum ClientLoggingSubType
    {
        CD_DH = 0,
        CD_DE = 1,
        CD_DS = 2,
        CD_DAF = 3,
        CD_DTT = 4,
    }

    public enum ClientLogType
    {
        ENTER_GAME = 1,             // "OR ..." offline reward on entering the game
    }

    public enum LogTypeClient
    {
        AD_DIA = ClientLoggingType.ACH,         // "AD ..."
        WASTE_QUOTA = ClientLoggingType.QUO,    // "UQ ..."
    }

    public enum LogClientCategory
    {
        USER_OP = ClientLoggingType.QUO,        // "UQ ..."
    }

    /// <summary>
    /// Chat channels. ChatManager and Player use UPPER_CASE, Player.PacketHandling (received chat) other names; the spellings
    /// of one channel are aliases.
    /// </summary>
    public enum ChatType
    {
        NORMAL = 0,
        Public = NORMAL,            // Player.PacketHandling
        GUILD = 1,
        Guild = GUILD,              // Player.PacketHandling
        WHOLE = 2,
        WholeServer = WHOLE,        // Player.PacketHandling
        ALL = WHOLE,                // Player.DrawsAndShop: system messages to every server
        SYSTEM = 3,
        System = SYSTEM,            // Player.PacketHandling
    }

    public enum SystemMsgType
    {
        COMMON = 0,
        NEW_CHARACTER = 1,
        NEW_SKILL = 2,
        CREATURE_RECRUIT = 3,
        MAGICTOWER_UPDATE = 4,
        MONSTER_EVOLUTION = 5,
    }

    /// <summary>UserProperty.BlockReason.</summary>
    public enum BlockReason
    {
        CHATTING_REPORT = 1,
    }

    public enum BlockReasonType
    {
        Kick = 1,
        PcChanging = 2,
    }

    /// <summary>GuildProperty.OpenType (ModifyGuildInfo casts it).</summary>
    public enum GuildOpenType
    {
        EXPOSE = 0,
        eOpenToAll = EXPOSE,                // GuildCreationPopup
        UNEXPOSE = 1,
        eOpenOnlyForMember = UNEXPOSE,      // GuildCreationPopup
    }

    /// <summary>GuildProperty.JoinType (ModifyGuildInfo casts it).</summary>
    public enum GuildJoinType
    {
        FREE = 0,
        eJoinFreely = FREE,                 // GuildCreationPopup
        APPROVAL = 1,
        eNeedApproval = APPROVAL,           // GuildCreationPopup
    }

    /// <summary>GuildMemberProperty.Grade (a byte); 0 is a plain member.</summary>
    public enum GuildMemberGrade : byte
    {
        Master = 1,
        SubMaster = 2,
    }

    public enum RaidType
    {
        PERSONAL = 0,
        Personal = PERSONAL,                // Player.RewardsAndBoxes
        GUILD = 1,
    }

    // LeagueArenaPresentation.TierIndex reads the first tier as value 2.
    public enum LeagueType
    {
        BRONZE = 2,
    }

    public enum LeagueRewardBandKind
    {
        RankRange = 0,
    }

    /// <summary>
    /// A league match result as the league API carries it (LeagueFinishCommand rejects undefined values).
    /// LeagueBattleRunner says Victory/Defeat, LeagueHistoryPopup Win/Loss.
    /// </summary>
    public enum LeagueMatchOutcome
    {
        Draw = 0,
        Victory = 1,
        Win = Victory,
        Defeat = 2,
        Loss = Defeat,
    }

    /// <summary>rule_server keys; CommonData looks them up by name.</summary>
    public enum RuleServerType
    {
        ENABLE_EVENT_ITEM_SHOP = 0,
        HERO_SYNTHESIS_AVAILABLE_COUNT = 1,
        ASSIST_OPTION_UNLOCK_CONDITION = 2,
    }

    public enum AssistOptionDefine
    {
        MAX_PAGE = 3,
    }

    /// <summary>Indexes into ClientStoredData.ReservedBoolValues that have a name (Battle sets [4] the same way).</summary>
    public enum ReservedBoolValues
    {
        LEAGUE_BATTLE_IS_END = 4,
    }

    /// <summary>
    /// Game log categories. LogPopup shows one toggle per value 0-14 (GameLogUI's order); GearObtain and ItemObtain
    /// (Player.RewardsAndBoxes) are the box-reward lines of GearAcquire and BoxOpen.
    /// </summary>
    public enum GameLogCategory
    {
        StageClear = 0,
        StageFail = 1,
        HeroLevelUp = 2,
        HeroDeath = 3,
        HeroRevive = 4,
        BoxAcquire = 5,
        BoxOpen = 6,
        ItemObtain = BoxOpen,
        GearAcquire = 7,
        GearObtain = GearAcquire,
        CubeSynthesis = 8,
        CubeSell = 9,
        CubeCraft = 10,
        CubeAwaken = 11,
        CubeEnchant = 12,
        CubeSocket = 13,
        CubeExtract = 14,
    }

    /// <summary>Key of PropertyStorage.DimensionSwordList (saved by BinaryLog).</summary>
    public enum DimensionSwordType
    {
    }

    /// <summary>Key of PropertyStorage.AccessoryList (saved by BinaryLog).</summary>
    public enum AccessoryType
    {
    }

    /// <summary>Old game-wide definitions that only hold enums.</summary>
    public static class GameDefine
    {
        /// <summary>
        /// Tutorial quest ids (AchievementDataId range 701-752) from which ContentsNotification shows the duel, raid and
        /// defense badges.
        /// </summary>
        public enum ExceptIgnoreTutorialId
        {
            DUEL = 730,
            RAID = 740,
            DEFENSE = 750,
        }

        /// <summary>Grocery grades are ItemGrades; UNKNOWN is the "no grade" value (see GroceryGrade).</summary>
        public static class GROCERY_GRADE
        {
            public const ItemGrade UNKNOWN = ItemGrade.NONE;
        }
    }

    /// <summary>Which grade setting the user just edited in the automation popup (AutomationGradeEditRules.Normalize).</summary>
    public enum AutomationGradeEdit
    {
        None = 0,
        Sell = 1,
        Synth = 2,
        SynthMax = 3,
    }
}
