/*
 * Shows a picker for choosing a whole-number count and hands the chosen value to a callback. Open
 * checks the range, finds or builds the single instance on a popup canvas, then openInternal
 * clamps the range, sets the title and icon and shows it on top. bind finds each child by name or
 * creates it, and replaces every listener, so binding again never duplicates controls or handlers.
 * The slider, the −/+/MAX buttons and the count label all go through current and setValue, which
 * keep the value inside [_min, _max]. Confirm reads the value and the callback before closing and
 * only then invokes it.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace TordeTec
{
    // 범용 수량 선택 팝업 — 슬라이더(1~max 스냅) + −/+/MAX. 지연 생성 단일 인스턴스.
    // 콜백은 확정 시에만 — 취소/배경 닫기는 무콜백.
    public class QuantityPickerPopup : MonoBehaviour
    {
        /// <summary>
        /// Shared by every caller; a later Open replaces the previous range and callback.
        /// </summary>
        static QuantityPickerPopup _instance;

        /// <summary>
        /// Applied only when the Panel child has to be created; an existing panel keeps its own
        /// size.
        /// </summary>
        const float PANEL_W = 440f;
        const float PANEL_H = 350f;

        RectTransform _panel;
        TextMeshProUGUI _title;
        TextMeshProUGUI _countLabel;
        Image _icon;
        Slider _slider;
        System.Action<long> _onConfirm;
        long _min = 1L;
        long _max = 1L;

        /// <summary>
        /// Checks activeSelf only, so it stays true even while a parent object is inactive.
        /// </summary>
        public static bool IsOpen => _instance != null && _instance.gameObject.activeSelf;

        public static void Open(string title, Sprite icon, long min, long max, long initial,
                                System.Action<long> onConfirm)
        {
            // An inverted range returns with nothing shown and no callback.
            if (max < min) return;
            Ensure();
            // Ensure leaves the instance null when no usable canvas exists, and Open then does
            // nothing.
            if (_instance == null) return;
            _instance.openInternal(title, icon, min, max, initial, onConfirm);
            // Plays the open sound and wires click sounds on the picker's buttons; the picker is
            // not pushed onto PopupManager's stack.
            UISoundFeedback.NotifyPopupOpened(_instance.transform);
        }

        public static void CloseIfOpen()
        {
            if (_instance != null) _instance.close();
        }

        // --- UI 구축 ---
        static void Ensure()
        {
            if (_instance != null) return;
            // A picker placed in the scene, even an inactive one, is reused, and bind fills in any
            // children it lacks.
            _instance = FindFirstObjectByType<QuantityPickerPopup>(FindObjectsInactive.Include);
            if (_instance != null) { _instance.bind(); return; }

            var canvas = FindPopupCanvas();
            if (canvas == null) return;
            var go = new GameObject("QuantityPickerPopup", typeof(RectTransform));
            go.transform.SetParent(canvas.transform, false);
            var rt = go.GetComponent<RectTransform>();
            // Stretched over the whole canvas so the dim layer covers the screen.
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero;
            var picker = go.AddComponent<QuantityPickerPopup>();
            picker.bind();
            _instance = picker;
            // Built hidden; openInternal activates it.
            go.SetActive(false);
        }

        static Canvas FindPopupCanvas()
        {
            // Prefer the "Canvas Popup" root, else the root canvas with the highest sorting order.
            Canvas best = null;
            // This call also returns assets and hidden objects, which the checks below filter out.
            var canvases = Resources.FindObjectsOfTypeAll<Canvas>();
            for (var i = 0; i < canvases.Length; i++)
            {
                var c = canvases[i];
                if (c == null || !c.isRootCanvas || c.hideFlags != HideFlags.None)
                    continue;
                if (!c.gameObject.scene.IsValid()) continue;  // Skip prefab assets.
                // A canvas with this name wins at once, even if another root has a higher sorting
                // order.
                if (c.name == "Canvas Popup") return c;
                // Strict comparison, so on equal orders the first one found stays.
                if (best == null || c.sortingOrder > best.sortingOrder) best = c;
            }
            return best;
        }

        void bind()
        {
            // If this returns null, makeText keeps the text component's default font.
            var font = GameLogUI.ResolveFont();

            var dim = transform.Find("Dim");
            if (dim == null)
            {
                var bg = new GameObject("Dim", typeof(RectTransform), typeof(Image), typeof(Button));
                bg.transform.SetParent(transform, false);
                // First sibling so it draws behind the panel and catches clicks outside it.
                bg.transform.SetSiblingIndex(0);
                var brt = bg.GetComponent<RectTransform>();
                brt.anchorMin = Vector2.zero; brt.anchorMax = Vector2.one;
                brt.offsetMin = Vector2.zero; brt.offsetMax = Vector2.zero;
                bg.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.35f);
                bg.GetComponent<Button>().transition = Selectable.Transition.None;
                dim = bg.transform;
            }
            var dimBtn = dim.GetComponent<Button>();
            if (dimBtn != null)
            {
                dimBtn.onClick.RemoveAllListeners();
                // Clicking the dim area closes without invoking the callback; removing listeners
                // first keeps a second bind from adding another close.
                dimBtn.onClick.AddListener(close);
            }

            var panelT = transform.Find("Panel");
            if (panelT == null)
            {
                var panel = new GameObject("Panel", typeof(RectTransform), typeof(Image));
                panel.transform.SetParent(transform, false);
                var prt = panel.GetComponent<RectTransform>();
                prt.anchorMin = prt.anchorMax = new Vector2(0.5f, 0.5f);
                prt.sizeDelta = new Vector2(PANEL_W, PANEL_H);
                DeskPopupFrame.StyleFrameImage(panel.GetComponent<Image>());
                panelT = panel.transform;
            }
            // The cast assumes the Panel child has a RectTransform.
            _panel = (RectTransform)panelT;

            // Title banner is created before the title so it draws behind it.
            var bannerT = _panel.Find("TitleBanner");
            if (bannerT == null)
            {
                var bannerGo = new GameObject("TitleBanner", typeof(RectTransform), typeof(Image));
                bannerGo.transform.SetParent(_panel, false);
                DeskPopupFrame.StyleBannerImage(bannerGo.GetComponent<Image>());
                DeskPopupFrame.PlaceBanner((RectTransform)bannerGo.transform);
                bannerGo.GetComponent<Image>().raycastTarget = false;
                bannerT = bannerGo.transform;
            }

            var titleT = bannerT.Find("Title");
            if (titleT == null)
            {
                _title = makeText(bannerT, "Title", font, 26f, Vector2.zero, Vector2.zero);
                // Stretch over the banner so the title is centered on it.
                var trt = _title.rectTransform;
                trt.anchorMin = Vector2.zero; trt.anchorMax = Vector2.one;
                // Inset 18 units horizontally and 6 vertically from the banner edges.
                trt.offsetMin = new Vector2(18f, 6f);
                trt.offsetMax = new Vector2(-18f, -6f);
                DeskPopupFrame.StyleTitleText(_title);
            }
            else _title = titleT.GetComponent<TextMeshProUGUI>();

            var iconT = _panel.Find("Icon");
            if (iconT == null)
            {
                var ig = new GameObject("Icon", typeof(RectTransform), typeof(Image));
                ig.transform.SetParent(_panel, false);
                var irt = ig.GetComponent<RectTransform>();
                irt.anchorMin = irt.anchorMax = new Vector2(0.5f, 0.5f);
                // Left of the count label at the same height, 36 units above the panel center.
                irt.anchoredPosition = new Vector2(-110f, 36f);
                irt.sizeDelta = new Vector2(52f, 52f);
                ig.GetComponent<Image>().raycastTarget = false;
                iconT = ig.transform;
            }
            _icon = iconT.GetComponent<Image>();

            var countT = _panel.Find("Count");
            if (countT == null)
            {
                _countLabel = makeText(_panel, "Count", font, 30f, new Vector2(30f, 36f), new Vector2(240f, 40f));
                _countLabel.alignment = TextAlignmentOptions.Center;
            }
            else _countLabel = countT.GetComponent<TextMeshProUGUI>();

            var sliderT = _panel.Find("Slider");
            // A child named Slider with no Slider component is left in place and a new slider is
            // built beside it.
            _slider = (sliderT != null) ? sliderT.GetComponent<Slider>() : null;
            if (_slider == null)
            {
                _slider = buildSlider(_panel, new Vector2(0f, -14f), new Vector2(340f, 24f));
            }
            _slider.onValueChanged.RemoveAllListeners();
            // Dragging updates the label; SetValueWithoutNotify skips this listener, so code that
            // sets the value calls refreshCount itself.
            _slider.onValueChanged.AddListener(value => refreshCount());

            // Steps start from the clamped current value, so − at the minimum stays there.
            focButton("Minus", "-", null, font, new Vector2(-150f, -64f), new Vector2(56f, 40f), () => nudge(-1));
            focButton("Plus", "+", null, font, new Vector2(-86f, -64f), new Vector2(56f, 40f), () => nudge(1));
            focButton("Max", "MAX", null, font, new Vector2(150f, -64f), new Vector2(84f, 40f), () => setValue(_max));

            // Cancel goes straight to close, so no value is reported.
            focButton("Cancel", "취소", "TEXT_QTY_CANCEL", font, new Vector2(-78f, -126f), new Vector2(140f, 44f), close);
            focButton("Ok", "확인", "TEXT_QTY_OK", font, new Vector2(78f, -126f), new Vector2(140f, 44f), confirm);
        }

        UnityEngine.UI.Button focButton(string name, string fallbackLabel, string alias, TMP_FontAsset font,
                                        Vector2 pos, Vector2 size, Action onClick)
        {
            // `alias` = 다국어 텍스트 키, `fallbackLabel` = 키가 적용되기 전 표시되는 기본 문구.
            // 기존 버튼은 재사용하고 리스너만 교체한다 — 반복 호출해도 중복 생성되지 않는다.
            var existing = _panel.Find(name);
            GameObject go;
            if (existing == null)
            {
                go = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button));
                go.transform.SetParent(_panel, false);
                var rt = go.GetComponent<RectTransform>();
                rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
                rt.anchoredPosition = pos; rt.sizeDelta = size;
                DeskPopupFrame.StyleButton(go.GetComponent<Button>());
                var labelT = makeText(go.transform, "Text", font, 22f, Vector2.zero, size);
                labelT.alignment = TextAlignmentOptions.Center;
                DeskPopupFrame.StyleButtonLabel(labelT);
                labelT.text = fallbackLabel;
                if (!string.IsNullOrEmpty(alias)) labelT.gameObject.AddComponent<UITextMesh>().alias = alias;
            }
            else go = existing.gameObject;

            // Returns null if an existing child with this name has no Button.
            var btn = go.GetComponent<Button>();
            if (btn != null)
            {
                btn.onClick.RemoveAllListeners();
                // Position, size and style are applied only when the button is created; a reused
                // button keeps its own layout and just gets the new handler.
                btn.onClick.AddListener(() => { onClick?.Invoke(); });
            }
            return btn;
        }

        TextMeshProUGUI makeText(Transform parent, string name, TMP_FontAsset font, float size, Vector2 pos, Vector2 sizeDelta)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
            go.transform.SetParent(parent, false);
            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = pos;
            rt.sizeDelta = sizeDelta;
            var t = go.GetComponent<TextMeshProUGUI>();
            if (font != null) t.font = font;
            t.fontSize = size;
            t.color = Color.white;
            // Labels do not take raycasts, so clicks fall through to the button under them.
            t.raycastTarget = false;
            return t;
        }

        Slider buildSlider(Transform parent, Vector2 pos, Vector2 size)
        {
            var go = new GameObject("Slider", typeof(RectTransform), typeof(Slider));
            go.transform.SetParent(parent, false);
            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = pos; rt.sizeDelta = size;

            var background = new GameObject("Background", typeof(RectTransform), typeof(Image));
            background.transform.SetParent(go.transform, false);
            var bgRt = background.GetComponent<RectTransform>();
            // Background and fill area share the middle 30% of the slider height, so the track is
            // thinner than the handle.
            bgRt.anchorMin = new Vector2(0f, 0.35f); bgRt.anchorMax = new Vector2(1f, 0.65f);
            bgRt.offsetMin = Vector2.zero; bgRt.offsetMax = Vector2.zero;
            background.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.35f);

            var fillArea = new GameObject("Fill Area", typeof(RectTransform));
            fillArea.transform.SetParent(go.transform, false);
            var faRt = fillArea.GetComponent<RectTransform>();
            faRt.anchorMin = new Vector2(0f, 0.35f); faRt.anchorMax = new Vector2(1f, 0.65f);
            faRt.offsetMin = Vector2.zero; faRt.offsetMax = Vector2.zero;
            var fill = new GameObject("Fill", typeof(RectTransform), typeof(Image));
            fill.transform.SetParent(fillArea.transform, false);
            var fillRt = fill.GetComponent<RectTransform>();
            fillRt.anchorMin = Vector2.zero; fillRt.anchorMax = Vector2.one;
            fillRt.offsetMin = Vector2.zero; fillRt.offsetMax = Vector2.zero;
            fill.GetComponent<Image>().color = new Color(0.83f, 0.62f, 0.25f, 0.95f);

            var handle = new GameObject("Handle", typeof(RectTransform), typeof(Image));
            handle.transform.SetParent(go.transform, false);
            var handleRt = handle.GetComponent<RectTransform>();
            handleRt.sizeDelta = new Vector2(18f, 28f);
            var handleImg = handle.GetComponent<Image>();
            handleImg.color = new Color(1f, 0.96f, 0.86f, 1f);
            handleImg.raycastPadding = new Vector4(-2f, -3f, -2f, -3f); // enlarged hit area

            var slider = go.GetComponent<Slider>();
            // The slider resizes the fill and moves the handle itself, through these references.
            slider.fillRect = fillRt;
            slider.handleRect = handleRt;
            slider.targetGraphic = handleImg;
            slider.direction = Slider.Direction.LeftToRight;
            // Whole numbers make the slider snap to integers, so current only has to round float
            // noise.
            slider.wholeNumbers = true;
            return slider;
        }

        void openInternal(string title, Sprite icon, long min, long max, long initial,
                          System.Action<long> onConfirm)
        {
            // The lower bound is raised to at least 1 and the upper bound to at least that; min 0
            // and max 0 become 1..1.
            _min = min < 1L ? 1L : min; _max = max < _min ? _min : max;
            _onConfirm = onConfirm;
            _title.text = title;
            _icon.sprite = icon;
            _icon.enabled = icon != null;
            // The slider range is capped at int.MaxValue; _max itself is left uncapped.
            float sliderMin = _min, sliderMax = _max > int.MaxValue ? int.MaxValue : _max;
            _slider.minValue = sliderMin;
            _slider.maxValue = sliderMax;
            // The initial value is clamped into the range: with 1..5, an initial of 0 gives 1 and
            // 9 gives 5.
            long v = initial < _min ? _min : (initial > _max ? _max : initial);
            _slider.SetValueWithoutNotify(v);
            gameObject.SetActive(true);
            // Topmost sibling so it overlays any previously opened popup.
            transform.SetAsLastSibling();
            // Needed because SetValueWithoutNotify above did not fire the slider listener.
            refreshCount();
        }

        long current()
        {
            // For example, 3.6 rounds to 4 and is then held inside [_min, _max].
            long value = (long)System.Math.Round(_slider.value);
            if (value < _min) value = _min;
            if (value > _max) value = _max;
            return value;
        }

        void refreshCount()
        {
            // Shows, for example, "4 / 12".
            _countLabel.text = current() + " / " + _max;
        }

        /// <summary>
        /// With a minimum of 1, nudge(-1) at 1 tries 0, which setValue clamps back to 1.
        /// </summary>
        void nudge(int delta) => setValue(current() + delta);

        void setValue(long v)
        {
            if (v < _min) v = _min;
            if (v > _max) v = _max;
            _slider.SetValueWithoutNotify(v);
            refreshCount();
        }

        void confirm()
        {
            long v = current();
            // Captured before close, which clears _onConfirm.
            var cb = _onConfirm;
            close();
            // The callback runs after the picker is hidden, so a callback that opens it again is
            // not undone by this close.
            cb?.Invoke(v);
        }

        void close()
        {
            // Cleared so a stale callback can never fire after cancel or dim-close.
            _onConfirm = null;
            gameObject.SetActive(false);
        }
    }
}
