/*
 * Turns a reward preview into display strings through a caller-supplied text(key, args) lookup. It
 * builds one table row per band, chest labels and tooltips with grade odds and family percentages,
 * and countdowns to the claim deadline or to admissions reopening. The public methods that take a
 * preview call IsValid first and throw ArgumentException when it fails. Their indexing into Boxes,
 * Materials and GearBoxes relies on that check. Literal backslash-n sequences in tooltip text are
 * turned into real newlines.
 */
using System;
using System.Globalization;

namespace TordeTec
{
    public static class LeagueRewardText
    {
        public static Row[] Rows(LeagueRewardPreviewDto preview, Func<string, object[], string> text)
        {
            if (preview == null || !preview.IsValid())
                throw new ArgumentException("Invalid reward preview.");
            var rows = new Row[preview.Bands.Length];
            // next holds the first rank of the current range band. Bands RankRange 1, RankRange 10
            // and a percentage band 2500 give "1" via TEXT_RANK, then a 2-10 range, then a
            // percentage with 25 as its argument. A threshold of 10000 uses the remaining-players
            // text instead.
            int next = 1;
            for (int i = 0; i < rows.Length; i++)
            {
                LeagueRewardBandDto band = preview.Bands[i];
                string rank = band.Kind == GameStruct.LeagueRewardBandKind.RankRange
                    ? (next == band.Threshold
                        ? text("TEXT_RANK", new object[] { next })
                        : text("TEXT_LEAGUE_REWARD_RANK_RANGE", new object[] { next, band.Threshold }))
                    : band.Threshold == 10000
                        ? text("TEXT_LEAGUE_REWARD_REMAINING", new object[0])
                        : text("TEXT_LEAGUE_REWARD_PERCENT", new object[] { band.Threshold / 100.0 });
                // Only rank-range bands advance next; percentage bands leave it unchanged.
                if (band.Kind == GameStruct.LeagueRewardBandKind.RankRange)
                    next = band.Threshold + 1;
                // From version 6, this column shows the band's gear chest, or a dash when the band
                // has none. Earlier versions show the ticket count in a colour tag. Items puts
                // this column above the two material chests and their counts.
                string tickets = preview.PolicyVersion >= 6
                    ? band.GearBoxes.Length == 0 ? "—" : GearChestLabel(band.GearBoxes[0], text)
                    : "<color=#FFD978>" + text("TEXT_LEAGUE_REWARD_TICKETS", new object[] { band.Tickets }) + "</color>";
                rows[i] = new Row
                {
                    Rank = rank,
                    Tickets = tickets,
                    Items = tickets + "\n" + text("TEXT_LEAGUE_REWARD_CHEST_PAIR", new object[] {
                    MaterialChestName(band.Materials[0].Kind, text), band.Materials[0].Count,
                    MaterialChestName(band.Materials[1].Kind, text), band.Materials[1].Count }),
                };
            }
            return rows;
        }

        /// <summary>
        /// Kinds 6, 5 and 4 get their own colours, and every other kind uses the second entry. The
        /// label text comes from a per-kind key.
        /// </summary>
        private static string TierLabel(string kind, Func<string, object[], string> text)
        {
            string[] colors = { "", "D8D5CC", "92D5AB", "83C9FF", "E3A2FF" };
            string color = kind == "6" ? colors[4] : kind == "5" ? colors[3] : kind == "4" ? colors[2] : colors[1];
            return "<color=#" + color + ">" + text("TEXT_LEAGUE_MATERIAL_TIER_" + kind, new object[0]) + "</color>";
        }

        public static string ChestIcon(int kind)
        {
            if (kind < 1 || kind > 6)
                throw new ArgumentOutOfRangeException("kind");
            // Pairs kinds onto three icons: 1 and 2 give box01, 3 and 4 give box02, and 5 and 6
            // give box03.
            return "box0" + ((kind + 1) / 2).ToString(CultureInfo.InvariantCulture);
        }

        public static string ChestLabel(LeagueMaterialChestDto chest, Func<string, object[], string> text)
        {
            return MaterialChestName(chest.Kind, text) + " ×" + chest.Count;
        }

        private static string MaterialChestName(int kind, Func<string, object[], string> text)
        {
            return text("TEXT_LEAGUE_CHEST_TITLE", new object[] { TierLabel(kind.ToString(CultureInfo.InvariantCulture), text) });
        }

        public static string GearChestLabel(LeagueMaterialChestDto chest, Func<string, object[], string> text)
        {
            return text("TEXT_LEAGUE_GEAR_CHEST_TITLE", new object[] { TierLabel(chest.Kind.ToString(CultureInfo.InvariantCulture), text) }) + " ×" + chest.Count;
        }

        public static string GearChestTooltip(LeagueRewardPreviewDto preview, int kind, Func<string, object[], string> text)
        {
            if (preview == null || !preview.IsValid() || kind < 1 || kind > 6)
                throw new ArgumentException("Invalid gear chest.");
            LeagueRewardChestDto box = preview.Boxes[kind - 1];
            // From version 8, gear chests have their own grade weights; before that they show the
            // material chest's grade weights.
            int[] weights = preview.PolicyVersion >= 8 ? box.GearWeights : box.Weights;
            // Names the three consecutive grades starting at FirstGradeIndex, each followed by its
            // weight.
            return (text("TEXT_LEAGUE_GEAR_CHEST_TITLE", new object[] { TierLabel(kind.ToString(CultureInfo.InvariantCulture), text) }) + "\n" + text("TEXT_LEAGUE_GEAR_CHEST_DETAILS", new object[] { text("TEXT_ITEM_CLASS_" + box.FirstGradeIndex, new object[0]), weights[0], text("TEXT_ITEM_CLASS_" + (box.FirstGradeIndex + 1), new object[0]), weights[1], text("TEXT_ITEM_CLASS_" + (box.FirstGradeIndex + 2), new object[0]), weights[2] })).Replace("\\n", "\n");
        }

        /// <summary>
        /// Each family's share adds up, over the three grades, grade weight divided by total grade
        /// weight times family weight divided by family total. For kind 1 at v9 the grade weights
        /// are 60/30/10 and grade 0 uses 100/0/0. With FamilyWeights 1/1/1 the result is
        /// 73.33/13.33/13.33.
        /// </summary>
        public static double[] FamilyPercentages(LeagueRewardPreviewDto preview, int kind)
        {
            if (preview == null || !preview.IsValid() || kind < 1 || kind > 6)
                throw new ArgumentException("Invalid reward preview/chest.");
            LeagueRewardChestDto box = preview.Boxes[kind - 1];
            var result = new double[3];
            int total = 0;
            foreach (int weight in box.Weights)
                total += weight;
            for (int i = 0; i < box.Weights.Length; i++)
            {
                // From version 4, only overall grade 0 uses the common weights, and only kind 1
                // contains it.
                int[] famWeights = preview.PolicyVersion >= 4 && box.FirstGradeIndex + i == 0
                    ? preview.CommonGradeFamilyWeights : box.FamilyWeights;
                double famBase = famWeights[0] + famWeights[1] + famWeights[2];
                for (int j = 0; j < result.Length; j++)
                    result[j] += 100.0 * box.Weights[i] / total * famWeights[j] / famBase;
            }
            return result;
        }

        public static string ChestTooltip(LeagueRewardPreviewDto preview, int kind, Func<string, object[], string> text)
        {
            double[] p = FamilyPercentages(preview, kind);
            LeagueRewardChestDto box = preview.Boxes[kind - 1];
            string title = text("TEXT_LEAGUE_CHEST_TITLE", new object[] { TierLabel(kind.ToString(CultureInfo.InvariantCulture), text) });
            string details = text("TEXT_LEAGUE_CHEST_DETAILS", new object[] {
                text("TEXT_ITEM_CLASS_" + box.FirstGradeIndex, new object[0]), box.Weights[0],
                text("TEXT_ITEM_CLASS_" + (box.FirstGradeIndex + 1), new object[0]), box.Weights[1],
                text("TEXT_ITEM_CLASS_" + (box.FirstGradeIndex + 2), new object[0]), box.Weights[2],
                Percent(p[0]), Percent(p[1]), Percent(p[2]) });
            // The note about the lowest grade appears only for kind 1 from version 4.
            if (preview.PolicyVersion >= 4 && box.FirstGradeIndex == 0)
                details += "\n" + text("TEXT_LEAGUE_CHEST_COMMON_NOTE", new object[0]);
            return (title + "\n" + details).Replace("\\n", "\n");
        }

        private static string Percent(double value)
        {
            // Shows at most two decimals with invariant formatting, so 73.333 becomes "73.33" and
            // 50 becomes "50".
            return value.ToString("0.##", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Countdown and PlayCountdown differ only in the two text keys they pass.
        /// </summary>
        public static string Countdown(
            DateTime utc,
            Func<string, object[], string> text,
            bool aggregationClosed = false,
            DateTime? admissionsResumeUtc = null)
        {
            return Countdown(utc, text, aggregationClosed, admissionsResumeUtc,
                "TEXT_LEAGUE_REWARD_CLOSE_COUNTDOWN", "TEXT_LEAGUE_REWARD_TALLY_COUNTDOWN");
        }

        public static string PlayCountdown(
            DateTime utc,
            Func<string, object[], string> text,
            bool aggregationClosed = false,
            DateTime? admissionsResumeUtc = null)
        {
            return Countdown(utc, text, aggregationClosed, admissionsResumeUtc,
                "TEXT_LEAGUE_PLAY_CLOSE_COUNTDOWN", "TEXT_LEAGUE_PLAY_TALLY_COUNTDOWN");
        }

        private static string Countdown(
            DateTime utc,
            Func<string, object[], string> text,
            bool aggregationClosed,
            DateTime? admissionsResumeUtc,
            string closeAlias,
            string tallyAlias)
        {
            bool aggregating = GameStruct.LeagueBattleRules.IsAggregationWindow(utc);
            // When aggregation is reported closed outside the aggregation window, a delay message
            // replaces the timer.
            if (aggregationClosed && !aggregating)
                return text("TEXT_LEAGUE_TALLY_DELAYED", new object[0]);
            // During aggregation the timer counts to the next admissions opening; otherwise it
            // counts to today's claim deadline.
            DateTime end = aggregating
                ? GameStruct.LeagueBattleRules.NextAdmissionsOpenUtc(utc)
                : GameStruct.LeagueBattleRules.ClaimDeadlineUtc(GameStruct.LeagueBattleRules.DayStart(utc));
            // A server resume time replaces the end only when it is UTC, after now, and earlier
            // than one second past the computed end.
            if (aggregating && admissionsResumeUtc.HasValue
                && admissionsResumeUtc.Value.Kind == DateTimeKind.Utc
                && admissionsResumeUtc.Value > utc
                && admissionsResumeUtc.Value < end.AddSeconds(1))
                end = admissionsResumeUtc.Value;
            // Rounds up, floors at 0 and adds hours only from 3600 seconds, so 3725 shows
            // "01:02:05" and 125 shows "02:05".
            int seconds = Math.Max(0, (int)Math.Ceiling((end - utc).TotalSeconds));
            string time = (seconds >= 3600 ? (seconds / 3600).ToString("00") + ":" : string.Empty)
                + (seconds / 60 % 60).ToString("00") + ":" + (seconds % 60).ToString("00");
            return text(aggregating ? tallyAlias : closeAlias, new object[] { time });
        }

        public sealed class Row
        {
            public string Rank;
            public string Items;
            public string Tickets;
        }
    }
}
