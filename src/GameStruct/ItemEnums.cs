namespace GameStruct
{
    /// <summary>
    /// Item categories. The value is what inventory rows, rewards, mail attachments and server DTOs carry as an int
    /// (InventorySlotProperty.ItemType, OpenBoxGrantedItemDto.ItemType, VesselAssetDto.ItemType, ...).
    /// Inventory items are keyed by (type, id), so every spelling that names the same category is an alias of one
    /// value; the comment after each alias says which callers use it. Categories before ARTIFACT are the ones
    /// DataGame.IsVisibleItemType shows.
    /// </summary>
    public enum ItemType
    {
        NONE = 0,
        None = NONE,                    // HeroCostumeFrame, Player.RewardsAndBoxes
        NULL = NONE,                    // DataGame (lower bound of the visible range)
        ITEM_NULL = NONE,               // WarehousePopup: empty cell
        _NONE_ = NONE,                  // TradeVesselPopup

        GOLD = 1,
        Gold = GOLD,                    // Player.RewardsAndBoxes, OfflinewReward, ContentHubPopup
        Coin = GOLD,                    // CoinText: the gold coin icon
        MONEY = GOLD,                   // Player: MoneyAcquiredEvent
        WALLET_GOLD = GOLD,             // Player.OnlineState: MoneyAcquiredEvent
        ETC = GOLD,                     // ApiClient: gold gained by a stage clear

        DIAMOND = 2,
        Diamond = DIAMOND,              // Player.OfflineRewardAndResets, Player.RewardsAndBoxes, RoulettePopup
        CASH = DIAMOND,                 // Player.Callbacks

        EXP = 3,
        Exp = EXP,                      // Player.RewardsAndBoxes
        EXP_CONVERT = EXP,              // ItemTooltip: exp icon

        VIP = 4,
        VIP_POINT = VIP,                // Player.DrawsAndShop

        EQUIPMENT = 5,                  // the old equipment table ("equipment{id}", UI_Equipment atlas)
        EQUIP = EQUIPMENT,              // FieldBoss

        RANDOM_BOX = 6,
        RandomBox = RANDOM_BOX,         // Player.RewardsAndBoxes
        BOX = RANDOM_BOX,               // ApiClient, BrateBex (boxes granted by id)

        /// <summary>Stackable items of the grocery table (materials, tickets, stones, soul stones, coin chests).</summary>
        GROCERY = 7,
        Grocery = GROCERY,              // Player.RewardsAndBoxes, Player.Inventory
        GROCETY = GROCERY,              // DungeonSweepPopup, EventItemPopup, EventPopup
        GROCERY_ITEM = GROCERY,         // ItemTooltip
        ITEM_MATERIAL = GROCERY,        // WarehousePopup
        MATERIAL = GROCERY,             // UIWorld
        ITEM = GROCERY,                 // Player.HeroesAndLeagueResult, Player.DrawsAndShop, DropItemInfo, UIWorld
        Item = GROCERY,                 // RoulettePopup
        CraftMaterial = GROCERY,        // Player.SellAndCraft, BrateBex (craft ores, soul stones and coin chests are grocery ids)
        NormalItem = GROCERY,           // AutomationMode
        COIN = GROCERY,                 // Player.ItemsAndSkillPoints: coin chest 601 and act boss entry items (grocery ids); Battle
        COIN_CHEST = GROCERY,           // ApiClient: coin chest 601
        HERO_SOUL = GROCERY,            // Player.ItemsAndSkillPoints: soul stone preparation items
        PK_GROCERY = GROCERY,           // Player.BootAndQuests: shop price paid in a grocery item
        STONE = GROCERY,                // EventDungeonPopup, EventPopupExchange
        FOOD = GROCERY,                 // ItemInfoWidget
        POTION = GROCERY,               // Player.Callbacks
        KEY_RESOURCE = GROCERY,         // Player.CubeLevelsAndItemCells

        GEAR = 8,
        Gear = GEAR,                    // Player.RewardsAndBoxes, ItemTooltipTrigger, TradeVesselPopup
        GEAR_ITEM = GEAR,               // ItemTooltip
        ITEM_EQUIP = GEAR,              // WarehousePopup
        EquipItem = GEAR,               // ItemDropInfo
        EQUIPMENT_GEAR = GEAR,          // Player.HeroesAndLeagueResult
        MasterGear = GEAR,              // ContentHubPopup

        GEM = 9,
        Gem = GEM,                      // Player.Inventory, Player.SellAndCraft, BrateBex
        GEM_ITEM = GEM,                 // ItemTooltip
        ITEM_GEM = GEM,                 // WarehousePopup
        CryotearCrystal = GEM,          // AutomationMode
        RED_CRYSTAL = GEM,              // WorldMapResistanceGuide

        AWAKEN_MATERIAL = 10,
        AwakenMaterial = AWAKEN_MATERIAL,           // Player.Inventory, Player.SellAndCraft, AutomationMode
        AWAKENING_MATERIAL_ITEM = AWAKEN_MATERIAL,  // ItemTooltip
        ITEM_AWAKEN_MATERIAL = AWAKEN_MATERIAL,     // WarehousePopup
        EngraveMaterial = AWAKEN_MATERIAL,          // BrateBex
        STAMP_MATERIAL = AWAKEN_MATERIAL,           // BattleLootBurst
        AWAKEN_SCROLL = AWAKEN_MATERIAL,            // WorldMapResistanceGuide

        /// <summary>Enchant scrolls (ids 1-8 prefix, 11-18 suffix).</summary>
        ENCHANT_AFFIX_SCROLL = 11,
        SCROLL = ENCHANT_AFFIX_SCROLL,              // BattleLootBurst, BrateBex
        Scroll = ENCHANT_AFFIX_SCROLL,              // Player.SellAndCraft
        ITEM_SCROLL = ENCHANT_AFFIX_SCROLL,         // WarehousePopup
        ENCHANT_SCROLL_ITEM = ENCHANT_AFFIX_SCROLL, // ItemTooltip
        GEAR_ENCHANT_SCROLL = ENCHANT_AFFIX_SCROLL, // BrateBex
        EnchantStone = ENCHANT_AFFIX_SCROLL,        // BrateBex
        ThousandTricksScroll = ENCHANT_AFFIX_SCROLL,// AutomationMode
        GEM_FUSION_SCROLL = ENCHANT_AFFIX_SCROLL,   // InventoryPopup
        RANDOM_ENCHANT_SCROLL = ENCHANT_AFFIX_SCROLL, // WorldMapResistanceGuide
        RANDOM_REWARD_BOX = RANDOM_BOX,             // WorldMapResistanceGuide
        EXTRACT = ENCHANT_AFFIX_SCROLL,             // Player.ItemsAndSkillPoints: scroll preparation items

        BUNDLE_BOX = 12,
        CREATURE = 13,
        HERO = CREATURE,                // Player.DrawsAndShop
        COSTUME = 14,
        VEHICLE = 15,
        Pet = 16,
        Wing = 17,
        WingBox = 18,
        WeatherQuest0 = 19,
        UserInfoCustom = 20,
        KillCountPerMin = 21,
        HuntingLog = 22,
        MasteryExp = 23,
        HERO_EXP = 24,                  // Player.HeroesAndLeagueResult: exp already shared among heroes, shown as a reward line
        Material = 25,                  // MailPopup: material chest attachments
        PrizeReward = 26,               // MailPopup: prize chest attachments
        ABNORMAL_ITEM = 27,
        EVENT_QUEST = 28,
        DISPOSABLE_BOX = 29,
        ARTIFACT_PIECE = 30,

        ARTIFACT = 31,
        TRAJECTORY = 32,
        ATTACK_TYPE = 33,
    }

    /// <summary>
    /// Item grades: four steps per class (GetItemClass = grade / 4), class order NORMAL, BLUE, RED, PURPLE, GOLD,
    /// TOPAZ, RAINBOW, GODS. NONE (-1) is the "no grade" value grocery rows use.
    /// </summary>
    public enum ItemGrade
    {
        NONE = -1,
        NORMAL_NORMAL_0 = 0,
        COMMON = NORMAL_NORMAL_0,       // Player.DrawsAndShop
        GRADE1 = NORMAL_NORMAL_0,       // Player.BootAndQuests: first grade of a weighted roll
        NORMAL_NORMAL_1,
        NORMAL_NORMAL_2,
        NORMAL_NORMAL_3,
        BLUE_NORMAL_0,
        BLUE_NORMAL_1,
        BLUE_NORMAL_2,
        BLUE_NORMAL_3,
        RED_NORMAL_0,
        RED_NORMAL_1,
        RED_NORMAL_2,
        RED_NORMAL_3,
        PURPLE_NORMAL_0,
        PURPLE_NORMAL_1,
        PURPLE_NORMAL_2,
        PURPLE_NORMAL_3,
        GOLD_NORMAL_0,
        GOLD_NORMAL_1,
        GOLD_NORMAL_2,
        GOLD_NORMAL_3,
        TOPAZ_NORMAL_0,
        TOPAZ_NORMAL_1,
        TOPAZ_NORMAL_2,
        TOPAZ_NORMAL_3,
        RAINBOW_NORMAL_0,
        RAINBOW_NORMAL_1,
        RAINBOW_NORMAL_2,
        RAINBOW_NORMAL_3,
        GODS_NORMAL_0,
        GODS_NORMAL_1,
        GODS_NORMAL_2,
        GODS_NORMAL_3,
        NIHILITY,                       // Player.DrawsAndShop: the grade above GODS
    }

    /// <summary>Item classes (ItemGrade / 4), in grade order.</summary>
    public enum ItemClass
    {
        NORMAL = 0,
        COMMON_0 = NORMAL,              // Player.BootAndQuests (assist option grade table index)
        BLUE = 1,
        RED = 2,
        PURPLE = 3,
        HERO_0 = PURPLE,                // Player.BootAndQuests: from here a draw counts as a higher class
        GOLD = 4,
        LEGEND = GOLD,                  // AssistOptionPopup: titled in yellow
        TOPAZ = 5,
        RAINBOW = 6,
        GODS = 7,
    }

    /// <summary>
    /// GroceryData.Grade is an ItemGrade. InventoryPopup names its "no grade" value GroceryGrade.NONE, WarehousePopup
    /// ItemRare.OUT and BattleLootBurst GameDefine.GROCERY_GRADE.UNKNOWN; all are ItemGrade.NONE.
    /// </summary>
    public static class GroceryGrade
    {
        public const ItemGrade NONE = ItemGrade.NONE;
    }

    public enum ItemLockType : byte
    {
        NONE = 0,
        LOCKED = 1,
    }

    /// <summary>WarehousePopup names the "no grade" value of a grocery row ItemRare.OUT (ItemGrade.NONE).</summary>
    public static class ItemRare
    {
        public const ItemGrade OUT = ItemGrade.NONE;
    }

    public enum EquipmentType
    {
        GEAR = 0,
        TYPE_GEAR = GEAR,               // Player.SellAndCraft
        PICKAXE = 1,
    }

    /// <summary>What an inventory layout cell holds (InventorySlotProperty.Kind): 0 a gear, 1 an item stack, as
    /// InventoryPopup, WarehousePopup, Player.Callbacks and AutomationMode write and read it.</summary>
    public enum InventoryItemKind
    {
        GEAR = 0,
        ITEM = 1,
    }

    /// <summary>The same cell kinds as InventoryItemKind, as Player.Inventory spells them.</summary>
    public enum InventoryEntryKind
    {
        Gear = InventoryItemKind.GEAR,
        Item = InventoryItemKind.ITEM,
    }

    public enum CostumeType
    {
        COSTUME = 0,
        WEAPON = 1,
        VEHICLE = 2,
        MELEE = 3,
        RANGED = 4,
    }

    public enum DrawType
    {
        CHARACTER = 0,
        MAGE = 1,
        Pick = 2,
    }

    public enum ShopType
    {
        SHOP = 0,
        GOODS = 1,
        GROCERY = 2,
        EVENT = 3,
        PET = 4,
        HERO_DRAW = 5,
        Skill = 6,
        RANDOM_REWARD = 7,
        ASSIST_OPTION = 8,
        ENHANCEMENT_STONE = 9,
    }

    public enum MarketType
    {
        GOOGLE_PLAY = 0,
        GooglePlay = GOOGLE_PLAY,       // SendPacket
        APPLE_STORE = 1,
        STEAM = 2,
    }

    public enum PetEquipState
    {
        OWNED = 0,
    }

    /// <summary>Result of Player.EnchantGear; NONE means nothing was applied.</summary>
    public enum GearApplyEnchantResult
    {
        NONE = 0,
        APPLIED = 1,
        SUBMITTED = 2, // sent online; the server decides
        FAILED_PRESERVED = 3,
        FAILED_DESTROYED = 4,
    }
}
