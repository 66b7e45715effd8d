using System.Collections.Generic;

namespace GameStruct
{
    // Rows of the item tables (grocery, random_box, random_reward, gear, gem, awaken_material, enchant_affix,
    // gear_option, gear_grade_profile, shop, bonus_game_reward, help, system_chat).

    /// <summary>grocery: stackable items (materials, tickets, stones) looked up by id or by NameAlias; Grade NONE = no grade.</summary>
    public class GroceryData
    {
        public int Id;
        public string NameAlias = "";
        public string DescAlias = "";
        public string Icon = "";
        public ItemGrade Grade = ItemGrade.NONE;
        public ItemType ItemType;
        public long SellPrice;
    }

    /// <summary>random_box: a box that draws from the random_reward group RandomRewardGroup.</summary>
    public class RandomBoxData
    {
        public int Id;
        public string NameAlias = "";
        public string Icon = "";
        public DrawType DrawType;
        public List<int> GradeProbs = new List<int>();
        public int TotalGradeProb;
        public int RandomRewardGroup;
    }

    /// <summary>random_reward: one column of a reward group; Prob is its weight.</summary>
    public class RandomRewardData
    {
        public int Group;
        public int Id;
        public ItemType RewardType;
        public double ValueMin;
        public double ValueMax;
        public long Prob;
        public int GradeTier;
    }

    /// <summary>gear: an equipment template. Grade, slot and class are names (see CommonData.GradeIndexToString).</summary>
    public class GearItemData
    {
        public int Id;
        public string NameAlias = "";
        public string IconImg = "";
        public string Grade = "";
        public string SlotType = "";
        public string CreatureType = "";
        public int NativeLevel;
        public int ReqLevel;
        public string BaseStat = "";
        public double AttackSpeed;
        public List<string> OptionPool = new List<string>();
    }

    /// <summary>gear_grade_profile: what a gear of one slot, class and grade tier rolls.</summary>
    public class GearGradeProfileData
    {
        public string SlotType = "";
        public string CreatureType = "";
        public int GradeTier;
        public double BaseMin;
        public double BaseMax;
        public byte OptionCount;
        public int SocketCount;
        public int EnchantCount;
        public int AwakenCount;
    }

    /// <summary>gem: a socket stone with one stat per gear group.</summary>
    public class GemData
    {
        public int Id;
        public string NameAlias = "";
        public string IconImg = "";
        public string Grade = "";
        public int Tier;
        public string WeaponStat = "";
        public double WeaponMin;
        public double WeaponMax;
        public string ArmorStat = "";
        public double ArmorMin;
        public double ArmorMax;
        public string AccessoryStat = "";
        public double AccessoryMin;
        public double AccessoryMax;
    }

    /// <summary>awaken_material: an engraving material with two stats per gear group.</summary>
    public class AwakenMaterialData
    {
        public int Id;
        public string NameAlias = "";
        public string IconImg = "";
        public string Grade = "";
        public int Tier;
        public string WeaponStat1 = "";
        public string WeaponStat2 = "";
        public string ArmorStat1 = "";
        public string ArmorStat2 = "";
        public double ArmorStat1Weight = 1.0;
        public double ArmorStat2Weight = 1.0;
        public string AccessoryStat1 = "";
        public string AccessoryStat2 = "";
    }

    /// <summary>awaken_material stat ranges: the range of one stat at one tier (rows with Stat set).</summary>
    public class AwakenStatRangeData
    {
        public int Tier;
        public string Stat = "";
        public double Min;
        public double Max;
    }

    /// <summary>enchant_affix: a PREFIX or SUFFIX stat of a gear group; the value range is per scroll grade.</summary>
    public class EnchantAffixData
    {
        public int Id;
        public string Kind = "";
        public string Group = "";
        public string NameAlias = "";
        public string StatType = "";
        public double Weight = 1.0;
        public List<double> MinValues = new List<double>();
        public List<double> MaxValues = new List<double>();
    }

    /// <summary>gear_option: the roll range of an option stat at one grade.</summary>
    public class GearOptionData
    {
        public string Grade = "";
        public string Stat = "";
        public double Min;
        public double Max;
    }

    /// <summary>shop: a product of one shop.</summary>
    public class ShopData
    {
        public int DataId;
        public ShopType ShopType;
        public string NameAlias = "";
        public ItemType PriceType;
        public int PriceDataId;
        public int PriceValue;
        public RewardData Reward = new RewardData();
        public ContentQuotaType ContentQuotaType;
        public int ContentQuotaSubType;
    }

    /// <summary>bonus_game_reward: the roulette rewards of one league.</summary>
    public class BonusGameRewardData
    {
        public int LeagueId;
        public RewardData Reward = new RewardData();
    }

    /// <summary>help: one page of a help topic.</summary>
    public class HelpData
    {
        public string Contents = "";
        public string NameAlias = "";
        public string DescAlias = "";
        public ItemType IconImgType;
        public int IconImgDataId;
    }

    /// <summary>system_chat: the lowest item grade announced in chat for a message type and league.</summary>
    public class SystemChatData
    {
        public SystemMsgType SystemMsgType;
        public LeagueType League;
        public ItemGrade Grade;
    }
}
