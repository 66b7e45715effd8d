// Stand-in for Unity's UnityEngine.RectTransformUtility (not Unity's code).
namespace UnityEngine
{
    /// <summary>
    /// Screen/world/local conversions for UI rects. With no camera (overlay canvases) a world position is
    /// the screen position in pixels; with a camera the camera's own mapping is used. A screen point is
    /// cast along +z onto the plane of the rect's world corners.
    /// </summary>
    public static class RectTransformUtility
    {
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
        {
            if (cam == null)
            {
                return new Vector2(worldPoint.x, worldPoint.y);
            }
            return cam.WorldToScreenPoint(worldPoint);
        }

        public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
        {
            worldPoint = Vector3.zero;
            if (rect == null)
            {
                return false;
            }

            Vector3 origin = cam == null
                ? new Vector3(screenPoint.x, screenPoint.y, 0f)
                : cam.ScreenToWorldPoint(new Vector3(screenPoint.x, screenPoint.y, 0f));

            var corners = new Vector3[4];
            rect.GetWorldCorners(corners);
            Vector3 u = corners[3] - corners[0];
            Vector3 v = corners[1] - corners[0];
            // The plane's normal is u x v; a degenerate rect falls back to the plane z = corner z.
            Vector3 n = new Vector3(u.y * v.z - u.z * v.y, u.z * v.x - u.x * v.z, u.x * v.y - u.y * v.x);
            if (n.sqrMagnitude < 1e-12f)
            {
                n = Vector3.forward;
            }

            // Ray origin + t * (0, 0, 1) meets the plane where n . (p - corner0) = 0.
            if (System.Math.Abs(n.z) < 1e-6f)
            {
                return false;
            }
            Vector3 d = corners[0] - origin;
            float t = (n.x * d.x + n.y * d.y + n.z * d.z) / n.z;
            worldPoint = new Vector3(origin.x, origin.y, origin.z + t);
            return true;
        }

        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (!ScreenPointToWorldPointInRectangle(rect, screenPoint, cam, out Vector3 world))
            {
                return false;
            }
            localPoint = rect.InverseTransformPoint(world);
            return true;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            if (!ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out Vector2 local))
            {
                return false;
            }
            Rect r = rect.rect;
            // Edges count as inside.
            return local.x >= r.xMin && local.x <= r.xMax && local.y >= r.yMin && local.y <= r.yMax;
        }
    }
}
