using System;
using System.Collections.Generic;

namespace GameStruct
{
    /// <summary>
    /// League calendar and combat rules shared with the server. Days and months are UTC; the
    /// first <see cref="AggregationMinutes"/> minutes of each UTC day are the aggregation window,
    /// in which the previous day is tallied and no match is admitted.
    /// </summary>
    public static class LeagueBattleRules
    {
        public const int AggregationMinutes = 10;

        /// <summary>Start (00:00 UTC) of the league day holding <paramref name="utc"/>.</summary>
        public static DateTime DayStart(DateTime utc)
        {
            DateTime u = utc.Kind == DateTimeKind.Local ? utc.ToUniversalTime() : utc;
            return new DateTime(u.Year, u.Month, u.Day, 0, 0, 0, DateTimeKind.Utc);
        }

        /// <summary>First day (00:00 UTC) of the month holding <paramref name="utc"/>.</summary>
        public static DateTime MonthStart(DateTime utc)
        {
            DateTime day = DayStart(utc);
            return new DateTime(day.Year, day.Month, 1, 0, 0, 0, DateTimeKind.Utc);
        }

        public static bool IsAggregationWindow(DateTime utc)
        {
            DateTime u = utc.Kind == DateTimeKind.Local ? utc.ToUniversalTime() : utc;
            return u - DayStart(u) < TimeSpan.FromMinutes(AggregationMinutes);
        }

        /// <summary>Rewards tallied for a league day can be claimed until that day ends.</summary>
        public static DateTime ClaimDeadlineUtc(DateTime dayUtc)
        {
            return DayStart(dayUtc).AddDays(1);
        }

        /// <summary>When matches are admitted again: the end of the current (or next) aggregation window.</summary>
        public static DateTime NextAdmissionsOpenUtc(DateTime utc)
        {
            DateTime open = DayStart(utc).AddMinutes(AggregationMinutes);
            DateTime u = utc.Kind == DateTimeKind.Local ? utc.ToUniversalTime() : utc;
            return u < open ? open : open.AddDays(1);
        }

        /// <summary>The blood curse tick: <paramref name="percent"/> % of the target's max HP.</summary>
        public static double BloodCurseDamage(double maxHp, double percent)
        {
            if (maxHp <= 0 || percent <= 0 || double.IsNaN(maxHp) || double.IsNaN(percent)) return 0;
            return maxHp * percent * 0.01;
        }
    }

    /// <summary>
    /// The 11 relics (levels 0 to 100, index = id - 1), bought with karma. Rates and costs come
    /// from the rule table: RELIC_RATE_{id} (% per level), RELIC_TOTAL_RATE_{row} (% per total
    /// level inside that row's 100-level range), RELIC_COST_BASE and RELIC_COST_STEP (karma for
    /// level n to n+1 = base + n * step).
    /// </summary>
    public class RelicRules
    {
        public const int RelicCount = 11;
        public const int MaxLevel = 100;

        /// <summary>The ability each 100-level row of the total level raises (TEXT_ABILITY_ + name).</summary>
        public static readonly string[] TotalAbilities = new string[]
        {
            "GOLD", "ATTACK", "HP", "DEFENSE", "CRITICAL_CHANCE", "CRITICAL_DAMAGE",
            "ATTACK_SPEED", "PENETRATION", "ELEM_RESIST", "DODGE", "BLOCK"
        };

        private readonly Func<string, double> rule;

        public RelicRules(Func<string, double> ruleServer)
        {
            rule = ruleServer ?? (key => 0.0);
        }

        public static string RateKey(int id)
        {
            return "RELIC_RATE_" + id;
        }

        public static string TotalRateKey(int row)
        {
            return "RELIC_TOTAL_RATE_" + row;
        }

        /// <summary>An 11-entry copy with each level clamped to 0..100; null gives all zero.</summary>
        public static byte[] CopyLevels(byte[] levels)
        {
            byte[] copy = new byte[RelicCount];
            if (levels != null)
            {
                for (int i = 0; i < copy.Length && i < levels.Length; i++)
                    copy[i] = (byte)Math.Min((int)levels[i], MaxLevel);
            }
            return copy;
        }

        public static int Total(byte[] levels)
        {
            if (levels == null) return 0;
            int total = 0;
            for (int i = 0; i < levels.Length && i < RelicCount; i++)
                total += levels[i];
            return total;
        }

        public bool CostsConfigured
        {
            get { return rule("RELIC_COST_BASE") > 0; }
        }

        /// <summary>Karma to raise a relic from <paramref name="from"/> to <paramref name="to"/>; 0 for no steps.</summary>
        public long Quote(int from, int to)
        {
            from = Math.Max(0, from);
            to = Math.Min(MaxLevel, to);
            double baseCost = rule("RELIC_COST_BASE");
            double step = rule("RELIC_COST_STEP");
            long total = 0;
            for (int n = from; n < to; n++)
                total = checked(total + (long)Math.Ceiling(baseCost + n * step));
            return total;
        }

        /// <summary>The highest level reachable from <paramref name="level"/> with <paramref name="karma"/>.</summary>
        public int AffordableTarget(int level, long karma)
        {
            if (!CostsConfigured) return level;
            int target = level;
            while (target < MaxLevel && Quote(level, target + 1) <= karma)
                target++;
            return target;
        }

        /// <summary>
        /// The encounter bonuses: relics 2 to 5 add damage against act bosses, stage bosses,
        /// league heroes and league rosters; relics 6 to 9 cut the damage taken from the same.
        /// </summary>
        public RelicContextBonus Resolve(byte[] levels)
        {
            RelicTarget[] targets = { RelicTarget.LEAGUE_ACT_BOSS, RelicTarget.STANCE_BOSS, RelicTarget.LEAGUE_PLAYER_HERO, RelicTarget.LEAGUE_OPPONENT_ROSTER };
            int size = 0;
            foreach (RelicTarget t in targets)
                size = Math.Max(size, (int)t + 1);
            double[] outgoing = new double[size];
            double[] incoming = new double[size];
            for (int i = 0; i < targets.Length; i++)
            {
                outgoing[(int)targets[i]] = Value(2 + i, Level(levels, 2 + i));
                incoming[(int)targets[i]] = Value(6 + i, Level(levels, 6 + i));
            }
            return new RelicContextBonus(outgoing, incoming);
        }

        /// <summary>
        /// Adds the total-level rows (TotalAbilities 2 to 11; row 1, gold, is read by the coin
        /// rules) to the battle parameters: flat stats as percent increases, rates as points.
        /// </summary>
        public void ApplyTotals(ref BattleParameter param, byte[] levels)
        {
            int total = Total(levels);
            if (total <= 0) return;
            param.Damage *= 1 + TotalValue(2, total) * 0.01;
            param.Hp *= 1 + TotalValue(3, total) * 0.01;
            param.Defense *= 1 + TotalValue(4, total) * 0.01;
            param.CriticalProb += TotalValue(5, total) * 0.01;
            param.CriticalDamage += TotalValue(6, total) * 0.01;
            param.AttackSpeed *= 1 + TotalValue(7, total) * 0.01;
            param.Penetration += TotalValue(8, total) * 0.01;
            param.ElemResist += TotalValue(9, total) * 0.01;
            param.Dodge += TotalValue(10, total) * 0.01;
            param.Block += TotalValue(11, total) * 0.01;
        }

        private static int Level(byte[] levels, int id)
        {
            return levels != null && id >= 1 && id <= levels.Length ? levels[id - 1] : 0;
        }

        /// <summary>The relic's own bonus in percent at that level.</summary>
        public double Value(int id, int level)
        {
            return Math.Max(0, Math.Min(MaxLevel, level)) * rule(RateKey(id));
        }

        /// <summary>Bonus in percent of total-level row <paramref name="row"/> (1-based) at that total level.</summary>
        public double TotalValue(int row, int totalLevel)
        {
            int inRow = Math.Max(0, Math.Min(MaxLevel, totalLevel - (row - 1) * MaxLevel));
            return inRow * rule(TotalRateKey(row));
        }
    }
}
