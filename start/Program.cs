using System;
using System.Linq;
using UnityEngine;

namespace Start
{
    /// <summary>
    /// The start: boots the engine stand-in, creates the first scene and runs frames until the game
    /// quits or the frame limit is reached. Options: --frames N, --offline, --data DIR, --idle S (after the
    /// frames the window sits idle S seconds of real time, as a machine left alone does, and the frames run again;
    /// given again, another such period follows).
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            int frames = 0;
            bool offline = false;
            var idles = new System.Collections.Generic.List<float>();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--frames" && i + 1 < args.Length) frames = int.Parse(args[++i]);
                else if (args[i] == "--offline") offline = true;
                else if (args[i] == "--data" && i + 1 < args.Length)
                {
                    // Also in the environment, which a relaunch (AppRelaunch) inherits: the new start keeps the folder.
                    string data = System.IO.Path.GetFullPath(args[++i]);
                    Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", data);
                    Application.SetPersistentDataPath(data);
                }
                else if (args[i] == "--idle" && i + 1 < args.Length) idles.Add(float.Parse(args[++i], System.Globalization.CultureInfo.InvariantCulture));
            }
            EngineHost.FirstSceneLoader = () => FirstScene.Create(offline);
            EngineHost.Boot(typeof(TordeTec.InitScene).Assembly);
            int ran = EngineHost.Run(frames);
            foreach (float idle in idles)
            {
                if (EngineHost.QuitRequested) break;
                EngineHost.AdvanceTime(idle);
                ran += EngineHost.Run(frames);
            }
            // One closing line a test can read: the scene requested, the player's state applied, the API session
            // (its generation, which each installed login moves on, and the terminal code that ended it), the idle
            // reward waiting for its popup (its gold) and the dialogs up.
            TordeTec.Player player = TordeTec.Player.Instance;
            TordeTec.ApiClient api = UnityEngine.Object.FindObjectOfType<TordeTec.ApiClient>();
            Debug.Log("[Start] frames=" + ran + " scene=" + TordeTec.SceneUtil.LoadSceneName +
                " online=" + TordeTec.OnlineMode.Enabled +
                " connected=" + (player != null && player.ConnectSuccessReceived) +
                " userNo=" + (player != null && player.Storage != null ? player.Storage.UserProp.UserNo : 0L) +
                " created=" + (player != null && player.Storage != null ? player.Storage.UserProp.Created.ToString("o") : "") +
                " session=" + (api != null ? api.SessionGeneration : 0L) +
                " revoked=" + TordeTec.ApiClient.TerminalAuthCode +
                " offlinePopup=" + (player != null && player.OfflineRewardNeedsPopup ? player.OfflineRewardData.Gold.ToString("R", System.Globalization.CultureInfo.InvariantCulture) : "") +
                " popups=" + string.Join(",", UnityEngine.Object.FindObjectsByType<TordeTec.PopupBase>(FindObjectsSortMode.None)
                    .Select(p => p.GetType().Name).Distinct().OrderBy(n => n, StringComparer.Ordinal)));
            // At the frame limit the window is closed, as a user would: the game's quit handlers run
            // (logout, saves) until the quit goes through.
            if (!EngineHost.QuitRequested)
            {
                Application.Quit();
                EngineHost.Run(600);
            }
            return 0;
        }
    }
}
