using System;
using System.Collections.Generic;

namespace GameStruct
{
    /// <summary>
    /// Gear rules: grade tiers 1..8 (index 0..7), native levels 1..100 with 20 levels per
    /// difficulty, and which grade tiers each difficulty drops. Drop targets follow the stage
    /// reference level ((difficulty-1)*40 + stage + 1) / 2 taken at the first stage of each drop
    /// tier: four tiers of 10 stages, five tiers of 8 on difficulty 5.
    /// </summary>
    public static class GearDomainRules
    {
        public const int MaxGradeTier = 8;
        public const int AccessoryMinGradeTier = 3;
        public const int LevelsPerDifficulty = 20;
        public const int StagesPerDifficulty = 40;
        public const int MaxDifficulty = 5;

        static readonly string[] accessorySlots = { "RING", "NECKLACE", "EARRING", "BRACELET" };
        static readonly string[] resistanceFamily = { "ELEM_RESIST", "FIRE_RES", "COLD_RES", "LIGHT_RES", "CHAOS_RES" };

        /// <summary>The 0-based grade index of a gear piece; -1 when it has no valid tier.</summary>
        public static int InstanceGradeIndex(GearInstanceProperty gear)
        {
            if (gear == null || gear.GradeTier < 1 || gear.GradeTier > MaxGradeTier)
                return -1;
            return gear.GradeTier - 1;
        }

        /// <summary>The grade tier (1..8) a collection names (GRADE1..GRADE8 or 1..8); 0 when unknown.</summary>
        public static int CollectionGradeTier(string grade)
        {
            if (string.IsNullOrEmpty(grade))
                return 0;
            string digits = grade.StartsWith("GRADE", StringComparison.OrdinalIgnoreCase) ? grade.Substring(5) : grade;
            int tier;
            return int.TryParse(digits, out tier) && tier >= 1 && tier <= MaxGradeTier ? tier : 0;
        }

        public static bool IsAccessorySlot(string slotType)
        {
            if (string.IsNullOrEmpty(slotType))
                return false;
            foreach (string slot in accessorySlots)
            {
                if (string.Equals(slot, slotType, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>Accessories never roll below grade tier 3; other slots start at tier 1.</summary>
        public static int MinGradeTierForSlot(string slotType)
        {
            return IsAccessorySlot(slotType) ? AccessoryMinGradeTier : 1;
        }

        /// <summary>
        /// Grade tiers a difficulty drops: from difficulty - 1 (at least 1) to difficulty + 3, so
        /// Normal rolls 1..4 and Inferno 4..8.
        /// </summary>
        public static bool IsGradeAllowedForDifficulty(int difficulty, int gradeTier)
        {
            if (difficulty < 1 || difficulty > MaxDifficulty || gradeTier < 1 || gradeTier > MaxGradeTier)
                return false;
            return gradeTier >= Math.Max(1, difficulty - 1) && gradeTier <= difficulty + 3;
        }

        public static int DifficultyOfNativeLevel(int nativeLevel)
        {
            int difficulty = (Math.Max(1, nativeLevel) - 1) / LevelsPerDifficulty + 1;
            return Math.Min(MaxDifficulty, difficulty);
        }

        public static void NativeLevelRangeForDifficulty(int difficulty, out int minLevel, out int maxLevel)
        {
            int d = Math.Max(1, Math.Min(MaxDifficulty, difficulty));
            minLevel = (d - 1) * LevelsPerDifficulty + 1;
            maxLevel = d * LevelsPerDifficulty;
        }

        /// <summary>
        /// The native level a stage's drops aim at: the reference level of the first stage of its
        /// drop tier. 0 for a stage or difficulty out of range.
        /// </summary>
        public static int GetGearTargetLevel(int stage, int difficulty)
        {
            if (stage < 1 || stage > StagesPerDifficulty || difficulty < 1 || difficulty > MaxDifficulty)
                return 0;
            int tierWidth = difficulty == MaxDifficulty ? 8 : 10;
            int tierStart = (stage - 1) / tierWidth * tierWidth + 1;
            return ((difficulty - 1) * StagesPerDifficulty + tierStart + 1) / 2;
        }

        /// <summary>The target level for a global level ((difficulty-1)*40 + stage); 0 or less means mid-difficulty.</summary>
        public static int GetGearTargetLevelFromGlobal(int globalLevel, int difficulty)
        {
            int d = Math.Max(1, Math.Min(MaxDifficulty, difficulty));
            int stage = globalLevel > 0 ? globalLevel - (d - 1) * StagesPerDifficulty : StagesPerDifficulty / 2;
            return GetGearTargetLevel(Math.Max(1, Math.Min(StagesPerDifficulty, stage)), d);
        }

        /// <summary>
        /// The difficulty needed to register a collection: the highest difficulty its pieces come
        /// from, raised until that difficulty drops the collection's tier or better. 0 when the
        /// collection, its tier or a piece is unknown, or no difficulty qualifies.
        /// </summary>
        public static int CollectionRequiredDifficulty(CommonData commonData, GearCollectionData collection)
        {
            if (commonData == null || collection == null || collection.EquipmentIdList == null || collection.EquipmentIdList.Count == 0)
                return 0;
            int tier = CollectionGradeTier(collection.Grade);
            if (tier == 0)
                return 0;
            int difficulty = 1;
            foreach (int gearId in collection.EquipmentIdList)
            {
                GearItemData gear = commonData.GetGearData(gearId);
                if (gear == null || gear.NativeLevel <= 0)
                    return 0;
                difficulty = Math.Max(difficulty, DifficultyOfNativeLevel(gear.NativeLevel));
            }
            for (int d = difficulty; d <= MaxDifficulty; d++)
            {
                for (int t = tier; t <= MaxGradeTier; t++)
                {
                    if (IsGradeAllowedForDifficulty(d, t))
                        return d;
                }
            }
            return 0;
        }

        /// <summary>
        /// Gear templates with a native level in minLevel..maxLevel whose slot can hold the grade
        /// tier, in id order. A category ("Weapon", "Armor", "Accessory") keeps that stat group only;
        /// null or empty keeps all.
        /// </summary>
        public static List<GearItemData> GetCandidates(CommonData commonData, string category, int minLevel, int maxLevel, int gradeTier)
        {
            var candidates = new List<GearItemData>();
            if (commonData == null || commonData.gearData == null)
                return candidates;
            foreach (GearItemData gear in commonData.gearData.Values)
            {
                if (gear == null || gear.NativeLevel < minLevel || gear.NativeLevel > maxLevel)
                    continue;
                if (gradeTier < MinGradeTierForSlot(gear.SlotType) || gradeTier > MaxGradeTier)
                    continue;
                if (!string.IsNullOrEmpty(category)
                    && !string.Equals(commonData.GetGearStatGroup(gear.SlotType), category, StringComparison.OrdinalIgnoreCase))
                    continue;
                candidates.Add(gear);
            }
            candidates.Sort((a, b) => a.Id.CompareTo(b.Id));
            return candidates;
        }

        /// <summary>
        /// Picks a slot family (SlotType) uniformly, then a template of that family uniformly, so a
        /// slot with many templates is not favoured. Returns the template id, 0 when there is none.
        /// </summary>
        public static int PickUniformByFamily(List<GearItemData> candidates)
        {
            if (candidates == null)
                return 0;
            var families = new List<List<GearItemData>>();
            var bySlot = new Dictionary<string, List<GearItemData>>();
            foreach (GearItemData gear in candidates)
            {
                if (gear == null)
                    continue;
                string key = gear.SlotType ?? "";
                List<GearItemData> family;
                if (!bySlot.TryGetValue(key, out family))
                {
                    family = new List<GearItemData>();
                    bySlot.Add(key, family);
                    families.Add(family);
                }
                family.Add(gear);
            }
            if (families.Count == 0)
                return 0;
            List<GearItemData> picked = families[UnityEngine.Random.Range(0, families.Count)];
            return picked[UnityEngine.Random.Range(0, picked.Count)].Id;
        }

        /// <summary>
        /// A family stat (ELEM_RESIST) becomes one of its members, chosen by roll: all-element or
        /// one element's resistance. Any other stat is returned unchanged.
        /// </summary>
        public static string ResolveResistanceFamilyStat(string stat, int roll)
        {
            if (stat != resistanceFamily[0])
                return stat;
            return resistanceFamily[Math.Abs(roll % resistanceFamily.Length)];
        }
    }

    /// <summary>Odds shown for enchant scrolls and awaken materials (weighted picks).</summary>
    public static class EnhancementSelectionRules
    {
        /// <summary>The chance an enchant rolls <paramref name="affix"/>: its weight over the pool's positive weights.</summary>
        public static double EnchantChance(IEnumerable<EnchantAffixData> pool, EnchantAffixData affix)
        {
            if (pool == null || affix == null || !(affix.Weight > 0))
                return 0.0;
            double total = 0.0;
            bool member = false;
            foreach (EnchantAffixData entry in pool)
            {
                if (entry == null || !(entry.Weight > 0))
                    continue;
                total += entry.Weight;
                member |= ReferenceEquals(entry, affix);
            }
            return member && total > 0 ? affix.Weight / total : 0.0;
        }

        /// <summary>
        /// The chance the first awakening line is stat1 rather than stat2, by weight. A missing
        /// stat never rolls; non-positive weights on both sides count as equal.
        /// </summary>
        public static double FirstAwakenChance(string stat1, string stat2, double weight1, double weight2)
        {
            bool has1 = !string.IsNullOrEmpty(stat1), has2 = !string.IsNullOrEmpty(stat2);
            if (!has1)
                return 0.0;
            if (!has2)
                return 1.0;
            double w1 = weight1 > 0 ? weight1 : 0.0, w2 = weight2 > 0 ? weight2 : 0.0;
            if (w1 + w2 <= 0)
                return 0.5;
            return w1 / (w1 + w2);
        }
    }
}
