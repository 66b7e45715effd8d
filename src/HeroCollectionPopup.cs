/*
 * Shows one row per hero collection in common data: the faction name, an owned/total count, the
 * holding-effect text and a grid of member hero icons, with unowned heroes dimmed. On enable it
 * builds the frame and scroll list once, subscribes to the player's hero-collected, hero-changed
 * and inventory-changed events, and rebuilds the rows at once. Bursts of events are merged:
 * QueueRefresh starts at most one coroutine, which waits a frame and then rebuilds. Disabling or
 * destroying unsubscribes and cancels any pending rebuild. Each rebuild destroys the existing rows
 * and creates new ones from current data.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using GameStruct;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TordeTec
{
    /// <summary>
    /// 세력: 세력별 영웅 수집 상황과 보유 능력치를 보여주는 화면입니다.
    /// </summary>
    public class HeroCollectionPopup : PopupBase
    {
        private static readonly Color C_BG = new Color(0.05f, 0.05f, 0.08f, 0.99f);
        private static readonly Color C_ROW = new Color(0.12f, 0.12f, 0.17f, 1f);
        private static readonly Color C_BONUS = new Color(0.7f, 0.9f, 1f, 1f);
        private static readonly Color C_DIM = new Color(0.35f, 0.35f, 0.4f, 1f);
        private static readonly Color C_DONE = new Color(0.99f, 0.72f, 0.23f, 1f);

        /// <summary>
        /// Makes BuildIfNeeded create the frame and scroll view at most once per component, even
        /// though OnEnable runs every time the popup is shown.
        /// </summary>
        private bool _built;
        /// <summary>
        /// True while a deferred refresh coroutine is pending; any further QueueRefresh calls are
        /// dropped until it runs or is cancelled.
        /// </summary>
        private bool _refreshQueued;
        private Coroutine _refreshCoroutine;
        private TMP_FontAsset _font;
        private RectTransform _content;

        /// <summary>
        /// Column count of the icon grid; it is also used to work out how many icon lines, and so
        /// how much height, a row needs.
        /// </summary>
        private const int IconsPerLine = 10;
        private const float IconCell = 63f;
        private const string HeroAtlas = "UI_HeroStanding";

        public override void OnEnable()
        {
            base.OnEnable();
            BuildIfNeeded();
            // Removing each handler before adding it keeps repeated enables from registering the
            // same handler twice.
            Player.HeroCollectedEvent -= QueueRefresh;
            Player.HeroCollectedEvent += QueueRefresh;
            Player.HeroChangedEvent -= QueueRefresh;
            Player.HeroChangedEvent += QueueRefresh;
            Player.InventoryChangedEvent -= QueueRefresh;
            Player.InventoryChangedEvent += QueueRefresh;
            // Rebuilds now, so the popup shows current data on the first frame instead of waiting
            // for an event.
            RefreshNow();
        }

        private void OnDisable()
        {
            Player.HeroCollectedEvent -= QueueRefresh;
            Player.HeroChangedEvent -= QueueRefresh;
            Player.InventoryChangedEvent -= QueueRefresh;
            // Clearing the flag matters: if the pending coroutine never ran, _refreshQueued would
            // stay true and QueueRefresh would ignore every later event.
            CancelQueuedRefresh();
        }

        private void OnDestroy()
        {
            Player.HeroCollectedEvent -= QueueRefresh;
            Player.HeroChangedEvent -= QueueRefresh;
            Player.InventoryChangedEvent -= QueueRefresh;
            CancelQueuedRefresh();
        }

        private void BuildIfNeeded()
        {
            if (_built)
                return;
            _built = true;

            ResolveFont();
            BuildUI();
        }

        // 팝업 틀과 스크롤 목록을 만듭니다.
        private void BuildUI()
        {
            RectTransform panel = transform as RectTransform;
            DeskPopupFrame.Handle handle = DeskPopupFrame.Build(gameObject,
                GetText("TEXT_MENU_FACTION", "세력"), _font,
                delegate { Hide(false); });

            // The inner dark frame is added only when none exists, inset 27 units on every side,
            // so reusing the hierarchy does not stack frames.
            if (panel.Find("Frame") == null)
            {
                Graphic frame = MakeImage("Frame", panel, C_BG);
                Stretch(frame.rectTransform);
                frame.rectTransform.offsetMin = new Vector2(27f, 27f);
                frame.rectTransform.offsetMax = new Vector2(-27f, -27f);
            }

            // Runs after the Frame image is created, because a newly parented object draws above
            // earlier siblings.
            handle.BringChromeToFront();

            DeskPopupFrame.AddHelpButton(handle, "faction");

            // If a Scroll child already exists, only _content is rebound to its Viewport/Content
            // and nothing is created; if that path is missing, _content stays null and RefreshNow
            // does nothing.
            Transform existing = panel.Find("Scroll");
            if (existing != null)
            {
                _content = existing.Find("Viewport/Content") as RectTransform;
                return;
            }

            RectTransform scroll = MakeRect("Scroll", panel);
            Stretch(scroll);
            scroll.offsetMin = new Vector2(36f, 36f);
            // The top inset (114) is larger than the other sides (36), so the list starts lower
            // inside the frame.
            scroll.offsetMax = new Vector2(-36f, -114f);
            ScrollRect sr = scroll.gameObject.AddComponent<ScrollRect>();
            sr.horizontal = false;
            sr.vertical = true;
            sr.movementType = ScrollRect.MovementType.Clamped;
            sr.scrollSensitivity = 45f;

            // The nearly transparent image still receives raycasts, so dragging over empty space
            // scrolls, and RectMask2D clips rows outside the viewport.
            Image viewport = MakeImage("Viewport", scroll, new Color(0f, 0f, 0f, 0.01f));
            Stretch(viewport.rectTransform);
            viewport.gameObject.AddComponent<RectMask2D>();
            sr.viewport = viewport.rectTransform;

            // Anchored to the top and stretched across the width with a top pivot, so the content
            // grows downward; the ContentSizeFitter sets its height to the summed row heights plus
            // 12 spacing and 12 padding.
            _content = MakeRect("Content", viewport.rectTransform);
            _content.anchorMin = new Vector2(0f, 1f);
            _content.anchorMax = new Vector2(1f, 1f);
            _content.pivot = new Vector2(0.5f, 1f);
            _content.offsetMin = new Vector2(0f, 0f);
            _content.offsetMax = new Vector2(0f, 0f);
            VerticalLayoutGroup vlg = _content.gameObject.AddComponent<VerticalLayoutGroup>();
            vlg.spacing = 12f;
            vlg.childAlignment = TextAnchor.UpperCenter;
            vlg.childControlWidth = true;
            // Rows keep the heights set in BuildRow, while their widths are forced to the content
            // width.
            vlg.childControlHeight = false;
            vlg.childForceExpandWidth = true;
            vlg.childForceExpandHeight = false;
            vlg.padding = new RectOffset(6, 6, 6, 6);
            ContentSizeFitter fitter = _content.gameObject.AddComponent<ContentSizeFitter>();
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            sr.content = _content;
        }

        private void QueueRefresh()
        {
            // Skipped while inactive, since no coroutine can start then, and skipped while one is
            // already queued, so several events in one frame cause one rebuild.
            if (!isActiveAndEnabled || _refreshQueued)
                return;

            _refreshQueued = true;
            _refreshCoroutine = StartCoroutine(RefreshNextFrame());
        }

        /// <summary>
        /// Overload for events that pass a CreatureType; the argument is ignored.
        /// </summary>
        private void QueueRefresh(CreatureType _)
        {
            QueueRefresh();
        }

        private IEnumerator RefreshNextFrame()
        {
            yield return null;
            // The flags are cleared before RefreshNow, so an event raised during the rebuild can
            // queue another one.
            _refreshQueued = false;
            _refreshCoroutine = null;
            // Checked again because the popup may have been hidden during the one-frame wait.
            if (isActiveAndEnabled)
                RefreshNow();
        }

        private void CancelQueuedRefresh()
        {
            if (_refreshCoroutine != null)
                StopCoroutine(_refreshCoroutine);
            _refreshCoroutine = null;
            _refreshQueued = false;
        }

        private void RefreshNow()
        {
            // Null when BuildUI found an existing Scroll without a Viewport/Content child.
            if (null == _content)
                return;

            for (int i = _content.childCount - 1; i >= 0; i--)
            {
                GameObject child = _content.GetChild(i).gameObject;
                // Destroy is deferred to the end of the frame, so rows are deactivated first;
                // layout groups ignore inactive children, and new rows then lay out as if the old
                // ones were gone.
                child.SetActive(false);
                UnityEngine.Object.Destroy(child);
            }

            Player player = SingletonObject<Player>.Instance;
            CommonData cd = (null != SingletonObject<DataGame>.Instance) ? SingletonObject<DataGame>.Instance.CommonData : null;
            // The old rows are already removed at this point, so missing player or data leaves an
            // empty list.
            if (null == player || null == cd)
                return;

            List<HeroCollectionData> list = cd.GetHeroCollections();
            if (null == list)
                return;

            for (int li = 0; li < list.Count; li++)
            {
                HeroCollectionData hc = list[li];
                // Collections with no hero ids get no row; the rest appear in list order.
                if (null == hc || null == hc.HeroIdList || hc.HeroIdList.Count == 0)
                    continue;

                BuildRow(hc, player.Storage, cd);
            }
        }

        // 세력명 + 보유/전체, 보유능력치, 세력원 아이콘(미보유는 어둡게).
        private void BuildRow(HeroCollectionData hc, PropertyStorage storage, CommonData cd)
        {
            // First pass counts owned heroes and remembers each slot for dimming. A hero counts as
            // owned only when its creature data exists and storage returns a status for its type
            // and id; unknown ids still add to total.
            int total = hc.HeroIdList.Count;
            int owned = 0;
            bool[] have = new bool[total];
            for (int i = 0; i < total; i++)
            {
                CreatureData c = cd.GetCreature(hc.HeroIdList[i]);
                bool has = (null != c && null != storage && storage.GetHeroStatus(c.Type, c.Id) != null);
                have[i] = has;
                if (has)
                    owned++;
            }

            // Ceiling division: 23 heroes gives (23 + 9) / 10 = 3 icon lines.
            int lines = (total + IconsPerLine - 1) / IconsPerLine;
            // 99 for the name and bonus lines, 69 per icon line (63 cell + 6 spacing) and a bottom
            // margin of 15; for 3 lines that is 99 + 207 + 15 = 321.
            float rowHeight = 99f + (lines * 69f) + 15f;

            Image row = MakeImage("Faction_" + hc.Id, _content, C_ROW);
            RectTransform rowRt = row.rectTransform;
            // Height is set on the rect and on the LayoutElement, because the vertical layout does
            // not control child height and the content fitter reads the preferred height.
            rowRt.sizeDelta = new Vector2(0f, rowHeight);
            LayoutElement le = row.gameObject.AddComponent<LayoutElement>();
            le.preferredHeight = rowHeight;
            le.minHeight = rowHeight;

            TextMeshProUGUI name = MakeText("Name", rowRt, 33f, FontStyles.Bold);
            Anchor(name.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 1f));
            name.rectTransform.anchoredPosition = new Vector2(24f, -15f);
            name.rectTransform.sizeDelta = new Vector2(630f, 42f);
            name.alignment = TextAlignmentOptions.Left;
            name.raycastTarget = false;
            // The alias is both the lookup key and the fallback, so a missing text shows the raw
            // alias.
            name.text = GetText(hc.NameAlias, hc.NameAlias);

            TextMeshProUGUI count = MakeText("Progress", rowRt, 27f, FontStyles.Bold);
            Anchor(count.rectTransform, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(1f, 1f));
            count.rectTransform.anchoredPosition = new Vector2(-24f, -18f);
            count.rectTransform.sizeDelta = new Vector2(240f, 39f);
            count.alignment = TextAlignmentOptions.Right;
            count.raycastTarget = false;
            // Gold once every member is owned, white otherwise.
            count.color = (owned >= total) ? C_DONE : Color.white;
            count.text = string.Format("{0} / {1}", owned, total);

            TextMeshProUGUI bonus = MakeText("Bonus", rowRt, 24f, FontStyles.Normal);
            Anchor(bonus.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 1f));
            bonus.rectTransform.anchoredPosition = new Vector2(24f, -57f);
            bonus.rectTransform.sizeDelta = new Vector2(930f, 36f);
            bonus.alignment = TextAlignmentOptions.Left;
            bonus.raycastTarget = false;
            bonus.color = C_BONUS;
            bonus.text = BuildBonusText(hc, owned);

            RectTransform iconArea = MakeRect("Icons", rowRt);
            iconArea.anchorMin = new Vector2(0f, 1f);
            iconArea.anchorMax = new Vector2(1f, 1f);
            iconArea.pivot = new Vector2(0.5f, 1f);
            // The icon area runs from y = -99 down to -(99 + lines * 69), matching rowHeight minus
            // the 15 bottom margin.
            iconArea.offsetMin = new Vector2(24f, -(99f + lines * 69f));
            iconArea.offsetMax = new Vector2(-24f, -99f);
            GridLayoutGroup grid = iconArea.gameObject.AddComponent<GridLayoutGroup>();
            grid.cellSize = new Vector2(IconCell, IconCell);
            grid.spacing = new Vector2(6f, 6f);
            grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            grid.constraintCount = IconsPerLine;
            grid.childAlignment = TextAnchor.UpperLeft;

            for (int i = 0; i < total; i++)
            {
                // Missing creature data counts as not owned, so it appears as a dim square with no
                // sprite.
                CreatureData c = cd.GetCreature(hc.HeroIdList[i]);
                Image icon = MakeImage("Hero_" + hc.HeroIdList[i], iconArea, Color.white);
                if (null != c && null != SingletonObject<ResourceManager>.Instance)
                    icon.sprite = SingletonObject<ResourceManager>.Instance.GetSpriteFromAtlas(HeroAtlas, c.IconImg);
                icon.preserveAspect = true;
                icon.color = have[i] ? Color.white : C_DIM;
                icon.raycastTarget = false;
            }
        }

        // 이 세력의 보유효과와 다음 단계 효과 문구.
        private string BuildBonusText(HeroCollectionData hc, int owned)
        {
            string ability = GetText("TEXT_ABILITY_" + hc.AbilityType, hc.AbilityType.ToString());
            // AbilityValueList[k - 1] is the effect with k heroes owned, and counts above the list
            // length use the last entry. With [1, 2, 3]: owned 0 gives 0, owned 2 gives 2, owned 5
            // gives 3.
            int steps = hc.AbilityValueList.Count;
            double current = 0;
            if (owned > 0 && steps > 0)
                current = hc.AbilityValueList[Mathf.Min(owned, steps) - 1];

            var sb = new System.Text.StringBuilder();
            sb.Append("(").Append(GetText("TEXT_HOLDING_EFFECT", "보유효과")).Append(") ")
              .Append(ability).Append(" +").Append(CollectionAbilityFormatter.FormatValue(hc.AbilityType, current));

            // The next step appears only while owned is below the step count, and it reads index
            // owned; with [1, 2, 3] and owned 1 this shows +1% and then +2% as next.
            if (owned < steps)
            {
                double next = hc.AbilityValueList[Mathf.Min(owned + 1, steps) - 1];
                // The color tag renders because MakeText turns rich text on.
                sb.Append("  <color=#8C8C99>· ").Append(GetText("TEXT_NEXT", "다음"))
                  .Append(" +").Append(CollectionAbilityFormatter.FormatValue(hc.AbilityType, next)).Append("</color>");
            }
            return sb.ToString();
        }

        // TextData alias로 언어별 문구를 찾고, 없으면 원문을 씁니다.
        private static string GetText(string alias, string fallback)
        {
            if (null != SingletonObject<DataText>.Instance)
            {
                string value = SingletonObject<DataText>.Instance.GetText(alias);
                // A result equal to the alias is treated as not found, the same as an empty one.
                if (!string.IsNullOrEmpty(value) && value != alias)
                    return value;
            }
            return fallback;
        }

        /// <summary>현재 언어에 맞는 폰트를 찾습니다.</summary>
        private void ResolveFont()
        {
            // Any exception in the language-font lookup leaves _font null, which leads to the scan
            // below.
            try
            {
                if (null != SingletonObject<DataGame>.Instance)
                    _font = SingletonObject<DataGame>.Instance.GetFont(
                        SingletonObject<DataGame>.Instance.clientStoredData.Language, false);
            }
            catch { _font = null; }

            // When there is no font, or it lacks the test glyph, every loaded TextMeshProUGUI
            // (inactive ones included) is scanned for the first font that has the glyph. If none
            // has it, the first non-null font seen is kept; if even that is null, MakeText leaves
            // the TMP default font.
            if (null == _font || !FontHasGlyph(_font))
            {
                TextMeshProUGUI[] all = Resources.FindObjectsOfTypeAll<TextMeshProUGUI>();
                for (int i = 0; i < all.Length; i++)
                {
                    TMP_FontAsset f = all[i].font;
                    if (null == f)
                        continue;
                    if (FontHasGlyph(f))
                    {
                        _font = f;
                        break;
                    }
                    if (null == _font)
                        _font = f;
                }
            }
        }

        private static bool FontHasGlyph(TMP_FontAsset f)
        {
            if (null == f)
                return false;
            // The test glyph is '가' when the stored language is Korean and 'A' otherwise; an
            // exception while reading the language keeps 'A'.
            char ch = 'A';
            try
            {
                if (null != SingletonObject<DataGame>.Instance &&
                    SingletonObject<DataGame>.Instance.clientStoredData.Language == Language.KR)
                    ch = '가';
            }
            catch { }
            // Checks only this font asset, with no fallback search and no dynamic character
            // adding.
            try { return f.HasCharacter(ch, false, false); }
            catch { return false; }
        }

        // ----- UI helpers -----
        private RectTransform MakeRect(string name, Transform parent)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            // worldPositionStays false keeps the local anchors and offsets set afterwards in
            // parent space.
            go.transform.SetParent(parent, false);
            return go.GetComponent<RectTransform>();
        }

        private Image MakeImage(string name, Transform parent, Color color)
        {
            Image img = MakeRect(name, parent).gameObject.AddComponent<Image>();
            img.color = color;
            return img;
        }

        private TextMeshProUGUI MakeText(string name, Transform parent, float size, FontStyles style)
        {
            TextMeshProUGUI t = MakeRect(name, parent).gameObject.AddComponent<TextMeshProUGUI>();
            if (null != _font)
                t.font = _font;
            t.fontSize = size;
            t.fontStyle = style;
            t.color = Color.white;
            // Long text runs past its box instead of wrapping onto a second line.
            t.enableWordWrapping = false;
            t.overflowMode = TextOverflowModes.Overflow;
            t.richText = true;
            return t;
        }

        private static void Stretch(RectTransform rt)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
        }

        private static void Anchor(RectTransform rt, Vector2 min, Vector2 max, Vector2 pivot)
        {
            rt.anchorMin = min;
            rt.anchorMax = max;
            rt.pivot = pivot;
        }
    }
}
