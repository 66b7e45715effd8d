/*
 * Holds the growth tables of CommonData: achievements, content quotas, runes, constellations,
 * pets, collections, hero passives, assist options and guild emblem, level and buff data. Every
 * Read method reports the version from ReadVersion and skips loading when versionOnly is set.
 * Achievements are merged into a nested id, SubId and row map that is never cleared here, while
 * every other table replaces its list on each read. Getters scan or index these in-memory tables
 * and return null or an empty collection on a miss. Constellation loading also stamps each star
 * with its chart's id, so a star found later can be traced back to its constellation.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace GameStruct
{
    // Growth tables: achievement (+ achievement_event), content_quota, rune, rune_level, constellation, pet,
    // hero_collection, gear_collection, hero_passive, hero_passive_ability, assist_option, guild_emblem,
    // guild_level, guild_buff.
    public partial class CommonData
    {
        /// <summary>
        /// Achievement rows nested as line id, then SubId, then the row.
        /// </summary>
        private Dictionary<int, Dictionary<int, AchievementData>> achievementData;
        private List<ContentQuotaData> contentQuotaData;
        private List<RuneNodeData> runeData;
        private List<RuneLevelData> runeLevelData;
        private List<ConstellationData> constellationData;
        private List<PetData> petData;
        private List<HeroCollectionData> heroCollectionData;
        private List<GearCollectionData> gearCollectionData;
        private List<HeroPassiveData> heroPassiveData;
        private List<HeroPassiveAbilityData> heroPassiveAbilityData;
        private List<AssistOptionData> assistOptionData;
        private List<GuildEmblemData> guildEmblemData;
        private List<GuildLevelData> guildLevelData;
        private List<GuildBuffData> guildBuffData;

        /// <summary>
        /// Creates the empty tables; the achievement map made here is the one ReadAchievement keeps
        /// adding to.
        /// </summary>
        private void InitGrowth()
        {
            achievementData = new Dictionary<int, Dictionary<int, AchievementData>>();
            contentQuotaData = new List<ContentQuotaData>();
            runeData = new List<RuneNodeData>();
            runeLevelData = new List<RuneLevelData>();
            constellationData = new List<ConstellationData>();
            petData = new List<PetData>();
            heroCollectionData = new List<HeroCollectionData>();
            gearCollectionData = new List<GearCollectionData>();
            heroPassiveData = new List<HeroPassiveData>();
            heroPassiveAbilityData = new List<HeroPassiveAbilityData>();
            assistOptionData = new List<AssistOptionData>();
            guildEmblemData = new List<GuildEmblemData>();
            guildLevelData = new List<GuildLevelData>();
            guildBuffData = new List<GuildBuffData>();
        }

        // ------------------------------------------------------------ achievement / achievement_event

        /// <summary>Both achievement tables add to one id → SubId → row map.</summary>
        public int ReadAchievement(XmlDocument doc, bool versionOnly = false)
        {
            int version = ReadVersion(doc);
            if (versionOnly)
                return version;
            // No Clear happens first, so rows from both achievement tables and from earlier reads
            // accumulate in the same map.
            foreach (AchievementData row in ReadRows<AchievementData>(doc))
            {
                Dictionary<int, AchievementData> steps;
                if (!achievementData.TryGetValue(row.Id, out steps))
                {
                    steps = new Dictionary<int, AchievementData>();
                    achievementData.Add(row.Id, steps);
                }
                // A row whose (Id, SubId) pair is already present replaces the earlier row,
                // whichever table it came from.
                steps[row.SubId] = row;
            }
            return version;
        }

        public AchievementData GetAchievementData(int id, int subId)
        {
            Dictionary<int, AchievementData> steps;
            AchievementData data;
            if (achievementData.TryGetValue(id, out steps) && steps.TryGetValue(subId, out data))
                return data;
            return null;
        }

        public AchievementData GetAchievementData(ACHIEVEMENT_FIXED_ID id, int subId)
        {
            // The enum is converted to its integer value and looked up like any other id.
            return GetAchievementData(Convert.ToInt32(id), subId);
        }

        public Dictionary<int, Dictionary<int, AchievementData>> GetAchievementDatas()
        {
            // Returns the live nested map, not a copy.
            return achievementData;
        }

        /// <summary>The steps of one achievement line; empty when unknown.</summary>
        public ICollection<AchievementData> GetAchievementDatas(int id)
        {
            Dictionary<int, AchievementData> steps;
            // A known id returns the live Values view of its inner dictionary, in dictionary order
            // and not sorted by SubId. An unknown id returns a new empty list.
            return achievementData.TryGetValue(id, out steps) ? steps.Values : new List<AchievementData>();
        }

        /// <summary>Every step of every line of a type, by id then SubId.</summary>
        public List<AchievementData> GetAchievementDatasByType(AchievementType type)
        {
            var list = new List<AchievementData>();
            foreach (Dictionary<int, AchievementData> steps in achievementData.Values)
            {
                foreach (AchievementData row in steps.Values)
                {
                    if (row.Type.Equals(type))
                        list.Add(row);
                }
            }
            // The nested dictionaries give no defined order, so the collected rows are sorted by
            // Id and then SubId.
            list.Sort((a, b) => a.Id != b.Id ? a.Id.CompareTo(b.Id) : a.SubId.CompareTo(b.SubId));
            return list;
        }

        /// <summary>How many achievement lines have the type.</summary>
        public int GetAchievementTypeCount(AchievementType type)
        {
            int count = 0;
            foreach (Dictionary<int, AchievementData> steps in achievementData.Values)
            {
                foreach (AchievementData row in steps.Values)
                {
                    if (row.Type.Equals(type))
                    {
                        count++;
                        // The break counts each line once, however many of its steps share the
                        // type; a line with three steps of the type adds 1.
                        break;
                    }
                }
            }
            return count;
        }

        // ------------------------------------------------------------ content_quota

        public int ReadContentQuota(XmlDocument doc, bool versionOnly = false)
        {
            int version = ReadVersion(doc);
            if (versionOnly)
                return version;
            contentQuotaData = ReadRows<ContentQuotaData>(doc);
            return version;
        }

        public ContentQuotaData GetContentQuotaData(ContentQuotaType type, int subType)
        {
            foreach (ContentQuotaData row in contentQuotaData)
            {
                // Returns the first row matching both type and subtype, or null.
                if (row.Type.Equals(type) && row.SubType == subType)
                    return row;
            }
            return null;
        }

        public List<ContentQuotaData> GetContentQuotaDatas(ContentQuotaType type)
        {
            // A new list for each call; empty when no row has the type.
            return contentQuotaData.FindAll(row => row.Type.Equals(type));
        }

        // ------------------------------------------------------------ rune / rune_level / constellation

        public int ReadRune(XmlDocument doc, bool versionOnly = false)
        {
            int version = ReadVersion(doc);
            if (versionOnly)
                return version;
            runeData = ReadRows<RuneNodeData>(doc);
            return version;
        }

        public RuneNodeData GetRuneNode(int id)
        {
            return runeData.Find(row => row.Id == id);
        }

        public List<RuneNodeData> GetRuneList()
        {
            // Returns a new list of the same row objects: adding or removing from it leaves the
            // cache alone, but edits to a row affect it.
            return new List<RuneNodeData>(runeData);
        }

        public int ReadRuneLevel(XmlDocument doc, bool versionOnly = false)
        {
            int version = ReadVersion(doc);
            if (versionOnly)
                return version;
            runeLevelData = ReadRows<RuneLevelData>(doc);
            return version;
        }

        public RuneLevelData GetRuneLevelData(int runeId, int level)
        {
            return runeLevelData.Find(row => row.RuneId == runeId && row.Level == level);
        }

        public int ReadConstellation(XmlDocument doc, bool versionOnly = false)
        {
            int version = ReadVersion(doc);
            if (versionOnly)
                return version;
            constellationData = ReadRows<ConstellationData>(doc);
            // After loading, each star is given the Id of the chart that lists it, so GetStarNode
            // results can reach their constellation.
            foreach (ConstellationData chart in constellationData)
            {
                foreach (StarNodeData star in chart.Stars)
                    star.ConstellationId = chart.Id;
            }
            return version;
        }

        public List<ConstellationData> GetConstellationList()
        {
            return new List<ConstellationData>(constellationData);
        }

        public ConstellationData GetConstellation(int id)
        {
            return constellationData.Find(row => row.Id == id);
        }

        public StarNodeData GetStarNode(int id)
        {
            foreach (ConstellationData chart in constellationData)
            {
                // Searches the charts in load order and returns the first star with the id, even
                // when several charts list that id.
                StarNodeData star = chart.Stars.Find(row => row.Id == id);
                if (star != null)
                    return star;
            }
            return null;
        }

        // ------------------------------------------------------------ pet

        public int ReadPet(XmlDocument doc, bool versionOnly = false)
        {
            int version = ReadVersion(doc);
            if (versionOnly)
                return version;
            petData = ReadRows<PetData>(doc);
            return version;
        }

        public PetData GetPetData(int id)
        {
            return petData.Find(row => row.Id == id);
        }

        public List<PetData> GetPetDatas()
        {
            // Returns the live list; ReadPet later replaces it, so a held reference keeps the old
            // rows.
            return petData;
        }

        // ------------------------------------------------------------ hero_collection / gear_collection

        public int ReadHeroCollection(XmlDocument doc, bool versionOnly = false)
        {
            int version = ReadVersion(doc);
            if (versionOnly)
                return version;
            heroCollectionData = ReadRows<HeroCollectionData>(doc);
            return version;
        }

        public HeroCollectionData GetHeroCollectionData(int id)
        {
            return heroCollectionData.Find(row => row.Id == id);
        }

        public List<HeroCollectionData> GetHeroCollections()
        {
            return heroCollectionData;
        }

        public int ReadGearCollection(XmlDocument doc, bool versionOnly = false)
        {
            int version = ReadVersion(doc);
            if (versionOnly)
                return version;
            gearCollectionData = ReadRows<GearCollectionData>(doc);
            return version;
        }

        public GearCollectionData GetGearCollectionData(int id)
        {
            return gearCollectionData.Find(row => row.Id == id);
        }

        public List<GearCollectionData> GetGearCollections()
        {
            return gearCollectionData;
        }

        // ------------------------------------------------------------ hero_passive / hero_passive_ability

        public int ReadHeroPassive(XmlDocument doc, bool versionOnly = false)
        {
            int version = ReadVersion(doc);
            if (versionOnly)
                return version;
            heroPassiveData = ReadRows<HeroPassiveData>(doc);
            return version;
        }

        public HeroPassiveData GetHeroPassiveData(int creatureId, int passiveId)
        {
            // A passive is found only by the pair of creature id and passive id; the first
            // matching row wins.
            return heroPassiveData.Find(row => row.CreatureId == creatureId && row.PassiveId == passiveId);
        }

        public int ReadHeroPassiveAbility(XmlDocument doc, bool versionOnly = false)
        {
            int version = ReadVersion(doc);
            if (versionOnly)
                return version;
            heroPassiveAbilityData = ReadRows<HeroPassiveAbilityData>(doc);
            return version;
        }

        public HeroPassiveAbilityData GetHeroPassiveAbilityData(int wholeClass, AbilityType abilityType)
        {
            // Matches on both the class value and the ability type; null when no row has both.
            return heroPassiveAbilityData.Find(row => row.WholeClass == wholeClass && row.AbilityType.Equals(abilityType));
        }

        // ------------------------------------------------------------ assist_option

        public int ReadAssistOption(XmlDocument doc, bool versionOnly = false)
        {
            int version = ReadVersion(doc);
            if (versionOnly)
                return version;
            assistOptionData = ReadRows<AssistOptionData>(doc);
            return version;
        }

        public AssistOptionData GetAssistOptionData(int id)
        {
            return assistOptionData.Find(row => row.Id == id);
        }

        public List<AssistOptionData> GetAssistOptionDatas()
        {
            return assistOptionData;
        }

        // ------------------------------------------------------------ guild_emblem / guild_level / guild_buff

        public int ReadGuildEmblem(XmlDocument doc, bool versionOnly = false)
        {
            int version = ReadVersion(doc);
            if (versionOnly)
                return version;
            guildEmblemData = ReadRows<GuildEmblemData>(doc);
            return version;
        }

        public GuildEmblemData GetGuildEmblemData(int id)
        {
            // Matches on DataId, not Id.
            return guildEmblemData.Find(row => row.DataId == id);
        }

        public List<GuildEmblemData> GetGuildEmblemDatas()
        {
            return guildEmblemData;
        }

        public int ReadGuildLevel(XmlDocument doc, bool versionOnly = false)
        {
            int version = ReadVersion(doc);
            if (versionOnly)
                return version;
            guildLevelData = ReadRows<GuildLevelData>(doc);
            return version;
        }

        public GuildLevelData GetGuildLevelData(int level)
        {
            // Looks up the first row with exactly this level; null for a level outside the table.
            return guildLevelData.Find(row => row.Level == level);
        }

        public int ReadGuildBuff(XmlDocument doc, bool versionOnly = false)
        {
            int version = ReadVersion(doc);
            if (versionOnly)
                return version;
            guildBuffData = ReadRows<GuildBuffData>(doc);
            return version;
        }

        public GuildBuffData GetGuildBuffData(int id)
        {
            return guildBuffData.Find(row => row.Id == id);
        }

        public List<GuildBuffData> GetGuildBuffDatas()
        {
            return guildBuffData;
        }
    }
}
