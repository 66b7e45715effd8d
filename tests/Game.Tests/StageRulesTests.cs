using TordeTec;
using Xunit;

namespace Game.Tests
{
    // The stage rules the campaign jobs (battle, stage selection) rest on.
    [Collection("Game")]
    public class StageRulesTests
    {
        [Fact]
        public void ContentsIdsRoundTripAndClamp()
        {
            Assert.Equal(47, LeagueStage.GetBattleContentsId(7, 2));
            Assert.Equal(7, LeagueStage.GetStageFromContentsId(47));
            Assert.Equal(2, LeagueStage.GetDifficultyFromContentsId(47));
            // out-of-range stage and tier clamp into 1..40 and 1..5
            Assert.Equal(LeagueStage.GetBattleContentsId(40, 5), LeagueStage.GetBattleContentsId(99, 9));
            Assert.Equal(1, LeagueStage.GetBattleContentsId(0, 0));
        }

        [Fact]
        public void OnlyReachedStagesOfReleasedTiersAreUnlocked()
        {
            Assert.True(LeagueStage.SetReleasedMaxDifficulty(3));
            Assert.False(LeagueStage.SetReleasedMaxDifficulty(6));
            Assert.True(LeagueStage.IsStageUnlocked(5, 1, 5, 1));
            Assert.False(LeagueStage.IsStageUnlocked(6, 1, 5, 1));   // past the frontier
            Assert.True(LeagueStage.IsStageUnlocked(40, 1, 5, 2));   // a lower tier than the highest is open
            Assert.False(LeagueStage.IsStageUnlocked(1, 3, 40, 2));  // tier not unlocked yet
            Assert.False(LeagueStage.IsStageUnlocked(1, 4, 40, 4));  // tier not released
        }
    }
}
