/*
 * Checks against the shared game that login leaves the client authenticated with the server's user
 * number and gold copied into local storage, and that the server takes a stage selection only if
 * the stage has been reached.
 */
using TordeTec;
using Xunit;

namespace Game.Tests
{
    // Jobs 2 and 12: the login that boots the game, and moving to another stage.
    [Collection("Game")]
    public class SessionTests
    {
        [Fact]
        public void LoginAppliesTheServersStateBeforeGameStart()
        {
            var server = GameFixture.ServerState();
            Assert.True(ApiClient.Instance.IsAuthenticated);
            Assert.True(server.User.UserNo > 0);
            Assert.Equal(server.User.UserNo, GameFixture.Player.Storage.UserProp.UserNo);
            Assert.Equal(server.User.Gold, GameFixture.Player.Storage.UserProp.Gold);
        }

        [Fact]
        public void StageSelectionReachesTheServerAndAnUnreachedStageIsRefused()
        {
            var before = GameFixture.ServerState();
            int frontier = before.User.FrontierStage;
            GameFixture.Player.SubmitStageSelection(frontier + 5, 1);
            // The condition is never true, so Run waits its full limit, giving a refused selection
            // time to show up.
            GameFixture.Run(() => false, 300);
            Assert.Equal(before.User.SelectedStage, GameFixture.ServerState().User.SelectedStage);

            int target = frontier > 1 ? frontier - 1 : frontier;
            // Picks a reachable stage that differs from the current one, so the change can be
            // seen: with frontier 5 and selected 4, target is 4, so other becomes 5.
            int other = target == before.User.SelectedStage ? frontier : target;
            GameFixture.Player.SubmitStageSelection(other, 1);
            Assert.True(GameFixture.Run(() => GameFixture.ServerState().User.SelectedStage == other, 600));
        }
    }
}
