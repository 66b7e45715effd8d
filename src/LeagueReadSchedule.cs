/*
 * Paces repeated league reads against a clock in seconds supplied by the caller. TryBegin hands
 * out a token only when no read is in flight and the next read time has come. Complete, given that
 * same token, clears it and schedules the next read from the outcome.
 */
using System;

namespace TordeTec
{
    public sealed class LeagueReadSchedule
    {
        private readonly double refreshSeconds;
        private Request pending;

        private int failures;
        private double nextReadAt;

        public LeagueReadSchedule(double refreshSeconds = 15)
        {
            if (double.IsNaN(refreshSeconds) || double.IsInfinity(refreshSeconds) || refreshSeconds <= 0)
                throw new ArgumentOutOfRangeException("refreshSeconds");
            this.refreshSeconds = refreshSeconds;
        }

        public bool IsDue(double now)
        {
            return pending == null && now >= nextReadAt;
        }

        public Request TryBegin(double now)
        {
            if (!IsDue(now))
                return null;
            return pending = new Request();
        }

        public bool Complete(Request request, double now, bool success, bool transient)
        {
            // A stale or unknown token, such as one issued before Reset, is ignored and leaves the
            // schedule unchanged.
            if (request == null || !ReferenceEquals(request, pending))
                return false;
            pending = null;
            // Failures are capped at 4. Transient failures wait 2^failures seconds capped at 15,
            // giving 2, 4, 8 and then 15. Other failures wait 60 seconds, and success waits
            // refreshSeconds.
            failures = success ? 0 : Math.Min(failures + 1, 4);
            nextReadAt = now + (success
                ? refreshSeconds
                : transient ? Math.Min(15, Math.Pow(2, failures)) : 60);
            return true;
        }

        /// <summary>
        /// Drops any in-flight token so its later Complete is rejected. It also makes a read due at
        /// any clock value of 0 or more.
        /// </summary>
        public void Reset()
        {
            pending = null;
            failures = 0;
            nextReadAt = 0;
        }

        public sealed class Request
        {
            internal Request() { }
        }
    }
}
