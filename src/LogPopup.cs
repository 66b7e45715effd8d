/*
 * Builds and controls a battle-log settings popup entirely in code, parented under a canvas named
 * "Canvas Popup". Open creates a single static instance through Ensure on first use and builds it
 * once; later calls only show, hide or toggle it, and OnDestroy clears the static so the next Open
 * builds it again. The popup has a transparent full-screen backdrop and an X button, both of which
 * close it, plus a scrollable list of checkbox rows (one per log category, and one for timestamps)
 * and reset and clear buttons. Each checkbox writes through to clientStoredData, saves it and
 * notifies BattleLogBar. Reset clears the stored settings and rebuilds the list so the checkboxes
 * show the new values.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using GameStruct;

namespace TordeTec {
    /// <summary>
    /// 배틀로그 설정 팝업. Canvas Popup에 동적 생성하고 LogPopup.Open()/Close()로만 제어한다. 최초 Open 시 1회 빌드.
    /// </summary>
    public class LogPopup : MonoBehaviour {
        /// <summary>
        /// The single live popup. It is null until Ensure succeeds, and again after this object is
        /// destroyed.
        /// </summary>
        private static LogPopup _instance;
        private TMP_FontAsset _font;
        /// <summary>
        /// Destroyed and recreated by resetSettings, so no reference to its children should be kept
        /// elsewhere.
        /// </summary>
        private GameObject _panel;   // Panel_Settings
        /// <summary>
        /// A centered 680x900 frame that holds the title, buttons and settings panel.
        /// </summary>
        private RectTransform _frame;
        /// <summary>
        /// Checkbox fill colours for the enabled and disabled states.
        /// </summary>
        private static readonly Color CHECK_ON = new Color(0.20f, 0.80f, 0.30f, 1f);
        private static readonly Color CHECK_OFF = new Color(0.18f, 0.18f, 0.20f, 1f);

        public static void Open() {
            Ensure();
            // Ensure gives up silently when no Canvas Popup is found, and Open then does nothing.
            if (_instance == null) return;
            _instance.gameObject.SetActive(true);
            // Moving it to the last sibling draws it above other popups under the same canvas.
            _instance.transform.SetAsLastSibling();
            UISoundFeedback.NotifyPopupOpened(_instance.transform);
        }

        public static void Close() {
            if (_instance != null) _instance.gameObject.SetActive(false);
        }

        public static void Toggle() {
            // Closes only when the popup exists and is active. Otherwise it goes through Open,
            // which also handles first-time creation.
            if (_instance != null && _instance.gameObject.activeSelf) Close();
            else Open();
        }

        private static void Ensure() {
            if (_instance != null) return;
            var parent = findCanvasPopup();
            if (parent == null) return;
            var obj = new GameObject("LogPopup", typeof(RectTransform));
            obj.transform.SetParent(parent.transform, false);
            _instance = obj.AddComponent<LogPopup>();
            // Build runs once, right after the component is attached. Later Opens skip it because
            // _instance is already set.
            _instance.build();
        }

        // 이름으로 먼저 찾고, 없으면 비활성 오브젝트까지 포함해 씬에 속한 Canvas Popup을 찾는다.
        private static GameObject findCanvasPopup() {
            // GameObject.Find only returns active objects, so an inactive canvas is found through
            // the FindObjectsOfTypeAll fallback.
            var cached = GameObject.Find("Canvas Popup");
            if (cached != null) return cached;
            foreach (var canvas in Resources.FindObjectsOfTypeAll<Canvas>()) {
                var go = canvas.gameObject;
                // FindObjectsOfTypeAll also returns assets such as prefabs. The scene check keeps
                // only objects that belong to a loaded scene.
                if (go.name == "Canvas Popup" && go.scene.IsValid()) return go;
            }
            return null;
        }

        private void OnDestroy() {
            // Clears the static only when this object is the registered instance, so a stray copy
            // cannot wipe a live one.
            if (_instance == this) _instance = null;
        }

        private void build() {
            // Resolved first because makeText reads _font for every label built below.
            _font = GameLogUI.ResolveFont();

            var self = GetComponent<RectTransform>();
            // Stretches the popup to cover the whole parent canvas, which lets the backdrop catch
            // every click outside the frame.
            self.anchorMin = Vector2.zero; self.anchorMax = Vector2.one;
            self.offsetMin = Vector2.zero; self.offsetMax = Vector2.zero;

            // 배경 클릭으로 닫기 — 보이지 않는 버튼
            var backdrop = new GameObject("Backdrop", typeof(RectTransform), typeof(Image), typeof(Button));
            var backRT = backdrop.GetComponent<RectTransform>();
            backRT.SetParent(self, false);
            backRT.anchorMin = Vector2.zero; backRT.anchorMax = Vector2.one;
            backRT.offsetMin = Vector2.zero; backRT.offsetMax = Vector2.zero;
            // The image is fully transparent but still a raycast target, so clicks land on the
            // button. Because the backdrop is created before the frame, the frame draws on top and
            // keeps its own clicks.
            backdrop.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0f);
            backdrop.GetComponent<Button>().transition = Selectable.Transition.None;
            backdrop.GetComponent<Button>().onClick.AddListener(() => Close());

            // 패널
            var panel = new GameObject("Frame", typeof(RectTransform), typeof(Image));
            _frame = panel.GetComponent<RectTransform>();
            _frame.SetParent(self, false);
            _frame.anchorMin = _frame.anchorMax = new Vector2(0.5f, 0.5f);
            _frame.pivot = new Vector2(0.5f, 0.5f);
            _frame.sizeDelta = new Vector2(680f, 900f);
            panel.AddComponent<PopupZoneFollower>();
            panel.GetComponent<Image>().color = new Color(0.09f, 0.10f, 0.14f, 0.98f);

            // 타이틀
            var title = makeText(_frame, "Title", 28, Color.white);
            var titleRT = title.rectTransform;
            titleRT.anchorMin = new Vector2(0f, 1f); titleRT.anchorMax = new Vector2(1f, 1f);
            titleRT.pivot = new Vector2(0.5f, 1f);
            titleRT.anchoredPosition = new Vector2(0f, -16f);
            // With stretched horizontal anchors, a width delta of -40 insets the title 20px on
            // each side. It is 42px tall and placed 16px below the frame top.
            titleRT.sizeDelta = new Vector2(-40f, 42f);
            title.alignment = TextAlignmentOptions.Center;
            title.fontStyle = FontStyles.Bold;
            title.text = GameLogUI.L("TEXT_LOG_SETTINGS_TITLE");

            // X 닫기
            var exitBtn = makeButton(_frame, "Exit", 46f, 46f, "X", 22f);
            var exitRT = exitBtn.transform as RectTransform;
            exitRT.anchorMax = exitRT.anchorMin = new Vector2(1f, 1f);
            exitRT.pivot = new Vector2(1f, 1f);
            // Pinned 8px in from the frame's top-right corner.
            exitRT.anchoredPosition = new Vector2(-8f, -8f);
            exitBtn.onClick.AddListener(() => Close());

            buildSettingsPanel();

            // 초기화 버튼
            var resetBtn = makeButton(_frame, "Btn_Reset", 220f, 52f, GameLogUI.L("TEXT_LOG_RESET"), 20f);
            var resetRT = resetBtn.transform as RectTransform;
            // Reset and clear sit on either side of the bottom center. Reset's right edge is 8px
            // left of center and clear's left edge is 8px right of it, leaving a 16px gap, both
            // 14px above the bottom.
            resetRT.anchorMax = resetRT.anchorMin = new Vector2(0.5f, 0f);
            resetRT.pivot = new Vector2(1f, 0f);
            resetRT.anchoredPosition = new Vector2(-8f, 14f);
            resetBtn.onClick.AddListener(() => resetSettings());

            // 비우기 버튼
            var clearBtn = makeButton(_frame, "Btn_Clear", 220f, 52f, GameLogUI.L("TEXT_LOG_CLEAR"), 20f);
            var clearRT = clearBtn.transform as RectTransform;
            clearRT.anchorMax = clearRT.anchorMin = new Vector2(0.5f, 0f);
            clearRT.pivot = new Vector2(0f, 0f);
            clearRT.anchoredPosition = new Vector2(8f, 14f);
            // Only empties the log. It neither changes settings nor closes the popup.
            clearBtn.onClick.AddListener(() => GameLog.Clear());
        }

        private void buildSettingsPanel() {
            _panel = new GameObject("Panel_Settings", typeof(RectTransform));
            var panelRT = _panel.GetComponent<RectTransform>();
            panelRT.SetParent(_frame, false);
            panelRT.anchorMin = panelRT.anchorMax = new Vector2(0.5f, 1f);
            panelRT.pivot = new Vector2(0.5f, 1f);
            // The panel starts 70px below the frame top, under the title. Its height of 748 leaves
            // 82px of the 900px frame for the bottom buttons (14 + 52 = 66).
            panelRT.anchoredPosition = new Vector2(0f, -70f);
            panelRT.sizeDelta = new Vector2(644f, 748f);

            ScrollRect sr;
            var content = makeScroll(panelRT, new Vector2(644f, 748f), out sr);
            addHeader(content, GameLogUI.L("TEXT_LOG_MSG_DISPLAY"));
            // Builds one row per slot 0 to 14, each cast to GameLogCategory for its label.
            for (var slot = 0; slot < 15; slot++) {
                // A for-loop variable is shared across iterations, so it is copied here to give
                // each closure its own index.
                var idx = slot;
                addToggleRow(content, GameLogUI.L(GameLogUI.CategoryLabelAlias((GameLogCategory)idx)),
                    () => SingletonObject<DataGame>.Instance.clientStoredData.IsLogCategoryEnabled(idx),
                    v => {
                        SingletonObject<DataGame>.Instance.clientStoredData.SetLogCategoryEnabled(idx, v);
                        // Settings are saved on every click, not when the popup closes.
                        SingletonObject<DataGame>.Instance.SaveClientStoredData();
                        BattleLogBar.NotifyFilterChanged();
                    });
            }
            addHeader(content, GameLogUI.L("TEXT_LOG_ETC"));
            addToggleRow(content, GameLogUI.L("TEXT_LOG_SHOW_TIME"),
                () => SingletonObject<DataGame>.Instance.clientStoredData.LogShowTimestamp,
                v => {
                    SingletonObject<DataGame>.Instance.clientStoredData.LogShowTimestamp = v;
                    SingletonObject<DataGame>.Instance.SaveClientStoredData();
                    BattleLogBar.NotifyFilterChanged();
                });
            // Called on every rebuild, since resetSettings creates new row buttons each time.
            UISoundFeedback.WireButtons(_panel.transform);
        }

        private void resetSettings() {
            var cs = SingletonObject<DataGame>.Instance.clientStoredData;
            // Zeroes the stored category mask and turns timestamps off, then saves and notifies
            // the bar just as a single toggle does.
            cs.LogCategoryDisabledMask = 0L;
            cs.LogShowTimestamp = false;
            SingletonObject<DataGame>.Instance.SaveClientStoredData();
            BattleLogBar.NotifyFilterChanged();
            // Destroy is deferred until the end of the frame, so the old panel lingers briefly.
            // The new one is built at once and reads the cleared values.
            if (_panel != null) Destroy(_panel);
            buildSettingsPanel();
        }

        // --- builders ---
        private TextMeshProUGUI makeText(Transform parent, string name, float size, Color col) {
            var o = new GameObject(name, typeof(RectTransform));
            o.GetComponent<RectTransform>().SetParent(parent, false);
            var t = o.AddComponent<TextMeshProUGUI>();
            // When no font was resolved, the TextMeshPro default font stays.
            if (_font != null) t.font = _font;
            // Labels are not raycast targets, so they don't block clicks meant for the button or
            // row underneath.
            t.fontSize = size; t.color = col; t.raycastTarget = false;
            return t;
        }

        private Button makeButton(Transform parent, string name, float w, float h, string label, float fontSize) {
            var o = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button));
            var rt = o.GetComponent<RectTransform>();
            rt.SetParent(parent, false);
            rt.sizeDelta = new Vector2(w, h);
            o.GetComponent<Image>().color = new Color(0.18f, 0.20f, 0.27f, 1f);
            var btn = o.GetComponent<Button>();
            var txt = makeText(rt, "Text", fontSize, Color.white);
            var trt = txt.rectTransform;
            trt.anchorMin = Vector2.zero; trt.anchorMax = Vector2.one;
            trt.offsetMin = Vector2.zero; trt.offsetMax = Vector2.zero;
            txt.alignment = TextAlignmentOptions.Center;
            txt.text = label;
            return btn;
        }

        private void addHeader(Transform parent, string text) {
            var t = makeText(parent, "Header", 20, new Color(0.95f, 0.62f, 0.25f, 1f));
            t.fontStyle = FontStyles.Bold;
            t.alignment = TextAlignmentOptions.Left;
            // Fixes the header at 40px inside the content's VerticalLayoutGroup.
            var le = t.gameObject.AddComponent<LayoutElement>();
            le.minHeight = 40f; le.preferredHeight = 40f;
            t.text = text;
        }

        private void addToggleRow(Transform parent, string label, System.Func<bool> getter, System.Action<bool> setter) {
            // The whole row is the button, so a click anywhere on it flips the setting.
            var row = new GameObject("Row", typeof(RectTransform), typeof(Image), typeof(Button), typeof(LayoutElement));
            var rowRT = row.GetComponent<RectTransform>();
            rowRT.SetParent(parent, false);
            var le = row.GetComponent<LayoutElement>();
            le.minHeight = 50f; le.preferredHeight = 50f;
            row.GetComponent<Image>().color = new Color(1f, 1f, 1f, 0.04f);

            var lbl = makeText(rowRT, "Label", 20, Color.white);
            var lrt = lbl.rectTransform;
            lrt.anchorMin = new Vector2(0f, 0f); lrt.anchorMax = new Vector2(1f, 1f);
            // The label is inset 16px on the left and 64px on the right, clear of the 32px
            // checkbox placed 16px from the right edge.
            lrt.offsetMin = new Vector2(16f, 0f); lrt.offsetMax = new Vector2(-64f, 0f);
            lbl.alignment = TextAlignmentOptions.Left;
            lbl.text = label;

            var box = new GameObject("Check", typeof(RectTransform), typeof(Image));
            var brt = box.GetComponent<RectTransform>();
            brt.SetParent(rowRT, false);
            brt.anchorMax = brt.anchorMin = new Vector2(1f, 0.5f);
            brt.pivot = new Vector2(1f, 0.5f);
            brt.anchoredPosition = new Vector2(-16f, 0f);
            brt.sizeDelta = new Vector2(32f, 32f);
            var bimg = box.GetComponent<Image>();
            // Not a raycast target, so clicks on the box go to the row's button.
            bimg.raycastTarget = false;
            // The colour is read once here. After that it only changes on this row's own click or
            // when the panel is rebuilt.
            bimg.color = getter() ? CHECK_ON : CHECK_OFF;

            row.GetComponent<Button>().onClick.AddListener(() => {
                // Flips from the stored value rather than from the box colour, so the setter
                // always receives the inverse of what storage holds.
                var next = !getter();
                setter(next);
                bimg.color = next ? CHECK_ON : CHECK_OFF;
            });
        }

        private RectTransform makeScroll(RectTransform parent, Vector2 size, out ScrollRect sr) {
            var o = new GameObject("Scroll", typeof(RectTransform), typeof(Image), typeof(ScrollRect));
            var orect = o.GetComponent<RectTransform>();
            orect.SetParent(parent, false);
            orect.anchorMin = orect.anchorMax = new Vector2(0.5f, 1f);
            orect.pivot = new Vector2(0.5f, 1f);
            orect.anchoredPosition = Vector2.zero;
            orect.sizeDelta = size;
            o.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.25f);
            sr = o.GetComponent<ScrollRect>();
            sr.horizontal = false; sr.vertical = true;
            // Vertical scrolling only, and clamped so the content cannot be dragged past its ends.
            sr.movementType = ScrollRect.MovementType.Clamped;
            sr.scrollSensitivity = 30f;

            var viewport = new GameObject("Viewport", typeof(RectTransform), typeof(RectMask2D));
            var vrt = viewport.GetComponent<RectTransform>();
            vrt.SetParent(orect, false);
            vrt.anchorMin = Vector2.zero; vrt.anchorMax = Vector2.one;
            // The viewport is inset 6px inside the scroll background. RectMask2D clips the rows to
            // it.
            vrt.offsetMin = new Vector2(6f, 6f); vrt.offsetMax = new Vector2(-6f, -6f);
            sr.viewport = vrt;

            var content = new GameObject("Content", typeof(RectTransform));
            var crt = content.GetComponent<RectTransform>();
            crt.SetParent(vrt, false);
            // Anchored to the top and stretched across the width. The height starts at 0 and is
            // set by the ContentSizeFitter below.
            crt.anchorMin = new Vector2(0f, 1f);
            crt.anchorMax = new Vector2(1f, 1f);
            crt.pivot = new Vector2(0.5f, 1f);
            crt.anchoredPosition = Vector2.zero;
            crt.sizeDelta = Vector2.zero;
            var vlg = content.AddComponent<VerticalLayoutGroup>();
            vlg.childControlWidth = true; vlg.childForceExpandWidth = true;
            // Row heights come from each child's LayoutElement preferred height, and rows are not
            // stretched to fill the space.
            vlg.childControlHeight = true; vlg.childForceExpandHeight = false;
            vlg.spacing = 4f;
            vlg.padding = new RectOffset(8, 8, 8, 8);
            vlg.childAlignment = TextAnchor.UpperLeft;
            var csf = content.AddComponent<ContentSizeFitter>();
            // Height is the sum of children, spacing and padding. For 2 headers, 16 rows, 17 gaps
            // and padding: 80 + 800 + 68 + 16 = 964, which exceeds the 736px viewport (748 − 12),
            // so the list scrolls.
            csf.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            sr.content = crt;
            return crt;
        }
    }
}
