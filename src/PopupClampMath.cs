/*
 * Computes how to fit a horizontal row of popup entries into the visible part of a window and
 * monitor. It returns a shift dx for the whole group, plus squeeze amounts that pull left-slot
 * entries rightward (sqzL) and right-slot entries leftward (sqzR). Solve works in canvas units,
 * converting to screen units with unit. It first squeezes to cover any width shortage, then
 * centres or nudges the group, adds squeeze when the group would cross the ±CanvasHalf canvas
 * edge, and finally clamps dx.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TordeTec
{
    public static class PopupClampMath
    {
        public const float CanvasWidth = 3200f;
        public const float CanvasHalf = CanvasWidth * 0.5f;
        /// <summary>
        /// Squeezing never brings a side entry closer than 320 to the centre: a left entry at baseX
        /// = -800 allows sqzL of at most 480.
        /// </summary>
        public const float SqueezeMinSideOffset = 320f;
        public const float VisInsetLeft = 0f;
        public const float VisInsetRight = 24f;
        public struct Entry
        {
            public float baseX;
            public float half;
            public int slot;

            // 0=center, -1=left, +1=right
        }

        /// <summary>
        /// Returns false only when the window and monitor ranges do not overlap. Empty input or a
        /// non-positive unit returns true with all outputs zero. wcx acts as the screen position of
        /// canvas x = 0, since screen x = wcx + x * unit.
        /// </summary>
        public static bool Solve(
            List<Entry> entries,
            float unit,
            float wcx,
            float winMin,
            float winMax,
            float monMin,
            float monMax,
            out float dx,
            out float sqzL,
            out float sqzR)
        {
            dx = 0f;
            sqzL = 0f;
            sqzR = 0f;

            if (null == entries || 0 == entries.Count || 0f >= unit)
                return true;

            float visMin = Mathf.Max(monMin + VisInsetLeft * unit, winMin);
            float visMax = Mathf.Min(monMax - VisInsetRight * unit, winMax);
            if (visMax <= visMin)
                return false;

            float usableW = (visMax - visMin) / unit;
            float maxSqzL = float.MaxValue;
            float maxSqzR = float.MaxValue;
            bool hasLeft = false;
            bool hasRight = false;

            for (int i = 0; i < entries.Count; i++)
            {
                Entry e = entries[i];
                if (e.slot < 0)
                {
                    hasLeft = true;
                    maxSqzL = Mathf.Min(maxSqzL, -e.baseX - SqueezeMinSideOffset);
                }
                else if (e.slot > 0)
                {
                    hasRight = true;
                    maxSqzR = Mathf.Min(maxSqzR, e.baseX - SqueezeMinSideOffset);
                }
            }

            // A side with no entries cannot squeeze, so its limit becomes 0 instead of staying at
            // MaxValue.
            if (!hasLeft)
                maxSqzL = 0f;

            if (!hasRight)
                maxSqzR = 0f;

            maxSqzL = Mathf.Max(0f, maxSqzL);
            maxSqzR = Mathf.Max(0f, maxSqzR);

            float minX, maxX;
            // Example: a group extent of 2000 against a usable width of 1600 leaves a deficit of
            // 400. It is split 200 right and 200 left within each side's limit, and any remainder
            // goes to the right side first, then the left.
            float totalDeficit = Extent(entries, 0f, 0f, out minX, out maxX) - usableW;
            if (totalDeficit > 0f)
            {
                sqzR = Mathf.Min(maxSqzR, Mathf.Min(maxSqzR, totalDeficit * 0.5f));
                sqzL = Mathf.Min(maxSqzL, totalDeficit - sqzR);

                float leftover = totalDeficit - sqzL - sqzR;
                if (leftover > 0f)
                {
                    sqzR = Mathf.Min(maxSqzR, sqzR + leftover);
                }

                leftover = totalDeficit - sqzL - sqzR;
                if (leftover > 0f)
                {
                    sqzL = Mathf.Min(maxSqzL, sqzL + leftover);
                }
            }

            float centerX = 0f;
            // At most two passes. Each pass chooses a centre, either the middle of the visible
            // range when the group is still too wide, or 0 nudged by any overhang. If that centre
            // would push the group past the canvas edge, the pass adds squeeze on that side and
            // retries.
            for (int iter = 0; iter < 2; iter++)
            {
                float outMinX, outMaxX;
                if (Extent(entries, sqzL, sqzR, out outMinX, out outMaxX) * unit > visMax - visMin)
                {
                    centerX = ((visMin + visMax) * 0.5f - wcx) / unit - (outMinX + outMaxX) * 0.5f;
                }
                else
                {
                    centerX = 0f;

                    float leftExcess = (visMin - (wcx + outMinX * unit)) / unit;
                    if (leftExcess > 0f) centerX += leftExcess;

                    float rightExcess = (wcx + outMaxX * unit - visMax) / unit;
                    if (rightExcess > 0f) centerX -= rightExcess;
                }

                float maxCenterX = CanvasHalf - outMaxX;
                float minCenterX = -CanvasHalf - outMinX;

                if (centerX > maxCenterX)
                {
                    sqzR = Mathf.Min(maxSqzR, sqzR + (centerX - maxCenterX));
                    continue;
                }

                if (centerX < minCenterX)
                {
                    sqzL = Mathf.Min(maxSqzL, sqzL + (minCenterX - centerX));
                    continue;
                }

                break;
            }

            float finalMinX, finalMaxX;
            Extent(entries, sqzL, sqzR, out finalMinX, out finalMaxX);
            // The final clamp keeps the group inside ±CanvasHalf even if the passes ran out before
            // settling.
            dx = Mathf.Clamp(centerX, -CanvasHalf - finalMinX, CanvasHalf - finalMaxX);
            return true;
        }

        /// <summary>
        /// Places every entry at baseX, shifted by its side's squeeze (centre entries stay put). It
        /// outputs the outermost left and right edges using each entry's half width and returns the
        /// total width.
        /// </summary>
        static float Extent(List<Entry> entries, float sqzL, float sqzR, out float minX, out float maxX)
        {
            minX = float.MaxValue;
            maxX = float.MinValue;

            for (int i = 0; i < entries.Count; i++)
            {
                Entry e = entries[i];
                float outer = e.slot < 0
                    ? e.baseX + sqzL
                    : e.slot > 0
                        ? e.baseX - sqzR
                        : e.baseX;
                minX = Mathf.Min(minX, outer - e.half);
                maxX = Mathf.Max(maxX, outer + e.half);
            }

            return maxX - minX;
        }
    }
}
