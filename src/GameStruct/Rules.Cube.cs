using System;
using System.Collections.Generic;

namespace GameStruct
{
    /// <summary>
    /// Blacksmith cube rules. Gear synthesis and crafting work in eight level bands (index 0..7)
    /// that overlap by a few levels and together cover gear levels 1..100; band i opens at
    /// blacksmith level UnlockBlacksmithLevel[i] and crafts with material grade i. Sales open at
    /// blacksmith level 2 and stop at the top gear level of the highest unlocked difficulty.
    /// </summary>
    public static class CubeBandRules
    {
        public const int BandCount = 8;
        /// <summary>Input grades that can be synthesized (0..6); grade 7 is the top.</summary>
        public const int SynthInputGrades = 7;
        public const int SellUnlockBlacksmithLevel = 2;
        /// <summary>Gear levels per difficulty (difficulty d covers (d-1)*20+1 .. d*20).</summary>
        public const int LevelsPerDifficulty = 20;

        public static readonly IReadOnlyList<int> BandMin = new[] { 1, 13, 25, 37, 49, 61, 73, 85 };
        public static readonly IReadOnlyList<int> BandMax = new[] { 16, 28, 40, 52, 64, 76, 88, 100 };
        public static readonly IReadOnlyList<int> UnlockBlacksmithLevel = new[] { 1, 5, 10, 20, 30, 40, 50, 60 };
        public static readonly IReadOnlyList<long> CraftGoldByBand = new[] { 1000L, 3000L, 10000L, 30000L, 100000L, 300000L, 1000000L, 3000000L };

        static readonly int[] craftOreCount = { 3, 3, 4, 4, 5, 5, 6, 6 };
        static readonly int[] craftSpecialCount = { 1, 1, 1, 1, 2, 2, 2, 2 };
        static readonly string[] craftCategories = { "Weapon", "Armor", "Accessory" };

        public static bool IsValidBand(int band)
        {
            return band >= 0 && band < BandCount && BandMin[band] >= 1 && BandMax[band] >= BandMin[band];
        }

        public static bool IsUnlocked(int band, int blacksmithLevel)
        {
            return IsValidBand(band) && blacksmithLevel >= UnlockBlacksmithLevel[band];
        }

        public static bool InBand(int band, int level)
        {
            return IsValidBand(band) && level >= BandMin[band] && level <= BandMax[band];
        }

        public static bool IsSellUnlocked(int blacksmithLevel)
        {
            return blacksmithLevel >= SellUnlockBlacksmithLevel;
        }

        /// <summary>Highest sellable gear level: the top level of the highest unlocked difficulty (1..5).</summary>
        public static int SaleLevelCap(int maxUnlockedDifficulty)
        {
            int difficulty = Math.Max(1, Math.Min(5, maxUnlockedDifficulty));
            return difficulty * LevelsPerDifficulty;
        }

        public static bool IsSellableGearLevel(int level, int maxUnlockedDifficulty)
        {
            return level >= 1 && level <= SaleLevelCap(maxUnlockedDifficulty);
        }

        /// <summary>Great-success chance of a 9-material synthesis, in percent; 0 where no grade two up exists.</summary>
        public static int MaterialSynthGreatSuccessPercent(int grade)
        {
            return grade >= 0 && grade + 2 <= 7 ? 5 : 0;
        }

        /// <summary>
        /// Plain-success chance out of 10000: 70% at grade 0, 6 points less per grade, plus 0.25
        /// points per blacksmith level above 1 (at most +15), never past what the great chance leaves.
        /// </summary>
        public static int GetMaterialSynthSuccessBasisPoints(int grade, int blacksmithLevel)
        {
            if (grade < 0 || grade >= SynthInputGrades)
                return 0;
            int basis = 7000 - 600 * grade + Math.Min(1500, Math.Max(0, blacksmithLevel - 1) * 25);
            int room = 10000 - MaterialSynthGreatSuccessPercent(grade) * 100;
            return Math.Max(0, Math.Min(room, basis));
        }

        /// <summary>
        /// A craft category is Weapon, Armor or Accessory; accessories need a material grade of at
        /// least 2 (grade tier 3, the lowest tier an accessory rolls).
        /// </summary>
        public static bool IsCraftCategoryBandValid(string category, int band)
        {
            if (!IsValidBand(band) || Array.IndexOf(craftCategories, category) < 0)
                return false;
            return category != "Accessory" || CraftMaterialGradeIndex(band) + 1 >= 3;
        }

        /// <summary>Band i crafts with materials (and yields gear) of grade index i.</summary>
        public static int CraftMaterialGradeIndex(int band)
        {
            return Math.Max(0, Math.Min(7, band));
        }

        public static int GetCraftOreCount(int gradeIndex)
        {
            return craftOreCount[Math.Max(0, Math.Min(7, gradeIndex))];
        }

        public static int GetCraftSpecialCount(int gradeIndex)
        {
            return craftSpecialCount[Math.Max(0, Math.Min(7, gradeIndex))];
        }

        /// <summary>Materials one craft consumes (ore plus special).</summary>
        public static long GetCraftMaterialCount(int gradeIndex)
        {
            return (long)GetCraftOreCount(gradeIndex) + GetCraftSpecialCount(gradeIndex);
        }

        /// <summary>
        /// Gear synthesis pity counters, one byte per (band, input grade): index band * 7 + grade.
        /// Returns a 56-byte array holding what fits of <paramref name="counts"/>.
        /// </summary>
        public static byte[] NormalizeSynthPityCounts(byte[] counts)
        {
            byte[] normalized = new byte[BandCount * SynthInputGrades];
            if (counts != null)
                Array.Copy(counts, normalized, Math.Min(counts.Length, normalized.Length));
            return normalized;
        }

        public static int GetSynthPityFailureCount(byte[] counts, int band, int inputGrade)
        {
            if (counts == null || band < 0 || band >= BandCount || inputGrade < 0 || inputGrade >= SynthInputGrades)
                return 0;
            int index = band * SynthInputGrades + inputGrade;
            return index < counts.Length ? counts[index] : 0;
        }
    }
}
