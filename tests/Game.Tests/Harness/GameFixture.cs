using System;
using System.Collections;
using System.IO;
using GameStruct;
using TordeTec;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Game.Tests
{
    /// <summary>
    /// One game, booted as the start boots it (Start.FirstScene), logged in against the server
    /// stand-in on a loopback port, kept for every test of the "Game" collection. The engine and the
    /// game hold static state, so there is one such game per test run.
    /// </summary>
    public sealed class GameFixture : IDisposable
    {
        public ServerProcess Server { get; }
        public string DataDir { get; }
        static int port;

        public GameFixture()
        {
            // Tokens last two hours, so the session upkeep's first tick already refreshes the token.
            // A maintenance is announced ten hours ahead, for the banner (job 47); nothing else reads it.
            Server = new ServerProcess("--token-ttl-seconds", "7200", "--maintenance-in-seconds", "36000");
            port = Server.Port;
            // The Assets folder is fixed for the process at its first use, so it is set before the boot.
            Environment.SetEnvironmentVariable("UNITY_ASSETS_PATH", Repo.AssetsFor(Server.Port));
            DataDir = Repo.NewTempDir("data");
            Application.SetPersistentDataPath(DataDir);
            EngineHost.Unpaced = true;
            EngineHost.FirstSceneLoader = () => Start.FirstScene.Create(false);
            EngineHost.Boot(typeof(InitScene).Assembly);
            if (!Run(() => SceneUtil.LoadSceneName == "Main" && Player.Instance.ConnectSuccessReceived, 20000))
                throw new InvalidOperationException("the game did not reach GameStart");
        }

        public static Player Player => SingletonObject<Player>.Instance;

        /// <summary>
        /// Runs frames until the condition holds; false after maxFrames. Unpaced frames are fast and the server's replies
        /// take real time on a loaded machine, so a wait (400 frames or more) also lasts up to ten seconds.
        /// </summary>
        public static bool Run(Func<bool> condition, int maxFrames = 6000)
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            if (EngineHost.RunUntil(condition, maxFrames))
                return true;
            while (maxFrames >= 400 && clock.Elapsed.TotalSeconds < 10)
            {
                if (EngineHost.RunUntil(condition, 50))
                    return true;
                System.Threading.Thread.Sleep(5);
            }
            return false;
        }

        /// <summary>Runs a coroutine on the game's ApiClient object to its end.</summary>
        public static void Await(IEnumerator routine)
        {
            bool done = false;
            ApiClient.Instance.StartCoroutine(Wrap(routine, () => done = true));
            Assert.True(Run(() => done), "the request did not finish");
        }

        static IEnumerator Wrap(IEnumerator routine, Action onDone)
        {
            yield return routine;
            onDone();
        }

        /// <summary>Starts an online action through the game's own call and waits until its tag ends.</summary>
        public static bool Action(string tag, Func<bool> start)
        {
            bool? succeeded = null;
            Action<string, bool, bool> handler = (t, running, ok) => { if (t == tag && !running) succeeded = ok; };
            TordeTec.Player.OnlineActionStateChanged += handler;
            try
            {
                if (!start())
                    return false;
                Assert.True(Run(() => succeeded.HasValue), "the action " + tag + " did not end");
                return succeeded.Value;
            }
            finally
            {
                TordeTec.Player.OnlineActionStateChanged -= handler;
            }
        }

        /// <summary>The player's state as the server holds it, read through the game's ApiClient.</summary>
        public static ServerPlayerStateDto ServerState()
        {
            ApiResult<ServerPlayerStateDto> res = null;
            Await(ApiClient.Instance.GetPlayerState(false, r => res = r));
            Assert.True(res != null && res.Ok, "GET /player/state failed: " + res?.ErrorCode);
            return res.Data;
        }

        /// <summary>Posts to a test control of the server stand-in (only tests call them).</summary>
        public static void TestControl(string path, string json)
        {
            using (var http = new System.Net.Http.HttpClient())
                Assert.True(http.PostAsync("http://127.0.0.1:" + port + path, new System.Net.Http.StringContent(json)).Result.IsSuccessStatusCode, path);
        }

        /// <summary>The units of an item the server holds for the player.</summary>
        public static long ServerItem(ServerPlayerStateDto s, ItemType type, int id)
        {
            long n = 0;
            foreach (var i in s.Items)
                if (i.ItemType == type && i.ItemId == id)
                    n += i.Count;
            return n;
        }

        /// <summary>A stage clear as Battle's state machine makes it (start, observation, clear).</summary>
        public static void ClearStage(int stage, int difficulty)
        {
            bool? ready = null;
            GameFixture.Await(Player.PrepareLeagueBattle(stage, difficulty, ok => ready = ok));
            Assert.True(ready == true, "the server did not start stage " + stage);
            BattleStaticObservation observation = Player.CaptureDesiredLeaguePower();
            Assert.True(Player.ConfirmLeagueBattleObservation(observation));
            Player.SubmitLeagueClear(stage, difficulty, 30, 45.0, 0, observation);
            Assert.True(Run(() => !Player.LeagueClearInFlight && !Player.LeagueAttemptInProgress, 3000), "the clear did not end");
        }

        public void Dispose()
        {
            EngineHost.Reset();
            Server.Dispose();
        }
    }

    [CollectionDefinition("Game")]
    public class GameCollection : ICollectionFixture<GameFixture>
    {
    }
}
