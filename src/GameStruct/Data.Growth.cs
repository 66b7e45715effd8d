using System;
using System.Collections.Generic;

namespace GameStruct
{
    // Rows of the growth tables (achievement, content_quota, rune, rune_level, constellation, pet, hero_collection,
    // gear_collection, hero_passive, hero_passive_ability, assist_option, guild_*), plus the account-side
    // OfflineRewardData, VehicleData and CostumeData records.

    /// <summary>achievement / achievement_event: one step (SubId) of an achievement line (Id).</summary>
    public class AchievementData
    {
        public int Id;
        public int SubId;
        public AchievementType Type;
        public string NameAlias = "";
        public int RepeatCount;
        public RewardData Reward = new RewardData();
    }

    /// <summary>content_quota: how many entries of a content refill, and every how many hours.</summary>
    public class ContentQuotaData
    {
        public ContentQuotaType Type;
        public byte SubType;
        public int ChargingValue;
        public int ChargingHour;
    }

    /// <summary>rune: a node of the rune tree.</summary>
    public class RuneNodeData
    {
        public int Id;
        public string NameAlias = "";
        public RuneEffectType Effect;
        public int MaxLevel;
        public int Parent;
        public int PrereqLevel;
        public string Cluster = "";
    }

    /// <summary>rune_level: the cost and value of one level of a rune.</summary>
    public class RuneLevelData
    {
        public int RuneId;
        public int Level;
        public int Cost;
        public double Value;
    }

    /// <summary>constellation: a star chart and its keystone.</summary>
    public class ConstellationData
    {
        public int Id;
        public string NameAlias = "";
        public int BaseCost;
        public int CostStep;
        public double Keystone33;
        public double Keystone66;
        public double Keystone100;
        public RuneEffectType KeystoneEffect;
        public int RevealDifficulty;
        public int RevealStage;
        public List<StarNodeData> Stars = new List<StarNodeData>();
    }

    /// <summary>constellation star: one star of a chart (child element Stars/item of a constellation row).</summary>
    public class StarNodeData
    {
        public int Id;
        public int ConstellationId;
        public RuneEffectType Effect;
        public int MaxLevel;
        public double ValuePerLevel;
    }

    /// <summary>pet: a companion and what it gives.</summary>
    public class PetData
    {
        public int Id;
        public string NameAlias = "";
        public string IconImg = "";
        public string Prefab = "";
        public bool SupporterDlc;
        public int UnlockMonsterId;
        public int UnlockKillCount;
        public long CostGold;
        public int CostGroceryId;
        public int BaseCost;
        public int LevelUpCost;
        public int MaxLevel;
        public AbilityInfo EquipAbilityInfo = new AbilityInfo();
        public double EquipLevelUpValue;
        public RuneEffectType BonusEffect1;
        public double BonusValue1;
        public RuneEffectType BonusEffect2;
        public double BonusValue2;
        public RuneEffectType BonusEffect3;
        public double BonusValue3;
    }

    /// <summary>hero_collection: a set of heroes whose owned count raises an ability.</summary>
    public class HeroCollectionData
    {
        public int Id;
        public string NameAlias = "";
        public List<int> HeroIdList = new List<int>();
        public AbilityType AbilityType;
        public List<double> AbilityValueList = new List<double>();
    }

    /// <summary>gear_collection: a costume set of gear pieces.</summary>
    public class GearCollectionData
    {
        public int Id;
        public string Grade = "";
        public List<int> EquipmentIdList = new List<int>();
        public AbilityType AbilityType;
        public List<double> AbilityValueList = new List<double>();
        public double BaseCost;
        public double LevelUpCost;
    }

    /// <summary>hero_passive: the passive PassiveId of a hero.</summary>
    public class HeroPassiveData
    {
        public int CreatureId;
        public int PassiveId;
        public int WholeClass;
        public AbilityType AbilityType;
        public double AbilityValue;
    }

    /// <summary>The per-level values of a passive ability.</summary>
    public class HeroPassiveInfo
    {
        public List<double> ValueList = new List<double>();
    }

    /// <summary>hero_passive_ability: the level values of an ability for a hero class group.</summary>
    public class HeroPassiveAbilityData
    {
        public int WholeClass;
        public AbilityType AbilityType;
        public HeroPassiveInfo PassiveInfo = new HeroPassiveInfo();
    }

    /// <summary>assist_option: an assist option and its value per grade.</summary>
    public class AssistOptionData
    {
        public int Id;
        public AbilityType AbilityType;
        public List<int> GradeValueList = new List<int>();
    }

    /// <summary>guild_emblem: a guild mark.</summary>
    public class GuildEmblemData
    {
        public int DataId;
        public string IconName = "";
    }

    /// <summary>guild_level: the member cap of a guild level.</summary>
    public class GuildLevelData
    {
        public int Level;
        public int MaxMember;
    }

    /// <summary>guild_buff: a buff a guild can buy.</summary>
    public class GuildBuffData
    {
        public int Id;
        public AbilityType BuffAbility;
        public double BuffValue;
        public long DiamondCost;
        public long GuildPointCost;
    }

    /// <summary>A vehicle entry (no table ships one).</summary>
    public class VehicleData
    {
        public int Id;
        public string NameAlias = "";
        public string IconImg = "";
        public AbilityInfo EquipAbilityInfo = new AbilityInfo();
        public AbilityInfo HoldingAbilityInfo = new AbilityInfo();
    }

    /// <summary>A costume entry (no table ships one).</summary>
    public class CostumeData
    {
        public int Id;
        public string NameAlias = "";
        public string IconImg = "";
        public List<AbilityInfo> AbilityList = new List<AbilityInfo>();
    }

    /// <summary>What the player earned while away (built from the server answer or the local save).</summary>
    public struct OfflineRewardData
    {
        public OfflineRewardData()
        {
        }

        public double Gold;
        public double Exp;
        public long MasteryExp;
        public TordeTec.LeagueDefenseSummaryDto LeagueDefense;
        public double OfflineTime;
        public double MaxSingleOfflineTime;
        public double KillCountPerMin;
        public DateTime LastLogin;
        public List<OfflineHeroExpInfo> HeroExp = new List<OfflineHeroExpInfo>();
        public List<RewardData> results = new List<RewardData>();
    }
}
