/*
 * Builds and runs a popup that shows statistics on attempts and results across all users, grouped
 * by content type, time window and grade. Open creates the popup on first use under the "Canvas
 * Popup" object, builds its whole UI once, then renders from a static cache or starts a fetch.
 * RequestRoutine runs on ApiClient, stores the response in the shared cache and re-renders if the
 * popup is still open. The content tabs and window tabs only change the selected indices and
 * re-render from that cache, without a new request. RefreshBody clears the scroll content and
 * rebuilds it on every change, preferring a state message, then a missing-data message, then the
 * filtered rows.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

namespace TordeTec
{
    // 전체 이용자 시도/결과 통계 팝업.
    public sealed class ProbabilityStatsPopup : MonoBehaviour
    {
        /// <summary>
        /// Passed as the frame size to DeskPopupFrame.Build, so every layout offset below is
        /// measured inside this 820×900 box.
        /// </summary>
        private const float FrameWidth = 820f;
        private const float FrameHeight = 900f;
        private const float CubeSlotOffsetX = 680f;
        /// <summary>
        /// Cache lifetime in unscaled seconds. The cache fields are static, so fetched data
        /// outlives Close and is shared by any later instance.
        /// </summary>
        private const float CacheSeconds = 60f;
        /// <summary>
        /// The order sets the content tab order, and _contentIndex indexes this array,
        /// ContentAliases and _contentTabs in parallel. These strings are compared directly with
        /// row.content, in RefreshBody and in FormatRow.
        /// </summary>
        private static readonly string[] ContentKeys = { "GEAR_SYNTHESIS", "MATERIAL_SYNTHESIS", "ENCHANT" };
        private static readonly string[] ContentAliases =
        {
            "TEXT_PROB_STATS_GEAR_SYNTH",
            "TEXT_PROB_STATS_MATERIAL_SYNTH",
            "TEXT_CUBE_TAB_ENCHANT"
        };
        /// <summary>
        /// Parallel to WindowLabels and _windowTabs. FindWindow matches these values against each
        /// server window's hours field, so a window the server does not send shows the empty
        /// message.
        /// </summary>
        private static readonly int[] WindowHours = { 3, 24, 72 };
        private static readonly string[] WindowLabels = { "3h", "24h", "3d" };
        /// <summary>
        /// Indexed by a row's gradeIndex clamped to 0..7: a negative index takes the first colour
        /// and any index above 7 takes the last (white).
        /// </summary>
        private static readonly Color[] GradeColors =
        {
            Hex("#9AA3B8"), Hex("#45C267"), Hex("#5A9CFF"), Hex("#FDB83A"),
            Hex("#F55A62"), Hex("#9A78FF"), Hex("#FFD84A"), Color.white
        };
        /// <summary>
        /// Created lazily by Ensure and cleared in OnDestroy, so only one popup exists at a time.
        /// </summary>
        private static ProbabilityStatsPopup _instance;
        private static ProbabilityStatsDto _cached;
        /// <summary>
        /// Starts far in the past so the cache counts as stale until a fetch has set it.
        /// </summary>
        private static float _cachedAt = -1000f;
        private TMPro.TMP_FontAsset _font;
        private RectTransform _frame;
        private RectTransform _content;
        private TMPro.TextMeshProUGUI _meta;
        private TMPro.TextMeshProUGUI _partial;
        private readonly Button[] _contentTabs = new Button[3];
        private readonly Button[] _windowTabs = new Button[3];
        private int _contentIndex;
        private int _windowIndex;
        /// <summary>
        /// Set while a fetch is running so repeated Opens do not start parallel requests.
        /// RequestRoutine clears it when the call returns, whether it succeeded or failed.
        /// </summary>
        private bool _loading;

        public static bool IsOpen => _instance != null && _instance.gameObject.activeSelf;

        /// <summary>
        /// The order matters: the instance must exist and be active before the coroutine starts.
        /// The body is rendered from whatever is cached before RequestIfNeeded, which may replace
        /// it with a loading or offline message. For example, Open(5) is clamped to 2 and selects
        /// the last content tab. _windowIndex is not reset, so the last chosen window is kept
        /// between opens.
        /// </summary>
        public static void Open(int contentIndex)
        {
            Ensure();
            // With no "Canvas Popup" in the scene the call does nothing.
            if (_instance == null) return;
            _instance._contentIndex = Mathf.Clamp(contentIndex, 0, ContentKeys.Length - 1);
            _instance.gameObject.SetActive(true);
            _instance.transform.SetAsLastSibling();
            _instance.StartCoroutine(_instance.BringToFrontNextFrame());
            _instance.RefreshTabs();
            _instance.RefreshBody();
            _instance.RequestIfNeeded();
            UISoundFeedback.NotifyPopupOpened(_instance.transform);
        }

        // SetActive 직후 다른 팝업이 다시 위에 쌓일 수 있어
        // 다음 프레임에 한 번 더 맨 앞으로 올린다.
        private IEnumerator BringToFrontNextFrame()
        {
            yield return null;
            if (gameObject.activeSelf) transform.SetAsLastSibling();
        }

        /// <summary>
        /// Only deactivates the popup. The built UI, the selected indices and the cache stay for
        /// the next Open.
        /// </summary>
        public static void Close()
        {
            if (_instance != null) _instance.gameObject.SetActive(false);
        }

        /// <summary>
        /// Builds the popup only once. Later calls return at once while the instance is alive.
        /// </summary>
        private static void Ensure()
        {
            if (_instance != null) return;
            var popup = FindCanvasPopup();
            if (popup == null) return;
            var go = new GameObject("ProbabilityStatsPopup", typeof(RectTransform));
            go.transform.SetParent(popup.transform, false);
            _instance = go.AddComponent<ProbabilityStatsPopup>();
            _instance.Build();
        }

        // FindObjectsOfTypeAll는 비활성 객체까지 찾으므로 씬에 속한 Canvas만 사용한다.
        private static GameObject FindCanvasPopup()
        {
            // GameObject.Find only returns active objects, so the scan below also finds the canvas
            // when it is inactive.
            var named = GameObject.Find("Canvas Popup");
            if (named != null) return named;
            var canvases = Resources.FindObjectsOfTypeAll<Canvas>();
            for (int i = 0; i < canvases.Length; i++)
            {
                var go = canvases[i].gameObject;
                if (go.name == "Canvas Popup" && go.scene.IsValid()) return go;
            }
            return null;
        }

        private void OnDestroy()
        {
            // The cast to object compares plain references rather than Unity's overloaded
            // equality. The static is cleared only when this exact instance is destroyed, so the
            // next Open builds a new one.
            if ((object)_instance == this) _instance = null;
        }

        /// <summary>
        /// Builds the hierarchy once: a full-screen backdrop, the framed panel, two tab rows, two
        /// status lines, a scroll list and a footer note.
        /// </summary>
        private void Build()
        {
            _font = GameLogUI.ResolveFont();
            var root = GetComponent<RectTransform>();
            root.anchorMin = Vector2.zero;
            root.anchorMax = Vector2.one;
            root.offsetMin = Vector2.zero;
            root.offsetMax = Vector2.zero;

            // Stretched over the whole popup canvas. Clicking anywhere outside the frame closes
            // it, and the button has no transition, so the backdrop never tints.
            var backdropObj = new GameObject("Backdrop", typeof(RectTransform), typeof(Image), typeof(Button));
            var backdrop = (RectTransform)backdropObj.transform;
            backdrop.SetParent(root, false);
            backdrop.anchorMin = Vector2.zero;
            backdrop.anchorMax = Vector2.one;
            backdrop.offsetMin = Vector2.zero;
            backdrop.offsetMax = Vector2.zero;
            backdropObj.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.12f);
            backdropObj.GetComponent<Button>().transition = Selectable.Transition.None;
            backdropObj.GetComponent<Button>().onClick.AddListener(Close);

            var frameObj = new GameObject("Frame", typeof(RectTransform));
            _frame = (RectTransform)frameObj.transform;
            _frame.SetParent(root, false);
            _frame.anchorMin = _frame.anchorMax = new Vector2(0.5f, 0.5f);
            _frame.pivot = new Vector2(0.5f, 0.5f);
            frameObj.AddComponent<PopupZoneFollower>()
                .SetZoneOffset(new Vector2(CubeSlotOffsetX, 0f));

            var popup = DeskPopupFrame.Build(frameObj,
                L("TEXT_PROB_STATS_TITLE", "전체 이용자 결과 통계"),
                new Vector2(FrameWidth, FrameHeight), _font, Close);
            // 긴 제목이 좌우 장식과 겹치지 않도록 중앙 폭으로 제한해 한 줄로 고정한다.
            var titleHolder = popup.title != null
                ? popup.title.rectTransform.parent as RectTransform : null;
            if (titleHolder != null)
            {
                titleHolder.sizeDelta = new Vector2(440f, titleHolder.sizeDelta.y);
                titleHolder.anchoredPosition = new Vector2(0f, 6f);
                popup.title.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
                popup.title.enableAutoSizing = true;
                popup.title.fontSizeMin = 19f;
                popup.title.fontSizeMax = 30f;
                popup.title.overflowMode = TMPro.TextOverflowModes.Ellipsis;
            }
            // X 버튼을 제목 줄과 같은 높이로 맞춘다.
            if (popup.close != null)
            {
                var closeRt = (RectTransform)popup.close.transform;
                closeRt.anchoredPosition = new Vector2(closeRt.anchoredPosition.x, -2f);
            }

            // Each lambda captures its own copy of i. If it captured the loop variable, every tab
            // would call SelectContent(3), which clamps to 2.
            for (int i = 0; i < _contentTabs.Length; i++)
            {
                int index = i;
                var button = DeskPopupFrame.MakeButton(_frame, L(ContentAliases[i], ContentKeys[i]),
                    _font, () => SelectContent(index));
                var rt = (RectTransform)button.transform;
                rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
                rt.pivot = new Vector2(0.5f, 1f);
                rt.sizeDelta = new Vector2(238f, 50f);
                // Tabs are 238 wide at x = -242, 0 and 242, which leaves a 4-unit gap between
                // them. Window tabs below follow the same pattern: 180 wide at steps of 184.
                rt.anchoredPosition = new Vector2(-242f + i * 242f, -82f);
                FitTabLabel(button, 14f, 24f);
                _contentTabs[i] = button;
            }
            for (int i = 0; i < _windowTabs.Length; i++)
            {
                int index = i;
                var button = DeskPopupFrame.MakeButton(_frame, WindowLabels[i], _font,
                    () => SelectWindow(index));
                var rt = (RectTransform)button.transform;
                rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
                rt.pivot = new Vector2(0.5f, 1f);
                rt.sizeDelta = new Vector2(180f, 42f);
                rt.anchoredPosition = new Vector2(-184f + i * 184f, -143f);
                FitTabLabel(button, 14f, 24f);
                _windowTabs[i] = button;
            }

            _meta = MakeText(_frame, "Meta", 18f, new Color(0.9f, 0.9f, 0.93f, 1f));
            SetTopRect(_meta.rectTransform, -202f, 760f, 30f);
            _meta.alignment = TMPro.TextAlignmentOptions.Center;
            _partial = MakeText(_frame, "Partial", 17f, new Color(1f, 0.72f, 0.35f, 1f));
            SetTopRect(_partial.rectTransform, -232f, 760f, 28f);
            _partial.alignment = TMPro.TextAlignmentOptions.Center;

            var scrollObj = new GameObject("Scroll", typeof(RectTransform), typeof(Image), typeof(ScrollRect));
            var scroll = (RectTransform)scrollObj.transform;
            scroll.SetParent(_frame, false);
            scroll.anchorMin = Vector2.zero;
            scroll.anchorMax = Vector2.one;
            // Inset 34 on each side, 105 above the bottom to leave room for the note, and 274
            // below the top so the list starts under the tabs and the meta and partial lines.
            scroll.offsetMin = new Vector2(34f, 105f);
            scroll.offsetMax = new Vector2(-34f, -274f);
            scrollObj.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.3f);
            // RectMask2D clips rows that scroll beyond the viewport.
            var viewport = (RectTransform)new GameObject("Viewport", typeof(RectTransform), typeof(RectMask2D)).transform;
            viewport.SetParent(scroll, false);
            viewport.anchorMin = Vector2.zero;
            viewport.anchorMax = Vector2.one;
            viewport.offsetMin = new Vector2(8f, 8f);
            viewport.offsetMax = new Vector2(-8f, -8f);
            // The layout stacks rows, and the size fitter sets the content height to their
            // preferred total, which is what lets the ScrollRect scroll once rows exceed the
            // viewport.
            var contentObj = new GameObject("Content", typeof(RectTransform), typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
            _content = (RectTransform)contentObj.transform;
            _content.SetParent(viewport, false);
            // Anchored across the top with a top pivot, so the content grows downward from the top
            // edge.
            _content.anchorMin = new Vector2(0f, 1f);
            _content.anchorMax = new Vector2(1f, 1f);
            _content.pivot = new Vector2(0.5f, 1f);
            _content.sizeDelta = Vector2.zero;
            var layout = contentObj.GetComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(6, 6, 6, 6);
            layout.spacing = 6f;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
            contentObj.GetComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            var loop = scrollObj.GetComponent<ScrollRect>();
            loop.viewport = viewport;
            loop.content = _content;
            loop.horizontal = false;
            loop.vertical = true;
            loop.scrollSensitivity = 30f;

            var note = MakeText(_frame, "Note", 16f, new Color(0.78f, 0.78f, 0.82f, 1f));
            var noteRt = note.rectTransform;
            noteRt.anchorMin = new Vector2(0f, 0f);
            noteRt.anchorMax = new Vector2(1f, 0f);
            noteRt.pivot = new Vector2(0.5f, 0f);
            noteRt.offsetMin = new Vector2(38f, 0f);
            noteRt.offsetMax = new Vector2(-38f, 0f);
            noteRt.anchoredPosition = new Vector2(0f, 28f);
            // A width of -76 matches the 38-unit insets on both sides. The note is 60 tall and
            // sits 28 above the frame's bottom edge.
            noteRt.sizeDelta = new Vector2(-76f, 60f);
            note.alignment = TMPro.TextAlignmentOptions.Center;
            note.textWrappingMode = TMPro.TextWrappingModes.Normal;
            note.text = L("TEXT_PROB_STATS_NOTE", "서버에서 정상 반영된 전체 이용자 결과만 집계합니다. 재전송·거절·롤백 요청은 제외됩니다.");
            popup.BringChromeToFront();

            // Highlights the default tabs (index 0 for both rows) before the first Open.
            RefreshTabs();
        }

        /// <summary>
        /// Does nothing if the button has no child named "Text" with a TextMeshProUGUI.
        /// </summary>
        private static void FitTabLabel(Button button, float minSize, float maxSize)
        {
            if (button == null) return;
            var text = button.transform.Find("Text")?.GetComponent<TMPro.TextMeshProUGUI>();
            if (text == null) return;
            text.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
            text.enableAutoSizing = true;
            text.fontSizeMin = minSize;
            text.fontSizeMax = maxSize;
            text.overflowMode = TMPro.TextOverflowModes.Ellipsis;
            text.margin = new Vector4(10f, 3f, 10f, 3f);
        }

        /// <summary>
        /// Re-renders from the cache only. A tab click never starts a new request.
        /// </summary>
        private void SelectContent(int index)
        {
            _contentIndex = Mathf.Clamp(index, 0, _contentTabs.Length - 1);
            RefreshTabs();
            RefreshBody();
        }

        private void SelectWindow(int index)
        {
            _windowIndex = Mathf.Clamp(index, 0, _windowTabs.Length - 1);
            RefreshTabs();
            RefreshBody();
        }

        private void RefreshTabs()
        {
            for (int i = 0; i < _contentTabs.Length; i++)
                if (_contentTabs[i] != null)
                    DeskTabStyle.Apply(_contentTabs[i], i == _contentIndex, false);
            for (int i = 0; i < _windowTabs.Length; i++)
                if (_windowTabs[i] != null)
                    DeskTabStyle.Apply(_windowTabs[i], i == _windowIndex, false);
        }

        /// <summary>
        /// Checks run in this order: a fetch already running; a cache younger than 60 seconds,
        /// which is reused; offline or unauthenticated, which shows a message; otherwise a new
        /// fetch. For example, with data cached at t=70, an Open at t=100 reuses it (age 30), while
        /// an Open at t=131 fetches again (age 61).
        /// </summary>
        private void RequestIfNeeded()
        {
            if (_loading) return;
            if (_cached != null && Time.unscaledTime - _cachedAt < CacheSeconds)
            {
                RefreshBody();
                return;
            }
            if (!OnlineMode.Enabled || ApiClient.Instance == null || !ApiClient.Instance.IsAuthenticated)
            {
                RefreshBody(L("TEXT_PROB_STATS_ONLINE_ONLY", "온라인 접속 중에만 확인할 수 있습니다."));
                return;
            }
            _loading = true;
            RefreshBody(L("TEXT_PROB_STATS_LOADING", "불러오는 중..."));
            // Runs on ApiClient rather than on the popup, so Close, which deactivates the popup's
            // GameObject, does not stop the coroutine, and _loading is still cleared when it ends.
            ApiClient.Instance.StartCoroutine(RequestRoutine());
        }

        private IEnumerator RequestRoutine()
        {
            ApiResult<ProbabilityStatsDto> result = null;
            yield return ApiClient.Instance.GetProbabilityStats(r => result = r);
            // Cleared before the result is checked, so a failed fetch can be retried on the next
            // Open.
            _loading = false;
            if (result != null && result.Ok && result.Data != null)
            {
                _cached = result.Data;
                _cachedAt = Time.unscaledTime;
                // When the popup is closed the data is only cached, and it is shown on the next
                // Open. A failed fetch leaves any earlier cache untouched.
                if (IsOpen) RefreshBody();
            }
            else if (IsOpen)
            {
                RefreshBody(L("TEXT_PROB_STATS_LOAD_FAILED", "통계를 불러오지 못했습니다."));
            }
        }

        /// <summary>
        /// Destroys every existing row, then shows exactly one of these: the given state message, a
        /// loading message when nothing is cached, an empty message when the selected window is
        /// missing, or the matching rows.
        /// </summary>
        private void RefreshBody(string stateMessage = null)
        {
            if (_content == null) return;
            for (int i = _content.childCount - 1; i >= 0; i--)
                UnityEngine.Object.Destroy(_content.GetChild(i).gameObject);

            if (!string.IsNullOrEmpty(stateMessage))
            {
                AddMessage(stateMessage);
                _meta.text = "";
                _partial.text = "";
                return;
            }
            if (_cached == null || _cached.windows == null)
            {
                AddMessage(L("TEXT_PROB_STATS_LOADING", "불러오는 중..."));
                _meta.text = "";
                _partial.text = "";
                return;
            }
            var window = FindWindow(WindowHours[_windowIndex]);
            if (window == null)
            {
                AddMessage(L("TEXT_PROB_STATS_EMPTY", "아직 집계된 시도가 없습니다."));
                _meta.text = "";
                _partial.text = "";
                return;
            }
            _meta.text = FormatMeta(_cached.startedUtc, _cached.asOfUtc);
            // Windows that do not cover their full span get a warning line.
            _partial.text = window.fullWindow ? ""
                : L("TEXT_PROB_STATS_PARTIAL", "서버 재시작 이후 수집된 범위만 표시합니다.");

            int shown = 0;
            if (window.rows != null)
            {
                for (int i = 0; i < window.rows.Length; i++)
                {
                    var row = window.rows[i];
                    // Skips null rows, rows for other content types and rows with zero or fewer
                    // attempts. Rows appear in server order.
                    if (row == null || row.content != ContentKeys[_contentIndex] || row.attempts <= 0) continue;
                    AddRow(row);
                    shown++;
                }
            }
            // Also covers a window whose rows array is null.
            if (shown == 0) AddMessage(L("TEXT_PROB_STATS_EMPTY", "아직 집계된 시도가 없습니다."));
        }

        /// <summary>
        /// Returns the first window with matching hours. It relies on RefreshBody having already
        /// checked that _cached.windows is not null.
        /// </summary>
        private ProbabilityStatsWindowDto FindWindow(int hours)
        {
            for (int i = 0; i < _cached.windows.Length; i++)
                if (_cached.windows[i] != null && _cached.windows[i].hours == hours) return _cached.windows[i];
            return null;
        }

        /// <summary>
        /// Each row is 86 tall: a 150-wide grade label on the left and the detail text from x=166
        /// to 14 short of the right edge.
        /// </summary>
        private void AddRow(ProbabilityStatsRowDto row)
        {
            var obj = new GameObject("Grade_" + row.gradeIndex, typeof(RectTransform), typeof(Image), typeof(LayoutElement));
            obj.transform.SetParent(_content, false);
            obj.GetComponent<Image>().color = new Color(0.12f, 0.12f, 0.16f, 0.92f);
            obj.GetComponent<LayoutElement>().preferredHeight = 86f;
            var root = (RectTransform)obj.transform;
            var grade = MakeText(root, "Grade", 23f, GradeColors[Mathf.Clamp(row.gradeIndex, 0, GradeColors.Length - 1)]);
            grade.rectTransform.anchorMin = new Vector2(0f, 0f);
            grade.rectTransform.anchorMax = new Vector2(0f, 1f);
            grade.rectTransform.pivot = new Vector2(0f, 0.5f);
            grade.rectTransform.sizeDelta = new Vector2(150f, 0f);
            grade.rectTransform.anchoredPosition = new Vector2(18f, 0f);
            grade.alignment = TMPro.TextAlignmentOptions.Left;
            // Looks up a localized grade name by index and falls back to "Grade n".
            grade.text = L("TEXT_ITEM_CLASS_" + row.gradeIndex, "Grade " + row.gradeIndex);

            var detail = MakeText(root, "Detail", 18f, new Color(0.94f, 0.94f, 0.96f, 1f));
            detail.rectTransform.anchorMin = Vector2.zero;
            detail.rectTransform.anchorMax = Vector2.one;
            detail.rectTransform.offsetMin = new Vector2(166f, 7f);
            detail.rectTransform.offsetMax = new Vector2(-14f, -7f);
            detail.alignment = TMPro.TextAlignmentOptions.Left;
            detail.textWrappingMode = TMPro.TextWrappingModes.Normal;
            detail.text = FormatRow(row);
        }

        /// <summary>
        /// Chooses the layout by content string. Any content other than gear or material synthesis
        /// uses the enchant layout. For gear, the total promotions count adds natural and
        /// guaranteed successes: 30 natural plus 5 guaranteed over 50 attempts shows 35/50.
        /// </summary>
        private string FormatRow(ProbabilityStatsRowDto row)
        {
            string avgApplied = BasisPoints(row.averageSuccessBasisPoints);
            if (row.content == "GEAR_SYNTHESIS")
            {
                return F("TEXT_PROB_STATS_GEAR_ROW",
                    "평균 적용 {0}%\n자연 성공 {1}/{2} ({3}%) · 확정 {4} · 전체 승급 {5}/{6}",
                    avgApplied,
                    Count(row.naturalSuccesses), Count(row.naturalAttempts), Observed(row.naturalSuccesses, row.naturalAttempts), Count(row.guaranteedSuccesses),
                    Count(row.naturalSuccesses + row.guaranteedSuccesses), Count(row.attempts));
            }
            if (row.content == "MATERIAL_SYNTHESIS")
            {
                return F("TEXT_PROB_STATS_MATERIAL_ROW",
                    "평균 적용 성공 {0}% · 대성공 {1}%\n성공 {2} · 대성공 {3} · 실패 {4} / 전체 {5}",
                    avgApplied, BasisPoints(row.averageGreatSuccessBasisPoints),
                    Count(row.successes), Count(row.greatSuccesses), Count(row.failures), Count(row.attempts));
            }
            return F("TEXT_PROB_STATS_ENCHANT_ROW",
                "평균 적용 {0}%\n성공 {1}/{2} ({3}%) · 실패 {4}",
                avgApplied,
                Count(row.successes), Count(row.attempts), Observed(row.successes, row.attempts), Count(row.failures));
        }

        /// <summary>
        /// Used for every state message, at 120 tall so it stays readable in the empty list.
        /// </summary>
        private void AddMessage(string message)
        {
            var text = MakeText(_content, "Message", 22f, new Color(0.86f, 0.86f, 0.89f, 1f));
            text.gameObject.AddComponent<LayoutElement>().preferredHeight = 120f;
            text.alignment = TMPro.TextAlignmentOptions.Center;
            text.text = message;
        }

        /// <summary>
        /// Converts both timestamps to device local time, and shows "--" for any string that does
        /// not parse.
        /// </summary>
        private string FormatMeta(string startedUtc, string asOfUtc)
        {
            DateTimeOffset started, asOf;
            string start = DateTimeOffset.TryParse(startedUtc, out started)
                ? started.ToLocalTime().ToString("MM-dd HH:mm") : "--";
            string time = DateTimeOffset.TryParse(asOfUtc, out asOf)
                ? asOf.ToLocalTime().ToString("MM-dd HH:mm") : "--";
            return F("TEXT_PROB_STATS_META", "수집 시작 {0} · 집계 기준 {1}", start, time);
        }

        /// <summary>
        /// raycastTarget is off so labels never block clicks on the tabs or the backdrop under
        /// them.
        /// </summary>
        private TMPro.TextMeshProUGUI MakeText(Transform parent, string name, float fontSize, Color color)
        {
            var obj = new GameObject(name, typeof(RectTransform));
            obj.transform.SetParent(parent, false);
            var text = obj.AddComponent<TMPro.TextMeshProUGUI>();
            if (_font != null) text.font = _font;
            text.fontSize = fontSize;
            text.color = color;
            text.raycastTarget = false;
            return text;
        }

        private static void SetTopRect(RectTransform rt, float y, float width, float height)
        {
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.sizeDelta = new Vector2(width, height);
            rt.anchoredPosition = new Vector2(0f, y);
        }

        /// <summary>
        /// Treats an empty result, or a result equal to the alias itself, as a missing translation
        /// and returns the fallback.
        /// </summary>
        private static string L(string alias, string fallback)
        {
            var data = SingletonObject<DataText>.Instance;
            if (data == null) return fallback;
            string value = data.GetText(alias);
            return (!string.IsNullOrEmpty(value) && value != alias) ? value : fallback;
        }

        /// <summary>
        /// Same lookup rule as L, but formats the args into the translated text or the fallback.
        /// </summary>
        private static string F(string alias, string fallback, params object[] args)
        {
            var data = SingletonObject<DataText>.Instance;
            if (data != null)
            {
                string value = data.GetTextValue(alias, args);
                if (!string.IsNullOrEmpty(value) && value != alias) return value;
            }
            try { return string.Format(fallback, args); }
            catch (FormatException) { return string.Format(fallback, args); }
        }

        /// <summary>
        /// Uses the current culture's group separator, for example 12345 becomes "12,345" under
        /// invariant settings.
        /// </summary>
        private static string Count(long value) { return value.ToString("N0"); }
        /// <summary>
        /// Clamps to 0..10000 and divides by 100: 1234 gives "12.34", 5000 gives "50", and 12000 is
        /// clamped to "100".
        /// </summary>
        private static string BasisPoints(int value) { return (Mathf.Clamp(value, 0, 10000) / 100f).ToString("0.##"); }
        /// <summary>
        /// Uses double arithmetic to avoid integer division: 3 of 7 gives 42.857…, shown as
        /// "42.86". Zero attempts gives "--".
        /// </summary>
        private static string Observed(long successes, long attempts)
        {
            return attempts > 0 ? (successes * 100d / attempts).ToString("0.##") : "--";
        }

        /// <summary>
        /// Falls back to white when a string fails to parse.
        /// </summary>
        private static Color Hex(string html)
        {
            Color color;
            return ColorUtility.TryParseHtmlString(html, out color) ? color : Color.white;
        }
    }
}
