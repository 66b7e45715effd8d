/*
 * Holds the battle-side lookup tables of CommonData and answers queries on them. Each Read method
 * takes an XmlDocument, gets its version from ReadVersion and, unless versionOnly is set, rebuilds
 * one table from the rows ReadRows yields, then returns that version. Tables keyed by id are
 * cleared and refilled in place. List tables are replaced, and some are sorted or given derived
 * totals at load so later lookups can scan them in order. The Get methods return null, zero, an
 * empty collection or a freshly built default row for unknown keys, depending on the method.
 * InitBattle creates the collections that these reads clear or refill.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace GameStruct
{
    // Battle tables: creature, skill, monster_party, map, league, battle_contents, level_exp, level_stat,
    // level_stat_calculation, level_ability, skill_integration_level.
    public partial class CommonData
    {
        /// <summary>
        /// Creature rows keyed by Id; ReadCreature assigns by index, so a later row with the same
        /// Id replaces an earlier one.
        /// </summary>
        private Dictionary<int, CreatureData> creatureData;
        /// <summary>
        /// Skill rows nested as creature type, then group id, then the group's rows in the order
        /// the table lists them.
        /// </summary>
        private Dictionary<CreatureType, Dictionary<int, List<SkillData>>> skillData;
        private Dictionary<int, MonsterPartyData> monsterPartyData;
        /// <summary>
        /// Public, and ReadMap clears and refills this same instance, so code holding a reference
        /// to it sees each reload.
        /// </summary>
        public Dictionary<int, MapData> mapData;
        /// <summary>
        /// Kept sorted by StartingRating after each ReadLeague, which replaces the list rather than
        /// clearing it.
        /// </summary>
        private List<LeagueData> leagueData;
        private Dictionary<int, BattleContentsData> battleContentsData;
        /// <summary>
        /// Sorted by grade and then level, with TotalExp filled in as a running sum by ReadLevel.
        /// </summary>
        private List<LevelExpData> levelExpData;
        private List<LevelStatData> levelStatData;
        /// <summary>
        /// Transcendence level mapped to the stat multiplier that GetLevelStatValue applies.
        /// </summary>
        private Dictionary<int, double> levelStatCalculation;
        /// <summary>
        /// Public; one inner dictionary per creature type is created at init and reused across
        /// reloads, because ReadLevelAbility clears the inner dictionaries instead of replacing
        /// them.
        /// </summary>
        public Dictionary<CreatureType, Dictionary<AbilityType, LevelAbilityData>> levelAbilityData;
        /// <summary>
        /// Sorted by TotalLevel, so the last row at or below a given total is the highest step
        /// reached.
        /// </summary>
        private List<SkillIntegrationLevelData> skillIntegrationLevelData;

        /// <summary>
        /// The Read methods for creature, skill, monster_party, map, battle_contents,
        /// level_stat_calculation and level_ability call Clear on these collections rather than
        /// creating them, so those reads need this to have run.
        /// </summary>
        private void InitBattle()
        {
            creatureData = new Dictionary<int, CreatureData>();
            skillData = new Dictionary<CreatureType, Dictionary<int, List<SkillData>>>();
            monsterPartyData = new Dictionary<int, MonsterPartyData>();
            mapData = new Dictionary<int, MapData>();
            leagueData = new List<LeagueData>();
            battleContentsData = new Dictionary<int, BattleContentsData>();
            levelExpData = new List<LevelExpData>();
            levelStatData = new List<LevelStatData>();
            levelStatCalculation = new Dictionary<int, double>();
            levelAbilityData = new Dictionary<CreatureType, Dictionary<AbilityType, LevelAbilityData>>();
            // Seeds an empty ability table for every defined CreatureType, so every defined type
            // has an entry even when level_ability has no rows for it.
            foreach (CreatureType type in Enum.GetValues(typeof(CreatureType)))
                levelAbilityData[type] = new Dictionary<AbilityType, LevelAbilityData>();
            skillIntegrationLevelData = new List<SkillIntegrationLevelData>();
        }

        // ------------------------------------------------------------ creature

        public int ReadCreature(XmlDocument doc, bool versionOnly = false)
        {
            // The version is read first, so a versionOnly call reports it without touching the
            // loaded table.
            int version = ReadVersion(doc);
            if (versionOnly)
                return version;
            // The dictionary is emptied rather than replaced, so ids missing from the new document
            // are gone after the reload while the instance stays the same.
            creatureData.Clear();
            foreach (CreatureData row in ReadRows<CreatureData>(doc))
                creatureData[row.Id] = row;
            return version;
        }

        public CreatureData GetCreature(int id)
        {
            CreatureData data;
            return creatureData.TryGetValue(id, out data) ? data : null;
        }

        public IEnumerable<KeyValuePair<int, CreatureData>> GetCreatureDatas()
        {
            // Hands out the live dictionary, so its contents change when ReadCreature runs again.
            return creatureData;
        }

        /// <summary>Every hero (creature types 1..5) in id order.</summary>
        public IEnumerable<CreatureData> HeroList
        {
            get
            {
                var heroes = new List<CreatureData>();
                foreach (CreatureData creature in creatureData.Values)
                {
                    // The creature type is compared as an integer; only values 1 through 5
                    // inclusive count as heroes.
                    int type = Convert.ToInt32(creature.Type);
                    if (type >= 1 && type <= 5)
                        heroes.Add(creature);
                }
                // Dictionary enumeration order is not defined, so the list is sorted by Id. A new
                // list is built on every access.
                heroes.Sort((a, b) => a.Id.CompareTo(b.Id));
                return heroes;
            }
        }

        // ------------------------------------------------------------ skill

        public int ReadSkill(XmlDocument doc, bool versionOnly = false)
        {
            int version = ReadVersion(doc);
            if (versionOnly)
                return version;
            skillData.Clear();
            foreach (SkillData row in ReadRows<SkillData>(doc))
            {
                Dictionary<int, List<SkillData>> groups;
                // The per-type and per-group containers are created the first time a row names
                // them, so the Add calls below never meet an existing key.
                if (!skillData.TryGetValue(row.CreatureType, out groups))
                {
                    groups = new Dictionary<int, List<SkillData>>();
                    skillData.Add(row.CreatureType, groups);
                }
                List<SkillData> group;
                if (!groups.TryGetValue(row.GroupId, out group))
                {
                    group = new List<SkillData>();
                    groups.Add(row.GroupId, group);
                }
                // Rows join their group in table order, and GetSkillData relies on that order by
                // taking the first row.
                group.Add(row);
            }
            return version;
        }

        /// <summary>The skills of a creature type by group id (0 = normal attack); empty when the type has none.</summary>
        public Dictionary<int, List<SkillData>> GetSkillDatas(CreatureType type)
        {
            Dictionary<int, List<SkillData>> groups;
            // A found group map is the live cached one; the empty map for an unknown type is new
            // on each call and not stored.
            return skillData.TryGetValue(type, out groups) ? groups : new Dictionary<int, List<SkillData>>();
        }

        /// <summary>The rows of one skill group; null when the group doesn't exist.</summary>
        public List<SkillData> GetSkillGroupData(CreatureType type, int groupId)
        {
            Dictionary<int, List<SkillData>> groups;
            List<SkillData> group;
            if (skillData.TryGetValue(type, out groups) && groups.TryGetValue(groupId, out group))
                return group;
            return null;
        }

        /// <summary>The first row of a skill group; null when the group doesn't exist.</summary>
        public SkillData GetSkillData(CreatureType type, int groupId)
        {
            List<SkillData> group = GetSkillGroupData(type, groupId);
            // Null both when the group is missing and when its list is empty.
            return group != null && group.Count > 0 ? group[0] : null;
        }

        // ------------------------------------------------------------ monster_party / map

        public int ReadMonsterParty(XmlDocument doc, bool versionOnly = false)
        {
            int version = ReadVersion(doc);
            if (versionOnly)
                return version;
            monsterPartyData.Clear();
            foreach (MonsterPartyData row in ReadRows<MonsterPartyData>(doc))
                monsterPartyData[row.Id] = row;
            return version;
        }

        public MonsterPartyData GetMonsterParty(int id)
        {
            MonsterPartyData data;
            return monsterPartyData.TryGetValue(id, out data) ? data : null;
        }

        public int ReadMap(XmlDocument doc, bool versionOnly = false)
        {
            int version = ReadVersion(doc);
            if (versionOnly)
                return version;
            mapData.Clear();
            foreach (MapData row in ReadRows<MapData>(doc))
                mapData[row.Id] = row;
            return version;
        }

        /// <summary>A map; an empty map (no prefab, no music) for an unknown id.</summary>
        public MapData GetMapData(int id)
        {
            MapData data;
            // An unknown id gets a new MapData carrying only that id; it is not added to mapData,
            // so every such call builds another one.
            return mapData.TryGetValue(id, out data) ? data : new MapData { Id = id };
        }

        // ------------------------------------------------------------ league

        public int ReadLeague(XmlDocument doc, bool versionOnly = false)
        {
            int version = ReadVersion(doc);
            if (versionOnly)
                return version;
            leagueData = ReadRows<LeagueData>(doc);
            // List.Sort is not stable, so bands sharing a StartingRating may end up in any order
            // relative to each other.
            leagueData.Sort((a, b) => a.StartingRating.CompareTo(b.StartingRating));
            return version;
        }

        /// <summary>The band whose StartingRating..EndRating holds the rating; null when none does.</summary>
        public LeagueData GetLeague(int rating)
        {
            // Scans bands in ascending StartingRating and returns the first that contains the
            // rating, so with overlapping bands the lower start wins. With bands 0..999 and
            // 1000..1999, a rating of 1500 returns the second band and 2500 returns null.
            foreach (LeagueData row in leagueData)
            {
                if (row.StartingRating <= rating && rating <= row.EndRating)
                    return row;
            }
            return null;
        }

        public LeagueData GetLeagueByDataId(int dataId)
        {
            foreach (LeagueData row in leagueData)
            {
                if (row.DataId == dataId)
                    return row;
            }
            return null;
        }

        /// <summary>The highest band; an empty band when the table is empty.</summary>
        public LeagueData GetLastLeague()
        {
            // After the sort, the last element is the band with the highest StartingRating; an
            // empty table yields a new, unstored LeagueData.
            return leagueData.Count > 0 ? leagueData[leagueData.Count - 1] : new LeagueData();
        }

        public IReadOnlyList<LeagueData> GetLeagueDatas()
        {
            // Returns the current list instance; a later ReadLeague assigns a new list, so a
            // caller still holding this one keeps the old rows.
            return leagueData;
        }

        // ------------------------------------------------------------ battle_contents

        public int ReadBattleContents(XmlDocument doc, bool versionOnly = false)
        {
            int version = ReadVersion(doc);
            if (versionOnly)
                return version;
            battleContentsData.Clear();
            foreach (BattleContentsData row in ReadRows<BattleContentsData>(doc))
                battleContentsData[row.Id] = row;
            return version;
        }

        /// <summary>A battle content; an empty row with Id 0 for an unknown id.</summary>
        public BattleContentsData GetBattleContentsData(int id)
        {
            BattleContentsData data;
            // An unknown id yields a new, unstored row whose fields keep their defaults.
            return battleContentsData.TryGetValue(id, out data) ? data : new BattleContentsData();
        }

        // ------------------------------------------------------------ level_exp

        public int ReadLevel(XmlDocument doc, bool versionOnly = false)
        {
            int version = ReadVersion(doc);
            if (versionOnly)
                return version;
            levelExpData = ReadRows<LevelExpData>(doc);
            // Orders rows by grade, and by level within the same grade, so each grade's rows form
            // one ascending run that the loop below can sum.
            levelExpData.Sort((a, b) => a.Grade.Equals(b.Grade) ? a.Level.CompareTo(b.Level) : a.Grade.CompareTo(b.Grade));
            // TotalExp is the experience from level 1 up to the row's level, unless the row gives it.
            double total = 0;
            ItemGrade grade = default(ItemGrade);
            for (int i = 0; i < levelExpData.Count; i++)
            {
                LevelExpData row = levelExpData[i];
                // Starts a new running total at the first row and at every change of grade; the i
                // == 0 test is needed because the first row may already have the default grade
                // that grade starts with.
                if (i == 0 || !row.Grade.Equals(grade))
                {
                    grade = row.Grade;
                    total = 0;
                }
                // With RequireExp 0, 100 and 150 for levels 1, 2 and 3 of one grade, the running
                // total gives TotalExp 0, 100 and 250.
                total += row.RequireExp;
                // Only a TotalExp of zero or less is overwritten; a positive value from the table
                // is kept.
                if (row.TotalExp <= 0)
                    row.TotalExp = total;
                else
                    total = row.TotalExp;
            }
            return version;
        }

        /// <summary>The row of a level for a grade; rows of the default grade serve every grade. Past the last level, the last row.</summary>
        private LevelExpData findLevelRow(int level, ItemGrade grade)
        {
            // Collects, in one pass, the exact-level row and the last row for the asked grade and
            // for the default grade. Because rows are sorted by level within a grade, the last row
            // is that grade's highest level.
            LevelExpData exact = null;
            LevelExpData common = null;
            LevelExpData lastExact = null;
            LevelExpData lastCommon = null;
            foreach (LevelExpData row in levelExpData)
            {
                bool own = row.Grade.Equals(grade);
                bool shared = row.Grade.Equals(default(ItemGrade));
                if (own)
                {
                    lastExact = row;
                    if (row.Level == level)
                        exact = row;
                }
                if (shared)
                {
                    lastCommon = row;
                    if (row.Level == level)
                        common = row;
                }
            }
            if (exact != null)
                return exact;
            // When the grade has rows but none at this level, only a level above its highest
            // returns that highest row; a lower level or a gap returns null and does not fall back
            // to the default grade.
            if (lastExact != null)
                return level > lastExact.Level ? lastExact : null;
            if (common != null)
                return common;
            // The default-grade rows apply only when the asked grade has no rows at all, with the
            // same rule: an exact level, else the top row for levels above it, else null.
            return lastCommon != null && level > lastCommon.Level ? lastCommon : null;
        }

        /// <summary>The experience from level 1 to the level; 0 for level 1 or no data.</summary>
        public double GetLevelTotalEXP(int level, ItemGrade grade)
        {
            LevelExpData row = findLevelRow(level, grade);
            // Past the last level this returns the last row's TotalExp, capping the result; with
            // rows up to level 50, level 60 returns level 50's total.
            return row != null ? row.TotalExp : 0.0;
        }

        /// <summary>The experience to go from level-1 to level; 0 when there is no data.</summary>
        public double GetLevelRequireEXP(int level, ItemGrade grade)
        {
            LevelExpData row = findLevelRow(level, grade);
            // The Level check makes levels past the last row return 0, although findLevelRow
            // returns that last row for them.
            return row != null && row.Level == level ? row.RequireExp : 0.0;
        }

        // ------------------------------------------------------------ level_stat / level_stat_calculation

        public int ReadLevelStat(XmlDocument doc, bool versionOnly = false)
        {
            int version = ReadVersion(doc);
            if (versionOnly)
                return version;
            // Rows are kept in table order, which decides which row GetLevelStatValue picks when
            // several match.
            levelStatData = ReadRows<LevelStatData>(doc);
            return version;
        }

        public int ReadLevelStatCalculation(XmlDocument doc, bool versionOnly = false)
        {
            int version = ReadVersion(doc);
            if (versionOnly)
                return version;
            levelStatCalculation.Clear();
            foreach (LevelStatCalculationData row in ReadRows<LevelStatCalculationData>(doc))
                levelStatCalculation[row.TranscendenceLevel] = row.Multiplier;
            return version;
        }

        /// <summary>
        /// The attack or hp a hero of a class and grade gains from its level: (BaseValue + LevelUpValue * (level - 1))
        /// times the transcendence multiplier (1 when absent). A row with the default grade serves every grade.
        /// </summary>
        public double GetLevelStatValue(CreatureType type, ItemGrade grade, int transcendence, StatType stat, int level)
        {
            LevelStatData found = null;
            foreach (LevelStatData row in levelStatData)
            {
                // Only rows for the same creature type and stat are considered.
                if (!row.Type.Equals(type) || !row.StatType.Equals(stat))
                    continue;
                // A row of the exact grade wins at once and ends the scan.
                if (row.Grade.Equals(grade))
                {
                    found = row;
                    break;
                }
                // The first default-grade row seen is kept as a fallback and is dropped only if an
                // exact-grade row turns up later.
                if (found == null && row.Grade.Equals(default(ItemGrade)))
                    found = row;
            }
            if (found == null)
                return 0.0;
            double multiplier;
            // A transcendence level missing from level_stat_calculation gets a multiplier of 1.
            if (!levelStatCalculation.TryGetValue(transcendence, out multiplier))
                multiplier = 1.0;
            // Level 1 or below adds no growth. With BaseValue 100, LevelUpValue 5, level 10 and
            // multiplier 1.5 the result is (100 + 5 × 9) × 1.5 = 217.5.
            return (found.BaseValue + found.LevelUpValue * Math.Max(0, level - 1)) * multiplier;
        }

        // ------------------------------------------------------------ level_ability

        public int ReadLevelAbility(XmlDocument doc, bool versionOnly = false)
        {
            int version = ReadVersion(doc);
            if (versionOnly)
                return version;
            // The inner dictionaries are cleared, not removed, so every type seeded by InitBattle
            // keeps an entry even when the new table has no rows for it.
            foreach (Dictionary<AbilityType, LevelAbilityData> abilities in levelAbilityData.Values)
                abilities.Clear();
            foreach (LevelAbilityData row in ReadRows<LevelAbilityData>(doc))
            {
                Dictionary<AbilityType, LevelAbilityData> abilities;
                // A creature type with no entry yet gets one here.
                if (!levelAbilityData.TryGetValue(row.CreatureType, out abilities))
                {
                    abilities = new Dictionary<AbilityType, LevelAbilityData>();
                    levelAbilityData.Add(row.CreatureType, abilities);
                }
                // A later row for the same creature type and ability replaces the earlier one.
                abilities[row.AbilityType] = row;
            }
            return version;
        }

        /// <summary>The gold to raise an ability from level to level + 1: BaseCost + LevelUpCost * level; 0 when unknown.</summary>
        public double GetLevelAbilityCost(AbilityType type, int level)
        {
            // The creature type plays no part here: the first per-type table, in the dictionary's
            // enumeration order, that holds the ability decides the cost.
            foreach (Dictionary<AbilityType, LevelAbilityData> abilities in levelAbilityData.Values)
            {
                LevelAbilityData row;
                if (abilities.TryGetValue(type, out row))
                    return row.BaseCost + row.LevelUpCost * Math.Max(0, level);
            }
            return 0.0;
        }

        public int GetLevelAbilityMaxLevel(CreatureType creatureType, AbilityType type)
        {
            Dictionary<AbilityType, LevelAbilityData> abilities;
            LevelAbilityData row;
            // Returns 0 when the creature type or the ability has no row.
            if (levelAbilityData.TryGetValue(creatureType, out abilities) && abilities.TryGetValue(type, out row))
                return row.MaxLevel;
            return 0;
        }

        // ------------------------------------------------------------ skill_integration_level

        public int ReadSkillIntegrationLevel(XmlDocument doc, bool versionOnly = false)
        {
            int version = ReadVersion(doc);
            if (versionOnly)
                return version;
            skillIntegrationLevelData = ReadRows<SkillIntegrationLevelData>(doc);
            // Sorting by TotalLevel lets GetSkillIntegrationLevelData keep the last qualifying row
            // as the highest step.
            skillIntegrationLevelData.Sort((a, b) => a.TotalLevel.CompareTo(b.TotalLevel));
            return version;
        }

        /// <summary>The highest step whose TotalLevel is reached; null below the first step.</summary>
        public SkillIntegrationLevelData GetSkillIntegrationLevelData(int totalLevel)
        {
            SkillIntegrationLevelData found = null;
            foreach (SkillIntegrationLevelData row in skillIntegrationLevelData)
            {
                // The whole list is scanned and the last row at or below the total is kept. With
                // steps at 10, 20 and 30, a total of 25 returns the 20 step, and 5 returns null.
                if (row.TotalLevel <= totalLevel)
                    found = row;
            }
            return found;
        }
    }
}
