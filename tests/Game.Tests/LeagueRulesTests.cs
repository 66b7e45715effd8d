/*
 * Checks the league defense save cooldown: a success sets a deadline 300 seconds ahead, and
 * Remaining counts it down in whole seconds.
 */
using System;
using TordeTec;
using Xunit;

namespace Game.Tests
{
    public class LeagueRulesTests
    {
        [Fact]
        public void DefenseSaveCooldownCountsDownAndIgnoresFarDeadlines()
        {
            DateTime now = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
            string until = LeagueDefenseSaveCooldown.AfterSuccess(now);
            Assert.Equal(300, LeagueDefenseSaveCooldown.Remaining(until, now));
            // With 0.2 s left the result is 1, so a partial second counts as a full one.
            Assert.Equal(1, LeagueDefenseSaveCooldown.Remaining(until, now.AddSeconds(299.8)));
            Assert.Equal(0, LeagueDefenseSaveCooldown.Remaining(until, now.AddSeconds(300)));
            // the clock moved back: a deadline more than the cooldown ahead counts as expired
            Assert.Equal(0, LeagueDefenseSaveCooldown.Remaining(until, now.AddSeconds(-10)));
            // An unparsable deadline gives 0 rather than an error.
            Assert.Equal(0, LeagueDefenseSaveCooldown.Remaining("garbage", now));
        }
    }
}
