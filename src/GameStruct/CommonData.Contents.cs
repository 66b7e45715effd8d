/*
 * Holds the content tables of CommonData: dungeons and their rewards, event dungeons, raids and
 * raid rewards, dimension tower, defensive battle, dimension plunder, military rank, devil bosses
 * and rewards, and monster race. Each Read method returns the ReadVersion result. Unless
 * versionOnly is set, it first replaces its list with the rows ReadRows yields, and the reward
 * tables are sorted at that point so filtered results come out in order. Lookups scan the lists
 * linearly, so with duplicate keys the first row in list order wins. A miss gives null, an empty
 * list or a freshly built default object, depending on the method. InitContents creates the empty
 * lists the getters scan before any table is read.
 */
using System.Collections.Generic;
using System.Xml;

namespace GameStruct
{
    // Content tables: dungeon, dungeon_reward, event_dungeon, raid, raid_challenge_reward, raid_ranking_reward,
    // dimension_tower, defensive_battle, dimension_plunder, military_rank, devil_ability, devil_challenge_reward,
    // monster_race.
    public partial class CommonData
    {
        private List<DungeonData> dungeonData;
        /// <summary>
        /// Sorted by DungeonId and then Stage after each ReadDungeonReward.
        /// </summary>
        private List<DungeonRewardData> dungeonRewardData;
        private List<EventDungeonData> eventDungeonData;
        private List<RaidData> raidData;
        /// <summary>
        /// Sorted by ascending Damage after each ReadRaidChallengeReward.
        /// </summary>
        private List<RaidChallengeRewardData> raidChallengeRewardData;
        /// <summary>
        /// Sorted by ascending Rank after each ReadRaidRankingReward.
        /// </summary>
        private List<RaidRankingRewardData> raidRankingRewardData;
        private List<DimensionTowerData> dimensionTowerData;
        private List<DefensiveBattleData> defensiveBattleData;
        private List<DimensionPlunderData> dimensionPlunderData;
        private List<MilitaryRankData> militaryRankData;
        private List<DevilAbilityData> devilAbilityData;
        /// <summary>
        /// Sorted by ascending Damage across all devil types, which GetDevilChallengeReward depends
        /// on.
        /// </summary>
        private List<DevilChallengeRewardData> devilChallengeRewardData;
        private List<MonsterRaceData> monsterRaceData;

        /// <summary>
        /// Gives every list an empty value, so the getters return null, empty results or zero
        /// counts before any table is read.
        /// </summary>
        private void InitContents()
        {
            dungeonData = new List<DungeonData>();
            dungeonRewardData = new List<DungeonRewardData>();
            eventDungeonData = new List<EventDungeonData>();
            raidData = new List<RaidData>();
            raidChallengeRewardData = new List<RaidChallengeRewardData>();
            raidRankingRewardData = new List<RaidRankingRewardData>();
            dimensionTowerData = new List<DimensionTowerData>();
            defensiveBattleData = new List<DefensiveBattleData>();
            dimensionPlunderData = new List<DimensionPlunderData>();
            militaryRankData = new List<MilitaryRankData>();
            devilAbilityData = new List<DevilAbilityData>();
            devilChallengeRewardData = new List<DevilChallengeRewardData>();
            monsterRaceData = new List<MonsterRaceData>();
        }

        // ------------------------------------------------------------ dungeon / dungeon_reward / event_dungeon

        public int ReadDungeon(XmlDocument doc, bool versionOnly = false)
        {
            int version = ReadVersion(doc);
            if (versionOnly)
                return version;
            // The list is replaced, not cleared; a list handed out earlier by GetDungeonDatas
            // keeps the old rows.
            dungeonData = ReadRows<DungeonData>(doc);
            return version;
        }

        public DungeonData GetDungeonData(int regionId)
        {
            // Returns the first row for the region, or null when none matches.
            return dungeonData.Find(row => row.RegionId == regionId);
        }

        /// <summary>The dungeon whose battles BattleStartId..BattleStartId+MaxStage-1 hold the battle id.</summary>
        public DungeonData GetDungeonDataByBattleId(int battleId)
        {
            // A dungeon covers MaxStage consecutive battle ids from BattleStartId, and a MaxStage
            // of 0 or less still covers one id. With BattleStartId 1000 and MaxStage 10, ids 1000
            // through 1009 match and 1010 does not.
            return dungeonData.Find(row => row.BattleStartId <= battleId && battleId < row.BattleStartId + System.Math.Max(1, row.MaxStage));
        }

        public List<DungeonData> GetDungeonDatas()
        {
            // Returns the live list, not a copy.
            return dungeonData;
        }

        public int ReadDungeonReward(XmlDocument doc, bool versionOnly = false)
        {
            int version = ReadVersion(doc);
            if (versionOnly)
                return version;
            dungeonRewardData = ReadRows<DungeonRewardData>(doc);
            // Sorting by dungeon and then stage lets the FindAll below return each dungeon's
            // stages in ascending order.
            dungeonRewardData.Sort((a, b) => a.DungeonId != b.DungeonId ? a.DungeonId.CompareTo(b.DungeonId) : a.Stage.CompareTo(b.Stage));
            return version;
        }

        /// <summary>The stage rewards of a dungeon, first stage first; never null.</summary>
        public List<DungeonRewardData> GetDungeonRewardData(int dungeonId)
        {
            // FindAll builds a new list in the sorted order, so the first stage comes first; it is
            // empty, not null, for an unknown dungeon.
            return dungeonRewardData.FindAll(row => row.DungeonId == dungeonId);
        }

        public RewardData GetDungeonReward(int dungeonId, int stage)
        {
            DungeonRewardData row = dungeonRewardData.Find(r => r.DungeonId == dungeonId && r.Stage == stage);
            // Null both when no row has this dungeon and stage and when the matching row carries
            // no reward.
            return row != null ? row.Reward : null;
        }

        public int ReadEventDungeon(XmlDocument doc, bool versionOnly = false)
        {
            int version = ReadVersion(doc);
            if (versionOnly)
                return version;
            eventDungeonData = ReadRows<EventDungeonData>(doc);
            return version;
        }

        public EventDungeonData GetEventDungeonData(int id)
        {
            return eventDungeonData.Find(row => row.Id == id);
        }

        // ------------------------------------------------------------ raid

        public int ReadRaid(XmlDocument doc, bool versionOnly = false)
        {
            int version = ReadVersion(doc);
            if (versionOnly)
                return version;
            raidData = ReadRows<RaidData>(doc);
            return version;
        }

        public RaidData GetRaidData(int id)
        {
            return raidData.Find(row => row.Id == id);
        }

        public RaidData GetRaidDataByBattleId(int battleId)
        {
            // Same battle-id range rule as dungeons: BattleStartId up to, but not including,
            // BattleStartId plus MaxStage, with at least one id.
            return raidData.Find(row => row.BattleStartId <= battleId && battleId < row.BattleStartId + System.Math.Max(1, row.MaxStage));
        }

        public int ReadRaidChallengeReward(XmlDocument doc, bool versionOnly = false)
        {
            int version = ReadVersion(doc);
            if (versionOnly)
                return version;
            raidChallengeRewardData = ReadRows<RaidChallengeRewardData>(doc);
            // Ordering by damage puts the reward thresholds in ascending order for callers of
            // GetRaidChallengeRewards.
            raidChallengeRewardData.Sort((a, b) => a.Damage.CompareTo(b.Damage));
            return version;
        }

        public List<RaidChallengeRewardData> GetRaidChallengeRewards()
        {
            // Returns the live list in ascending Damage order.
            return raidChallengeRewardData;
        }

        public int ReadRaidRankingReward(XmlDocument doc, bool versionOnly = false)
        {
            int version = ReadVersion(doc);
            if (versionOnly)
                return version;
            raidRankingRewardData = ReadRows<RaidRankingRewardData>(doc);
            // Sorting by Rank here means the per-type FindAll below yields rewards in rank order.
            raidRankingRewardData.Sort((a, b) => a.Rank.CompareTo(b.Rank));
            return version;
        }

        public List<RaidRankingRewardData> GetRaidRankingRewards(RaidType type)
        {
            // A new list for each call; empty when the raid type has no ranking rewards.
            return raidRankingRewardData.FindAll(row => row.RaidType.Equals(type));
        }

        // ------------------------------------------------------------ dimension_tower / defensive_battle / dimension_plunder

        public int ReadDimensionTower(XmlDocument doc, bool versionOnly = false)
        {
            int version = ReadVersion(doc);
            if (versionOnly)
                return version;
            dimensionTowerData = ReadRows<DimensionTowerData>(doc);
            return version;
        }

        public DimensionTowerData GetDimensionTowerData(int id)
        {
            return dimensionTowerData.Find(row => row.Id == id);
        }

        public List<DimensionTowerData> GetDimensionTowerDatas()
        {
            return dimensionTowerData;
        }

        public int ReadDefensiveBattle(XmlDocument doc, bool versionOnly = false)
        {
            int version = ReadVersion(doc);
            if (versionOnly)
                return version;
            defensiveBattleData = ReadRows<DefensiveBattleData>(doc);
            return version;
        }

        public DefensiveBattleData GetDefensiveBattle(int regionId)
        {
            // Matches on RegionId; the first defensive battle for the region, or null.
            return defensiveBattleData.Find(row => row.RegionId == regionId);
        }

        public DefensiveBattleData GetDefensiveBattleDataByBattleId(int battleId)
        {
            // Matches on the single BattleId of a row, unlike the range rule used for dungeons and
            // raids.
            return defensiveBattleData.Find(row => row.BattleId == battleId);
        }

        public int ReadDimensionPlunder(XmlDocument doc, bool versionOnly = false)
        {
            int version = ReadVersion(doc);
            if (versionOnly)
                return version;
            dimensionPlunderData = ReadRows<DimensionPlunderData>(doc);
            return version;
        }

        public DimensionPlunderData GetDimensionPlunderData(int id)
        {
            return dimensionPlunderData.Find(row => row.Id == id);
        }

        public DimensionPlunderData GetDimensionPlunderDataByBattleId(int battleId)
        {
            return dimensionPlunderData.Find(row => row.BattleId == battleId);
        }

        public List<DimensionPlunderData> GetDimensionPlunderDatas()
        {
            return dimensionPlunderData;
        }

        public int GetDimensionPlunderCount()
        {
            // Counts rows as loaded, duplicates included.
            return dimensionPlunderData.Count;
        }

        // ------------------------------------------------------------ military_rank

        public int ReadMilitaryRank(XmlDocument doc, bool versionOnly = false)
        {
            int version = ReadVersion(doc);
            if (versionOnly)
                return version;
            militaryRankData = ReadRows<MilitaryRankData>(doc);
            return version;
        }

        /// <summary>A promotion; an empty one (no bosses) for an unknown id.</summary>
        public MilitaryRankData GetMilitaryRank(int id)
        {
            // An unknown id yields a new, unstored MilitaryRankData carrying that id and default
            // values otherwise.
            return militaryRankData.Find(row => row.Id == id) ?? new MilitaryRankData { Id = id };
        }

        // ------------------------------------------------------------ devil_ability / devil_challenge_reward

        public int ReadDevilAbility(XmlDocument doc, bool versionOnly = false)
        {
            int version = ReadVersion(doc);
            if (versionOnly)
                return version;
            devilAbilityData = ReadRows<DevilAbilityData>(doc);
            return version;
        }

        /// <summary>The bosses of a devil type; null when the type has none.</summary>
        public List<DevilAbilityData> GetDevilAbilityData(int type)
        {
            List<DevilAbilityData> list = devilAbilityData.FindAll(row => row.Type == type);
            // Returns null rather than an empty list when no row has the type.
            return list.Count > 0 ? list : null;
        }

        public DevilAbilityData GetDevilAbilitydDataByBattleId(int battleId)
        {
            return devilAbilityData.Find(row => row.BattleId == battleId);
        }

        /// <summary>How many devil types there are.</summary>
        public int GetDevilBossCount()
        {
            // Counts distinct Type values, so several rows of one devil type count once.
            var types = new HashSet<int>();
            foreach (DevilAbilityData row in devilAbilityData)
                types.Add(row.Type);
            return types.Count;
        }

        public int ReadDevilChallengeReward(XmlDocument doc, bool versionOnly = false)
        {
            int version = ReadVersion(doc);
            if (versionOnly)
                return version;
            devilChallengeRewardData = ReadRows<DevilChallengeRewardData>(doc);
            // The sort mixes all DataId values; per-type order comes from filtering this list
            // afterwards.
            devilChallengeRewardData.Sort((a, b) => a.Damage.CompareTo(b.Damage));
            return version;
        }

        public List<DevilChallengeRewardData> GetDevilChallengeRewards(int dataId)
        {
            // A new list of one type's rewards, in ascending Damage order thanks to the load-time
            // sort.
            return devilChallengeRewardData.FindAll(row => row.DataId == dataId);
        }

        /// <summary>The highest reward step of a devil type whose Damage is reached; null below the first.</summary>
        public DevilChallengeRewardData GetDevilChallengeReward(int dataId, double damage)
        {
            DevilChallengeRewardData found = null;
            foreach (DevilChallengeRewardData row in devilChallengeRewardData)
            {
                // Keeps the last row of the type at or below the damage, which after the sort is
                // the highest threshold reached. With thresholds 1000, 5000 and 20000, a damage of
                // 7000 returns the 5000 row, and 500 returns null.
                if (row.DataId == dataId && row.Damage <= damage)
                    found = row;
            }
            return found;
        }

        // ------------------------------------------------------------ monster_race

        public int ReadMonsterRace(XmlDocument doc, bool versionOnly = false)
        {
            int version = ReadVersion(doc);
            if (versionOnly)
                return version;
            monsterRaceData = ReadRows<MonsterRaceData>(doc);
            return version;
        }

        public MonsterRaceData GetMonsterRaceData(int monsterId)
        {
            return monsterRaceData.Find(row => row.MonsterId == monsterId);
        }

        public MonsterRaceData GetMonsterRaceDataByIndex(int index)
        {
            // Indexes the rows in table order, as they were loaded; an out-of-range index gives
            // null instead of throwing.
            return index >= 0 && index < monsterRaceData.Count ? monsterRaceData[index] : null;
        }

        public int GetMonsterRaceDataCount()
        {
            return monsterRaceData.Count;
        }
    }
}
