using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TordeTec
{
    /// <summary>
    /// 데스크톱 팝업 공통 프레임 — `UI_Popup.prefab` 의 `DeskPopup` 레이아웃과 동일한 수치.
    ///
    /// 모든 팝업(상세/이벤트/도감) 이 같은 뼈대를 공유하기 위한 한 곳:
    /// 틀이 있는 제목 배너(반드시 보이는 타이틀) + 우상단 닫기.
    /// 요소(루트 크기·배너·타이틀·닫기)는 기존 자식을 재사용하고, 없으면 생성한다.
    /// </summary>
    public static class DeskPopupFrame
    {
        // ---- prefab DeskPopup 동일 수치 (TitleBanner rt) ----
        public const float BannerWidth = 312.71f;
        public const float BannerHeight = 78.79f;
        public const float BannerTopInset = -11.2f;
        // Unity UI_Frame 아틀라스 스프라이트.
        // 틀이 있는 제목 배너 = 기본값(popup_detail_bg_0). 타이틀은 TitleBanner 자식(없으면 생성).

        public const string FrameAtlas = "UI_Frame";
        public const string ButtonAtlas = "UI_Frame";
        public const string FrameSprite = "common_popup_0";        // 팝업 바깥 프레임
        public const string FramePlainSprite = "common_popup_plain"; // 팝업 바깥 프레임 플레인(몬스터도감)
        public const string TitleBannerSprite = "popup_detail_bg_0"; // 제목 배너
        public const string CloseSprite = "btn_circle_02";        // 원형 닫기
        public const string ButtonSprite = "btn_rectangle_01_n_brown"; // 직사각 브라운
        public const string LockSprite = "icon_color_lock_s";     // 잠금
        public const string ArrowPrevSprite = "icon_white_arrow_prev";
        public const string ArrowNextSprite = "icon_white_arrow_next";

        static readonly Color TitleColor = new Color(1f, 0.93f, 0.72f, 1f);
        static readonly Color ButtonTextColor = new Color(1f, 0.96f, 0.86f, 1f);
        static readonly Color FrameFallback = new Color(0.09f, 0.09f, 0.12f, 0.98f);
        static readonly Color BannerFallback = new Color(0.20f, 0.14f, 0.09f, 1f);
        static readonly Color ButtonFallback = new Color(0.42f, 0.30f, 0.18f, 1f);

        public struct Handle
        {
            public RectTransform root;
            public TextMeshProUGUI title;
            public Button close;

            /// <summary>팝업이 다 채워진 뒤 호출 — 타이틀 배너/닫기가 항상 형제들 위에 오도록 한다.</summary>
            public void BringChromeToFront()
            {
                if (null != title && null != title.rectTransform.parent) title.rectTransform.parent.SetAsLastSibling();
                if (null != close) close.transform.SetAsLastSibling();
            }
        }

        /// <summary>데스크톱 뼈대를 root 에 설치하고 핸들을 돌려준다. 기존 크기는 유지한다.</summary>
        public static Handle Build(GameObject root, string title, TMP_FontAsset font, Action onClose)
        {
            var rt = root.GetComponent<RectTransform>();
            // With keepSize true the size passed below is never applied, so the root keeps its
            // current sizeDelta. The 640 fallback covers a root whose rect is not laid out yet
            // (width 1 or less).
            float w = (rt != null && rt.rect.width > 1f) ? rt.rect.width : 640f;
            return Build(root, title, new Vector2(w, 0f), font, onClose, keepSize: true);
        }

        // 명시 크기 버전 — 루트 sizeDelta 를 size 로 설정한다.
        public static Handle Build(GameObject root, string title, Vector2 size, TMP_FontAsset font, Action onClose)
        {
            return Build(root, title, size, font, onClose, keepSize: false);
        }

        static Handle Build(GameObject root, string title, Vector2 size, TMP_FontAsset font, Action onClose, bool keepSize)
        {
            var h = new Handle();

            // ---- 루트: 프레임 배경 (재사용 or 생성) ----
            var rt = root.GetComponent<RectTransform>();
            if (rt == null) rt = root.AddComponent<RectTransform>();
            if (!keepSize) rt.sizeDelta = size;
            h.root = rt;

            var img = root.GetComponent<Image>();
            if (img == null) img = root.AddComponent<Image>();
            // The frame sprite is filled in only when the Image has none, so a sprite already
            // assigned on the prefab is kept.
            if (img.sprite == null)
            {
                var fs = Spr(FrameAtlas, FrameSprite);
                img.sprite = fs; img.type = Image.Type.Sliced;
                img.color = fs != null ? Color.white : FrameFallback;
            }
            // The frame catches raycasts, so clicks on empty popup area stop here instead of
            // reaching UI behind it.
            img.raycastTarget = true;

            // ---- 배너 (단일 타이틀 배너; 없으면 생성) ----
            var banner = rt.Find("TitleBanner");
            RectTransform brt;
            if (banner == null)
            {
                var bannerGo = new GameObject("TitleBanner", typeof(RectTransform), typeof(Image));
                brt = (RectTransform)bannerGo.transform;
                brt.SetParent(rt, false);
                // The banner is pinned to the top centre. With a top pivot, the negative
                // BannerTopInset moves it 11.2 units below the root's top edge.
                brt.anchorMin = brt.anchorMax = new Vector2(0.5f, 1f);
                brt.pivot = new Vector2(0.5f, 1f);
                brt.sizeDelta = new Vector2(BannerWidth, BannerHeight);
                brt.anchoredPosition = new Vector2(0f, BannerTopInset);
                var himg = bannerGo.GetComponent<Image>();
                var bs = Spr(FrameAtlas, TitleBannerSprite);
                himg.sprite = bs; himg.type = Image.Type.Simple;
                himg.color = bs != null ? Color.white : BannerFallback;
                // The banner is decorative and must not swallow clicks meant for controls under
                // it.
                himg.raycastTarget = false;
            }
            else
            {
                brt = (RectTransform)banner;
            }

            // ---- 타이틀 (항상 보이게; 없으면 생성) ----
            var tTr = brt.Find("Title");
            // Title is looked up only under the banner. A Title placed elsewhere is not found, and
            // a new one is created.
            h.title = tTr != null ? tTr.GetComponent<TextMeshProUGUI>() : null;
            if (h.title == null)
            {
                h.title = MakeText(brt, "Title", title, 30f, font, TitleColor);
                var trt = h.title.rectTransform;
                trt.anchorMin = Vector2.zero; trt.anchorMax = Vector2.one;
                // The 18/6 insets leave a text area of 312.71-36 = 276.71 by 78.79-12 = 66.79 on a
                // banner of default size.
                trt.offsetMin = new Vector2(18f, 6f); trt.offsetMax = new Vector2(-18f, -6f);
                h.title.fontStyle = FontStyles.Bold;
            }
            else
            {
                h.title.text = title;
                // An existing but hidden title is re-enabled so the popup always shows its title.
                if (!h.title.gameObject.activeSelf) h.title.gameObject.SetActive(true);
            }

            // ---- 닫기 (우상단 원형 — btn_circle_02; 없으면 생성) ----
            var cTr = rt.Find("Close");
            if (cTr == null)
            {
                h.close = MakeIconButton(rt, "Close", CloseSprite, null);
                var crt = (RectTransform)h.close.transform;
                crt.anchorMin = crt.anchorMax = new Vector2(1f, 1f);
                crt.pivot = new Vector2(1f, 1f);
                crt.sizeDelta = new Vector2(67.5f, 71.87f);
                // Anchored top-right, the button's right edge sits 3.65 units in from the root and
                // its top 2 units above the root's top edge.
                crt.anchoredPosition = new Vector2(-3.65f, 2f);
            }
            else
            {
                // If the existing Close has no Button, h.close stays null and no click handler is
                // bound.
                h.close = cTr.GetComponent<Button>();
            }
            // When onClose is null, any listeners already on the button are left untouched.
            if (h.close != null && onClose != null)
            {
                // Clearing first stops repeated Build calls from stacking handlers.
                // RemoveAllListeners drops only listeners added at runtime, not ones serialized in
                // the Inspector.
                h.close.onClick.RemoveAllListeners();
                h.close.onClick.AddListener(() => onClose());
            }

            return h;
        }

        /// <summary>팝업 우상단(닫기 왼쪽)에 물음표 도움말 버튼(Help) 추가.</summary>
        public static Button AddHelpButton(Handle h, string helpContents)
        {
            // The string is captured once, so every click shows the same text.
            return AddHelpButton(h, () => helpContents);
        }

        /// <summary>
        /// 클릭 시점에 설명을 다시 읽는 도움말 버튼.
        /// 몬스터도감처럼 팝업을 띄운 뒤 레벨/각성 선택이 바뀌는 화면은, 빌드 시 캡처한
        /// 문자열 대신 이 경로를 사용한다. 클릭 직전 최신 UI 상태로 HelpPopup 를 시딩한다.
        /// </summary>
        public static Button AddHelpButton(Handle h, Func<string> contentsProvider)
        {
            // Returns null without creating anything when there is no root or no provider.
            if (h.root == null || contentsProvider == null) return null;
            var existing = h.root.Find("Help");
            Button btn;
            if (existing == null)
            {
                var go = new GameObject("Help", typeof(RectTransform), typeof(Image), typeof(Button));
                go.transform.SetParent(h.root, false);
                var brt = (RectTransform)go.transform;
                brt.anchorMin = brt.anchorMax = new Vector2(1f, 1f);
                brt.pivot = new Vector2(1f, 1f);
                brt.sizeDelta = new Vector2(44f, 44f);
                // It sits left of Close: 67.5 width plus 3.65 inset is 71.15, so a 76 offset
                // leaves a gap of about 4.85. It is 40.5 units down from the top.
                brt.anchoredPosition = new Vector2(-76f, -40.5f);
                StyleButtonImage(go.GetComponent<Image>());
                // A null font leaves the TextMeshPro default font in place.
                var t = MakeText(go.transform, "T", "?", 26f, null, ButtonTextColor);
                var trt = t.rectTransform;
                trt.anchorMin = Vector2.zero; trt.anchorMax = Vector2.one;
                // Raising the top edge by 2 shifts the glyph up slightly inside the button.
                trt.offsetMin = Vector2.zero; trt.offsetMax = new Vector2(0f, 2f);
                t.fontStyle = FontStyles.Bold;
                btn = go.GetComponent<Button>();
            }
            else
            {
                btn = existing.GetComponent<Button>();
            }
            if (btn != null)
            {
                btn.onClick.RemoveAllListeners();
                // The provider runs at click time. A null or empty result makes ShowHelp do
                // nothing.
                btn.onClick.AddListener(() => ShowHelp(contentsProvider()));
            }
            return btn;
        }

        /// <summary>씬의 HelpPopup(비활성 포함)을 찾아 설명을 넣고 맨 앞으로 띄운다.
        /// 소속 팝업을 참조하지 않으므로 호출 뒤 원본 팝업이 닫혀도 설명 창은 유지된다.</summary>
        public static void ShowHelp(string contents)
        {
            if (string.IsNullOrEmpty(contents)) return;

            // Inactive objects are included, so a HelpPopup that is hidden in the scene is still
            // found. Only the first one found is used.
            var popup = UnityEngine.Object.FindFirstObjectByType<HelpPopup>(FindObjectsInactive.Include);
            if (popup == null) return;

            // Turning the popup off before SetData and back on after makes Unity run OnDisable and
            // OnEnable again, even when it was already showing.
            if (popup.gameObject.activeSelf) popup.gameObject.SetActive(false);
            popup.SetData(contents);
            popup.gameObject.SetActive(true);
            // SetAsLastSibling draws it above its siblings under the same parent only.
            popup.transform.SetAsLastSibling();
        }

        /// <summary>UI_Frame 아틀라스의 데스크톱 UI 스프라이트. 잠금/화살표 등 공개.</summary>
        public static Sprite GetUiSprite(string name) { return Spr(FrameAtlas, name); }

        /// <summary>
        /// 팝업 내부 버튼 스킨 단일 규약 — parent 에 브라운 버튼을 만들고
        /// 라벨은 <see cref="MakeText"/>(TextMeshProUGUI) 로 만든다.
        /// </summary>
        public static Button MakeButton(Transform parent, string label, TMP_FontAsset font, System.Action onClick)
        {
            // An empty or null label names the object "Button".
            var go = new GameObject(string.IsNullOrEmpty(label) ? "Button" : label,
                typeof(RectTransform), typeof(Image), typeof(Button));
            go.transform.SetParent(parent, false);
            StyleButtonImage(go.GetComponent<Image>());
            var btn = go.GetComponent<Button>();
            if (onClick != null) btn.onClick.AddListener(() => onClick());
            var t = MakeText(go.transform, "Text", label, 24f, font, ButtonTextColor);
            var trt = t.rectTransform;
            trt.anchorMin = Vector2.zero; trt.anchorMax = Vector2.one;
            trt.offsetMin = Vector2.zero; trt.offsetMax = new Vector2(0f, 2f);
            t.fontStyle = FontStyles.Bold;
            // The label ignores raycasts so clicks land on the button's Image.
            t.raycastTarget = false;
            return btn;
        }

        // ---------------- 기존 컴포넌트 스킨 적용 진입점 ----------------
        // 팝업 소스는 아래 Style*/Make* 유틸로 스킨을 입힌다.

        /// <summary>기존 Image를 외곽 프레임 스킨(common_popup_0)으로.</summary>
        public static void StyleFrameImage(Image img)
        {
            if (img == null) return;
            var s = Spr(FrameAtlas, FrameSprite);
            img.sprite = s; img.type = Image.Type.Sliced;
            img.color = s != null ? Color.white : FrameFallback;
        }

        /// <summary>기존 Image를 몬스터도감 바깥 프레임 plain 스킨(common_popup_plain)으로.
        /// 공용 이벤트 프레임(FrameSprite)을 쓰는 팝업은 StyleFrameImage.</summary>
        public static void StyleFrameImagePlain(Image img)
        {
            if (img == null) return;
            var s = Spr(FrameAtlas, FramePlainSprite);
            // If the plain sprite is missing, this falls back to the shared frame so the popup
            // never goes unskinned.
            if (s == null) { StyleFrameImage(img); return; }  // plain 스프라이트가 없으면 기본 프레임
            img.sprite = s; img.type = Image.Type.Sliced;
            img.color = Color.white;
        }

        /// <summary>기존 Image를 배너 스킨으로.</summary>
        public static void StyleBannerImage(Image img)
        {
            if (img == null) return;
            var s = Spr(FrameAtlas, TitleBannerSprite);
            img.sprite = s; img.type = Image.Type.Simple;
            img.color = s != null ? Color.white : BannerFallback;
        }

        /// <summary>기존 RectTransform 을 배너 좌표(상단 중앙, BannerWidth x BannerHeight)로.</summary>
        public static void PlaceBanner(RectTransform brt)
        {
            if (brt == null) return;
            brt.anchorMin = brt.anchorMax = new Vector2(0.5f, 1f);
            brt.pivot = new Vector2(0.5f, 1f);
            brt.sizeDelta = new Vector2(BannerWidth, BannerHeight);
            brt.anchoredPosition = new Vector2(0f, BannerTopInset);
        }

        /// <summary>기존 타이틀 텍스트를 타이틀 스킨(밝은 크림, 굵게, 가운데, 자동 크기)으로.</summary>
        public static void StyleTitleText(TextMeshProUGUI t)
        {
            if (t == null) return;
            t.color = TitleColor;
            t.fontStyle = FontStyles.Bold;
            t.alignment = TextAlignmentOptions.Center;
            // Auto-size shrinks long titles from 30 down to 18 instead of overflowing the banner.
            t.enableAutoSizing = true;
            t.fontSizeMin = 18f;
            t.fontSizeMax = 30f;
        }

        /// <summary>기존 버튼 라벨 텍스트를 버튼 스킨(밝은 크림, 굵게)으로.</summary>
        public static void StyleButtonLabel(TextMeshProUGUI t)
        {
            if (t == null) return;
            t.color = ButtonTextColor;
            t.fontStyle = FontStyles.Bold;
        }

        /// <summary>잠금 아이콘(UI_Frame/icon_color_lock_s) — 없으면 null(fallback 호출측).</summary>
        public static Sprite LockIconSprite() { return Spr(FrameAtlas, LockSprite); }

        /// <summary>화살표 아이콘(콜렉션 넘김): prev=icon_white_arrow_prev, next=icon_white_arrow_next.</summary>
        public static Sprite ArrowSprite(bool prev) { return Spr(FrameAtlas, prev ? ArrowPrevSprite : ArrowNextSprite); }

        /// <summary>우상단 원형 닫기 스프라이트(UI_Frame/btn_circle_02).</summary>
        public static Sprite CloseIconSprite() { return Spr(FrameAtlas, CloseSprite); }

        /// <summary>parent 에 단일 타이틀 배너를 붙인다. 이미 TitleBanner 가 있으면 그대로 돌려주고,
        /// 없으면 생성한 뒤 existingTitle 을 배너 자식으로 옮긴다.
        /// existingTitle 이 null 이면 빈 배너(타이틀이 나중에 자식으로 붙는 경우).</summary>
        public static RectTransform AddTitleBannerFor(RectTransform parent, TextMeshProUGUI existingTitle)
        {
            if (parent == null) return null;
            var bannerTr = parent.Find("TitleBanner");
            // An existing banner is returned as is. existingTitle is not moved into it and nothing
            // is restyled.
            if (bannerTr != null) return (RectTransform)bannerTr;

            var bannerGo = new GameObject("TitleBanner", typeof(RectTransform), typeof(Image));
            var brt = (RectTransform)bannerGo.transform;
            brt.SetParent(parent, false);
            brt.anchorMin = brt.anchorMax = new Vector2(0.5f, 1f);
            brt.pivot = new Vector2(0.5f, 1f);
            brt.sizeDelta = new Vector2(BannerWidth, BannerHeight);
            brt.anchoredPosition = new Vector2(0f, BannerTopInset);
            var img = bannerGo.GetComponent<Image>();
            var s = Spr(FrameAtlas, TitleBannerSprite);
            img.sprite = s; img.type = Image.Type.Simple;
            img.color = s != null ? Color.white : BannerFallback;
            img.raycastTarget = false;

            if (existingTitle != null)
            {
                var trt = existingTitle.rectTransform;
                // Passing false keeps the title's local values, which the stretch anchors and
                // offsets below then replace. The insets match those used in Build.
                trt.SetParent(brt, false);
                trt.anchorMin = Vector2.zero; trt.anchorMax = Vector2.one;
                trt.offsetMin = new Vector2(18f, 6f); trt.offsetMax = new Vector2(-18f, -6f);
                existingTitle.alignment = TextAlignmentOptions.Center;
            }
            return brt;
        }

        /// <summary>직사각 브라운 버튼 스킨(btn_rectangle_01_n_brown).</summary>
        public static void StyleButton(Button btn)
        {
            if (btn == null) return;
            // targetGraphic is preferred when it is an Image, otherwise the button's own Image.
            // With neither, nothing changes.
            var img = (btn.targetGraphic as Image) ?? btn.GetComponent<Image>();
            StyleButtonImage(img);
        }

        /// <summary>버튼 스킨 이미지 적용(9-조각 Sliced).</summary>
        static void StyleButtonImage(Image img)
        {
            if (img == null) return;
            var s = Spr(ButtonAtlas, ButtonSprite);
            img.sprite = s; img.type = Image.Type.Sliced;
            img.color = s != null ? Color.white : ButtonFallback;
        }

        /// <summary>
        /// Build passes a null onClick and binds the close handler itself afterwards.
        /// </summary>
        static Button MakeIconButton(Transform parent, string name, string atlasSprite, Action onClick)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button));
            go.transform.SetParent(parent, false);
            var img = go.GetComponent<Image>();
            var s = Spr(FrameAtlas, atlasSprite);
            // A missing sprite shows as a solid reddish block so the button stays visible and
            // clickable.
            img.sprite = s; img.color = s != null ? Color.white : new Color(0.6f, 0.2f, 0.2f, 1f);
            img.preserveAspect = true; // 원형 종횡비 유지
            var btn = go.GetComponent<Button>();
            if (onClick != null) btn.onClick.AddListener(() => onClick());
            return btn;
        }

        static TextMeshProUGUI MakeText(Transform parent, string name, string text, float size, TMP_FontAsset font, Color color)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var t = go.AddComponent<TextMeshProUGUI>();
            if (font != null) t.font = font;
            t.text = text;
            t.fontSize = size;
            t.color = color;
            t.alignment = TextAlignmentOptions.Center;
            t.raycastTarget = false;
            return t;
        }

        static Sprite Spr(string atlas, string name)
        {
            // Returns null when no ResourceManager exists. Every caller treats a null sprite as
            // missing and applies a fallback color.
            if (SingletonObject<ResourceManager>.Instance == null) return null;
            return SingletonObject<ResourceManager>.Instance.GetSpriteFromAtlas(atlas, name);
        }
    }
}
