using GameStruct;
using UnityEngine;

namespace TordeTec
{
    /// <summary>One draggable object. container: 0=inventory, -1=equip slot, 1..N=warehouse.</summary>
    public class DragSlot
    {
        public int container;
        public int slot;           // inventory position (index)
        public string equipSlotType; // equip target if container==-1
        /// <summary>
        /// Resolve passes the drop target's klass to the level check and to EquipGear.
        /// </summary>
        public CreatureType klass; // informational
        public bool occupied;
        public long instanceId;
        public ItemType itemType;
        public int itemId;
        public Sprite icon;
        /// <summary>
        /// Begin ignores slots where this is false.
        /// </summary>
        public bool draggable;
    }
}
