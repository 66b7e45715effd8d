/*
 * Handles the player's meta progression and inventory. It covers star purchases inside
 * constellations, cached rune bonuses that unlock classes and raise capacities, and a cell layout
 * that holds gear cells and item stacks in a bag container and in numbered warehouse page
 * containers. Bag counts and sorting first call ReconcileInventoryLayout, which rebuilds the
 * layout stored in Storage from owned gear and item counts. Move, deposit, withdraw and split
 * operations change layout entries in place, call markLayoutChanged, and raise change events
 * unless BatchInventoryOps is set. A separate set of "new" marks keeps gear ids and per-item
 * counts for badges, and PruneInventoryNewMarks trims them against storage.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using UnityEngine;
using GameStruct;

namespace TordeTec
{
	public partial class Player : SingletonObject<Player>
	{
		/// <summary>是否已发现该成员（需当前存档难度≥其解锁难度，避免刷后续难度越级查看）。</summary>
		public bool IsConstellationRevealed(int cid)
		{
			// A null commonData or an unknown constellation id gives null here, so the
			// constellation counts as not revealed.
			var cons = commonData?.GetConstellation(cid);
			if (cons == null)
				return false;
			int diff = 1, stage = 1;
			// Difficulty and stage come from two reserved save slots and are each clamped to at
			// least 1. Any exception while reading them falls back to difficulty 1, stage 1.
			try { diff = Math.Max(1, DataGame.Instance.clientStoredData.ReservedIntValues[6]); stage = Math.Max(1, DataGame.Instance.clientStoredData.ReservedIntValues[5]); }
			catch { diff = 1; stage = 1; }
			// A higher difficulty always reveals; an equal difficulty also needs the stage. With
			// RevealDifficulty 2 and RevealStage 3: diff 3 at any stage gives true, diff 2 at
			// stage 2 gives false, diff 2 at stage 3 gives true. A RevealStage of 0 or less acts
			// as 1.
			return diff > cons.RevealDifficulty || (diff == cons.RevealDifficulty && stage >= Math.Max(1, cons.RevealStage));
		}

		/// <summary>
		/// Returns the share of the constellation's levels bought: the summed current star levels
		/// over the summed MaxLevel. Two stars with max 5 each at levels 2 and 3 give 5/10 = 0.5.
		/// An unknown or empty constellation, or a zero total max, gives 0.
		/// </summary>
		public double GetConstellationRatio(int cid)
		{
			var cons = commonData?.GetConstellation(cid);
			if (cons == null || cons.Stars.Count == 0)
				return 0.0;
			int cur = 0, max = 0;
			for (int i = 0; i < cons.Stars.Count; i++)
			{
				max += (int)cons.Stars[i].MaxLevel;
				cur += Storage.GetStarLevel(cons.Stars[i].Id);
			}
			return max <= 0 ? 0.0 : (double)cur / max;
		}

		/// <summary>
		/// Price rises linearly with the star's current level: BaseCost + CostStep * level. With
		/// BaseCost 100, CostStep 50 and level 2 the next level costs 200. -1 marks an unknown
		/// star, an unknown constellation or a star already at MaxLevel.
		/// </summary>
		public double GetStarNextCost(int starId)
		{
			var star = commonData?.GetStarNode(starId);
			if (star == null)
				return -1.0;
			var cons = commonData.GetConstellation(star.ConstellationId);
			int level = Storage.GetStarLevel(starId);
			if (cons == null || level >= star.MaxLevel)
				return -1.0;
			return cons.BaseCost + cons.CostStep * level;
		}

		public bool CanBuyStar(int starId)
		{
			var star = commonData?.GetStarNode(starId);
			if (star == null)
				return false;
			if (!IsConstellationRevealed(star.ConstellationId))
				return false;
			// The -1 sentinel is passed unchanged to the gold spend rule, which alone decides
			// whether the purchase is allowed.
			double cost = GetStarNextCost(starId);
			return IsFinitePositiveGoldPurchase(Storage.UserProp.Gold, cost);
		}

		/// <summary>
		/// Thin wrapper so every gold check here goes through InventoryRules.IsValidGoldSpend.
		/// </summary>
		static bool IsFinitePositiveGoldPurchase(double balance, double cost)
		{
			return GameStruct.InventoryRules.IsValidGoldSpend(balance, cost);
		}

		bool CanCreditGold(long amount)
		{
			// Negative amounts and a missing storage or UserProp are rejected before the balance
			// rule is consulted.
			if (amount < 0 || Storage == null || Storage.UserProp == null)
				return false;
			return GameStruct.InventoryRules.CanCreditGold(Storage.UserProp.Gold, amount);
		}

		bool TrySpendGold(double cost)
		{
			// Gold changes only after the same validity check CanBuyStar uses passes; otherwise
			// nothing is deducted and false is returned.
			if (Storage == null || Storage.UserProp == null || !IsFinitePositiveGoldPurchase(Storage.UserProp.Gold, cost))
				return false;
			UpdateMoney(-cost, 0);
			return true;
		}

		public bool BuyStar(int starId)
		{
			if (!CanBuyStar(starId))
				return false;
			// In online mode the local star level and gold are not touched here. The result of
			// submitOnlineAction is returned, and the achievement hook is handed over as a
			// callback instead of being called directly.
			if (OnlineMode.Enabled)
			{
				return submitOnlineAction((rid, cb) => ApiClient.Instance.MetaBuyStar(starId, rid, cb),
					"BuyStar",
					_ => SteamAchievements.OnStarPurchased());
			}
			// Cost and level are read before spending, so the new level is the pre-purchase level
			// plus one.
			double cost = GetStarNextCost(starId);
			int level = Storage.GetStarLevel(starId);
			if (!TrySpendGold(cost))
				return false;
			Storage.SetStarLevel(starId, level + 1);
			// Marks the rune bonus cache stale so the next GetRuneBonus rebuilds it with the new
			// star level. This happens before the events fire, so listeners that query bonuses see
			// the new values.
			_runeBonusDirty = true;
			if (RuneChangedEvent != null)
				RuneChangedEvent();
			if (AbilityChangedEvent != null)
				AbilityChangedEvent();
			SteamAchievements.OnStarPurchased();
			return true;
		}

		/// <summary>
		/// kind 0 selects gold chests, 1 awaken chests, and any other value card chests. The sum of
		/// the three bonuses is truncated, so 2.0 + 1.0 + 0.5 gives 3.
		/// </summary>
		public int GetRuneChestBonus(int kind)
		{
			RuneEffectType type;
			switch (kind)
			{
				case 0: type = RuneEffectType.GoldChestMaxAmount; break;
				case 1: type = RuneEffectType.AwakenChestMaxAmount; break;
				default: type = RuneEffectType.CardChestMaxAmount; break;
			}
			// 单种 + 高等 + 初等宝箱上限加成叠加
			return (int)(GetRuneBonus(type) + GetRuneBonus(RuneEffectType.AllChestMaxAmountGreater) + GetRuneBonus(RuneEffectType.AllChestMaxAmount));
		}

		public double GetRuneBonus(RuneEffectType effect)
		{
			// With no common data there are no bonuses at all, and the cache is not built.
			if (commonData == null)
				return 0;
			// The cache is built lazily and rebuilt when flagged dirty, for example after BuyStar.
			// An effect absent from the cache counts as 0.
			if (_runeBonusDirty || _runeBonusCache == null)
				RebuildRuneBonus();
			double v;
			if (!_runeBonusCache.TryGetValue(effect, out v))
				return 0.0;
			return v;
		}

		/// <summary>是否拥有该符文效果（加成大于 0）。</summary>
		public bool HasRuneEffect(RuneEffectType effect)
		{
			return GetRuneBonus(effect) > 0.0;
		}

		/// <summary>已解锁职业数。</summary>
		public int GetUnlockedClassCount()
		{
			int c = 0;
			// Walks every enum value from Hero through BeastMaster inclusive, which relies on
			// their ordering. Only the cases listed in IsClassUnlocked can count.
			for (var t = CreatureType.Hero; t <= CreatureType.BeastMaster; t++)
				if (IsClassUnlocked(t)) c++;
			return c;
		}

		public bool IsClassUnlocked(CreatureType type)
		{
			switch (type)
			{
				case CreatureType.Hero: return true; // base
				case CreatureType.Priest: return HasRuneEffect(RuneEffectType.UnlockPriest); // 52
				case CreatureType.Mage: return HasRuneEffect(RuneEffectType.UnlockMage); // 53
				case CreatureType.Alchemist: return HasRuneEffect(RuneEffectType.UnlockAlchemist); // 54
				case CreatureType.BeastMaster: return HasRuneEffect(RuneEffectType.UnlockBeastMaster); // 55
			}
			// Any type not listed above, such as None, is reported locked.
			return false;
		}

		/// <summary>行动技能栏数：初始 1 + 符文加成，限制在 1–4。</summary>
		public int GetActionSkillSlotCount()
		{
			// The bonus is truncated, then the total is clamped to 1–4: a bonus of 2.7 gives 3, a
			// bonus of 5 gives 4, and a negative bonus gives 1.
			int n = 1 + (int)GetRuneBonus(RuneEffectType.MagetowerMaxLevel);
			if (n < 1) n = 1;
			if (n > 4) n = 4;
			return n;
		}

		/// <summary>当前背包容量（格数），含基础容量 + 符文的加成。</summary>
		public int GetInventoryCapacity()
		{
			int s = Storage.UserProp.InventorySlotCount;
			// A stored count of zero or less means the default of 30 cells. The rune bonus is
			// added on top and the total is capped at MAX_INVENTORY_SLOT_COUNT, so stored 0 with
			// bonus 10 gives 40 below the cap.
			int n = s > 0 ? s : 30;
			n += (int)GetRuneBonus(RuneEffectType.InventoryCapacityBonus);
			return n <= MAX_INVENTORY_SLOT_COUNT ? n : MAX_INVENTORY_SLOT_COUNT;
		}

		bool IsInventoryShownItem(ItemType type)
		{
			// Linear scan of InventoryShownItemTypes; only these item types ever get layout cells.
			for (int i = 0; i < InventoryShownItemTypes.Length; i++)
				if (InventoryShownItemTypes[i] == type)
					return true;
			return false;
		}

		/// <summary>背包已占格数（金单/知识/杂货/门票/装备等共用）。</summary>
		public int GetOccupiedInventoryCount()
		{
			// Reconciling first makes the count match current storage, but it can add or remove
			// layout cells as a side effect. The result counts cells, not units.
			ReconcileInventoryLayout();
			return GetContainerOccupied((int)InventoryContainer.Bag);
		}

		/// <summary>仓库页已用格数（与背包分开计算）。</summary>
		public int GetWarehouseOccupiedCellCount()
		{
			// Counts cells on all warehouse pages together, meaning containers numbered
			// WarehouseFirst or higher. Unlike the bag count, it does not reconcile first.
			if (Storage == null)
				return 0;
			var layout = Storage.GetInventoryLayout();
			if (layout == null)
				return 0;
			int n = 0;
			for (int i = 0; i < layout.Count; i++)
				if (layout[i].Container >= (int)InventoryContainer.WarehouseFirst)
					n++;
			return n;
		}

		public int GetInventoryFreeSlotCount()
		{
			// Clamped at 0 because the bag can hold more cells than the capacity, for example
			// after a rune bonus drops.
			int free = GetInventoryCapacity() - GetOccupiedInventoryCount();
			return free > 0 ? free : 0;
		}

		/// <summary>批量拾取前的背包格数检查：假设所有本次物品都会进入背包层；先按现有同类 item 格补满，再计算剩余需要的新格数。</summary>
		int GetRequiredInventoryCellsForItemDelta(ItemType type, int id, long itemValue)
		{
			// Zero for nothing to add, or for items that never take bag cells.
			if (itemValue <= 0 || !IsInventoryShownItem(type) || IsInventoryHiddenItem(type, id))
				return 0;
			ReconcileInventoryLayout();
			long existingSpace = 0;
			var layout = Storage.GetInventoryLayout();
			if (layout != null)
				for (int i = 0; i < layout.Count; i++)
				{
					var e = layout[i];
					if (e.Kind != (int)InventoryEntryKind.Item || e.Container != (int)InventoryContainer.Bag || e.ItemType != (int)type || e.ItemId != id || e.Locked)
						continue;
					long u = ItemCellUnits(e);
					// Only unlocked bag cells of this exact item offer room, each 5 minus its
					// units. Cells of 3 and 5 units offer 2, so adding 9 units passes the
					// remaining 7 to CellsForCount.
					if (u < 5) existingSpace += 5 - u;
				}
			return GameStruct.InventoryRules.CellsForCount(itemValue - existingSpace);
		}

		public bool IsInventoryFull()
		{
			// Compares occupied cells with capacity; >= also covers a bag that holds more cells
			// than the capacity.
			return GetOccupiedInventoryCount() >= GetInventoryCapacity();
		}

		/// <summary>背包容器里找一个空物理格（已装备的不计入）。</summary>
		public int FindFreeInventorySlot()
		{
			// Occupancy here comes only from the InventorySlot field of unequipped gear, not from
			// the layout entries that FindFreeContainerSlot reads. Slots outside 0..cap-1 are
			// ignored, and the lowest free index or -1 is returned.
			int cap = GetInventoryCapacity();
			bool[] occupied = new bool[cap];
			List<GearInstanceProperty> list = Storage.GetGearInventory();
			if (list != null)
				for (int i = 0; i < list.Count; i++)
				{
					GearInstanceProperty e = list[i];
					if ((CreatureType)e.EquippedCreatureType != CreatureType.None)
						continue;
					int slot = e.InventorySlot;
					if (slot >= 0 && slot < cap)
						occupied[slot] = true;
				}
			for (int j = 0; j < cap; j++)
				if (!occupied[j])
					return j;
			return -1;
		}

		/// <summary>立即增加背包格数。</summary>
		public int ExpandInventory(int amount)
		{
			// Returns the cells actually gained after the MAX_INVENTORY_SLOT_COUNT cap, which is 0
			// when already capped.
			if (amount <= 0) return 0;
			int cur = GetInventoryCapacity();
			int next = Math.Min(MAX_INVENTORY_SLOT_COUNT, cur + amount);
			int gained = next - cur;
			if (gained <= 0) return 0;
			// Stores the base count by subtracting the current rune bonus, so that
			// GetInventoryCapacity, which adds the bonus back, returns next. With base 30, bonus
			// 10 and amount 5 (cap at least 45): cur 40, next 45, stored 35.
			Storage.UserProp.InventorySlotCount = next - (int)GetRuneBonus(RuneEffectType.InventoryCapacityBonus);
			Storage.SetDataChanged(PropertySyncType.UserProp);
			return gained;
		}

		/// <summary>仓库页数：初始 1 + 符文加成 + 空间包固定加 3 页，最多 7 页。</summary>
		public int GetWarehousePageCount()
		{
			// One base page plus the truncated bonus plus 3 with the space pack, clamped to 1–7.
			// Bonus 2 with the pack gives 6; bonus 5 with the pack gives 9, clamped to 7.
			int n = 1 + (int)GetRuneBonus(RuneEffectType.WarehousePageCount) + (IsSpacePackOwnedHint() ? 3 : 0);
			if (n < 1) return 1;
			if (n > 7) return 7;
			return n;
		}

		public int GetContainerCapacity(int container)
		{
			// Every container other than Bag is a warehouse page with the fixed
			// WAREHOUSE_SLOTS_PER_PAGE capacity.
			return container == (int)InventoryContainer.Bag ? GetInventoryCapacity() : WAREHOUSE_SLOTS_PER_PAGE;
		}

		public int GetContainerOccupied(int container)
		{
			// Counts layout cells in one container without reconciling first; an absent storage or
			// layout counts as empty.
			if (Storage == null)
				return 0;
			var layout = Storage.GetInventoryLayout();
			if (layout == null)
				return 0;
			int n = 0;
			for (int i = 0; i < layout.Count; i++)
				if (layout[i].Container == container)
					n++;
			return n;
		}

		public bool IsContainerFull(int container)
		{
			return GetContainerOccupied(container) >= GetContainerCapacity(container);
		}

		/// <summary>指定容器里找空物理格；-1 表示无空格。</summary>
		public int FindFreeContainerSlot(int container)
		{
			// Marks each slot the layout uses in this container, ignoring out-of-range slots, and
			// returns the lowest free index. With cells at 0, 1 and 3 it returns 2.
			int cap = GetContainerCapacity(container);
			var layout = Storage.GetInventoryLayout();
			var occupied = new bool[cap];
			if (layout != null)
				for (int i = 0; i < layout.Count; i++)
				{
					var e = layout[i];
					if (e.Container != container) continue;
					if (e.Slot >= 0 && e.Slot < cap) occupied[e.Slot] = true;
				}
			for (int i = 0; i < cap; i++)
				if (!occupied[i]) return i;
			return -1;
		}

		/// <summary>
		/// Makes the layout match the storage: one cell per unequipped gear, and for each shown item
		/// cells holding exactly its stored count. Cells of gone or equipped gear, repeated gear cells,
		/// hidden items and surplus units (from the last cells first, locked cells last) are dropped;
		/// unplaced gear and missing units go to free bag cells (units top up partial bag cells first,
		/// 5 a cell). What finds no free cell stays unplaced until there is room.
		/// </summary>
		public void ReconcileInventoryLayout()
		{
			var layout = Storage != null ? Storage.GetInventoryLayout() : null;
			if (layout == null)
				return;
			// Only unequipped gear may own a cell, so equipped or missing gear loses its cell in
			// the first pass.
			var gearIds = new HashSet<long>();
			List<GearInstanceProperty> gears = Storage.GetGearInventory();
			if (gears != null)
				for (int i = 0; i < gears.Count; i++)
					if (gears[i] != null && (CreatureType)gears[i].EquippedCreatureType == CreatureType.None)
						gearIds.Add(gears[i].InstanceId);
			var placedGear = new HashSet<long>();
			var cellsByItem = new Dictionary<long, List<InventorySlotProperty>>();
			// First pass: a gear cell survives only if its gear is eligible and this is its first
			// cell, since placedGear.Add returns false on repeats. Shown, non-hidden item cells
			// survive and are grouped by item key for the trim below.
			for (int i = 0; i < layout.Count; i++)
			{
				var e = layout[i];
				bool keep;
				if (e.Kind == (int)InventoryEntryKind.Gear)
					keep = gearIds.Contains(e.GearInstanceId) && placedGear.Add(e.GearInstanceId);
				else
				{
					keep = IsInventoryShownItem((ItemType)e.ItemType) && !IsInventoryHiddenItem((ItemType)e.ItemType, e.ItemId);
					if (keep)
					{
						long key = NewItemKey((ItemType)e.ItemType, e.ItemId);
						if (!cellsByItem.TryGetValue(key, out var cells))
							cellsByItem[key] = cells = new List<InventorySlotProperty>();
						cells.Add(e);
					}
				}
				if (!keep)
					layout.RemoveAt(i--);
			}
			// Surplus units leave unlocked cells before locked ones, the last container and slot first.
			var heldByItem = new Dictionary<long, long>();
			foreach (var pair in cellsByItem)
			{
				var cells = pair.Value;
				ItemProperty item = Storage.GetItem(NewItemType(pair.Key), NewItemId(pair.Key));
				long owned = item != null ? item.Count : 0;
				// Surplus is the units in all cells minus the owned count. Owning 7 with cells of
				// 5, 5 and 1 gives surplus 4, and the cells will hold 7. Owning 7 with a single
				// 3-unit cell gives surplus -4, the cells hold 3, and 4 units count as missing
				// later.
				long surplus = -owned;
				for (int i = 0; i < cells.Count; i++)
					surplus += ItemCellUnits(cells[i]);
				// What the cells hold once the surplus is gone.
				heldByItem[pair.Key] = surplus > 0 ? owned : owned + surplus;
				cells.Sort((a, b) => a.Locked != b.Locked ? (a.Locked ? 1 : -1)
					: a.Container != b.Container ? b.Container.CompareTo(a.Container) : b.Slot.CompareTo(a.Slot));
				// Cells are emptied in sorted order until the surplus is used up. If the sorted
				// cells hold 1, 5 and 5 with surplus 4, the 1-unit cell is removed (surplus 3),
				// then the next cell is cut to 2 (surplus -2), leaving 7 units.
				for (int i = 0; i < cells.Count && surplus > 0; i++)
				{
					long units = ItemCellUnits(cells[i]);
					if (units <= surplus)
						layout.Remove(cells[i]);
					else
						cells[i].Count = units - surplus;
					surplus -= units;
				}
			}
			// Eligible gear with no cell goes to the lowest free bag slot. When the bag is full
			// the loop stops, and the gear stays unplaced until a later reconcile finds room.
			int bag = (int)InventoryContainer.Bag;
			if (gears != null)
				for (int i = 0; i < gears.Count; i++)
				{
					var g = gears[i];
					if (g == null || !gearIds.Contains(g.InstanceId) || placedGear.Contains(g.InstanceId))
						continue;
					int slot = FindFreeContainerSlot(bag);
					if (slot < 0)
						break;
					layout.Add(new InventorySlotProperty { Container = bag, Slot = slot, Kind = (int)InventoryEntryKind.Gear, GearInstanceId = g.InstanceId });
					placedGear.Add(g.InstanceId);
				}
			// For each shown owned item, missing is the owned count minus what its cells hold
			// across all containers, so warehouse units count as held. Owning 12 with one 3-unit
			// bag cell gives missing 9: that cell is topped up to 5, then new cells of 5 and 2 are
			// added if free slots exist.
			if (Storage.ItemList != null)
				foreach (var group in Storage.ItemList)
					foreach (var owned in group.Value)
					{
						if (owned.Value == null || !IsInventoryShownItem(group.Key) || IsInventoryHiddenItem(group.Key, owned.Key))
							continue;
						heldByItem.TryGetValue(NewItemKey(group.Key, owned.Key), out long held);
						long missing = owned.Value.Count - held;
						// FillPartialItemCells returns 0 for a zero or negative missing, so items
						// already fully placed add nothing.
						missing = FillPartialItemCells(bag, (int)group.Key, owned.Key, missing, null);
						while (missing > 0)
						{
							int slot = FindFreeContainerSlot(bag);
							if (slot < 0)
								break;
							long add = missing < 5 ? missing : 5;
							layout.Add(new InventorySlotProperty { Container = bag, Slot = slot, Kind = (int)InventoryEntryKind.Item, ItemType = (int)group.Key, ItemId = owned.Key, Count = add });
							missing -= add;
						}
					}
		}

		// Units of an item over all containers' cells.
		long GetItemContainerCountAll(ItemType type, int id)
		{
			long total = 0;
			var layout = Storage.GetInventoryLayout();
			for (int i = 0; i < layout.Count; i++)
			{
				var e = layout[i];
				if (e.Kind == (int)InventoryEntryKind.Item && e.ItemType == (int)type && e.ItemId == id)
					total += ItemCellUnits(e);
			}
			return total;
		}

		/// <summary>
		/// Returns the first entry in layout order at that container and slot, or null when the
		/// cell is empty.
		/// </summary>
		InventorySlotProperty FindLayoutEntry(int container, int slot)
		{
			var layout = Storage.GetInventoryLayout();
			if (layout == null)
				return null;
			for (int i = 0; i < layout.Count; i++)
			{
				var e = layout[i];
				if (e.Container == container && e.Slot == slot)
					return e;
			}
			return null;
		}

		/// <summary>
		/// Raises both events even when BatchInventoryOps is set; this can be used after a batch of
		/// silent operations.
		/// </summary>
		public void RaiseInventoryChanged()
		{
			if (InventoryChangedEvent != null)
				InventoryChangedEvent();
			if (WarehouseChangedEvent != null)
				WarehouseChangedEvent();
		}

		/// <summary>
		/// Returns the first matching item cell in layout order, whether it is locked or full.
		/// </summary>
		InventorySlotProperty FindItemCell(int container, int itemType, int itemId)
		{
			var layout = Storage.GetInventoryLayout();
			if (layout == null)
				return null;
			for (int i = 0; i < layout.Count; i++)
			{
				var e = layout[i];
				if (e.Kind == (int)InventoryEntryKind.Item
					&& e.Container == container
					&& e.ItemType == itemType
					&& e.ItemId == itemId)
					return e;
			}
			return null;
		}

		/// <summary>
		/// Tops up unlocked cells of this item that hold fewer than 5 units in the container,
		/// lowest slot first, skipping the exclude cell, and returns the units left over. With
		/// remain 6 and partial cells at slot 1 (4 units) and slot 4 (3 units): slot 1 takes 1 and
		/// slot 4 takes 2, returning 3.
		/// </summary>
		long FillPartialItemCells(int container, int itemType, int itemId, long remain, InventorySlotProperty exclude)
		{
			if (remain <= 0)
				return 0;
			var layout = Storage.GetInventoryLayout();
			if (layout == null)
				return remain;
			var partials = new List<InventorySlotProperty>();
			for (int i = 0; i < layout.Count; i++)
			{
				var e = layout[i];
				if (e.Kind != (int)InventoryEntryKind.Item || e.Container != container || e.ItemType != itemType || e.ItemId != itemId)
					continue;
				// Reference comparison, so only the source cell itself is skipped, not another
				// cell with equal fields.
				if ((object)e == (object)exclude || e.Locked)
					continue;
				if (ItemCellUnits(e) < 5)
					partials.Add(e);
			}
			partials.Sort((a, b) => a.Slot.CompareTo(b.Slot));
			for (int i = 0; i < partials.Count && remain > 0; i++)
			{
				var e = partials[i];
				long cur = ItemCellUnits(e);
				long space = 5 - cur;
				long add = remain < space ? remain : space;
				e.Count = cur + add;
				remain -= add;
			}
			return remain;
		}

		/// <summary>背包/仓库之间搬动：物品先补满目标容器同类未满格，余下取目标容器首个空格；无法搬动则返回 false。</summary>
		public bool MoveInventoryEntry(int fromContainer, int fromSlot, int toContainer)
		{
			if (Storage == null)
				return false;
			if (fromContainer == toContainer)
				return false;
			var entry = FindLayoutEntry(fromContainer, fromSlot);
			if (entry == null)
				return false;
			var layout = Storage.GetInventoryLayout();
			if (entry.Kind == (int)InventoryEntryKind.Item)
			{
				long u = ItemCellUnits(entry);
				// A locked source cell is never merged; it can only move whole to a free cell.
				long remain = entry.Locked ? u : FillPartialItemCells(toContainer, entry.ItemType, entry.ItemId, u, entry);
				// Every unit was merged into existing cells, so the source cell disappears.
				if (remain <= 0)
				{
					layout.Remove(entry);
					markLayoutChanged();
					if (!BatchInventoryOps)
					{
						if (InventoryChangedEvent != null) InventoryChangedEvent();
						if (WarehouseChangedEvent != null) WarehouseChangedEvent();
					}
					return true;
				}
				// Part merged: the source keeps only the leftover, even if no free cell turns up
				// next.
				if (remain != u)
					entry.Count = remain;
				int slot = FindFreeContainerSlot(toContainer);
				if (slot < 0)
				{
					// With no free cell, a partial merge still counts as success with the leftover
					// left in place; if nothing merged, the call fails and nothing changes.
					if (remain != u)
					{
						markLayoutChanged();
						if (!BatchInventoryOps)
						{
							if (InventoryChangedEvent != null) InventoryChangedEvent();
							if (WarehouseChangedEvent != null) WarehouseChangedEvent();
						}
						return true;
					}
					return false;
				}
				// The leftover cell moves whole. Moving 4 units onto a page that has a 3-unit cell
				// merges 2 and relocates the source cell with 2.
				entry.Count = remain;
				entry.Container = toContainer;
				entry.Slot = slot;
				markLayoutChanged();
				if (!BatchInventoryOps)
				{
					if (InventoryChangedEvent != null) InventoryChangedEvent();
					if (WarehouseChangedEvent != null) WarehouseChangedEvent();
				}
				return true;
			}
			// Gear cells never merge; they need a free slot in the target.
			int toSlot = FindFreeContainerSlot(toContainer);
			if (toSlot < 0)
				return false;
			entry.Container = toContainer;
			entry.Slot = toSlot;
			markLayoutChanged();
			if (!BatchInventoryOps)
			{
				if (InventoryChangedEvent != null) InventoryChangedEvent();
				if (WarehouseChangedEvent != null) WarehouseChangedEvent();
			}
			return true;
		}

		/// <summary>背包 → 仓库（取仓库首个空格）。</summary>
		public bool DepositToWarehouse(int bagSlot)
		{
			return DepositToWarehouse(bagSlot, 0);
		}

		/// <summary>背包 → 仓库；preferredPage 为指定仓库页号（1..总页数），0=自动找第一页有空位。</summary>
		public bool DepositToWarehouse(int bagSlot, int preferredPage)
		{
			int pages = GetWarehousePageCount();
			// A preferred page within WarehouseFirst..pages is the only target tried. Otherwise
			// pages are tried in ascending order and the loop stops at the first true, which
			// includes a partial merge that leaves units in the bag.
			if (preferredPage >= (int)InventoryContainer.WarehouseFirst && preferredPage <= pages)
				return MoveInventoryEntry((int)InventoryContainer.Bag, bagSlot, preferredPage);
			for (int p = (int)InventoryContainer.WarehouseFirst; p <= pages; p++)
				if (MoveInventoryEntry((int)InventoryContainer.Bag, bagSlot, p))
					return true;
			return false;
		}

		/// <summary>仓库 → 背包（取背包首个空格）。</summary>
		public bool WithdrawToBag(int warehousePage, int warehouseSlot)
		{
			// The warehouse page number doubles as its container id.
			return MoveInventoryEntry(warehousePage, warehouseSlot, (int)InventoryContainer.Bag);
		}

		/// <summary>移到指定格：同类未满格则合并，目标格非空则对调，空则仅搬。</summary>
		public bool MoveInventoryEntryToSlot(int fromContainer, int fromSlot, int toContainer, int toSlot)
		{
			if (Storage == null)
				return false;
			// Dropping a cell onto itself is a successful no-op.
			if (fromContainer == toContainer && fromSlot == toSlot)
				return true;
			// Only the target slot is range-checked against the target container's capacity.
			if (toSlot < 0 || toSlot >= GetContainerCapacity(toContainer))
				return false;
			var from = FindLayoutEntry(fromContainer, fromSlot);
			if (from == null)
				return false;
			var to = FindLayoutEntry(toContainer, toSlot);
			// Merges only when both are distinct, unlocked cells of the same item. With 3 units
			// dropped onto a 4-unit cell, the target becomes 5 and the source keeps 2. A full
			// target falls through to a swap.
			if (from.Kind == (int)InventoryEntryKind.Item && !from.Locked && to != null && (object)to != (object)from
				&& to.Kind == (int)InventoryEntryKind.Item && !to.Locked
				&& to.ItemType == from.ItemType && to.ItemId == from.ItemId)
			{
				long dTo = ItemCellUnits(to);
				long space = 5 - dTo;
				if (space > 0)
				{
					long du = ItemCellUnits(from);
					long add = du < space ? du : space;
					to.Count = dTo + add;
					if (add >= du)
						Storage.GetInventoryLayout().Remove(from);
					else
						from.Count = du - add;
					markLayoutChanged();
					if (InventoryChangedEvent != null) InventoryChangedEvent();
					if (WarehouseChangedEvent != null) WarehouseChangedEvent();
					return true;
				}
			}
			// An occupied target swaps into the source position; otherwise the source simply
			// moves. Here the events fire even in batch mode.
			if (to != null)
			{
				to.Container = fromContainer;
				to.Slot = fromSlot;
			}
			from.Container = toContainer;
			from.Slot = toSlot;
			markLayoutChanged();
			if (InventoryChangedEvent != null) InventoryChangedEvent();
			if (WarehouseChangedEvent != null) WarehouseChangedEvent();
			return true;
		}

		InventorySlotProperty FindLayoutEntryByIdentity(int fromContainer, bool gear, long instanceId,
			int itemType, int itemId)
		{
			var layout = Storage.GetInventoryLayout();
			if (layout == null)
				return null;
			// A negative container searches every container; the first match in layout order is
			// returned.
			int want = fromContainer < 0 ? -1 : fromContainer;
			for (int i = 0; i < layout.Count; i++)
			{
				var e = layout[i];
				if (want >= 0 && e.Container != want)
					continue;
				if (gear)
				{
					if (e.Kind == (int)InventoryEntryKind.Gear && e.GearInstanceId == instanceId)
						return e;
				}
				else if (e.Kind == (int)InventoryEntryKind.Item && e.ItemType == itemType && e.ItemId == itemId)
					return e;
			}
			return null;
		}

		public bool DepositGearToWarehouse(long instanceId)
		{
			return DepositGearToWarehouse(instanceId, 0);
		}

		public bool DepositGearToWarehouse(long instanceId, int preferredPage)
		{
			var entry = FindLayoutEntryByIdentity((int)InventoryContainer.Bag, true, instanceId, 0, 0);
			// Finds the gear only in the bag, then deposits by its bag slot.
			return entry != null && DepositToWarehouse(entry.Slot, preferredPage);
		}

		public bool WithdrawGearToBag(long instanceId)
		{
			var entry = FindLayoutEntryByIdentity(-1, true, instanceId, 0, 0);
			// The gear may be in any container, but it is withdrawn only when it sits on a
			// warehouse page.
			return entry != null && entry.Container >= (int)InventoryContainer.WarehouseFirst
				&& WithdrawToBag(entry.Container, entry.Slot);
		}

		public bool DepositItemToWarehouse(ItemType type, int id)
		{
			return DepositItemToWarehouse(type, id, 0);
		}

		public bool DepositItemToWarehouse(ItemType type, int id, int preferredPage)
		{
			var entry = FindLayoutEntryByIdentity((int)InventoryContainer.Bag, false, 0, (int)type, id);
			return entry != null && DepositToWarehouse(entry.Slot, preferredPage);
		}

		public bool WithdrawItemToBag(ItemType type, int id, int fromPage)
		{
			// A negative fromPage searches every container; the found cell must still be on a
			// warehouse page.
			var entry = FindLayoutEntryByIdentity(fromPage, false, 0, (int)type, id);
			return entry != null && entry.Container >= (int)InventoryContainer.WarehouseFirst
				&& WithdrawToBag(entry.Container, entry.Slot);
		}

		/// <summary>指定格子物品物理单位数；空格或装备格返回 0。</summary>
		public long GetCellUnitsAt(int container, int slot)
		{
			var e = FindLayoutEntry(container, slot);
			if (e == null || e.Kind != (int)InventoryEntryKind.Item)
				return 0;
			return ItemCellUnits(e);
		}

		/// <summary>拆分移动：from 大格搬走 count 物理单位，合并到 to 同 Key 有空位的格（优先），其余落首个空格。
		/// 返回 false 表示 to 无空位且 to 无可合并格。</summary>
		public bool SplitMoveItem(ItemType type, int id, int fromContainer, int fromSlot,
			int toContainer, long count)
		{
			// Rejects empty counts and same-container splits, which would only shuffle units
			// within one container.
			if (Storage == null || count <= 0 || fromContainer == toContainer)
				return false;
			var from = FindLayoutEntry(fromContainer, fromSlot);
			if (from == null || from.Kind != (int)InventoryEntryKind.Item || from.ItemType != (int)type || from.ItemId != id)
				return false;
			if (from.Locked) return false;
			long fu = ItemCellUnits(from);
			if (count > fu)
				return false;
			// Units go first into the target's partial cells of this item; whatever remains then
			// goes, all of it, into one new cell.
			long remain = FillPartialItemCells(toContainer, (int)type, id, count, from);
			if (remain > 0)
			{
				int slot = FindFreeContainerSlot(toContainer);
				if (slot < 0)
				{
					// With no free target slot and nothing merged the split fails; after a partial
					// merge it continues and the leftover stays in the source.
					if (remain == count)
						return false;
				}
				else
				{
					Storage.GetInventoryLayout().Add(new InventorySlotProperty
					{
						Container = toContainer,
						Slot = slot,
						Kind = (int)InventoryEntryKind.Item,
						ItemType = (int)type,
						ItemId = id,
						Count = remain
					});
					remain = 0;
				}
			}
			// Moving 3 of 5 units onto a target with a 4-unit cell merges 1 and puts 2 in a new
			// cell, so movedOut is 3 and the source keeps 2. Without a free slot, movedOut is 1
			// and the source keeps 4.
			long movedOut = count - remain;
			if (movedOut >= fu)
				Storage.GetInventoryLayout().Remove(from);
			else
				from.Count = fu - movedOut;
			markLayoutChanged();
			if (!BatchInventoryOps) RaiseInventoryChanged();
			return true;
		}

		// ==================== 隐藏物品 ====================
		// 隐藏物品：不出现在背包格与仓库格。
		// 当前规则：ItemType.Grocery 且 id >= 1000。
		public bool IsInventoryHiddenItem(ItemType type, int id)
		{
			if (type != ItemType.Grocery)
				return false;
			return id >= 1000;
		}

		// ==================== 新获得标记（背包 NEW 角标）====================

		int InventoryItemGradeIndex(ItemType type, int id)
		{
			switch (type)
			{
				case ItemType.Gem:
					var gd = commonData.GetGemData(id);
					// Gem and awaken material grades map through the gear grade table, and
					// negative indexes are clamped to 0.
					return gd == null ? 0 : Math.Max(0, commonData.GetGearGradeIndex(gd.Grade));
				case ItemType.AwakenMaterial:
					var am = commonData.GetAwakenMaterialData(id);
					return am == null ? 0 : Math.Max(0, commonData.GetGearGradeIndex(am.Grade));
				case ItemType.Grocery:
					var gc = commonData.GetGroceryData(id);
					if (gc == null || (int)gc.Grade == -1)
						return 0;
					// A grocery grade of -1 gives 0; otherwise the grade is divided by 4 and
					// capped at 7, so 13 gives 3 and 40 gives 7.
					return Math.Min(7, (int)gc.Grade / 4);
				default:
					return 0;
			}
		}

		int InventoryGearGradeIndex(long instanceId)
		{
			var gear = Storage.GetGearInstance(instanceId);
			if (gear == null)
				return 0;
			return Math.Max(0, GameStruct.GearDomainRules.InstanceGradeIndex(gear));
		}

		static long NewItemKey(ItemType type, int id)
		{
			// Puts the type in the high 32 bits and the id, as unsigned, in the low 32 bits, so a
			// negative id never bleeds into the type bits. Type 3 with id 7 gives
			// 0x0000000300000007. NewItemType and NewItemId split a key back apart.
			return ((long)(int)type << 32) | (((uint)id));
		}

		static ItemType NewItemType(long key)
		{
			return (ItemType)(int)(key >> 32);
		}

		static int NewItemId(long key)
		{
			return (int)(uint)key;
		}

		public void MarkNewGear(long instanceId)
		{
			// Instance ids of zero or less are never marked.
			if (instanceId <= 0)
				return;
			NewGearIds.Add(instanceId);
			if (!BatchInventoryOps && InventoryChangedEvent != null)
				InventoryChangedEvent();
		}

		public void MarkNewItem(ItemType type, int id, long count = 1)
		{
			if (count <= 0 || !IsInventoryShownItem(type) || IsInventoryHiddenItem(type, id))
				return;
			long key = NewItemKey(type, id);
			// Counts saturate at int.MaxValue: the increment is clamped first, then the sum.
			// Adding 5 to int.MaxValue - 1 gives int.MaxValue.
			int increment = count > int.MaxValue ? int.MaxValue : (int)count;
			int cur = NewItemCounts.ContainsKey(key) ? NewItemCounts[key] : 0;
			NewItemCounts[key] = increment > int.MaxValue - cur ? int.MaxValue : cur + increment;
			if (!BatchInventoryOps && InventoryChangedEvent != null)
				InventoryChangedEvent();
		}

		public bool IsNewGear(long instanceId)
		{
			return NewGearIds.Contains(instanceId);
		}

		public bool IsNewItem(ItemType type, int id)
		{
			return GetNewItemCount(type, id) > 0;
		}

		public int GetNewItemCount(ItemType type, int id)
		{
			long key = NewItemKey(type, id);
			if (!NewItemCounts.ContainsKey(key))
				return 0;
			return NewItemCounts[key];
		}

		public void ClearInventoryNewMarks()
		{
			NewGearIds.Clear();
			NewItemCounts.Clear();
		}

		public void ClearNewGear(long instanceId)
		{
			NewGearIds.Remove(instanceId);
		}

		public void ClearNewItem(ItemType type, int id)
		{
			NewItemCounts.Remove(NewItemKey(type, id));
		}

		/// <summary>
		/// Drops gear marks for gear no longer in the gear inventory (equipped gear still counts as
		/// owned) and item marks for items no longer owned. It also lowers each remaining item mark
		/// to the owned count, so a mark of 8 with 5 owned becomes 5.
		/// </summary>
		void PruneInventoryNewMarks()
		{
			if (Storage == null)
			{
				ClearInventoryNewMarks();
				return;
			}
			if (NewGearIds.Count > 0)
			{
				var owned = new HashSet<long>();
				var gears = Storage.GetGearInventory();
				if (gears != null)
					for (int i = 0; i < gears.Count; i++)
						if (gears[i] != null)
							owned.Add(gears[i].InstanceId);
				NewGearIds.RemoveWhere(id => !owned.Contains(id));
			}
			if (NewItemCounts.Count > 0)
			{
				var keys = new List<long>(NewItemCounts.Keys);
				for (int i = 0; i < keys.Count; i++)
				{
					long key = keys[i];
					ItemType type = NewItemType(key);
					int id = NewItemId(key);
					var item = Storage.GetItem(type, id);
					long itemCount = item == null ? 0 : item.Count;
					if (item == null || itemCount <= 0)
						NewItemCounts.Remove(key);
					else
					{
						int count = itemCount > int.MaxValue ? int.MaxValue : (int)itemCount;
						if (NewItemCounts[key] > count)
							NewItemCounts[key] = count;
					}
				}
			}
		}

		/// <summary>背包排序：同类物品先合并，再按稀有度（高→低）、装备在前、类型与数量排序后重新铺位。</summary>
		public void SortInventoryLayout()
		{
			// Sorts the bag by default.
			SortInventoryLayout((int)InventoryContainer.Bag);
		}

		/// <summary>
		/// Reconciles first, merges unlocked stacks of the same item, orders the container's cells,
		/// then renumbers slots from 0, skipping slots held by gear in the cube. Locked cells are
		/// sorted too but never merged. No change event is raised here.
		/// </summary>
		public void SortInventoryLayout(int container)
		{
			if (Storage == null)
				return;
			ReconcileInventoryLayout();
			var layout = Storage.GetInventoryLayout();
			if (layout == null || layout.Count == 0)
				return;
			var entries = new List<InventorySlotProperty>();
			var pinnedSlots = new HashSet<int>();
			for (int i = 0; i < layout.Count; i++)
			{
				var e = layout[i];
				if (e.Container != container)
					continue;
				if (e.Kind == (int)InventoryEntryKind.Gear && CubePopup.IsInCube(e.GearInstanceId))
				{
					pinnedSlots.Add(e.Slot); // cube-held slot stays put; sort around it
					continue;
				}
				entries.Add(e);
			}
			if (entries.Count == 0)
				return;
			var itemGroups = new Dictionary<long, List<InventorySlotProperty>>();
			for (int i = 0; i < entries.Count; i++)
			{
				var e = entries[i];
				if (e.Kind != (int)InventoryEntryKind.Item || e.Locked)
					continue;
				long key = NewItemKey((ItemType)e.ItemType, e.ItemId);
				if (!itemGroups.ContainsKey(key))
					itemGroups[key] = new List<InventorySlotProperty>();
				itemGroups[key].Add(e);
			}
			foreach (var kv in itemGroups)
			{
				var group = kv.Value;
				// The group's total is refilled into its cells in group order, up to 5 each, and
				// cells left empty are removed. Cells of 3, 4 and 2 become 5 and 4, and the third
				// is removed.
				if (group.Count > 1)
				{
					long total = 0;
					for (int i = 0; i < group.Count; i++) total += ItemCellUnits(group[i]);
					for (int i = 0; i < group.Count; i++)
					{
						long take = total < 5 ? total : 5;
						total -= take;
						if (take <= 0)
						{
							layout.Remove(group[i]);
							entries.Remove(group[i]);
						}
						else
							group[i].Count = take;
					}
				}
			}
			// Ordering: higher grade first, gear before items. Gear then goes by slot type order,
			// higher level, lower GearId, then instance id. Items go by type, id, more units
			// first, then their old slot.
			entries.Sort((a, b) =>
			{
				int ga = InventoryEntryGrade(a);
				int gb = InventoryEntryGrade(b);
				if (ga != gb)
					return gb.CompareTo(ga);
				int ka = a.Kind == (int)InventoryEntryKind.Gear ? 0 : 1;
				int kb = b.Kind == (int)InventoryEntryKind.Gear ? 0 : 1;
				if (ka != kb)
					return ka.CompareTo(kb);
				if (a.Kind == (int)InventoryEntryKind.Gear)
				{
					int byType = InventoryGearSlotOrder(a).CompareTo(InventoryGearSlotOrder(b));
					if (byType != 0)
						return byType;
					var gearA = Storage.GetGearInstance(a.GearInstanceId);
					var gearB = Storage.GetGearInstance(b.GearInstanceId);
					int lvA = gearA == null ? 0 : gearA.Level;
					int lvB = gearB == null ? 0 : gearB.Level;
					if (lvA != lvB)
						return lvB.CompareTo(lvA);
					int idA = gearA == null ? 0 : gearA.GearId;
					int idB = gearB == null ? 0 : gearB.GearId;
					if (idA != idB)
						return idA.CompareTo(idB);
					return a.GearInstanceId.CompareTo(b.GearInstanceId);
				}
				if (a.ItemType != b.ItemType)
					return a.ItemType.CompareTo(b.ItemType);
				if (a.ItemId != b.ItemId)
					return a.ItemId.CompareTo(b.ItemId);
				long ua = ItemCellUnits(a);
				long ub = ItemCellUnits(b);
				if (ua != ub)
					return ub.CompareTo(ua);
				return a.Slot.CompareTo(b.Slot);
			});
			// Slots are handed out consecutively around pinned ones: with slot 1 pinned, three
			// entries get slots 0, 2 and 3.
			int slot = 0;
			for (int i = 0; i < entries.Count; i++)
			{
				while (pinnedSlots.Contains(slot))
					slot++;
				entries[i].Slot = slot;
				slot++;
			}
			markLayoutChanged();
		}

		/// <summary>
		/// Gear grade comes from GearDomainRules, clamped to 0 or more, and is 0 for missing gear;
		/// items use InventoryItemGradeIndex.
		/// </summary>
		int InventoryEntryGrade(InventorySlotProperty e)
		{
			if (e.Kind == (int)InventoryEntryKind.Gear)
			{
				var gear = Storage.GetGearInstance(e.GearInstanceId);
				return gear == null ? 0 : Math.Max(0, GameStruct.GearDomainRules.InstanceGradeIndex(gear));
			}
			return InventoryItemGradeIndex((ItemType)e.ItemType, e.ItemId);
		}

		/// <summary>
		/// Returns the gear's slot type index in GearSlotSortOrder. Missing gear or an unlisted
		/// slot type gets 99, which sorts after every listed type.
		/// </summary>
		int InventoryGearSlotOrder(InventorySlotProperty e)
		{
			var gear = Storage.GetGearInstance(e.GearInstanceId);
			if (gear == null)
				return 99;
			for (int i = 0; i < GearSlotSortOrder.Length; i++)
				if (GearSlotSortOrder[i] == gear.SlotType)
					return i;
			return 99;
		}
	}
}
