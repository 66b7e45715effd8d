/*
 * Runs one drag at a time: Begin records the source slot and shows a ghost icon on the source's
 * root canvas, Drag moves it to the pointer, Drop hands source and target to Player, and End
 * clears the source and hides the ghost. Unity sends OnDrop before OnEndDrag, so the source is
 * still set when Drop resolves.
 */
using GameStruct;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace TordeTec
{
    public class ItemDragController : MonoBehaviour
    {
        /// <summary>
        /// Matches the container value DragSlot uses for equip slots.
        /// </summary>
        private const int EQUIP = -1;
        public static ItemDragController Instance { get; private set; }

        private DragSlot source;
        private RectTransform ghost;
        private Image ghostImg;
        private RectTransform canvasRect;
        private Camera cam;

        public bool IsDragging => source != null;
        public DragSlot CurrentDrag => source;

        /// <summary>
        /// Instance is assigned only here, so a controller added any other way is not found through
        /// Instance.
        /// </summary>
        public static ItemDragController Ensure()
        {
            if (Instance == null)
            {
                GameObject go = new GameObject("ItemDragController");
                Instance = go.AddComponent<ItemDragController>();
            }
            return Instance;
        }

        /// <summary>
        /// The ghost is built once at 96x96 with raycasts off so the slot under the pointer still
        /// receives the drop; each call moves it to the given canvas and last sibling so it draws
        /// on top.
        /// </summary>
        private void EnsureGhost(Canvas canvas)
        {
            if (ghost == null)
            {
                GameObject go = new GameObject("DragGhost", typeof(RectTransform), typeof(CanvasGroup), typeof(Image));
                ghost = go.GetComponent<RectTransform>();
                ghost.anchorMin = ghost.anchorMax = new Vector2(0.5f, 0.5f);
                ghost.pivot = new Vector2(0.5f, 0.5f);
                ghost.sizeDelta = new Vector2(96, 96);
                ghostImg = go.GetComponent<Image>();
                ghostImg.raycastTarget = false;
                ghostImg.preserveAspect = true;
                var cg = go.GetComponent<CanvasGroup>();
                cg.blocksRaycasts = false; cg.interactable = false; cg.alpha = 0.9f;
            }
            if (canvas != null)
            {
                ghost.SetParent(canvas.transform, false);
                canvasRect = canvas.transform as RectTransform;
            }
            ghost.SetAsLastSibling();
        }

        public void Begin(DragSlot d, PointerEventData e, Transform srcTr)
        {
            if (d == null || !d.draggable) return;
            source = d;
            Canvas canvas = null;
            if (srcTr != null)
            {
                var c = srcTr.GetComponentInParent<Canvas>();
                if (c != null) canvas = c.rootCanvas;
            }
            EnsureGhost(canvas);
            // An overlay canvas has a null worldCamera, which is what the screen-to-local
            // conversion expects; the press camera is used only when no canvas was found.
            cam = canvas != null ? canvas.worldCamera : e.pressEventCamera;
            ghostImg.sprite = d.icon;
            // A slot without an icon shows a half-transparent empty image.
            ghostImg.color = d.icon != null ? Color.white : new Color(1, 1, 1, 0.5f);
            ghostImg.enabled = true;
            ghost.gameObject.SetActive(true);
            Drag(e);
        }

        public void Drag(PointerEventData e)
        {
            // Without a canvas the ghost stays where it is.
            if (ghost == null || canvasRect == null) return;
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(canvasRect, e.position, cam, out var pos))
                ghost.localPosition = pos;
        }

        public void End()
        {
            source = null;
            if (ghost != null) ghost.gameObject.SetActive(false);
        }

        public void Drop(DragSlot target)
        {
            if (source == null || target == null) return;
            Resolve(source, target);
        }

        private void Resolve(DragSlot s, DragSlot t)
        {
            Player p = SingletonObject<Player>.Instance;
            if (p == null) return;
            // With 2 unlocked pages, container 3 counts as locked, while inventory (0) and equip
            // (-1) never do.
            bool targetWarehouseLocked = t.container >= 1 && t.container > p.GetWarehousePageCount();

            // Only gear with a positive instance id can go onto an equip slot; dropping equip onto
            // equip does nothing, and the level check runs first so its own message is shown.
            if (t.container == EQUIP)
            {
                if (s.container == EQUIP) return;
                if (s.instanceId <= 0 || s.itemType != ItemType.GEAR) return;
                if (p.RejectActBossChange(0)) return;
                if (!p.CanEquipLevel(s.instanceId, t.klass)) { Notify("TEXT_EQUIP_NEED_LEVEL"); return; }
                if (!p.EquipGear(s.instanceId, t.klass)) Notify("TEXT_CANNOT_EQUIP");
            }
            else if (s.container == EQUIP)
            {
                if (s.instanceId <= 0) return;
                if (p.RejectActBossChange(0)) return;
                if (targetWarehouseLocked) { Notify("TEXT_WAREHOUSE_PAGE_LOCKED"); return; }
                // Unequipping puts the gear in the inventory first; a warehouse target then gets a
                // layout reconcile and a deposit into that page.
                if (!p.UnequipGear(s.instanceId)) { Notify("TEXT_INVENTORY_FULL"); return; }
                if (t.container >= 1)
                {
                    p.ReconcileInventoryLayout();
                    p.DepositGearToWarehouse(s.instanceId, t.container);
                }
            }
            else
            {
                // Dropping on the same slot is a no-op.
                if (s.container == t.container && s.slot == t.slot) return;
                if (targetWarehouseLocked) { Notify("TEXT_WAREHOUSE_PAGE_LOCKED"); return; }
                // A negative target slot means the container as a whole rather than a position in
                // it.
                if (t.slot >= 0)
                    p.MoveInventoryEntryToSlot(s.container, s.slot, t.container, t.slot);
                else
                    p.MoveInventoryEntry(s.container, s.slot, t.container);
            }
        }

        /// <summary>
        /// Shows nothing when DataText is absent.
        /// </summary>
        private void Notify(string alias)
        {
            if (SingletonObject<DataText>.Instance != null)
                Popup.Notification(SingletonObject<DataText>.Instance.GetText(alias), 0, false);
        }
    }
}
