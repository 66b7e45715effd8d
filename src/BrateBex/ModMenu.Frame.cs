/*
 * Installs the mod's persistent object, runs every engine tick once per frame and draws a
 * draggable IMGUI window with a tab row. Install keeps one static instance and loads preferences
 * before the object exists. Update passes unscaled frame time to each tick through Run, which logs
 * and swallows any exception so one failing engine does not stop the ticks after it. DrawWindow
 * sends the selected tab index to its draw method. The shared controls write a changed value back
 * into the setting field and call ModSettings.SavePreferences only when the value has really
 * changed, so an untouched control never saves.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using GameStruct;
using TordeTec;
using UnityEngine;

namespace BrateBex
{
    /// <summary>The mod's object: installed once by the bootstraps, it runs the engines every frame and draws the IMGUI window.</summary>
    public partial class ModMenu : MonoBehaviour
    {
        /// <summary>
        /// Set by the first Install; while it is non-null, later Install calls return at once, so
        /// only one object is ever created.
        /// </summary>
        private static ModMenu _instance;
        /// <summary>
        /// The index of each name is the tab number DrawWindow switches on: 0 Boxes through 7 Class
        /// Stats. Index 3 draws two sections, and any index above 6 falls to the Class Stats
        /// default.
        /// </summary>
        private static readonly string[] TabNames = { "Boxes", "Forge", "Farming", "Draws & Stars", "Orbs", "Skills", "Stage Advice", "Class Stats" };

        /// <summary>
        /// The window's starting position and size; OnGUI stores the rect GUILayout.Window returns,
        /// so a drag or resize carries over to the next frame.
        /// </summary>
        private Rect _windowRect = new Rect(40f, 40f, 980f, 720f);
        private int _tab;
        /// <summary>
        /// When true, only the tab row and the collapse button are drawn; the scroll view and tab
        /// body are skipped.
        /// </summary>
        private bool _collapsed;
        private Vector2 _scroll;
        /// <summary>
        /// Null until the first OnGUI builds them there, because GUI.skin can only be read during
        /// OnGUI.
        /// </summary>
        private GUIStyle _headerStyle, _subHeaderStyle;

        // Costume / pet tabs.
        private int _previewCostumeClass = 1;
        /// <summary>
        /// Fold-out states for the farming sections, all open at start except the hide-done filter.
        /// </summary>
        private bool _farmSetupOpen = true, _farmListOpen = true, _farmDetailOpen = true, _farmHideDone;

        // Gear target tab.
        private const int GearTargetPageSize = 20;
        private string _gtSearch = "", _gtSlot = "", _gtClass = "", _gtCacheKey;
        private int _gtGrade, _gtPage;
        private bool _gtOnlyUnlocked = true;
        private List<GearItemData> _gtList = new List<GearItemData>();
        /// <summary>
        /// An empty string means no class filter, then "COMMON", then the names of CreatureType
        /// values 1 to 5.
        /// </summary>
        private static readonly string[] _gtClassFilters =
            { "", "COMMON", ((CreatureType)1).ToString(), ((CreatureType)2).ToString(), ((CreatureType)3).ToString(), ((CreatureType)4).ToString(), ((CreatureType)5).ToString() };
        /// <summary>
        /// Built by the static initializer: "All" at index 0 followed by every
        /// ModSettings.GearSlotTypes entry, so slot names sit one index higher than in the source
        /// array.
        /// </summary>
        private static readonly string[] _gearSlotFilterNames = BuildSlotFilterNames();

        // Star chart: StarChartFocus order.
        private static readonly string[] _starFocusNames = { "Balanced", "Combat", "Gold", "EXP", "Loot", "Cheapest", "Complete Charts" };

        /// <summary>Creates the mod's object once (both bootstraps call this) and loads the settings.</summary>
        public static void Install()
        {
            if (_instance != null) return;
            // Preferences are loaded before the component is added, so its first Update already
            // ticks with the saved settings.
            ModSettings.LoadPreferences();
            GameObject go = new GameObject("BrateBex");
            // Keeps the object, and with it the window and every tick, alive across scene loads.
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<ModMenu>();
            Debug.Log("[BrateBex] Installed.");
        }

        /// <summary>
        /// Lets the window code call L without a class prefix; like ModLang.L it returns the text
        /// unchanged.
        /// </summary>
        public static string L(string text) { return ModLang.L(text); }

        /// <summary>Runs every engine once per frame; each engine checks its own settings and timers.</summary>
        private void Update()
        {
            // Unscaled time keeps the engines' timers running at real speed when the game's time
            // scale is changed or set to zero.
            float dt = Time.unscaledDeltaTime;
            // The ticks run in this listed order within each frame, so forge automation always
            // acts before cube, skill, orb and the later engines.
            Run(ModSettings.TickForgeAutomation, dt);   // Equip -> Craft -> Combine -> Sell
            Run(ModSettings.TickCubeAutomation, dt);
            Run(ModSettings.TickSkillPoints, dt);
            Run(ModSettings.TickOrbAutomation, dt);
            Run(ModSettings.TickStarChart, dt);
            Run(ModSettings.TickDraws, dt);
            Run(ModSettings.TickActBossSweep, dt);
            // The popup-close tick takes no time argument, so a lambda drops dt to fit the
            // Action<float> shape Run expects.
            Run(d => ModSettings.TickSweepPopupClose(), dt);
            Run(ModSettings.TickSmartStats, dt);
            Run(ModSettings.TickStageAdvisor, dt);
            Run(ModSettings.TickReadiness, dt);
            Run(ModSettings.TickFarming, dt);
        }

        private static void Run(Action<float> tick, float dt)
        {
            // Catching here confines a throwing tick to a logged error; without it the exception
            // would end this Update and skip every later tick in the list.
            try { tick(dt); }
            catch (Exception e) { Debug.LogError("[BrateBex] Tick error: " + e); }
        }

        private void OnGUI()
        {
            if (_headerStyle == null)
            {
                _headerStyle = new GUIStyle(GUI.skin.label) { fontSize = 15, fontStyle = FontStyle.Bold, richText = true };
                _subHeaderStyle = new GUIStyle(GUI.skin.label) { fontSize = 13, fontStyle = FontStyle.Bold, richText = true };
            }
            // The returned rect replaces the stored one, so a drag or resize persists into the
            // next frame.
            _windowRect = GUILayout.Window(0x42B3, _windowRect, DrawWindow, L("BrateBex"));
        }

        private void DrawWindow(int id)
        {
            // Saved so any background colour a tab leaves behind is put back before the window
            // finishes drawing.
            Color oldBg = GUI.backgroundColor;
            GUILayout.BeginHorizontal();
            for (int i = 0; i < TabNames.Length; i++)
                if (PickButton(_tab == i, TabNames[i], GUILayout.Height(24f))) _tab = i;
            // Shows "+" while collapsed and "_" while open; a click flips the state.
            if (GUILayout.Button(_collapsed ? "+" : "_", GUILayout.Width(26f), GUILayout.Height(24f))) _collapsed = !_collapsed;
            GUILayout.EndHorizontal();
            if (!_collapsed)
            {
                _scroll = GUILayout.BeginScrollView(_scroll);
                // If a tab throws, its message is shown in its place and EndScrollView still runs,
                // keeping the Begin and End calls paired for IMGUI layout.
                try
                {
                    switch (_tab)
                    {
                        case 0: DrawBoxesTab(); break;
                        case 1: DrawForgeTab(); break;
                        case 2: DrawFarmingTab(oldBg); break;
                        case 3: DrawDrawsSection(); DrawStarChartSection(); break;
                        case 4: DrawOrbsTab(); break;
                        case 5: DrawSkillsTab(); break;
                        case 6: DrawStageAdviceTab(); break;
                        default: DrawClassStatsTab(); break;
                    }
                }
                catch (Exception e) { GUILayout.Label(L("Error: ") + e.Message); }
                GUILayout.EndScrollView();
            }
            GUI.backgroundColor = oldBg;
            // Only a 24-pixel strip along the top drags the window; the 10000 width covers any
            // window width.
            GUI.DragWindow(new Rect(0f, 0f, 10000f, 24f));
        }

        private static string[] BuildSlotFilterNames()
        {
            string[] a = new string[ModSettings.GearSlotTypes.Length + 1];
            a[0] = "All";
            Array.Copy(ModSettings.GearSlotTypes, 0, a, 1, ModSettings.GearSlotTypes.Length);
            return a;
        }

        // ---- controls ----
        /// <summary>A foldout header; returns the new open state.</summary>
        private bool DrawSectionHeader(string title, bool open)
        {
            // A click flips the state; the caller must store the returned value for the change to
            // stick.
            if (GUILayout.Button((open ? "[-] " : "[+] ") + title, GUILayout.Height(22f))) open = !open;
            return open;
        }

        /// <summary>Green when on, grey when off; returns the new value.</summary>
        private static bool ToggleButton(bool on, string onLabel, string offLabel)
        {
            Color prev = GUI.backgroundColor;
            GUI.backgroundColor = on ? new Color(0.2f, 0.85f, 0.3f) : new Color(0.5f, 0.5f, 0.5f);
            bool clicked = GUILayout.Button(on ? onLabel : offLabel, GUILayout.Height(24f));
            GUI.backgroundColor = prev;
            // Returns the flipped value only on the frame it is clicked, so the caller compares it
            // with the old value to detect a change.
            return clicked ? !on : on;
        }

        /// <summary>One choice of a row; the selected one is blue. True when clicked.</summary>
        private static bool PickButton(bool selected, string label, params GUILayoutOption[] options)
        {
            Color prev = GUI.backgroundColor;
            GUI.backgroundColor = selected ? new Color(0.2f, 0.7f, 1f) : new Color(0.35f, 0.35f, 0.35f);
            bool clicked = GUILayout.Button(L(label), options);
            GUI.backgroundColor = prev;
            return clicked;
        }

        /// <summary>A gold amount typed in whole gold (invariant culture); saved when it changes.</summary>
        private static void GoldReserveRow(string label, ref double value)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(string.Format("{0}: <color=#FFD700><b>{1:N0}</b></color>", label, value), GUILayout.Width(260f));
            // The field shows the value rounded to whole gold with invariant digits, while the
            // label beside it uses grouped formatting.
            string input = GUILayout.TextField(value.ToString("0", CultureInfo.InvariantCulture), GUILayout.Width(140f));
            double parsed;
            // Only a non-negative parse that differs by more than half a gold is taken: with
            // 1000.3 stored, the field shows "1000", which parses to 1000, differs by 0.3 and is
            // not saved.
            if (double.TryParse(input, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed) && parsed >= 0 && Math.Abs(parsed - value) > 0.5)
            {
                value = parsed;
                ModSettings.SavePreferences();
            }
            GUILayout.EndHorizontal();
        }

        private static void IntSlider(string label, ref int value, int min, int max)
        {
            GUILayout.BeginHorizontal();
            // The label is a format string whose {0} receives the current value.
            GUILayout.Label(string.Format(label, value), GUILayout.Width(260f));
            int v = Mathf.RoundToInt(GUILayout.HorizontalSlider(value, min, max));
            GUILayout.EndHorizontal();
            // Saves only when the rounded slider position differs from the stored value.
            if (v != value) { value = v; ModSettings.SavePreferences(); }
        }

        private static bool SliderRow(string label, double value, float min, float max, double step, out double v)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(string.Format(label, value), GUILayout.Width(260f));
            // Snaps the slider to a multiple of step: with step 0.05, a slider reading of 1.237
            // gives Round(24.74) = 25, so 1.25.
            v = Math.Round(GUILayout.HorizontalSlider((float)value, min, max) / step) * step;
            GUILayout.EndHorizontal();
            // A change counts only beyond half a step, so an unsnapped stored 1.23 that the slider
            // turns into 1.25 differs by 0.02, under 0.025, and is left as it is.
            return Math.Abs(v - value) > step * 0.5;
        }

        private static void DoubleSlider(string label, ref double value, float min, float max, double step)
        {
            double v;
            if (SliderRow(label, value, min, max, step, out v)) { value = v; ModSettings.SavePreferences(); }
        }

        private static void FloatSlider(string label, ref float value, float min, float max, double step)
        {
            double v;
            // The snapped double is narrowed back to float only when the row reports a change.
            if (SliderRow(label, value, min, max, step, out v)) { value = (float)v; ModSettings.SavePreferences(); }
        }
    }
}
