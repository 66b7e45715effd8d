/*
 * Builds a damage meter HUD entirely in code and gives the menu dock's buttons a show-or-hide
 * toggle for popups already in the scene. BattleDpsHud keeps one static instance. Ensure finds or
 * creates it under "Canvas Main", then Build fits its root to the battle band and reuses or
 * creates the icon and panel children by name. While the panel is shown, Update rewrites its text
 * from BattleDamageMeter every half second of unscaled time, measuring per-second rates over
 * scaled time since the window start. TopFunctionBar looks up a popup, inactive ones included, and
 * hides it or brings it to the front.
 */
using System.Collections.Generic;
using System.Text;
using TMPro;
using TordeTec;
using UnityEngine;
using UnityEngine.UI;

namespace GameStruct
{
    /// <summary>
    /// The damage meter HUD: an 80x80 "DPS" icon at the bottom right of the battle band of
    /// "Canvas Main" and, behind it, a panel listing each hero class's damage, damage per second
    /// and healing from BattleDamageMeter. The icon toggles the panel; the panel's reset button
    /// clears the meter. UIWorld places the automation button above the icon (FindIcon).
    /// </summary>
    public class BattleDpsHud : MonoBehaviour
    {
        private const float ICON_SIZE = 80f;
        private const float MARGIN = 16f;
        /// <summary>
        /// Compared against Time.unscaledTime, so the panel keeps refreshing even while
        /// Time.timeScale is 0.
        /// </summary>
        private const float REFRESH_SECONDS = 0.5f;

        /// <summary>
        /// Shared by Ensure and FindIcon. Awake sets it, and OnDestroy clears it only when the
        /// destroyed HUD is the one stored.
        /// </summary>
        private static BattleDpsHud _instance;

        private RectTransform _root;
        private RectTransform _icon;
        private GameObject _panel;
        private TextMeshProUGUI _text;
        /// <summary>
        /// _windowStart is in scaled time (Time.time), while _nextRefresh is in unscaled time.
        /// Setting _nextRefresh to 0 forces a redraw on the next Update.
        /// </summary>
        private float _windowStart;
        private float _nextRefresh;

        /// <summary>Makes sure the HUD exists under "Canvas Main" (safe to call repeatedly).</summary>
        public static void Ensure()
        {
            // With no "Canvas Main" nothing is found or created, and any stored instance is left
            // untouched.
            GameObject canvas = FindCanvasMain();
            if (null == canvas)
                return;

            // Including inactive objects lets a disabled HUD already in the scene be reused
            // instead of a second one being created.
            if (null == _instance)
                _instance = FindFirstObjectByType<BattleDpsHud>(FindObjectsInactive.Include);

            if (null == _instance)
            {
                GameObject go = new GameObject("BattleDpsHud", typeof(RectTransform));
                go.transform.SetParent(canvas.transform, false);
                _instance = go.AddComponent<BattleDpsHud>();
            }
            else
            {
                if (_instance.transform.parent != canvas.transform)
                    _instance.transform.SetParent(canvas.transform, false);
                if (!_instance.gameObject.activeSelf)
                    _instance.gameObject.SetActive(true);
            }

            // Runs on every Ensure, so the root follows the band's current rect. Children that
            // already exist are found by name and not rebuilt.
            _instance.Build();
        }

        /// <summary>The DPS icon's transform, or null while the HUD has not been built.</summary>
        public static Transform FindIcon()
        {
            // Can still return null when an instance exists but Build has not created its icon
            // yet.
            if (null == _instance)
                _instance = FindFirstObjectByType<BattleDpsHud>(FindObjectsInactive.Include);
            return null != _instance ? _instance._icon : null;
        }

        private static GameObject FindCanvasMain()
        {
            // GameObject.Find sees only active objects. The fallback scans every loaded Canvas,
            // inactive ones included, and scene.IsValid skips canvases that belong to no scene,
            // such as prefab assets.
            GameObject go = GameObject.Find("Canvas Main");
            if (null != go)
                return go;
            Canvas[] canvases = Resources.FindObjectsOfTypeAll<Canvas>();
            for (int i = 0; i < canvases.Length; i++)
            {
                GameObject c = canvases[i].gameObject;
                if (c.name == "Canvas Main" && c.scene.IsValid())
                    return c;
            }
            return null;
        }

        private void Awake()
        {
            _instance = this;
            // The first measuring window starts when the HUD is created.
            _windowStart = Time.time;
        }

        private void OnDestroy()
        {
            if (_instance == this)
                _instance = null;
        }

        private void Build()
        {
            // An instance found in the scene may lack a RectTransform; Build then does no layout
            // at all.
            if (null == _root)
                _root = GetComponent<RectTransform>();
            if (null == _root)
                return;

            // Same rect as the battle band, so the icon stays inside the battle view.
            RectTransform band = null != transform.parent ? transform.parent.Find("RawImage") as RectTransform : null;
            // Copies the band's anchors, pivot, position and size. Without a band, the root
            // stretches over its whole parent.
            if (null != band)
            {
                _root.anchorMin = band.anchorMin;
                _root.anchorMax = band.anchorMax;
                _root.pivot = band.pivot;
                _root.anchoredPosition = band.anchoredPosition;
                _root.sizeDelta = band.sizeDelta;
            }
            else
            {
                _root.anchorMin = Vector2.zero;
                _root.anchorMax = Vector2.one;
                _root.offsetMin = Vector2.zero;
                _root.offsetMax = Vector2.zero;
            }

            if (null == _icon)
            {
                // Name lookup keeps repeated Build calls from adding a second icon or panel.
                Transform existing = transform.Find("DpsIcon");
                _icon = null != existing ? existing as RectTransform : MakeIcon();
            }
            if (null == _panel)
            {
                Transform existing = transform.Find("DpsPanel");
                if (null != existing)
                {
                    _panel = existing.gameObject;
                    // The panel's first text component is the "Text" label, because MakePanel
                    // creates it before the reset button and its "RESET" label.
                    _text = _panel.GetComponentInChildren<TextMeshProUGUI>(true);
                }
                else
                {
                    MakePanel();
                }
            }
        }

        private RectTransform MakeIcon()
        {
            GameObject go = new GameObject("DpsIcon", typeof(RectTransform), typeof(Image), typeof(Button));
            RectTransform rt = (RectTransform)go.transform;
            rt.SetParent(_root, false);
            // Anchor and pivot both sit at the bottom-right corner, so the position (-16, 16)
            // places the icon 16 units in from the right and bottom edges.
            rt.anchorMin = new Vector2(1f, 0f);
            rt.anchorMax = new Vector2(1f, 0f);
            rt.pivot = new Vector2(1f, 0f);
            rt.sizeDelta = new Vector2(ICON_SIZE, ICON_SIZE);
            rt.anchoredPosition = new Vector2(-MARGIN, MARGIN);
            Image image = go.GetComponent<Image>();
            image.color = new Color(0.08f, 0.09f, 0.14f, 0.85f);
            image.raycastTarget = true;
            MakeLabel(rt, "Label", "DPS", 26f, TextAlignmentOptions.Center);
            // The click listener is added only when the icon is created, so rebuilding never
            // stacks handlers.
            go.GetComponent<Button>().onClick.AddListener(TogglePanel);
            return rt;
        }

        private void MakePanel()
        {
            _panel = new GameObject("DpsPanel", typeof(RectTransform), typeof(Image));
            RectTransform rt = (RectTransform)_panel.transform;
            rt.SetParent(_root, false);
            rt.anchorMin = new Vector2(1f, 0f);
            rt.anchorMax = new Vector2(1f, 0f);
            rt.pivot = new Vector2(1f, 0f);
            rt.sizeDelta = new Vector2(380f, 280f);
            // x = -(2·16 + 80) = -112, so the panel's right edge lies 16 units left of the icon,
            // and its bottom lines up with the icon's bottom.
            rt.anchoredPosition = new Vector2(-(MARGIN * 2f + ICON_SIZE), MARGIN);
            _panel.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.72f);

            _text = MakeLabel(rt, "Text", "", 18f, TextAlignmentOptions.TopLeft);
            RectTransform textRt = _text.rectTransform;
            // The 48-unit bottom inset keeps the text clear of the reset button, which spans 8 to
            // 40 units up from the panel's bottom.
            textRt.offsetMin = new Vector2(12f, 48f);
            textRt.offsetMax = new Vector2(-12f, -10f);

            GameObject reset = new GameObject("Button_Reset", typeof(RectTransform), typeof(Image), typeof(Button));
            RectTransform resetRt = (RectTransform)reset.transform;
            resetRt.SetParent(rt, false);
            resetRt.anchorMin = new Vector2(1f, 0f);
            resetRt.anchorMax = new Vector2(1f, 0f);
            resetRt.pivot = new Vector2(1f, 0f);
            resetRt.sizeDelta = new Vector2(96f, 32f);
            resetRt.anchoredPosition = new Vector2(-10f, 8f);
            reset.GetComponent<Image>().color = new Color(0.25f, 0.27f, 0.35f, 1f);
            MakeLabel(resetRt, "Label", "RESET", 16f, TextAlignmentOptions.Center);
            reset.GetComponent<Button>().onClick.AddListener(ResetMeter);

            // The panel starts hidden, and Update skips it until TogglePanel shows it.
            _panel.SetActive(false);
        }

        private static TextMeshProUGUI MakeLabel(RectTransform parent, string name, string text, float size, TextAlignmentOptions alignment)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            RectTransform rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            TextMeshProUGUI label = go.AddComponent<TextMeshProUGUI>();
            label.text = text;
            label.fontSize = size;
            label.alignment = alignment;
            label.color = Color.white;
            // Labels do not catch raycasts, so clicks reach the Image and Button underneath.
            label.raycastTarget = false;
            return label;
        }

        private void TogglePanel()
        {
            if (null == _panel)
                return;
            _panel.SetActive(!_panel.activeSelf);
            // Zeroing the refresh time makes a newly opened panel show current numbers on the next
            // frame.
            _nextRefresh = 0f;
            if (_panel.activeSelf)
                _panel.transform.SetAsLastSibling();
        }

        private void ResetMeter()
        {
            BattleDamageMeter.Reset();
            // Restarting the window here keeps the first rate after a reset from using the old
            // elapsed time.
            _windowStart = Time.time;
            _nextRefresh = 0f;
        }

        private void Update()
        {
            // The measuring window restarts whenever the meter is empty (e.g. after a reset).
            if (BattleDamageMeter.Damage.Count == 0 && BattleDamageMeter.HealByClass.Count == 0)
                _windowStart = Time.time;
            // The window check above runs every frame, even while the panel is hidden.
            if (null == _panel || !_panel.activeSelf || null == _text || Time.unscaledTime < _nextRefresh)
                return;
            _nextRefresh = Time.unscaledTime + REFRESH_SECONDS;
            // For example, 1200 damage over a 4-second window shows 300/s.
            _text.text = Describe(Time.time - _windowStart);
        }

        /// <summary>One line per class: total damage, damage per second and healing, most damage first.</summary>
        private static string Describe(float seconds)
        {
            // Damage is keyed by an int that KeyClass maps to a class, and the values are summed
            // per class. Classes that only healed get a 0 row, so their healing still appears.
            var damage = new Dictionary<CreatureType, double>();
            foreach (KeyValuePair<int, double> entry in BattleDamageMeter.Damage)
            {
                CreatureType type = BattleDamageMeter.KeyClass(entry.Key);
                damage.TryGetValue(type, out double sum);
                damage[type] = sum + entry.Value;
            }
            foreach (KeyValuePair<int, double> entry in BattleDamageMeter.HealByClass)
            {
                CreatureType type = (CreatureType)entry.Key;
                if (!damage.ContainsKey(type))
                    damage[type] = 0.0;
            }

            var rows = new List<KeyValuePair<CreatureType, double>>(damage);
            // Sorted by total damage, highest first.
            rows.Sort((a, b) => b.Value.CompareTo(a.Value));
            // The window is floored at one second, so 500 damage after 0.3 s shows 500/s instead
            // of an inflated rate.
            double window = seconds > 1f ? seconds : 1.0;
            var sb = new StringBuilder();
            foreach (KeyValuePair<CreatureType, double> row in rows)
            {
                // A class with no healing entry reads 0, and the "+heal" part is left off.
                BattleDamageMeter.HealByClass.TryGetValue((int)row.Key, out double heal);
                // Falls back to the enum name when DataGame has no instance.
                string name = null != DataGame.Instance ? DataGame.Instance.GetHeroClassText(row.Key) : row.Key.ToString();
                sb.Append(name).Append("  ").Append(row.Value.ToDamageString())
                    .Append("  (").Append((row.Value / window).ToDamageString()).Append("/s)");
                if (heal > 0.0)
                    sb.Append("  +").Append(heal.ToDamageString());
                sb.Append('\n');
            }
            return sb.ToString();
        }
    }

    /// <summary>
    /// The system buttons of the menu dock (formerly the top function bar): exit, settings and
    /// mail. Each toggles its popup, which lives in the scene (possibly inactive).
    /// </summary>
    public static class TopFunctionBar
    {
        public static void OpenExit()
        {
            // Including inactive objects finds a popup that is currently hidden.
            Toggle(Object.FindFirstObjectByType<GameExitPopup>(FindObjectsInactive.Include));
        }

        public static void OpenSetting()
        {
            Toggle(Object.FindFirstObjectByType<SettingPopup>(FindObjectsInactive.Include));
        }

        public static void OpenMail()
        {
            Toggle(Object.FindFirstObjectByType<MailPopup>(FindObjectsInactive.Include));
        }

        /// <summary>
        /// A popup that is not found is ignored. An active popup is closed through its own Hide. An
        /// inactive one is activated and moved to the last sibling so it draws above its siblings.
        /// </summary>
        private static void Toggle(PopupBase popup)
        {
            if (null == popup)
                return;
            if (popup.gameObject.activeSelf)
            {
                popup.Hide();
                return;
            }
            popup.gameObject.SetActive(true);
            popup.transform.SetAsLastSibling();
        }
    }
}
