/*
 * Builds and places one floating tooltip panel, plus an optional comparison panel, for gear,
 * materials, enchant scrolls, groceries and skills. Ensure creates the single instance under a
 * live root canvas. Each Show method then clears the panel that _content points at and appends
 * rows through the shared row builders, then calls Present, which activates the panels and places
 * them beside or above the target RectTransform. LateUpdate repeats the placement every frame
 * while a target is set, and hides everything once that target is gone. _content must point at the
 * intended panel before ClearRows and any row builder runs, because every builder appends to it.
 */
using System.Globalization;
using GameStruct;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace TordeTec
{
    /// <summary>
    /// The component sits on the main panel's own GameObject, so _panel is this object's
    /// RectTransform. Deactivating the panel also stops LateUpdate until Present turns it back on.
    /// </summary>
    public class ItemTooltip : MonoBehaviour
    {
        /// <summary>
        /// Assigned only in Ensure, after Build has run. Ensure's null check uses Unity's
        /// overloaded comparison, so a destroyed tooltip counts as missing and is rebuilt on the
        /// next Ensure call.
        /// </summary>
        public static ItemTooltip Instance
        {
            get;
            private set;
        }

        /// <summary>
        /// Fixed width in canvas units for both panels. Only their heights follow the content,
        /// through the ContentSizeFitter added in SetupPanel.
        /// </summary>
        private const float WIDTH = 380f;
        /// <summary>
        /// Gap between the target edge and the tooltip. PositionBeside and PositionAbove add it in
        /// screen pixels before converting to canvas space. CanPlaceAbove and PositionPairBeside
        /// add it to canvas-local coordinates.
        /// </summary>
        private const float GAP = 10f;       
        /// <summary>
        /// Margin kept between any panel edge and the canvas or visible-monitor bounds in every
        /// clamp below.
        /// </summary>
        private const float SCREEN_PAD = 12f;       
        /// <summary>
        /// Horizontal space between the main panel and the comparison panel in both compare
        /// layouts.
        /// </summary>
        private const float COMPARE_GAP = 9f;
        /// <summary>
        /// Address of the main text font in the ResourceManager. The same string is also the asset
        /// name matched when scanning font assets that are already loaded.
        /// </summary>
        private const string TOOLTIP_FONT_ADDRESS = "BMDOHYEON_ttf SDF";
        /// <summary>
        /// Address of the font used for the tier chips. It is used only for the ResourceManager
        /// lookup in ResolveTooltipFont.
        /// </summary>
        private const string TOOLTIP_TIER_FONT_ADDRESS = "BMDOHYEON_outline";
        /// <summary>
        /// Rich-text colors used by EnchantAffixStatLabel: the first tints the affix name and the
        /// second tints the stat label after it.
        /// </summary>
        private const string EnchantAffixColor = "#E2C68C";
        private const string EnchantStatColor = "#CBD5E5";

        /// <summary>
        /// Frame sprite names in the UI_Frame atlas, indexed by 0-based grade index. GradeFrame_Idx
        /// returns null outside this range, and BuildHeader then draws a faint plain frame instead.
        /// </summary>
        private static readonly string[] GradeFrame = new[]
        {
            "ItemFrame03_Gray",
            "ItemFrame03_Green",
            "ItemFrame03_Blue",
            "ItemFrame03_Orange",
            "ItemFrame03_Red",
            "ItemFrame03_Purple",
            "ItemFrame03_Yellow",
            "ItemFrame03_Hologram"
        };
        /// <summary>
        /// Parallel to GradeFrame and indexed the same way. Its length, eight, also sets the
        /// accepted tier range 1..8 in the awaken, enchant and socket sections and in the scroll
        /// clamp. Hex is evaluated once, at type initialization.
        /// </summary>
        private static readonly Color[] GradeColors = new[]
        {
            Hex("#626E8B"),
            Hex("#34B153"),
            Hex("#3C88F6"),
            Hex("#FDB83A"),
            Hex("#F1424B"),
            Hex("#734DEE"),
            Hex("#FFC900"),
            Hex("#FFFFFF")
        };
        /// <summary>
        /// Panel background. EmptySlotLine also paints the inner square of empty chips with it, so
        /// those chips read as hollow outlines.
        /// </summary>
        private static readonly Color BgColor = new Color(0.07f, 0.07f, 0.09f, 0.96f);
        private static readonly Color BorderColor = new Color(0.42f, 0.35f, 0.22f, 1f);
        private static readonly Color SepColor = new Color(1f, 1f, 1f, 0.12f);
        private static readonly Color LabelColor = new Color(0.80f, 0.80f, 0.84f, 1f);
        private static readonly Color ValueColor = new Color(1f, 1f, 1f, 1f);
        private static readonly Color HeaderColor = new Color(0.92f, 0.79f, 0.44f, 1f);
        /// <summary>
        /// Chip color for filled slots whose tier can't be resolved. Its RGB is also reused, at 0.9
        /// alpha, for the border of empty slots.
        /// </summary>
        private static readonly Color EmptyColor = new Color(0.46f, 0.46f, 0.50f, 1f);
        private static readonly Color DescColor = new Color(0.72f, 0.72f, 0.76f, 1f);
        private static readonly Color EquippedColor = new Color(0.42f, 0.86f, 0.45f, 1f);
        private static readonly Color TradeOkColor = new Color(0.45f, 0.80f, 0.45f, 1f);
        private static readonly Color TradeNoColor = new Color(0.90f, 0.42f, 0.42f, 1f);
        private static readonly Color BindColor = new Color(0.95f, 0.70f, 0.32f, 1f);
        private static readonly Color ReqLevelColor = new Color(0.80f, 0.74f, 0.56f, 1f);
        private static readonly Color GoldColor = new Color(0.96f, 0.86f, 0.46f, 1f);
        private static readonly Color ClassOnlyColor = new Color(0.95f, 0.55f, 0.35f, 1f);

        /// <summary>
        /// Creates the tooltip at most once. It builds a centered-anchor panel with a bottom-center
        /// pivot under the chosen canvas and attaches this component to it. The CanvasGroup stops
        /// both panels from catching pointer events meant for the UI underneath them.
        /// </summary>
        public static void Ensure()
        {
            if (Instance != null)
            {
                return;
            }

            // With no usable canvas nothing is created and Instance stays null, so a later call
            // tries again.
            var canvas = FindTopCanvas();
            if (canvas == null)
            {
                return;
            }

            var go = new GameObject("ItemTooltip", typeof(RectTransform));
            go.transform.SetParent(canvas.transform, false);
            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            // Bottom-center pivot: anchoredPosition.y is the panel's bottom edge.
            // PositionPairBeside and PositionCompareBeside rely on this when they align both
            // panels' bottoms.
            rt.pivot = new Vector2(0.5f, 0f);
            // Height starts at zero. The ContentSizeFitter added in Build grows it to the
            // preferred height of the rows once layout runs.
            rt.sizeDelta = new Vector2(WIDTH, 0f);

            var cg = go.AddComponent<CanvasGroup>();
            cg.blocksRaycasts = false;
            cg.interactable = false;

            var tooltip = go.AddComponent<ItemTooltip>();
            // These fields must be set before Build, because CreateSiblingPanel parents the
            // compare panel to _panel.parent. FindTopCanvas returns only root canvases, so
            // rootCanvas here is the canvas itself.
            tooltip._canvas = canvas;
            tooltip._canvasRect = canvas.rootCanvas.transform as RectTransform;
            tooltip._panel = rt;
            tooltip.Build();
            Instance = tooltip;
            // The tooltip starts hidden and appears only through Present.
            tooltip.HideImmediate();
        }

        /// <summary>
        /// Scans every loaded Canvas, inactive ones included. It keeps root canvases with no hide
        /// flags that belong to a valid scene, and returns the first one named "Canvas Popup" at
        /// once. Otherwise it returns the qualifying canvas with the highest sortingOrder; with
        /// equal orders the first one found wins because the comparison is strict. Returns null
        /// when none qualify.
        /// </summary>
        private static Canvas FindTopCanvas()
        {
            Canvas fallback = null;
            var all = Resources.FindObjectsOfTypeAll<Canvas>();
            for (int i = 0; i < all.Length; i++)
            {
                var candidate = all[i];
                if (candidate == null || !candidate.isRootCanvas || candidate.hideFlags != HideFlags.None)
                {
                    continue;
                }
                // Reject assets that happen to be flagged as root canvases, such
                // as prefabs/scene templates not instantiated into a live scene.
                if (!candidate.gameObject.scene.IsValid())
                {
                    continue;
                }
                if (candidate.name == "Canvas Popup")
                {
                    return candidate;
                }
                if (fallback == null || candidate.sortingOrder > fallback.sortingOrder)
                {
                    fallback = candidate;
                }
            }
            return fallback;
        }

        private RectTransform _panel;
        /// <summary>
        /// Second panel, showing the gear being compared against. It is a sibling of _panel under
        /// the same parent, so both share canvas coordinates. It is created once in Build, and
        /// Present toggles it on or off.
        /// </summary>
        private RectTransform _comparePanel;
        /// <summary>
        /// Panel that every row builder appends to. ShowGear switches it to _comparePanel while
        /// building the comparison, which is why each Show method resets it to _panel before
        /// clearing.
        /// </summary>
        private RectTransform _content;
        private Canvas _canvas;
        /// <summary>
        /// Rect of the root canvas. All placement math converts positions into coordinates centered
        /// on this rect.
        /// </summary>
        private RectTransform _canvasRect;
        private TMP_FontAsset _font;
        private TMP_FontAsset _tierFont;
        /// <summary>
        /// Target the panels follow in LateUpdate. Null means nothing is shown, and HideImmediate
        /// always resets it.
        /// </summary>
        private RectTransform _currentTarget;
        /// <summary>
        /// Whether the last Present showed the compare panel. CanPlaceAbove reads it to test the
        /// taller of the two heights, and LateUpdate reads it to decide whether to reposition the
        /// pair.
        /// </summary>
        private bool _currentHasCompare;
        /// <summary>
        /// Set at the start of each public Show call, even one that then returns early. LateUpdate
        /// goes through PositionMain, so an early-returning call still changes how the tooltip
        /// already on screen is placed from the next frame on.
        /// </summary>
        private bool _preferSide;
        /// <summary>
        /// Outcome of the last PositionMain. True selects PositionPairBeside for the compare
        /// layout; false selects PositionCompareBeside next to a panel placed above.
        /// </summary>
        private bool _mainPlacedSide;
        /// <summary>
        /// Looked up lazily in GetVisibleVerticalBounds. While none is found, the search runs again
        /// on each call and the full canvas bounds are used.
        /// </summary>
        private Kirurobo.UniWindowController _desktopWindow;

        /// <summary>
        /// Requires _panel and _canvas to be set already. It ends with _content pointing at the
        /// main panel and with the fonts resolved for AddText and SlotLine.
        /// </summary>
        private void Build()
        {
            // 툴팁 자체는 불투명 배경 + 세로 자동 크기(내용 기준).
            SetupPanel(_panel);
            // Created inactive, under the same parent as the main panel, with identical setup.
            // Present activates it only when a comparison was built.
            _comparePanel = CreateSiblingPanel("ItemTooltipCompare");

            _content = _panel;
            ResolveTooltipFont();
        }

        /// <summary>
        /// Resolves the tooltip fonts from the ResourceManager, falling back to
        /// any loaded font asset with the same name or an existing text component.
        /// </summary>
        private void ResolveTooltipFont()
        {
            // Lookup order: the ResourceManager addresses first, then a scan of loaded font assets
            // for any font still missing. The main font then falls back to the font of an existing
            // text component. The tier font then falls back to GameLogUI.ResolveFont, and finally
            // to the main font.
            if (SingletonObject<ResourceManager>.Instance != null)
            {
                _font = SingletonObject<ResourceManager>.Instance.GetResource<TMP_FontAsset>(
                    TOOLTIP_FONT_ADDRESS);
                _tierFont = SingletonObject<ResourceManager>.Instance.GetResource<TMP_FontAsset>(
                    TOOLTIP_TIER_FONT_ADDRESS);
            }

            // The scan runs only while at least one font is still null. It stops as soon as both
            // are found, and null entries are skipped.
            if (_font == null || _tierFont == null)
            {
                var loaded = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
                for (int i = 0; i < loaded.Length; i++)
                {
                    if (loaded[i] == null)
                    {
                        continue;
                    }
                    if (_font == null && loaded[i].name == TOOLTIP_FONT_ADDRESS)
                    {
                        _font = loaded[i];
                    }
                    if (_tierFont == null && loaded[i].name == TOOLTIP_FONT_ADDRESS + " outline")
                    {
                        _tierFont = loaded[i];
                    }
                    if (_font != null && _tierFont != null)
                    {
                        break;
                    }
                }
            }

            // Prefers an active TextMeshProUGUI and then any loaded one, inactive ones included.
            // If none exists, _font stays null and AddText leaves TextMeshPro's default font in
            // place.
            if (_font == null)
            {
                var existing = UnityEngine.Object.FindObjectOfType<TextMeshProUGUI>();
                if (existing == null)
                {
                    var all = Resources.FindObjectsOfTypeAll<TextMeshProUGUI>();
                    existing = all.Length > 0 ? all[0] : null;
                }
                if (existing != null)
                {
                    _font = existing.font;
                }
            }

            // If every lookup fails, the tier font becomes the main font. It can still end up null
            // when _font is null too, and SlotLine then keeps whatever font AddText gave the chip.
            if (_tierFont == null)
            {
                _tierFont = GameLogUI.ResolveFont();
            }
            if (_tierFont == null)
            {
                _tierFont = _font;
            }
        }

        /// <summary>
        /// Turns a RectTransform into a tooltip panel. It adds an opaque background, a 2-unit
        /// outline, a vertical layout that stretches each row to the panel width at its preferred
        /// height, and a fitter that sets the panel height to the rows plus 12 units of padding top
        /// and bottom. Width stays at WIDTH because the horizontal fit is unconstrained.
        /// </summary>
        private void SetupPanel(RectTransform p)
        {
            var bg = p.gameObject.AddComponent<Image>();
            bg.color = BgColor;
            bg.raycastTarget = false;
            var outline = p.gameObject.AddComponent<Outline>();
            outline.effectColor = BorderColor;
            outline.effectDistance = new Vector2(2f, 2f);
            var vlg = p.gameObject.AddComponent<VerticalLayoutGroup>();
            vlg.padding = new RectOffset(14, 14, 12, 12);
            vlg.spacing = 3f;
            vlg.childControlWidth = true;
            vlg.childControlHeight = true;
            vlg.childForceExpandWidth = true;
            vlg.childForceExpandHeight = false;
            vlg.childAlignment = TextAnchor.UpperLeft;
            var fitter = p.gameObject.AddComponent<ContentSizeFitter>();
            fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        }

        /// <summary>
        /// Builds a panel with the same anchors, pivot, width and non-blocking CanvasGroup as the
        /// main one, parented beside it, and returns it inactive. It must run after _panel has a
        /// parent.
        /// </summary>
        private RectTransform CreateSiblingPanel(string name)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(_panel.parent, false);
            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0f);
            rt.sizeDelta = new Vector2(WIDTH, 0f);
            var cg = go.AddComponent<CanvasGroup>();
            cg.blocksRaycasts = false;
            cg.interactable = false;
            SetupPanel(rt);
            go.SetActive(false);
            return rt;
        }

        // ---------- public show API ----------

        public void ShowGear(GearInstanceProperty gear, RectTransform target)
        {
            // Shows a single gear placed above the target when there is room, with no comparison,
            // no range, no footer and the bind-on-equip text.
            ShowGear(gear, target, null, false, 0d, null, false, false);
        }

        // compare가 있으면 두 번째 창에 장착 장비를 띄워 비교한다.
        public void ShowGear(GearInstanceProperty gear, RectTransform target, GearInstanceProperty compare)
        {
            // Same as the single-gear call, but with an equipped gear shown in the second panel
            // when it differs from the first.
            ShowGear(gear, target, compare, false, 0d, null, false);
        }

        // preferSide=true면 대상 옆에 놓고, false면 위쪽에 자리가 있을 때 위에 놓는다.
        // blindBaseMax가 본옵션보다 크면 본옵션 수치를 범위로 보여준다.
        // footerText: 구분선 아래 한 줄로 붙이는 안내 문구.
        // bindOnReceive: false(기본)면 "장착 시 귀속" 문구, true면 "받는 즉시 귀속".
        // readOnly: 힌트 줄을 숨기고 요구 레벨을 항상 기본 색으로 표시한다.
        public void ShowGear(GearInstanceProperty gear, RectTransform target, GearInstanceProperty compare, bool preferSide, double blindBaseMax = 0d, string footerText = null, bool bindOnReceive = false, bool readOnly = false)
        {
            // Stored before the null checks below.
            _preferSide = preferSide;
            // Missing gear or target returns without hiding, so whatever tooltip was showing stays
            // up.
            if (gear == null || target == null)
            {
                return;
            }
            // Missing common data also returns without hiding. BuildGearContent checks this again
            // because the comparison calls it separately.
            var cd = SingletonObject<DataGame>.Instance != null ? SingletonObject<DataGame>.Instance.CommonData : null;
            if (cd == null)
            {
                return;
            }

            // _content may still point at the compare panel from a previous call, so it is reset
            // before the main panel is cleared.
            _content = _panel;
            ClearRows();
            // An EquippedCreatureType of zero counts as not equipped. Any other value adds the
            // equipped band at the bottom of the main panel.
            var equipped = (int)gear.EquippedCreatureType != 0;
            // BuildGearContent fails only when common data or the gear's static data is missing,
            // and it fails before adding any row, so the cleared panel is hidden rather than shown
            // empty.
            if (!BuildGearContent(gear, equipped, blindBaseMax, bindOnReceive, readOnly))
            {
                HideImmediate();
                return;
            }
            // The lock badge is added after the content. It goes onto _panel directly, so the next
            // ClearRows on the main panel removes it.
            if (gear.Locked)
            {
                AddLockBadge();
            }
            if (!string.IsNullOrEmpty(footerText))
            {
                Separator();
                FooterLine(footerText, ReqLevelColor);
            }

            // A comparison that shares the shown gear's InstanceId is dropped, so passing the
            // equipped item as its own comparison shows one panel.
            bool hasCompare = compare != null && compare.InstanceId != gear.InstanceId;
            if (hasCompare)
            {
                _content = _comparePanel;
                ClearRows();
                // The comparison always renders as equipped, with no range, no receive binding and
                // not read-only. If it fails, the compare panel stays cleared and Present
                // deactivates it.
                if (!BuildGearContent(compare, true, 0d, false, false))
                {
                    hasCompare = false;
                }
            }
            Present(target, hasCompare);
        }

        /// <summary>
        /// Appends the full gear description to _content in a fixed order. The header comes first,
        /// then the fixed-option, awaken, enchant and socket sections. The footer follows: trade or
        /// bind state with the class restriction, price with required level, the hint line, and the
        /// equipped band. Returns false only when common data or the gear's static data is missing,
        /// before any row is added.
        /// </summary>
        private bool BuildGearContent(GearInstanceProperty gear, bool equipped, double blindBaseMax, bool bindOnReceive, bool readOnly)
        {
            var cd = SingletonObject<DataGame>.Instance != null ? SingletonObject<DataGame>.Instance.CommonData : null;
            if (cd == null)
            {
                return false;
            }
            var gd = cd.GetGearData(gear.GearId);
            if (gd == null)
            {
                return false;
            }
            // A negative grade index is clamped to 0, and the profile lookup is 1-based, so index
            // 2 asks for profile grade 3. The same idx also picks the frame, the color, the trade
            // rule and the sell price.
            int idx = Mathf.Max(0, GearDomainRules.InstanceGradeIndex(gear));
            var profile = cd.GetGearGradeProfile(gd.SlotType, gd.CreatureType, idx + 1);
            var gcol = GradeColorOf(idx);

            var statBlock = "";
            var primaryStat = GameStruct.CommonData.GetGearStatAbility(gear.BaseStat);
            var actualBase = cd.GetGearEffectiveBaseStatValue(gear, gear.BaseStatValue);
            var baseStr = FormatMainStatNumber(gear.BaseStat, actualBase);
            // A range appears only when blindBaseMax exceeds the stored base value. Both ends pass
            // through the same effective-value conversion, so effective values of 40.4 and 55.6 on
            // ATK display as "40-56".
            if (blindBaseMax > gear.BaseStatValue)
            {
                var maxActualBase = cd.GetGearEffectiveBaseStatValue(gear, blindBaseMax);
                baseStr = FormatMainStatRange(gear.BaseStat, actualBase, maxActualBase);
            }
            // The main-stat line is left out when the base stat token maps to no ability. Attack
            // speed can then fill the block on its own.
            if (primaryStat != GameStruct.AbilityType.NONE)
            {
                statBlock = Label(primaryStat) + "  <color=#FFFFFF>" + baseStr + "</color>";
            }
            // Attack speed is added on its own line at 85% size. The "0.0#" format shows 1 as
            // "1.0" and 1.25 as "1.25".
            if (gd.AttackSpeed > 0.0)
            {
                statBlock = statBlock + (statBlock.Length > 0 ? "\n" : "") + "<size=85%>" + T("TEXT_TOOLTIP_APS") + "  <color=#FFFFFF>" + gd.AttackSpeed.ToString("0.0#") + "</color></size>";
            }
            // DataGame.Instance is known to be non-null here, because cd came from it.
            var nameText = SingletonObject<DataGame>.Instance.GetGearDisplayName(gear);
            BuildHeader(GradeFrame_Idx(idx), SingletonObject<DataGame>.Instance.GetItemIconSprite(ItemType.GEAR_ITEM, gear.GearId), nameText, idx, gcol, statBlock);

            // Fixed options come from the instance. An instance with id 0, no options and a
            // profile option count above zero shows that many "- ???" placeholder lines instead.
            var hasFixed = gear.Options != null && gear.Options.Count > 0;
            var asHardcoded = !hasFixed && gear.InstanceId == 0L && profile != null && profile.OptionCount > 0;
            if (hasFixed || asHardcoded)
            {
                Separator();
                SectionHeader(T("TEXT_TOOLTIP_FIXED"), HeaderColor);
                if (hasFixed)
                {
                    for (int i = 0; i < gear.Options.Count; i++)
                    {
                        StatLine(gear, gear.Options[i].Stat, gear.Options[i].Value);
                    }
                }
                else
                {
                    for (int i = 0; i < profile.OptionCount; i++)
                    {
                        UnknownFixedStatLine();
                    }
                }
            }

            // Shown only when the grade profile has awaken slots. Filled entries come first, then
            // empty placeholders up to AwakenCount. An instance with more entries than the profile
            // allows lists them all and adds no placeholder.
            if (profile != null && profile.AwakenCount > 0)
            {
                Separator();
                SectionHeader(T("TEXT_TOOLTIP_SLOT_AWAKEN"), HeaderColor);
                int count = gear.Awakens != null ? gear.Awakens.Count : 0;
                for (int i = 0; i < count; i++)
                {
                    var a = gear.Awakens[i];
                    int tier = 0;
                    Color chipColor = EmptyColor;
                    var am = cd.GetAwakenMaterialData(a.MaterialId);
                    if (am != null)
                    {
                        int idx2 = a.Tier;
                        // The tier comes from the entry when it lies within 1..8; otherwise it is
                        // the material's grade index plus one. An unknown material leaves tier 0,
                        // so the chip reads "T?" in EmptyColor.
                        tier = idx2 >= 1 && idx2 <= GradeColors.Length ? idx2 : cd.GetGearGradeIndex(am.Grade) + 1;
                        chipColor = GradeColorOf(tier - 1);
                    }
                    // Both awaken stats are joined with " / ". A stat that maps to no ability
                    // contributes an empty string, so only the other one appears.
                    var line = StatText(a.Stat1, a.Value1, false);
                    var line2 = StatText(a.Stat2, a.Value2, false);
                    if (!string.IsNullOrEmpty(line2))
                    {
                        line = string.IsNullOrEmpty(line) ? line2 : line + "  /  " + line2;
                    }
                    SlotLine(TierText(tier), chipColor, line);
                }
                for (int i = count; i < profile.AwakenCount; i++)
                {
                    EmptySlotLine("<color=#75757A>" + T("TEXT_TOOLTIP_EMPTY_AWAKEN") + "</color>");
                }
            }

            if (profile != null && profile.EnchantCount > 0)
            {
                Separator();
                SectionHeader(T("TEXT_TOOLTIP_SLOT_ENCHANT"), HeaderColor);
                int count = gear.Enchants != null ? gear.Enchants.Count : 0;
                for (int i = 0; i < count; i++)
                {
                    var e = gear.Enchants[i];
                    // Null entries and entries with a tier outside 1..8 get tier 0, which shows a
                    // "T?" chip in EmptyColor. Null entries also get empty effect text.
                    int tier = e != null && e.Tier >= 1 && e.Tier <= GradeColors.Length ? e.Tier : 0;
                    // 접두/접미 명칭을 옵션 줄 앞에 붙인다.
                    string affixName = "";
                    var aff = cd.GetEnchantAffixForEntry(e);
                    if (aff != null && !string.IsNullOrEmpty(aff.NameAlias))
                    {
                        affixName = T(aff.NameAlias);
                    }
                    // The effect text puts the translated affix name, when there is one, before
                    // the stat label and value. See EnchantAffixStatLabel.
                    var line = e != null ? EnchantEffectText(affixName, e.Stat, e.Value) : "";
                    SlotLine(TierText(tier), tier > 0 ? GradeColorOf(tier - 1) : EmptyColor, line);
                }
                for (int i = count; i < profile.EnchantCount; i++)
                {
                    EmptySlotLine("<color=#75757A>" + T("TEXT_TOOLTIP_EMPTY_ENCHANT") + "</color>");
                }
            }

            if (profile != null && profile.SocketCount > 0)
            {
                Separator();
                SectionHeader(T("TEXT_TOOLTIP_SLOT_GEM"), HeaderColor);
                // Socket section, built with the same fill-then-placeholder pattern as awaken and
                // enchant, bounded by the profile's SocketCount.
                int count = gear.Sockets != null ? gear.Sockets.Count : 0;
                for (int i = 0; i < count; i++)
                {
                    var s = gear.Sockets[i];
                    int tier = 0;
                    Color chipColor = EmptyColor;
                    var gm = cd.GetGemData(s.GemId);
                    if (gm != null)
                    {
                        int idx3 = s.Tier;
                        // An out-of-range socket tier falls back to the gem's own Tier.
                        // GradeColorOf maps any index outside 0..7 to LabelColor.
                        tier = idx3 >= 1 && idx3 <= GradeColors.Length ? idx3 : gm.Tier;
                        chipColor = GradeColorOf(tier - 1);
                    }
                    SlotLine(TierText(tier), chipColor, StatText(s.Stat, s.Value, false));
                }
                for (int i = count; i < profile.SocketCount; i++)
                {
                    EmptySlotLine("<color=#75757A>" + T("TEXT_TOOLTIP_EMPTY_GEM") + "</color>");
                }
            }

            // ---- 풋터: 거래/판매/귀속/직업/요구레벨 ----
            Separator();
            // The class-only text appears for any CreatureType other than empty or "COMMON". Names
            // ClassName doesn't know are shown unchanged.
            var restrictClass = !string.IsNullOrEmpty(gd.CreatureType) && gd.CreatureType != "COMMON"
                ? ClassName(gd.CreatureType) + " " + T("TEXT_TOOLTIP_CLASS_ONLY")
                : null;
            // Left footer text: grade indices below 4 show the grade-restricted trade text.
            // Otherwise bound gear shows the no-trade text, and unbound gear shows bind-on-receive
            // or bind-on-equip according to bindOnReceive. The color follows the same split:
            // TradeNoColor for the first two cases, BindColor for the rest.
            FooterSplit(
                idx < 4 ? T("TEXT_TOOLTIP_TRADE_GRADE_RESTRICTED") : (gear.Bound ? T("TEXT_TOOLTIP_TRADE_NO") : T(bindOnReceive ? "TEXT_TOOLTIP_BIND_ON_RECEIVE" : "TEXT_TOOLTIP_BIND_ON_EQUIP")),
                idx < 4 || gear.Bound ? TradeNoColor : BindColor,
                restrictClass, ClassOnlyColor);
            // The sell price depends on the grade index and the gear level. The required-level
            // text turns TradeNoColor only when the call isn't read-only and MeetsReqLevel fails.
            PriceFooter(SingletonObject<DataGame>.Instance.GetSellPrice(idx, gear.Level, true), T("TEXT_TOOLTIP_REQ_LEVEL") + " " + gd.ReqLevel.ToString(), readOnly || MeetsReqLevel(gd) ? ReqLevelColor : TradeNoColor);
            if (!readOnly)
            {
                FooterLine(T("TEXT_TOOLTIP_HINT_GEAR"), new Color(0.50f, 0.50f, 0.56f, 1f));
            }
            // The equipped band goes last, after the hint, so it sits at the very bottom of its
            // panel.
            if (equipped)
            {
                EquippedBand();
            }
            return true;
        }

        // ---------- public show API: item ----------

        public void ShowItem(ItemType type, int id, RectTransform target)
        {
            // Convenience overloads. Each missing flag among canSplit, preferSide and locked
            // defaults to false.
            ShowItem(type, id, target, false, false);
        }

        public void ShowItem(ItemType type, int id, RectTransform target, bool canSplit)
        {
            ShowItem(type, id, target, canSplit, false);
        }

        public void ShowItem(ItemType type, int id, RectTransform target, bool canSplit, bool preferSide)
        {
            ShowItem(type, id, target, canSplit, preferSide, false);
        }

        // locked=true면 아이템을 잠근 상태: 자물쇠 배지를 붙인다.
        public void ShowItem(ItemType type, int id, RectTransform target, bool canSplit, bool preferSide, bool locked)
        {
            // Stored before the null check, as in ShowGear.
            _preferSide = preferSide;
            // A null target returns without hiding, while missing data or an unknown id below
            // hides the panel.
            if (target == null)
            {
                return;
            }
            var cd = SingletonObject<DataGame>.Instance != null ? SingletonObject<DataGame>.Instance.CommonData : null;
            if (cd == null)
            {
                HideImmediate();
                return;
            }
            // Kept in fields because the per-type builders and MaterialTradeFooter read them
            // rather than taking parameters.
            _canSplitItem = canSplit;
            _itemLocked = locked;
            // Types outside these four cases fall through with nothing rebuilt, shown or hidden.
            // IsSupported lists the same four types and has to match this switch.
            switch (type)
            {
                case ItemType.GEM_ITEM:
                    ShowGem(cd, id, target);
                    return;
                case ItemType.AWAKENING_MATERIAL_ITEM:
                    ShowAwaken(cd, id, target);
                    return;
                case ItemType.ENCHANT_SCROLL_ITEM:
                    ShowScroll(cd, id, target);
                    return;
                case ItemType.GROCERY_ITEM:
                    ShowGrocery(cd, id, target);
                    return;
            }
        }

        /// <summary>
        /// Lets callers check a type before calling ShowItem, which handles exactly these four
        /// types.
        /// </summary>
        public static bool IsSupported(ItemType type)
        {
            return type == ItemType.GEM_ITEM || type == ItemType.AWAKENING_MATERIAL_ITEM
                || type == ItemType.ENCHANT_SCROLL_ITEM || type == ItemType.GROCERY_ITEM;
        }

        private bool _canSplitItem;
        private bool _itemLocked;

        private void ShowGrocery(CommonData cd, int id, RectTransform target)
        {
            var g = cd.GetGroceryData(id);
            if (g == null)
            {
                HideImmediate();
                return;
            }
            _content = _panel;
            ClearRows();
            // A grade of -1 maps to index 0. Other grades are divided by 4 and clamped to 0..7, so
            // grade 9 gives index 2 and grade 40 gives 7.
            int gi = (int)g.Grade != -1 ? Mathf.Clamp((int)g.Grade / 4, 0, GradeColors.Length - 1) : 0;
            // The subtitle checks craft material first, then the soul-stone id, and uses the
            // generic label for everything else.
            var matType = cd.IsCraftMaterialGroceryId(id) ? T("TEXT_TOOLTIP_MAT_CRAFT")
                : cd.IsSoulStoneGroceryId(id) ? T("TEXT_TOOLTIP_MAT_TICKET") : T("TEXT_TOOLTIP_MAT_GENERIC");
            BuildHeader(GradeFrame_Idx(gi), SingletonObject<DataGame>.Instance.GetItemIconSprite(ItemType.GROCERY_ITEM, id), T(g.NameAlias), gi, GradeColorOf(gi), MatType(matType));
            if (!string.IsNullOrEmpty(g.DescAlias))
            {
                Separator();
                DescLine(T(g.DescAlias));
            }
            Separator();
            // Only coin chests and soul-stone groceries get a price row. Other groceries show just
            // the separator and any hint.
            if (CoinChestRules.IsCoinChest(ItemType.GROCERY_ITEM, id))
            {
                PriceFooter(cd.GetCoinChestSellPrice());
            }
            else if (cd.IsSoulStoneGroceryId(id))
            {
                PriceFooter(cd.GetActBossTicketSellPrice(id));
            }
            // The split hint line appears only when the caller passed canSplit.
            if (_canSplitItem)
            {
                FooterLine(T("TEXT_TOOLTIP_HINT_ITEM"), new Color(0.50f, 0.50f, 0.56f, 1f));
            }
            if (_itemLocked)
            {
                AddLockBadge();
            }
            Present(target);
        }

        // ---------- gem ----------

        private void ShowGem(CommonData cd, int id, RectTransform target)
        {
            var gem = cd.GetGemData(id);
            if (gem == null)
            {
                HideImmediate();
                return;
            }
            _content = _panel;
            ClearRows();
            // The gem grade is converted to the same 0-based index that the frame and color tables
            // use.
            int gi = cd.GetGearGradeIndex(gem.Grade);
            BuildHeader(GradeFrame_Idx(gi), SingletonObject<DataGame>.Instance.GetItemIconSprite(ItemType.GEM_ITEM, id), T(gem.NameAlias), gi, GradeColorOf(gi), MatType(T("TEXT_TOOLTIP_MAT_GEM")));
            Separator();
            DescLine(T("TEXT_TOOLTIP_DESC_GEM"));
            Separator();
            // One tier per equipment group. Each line's chip color uses tier-1, so tier 0 falls
            // back to LabelColor through GradeColorOf.
            int tw = cd.GetGemTierForGroup(gem, "Weapon");
            int ta = cd.GetGemTierForGroup(gem, "Armor");
            int tc = cd.GetGemTierForGroup(gem, "Accessory");
            // EffectGroup skips a group whose stat maps to no ability, header included, so a gem
            // can show fewer than three groups.
            EffectGroup(T("TEXT_TOOLTIP_EFF_WEAPON"), gem.WeaponStat, gem.WeaponMin, gem.WeaponMax, tw, GradeColorOf(tw - 1));
            EffectGroup(T("TEXT_TOOLTIP_EFF_ARMOR"), gem.ArmorStat, gem.ArmorMin, gem.ArmorMax, ta, GradeColorOf(ta - 1));
            EffectGroup(T("TEXT_TOOLTIP_EFF_ACCESSORY"), gem.AccessoryStat, gem.AccessoryMin, gem.AccessoryMax, tc, GradeColorOf(tc - 1));
            // Adds a separator, the grade-based sell price, the tradeable line and, when canSplit
            // is set, the split hint.
            MaterialTradeFooter(gi);
            if (_itemLocked)
            {
                AddLockBadge();
            }
            Present(target);
        }

        // ---------- awaken ----------

        private void ShowAwaken(CommonData cd, int id, RectTransform target)
        {
            var mat = cd.GetAwakenMaterialData(id);
            if (mat == null)
            {
                HideImmediate();
                return;
            }
            _content = _panel;
            ClearRows();
            int gi = cd.GetGearGradeIndex(mat.Grade);
            BuildHeader(GradeFrame_Idx(gi), SingletonObject<DataGame>.Instance.GetItemIconSprite(ItemType.AWAKENING_MATERIAL_ITEM, id), T(mat.NameAlias), gi, GradeColorOf(gi), MatType(T("TEXT_TOOLTIP_MAT_AWAKEN")));
            Separator();
            DescLine(T("TEXT_TOOLTIP_DESC_AWAKEN"));
            DescLine(T("TEXT_ENHANCE_OPTION_CHANCE_NOTE"));
            Separator();
            int tw = cd.GetAwakenTierForGroup(mat, "Weapon");
            int ta = cd.GetAwakenTierForGroup(mat, "Armor");
            int tc = cd.GetAwakenTierForGroup(mat, "Accessory");
            // Weapon and accessory use equal weights. Armor passes the material's own weights into
            // the chance split.
            AwakenGroup(cd, T("TEXT_TOOLTIP_EFF_WEAPON"), mat.WeaponStat1, mat.WeaponStat2, tw, 1.0, 1.0);
            AwakenGroup(cd, T("TEXT_TOOLTIP_EFF_ARMOR"), mat.ArmorStat1, mat.ArmorStat2, ta, mat.ArmorStat1Weight, mat.ArmorStat2Weight);
            AwakenGroup(cd, T("TEXT_TOOLTIP_EFF_ACCESSORY"), mat.AccessoryStat1, mat.AccessoryStat2, tc, 1.0, 1.0);
            MaterialTradeFooter(gi);
            if (_itemLocked)
            {
                AddLockBadge();
            }
            Present(target);
        }

        /// <summary>
        /// The header is always added. The second stat gets the complement of the first stat's
        /// chance, so a FirstAwakenChance of 0.7 displays 70% and 30%. A line whose stat has no
        /// ability or no range is dropped, while the other line keeps its own share.
        /// </summary>
        private void AwakenGroup(CommonData cd, string header, string stat1, string stat2, int tier, double weight1 = 1.0, double weight2 = 1.0)
        {
            SectionHeader(header, HeaderColor);
            double chance = EnhancementSelectionRules.FirstAwakenChance(stat1, stat2, weight1, weight2);
            AwakenLine(cd, stat1, tier, chance);
            AwakenLine(cd, stat2, tier, 1.0 - chance);
        }

        /// <summary>
        /// Adds one awaken stat line with its range for the given tier. It adds nothing when the
        /// token maps to no ability or when the common data has no range for that tier and stat.
        /// </summary>
        private void AwakenLine(CommonData cd, string stat, int tier, double chance)
        {
            var ab = CommonData.GetGearStatAbility(stat);
            if (ab == AbilityType.NONE)
            {
                return;
            }
            double lo, hi;
            if (!cd.GetAwakenStatRange(tier, stat, out lo, out hi))
            {
                return;
            }
            TierStatLine(tier, GradeColorOf(tier - 1), Label(ab) + ChanceLabel(chance), "<color=#FFFFFF>" + RangePart(stat, lo, hi) + "</color>");
        }

        /// <summary>
        /// Formats a 0..1 chance as a percentage with at most one decimal, using the invariant
        /// culture: 0.333 gives " (33.3%)" and 0.5 gives " (50%)".
        /// </summary>
        private static string ChanceLabel(double chance)
        {
            return " <color=#A8CDB5>(" + (chance * 100.0).ToString("0.#", CultureInfo.InvariantCulture) + "%)</color>";
        }

        // ---------- scroll ----------

        private void ShowScroll(CommonData cd, int id, RectTransform target)
        {
            // 주문서 자기 등급 = "<등급> 접두/접미". 표 등급은 id에서 파생(=CommonData.GetScrollGrade).
            int gi = Mathf.Clamp(CommonData.GetScrollGrade(id) - 1, 0, GradeColors.Length - 1);
            // Any kind other than "SUFFIX" is treated as a prefix scroll, for the title, the notes
            // and the affix lookup.
            var isSuffix = CommonData.GetScrollKind(id) == "SUFFIX";
            _content = _panel;
            ClearRows();
            // The title joins the translated grade name and the scroll noun through
            // ComposeGradeNoun, the same joiner the header's grade line uses.
            var title = SingletonObject<DataGame>.Instance.ComposeGradeNoun(
                GradeName(gi),
                T(isSuffix ? "NAME_SCROLL_SUFFIX" : "NAME_SCROLL_PREFIX"));
            BuildHeader(GradeFrame_Idx(gi), SingletonObject<DataGame>.Instance.GetItemIconSprite(ItemType.ENCHANT_SCROLL_ITEM, id), title, gi, GradeColorOf(gi), MatType(T("TEXT_TOOLTIP_MAT_ENCHANT")));
            Separator();
            // 주문서 종류(접두/접미)에서 장비/악세 대분류별 후보를 조회해 수치 범위를 그린다.
            DescLine(T(isSuffix ? "TEXT_ENCHANT_NOTE_SUFFIX" : "TEXT_ENCHANT_NOTE_PREFIX"));
            DescLine(T("TEXT_ENHANCE_OPTION_CHANCE_NOTE"));
            Separator();
            SectionHeader(T(isSuffix ? "NAME_SCROLL_SUFFIX" : "NAME_SCROLL_PREFIX"), HeaderColor);
            // The categories and their label aliases are parallel arrays, and index c selects from
            // both.
            var categories = new[] { "WEAPON", "ARMOR", "ACCESSORY" };
            var categoryAliases = new[] { "TEXT_CUBE_CAT_WEAPON", "TEXT_CUBE_CAT_ARMOR", "TEXT_CUBE_CAT_ACCESSORY" };
            for (int c = 0; c < categories.Length; c++)
            {
                var affixes = cd.GetEnchantAffixesByKind(isSuffix ? "SUFFIX" : "PREFIX", categories[c]);
                // A category's label is added only before its first displayable affix, so a
                // category where every affix is skipped leaves no row at all.
                bool headerShown = false;
                for (int i = 0; i < affixes.Count; i++)
                {
                    var aff = affixes[i];
                    double mn, mx;
                    // 이 주문서가 굴리는 (등급,티어)의 수치 범위 = "강화하면 얻는" 수치.
                    if (!cd.GetEnchantValueRange(gi + 1, aff, out mn, out mx))
                    {
                        continue;
                    }
                    var ab = CommonData.GetGearStatAbility(aff.StatType);
                    if (ab == AbilityType.NONE)
                    {
                        continue;
                    }
                    if (!headerShown)
                    {
                        DescLine(T(categoryAliases[c]));
                        headerShown = true;
                    }
                    // The chance receives the full category list, including affixes skipped above
                    // for lacking a range or an ability.
                    var label = EnchantAffixStatLabel(
                        T(aff.NameAlias),
                        Label(ab)) + ChanceLabel(
                            EnhancementSelectionRules.EnchantChance(affixes, aff));
                    // The chip shows tier gi+1 in the scroll's own grade color. The value is the
                    // range this scroll grade rolls for that affix.
                    TierStatLine(gi + 1, GradeColorOf(gi), label, "<color=#FFFFFF>" + RangePart(aff.StatType, mn, mx) + "</color>");
                }
            }
            MaterialTradeFooter(gi);
            if (_itemLocked)
            {
                AddLockBadge();
            }
            Present(target);
        }

        // affix 이름 앞은 노란색, 스탯 이름 뒤는 은백색으로 준다. ":" 없이 가운뎃점만 사용.
        private static string EnchantAffixStatLabel(string affixName, string statLabel)
        {
            // Either part may be empty. Both empty gives "", one empty gives just the other, and
            // both present gives "name · stat".
            var statText = string.IsNullOrEmpty(statLabel) ? "" : "<color=" + EnchantStatColor + ">" + statLabel + "</color>";
            if (string.IsNullOrEmpty(affixName))
            {
                return statText;
            }
            var nameText = "<color=" + EnchantAffixColor + ">" + affixName + "</color>";
            return string.IsNullOrEmpty(statText) ? nameText : nameText + " · " + statText;
        }

        /// <summary>
        /// Returns empty when the token maps to no ability, even when an affix name is present.
        /// SlotLine then draws the chip with blank text.
        /// </summary>
        private static string EnchantEffectText(string affixName, string token, double value)
        {
            var ab = CommonData.GetGearStatAbility(token);
            if (ab == AbilityType.NONE)
            {
                return "";
            }
            return EnchantAffixStatLabel(affixName, Label(ab)) + "  <color=#FFFFFF>" + ValuePart(token, value) + "</color>";
        }

        // 범용 스킬 툴팁: 아이콘 - 한글이름 - Lv.x/y - 레벨별 설명 - 쿨타임.
        public void ShowSkill(CreatureType klass, int groupId, RectTransform target)
        {
            // Skills always use the above-first placement, whatever the previous call preferred.
            _preferSide = false;
            if (target == null)
            {
                return;
            }
            var cd = SingletonObject<DataGame>.Instance != null ? SingletonObject<DataGame>.Instance.CommonData : null;
            if (cd == null)
            {
                HideImmediate();
                return;
            }
            var skill = cd.GetSkillData(klass, groupId);
            if (skill == null)
            {
                HideImmediate();
                return;
            }
            int lv = 0;
            // A MaxLevel of zero or less is displayed as 10.
            int max = skill.MaxLevel > 0 ? skill.MaxLevel : 10;
            // The displayed level stays 0 without player storage or a stored record. Otherwise the
            // stored level is clamped by SkillDomainRules before display.
            var ps = SingletonObject<Player>.Instance != null ? SingletonObject<Player>.Instance.Storage : null;
            if (ps != null)
            {
                var srec = ps.GetSkill(skill.CreatureType, skill.GroupId);
                if (srec != null)
                {
                    lv = SkillDomainRules.ClampLevel(skill, (int)srec.Level);
                }
            }
            _content = _panel;
            ClearRows();
            // 스킬은 등급 체계가 없다: 기본 프레임 + 헤더색 이름. 풋터도 쿨타임만.
            var icon = SingletonObject<ResourceManager>.Instance.GetSpriteFromAtlas("UI_SkillIcon", skill.IconImg);
            // A gradeIdx of -1 hides the grade line, and the null frame name gives the faint plain
            // frame. The subline shows "Lv.current / max".
            BuildHeader(null, icon, T(skill.NameAlias), -1, HeaderColor, "Lv." + lv + " / " + max);
            var desc = HeroSkillFrame.FormatActiveSkillDesc(skill, lv);
            if (!string.IsNullOrEmpty(desc))
            {
                Separator();
                DescLine(desc);
            }
            if (skill.Cooltime > 0f)
            {
                Separator();
                FooterLine(SkillCooltimeText(skill.Cooltime), ReqLevelColor);
            }
            Present(target);
        }

        /// <summary>
        /// Formats the cooltime with at most one decimal, so 12.5 gives "12.5" and 3 gives "3". The
        /// result is substituted into TEXT_COOLTIME_INFO, and a built-in literal is used when text
        /// data is unavailable.
        /// </summary>
        private static string SkillCooltimeText(float cooltime)
        {
            var s = cooltime.ToString("0.#");
            if (SingletonObject<DataText>.Instance != null)
            {
                return SingletonObject<DataText>.Instance.GetTextValue("TEXT_COOLTIME_INFO", s);
            }
            return "쿨타임 " + s + "초";
        }

        /// <summary>
        /// Public entry point that hides both panels at once.
        /// </summary>
        public void Hide()
        {
            HideImmediate();
        }

        /// <summary>
        /// Deactivates whichever panels are active and clears the target. Deactivating the main
        /// panel also stops this component's LateUpdate until Present runs again.
        /// </summary>
        private void HideImmediate()
        {
            if (_panel != null && _panel.gameObject.activeSelf)
            {
                _panel.gameObject.SetActive(false);
            }
            if (_comparePanel != null && _comparePanel.gameObject.activeSelf)
            {
                _comparePanel.gameObject.SetActive(false);
            }
            _currentTarget = null;
        }

        private void Present(RectTransform target)
        {
            Present(target, false);
        }

        private void Present(RectTransform target, bool hasCompare)
        {
            if (!_panel.gameObject.activeSelf)
            {
                _panel.gameObject.SetActive(true);
            }
            // Moving to last sibling draws the main panel above its canvas siblings. The compare
            // panel is moved after it, so it draws on top where the two overlap.
            _panel.SetAsLastSibling();
            if (_comparePanel != null)
            {
                _comparePanel.gameObject.SetActive(hasCompare);
                if (hasCompare)
                {
                    _comparePanel.SetAsLastSibling();
                }
            }
            // Set before PositionMain, so CanPlaceAbove tests the taller of the two panels when a
            // comparison is shown.
            _currentHasCompare = hasCompare;
            // Forces a layout pass so the ContentSizeFitter heights of the freshly built rows are
            // current before placement reads rect sizes.
            Canvas.ForceUpdateCanvases();
            // The main panel is placed first. PositionCompareBeside reads its anchoredPosition,
            // and both compare layouts branch on the _mainPlacedSide value this call sets.
            PositionMain(target);
            if (hasCompare && _comparePanel != null)
            {
                if (_mainPlacedSide)
                {
                    PositionPairBeside(target);
                }
                else
                {
                    PositionCompareBeside();
                }
            }
            _currentTarget = target;
        }

        /// <summary>
        /// Runs only while the main panel is active, because this component lives on that panel's
        /// GameObject.
        /// </summary>
        private void LateUpdate()
        {
            // 떠 있는 툴팁은 매 프레임 대상 위치를 따라 다시 배치한다. 대상이 사라지면 숨긴다.
            if (_panel == null || !_panel.gameObject.activeSelf)
            {
                return;
            }
            // A destroyed target compares equal to null under Unity's overloaded operator, which
            // is how the tooltip hides when its source UI is removed.
            if (_currentTarget == null)
            {
                HideImmediate();
                return;
            }
            // Placement is recomputed from scratch every frame, so the panel can switch between
            // above and beside as the target moves or the window changes.
            PositionMain(_currentTarget);
            if (_currentHasCompare && _comparePanel != null && _comparePanel.gameObject.activeSelf)
            {
                if (_mainPlacedSide)
                {
                    PositionPairBeside(_currentTarget);
                }
                else
                {
                    PositionCompareBeside();
                }
            }
        }

        // ---------- row builders ----------

        private void ClearRows()
        {
            // Removes every child of the current _content, including a lock badge on the main
            // panel.
            if (_content == null)
            {
                return;
            }
            for (int i = _content.childCount - 1; i >= 0; i--)
            {
                var child = _content.GetChild(i);
                // Destroy is deferred to the end of the frame. Detaching first keeps the dying
                // rows out of childCount and out of the layout pass that Present forces right
                // after the rebuild.
                child.SetParent(null, false);
                Destroy(child.gameObject);
            }
        }

        /// <summary>
        /// Header row: a 64-unit frame square holding a centered 54-unit icon on the left, and a
        /// text column that takes the remaining width. The column holds the name at 22 bold, a
        /// grade line when gradeIdx is 0 or more, and an optional subline at 17.
        /// </summary>
        private void BuildHeader(string frameName, Sprite icon, string name, int gradeIdx,
            Color nameColor, string subLine)
        {
            var row = NewRow(TextAnchor.MiddleLeft, 64f);

            var iconTf = NewChild("IconFrame", row);
            var le = iconTf.AddComponent<LayoutElement>();
            le.minWidth = 64f;
            le.preferredWidth = 64f;
            le.minHeight = 64f;
            le.preferredHeight = 64f;
            var frameImg = iconTf.AddComponent<Image>();
            frameImg.raycastTarget = false;
            // A missing frame sprite leaves a faint white square in place of the frame art.
            if (!string.IsNullOrEmpty(frameName))
            {
                var sp = SingletonObject<ResourceManager>.Instance.GetSpriteFromAtlas("UI_Frame", frameName);
                if (sp != null)
                {
                    frameImg.sprite = sp;
                }
                else
                {
                    frameImg.color = new Color(1f, 1f, 1f, 0.06f);
                }
            }
            else
            {
                frameImg.color = new Color(1f, 1f, 1f, 0.06f);
            }
            var iconChild = NewChild("Icon", iconTf.transform);
            var iconRt = iconChild.GetComponent<RectTransform>();
            iconRt.anchorMin = new Vector2(0.5f, 0.5f);
            iconRt.anchorMax = new Vector2(0.5f, 0.5f);
            iconRt.sizeDelta = new Vector2(54f, 54f);
            var iconImg = iconChild.AddComponent<Image>();
            iconImg.raycastTarget = false;
            iconImg.preserveAspect = true;
            iconImg.sprite = icon;
            // The icon image is disabled rather than drawn as a blank white square when no sprite
            // is given.
            iconImg.enabled = icon != null;

            var texts = NewChild("Texts", row);
            var trLe = texts.AddComponent<LayoutElement>();
            trLe.flexibleWidth = 1f;
            var col = texts.AddComponent<VerticalLayoutGroup>();
            col.spacing = 1f;
            col.childControlWidth = true;
            col.childControlHeight = true;
            col.childForceExpandWidth = true;
            col.childForceExpandHeight = false;
            col.childAlignment = TextAnchor.MiddleLeft;
            AddText(texts.transform, name, 22f, nameColor, FontStyles.Bold, TextAlignmentOptions.Left);
            if (gradeIdx >= 0)
            {
                // The grade line combines the translated grade name with the grade label, colored
                // by the grade.
                AddText(texts.transform, SingletonObject<DataGame>.Instance.ComposeGradeNoun(GradeName(gradeIdx), T("TEXT_TOOLTIP_GRADE_LABEL")), 15f, GradeColorOf(gradeIdx), FontStyles.Normal, TextAlignmentOptions.Left);
            }
            if (!string.IsNullOrEmpty(subLine))
            {
                AddText(texts.transform, subLine, 17f, ValueColor, FontStyles.Normal, TextAlignmentOptions.Left);
            }
        }

        private void SectionHeader(string text, Color color)
        {
            AddText(_content, text, 16f, color, FontStyles.Bold, TextAlignmentOptions.Left);
        }

        /// <summary>
        /// Adds one fixed-option line, showing the value after the gear's effective option
        /// conversion.
        /// </summary>
        private void StatLine(GearInstanceProperty gear, string token, double value)
        {
            // 스탯 라벨 + 현재 실제 옵션 배율을 반영한 값.
            var ab = CommonData.GetGearStatAbility(token);
            if (ab == AbilityType.NONE)
            {
                return;
            }
            var cd = SingletonObject<DataGame>.Instance != null ? SingletonObject<DataGame>.Instance.CommonData : null;
            // Without common data the stored value is shown unconverted.
            var actual = cd != null ? cd.GetGearEffectiveOptionStatValue(gear, token, value) : value;
            var valueRich = "<color=#FFFFFF>" + ValuePart(token, actual) + "</color>";
            StatLineRaw(Label(ab), valueRich);
        }

        // 라벨은 회색톤 고정, 값만 색.
        private void StatLineRaw(string label, string valueRich)
        {
            // The whole line takes LabelColor. valueRich carries its own color tag, so only the
            // label stays gray.
            AddText(_content, label + "  " + valueRich, 16f, LabelColor, FontStyles.Normal, TextAlignmentOptions.Left);
        }

        // 옵션이 아직 정해지지 않은 장비의 고정 옵션 자리: 수치 대신 "???"로 숨긴다.
        private void UnknownFixedStatLine()
        {
            // A fixed placeholder with no stat name or value, used for unrolled options.
            AddText(_content, "- ???", 16f, LabelColor, FontStyles.Normal, TextAlignmentOptions.Left);
        }

        // 소켓/각성슬롯 한 줄: T칸(칩) + 효과. 티어가 없으면 "T?".
        private void SlotLine(string chipText, Color chipColor, string effectRich)
        {
            // The chip is a 28x18 box at 85% alpha with the tier text stretched over it and nudged
            // down 1.5 units. The effect text takes the rest of the row width.
            var row = NewRow(TextAnchor.MiddleLeft, 22f);
            var chip = NewChild("Chip", row);
            var le = chip.AddComponent<LayoutElement>();
            le.minWidth = 28f;
            le.preferredWidth = 28f;
            le.minHeight = 18f;
            le.preferredHeight = 18f;
            var img = chip.AddComponent<Image>();
            img.color = new Color(chipColor.r, chipColor.g, chipColor.b, 0.85f);
            img.raycastTarget = false;
            if (!string.IsNullOrEmpty(chipText))
            {
                var tm = AddText(chip.transform, chipText, 14f, Color.white, FontStyles.Bold, TextAlignmentOptions.Center, true);
                if (_tierFont != null)
                {
                    tm.font = _tierFont;
                    tm.fontSharedMaterial = _tierFont.material;
                }
                // Wrapping is off so a chip label such as "T8" never breaks inside the narrow box.
                tm.enableWordWrapping = false;
                tm.rectTransform.anchoredPosition = new Vector2(0f, -1.5f);
            }
            var body = AddText(row, effectRich, 16f, LabelColor, FontStyles.Normal, TextAlignmentOptions.Left);
            var ble = body.gameObject.AddComponent<LayoutElement>();
            ble.flexibleWidth = 1f;
        }

        // 비어 있는 장비 슬롯: 빈 칸 테두리 칩 + 안내 문구.
        private void EmptySlotLine(string effectRich)
        {
            // The hollow chip sits in the same 28x18 slot as a filled one, so empty and filled
            // rows line up.
            var row = NewRow(TextAnchor.MiddleLeft, 22f);
            var chip = NewChild("EmptyChip", row);
            var le = chip.AddComponent<LayoutElement>();
            le.minWidth = 28f;
            le.preferredWidth = 28f;
            le.minHeight = 18f;
            le.preferredHeight = 18f;
            // An 18x18 border square pinned to the chip's left edge, slightly narrower than a
            // filled chip.
            var border = NewChild("Border", chip.transform);
            var borderRt = border.GetComponent<RectTransform>();
            borderRt.anchorMin = borderRt.anchorMax = new Vector2(0f, 0.5f);
            borderRt.pivot = new Vector2(0f, 0.5f);
            borderRt.anchoredPosition = Vector2.zero;
            borderRt.sizeDelta = new Vector2(18f, 18f);
            var img = border.AddComponent<Image>();
            img.color = new Color(EmptyColor.r, EmptyColor.g, EmptyColor.b, 0.9f);
            img.raycastTarget = false;
            // An inner square inset 2 units on every side and painted BgColor, leaving a 2-unit
            // outline.
            var inner = NewChild("Inner", border.transform);
            var innerRt = inner.GetComponent<RectTransform>();
            innerRt.anchorMin = Vector2.zero;
            innerRt.anchorMax = Vector2.one;
            innerRt.offsetMin = new Vector2(2f, 2f);
            innerRt.offsetMax = new Vector2(-2f, -2f);
            var mask = inner.AddComponent<Image>();
            mask.color = BgColor;
            mask.raycastTarget = false;
            var body = AddText(row, effectRich, 16f, LabelColor, FontStyles.Normal, TextAlignmentOptions.Left);
            var ble = body.gameObject.AddComponent<LayoutElement>();
            ble.flexibleWidth = 1f;
        }

        // 보석/주문서 명세: 그룹 헤더 + "T<등급> 스탯  +범위".
        private void EffectGroup(string header, string token, double mn, double mx, int tier, Color tierColor)
        {
            // A stat with no ability skips the whole group, header included.
            var ab = CommonData.GetGearStatAbility(token);
            if (ab == AbilityType.NONE)
            {
                return;
            }
            SectionHeader(header, HeaderColor);
            TierStatLine(tier, tierColor, Label(ab), "<color=#FFFFFF>" + RangePart(token, mn, mx) + "</color>");
        }

        // 숫자로 직접 적는 티어 칸: "T1/T2/..".
        private void TierStatLine(int tier, Color tierColor, string label, string valueRich)
        {
            // Renders the tier through TierText, then reuses SlotLine with the label and value
            // joined by two spaces.
            SlotLine(TierText(tier), tierColor, label + "  " + valueRich);
        }

        /// <summary>
        /// Tier 0 or below gives "T?"; any other tier gives "T" followed by the number, for example
        /// "T3".
        /// </summary>
        private static string TierText(int tier)
        {
            return tier > 0 ? "T" + tier.ToString() : "T?";
        }

        private void RangeLine(string token, double mn, double mx)
        {
            // Adds an unchipped stat range line, skipped when the token maps to no ability.
            var ab = CommonData.GetGearStatAbility(token);
            if (ab == AbilityType.NONE)
            {
                return;
            }
            StatLineRaw(Label(ab), "<color=#FFFFFF>" + RangePart(token, mn, mx) + "</color>");
        }

        private void DescLine(string text)
        {
            // 설명문은 전부 DescColor.
            AddText(_content, text, 15f, DescColor, FontStyles.Normal, TextAlignmentOptions.Left);
        }

        private void FooterLine(string text, Color color)
        {
            AddText(_content, text, 15f, color, FontStyles.Normal, TextAlignmentOptions.Left);
        }

        // 풋터 반반: 왼쪽=바인딩 상태 등, 오른쪽=직업 전용.
        // right가 비면 한 줄짜리랑 동일.
        private void FooterSplit(string left, Color leftColor, string right, Color rightColor)
        {
            // With no right text the row collapses to a single FooterLine in the left color.
            if (string.IsNullOrEmpty(right))
            {
                FooterLine(left, leftColor);
                return;
            }
            // Two texts in one horizontal row. The left one is flexible and left-aligned; the
            // right one keeps its preferred width and is right-aligned.
            var row = NewRow(TextAnchor.MiddleLeft, 20f);
            var l = AddText(row, left, 15f, leftColor, FontStyles.Normal, TextAlignmentOptions.Left);
            var lle = l.gameObject.AddComponent<LayoutElement>();
            lle.flexibleWidth = 1f;
            AddText(row, right, 15f, rightColor, FontStyles.Normal, TextAlignmentOptions.Right);
        }

        // 장착 요구 레벨을 충족하는지. 아이템의 CreatureType이
        // 실제 클래스명이면 그 클래스 레벨, 아니면 어느 클래스든 하나라도 충족하면 충족이다.
        private static bool MeetsReqLevel(GearItemData gd)
        {
            // No player, or a requirement of zero or less, counts as met. This also makes the
            // level text use ReqLevelColor.
            var player = SingletonObject<Player>.Instance;
            if (player == null || gd.ReqLevel <= 0)
            {
                return true;
            }
            CreatureType ct;
            // The enum parse is case-sensitive as called. Names that don't parse fall through to
            // the any-class check below.
            if (!string.IsNullOrEmpty(gd.CreatureType) && gd.CreatureType != "COMMON"
                && System.Enum.TryParse(gd.CreatureType, out ct))
            {
                return player.GetClassLevel(ct) >= gd.ReqLevel;
            }
            // Checks every integer value from KNIGHT to MAGE inclusive, cast back to CreatureType,
            // and returns true at the first class that meets the level.
            for (int i = (int)CreatureType.KNIGHT; i <= (int)CreatureType.MAGE; i++)
            {
                if (player.GetClassLevel((CreatureType)i) >= gd.ReqLevel)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Materials always show the tradeable line. The price uses their grade index with level 0
        /// and the false flag.
        /// </summary>
        private void MaterialTradeFooter(int gi)
        {
            Separator();
            PriceFooter(SingletonObject<DataGame>.Instance.GetSellPrice(gi, 0, false));
            FooterLine(T("TEXT_TOOLTIP_TRADE_OK"), TradeOkColor);
            if (_canSplitItem)
            {
                FooterLine(T("TEXT_TOOLTIP_HINT_ITEM"), new Color(0.50f, 0.50f, 0.56f, 1f));
            }
        }

        // 하단 판매 가격(재화 아이콘 + 금액).
        // optional rightText fills the right slot (e.g. the required level).
        private void PriceFooter(long price, string rightText = null, Color rightColor = default(Color))
        {
            // Price row: an 18-unit currency icon, the amount taking the remaining width, and
            // optional right-aligned text.
            var row = NewRow(TextAnchor.MiddleLeft, 20f);
            var gold = NewChild("Gold", row);
            var gle = gold.AddComponent<LayoutElement>();
            gle.minWidth = 18f;
            gle.preferredWidth = 18f;
            gle.minHeight = 18f;
            gle.preferredHeight = 18f;
            var gimg = gold.AddComponent<Image>();
            gimg.raycastTarget = false;
            gimg.preserveAspect = true;
            // The currency icon is the EXP_CONVERT item icon with id 0.
            gimg.sprite = SingletonObject<DataGame>.Instance.GetItemIconSprite(ItemType.EXP_CONVERT, 0);
            // "N0" groups thousands with the current culture's separator and drops decimals, so
            // 1234567 gives "1,234,567" under a comma-grouping culture.
            var txt = AddText(row, price.ToString("N0"),
                16f, GoldColor, FontStyles.Normal, TextAlignmentOptions.Left);
            var tle = txt.gameObject.AddComponent<LayoutElement>();
            tle.flexibleWidth = 1f;
            // rightColor defaults to default(Color), which is fully transparent, so callers pass a
            // color whenever they pass rightText.
            if (!string.IsNullOrEmpty(rightText))
            {
                AddText(row, rightText, 15f, rightColor, FontStyles.Normal, TextAlignmentOptions.Right);
            }
        }

        // 잠긴 아이템의 우상단 자물쇠 배지(레이아웃을 무시하는 툴팁 자식).
        private void AddLockBadge()
        {
            // Parented to _panel rather than _content and excluded from layout. It overlays the
            // top-right corner, 8 units in, without pushing any row.
            var lockTf = NewChild("Lock", _panel);
            lockTf.AddComponent<LayoutElement>().ignoreLayout = true;
            var lockRt = lockTf.GetComponent<RectTransform>();
            lockRt.anchorMin = lockRt.anchorMax = new Vector2(1f, 1f);
            lockRt.pivot = new Vector2(1f, 1f);
            lockRt.anchoredPosition = new Vector2(-8f, -8f);
            lockRt.sizeDelta = new Vector2(26f, 26f);
            var lockImg = lockTf.AddComponent<Image>();
            lockImg.raycastTarget = false;
            lockImg.preserveAspect = true;
            lockImg.sprite = SingletonObject<ResourceManager>.Instance.GetSpriteFromAtlas("UI_CommonIcon", "Lock32x32");
            // Last sibling so it draws above the rows added earlier.
            lockTf.transform.SetAsLastSibling();
        }

        // 초록 장착 띠.
        private void EquippedBand()
        {
            // Writes into _content. In ShowGear that is the panel whose gear is marked equipped,
            // including the comparison panel.
            Separator();
            var band = NewChild("EquipBand", _content);
            var le = band.AddComponent<LayoutElement>();
            le.minHeight = 28f;
            le.preferredHeight = 28f;
            var img = band.AddComponent<Image>();
            img.color = new Color(0.18f, 0.42f, 0.20f, 0.9f);
            img.raycastTarget = false;
            AddText(band.transform, T("TEXT_TOOLTIP_EQUIPPED"), 17f,
                new Color(0.85f, 1f, 0.85f, 1f), FontStyles.Bold, TextAlignmentOptions.Center, true);
        }

        private void Separator()
        {
            // A 5-unit transparent spacer holding a 1-unit line centered vertically across the
            // full width.
            var sep = NewChild("Sep", _content);
            var le = sep.AddComponent<LayoutElement>();
            le.minHeight = 5f;
            le.preferredHeight = 5f;
            var bg = sep.AddComponent<Image>();
            bg.color = Color.clear;
            bg.raycastTarget = false;
            var line = NewChild("Line", sep.transform);
            var lrt = line.GetComponent<RectTransform>();
            lrt.anchorMin = new Vector2(0f, 0.5f);
            lrt.anchorMax = new Vector2(1f, 0.5f);
            lrt.sizeDelta = new Vector2(0f, 1f);
            lrt.anchoredPosition = Vector2.zero;
            var limg = line.AddComponent<Image>();
            limg.color = SepColor;
            limg.raycastTarget = false;
        }

        private RectTransform NewRow(TextAnchor align, float minHeight)
        {
            // Rows control child sizes without forcing expansion, so a child that should fill the
            // width adds a flexible LayoutElement. minHeight sets the row's minimum height.
            var row = NewChild("Row", _content);
            var hlg = row.AddComponent<HorizontalLayoutGroup>();
            hlg.spacing = 6f;
            hlg.childControlWidth = true;
            hlg.childControlHeight = true;
            hlg.childForceExpandWidth = false;
            hlg.childForceExpandHeight = false;
            hlg.childAlignment = align;
            var le = row.AddComponent<LayoutElement>();
            le.minHeight = minHeight;
            return row.GetComponent<RectTransform>();
        }

        private GameObject NewChild(string name, Transform parent)
        {
            // worldPositionStays false keeps the child's local layout values instead of preserving
            // its world position.
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return go;
        }

        private TextMeshProUGUI AddText(Transform parent, string text, float size, Color color,
            FontStyles style, TextAlignmentOptions align, bool stretch = false)
        {
            // Each text gets its own GameObject, so a layout group sizes it from TextMeshPro's
            // preferred size.
            var go = NewChild("Text", parent);
            var tm = go.AddComponent<TextMeshProUGUI>();
            if (_font != null)
            {
                tm.font = _font;
            }
            tm.text = text;
            tm.fontSize = size;
            tm.color = color;
            tm.fontStyle = style;
            tm.alignment = align;
            tm.raycastTarget = false;
            tm.richText = true;
            tm.enableWordWrapping = true;
            tm.overflowMode = TextOverflowModes.Overflow;
            // Stretch fills the parent rect. It is used for text inside chips and the equipped
            // band, which are not layout groups.
            if (stretch)
            {
                var rt = go.GetComponent<RectTransform>();
                rt.anchorMin = Vector2.zero;
                rt.anchorMax = Vector2.one;
                rt.sizeDelta = Vector2.zero;
            }
            return tm;
        }

        // ---------- token dictionaries ----------

        private static string T(string alias)
        {
            // An empty alias gives "". Without text data the alias string itself is returned, so
            // missing localization shows the key.
            return string.IsNullOrEmpty(alias) ? ""
                : (SingletonObject<DataText>.Instance != null
                    ? SingletonObject<DataText>.Instance.GetText(alias)
                    : alias);
        }

        /// <summary>
        /// Looks up the ability's label alias through StatusPopup, then translates it.
        /// </summary>
        private static string Label(AbilityType ab)
        {
            return T(StatusPopup.AbilityLabelAlias(ab));
        }

        private static bool IsIntegerDisplayToken(string token)
        {
            // Only ATK and HP are shown as rounded integers. DEF is shown plain, and any other
            // token as a percent.
            return token == "ATK" || token == "HP";
        }

        private static string FormatMainStatNumber(string token, double value)
        {
            // The value is rounded through float with Mathf.RoundToInt, for example 123.6 gives
            // "124".
            if (IsIntegerDisplayToken(token))
            {
                return Mathf.RoundToInt((float)value).ToString();
            }
            // "0.##" trims trailing zeros using the current culture's decimal separator: DEF
            // 12.345 gives "12.35", and any other token with 0.5 gives "0.5%".
            return token == "DEF"
                ? value.ToString("0.##")
                : value.ToString("0.##") + "%";
        }

        private static string FormatMainStatRange(string token, double min, double max)
        {
            if (IsIntegerDisplayToken(token))
            {
                // Each end is rounded separately, and unlike RangePart there is no collapse when
                // both ends match: 40.4..55.6 gives "40-56".
                return Mathf.RoundToInt((float)min).ToString() + "-" + Mathf.RoundToInt((float)max).ToString();
            }
            return token == "DEF"
                ? min.ToString("0.##") + "-" + max.ToString("0.##")
                : min.ToString("0.##") + "-" + max.ToString("0.##") + "%";
        }

        private static string ValuePart(string token, double v)
        {
            if (IsIntegerDisplayToken(token))
            {
                // Signed form for slot and option lines, for example ATK 12.7 gives "+13" and a
                // percent token 1.25 gives "+1.25%".
                return "+" + Mathf.RoundToInt((float)v);
            }
            return token == "DEF"
                ? "+" + v.ToString("0.##")
                : "+" + v.ToString("0.##") + "%";
        }

        private static string RangePart(string token, double mn, double mx)
        {
            // Collapses to a single value when both ends display the same: ATK 10.4..10.49 gives
            // "+10", while 10..15 gives "+10~15".
            if (IsIntegerDisplayToken(token))
            {
                int a = Mathf.RoundToInt((float)mn);
                int b = Mathf.RoundToInt((float)mx);
                return (a == b) ? ("+" + a) : ("+" + a + "~" + b);
            }
            // DEF compares the formatted strings, so 2.001..2.004 both format as "2" and collapse
            // to "+2".
            if (token == "DEF")
            {
                var a = mn.ToString("0.##");
                var b = mx.ToString("0.##");
                return (a == b) ? ("+" + a) : ("+" + a + "~" + b);
            }
            // Percent tokens put the sign in front and the % once at the end: 1.5..3 gives
            // "+1.5~3%".
            var pa = mn.ToString("0.##");
            var pb = mx.ToString("0.##");
            return (pa == pb) ? ("+" + pa + "%") : ("+" + pa + "~" + pb + "%");
        }

        private static string StatText(string token, double value, bool applyCoef)
        {
            // Label plus signed value with no color tags. Tokens without an ability give "", which
            // the awaken join relies on.
            var ab = CommonData.GetGearStatAbility(token);
            if (ab == AbilityType.NONE)
            {
                return "";
            }
            return Label(ab) + "  " + ValuePart(token, value);
        }

        private static string MatType(string label)
        {
            // Wraps a subtitle in a fixed rich-text color for the header's subline.
            return "<color=#E8C66A>" + label + "</color>";
        }

        private static string GradeName(int idx)
        {
            // Builds the alias TEXT_ITEM_CLASS_ followed by the index. A negative index gives "".
            return idx >= 0 ? T("TEXT_ITEM_CLASS_" + idx) : "";
        }

        private static Color GradeColorOf(int idx)
        {
            // Any index outside the table, including -1 from a tier of 0, gives LabelColor.
            return idx >= 0 && idx < GradeColors.Length ? GradeColors[idx] : LabelColor;
        }

        private static string GradeFrame_Idx(int idx)
        {
            // Returns null outside the table, which BuildHeader draws as the faint plain frame.
            return idx >= 0 && idx < GradeFrame.Length ? GradeFrame[idx] : null;
        }

        // 전용 직업 라벨: CreatureType은 "KNIGHT"/"WARRIOR"/... 문자열로 저장된다.
        private static string ClassName(string creatureType)
        {
            // Known class tokens map to translated labels. Any other string is returned as it is.
            switch (creatureType)
            {
                case "KNIGHT": return T("TEXT_TOOLTIP_CLASS_KNIGHT");
                case "WARRIOR": return T("TEXT_TOOLTIP_CLASS_WARRIOR");
                case "ASSASSIN": return T("TEXT_TOOLTIP_CLASS_ASSASSIN");
                case "ARCHER": return T("TEXT_TOOLTIP_CLASS_ARCHER");
                case "MAGE": return T("TEXT_TOOLTIP_CLASS_MAGE");
                default: return creatureType;
            }
        }

        /// <summary>
        /// Used only to build GradeColors during type initialization.
        /// </summary>
        private static Color Hex(string hex)
        {
            Color c;
            ColorUtility.TryParseHtmlString(hex, out c);
            return c;
        }

        // ---------- 자동 배치 ----------
        // preferSide=false: 위쪽에 공간이 있으면 위에, 아니면 좌/우 넓은 쪽.
        // preferSide=true: 항상 좌/우 옆에 둔다.
        // 어느 쪽이든 화면 안으로 clamp.
        private void PositionMain(RectTransform target)
        {
            // Side placement when the caller prefers it or when the panel doesn't fit above. The
            // result is stored so Present and LateUpdate pick the matching compare layout.
            _mainPlacedSide = _preferSide || !CanPlaceAbove(target);
            if (_mainPlacedSide)
            {
                PositionBeside(target);
            }
            else
            {
                PositionAbove(target);
            }
        }

        private bool CanPlaceAbove(RectTransform target)
        {
            // Missing references count as no room above, which forces side placement.
            if (_canvasRect == null || _panel == null || target == null)
            {
                return false;
            }
            var targetCanvas = target.GetComponentInParent<Canvas>();
            // Overlay canvases convert with a null camera, others with their worldCamera. The
            // target's canvas and the tooltip's canvas may differ, so each conversion uses its own
            // canvas's camera.
            var eventCamera = targetCanvas != null && targetCanvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? targetCanvas.worldCamera : null;
            var renderCamera = _canvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? _canvas.worldCamera : null;
            var corners = new Vector3[4];
            target.GetWorldCorners(corners);
            // World corners come in the order bottom-left, top-left, top-right, bottom-right, so
            // corners 1 and 2 give the target's top edge midpoint.
            var worldTop = (corners[1] + corners[2]) * 0.5f;
            var screenTop = RectTransformUtility.WorldToScreenPoint(eventCamera, worldTop);
            Vector2 top;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(
                _canvasRect, screenTop, renderCamera, out top);
            top = CanvasLocalToTooltipSpace(top);
            float height = _panel.rect.height;
            // Includes the compare panel's height when it is active, so the pair is only placed
            // above if the taller panel fits.
            if (_currentHasCompare && _comparePanel != null && _comparePanel.gameObject.activeSelf)
            {
                height = Mathf.Max(height, _comparePanel.rect.height);
            }
            float bottom;
            float visibleTop;
            GetVisibleVerticalBounds(top, out bottom, out visibleTop);
            // Fits when gap plus height stays under the visible top minus padding: with top.y 200,
            // height 300 and visibleTop 540, 200 + 10 + 300 = 510, which is within 528, so the
            // panel goes above.
            return top.y + GAP + height <= visibleTop - SCREEN_PAD;
        }

        private void PositionBeside(RectTransform target)
        {
            // The target is not null-checked here; PositionMain is reached with the target Present
            // received or the non-null _currentTarget.
            if (_canvasRect == null || _panel == null)
            {
                return;
            }

            // GetWorldCorners: [0]=BL,[1]=TL,[2]=TR,[3]=BR.
            var targetCanvas = target.GetComponentInParent<Canvas>();
            var eventCamera = targetCanvas != null && targetCanvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? targetCanvas.worldCamera : null;
            var renderCamera = _canvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? _canvas.worldCamera : null;
            var corners = new Vector3[4];
            target.GetWorldCorners(corners);
            // Midpoints of the target's right and left edges. The panel is centered vertically on
            // whichever side is chosen.
            var worldRight = (corners[2] + corners[3]) * 0.5f;
            var worldLeft = (corners[0] + corners[1]) * 0.5f;

            var screenRight = RectTransformUtility.WorldToScreenPoint(eventCamera, worldRight);
            var screenLeft = RectTransformUtility.WorldToScreenPoint(eventCamera, worldLeft);
            screenRight.x += GAP;
            screenLeft.x -= GAP;

            Vector2 localRight, localLeft;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(_canvasRect, screenRight, renderCamera, out localRight);
            RectTransformUtility.ScreenPointToLocalPointInRectangle(_canvasRect, screenLeft, renderCamera, out localLeft);
            localRight = CanvasLocalToTooltipSpace(localRight);
            localLeft = CanvasLocalToTooltipSpace(localLeft);

            var size = _panel.rect.size;
            var pivot = _panel.pivot;
            // Free space in canvas units between each pushed-out edge point and the padded canvas
            // edge on that side.
            float availableRight = (_canvasRect.rect.width * 0.5f - SCREEN_PAD) - localRight.x;
            float availableLeft = localLeft.x - (-(_canvasRect.rect.width * 0.5f) + SCREEN_PAD);

            bool fitRight = size.x <= availableRight;
            bool fitLeft = size.x <= availableLeft;
            // The right side wins when the panel fits there, otherwise the left when it fits
            // there, otherwise the wider side. For example, width 380 with 300 free on the right
            // and 350 on the left fits neither, so the left side is chosen.
            bool onRight = fitRight || (!fitLeft && availableRight >= availableLeft);

            // Converts the edge point to a pivot position. With pivot x 0.5 and width 380, the
            // right-side center lands 190 units past localRight.x.
            float anchorX = onRight
                ? localRight.x + pivot.x * size.x
                : localLeft.x - (1f - pivot.x) * size.x;
            float anchorY = onRight ? localRight.y : localLeft.y;
            // Moves down by half the height for the bottom pivot, centering the panel on the edge
            // midpoint: anchorY 100 with height 300 gives a bottom edge at -50.
            var localPos = new Vector2(anchorX, anchorY - (0.5f - pivot.y) * size.y);

            float minX = -(_canvasRect.rect.width * 0.5f) + size.x * pivot.x + SCREEN_PAD;
            float maxX = (_canvasRect.rect.width * 0.5f) - size.x * (1f - pivot.x) - SCREEN_PAD;
            float visibleBottom;
            float visibleTop;
            // The tooltip is centered on the target's side edge; the monitor under
            // that edge determines the vertical clamp bounds.
            GetVisibleVerticalBounds(
                new Vector2(onRight ? localRight.x : localLeft.x, anchorY),
                out visibleBottom,
                out visibleTop);
            float minY = visibleBottom + size.y * pivot.y + SCREEN_PAD;
            float maxY = visibleTop - size.y * (1f - pivot.y) - SCREEN_PAD;
            // The horizontal clamp is skipped when the canvas is narrower than the panel plus
            // padding, leaving the computed x unchanged.
            if (minX <= maxX)
            {
                localPos.x = Mathf.Clamp(localPos.x, minX, maxX);
            }
            // When the panel is taller than the visible span, it is pinned at maxY so its top
            // stays inside and the bottom overflows instead.
            localPos.y = minY <= maxY
                ? Mathf.Clamp(localPos.y, minY, maxY)
                : maxY;
            _panel.anchoredPosition = localPos;
        }

        // Narrows the canvas' vertical bounds to the part of the desktop window that
        // lies on the monitor under the reference point (or the closest monitor).
        private void GetVisibleVerticalBounds(Vector2 referenceLocal, out float bottom, out float top)
        {
            // Starts from the full canvas height in center-relative coordinates. The bounds below
            // only ever shrink from here.
            var fallbackRect = _canvasRect.rect;
            var center = fallbackRect.center;
            var left = fallbackRect.xMin - center.x;
            var right = fallbackRect.xMax - center.x;
            var localBottom = fallbackRect.yMin - center.y;
            var localTop = fallbackRect.yMax - center.y;
            bottom = localBottom;
            top = localTop;
            // The lookup is repeated on each call until a desktop window controller is found, then
            // cached.
            if (_desktopWindow == null)
            {
                _desktopWindow = Object.FindAnyObjectByType<Kirurobo.UniWindowController>();
            }
            if (_desktopWindow == null)
            {
                return;
            }

            var windowPosition = _desktopWindow.windowPosition;
            var windowSize = _desktopWindow.windowSize;
            // A zero-sized window or canvas keeps the full canvas bounds and avoids dividing by
            // zero below.
            if (windowSize.x <= 0f || windowSize.y <= 0f || fallbackRect.width <= 0f || fallbackRect.height <= 0f)
            {
                return;
            }
            // Maps the reference point to a 0..1 fraction of the canvas, then to desktop
            // coordinates inside the window. Fraction (0.5, 0.25) in a window at (100, 200) sized
            // 1600x900 gives the point (900, 425).
            float x = Mathf.InverseLerp(left, right, referenceLocal.x);
            float y = Mathf.InverseLerp(localBottom, localTop, referenceLocal.y);
            Rect monitor;
            var point = new Vector2(
                windowPosition.x + x * windowSize.x,
                windowPosition.y + y * windowSize.y);
            if (!TryGetMonitorRect(point, out monitor))
            {
                return;
            }

            // The vertical overlap of the window and the chosen monitor is mapped back to canvas
            // units proportionally. A window spanning y 0..1000 on a 1000-unit canvas with a
            // monitor ending at 800 moves the top from 500 to -500 + 800/1000*1000 = 300.
            float bottomEdge = Mathf.Max(windowPosition.y, monitor.yMin);
            float topEdge = Mathf.Min(windowPosition.y + windowSize.y, monitor.yMax);
            if (topEdge <= bottomEdge)
            {
                return;
            }
            // Max and Min against the starting values keep the result inside the canvas even when
            // the monitor extends past the window.
            bottom = Mathf.Max(
                bottom,
                localBottom + (bottomEdge - windowPosition.y) / windowSize.y * fallbackRect.height);
            top = Mathf.Min(
                top,
                localBottom + (topEdge - windowPosition.y) / windowSize.y * fallbackRect.height);
        }

        // Converts a canvas-local point to coordinates centered on the canvas rect.
        private Vector2 CanvasLocalToTooltipSpace(Vector2 canvasLocal)
        {
            // The panels are anchored at the canvas center, so anchoredPosition is measured from
            // the rect center, while canvas-local points are measured from the canvas pivot.
            // Subtracting rect.center bridges the two, and it changes nothing when the pivot is
            // centered.
            var center = _canvasRect.rect.center;
            return canvasLocal - center;
        }

        // Use the monitor that contains the point; otherwise the closest monitor.
        private static bool TryGetMonitorRect(Vector2 point, out Rect monitor)
        {
            // Returns false only when no monitor is reported. Otherwise it always yields a
            // monitor, either one containing the point or the nearest one.
            int count = Kirurobo.UniWindowController.GetMonitorCount();
            monitor = new Rect();
            if (count <= 0)
            {
                return false;
            }

            // Squared distances avoid a square root. Only the ordering matters when picking the
            // nearest monitor.
            float closestSqr = float.MaxValue;
            for (int i = 0; i < count; i++)
            {
                var candidate = Kirurobo.UniWindowController.GetMonitorRect(i);
                if (candidate.Contains(point))
                {
                    monitor = candidate;
                    return true;
                }

                // Per-axis distance from the point to the rectangle, 0 where the point lies within
                // that axis's span. The strict comparison keeps the first of equally close
                // monitors.
                var dx = Mathf.Max(0f,
                    Mathf.Max(candidate.xMin - point.x, point.x - candidate.xMax));
                var dy = Mathf.Max(0f,
                    Mathf.Max(candidate.yMin - point.y, point.y - candidate.yMax));
                var sqr = dx * dx + dy * dy;
                if (sqr < closestSqr)
                {
                    closestSqr = sqr;
                    monitor = candidate;
                }
            }
            return true;
        }

        private void PositionAbove(RectTransform target)
        {
            // Refuses to place without a canvas rect or panel, leaving the previous position in
            // place.
            if (_canvasRect == null || _panel == null)
            {
                return;
            }
            var targetCanvas = target.GetComponentInParent<Canvas>();
            var eventCamera = targetCanvas != null && targetCanvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? targetCanvas.worldCamera : null;
            var renderCamera = _canvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? _canvas.worldCamera : null;

            var corners = new Vector3[4];
            target.GetWorldCorners(corners);
            Vector3 worldTop = (corners[1] + corners[2]) * 0.5f;

            var screen = RectTransformUtility.WorldToScreenPoint(eventCamera, worldTop);
            // The gap is added in screen pixels before conversion, so the bottom edge sits that
            // far above the target's top midpoint.
            screen.y += GAP;

            Vector2 localPos;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(
                _canvasRect, screen, renderCamera, out localPos);
            localPos = CanvasLocalToTooltipSpace(localPos);

            var size = _panel.rect.size;
            var pivot = _panel.pivot;
            // With the default pivot (0.5, 0) both offsets are zero, so the panel is centered
            // horizontally on the target with its bottom edge at the raised point.
            var offsetX = (pivot.x - 0.5f) * size.x;
            localPos.x += offsetX;
            localPos.y += pivot.y * size.y;

            // Clamps to the full canvas half-extents on both axes, each axis only when the panel
            // fits within it. CanPlaceAbove already tested the top against the visible bounds.
            float maxX = _canvasRect.rect.width * 0.5f;
            float maxY = _canvasRect.rect.height * 0.5f;
            float minX = -maxX + size.x * pivot.x + SCREEN_PAD;
            float maxXc = maxX - size.x * (1f - pivot.x) - SCREEN_PAD;
            float minYc = -maxY + size.y * pivot.y + SCREEN_PAD;
            float maxYc = maxY - size.y * (1f - pivot.y) - SCREEN_PAD;
            if (minX <= maxXc)
            {
                localPos.x = Mathf.Clamp(localPos.x, minX, maxXc);
            }
            if (minYc <= maxYc)
            {
                localPos.y = Mathf.Clamp(localPos.y, minYc, maxYc);
            }

            _panel.anchoredPosition = localPos;
        }

        // ---------- compare pair placement ----------

        // 본 창과 비교 창을 한 묶음으로 대상 옆에 놓는다. 합계 폭이 들어가는 쪽을 우선하고,
        // 어느 쪽에도 안 들어가면 넓은 쪽에 둔 뒤 화면 밖으로 벗어난 폭만큼 함께 밀어 넣는다.
        // 두 창은 같은 Y(대상 세로 중앙 기준)에 두고 보이는 모니터 범위로 clamp한다.
        private void PositionPairBeside(RectTransform target)
        {
            // Every reference is checked because this method also runs from LateUpdate with the
            // stored target.
            if (_comparePanel == null || _panel == null || _canvasRect == null || target == null)
            {
                return;
            }

            var targetCanvas = target.GetComponentInParent<Canvas>();
            var eventCamera = targetCanvas != null && targetCanvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? targetCanvas.worldCamera : null;
            var renderCamera = _canvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? _canvas.worldCamera : null;
            var corners = new Vector3[4];
            target.GetWorldCorners(corners);
            var worldRight = (corners[2] + corners[3]) * 0.5f;
            var worldLeft = (corners[0] + corners[1]) * 0.5f;
            var screenRight = RectTransformUtility.WorldToScreenPoint(eventCamera, worldRight);
            var screenLeft = RectTransformUtility.WorldToScreenPoint(eventCamera, worldLeft);
            Vector2 localRight, localLeft;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(_canvasRect, screenRight, renderCamera, out localRight);
            RectTransformUtility.ScreenPointToLocalPointInRectangle(_canvasRect, screenLeft, renderCamera, out localLeft);
            localRight = CanvasLocalToTooltipSpace(localRight);
            localLeft = CanvasLocalToTooltipSpace(localLeft);

            // Both widths come from the panels' rects, which equal WIDTH unless changed elsewhere.
            float mainW = _panel.rect.width;
            float compW = _comparePanel.rect.width;
            float pairTotal = mainW + COMPARE_GAP + compW;
            float screenHalf = _canvasRect.rect.width * 0.5f;

            // The gap here is added in canvas units, after conversion.
            float startRight = localRight.x + GAP;
            float startLeft = localLeft.x - GAP;
            bool fitRight = startRight + pairTotal <= screenHalf - SCREEN_PAD;
            bool fitLeft = startLeft - pairTotal >= -screenHalf + SCREEN_PAD;
            // Same side choice as PositionBeside but with the whole pair's width: with WIDTH 380,
            // 380 + 9 + 380 = 769 units.
            bool onRight = fitRight || (!fitLeft && screenHalf - startRight >= startLeft + screenHalf);

            float mainX, compX;
            if (onRight)
            {
                mainX = startRight + mainW * 0.5f;
                compX = mainX + mainW * 0.5f + COMPARE_GAP + compW * 0.5f;
            }
            else
            {
                mainX = startLeft - mainW * 0.5f;
                compX = mainX - mainW * 0.5f - COMPARE_GAP - compW * 0.5f;
            }

            // If the chosen side still overflows, both panels move together by the overflow.
            // pairRight 700 with screenHalf 640 gives a shift of 640 - 12 - 700 = -72. Left
            // overflow is checked first and wins.
            float pairLeft = Mathf.Min(mainX - mainW * 0.5f, compX - compW * 0.5f);
            float pairRight = Mathf.Max(mainX + mainW * 0.5f, compX + compW * 0.5f);
            float shift = 0f;
            if (pairLeft < -screenHalf + SCREEN_PAD)
            {
                shift = -screenHalf + SCREEN_PAD - pairLeft;
            }
            else if (pairRight > screenHalf - SCREEN_PAD)
            {
                shift = screenHalf - SCREEN_PAD - pairRight;
            }
            mainX += shift;
            compX += shift;

            // Both panels use the taller height and are centered on the target's vertical middle.
            // mainY is the shared bottom edge because of the bottom pivot, so a shorter panel's
            // top sits lower.
            float pairHeight = Mathf.Max(_panel.rect.height, _comparePanel.rect.height);
            float centerY = (localRight.y + localLeft.y) * 0.5f;
            float mainY = centerY - pairHeight * 0.5f;
            float visibleBottom;
            float visibleTop;
            GetVisibleVerticalBounds(
                new Vector2(onRight ? localRight.x : localLeft.x, centerY),
                out visibleBottom,
                out visibleTop);
            float minY = visibleBottom + SCREEN_PAD;
            float maxY = visibleTop - pairHeight - SCREEN_PAD;
            // When the pair is taller than the visible span, it is pinned so the taller panel's
            // top stays at visibleTop minus padding.
            mainY = minY <= maxY
                ? Mathf.Clamp(mainY, minY, maxY)
                : maxY;
            _panel.anchoredPosition = new Vector2(mainX, mainY);
            _comparePanel.anchoredPosition = new Vector2(compX, mainY);
        }

        private void PositionCompareBeside()
        {
            // Used when the main panel was placed above the target. The comparison then goes
            // beside the main panel instead of beside the target.
            if (_comparePanel == null || _panel == null || _canvasRect == null)
            {
                return;
            }
            var mainPos = _panel.anchoredPosition;
            float mainHalf = _panel.rect.width * 0.5f;
            float compHalf = _comparePanel.rect.width * 0.5f;
            float screenHalf = _canvasRect.rect.width * 0.5f;
            float left = mainPos.x - mainHalf - COMPARE_GAP - compHalf;
            float right = mainPos.x + mainHalf + COMPARE_GAP + compHalf;
            // The comparison defaults to the left of the main panel. It moves right only when its
            // left edge would cross the padded canvas edge and the right side fits.
            bool useLeft = true;
            float compX = left;
            if (left - compHalf < -screenHalf + SCREEN_PAD
                && right + compHalf <= screenHalf - SCREEN_PAD)
            {
                useLeft = false;
                compX = right;
            }
            // The pair's outer edges depend on the side chosen, and any overflow shifts both
            // panels by the same amount, left overflow first.
            float edgeLeft = useLeft ? compX - compHalf : mainPos.x - mainHalf;
            float edgeRight = useLeft ? mainPos.x + mainHalf : compX + compHalf;
            float shift = 0f;
            if (edgeLeft < -screenHalf + SCREEN_PAD)
            {
                shift = -screenHalf + SCREEN_PAD - edgeLeft;
            }
            else if (edgeRight > screenHalf - SCREEN_PAD)
            {
                shift = screenHalf - SCREEN_PAD - edgeRight;
            }
            mainPos.x += shift;
            compX += shift;
            // The vertical clamp uses the full canvas height and the taller panel. The comparison
            // copies the main panel's y, so their bottom edges align, and the main panel's
            // position is rewritten as well.
            float screenHalfH = _canvasRect.rect.height * 0.5f;
            float maxBottom = -screenHalfH + SCREEN_PAD;
            float maxTop = screenHalfH - Mathf.Max(_panel.rect.height, _comparePanel.rect.height) - SCREEN_PAD;
            if (maxBottom <= maxTop)
            {
                mainPos.y = Mathf.Clamp(mainPos.y, maxBottom, maxTop);
            }
            _panel.anchoredPosition = mainPos;
            _comparePanel.anchoredPosition = new Vector2(compX, mainPos.y);
        }
    }
}
