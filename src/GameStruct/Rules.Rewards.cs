using System;
using System.Collections.Generic;

namespace GameStruct
{
    /// <summary>
    /// Automatic opening of reward boxes. A kind auto-opens once its unlock rune is bought or the
    /// automation DLC's benefits apply; the wait between opens is the kind's base interval
    /// (rule AUTO_OPEN_BOX_INTERVAL_*) shortened by the reduce runes, in percent.
    /// </summary>
    public static class RandomBoxAutoOpenRules
    {
        /// <summary>Reductions never take more than this share of the interval.</summary>
        public const double MaxReducePercent = 90.0;
        const double DefaultMinInterval = 1.0;
        static readonly double[] defaultInterval = { 10.0, 20.0, 30.0 };
        static readonly string[] intervalKeys = { "AUTO_OPEN_BOX_INTERVAL_NORMAL", "AUTO_OPEN_BOX_INTERVAL_STAGE_BOSS", "AUTO_OPEN_BOX_INTERVAL_ACT_BOSS" };

        public static bool IsUnlocked(double unlockRuneBonus, bool dlcBenefit)
        {
            return dlcBenefit || unlockRuneBonus > 0;
        }

        /// <summary>The DLC's benefits apply in a development build or when the server says the DLC is owned.</summary>
        public static bool HasDlcBenefit(bool isDevBuild, string ownershipHint)
        {
            return isDevBuild || ownershipHint == "owned";
        }

        public static bool IsAutoOpenUnlockEffect(RuneEffectType effect)
        {
            return effect == RuneEffectType.AutoOpenNormalBox || effect == RuneEffectType.AutoOpenStageBossBox
                || effect == RuneEffectType.AutoOpenActBossBox;
        }

        /// <summary>
        /// Seconds between automatic opens of a kind: base interval x (1 - (kind + all reduce) / 100),
        /// the reduction held at 90% and the result at AUTO_OPEN_BOX_MIN_INTERVAL or more. A kind that
        /// is not unlocked keeps its base interval.
        /// </summary>
        public static float IntervalSeconds(CommonData commonData, TordeTec.RandomBoxKind kind, double unlockRuneBonus,
            double kindReducePercent, double allReducePercent, bool dlcBenefit)
        {
            int index = kind == TordeTec.RandomBoxKind.Normal ? 0 : kind == TordeTec.RandomBoxKind.StageBoss ? 1 : 2;
            double interval = Rule(commonData, intervalKeys[index], defaultInterval[index]);
            double minimum = Rule(commonData, "AUTO_OPEN_BOX_MIN_INTERVAL", DefaultMinInterval);
            // Reduce runes only shorten a kind that auto-opens at all.
            double reduce = IsUnlocked(unlockRuneBonus, dlcBenefit) ? Finite(kindReducePercent) + Finite(allReducePercent) : 0.0;
            reduce = Math.Max(0.0, Math.Min(MaxReducePercent, reduce));
            return (float)Math.Max(minimum, interval * (1.0 - reduce * 0.01));
        }

        static double Rule(CommonData commonData, string key, double fallback)
        {
            double value = commonData != null ? commonData.GetRuleServer(key) : 0.0;
            return value > 0 && !double.IsInfinity(value) ? value : fallback;
        }

        static double Finite(double value)
        {
            return double.IsNaN(value) || double.IsInfinity(value) ? 0.0 : value;
        }
    }

    /// <summary>
    /// Coin dropped by campaign monsters. A stage boss pays the stage's coin times its
    /// difficulty's rule STAGE_BOSS_COIN_MULT_{difficulty} (8 when unset); an act boss pays the
    /// previous stage's coin times 30 times ACT_BOSS_COIN_STAGE_RATIO (1 when unset).
    /// </summary>
    public static class CoinRewardRules
    {
        public const double DefaultStageBossMultiplier = 8.0;
        public const double ActBossMultiplier = 30.0;

        public static string StageBossRule(int difficulty)
        {
            return "STAGE_BOSS_COIN_MULT_" + Math.Max(1, Math.Min(5, difficulty));
        }

        public static double BaseCoin(double stageCoin, double previousStageCoin, bool isStageBoss, bool isActBoss,
            int difficulty, double stageBossRule, double actBossRatio)
        {
            double coin;
            if (isActBoss)
                coin = previousStageCoin * ActBossMultiplier * (actBossRatio > 0 ? actBossRatio : 1.0);
            else if (isStageBoss)
                coin = stageCoin * (stageBossRule > 0 ? stageBossRule : DefaultStageBossMultiplier);
            else
                coin = stageCoin;
            return double.IsNaN(coin) || double.IsInfinity(coin) || coin < 0 ? 0.0 : coin;
        }

        /// <summary>
        /// (base + flat add) scaled by the kind's and the general percent bonuses, then the
        /// unscaled add on top. Never negative.
        /// </summary>
        public static double Compute(double baseCoin, double flatAdd, double kindPercent, double generalPercent, double unscaledAdd)
        {
            double scale = Math.Max(0.0, 1.0 + (kindPercent + generalPercent) * 0.01);
            double coin = (baseCoin + flatAdd) * scale + unscaledAdd;
            return double.IsNaN(coin) || double.IsInfinity(coin) || coin < 0 ? 0.0 : coin;
        }
    }

    /// <summary>
    /// League rewards: a draw or a defeat pays the rule ratio of a victory, karma per match grows
    /// with the league (LEAGUE_MATCH_KARMA_BASE + (DataId - 1) * LEAGUE_MATCH_KARMA_STEP), and the
    /// reward bands list rank ranges first, then percentiles (basis points up to 10000).
    /// </summary>
    public static class LeagueRewardRules
    {
        public const int MaxPercentThreshold = 10000;

        public static double MatchMultiplier(LeagueMatchOutcome outcome, double drawRatio, double defeatRatio)
        {
            switch (outcome)
            {
                case LeagueMatchOutcome.Victory: return 1.0;
                case LeagueMatchOutcome.Draw: return Ratio(drawRatio);
                default: return Ratio(defeatRatio);
            }
        }

        public static long MatchKarma(int leagueDataId, Func<string, double> rule)
        {
            if (rule == null || leagueDataId < 1)
                return 0;
            double karma = rule("LEAGUE_MATCH_KARMA_BASE") + (leagueDataId - 1) * rule("LEAGUE_MATCH_KARMA_STEP");
            return double.IsNaN(karma) || karma <= 0 ? 0 : karma >= long.MaxValue ? long.MaxValue : (long)Math.Floor(karma);
        }

        /// <summary>
        /// Throws ArgumentException unless there is at least one band, rank-range thresholds start
        /// at 1 or more and rise, every percentile band follows them, and percentile thresholds
        /// rise within 1..10000.
        /// </summary>
        public static void ValidateBands(IReadOnlyList<LeagueRewardBand> bands)
        {
            if (bands == null || bands.Count == 0)
                throw new ArgumentException("No league reward bands.", nameof(bands));
            bool inPercent = false;
            int last = 0;
            for (int i = 0; i < bands.Count; i++)
            {
                LeagueRewardBand band = bands[i];
                if (band == null)
                    throw new ArgumentException("Missing league reward band " + i + ".", nameof(bands));
                bool percent = band.Kind != LeagueRewardBandKind.RankRange;
                if (percent && !inPercent)
                {
                    inPercent = true;
                    last = 0;
                }
                else if (!percent && inPercent)
                    throw new ArgumentException("A rank range follows a percentile band.", nameof(bands));
                if (band.Threshold <= last || (percent && band.Threshold > MaxPercentThreshold))
                    throw new ArgumentException("League reward band " + i + " is out of order.", nameof(bands));
                last = band.Threshold;
            }
        }

        static double Ratio(double value)
        {
            return double.IsNaN(value) ? 0.0 : Math.Max(0.0, Math.Min(1.0, value));
        }
    }

    /// <summary>
    /// Keeps the automation sale window (grades 0..SellMaxGrade) and synthesis window
    /// (SynthMinGrade..SynthMaxGrade, at most grade 6) apart. The side the user just edited wins;
    /// the other side gives way and is switched off when no grade is left for it.
    /// </summary>
    public static class AutomationGradeEditRules
    {
        public const int MaxGrade = 7;
        public const int MaxSynthGrade = 6;

        public static AutomationGradeAdjustment Normalize(AutomationConfigProperty cfg, AutomationGradeEdit edited)
        {
            if (cfg == null)
                return AutomationGradeAdjustment.None;
            cfg.SellMaxGrade = Math.Max(0, Math.Min(MaxGrade, cfg.SellMaxGrade));
            cfg.SynthMinGrade = Math.Max(0, Math.Min(MaxSynthGrade, cfg.SynthMinGrade));
            cfg.SynthMaxGrade = Math.Max(0, Math.Min(MaxSynthGrade, cfg.SynthMaxGrade));
            if (cfg.SynthMaxGrade < cfg.SynthMinGrade)
            {
                if (edited == AutomationGradeEdit.SynthMax)
                    cfg.SynthMinGrade = cfg.SynthMaxGrade;
                else
                    cfg.SynthMaxGrade = cfg.SynthMinGrade;
            }
            if (!cfg.SellEnabled || !cfg.SynthEnabled || cfg.SellMaxGrade < cfg.SynthMinGrade)
                return AutomationGradeAdjustment.None;

            if (edited == AutomationGradeEdit.Sell)
            {
                int min = cfg.SellMaxGrade + 1;
                if (min > MaxSynthGrade)
                {
                    cfg.SynthEnabled = false;
                    return AutomationGradeAdjustment.SynthDisabled;
                }
                cfg.SynthMinGrade = min;
                if (cfg.SynthMaxGrade < min)
                    cfg.SynthMaxGrade = min;
                return AutomationGradeAdjustment.SynthMin;
            }
            if (cfg.SynthMinGrade == 0)
            {
                cfg.SellEnabled = false;
                return AutomationGradeAdjustment.SellDisabled;
            }
            cfg.SellMaxGrade = cfg.SynthMinGrade - 1;
            return AutomationGradeAdjustment.SellMax;
        }
    }
}
