/*
 * Builds and runs a popup, created on first use, for editing an automation config in four tabs
 * (stash, synthesis, sell and log) plus a footer with a plan preview, a status line and a
 * start/stop button. Edits change only a local copy in _cfg. Each control registers a refresher
 * delegate that RefreshAll replays, and markDirty schedules a debounced save that Update starts as
 * a coroutine on the ApiClient host. Pushes from the server replace the copy only when it holds no
 * unsaved edits. The log tab mirrors AutomationMode lines into a scroll list capped at 50 rows,
 * and LateUpdate restores the scroll position after rows are added or pruned.
 */
using System;
using System.Collections.Generic;
using FreeNet;
using GameStruct;
using Newtonsoft.Json.Linq;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TordeTec
{
    /// <summary>
    /// A single instance lives in _instance; the static entry points create it on demand, and every
    /// other member works on that one object.
    /// </summary>
    public class AutomationPopup : MonoBehaviour
    {
        /// <summary>
        /// Width and height of the frame handed to DeskPopupFrame.Build; tabs, rows and footer are
        /// placed in this coordinate space.
        /// </summary>
        const float FRAME_W = 720f;
        const float FRAME_H = 1000f;

        /// <summary>
        /// Steam app id used both for the DLC-installed check and for opening the store overlay.
        /// </summary>
        public const uint AUTOMATION_DLC_APPID = 5089800u;

        /// <summary>
        /// The one popup instance, set by Ensure and cleared in OnDestroy; Close only hides it, so
        /// it survives being closed.
        /// </summary>
        static AutomationPopup _instance;

        TMP_FontAsset _font;
        RectTransform _frame;

        /// <summary>
        /// True in the editor and in development builds, where IsOwnedHint treats the DLC as owned.
        /// </summary>
        public static bool IsDevBuild => Application.isEditor || Debug.isDebugBuild;

        /// <summary>
        /// Open means the instance exists and its GameObject is active. Close deactivates rather
        /// than destroys, so this turns false while _instance stays set.
        /// </summary>
        public static bool IsOpen => _instance != null && _instance.gameObject.activeSelf;

        /// <summary>
        /// Makes a best guess at ownership by trying checks in a fixed order and returning at the
        /// first conclusive one: dev build, then the server hint, then a non-default saved config,
        /// then Steam's installed-DLC check, else false.
        /// </summary>
        public static bool IsOwnedHint()
        {
            if (IsDevBuild)
            {
                return true;
            }

            // Only the exact strings "owned" and "notOwned" decide the result here; any other hint
            // value, null included, falls through to the local checks.
            if (Player.AutomationOwnershipHint == "owned")
            {
                return true;
            }
            if (Player.AutomationOwnershipHint == "notOwned")
            {
                return false;
            }

            // A saved config that differs from the default is taken as evidence of ownership.
            Player player = SingletonObject<Player>.Instance;
            if (player != null && player.AutomationConfig != null
                && !AutomationRules.IsDefaultConfig(player.AutomationConfig))
            {
                return true;
            }

            // Any exception from the Steam call is swallowed and treated as not installed.
            try
            {
                if (SteamApps.BIsDlcInstalled(new AppId_t(AUTOMATION_DLC_APPID)))
                {
                    return true;
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Returns true whenever the overlay call does not throw; that does not confirm that the
        /// overlay actually appeared.
        /// </summary>
        public static bool TryOpenStorePage()
        {
            try
            {
                SteamFriends.ActivateGameOverlayToStore(
                    new AppId_t(AUTOMATION_DLC_APPID),
                    EOverlayToStoreFlag.k_EOverlayToStoreFlag_None);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static void Toggle()
        {
            if (IsOpen)
            {
                Close();
            }
            else
            {
                Open();
            }
        }

        public static void Open()
        {
            // Ensure can fail to create the popup when no "Canvas Popup" object exists; in that
            // case Open does nothing.
            Ensure();
            if (_instance == null)
            {
                return;
            }

            _instance.gameObject.SetActive(true);
            _instance.closeInventoryIfOpen();
            // The forced sync replaces the local copy with the player's current config, dropping
            // any edit that was not yet flushed.
            _instance.syncFromServer(true);
            // A running automation opens on the log; otherwise the stash tab is shown. SelectTab
            // also runs RefreshAll, so the controls show the config that was just synced.
            _instance.SelectTab(AutomationMode.IsOn ? TAB_LOG : TAB_STASH);
            UISoundFeedback.NotifyPopupOpened(_instance.transform);
        }

        public static void Close()
        {
            if (_instance == null)
            {
                return;
            }

            // Pending edits are flushed before hiding because Update, which drives the debounced
            // save, stops running on an inactive object.
            _instance.flushPendingSave();
            _instance.gameObject.SetActive(false);
        }

        /// <summary>
        /// Creates the popup under the popup canvas the first time it is needed. A second call is a
        /// no-op while the instance exists.
        /// </summary>
        static void Ensure()
        {
            if (_instance != null)
            {
                return;
            }

            GameObject canvas = findCanvasPopup();
            if (canvas == null)
            {
                return;
            }

            GameObject go = new GameObject("AutomationPopup", typeof(RectTransform));
            // worldPositionStays false makes the new object take canvas-local layout instead of
            // keeping a world position.
            go.transform.SetParent(canvas.transform, false);
            _instance = go.AddComponent<AutomationPopup>();
            _instance.build();
        }

        /// <summary>
        /// Looks the canvas up by name. It tries the fast active-object search first, then a wider
        /// search.
        /// </summary>
        static GameObject findCanvasPopup()
        {
            GameObject canvas = GameObject.Find("Canvas Popup");
            if (canvas != null)
            {
                return canvas;
            }

            // GameObject.Find only sees active objects. FindObjectsOfTypeAll also returns inactive
            // ones and asset-side objects, and the scene validity check keeps only objects that
            // live in a loaded scene.
            Canvas[] all = Resources.FindObjectsOfTypeAll<Canvas>();
            for (int i = 0; i < all.Length; i += 1)
            {
                GameObject go = all[i].gameObject;
                if (go.name == "Canvas Popup" && go.scene.IsValid())
                {
                    return go;
                }
            }

            return null;
        }

        /// <summary>
        /// The three events are static, so without these removals they would keep invoking handlers
        /// on a destroyed component.
        /// </summary>
        void OnDestroy()
        {
            AutomationMode.LineAdded -= onModeLine;
            AutomationMode.StateChanged -= onModeState;
            Player.AutomationConfigChangedEvent -= onServerConfigChanged;
            // Clears the static reference only when it points at this component, so destroying
            // some other copy leaves a live instance registered.
            if (_instance == this)
            {
                _instance = null;
            }
        }

        // ---------------------------------------------------------------------
        // 번역 / 복제

        static string L(string alias)
        {
            return GameLogUI.L(alias);
        }

        /// <summary>
        /// Fills a localized template with args; if DataText is not available it returns the alias
        /// itself, unformatted.
        /// </summary>
        static string F(string alias, params object[] args)
        {
            DataText dataText = SingletonObject<DataText>.Instance;
            return dataText != null ? dataText.GetTextValue(alias, args) : alias;
        }

        /// <summary>
        /// Always returns a fresh object with a 10-slot StashMap, so the copy never shares arrays
        /// with the source. A null source gives default values. A longer source map is cut at 10
        /// entries, and a shorter one leaves the rest at 0. SellEnhanced is always set to false in
        /// the copy rather than copied.
        /// </summary>
        static AutomationConfigProperty CloneCfg(AutomationConfigProperty s)
        {
            AutomationConfigProperty c = new AutomationConfigProperty();
            c.StashMap = new int[10];
            if (s == null)
            {
                return c;
            }

            c.SellEnabled = s.SellEnabled;
            c.SellMaxGrade = s.SellMaxGrade;
            c.SellEnhanced = false;
            c.SynthEnabled = s.SynthEnabled;
            c.SynthMinGrade = s.SynthMinGrade;
            c.SynthMaxGrade = s.SynthMaxGrade;
            c.StashGearMinGrade = s.StashGearMinGrade;
            if (s.StashMap != null)
            {
                for (int i = 0; i < c.StashMap.Length && i < s.StashMap.Length; i += 1)
                {
                    c.StashMap[i] = s.StashMap[i];
                }
            }

            return c;
        }

        /// <summary>
        /// Replaces the editable copy with a clone of the player's config, or with defaults if no
        /// Player exists, and marks it clean.
        /// </summary>
        void syncFromServer(bool force)
        {
            // An unforced sync is skipped while edits are waiting for the debounce, so a push from
            // the server cannot wipe them.
            if (_dirty && !force)
            {
                return;
            }

            Player player = SingletonObject<Player>.Instance;
            _cfg = CloneCfg(player != null ? player.AutomationConfig : null);
            _dirty = false;
        }

        /// <summary>
        /// Handler for server config changes. It is ignored while the popup is hidden, because Open
        /// forces a sync anyway.
        /// </summary>
        void onServerConfigChanged()
        {
            if (!IsOpen)
            {
                return;
            }

            syncFromServer(false);
            RefreshAll();
        }

        // ---------------------------------------------------------------------
        // 프레임

        void build()
        {
            // Builds the whole UI once per instance, and then subscribes to the events that
            // OnDestroy later removes.
            _font = GameLogUI.ResolveFont();

            RectTransform self = GetComponent<RectTransform>();
            self.anchorMin = Vector2.zero;
            self.anchorMax = Vector2.one;
            self.offsetMin = Vector2.zero;
            self.offsetMax = Vector2.zero;

            // A full-screen backdrop button sits behind the frame so that clicks outside the frame
            // close the popup. Its alpha of 0 makes it invisible while the Image still receives
            // raycasts.
            GameObject backdrop = new GameObject(
                "Backdrop",
                typeof(RectTransform),
                typeof(Image),
                typeof(Button));
            RectTransform backdropRect = (RectTransform)backdrop.transform;
            backdropRect.SetParent(self, false);
            backdropRect.anchorMin = Vector2.zero;
            backdropRect.anchorMax = Vector2.one;
            backdropRect.offsetMin = Vector2.zero;
            backdropRect.offsetMax = Vector2.zero;
            backdrop.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0f);
            backdrop.GetComponent<Button>().transition = Selectable.Transition.None;
            backdrop.GetComponent<Button>().onClick.AddListener(delegate { Close(); });

            GameObject frameGo = new GameObject("Frame", typeof(RectTransform));
            _frame = (RectTransform)frameGo.transform;
            _frame.SetParent(self, false);
            _frame.anchorMin = _frame.anchorMax = new Vector2(0.5f, 0.5f);
            _frame.pivot = new Vector2(0.5f, 0.5f);
            frameGo.AddComponent<PopupZoneFollower>();

            DeskPopupFrame.Handle frame = DeskPopupFrame.Build(
                frameGo,
                L("TEXT_AUTOMATION_TITLE"),
                new Vector2(FRAME_W, FRAME_H),
                _font,
                delegate { Close(); });
            // Small position adjustments to parts created by DeskPopupFrame; each lookup tolerates
            // a missing part.
            RectTransform banner = _frame.Find("TitleBanner") as RectTransform;
            if (banner != null)
            {
                banner.anchoredPosition = new Vector2(0f, 23.637f);
            }
            if (frame.close != null)
            {
                ((RectTransform)frame.close.transform).anchoredPosition = new Vector2(-3.65f, 2f);
            }
            frame.BringChromeToFront();

            // The panels must exist, and must have filled _refreshers, before the SelectTab and
            // RefreshAll calls at the end of build.
            buildTabs();
            buildStashPanel();
            buildSynthPanel();
            buildSellPanel();
            buildLogPanel();
            buildFooter();

            // build runs once per instance, so these subscriptions are never doubled.
            Player.AutomationConfigChangedEvent += onServerConfigChanged;
            AutomationMode.LineAdded += onModeLine;
            AutomationMode.StateChanged += onModeState;
            syncFromServer(true);
            SelectTab(TAB_STASH);
        }

        /// <summary>
        /// Alias order must match the TAB_ constants below, since buildTabs uses the array index as
        /// the tab index.
        /// </summary>
        static readonly string[] TAB_ALIASES =
            { "TEXT_AUTOMATION_TAB_STASH", "TEXT_AUTOMATION_TAB_SYNTH", "TEXT_AUTOMATION_TAB_SELL", "TEXT_AUTOMATION_TAB_LOG" };
        const int TAB_STASH = 0;
        const int TAB_SYNTH = 1;
        const int TAB_SELL = 2;
        const int TAB_LOG = 3;

        /// <summary>
        /// Both arrays are indexed by the TAB_ constants; SelectTab activates the panel and
        /// highlights the button that share an index.
        /// </summary>
        readonly Button[] _tabs = new Button[4];
        readonly GameObject[] _panels = new GameObject[4];
        /// <summary>
        /// Rows stack downward from -150 in 54-unit steps, so row n sits at -150 - 54n; a 48-unit
        /// row therefore leaves a 6-unit gap.
        /// </summary>
        const float ROW_TOP = -150f;
        const float ROW_H = 54f;

        /// <summary>
        /// Places four 160-wide tab buttons at x = -243 + 162i, which gives -243, -81, 81 and 243:
        /// symmetric about the centre with a 2-unit gap between buttons.
        /// </summary>
        void buildTabs()
        {
            for (int i = 0; i < TAB_ALIASES.Length; i += 1)
            {
                // A per-iteration copy, so that each click closure captures its own tab index
                // instead of the shared loop variable.
                int idx = i;
                Button btn = DeskPopupFrame.MakeButton(
                    _frame,
                    L(TAB_ALIASES[i]),
                    _font,
                    delegate { SelectTab(idx); });
                RectTransform rt = (RectTransform)btn.transform;
                rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
                rt.pivot = new Vector2(0.5f, 1f);
                rt.sizeDelta = new Vector2(160f, 52f);
                rt.anchoredPosition = new Vector2(
                    -243f + i * 162f,
                    -92f);
                _tabs[i] = btn;
            }
        }

        /// <summary>
        /// Creates a panel that fills the frame, so its rows can use frame coordinates directly.
        /// </summary>
        GameObject makePanel(string name)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            RectTransform rt = (RectTransform)go.transform;
            rt.SetParent(_frame, false);
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            return go;
        }

        /// <summary>
        /// Shows one panel and highlights its tab, then refreshes. Entering the log tab rebuilds
        /// its rows.
        /// </summary>
        void SelectTab(int idx)
        {
            // While automation runs, leaving the log tab is refused with a notice. This only
            // triggers when the current tab is the log, and Open lands there whenever automation
            // is running, so the config tabs stay unreachable until it is stopped.
            if (AutomationMode.IsOn && idx != TAB_LOG && _tab == TAB_LOG)
            {
                Popup.Notification(L("TEXT_AUTOMATION_STOP_TO_EDIT"), 0f, false);
                return;
            }

            _tab = idx;
            for (int i = 0; i < _tabs.Length; i += 1)
            {
                if (_tabs[i] != null)
                {
                    DeskTabStyle.Apply(_tabs[i], i == idx, false);
                }

                if (_panels[i] != null)
                {
                    _panels[i].SetActive(i == idx);
                }
            }

            // Rows are rebuilt from RecentLines on entry because onModeLine appends only while the
            // log tab is showing.
            if (idx == TAB_LOG)
            {
                rebuildLogLines();
            }

            RefreshAll();
        }

        /// <summary>
        /// Text is created with raycastTarget off so that labels never block clicks meant for the
        /// row or button underneath.
        /// </summary>
        TextMeshProUGUI makeText(Transform parent, string name, float size, Color color)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            TextMeshProUGUI t = go.AddComponent<TextMeshProUGUI>();
            if (_font != null)
            {
                t.font = _font;
            }

            t.fontSize = size;
            t.color = color;
            t.raycastTarget = false;
            return t;
        }

        /// <summary>
        /// Each row stretches across its parent minus 35 units on each side (sizeDelta -70), is 48
        /// tall and hangs from the top at y.
        /// </summary>
        RectTransform makeRow(Transform parent, float y)
        {
            GameObject row = new GameObject("Row", typeof(RectTransform));
            RectTransform rt = (RectTransform)row.transform;
            rt.SetParent(parent, false);
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.sizeDelta = new Vector2(-70f, 48f);
            rt.anchoredPosition = new Vector2(0f, y);
            return rt;
        }

        /// <summary>
        /// The whole row acts as the toggle, and the inner "On" square shows the current value.
        /// </summary>
        void makeToggleRow(Transform parent, float y, string alias, Func<bool> get, Action<bool> set)
        {
            RectTransform row = makeRow(parent, y);
            row.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.22f);
            Button rowBtn = row.gameObject.AddComponent<Button>();
            rowBtn.transition = Selectable.Transition.None;

            TextMeshProUGUI label = makeText(row, "Label", 24f, Color.white);
            RectTransform lr = label.rectTransform;
            lr.anchorMin = new Vector2(0f, 0f);
            lr.anchorMax = new Vector2(1f, 1f);
            lr.offsetMin = new Vector2(18f, 0f);
            lr.offsetMax = new Vector2(-70f, 0f);
            label.alignment = TextAlignmentOptions.Left;
            label.text = L(alias);

            GameObject boxGo = new GameObject("Check", typeof(RectTransform), typeof(Image));
            RectTransform box = (RectTransform)boxGo.transform;
            box.SetParent(row, false);
            box.anchorMin = box.anchorMax = new Vector2(1f, 0.5f);
            box.pivot = new Vector2(1f, 0.5f);
            box.sizeDelta = new Vector2(40f, 40f);
            box.anchoredPosition = new Vector2(-12f, 0f);
            Image boxImage = boxGo.GetComponent<Image>();
            boxImage.color = new Color(0.12f, 0.12f, 0.16f, 0.95f);
            GameObject on = new GameObject("On", typeof(RectTransform), typeof(Image));
            RectTransform onRt = (RectTransform)on.transform;
            onRt.SetParent(box, false);
            onRt.anchorMin = Vector2.zero;
            onRt.anchorMax = Vector2.one;
            onRt.offsetMin = new Vector2(8f, 8f);
            onRt.offsetMax = new Vector2(-8f, -8f);
            Image onImage = on.GetComponent<Image>();
            onImage.color = DeskTabStyle.LabelActive;
            onImage.raycastTarget = false;

            // A click flips the value through the setter, which may call normalize. markDirty then
            // schedules a save, and RefreshAll redraws every control from _cfg.
            rowBtn.onClick.AddListener(delegate
            {
                set(!get());
                markDirty();
                RefreshAll();
            });

            // The check mark is driven only by this refresher, so it always reflects _cfg after
            // normalization rather than the raw click.
            _refreshers.Add(delegate { on.SetActive(get()); });
        }

        /// <summary>
        /// Measured from the right edge, the layout is: previous arrow spanning -282 to -238, value
        /// text from -234 to -64, next arrow from -56 to -12. The value is redrawn only through the
        /// refresher.
        /// </summary>
        RectTransform makeCycleRow(Transform parent, float y, string alias, Func<string> value, Action<int> delta)
        {
            RectTransform row = makeRow(parent, y);
            row.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.22f);
            TextMeshProUGUI label = makeText(row, "Label", 24f, Color.white);
            RectTransform lr = label.rectTransform;
            lr.anchorMin = new Vector2(0f, 0f);
            lr.anchorMax = new Vector2(0.5f, 1f);
            lr.offsetMin = new Vector2(18f, 0f);
            lr.offsetMax = new Vector2(0f, 0f);
            label.alignment = TextAlignmentOptions.Left;
            label.text = L(alias);

            TextMeshProUGUI val = null;
            // Arrows pass -1 or +1 to the delta action, which is responsible for any clamping or
            // wrapping; the refresh that follows shows the result.
            makeArrowButton(row, new Vector2(-238f, 0f), true, delegate { delta(-1); markDirty(); RefreshAll(); });
            makeArrowButton(row, new Vector2(-12f, 0f), false, delegate { delta(1); markDirty(); RefreshAll(); });
            val = makeText(row, "Value", 24f, DeskTabStyle.LabelActive);
            RectTransform vr = val.rectTransform;
            vr.anchorMin = vr.anchorMax = new Vector2(1f, 0.5f);
            vr.pivot = new Vector2(1f, 0.5f);
            vr.sizeDelta = new Vector2(170f, 40f);
            vr.anchoredPosition = new Vector2(-64f, 0f);
            val.alignment = TextAlignmentOptions.Center;

            _refreshers.Add(delegate { val.text = value(); });
            return row;
        }

        /// <summary>
        /// Falls back to a plain grey block when the arrow sprite cannot be loaded, so the button
        /// stays clickable.
        /// </summary>
        void makeArrowButton(Transform parent, Vector2 pos, bool prev, Action onClick)
        {
            GameObject arrowGo = new GameObject(prev ? "Prev" : "Next", typeof(RectTransform), typeof(Image), typeof(Button));
            RectTransform rt = (RectTransform)arrowGo.transform;
            rt.SetParent(parent, false);
            rt.anchorMin = rt.anchorMax = new Vector2(1f, 0.5f);
            rt.pivot = new Vector2(1f, 0.5f);
            rt.sizeDelta = new Vector2(44f, 40f);
            rt.anchoredPosition = pos;
            Image img = arrowGo.GetComponent<Image>();
            Sprite arrow = DeskPopupFrame.GetUiSprite(prev ? "icon_white_arrow_prev" : "icon_white_arrow_next");
            if (arrow != null)
            {
                img.sprite = arrow;
                img.color = Color.white;
            }
            else
            {
                img.color = new Color(0.35f, 0.35f, 0.4f, 1f);
            }

            arrowGo.GetComponent<Button>().onClick.AddListener(delegate { onClick(); });
        }

        // 판매 탭
        void buildSellPanel()
        {
            // Sell tab: an enable toggle and a maximum-grade selector, followed by the range
            // summary.
            GameObject go = makePanel("Panel_Sell");
            _panels[TAB_SELL] = go;

            makeToggleRow(go.transform, ROW_TOP, "TEXT_AUTOMATION_SELL_ENABLE",
                delegate { return _cfg.SellEnabled; },
                delegate(bool v)
                {
                    _cfg.SellEnabled = v;
                    // Passing Sell tells the grade rules which field the user touched, so any
                    // conflict can be resolved around that edit.
                    normalize(AutomationGradeEdit.Sell);
                });

            makeCycleRow(go.transform, ROW_TOP - ROW_H, "TEXT_AUTOMATION_SELL_GRADE",
                delegate { return L("TEXT_ITEM_CLASS_" + _cfg.SellMaxGrade); },
                delegate(int d)
                {
                    _cfg.SellMaxGrade += d;
                    normalize(AutomationGradeEdit.Sell);
                });
            // A rowCount of 2 puts the summary just below the two sell rows.
            makeRangeRule(go.transform, 2);
        }
        void buildSynthPanel()
        {
            // Synthesis tab: an enable toggle, minimum and maximum grade rows, the range summary
            // and a static band table near the bottom.
            GameObject go = makePanel("Panel_Synth");
            _panels[TAB_SYNTH] = go;

            makeToggleRow(go.transform, ROW_TOP, "TEXT_AUTOMATION_SYNTH_ENABLE",
                delegate { return _cfg.SynthEnabled; },
                delegate(bool v)
                {
                    _cfg.SynthEnabled = v;
                    normalize(AutomationGradeEdit.Synth);
                });

            makeCycleRow(go.transform, ROW_TOP - ROW_H, "TEXT_AUTOMATION_SYNTH_GRADE",
                delegate { return L("TEXT_ITEM_CLASS_" + _cfg.SynthMinGrade) + " ↑"; },
                delegate(int d)
                {
                    _cfg.SynthMinGrade += d;
                    normalize(AutomationGradeEdit.Synth);
                });

            makeCycleRow(go.transform, ROW_TOP - ROW_H * 2f, "TEXT_AUTOMATION_SYNTH_MAX_GRADE",
                delegate { return L("TEXT_ITEM_CLASS_" + _cfg.SynthMaxGrade) + " ↓"; },
                delegate(int d)
                {
                    _cfg.SynthMaxGrade += d;
                    // SynthMax is a separate edit kind, so the rules can tell an upper-bound
                    // change apart from a lower-bound one.
                    normalize(AutomationGradeEdit.SynthMax);
                });
            makeRangeRule(go.transform, 3);

            // Anchored to the frame bottom at 196, which keeps it above the footer preview at 150.
            TextMeshProUGUI rule = makeText(go.transform, "SynthRule", 21f, new Color(0.86f, 0.86f, 0.9f, 1f));
            RectTransform rr = rule.rectTransform;
            rr.anchorMin = new Vector2(0f, 0f);
            rr.anchorMax = new Vector2(1f, 0f);
            rr.pivot = new Vector2(0.5f, 0f);
            rr.sizeDelta = new Vector2(-96f, 150f);
            rr.anchoredPosition = new Vector2(0f, 196f);
            rule.alignment = TextAlignmentOptions.Center;
            rule.lineSpacing = 8f;
            rule.textWrappingMode = TextWrappingModes.Normal;
            rule.enableAutoSizing = true;
            rule.fontSizeMin = 16f;
            rule.fontSizeMax = 21f;
            // Built once, when the panel is built; no refresher updates it.
            rule.text = buildSynthRuleText();
        }

        /// <summary>
        /// Places a live summary below rowCount rows at y = -150 - 54·rowCount - 24, for example
        /// -282 for 2 rows and -336 for 3. The refresher shows the current sell cap and synthesis
        /// range, or the off text for a disabled step.
        /// </summary>
        void makeRangeRule(Transform parent, int rowCount = 2)
        {
            TextMeshProUGUI rule = makeText(parent, "RangeRule", 21f, new Color(0.86f, 0.86f, 0.9f, 1f));
            RectTransform rr = rule.rectTransform;
            rr.anchorMin = new Vector2(0f, 1f);
            rr.anchorMax = new Vector2(1f, 1f);
            rr.pivot = new Vector2(0.5f, 1f);
            rr.sizeDelta = new Vector2(-96f, 190f);
            rr.anchoredPosition = new Vector2(0f, ROW_TOP - ROW_H * rowCount - 24f);
            rule.alignment = TextAlignmentOptions.TopLeft;
            rule.textWrappingMode = TextWrappingModes.Normal;
            rule.enableAutoSizing = true;
            rule.fontSizeMin = 16f;
            rule.fontSizeMax = 21f;
            _refreshers.Add(delegate
            {
                string sell = _cfg.SellEnabled ? L("TEXT_ITEM_CLASS_" + _cfg.SellMaxGrade) : L("TEXT_STATE_OFF");
                string synthRange = _cfg.SynthEnabled
                    ? (L("TEXT_ITEM_CLASS_" + _cfg.SynthMinGrade) + " ~ " + L("TEXT_ITEM_CLASS_" + _cfg.SynthMaxGrade))
                    : L("TEXT_STATE_OFF");
                rule.text = L("TEXT_AUTOMATION_RANGE_RULE") + "\n\n"
                    + L("TEXT_AUTOMATION_SELL_GRADE") + ": " + sell + "\n"
                    + L("TEXT_AUTOMATION_SYNTH_GRADE") + ": " + synthRange;
            });
        }

        /// <summary>
        /// Lists level bands from index 7 down to 0, so BandMin and BandMax need at least 8
        /// entries.
        /// </summary>
        static string buildSynthRuleText()
        {
            List<string> bands = new List<string>();
            for (int i = 7; i >= 0; i -= 1)
            {
                bands.Add("Lv." + CubeBandRules.BandMin[i] + "~" + CubeBandRules.BandMax[i]);
            }
            return L("TEXT_AUTOMATION_SYNTH_INPUT_RULE") + "\n" + string.Join(" / ", bands);
        }

        /// <summary>
        /// Stash tab: a gear-grade row at the top, then ten category rows from -204 down to -690,
        /// each mapping a category to a warehouse tab or to none.
        /// </summary>
        void buildStashPanel()
        {
            GameObject go = makePanel("Panel_Stash");
            _panels[TAB_STASH] = go;

            makeCycleRow(go.transform, ROW_TOP, "TEXT_AUTOMATION_STASH_GEAR_GRADE",
                delegate { return L("TEXT_ITEM_CLASS_" + _cfg.StashGearMinGrade); },
                delegate(int d)
                {
                    _cfg.StashGearMinGrade += d;
                    // normalize clamps this grade to 0..7, so the arrows stop at the ends instead
                    // of wrapping.
                    normalize(AutomationGradeEdit.None);
                });

            for (int c = 0; c < 10; c += 1)
            {
                // Per-iteration copy of the category index for the closures below.
                int cat = c;
                makeCycleRow(go.transform, ROW_TOP - ROW_H * (c + 1),
                    "TEXT_AUTOMATION_CAT_" + c,
                    delegate
                    {
                        // A value of 0 means the category is not stashed; values 1..pages are
                        // warehouse tab numbers.
                        return _cfg.StashMap[cat] == 0 ? L("TEXT_AUTOMATION_STASH_NONE") : F("TEXT_AUTOMATION_TAB_N", _cfg.StashMap[cat]);
                    },
                    delegate(int d)
                    {
                        // Cycles through 0..pages with wraparound. With 3 pages, 0 minus 1 gives
                        // -1 and wraps to 3, and 3 plus 1 gives 4 and wraps to 0. A missing Player
                        // counts as 1 page.
                        int pages = SingletonObject<Player>.Instance != null ? SingletonObject<Player>.Instance.GetWarehousePageCount() : 1;
                        int v = _cfg.StashMap[cat] + d;
                        if (v < 0) v = pages;
                        if (v > pages) v = 0;
                        _cfg.StashMap[cat] = v;
                    });
            }
        }

        /// <summary>
        /// Redraw actions registered by the controls as they are built; RefreshAll runs them in
        /// registration order.
        /// </summary>
        readonly List<Action> _refreshers = new List<Action>();

        /// <summary>
        /// _logLayoutDirty marks rows changed since the last layout pass, _logFollowTail decides
        /// whether to stick to the bottom, and _logPrunedHeight is the height removed from the top
        /// since that pass.
        /// </summary>
        RectTransform _logContent;
        ScrollRect _logScroll;
        bool _logLayoutDirty;
        bool _logFollowTail;
        float _logPrunedHeight;
        const float LOG_ROW_GAP = 8f;

        /// <summary>
        /// Log tab: a scroll area that runs from 218 above the frame bottom up to ROW_TOP, with a
        /// masked viewport and a content column that grows with its rows.
        /// </summary>
        void buildLogPanel()
        {
            GameObject go = makePanel("Panel_Log");
            _panels[TAB_LOG] = go;

            GameObject scrollGo = new GameObject(
                "Scroll",
                typeof(RectTransform),
                typeof(Image),
                typeof(ScrollRect));
            RectTransform scrollRt = (RectTransform)scrollGo.transform;
            scrollRt.SetParent(go.transform, false);
            scrollRt.anchorMin = new Vector2(0f, 0f);
            scrollRt.anchorMax = new Vector2(1f, 1f);
            scrollRt.offsetMin = new Vector2(36f, 218f);
            scrollRt.offsetMax = new Vector2(-36f, ROW_TOP);
            scrollGo.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.35f);

            GameObject viewportGo = new GameObject(
                "Viewport",
                typeof(RectTransform),
                typeof(RectMask2D));
            RectTransform viewportRt = (RectTransform)viewportGo.transform;
            viewportRt.SetParent(scrollRt, false);
            viewportRt.anchorMin = Vector2.zero;
            viewportRt.anchorMax = Vector2.one;
            viewportRt.offsetMin = new Vector2(8f, 8f);
            viewportRt.offsetMax = new Vector2(-8f, -8f);

            GameObject content = new GameObject(
                "Content",
                typeof(RectTransform),
                typeof(VerticalLayoutGroup),
                typeof(ContentSizeFitter));
            _logContent = (RectTransform)content.transform;
            _logContent.SetParent(viewportRt, false);
            _logContent.anchorMin = new Vector2(0f, 1f);
            _logContent.anchorMax = new Vector2(1f, 1f);
            _logContent.pivot = new Vector2(0.5f, 1f);
            _logContent.sizeDelta = Vector2.zero;

            VerticalLayoutGroup logLayout = content.GetComponent<VerticalLayoutGroup>();
            logLayout.childControlHeight = true;
            logLayout.childControlWidth = true;
            logLayout.childForceExpandHeight = false;
            logLayout.childForceExpandWidth = true;
            logLayout.spacing = LOG_ROW_GAP;
            logLayout.padding = new RectOffset(4, 4, 4, 4);
            // The size fitter makes the content height follow its rows, which gives the ScrollRect
            // its scroll range.
            content.GetComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            _logScroll = scrollGo.GetComponent<ScrollRect>();
            _logScroll.viewport = viewportRt;
            _logScroll.content = _logContent;
            _logScroll.horizontal = false;
            _logScroll.vertical = true;
            _logScroll.movementType = ScrollRect.MovementType.Clamped;
            _logScroll.scrollSensitivity = 40f;
        }

        /// <summary>
        /// Clears every row and re-adds the current RecentLines, pinned to the bottom.
        /// </summary>
        void rebuildLogLines()
        {
            if (_logContent == null)
            {
                return;
            }

            // Children are detached before Destroy because Destroy takes effect only at the end of
            // the frame; detaching keeps them out of childCount and out of the layout immediately.
            for (int i = _logContent.childCount - 1; i >= 0; i -= 1)
            {
                Transform child = _logContent.GetChild(i);
                child.gameObject.SetActive(false);
                child.SetParent(null, false);
                Destroy(child.gameObject);
            }

            // A fresh list has nothing pruned above the view and should show its newest lines.
            _logFollowTail = true;
            _logLayoutDirty = true;
            _logPrunedHeight = 0f;
            IReadOnlyList<AutomationMode.LogEntry> lines = AutomationMode.RecentLines;
            for (int i = 0; i < lines.Count; i += 1)
            {
                appendLogLine(lines[i]);
            }
        }

        /// <summary>
        /// The default colour covers Preview and any other kind without its own case.
        /// </summary>
        static Color logColor(AutomationMode.LogKind kind)
        {
            switch (kind)
            {
                case AutomationMode.LogKind.Stash: return new Color(0.48f, 0.80f, 0.88f, 1f);
                case AutomationMode.LogKind.Synthesis: return new Color(0.77f, 0.65f, 0.95f, 1f);
                case AutomationMode.LogKind.Sell: return new Color(0.94f, 0.78f, 0.43f, 1f);
                case AutomationMode.LogKind.Warning: return new Color(1f, 0.70f, 0.36f, 1f);
                case AutomationMode.LogKind.Error: return new Color(1f, 0.48f, 0.42f, 1f);
                default: return new Color(0.70f, 0.74f, 0.80f, 1f);
            }
        }

        /// <summary>
        /// Warning and Preview share the default title label; only Error has its own label.
        /// </summary>
        static string logLabel(AutomationMode.LogKind kind)
        {
            switch (kind)
            {
                case AutomationMode.LogKind.Stash: return L("TEXT_AUTOMATION_TAB_STASH");
                case AutomationMode.LogKind.Synthesis: return L("TEXT_AUTOMATION_TAB_SYNTH");
                case AutomationMode.LogKind.Sell: return L("TEXT_AUTOMATION_TAB_SELL");
                case AutomationMode.LogKind.Error: return L("TEXT_NOTIFICATION_ERROR");
                default: return L("TEXT_AUTOMATION_TITLE");
            }
        }

        /// <summary>
        /// Adds one tinted row with a colour accent, a kind label with a timestamp, and the
        /// message. It then prunes the oldest rows beyond 50.
        /// </summary>
        void appendLogLine(AutomationMode.LogEntry line)
        {
            if (_logContent == null)
            {
                return;
            }

            // The distance to the bottom is measured only when the layout has settled, because
            // rect sizes are stale while it is dirty; the first append in a frame therefore
            // decides following for the whole batch. For example, with content 1000, viewport 400
            // and scroll 580, the gap is 20, which is at most 32, so the view follows the tail.
            if (!_logLayoutDirty)
            {
                float logBottomGap = _logContent.rect.height - _logScroll.viewport.rect.height - _logContent.anchoredPosition.y;
                _logFollowTail = logBottomGap <= 32f;
            }
            _logLayoutDirty = true;

            GameObject row = new GameObject(
                "Line",
                typeof(RectTransform),
                typeof(Image),
                typeof(VerticalLayoutGroup));
            row.transform.SetParent(_logContent, false);
            Color color = logColor(line.Kind);
            Image rowImage = row.GetComponent<Image>();
            // The background uses the kind colour at alpha 0.065, a faint tint; the accent stripe
            // carries the full colour.
            rowImage.color = new Color(color.r, color.g, color.b, 0.065f);
            rowImage.raycastTarget = false;
            VerticalLayoutGroup rowLayout = row.GetComponent<VerticalLayoutGroup>();
            rowLayout.childControlWidth = true;
            rowLayout.childControlHeight = true;
            rowLayout.childForceExpandWidth = true;
            rowLayout.childForceExpandHeight = false;
            rowLayout.padding = new RectOffset(16, 14, 10, 12);
            rowLayout.spacing = 5f;

            GameObject accent = new GameObject(
                "Accent",
                typeof(RectTransform),
                typeof(Image),
                typeof(LayoutElement));
            RectTransform accentRect = (RectTransform)accent.transform;
            accentRect.SetParent(row.transform, false);
            // The stripe is excluded from the row layout so it can be pinned by hand: 3 units wide
            // at the left edge and stretched over the row's full height.
            accent.GetComponent<LayoutElement>().ignoreLayout = true;
            accentRect.anchorMin = Vector2.zero;
            accentRect.anchorMax = new Vector2(0f, 1f);
            accentRect.pivot = new Vector2(0f, 0.5f);
            accentRect.sizeDelta = new Vector2(3f, 0f);
            accentRect.anchoredPosition = Vector2.zero;
            Image accentImage = accent.GetComponent<Image>();
            accentImage.color = color;
            accentImage.raycastTarget = false;

            GameObject header = new GameObject("Header", typeof(RectTransform), typeof(HorizontalLayoutGroup));
            header.transform.SetParent(row.transform, false);
            HorizontalLayoutGroup headerLayout = header.GetComponent<HorizontalLayoutGroup>();
            headerLayout.childControlWidth = true;
            headerLayout.childControlHeight = true;
            headerLayout.childForceExpandWidth = false;
            headerLayout.childForceExpandHeight = false;
            headerLayout.childAlignment = TextAnchor.MiddleLeft;
            headerLayout.spacing = 12f;
            TextMeshProUGUI kind = makeText(header.transform, "Kind", 21f, color);
            kind.text = logLabel(line.Kind);
            kind.textWrappingMode = TextWrappingModes.Normal;
            kind.alignment = TextAlignmentOptions.TopLeft;
            // The kind label takes the remaining width, while the time keeps a fixed 104 units.
            kind.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
            TextMeshProUGUI time = makeText(header.transform, "Time", 18f, new Color(0.63f, 0.65f, 0.69f, 1f));
            // Shown as 24-hour hours, minutes and seconds.
            time.text = line.Time.ToString("HH:mm:ss");
            time.textWrappingMode = TextWrappingModes.NoWrap;
            time.alignment = TextAlignmentOptions.TopRight;
            LayoutElement timeLayout = time.gameObject.AddComponent<LayoutElement>();
            timeLayout.minWidth = 104f;
            timeLayout.preferredWidth = 104f;

            // Preview lines use smaller, dimmer text than real actions.
            bool candidate = line.Kind == AutomationMode.LogKind.Preview;
            TextMeshProUGUI message = makeText(
                row.transform,
                "Message",
                candidate ? 21f : 24f,
                candidate ? new Color(0.74f, 0.76f, 0.80f, 1f) : new Color(0.94f, 0.93f, 0.90f, 1f));
            message.text = line.Message;
            message.alignment = TextAlignmentOptions.TopLeft;
            message.textWrappingMode = TextWrappingModes.Normal;
            message.lineSpacing = 3f;

            // Keeps at most 50 rows. Each removed row adds its height plus the row gap, so
            // LateUpdate can shift the scroll anchor and keep the visible lines in place.
            while (_logContent.childCount > 50)
            {
                RectTransform old = (RectTransform)_logContent.GetChild(0);
                _logPrunedHeight += old.rect.height + LOG_ROW_GAP;
                old.gameObject.SetActive(false);
                old.SetParent(null, false);
                Destroy(old.gameObject);
            }
        }

        /// <summary>
        /// Live lines are appended only while the popup is open on the log tab; otherwise SelectTab
        /// rebuilds the list later.
        /// </summary>
        void onModeLine(AutomationMode.LogEntry line)
        {
            if (!IsOpen || _tab != TAB_LOG)
            {
                return;
            }

            appendLogLine(line);
        }

        /// <summary>
        /// Runs after the frame's appends. It is skipped while the log panel is inactive, which
        /// leaves the dirty flag set until the panel is shown.
        /// </summary>
        void LateUpdate()
        {
            if (!_logLayoutDirty || _logContent == null || !_logContent.gameObject.activeInHierarchy)
            {
                return;
            }

            // Subtracting the pruned height keeps the same lines in view. For example, an anchor
            // of 580 with 120 pruned gives a target of 460.
            float contentAnchorY = _logContent.anchoredPosition.y - _logPrunedHeight;
            // Forces the layout so that rect heights include the new rows before the scroll is set
            // or clamped.
            LayoutRebuilder.ForceRebuildLayoutImmediate(_logContent);
            // Stops inertia, which would otherwise override the position set below.
            _logScroll.StopMovement();
            if (_logFollowTail)
            {
                // A normalized position of 0 is the bottom of the content.
                _logScroll.verticalNormalizedPosition = 0f;
            }
            else
            {
                // Clamps between the top (0) and the deepest scroll. For example, content 900 with
                // viewport 400 limits the anchor to 0..500.
                float maxScroll = Mathf.Max(0f, _logContent.rect.height - _logScroll.viewport.rect.height);
                _logContent.anchoredPosition = new Vector2(0f, Mathf.Clamp(contentAnchorY, 0f, maxScroll));
            }

            _logLayoutDirty = false;
            _logPrunedHeight = 0f;
        }

        // ---------------------------------------------------------------------
        // 하단 — 미리보기 + 상태 + 실행 버튼

        TextMeshProUGUI _preview;
        /// <summary>
        /// Footer widgets; the preview and status are anchored to the frame bottom, above the start
        /// button.
        /// </summary>
        TextMeshProUGUI _status;
        TextMeshProUGUI _startLabel;
        Image _startButtonImage;

        /// <summary>
        /// Stacks the footer from the bottom: the button at 42 (62 tall, top at 104), the status at
        /// 116 (28 tall) and the preview at 150 (56 tall).
        /// </summary>
        void buildFooter()
        {
            _preview = makeText(_frame, "Preview", 22f, Color.white);
            RectTransform pvr = _preview.rectTransform;
            pvr.anchorMin = new Vector2(0f, 0f);
            pvr.anchorMax = new Vector2(1f, 0f);
            pvr.pivot = new Vector2(0.5f, 0f);
            pvr.offsetMin = new Vector2(36f, 0f);
            pvr.offsetMax = new Vector2(-36f, 0f);
            pvr.anchoredPosition = new Vector2(0f, 150f);
            pvr.sizeDelta = new Vector2(-72f, 56f);
            _preview.alignment = TextAlignmentOptions.Center;
            _preview.textWrappingMode = TextWrappingModes.Normal;
            _preview.enableAutoSizing = true;
            _preview.fontSizeMin = 18f;
            _preview.fontSizeMax = 22f;

            _status = makeText(_frame, "Status", 19f, new Color(1f, 0.55f, 0.45f, 1f));
            RectTransform sr = _status.rectTransform;
            sr.anchorMin = new Vector2(0f, 0f);
            sr.anchorMax = new Vector2(1f, 0f);
            sr.pivot = new Vector2(0.5f, 0f);
            sr.offsetMin = new Vector2(36f, 0f);
            sr.offsetMax = new Vector2(-36f, 0f);
            sr.anchoredPosition = new Vector2(0f, 116f);
            sr.sizeDelta = new Vector2(-72f, 28f);
            _status.alignment = TextAlignmentOptions.Center;
            _status.text = "";

            Button startBtn = DeskPopupFrame.MakeButton(
                _frame,
                L("TEXT_AUTOMATION_START"),
                _font,
                delegate { onClickStart(); });
            RectTransform sbr = (RectTransform)startBtn.transform;
            sbr.anchorMin = sbr.anchorMax = new Vector2(0.5f, 0f);
            sbr.pivot = new Vector2(0.5f, 0f);
            sbr.sizeDelta = new Vector2(280f, 62f);
            sbr.anchoredPosition = new Vector2(0f, 42f);
            _startButtonImage = startBtn.GetComponent<Image>();
            _startLabel = startBtn.GetComponentInChildren<TextMeshProUGUI>();

            // Registered so that every RefreshAll also updates the start/stop button.
            _refreshers.Add(refreshRunUi);
        }

        /// <summary>
        /// The label switches between start and stop to match AutomationMode.IsOn, with a warmer
        /// colour while running.
        /// </summary>
        void refreshRunUi()
        {
            bool on = AutomationMode.IsOn;
            if (_startLabel != null)
            {
                _startLabel.text = L(on ? "TEXT_AUTOMATION_STOP" : "TEXT_AUTOMATION_START");
                _startLabel.color = on ? new Color(1f, 0.96f, 0.86f, 1f) : Color.white;
            }

            if (_startButtonImage != null)
            {
                // The button gets the same action style in both states; only the label changes.
                CubePopup.StyleActionButton(_startButtonImage.gameObject, true);
            }
        }

        /// <summary>
        /// Keeps the button in step when automation starts or stops outside this popup.
        /// </summary>
        void onModeState()
        {
            refreshRunUi();
        }

        /// <summary>
        /// The search includes inactive objects, so the controller is found even while it is
        /// hidden.
        /// </summary>
        void closeInventoryIfOpen()
        {
            BattlePopupLayoutController controller = FindFirstObjectByType<BattlePopupLayoutController>(FindObjectsInactive.Include);
            if (controller != null && controller.IsMenuOpen(UIMainMenu.MenuType.INVENTORY))
            {
                controller.CloseInventory();
            }
        }

        // ---------------------------------------------------------------------
        // 사본편집 → 서버 저장

        const float SAVE_DEBOUNCE = 0.6f;

        /// <summary>
        /// _cfg is the editable copy and never aliases the player's config; _dirty marks unsaved
        /// edits, _saveAt is the unscaled deadline for the debounced save, _saving marks a request
        /// in flight, and _tab starts at 0, the stash tab.
        /// </summary>
        AutomationConfigProperty _cfg = new AutomationConfigProperty();
        bool _dirty;
        float _saveAt;
        bool _saving;
        int _tab;

        /// <summary>
        /// Each edit pushes the deadline back. For example, edits at 10.0 and 10.4 lead to one save
        /// at or after 11.0.
        /// </summary>
        void markDirty()
        {
            _dirty = true;
            // Unscaled time keeps pausing or time scaling from delaying the save.
            _saveAt = Time.unscaledTime + SAVE_DEBOUNCE;
        }

        /// <summary>
        /// Repairs the copy after an edit: it fixes StashMap's length, applies the grade rules for
        /// the edited field, clamps the gear grade and clears stash targets out of range, then
        /// announces any grade adjustment.
        /// </summary>
        void normalize(AutomationGradeEdit edited = AutomationGradeEdit.None)
        {
            // Guarantees the ten slots that the stash rows index with 0..9.
            if (_cfg.StashMap == null || _cfg.StashMap.Length != 10)
            {
                _cfg.StashMap = new int[10];
            }

            // The rules may move or disable grades and report which adjustment they made.
            AutomationGradeAdjustment adjustment = AutomationGradeEditRules.Normalize(_cfg, edited);
            _cfg.StashGearMinGrade = Mathf.Clamp(_cfg.StashGearMinGrade, 0, 7);

            int pages = SingletonObject<Player>.Instance != null ? SingletonObject<Player>.Instance.GetWarehousePageCount() : 1;
            for (int i = 0; i < _cfg.StashMap.Length; i += 1)
            {
                // Entries above the current page count are reset to 0, meaning none; this covers a
                // map saved when more pages existed.
                if (_cfg.StashMap[i] < 0 || _cfg.StashMap[i] > pages)
                {
                    _cfg.StashMap[i] = 0;
                }
            }

            // Only these four adjustment kinds produce a notice; any other result stays silent.
            string notice = null;
            switch (adjustment)
            {
                case AutomationGradeAdjustment.SellMax:
                    notice = F("TEXT_AUTOMATION_SELL_ADJUSTED", L("TEXT_ITEM_CLASS_" + _cfg.SellMaxGrade));
                    break;
                case AutomationGradeAdjustment.SynthMin:
                    notice = F("TEXT_AUTOMATION_SYNTH_ADJUSTED", L("TEXT_ITEM_CLASS_" + _cfg.SynthMinGrade));
                    break;
                case AutomationGradeAdjustment.SellDisabled:
                    notice = L("TEXT_AUTOMATION_SELL_DISABLED_BY_RANGE");
                    break;
                case AutomationGradeAdjustment.SynthDisabled:
                    notice = L("TEXT_AUTOMATION_SYNTH_DISABLED_BY_RANGE");
                    break;
            }

            if (!string.IsNullOrEmpty(notice))
            {
                Popup.Notification(notice, 0f, false);
            }
        }

        /// <summary>
        /// Coroutines run on the ApiClient object, which stays active while this popup is hidden.
        /// Without an ApiClient the routine is simply not started.
        /// </summary>
        void RunOnHost(System.Collections.IEnumerator routine)
        {
            if (ApiClient.Instance != null)
            {
                ApiClient.Instance.StartCoroutine(routine);
            }
        }

        /// <summary>
        /// Called from Close; it sends pending edits even though this object's Update will not run
        /// while it is hidden.
        /// </summary>
        void flushPendingSave()
        {
            if (_dirty)
            {
                RunOnHost(flushAfterSave());
            }
        }

        /// <summary>
        /// Waits for any save in flight, then sends edits still pending.
        /// </summary>
        System.Collections.IEnumerator flushAfterSave()
        {
            while (_saving) yield return null;
            // Yielding an IEnumerator runs the nested save to completion before this coroutine
            // ends.
            if (_dirty) yield return saveRoutine(false, false);
        }

        void Update()
        {
            // _saving prevents overlapping requests. Edits made during a save set _dirty again and
            // are sent once that save ends.
            if (_dirty && !_saving && Time.unscaledTime >= _saveAt)
            {
                RunOnHost(saveRoutine(false, false));
            }
        }

        /// <summary>
        /// Sends a snapshot of the copy. On failure it shows the error and resyncs from the server;
        /// on success it clears the status and may start automation.
        /// </summary>
        System.Collections.IEnumerator saveRoutine(bool confirmed, bool thenStart)
        {
            _saving = true;
            // Cleared before the request, so that any edit made while waiting marks the copy dirty
            // again instead of being lost.
            _dirty = false;
            // A separate clone, so later edits to _cfg cannot change what is being sent.
            AutomationConfigProperty sent = CloneCfg(_cfg);

            bool ok = false;
            string err = null;
            yield return AutomationMode.SaveConfig(sent, confirmed, delegate(ApiResult<JObject> res)
            {
                ok = res != null && res.Ok;
                // A missing result is reported with the error code "NULL".
                err = res != null ? res.ErrorCode : "NULL";
            });
            _saving = false;

            if (!ok)
            {
                _status.text = F("TEXT_AUTOMATION_SAVE_FAIL", err);
                // A failed save reloads the player's config, which discards the local copy,
                // including any edits made during the request.
                syncFromServer(true);
                RefreshAll();
                yield break;
            }

            _status.text = "";
            RefreshAll();

            // The confirmed path passes true so that automation starts only after the confirmed
            // save succeeds.
            if (thenStart)
            {
                tryStartNow();
            }
        }

        // ---------------------------------------------------------------------
        // 실행 버튼

        void onClickStart()
        {
            // The same button stops automation when it is running; otherwise it saves any pending
            // edits and then tries to start.
            if (AutomationMode.IsOn)
            {
                AutomationMode.Stop();
                refreshRunUi();
                return;
            }

            // Unsaved or in-flight edits are saved first, so the run uses the config shown on
            // screen.
            if (_dirty || _saving)
            {
                RunOnHost(flushThenStart());
                return;
            }

            routeStart();
        }

        /// <summary>
        /// Waits for a save in flight, sends edits still pending, then goes on to the start
        /// routing.
        /// </summary>
        System.Collections.IEnumerator flushThenStart()
        {
            while (_saving) yield return null;
            if (_dirty) yield return saveRoutine(false, false);
            routeStart();
        }

        void routeStart()
        {
            // When confirmation is required, a dialog shows the planned counts. The stash count
            // adds gear moves and stack moves.
            if (AutomationMode.StartBlockReason() == "NEEDS_CONFIRM")
            {
                AutomationRules.SweepPlan plan = AutomationMode.PreviewPlan(_cfg);
                string body = F(
                    "TEXT_AUTOMATION_PREVIEW",
                    plan.StashGears.Count + plan.StashStacks.Count,
                    plan.SynthGroups.Count,
                    plan.WaitingSynthCount,
                    plan.SellIds.Count)
                    + "\n\n" + L("TEXT_AUTOMATION_CONFIRM_BODY");
                GameObject confirm = Popup.ShowOKCancel(
                    new Vector2(640f, 430f),
                    L("TEXT_AUTOMATION_CONFIRM_TITLE"),
                    body,
                    TextAlignmentOptions.Center,
                    delegate { if (_instance != null) _instance.RunOnHost(_instance.saveRoutine(true, true)); },
                    null,
                    "TEXT_OK",
                    "TEXT_CANCEL",
                    false);
                attachConfirmToPopupZone(confirm);
                return;
            }

            tryStartNow();
        }

        /// <summary>
        /// Adds a PopupZoneFollower to the dialog's "BG" child, unless it already has one.
        /// </summary>
        static void attachConfirmToPopupZone(GameObject confirm)
        {
            if (confirm == null)
            {
                return;
            }

            RectTransform bg = confirm.transform.Find("BG") as RectTransform;
            if (bg != null && bg.GetComponent<PopupZoneFollower>() == null)
            {
                bg.gameObject.AddComponent<PopupZoneFollower>();
            }
        }

        void tryStartNow()
        {
            string reason;
            // On success the popup switches to the log. A failure with a reason is shown in the
            // status line, and a failure with a null reason is silent.
            bool started = AutomationMode.TryStart(out reason);
            if (started)
            {
                closeInventoryIfOpen();
                // The target is the log tab, so the running-automation guard in SelectTab does not
                // block this switch.
                SelectTab(TAB_LOG);
                refreshRunUi();
            }
            else if (reason != null)
            {
                _status.text = F("TEXT_AUTOMATION_CANT_START", reason);
            }
        }

        // ---------------------------------------------------------------------
        // 새로고침

        void RefreshAll()
        {
            // Runs the refreshers in registration order (panels first, then the footer button) and
            // then recomputes the preview.
            for (int i = 0; i < _refreshers.Count; i += 1)
            {
                _refreshers[i]();
            }

            if (_preview != null)
            {
                // The plan preview is recomputed from _cfg on every refresh, so it reflects
                // unsaved edits.
                AutomationRules.SweepPlan plan = AutomationMode.PreviewPlan(_cfg);
                _preview.text = F(
                    "TEXT_AUTOMATION_PREVIEW",
                    plan.StashGears.Count + plan.StashStacks.Count,
                    plan.SynthGroups.Count,
                    plan.WaitingSynthCount,
                    plan.SellIds.Count);
            }
        }
    }
}
