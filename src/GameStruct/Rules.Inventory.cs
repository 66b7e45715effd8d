using System;
using System.Collections.Generic;

namespace GameStruct
{
    /// <summary>
    /// Bag/warehouse cell rules shared by the client and the server: an item cell (Kind 1) holds
    /// at most 5 units; the bag is container 0, warehouse pages are 1 and up.
    /// </summary>
    public static class InventoryRules
    {
        public const int KindGear = 0;
        public const int KindItem = 1;
        public const int BagContainer = 0;
        public const int UnitsPerCell = 5;
        /// <summary>Gold is a double; every whole number up to 2^53 - 1 is exact.</summary>
        public const double MaxExactGold = 9007199254740991d;

        /// <summary>One requested sale row: an item and how many units to sell.</summary>
        public struct SaleStackInput
        {
            public int ItemType;
            public int ItemId;
            public int Count;

            public SaleStackInput(int itemType, int itemId, int count)
            {
                ItemType = itemType;
                ItemId = itemId;
                Count = count;
            }
        }

        /// <summary>Cells needed for <paramref name="units"/> units; 0 for none.</summary>
        public static int CellsForCount(long units)
        {
            if (units <= 0) return 0;
            long cells = (units + UnitsPerCell - 1) / UnitsPerCell;
            return cells > int.MaxValue ? int.MaxValue : (int)cells;
        }

        /// <summary>A finite, positive, whole cost the finite balance covers.</summary>
        public static bool IsValidGoldSpend(double balance, double cost)
        {
            return !double.IsNaN(balance) && !double.IsInfinity(balance)
                && !double.IsNaN(cost) && !double.IsInfinity(cost)
                && cost > 0 && cost == Math.Truncate(cost) && balance >= cost;
        }

        /// <summary>Whether adding <paramref name="amount"/> keeps the balance whole and exact.</summary>
        public static bool CanCreditGold(double balance, long amount)
        {
            if (amount < 0 || double.IsNaN(balance) || double.IsInfinity(balance) || balance < 0)
                return false;
            return balance + amount <= MaxExactGold;
        }

        /// <summary>
        /// Merges rows of the same item (in first-seen order). Fails when a row has no units, a
        /// total overflows, or more than <paramref name="maxDistinct"/> different items remain.
        /// </summary>
        public static bool TryAggregateSaleStacks(List<SaleStackInput> inputs, int maxDistinct, out List<SaleStackInput> aggregated)
        {
            aggregated = new List<SaleStackInput>();
            if (inputs == null || inputs.Count == 0)
                return false;
            foreach (SaleStackInput input in inputs)
            {
                if (input.Count <= 0)
                    return false;
                int index = aggregated.FindIndex(a => a.ItemType == input.ItemType && a.ItemId == input.ItemId);
                if (index < 0)
                {
                    aggregated.Add(input);
                    continue;
                }
                SaleStackInput merged = aggregated[index];
                try
                {
                    merged.Count = checked(merged.Count + input.Count);
                }
                catch (OverflowException)
                {
                    return false;
                }
                aggregated[index] = merged;
            }
            return aggregated.Count <= maxDistinct;
        }

        /// <summary>
        /// Takes <paramref name="count"/> units of the item out of its unlocked cells: the bag
        /// first, then (when asked) warehouse pages in order; within a container the smallest
        /// stacks go first so the fewest cells stay occupied. Emptied cells are removed.
        /// Returns the number of bag cells freed.
        /// </summary>
        public static int ConsumeFromLayout(List<InventorySlotProperty> layout, int itemType, int itemId, long count, bool includeWarehouse)
        {
            if (layout == null || count <= 0)
                return 0;
            List<InventorySlotProperty> cells = new List<InventorySlotProperty>();
            foreach (InventorySlotProperty e in layout)
            {
                if (e == null || e.Kind != KindItem || e.Locked || e.ItemType != itemType || e.ItemId != itemId)
                    continue;
                if (e.Container != BagContainer && !includeWarehouse)
                    continue;
                cells.Add(e);
            }
            cells.Sort((a, b) =>
            {
                if (a.Container != b.Container) return a.Container.CompareTo(b.Container);
                long ua = Units(a), ub = Units(b);
                if (ua != ub) return ua.CompareTo(ub);
                return b.Slot.CompareTo(a.Slot);
            });
            long remain = count;
            int bagCellsFreed = 0;
            foreach (InventorySlotProperty e in cells)
            {
                if (remain <= 0) break;
                long units = Units(e);
                if (units <= remain)
                {
                    remain -= units;
                    layout.Remove(e);
                    if (e.Container == BagContainer) bagCellsFreed++;
                }
                else
                {
                    e.Count = units - remain;
                    remain = 0;
                }
            }
            return bagCellsFreed;
        }

        private static long Units(InventorySlotProperty e)
        {
            // A cell with a non-positive Count still holds one unit.
            return e.Count > 0 ? e.Count : 1L;
        }
    }
}
