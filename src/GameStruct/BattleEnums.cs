namespace GameStruct
{
    /// <summary>
    /// Creature types. 0 is none; 1-5 are the five hero classes (hero ids are (type - 1) * 100 + 1, class buttons map
    /// i to 1 + i, and loops walk first..last class), which each file names in its own dialect, so every class name
    /// is an alias of its slot; 6 (TOTAL) ends the class range. The player-side types up to FIELDBOSS count for the
    /// damage meter; monsters are spawned as MAX (ENEMY).
    /// </summary>
    public enum CreatureType
    {
        NONE = 0,
        None = NONE, // HeroCostumeFrame, Player.Inventory, Player.LoginAndLeagueClear
        _None_ = NONE, // TradeVesselPopup
        WARRIOR = 1,
        KNIGHT = WARRIOR, // HeroPopup, InventoryPopup, ItemTooltip, Player.LeagueExpAndLayout, StatusPopup: class buttons are 1 + i
        Warrior = WARRIOR, // Player.PacketHandling, BrateBex
        Knight = WARRIOR, // Player.LoginAndLeagueClear
        Hero = WARRIOR, // Player.Inventory
        Tank = WARRIOR, // HeroCostumeFrame
        Tanker = WARRIOR, // Player.RewardsAndBoxes
        TANK = WARRIOR, // ContentsNotification
        TANKER = WARRIOR, // PartyInfo
        HERO1 = WARRIOR, // Player.HeroesAndLeagueResult
        MAIN = WARRIOR, // Player.OnlineState
        DRUMMER = WARRIOR, // BattlePopupLayoutController
        HERO_SWORDMAN = WARRIOR, // BattleUnit
        SWORDSMAN = WARRIOR, // Battle, MonsterSpawner (1 = swordman)
        WARMACHINE = WARRIOR, // DataGame.IsHero
        GUARDIAN = WARRIOR, // EquipSkillPopup
        CT_Warrior = WARRIOR, // BrateBex
        UnitClass_Warrior = WARRIOR, // HeroSkillFrame
        Player_1 = WARRIOR, // BattleDamageMeter
        CHARACTER_1 = WARRIOR, // WorldMapPopup
        MELEE = WARRIOR, // WarehousePopup
        HERO = WARRIOR, // Skill, EquippedSkills: lowest hero type of the damage meter range
        Mage = 2,
        Archer = Mage, // Player.OfflineRewardAndResets, BrateBex
        THIEF = Mage, // BrateBex
        UnitClass_Archer = Mage, // HeroSkillFrame
        Priest = 3,
        WIZARD = Priest, // BrateBex
        UnitClass_Magician = Priest, // HeroSkillFrame
        Shaman = 4,
        Alchemist = Shaman, // Player.Inventory
        PRIEST = Shaman, // BrateBex
        UnitClass_Cleric = Shaman, // HeroSkillFrame
        MAGE = 5,
        ARCHER = MAGE, // Player.LeagueExpAndLayout (KNIGHT..ARCHER), BrateBex
        Doctor = MAGE, // Player.PacketHandling
        BeastMaster = MAGE, // Player.Inventory
        Berserker = MAGE, // BrateBex
        Assasin = MAGE, // Player.OfflineRewardAndResets, BrateBex
        Assassin = MAGE, // Player.RewardsAndBoxes
        Rogue = MAGE, // Player.LoginAndLeagueClear
        Speed = MAGE, // HeroCostumeFrame
        HEALER = MAGE, // PartyInfo
        EXECUTIONER = MAGE, // ContentsNotification
        HERO5 = MAGE, // Player.HeroesAndLeagueResult, Character
        SPIRIT = MAGE, // Player.OnlineState
        VOCALIST = MAGE, // BattlePopupLayoutController
        HERO_THIEF = MAGE, // BattleUnit
        ARCANIST = MAGE, // DataGame.IsHero
        SHARPSHOOTER = MAGE, // EquipSkillPopup
        CT_Bard = MAGE, // BrateBex
        UnitClass_Thief = MAGE, // HeroSkillFrame
        Player_Max = MAGE, // BattleDamageMeter
        TRANSCENDENCE = MAGE, // Player.ItemsAndSkillPoints
        TOTAL = 6,
        ASSIST1 = 7,
        ASSIST2 = 8,
        SUMMONER = 9,
        Player = SUMMONER, // BattlePlayer
        PC = SUMMONER, // EquipSkillPopup
        ROLE = SUMMONER, // Player.Callbacks
        MAGIC_MAGE = SUMMONER, // Player.DrawsAndShop
        PET_PARTNER = 10,
        PET_RANDOM = 11,
        HERO_MECHANIC = 12,
        FIELDBOSS = 13,
        BOSS = 14,
        ENEMY_BOSS = BOSS, // enemy
        RAID = 15,
        MAX = 16,
        ENEMY = MAX, // Skill, LeaguePlaybackStorage
        ENEMY_MINION = MAX, // enemy
    }

    public enum CreatureState
    {
        IDLE = 0,
        MOVE = 1,
        ATTACK = 2,
        CAST = 3,
        HAPPY = 4,
        APPEAR = 5,
        DEAD = 6,
    }

    public enum DamageType
    {
        NONE = 0,
        DAMAGE = 1,
        CRITICAL_DAMAGE = 2,
        SKILL = 3,
        HURT = 4,
        MISS = 5,
        BLOCK = 6,
    }

    /// <summary>A battle's result. Battle uses 0 for a draw ("both sides alive or both dead").</summary>
    public enum BattleResult
    {
        DRAW = 0,
        WIN = 1,
        VICTORY = WIN,          // BattleResultPopup
        Victory = WIN,          // LeagueBattleRunner
        LOSE = 2,
        DEFEAT = LOSE,          // BattleResultPopup
        Defeat = LOSE,          // LeagueBattleRunner
    }

    public enum BattleContentsType
    {
        NONE = 0,
        HUNTING_NORMAL = 1,
        HUNTING_BOSS = 2,
        DUNGEON = 3,
        RAID = 4,
        TOWER = 5,
        DEFENSIVE_BATTLE = 6,
        DEVILS_WORLD = 7,
        DIMENSION_PLUNDER = 8,
        EVENT_DUNGEON = 9,
        PROMOTION = 10,
        LEAGUE = 11,
        LEAGUE_USER = 12,
    }

    /// <summary>BattleContentsData.ContentsType. STAGE is the normal field stage (enemy, FieldBoss, the mod).</summary>
    public enum ContentsType
    {
        STAGE = 0,
        Stage = STAGE,          // BrateBex
        NORMAL = STAGE,         // FieldBoss
        LEADER = 1,
        ARMORED = 2,
        DUNGEON = 3,
        RAID = 4,
        TOWER = 5,
        DUEL = 6,
        DEVIL = 7,
        DIMENSION_PLUNDER = 8,
        EVENT_DUNGEON = 9,
        LEAGUE = 10,
        LEAGUE_USER = 11,
    }

    /// <summary>Battle sides; Battle indexes its per-side arrays with them and walks HERO..ENEMY.</summary>
    public enum PartyType
    {
        HERO = 0,
        Allies = HERO,          // BattlePlayer
        PLAYER = HERO,          // Pet
        ENEMY = 1,
    }

    /// <summary>
    /// Elements. LeagueStage sizes its weights by CHAOS + 1 and the mod walks 1..4, so NONE and the four elements are
    /// 0-4. The older display names (Popup, SkillDamageText) are aliases.
    /// </summary>
    public enum ElementType
    {
        NONE = 0,
        FIRE = 1,
        COLD = 2,
        WATER = COLD,           // Popup, SkillDamageText
        LIGHTNING = 3,
        WIND = LIGHTNING,       // SkillDamageText
        CHAOS = 4,
        DARK = CHAOS,           // Popup
        EARTH = CHAOS,          // SkillDamageText
    }

    public enum SkillActionType
    {
        ACTIVE = 0,
        PASSIVE = 1,
        Passive = PASSIVE,      // InventoryPopup
        BUFF = 2,
        DEBUFF = 3,
        DOT_DAMAGE = 4,
        REPEAT = 5,
        REPEAT_ONLY = 6,
        SHOOT = 7,
        AUTO = 8,
        END_CONTENTS = 9,
        OneTime = 10,
        CountDownReset = 11,
    }

    public enum SkillTarget
    {
        Enemy = 0,
        SELF = 1,
        MYSELF = SELF,          // BattleUnit
        Self = SELF,            // HeroSkillFrame
        ALL_ALLIES = 2,
        AllMember = ALL_ALLIES, // HeroSkillFrame
        Ally = ALL_ALLIES,      // BrateBex
        ALL_ENEMY = 3,
        AllEnemy = ALL_ENEMY,   // HeroSkillFrame
        RANDOM_ENEMY = 4,
        ALL_ENEMY_RAND = 5,
    }

    public enum SkillMoveType
    {
        ONE_DEST_POS = 0,
        DASH_TO_POS = 1,
        ROUND_FROM_OWNER = 2,
        BEFORE_SPAWN_POS = 3,
    }

    public enum SkillPos
    {
        FOOT = 0,
        HEAD = 1,
    }

    public enum SkillConcurrentType
    {
        NON_CONCURRENT = 1,             // 0 (unnamed) lets a skill run alongside others
    }

    /// <summary>Which relic rule applies to an encounter (BattleUnit.RelicEncounter, RelicRules).</summary>
    public enum RelicTarget
    {
        NONE = 0,
        STANCE_BOSS = 1,
        LEAGUE_ACT_BOSS = 2,
        LEAGUE_PLAYER_HERO = 3,
        LEAGUE_OPPONENT_ROSTER = 4,
    }
}
