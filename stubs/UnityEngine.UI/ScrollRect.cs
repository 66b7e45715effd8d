// Stand-in for Unity's UnityEngine.UI.ScrollRect (not Unity's code).
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    // Holds its settings and moves content by the pointer's drag; no scroll physics runs.
    [RequireComponent(typeof(RectTransform))]
    public class ScrollRect : UIBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        public enum MovementType
        {
            Unrestricted,
            Elastic,
            Clamped,
        }

        private bool dragging;

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public float scrollSensitivity { get; set; } = 1f;
        public MovementType movementType { get; set; } = MovementType.Elastic;

        // Held as set (1 is the top); no layout measures the content here.
        public float verticalNormalizedPosition { get; set; } = 1f;

        // Nothing keeps moving after a drag, so there is nothing to stop.
        public void StopMovement()
        {
        }

        public virtual void OnBeginDrag(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !isActiveAndEnabled)
                return;
            dragging = true;
        }

        public virtual void OnDrag(PointerEventData eventData)
        {
            if (!dragging || eventData.button != PointerEventData.InputButton.Left || content == null)
                return;
            Vector2 delta = eventData.delta;
            if (!horizontal)
                delta.x = 0f;
            if (!vertical)
                delta.y = 0f;
            content.anchoredPosition += delta;
        }

        public virtual void OnEndDrag(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left)
                return;
            dragging = false;
        }
    }
}
