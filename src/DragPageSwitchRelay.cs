using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace TordeTec
{
    // Invokes the callback when the pointer enters this object while an item is being dragged.
    public class DragPageSwitchRelay : MonoBehaviour, IPointerEnterHandler
    {
        public Action onHoverWhileDragging;

        /// <summary>
        /// Fires once per pointer entry, not continuously while hovering. Leave and re-enter to
        /// fire again.
        /// </summary>
        public void OnPointerEnter(PointerEventData e)
        {
            if (ItemDragController.Instance != null && ItemDragController.Instance.IsDragging && onHoverWhileDragging != null)
                onHoverWhileDragging();
        }
    }
}
