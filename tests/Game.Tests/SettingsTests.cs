using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TordeTec;
using Kirurobo;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests
{
    // Jobs 41-49: language, settings and sound, the desktop window, launch at login, Steam, menus.
    [Collection("Game")]
    public class SettingsTests
    {
        static ClientStoredData Stored => SingletonObject<DataGame>.Instance.clientStoredData;

        static ClientStoredData Saved() => ES3.Load<ClientStoredData>("client_data");

        /// <summary>Runs the body with HOME pointing at the given folder, then puts HOME back.</summary>
        static void WithHome(string home, Action body)
        {
            string old = Environment.GetEnvironmentVariable("HOME");
            Environment.SetEnvironmentVariable("HOME", home);
            try { body(); }
            finally { Environment.SetEnvironmentVariable("HOME", old); }
        }

        /// <summary>
        /// The settings popup as its scene holds it: a Frame and the prefab's music and skill-effect rows;
        /// the popup rebuilds the rest into tabs itself when it is enabled.
        /// </summary>
        static SettingPopup OpenSettingPopup()
        {
            var root = new GameObject("SettingPopup", typeof(RectTransform));
            root.SetActive(false);
            new GameObject("Frame", typeof(RectTransform)).transform.SetParent(root.transform, false);
            var onOff = Child(Child(root.transform, "Settings"), "OnOff");
            Child(Child(onOff, "Music"), "Slider").gameObject.AddComponent<Slider>();
            Child(Child(onOff, "SkillEffect"), "Button").gameObject.AddComponent<Button>();
            var popup = root.AddComponent<SettingPopup>();
            root.SetActive(true);
            return popup;
        }

        static Transform Child(Transform parent, string name)
        {
            var t = new GameObject(name, typeof(RectTransform)).transform;
            t.SetParent(parent, false);
            return t;
        }

        static Transform Find(Component root, string name)
        {
            foreach (var t in root.GetComponentsInChildren<Transform>(true))
                if (t.name == name)
                    return t;
            throw new InvalidOperationException(name + " not found under " + root.name);
        }

        static void Click(Component root, string name)
        {
            Find(root, name).GetComponentInChildren<Button>(true).onClick.Invoke();
        }

        /// <summary>Hides a popup the test opened (taking it off the popup stack) and removes it.</summary>
        static void Close(PopupBase popup)
        {
            if (popup.gameObject.activeSelf)
                popup.Hide();
            UnityEngine.Object.Destroy(popup.transform.root.gameObject);
            GameFixture.Run(() => false, 1);
        }

        /// <summary>Presses OK or Cancel on the newest open confirm popup.</summary>
        static void Answer(bool ok)
        {
            UICommonPopup confirm = null;
            foreach (var p in UnityEngine.Object.FindObjectsByType<UICommonPopup>(FindObjectsSortMode.None))
                confirm = p;
            Assert.NotNull(confirm);
            confirm.transform.Find(ok ? "BG/OK" : "BG/Cancel").GetComponent<Button>().onClick.Invoke();
            GameFixture.Run(() => false, 2);
        }

        // Job 44: the launch entry is written and removed under the home folder, and the choice saved.
        [Fact]
        public void AutoLaunchWritesAndRemovesItsEntryAndSavesTheChoice()
        {
            string home = Repo.NewTempDir("home");
            string entry = Path.Combine(home, "Library", "LaunchAgents", "com.deskheroes.autolaunch.plist");
            WithHome(home, () =>
            {
                Assert.True(DesktopAutoLaunch.SetEnabled(true));
                Assert.True(File.Exists(entry));
                Assert.True(DesktopAutoLaunchPolicy.IsSteamRegistration(File.ReadAllText(entry), false, SingletonObject<DataGame>.Instance.UseTestServer));
                Assert.True(Stored.AutoLaunch && Saved().AutoLaunch);

                Assert.True(DesktopAutoLaunch.SetEnabled(false));
                Assert.False(File.Exists(entry));
                Assert.False(Stored.AutoLaunch || Saved().AutoLaunch);
            });

            // A home folder where the entry cannot be written: nothing is saved and the call fails.
            string blocked = Repo.NewTempDir("home");
            File.WriteAllText(Path.Combine(blocked, "Library"), "");
            WithHome(blocked, () => Assert.False(DesktopAutoLaunch.SetEnabled(true)));
            Assert.False(Stored.AutoLaunch || Saved().AutoLaunch);
        }

        // Job 42: the settings popup applies and saves each setting, the window scale waits for its
        // confirm, and a reset brings the defaults back.
        [Fact]
        public void SettingsAreAppliedSavedAndResetToDefaults()
        {
            var popup = OpenSettingPopup();
            var sound = SingletonObject<SoundManager>.Instance;
            var window = DesktopWindowScaleController.Instance;
            Assert.NotNull(window);

            Click(popup, "Tab_AUDIO");
            Find(popup, "Music").GetComponentInChildren<Slider>().value = 0.3f;
            Assert.Equal(0.3f, Saved().BGMVolume);
            Assert.Contains(sound.GetComponentsInChildren<AudioSource>(true), s => s.volume == 0.3f);

            float master = DesktopPrefs.GetMasterVolume();
            Click(popup, "Row_MasterVolume");
            Assert.NotEqual(master, DesktopPrefs.GetMasterVolume());
            Assert.Equal(DesktopPrefs.GetMuted() ? 0f : DesktopPrefs.GetMasterVolume(), AudioListener.volume);

            Click(popup, "Tab_GRAPHICS");
            int fps = DesktopPrefs.GetMaxFps();
            Click(popup, "Row_MaxFps");
            Assert.NotEqual(fps, DesktopPrefs.GetMaxFps());
            Assert.Equal(DesktopPrefs.GetMaxFps() <= 0 ? -1 : DesktopPrefs.GetMaxFps(), Application.targetFrameRate);

            bool sell = Stored.SellConfirmDisabled, pinned = Stored.LogBarPinned, skill = Stored.ReservedBoolValues[0];
            Click(popup, "Row_SellConfirm");
            Click(popup, "Row_LogPinned");
            Click(popup, "SkillEffect");
            Assert.Equal(!sell, Saved().SellConfirmDisabled);
            Assert.Equal(!pinned, Saved().LogBarPinned);
            Assert.Equal(!skill, Saved().ReservedBoolValues[0]);

            // A new window scale is kept only once confirmed; left alone, it goes back after 10 s.
            window.TrySetScaleIndex(0, true);
            Click(popup, "Row_WindowSize");
            Assert.Equal(1, window.CurrentScaleIndex);
            Answer(true);
            Assert.Equal(DesktopWindowScaleController.ScalePercentAt(1), DesktopPrefs.GetWindowScalePercent());
            Click(popup, "Row_WindowSize");
            Assert.Equal(2, window.CurrentScaleIndex);
            EngineHost.AdvanceTime(11f);
            Assert.True(GameFixture.Run(() => window.CurrentScaleIndex == 1, 60));
            Assert.Equal(DesktopWindowScaleController.ScalePercentAt(1), DesktopPrefs.GetWindowScalePercent());

            // A scale taller than the monitor is not applied: the cycle falls back to the smallest one.
            window.TrySetScaleIndex(4, true);
            Click(popup, "Row_WindowSize");
            Assert.Equal(0, window.CurrentScaleIndex);
            Answer(false);

            Click(popup, "Row_Reset");
            Answer(true);
            var defaults = new ClientStoredData();
            defaults.Init();
            Assert.Equal(defaults.SellConfirmDisabled, Saved().SellConfirmDisabled);
            Assert.Equal(defaults.LogBarPinned, Saved().LogBarPinned);
            Assert.Equal(defaults.BGMVolume, Saved().BGMVolume);
            Assert.Equal(60, DesktopPrefs.GetMaxFps());
            Assert.Equal(0.5f, DesktopPrefs.GetMasterVolume());
            Assert.Equal(100, DesktopPrefs.GetWindowScalePercent());
            Close(popup);
        }

        // Job 43: the desktop window is set up at boot, its size follows the saved scale, and the
        // popup row is shifted back onto the monitor when the window nears its edge.
        [Fact]
        public void DesktopWindowFollowsItsScaleAndKeepsPopupsOnScreen()
        {
            var desktop = GameObject.Find("DesktopWindow");
            Assert.NotNull(desktop);
            var uwc = desktop.GetComponent<UniWindowController>();
            var scale = desktop.GetComponent<DesktopWindowScaleController>();
            Assert.True(uwc.isTransparent && uwc.forceWindowed && uwc.isFreePositioningEnabled);
            Assert.Same(scale, DesktopWindowScaleController.Instance);
            Assert.NotNull(desktop.GetComponent<DesktopPopupFlipController>());

            Assert.True(scale.TrySetScaleIndex(2, true));
            Assert.True(GameFixture.Run(() => uwc.windowSize.x == 1920f, 30));
            Assert.Equal(150, DesktopPrefs.GetWindowScalePercent());
            scale.RestoreWindowSize();
            Assert.True(GameFixture.Run(() => uwc.windowSize.x == 1280f, 30));
            Assert.Equal(100, DesktopPrefs.GetWindowScalePercent());

            // A window pushed past the monitor's left edge: the 1200-unit popup row would start
            // off screen, so the layout is shifted right until it fits.
            var layout = new GameObject("MainPopupLayout", typeof(RectTransform)).GetComponent<RectTransform>();
            var popup = new GameObject("Popup", typeof(RectTransform)).GetComponent<RectTransform>();
            popup.SetParent(layout, false);
            popup.sizeDelta = new Vector2(1200f, 800f);
            popup.gameObject.AddComponent<PopupBase>();
            try
            {
                uwc.windowPosition = new Vector2(-600f, 0f);
                EngineHost.AdvanceTime(0.5f);
                Assert.True(GameFixture.Run(() => layout.anchoredPosition.x > 0f, 60));
                float unit = uwc.windowSize.x / 3200f;
                float left = uwc.windowPosition.x + uwc.windowSize.x * 0.5f + (layout.anchoredPosition.x - 600f) * unit;
                Assert.True(left >= UniWindowController.GetMonitorRect(0).xMin - 0.5f);
                Assert.Equal(layout.anchoredPosition, PopupZone.Center);

                // Restoring the position centres the window on the monitor.
                scale.RestoreWindowPosition();
                Rect mon = UniWindowController.GetMonitorRect(0);
                Assert.Equal(mon.center.x, uwc.windowPosition.x + uwc.windowSize.x * 0.5f, 1);
            }
            finally
            {
                Close(popup.GetComponent<PopupBase>());
            }
        }

        // Job 45: Steam is not running. Against the test server the achievements stay off; as the
        // shipped game runs them, an achievement is only kept locally as pending for Steam, and the
        // relaunch check has been made once without handing the launch over.
        [Fact]
        public void WithoutSteamNoAchievementReachesSteam()
        {
            Assert.NotNull(UnityEngine.Object.FindAnyObjectByType<SteamBootstrap>());
            Assert.False(SteamAuth.IsAvailable);
            Assert.False(SteamAuth.RestartThroughSteamIfNeeded(true));
            Assert.True(SingletonObject<DataGame>.Instance.IsInitialized);

            SteamAchievements.OnGearAcquired(8);
            Assert.False(ES3.KeyExists("steam_ach_granted.local"));

            var data = SingletonObject<DataGame>.Instance;
            data.UseTestServer = false;
            try { SteamAchievements.Init(); }
            finally { data.UseTestServer = true; }
            SteamAchievements.OnGearAcquired(8);
            GameFixture.Run(() => false, 30);
            Assert.Contains(SteamAchievements.GEAR_ETERNAL, ES3.Load<List<string>>("steam_ach_granted.local"));
            Assert.Contains(SteamAchievements.GEAR_ETERNAL, ES3.Load<List<string>>("steam_ach_pending.local"));
        }

        // Job 48: the probability statistics popup (code-built, no opener in the game) lists the
        // server's recorded cube outcomes for the chosen content and time window.
        [Fact]
        public void ProbabilityStatsPopupListsTheServersOutcomes()
        {
            if (GameObject.Find("Canvas Popup") == null)
                new GameObject("Canvas Popup", typeof(RectTransform), typeof(Canvas));
            ProbabilityStatsPopup.Open(0);
            Assert.True(ProbabilityStatsPopup.IsOpen);
            var popup = UnityEngine.Object.FindAnyObjectByType<ProbabilityStatsPopup>();
            Click(popup, "24h");
            Assert.True(GameFixture.Run(() => Find(popup, "Meta").GetComponent<TextMeshProUGUI>().text != "", 600));
            GameFixture.Run(() => false, 2);

            ApiResult<ProbabilityStatsDto> res = null;
            GameFixture.Await(ApiClient.Instance.GetProbabilityStats(r => res = r));
            var window = res.Data.windows.Single(w => w.hours == 24);
            int expected = window.rows.Count(r => r.content == "GEAR_SYNTHESIS" && r.attempts > 0);
            var content = Find(popup, "Content");
            Assert.Equal(expected, content.GetComponentsInChildren<Transform>(true).Count(t => t.parent == content && t.name.StartsWith("Grade_")));
            if (expected == 0)
                Assert.NotNull(content.Find("Message"));
            // The server started less than a day ago, so the window is marked as partial.
            Assert.False(window.fullWindow);
            Assert.NotEqual("", Find(popup, "Partial").GetComponent<TextMeshProUGUI>().text);
            ProbabilityStatsPopup.Close();
            Assert.False(ProbabilityStatsPopup.IsOpen);
        }

        // Job 46: the code-built menu dock's system buttons open and close the settings popup
        // (through TopFunctionBar) and switch mute and always-on-top.
        [Fact]
        public void MenuDockButtonsOpenSettingsAndSwitchMuteAndTopmost()
        {
            if (GameObject.Find("Canvas Main") == null)
                new GameObject("Canvas Main", typeof(RectTransform), typeof(Canvas));
            MenuDock.Ensure();
            var dock = MenuDock.Instance;
            Assert.NotNull(dock);
            var popup = OpenSettingPopup();
            try
            {
                Click(dock, "Button_Setting");
                Assert.False(popup.gameObject.activeSelf);
                Click(dock, "Button_Setting");
                Assert.True(popup.gameObject.activeSelf);

                bool muted = DesktopPrefs.GetMuted();
                Click(dock, "Button_Mute");
                Assert.Equal(!muted, DesktopPrefs.GetMuted());
                Assert.Equal(muted ? DesktopPrefs.GetMasterVolume() : 0f, AudioListener.volume);
                Click(dock, "Button_Mute");
                Assert.Equal(muted, DesktopPrefs.GetMuted());

                var uwc = UnityEngine.Object.FindAnyObjectByType<UniWindowController>();
                bool top = uwc.isTopmost;
                Click(dock, "Button_Topmost");
                Assert.Equal(!top, DesktopPrefs.GetAlwaysOnTop());
                Assert.Equal(!top, uwc.isTopmost);
                Click(dock, "Button_Topmost");
                Assert.Equal(top, uwc.isTopmost);
            }
            finally
            {
                Close(popup);
            }
        }
    }
}
