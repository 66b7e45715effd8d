using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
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
            var settings = Child(root.transform, "Settings");
            Child(Child(Child(settings, "Menus"), "Menu1"), "Button_Language").gameObject.AddComponent<Button>();
            var onOff = Child(settings, "OnOff");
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
            string entry = Path.Combine(home, "Library", "LaunchAgents", DesktopAutoLaunchPolicy.LaunchId + ".plist");
            WithHome(home, () =>
            {
                Assert.True(DesktopAutoLaunch.SetEnabled(true));
                Assert.True(File.Exists(entry));
                Assert.True(DesktopAutoLaunchPolicy.IsSteamRegistration(File.ReadAllText(entry), false, SingletonObject<DataGame>.Instance.UseTestServer));
                Assert.True(Stored.AutoLaunch && Saved().AutoLaunch);
                Assert.True(DesktopAutoLaunch.IsEnabled());

                Assert.True(DesktopAutoLaunch.SetEnabled(false));
                Assert.False(File.Exists(entry));
                Assert.False(DesktopAutoLaunch.IsEnabled());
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

        // Job 41, its first half: the settings popup's language button opens the language popup on the
        // saved language, and leaving it changes nothing. Its confirm saves the choice and relaunches
        // through Application.Quit, which would log the shared game out and end it, so it is not pressed.
        [Fact]
        public void LanguageButtonOpensTheLanguagePopupOnTheSavedLanguage()
        {
            var popup = OpenSettingPopup();
            var go = new GameObject("ChangeLanguage", typeof(RectTransform));
            go.SetActive(false);
            var change = go.AddComponent<ChangeLanguage>();
            change.confirmBtn = Child(go.transform, "Confirm").gameObject.AddComponent<Button>();
            change.exitBtn = Child(go.transform, "Exit").gameObject.AddComponent<Button>();
            change.languages = Enumerable.Range(0, 14).Select(i => Child(go.transform, "Toggle" + i).gameObject.AddComponent<Toggle>()).ToArray();
            popup.languagePopup = go;
            var saved = Stored.Language;
            try
            {
                Click(popup, "Button_Language");
                GameFixture.Run(() => false, 2);
                Assert.True(go.activeSelf);
                Assert.Equal(new[] { (int)saved }, Enumerable.Range(0, 14).Where(i => change.languages[i].isOn));
                change.exitBtn.onClick.Invoke();
                Assert.False(go.activeSelf);
                Assert.Equal(saved, Saved().Language);
            }
            finally
            {
                Close(change);
                Close(popup);
            }
        }

        // Job 46: a menu chip goes through UIMainMenu.ChangeMenu to BattlePopupLayoutController.OnMenuButton
        // (both in the Main scene, with the battle). Hero and inventory exclude each other, the large
        // popups open one at a time over them, the selected tabs follow, the top function bar stays
        // hidden, and Esc's close-all shuts everything. No menu is locked: the tutorial is retired.
        [Fact]
        public void MenuButtonsOpenTheirPopupsOneAtATime()
        {
            var root = new GameObject("MainPopupLayout", typeof(RectTransform));
            root.SetActive(false);
            var layout = root.AddComponent<BattlePopupLayoutController>();
            string[] names = { "heroPopup", "inventoryPopup", "growthPopup", "worldPopup", "contentPopup", "rankingPopup" };
            var popups = names.Select(n => Child(root.transform, n).gameObject).ToArray();
            var tabs = names.Select(n => Child(root.transform, n + "Tab").gameObject).ToArray();
            var bar = Child(root.transform, "TopFunctionBar").gameObject;
            for (int i = 0; i < names.Length; i++)
                Serialized(layout, names[i], popups[i]);
            Serialized(layout, "tabSelected", tabs);
            Serialized(layout, "topFunctionBar", bar);
            root.SetActive(true);
            Func<GameObject[], string> shown = list => string.Concat(list.Select(p => p.activeSelf ? "1" : "0"));
            try
            {
                Assert.Equal("000000", shown(popups));
                Assert.False(bar.activeSelf);
                Assert.DoesNotContain(names.Select((n, i) => (UIMainMenu.MenuType)i), UIMainMenu.IsMenuLocked);

                layout.OnMenuButton(UIMainMenu.MenuType.HERO);
                Assert.Equal("100000", shown(popups));
                layout.OnMenuButton(UIMainMenu.MenuType.INVENTORY);
                Assert.Equal("010000", shown(popups));
                layout.OnMenuButton(UIMainMenu.MenuType.WORLD);
                layout.OnMenuButton(UIMainMenu.MenuType.RANKING);
                Assert.Equal("010001", shown(popups));
                Assert.Equal(shown(popups), shown(tabs));
                // A small popup closes the large ones; pressed again, it closes.
                layout.OnMenuButton(UIMainMenu.MenuType.HERO);
                Assert.Equal("100000", shown(popups));
                layout.OnMenuButton(UIMainMenu.MenuType.HERO);
                Assert.False(layout.IsAnyMainPopupOpen());

                layout.OnMenuButton(UIMainMenu.MenuType.CONTENT);
                Assert.True(layout.IsMenuOpen(UIMainMenu.MenuType.CONTENT));
                layout.CloseAllMainPopups();
                Assert.Equal("000000", shown(popups));
                Assert.Equal("000000", shown(tabs));
            }
            finally
            {
                UnityEngine.Object.Destroy(root);
            }
        }

        // Job 47: the maintenance banner polls the server's notice, shows the announced start and
        // counts it down on the local clock between polls.
        [Fact]
        public void MaintenanceBannerCountsDownToTheAnnouncedStart()
        {
            var root = new GameObject("MaintenanceNotice", typeof(RectTransform));
            root.SetActive(false);
            var panel = Child(root.transform, "Panel");
            var label = Child(panel, "Label").gameObject.AddComponent<TextMeshProUGUI>();
            var banner = root.AddComponent<MaintenanceNoticeBanner>();
            banner.panel = (RectTransform)panel;
            banner.label = label;
            try
            {
                root.SetActive(true);
                Assert.True(GameFixture.Run(() => panel.gameObject.activeSelf && label.text != "", 600), "no banner");

                ApiResult<MaintenanceNoticeBanner.NoticeDto> res = null;
                GameFixture.Await(ApiClient.Instance.Get<MaintenanceNoticeBanner.NoticeDto>("/service/maintenance-notice", r => res = r));
                double left = (res.Data.startsAtUnixMs.Value - res.Data.serverUnixMs) / 1000.0;
                // The local clock moves on (less than the 45 s poll interval) to the middle of a minute.
                double step = ((left - 30) % 60 + 60) % 60;
                if (step > 40)
                    step -= 20;
                EngineHost.AdvanceTime((float)step);
                int minutes = (int)Math.Ceiling((left - step) / 60);
                string expected = SingletonObject<DataText>.Instance.GetTextValue("TEXT_MAINTENANCE_COUNTDOWN", minutes);
                Assert.Contains(minutes.ToString(), expected);
                Assert.True(GameFixture.Run(() => label.text == expected, 60), label.text + " / " + expected);

                root.SetActive(false);
                Assert.False(panel.gameObject.activeSelf);
            }
            finally
            {
                UnityEngine.Object.Destroy(root);
            }
        }

        /// <summary>Sets a [SerializeField] field as the scene would.</summary>
        static void Serialized(object target, string field, object value)
        {
            target.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(target, value);
        }
    }
}
