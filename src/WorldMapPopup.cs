/*
 * Drives the world map popup. It finds the four act stage groups, their stage markers, the tabs,
 * the exit button and the difficulty dropdown by child names, once, and wires them. Progress is
 * read from fixed slots of DataGame.Instance.clientStoredData.ReservedIntValues. The difficulty
 * being browsed is kept apart from the saved selection until a stage is entered. Hovering a marker
 * fills an info bubble and places it above the marker, kept inside the screen; clicking one checks
 * unlock and entry item, then saves stage and difficulty and starts battle. LateUpdate polls saved
 * progress for outside changes and copies an animated hero sprite into a UI Image over the current
 * marker.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using TMPro;
using GameStruct;

namespace TordeTec
{
    /// <summary>
    /// 월드맵 팝업 (WorldMapPopup):
    /// 4개 막(1~4막), 40 스테이지, 막마다 10 마커.
    /// 막 탭 / WorldMap 배경 / WorldMap_Marker_N / InfoPopup / Button_Exit / 난이도 드롭다운을
    /// 이름 규칙으로 찾아 연결한다.
    /// 저장 슬롯: [0]=현재 스테이지, [1]=선택 난이도, [5]=최고 난이도의 최고 도달 스테이지, [6]=최고 해방 난이도
    /// </summary>
    public class WorldMapPopup : MonoBehaviour
    {
        /// <summary>
        /// Indices into ReservedIntValues. The progress getters and EnsureProgressDefaults further
        /// down read slots 5 and 6 by literal index, so moving a slot means changing both places.
        /// </summary>
        private const int STAGE_SLOT = 0;
        private const int DIFFICULTY_SLOT = 1;
        private const int MAX_STAGE_SLOT = 5;
        private const int MAX_DIFF_SLOT = 6;

        [HeaderAttribute("자동 구성 (이름 규칙으로 막/마커 탐색)")]
        [SerializeField] private Transform worldMap;            // 비우면 "WorldMap" 자식
        /// <summary>
        /// Formatted with the 1-based act number in Build, so act 1 is looked up as the direct
        /// child "1_Stages" of the map.
        /// </summary>
        [SerializeField] private string stagesNameFormat = "{0}_Stages";
        /// <summary>
        /// Formatted with the 1-based position inside an act, 1 to 10, and looked up as a direct
        /// child of that act's stages object.
        /// </summary>
        [SerializeField] private string markerNameFormat = "WorldMap_Marker_{0}";
        [SerializeField] private string lockChildName = "Locked";
        [SerializeField] private string currentChildName = "Current";
        [SerializeField] private string bossChildName = "Boss";
        /// <summary>
        /// Entry i names difficulty i+1 in DifficultyName; an index past the array falls back to
        /// the plain number.
        /// </summary>
        [SerializeField] private string[] difficultyAliases = new string[5] { "TEXT_DIFFICULTY_NORMAL", "TEXT_DIFFICULTY_HARD", "TEXT_DIFFICULTY_NIGHTMARE", "TEXT_DIFFICULTY_HELL", "TEXT_DIFFICULTY_INFERNO" };

        /// <summary>
        /// Index is act-1. WireButtons replaces an array shorter than 4 and fills only null entries
        /// from each tab's "Selected" child, so serialized entries win.
        /// </summary>
        [SerializeField] private GameObject[] actTabSelected;    // Button_N/Selected 오브젝트들
        [SerializeField] private string exitButtonName = "Button_Exit";
        [SerializeField] private string menuFrameName = "MenuFrame";
        [SerializeField] private string tabButtonNameFormat = "Button_{0}";
        [SerializeField] private string tabSelectedChildName = "Selected";

        [HeaderAttribute("막별 월드맵 배경 (탭 전환 시 교체)")]
        [SerializeField] private Image worldMapBackground;
        [SerializeField] private Sprite[] actBackgrounds;

        [HeaderAttribute("난이도 드롭다운 (TMP_Dropdown)")]
        [SerializeField] private TMP_Dropdown difficultyDropdown;

        [HeaderAttribute("버튼 자동 연결 (serialized 비우면 이름으로 탐색)")]
        [SerializeField] private Button exitButton;             // Button_Exit — 팝업 닫기
        [SerializeField] private Button sweepButton;            // 액트 보스 휩쓸기 팝업 버튼
        [SerializeField] private Button resistanceGuideButton;
        [SerializeField] private WorldMapResistanceGuide resistanceGuide;
        [SerializeField] private TextMeshProUGUI resistanceGuideButtonLabel;
        [SerializeField] private ActBossSweepPopup sweepPopup;
        [SerializeField] private TextMeshProUGUI sweepButtonLabel;
        [SerializeField] private Button stageAdviceButton;
        [SerializeField] private TextMeshProUGUI stageAdviceButtonLabel;
        [SerializeField] private StageAdvicePopup stageAdvicePopup;

        [HeaderAttribute("호버 지역 정보 팝업 (마커 바로 위에 표시)")]
        [SerializeField] private GameObject infoPopup;
        [SerializeField] private TextMeshProUGUI infoTitle;
        [SerializeField] private TextMeshProUGUI infoType;        // 지역 종류 (보스/일반, 다국어)
        [SerializeField] private TextMeshProUGUI infoLevel;       // 지역 레벨
        [SerializeField] private TextMeshProUGUI infoCounter;     // 권장 카운터 속성
        [SerializeField] private RectTransform infoRect;          // 팝업 본체 (비우면 infoPopup)

        [HeaderAttribute("액트 보스 입장 아이템 (StageInfo 우측, X-10에서만 표시)")]
        [SerializeField] private GameObject entryItemRoot;        // EntryItem
        [SerializeField] private Image entryItemIcon;             // EntryItemIcon
        [SerializeField] private TextMeshProUGUI entryItemCount;  // EntryItemCount

        [HeaderAttribute("스테이지 입장 시 월드 팝업 닫기 (선택)")]
        [SerializeField] private BattlePopupLayoutController layout;
        [SerializeField] private GameObject popupRoot;            // 비우면 자신

        /// <summary>
        /// Length 4 after a successful Build; an entry stays null when that act's stages child is
        /// missing, and SelectAct skips null entries.
        /// </summary>
        private GameObject[] _actRoots;                          // 1~4막 각각의 N_Stages
        /// <summary>
        /// One array per act holding only the markers that were found, in search order; an act
        /// without a stages child gets an empty array.
        /// </summary>
        private WorldMapMarker[][] _actMarkers;                  // 막별 마커(빌드 시 1회 검색)
        /// <summary>
        /// Set even when no map is found, so Build never retries; _actRoots then stays null and
        /// SelectAct returns early.
        /// </summary>
        private bool _built;
        private Canvas _infoCanvas;
        private RectTransform _infoCanvasRect;
        /// <summary>
        /// 1-based difficulty the player is browsing. It starts from the saved selection on every
        /// enable and is written to the save only in EnterStage.
        /// </summary>
        private int _browseDifficulty;
        /// <summary>
        /// Replaced in Awake by the type label's serialized color, so non-boss stages restore
        /// whatever the prefab set.
        /// </summary>
        private Color _normalTypeColor = Color.white;
        [SerializeField] private Color bossTypeColor = new Color(1f, 0.25f, 0.25f);
        [SerializeField] private float infoGap = 8f;              // 말풍선 끝 ~ 꼬리 끝(스테이지 상단) 간격
        [SerializeField] private float infoScreenPadding = 8f;    // 화면 가장자리 여백
        [SerializeField] private Color entryItemEnoughColor = Color.white;
        [SerializeField] private Color entryItemLackColor = new Color(1f, 0.3f, 0.3f);

        // 진행/난이도 표시 캐시: 변경 감지 시에만 마커 갱신
        private int _shownStage;
        /// <summary>
        /// These four snapshots are taken at the start of RefreshMarkers and compared every
        /// LateUpdate by RefreshProgressIfChanged; a difference triggers a refresh.
        /// </summary>
        private int _shownDifficulty;
        private int _shownMaxStage;
        private int _shownMaxDifficulty;

        // 현재 스테이지 마커 위 히어로 미리보기
        private GameObject _previewModel;
        /// <summary>
        /// _previewImage is created at runtime and reparented to the current act; _previewSource is
        /// the SpriteRenderer whose sprite LateUpdate copies into it; _previewAnchorPos is the
        /// marker's local position.
        /// </summary>
        private Image _previewImage;
        private SpriteRenderer _previewSource;
        private Vector2 _previewAnchorPos;
        /// <summary>
        /// Addressables key loaded by BuildStagePreviewModelCo.
        /// </summary>
        private const string HERO_ADDR = "Hero/Swordman";
        /// <summary>
        /// Multiplies the sprite's pixel size to get the preview's UI size in LateUpdate.
        /// </summary>
        private const float PREVIEW_PIXEL_SCALE = 0.75f;
        private const float PREVIEW_ANCHOR_LIFT = 120f;
        private const float PREVIEW_ANCHOR_SHIFT_X = 16f;

        /// <summary>
        /// Awake runs once per object, so these listeners are added exactly once. The color is read
        /// before Build so the normal color is captured. Each button first hides the info bubble so
        /// it cannot overlap the opened popup.
        /// </summary>
        private void Awake()
        {
            if (null != infoType)
            {
                _normalTypeColor = infoType.color;
            }
            Build();
            if (null != resistanceGuideButton)
            {
                resistanceGuideButton.onClick.AddListener(delegate
                {
                    HideInfo();
                    if (null != resistanceGuide)
                    {
                        resistanceGuide.Show(_browseDifficulty);
                    }
                });
            }
            if (null != sweepButton)
            {
                sweepButton.onClick.AddListener(delegate
                {
                    HideInfo();
                    if (null != sweepPopup)
                    {
                        // The sweep popup gets the browsed difficulty and the open act, not the
                        // saved ones.
                        sweepPopup.Show(_browseDifficulty, _currentAct);
                    }
                });
            }
            if (null != stageAdviceButton)
            {
                stageAdviceButton.onClick.AddListener(delegate
                {
                    HideInfo();
                    if (null != stageAdvicePopup)
                    {
                        stageAdvicePopup.Show();
                    }
                });
            }
        }

        /// <summary>
        /// Order matters: EnsureProgressDefaults must normalize the slots before SelectedDifficulty
        /// reads them, and _browseDifficulty must be set before RefreshDifficultyDropdown and
        /// SelectAct use it.
        /// </summary>
        private void OnEnable()
        {
            Build();
            EnsureProgressDefaults();
            _browseDifficulty = SelectedDifficulty();
            if (null != resistanceGuideButtonLabel)
            {
                resistanceGuideButtonLabel.text = DataText.Instance.GetText("TEXT_WORLDMAP_RESIST_GUIDE_TITLE");
            }
            if (null != sweepButtonLabel)
            {
                sweepButtonLabel.text = DataText.Instance.GetText("TEXT_ACT_BOSS_SWEEP_TITLE");
            }
            if (null != stageAdviceButtonLabel)
            {
                // The font is assigned before the text so the localized string renders with the
                // resolved font.
                stageAdviceButtonLabel.font = GameLogUI.ResolveFont();
                stageAdviceButtonLabel.text = DataText.Instance.GetText("TEXT_AI_ADVICE_BUTTON");
            }
            RefreshActTabLabels();
            RefreshDifficultyDropdown();
            // The act to open is what LeagueStage.GetMap returns for the clamped current stage;
            // SelectAct clamps it again to 1..4.
            int defaultAct = LeagueStage.GetMap(CurrentStage());
            SelectAct(defaultAct); // 현재 스테이지가 있는 막부터 열기
            UISoundFeedback.NotifyPopupOpened(transform);
        }

        /// <summary>
        /// Labels the tabs "Button_1".."Button_4" that are direct children of the first MenuFrame
        /// found; each gets its first TMP text, inactive ones included, formatted with its act
        /// number. Missing buttons are skipped.
        /// </summary>
        private void RefreshActTabLabels()
        {
            if (null == DataText.Instance)
            {
                return;
            }
            Transform menu = FindDeep(transform, menuFrameName);
            if (null == menu)
            {
                return;
            }
            for (int act = 1; act <= 4; act++)
            {
                Transform btn = menu.Find(string.Format(tabButtonNameFormat, act));
                if (null == btn)
                {
                    continue;
                }
                TextMeshProUGUI label = btn.GetComponentInChildren<TextMeshProUGUI>(true);
                if (null != label)
                {
                    label.text = DataText.Instance.GetTextValue("TEXT_WORLDMAP_ACT_TAB", new object[] { act });
                }
            }
        }

        // ---- 구조 빌드(막 스테이지 / 마커 / 버튼) ----
        private void Build()
        {
            // Build is idempotent; SelectAct calls it too, so it runs even if SelectAct is reached
            // before OnEnable.
            if (_built)
            {
                return;
            }
            // A serialized worldMap wins; otherwise the first descendant named "WorldMap" is used,
            // searching inactive objects as well.
            Transform map = null != worldMap ? worldMap : FindDeep(transform, "WorldMap");
            if (null == map)
            {
                _built = true;
                return;
            }
            // Falls back to an Image on the map object itself as the background that
            // ApplyActBackground swaps.
            if (null == worldMapBackground)
            {
                worldMapBackground = map.GetComponent<Image>();
            }
            // Fixed layout: act a+1 (a = 0..3) with marker positions 1..10, giving the 40 stages.
            int acts = 4;
            int stagesPerAct = 10;
            _actRoots = new GameObject[acts];
            _actMarkers = new WorldMapMarker[acts][];
            for (int a = 0; a < acts; a++)
            {
                Transform stagesT = map.Find(string.Format(stagesNameFormat, a + 1));
                if (null == stagesT)
                {
                    _actMarkers[a] = new WorldMapMarker[0];
                    continue;
                }
                _actRoots[a] = stagesT.gameObject;
                List<WorldMapMarker> markers = new List<WorldMapMarker>(stagesPerAct);
                // A missing marker is skipped, so an act's array can hold fewer than 10 entries
                // and a marker's array index need not match its position.
                for (int i = 1; i <= stagesPerAct; i++)
                {
                    Transform markerT = stagesT.Find(string.Format(markerNameFormat, i));
                    if (null == markerT)
                    {
                        continue; // 마커 없음
                    }
                    // Markers without a WorldMapMarker get one added, so a plain UI object can
                    // serve as a marker.
                    WorldMapMarker marker = markerT.GetComponent<WorldMapMarker>();
                    if (null == marker)
                    {
                        marker = markerT.gameObject.AddComponent<WorldMapMarker>();
                    }
                    // Hover and click need a raycast target; an existing Graphic is switched on,
                    // otherwise a fully transparent Image is added as the hit area.
                    Graphic g = markerT.GetComponent<Graphic>();
                    if (null != g)
                    {
                        g.raycastTarget = true;
                    }
                    else
                    {
                        Graphic marker_hit = markerT.gameObject.AddComponent<Image>();
                        marker_hit.color = new Color(1f, 1f, 1f, 0f); // 투명 히트영역
                        marker_hit.raycastTarget = true;
                    }
                    GameObject lockedG = FindChildGO(markerT, lockChildName);
                    GameObject currentG = FindChildGO(markerT, currentChildName);
                    GameObject bossG = FindChildGO(markerT, bossChildName);
                    // Bind gets the popup, act number, position and the optional
                    // Locked/Current/Boss children, any of which may be null. RefreshMarkers and
                    // click handling later read the marker's GlobalStage.
                    marker.Bind(this, a + 1, i, lockedG, currentG, bossG);
                    markers.Add(marker);
                }
                _actMarkers[a] = markers.ToArray();
            }

            // Runs only on the pass that found the map, so listeners are never added twice; when
            // no map was found, exit, tabs and dropdown stay unwired.
            WireButtons();
            _built = true;
        }

        // ---- 버튼 자동 연결 ----
        private void WireButtons()
        {
            // 닫기 버튼: serialized 우선, 없으면 이름으로 탐색
            if (null == exitButton)
            {
                // Searches all descendants, inactive ones included; the first object with the exit
                // name is used even if it has no Button.
                Transform xT = FindDeep(transform, exitButtonName);
                if (null != xT)
                {
                    exitButton = xT.GetComponent<Button>();
                }
            }
            if (null != exitButton)
            {
                exitButton.onClick.AddListener(Close);
            }
            Transform menuFrame = FindDeep(transform, menuFrameName);
            if (null != menuFrame)
            {
                // Replaces a missing or short array with four empty slots, dropping any serialized
                // entries that were in a short array.
                if (null == actTabSelected || actTabSelected.Length < 4)
                {
                    actTabSelected = new GameObject[4];
                }
                for (int act = 1; act <= 4; act++)
                {
                    Transform tab = menuFrame.Find(string.Format(tabButtonNameFormat, act));
                    if (null == tab)
                    {
                        continue;
                    }
                    Button tabButton = tab.GetComponent<Button>();
                    if (null != tabButton)
                    {
                        // Copies the loop variable so each tab's closure captures its own act
                        // number instead of the value left after the loop.
                        int act_ = act;
                        tabButton.onClick.AddListener(delegate { SelectAct(act_); });
                    }
                    if (null == actTabSelected[act - 1])
                    {
                        Transform sel = tab.Find(tabSelectedChildName);
                        if (null != sel)
                        {
                            actTabSelected[act - 1] = sel.gameObject;
                        }
                    }
                }
            }
            // 난이도 드롭다운 연결
            if (null == difficultyDropdown)
            {
                // Without a serialized dropdown, the first TMP_Dropdown among the descendants is
                // used, inactive ones included.
                difficultyDropdown = GetComponentInChildren<TMP_Dropdown>(true);
            }
            if (null != difficultyDropdown)
            {
                difficultyDropdown.onValueChanged.AddListener(OnDifficultyChanged);
            }
        }

        /// <summary>
        /// Closes through the layout controller if set, else hides popupRoot, else hides this
        /// object; only one path runs.
        /// </summary>
        public void Close()
        {
            if (null != layout)
            {
                layout.CloseWorld();
            }
            else if (null != popupRoot)
            {
                popupRoot.SetActive(false);
            }
            else
            {
                gameObject.SetActive(false);
            }
        }

        // ---- 막 탭 선택 ----
        public void SelectAct(int act)
        {
            // Clamps the act, e.g. 7 becomes 4 and 0 becomes 1, then shows only that act's stages
            // and selected tab highlight.
            Build();
            if (null == _actRoots || _actRoots.Length == 0)
            {
                return;
            }
            _currentAct = Mathf.Clamp(act, 1, _actRoots.Length);
            for (int a = 0; a < _actRoots.Length; a++)
            {
                bool on = a == _currentAct - 1;
                if (null != _actRoots[a])
                {
                    _actRoots[a].SetActive(on);
                }
                if (null != actTabSelected && a < actTabSelected.Length && null != actTabSelected[a])
                {
                    actTabSelected[a].SetActive(on);
                }
            }
            // The background, markers and bubble are all updated after the switch, so a bubble
            // from the previous act never stays visible.
            ApplyActBackground();
            RefreshMarkers();
            HideInfo();
        }

        // 탭 전환 시 배경 이미지 교체
        private void ApplyActBackground()
        {
            if (null == worldMapBackground || null == actBackgrounds)
            {
                return;
            }
            // _currentAct is 1-based; a missing or null sprite for that act leaves the current
            // background unchanged.
            int index = _currentAct - 1;
            if (index < 0 || index >= actBackgrounds.Length || null == actBackgrounds[index])
            {
                return;
            }
            worldMapBackground.sprite = actBackgrounds[index];
        }

        /// <summary>
        /// Takes the progress snapshot before any early return, so RefreshProgressIfChanged stops
        /// seeing a change even when no markers exist.
        /// </summary>
        private void RefreshMarkers()
        {
            _shownStage = CurrentStage();
            _shownDifficulty = SelectedDifficulty();
            _shownMaxStage = MaxStageInMaxDiff();
            _shownMaxDifficulty = StoredMaxDifficulty();

            if (_actMarkers == null || _currentAct - 1 < 0 || _currentAct - 1 >= _actMarkers.Length)
            {
                return;
            }
            WorldMapMarker[] markers = _actMarkers[_currentAct - 1];
            if (null == markers)
            {
                return;
            }
            // Highest stage open at the browsed difficulty; a marker is shown locked when its
            // GlobalStage is above it.
            int unlocked = UnlockedStageForSelectedDiff();
            int current = CurrentStage();
            WorldMapMarker currentMarker = null;
            foreach (WorldMapMarker m in markers)
            {
                if (null == m)
                {
                    continue;
                }
                int gs = m.GlobalStage;
                // The "current" mark appears only while browsing the saved difficulty: with stage
                // 12 saved on difficulty 2, browsing difficulty 3 marks no marker and hides the
                // hero preview.
                bool isCurrentMarker = gs == current && _browseDifficulty == SelectedDifficulty();
                // Example: unlocked 0, returned for difficulties above the stored maximum, locks
                // every marker because every GlobalStage is above 0.
                m.SetState(gs > unlocked, isCurrentMarker);
                if (isCurrentMarker)
                {
                    currentMarker = m;
                }
            }

            // A null marker, when the current stage is in another act or difficulty, hides the
            // preview.
            UpdateStagePreview(currentMarker);
        }

        /// <summary>
        /// Hides the resistance guide and destroys the preview image, model and load handle; the
        /// next enable rebuilds the preview through RefreshMarkers.
        /// </summary>
        private void OnDisable()
        {
            if (null != resistanceGuide)
            {
                resistanceGuide.gameObject.SetActive(false);
            }
            DestroyStagePreview();
        }

        /// <summary>
        /// Polls progress every frame, then mirrors the hidden hero's animated sprite into the UI
        /// Image, because the model's own renderers are disabled.
        /// </summary>
        private void LateUpdate()
        {
            RefreshProgressIfChanged();

            if (null == _previewSource || null == _previewImage)
            {
                return;
            }
            Sprite sp = _previewSource.sprite;
            if (_previewImage.sprite != sp)
            {
                _previewImage.sprite = sp;
            }
            if (null == sp)
            {
                return;
            }
            // 스프라이트를 원본 비율로 스케일 — 피벗을 마커 기준 위치에 고정.
            RectTransform rt = (RectTransform)_previewImage.transform;
            // Example: a 64x80 sprite with pivot (32, 8) gives size 48x60 and normalized pivot
            // (0.5, 0.1), so the pivot stays on the anchor while frames change size.
            rt.sizeDelta = sp.rect.size * PREVIEW_PIXEL_SCALE;
            rt.pivot = new Vector2(sp.pivot.x / sp.rect.width, sp.pivot.y / sp.rect.height);
            // Same +12/+90 offset as UpdateStagePreview, reapplied after the pivot changes.
            rt.localPosition = new Vector3(_previewAnchorPos.x + 12f, _previewAnchorPos.y + 90f, 0f);
        }

        /// <summary>외부 진행 변경(보스 처치 등) 폴링</summary>
        private void RefreshProgressIfChanged()
        {
            // Skips polling while save data is unavailable, so the getters below never index into
            // a missing save.
            if (null == DataGame.Instance || null == DataGame.Instance.clientStoredData)
            {
                return;
            }
            int stage = CurrentStage();
            int diff = SelectedDifficulty();
            // stageDiffChanged tracks the saved stage or selected difficulty; diffChanged also
            // covers the highest unlocked difficulty, which sets the dropdown options;
            // progressChanged covers the best stage at that difficulty.
            bool stageDiffChanged = stage != _shownStage || diff != _shownDifficulty;
            bool diffChanged = diff != _shownDifficulty || StoredMaxDifficulty() != _shownMaxDifficulty;
            bool progressChanged = MaxStageInMaxDiff() != _shownMaxStage;
            if (!stageDiffChanged && !diffChanged && !progressChanged)
            {
                return;
            }
            // The dropdown is rebuilt only when a difficulty value changed, which is what sets its
            // option count.
            if (diffChanged)
            {
                RefreshDifficultyDropdown();
            }
            // When the saved stage or difficulty moved and the player is browsing that difficulty,
            // the map jumps to the act holding the new stage; SelectAct already refreshes the
            // markers, hence the return.
            if (stageDiffChanged && _browseDifficulty == diff)
            {
                SelectAct(LeagueStage.GetMap(stage));
                return;
            }
            RefreshMarkers();
        }

        /// <summary>
        /// 현재 스테이지 마커 위에 히어로 미리보기를 표시한다.
        /// Hero/Swordman 프리팹을 불러와 장착 히어로의 Animator 스프라이트를 UI Image로 복사한다.
        /// </summary>
        private void UpdateStagePreview(WorldMapMarker marker)
        {
            // No current marker in this act and difficulty: the preview is hidden, but its model
            // and load handle are kept for reuse.
            if (null == marker)
            {
                if (null != _previewImage)
                {
                    _previewImage.gameObject.SetActive(false);
                }
                return;
            }
            // Created lazily without a raycast target so the preview never swallows hover or
            // clicks on the marker beneath it.
            if (null == _previewImage)
            {
                GameObject probeGO = new GameObject("HeroPreview", typeof(RectTransform), typeof(Image));
                _previewImage = probeGO.GetComponent<Image>();
                _previewImage.raycastTarget = false;
                probeGO.SetActive(false);
            }
            RectTransform rt = (RectTransform)_previewImage.transform;
            // Parented under the marker's parent, the act's stages object, so it shows and hides
            // with the act; SetAsLastSibling draws it above the markers.
            rt.SetParent(marker.transform.parent, false);
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            _previewAnchorPos = marker.transform.localPosition;
            rt.localPosition = new Vector3(_previewAnchorPos.x + 12f, _previewAnchorPos.y + 90f, 0f);
            rt.SetAsLastSibling();
            // 이미 만든 모델이 있으면 다시 만들지 않고 활성화만
            if (null != _previewModel && null != _previewSource)
            {
                _previewImage.gameObject.SetActive(true);
                return;
            }
            _previewImage.gameObject.SetActive(false);
            // A build still in progress is stopped before a new one starts, so two loads never
            // race for the same fields.
            if (null != _previewBuildCo)
            {
                StopCoroutine(_previewBuildCo);
            }
            _previewBuildCo = StartCoroutine(BuildStagePreviewModelCo());
        }

        /// <summary>
        /// Releases the previous handle and model before loading, so only one Addressables handle
        /// is ever kept.
        /// </summary>
        System.Collections.IEnumerator BuildStagePreviewModelCo()
        {
            if (null != _previewModel)
            {
                Destroy(_previewModel);
                _previewModel = null;
                _previewSource = null;
            }
            if (_previewLoadValid)
            {
                UnityEngine.AddressableAssets.Addressables.Release(_previewLoadHandle);
                _previewLoadValid = false;
            }
            var handle = UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<GameObject>(HERO_ADDR);
            yield return handle;
            // On failure the image stays hidden and no handle is stored.
            if (handle.Status != UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationStatus.Succeeded || null == handle.Result)
            {
                Debug.LogWarning("[WorldMapPreview] 히어로 프리팹 로드 실패: " + HERO_ADDR);
                yield break;
            }
            // Stored so DestroyStagePreview or the next build can release it.
            _previewLoadHandle = handle;
            _previewLoadValid = true;
            // OnDisable may destroy the image during the load; the handle is still kept so it gets
            // released later.
            if (null == _previewImage)
            {
                yield break; // 로드 중 미리보기 파괴됨
            }
            // Instantiated as a child of the image, so destroying the image also destroys the
            // model.
            _previewModel = Instantiate(handle.Result, _previewImage.transform);
            _previewModel.transform.localPosition = Vector3.zero;
            // Spine 계열을 제외한 스크립트, 콜라이더, 리지드바디는 제거하고 렌더러는 끈다 (스프라이트는 UI Image로 표시).
            foreach (MonoBehaviour mono in _previewModel.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (null == mono)
                {
                    continue;
                }
                string ns = mono.GetType().Namespace ?? "";
                if (!ns.StartsWith("Spine"))
                {
                    Destroy(mono);
                }
            }
            foreach (Collider2D collider in _previewModel.GetComponentsInChildren<Collider2D>(true))
            {
                Destroy(collider);
            }
            foreach (Rigidbody2D body in _previewModel.GetComponentsInChildren<Rigidbody2D>(true))
            {
                Destroy(body);
            }
            foreach (Renderer r in _previewModel.GetComponentsInChildren<Renderer>(true))
            {
                r.enabled = false;
            }
            // Picks one Animator by the equipped CHARACTER_1 hero's DataId: DataId 203 gives ((202
            // % 100) + 1) = 3, the third Animator. Without a hero or with DataId 0 or less, the
            // first is used.
            int chosenIndex = 1;
            var equipped = null == Player.Instance || null == Player.Instance.Storage ? null : Player.Instance.Storage.GetEquippedHero(GameStruct.CreatureType.CHARACTER_1);
            if (null != equipped && equipped.DataId > 0)
            {
                chosenIndex = ((equipped.DataId - 1) % 100) + 1;
            }
            // Animators are taken in hierarchy order, inactive ones included; only the chosen one
            // stays active.
            var controllers = _previewModel.GetComponentsInChildren<Animator>(true);
            for (int i = 0; i < controllers.Length; i++)
            {
                controllers[i].gameObject.SetActive(i == chosenIndex - 1);
            }
            // If there are fewer Animators than chosenIndex, _previewSource stays null, the
            // warning below is logged and the image stays hidden.
            if (chosenIndex - 1 < controllers.Length)
            {
                Animator an = controllers[chosenIndex - 1];
                // Always-animate culling keeps frames advancing although its renderer is disabled;
                // events are off and speed is halved.
                an.fireEvents = false;
                an.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                an.speed = 0.5f;
                _previewSource = an.GetComponent<SpriteRenderer>();
                if (null != _previewAnimCo)
                {
                    StopCoroutine(_previewAnimCo);
                }
                _previewAnimCo = StartCoroutine(PreviewAttackLoopCo(an));
            }
            if (null == _previewSource)
            {
                Debug.LogWarning("[WorldMapPreview] 컨트롤러 SpriteRenderer 없음 — 프리뷰 생략");
                yield break;
            }
            _previewImage.gameObject.SetActive(true);
            // Cleared only on success; the early exits leave the handle set, and later stops of it
            // are harmless.
            _previewBuildCo = null;
        }

        Coroutine _previewBuildCo;
        Coroutine _previewAnimCo;
        AsyncOperationHandle<GameObject> _previewLoadHandle;
        bool _previewLoadValid;

        /// <summary>
        /// Waits one frame, then sets the integer parameter "AnimationState" to 2 every half second
        /// while the Animator exists, idling while it is inactive.
        /// </summary>
        System.Collections.IEnumerator PreviewAttackLoopCo(Animator an)
        {
            yield return null;
            while (null != an)
            {
                if (!an.isActiveAndEnabled)
                {
                    yield return null;
                    continue;
                }
                an.SetInteger("AnimationState", 2);
                yield return new WaitForSeconds(0.5f);
            }
        }

        /// <summary>
        /// Stops both coroutines, destroys the image together with the model under it, and releases
        /// the handle; the model and source fields are then cleared.
        /// </summary>
        private void DestroyStagePreview()
        {
            if (null != _previewBuildCo)
            {
                StopCoroutine(_previewBuildCo);
                _previewBuildCo = null;
            }
            if (null != _previewAnimCo)
            {
                StopCoroutine(_previewAnimCo);
                _previewAnimCo = null;
            }
            if (null != _previewImage)
            {
                Destroy(_previewImage.gameObject);
                _previewImage = null;
            }
            if (_previewLoadValid)
            {
                UnityEngine.AddressableAssets.Addressables.Release(_previewLoadHandle);
                _previewLoadValid = false;
            }
            _previewModel = null;
            _previewSource = null;
        }

        // ---- 마커 호버/클릭 (WorldMapMarker에서 호출) ----
        public void OnMarkerHover(WorldMapMarker m, bool enter)
        {
            // While the resistance guide is open, hover is ignored entirely, including exit, so a
            // bubble cannot appear over it.
            if (null != resistanceGuide && resistanceGuide.gameObject.activeSelf)
            {
                return; // 참조표 열린 동안 지역 정보 말풍선 숨김(겹침 방지)
            }
            if (!enter)
            {
                HideInfo();
                return;
            }
            ShowInfo(m);
        }

        /// <summary>
        /// Checks in order: unlocked at the browsed difficulty, then for act boss stages an entry
        /// item at that difficulty; only then EnterStage.
        /// </summary>
        public void OnMarkerClick(WorldMapMarker m)
        {
            if (null == m)
            {
                return;
            }
            if (m.GlobalStage > UnlockedStageForSelectedDiff())
            {
                Popup.Notification(DataText.Instance.GetText("TEXT_HAVE_NOT_CLEAR_BOSS_YET"), 0f, false);
                return;
            }
            if (LeagueStage.IsActBossStage(m.GlobalStage))
            {
                // A missing Player counts as lacking the item.
                if (null == Player.Instance || !Player.Instance.HasActBossEntryItem(_browseDifficulty))
                {
                    Popup.Notification(DataText.Instance.GetText("TEXT_NEED_ACT_BOSS_KEY"), 0f, false);
                    return;
                }
            }
            EnterStage(m.GlobalStage);
        }
        /// <summary>
        /// Checks unlock again through LeagueStage.IsStageUnlocked with the stored progress, then
        /// asks Battle to begin the move; only when both pass are stage and difficulty saved.
        /// </summary>
        private void EnterStage(int globalStage)
        {
            int diff = _browseDifficulty;
            if (!LeagueStage.IsStageUnlocked(globalStage, diff, MaxStageInMaxDiff(), StoredMaxDifficulty()))
            {
                Popup.Notification(DataText.Instance.GetText("TEXT_HAVE_NOT_CLEAR_BOSS_YET"), 0f, false);
                return;
            }
            // 스테이지 이동을 시작할 수 없으면 저장 없이 중단
            if (null != Battle.Instance && !Battle.Instance.TryBeginManualStageMove(globalStage, diff))
            {
                return;
            }
            // Without a Battle instance the move is not gated, and the selection is still saved
            // and submitted.
            DataGame.Instance.clientStoredData.ReservedIntValues[STAGE_SLOT] = globalStage;
            DataGame.Instance.clientStoredData.ReservedIntValues[DIFFICULTY_SLOT] = diff;
            DataGame.Instance.SaveClientStoredData();
            if (null != Player.Instance)
            {
                Player.Instance.SubmitStageSelection(globalStage, diff);
            }
            if (null != Battle.Instance)
            {
                Battle.Instance.GoLeagueBattle(0.3f);
            }
            // The saved difficulty now equals the browsed one, so this refresh marks the entered
            // stage as current and moves the preview there.
            RefreshMarkers();
        }

        // ---- 호버 지역 정보 팝업 (마커 바로 위) ----
        private void ShowInfo(WorldMapMarker m)
        {
            // The title is "[display] name". Region 10 counts as a boss stage for the type label
            // and color.
            if (null == m || null == infoPopup)
            {
                return;
            }
            int gs = m.GlobalStage;
            if (!infoPopup.activeSelf)
            {
                infoPopup.SetActive(true);
            }
            if (null != infoTitle)
            {
                infoTitle.text = "[" + LeagueStage.GetDisplay(gs) + "] " + LeagueStage.GetStageName(gs);
            }
            int region = LeagueStage.GetRegion(gs);
            bool boss = (region == 10);
            if (null != infoType)
            {
                infoType.text = DataText.Instance.GetText(boss ? "TEXT_BOSS_STAGE" : "TEXT_NORMAL_STAGE");
                infoType.color = boss ? bossTypeColor : _normalTypeColor;
            }
            // 권장 카운터: 현재 보는 난이도 기준
            string counterType = LeagueStage.GetThreatCounterAlias(gs, _browseDifficulty);
            string counterName = DataText.Instance.GetText(counterType);
            if (null != infoLevel)
            {
                // The recommended counter is added to the level line only when there is no
                // separate counter text.
                infoLevel.text = DataText.Instance.GetTextValue("TEXT_REGION_LEVEL", new object[] { region }) + (null == infoCounter ? " · " + DataText.Instance.GetTextValue("TEXT_STAGE_RECOMMENDED_COUNTER", new object[] { counterName }) : "");
            }
            if (null != infoCounter)
            {
                // Full-experience cap is the stage reference level plus 5, capped at 100: 40 gives
                // 45, 97 gives 100.
                int fullExpMaxLevel = Mathf.Min(100, Player.ComputeStageReferenceLevel(gs, _browseDifficulty) + 5);
                string fullExpText = DataText.Instance.GetTextValue("TEXT_STAGE_FULL_EXP_MAX_LEVEL", new object[] { fullExpMaxLevel });
                var lines = new System.Collections.Generic.List<string>();
                // Returned as a fraction and multiplied by 100 for display; 0 or less adds no
                // line.
                double raisedHellArmorPen = LeagueStage.GetMonsterPenetration(_browseDifficulty);
                if (raisedHellArmorPen > 0)
                {
                    lines.Add(DataText.Instance.GetTextValue("TEXT_ENEMY_ARMOR_PENETRATION", new object[] { raisedHellArmorPen * 100 }));
                }
                // Difficulty 5 adds element and damage-reduction penetration lines from the server
                // rules under the named keys, also scaled by 100.
                if (_browseDifficulty == 5)
                {
                    var serverRules = DataGame.Instance.CommonData.ruleServer;
                    lines.Add(DataText.Instance.GetTextValue("TEXT_ENEMY_ELEMENT_PENETRATION", new object[] { GameStruct.EnemyPenetrationRules.ForStage(gs, _browseDifficulty, serverRules, "INFERNO_ELEMENT_RESIST_PENETRATION_PER_ACT") * 100 }));
                    lines.Add(DataText.Instance.GetTextValue("TEXT_ENEMY_REDUCTION_PENETRATION", new object[] { GameStruct.EnemyPenetrationRules.ForStage(gs, _browseDifficulty, serverRules, "INFERNO_DAMAGE_REDUCTION_PENETRATION_PER_ACT") * 100 }));
                }
                infoCounter.text = DataText.Instance.GetTextValue("TEXT_STAGE_RECOMMENDED_COUNTER", new object[] { counterName }) + "\n" + fullExpText + (lines.Count > 0 ? "\n" + string.Join(" / ", lines) : "");
                // Wrapping is off, so the counter text keeps its lines as built.
                infoCounter.textWrappingMode = TextWrappingModes.NoWrap;
            }
            // 액트 보스 입장 아이템 표시 — 보스 스테이지(X-10)에서만
            ShowEntryItem(gs);
            // 레이아웃이 실제 크기를 맞춘 뒤에 위치 계산(첫 프레임 어긋남 방지)
            Canvas.ForceUpdateCanvases();
            PositionAbove((RectTransform)m.transform);
        }

        private void HideInfo()
        {
            if (null != infoPopup)
            {
                infoPopup.SetActive(false);
            }
        }

        // 액트 보스 입장 아이템 슬롯: X-10(보스 스테이지)에서만 아이템 보유/필요를 표시한다.
        // 필요 개수는 1로 고정하고, 보유 수는 난이도별로 읽는다.
        private void ShowEntryItem(int globalStage)
        {
            // The entry root follows the boss flag before returning, so it is hidden on normal
            // stages.
            bool boss = LeagueStage.IsActBossStage(globalStage);
            if (null != entryItemRoot)
            {
                entryItemRoot.SetActive(boss);
            }
            if (!boss)
            {
                return;
            }
            int itemDifficulty = _browseDifficulty;
            string itemAlias = LeagueStage.GetActBossEntryItemAlias(itemDifficulty);
            // With no alias or item data the icon keeps its previous sprite; the count is still
            // shown.
            GameStruct.GroceryData itemData = string.IsNullOrEmpty(itemAlias) ? null : DataGame.Instance.CommonData.GetGroceryData(itemAlias);
            int required = 1;
            int owned = null != Player.Instance ? Player.Instance.GetActBossEntryItemOwned(itemDifficulty) : 0;
            if (null != entryItemIcon && null != itemData)
            {
                entryItemIcon.sprite = DataGame.Instance.GetItemIconSprite(ItemType.GROCERY, itemData.Id);
            }
            if (null != entryItemCount)
            {
                // Example: owning 0 shows "0/1" in the lack color; owning 1 or more uses the
                // enough color.
                entryItemCount.text = owned.ToString() + "/" + required.ToString();
                entryItemCount.color = owned >= required ? entryItemEnoughColor : entryItemLackColor;
            }
        }

        // 호버한 마커 바로 위에 말풍선('▼' 꼬리)이 얹히도록 팝업(말풍선 본체) 위치 조정.
        // 마커 상단 중앙을 스크린 좌표로 바꾼 뒤 팝업 캔버스의 월드 좌표로 변환.
        private void PositionAbove(RectTransform target)
        {
            // Uses infoRect, or else the popup's own RectTransform. The canvas is looked up once
            // and cached; its root canvas rect is the area the bubble is kept inside.
            RectTransform rt = infoRect != null ? infoRect : infoPopup.transform as RectTransform;
            if (null == rt || null == target)
            {
                return;
            }
            if (null == _infoCanvasRect)
            {
                _infoCanvas = rt.GetComponentInParent<Canvas>();
                if (null != _infoCanvas)
                {
                    _infoCanvasRect = _infoCanvas.rootCanvas.transform as RectTransform;
                }
            }
            if (null == _infoCanvas || null == _infoCanvasRect)
            {
                return;
            }
            Canvas targetCanvas = target.GetComponentInParent<Canvas>();
            // Screen-space overlay canvases take a null camera in the RectTransformUtility calls;
            // other modes use the canvas world camera.
            Camera targetCamera = null != targetCanvas && targetCanvas.renderMode != RenderMode.ScreenSpaceOverlay ? targetCanvas.worldCamera : null;
            Vector3[] corners = new Vector3[4];
            target.GetWorldCorners(corners);
            // GetWorldCorners returns bottom-left, top-left, top-right, bottom-right, so the mean
            // of entries 1 and 2 is the marker's top center.
            Vector3 topCenter = (corners[1] + corners[2]) * 0.5f;
            Vector2 screen = RectTransformUtility.WorldToScreenPoint(targetCamera, topCenter);
            screen.y += infoGap;
            // Bottom-center pivot, so the bubble's lower edge sits infoGap screen pixels above the
            // marker.
            rt.pivot = new Vector2(0.5f, 0f);
            Camera infoCamera = _infoCanvas.renderMode != RenderMode.ScreenSpaceOverlay ? _infoCanvas.worldCamera : null;
            Vector3 world;
            if (RectTransformUtility.ScreenPointToWorldPointInRectangle(_infoCanvasRect, screen, infoCamera, out world))
            {
                rt.position = world; // 꼬리 아래끝(피벗) = 마커 위 여백
                // 화면 밖으로 나가면 안쪽으로 밀기
                Vector3[] popCorners = new Vector3[4];
                Vector3[] sheetCorners = new Vector3[4];
                rt.GetWorldCorners(popCorners);
                _infoCanvasRect.GetWorldCorners(sheetCorners);
                Vector2 popLeft = RectTransformUtility.WorldToScreenPoint(infoCamera, popCorners[0]);
                Vector2 popRight = RectTransformUtility.WorldToScreenPoint(infoCamera, popCorners[2]);
                Vector2 sheetLeft = RectTransformUtility.WorldToScreenPoint(infoCamera, sheetCorners[0]);
                Vector2 sheetRight = RectTransformUtility.WorldToScreenPoint(infoCamera, sheetCorners[2]);
                Vector2 shift = Vector2.zero;
                // Horizontal push inside the padding: left edge at x=2 with the sheet at 0 and
                // padding 8 gives shift.x = 6. Left overflow is checked first, so a bubble wider
                // than the screen is aligned on the left.
                if (popLeft.x < sheetLeft.x + infoScreenPadding)
                {
                    shift.x = sheetLeft.x + infoScreenPadding - popLeft.x;
                }
                else if (popRight.x > sheetRight.x - infoScreenPadding)
                {
                    shift.x = sheetRight.x - infoScreenPadding - popRight.x;
                }
                // Only the top edge is clamped; a bubble can still extend past the bottom.
                if (popRight.y > sheetRight.y - infoScreenPadding)
                {
                    shift.y = sheetRight.y - infoScreenPadding - popRight.y; // 위로 넘침 방지
                }
                // Screen shifts smaller than 0.1 pixel are ignored; otherwise the shifted screen
                // point is converted again.
                if (shift.sqrMagnitude > 0.01f && RectTransformUtility.ScreenPointToWorldPointInRectangle(_infoCanvasRect, screen + shift, infoCamera, out world))
                {
                    rt.position = world;
                }
            }
        }

        // ---- 진행 / 난이도 ----
        private static int CurrentStage()
        {
            // Stage slot, passed through LeagueStage.Clamp.
            return LeagueStage.Clamp(DataGame.Instance.clientStoredData.ReservedIntValues[STAGE_SLOT]);
        }

        private static int SelectedDifficulty()
        {
            // Selected difficulty slot, limited by LeagueStage.ClampReleasedDifficulty.
            return LeagueStage.ClampReleasedDifficulty(DataGame.Instance.clientStoredData.ReservedIntValues[DIFFICULTY_SLOT]);
        }

        // 최고 도달 난이도 (1~5)
        private static int StoredMaxDifficulty()
        {
            // Slot 6 clamped to 1..5, with no limit from released difficulties.
            return Mathf.Clamp(DataGame.Instance.clientStoredData.ReservedIntValues[6], 1, 5);
        }

        private static int MaxDifficulty()
        {
            // Highest difficulty offered in the dropdown: the stored maximum, further limited by
            // ClampReleasedDifficulty.
            return LeagueStage.ClampReleasedDifficulty(StoredMaxDifficulty());
        }

        private static int MaxStageInMaxDiff()
        {
            // Slot 5 clamped to 1..40.
            return Mathf.Clamp(DataGame.Instance.clientStoredData.ReservedIntValues[5], 1, 40);
        }

        private int UnlockedStageForSelectedDiff()
        {
            return UnlockedStageForDifficulty(_browseDifficulty);
        }

        /// <summary>
        /// Example with stored maximum 3 and best stage 17: difficulties 1 and 2 return 40 (all
        /// open), 3 returns 17, 4 and 5 return 0 (all locked).
        /// </summary>
        private static int UnlockedStageForDifficulty(int sel)
        {
            int maxD = StoredMaxDifficulty();
            if (sel < maxD)
            {
                return 40;
            }
            if (sel == maxD)
            {
                return MaxStageInMaxDiff();
            }
            return 0;
        }

        // 저장 초기값이 비어 있으면 탐색/해방 계산이 깨짐 — 시작 시 정규화
        private static void EnsureProgressDefaults()
        {
            // Slot 6 is fixed before slot 1 is compared with it. Example: slot 1 = 4, slot 6 = 2
            // becomes slot 1 = 2; both at 0 become 1.
            int[] ri = DataGame.Instance.clientStoredData.ReservedIntValues;
            bool dirty = false;
            if (ri[6] < 1)
            {
                ri[6] = 1;
                dirty = true;
            }
            if (ri[5] < 1)
            {
                ri[5] = 1;
                dirty = true;
            }
            if (ri[1] < 1)
            {
                ri[1] = 1;
                dirty = true;
            }
            if (ri[1] > ri[6])
            {
                // 선택 난이도가 해방 범위를 벗어나면 최고 해방 난이도로 끌어내림
                ri[1] = ri[6];
                dirty = true;
            }
            // Also limits the selection to LeagueStage.ReleasedMaxDifficulty.
            if (ri[1] > LeagueStage.ReleasedMaxDifficulty)
            {
                // 선택 난이도가 공개 범위를 벗어나면 공개 최대 난이도로 제한
                ri[1] = LeagueStage.ReleasedMaxDifficulty;
                dirty = true;
            }
            if (ri[0] < 1)
            {
                ri[0] = 1;
                dirty = true;
            }
            // Saves only when a slot was changed.
            if (dirty)
            {
                DataGame.Instance.SaveClientStoredData();
            }
        }

        /// <summary>
        /// Lists difficulties 1..MaxDifficulty as options 0..max-1; with max 3 and browsing 2 the
        /// value is 1. The value is set without notify so OnDifficultyChanged does not fire.
        /// </summary>
        private void RefreshDifficultyDropdown()
        {
            if (null == difficultyDropdown)
            {
                return;
            }
            int maxD = MaxDifficulty();
            List<TMP_Dropdown.OptionData> options = new List<TMP_Dropdown.OptionData>(maxD);
            for (int d = 0; d < maxD; d++)
            {
                options.Add(new TMP_Dropdown.OptionData(DifficultyName(d)));
            }
            difficultyDropdown.ClearOptions();
            difficultyDropdown.AddOptions(options);
            difficultyDropdown.SetValueWithoutNotify(Mathf.Clamp(_browseDifficulty - 1, 0, maxD - 1));
            difficultyDropdown.RefreshShownValue();
        }

        /// <summary>
        /// Index is 0-based; an index past the aliases shows the 1-based number.
        /// </summary>
        private string DifficultyName(int index)
        {
            if (null != difficultyAliases && index >= 0 && index < difficultyAliases.Length)
            {
                return DataText.Instance.GetText(difficultyAliases[index]);
            }
            return (index + 1).ToString();
        }

        // TMP_Dropdown.onValueChanged 핸들러
        public void OnDifficultyChanged(int index)
        {
            // Dropdown index is 0-based. A value outside 1..MaxDifficulty snaps back to the
            // browsed difficulty without notify and shows a locked message.
            int d = index + 1;
            if (d < 1 || d > MaxDifficulty())
            {
                difficultyDropdown?.SetValueWithoutNotify(_browseDifficulty - 1);
                Popup.Notification(DataText.Instance.GetText("TEXT_DIFFICULTY_LOCKED"), 0f, false);
                return;
            }
            _browseDifficulty = d;
            if (null != resistanceGuide && resistanceGuide.gameObject.activeSelf)
            {
                // An open guide follows the new difficulty instead of being closed.
                resistanceGuide.Show(d); // 참조표 열린 동안 탐색 난이도를 따라감
            }
            if (null != infoPopup)
            {
                infoPopup.SetActive(false); // 난이도 바뀌면 열려 있던 마커 설명 숨김
            }
            // Only the display changes here; nothing is saved until EnterStage.
            RefreshMarkers();
        }
        // ---- 탐색 ----
        private static GameObject FindChildGO(Transform parent, string name)
        {
            // Uses Transform.Find on the parent, so a plain name matches only a direct child.
            if (null == parent || string.IsNullOrEmpty(name))
            {
                return null;
            }
            Transform t = parent.Find(name);
            return null != t ? t.gameObject : null;
        }

        private static Transform FindDeep(Transform root, string name)
        {
            if (null == root)
            {
                return null;
            }
            // Collects the root and every descendant, inactive ones included, and returns the
            // first name match in that order; each call walks the whole hierarchy.
            Transform[] all = root.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i].name == name)
                {
                    return all[i];
                }
            }
            return null;
        }


        // 현재 선택된 막 (1~4)
        int _currentAct = 1;
    }
}
