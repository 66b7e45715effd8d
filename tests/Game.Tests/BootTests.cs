using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using TordeTec;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    // Jobs 1–4 and 7–9: the start run as its own process (README), read from its log and its closing
    // "[Start] ..." line (popups= lists the dialogs up at the frame limit).
    public class BootTests
    {
        /// <summary>The fields of the closing "[Start] k=v ..." line.</summary>
        internal static Dictionary<string, string> Summary(string log)
        {
            string line = log.Split('\n').Last(l => l.StartsWith("[Start] ", StringComparison.Ordinal)).Trim();
            return line.Substring(8).Split(' ').Select(kv => kv.Split('=', 2)).ToDictionary(kv => kv[0], kv => kv[1]);
        }

        static string Online(int frames, params string[] serverOptions) => Online(frames, serverOptions, new string[0]);

        static string Online(int frames, string[] serverOptions, string[] startOptions)
        {
            using (var server = new ServerProcess(serverOptions))
                return StartProcess.Run(Repo.AssetsFor(server.Port), Repo.NewTempDir("data"), frames, startOptions);
        }

        [Fact]
        public void TheStartLogsInAndReachesGameStart()
        {
            string log = Online(900);
            var s = Summary(log);
            Assert.Contains("[Language] first-run auto-select", log);
            Assert.Contains("[Scene] load Loading (Additive)", log);
            Assert.Equal("Main", s["scene"]);
            Assert.Equal("True", s["online"]);
            Assert.Equal("True", s["connected"]);
            Assert.True(long.Parse(s["userNo"]) > 0, log);
            Assert.Equal("", s["popups"]);
        }

        [Fact]
        public void OfflineStartSavesLocallyAndASecondStartLoadsIt()
        {
            string data = Repo.NewTempDir("data");
            string assets = Repo.AssetsFor(ServerProcess.FreePort());
            var first = Summary(StartProcess.Run(assets, data, 300, "--offline"));
            Assert.Equal("Main", first["scene"]);
            Assert.Equal("False", first["online"]);
            Assert.Equal("True", first["connected"]);
            Assert.True(File.Exists(Path.Combine(data, "SaveFile.es3")));
            Assert.True(File.Exists(Path.Combine(data, "d0")));

            string log = StartProcess.Run(assets, data, 300, "--offline");
            var second = Summary(log);
            Assert.DoesNotContain("first-run auto-select", log);
            Assert.Equal("Main", second["scene"]);
            Assert.Equal(first["created"], second["created"]);
            Assert.NotEqual(default(DateTime), DateTime.Parse(second["created"]));
        }

        [Fact]
        public async Task EachLoginGateFailureShowsItsDialogAndStopsBeforeGameStart()
        {
            var runs = new (string Expect, string Popup, string[] Options)[]
            {
                ("계정 차단(ACCOUNT_BLOCKED)", "UICommonPopup", new[] { "--fail-login", "ACCOUNT_BLOCKED" }),
                ("서버 점검 게이트(SERVER_UNDER_MAINTENANCE)", "UICommonPopup", new[] { "--fail-login", "SERVER_UNDER_MAINTENANCE" }),
                ("부팅 게이트 오류(SERVER_DATA_FINGERPRINT_MISMATCH)", "UICommonPopup", new[] { "--data-fingerprint", "0000000000000000" }),
                ("부팅 게이트 오류(SERVER_CAPABILITY_CONTRACT_MISMATCH)", "UICommonPopup", new[] { "--capabilities-contract", "1" }),
                ("재시도 #2", "ServerStatePopup", null),
            };
            string[] logs = await Task.WhenAll(runs.Select(r => Task.Run(() => r.Options == null
                ? StartProcess.Run(Repo.AssetsFor(ServerProcess.FreePort()), Repo.NewTempDir("data"), 900)
                : Online(900, r.Options))));
            for (int i = 0; i < runs.Length; i++)
            {
                var s = Summary(logs[i]);
                Assert.True(logs[i].Contains(runs[i].Expect), logs[i]);
                Assert.DoesNotContain("[Scene] load Loading", logs[i]);
                Assert.Equal("False", s["connected"]);
                Assert.Equal(runs[i].Popup, s["popups"]);
            }
            // Unreachable: the retry loop probes /health once; the gates answered by the server retry nothing.
            Assert.Contains("path=/health", logs[4]);
            Assert.DoesNotContain("후 재시도", logs[0] + logs[1] + logs[2] + logs[3]);
        }

        [Fact]
        public void ALoginAfterTimeAwayCarriesTheIdleReward()
        {
            string log = Online(900, "--offline-seconds", "3600");
            Assert.Equal("True", Summary(log)["connected"]);
            string line = log.Split('\n').Single(l => l.Contains("로그인 정산 오프라인 보상 gold="));
            long gold = long.Parse(line.Split("gold=")[1].Split(' ')[0]);
            long exp = long.Parse(line.Split("exp=")[1].Trim());
            Assert.True(gold > 0 && exp > 0, line);
            // No UIWorld outside the Main scene: the reward waits for the popup its Update shows.
            Assert.Equal(gold.ToString(), Summary(log)["offlinePopup"]);
        }

        [Fact]
        public async Task UpkeepReLogsInOnceOnA401AndATerminalCodeEndsTheSessionWithItsDialog()
        {
            // The token expires while the game sits idle: the upkeep's refresh gets a 401, the client logs in again
            // once and the refresh goes through. The server revokes the session after one request: the second
            // upkeep tick gets SESSION_REVOKED, which ends the session without a relogin and shows its dialog.
            var relogin = Task.Run(() => Online(600, new[] { "--token-ttl-seconds", "1" }, new[] { "--idle", "301" }));
            var revoke = Task.Run(() => Online(300, new[] { "--revoke-after", "1" }, new[] { "--idle", "301", "--idle", "301" }));
            string[] logs = await Task.WhenAll(relogin, revoke);
            int Logins(string log) => log.Split('\n').Count(l => l.StartsWith("[Api] server capabilities", StringComparison.Ordinal));

            var s = Summary(logs[0]);
            Assert.True(Logins(logs[0]) == 2, logs[0]);
            Assert.Equal("3", s["session"]);
            Assert.Equal("", s["revoked"]);
            Assert.DoesNotContain("[Warning] [Api] ", logs[0]);

            s = Summary(logs[1]);
            Assert.True(Logins(logs[1]) == 1, logs[1]);
            Assert.Equal("SESSION_REVOKED", s["revoked"]);
            Assert.Contains("[Online] 이 세션이 다른 기기 로그인으로 종료됨(SESSION_REVOKED)", logs[1]);
            Assert.Equal("UICommonPopup", s["popups"]);
        }

        [Fact]
        public void QuittingLogsOutBeforeTheGameEnds()
        {
            string log = Online(600);
            int firstAsk = log.IndexOf("[QuitTrace] wantsToQuit", StringComparison.Ordinal);
            int afterLogout = log.IndexOf("ApiClient.logoutThenRoutine", StringComparison.Ordinal);
            Assert.True(firstAsk >= 0 && afterLogout > firstAsk, log);
            Assert.True(log.IndexOf("[QuitTrace] quitting", StringComparison.Ordinal) > afterLogout, log);
            Assert.DoesNotContain("path=/auth/logout", log);
        }
    }

    // Jobs 4 and 8: session upkeep in the shared game (heartbeat, state and DLC ownership refresh) and the idle claim.
    [Collection("Game")]
    public class BootSessionUpkeepTests
    {
        [Fact]
        public void UpkeepRefreshesTheTokenNearExpiryAndARefreshTakesTheServersOwnership()
        {
            var problems = new List<string>();
            Action<string, LogType> watch = (text, type) => { if (text.Contains("heartbeat") || text.Contains("refresh")) problems.Add(text); };
            long session = ApiClient.Instance.SessionGeneration;
            var upkeep = typeof(ApiClient).GetField("_sessionMaintenance", BindingFlags.NonPublic | BindingFlags.Instance);
            var expiry = typeof(ApiClient).GetField("_tokenExpiresAtUtc", BindingFlags.NonPublic | BindingFlags.Instance);
            var expiresBefore = (DateTime)expiry.GetValue(ApiClient.Instance);
            Assert.NotNull(upkeep.GetValue(ApiClient.Instance));
            Debug.Logged += watch;
            try
            {
                // The upkeep loop waits 300 s of real time; its request is then answered within the window.
                EngineHost.AdvanceTime(301f);
                var window = System.Diagnostics.Stopwatch.StartNew();
                GameFixture.Run(() => window.ElapsedMilliseconds > 3000, 1000000);
            }
            finally { Debug.Logged -= watch; }
            Assert.Empty(problems);
            // two hours left is under the four-hour margin: the tick refreshed the token
            Assert.True((DateTime)expiry.GetValue(ApiClient.Instance) > expiresBefore);
            Assert.True(ApiClient.Instance.IsCurrentSession(session));
            Assert.NotNull(upkeep.GetValue(ApiClient.Instance));

            string before = Player.AutomationOwnershipHint;
            Player.ApplyDlcOwnershipHints("owned", null, null);
            bool done = false;
            GameFixture.Player.RefreshStateFromServer(() => done = true, false, true);
            Assert.True(GameFixture.Run(() => done));
            string after = Player.AutomationOwnershipHint;
            Player.ApplyDlcOwnershipHints(before ?? "notOwned", null, null);
            Assert.Equal("notOwned", after);
            Assert.Equal(GameFixture.ServerState().User.Gold, GameFixture.Player.Storage.UserProp.Gold);
        }

        // Job 8's claim: the boot settles the idle reward through the login, and nothing in the first commit starts
        // Player.claimOfflineRoutine, so the test starts it as jobs.md names it. UIWorld (Main scene) opens its popup:
        // the reward waits for it.
        [Fact]
        public void IdleClaimPaysOnceAndAReplayOfItsIdIsNotPaidAgain()
        {
            var claim = typeof(Player).GetMethod("claimOfflineRoutine", BindingFlags.NonPublic | BindingFlags.Instance);
            string away = "{\"userNo\":" + ApiClient.Instance.UserNo + ",\"seconds\":600}";
            string id = ApiClient.NewRequestId();
            double before = GameFixture.ServerState().User.Gold;
            Assert.True(SteamAchievements.StoreOfflineClaimRequestId(id));
            GameFixture.TestControl("/test/away", away);
            GameFixture.Await((System.Collections.IEnumerator)claim.Invoke(GameFixture.Player, null));
            double paid = GameFixture.ServerState().User.Gold - before;
            Assert.True(paid > 0);
            Assert.Equal(before + paid, GameFixture.Player.Storage.UserProp.Gold);
            Assert.True(GameFixture.Player.OfflineRewardNeedsPopup);
            Assert.Equal(paid, GameFixture.Player.OfflineRewardData.Gold);
            Assert.True(string.IsNullOrEmpty(SteamAchievements.LoadOfflineClaimRequestId()));
            // The popup UIWorld opens for it (its prefab, given the reward as UIWorld gives it) shows the gold.
            var popup = UnityEngine.Object.Instantiate(ResourceManager.Instance.GetResource<GameObject>("OfflineRewardPopup")).GetComponent<OfflinewReward>();
            popup.SetData(GameFixture.Player.OfflineRewardData);
            Assert.Equal(paid.ToDamageString(), popup.goldText.text);
            popup.Hide(true);

            // Its answer lost on the way, the id is still stored at the next boot: the replay is answered, not paid again.
            Assert.True(SteamAchievements.StoreOfflineClaimRequestId(id));
            GameFixture.TestControl("/test/away", away);
            GameFixture.Await((System.Collections.IEnumerator)claim.Invoke(GameFixture.Player, null));
            Assert.Equal(before + paid, GameFixture.ServerState().User.Gold);
            Assert.Equal(before + paid, GameFixture.Player.Storage.UserProp.Gold);
        }
    }
}
