/*
 * Keeps a five-minute cooldown after a successful league defense save. The cooldown is stored as a
 * string of UTC ticks under a key built from the user number. AfterSuccess produces the value to
 * store, and Remaining turns a stored value back into whole seconds left.
 */
using System;
using System.Globalization;

namespace TordeTec
{
    public static class LeagueDefenseSaveCooldown
    {
        public const int Seconds = 300;

        public static string Key(long userNo)
        {
            return "league.defense.until." + userNo.ToString(CultureInfo.InvariantCulture);
        }

        public static string AfterSuccess(DateTime now)
        {
            return now.ToUniversalTime().AddSeconds(Seconds).Ticks.ToString(CultureInfo.InvariantCulture);
        }

        public static int Remaining(string value, DateTime now)
        {
            long until;
            // NumberStyles.None rejects signs and whitespace, and a null or unparsable value
            // counts as no cooldown.
            if (!long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out until))
                return 0;
            long current = now.ToUniversalTime().Ticks;
            // A deadline already passed, or more than 300 seconds ahead of now, yields 0, so a bad
            // stored value never blocks for longer than one cooldown.
            if (until <= current || until > current + TimeSpan.TicksPerSecond * Seconds)
                return 0;
            // Rounds up, so 1.2 seconds left reports 2 and the result reaches 0 only once the
            // deadline is reached.
            return (int)Math.Ceiling((until - current) / (double)TimeSpan.TicksPerSecond);
        }
    }
}
