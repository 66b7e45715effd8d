using System;
using System.Collections.Generic;

namespace GameStruct
{
    /// <summary>
    /// One cell of the bag (Container 0) or a warehouse page (Container 1 and up). Kind 0 holds
    /// the gear GearInstanceId; Kind 1 holds Count units (at most 5) of ItemType/ItemId.
    /// </summary>
    [Serializable]
    public class InventorySlotProperty
    {
        public int Container;
        public int Slot;
        public int Kind;
        public long GearInstanceId;
        public int ItemType;
        public int ItemId;
        public long Count;
        public bool Locked;
    }

    [Serializable]
    public class ItemProperty
    {
        public long UserNo;
        public ItemType ItemType;
        public int ItemId;
        public long Count;
        public DateTime Created;
        public DateTime Expired;
    }

    /// <summary>
    /// Unopened random boxes per kind (0 normal, 1 stage boss, 2 act boss) and the base capacity
    /// per kind before rune bonuses.
    /// </summary>
    [Serializable]
    public class RandomBoxStashProperty
    {
        public const int KindCount = 3;
        public const int DefaultCapacity = 100;

        public int[] Counts = new int[KindCount];
        public int[] Capacities = new int[] { DefaultCapacity, DefaultCapacity, DefaultCapacity };
    }
}
