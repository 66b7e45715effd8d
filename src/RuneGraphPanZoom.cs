using UnityEngine;
using UnityEngine.EventSystems;

namespace TordeTec
{
    /// <summary>
    /// Mouse-follow pan and zoom for the skill diagram.
    ///
    /// The pointer delta is applied once per drag event, followed by an in-frame clamp,
    /// so there is no inertia.
    /// </summary>
    public class RuneGraphPanZoom : MonoBehaviour, IDragHandler, IScrollHandler
    {
        RectTransform _content;
        RectTransform _viewport;
        Canvas _canvas;
        float _zoom = 1f;

        public const float ZOOM_MIN = 0.25f;
        public const float ZOOM_MAX = 2.0f;

        // Extra room allowed past the edge of the content on each axis.
        const float EMPTY_MARGIN = 48f;

        public void Init(RectTransform content, RectTransform viewport)
        {
            _content = content;
            _viewport = viewport;
            _canvas = _viewport != null ? _viewport.GetComponentInParent<Canvas>() : null;
            if (_content != null)
            {
                // Zoom is read back from the x scale. Abs keeps a mirrored scale from giving a
                // negative zoom.
                _zoom = Mathf.Abs(_content.localScale.x);
            }
        }

        /// <summary>Sets the current zoom directly, used to restore the last value before the game was closed.</summary>
        public void SetZoom(float z)
        {
            _zoom = Mathf.Clamp(z, ZOOM_MIN, ZOOM_MAX);
            if (_content != null)
            {
                _content.localScale = new Vector3(_zoom, _zoom, 1f);
                ClampPosition();
            }
        }

        public void OnDrag(PointerEventData e)
        {
            if (_content == null) return;

            // The canvas scale is removed so the content follows the pointer one to one.
            float screenScale = _canvas != null
                ? Mathf.Max(0.01f, _canvas.scaleFactor)
                : 1f;
            _content.anchoredPosition += e.delta / screenScale;
            ClampPosition();
        }

        public void OnScroll(PointerEventData e)
        {
            if (_content == null) return;

            // Reads the live scale rather than _zoom, so a scale set elsewhere is the starting
            // point.
            float before = Mathf.Abs(_content.localScale.x);
            // Each wheel unit changes zoom by 0.1. At 1.0, a scrollDelta.y of 1 gives 1.1, and -10
            // stops at 0.25.
            float after = Mathf.Clamp(before + e.scrollDelta.y * 0.1f, ZOOM_MIN, ZOOM_MAX);
            _zoom = after;
            _content.localScale = new Vector3(after, after, 1f);

            // The bounds depend on the scale, so clamping has to follow the scale change.
            ClampPosition();
        }

        void ClampPosition()
        {
            if (_content == null || _viewport == null) return;

            // When the scaled content is smaller than the viewport on one axis,
            // it may only move within the margin around the center on that axis.
            float scale = Mathf.Max(ZOOM_MIN, Mathf.Abs(_content.localScale.x));
            // Bounds are symmetric around position zero. Example: width 2000 at zoom 0.5 is 1000,
            // and a viewport of 800 gives (1000-800)*0.5+48 = 148.
            float maxX = Mathf.Max(0f,
                (_content.rect.width * scale - _viewport.rect.width) * 0.5f) + EMPTY_MARGIN;
            float maxY = Mathf.Max(0f,
                (_content.rect.height * scale - _viewport.rect.height) * 0.5f) + EMPTY_MARGIN;

            var p = _content.anchoredPosition;
            p.x = Mathf.Clamp(p.x, -maxX, maxX);
            p.y = Mathf.Clamp(p.y, -maxY, maxY);
            _content.anchoredPosition = p;
        }
    }
}
