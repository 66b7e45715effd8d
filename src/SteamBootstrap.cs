/*
 * After the first scene loads, Boot creates one hidden GameObject that survives scene loads and
 * carries this component. Awake starts achievements. Each frame ticks achievements and, while
 * Steam auth is available, pumps Steam callbacks. Three events re-fetch player state from the
 * server when online mode is on and the API client is authenticated: the overlay closing, the
 * install of the one DLC app ID, and regaining focus while that DLC is installed. On quit it
 * releases the web API ticket and shuts Steam down.
 */
using System;
using Steamworks;
using UnityEngine;

namespace TordeTec
{
    /// <summary>
    /// Keeps the Steamworks runtime ticking for the whole session on a hidden,
    /// persistent GameObject and refreshes DLC ownership after Steam changes.
    /// </summary>
    public sealed class SteamBootstrap : MonoBehaviour
    {
        private const uint ReadyDlcAppId = 5089800u;

        private static SteamBootstrap _instance;

        private Callback<GameOverlayActivated_t> _overlayCallback;
        private Callback<DlcInstalled_t> _dlcInstalledCallback;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            // This call runs on every Boot, before the instance check.
            BrateBex.ModMenu.Install();

            // Once an instance exists, Boot creates no further objects.
            if (null != _instance)
            {
                return;
            }

            var go = new GameObject("SteamBootstrap")
            {
                hideFlags = HideFlags.HideInHierarchy,
            };
            UnityEngine.Object.DontDestroyOnLoad(go);
            _instance = go.AddComponent<SteamBootstrap>();
        }

        private void Awake()
        {
            // Any extra copy, such as one placed in a scene, destroys its own GameObject so only
            // _instance stays live.
            if (null != _instance && _instance != this)
            {
                UnityEngine.Object.Destroy(gameObject);
                return;
            }
            _instance = this;
            SteamAchievements.Init();
        }

        private void Update()
        {
            SteamAchievements.Tick(UnityEngine.Time.unscaledDeltaTime);
            if (!SteamAuth.IsAvailable)
            {
                return;
            }
            try
            {
                // Overlay/DLC events can re-check ownership after a Steam change.
                _overlayCallback ??= Callback<GameOverlayActivated_t>.Create(callback =>
                {
                    // A value of 0 means the overlay has just closed.
                    if (0 == callback.m_bActive)
                    {
                        RefreshDlcOwnership();
                    }
                });
                _dlcInstalledCallback ??= Callback<DlcInstalled_t>.Create(callback =>
                {
                    if (ReadyDlcAppId == callback.m_nAppID.m_AppId)
                    {
                        RefreshDlcOwnership();
                    }
                });
                SteamAPI.RunCallbacks();
            }
            catch (Exception)
            {
                // Callback dispatch must never affect the base client.
            }
        }

        private void OnApplicationFocus(bool focused)
        {
            // Returns early when focus is lost, when Steam is unavailable, or when the player's
            // automation ownership hint already reads "owned".
            if (!focused || !SteamAuth.IsAvailable || "owned" == Player.AutomationOwnershipHint)
            {
                return;
            }
            try
            {
                if (SteamApps.BIsDlcInstalled(new AppId_t(ReadyDlcAppId)))
                {
                    RefreshDlcOwnership();
                }
            }
            catch (Exception)
            {
            }
        }

        private static void RefreshDlcOwnership()
        {
            var api = ApiClient.Instance;
            // Every condition must hold; otherwise the refresh is skipped silently.
            if (!OnlineMode.Enabled || null == api || !api.IsAuthenticated
                || null == SingletonObject<Player>.Instance)
            {
                return;
            }
            SingletonObject<Player>.Instance.RefreshStateFromServer(null, false, true);
        }

        private void OnDestroy()
        {
            // Disposing the callbacks stops them from being dispatched to this destroyed instance.
            _overlayCallback?.Dispose();
            _dlcInstalledCallback?.Dispose();
            if (_instance == this)
            {
                _instance = null;
            }
        }

        private void OnApplicationQuit()
        {
            SteamAchievements.OnAppQuit();
            SteamAuth.ReleaseWebApiTicket();
            // Shutdown is only attempted when Steam auth reported itself available.
            if (SteamAuth.IsAvailable)
            {
                try
                {
                    SteamAPI.Shutdown();
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
