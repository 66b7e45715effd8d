using System;

namespace GameStruct
{
    /// <summary>
    /// Class mastery: the first hero of each class (slot 0 of its block of 100 ids) turns exp
    /// beyond level 100 into mastery exp. Mastery level n to n+1 costs CLASS_MASTERY_EXP_BASE +
    /// n * CLASS_MASTERY_EXP_STEP (rule table).
    /// </summary>
    public class ClassMasteryRules
    {
        public const int UnlockHeroLevel = 100;

        private readonly Func<string, double> rule;

        public ClassMasteryRules(Func<string, double> ruleServer)
        {
            rule = ruleServer ?? (key => 0.0);
        }

        public static bool IsBaseClass(HeroStatusProperty hero)
        {
            return hero != null && hero.DataId >= 1 && (hero.DataId - 1) % 100 == 0;
        }

        public static bool IsUnlocked(HeroStatusProperty hero)
        {
            return IsBaseClass(hero) && hero.Level >= UnlockHeroLevel;
        }

        /// <summary>
        /// The part of <paramref name="pendingExp"/> that lands beyond <paramref name="levelCapTotalExp"/>
        /// (the total exp of level 100), i.e. what becomes mastery exp.
        /// </summary>
        public static long EligibleExp(long pendingExp, int level, double exp, long levelCapTotalExp)
        {
            if (pendingExp <= 0) return 0L;
            double over = exp + pendingExp - levelCapTotalExp;
            if (over <= 0) return 0L;
            return (long)Math.Min(pendingExp, Math.Floor(over));
        }

        /// <summary>Exp from mastery level <paramref name="masteryLevel"/> to the next.</summary>
        public long RequiredExp(int masteryLevel)
        {
            double need = rule("CLASS_MASTERY_EXP_BASE") + Math.Max(0, masteryLevel) * rule("CLASS_MASTERY_EXP_STEP");
            return need > 0 ? (long)Math.Ceiling(need) : 0L;
        }

        /// <summary>Mastery exp needed to reach <paramref name="masteryLevel"/> from 0.</summary>
        public long TotalExp(int masteryLevel)
        {
            long total = 0;
            for (int n = 0; n < masteryLevel; n++)
                total = checked(total + RequiredExp(n));
            return total;
        }
    }

    /// <summary>
    /// Combat settings the server sends with a league admission: the match time limit and the
    /// damage scale (percent) applied to every league hit.
    /// </summary>
    [Serializable]
    public class LeagueCombatRules
    {
        public float TimeLimitSeconds;
        public double DamageScalePercent = 100.0;

        public double ScaleDamage(double damage)
        {
            return DamageScalePercent > 0 ? damage * DamageScalePercent * 0.01 : damage;
        }
    }
}
