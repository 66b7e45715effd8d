/*
 * Builds a full-screen automation overlay at runtime. It shows a title, a status line, a scrolling
 * log of AutomationMode lines and a stop button. Show keeps one instance in a static field, closes
 * the other game UI and attaches to the first canvas it finds. The overlay then follows
 * AutomationMode's LineAdded and StateChanged events, replays RecentLines at start-up and hides
 * itself once automation is off. OnDestroy unsubscribes and clears the static field, so Show can
 * build a new overlay later.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TordeTec
{
    // ════════════════════════════════════════════════════════════════════
    // AutomationOverlay — 자동 모드 전용 컨트롤 + 활동 로그.
    // ════════════════════════════════════════════════════════════════════
    public class AutomationOverlay : MonoBehaviour
    {
        /// <summary>
        /// The single live overlay; set in Show and cleared in OnDestroy.
        /// </summary>
        private static AutomationOverlay _instance;

        private TMP_FontAsset _font;
        private TextMeshProUGUI _statusText;
        private RectTransform _listContent;
        private ScrollRect _scroll;

        public static bool IsShown => _instance != null;

        private static string L(string alias) { return GameLogUI.L(alias); }

        // ════════════════════════════════════════════════════════════════
        // Show / Hide
        // ════════════════════════════════════════════════════════════════
        public static void Show()
        {
            // A second Show while an overlay exists does nothing, and that includes the rest of
            // the frame after Hide, because Destroy is deferred.
            if (_instance != null) { return; }

            Transform canvas = findParentCanvas();
            if (canvas == null)
            {
                Debug.LogError("[AutomationOverlay] no canvas to attach");
                return;
            }

            // Clears the other UI before the overlay is built, so nothing opens above it.
            closeGameUi();

            GameObject go = new GameObject("AutomationOverlay", typeof(RectTransform));
            go.transform.SetParent(
                canvas,
                false
            );

            _instance = go.AddComponent<AutomationOverlay>();
            _instance.build();

            // Runs after build, so the stop button it creates is included.
            UISoundFeedback.WireButtons(_instance.transform);
        }

        // 자동 모드 조작 창이 열리기 전에 게임 UI 를 닫는다.
        private static void closeGameUi()
        {
            // Any exception is only logged, so Show goes on to build the overlay even if cleanup
            // failed partway.
            try
            {
                QuantityPickerPopup.CloseIfOpen();

                if (SingletonObject<PopupManager>.Instance != null)
                {
                    // Caps the loop at 10 closes, so it still ends if a popup never leaves the
                    // manager's count.
                    int guard = 0;
                    while (SingletonObject<PopupManager>.Instance.GetPopupCount() > 0 && guard < 10)
                    {
                        SingletonObject<PopupManager>.Instance.ClosePopup();
                        guard++;
                    }
                }

                var ctrl = Object.FindFirstObjectByType<BattlePopupLayoutController>(FindObjectsInactive.Include);
                if (ctrl != null && ctrl.IsAnyMainPopupOpen())
                    ctrl.CloseAllMainPopups();

                HeroIllustPopup heroIllust = Object.FindFirstObjectByType<HeroIllustPopup>();
                if (heroIllust != null && heroIllust.gameObject.activeSelf)
                    heroIllust.gameObject.SetActive(false);

                LogPopup.Close();
                AutomationPopup.Close();
            }
            catch (System.Exception e)
            {
                Debug.LogWarning("[AutomationOverlay] UI 정리 예외(무해): " + e.Message);
            }
        }

        public static void Hide()
        {
            if (_instance != null)
            {
                Destroy(_instance.gameObject);
                // OnDestroy 에서 null
            }
        }

        private static Transform findParentCanvas()
        {
            // Tries the canvases in this order and uses the first one found.
            GameObject canvasObj = GameObject.Find("Canvas Top");
            if (canvasObj == null) { canvasObj = GameObject.Find("TempCanvas"); }
            if (canvasObj == null) { canvasObj = GameObject.Find("Canvas Popup"); }
            return canvasObj != null ? canvasObj.transform : null;
        }

        private void OnDestroy()
        {
            AutomationMode.LineAdded -= onLine;
            AutomationMode.StateChanged -= onState;
            if (_instance == this)
            {
                _instance = null;
            }
        }

        // ════════════════════════════════════════════════════════════════
        // 빌드
        // ════════════════════════════════════════════════════════════════
        private void build()
        {
            // The font is resolved first, because makeText reads _font for every text it creates.
            _font = GameLogUI.ResolveFont();

            RectTransform root = GetComponent<RectTransform>();
            root.anchorMin = Vector2.zero;
            root.anchorMax = Vector2.one;
            root.offsetMin = Vector2.zero;
            root.offsetMax = Vector2.zero;

            Image dim = gameObject.AddComponent<Image>();
            dim.color = new Color(0f, 0f, 0f, 0.62f);
            dim.raycastTarget = true;          // 뒤 게임 UI 로 터치가 새지 않게

            // ─── 상단: 타이틀/상태 ───
            TextMeshProUGUI title = makeText(root, "Title", 44f, Color.white);
            RectTransform tr = title.rectTransform;
            tr.anchorMin = new Vector2(0f, 1f);
            tr.anchorMax = new Vector2(1f, 1f);
            tr.pivot = new Vector2(0.5f, 1f);
            // Title is 60 high, starting 160 below the top edge; status starts at 226, leaving a
            // 6-unit gap.
            tr.anchoredPosition = new Vector2(0f, -160f);
            tr.sizeDelta = new Vector2(-80f, 60f);
            title.alignment = TextAlignmentOptions.Center;
            title.fontStyle = FontStyles.Bold;
            title.text = L("TEXT_AUTOMATION_RUNNING");

            _statusText = makeText(root, "Status", 24f, new Color(0.85f, 0.85f, 0.88f, 1f));
            RectTransform sr = _statusText.rectTransform;
            sr.anchorMin = new Vector2(0f, 1f);
            sr.anchorMax = new Vector2(1f, 1f);
            sr.pivot = new Vector2(0.5f, 1f);
            sr.anchoredPosition = new Vector2(0f, -226f);
            sr.sizeDelta = new Vector2(-80f, 36f);
            _statusText.alignment = TextAlignmentOptions.Center;

            // ─── 중단: 로그 스크롤 뷰 ───
            buildList(root);

            // ─── 하단: 중지 ───
            RectTransform stopRt = DeskPopupFrame.MakeButton(
                root, L("TEXT_AUTOMATION_STOP"), _font,
                AutomationMode.Stop).GetComponent<RectTransform>();
            stopRt.anchorMin = stopRt.anchorMax = new Vector2(0.5f, 0f);
            stopRt.pivot = new Vector2(0.5f, 0f);
            stopRt.sizeDelta = new Vector2(280f, 66f);
            stopRt.anchoredPosition = new Vector2(0f, 120f);

            // Subscribes only after the list exists, so onLine always has a content to append to.
            AutomationMode.LineAdded += onLine;
            AutomationMode.StateChanged += onState;

            // Replays lines logged before the overlay opened; onState may then Hide straight away
            // if automation has already stopped.
            rebuildLines();
            onState();
        }

        private void buildList(RectTransform root)
        {
            GameObject scrollGo = new GameObject("Scroll", typeof(RectTransform), typeof(Image), typeof(ScrollRect));
            RectTransform scrollRt = scrollGo.GetComponent<RectTransform>();
            scrollRt.SetParent(
                root,
                false
            );
            // The anchors share the center x, so the offsets give a 760-wide box. Its bottom sits
            // 220 up, above the stop button's top at 186 (120 + 66), and its top sits 290 down,
            // below the status line's bottom at 262.
            scrollRt.anchorMin = new Vector2(0.5f, 0f);
            scrollRt.anchorMax = new Vector2(0.5f, 1f);
            scrollRt.pivot = new Vector2(0.5f, 0.5f);
            scrollRt.sizeDelta = new Vector2(760f, 0f);
            scrollRt.offsetMin = new Vector2(-380f, 220f);   // 하단 중지 버튼과 겹치지 않게
            scrollRt.offsetMax = new Vector2(380f, -290f);

            Image bg = scrollGo.GetComponent<Image>();
            bg.color = new Color(0.06f, 0.07f, 0.1f, 0.9f);

            // Viewport
            GameObject vpGo = new GameObject("Viewport", typeof(RectTransform), typeof(RectMask2D));
            RectTransform vp = vpGo.GetComponent<RectTransform>();
            vp.SetParent(
                scrollRt,
                false
            );
            vp.anchorMin = Vector2.zero;
            vp.anchorMax = Vector2.one;
            vp.offsetMin = new Vector2(12f, 12f);
            vp.offsetMax = new Vector2(-12f, -12f);

            // Content — 줄이 쌓인다.
            GameObject contentGo = new GameObject(
                "Content",
                typeof(RectTransform),
                typeof(VerticalLayoutGroup),
                typeof(ContentSizeFitter)
            );
            _listContent = contentGo.GetComponent<RectTransform>();
            _listContent.SetParent(
                vp,
                false
            );
            // Anchored to the top with a preferred-height fitter, so content grows downward as
            // rows are added and the scroll range follows.
            _listContent.anchorMin = new Vector2(0f, 1f);
            _listContent.anchorMax = new Vector2(1f, 1f);
            _listContent.pivot = new Vector2(0.5f, 1f);

            VerticalLayoutGroup vlg = contentGo.GetComponent<VerticalLayoutGroup>();
            vlg.childForceExpandHeight = false;
            vlg.childForceExpandWidth = true;
            vlg.spacing = 5f;
            vlg.padding = new RectOffset(4, 4, 4, 4);
            contentGo.GetComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            _scroll = scrollGo.GetComponent<ScrollRect>();
            _scroll.viewport = vp;
            _scroll.content = _listContent;
            _scroll.horizontal = false;
            _scroll.vertical = true;
            _scroll.scrollSensitivity = 30f;
        }

        private TextMeshProUGUI makeText(Transform parent, string name, float size, Color color)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(
                parent,
                false
            );
            TextMeshProUGUI t = go.AddComponent<TextMeshProUGUI>();
            if (_font != null) { t.font = _font; }
            t.fontSize = size;
            t.color = color;
            // Text created here never blocks touches; only the dim image and the buttons receive
            // them.
            t.raycastTarget = false;
            return t;
        }

        private void rebuildLines()
        {
            if (_listContent == null) { return; }
            // Removes the rows from the end back to the first; Destroy takes effect at frame end.
            for (int i = _listContent.childCount - 1; i >= 0; i--)
            {
                Destroy(_listContent.GetChild(i).gameObject);
            }
            IReadOnlyList<AutomationMode.LogEntry> recent = AutomationMode.RecentLines;
            for (int i = 0; i < recent.Count; i++)
            {
                appendLine(recent[i]);
            }
        }

        private void appendLine(AutomationMode.LogEntry line)
        {
            if (_listContent == null) { return; }

            TextMeshProUGUI row = makeText(_listContent, "Line", 22f,
                new Color(0.92f, 0.92f, 0.94f, 1f));
            row.text = line.ToString();
            // Wraps long entries onto more lines, so the row's preferred height grows instead of
            // overflowing.
            row.textWrappingMode = TextWrappingModes.Normal;

            // 새(최신) 줄을 보도록 아래로
            Canvas.ForceUpdateCanvases();
            if (_scroll != null) { _scroll.verticalNormalizedPosition = 0f; }
        }

        private void onLine(AutomationMode.LogEntry line)
        {
            appendLine(line);
        }

        private void onState()
        {
            // In both branches with automation off, the overlay closes, whatever
            // HasUnresolvedWrite is.
            if (!AutomationMode.IsOn && !AutomationMode.HasUnresolvedWrite)
            {
                Hide();
                return;
            }

            if (!AutomationMode.IsOn && AutomationMode.HasUnresolvedWrite)
            {
                Hide();
                return;
            }

            if (_statusText != null)
            {
                // The status line stays empty while a sweep runs and shows the idle text between
                // sweeps.
                _statusText.text = AutomationMode.IsSweeping ? "" : L("TEXT_AUTOMATION_IDLE");
            }
        }
    }
}
