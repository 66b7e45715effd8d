/*
 * Forwards a UI drop on this object to the owning CubePopup, passing whatever ItemDragController
 * currently reports as dragged.
 */
using UnityEngine.EventSystems;

namespace TordeTec
{
    public class CubeDropTarget : UnityEngine.MonoBehaviour,  IDropHandler
    {
        public CubePopup owner;

        public void OnDrop(PointerEventData e)
        {
            var drag = ItemDragController.Instance;
            if (drag == null || owner == null) return;

            owner.HandleExternalDrop(drag.CurrentDrag);
        }
    }
}
