/*
 * Drives an automatic rematch. Queue records a request, and Tick arms a three-second deadline once
 * the caller reports readiness. Tick or Consume fires the rematch once that deadline passes. The
 * request is cancelled as soon as the feature is disabled or the player is no longer eligible.
 * AggregationRequiresOptOut is a separate check that reports when league aggregation rules out the
 * rematch.
 */
using System;
using GameStruct;

namespace TordeTec
{
    public sealed class LeagueRematchCountdown
    {
        private float deadline;

        public bool Requested { get; private set; }
        public bool Pending { get; private set; }

        /// <summary>
        /// True when aggregation is closed, when utc falls in the aggregation window, or when a
        /// known battle day differs from utc's day.
        /// </summary>
        public static bool AggregationRequiresOptOut(
            DateTime utc,
            DateTime? battleDay,
            bool aggregationClosed)
        {
            return aggregationClosed
                || LeagueBattleRules.IsAggregationWindow(utc)
                || battleDay.HasValue && LeagueBattleRules.DayStart(utc) != battleDay.Value;
        }

        /// <summary>
        /// Leaves the request unarmed, so the countdown starts only when Tick later sees readiness.
        /// </summary>
        public void Queue()
        {
            Requested = true;
            Pending = false;
        }

        public void Arm(float now)
        {
            deadline = now + 3f;
            Requested = Pending = true;
        }

        public void Cancel()
        {
            Requested = Pending = false;
        }

        public int Seconds(float now)
        {
            // Rounds up and floors at 0, so 2.1 seconds left shows 3 and a passed deadline shows
            // 0.
            return Math.Max(0, (int)Math.Ceiling(deadline - now));
        }

        /// <summary>Arms on readiness when queued, then consumes after the three-second grace.</summary>
        public bool Tick(float now, bool enabled, bool eligible, bool ready)
        {
            if (!Requested)
                return false;
            if (!enabled || !eligible)
            {
                Cancel();
                return false;
            }
            if (!ready)
                return false;
            // Arms only once, so later ticks do not push the deadline back.
            if (!Pending)
                Arm(now);
            return Consume(now, enabled, eligible);
        }

        public bool Consume(float now, bool enabled, bool eligible)
        {
            if (!Pending)
                return false;
            if (!enabled || !eligible)
            {
                Cancel();
                return false;
            }
            if (now < deadline)
                return false;
            // Clears both flags before reporting the firing, so each armed request fires at most
            // once.
            Cancel();
            return true;
        }
    }
}
