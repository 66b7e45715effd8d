using System;
using System.Globalization;

namespace GameStruct
{
    /// <summary>
    /// Hero skill progression. The skill page has nine rows that unlock by the class hero's level;
    /// row r holds the progression active group ActiveGroupByRow[r] (13..18, 0 = none) and the
    /// passives PassiveRowById (ids 1..12). Each level invested costs one stat point, and a
    /// passive's investment cap grows by one every PassiveCapStepLevels hero levels.
    /// </summary>
    public static class SkillDomainRules
    {
        public const int PassiveCount = 12;
        public const int PassiveCapStepLevels = 5;
        /// <summary>Cap used when skill data has no positive MaxLevel.</summary>
        public const int DefaultMaxLevel = 10;

        static readonly int[] rowUnlockLevel = { 1, 5, 10, 15, 20, 30, 40, 50, 60 };
        static readonly int[] activeGroupByRow = { 13, 14, 0, 15, 0, 16, 0, 17, 18 };
        // Row of passive id 1..12 (index id - 1); rows 2, 4 and 6 hold two passives.
        static readonly int[] passiveRowById = { 0, 1, 2, 2, 3, 4, 4, 5, 6, 6, 7, 8 };

        /// <summary>Hero level that unlocks skill-page row 0..8; int.MaxValue for no such row.</summary>
        public static int SkillRowUnlockLevel(int row)
        {
            return row >= 0 && row < rowUnlockLevel.Length ? rowUnlockLevel[row] : int.MaxValue;
        }

        public static bool IsProgressionPassive(int passiveId)
        {
            return passiveId >= 1 && passiveId <= PassiveCount;
        }

        public static bool IsProgressionActiveGroup(int groupId)
        {
            return HeroSkillGroupRules.IsActiveGroup(groupId);
        }

        /// <summary>Hero level that unlocks a passive; 0 for an id outside 1..12.</summary>
        public static int PassiveUnlockLevel(int passiveId)
        {
            return IsProgressionPassive(passiveId) ? SkillRowUnlockLevel(passiveRowById[passiveId - 1]) : 0;
        }

        /// <summary>Hero level that unlocks an active group; 1 for groups outside the progression rows.</summary>
        public static int ActiveUnlockLevel(int groupId)
        {
            int row = Array.IndexOf(activeGroupByRow, groupId);
            return IsProgressionActiveGroup(groupId) && row >= 0 ? SkillRowUnlockLevel(row) : 1;
        }

        public static bool IsPassiveSkillUnlocked(int heroLevel, int passiveId)
        {
            return IsProgressionPassive(passiveId) && heroLevel >= PassiveUnlockLevel(passiveId);
        }

        /// <summary>Progression groups unlock with their row; every other group is always available.</summary>
        public static bool IsActiveSkillUnlocked(int heroLevel, int groupId)
        {
            return !IsProgressionActiveGroup(groupId) || heroLevel >= ActiveUnlockLevel(groupId);
        }

        /// <summary>
        /// The passive level the hero's level allows: 1 at levels 1..4, one more every 5 levels,
        /// never above the authored maximum. 0 below hero level 1.
        /// </summary>
        public static int PassiveInvestmentMaxLevel(int authoredMax, int heroLevel)
        {
            if (authoredMax <= 0 || heroLevel < 1)
                return 0;
            return Math.Min(authoredMax, heroLevel / PassiveCapStepLevels + 1);
        }

        /// <summary>The next hero level that raises the passive cap; -1 once the authored maximum is reached.</summary>
        public static int NextPassiveCapHeroLevel(int authoredMax, int heroLevel)
        {
            int level = Math.Max(0, heroLevel);
            if (authoredMax <= 0 || PassiveInvestmentMaxLevel(authoredMax, level) >= authoredMax)
                return -1;
            return (level / PassiveCapStepLevels + 1) * PassiveCapStepLevels;
        }

        /// <summary>Stat points a reset gives back: one per invested level, up to the authored maximum.</summary>
        public static int ResetRefundStatPoints(int level, int authoredMax)
        {
            return Math.Max(0, Math.Min(level, authoredMax));
        }

        /// <summary>A stored skill level kept in 0..MaxLevel (0 = not learned; MaxLevel 0 or less means 10).</summary>
        public static int ClampLevel(SkillData skill, int level)
        {
            int max = skill != null && skill.MaxLevel > 0 ? skill.MaxLevel : DefaultMaxLevel;
            return Math.Max(0, Math.Min(level, max));
        }

        /// <summary>A progression active can be equipped once its row is unlocked and it has a level.</summary>
        public static bool CanEquipProgressionActive(SkillData skill, int classLevel, int skillLevel)
        {
            return skill != null && IsProgressionActiveGroup(skill.GroupId)
                && IsActiveSkillUnlocked(classLevel, skill.GroupId) && skillLevel >= 1;
        }

        /// <summary>
        /// The skill whose values a description shows: the hit skill (HitSkillId, stored under
        /// CreatureType NONE as Skill does, else under the skill's own type) or the skill itself.
        /// </summary>
        public static SkillData ResolveDisplayValueSource(CommonData commonData, SkillData skill)
        {
            if (skill == null || skill.HitSkillId <= 0 || commonData == null)
                return skill;
            return commonData.GetSkillData(CreatureType.NONE, skill.HitSkillId)
                ?? commonData.GetSkillData(skill.CreatureType, skill.HitSkillId)
                ?? skill;
        }

        /// <summary>Cast reach: the skill's TargetRange grown by the SkillArea percent stat.</summary>
        public static float EffectiveCastRange(SkillData skill, double skillArea)
        {
            if (skill == null)
                return 0f;
            double area = double.IsNaN(skillArea) || double.IsInfinity(skillArea) ? 0.0 : Math.Max(-100.0, skillArea);
            return (float)(skill.TargetRange * (1.0 + area * 0.01));
        }

        /// <summary>
        /// Extra height for an effect on a boss: BossBottom is a share of the target's collider
        /// height (negative lowers it toward the feet). 0 for other targets.
        /// </summary>
        public static float ResolveBossFootAnchorYOffset(float bossBottom, bool isBossTarget, float box2DSizeY)
        {
            if (!isBossTarget || bossBottom == 0f || float.IsNaN(bossBottom))
                return 0f;
            return bossBottom * box2DSizeY;
        }

        /// <summary>Speed multiplier of a slow: 1 - value, with the value (a fraction) held in 0..1.</summary>
        public static double SpeedDownFactor(double value)
        {
            if (double.IsNaN(value))
                return 1.0;
            return 1.0 - Math.Max(0.0, Math.Min(1.0, value));
        }

        /// <summary>A passive's bonus as shown: HP regeneration is flat per second, the rest are percents.</summary>
        public static string FormatPassiveDisplayValue(AbilityType ability, double value)
        {
            string number = value.ToString("0.##", CultureInfo.InvariantCulture);
            return ability == AbilityType.HpRegen ? number : number + "%";
        }
    }
}
