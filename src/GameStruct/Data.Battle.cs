using System.Collections.Generic;

namespace GameStruct
{
    // Rows of the battle tables (creature, skill, monster_party, map, league, battle_contents, levels).
    // Each public field is one child element of an <item> in Assets/Data/<table>.xml.

    /// <summary>An item, currency or reward entry: what, which id, how many.</summary>
    public class RewardData
    {
        public ItemType ItemType;
        public int DataId;
        public double Value;
        public int GearGradeTier;
    }

    /// <summary>creature: heroes, monsters and bosses.</summary>
    public class CreatureData
    {
        public int Id;
        public CreatureType Type;
        public ItemGrade Grade;
        public string NameAlias = "";
        public string DescAlias = "";
        public string OrganizationAlias = "";
        public string IconImg = "";
        public string Prefab = "";
        public BattleParameter BattleParameter;
        public int ActiveSkillId;
        public int Cost;

        /// <summary>Rough combat power of the base stats: offence plus one tenth of the hit points.</summary>
        public double GetBasePower()
        {
            return BattleParameter.Damage + BattleParameter.Hp * 0.1;
        }
    }

    /// <summary>skill: one level band of a skill group owned by the creatures CreatureStartId..CreatureEndId.</summary>
    public class SkillData
    {
        public int Id;
        public int GroupId;
        public CreatureType CreatureType;
        public int CreatureStartId;
        public int CreatureEndId;
        public ItemGrade Grade;
        public string NameAlias = "";
        public string DescAlias = "";
        public string IconImg = "";
        public int MaxLevel = 1;
        public SkillActionType ActionType;
        public SkillConcurrentType ConcurrentType;
        public SkillTarget Target;
        public int TargetCount = 1;
        public float TargetRange;
        public float SkillRange;
        public bool TargetAttach;
        public bool CollisionCheck;
        public SkillPos Pos;
        public SkillMoveType MoveType;
        public float MoveDistance;
        public float Cooltime;
        public float Duration;
        public float HitTime;
        public int ExecCount = 1;
        public int Prob = 100;
        public int StatusProb;
        public int KnockbackProb;
        public float KnockbackDistance;
        public ElementType Element;
        public List<SkillEffectType> EffectList = new List<SkillEffectType>();
        public List<double> BaseValues = new List<double>();
        public List<double> LevelUpValues = new List<double>();
        public int SpawnCount = 1;
        public float SpawnOffsetX;
        public float SpawnOffsetY;
        public float SpawnIntervalX;
        public float SpawnIntervalY;
        public float EndOffsetX;
        public float EndOffsetY;
        public float EndIntervalX;
        public float EndIntervalY;
        public string PrefabName = "";
        public string HitPrefabName = "";
        public bool PrefabInversion;
        public float BossBottom;
        public int HitSkillId;
        public string SoundAlias = "";

        /// <summary>A level kept inside 1..MaxLevel.</summary>
        public int ClampLevel(int level)
        {
            int max = MaxLevel < 1 ? 1 : MaxLevel;
            if (level < 1) return 1;
            return level > max ? max : level;
        }
    }

    /// <summary>monster_party: the creatures of one wave (100+stage) or boss fight (1000+stage).</summary>
    public class MonsterPartyData
    {
        public int Id;
        public string NameAlias = "";
        public List<int> MonsterList = new List<int>();
    }

    /// <summary>map: the battle background of a stage or content.</summary>
    public class MapData
    {
        public int Id;
        public string NameAlias = "";
        public string PrefabName = "";
        public string BgmAddress = "";
        public string SimpleAtlasName = "";
        public string SimpleMapImage = "";
    }

    /// <summary>league: one rating band of the league ladder.</summary>
    public class LeagueData
    {
        public int DataId;
        public int SubId;
        public LeagueType League;
        public string NameAlias = "";
        public string IconImg = "";
        public int StartingRating;
        public int EndRating;
        public int StartPartyId;
        public int EndPartyId;
        public int MapId;
        public List<int> SummonerSkillIdList = new List<int>();
        public int SummonerSkillProb;
        public short SummonerSkillLevel;
    }

    /// <summary>battle_contents: one stage of one difficulty ((difficulty-1)*40 + stage).</summary>
    public class BattleContentsData
    {
        public int Id;
        public ContentsType ContentsType;
        public BattleParameter BattleParam;
        public double Gold;
        public double Exp;
        public int RandomBoxId;
        public int BossNo;
        public int BossRank;
        public int BossSum;
        public string BossNameAlias = "";
    }

    /// <summary>Boss reward scales an enemy applies to its stage rewards.</summary>
    public class BattleStageParameterData
    {
        public double BossExpScale = 1.0;
        public double BossGoldScale = 1.0;
    }

    /// <summary>level_exp: the experience a hero needs for one level.</summary>
    public class LevelExpData
    {
        public ItemGrade Grade;
        public int Level;
        public double RequireExp;
        public double TotalExp;
    }

    /// <summary>level_stat: base and per-level attack/hp of a hero class and grade.</summary>
    public class LevelStatData
    {
        public CreatureType Type;
        public ItemGrade Grade;
        public StatType StatType;
        public double BaseValue;
        public double LevelUpValue;
    }

    /// <summary>level_stat_calculation: the multiplier a transcendence level applies to level stats.</summary>
    public class LevelStatCalculationData
    {
        public int TranscendenceLevel;
        public double Multiplier = 1.0;
    }

    /// <summary>level_ability: a gold-bought ability of a hero class.</summary>
    public class LevelAbilityData
    {
        public CreatureType CreatureType;
        public AbilityType AbilityType;
        public int MaxLevel;
        public double BaseCost;
        public double LevelUpCost;
    }

    /// <summary>skill_integration_level: cooltime reduction reached at a total skill level.</summary>
    public class SkillIntegrationLevelData
    {
        public int TotalLevel;
        public double CooltimeReduction;
    }
}
