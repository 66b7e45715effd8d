/*
 * Shows a strip of recent game-log lines above the boss banner on the main canvas, and only one
 * instance of it is kept there. GameLog events add rows, and Update counts down each row's
 * lifetime and fades it out. In pinned mode and while the pointer hovers over it, rows get a
 * negative lifetime and stay until something replaces them. The line count and the pinned flag are
 * read from the stored client data every time they are needed and written back when changed, so
 * this component and the log popup always share one source of truth. Hovering shows a title bar
 * with pin, settings and line-count controls, and the bar hides itself while a full-screen popup
 * or the league UI lock is active.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using GameStruct;

namespace TordeTec
{
    // 보스 배너 바로 위에 뜨는 전투 로그 줄 — 메인 화면 한눈에 상태 파악
    // 평소 1줄(최근 로그, 몇 초 뒤 페이드), 마우스 올리면 로그 바 항목 전체(지난 로그 포함) +
    // 상단 바(📌 고정 · ⚙ 설정 · [줄 수 N ▾]) 노출
    // 고정(LogBarPinned) = 항상 켜짐 + 최근 N줄 영구 유지
    // 줄 개수(LogBarLineCount) = 1~20 (기본 1) — 고정 시 지난 로그를 한 화면에 확인
    public class BattleLogBar : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        /// <summary>
        /// Set by Awake and Ensure and cleared in OnDestroy. Only NotifyFilterChanged and Ensure
        /// read it; SetPinned searches the scene instead.
        /// </summary>
        private static BattleLogBar _instance;

        public const int DEFAULT_LINES = 1;
        public const int MAX_LINES = 20;

        /// <summary>
        /// Each slot takes ROW_H plus ROW_GAP, so slot k sits k * 33 units below the top of the
        /// rows area.
        /// </summary>
        private const float ROW_H = 30f;     // 토스트 줄 높이
        private const float ROW_GAP = 3f;
        private const float TITLE_H = 34f;   // 호버 상단 바 높이
        private const float GAP_ABOVE_BAND = 52f; // 보스 배너 위 여백
        private const float FALLBACK_WIDTH = 460f;

        private const float TOAST_LIFE = 2.5f;   // 토스트 줄 수명(초)
        /// <summary>
        /// A row's alpha falls linearly over its last 0.6 seconds. For example, a row with 0.3 s
        /// left is drawn at alpha 0.5.
        /// </summary>
        private const float TOAST_FADE = 0.6f;   // 페이드 구간
        /// <summary>
        /// After the pointer leaves, Update waits this long before hiding the title bar, so a
        /// pointer that re-enters within 0.25 s keeps it open.
        /// </summary>
        private const float TITLE_HIDE_DELAY = 0.25f; // 마우스가 바 위로 빠질 때 상단 바 유지 여유

        private readonly List<Row> _rows = new List<Row>();
        private RectTransform _root;
        private CanvasGroup _cg;
        private RectTransform _rowsArea;
        private LayoutElement _rowsAreaLe;
        private GameObject _titleBar;
        private TextMeshProUGUI _pinText;
        private TextMeshProUGUI _linesText;
        private Image _pinBg;
        private GameObject _dropdown;
        private TMP_FontAsset _font;
        private Transform _mainPopupLayout;
        private bool _hover;          // 마우스가 이 오브젝트 위에 있음(토스트 항목/상단 바)
        /// <summary>
        /// True only while unpinned and hovered. While it is set, new rows are given a permanent
        /// lifetime, and on exit every row gets a fresh toast lifetime.
        /// </summary>
        private bool _hoverHistory;   // 로그 바 위에서 지난 로그 항목 노출 중
        /// <summary>
        /// Unscaled time of the last pointer exit, compared against TITLE_HIDE_DELAY in Update.
        /// </summary>
        private float _exitTime;

        // 한 줄(토스트 항목)
        private class Row
        {
            /// <summary>
            /// A displayed log line. Category is kept so that a filter change can drop the row
            /// without looking up its entry again.
            /// </summary>
            public GameObject Go;
            public RectTransform Rt;
            public CanvasGroup Cg;
            public GameLogCategory Category;
            public float Life; // <0 = 영구(고정 모드)
        }

        // 캔버스에 1개 보장 — 이미 있으면 그대로, 없으면 생성
        public static void Ensure()
        {
            // Does nothing until a canvas named "Canvas Main" exists, so callers can invoke this
            // repeatedly and the bar appears once the canvas does.
            GameObject canvas = FindCanvasMain();
            if (canvas == null)
            {
                return;
            }

            if (_instance == null)
            {
                // The search includes inactive objects, so a disabled bar left in the scene is
                // reused and reactivated instead of being duplicated.
                BattleLogBar found = UnityEngine.Object.FindFirstObjectByType<BattleLogBar>(FindObjectsInactive.Include);
                if (found != null)
                {
                    if (!found.gameObject.activeSelf) found.gameObject.SetActive(true);
                    _instance = found;
                }
            }

            if (_instance != null)
            {
                // Moves the bar back under the main canvas if it has been reparented. reposition
                // needs its parent to be that canvas in order to find the banner.
                if (_instance.transform.parent != canvas.transform)
                {
                    _instance.transform.SetParent(canvas.transform, false);
                }
                _instance.reposition();
                return;
            }

            // Adding the component to this active object runs Awake at once, and Awake builds the
            // UI and assigns _instance.
            var go = new GameObject("BattleLogBar", typeof(RectTransform));
            go.transform.SetParent(canvas.transform, false);
            _instance = go.AddComponent<BattleLogBar>();
        }

        private static GameObject FindCanvasMain()
        {
            // GameObject.Find only returns active objects. The fallback below also covers an
            // inactive canvas and skips prefab assets, whose scene is not valid.
            GameObject go = GameObject.Find("Canvas Main");
            if (go != null)
            {
                return go;
            }
            foreach (Canvas c in Resources.FindObjectsOfTypeAll<Canvas>())
            {
                GameObject g = c.gameObject;
                if (g.name == "Canvas Main" && g.scene.IsValid())
                {
                    return g;
                }
            }
            return null;
        }

        private void Awake()
        {
            // Event subscription happens here and is undone in OnDestroy. GameLog's events are
            // static, so a destroyed bar would otherwise still receive callbacks.
            _instance = this;
            _font = GameLogUI.ResolveFont();
            build();
            reposition();
            GameLog.OnLogAdded += onLogAdded;
            GameLog.OnLogCleared += onLogCleared;
            // Pinned mode shows past entries at once. In toast mode the strip starts empty and
            // fills only from new events.
            if (isPinned())
            {
                rebuildRows();
            }
        }

        private void OnDestroy()
        {
            GameLog.OnLogAdded -= onLogAdded;
            GameLog.OnLogCleared -= onLogCleared;
            if (_instance == this)
            {
                _instance = null;
            }
        }

        private void Update()
        {
            // Either lock hides the bar by alpha and turns off its raycasts, so hidden rows cannot
            // be hovered or clicked.
            bool locked = PopupManager.IsLeagueUiLocked || isMainPopupOpen();
            if (_cg != null)
            {
                float a = locked ? 0f : 1f;
                // The hover and title-bar reset runs only when the alpha changes, that is once per
                // lock transition, not every frame.
                if (_cg.alpha != a)
                {
                    _cg.alpha = a;
                    _cg.blocksRaycasts = !locked;
                    _cg.interactable = !locked;
                    if (locked)
                    {
                        _hover = false;
                        hideTitleBar();
                        if (_hoverHistory)
                        {
                            _hoverHistory = false;
                            setRowsToToast();
                        }
                    }
                }
            }

            // 토스트 항목 만료/페이드
            bool pinned = isPinned();
            bool removed = false;
            // The loop runs backwards because rows are removed by index inside it.
            for (int i = _rows.Count - 1; i >= 0; i--)
            {
                Row row = _rows[i];
                // Pinned mode freezes every row, and permanent rows (Life < 0) are also skipped. A
                // frozen row keeps whatever alpha it had.
                if (pinned || row.Life < 0f)
                {
                    continue;
                }
                // Unscaled time keeps toasts expiring even when the game's time scale is 0.
                row.Life -= Time.unscaledDeltaTime;
                if (row.Life <= 0f)
                {
                    if (row.Go != null) UnityEngine.Object.Destroy(row.Go);
                    _rows.RemoveAt(i);
                    removed = true;
                }
                else if (row.Cg != null)
                {
                    row.Cg.alpha = row.Life < TOAST_FADE ? row.Life / TOAST_FADE : 1f;
                }
            }
            // Remaining rows move into the freed slots only when something was removed.
            if (removed)
            {
                relayoutRows();
            }

            // 마우스가 실제로 이탈했는지 보강 검사 → 상단 바 유지 여유
            if (!_hover && _titleBar != null && _titleBar.activeSelf
                && Time.unscaledTime - _exitTime >= TITLE_HIDE_DELAY)
            {
                hideTitleBar();
            }
        }

        // ── 마우스 호버 (IPointerEnter/Exit) ──

        public void OnPointerEnter(PointerEventData eventData)
        {
            // Hovering always shows the title bar. Only in unpinned mode does it also swap the
            // toasts for permanent history rows.
            _hover = true;
            showTitleBar();
            if (!isPinned())
            {
                // 지난 로그(전체 버퍼) 항목 노출
                _hoverHistory = true;
                // rebuildRows fills up to the line count from GameLog.Entries with permanent rows,
                // so the toasts currently shown are replaced.
                rebuildRows();
            }
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            _hover = false;
            // The title bar is not hidden here. Update hides it once TITLE_HIDE_DELAY has passed
            // with no re-entry.
            _exitTime = Time.unscaledTime;
            if (_hoverHistory)
            {
                // 나가면 다시 최근 토스트로
                _hoverHistory = false;
                setRowsToToast();
            }
        }

        private void setRowsToToast()
        {
            // Every row, including permanent history rows, gets the full 2.5 s lifetime and full
            // opacity, so they disappear together afterwards.
            for (int i = 0; i < _rows.Count; i++)
            {
                _rows[i].Life = TOAST_LIFE;
                if (_rows[i].Cg != null)
                {
                    _rows[i].Cg.alpha = 1f;
                }
            }
        }

        private void showTitleBar()
        {
            if (_titleBar == null)
            {
                return;
            }
            // The bar is repositioned and refreshed before it is shown, so it matches the current
            // banner, pin state and line count.
            reposition();
            refreshTitleVisuals();
            _titleBar.SetActive(true);
        }

        private void hideTitleBar()
        {
            if (_titleBar != null)
            {
                _titleBar.SetActive(false);
            }
            // Hiding the title bar also closes the line-count dropdown so the dropdown is never
            // left floating on its own.
            closeDropdown();
        }

        // ── UI 구축 (기존 오브젝트가 있으면 재사용) ──

        private void build()
        {
            // Bottom-center pivot: the bar's bottom edge stays at the anchored point, so extra
            // height, such as the title bar appearing, grows upward.
            _root = GetComponent<RectTransform>();
            _root.anchorMin = _root.anchorMax = new Vector2(0.5f, 0.5f);
            _root.pivot = new Vector2(0.5f, 0f);
            _root.sizeDelta = new Vector2(FALLBACK_WIDTH, 0f);

            // 호버 히트 타겟 (투명)
            Image bg = GetComponent<Image>();
            if (bg == null)
            {
                bg = gameObject.AddComponent<Image>();
            }
            // A fully transparent image still receives raycasts, so it serves as the hover hit
            // area across the whole bar.
            bg.color = new Color(0f, 0f, 0f, 0f);
            bg.raycastTarget = true;

            _cg = GetComponent<CanvasGroup>();
            if (_cg == null)
            {
                _cg = gameObject.AddComponent<CanvasGroup>();
            }

            // 세로 스택: [상단 바(위)][토스트 영역(아래)] — 상단 바는 펼칠 때 위로 자람
            VerticalLayoutGroup vlg = GetComponent<VerticalLayoutGroup>();
            if (vlg == null)
            {
                vlg = gameObject.AddComponent<VerticalLayoutGroup>();
            }
            vlg.childControlWidth = true;
            vlg.childForceExpandWidth = true;
            // Children are sized by their LayoutElements. Combined with the vertical
            // ContentSizeFitter, the root height equals the title bar (when active) plus the rows
            // area plus spacing.
            vlg.childControlHeight = true;
            vlg.childForceExpandHeight = false;
            vlg.spacing = ROW_GAP;
            vlg.childAlignment = TextAnchor.UpperCenter;

            ContentSizeFitter fitter = GetComponent<ContentSizeFitter>();
            if (fitter == null)
            {
                fitter = gameObject.AddComponent<ContentSizeFitter>();
            }
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            // ── 상단 바(항상 배치, 비활성 기본) ──
            buildTitleBar();

            // ── 토스트 줄 슬롯(줄 수에 해당하는 높이) ──
            Transform existingRows = _root.Find("Rows");
            // A "Rows" child that already exists is adopted so a rebuilt component does not add a
            // second rows area.
            if (existingRows != null)
            {
                _rowsArea = (RectTransform)existingRows;
                _rowsAreaLe = existingRows.GetComponent<LayoutElement>();
            }
            else
            {
                var go = new GameObject("Rows", typeof(RectTransform), typeof(LayoutElement));
                _rowsArea = go.GetComponent<RectTransform>();
                _rowsArea.SetParent(_root, false);
                _rowsAreaLe = go.GetComponent<LayoutElement>();
            }
            // The height has to be applied before any row is added. The root's fitted height comes
            // from this LayoutElement and not from the row children.
            applyRowsAreaHeight();

            buildDropdown();
        }

        // 줄 개수 → 토스트 영역 높이 (일반/고정 모두 N줄 영역 확보)
        private void applyRowsAreaHeight()
        {
            // Reached before the rows area exists, this leaves the height unset.
            if (_rowsAreaLe == null)
            {
                return;
            }
            int n = getLineCount();
            // For example, n = 3 gives 3 * 30 + 2 * 3 = 96, and n = 1 gives 30.
            float h = n * ROW_H + (n - 1) * ROW_GAP;
            _rowsAreaLe.minHeight = h;
            _rowsAreaLe.preferredHeight = h;
        }

        // 줄(row) 위치 재배치: 최신 로그가 맨 아래, 위로 쌓임 (일반/고정 모드 공용)
        // 행 래퍼 위치는 고정 N줄 슬롯 기준 — 줄 개수 변경 시 기존 행도 자리가 바뀜
        private void relayoutRows()
        {
            // Index 0 of _rows is always the newest row, because new events insert at 0 and
            // rebuildRows appends while walking Entries from the end.
            int maxLine = getLineCount() - 1; // 맨 아래 행의 슬롯 인덱스
            for (int i = 0; i < _rows.Count; i++)
            {
                if (_rows[i].Rt == null)
                {
                    continue;
                }
                // With 3 lines, rows 0, 1 and 2 land in slots 2, 1 and 0 (y = -66, -33, 0). Any
                // index past the last slot is clamped to slot 0.
                int k = Mathf.Max(0, maxLine - i);
                _rows[i].Rt.anchoredPosition = new Vector2(0f, -k * (ROW_H + ROW_GAP));
            }
        }

        // 상단 바: 좌 📌(고정 토글) / 우 ⚙(로그 설정) + [줄 수 N ▾]
        private void buildTitleBar()
        {
            // The layout and colour of an existing title bar are left as they are. Only its label
            // and buttons are refreshed below.
            Transform existing = _root.Find("TitleBar");
            RectTransform tbRt;
            if (existing != null)
            {
                _titleBar = existing.gameObject;
                tbRt = (RectTransform)existing;
            }
            else
            {
                _titleBar = new GameObject("TitleBar", typeof(RectTransform), typeof(Image), typeof(LayoutElement));
                tbRt = _titleBar.GetComponent<RectTransform>();
                tbRt.SetParent(_root, false);
                // Sibling index 0 makes the vertical layout place the title bar above the rows
                // area.
                tbRt.SetSiblingIndex(0); // 항상 토스트 영역 위
                LayoutElement le = _titleBar.GetComponent<LayoutElement>();
                le.minHeight = TITLE_H;
                le.preferredHeight = TITLE_H;
                Image img = _titleBar.GetComponent<Image>();
                img.color = new Color(0.16f, 0.08f, 0.09f, 0.96f);
                img.raycastTarget = true;
            }

            // 제목 라벨
            var title = makeText(tbRt, "Title", 18f, Color.white);
            RectTransform titleRt = title.rectTransform;
            titleRt.anchorMin = Vector2.zero;
            titleRt.anchorMax = Vector2.one;
            titleRt.offsetMin = Vector2.zero;
            titleRt.offsetMax = Vector2.zero;
            title.alignment = TextAlignmentOptions.Center;
            title.fontStyle = FontStyles.Bold;
            title.text = GameLogUI.L("TEXT_LOG_TITLE");

            // 📌 고정 토글 (좌) — LogBarPinned 바로 갱신 (LogPopup 체크박스도 같은 값)
            var pinBtn = makeSmallButton(tbRt, "Btn_Pin", 62f, GameLogUI.L("TEXT_LOG_PIN"), out _pinText);
            _pinBg = pinBtn.GetComponent<Image>();
            RectTransform pinRt = pinBtn.transform as RectTransform;
            pinRt.anchorMin = pinRt.anchorMax = new Vector2(0f, 0.5f);
            pinRt.pivot = new Vector2(0f, 0.5f);
            pinRt.anchoredPosition = new Vector2(5f, 0f);
            pinBtn.onClick.AddListener(onClickPin);

            // ⚙ 로그 설정 열기 (우)
            var setBtn = makeSmallButton(tbRt, "Btn_Settings", 62f, GameLogUI.L("TEXT_LOG_TAB_SETTINGS"), out _);
            RectTransform setRt = setBtn.transform as RectTransform;
            setRt.anchorMin = setRt.anchorMax = new Vector2(1f, 0.5f);
            setRt.pivot = new Vector2(1f, 0.5f);
            setRt.anchoredPosition = new Vector2(-5f, 0f);
            setBtn.onClick.AddListener(onClickSettings);

            // [줄 수 N ▾] (⚙ 왼쪽)
            var linesBtn = makeSmallButton(tbRt, "Btn_Lines", 70f, linesLabel(getLineCount()), out _linesText);
            RectTransform linesRt = linesBtn.transform as RectTransform;
            linesRt.anchorMin = linesRt.anchorMax = new Vector2(1f, 0.5f);
            linesRt.pivot = new Vector2(1f, 0.5f);
            // -(5 + 62 + 5) = -72 puts the button's right edge 5 units left of the 62-wide
            // settings button, which has its own 5-unit margin.
            linesRt.anchoredPosition = new Vector2(-(5f + 62f + 5f), 0f);
            linesBtn.onClick.AddListener(toggleDropdown);

            // The title bar starts hidden, and pointer enter is the only thing that shows it.
            _titleBar.SetActive(false);
        }

        // 줄 수 드롭다운: 1줄~20줄 (2열 그리드)
        private void buildDropdown()
        {
            Transform existing = _root.Find("Dropdown");
            if (existing != null)
            {
                _dropdown = existing.gameObject;
                // An adopted dropdown keeps its layout. makeSmallButton clears each item's old
                // listeners before a new one is attached.
                for (int n = 1; n <= MAX_LINES; n++)
                {
                    // A for-loop variable is one variable shared by all iterations. Without this
                    // copy every lambda would see the final value, 21.
                    int captured = n; // 클로저 캡처용 로컬 카피

                    makeSmallButton((RectTransform)existing, "Item_" + n, 70f, linesLabel(n), out _)
                        .onClick.AddListener(() => setLineCount(captured));
                }
                _dropdown.SetActive(false);
                return;
            }

            _dropdown = new GameObject("Dropdown", typeof(RectTransform), typeof(Image), typeof(GridLayoutGroup), typeof(LayoutElement));
            RectTransform dropRt = _dropdown.GetComponent<RectTransform>();
            dropRt.SetParent(_root, false);
            // 부모 레이아웃 간섭 방지 — 상단 바 우측에 오버레이
            _dropdown.GetComponent<LayoutElement>().ignoreLayout = true;
            dropRt.anchorMin = dropRt.anchorMax = new Vector2(1f, 1f);
            dropRt.pivot = new Vector2(1f, 1f);
            // -36 puts the dropdown just below the 34-high title bar, and -66 keeps it clear of
            // the settings button at the right.
            dropRt.anchoredPosition = new Vector2(-66f, -36f);
            dropRt.sizeDelta = new Vector2(150f, 272f);
            _dropdown.GetComponent<Image>().color = new Color(0.1f, 0.1f, 0.13f, 0.98f);

            GridLayoutGroup grid = _dropdown.GetComponent<GridLayoutGroup>();
            grid.cellSize = new Vector2(70f, 25f);
            grid.spacing = new Vector2(2f, 2f);
            grid.padding = new RectOffset(3, 3, 3, 3);
            grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            // Twenty items in two fixed columns give ten rows of 25-unit cells.
            grid.constraintCount = 2; // 20줄 → 2열

            for (int n = 1; n <= MAX_LINES; n++)
            {
                int captured = n; // 클로저 캡처용 로컬 카피

                makeSmallButton(dropRt, "Item_" + n, 70f, linesLabel(n), out _)
                    .onClick.AddListener(() => setLineCount(captured));
            }

            _dropdown.SetActive(false);
        }

        private void toggleDropdown()
        {
            if (_dropdown == null)
            {
                return;
            }
            bool open = !_dropdown.activeSelf;
            if (open)
            {
                refreshDropdownVisuals();
                // Moving it to last sibling makes the dropdown draw after, and so over, the title
                // bar and rows.
                _dropdown.transform.SetAsLastSibling(); // 로그 바 자식 중 가장 위
            }
            _dropdown.SetActive(open);
            playSfx();
        }

        private void closeDropdown()
        {
            if (_dropdown != null)
            {
                _dropdown.SetActive(false);
            }
        }

        private void refreshDropdownVisuals()
        {
            int cur = getLineCount();
            // Inactive labels are included. Only labels whose direct parent is named "Item_<n>"
            // are treated as dropdown entries.
            TextMeshProUGUI[] labels = _dropdown.GetComponentsInChildren<TextMeshProUGUI>(true);
            for (int i = 0; i < labels.Length; i++)
            {
                Transform item = labels[i].transform.parent;
                if (item == null || !item.name.StartsWith("Item_"))
                {
                    continue;
                }
                int n;
                // A name that does not parse leaves n at 0. The current count is always at least
                // 1, so such a label is never highlighted.
                int.TryParse(item.name.Substring("Item_".Length), out n);
                labels[i].color = n == cur ? new Color(1f, 0.85f, 0.3f, 1f) : Color.white;
            }
        }

        // 📌 고정 토글 → LogBarPinned 갱신 (SetPinned가 저장·시각·모드 전환까지 처리)
        private void onClickPin()
        {
            SetPinned(!isPinned());
            playSfx();
        }

        // 고정 여부 단일 진입점 — LogPopup의 체크박스도 이 값을 공유
        public static void SetPinned(bool pinned)
        {
            // Without DataGame there is nowhere to store the flag, so the call is ignored.
            if (SingletonObject<DataGame>.Instance == null)
            {
                return;
            }
            ClientStoredData store = SingletonObject<DataGame>.Instance.clientStoredData;
            // Setting the current value again returns before saving, so repeated calls from the
            // popup checkbox cost nothing.
            if (store.LogBarPinned == pinned)
            {
                return;
            }
            store.LogBarPinned = pinned;
            SingletonObject<DataGame>.Instance.SaveClientStoredData();
            // The search includes inactive objects and does not use _instance, so a bar that
            // exists in the scene is updated even if _instance is null.
            BattleLogBar bar = UnityEngine.Object.FindFirstObjectByType<BattleLogBar>(FindObjectsInactive.Include);
            if (bar != null)
            {
                bar.applyPinChanged();
            }
        }

        private void applyPinChanged()
        {
            // Pinning turns the strip into the newest permanent rows. Unpinning keeps the current
            // rows and gives each the toast lifetime.
            if (isPinned())
            {
                rebuildRows(); // 고정 → 최근 N줄 영구 유지
            }
            else
            {
                // 고정 해제 → 남은 줄들 잠깐 표시 후 사라짐
                for (int i = 0; i < _rows.Count; i++)
                {
                    _rows[i].Life = TOAST_LIFE;
                }
            }
            refreshTitleVisuals();
        }

        private void onClickSettings()
        {
            LogPopup.Open();
            playSfx();
        }

        // 줄 수 변경 — 저장 후 영역/행 갱신, 드롭다운 닫기
        private void setLineCount(int n)
        {
            // The value is clamped before saving, so the stored count is always 1–20 after this.
            // DataGame is assumed to exist here.
            SingletonObject<DataGame>.Instance.clientStoredData.LogBarLineCount = Mathf.Clamp(n, 1, MAX_LINES);
            SingletonObject<DataGame>.Instance.SaveClientStoredData();
            if (_linesText != null)
            {
                _linesText.text = linesLabel(getLineCount());
            }
            // The area height must change before rows are rebuilt or pruned, because relayoutRows
            // positions rows by the new slot count.
            applyRowsAreaHeight();
            if (isPinned())
            {
                rebuildRows(); // 고정 모드 → 늘어난/줄어든 만큼 표시
            }
            else
            {
                // When the count grows in toast mode nothing is added; the new slots fill only
                // from later log events.
                pruneRows();   // 토스트 모드 → 초과분만 제거
            }
            closeDropdown();
            playSfx();
        }

        // 상단 바의 현재 상태 반영 (📌 켜짐/꺼짐 색 + 줄 수 표기)
        private void refreshTitleVisuals()
        {
            bool pinned = isPinned();
            if (_pinBg != null)
            {
                // The amber background and gold label mark pinned mode. The grey matches the
                // default colour given to new small buttons.
                _pinBg.color = pinned ? new Color(0.45f, 0.3f, 0.1f, 1f) : new Color(0.22f, 0.22f, 0.28f, 1f);
            }
            if (_pinText != null)
            {
                _pinText.color = pinned ? new Color(1f, 0.85f, 0.3f, 1f) : Color.white;
            }
            if (_linesText != null)
            {
                _linesText.text = linesLabel(getLineCount());
            }
        }

        // ── GameLog.OnLogAdded 처리 ──

        private void onLogAdded(GameLogEntry e)
        {
            // Category filtering applies both here and in rebuildRows, so filtered categories
            // never reach the strip by either path.
            if (!GameLog.IsEnabled(e.Category))
            {
                return; // 필터된 항목은 로그 바에도 안 띄움
            }
            // 쌓이는 중(고정 모드 or 호버 중)에는 시간 토스트 금지
            addRow(e, isPinned() || _hoverHistory ? -1f : TOAST_LIFE, true);
            // Pruning removes from the tail, so a new log pushes the oldest row out once the count
            // is reached.
            pruneRows();
            reposition();
        }

        private void onLogCleared()
        {
            clearRows();
        }

        // 필터 변화 → 행 재구성
        public static void NotifyFilterChanged()
        {
            if (_instance == null)
            {
                return;
            }
            // Pinned mode rebuilds from Entries, so rows that were filtered out are replaced by
            // older visible entries. Toast mode only removes rows and leaves the gaps.
            if (_instance.isPinned())
            {
                _instance.rebuildRows();
            }
            else
            {
                // 토스트 모드 — 필터에서 빠진 줄만 즉시 제거
                for (int i = _instance._rows.Count - 1; i >= 0; i--)
                {
                    if (!GameLog.IsEnabled(_instance._rows[i].Category))
                    {
                        if (_instance._rows[i].Go != null) UnityEngine.Object.Destroy(_instance._rows[i].Go);
                        _instance._rows.RemoveAt(i);
                    }
                }
                _instance.relayoutRows();
            }
        }

        // 표시 조건 충족하는 최근 로그 줄 수로 재구성 (줄 수 또는 고정 상태가 바뀔 때)
        private void rebuildRows()
        {
            // Every current row is destroyed first. Toast lifetimes are lost and each rebuilt row
            // is permanent.
            clearRows();
            var entries = GameLog.Entries;
            int cap = getLineCount();
            // The loop walks Entries from its end and stops at the line count. An empty log, or
            // one with every category filtered out, leaves the strip empty.
            for (int i = entries.Count - 1; i >= 0 && _rows.Count < cap; i--)
            {
                if (!GameLog.IsEnabled(entries[i].Category))
                {
                    continue;
                }
                addRow(entries[i], /*life*/ -1f, /*insertTop*/ false); // 영구, 시간순으로 쌓기(최신이 아래)
            }
            reposition();
        }

        private void clearRows()
        {
            for (int i = 0; i < _rows.Count; i++)
            {
                if (_rows[i].Go != null) UnityEngine.Object.Destroy(_rows[i].Go);
            }
            _rows.Clear();
        }

        private void addRow(GameLogEntry e, float life, bool insertTop)
        {
            var go = new GameObject("Row", typeof(RectTransform), typeof(Image), typeof(CanvasGroup));
            RectTransform rt = go.GetComponent<RectTransform>();
            // The row is parented to the rows area with a top anchor and pivot, so relayoutRows'
            // negative y offsets count down from the area's top edge.
            rt.SetParent(_rowsArea, false);
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.sizeDelta = new Vector2(0f, ROW_H);

            Image bg = go.GetComponent<Image>();
            bg.color = new Color(0f, 0f, 0f, 0.78f); // 문구 가독용 반투명 배경
            // Rows receive raycasts so that pointing at a log line counts as hovering the bar.
            bg.raycastTarget = true; // 로그 줄 호버 감지

            var text = makeText(rt, "Text", 18f, GameLogUI.ColorFor(e));
            RectTransform trt = text.rectTransform;
            trt.anchorMin = Vector2.zero;
            trt.anchorMax = Vector2.one;
            trt.offsetMin = new Vector2(12f, 0f);
            trt.offsetMax = new Vector2(-12f, 0f);
            text.alignment = TextAlignmentOptions.Center;
            text.enableWordWrapping = false;
            // Auto-sizing lets a long message shrink from 18 to 13 before the ellipsis cuts it,
            // and word wrapping is off so it stays on one line.
            text.enableAutoSizing = true;
            text.fontSizeMin = 13f;
            text.fontSizeMax = 18f;
            text.overflowMode = TextOverflowModes.Ellipsis;
            // 타임스탬프 표시 설정 연동
            string stamp = "";
            // The timestamp setting is read when each row is built, so turning it on only affects
            // rows created after that.
            if (SingletonObject<DataGame>.Instance != null)
            {
                ClientStoredData store = SingletonObject<DataGame>.Instance.clientStoredData;
                if (store.LogShowTimestamp)
                {
                    // The prefix looks like "[14:05:09] " in 24-hour time.
                    stamp = "[" + e.Time.ToString("HH:mm:ss") + "] ";
                }
            }
            text.text = stamp + e.Message;

            var row = new Row
            {
                Go = go,
                Rt = rt,
                Cg = go.GetComponent<CanvasGroup>(),
                Category = e.Category,
                Life = life
            };
            if (insertTop)
            {
                _rows.Insert(0, row);
            }
            else
            {
                _rows.Add(row);
            }

            // Every insert relays out all rows, because an insert at index 0 moves each existing
            // row up one slot.
            relayoutRows();
        }

        // 표시 한도(줄 수)를 넘는 오래된 줄 제거 — 최신(앞쪽) N개만 유지
        private void pruneRows()
        {
            // For example, with a cap of 3 and 5 rows, indices 4 and 3 (the two oldest) are
            // destroyed.
            int cap = getLineCount();
            while (_rows.Count > cap)
            {
                Row last = _rows[_rows.Count - 1];
                if (last.Go != null) UnityEngine.Object.Destroy(last.Go);
                _rows.RemoveAt(_rows.Count - 1);
            }
            relayoutRows();
        }

        // ── 위치/폭 — 보스 배너(RawImage) 위에 배치, 배너와 폭 동기화 ──

        private void reposition()
        {
            // The bar is placed in its parent's local space, so it has to be parented to a
            // RectTransform, normally the main canvas.
            RectTransform canvas = transform.parent as RectTransform;
            if (canvas == null || _root == null)
            {
                return;
            }

            // Only a direct sibling named "RawImage" is treated as the banner. Without one the
            // fallback position below is used.
            RectTransform rawRt = transform.parent.Find("RawImage") as RectTransform; // 보스 배너
            if (rawRt != null)
            {
                var corners = new Vector3[4];
                // GetWorldCorners returns bottom-left, top-left, top-right, bottom-right, so
                // indices 1 and 2 are the banner's top edge.
                rawRt.GetWorldCorners(corners);
                Vector3 bl = canvas.InverseTransformPoint(corners[1]); // 좌상단
                Vector3 tr = canvas.InverseTransformPoint(corners[2]); // 우상단
                // x is the midpoint of the top edge, and with the bottom pivot the bar's bottom
                // sits 52 units above the higher top corner.
                _root.anchoredPosition = new Vector2((bl.x + tr.x) * 0.5f, Mathf.Max(bl.y, tr.y) + GAP_ABOVE_BAND);
                // The width follows the banner within 300–1400. A banner 1600 wide gives 1400, and
                // one 200 wide gives 300.
                float w = Mathf.Clamp(Mathf.Abs(tr.x - bl.x), 300f, 1400f);
                _root.sizeDelta = new Vector2(w, _root.sizeDelta.y);
                return;
            }

            // When there is no banner, the bar sits 180 units above the canvas center at the fixed
            // fallback width.
            _root.anchoredPosition = new Vector2(0f, 180f);
            _root.sizeDelta = new Vector2(FALLBACK_WIDTH, _root.sizeDelta.y);
        }

        // ── 화면 가림 판정 — MainPopupLayout 자식 중
        //    PopupBase를 가진 활성 자식 = 화면을 덮는 팝업만 집계 ──

        private bool isMainPopupOpen()
        {
            // Unity 객체 — 명시 null 검사
            if (_mainPopupLayout == null)
            {
                // Resources.FindObjectsOfTypeAll also returns inactive objects and assets. The
                // scene check keeps only scene objects, and the result is cached after the first
                // hit.
                Transform[] all = Resources.FindObjectsOfTypeAll<Transform>();
                for (int i = 0; i < all.Length; i++)
                {
                    if (all[i].name == "MainPopupLayout" && all[i].gameObject.scene.IsValid())
                    {
                        _mainPopupLayout = all[i];
                        break;
                    }
                }
                // If the layout is never found, the search runs again every frame and nothing is
                // reported as open.
                if (_mainPopupLayout == null)
                {
                    return false;
                }
            }
            // Only direct children are checked. An active child carrying PopupBase counts as
            // covering the screen; other children are ignored.
            for (int i = 0; i < _mainPopupLayout.childCount; i++)
            {
                Transform child = _mainPopupLayout.GetChild(i);
                if (child.gameObject.activeSelf && child.GetComponent<PopupBase>() != null)
                {
                    return true;
                }
            }
            return false;
        }

        // ── 헬퍼 ──

        private bool isPinned()
        {
            // A missing DataGame counts as unpinned, so rows then expire as toasts.
            return SingletonObject<DataGame>.Instance != null && SingletonObject<DataGame>.Instance.clientStoredData.LogBarPinned;
        }

        // 줄 수 (1~20, 하드 상한 = 20)
        private int getLineCount()
        {
            int n = SingletonObject<DataGame>.Instance != null
                ? SingletonObject<DataGame>.Instance.clientStoredData.LogBarLineCount
                : 0;
            // A stored 0 or negative value, or no DataGame, gives 1. A value above 20 gives 20.
            return n >= 1 ? Mathf.Clamp(n, 1, MAX_LINES) : DEFAULT_LINES;
        }

        private string linesLabel(int n)
        {
            // The count is passed as an argument to the localized "TEXT_LOG_LINES_VALUE" text.
            // Without DataText only the number is shown.
            return SingletonObject<DataText>.Instance != null
                ? SingletonObject<DataText>.Instance.GetTextValue("TEXT_LOG_LINES_VALUE", n.ToString())
                : n.ToString();
        }

        private TextMeshProUGUI makeText(Transform parent, string name, float size, Color col)
        {
            // An existing child text is returned as it is, with its own size and colour. Only a
            // missing font is filled in.
            Transform existing = parent.Find(name);
            if (existing != null)
            {
                TextMeshProUGUI ex = existing.GetComponent<TextMeshProUGUI>();
                if (ex != null)
                {
                    if (_font != null && ex.font == null)
                    {
                        ex.font = _font; // 폰트 누락 시 보충
                    }
                    return ex;
                }
            }

            var go = new GameObject(name, typeof(RectTransform));
            go.GetComponent<RectTransform>().SetParent(parent, false);
            TextMeshProUGUI text = go.AddComponent<TextMeshProUGUI>();
            if (_font != null)
            {
                text.font = _font;
            }
            text.fontSize = size;
            text.color = col;
            // Labels do not block raycasts, so clicks and hover fall through to the button or row
            // image beneath.
            text.raycastTarget = false;
            return text;
        }

        // 상단 바/드롭다운 항목용 소형 버튼 (라벨 포함). txt로 라벨 참조 반환
        // 기존 오브젝트 재사용 시: 리스너 전부 제거 후 호출자가 새 리스너 추가 (stale 참조 방지 규약)
        private Button makeSmallButton(Transform parent, string name, float w, string label, out TextMeshProUGUI txt)
        {
            Transform existing = parent.Find(name);
            if (existing != null)
            {
                Button ex = existing.GetComponent<Button>();
                if (ex != null)
                {
                    // Removing listeners here is what lets build run again on a reused hierarchy
                    // without stacking duplicate click handlers. Callers must add their listener
                    // after this returns.
                    ex.onClick.RemoveAllListeners();
                    // The requested width is ignored for reused buttons, and txt is null if the
                    // reused button has no label.
                    txt = existing.GetComponentInChildren<TextMeshProUGUI>(true);
                    if (txt != null)
                    {
                        txt.text = label;
                    }
                    return ex;
                }
            }

            var go = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button));
            RectTransform rt = go.GetComponent<RectTransform>();
            rt.SetParent(parent, false);
            rt.sizeDelta = new Vector2(w, 26f);
            go.GetComponent<Image>().color = new Color(0.22f, 0.22f, 0.28f, 1f);

            txt = makeText(rt, "Text", 14f, Color.white);
            RectTransform trt = txt.rectTransform;
            trt.anchorMin = Vector2.zero;
            trt.anchorMax = Vector2.one;
            trt.offsetMin = Vector2.zero;
            trt.offsetMax = Vector2.zero;
            txt.alignment = TextAlignmentOptions.Center;
            txt.text = label;

            return go.GetComponent<Button>();
        }

        private void playSfx()
        {
            // Button sounds are skipped when no SoundManager exists, and the click still takes
            // effect.
            if (SingletonObject<SoundManager>.Instance != null)
            {
                SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON");
            }
        }
    }
}
