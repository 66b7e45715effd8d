/*
 * Data shapes for one tier's leaderboard page, covering tiers 1 to 8 with up to 100 rows, plus the
 * caller's own entry. IsValid checks the header, the row order and the own entry. When a tierFor
 * function is given, it also checks that each rating maps to the expected tier.
 */
using System;
using GameStruct;

namespace TordeTec
{
    [Serializable]
    public sealed class LeagueTierRowDto
    {
        public long Rank;
        public string UserName;
        public int Rating;
        public int TitleId;
        public int RepresentativeHeroId;
    }

    [Serializable]
    public sealed class LeagueTierOwnDto
    {
        public LeagueTierRowDto Row;
        public int Tier;
        public long GlobalRank;
    }

    [Serializable]
    public sealed class LeagueTierPageDto
    {
        public string Board;
        public int Tier;
        public int Limit;
        public DateTime SnapshotUtc;
        public DateTime ExpiresUtc;
        public DateTime MonthUtc;
        public DateTime OwnSnapshotUtc;
        public long TotalRanked;
        public long OwnListedRank;
        public LeagueTierRowDto[] Rows;
        public LeagueTierOwnDto Own;

        public bool IsValid(Func<int, int> tierFor = null)
        {
            // Unlike the monthly page, OwnSnapshotUtc is always required to be UTC and in the
            // page's month. A default value is not UTC, so it fails. The expiry must fall within
            // five minutes after the snapshot.
            if (Board != "league" || Tier < 1 || Tier > 8 || Limit != 100 || TotalRanked < 0
                || Rows == null || Rows.Length != Math.Min(TotalRanked, 100)
                || SnapshotUtc.Kind != DateTimeKind.Utc || ExpiresUtc.Kind != DateTimeKind.Utc
                || ExpiresUtc <= SnapshotUtc || ExpiresUtc > SnapshotUtc.AddMinutes(5)
                || MonthUtc != LeagueBattleRules.MonthStart(SnapshotUtc)
                || OwnSnapshotUtc.Kind != DateTimeKind.Utc
                || LeagueBattleRules.MonthStart(OwnSnapshotUtc) != MonthUtc
                || OwnListedRank < 0 || OwnListedRank > Rows.Length)
                return false;
            // Rows must be numbered 1..n with ratings that never rise. When tierFor is given,
            // every row's rating must map to this page's tier.
            for (int i = 0; i < Rows.Length; i++)
                if (!Valid(Rows[i]) || Rows[i].Rank != i + 1
                    || (i > 0 && Rows[i].Rating > Rows[i - 1].Rating)
                    || tierFor != null && tierFor(Rows[i].Rating) != Tier)
                    return false;
            // The own entry may belong to another tier, but its global rank cannot be smaller than
            // its in-tier rank. When tierFor is given, its rating must map to its own stated tier.
            if (Own != null)
                return Valid(Own.Row) && Own.Tier >= 1 && Own.Tier <= 8
                    && Own.GlobalRank >= Own.Row.Rank && (tierFor == null || tierFor(Own.Row.Rating) == Own.Tier);
            return OwnListedRank == 0;
        }

        /// <summary>
        /// Requires a positive rank, a non-negative rating, a non-null name, and a title and
        /// representative hero accepted by their rule classes.
        /// </summary>
        private static bool Valid(LeagueTierRowDto r)
        {
            return r != null && r.Rank > 0 && r.Rating >= 0 && r.UserName != null
                && TitleRules.IsValid(r.TitleId, true) && RepresentativeHeroRules.IsValid(r.RepresentativeHeroId);
        }
    }
}
