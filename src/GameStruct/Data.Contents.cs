using System.Collections.Generic;

namespace GameStruct
{
    // Rows of the content tables (dungeon, dungeon_reward, event_dungeon, raid, raid_*_reward, dimension_tower,
    // defensive_battle, dimension_plunder, military_rank, devil_ability, devil_challenge_reward, monster_race).

    /// <summary>dungeon: a dungeon region; its battles are BattleStartId, BattleStartId+1, ...</summary>
    public class DungeonData
    {
        public int RegionId;
        public string NameAlias = "";
        public int BossId;
        public string BossImg = "";
        public int MapId;
        public int BattleStartId;
        public int MaxStage = 1;
        public string ConstraintsDesc = "";
        public CreatureType HeroRestriction;
    }

    /// <summary>dungeon_reward: the clear reward of one stage of a dungeon.</summary>
    public class DungeonRewardData
    {
        public int DungeonId;
        public int Stage;
        public RewardData Reward = new RewardData();
    }

    /// <summary>event_dungeon: an event dungeon and its entry price.</summary>
    public class EventDungeonData
    {
        public int Id;
        public int BattleId;
        public string NameAlias = "";
        public string SimpleNameAlias = "";
        public string DescAlias = "";
        public string HowToPlayAlias = "";
        public string IconImg = "";
        public string FrameImg = "";
        public ItemType PriceType;
        public int PriceDataId;
        public int PriceValue;
        public int RandomBoxId;
    }

    /// <summary>raid: a raid boss; its battles are BattleStartId..BattleStartId+MaxStage-1.</summary>
    public class RaidData
    {
        public int Id;
        public int BattleStartId;
        public int BossId;
        public int MapId;
        public int MaxStage;
    }

    /// <summary>raid_challenge_reward: the reward for reaching a damage total.</summary>
    public class RaidChallengeRewardData
    {
        public double Damage;
        public RewardData Reward = new RewardData();
    }

    /// <summary>raid_ranking_reward: the reward of a ranking place.</summary>
    public class RaidRankingRewardData
    {
        public RaidType RaidType;
        public int Rank;
        public RewardData Reward = new RewardData();
    }

    /// <summary>dimension_tower: a tower floor (looked up by battle id % 100).</summary>
    public class DimensionTowerData
    {
        public int Id;
        public int CreatureId;
        public string MapPrefab = "";
        public string NameAlias = "";
        public string BossImg = "";
        public RewardData ChallengeReward = new RewardData();
        public List<double> RankRewardValueList = new List<double>();
        public int UnlockConditionId;
        public int UnlockConditionValue;
    }

    /// <summary>defensive_battle: a defence region (looked up by battle id % 100 or by battle id).</summary>
    public class DefensiveBattleData
    {
        public int RegionId;
        public int BattleId;
        public int MapId;
        public List<int> MonsterIdList = new List<int>();
        public List<int> MonsterSpawnProbList = new List<int>();
        public RewardData ChallengeReward = new RewardData();
    }

    /// <summary>dimension_plunder: a plunder dimension with levelled cost and reward.</summary>
    public class DimensionPlunderData
    {
        public int Id;
        public int BattleId;
        public string NameAlias = "";
        public string IconImg = "";
        public string BossImg = "";
        public int BossId;
        public int MapId;
        public int OpenLeagueId;
        public long BaseCost;
        public int LevelUpCost;
        public int BaseReward;
        public int LevelUpReward;
        public int MaxLevel;
        public double RandomRewardRatio;
    }

    /// <summary>military_rank: a promotion fight.</summary>
    public class MilitaryRankData
    {
        public int Id;
        public int BattleId;
        public int MapId;
        public List<int> BossList = new List<int>();
        public int AchievementId;
        public double AbilityValue;
    }

    /// <summary>devil_ability: one boss of a devil type.</summary>
    public class DevilAbilityData
    {
        public int Type;
        public int DataId;
        public int BattleId;
        public int BossId;
        public string BossImg = "";
        public string NameAlias = "";
        public int OpenLeagueId;
        public AbilityFormulaType FormulaType;
        public double Damage;
        public AbilityType AbilityType;
        public double AilityValue;
    }

    /// <summary>devil_challenge_reward: the reward of a devil type for reaching a damage total.</summary>
    public class DevilChallengeRewardData
    {
        public int DataId;
        public double Damage;
        public RewardData Reward = new RewardData();
    }

    /// <summary>monster_race: a runner of the monster race.</summary>
    public class MonsterRaceData
    {
        public int MonsterId;
        public string MonsterImg = "";
        public float Speed;
        public int Mental;
        public int BonusMapId;
    }
}
