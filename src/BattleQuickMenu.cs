/*
 * Builds and shows a small settings popup at the mouse cursor, under the "Canvas Popup" object,
 * with five clickable rows and a non-clickable hint block about restore shortcuts. The menu is
 * created once, on the first open, and kept as a static instance; later opens or toggles only
 * reactivate it, move it to the cursor and refresh its labels. Each row's click handler changes a
 * setting through DesktopPrefs and then calls Refresh, so the labels always show the stored state.
 * A transparent full-screen button behind the panel closes the menu when the user clicks anywhere
 * outside it.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TordeTec
{
    /// <summary>
    /// 마우스 위치에 여는 빠른 설정 메뉴.
    /// </summary>
    public class BattleQuickMenu : MonoBehaviour
    {
        private const float MenuWidth = 340f;
        private const float RowHeight = 56f;
        private const float RowSpacing = 2f;
        private const int ItemCount = 5;
        private const float RecoverySeparatorHeight = 12f;
        private const float RecoveryHintHeight = 100f;
        private static readonly Color NormalColor = Color.white;
        /// <summary>
        /// Colour for the highlighted layout row; SetLabel picks between this and NormalColor.
        /// </summary>
        private static readonly Color ActiveColor = new Color(1f, 0.85f, 0.3f, 1f);

        /// <summary>
        /// Single shared menu. Unity's overloaded null check makes this compare equal to null once
        /// the object is destroyed, for example when its scene unloads, so OpenAtMouse builds a new
        /// one.
        /// </summary>
        private static BattleQuickMenu _instance;

        private RectTransform _panel;
        private GameObject _catcher;
        private TMP_FontAsset _font;
        /// <summary>
        /// Filled in AddItem call order, so index 0 to 4 in Refresh must match the order of the
        /// AddItem calls in Build.
        /// </summary>
        private readonly List<TextMeshProUGUI> _labels = new List<TextMeshProUGUI>();
        private TextMeshProUGUI _recoveryHint;

        /// <summary>
        /// Uses activeSelf, so this reports the menu's own active flag even if a parent canvas is
        /// hidden.
        /// </summary>
        public static bool IsOpen
        {
            get { return _instance != null && _instance.gameObject.activeSelf; }
        }

        /// <summary>
        /// A second call while the menu is shown closes it instead of moving it to the cursor.
        /// </summary>
        public static void ToggleAtMouse()
        {
            if (_instance != null && _instance.gameObject.activeSelf)
            {
                _instance.Close();
                return;
            }
            OpenAtMouse();
        }

        public static void OpenAtMouse()
        {
            // While this lock is set nothing is built or shown, and an already-open menu stays as
            // it is.
            if (PopupManager.IsLeagueUiLocked)
            {
                return;
            }

            if (_instance == null)
            {
                // If no popup canvas exists yet, the menu is not created and the next call tries
                // again.
                GameObject canvasPopup = FindCanvasPopup();
                if (canvasPopup == null)
                {
                    return;
                }

                GameObject go = new GameObject("BattleQuickMenu", typeof(RectTransform));
                go.transform.SetParent(canvasPopup.transform, false);
                _instance = go.AddComponent<BattleQuickMenu>();
                _instance.Build();
            }

            // Makes the menu the last child so it draws above the other popups under the same
            // canvas.
            _instance.transform.SetAsLastSibling();
            _instance.gameObject.SetActive(true);
            _instance.PositionAtMouse();
            _instance.Refresh();
            UISoundFeedback.NotifyPopupOpened(_instance._panel);
        }

        public void Close()
        {
            gameObject.SetActive(false);
        }

        private static GameObject FindCanvasPopup()
        {
            // GameObject.Find only returns active objects, so an inactive canvas is found by the
            // scan below.
            GameObject direct = GameObject.Find("Canvas Popup");
            if (direct != null)
            {
                return direct;
            }

            // FindObjectsOfTypeAll also returns prefab assets; scene.IsValid keeps only objects
            // that are placed in a loaded scene.
            foreach (GameObject go in Resources.FindObjectsOfTypeAll<GameObject>())
            {
                if (go.name == "Canvas Popup" && go.scene.IsValid())
                {
                    return go;
                }
            }
            return null;
        }

        private void Build()
        {
            _font = GameLogUI.ResolveFont();

            // The root stretches over the whole parent canvas so the catcher can cover the full
            // screen.
            RectTransform root = (RectTransform)transform;
            root.anchorMin = Vector2.zero;
            root.anchorMax = Vector2.one;
            root.offsetMin = Vector2.zero;
            root.offsetMax = Vector2.zero;

            // Added before the panel, so it sits behind it: clicks on the panel reach the panel's
            // buttons, and clicks anywhere else hit this button and close the menu.
            _catcher = new GameObject("Catcher", typeof(RectTransform), typeof(Image), typeof(Button));
            RectTransform catcherRt = (RectTransform)_catcher.transform;
            catcherRt.SetParent(root, false);
            catcherRt.anchorMin = Vector2.zero;
            catcherRt.anchorMax = Vector2.one;
            catcherRt.offsetMin = Vector2.zero;
            catcherRt.offsetMax = Vector2.zero;

            // Fully transparent, but the Image still takes raycasts, which the Button needs to
            // receive clicks.
            _catcher.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0f);
            _catcher.GetComponent<Button>().onClick.AddListener(Close);

            GameObject panelGo = new GameObject("Panel", typeof(RectTransform), typeof(Image), typeof(VerticalLayoutGroup));
            _panel = (RectTransform)panelGo.transform;
            _panel.SetParent(root, false);
            // Centre anchors with a top-left pivot make anchoredPosition the panel's top-left
            // corner, measured from the centre of the root. PositionAtMouse depends on this.
            _panel.anchorMin = _panel.anchorMax = new Vector2(0.5f, 0.5f);
            _panel.pivot = new Vector2(0f, 1f);
            // The fixed height matches the content: padding 8+8, five rows of 56, separator 12,
            // hint 100 and six gaps of 2 give 16+280+12+100+12 = 420.
            _panel.sizeDelta = new Vector2(MenuWidth, 420f);

            Image panelImage = panelGo.GetComponent<Image>();
            Sprite panelBg = SingletonObject<ResourceManager>.Instance != null
                ? SingletonObject<ResourceManager>.Instance.GetSpriteFromAtlas("UI_CommonIcon", "menu_remark")
                : null;
            // If the ResourceManager or the sprite is not found, a plain dark, partly transparent
            // fill is used instead.
            if (panelBg != null)
            {
                panelImage.sprite = panelBg;
                panelImage.type = Image.Type.Sliced;
                panelImage.color = Color.white;
            }
            else
            {
                panelImage.color = new Color(0.05f, 0.05f, 0.05f, 0.92f);
            }

            // Children are sized in height by their LayoutElement preferredHeight and stretched to
            // the panel's inner width of 320.
            VerticalLayoutGroup layout = panelGo.GetComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(10, 10, 8, 8);
            layout.spacing = RowSpacing;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
            layout.childControlWidth = true;
            layout.childControlHeight = true;

            AddItem(OnLayoutAuto);
            AddItem(OnLayoutFixed);
            AddItem(OnToggleMute);
            AddItem(OnToggleTopmost);
            AddItem(OnToggleWindowPosLock);

            AddRecoveryHint();
        }

        private void AddRecoveryHint()
        {
            GameObject sepGo = new GameObject("RecoverySeparator", typeof(RectTransform), typeof(LayoutElement));
            sepGo.transform.SetParent(_panel, false);
            sepGo.GetComponent<LayoutElement>().preferredHeight = RecoverySeparatorHeight;

            GameObject lineGo = new GameObject("Line", typeof(RectTransform), typeof(Image));
            RectTransform lineRt = (RectTransform)lineGo.transform;
            lineRt.SetParent(sepGo.transform, false);
            lineRt.anchorMin = new Vector2(0f, 0.5f);
            lineRt.anchorMax = new Vector2(1f, 0.5f);
            lineRt.sizeDelta = new Vector2(-8f, 1f);
            lineGo.GetComponent<Image>().color = new Color(0.7f, 0.7f, 0.7f, 0.5f);
            lineGo.GetComponent<Image>().raycastTarget = false;

            // Its Image and text have raycastTarget off, so clicks on the hint fall through to the
            // catcher behind it and close the menu.
            GameObject hintGo = new GameObject("RecoveryHint", typeof(RectTransform), typeof(Image), typeof(LayoutElement));
            hintGo.transform.SetParent(_panel, false);
            hintGo.GetComponent<LayoutElement>().preferredHeight = RecoveryHintHeight;
            hintGo.GetComponent<Image>().color = new Color(0.32f, 0.34f, 0.37f, 0.65f);
            hintGo.GetComponent<Image>().raycastTarget = false;

            GameObject textGo = new GameObject("Text", typeof(RectTransform));
            textGo.transform.SetParent(hintGo.transform, false);
            _recoveryHint = textGo.AddComponent<TextMeshProUGUI>();
            if (_font != null)
            {
                _recoveryHint.font = _font;
            }
            _recoveryHint.fontSize = 21f;
            _recoveryHint.enableAutoSizing = true;
            _recoveryHint.fontSizeMin = 15f;
            _recoveryHint.fontSizeMax = 21f;
            _recoveryHint.alignment = TextAlignmentOptions.Left;
            _recoveryHint.textWrappingMode = TextWrappingModes.Normal;
            _recoveryHint.raycastTarget = false;

            RectTransform textRt = _recoveryHint.rectTransform;
            textRt.anchorMin = Vector2.zero;
            textRt.anchorMax = Vector2.one;
            // Insets the text 12 on the left and right and 8 at the top and bottom inside the grey
            // block.
            textRt.offsetMin = new Vector2(RecoverySeparatorHeight, 8f);
            textRt.offsetMax = new Vector2(-12f, -8f);
        }

        /// <summary>
        /// The label text is empty here; Refresh sets it on every open and after every click.
        /// </summary>
        private void AddItem(UnityEngine.Events.UnityAction action)
        {
            GameObject rowGo = new GameObject("Item", typeof(RectTransform), typeof(Image), typeof(Button), typeof(LayoutElement));
            RectTransform rowRt = (RectTransform)rowGo.transform;
            rowRt.SetParent(_panel, false);
            rowGo.GetComponent<LayoutElement>().preferredHeight = RowHeight;
            rowGo.GetComponent<Image>().color = new Color(1f, 1f, 1f, 0.04f);
            // The row is a Button with a faint white Image as its click area; the action is the
            // setting handler for this row.
            rowGo.GetComponent<Button>().onClick.AddListener(action);

            GameObject textGo = new GameObject("Text", typeof(RectTransform));
            RectTransform textRt = (RectTransform)textGo.transform;
            textRt.SetParent(rowRt, false);
            textRt.anchorMin = Vector2.zero;
            textRt.anchorMax = Vector2.one;
            textRt.offsetMin = new Vector2(10f, 0f);
            textRt.offsetMax = new Vector2(-10f, 0f);

            TextMeshProUGUI label = textGo.AddComponent<TextMeshProUGUI>();
            if (_font != null)
            {
                label.font = _font;
            }
            label.fontSize = 26f;
            label.enableAutoSizing = true;
            label.fontSizeMin = 16f;
            label.fontSizeMax = 26f;
            // Auto sizing shrinks a long label from 26 down to 16 instead of wrapping it onto a
            // second line.
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.alignment = TextAlignmentOptions.Center;
            _labels.Add(label);
        }

        /// <summary>
        /// Converts the cursor position into canvas-local coordinates, which are measured from the
        /// canvas centre. Overlay canvases need a null camera for this conversion.
        /// </summary>
        private void PositionAtMouse()
        {
            Canvas canvas = GetComponentInParent<Canvas>();
            if (canvas == null)
            {
                return;
            }

            RectTransform parent = (RectTransform)canvas.transform;
            Vector2 local;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(
                parent,
                Input.mousePosition,
                canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera,
                out local);

            Vector2 size = _panel.sizeDelta;
            float halfW = parent.rect.width * 0.5f;
            float halfH = parent.rect.height * 0.5f;
            // Keeps the whole panel on screen. For a 1920×1080 canvas and a 340×420 panel, x is
            // held in [-960, 620] and y in [-120, 540], so a cursor at (800, -300) puts the corner
            // at (620, -120).
            local.x = Mathf.Clamp(local.x, -halfW, halfW - size.x);
            local.y = Mathf.Clamp(local.y, -halfH + size.y, halfH);
            _panel.anchoredPosition = local;
        }

        private void Refresh()
        {
            // Rows 0 and 1 work as a pair of radio buttons: exactly one is drawn in ActiveColor.
            // Rows 2 to 4 are never highlighted and show their state only through the on/off
            // suffix.
            bool autoLayout = DesktopPrefs.GetLayoutAuto();
            SetLabel(0, GetText("TEXT_QUICKMENU_LAYOUT_AUTO", "화면 배치 (자동)"), autoLayout);
            SetLabel(1, GetText("TEXT_QUICKMENU_LAYOUT_FIXED", "화면 배치 (고정)"), !autoLayout);
            SetLabel(2, GetText("TEXT_QUICKMENU_MUTE", "음소거") + StateSuffix(DesktopPrefs.GetMuted()), false);
            SetLabel(3, GetText("TEXT_SETTING_ALWAYS_ON_TOP", "항상 위에 고정") + StateSuffix(DesktopPrefs.GetAlwaysOnTop()), false);
            SetLabel(4, GetText("TEXT_SETTING_LOCK_WINDOW_POS", "해당 위치에 게임 화면 고정") + StateSuffix(DesktopPrefs.GetWindowPosLocked()), false);

            if (_recoveryHint != null)
            {
                // The shortcut keys are fixed text; only their descriptions go through
                // translation.
                _recoveryHint.text = "Shift + F11 · " + GetText("TEXT_HINT_SIZE_RESTORE", "창 크기 복원")
                    + "\nShift + F12 · " + GetText("TEXT_HINT_POS_RESTORE", "창 위치 복원");
            }
        }

        private string StateSuffix(bool on)
        {
            return " (" + (on ? GetText("TEXT_STATE_ON", "켬") : GetText("TEXT_STATE_OFF", "끔")) + ")";
        }

        private void SetLabel(int idx, string text, bool active)
        {
            // An index with no label, or a destroyed label, is ignored silently.
            if (idx < 0 || idx >= _labels.Count || _labels[idx] == null)
            {
                return;
            }
            _labels[idx].text = text;
            _labels[idx].color = active ? ActiveColor : NormalColor;
        }

        private void OnLayoutAuto()
        {
            DesktopPrefs.SetLayoutAuto(true);
            Refresh();
        }

        private void OnLayoutFixed()
        {
            DesktopPrefs.SetLayoutAuto(false);
            Refresh();
        }

        private void OnToggleMute()
        {
            DesktopPrefs.ToggleMuted();
            Refresh();
        }

        private void OnToggleTopmost()
        {
            DesktopPrefs.ToggleAlwaysOnTop();
            Refresh();
        }

        /// <summary>
        /// The new lock value is stored first so that ApplyWindowPosLock acts on it, and Refresh
        /// then reads it back for the label.
        /// </summary>
        private void OnToggleWindowPosLock()
        {
            DesktopPrefs.SetWindowPosLocked(!DesktopPrefs.GetWindowPosLocked());
            DesktopPrefs.ApplyWindowPosLock();
            Refresh();
        }

        /// <summary>
        /// Returns the built-in fallback when the text table is missing, when the lookup gives back
        /// an empty string, or when it returns the alias itself, which counts as a missing entry.
        /// </summary>
        private string GetText(string alias, string fallback)
        {
            if (SingletonObject<DataText>.Instance == null)
            {
                return fallback;
            }
            string text = SingletonObject<DataText>.Instance.GetText(alias);
            if (string.IsNullOrEmpty(text) || text == alias)
            {
                return fallback;
            }
            return text;
        }
    }
}
