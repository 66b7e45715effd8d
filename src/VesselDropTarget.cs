/*
 * Forwards drops onto this object to the owning trade popup with the drag controller's current
 * item, ignoring drops without a controller or owner.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace TordeTec
{
    public class VesselDropTarget : MonoBehaviour, IDropHandler
    {
        public TradeVesselPopup owner;

        public void OnDrop(PointerEventData e)
        {
            var ctl = ItemDragController.Instance;
            if (ctl == null || owner == null) return;
            owner.HandleExternalDrop(ctl.CurrentDrag);
        }
    }
}
