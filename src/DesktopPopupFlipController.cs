/*
 * Keeps the desktop window's popup layout on the monitor side with more room and shifts the layout
 * and its side popups so they stay on screen. Every frame, Update finds the window controller,
 * keeps free positioning and topmost in line with DesktopPrefs, and looks up the layout and anchor
 * transforms by name. Every 0.25 s of unscaled time, and only while automatic layout is on, it
 * computes a vertical side and a horizontal offset and squeeze. Side popups have their first-seen
 * x cached in slotBase, so the squeeze is always applied from that base. Apply writes positions
 * only when a value moved enough or a new popup was cached.
 */
using System.Collections.Generic;
using Kirurobo;
using UnityEngine;

namespace TordeTec
{
    [DisallowMultipleComponent]
    public class DesktopPopupFlipController : MonoBehaviour
    {
        private const float EvalInterval = 0.25f;

        private const bool InvertSide = true;

        private const float PopupAboveY = 680f;

        private const float PopupBelowY = -640f;

        private UniWindowController uwc;
        private RectTransform popupLayout;
        private RectTransform popupAboveAnchor;
        private RectTransform popupBelowAnchor;

        private float timer;
        /// <summary>
        /// +1 places the layout at the above anchor and -1 at the below anchor. It is 0 only right
        /// after the layout is found, which forces the next evaluation to apply.
        /// </summary>
        private int curSide;
        private float curDx;
        private float curSqzL;
        private float curSqzR;
        private Rect lastMon;
        private bool slotAdded;

        /// <summary>
        /// First-observed anchored x of each child in a side slot, keyed by transform. Apply
        /// offsets from these values, so repeated squeezes never accumulate.
        /// </summary>
        private readonly Dictionary<RectTransform, float> slotBase = new Dictionary<RectTransform, float>();
        private readonly List<RectTransform> slotPrune = new List<RectTransform>();
        private readonly List<PopupClampMath.Entry> clampEntries = new List<PopupClampMath.Entry>();

        private void Update()
        {
            if (null == uwc)
                uwc = FindAnyObjectByType<UniWindowController>();

            if (null != uwc && !uwc.isFreePositioningEnabled)
                uwc.isFreePositioningEnabled = true;

            if (null != uwc && uwc.isTopmost != DesktopPrefs.GetAlwaysOnTop())
                uwc.isTopmost = DesktopPrefs.GetAlwaysOnTop();

            ResolveTargets();

            timer -= Time.unscaledDeltaTime;
            if (timer > 0f) return;
            timer = EvalInterval;

            if (!DesktopPrefs.GetLayoutAuto()) return;

            if (null == uwc || null == popupLayout) return;

            int newSide = ComputeSide();
            float newDx, sqzL, sqzR;
            ComputeClamp(out newDx, out sqzL, out sqzR);

            bool sideChanged = newSide != curSide;
            // Drifts under DxDeadband are ignored to avoid jitter, but a return to exactly zero
            // always counts: with curDx 5 and newDx 0 the difference is only 5, yet the layout
            // still snaps back to centre.
            bool dxChanged = Mathf.Abs(newDx - curDx) >= DxDeadband
                             || (newDx == 0f && curDx != 0f);
            bool squeezeChanged = Mathf.Abs(sqzL - curSqzL) >= 1f || Mathf.Abs(sqzR - curSqzR) >= 1f;

            // slotAdded forces an Apply even when nothing else moved, so a newly cached side popup
            // gets its squeezed position at once.
            if (!sideChanged && !dxChanged && !squeezeChanged && !slotAdded)
                return;

            curSide = newSide;
            if (dxChanged) curDx = newDx;
            if (squeezeChanged) { curSqzL = sqzL; curSqzR = sqzR; }

            Apply(curSide, curDx, curSqzL, curSqzR);
        }

        private void ResolveTargets()
        {
            if (null == popupLayout)
            {
                Transform t = FindByName("MainPopupLayout");
                if (null != t)
                {
                    popupLayout = t as RectTransform;
                    // A newly found layout starts from zeroed state and an empty cache. Because
                    // curSide 0 never equals ComputeSide's ±1, the next evaluation applies.
                    curSide = 0; curDx = 0f; curSqzL = curSqzR = 0f;
                    slotBase.Clear();
                }
            }

            if (null == popupAboveAnchor)
                popupAboveAnchor = FindRect("PopupAboveAnchor");
            if (null == popupBelowAnchor)
                popupBelowAnchor = FindRect("PopupBelowAnchor");
        }

        private static RectTransform FindRect(string nm)
        {
            return FindByName(nm) as RectTransform;
        }

        private const float DxDeadband = 8f;

        private const float SideSlotThreshold = 340f;

        private int ComputeSide()
        {
            Vector2 p = uwc.windowPosition;
            Vector2 s = uwc.windowSize;
            float cx = p.x + s.x * 0.5f;
            float cy = p.y + s.y * 0.5f;
            Rect mon = GetMonitorRectFor(cx, cy);
            lastMon = mon;
            float spaceBelow = cy - mon.yMin;
            float spaceAbove = mon.yMax - cy;
            // With InvertSide the layout goes to the side with more room. For example, monitor y 0
            // to 1080 and window centre y 300 give spaceBelow 300 and spaceAbove 780, so natural
            // is -1 and the result is +1, and Apply uses the above anchor.
            int natural = spaceBelow >= spaceAbove ? +1 : -1;
            return InvertSide ? -natural : natural;
        }

        private void ComputeClamp(out float dx, out float sqzL, out float sqzR)
        {
            dx = 0f;
            sqzL = 0f;
            sqzR = 0f;

            slotAdded = false;
            clampEntries.Clear();
            slotPrune.Clear();
            foreach (KeyValuePair<RectTransform, float> entry in slotBase)
                slotPrune.Add(entry.Key);

            for (int i = 0; i < popupLayout.childCount; ++i)
            {
                RectTransform ch = popupLayout.GetChild(i) as RectTransform;
                // Only active children take part in clamping, and only if they are a visible hero
                // frame or carry one of the listed popup components.
                if (null == ch || !ch.gameObject.activeSelf) continue;

                HeroIllustPopup hero = ch.GetComponent<HeroIllustPopup>();
                if (null != hero)
                {
                    if (!hero.IsFrameVisible) continue;
                }
                else if (null == ch.GetComponent<PopupBase>()
                         && null == ch.GetComponent<WorldMapPopup>()
                         && null == ch.GetComponent<CubePopup>()
                         && null == ch.GetComponent<TradeVesselPopup>())
                {
                    continue;
                }

                float baseX;
                // A cached child keeps its first-seen x; reading anchoredPosition again would pick
                // up the squeeze that Apply already added.
                if (!slotBase.TryGetValue(ch, out baseX))
                    baseX = ch.anchoredPosition.x;

                // Example: a child at x -500 is a left slot (-1), one at 200 stays centred (0),
                // and one at 400 is a right slot (+1).
                int slot = 0;
                if (baseX <= -SideSlotThreshold) slot = -1;
                else if (baseX >= SideSlotThreshold) slot = +1;

                if (0 != slot)
                {
                    // 캐시는 첫 관측 기준으로 고정
                    if (!slotBase.ContainsKey(ch))
                    {
                        slotBase[ch] = baseX;
                        slotAdded = true;
                    }

                    slotPrune.Remove(ch);
                }

                clampEntries.Add(new PopupClampMath.Entry
                {
                    baseX = baseX,
                    half = ch.sizeDelta.x * 0.5f,
                    slot = slot
                });
            }

            PopupZone.AppendBounds(clampEntries);

            // 파괴·비활성으로 사라진 타겟은 원위치로 되돌린 뒤 캐시에서 제거(다음 표시에 새로 관측)
            for (int i = 0; i < slotPrune.Count; ++i)
            {
                RectTransform rt = slotPrune[i];
                float bx;
                if (null != rt && slotBase.TryGetValue(rt, out bx))
                {
                    Vector2 q = rt.anchoredPosition;
                    if (!Mathf.Approximately(q.x, bx))
                    {
                        q.x = bx;
                        rt.anchoredPosition = q;
                    }
                }

                slotBase.Remove(rt);
            }

            Vector2 p = uwc.windowPosition;
            Vector2 s = uwc.windowSize;
            // A zero or negative window width leaves dx and both squeezes at zero.
            if (s.x <= 0f) return;

            // Example: a window 1600 wide gives screenScale 0.5.
            float screenScale = s.x / 3200f;
            float cx = p.x + s.x * 0.5f;
            Rect mon = GetMonitorRectFor(cx, p.y + s.y * 0.5f);
            // When Solve fails, the previous values are returned, so Update sees no change and
            // leaves the layout where it is.
            if (!PopupClampMath.Solve(clampEntries, screenScale, cx, p.x, p.x + s.x, mon.xMin, mon.xMax, out dx, out sqzL, out sqzR))
            {
                // 풀 수 없으면 마지막 값 유지
                dx = curDx; sqzL = curSqzL; sqzR = curSqzR;
            }
        }

        /// <summary>
        /// Returns the first monitor that contains the point. Otherwise it returns the one with the
        /// smallest squared distance from the point to its rectangle; for example, a point 50 px
        /// right of a monitor's edge and within its height scores 2500. With no monitors reported,
        /// it falls back to monitor 0's rectangle.
        /// </summary>
        private Rect GetMonitorRectFor(float cx, float cy)
        {
            int n = UniWindowController.GetMonitorCount();
            Vector2 c = new Vector2(cx, cy);
            Rect primary = UniWindowController.GetMonitorRect(0);
            float bestDistSq = float.MaxValue;

            for (int i = 0; i < n; ++i)
            {
                Rect r = UniWindowController.GetMonitorRect(i);
                if (r.Contains(c)) return r;

                float dx = Mathf.Max(0f, Mathf.Max(r.xMin - cx, cx - r.xMax));
                float dy = Mathf.Max(0f, Mathf.Max(r.yMin - cy, cy - r.yMax));
                float distSq = dx * dx + dy * dy;
                if (distSq < bestDistSq) { bestDistSq = distSq; primary = r; }
            }
            return primary;
        }

        private void Apply(int side, float dx, float sqzL, float sqzR)
        {
            if (null == popupLayout) return;

            bool above = side > 0;
            // Anchor objects found in the scene override the fixed y values, which are used only
            // when an anchor is missing.
            float layoutY = AnchorY(above ? popupAboveAnchor : popupBelowAnchor,
                                    above ? PopupAboveY : PopupBelowY);

            popupLayout.anchoredPosition = new Vector2(dx, layoutY);

            foreach (KeyValuePair<RectTransform, float> kv in slotBase)
            {
                RectTransform rt = kv.Key;
                if (null == rt) continue;

                // Only side slots are cached, so anything not on the left is treated as a right
                // slot. A left base of -500 with sqzL 60 becomes -440, and a right base of 500
                // with sqzR 60 becomes 440.
                float x = kv.Value <= -SideSlotThreshold ? kv.Value + sqzL : kv.Value - sqzR;
                Vector2 q = rt.anchoredPosition;
                if (!Mathf.Approximately(q.x, x))
                {
                    q.x = x;
                    rt.anchoredPosition = q;
                }
            }

            PopupZone.NotifyChanged();

            Debug.Log(string.Format("[PopupFlip] side={0} dx={1:F0} sqzL={2:F0} sqzR={3:F0} win={4}~{5} mon=({6:F0},{7:F0})~({8:F0},{9:F0})",
                above ? "above" : "below", dx, sqzL, sqzR,
                uwc.windowPosition, uwc.windowSize,
                lastMon.xMin, lastMon.yMin, lastMon.xMax, lastMon.yMax));
        }

        private static float AnchorY(RectTransform anchor, float fallback)
        {
            return null != anchor ? anchor.anchoredPosition.y : fallback;
        }

        /// <summary>이름으로 찾는다(경로 없음)</summary>
        private static Transform FindByName(string nm)
        {
            // Scans every RectTransform in loaded scenes, inactive ones included, and returns the
            // first name match. With FindObjectsSortMode.None, which of several duplicate names
            // wins is not defined. ResolveTargets repeats this scan every frame while a target is
            // still missing.
            RectTransform[] all = FindObjectsByType<RectTransform>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            for (int i = 0; i < all.Length; ++i)
            {
                if (all[i].name == nm) return all[i].transform;
            }
            return null;
        }
    }
}
