/*
 * Connects one item view's drag events to the shared controller; provider returns this view's
 * DragSlot, used as the source when a drag starts here and as the target when something is dropped
 * here.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using System;

namespace TordeTec
{
    public class ItemDragRelay : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler, IDropHandler
    {
        public Func<DragSlot> provider;

        public void OnBeginDrag(PointerEventData e)
        {
            // Only left-button drags start, and non-draggable slots are ignored.
            if (e.button != PointerEventData.InputButton.Left) return;
            var d = provider != null ? provider() : null;
            if (d == null || !d.draggable) return;
            ItemDragController.Ensure().Begin(d, e, transform);
        }
        public void OnDrag(PointerEventData e)
        {
            if (ItemDragController.Instance != null && ItemDragController.Instance.IsDragging)
                ItemDragController.Instance.Drag(e);
        }
        public void OnEndDrag(PointerEventData e)
        {
            // Called even when no drag began here, so the ghost is always hidden.
            if (ItemDragController.Instance != null) ItemDragController.Instance.End();
        }
        public void OnDrop(PointerEventData e)
        {
            if (ItemDragController.Instance == null || !ItemDragController.Instance.IsDragging) return;
            // Invoked on the receiving view's relay, so this is the target slot; a null result
            // leaves Drop doing nothing.
            var d = provider != null ? provider() : null;
            ItemDragController.Instance.Drop(d);
        }
    }
}
