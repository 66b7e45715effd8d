/*
 * Builds and runs a tabbed settings popup. On the first enable that finds a "Frame" child, it
 * turns the frame into a fixed 640x900 window with a tab bar and four stacked panels, moves kept
 * prefab rows into those panels and adds missing rows at runtime. On every enable it wires the
 * controls again to DataGame's clientStoredData (saved after each change) and to DesktopPrefs.
 * After most changes, RefreshDesktopRowLabels re-syncs the row texts, switches, dropdowns and
 * sliders. Rows are found by name with a depth-first search, so the names given while building are
 * what later wiring relies on, and a window-scale change is applied at once and then kept or
 * reverted by a ten-second confirmation coroutine.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TordeTec;
using Kirurobo;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TordeTec
{
    /// <summary>
    /// Popup component whose OnEnable runs building, wiring, tab display and docking in that order.
    /// The component stays subscribed to PopupZone and registered with it only while it is enabled.
    /// </summary>
    public class SettingPopup : PopupBase
    {
        // ============ 창 치수 (신규 설정 창) ============
        // 다른 팝업과 비슷한 사이즈 — 내용이 늘어나도 세로 스크롤 없이 보이도록 충분히 키운다.
        const float WindowWidth = 640f;
        const float WindowHeight = 900f;

        // 가로 메뉴 버튼(언어 변경 / 디스코드) — 텍스트가 한 줄에 다 들어가도록 높이·글자 축소
        const float MenuButtonHeight = 76f;
        /// <summary>
        /// Used as both fontSize and fontSizeMax in CompactMenuButton, so auto-sized text cannot
        /// grow past it. Also used as the font size of the fallback button in AddMenuButtonRow.
        /// </summary>
        const float MenuButtonFontSize = 27f;

        // ============ 탭 ============
        public enum SettingTab { GENERAL = 0, GRAPHICS = 1, AUDIO = 2, ETC = 3 }

        /// <summary>
        /// Indexed by the integer value of SettingTab. An entry stays null when the hierarchy has
        /// no matching Tab_ or Panel_ child, and every reader checks for null.
        /// </summary>
        readonly Button[] tabButtons = new Button[4];
        readonly GameObject[] tabPanels = new GameObject[4];
        /// <summary>
        /// Maps a window-size dropdown option index to a DesktopWindowScaleController scale index.
        /// RebuildScaleDropdownOptions adds every scale in order, so option i currently maps to
        /// scale i.
        /// </summary>
        readonly List<int> scaleOptionMap = new List<int>();

        /// <summary>
        /// Maximum-FPS choices in dropdown and click-cycle order; 0 is shown as the unlimited text.
        /// Cycling goes 30 → 60 → 120 → 144 → 0 → 30.
        /// </summary>
        static readonly int[] FpsSteps = { 30, 60, 120, 144, 0 };
        /// <summary>
        /// Master-volume cycle order, from loudest to silent. After 0 the cycle wraps back to 1.
        /// </summary>
        static readonly float[] VolumeSteps = { 1f, 0.75f, 0.5f, 0.25f, 0f };

        // 기존 프리팹 슬롯 — 기능 배선용으로 유지한다
        public Button exitBtn;
        /// <summary>
        /// The old reset button is hidden by EnsureResetRow but is still wired to ResetSettings.
        /// RefreshStaticLabels also keeps its label in step with Row_Reset.
        /// </summary>
        public Button resetBtn;
        /// <summary>
        /// ShowLanguagePopup activates this object when the language button is clicked; nothing
        /// happens if it is unassigned.
        /// </summary>
        public GameObject languagePopup;

        // 우리가 채우는/남기는 항목
        bool resolved;

        /// <summary>
        /// Kept across disable and enable, so OnEnable shows the tab that was last open.
        /// </summary>
        SettingTab currentTab = SettingTab.GENERAL;

        /// <summary>
        /// The first non-null font found among the popup's TextMeshPro children, inactive ones
        /// included. Generated buttons and rows use it so they match the prefab text.
        /// </summary>
        TMP_FontAsset refFont;

        // 기존 on/off 프리팹 (기능 배선용으로 유지)
        Image bgmIconOn, bgmIconOff;
        /// <summary>
        /// Cached by WireControls from the SkillEffect and BattleEffect rows, so the click handlers
        /// can flip the visuals without searching again.
        /// </summary>
        GameObject skillSwitchOn, skillSwitchOff;
        GameObject battleSwitchOn, battleSwitchOff;
        /// <summary>
        /// Null means no TMP_Dropdown was found in the row and the row cycles values on click
        /// instead. RefreshDesktopRowLabels checks these to choose between a plain label and a
        /// "label : value" text.
        /// </summary>
        TMP_Dropdown scaleDropdown;
        TMP_Dropdown fpsDropdown;
        /// <summary>
        /// Null when Row_MasterVolume has no Slider. In that case the row cycles VolumeSteps and
        /// shows the volume as a percentage in its label.
        /// </summary>
        Slider masterSlider;
        /// <summary>
        /// Set by WireSfxBusRows and null when the row holds no Slider.
        /// </summary>
        Slider battleSfxSlider;
        Slider uiSfxSlider;
        /// <summary>
        /// EnsureStructure must run before WireControls, because wiring finds rows by the names
        /// that building gives them. ShowTab then activates only the current panel, and docking
        /// runs once before the Changed subscription keeps it up to date.
        /// </summary>
        public override void OnEnable()
        {
            base.OnEnable();
            EnsureStructure();
            WireControls();
            ShowTab(currentTab);
            DockAboveSmallPopup();
            // Paired with the removal in OnDisable, so repeated enables never stack duplicate
            // handlers.
            PopupZone.Changed += DockAboveSmallPopup;
            var frameRT = base.transform.Find("Frame") as RectTransform;
            // Registers half the frame width, falling back to 320 when the frame is missing or has
            // no width. For the built 640-wide frame this gives 640 × 0.5 = 320.
            PopupZone.RegisterBounds(this, 0f, frameRT != null && frameRT.sizeDelta.x > 0f ? frameRT.sizeDelta.x * 0.5f : 320f);
        }

        /// <summary>
        /// Undoes both PopupZone registrations made in OnEnable.
        /// </summary>
        void OnDisable()
        {
            PopupZone.Changed -= DockAboveSmallPopup;
            PopupZone.UnregisterBounds(this);
        }
        /// <summary>
        /// Runs its work once per component. If "Frame" is missing it returns before setting
        /// resolved, so the next enable tries again. Building happens only when no TabBar exists
        /// yet, but references are resolved and the extra rows are ensured either way.
        /// </summary>
        void EnsureStructure()
        {
            if (resolved) return;
            var frame = base.transform.Find("Frame") as RectTransform;
            if (frame == null) return;

            // The font is captured before any building, so text created by NewButton and
            // AddPlaceholderRow can use it.
            CaptureFont();
            if (frame.Find("TabBar") == null) BuildStructure(frame);
            ResolveRefs(frame);
            EnsureResetRow();
            EnsureExtraRows();
            // Set only after every step above has run, so an early return leaves the structure to
            // be rebuilt on the next enable.
            resolved = true;
        }

        /// <summary>로그 창 고정·버그 신고 등 기능 행. 기존 씬 프리팹에 행이 없으면 런타임에 생성한다.</summary>
        void EnsureExtraRows()
        {
            // Each extra row is created only if no object of that name exists anywhere under the
            // popup, so repeated enables never duplicate rows.
            var panelGeneral = tabPanels[(int)SettingTab.GENERAL];
            if (panelGeneral != null && FindDeep("Row_LogPinned") == null)
            {
                AddPlaceholderRow(panelGeneral, "Row_LogPinned", GetText("TEXT_SETTING_LOG_PINNED", "로그 창 고정하기"));
                var logRow = FindDeep("Row_LogPinned");
                var autoLaunchRow = FindDeep("Row_AutoLaunch");
                if (logRow != null && autoLaunchRow != null && logRow.parent == autoLaunchRow.parent)
                {
                    // The layout groups order rows by sibling index. Placing the new row at the
                    // AutoLaunch index + 1 puts it directly below that row; if the two rows have
                    // different parents, it stays last in the General panel.
                    logRow.SetSiblingIndex(autoLaunchRow.GetSiblingIndex() + 1);
                }
            }

            // Without an ETC panel, none of the rows below are added.
            var panelEtc = tabPanels[(int)SettingTab.ETC];
            if (panelEtc == null) return;

            if (FindDeep("Row_BugReport") == null)
            {
                AddMenuButtonRow(panelEtc, "Row_BugReport", GetText("TEXT_SETTING_BUG_REPORT", "버그 신고 (Steam 토론)"));
                var bug = FindDeep("Row_BugReport");
                // Index 0 makes the bug-report row the first row of its parent.
                if (bug != null) bug.SetSiblingIndex(0);
            }
            if (FindDeep("Row_Shortcuts") == null)
            {
                AddMenuButtonRow(panelEtc, "Row_Shortcuts", GetText("TEXT_SETTING_SHORTCUTS", "단축키 안내"));
                var sc = FindDeep("Row_Shortcuts");
                var bugRow = FindDeep("Row_BugReport");
                // Goes right after the bug-report row, so the two menu buttons lead the panel in
                // that order.
                if (sc != null && bugRow != null && sc.parent == bugRow.parent) sc.SetSiblingIndex(bugRow.GetSiblingIndex() + 1);
            }
            if (FindDeep("Row_VesselConfirm") == null)
            {
                AddPlaceholderRow(panelEtc, "Row_VesselConfirm", GetText("TEXT_SETTING_VESSEL_CONFIRM", "교역선 - 확인창 표시"));
                var vessel = FindDeep("Row_VesselConfirm");
                var sell = FindDeep("Row_SellConfirm");
                // Goes right after the sell-confirm row so the two confirmation toggles sit
                // together. If either row is missing, the vessel row stays where it was appended.
                if (vessel != null && sell != null && vessel.parent == sell.parent) vessel.SetSiblingIndex(sell.GetSiblingIndex() + 1);
            }
        }

        /// <summary>
        /// Replaces the old reset button with a list row. It runs before EnsureExtraRows, so
        /// Row_Reset is appended after the rows StructureEtc built.
        /// </summary>
        void EnsureResetRow()
        {
            var etcPanel = tabPanels[(int)SettingTab.ETC];
            if (etcPanel == null) return;

            // Uses the assigned field first and otherwise searches by name. Whichever is found is
            // only hidden, not destroyed, so WireControls can still bind it.
            var oldResetRoot = resetBtn != null ? resetBtn.transform : FindDeep("Button_Reset");
            if (oldResetRoot != null) oldResetRoot.gameObject.SetActive(false);

            if (FindDeep("Row_Reset") == null)
            {
                AddPlaceholderRow(etcPanel, "Row_Reset", GetText("TEXT_SETTING_RESET_SETTINGS", "설정 초기화"));
            }
        }

        // 프리팹에서 팝업 전반의 폰트 에셋을 찾아 둔다. 옛 자리·새 자리 어디에 있든 가능.
        void CaptureFont()
        {
            // Keeps the font found on the first call. The true argument also searches inactive
            // children, which matters while panels are hidden.
            if (refFont != null) return;
            var allTexts = GetComponentsInChildren<TextMeshProUGUI>(true);
            foreach (var t in allTexts)
                if (t.font != null) { refFont = t.font; break; }
        }

        // 이미 구성됐으면 기존 참조를 다시 잡아 기능을 배선한다 (OnEnable 반복 대비)
        void ResolveRefs(RectTransform frame)
        {
            // Child names come from the enum's ToString, for example "Tab_GRAPHICS" and
            // "Panel_ETC". This matches what BuildStructure creates, and a prefab that already has
            // a TabBar must use the same names. When TabBar or Content is missing, the matching
            // array entries are left as they were.
            var tabRT = frame.Find("TabBar");
            var contentRT = frame.Find("Content");
            for (int i = 0; i < 4; i++)
            {
                string name = ((SettingTab)i).ToString();
                if (tabRT != null)
                {
                    var t = tabRT.Find("Tab_" + name);
                    tabButtons[i] = t != null ? t.GetComponent<Button>() : null;
                }
                if (contentRT != null)
                {
                    var p = contentRT.Find("Panel_" + name);
                    tabPanels[i] = p != null ? p.gameObject : null;
                }
            }
        }

        // ============ 구조 구축 ============
        void BuildStructure(RectTransform frame)
        {
            // Frame을 프리팹 배율과 무관한 640x900 고정 창으로
            frame.anchorMin = frame.anchorMax = frame.pivot = new Vector2(0.5f, 0.5f);
            // Because anchorMin and anchorMax are the same point, sizeDelta is the frame's exact
            // size: 640 by 900, centred.
            frame.sizeDelta = new Vector2(WindowWidth, WindowHeight);
            frame.anchoredPosition = Vector2.zero;

            // 기존 프리팹 잔재: 푸시 알림(항목 제거) + 사용 안 하는 플레이스홀더들
            DestroyChild("Settings/OnOff/PushAlarm");
            DestroyChild("Settings/Menus/Menu1/Button_Attendance");
            DestroyChild("Settings/Menus/Menu2/Button_Contact");
            DestroyChild("Settings/Menus/Menu3");
            DestroyChild("Settings/Menu3");

            // 상단 바: 설정 제목 센터, X(닫기) 우상단
            SetupTitleRect(frame);
            SetupExitRect(frame);

            // 탭 바
            BuildTabBar(frame);

            // 콘텐츠 영역 + 패널 4개
            var content = BuildContentArea(frame);
            // The four panels fill the same content rect on top of each other; ShowTab keeps only
            // one of them active.
            var panels = new GameObject[4];
            for (int i = 0; i < 4; i++)
                panels[i] = BuildPanel(content, ((SettingTab)i).ToString());

            // 기존 설정 프리팹을 패널 안으로 이동해 배치 (새 항목 추가 순서대로 재정렬)
            StructureAudio(panels[(int)SettingTab.AUDIO]);
            StructureGeneral(panels[(int)SettingTab.GENERAL]);
            StructureGraphics(panels[(int)SettingTab.GRAPHICS]);
            StructureEtc(panels[(int)SettingTab.ETC]);

            // 더 이상 AddItem 하지 않는 프리팹 컨테이너는 숨김
            HideIfExists("TopBar");
            HideIfExists("Settings");
        }

        void SetupTitleRect(RectTransform frame)
        {
            // Looks for the title under TopBar first and then as a direct child.
            var title = transform.Find("TopBar/Text_Title") ?? transform.Find("Text_Title");
            if (title == null) return;
            // Passing false keeps local values while reparenting, and those values are then
            // overwritten: top-centre anchor, 18 units below the top, 400 by 60.
            title.SetParent(frame, false);
            var rt = title as RectTransform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.anchoredPosition = new Vector2(0f, -18f);
            rt.sizeDelta = new Vector2(400f, 60f);
            var tmp = title.GetComponent<TextMeshProUGUI>();
            if (tmp != null)
            {
                // The UITextMesh component is removed before the text is set, the same way
                // SetButtonLabel does it, so the localized title set here stays in place.
                SafeDestroy(title.GetComponent<UITextMesh>());
                tmp.text = GetText("TEXT_SETTING", "설정");
                tmp.alignment = TextAlignmentOptions.Center;
            }
        }

        void SetupExitRect(RectTransform frame)
        {
            // Like the title, the close button is moved into the frame and pinned to the top-right
            // corner, 12 units in, at 60 by 60.
            var exitRoot = exitBtn != null ? exitBtn.transform : transform.Find("Button_Exit");
            if (exitRoot == null) return;
            exitRoot.SetParent(frame, false);
            var rt = exitRoot as RectTransform;
            rt.anchorMin = rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(1f, 1f);
            rt.anchoredPosition = new Vector2(-12f, -12f);
            rt.sizeDelta = new Vector2(60f, 60f);
        }

        void BuildTabBar(RectTransform frame)
        {
            // Stretched across the top with 20 units trimmed on each side. It is 52 high and
            // starts 86 below the frame top, under the title at 18..78, so it ends at 138.
            var tabBar = NewRect("TabBar", frame);
            tabBar.anchorMin = new Vector2(0f, 1f);
            tabBar.anchorMax = new Vector2(1f, 1f);
            tabBar.pivot = new Vector2(0.5f, 1f);
            tabBar.sizeDelta = new Vector2(-40f, 52f);
            tabBar.anchoredPosition = new Vector2(0f, -86f);

            var hL = tabBar.gameObject.AddComponent<HorizontalLayoutGroup>();
            hL.spacing = 6f;
            // Forced expansion splits the width evenly. With the 640 frame the bar is 600 wide, so
            // each tab is (600 − 3 × 6) / 4 = 145.5 wide.
            hL.childForceExpandWidth = hL.childForceExpandHeight = true;
            hL.childControlWidth = hL.childControlHeight = true;

            string[] labels = { GetText("TEXT_SETTING_TAB_GENERAL", "일반"),
                                GetText("TEXT_SETTING_TAB_GRAPHICS", "그래픽"),
                                GetText("TEXT_SETTING_TAB_AUDIO", "오디오"),
                                GetText("TEXT_SETTING_TAB_ETC", "기타") };
            for (int i = 0; i < 4; i++)
                NewButton("Tab_" + ((SettingTab)i).ToString(), tabBar, labels[i], 22f);
        }

        RectTransform BuildContentArea(RectTransform frame)
        {
            // Offsets from a full-stretch anchor. With the 640x900 frame this leaves a content
            // area of 640 − 56 = 584 by 900 − 28 − 156 = 716, starting 18 below the tab bar's
            // bottom edge at 138.
            var content = NewRect("Content", frame);
            content.anchorMin = new Vector2(0f, 0f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0.5f, 0.5f);
            // 상단(제목 + 탭 바) 156만큼 비운다.
            content.offsetMin = new Vector2(28f, 28f);
            content.offsetMax = new Vector2(-28f, -156f);
            return content;
        }

        GameObject BuildPanel(RectTransform content, string name)
        {
            // Zero offsets on a full-stretch anchor make each panel fill the content area exactly.
            var panel = NewRect("Panel_" + name, content);
            panel.anchorMin = Vector2.zero;
            panel.anchorMax = Vector2.one;
            panel.offsetMin = Vector2.zero;
            panel.offsetMax = Vector2.zero;

            // With childControlHeight on and force-expand off, each row gets its LayoutElement
            // preferred height rather than a share of the free space.
            var vL = panel.gameObject.AddComponent<VerticalLayoutGroup>();
            vL.spacing = 10f;
            vL.padding = new RectOffset(4, 4, 4, 4);
            vL.childForceExpandWidth = true;
            vL.childForceExpandHeight = false;
            vL.childControlWidth = true;
            vL.childControlHeight = true;
            vL.childAlignment = TextAnchor.UpperCenter;

            return panel.gameObject;
        }

        // 텍스트-슬라이더 행의 시각 구성을 ON/OFF 행(토글) 스타일로 통일해 정돈한다
        void FixAudioRow(Transform rowT)
        {
            // Restyles the slider row to match the switch rows. It is called from WireDesktopRows
            // for the Music row on every wiring pass, so its 64 height replaces the 72 set in
            // StructureAudio.
            if (rowT == null) return;
            var row = rowT.gameObject;
            SetRowHeight(row, 64f);

            var bg = row.GetComponent<Image>();
            if (bg == null) bg = row.AddComponent<Image>();
            bg.color = new Color(1f, 1f, 1f, 0.06f);
            bg.raycastTarget = false; // 슬라이더가 부모 드래그를 가로막지 않도록

            // 구분선(IconOff/IconOn/ListLine)은 이제 쓰지 않으므로 숨김
            foreach (var nm in new[] { "IconOn", "IconOff", "ListLine" })
            {
                var ch = rowT.Find(nm);
                if (ch != null) ch.gameObject.SetActive(false);
            }

            // 라벨: 행 좌측 (스위치 행 라벨과 동일 폭)
            var textRT = rowT.Find("Text") as RectTransform;
            if (textRT != null)
            {
                textRT.anchorMin = new Vector2(0f, 0f);
                textRT.anchorMax = new Vector2(1f, 1f);
                textRT.pivot = new Vector2(0.5f, 0.5f);
                textRT.offsetMin = new Vector2(16f, 0f);
                // The slider is 300 wide and sits 16 from the right edge, covering 16..316 from
                // the right. Ending the label 336 from the right leaves a 20-unit gap between
                // them.
                textRT.offsetMax = new Vector2(-336f, 0f); // 슬라이더(300) + 우측 여백(16) + 여유(20)
                var tmp = textRT.GetComponent<TextMeshProUGUI>();
                if (tmp != null)
                {
                    tmp.alignment = TextAlignmentOptions.Left;
                    tmp.fontSize = 24f;
                    tmp.color = new Color(0.85f, 0.85f, 0.85f);
                }
            }

            // 슬라이더: 행 우측에 고정 폭 (프리팹의 어긋난 rect를 덮어씀)
            var sliderRT = rowT.Find("Slider") as RectTransform;
            if (sliderRT != null)
            {
                // A single anchor point on the right middle, with a right-middle pivot, keeps the
                // slider a fixed 300 by 34 no matter how wide the row is.
                sliderRT.anchorMin = sliderRT.anchorMax = new Vector2(1f, 0.5f);
                sliderRT.pivot = new Vector2(1f, 0.5f);
                sliderRT.anchoredPosition = new Vector2(-16f, 0f);
                sliderRT.sizeDelta = new Vector2(300f, 34f);
            }
        }

        /// <summary>ON/OFF 스위치 + 라벨 공용 행(SkillEffect/BattleEffect)을 라벨 폭에 맞게 정리한다.</summary>
        void FixToggleRow(GameObject row)
        {
            // Pins whichever of SwitchOn, SwitchOff or Button exist to the right edge, 16 in. The
            // label stretches over the rest and ends 220 from the right, so it cannot run under
            // the switch.
            if (row == null) return;
            // 스위치·토글 버튼은 행 우측 고정, 라벨은 남은 좌측 폭에 채운다
            AnchorRight(row.transform.Find("SwitchOn"), 16f);
            AnchorRight(row.transform.Find("SwitchOff"), 16f);
            AnchorRight(row.transform.Find("Button"), 16f);

            var textRT = row.transform.Find("Text") as RectTransform;
            if (textRT != null)
            {
                textRT.anchorMin = new Vector2(0f, 0f);
                textRT.anchorMax = new Vector2(1f, 1f);
                textRT.offsetMin = new Vector2(16f, 0f);
                textRT.offsetMax = new Vector2(-220f, 0f); // 스위치 + 우측 여백(16) + 여유
                var tmp = textRT.GetComponent<TextMeshProUGUI>();
                if (tmp != null) tmp.alignment = TextAlignmentOptions.Left;
            }
        }

        /// <summary>
        /// Changes anchor, pivot and position but not size. A null child or one without a
        /// RectTransform is skipped, because the cast yields null.
        /// </summary>
        void AnchorRight(Transform child, float xFromRight)
        {
            var rt = child as RectTransform;
            if (rt == null) return;
            rt.anchorMin = rt.anchorMax = new Vector2(1f, 0.5f);
            rt.pivot = new Vector2(1f, 0.5f);
            rt.anchoredPosition = new Vector2(-xFromRight, 0f);
        }
        // ============ 기존 프리팹을 패널로 이동하는 배치 ============
        void StructureAudio(GameObject panel)
        {
            // 전체 볼륨은 '배경 음악 볼륨'과 분리한 별도 행으로 둔다 (FixAudioRow 가 행·슬라이더를 우측 정렬해 정리)
            SetRowHeight(Reparent("Settings/OnOff/Music", panel), 72f);
            // A placeholder row holds only a label. Wiring later looks for a Slider inside these
            // rows: the master-volume row falls back to click cycling when none is found, and the
            // effect-volume rows are then left unbound.
            AddPlaceholderRow(panel, "Row_MasterVolume", GetText("TEXT_SETTING_MASTER_VOLUME", "전체 볼륨"));
            AddPlaceholderRow(panel, "Row_BattleSfx", GetText("TEXT_SETTING_BATTLE_SFX", "전투 효과음"));
            AddPlaceholderRow(panel, "Row_UiSfx", GetText("TEXT_SETTING_UI_SFX", "UI 효과음"));
        }

        void StructureGeneral(GameObject panel)
        {
            // The language and Discord buttons keep their icons, unlike the menu rows cloned in
            // AddMenuButtonRow.
            CompactMenuButton(Reparent("Settings/Menus/Menu1/Button_Language", panel), hideIcon: false);
            AddPlaceholderRow(panel, "Row_AlwaysOnTop", GetText("TEXT_SETTING_ALWAYS_ON_TOP", "항상 위에 고정"));
            AddPlaceholderRow(panel, "Row_AutoLaunch", GetText("TEXT_DESKTOP_AUTO_LAUNCH", "데스크톱 시작 시 자동실행"));
            CompactMenuButton(Reparent("Settings/Menus/Menu2/Button_Discord", panel), hideIcon: false);
            // The version text is fixed at build time; RefreshStaticLabels writes it again on
            // every wiring pass.
            AddPlaceholderRow(panel, "Row_Version", GetText("TEXT_SETTING_VERSION", "버전") + " " + VersionDisplay());
        }

        void StructureGraphics(GameObject panel)
        {
            // These placeholders contain no dropdown, so WireFpsRow and WireWindowSizeRow fall
            // back to click cycling and the labels show the current value after " : ".
            AddPlaceholderRow(panel, "Row_MaxFps", GetText("TEXT_SETTING_MAX_FPS", "최대 FPS"));
            AddPlaceholderRow(panel, "Row_WindowSize", GetText("TEXT_SETTING_WINDOW_SIZE", "창 크기"));
            AddPlaceholderRow(panel, "Row_RestoreTransparent", GetText("TEXT_SETTING_RESTORE_TRANSPARENT", "투명한 창 복원"));
            AddPlaceholderRow(panel, "Row_RestoreSize", GetText("TEXT_SETTING_RESTORE_SIZE", "창 크기 복원 (Shift + F11)"));
            // Both effect rows are moved from the old prefab, set to 72 high and laid out with the
            // switch on the right.
            var sk = Reparent("Settings/OnOff/SkillEffect", panel);
            var bt = Reparent("Settings/OnOff/BattleEffect", panel);
            SetRowHeight(sk, 72f);
            SetRowHeight(bt, 72f);
            FixToggleRow(sk);
            FixToggleRow(bt);
        }

        void StructureEtc(GameObject panel)
        {
            AddPlaceholderRow(panel, "Row_SellConfirm", GetText("TEXT_SETTING_SELL_CONFIRM", "판매 시 확인창 표시"));
            AddPlaceholderRow(panel, "Row_LootBoxAlpha", GetText("TEXT_SETTING_LOOTBOX_ALPHA", "전리품 상자 투명도"));
            AddPlaceholderRow(panel, "Row_LootBoxHover", GetText("TEXT_SETTING_LOOTBOX_HOVER", "마우스 오버 전리품 상자 표시"));
            AddPlaceholderRow(panel, "Row_SkillBarAlways", GetText("TEXT_SETTING_SKILLBAR_ALWAYS", "쿨타임 바 항상 표시하기"));
            AddPlaceholderRow(panel, "Row_LockWindowPos", GetText("TEXT_SETTING_LOCK_WINDOW_POS", "해당 위치에 게임 화면 고정"));
            AddPlaceholderRow(panel, "Row_RestorePosition", GetText("TEXT_SETTING_RESTORE_POSITION", "창 위치 복원 (Shift + F12)"));
            AddPlaceholderRow(panel, "Row_OpenLogFolder", GetText("TEXT_SETTING_OPEN_LOG_FOLDER", "로그 폴더 열기"));

            // 설정 초기화는 EnsureResetRow()에서 런타임 행으로 생성한다
        }

        // ============ 컨트롤 배선 (원본 로직 재사용) ============
        void WireControls()
        {
            // Without the game-data singleton or its stored data nothing is bound, including the
            // tabs and the close button. The popup then shows whatever tab ShowTab picked but
            // cannot switch tabs.
            if (SingletonObject<DataGame>.Instance == null || SingletonObject<DataGame>.Instance.clientStoredData == null)
            {
                return;
            }

            // 닫기(X)
            var exit = exitBtn != null ? exitBtn : GetButton(FindDeep("Button_Exit"));
            if (exit != null)
            {
                // Listeners are cleared before each add throughout this method, because it runs on
                // every enable and again after a reset. Without clearing, one click would fire a
                // handler once per past wiring pass.
                exit.onClick.RemoveAllListeners();
                exit.onClick.AddListener(() =>
                {
                    Hide(false);
                    SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_EFFECT_POPUP");
                });
            }

            // 탭 전환
            for (int i = 0; i < 4; i++)
            {
                // A per-iteration copy: a C# for-loop variable is shared by every lambda, so
                // without it every tab button would see i == 4.
                int idx = i;
                if (tabButtons[i] == null) continue;
                tabButtons[i].onClick.RemoveAllListeners();
                tabButtons[i].onClick.AddListener(() => ShowTab((SettingTab)idx));
            }

            // 오디오 탭: 배경음악
            var musicT = FindDeep("Music");
            if (musicT != null)
            {
                bgmIconOn = FindImage(musicT.gameObject, "IconOn");
                bgmIconOff = FindImage(musicT.gameObject, "IconOff");
                var slider = musicT.GetComponentInChildren<Slider>(true);
                if (slider != null)
                {
                    slider.onValueChanged.RemoveAllListeners();
                    // The stored volume is set while no listener is attached, so this does not
                    // save. The direct call that follows then applies the volume, saves it and
                    // sets the icons once.
                    slider.value = SingletonObject<DataGame>.Instance.clientStoredData.BGMVolume;
                    slider.onValueChanged.AddListener(BgmSliderChanged);
                    BgmSliderChanged(slider.value);
                }
            }

            // 그래픽 탭: 스킬/전투 이펙트 ON-OFF
            var skillT = FindDeep("SkillEffect");
            if (skillT != null)
            {
                skillSwitchOn = FindChild(skillT.gameObject, "SwitchOn");
                skillSwitchOff = FindChild(skillT.gameObject, "SwitchOff");
                var btn = skillT.GetComponentInChildren<Button>(true);
                if (btn != null)
                {
                    btn.onClick.RemoveAllListeners();
                    btn.onClick.AddListener(SkillEffectOnOff);
                }
                // Shows the stored state of the first reserved flag; the click handler flips that
                // same index.
                RefreshSwitch(skillSwitchOn, skillSwitchOff, SingletonObject<DataGame>.Instance.clientStoredData.ReservedBoolValues[0]);
            }
            var battleT = FindDeep("BattleEffect");
            if (battleT != null)
            {
                battleSwitchOn = FindChild(battleT.gameObject, "SwitchOn");
                battleSwitchOff = FindChild(battleT.gameObject, "SwitchOff");
                var btn = battleT.GetComponentInChildren<Button>(true);
                if (btn != null)
                {
                    btn.onClick.RemoveAllListeners();
                    btn.onClick.AddListener(BattleEffectOnOff);
                }
                RefreshSwitch(battleSwitchOn, battleSwitchOff, SingletonObject<DataGame>.Instance.clientStoredData.ReservedBoolValues[2]);
            }

            WireButton(FindDeep("Button_Language"), () =>
            {
                ShowLanguagePopup();
                SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON");
            });
            // The old sleep-mode button is hidden on each wiring pass and gets no handler.
            var oldSleepT = FindDeep("Button_SleepMode");
            if (oldSleepT != null)
            {
                oldSleepT.gameObject.SetActive(false);
            }
            WireButton(FindDeep("Button_Discord"), () =>
            {
                GoToSns();
                SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON");
            });
            // The old button and the new row both open the same confirmation through
            // ResetSettings.
            var resetRoot = resetBtn != null ? resetBtn.transform : FindDeep("Button_Reset");
            WireButton(resetRoot, ResetSettings);
            WireRow("Row_Reset", ResetSettings);
            WireRow("Row_Shortcuts", () =>
            {
                UIWorld.ShowShortcutHintPopup();
                SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON");
            });

            // Binds the rows that read from and write to DesktopPrefs and the other stored flags.
            WireDesktopRows();

            // Runs last, so the localized texts it writes take the place of any text set earlier
            // in this pass.
            RefreshStaticLabels();
        }

        void RefreshStaticLabels()
        {
            // The title is looked up under Frame, where SetupTitleRect moves it, either inside
            // TitleBanner or as a direct child.
            var title = transform.Find("Frame/TitleBanner/Text_Title") ?? transform.Find("Frame/Text_Title");
            if (title != null)
            {
                var tmp = title.GetComponent<TextMeshProUGUI>();
                if (tmp != null) tmp.text = GetText("TEXT_SETTING", "설정");
            }

            var tabKeys = new[] { "TEXT_SETTING_TAB_GENERAL", "TEXT_SETTING_TAB_GRAPHICS", "TEXT_SETTING_TAB_AUDIO", "TEXT_SETTING_TAB_ETC" };
            var tabFallback = new[] { "일반", "그래픽", "오디오", "기타" };
            // SetButtonLabel also removes UITextMesh from each tab label, so later localization
            // updates do not overwrite these texts.
            for (int i = 0; i < 4; i++)
            {
                if (tabButtons[i] != null)
                    SetButtonLabel(tabButtons[i].transform, GetText(tabKeys[i], tabFallback[i]));
            }

            SetRowText("Row_BattleSfx", GetText("TEXT_SETTING_BATTLE_SFX", "전투 효과음"));
            SetRowText("Row_UiSfx", GetText("TEXT_SETTING_UI_SFX", "UI 효과음"));
            SetRowText("Row_RestoreTransparent", GetText("TEXT_SETTING_RESTORE_TRANSPARENT", "투명한 창 복원"));
            SetRowText("Row_RestoreSize", GetText("TEXT_SETTING_RESTORE_SIZE", "창 크기 복원 (Shift + F11)"));
            SetRowText("Row_RestorePosition", GetText("TEXT_SETTING_RESTORE_POSITION", "창 위치 복원 (Shift + F12)"));
            SetRowText("Row_OpenLogFolder", GetText("TEXT_SETTING_OPEN_LOG_FOLDER", "로그 폴더 열기"));
            SetRowText("Row_Shortcuts", GetText("TEXT_SETTING_SHORTCUTS", "단축키 안내"));
            SetRowText("Row_Version", GetText("TEXT_SETTING_VERSION", "버전") + " " + VersionDisplay());

            var resetRoot = resetBtn != null ? resetBtn.transform : FindDeep("Button_Reset");
            if (resetRoot != null) SetButtonLabel(resetRoot, GetText("TEXT_SETTING_RESET_SETTINGS", "설정 초기화"));
            SetRowText("Row_Reset", GetText("TEXT_SETTING_RESET_SETTINGS", "설정 초기화"));
        }

        void WireDesktopRows()
        {
            // Every call below does nothing when its row name is not found under the popup.
            WireToggleRow("Row_AlwaysOnTop", ToggleAlwaysOnTop);
            WireToggleRow("Row_AutoLaunch", ToggleAutoLaunch);
            WireToggleRow("Row_LockWindowPos", ToggleWindowPosLock);
            WireToggleRow("Row_EnchantConfirm", ToggleEnchantConfirm);
            WireToggleRow("Row_SellConfirm", ToggleSellConfirm);
            WireToggleRow("Row_LootBoxHover", ToggleLootBoxHover);
            WireToggleRow("Row_SkillBarAlways", ToggleSkillBarAlways);
            WireToggleRow("Row_LogPinned", ToggleLogPinned);
            WireToggleRow("Row_VesselConfirm", ToggleVesselConfirm);
            WireRow("Row_BugReport", OpenBugReport);

            WireLootBoxAlphaRow();
            WireFpsRow();
            WireWindowSizeRow();
            WireRow("Row_RestoreTransparent", RestoreTransparentWindow);
            WireRow("Row_RestoreSize", RestoreWindowSize);
            WireRow("Row_RestorePosition", RestoreWindowPosition);
            WireMasterVolumeRow();
            WireSfxBusRows();
            WireRow("Row_OpenLogFolder", OpenLogFolder);

            // Done here rather than while building, so the Music row is restyled on every wiring
            // pass, whether the structure was just built or already existed.
            FixAudioRow(FindDeep("Music"));
            // Applies the stored frame cap and master volume on each wiring pass, so the running
            // game matches the saved preferences.
            DesktopPrefs.ApplyMaxFps();
            DesktopPrefs.ApplyMasterVolume();
            RefreshDesktopRowLabels();
        }

        void RefreshDesktopRowLabels()
        {
            // When a row has SwitchOn and SwitchOff children, the state is shown by those objects;
            // otherwise the label gets " : ON" or " : OFF" added.
            RefreshToggleRow("Row_AlwaysOnTop", GetText("TEXT_SETTING_ALWAYS_ON_TOP", "항상 위에 고정"), DesktopPrefs.GetAlwaysOnTop());
            RefreshToggleRow("Row_AutoLaunch", GetText("TEXT_DESKTOP_AUTO_LAUNCH", "데스크톱 시작 시 자동실행"), DesktopAutoLaunch.IsEnabled());
            RefreshToggleRow("Row_LockWindowPos", GetText("TEXT_SETTING_LOCK_WINDOW_POS", "해당 위치에 게임 화면 고정"), DesktopPrefs.GetWindowPosLocked());
            RefreshToggleRow("Row_EnchantConfirm", GetText("TEXT_SETTING_ENCHANT_SKIP", "인챈트 확인창 생략 (파괴 강화 제외)"), SingletonObject<DataGame>.Instance.clientStoredData.EnchantConfirmDisabled);
            // The data stores "disabled" while the row shows "display the confirmation", so the
            // value is negated. SellConfirmDisabled = false shows as ON.
            RefreshToggleRow("Row_SellConfirm", GetText("TEXT_SETTING_SELL_CONFIRM", "판매 시 확인창 표시"), !SingletonObject<DataGame>.Instance.clientStoredData.SellConfirmDisabled);
            RefreshToggleRow("Row_LootBoxHover", GetText("TEXT_SETTING_LOOTBOX_HOVER", "마우스 오버 전리품 상자 표시"), SingletonObject<DataGame>.Instance.clientStoredData.LootBoxHoverOnly);
            RefreshToggleRow("Row_SkillBarAlways", GetText("TEXT_SETTING_SKILLBAR_ALWAYS", "쿨타임 바 항상 표시하기"), SingletonObject<DataGame>.Instance.clientStoredData.SkillBarAlwaysVisible);
            RefreshToggleRow("Row_LogPinned", GetText("TEXT_SETTING_LOG_PINNED", "로그 창 고정하기"), SingletonObject<DataGame>.Instance.clientStoredData.LogBarPinned);
            RefreshToggleRow("Row_VesselConfirm", GetText("TEXT_SETTING_VESSEL_CONFIRM", "교역선 - 확인창 표시"), !SingletonObject<DataGame>.Instance.clientStoredData.VesselConfirmDisabled);
            SetRowText("Row_BugReport", GetText("TEXT_SETTING_BUG_REPORT", "버그 신고 (Steam 토론)"));
            SetRowText("Row_LootBoxAlpha", GetText("TEXT_SETTING_LOOTBOX_ALPHA", "전리품 상자 투명도"));

            // A value of 0 or less means no cap and is shown with the unlimited text.
            int fps = DesktopPrefs.GetMaxFps();
            var fpsText = fps <= 0 ? GetText("TEXT_SETTING_UNLIMITED", "무제한") : fps.ToString();
            if (fpsDropdown != null)
            {
                SetRowText("Row_MaxFps", GetText("TEXT_SETTING_MAX_FPS", "최대 FPS"));
                // If the stored FPS is not in FpsSteps, for example 75, IndexOf returns −1 and the
                // dropdown keeps its previous selection. SetValueWithoutNotify keeps the change
                // handler from running.
                int fi = Array.IndexOf(FpsSteps, fps);
                if (fi >= 0) fpsDropdown.SetValueWithoutNotify(fi);
            }
            else
            {
                SetRowText("Row_MaxFps", GetText("TEXT_SETTING_MAX_FPS", "최대 FPS") + " : " + fpsText);
            }

            var windowController = DesktopWindowScaleController.Instance;
            // Falls back to scale index 0 when no scale controller exists.
            int currentIndex = windowController != null ? windowController.CurrentScaleIndex : 0;
            if (scaleDropdown != null)
            {
                SetRowText("Row_WindowSize", GetText("TEXT_SETTING_WINDOW_SIZE", "창 크기"));
                // Rebuilding also reselects the option for the controller's current scale.
                RebuildScaleDropdownOptions();
            }
            else
            {
                SetRowText("Row_WindowSize", GetText("TEXT_SETTING_WINDOW_SIZE", "창 크기") + " : " + DesktopWindowScaleController.ScaleLabelAt(currentIndex));
            }
            // 전체 볼륨: 슬라이더가 있으면 값만 맞추고, 없으면 라벨에 퍼센트를 표시한다
            if (masterSlider != null)
            {
                SetRowText("Row_MasterVolume", GetText("TEXT_SETTING_MASTER_VOLUME", "전체 볼륨"));
                masterSlider.SetValueWithoutNotify(DesktopPrefs.GetMasterVolume());
            }
            else
            {
                // A stored 0.75 becomes RoundToInt(75) = 75, shown as "75%".
                SetRowText("Row_MasterVolume", GetText("TEXT_SETTING_MASTER_VOLUME", "전체 볼륨") + " : " + Mathf.RoundToInt(DesktopPrefs.GetMasterVolume() * 100f) + "%");
            }
        }

        /// <summary>
        /// Binds only the row's Button child, the ON/OFF area on the right, and activates it in
        /// case it was hidden. Only when no such child exists is the whole row made clickable
        /// through WireRow.
        /// </summary>
        void WireToggleRow(string rowName, UnityAction action)
        {
            var row = FindDeep(rowName);
            if (row == null) return;
            // 행 전체가 아니라 행 안의 Button(우측 ON/OFF 토글 영역)에만 바인딩
            var button = row.Find("Button") != null ? row.Find("Button").GetComponent<Button>() : null;
            if (button != null)
            {
                button.gameObject.SetActive(true);
                button.onClick.RemoveAllListeners();
                button.onClick.AddListener(action);
                return;
            }
            WireRow(rowName, action);
        }

        /// <summary>
        /// Switch visuals take priority. The text form is used only when either SwitchOn or
        /// SwitchOff is missing.
        /// </summary>
        void RefreshToggleRow(string rowName, string label, bool isOn)
        {
            var row = FindDeep(rowName);
            if (row == null) return;
            var onT = row.Find("SwitchOn");
            var offT = row.Find("SwitchOff");
            if (onT != null && offT != null)
            {
                onT.gameObject.SetActive(isOn);
                offT.gameObject.SetActive(!isOn);
                SetRowText(rowName, label);
            }
            else
            {
                SetRowText(rowName, label + " : " + OnOff(isOn));
            }
        }

        /// <summary>
        /// Without a slider in the row, clicking the row steps through VolumeSteps.
        /// </summary>
        void WireMasterVolumeRow()
        {
            var masterT = FindDeep("Row_MasterVolume");
            masterSlider = masterT != null ? masterT.GetComponentInChildren<Slider>(true) : null;
            if (masterSlider == null)
            {
                WireRow("Row_MasterVolume", CycleMasterVolume);
                return;
            }
            masterSlider.onValueChanged.RemoveAllListeners();
            masterSlider.minValue = 0f;
            masterSlider.maxValue = 1f;
            // The range is forced to 0..1 and the stored value is set without notify, so opening
            // the popup writes nothing to DesktopPrefs.
            masterSlider.SetValueWithoutNotify(DesktopPrefs.GetMasterVolume());
            masterSlider.onValueChanged.AddListener(OnMasterVolumeChanged);
        }

        /// <summary>
        /// Stores the new volume first and then applies the stored value.
        /// </summary>
        void OnMasterVolumeChanged(float v)
        {
            DesktopPrefs.SetMasterVolume(v);
            DesktopPrefs.ApplyMasterVolume();
        }

        void WireSfxBusRows()
        {
            // Each slider is bound to the matching stored volume; a row without a slider gets no
            // binding.
            battleSfxSlider = WireBusSlider("Row_BattleSfx", SingletonObject<DataGame>.Instance.clientStoredData.BattleSFXVolume, OnBattleSfxChanged);
            uiSfxSlider = WireBusSlider("Row_UiSfx", SingletonObject<DataGame>.Instance.clientStoredData.UISFXVolume, OnUiSfxChanged);
        }

        /// <summary>
        /// Returns null when the row or its slider is missing, so the caller can choose a fallback.
        /// The stored value is clamped for display, so a stored 1.3 shows as 1.
        /// </summary>
        Slider WireBusSlider(string rowName, float value, UnityAction<float> onChanged)
        {
            var row = FindDeep(rowName);
            var slider = row != null ? row.GetComponentInChildren<Slider>(true) : null;
            if (slider == null) return null;
            slider.onValueChanged.RemoveAllListeners();
            slider.minValue = 0f;
            slider.maxValue = 1f;
            slider.SetValueWithoutNotify(Mathf.Clamp01(value));
            slider.onValueChanged.AddListener(onChanged);
            return slider;
        }

        void OnBattleSfxChanged(float v)
        {
            // Clamped again before saving, in case a slider's range was changed elsewhere.
            SingletonObject<DataGame>.Instance.clientStoredData.BattleSFXVolume = Mathf.Clamp01(v);
            SingletonObject<DataGame>.Instance.SaveClientStoredData();
        }

        void OnUiSfxChanged(float v)
        {
            SingletonObject<DataGame>.Instance.clientStoredData.UISFXVolume = Mathf.Clamp01(v);
            SingletonObject<DataGame>.Instance.SaveClientStoredData();
            // Plays the button effect after the new UI level is saved, on every value change
            // including each step of a drag.
            SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON");
        }

        void WireFpsRow()
        {
            var row = FindDeep("Row_MaxFps");
            fpsDropdown = row != null ? row.GetComponentInChildren<TMP_Dropdown>(true) : null;
            if (fpsDropdown == null)
            {
                // 드롭다운 에셋을 못 찾은 폴백: 클릭으로 순환
                WireRow("Row_MaxFps", CycleMaxFps);
                return;
            }
            // Options are rebuilt on each wiring pass. The selection is not set here:
            // RefreshDesktopRowLabels, which runs at the end of WireDesktopRows, selects the index
            // that matches the stored FPS.
            fpsDropdown.onValueChanged.RemoveAllListeners();
            fpsDropdown.ClearOptions();
            var opts = new List<string>();
            for (int i = 0; i < FpsSteps.Length; i++)
                opts.Add(FpsSteps[i] <= 0 ? GetText("TEXT_SETTING_UNLIMITED", "무제한") : "FPS " + FpsSteps[i]);
            fpsDropdown.AddOptions(opts);
            fpsDropdown.onValueChanged.AddListener(OnFpsDropdownChanged);
        }

        void OnFpsDropdownChanged(int idx)
        {
            // Clamped so an out-of-range index cannot go past the end of FpsSteps.
            idx = Mathf.Clamp(idx, 0, FpsSteps.Length - 1);
            DesktopPrefs.SetMaxFps(FpsSteps[idx]);
            DesktopPrefs.ApplyMaxFps();
        }

        /// <summary>
        /// Without a dropdown, clicks step through the scales and open the same confirmation.
        /// </summary>
        void WireWindowSizeRow()
        {
            var row = FindDeep("Row_WindowSize");
            scaleDropdown = row != null ? row.GetComponentInChildren<TMP_Dropdown>(true) : null;
            if (scaleDropdown == null)
            {
                // 드롭다운 에셋을 못 찾은 폴백: 클릭으로 순환
                WireRow("Row_WindowSize", CycleWindowScale);
                return;
            }
            RebuildScaleDropdownOptions();
        }

        /// <summary>창 크기 드롭다운 옵션을 다시 만든다.</summary>
        void RebuildScaleDropdownOptions()
        {
            // The listener is removed before clearing, filling and reselecting, and added back
            // only at the end. That way rebuilding never calls OnScaleDropdownChanged, which would
            // otherwise try to apply the scale again.
            if (scaleDropdown == null) return;
            var ctrl = DesktopWindowScaleController.Instance;
            scaleDropdown.onValueChanged.RemoveAllListeners();
            scaleDropdown.ClearOptions();
            scaleOptionMap.Clear();

            var opts = new List<string>();
            int current = ctrl != null ? ctrl.CurrentScaleIndex : 0;
            int currentOption = 0;
            for (int i = 0; i < DesktopWindowScaleController.ScaleCount; i++)
            {
                // Remembers which option matches the current scale. If the current index is
                // outside 0..ScaleCount−1, option 0 stays selected.
                if (i == current) currentOption = opts.Count;
                scaleOptionMap.Add(i);
                opts.Add(DesktopWindowScaleController.ScaleLabelAt(i));
            }
            scaleDropdown.AddOptions(opts);
            scaleDropdown.SetValueWithoutNotify(currentOption);
            scaleDropdown.RefreshShownValue();
            scaleDropdown.onValueChanged.AddListener(OnScaleDropdownChanged);
        }

        /// <summary>
        /// Each failure path rebuilds the options so the dropdown snaps back to the scale that is
        /// really in effect.
        /// </summary>
        void OnScaleDropdownChanged(int opt)
        {
            var ctrl = DesktopWindowScaleController.Instance;
            if (ctrl == null)
            {
                Popup.Notification(GetText("TEXT_SETTING_BUILD_ONLY", "빌드에서만 동작합니다."));
                RebuildScaleDropdownOptions();
                return;
            }
            // Ignores indexes that the map does not cover.
            if (opt < 0 || opt >= scaleOptionMap.Count) return;

            int targetIndex = scaleOptionMap[opt];
            int prevIndex = ctrl.CurrentScaleIndex;
            // Choosing the scale already in effect starts no confirmation.
            if (targetIndex == prevIndex) return;

            // The false argument is passed as-is. On success the previous index is handed to the
            // confirmation coroutine so it can be restored.
            if (!ctrl.TrySetScaleIndex(targetIndex, false))
            {
                Popup.Notification(GetText("TEXT_SETTING_SCALE_TOO_BIG", "화면 크기를 초과하여 변경할 수 없습니다."));
                RebuildScaleDropdownOptions();
                return;
            }

            // 적용됨 — 10초 내 확답이 없으면 이전 크기로 되돌린다 (화면 밖으로 벗어나 복구 불가 방지)
            StartScaleConfirm(prevIndex);
        }

        /// <summary>
        /// Handle of the running confirmation countdown; null when none is running.
        /// </summary>
        Coroutine scaleConfirmCo;

        void StartScaleConfirm(int prevIndex)
        {
            // Only one countdown runs at a time. After two quick changes A→B→C, the first
            // countdown is stopped and any revert returns to B, not A.
            if (scaleConfirmCo != null) StopCoroutine(scaleConfirmCo);
            scaleConfirmCo = StartCoroutine(ScaleConfirmCo(prevIndex));
        }

        /// <summary>
        /// The OK and Cancel callbacks set these flags, and the loop below polls them once per
        /// frame.
        /// </summary>
        IEnumerator ScaleConfirmCo(int prevIndex)
        {
            bool done = false;
            bool confirmed = false;
            string title = GetText("TEXT_SETTING_SCALE_CONFIRM_TITLE", "주의");
            string body = GetText("TEXT_SETTING_SCALE_CONFIRM_BODY",
                "창 크기가 변경되었습니다. 이대로 적용하시겠습니까?\n(문제가 생기면 Ctrl + '-' 로 창을 줄일 수 있습니다.)");
            string countdownPrefix = GetText("TEXT_SETTING_SCALE_REVERT_COUNTDOWN", "잠시 후 이전 크기로 복구됩니다....");

            Popup.ShowOKCancel(Popup.DefaultSize, title, body, TextAlignmentOptions.Center,
                () => { done = true; confirmed = true; },
                () => { done = true; },
                "TEXT_OK", "TEXT_CANCEL", true);

            // 생성된 확인창 인스턴스에서 본문·취소 버튼을 찾아 카운트다운을 표시/동기화한다
            TextMeshProUGUI contentTmp = null;
            Button cancelBtn = null;
            // Looks for a child of "Canvas Top" whose name equals the title text. If none is
            // found, the countdown still runs, but the text is not updated and the timeout cannot
            // press Cancel.
            var canvasTop = GameObject.Find("Canvas Top");
            Transform clone = null;
            if (canvasTop != null) clone = canvasTop.transform.Find(title);
            if (clone != null)
            {
                var content = clone.Find("BG/Content");
                if (content != null) contentTmp = content.GetComponent<TextMeshProUGUI>();
                var cancel = clone.Find("BG/Cancel");
                if (cancel != null) cancelBtn = cancel.GetComponent<Button>();
            }

            // Counts ten seconds of unscaled time, so a paused or slowed timeScale does not
            // stretch the countdown.
            float remain = 10f;
            int lastShown = -1;
            while (!done && remain > 0f)
            {
                // Rounds up, so with 9.3 seconds left it shows 10. The text is rewritten only when
                // the whole second changes.
                int sec = Mathf.CeilToInt(remain);
                if (contentTmp != null && sec != lastShown)
                {
                    lastShown = sec;
                    contentTmp.text = body + "\n\n" + countdownPrefix + " " + sec;
                }
                if (clone != null && clone.gameObject == null) break; // 창이 사라지면 종료
                yield return null;
                remain -= Time.unscaledDeltaTime;
            }

            // Both Cancel and the timeout revert to the previous scale. Only on timeout is the
            // dialog's Cancel button clicked from code, which runs that button's own onClick
            // listeners.
            if (!confirmed)
            {
                var ctrl = DesktopWindowScaleController.Instance;
                if (ctrl != null) ctrl.TrySetScaleIndex(prevIndex, true);
                if (!done && cancelBtn != null) cancelBtn.onClick.Invoke();
            }
            else
            {
                // After OK, the percentage for the current scale index is saved to DesktopPrefs.
                var ctrl = DesktopWindowScaleController.Instance;
                if (ctrl != null) DesktopPrefs.SetWindowScalePercent(
                    DesktopWindowScaleController.ScalePercentAt(ctrl.CurrentScaleIndex));
            }

            // Whatever the outcome, the row text and dropdown are synced with the final scale, and
            // the handle is cleared so a new countdown can start.
            RefreshDesktopRowLabels();
            scaleConfirmCo = null;
        }

        string OnOff(bool v) { return v ? "ON" : "OFF"; }
        void ToggleAlwaysOnTop()
        {
            // The new state comes from DesktopPrefs, not from the window. The window flag is set
            // only if a UniWindowController exists; otherwise only the preference changes.
            bool next = !DesktopPrefs.GetAlwaysOnTop();
            DesktopPrefs.SetAlwaysOnTop(next);
            var window = FindFirstObjectByType<UniWindowController>();
            if (window != null) window.isTopmost = next;
            RefreshDesktopRowLabels();
        }

        void ToggleEnchantConfirm()
        {
            var data = SingletonObject<DataGame>.Instance.clientStoredData;
            // Flips, saves and refreshes. The sell, vessel, loot-box hover and skill-bar toggles
            // below follow the same three steps.
            data.EnchantConfirmDisabled = !data.EnchantConfirmDisabled;
            SingletonObject<DataGame>.Instance.SaveClientStoredData();
            RefreshDesktopRowLabels();
        }

        void ToggleSellConfirm()
        {
            var data = SingletonObject<DataGame>.Instance.clientStoredData;
            data.SellConfirmDisabled = !data.SellConfirmDisabled;
            SingletonObject<DataGame>.Instance.SaveClientStoredData();
            RefreshDesktopRowLabels();
        }

        void ToggleVesselConfirm()
        {
            var data = SingletonObject<DataGame>.Instance.clientStoredData;
            data.VesselConfirmDisabled = !data.VesselConfirmDisabled;
            SingletonObject<DataGame>.Instance.SaveClientStoredData();
            RefreshDesktopRowLabels();
        }

        void ToggleLogPinned()
        {
            // Reads the current flag from stored data but writes it only through
            // BattleLogBar.SetPinned; nothing here saves it directly.
            bool next = !SingletonObject<DataGame>.Instance.clientStoredData.LogBarPinned;
            BattleLogBar.SetPinned(next);
            RefreshDesktopRowLabels();
        }

        void OpenBugReport()
        {
            Application.OpenURL(BugReportURL);
        }

        const string BugReportURL = "https://steamcommunity.com/app/YOUR_APP_ID/discussions/";

        void ToggleLootBoxHover()
        {
            var data = SingletonObject<DataGame>.Instance.clientStoredData;
            data.LootBoxHoverOnly = !data.LootBoxHoverOnly;
            SingletonObject<DataGame>.Instance.SaveClientStoredData();
            // Also refreshes the loot-box HUD so the new hover rule is applied at once.
            BattleRandomBoxHud.RefreshAlpha();
            RefreshDesktopRowLabels();
        }

        void ToggleSkillBarAlways()
        {
            var data = SingletonObject<DataGame>.Instance.clientStoredData;
            data.SkillBarAlwaysVisible = !data.SkillBarAlwaysVisible;
            SingletonObject<DataGame>.Instance.SaveClientStoredData();
            RefreshDesktopRowLabels();
        }

        void WireLootBoxAlphaRow()
        {
            var slider = WireBusSlider("Row_LootBoxAlpha", SingletonObject<DataGame>.Instance.clientStoredData.LootBoxAlpha, OnLootBoxAlphaChanged);
            // Raises the slider's minimum to 0.1, matching the clamp in OnLootBoxAlphaChanged.
            // Without a slider, clicking the row steps through preset values.
            if (slider != null) slider.minValue = 0.1f;
            else WireRow("Row_LootBoxAlpha", CycleLootBoxAlpha);
        }

        void OnLootBoxAlphaChanged(float v)
        {
            // Stored opacity always stays within 0.1..1, whichever control changed it.
            SingletonObject<DataGame>.Instance.clientStoredData.LootBoxAlpha = Mathf.Clamp(v, 0.1f, 1f);
            SingletonObject<DataGame>.Instance.SaveClientStoredData();
            BattleRandomBoxHud.RefreshAlpha();
        }

        void CycleLootBoxAlpha()
        {
            float a = SingletonObject<DataGame>.Instance.clientStoredData.LootBoxAlpha;
            // Steps 1 → 0.7 → 0.4 → 0.1 → 1. Values between thresholds drop into the next band:
            // 0.5 is not above 0.6 but is above 0.3, so it becomes 0.1.
            float next = a > 0.9f ? 0.7f : a > 0.6f ? 0.4f : a > 0.3f ? 0.1f : 1f;
            OnLootBoxAlphaChanged(next);
            RefreshDesktopRowLabels();
        }

        void ToggleWindowPosLock()
        {
            // Stores the flipped lock and then applies the stored value.
            DesktopPrefs.SetWindowPosLocked(!DesktopPrefs.GetWindowPosLocked());
            DesktopPrefs.ApplyWindowPosLock();
            RefreshDesktopRowLabels();
        }

        void ToggleAutoLaunch()
        {
            // SetEnabled reports failure by returning false. The refresh afterwards reads
            // IsEnabled again, so the row shows the real OS state either way.
            if (!DesktopAutoLaunch.SetEnabled(!DesktopAutoLaunch.IsEnabled()))
            {
                Popup.Notification(GetText("TEXT_DESKTOP_AUTO_LAUNCH_FAILED", "자동실행 설정에 실패했습니다."));
            }
            RefreshDesktopRowLabels();
        }
        void CycleMaxFps()
        {
            int current = DesktopPrefs.GetMaxFps();
            int idx = Array.IndexOf(FpsSteps, current);
            // IndexOf returns −1 for a value not in FpsSteps, giving (−1 + 1 + 5) % 5 = 0, so 30.
            // From 144 (index 3) the next is index 4, unlimited, and from there index 0.
            int next = (idx + 1 + FpsSteps.Length) % FpsSteps.Length;
            DesktopPrefs.SetMaxFps(FpsSteps[next]);
            DesktopPrefs.ApplyMaxFps();
            RefreshDesktopRowLabels();
        }

        void CycleWindowScale()
        {
            var ctrl = DesktopWindowScaleController.Instance;
            if (ctrl == null)
            {
                Popup.Notification(GetText("TEXT_SETTING_BUILD_ONLY", "빌드에서만 동작합니다."));
                return;
            }
            int prev = ctrl.CurrentScaleIndex;
            // Steps to the next scale and wraps after the last one. If the controller refuses the
            // larger size, it drops to index 0.
            int next = (prev + 1) % DesktopWindowScaleController.ScaleCount;
            if (!ctrl.TrySetScaleIndex(next, false))
                ctrl.TrySetScaleIndex(0, false);
            // The confirmation starts only when the scale really changed, which covers the case
            // where both attempts failed.
            if (ctrl.CurrentScaleIndex != prev) StartScaleConfirm(prev);
            RefreshDesktopRowLabels();
        }

        void RestoreTransparentWindow()
        {
            // 투명 창이 사실상 사라진 경우 복원용.
            // 투명 상태를 한 번 껐다 켜서 클릭-스루 영역을 다시 전체 창으로 갱신한다.
            var window = FindFirstObjectByType<UniWindowController>();
            if (window != null)
            {
                // Turning transparency off and then on again is the refresh described above; hit
                // testing is then switched on again.
                window.isTransparent = false;
                window.isTransparent = true;
                window.isHitTestEnabled = true;
                Popup.Notification(GetText("TEXT_SETTING_TRANSPARENT_RESTORED", "투명 창을 복원했습니다."));
            }
            else
            {
                Popup.Notification(GetText("TEXT_SETTING_BUILD_ONLY", "빌드에서만 동작합니다."));
            }
        }

        void RestoreWindowSize()
        {
            var ctrl = DesktopWindowScaleController.Instance;
            if (ctrl == null)
            {
                Popup.Notification(GetText("TEXT_SETTING_BUILD_ONLY", "빌드에서만 동작합니다."));
                return;
            }
            // Restoring the size can change the scale index, so the row label is refreshed. The
            // position restore below touches no row text and does not refresh.
            ctrl.RestoreWindowSize();
            RefreshDesktopRowLabels();
        }

        void RestoreWindowPosition()
        {
            var ctrl = DesktopWindowScaleController.Instance;
            if (ctrl == null)
            {
                Popup.Notification(GetText("TEXT_SETTING_BUILD_ONLY", "빌드에서만 동작합니다."));
                return;
            }
            ctrl.RestoreWindowPosition();
        }

        /// <summary>전체 볼륨 행을 100/75/50/25/0% 순환으로 조작한다.</summary>
        void CycleMasterVolume()
        {
            float current = DesktopPrefs.GetMasterVolume();
            // The current volume matches a step when it is within 0.01. With no match the search
            // stays at index 0, so a custom 0.6 moves to 0.75, and 0 (index 4) wraps to 1.
            int nextIdx = 0;
            for (int i = 0; i < VolumeSteps.Length; i++)
            {
                if (Mathf.Abs(VolumeSteps[i] - current) < 0.01f) { nextIdx = i; break; }
            }
            float next = VolumeSteps[(nextIdx + 1) % VolumeSteps.Length];
            DesktopPrefs.SetMasterVolume(next);
            DesktopPrefs.ApplyMasterVolume();
            RefreshDesktopRowLabels();
        }

        void OpenLogFolder()
        {
            // An empty console log path, which can occur on some platforms, ends with a
            // notification.
            string logPath = Application.consoleLogPath;
            if (string.IsNullOrEmpty(logPath))
            {
                Popup.Notification(GetText("TEXT_SETTING_LOG_FOLDER_FAILED", "로그 폴더를 찾을 수 없습니다."));
                return;
            }
            string logDir = System.IO.Path.GetDirectoryName(logPath);
            // The log directory is turned into a file URI so that OpenURL opens the folder.
            Application.OpenURL(new Uri(logDir).AbsoluteUri);
            Debug.Log("[Setting] 로그 폴더 열기: " + logDir);
        }
        /// <summary>
        /// Makes any row clickable. It adds a Button if the row has none and uses the row's Image,
        /// if present, as the target graphic for highlighting. Existing listeners are replaced.
        /// </summary>
        void WireRow(string rowName, UnityAction action)
        {
            var row = FindDeep(rowName);
            if (row == null)
            {
                return;
            }
            var button = row.GetComponent<Button>();
            if (button == null)
            {
                button = row.gameObject.AddComponent<Button>();
                var image = row.GetComponent<Image>();
                if (image != null)
                {
                    button.targetGraphic = image;
                }
            }
            button.onClick.RemoveAllListeners();
            button.onClick.AddListener(action);
        }
        void SetRowText(string rowName, string text)
        {
            var row = FindDeep(rowName);
            if (row == null)
            {
                return;
            }
            // Writes to the first TextMeshPro found under the row, inactive ones included. For
            // placeholder rows that is the label; for cloned menu rows it is whichever label comes
            // first in the clone.
            var tmp = row.GetComponentInChildren<TextMeshProUGUI>(true);
            if (tmp != null)
            {
                tmp.text = text;
            }
        }
        /// <summary>
        /// Only the chosen panel stays active. Its tab button is set non-interactable, and every
        /// other tab button is interactable.
        /// </summary>
        void ShowTab(SettingTab tab)
        {
            currentTab = tab;
            for (int i = 0; i < 4; i++)
            {
                if (tabPanels[i] != null) tabPanels[i].SetActive(i == (int)tab);
                if (tabButtons[i] != null) tabButtons[i].interactable = (i != (int)tab);
            }
        }

        void BgmSliderChanged(float value)
        {
            // Saves on every value change, so a drag saves once per step. The on icon shows for
            // any volume above 0.
            SingletonObject<DataGame>.Instance.clientStoredData.BGMVolume = value;
            SingletonObject<DataGame>.Instance.SaveClientStoredData();
            SingletonObject<SoundManager>.Instance.SetBGMVolume(value);
            SetIcon(bgmIconOn, bgmIconOff, value > 0f);
        }
        void SkillEffectOnOff()
        {
            // Index 0 is the skill-effect flag that WireControls reads when showing this row's
            // switch.
            bool next = !SingletonObject<DataGame>.Instance.clientStoredData.ReservedBoolValues[0];
            SingletonObject<DataGame>.Instance.clientStoredData.ReservedBoolValues[0] = next;
            SingletonObject<DataGame>.Instance.SaveClientStoredData();
            RefreshSwitch(skillSwitchOn, skillSwitchOff, next);
        }

        void BattleEffectOnOff()
        {
            // Index 2 is the battle-effect flag shown by this row's switch; the same index is
            // reset by DoResetSettings.
            bool next = !SingletonObject<DataGame>.Instance.clientStoredData.ReservedBoolValues[2];
            SingletonObject<DataGame>.Instance.clientStoredData.ReservedBoolValues[2] = next;
            SingletonObject<DataGame>.Instance.SaveClientStoredData();
            RefreshSwitch(battleSwitchOn, battleSwitchOff, next);
        }
        void ShowLanguagePopup()
        {
            if (languagePopup != null) languagePopup.SetActive(true);
        }
        void GoToSns()
        {
            Application.OpenURL("https://discord.gg/EXAMPLE");
        }

        void Saving()
        {
            var canvasMain = GameObject.Find("Canvas Main");
            if (canvasMain != null)
            {
                var main = canvasMain.GetComponent<CanvasMain>();
                if (main != null) main.SetLowMode(true);
                Hide(false);
            }
        }
        void ResetSettings()
        {
            // The reset runs only from the OK callback; Cancel has no action. The new dialog is
            // then moved over this window.
            var confirm = Popup.ShowOKCancel(Popup.DefaultSize,
                GetText("TEXT_SETTING_RESET_SETTINGS", "설정 초기화"),
                GetText("TEXT_SETTING_RESET_SETTINGS_DESC", "언어를 제외한 이 창의 모든 설정이 기본값으로 되돌아갑니다.\n계속하시겠습니까?"),
                TextAlignmentOptions.Center, DoResetSettings, null, "TEXT_OK", "TEXT_CANCEL", true);
            CenterConfirmOverFrame(confirm);
        }

        void DoResetSettings()
        {
            // A fresh ClientStoredData after Init supplies the default values. Only the fields
            // this window edits are copied, so language and other stored data stay as they are.
            var data = SingletonObject<DataGame>.Instance.clientStoredData;
            var defaults = new ClientStoredData();
            defaults.Init();

            data.BGMVolume = defaults.BGMVolume;
            data.BattleSFXVolume = defaults.BattleSFXVolume;
            data.UISFXVolume = defaults.UISFXVolume;
            data.SkillBarAlwaysVisible = defaults.SkillBarAlwaysVisible;
            data.EnchantConfirmDisabled = defaults.EnchantConfirmDisabled;
            data.SellConfirmDisabled = defaults.SellConfirmDisabled;
            data.VesselConfirmDisabled = defaults.VesselConfirmDisabled;
            data.LootBoxAlpha = defaults.LootBoxAlpha;
            data.LootBoxHoverOnly = defaults.LootBoxHoverOnly;
            data.ReservedBoolValues[0] = defaults.ReservedBoolValues[0]; // 스킬 이펙트
            data.ReservedBoolValues[2] = defaults.ReservedBoolValues[2]; // 전투 이펙트
            // Saves once after all copies, and before the side effects below read the new values.
            SingletonObject<DataGame>.Instance.SaveClientStoredData();

            // The pinned state goes through BattleLogBar.SetPinned, the same path as the toggle,
            // rather than being copied directly.
            BattleLogBar.SetPinned(defaults.LogBarPinned);
            BattleRandomBoxHud.RefreshAlpha();
            SingletonObject<SoundManager>.Instance.SetBGMVolume(data.BGMVolume);
            // Desktop preferences are reset separately from client data, and the window size is
            // restored when a scale controller exists.
            DesktopPrefs.ResetSettingsToDefaults();
            var windowController = DesktopWindowScaleController.Instance;
            if (windowController != null) windowController.RestoreWindowSize();

            // OS 자동실행 등록 해제는 별도로 처리한다
            bool removeAutoLaunchFailed = DesktopAutoLaunch.IsEnabled() && !DesktopAutoLaunch.SetEnabled(false);

            // Wiring again reloads the sliders, switches, dropdowns and labels from the reset
            // values.
            WireControls();
            Popup.Notification(removeAutoLaunchFailed
                ? GetText("TEXT_DESKTOP_AUTO_LAUNCH_FAILED", "자동실행 설정에 실패했습니다.")
                : GetText("TEXT_SETTING_RESET_SETTINGS_DONE", "설정을 기본값으로 되돌렸습니다."));
        }

        /// <summary>확인창의 본체(BG)를 이 창(Frame) 중앙으로 맞춘다.
        /// 두 창이 속한 캔버스의 카메라를 각각 따져 화면 좌표로 옮겨 계산한다.</summary>
        void CenterConfirmOverFrame(GameObject confirm)
        {
            // Does nothing unless the dialog, its BG child, BG's parent and this popup's Frame all
            // exist.
            if (confirm == null) return;

            var bg = confirm.transform.Find("BG") as RectTransform;
            var overlayRT = bg != null ? bg.parent as RectTransform : null;
            var frameRT = transform.Find("Frame") as RectTransform;
            if (bg == null || overlayRT == null || frameRT == null) return;

            // Forces a layout pass so the rects of the newly created dialog and the frame are
            // current before their positions are read.
            Canvas.ForceUpdateCanvases();
            Vector3 worldCenter = frameRT.TransformPoint(frameRT.rect.center);
            var popupCanvas = GetComponentInParent<Canvas>();
            // Overlay canvases take a null camera in RectTransformUtility; other render modes use
            // the canvas's world camera.
            Camera popupCam = popupCanvas != null && popupCanvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? popupCanvas.worldCamera : null;
            Vector2 screen = RectTransformUtility.WorldToScreenPoint(popupCam, worldCenter);

            var confirmCanvas = confirm.GetComponentInParent<Canvas>();
            Camera confirmCam = confirmCanvas != null && confirmCanvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? confirmCanvas.worldCamera : null;

            // The frame centre goes from world space to the screen through the popup's camera,
            // then into BG's parent space through the dialog's camera. This works even when the
            // two sit on different canvases.
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(overlayRT, screen, confirmCam, out Vector2 local))
            {
                bg.anchoredPosition = local;
            }
        }

        // 설정 창 중앙을 작은 창(진화·집사 등) 앵커 영역의 중앙에 맞춘다.
        void DockAboveSmallPopup()
        {
            // Called on enable and on each PopupZone.Changed. Returns quietly when there is no
            // layout controller or no anchor rect; the search includes inactive objects.
            var frameRT = transform.Find("Frame") as RectTransform;
            if (frameRT == null) return;

            var layout = FindFirstObjectByType<BattlePopupLayoutController>(FindObjectsInactive.Include);
            var anchor = layout != null ? layout.GetSmallPopupAnchorRect() : null;
            if (anchor == null) return;

            Canvas.ForceUpdateCanvases();
            var anchorCorners = new Vector3[4];
            anchor.GetWorldCorners(anchorCorners);
            // Corners 0 and 2 are the bottom-left and top-right corners, so their midpoint is the
            // world-space centre of the rect.
            var centerH = (anchorCorners[0] + anchorCorners[2]) * 0.5f;

            // 배율까지 반영한 실제 중앙 기준으로 맞춘다
            var windowCorners = new Vector3[4];
            frameRT.GetWorldCorners(windowCorners);
            var windowCenterH = (windowCorners[0] + windowCorners[2]) * 0.5f;
            // The frame is moved by the world-space difference between the two centres, which
            // already includes any scale on either rect.
            frameRT.position += centerH - windowCenterH;
        }

        // ============ 유틸 ============
        void WireButton(Transform t, UnityAction action)
        {
            var b = GetButton(t);
            if (b == null) return;
            b.onClick.RemoveAllListeners();
            b.onClick.AddListener(action);
        }

        /// <summary>
        /// Returns null for a null transform or for one without a Button, so WireButton can skip
        /// it.
        /// </summary>
        static Button GetButton(Transform t)
        {
            return t != null ? t.GetComponent<Button>() : null;
        }
        Transform FindDeep(string name)
        {
            return FindDeepIn(transform, name);
        }

        /// <summary>
        /// A pre-order depth-first search that includes the root and inactive objects. With
        /// duplicate names, the first match in that order wins, which is why row names must be
        /// unique under the popup.
        /// </summary>
        static Transform FindDeepIn(Transform root, string name)
        {
            if (root.name == name)
            {
                return root;
            }
            for (int i = 0; i < root.childCount; i++)
            {
                var found = FindDeepIn(root.GetChild(i), name);
                if (found != null) return found;
            }
            return null;
        }

        void SetIcon(Image on, Image off, bool isOn)
        {
            if (on != null) on.gameObject.SetActive(isOn);
            if (off != null) off.gameObject.SetActive(!isOn);
        }

        void RefreshSwitch(GameObject on, GameObject off, bool isOn)
        {
            if (on != null) on.SetActive(isOn);
            if (off != null) off.SetActive(!isOn);
        }

        /// <summary>행 높이를 고정한다 (원본 프리팹 값이 폭에 어긋나는 것을 교정)</summary>
        void SetRowHeight(GameObject row, float height)
        {
            // Equal preferred and minimum heights with no flexible height make the parent layout
            // give the row exactly this height.
            if (row == null) return;
            var le = row.GetComponent<LayoutElement>();
            if (le == null) le = row.AddComponent<LayoutElement>();
            le.preferredHeight = height;
            le.flexibleHeight = 0f;
            le.minHeight = height;
        }

        GameObject Reparent(string path, GameObject parent)
        {
            // The path is relative to this popup and is not searched deeply. The child is
            // reparented keeping local values, its scale is reset to 1, and it is activated even
            // if the prefab had it hidden.
            var t = transform.Find(path);
            if (t == null) return null;
            t.SetParent(parent.transform, false);
            t.localScale = Vector3.one;
            t.gameObject.SetActive(true);
            return t.gameObject;
        }

        void DestroyChild(string path)
        {
            var t = transform.Find(path);
            if (t != null) SafeDestroy(t.gameObject);
        }

        void HideIfExists(string path)
        {
            var t = transform.Find(path);
            if (t != null) t.gameObject.SetActive(false);
        }

        RectTransform NewRect(string name, Transform parent)
        {
            // Creates the object with a RectTransform and parents it keeping local values, so it
            // starts at the parent's origin.
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return go.transform as RectTransform;
        }

        Button NewButton(string name, Transform parent, string label, float fontSize = 26f)
        {
            var rt = NewRect(name, parent);
            // The label child stretches over the whole button and is centred; it uses the captured
            // font when there is one.
            rt.gameObject.AddComponent<Image>().color = new Color(0.32f, 0.27f, 0.22f, 0.95f);
            var btn = rt.gameObject.AddComponent<Button>();
            var txtRT = NewRect("Text", rt);
            txtRT.anchorMin = Vector2.zero;
            txtRT.anchorMax = Vector2.one;
            txtRT.offsetMin = Vector2.zero;
            txtRT.offsetMax = Vector2.zero;
            var tmp = txtRT.gameObject.AddComponent<TextMeshProUGUI>();
            if (refFont != null) tmp.font = refFont;
            tmp.text = label;
            tmp.alignment = TextAlignmentOptions.Center;
            tmp.fontSize = fontSize;
            return btn;
        }

        void AddPlaceholderRow(GameObject panel, string id, string label)
        {
            // 기존 ON/OFF 설정 항목과 같은 배경 바 형태 (라벨이 돋보이도록)
            var rt = NewRect(id, panel.transform);
            var le = rt.gameObject.AddComponent<LayoutElement>();
            le.preferredHeight = 64f;
            rt.gameObject.AddComponent<Image>().color = new Color(1f, 1f, 1f, 0.06f);
            var txtRT = NewRect("Text", rt);
            txtRT.anchorMin = new Vector2(0f, 0f);
            txtRT.anchorMax = new Vector2(1f, 1f);
            txtRT.offsetMin = new Vector2(16f, 0f);
            txtRT.offsetMax = new Vector2(-16f, 0f);
            var tmp = txtRT.gameObject.AddComponent<TextMeshProUGUI>();
            if (refFont != null) tmp.font = refFont;
            tmp.text = label;
            tmp.alignment = TextAlignmentOptions.Left;
            tmp.fontSize = 24f;
            tmp.color = new Color(0.85f, 0.85f, 0.85f, 1f);
        }

        void AddMenuButtonRow(GameObject panel, string id, string label)
        {
            // 기존 가로 메뉴 버튼(언어 변경 / 디스코드)과 동일한 스타일을 쓴다.
            // EnsureExtraRows가 행 존재 여부를 먼저 확인하므로 OnEnable에서 돌아도 복제가 누적되지 않는다.
            var template = FindDeep("Button_Language");
            if (template != null)
            {
                var clone = Instantiate(template.gameObject, panel.transform, false);
                clone.name = id;
                clone.SetActive(true);
                CompactMenuButton(clone, hideIcon: true);
                SetButtonLabel(clone.transform, label);
            }
            else
            {
                // Without a language button to copy, a plain button is made at the same menu
                // height and font size.
                var btn = NewButton(id, panel.transform, label, MenuButtonFontSize);
                SetRowHeight(btn.gameObject, MenuButtonHeight);
            }
        }

        void CompactMenuButton(GameObject row, bool hideIcon)
        {
            if (row == null) return;
            // The icon is scaled to 0.88, so 50 by 50 becomes 44 by 44. A hidden icon is left at
            // its size.
            SetRowHeight(row, MenuButtonHeight);

            var icon = row.transform.Find("Icon") as RectTransform;
            if (icon != null)
            {
                icon.gameObject.SetActive(!hideIcon);
                if (!hideIcon) icon.sizeDelta *= 0.88f;
            }

            var textRT = row.transform.Find("Text") as RectTransform;
            if (textRT == null) return;
            var tmp = textRT.GetComponent<TextMeshProUGUI>();
            if (tmp != null)
            {
                tmp.fontSize = MenuButtonFontSize;
                tmp.fontSizeMax = MenuButtonFontSize;
            }
            // Only icon-less rows move their label. It is stretched over the row with 16 trimmed
            // from each side (sizeDelta −32) and kept on one line.
            if (!hideIcon) return;

            textRT.anchorMin = Vector2.zero;
            textRT.anchorMax = Vector2.one;
            textRT.anchoredPosition = Vector2.zero;
            textRT.sizeDelta = new Vector2(-32f, 0f);
            if (tmp != null) tmp.textWrappingMode = TextWrappingModes.NoWrap;
        }

        void SetButtonLabel(Transform buttonRoot, string label)
        {
            var tmp = buttonRoot.GetComponentInChildren<TextMeshProUGUI>(true);
            if (tmp == null) return;
            SafeDestroy(tmp.GetComponent<UITextMesh>()); // 언어 갱신 훅이 덮어쓰지 않도록
            tmp.text = label;
        }

        Image FindImage(GameObject root, string childName)
        {
            var t = root.transform.Find(childName);
            return t != null ? t.GetComponent<Image>() : null;
        }

        GameObject FindChild(GameObject root, string childName)
        {
            var t = root.transform.Find(childName);
            return t != null ? t.gameObject : null;
        }

        void SafeDestroy(UnityEngine.Object o)
        {
            // Unity's null check also covers destroyed objects and the null returned by
            // GetComponent when the component is missing.
            if (o == null) return;
            Destroy(o);
        }

        string GetText(string alias, string fallback)
        {
            // Falls back when DataText is missing, when the lookup is empty, or when it returns
            // the alias itself, which is treated as an unknown key.
            if (SingletonObject<DataText>.Instance == null) return fallback;
            var text = SingletonObject<DataText>.Instance.GetText(alias);
            return (string.IsNullOrEmpty(text) || text == alias) ? fallback : text;
        }

        /// <summary>앱 버전 + 데이터 지문(로컬 데이터 식별) 앞 8자리를 표시한다.</summary>
        static string VersionDisplay()
        {
            // Appends up to the first eight characters of the fingerprint in parentheses. A
            // fingerprint shorter than eight characters is shown whole, and an empty or null one
            // adds nothing.
            string version = Application.version;
            string fingerprint = ApiConfig.LocalDataFingerprint;
            if (!string.IsNullOrEmpty(fingerprint))
            {
                version += " (" + fingerprint.Substring(0, Mathf.Min(8, fingerprint.Length)) + ")";
            }
            return version;
        }
    }
}
