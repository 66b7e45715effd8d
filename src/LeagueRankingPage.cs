/*
 * Data shapes for one page of the monthly league leaderboard plus the caller's own row. IsValid
 * cross-checks the header, the ordering of the rows and the own row before the page is shown. The
 * own position comes from one of two places. When OwnSnapshotUtc is set, it comes from a separate
 * live read and OwnListedRank gives its place in Rows. Otherwise it is Own.Rank from the page
 * snapshot, which must agree with the visible row at that rank.
 */
using System;
using GameStruct;

namespace TordeTec
{
    [Serializable]
    public sealed class LeagueRankingRowDto
    {
        public long Rank;
        public string UserName;
        public int Rating;
        public int TitleId;
    }

    [Serializable]
    public sealed class LeagueRankingPageDto
    {
        public string Board;
        public DateTime MonthUtc;
        public DateTime SnapshotUtc;
        public DateTime ExpiresUtc;
        public int Limit;
        public long TotalRanked;
        public LeagueRankingRowDto[] Rows;
        public LeagueRankingRowDto Own;
        public DateTime OwnSnapshotUtc;
        public long OwnListedRank;

        /// <summary>
        /// A default OwnSnapshotUtc marks that no live own-rank read came with this page.
        /// </summary>
        public bool HasLiveOwnRank { get { return OwnSnapshotUtc != default(DateTime); } }

        /// <summary>
        /// With live data this is the listed position, where 0 means not among Rows. Otherwise it
        /// is Own.Rank, or 0 when Own is null.
        /// </summary>
        public long HighlightedOwnRank
        {
            get
            {
                return HasLiveOwnRank
                    ? OwnListedRank
                    : Own == null ? 0L : Own.Rank;
            }
        }

        public bool IsValid()
        {
            // The page size is fixed at 200, and Rows holds min(TotalRanked, 200) entries, so 57
            // ranked players give 57 rows. The month must be the snapshot's month start, and the
            // expiry must fall after the snapshot and at most 300 seconds later.
            if (Board != "league" || Limit != 200 || TotalRanked < 0 || Rows == null
                || Rows.Length != Math.Min(TotalRanked, Limit) || MonthUtc.Kind != DateTimeKind.Utc
                || SnapshotUtc.Kind != DateTimeKind.Utc || ExpiresUtc.Kind != DateTimeKind.Utc
                || MonthUtc.Day != 1 || MonthUtc.TimeOfDay != TimeSpan.Zero
                || MonthUtc != LeagueBattleRules.MonthStart(SnapshotUtc)
                || ExpiresUtc <= SnapshotUtc
                || (ExpiresUtc - SnapshotUtc).TotalSeconds > 300)
                return false;
            // Rows must be numbered 1..n in order, with ratings that never rise; equal ratings are
            // allowed.
            for (int i = 0; i < Rows.Length; i++)
                if (!ValidRow(Rows[i]) || Rows[i].Rank != i + 1 || (i > 0 && Rows[i].Rating > Rows[i - 1].Rating))
                    return false;
            if (HasLiveOwnRank)
            {
                // A live own read cannot be older than the page or from another month. Its listed
                // rank is 0 or a position within Rows.
                if (OwnSnapshotUtc.Kind != DateTimeKind.Utc || OwnSnapshotUtc < SnapshotUtc
                    || LeagueBattleRules.MonthStart(OwnSnapshotUtc) != MonthUtc
                    || OwnListedRank < 0 || OwnListedRank > Rows.Length)
                    return false;
                // For a live own row, ValidRow skips the Rank <= TotalRanked check. Without an own
                // row, the listed rank must be 0.
                return Own == null ? OwnListedRank == 0 : ValidRow(Own, true);
            }
            if (OwnListedRank != 0)
                return false;
            if (Own == null)
                return true;
            if (!ValidRow(Own))
                return false;
            // When the snapshot own rank falls inside the visible rows, the row at that index must
            // carry the same name, rating and title.
            if (Own.Rank <= Rows.Length)
            {
                LeagueRankingRowDto visible = Rows[(int)Own.Rank - 1];
                if (visible.Rating != Own.Rating || visible.UserName != Own.UserName
                    || visible.TitleId != Own.TitleId)
                    return false;
            }
            return true;
        }


        /// <summary>
        /// Requires a positive rank, a non-negative rating, a non-null name and a title accepted by
        /// TitleRules. The rank must not exceed TotalRanked unless liveOwn is set.
        /// </summary>
        private bool ValidRow(LeagueRankingRowDto row, bool liveOwn = false)
        {
            return row != null && row.Rank > 0 && (liveOwn || row.Rank <= TotalRanked) && row.Rating >= 0
                && row.UserName != null && TitleRules.IsValid(row.TitleId, true);
        }
    }
}
