/*
 * Keeps the account's gear pieces, bag layout cells, gear discoveries, gear collections, random
 * box counts, rune and star levels, and monster kill counts. Gear pieces live in a single list
 * that is searched linearly by InstanceId. AddGear hands out ids from gearInstanceIdCounter, which
 * RebuildGearInstanceIdCounter resets to the highest id held. RemoveGear and EquipGear also delete
 * the piece's gear cell from InventoryLayout, keeping the piece list and the layout in step. Most
 * collection setters store a copy, but the gear list, the layout and the random box stash keep the
 * object passed in.
 */
using System;
using System.Collections.Generic;

namespace GameStruct
{
    public partial class PropertyStorage
    {
        /// <summary>
        /// Lookups by InstanceId walk this list from the start, so each search takes time in
        /// proportion to the number of pieces.
        /// </summary>
        private List<GearInstanceProperty> gearInventory;
        /// <summary>
        /// The highest instance id handed out or seen. At zero or below, AddGear rebuilds it from
        /// the list before issuing a new id.
        /// </summary>
        private long gearInstanceIdCounter;
        /// <summary>
        /// Adding a key that is already in this HashSet returns false, which DiscoverGear uses to
        /// skip reporting a change.
        /// </summary>
        private HashSet<GearDiscoveryKey> gearDiscoveries;
        private Dictionary<int, int> runeNodeLevels;
        private Dictionary<int, int> starLevels;
        /// <summary>
        /// This may stay null until SetRandomBoxStash runs. The readers below then treat it as zero
        /// boxes and the default capacity.
        /// </summary>
        private RandomBoxStashProperty randomBoxStash;

        /// <summary>Every owned gear piece, equipped or not.</summary>
        public List<GearInstanceProperty> GearInventory
        {
            get { return gearInventory; }
        }

        public List<GearInstanceProperty> GetGearInventory()
        {
            return gearInventory;
        }

        public void SetGearInventory(List<GearInstanceProperty> gears)
        {
            // The passed list itself is kept, and nulls are removed from it in place, so the
            // caller's list changes too. A null argument becomes an empty list. Instance ids are
            // not checked here, and the counter is not touched.
            gearInventory = gears ?? new List<GearInstanceProperty>();
            gearInventory.RemoveAll(g => g == null);
            SetDataChanged(PropertySyncType.GearInventory);
        }

        /// <summary>New local instance ids continue after the highest id held.</summary>
        public void RebuildGearInstanceIdCounter()
        {
            // The counter starts at 0, so an empty or null inventory gives a counter of 0 and the
            // next fresh id is 1. For example, ids 4, 9 and 7 leave the counter at 9, and the next
            // fresh id is 10.
            long max = 0L;
            if (gearInventory != null)
            {
                foreach (GearInstanceProperty g in gearInventory)
                {
                    if (g.InstanceId > max) max = g.InstanceId;
                }
            }
            gearInstanceIdCounter = max;
        }

        public GearInstanceProperty GetGearInstance(long instanceId)
        {
            if (gearInventory == null) return null;
            foreach (GearInstanceProperty g in gearInventory)
            {
                if (g.InstanceId == instanceId)
                    return g;
            }
            return null;
        }

        /// <summary>
        /// Adds a gear piece; one without an instance id, or with one already held, gets the next
        /// free id. Returns the stored piece, or null for null.
        /// </summary>
        public GearInstanceProperty AddGear(GearInstanceProperty gear)
        {
            if (gear == null) return null;
            if (gearInventory == null) gearInventory = new List<GearInstanceProperty>();
            // Ids of zero or below, and ids already held, are replaced. For example, with pieces 3
            // and 5 and a counter of 5, adding a piece with id 5 gives it 6. Adding one with id 12
            // keeps 12 and raises the counter to 12.
            if (gear.InstanceId <= 0 || GetGearInstance(gear.InstanceId) != null)
            {
                // A counter at 0 or below is first rebuilt from the pieces held, so the fresh id
                // follows the highest one present.
                if (gearInstanceIdCounter <= 0) RebuildGearInstanceIdCounter();
                gear.InstanceId = ++gearInstanceIdCounter;
            }
            else if (gear.InstanceId > gearInstanceIdCounter)
            {
                gearInstanceIdCounter = gear.InstanceId;
            }
            // The incoming object itself is stored and returned, and its InstanceId may have been
            // rewritten, so callers should read the id from the returned piece.
            gearInventory.Add(gear);
            SetDataChanged(PropertySyncType.GearInventory);
            return gear;
        }

        /// <summary>Removes the piece and any layout cell that holds it.</summary>
        public void RemoveGear(long instanceId)
        {
            if (gearInventory == null) return;
            // RemoveAll returns the number of pieces removed. When that is 0, the layout is left
            // alone and no change is reported.
            if (gearInventory.RemoveAll(g => g.InstanceId == instanceId) == 0) return;
            // Gear cells that name the removed id are dropped as well, so no bag cell keeps
            // pointing at a piece that is gone; item cells are untouched.
            if (InventoryLayout != null)
                InventoryLayout.RemoveAll(e => e != null && e.Kind == InventoryRules.KindGear && e.GearInstanceId == instanceId);
            SetDataChanged(PropertySyncType.GearInventory);
        }

        public List<GearInstanceProperty> GetEquippedGears(CreatureType type)
        {
            // A new list is built on every call, empty when nothing matches or the inventory is
            // null, so callers can add or remove entries without affecting the inventory.
            List<GearInstanceProperty> result = new List<GearInstanceProperty>();
            if (gearInventory == null) return result;
            foreach (GearInstanceProperty g in gearInventory)
            {
                if (g.EquippedCreatureType == type)
                    result.Add(g);
            }
            return result;
        }

        public GearInstanceProperty GetEquippedGearBySlot(CreatureType type, string slotType)
        {
            if (gearInventory == null) return null;
            foreach (GearInstanceProperty g in gearInventory)
            {
                // SlotType is compared with string ==, which is ordinal and case-sensitive, so the
                // slot names must match exactly.
                if (g.EquippedCreatureType == type && g.SlotType == slotType)
                    return g;
            }
            return null;
        }

        /// <summary>
        /// Puts the piece on the hero class. A piece already in that slot goes back to the bag
        /// cell the new one leaves. False when the piece is unknown or already on that class.
        /// </summary>
        public bool EquipGear(long instanceId, CreatureType type)
        {
            GearInstanceProperty gear = GetGearInstance(instanceId);
            // CreatureType.None marks an unworn piece, so it cannot be a target. Equipping a piece
            // onto the class it already wears returns false with no change.
            if (gear == null || type == CreatureType.None || gear.EquippedCreatureType == type)
                return false;
            // The piece currently in the target slot is found before any state changes, because it
            // is about to be swapped out.
            GearInstanceProperty current = GetEquippedGearBySlot(type, gear.SlotType);
            // Only a piece coming from the bag frees a cell; otherwise -1 is passed on. For
            // example, a bag piece in cell 12 replacing a worn piece sends that worn piece to cell
            // 12.
            int freedSlot = gear.EquippedCreatureType == CreatureType.None ? gear.InventorySlot : -1;
            if (current != null)
            {
                // The displaced piece only gets the freed cell number in InventorySlot; no
                // InventoryLayout entry is created for it here.
                current.EquippedCreatureType = CreatureType.None;
                current.InventorySlot = freedSlot;
            }
            // The incoming piece's own gear cell is removed from the layout before the piece is
            // worn.
            if (InventoryLayout != null)
                InventoryLayout.RemoveAll(e => e != null && e.Kind == InventoryRules.KindGear && e.GearInstanceId == instanceId);
            gear.EquippedCreatureType = type;
            // -1 means the worn piece has no bag cell.
            gear.InventorySlot = -1;
            SetDataChanged(PropertySyncType.GearInventory);
            return true;
        }

        /// <summary>Takes the piece off its hero; it keeps the InventorySlot the caller gave it.</summary>
        public bool UnequipGear(long instanceId)
        {
            GearInstanceProperty gear = GetGearInstance(instanceId);
            if (gear == null || gear.EquippedCreatureType == CreatureType.None)
                return false;
            // Only the owner changes. InventorySlot and InventoryLayout are left alone, so a piece
            // worn through EquipGear comes off still holding -1 until the caller places it.
            gear.EquippedCreatureType = CreatureType.None;
            SetDataChanged(PropertySyncType.GearInventory);
            return true;
        }

        // ---- gear discoveries (gear id and grade tier seen at least once) ----

        public HashSet<GearDiscoveryKey> GetGearDiscoveries()
        {
            return gearDiscoveries;
        }

        public void SetGearDiscoveries(IEnumerable<GearDiscoveryKey> keys)
        {
            // A copy of the keys is taken, so later changes to the source do not reach the stored
            // set, and duplicate keys in the input collapse into one.
            gearDiscoveries = keys != null ? new HashSet<GearDiscoveryKey>(keys) : new HashSet<GearDiscoveryKey>();
            SetDataChanged(PropertySyncType.GearDiscovery);
        }

        public bool HasDiscoveredGear(int gearId, int gradeTier)
        {
            return gearDiscoveries != null && gearDiscoveries.Contains(new GearDiscoveryKey(gearId, gradeTier));
        }

        public void DiscoverGear(int gearId, int gradeTier)
        {
            if (gearDiscoveries == null) gearDiscoveries = new HashSet<GearDiscoveryKey>();
            // HashSet.Add returns false for a key already present, so a change is reported only
            // for a first-time discovery.
            if (gearDiscoveries.Add(new GearDiscoveryKey(gearId, gradeTier)))
                SetDataChanged(PropertySyncType.GearDiscovery);
        }

        /// <summary>Every piece held counts as discovered.</summary>
        public void SeedDiscoveredGearsFromInventory()
        {
            if (gearInventory == null) return;
            // Each piece goes through DiscoverGear, so known pairs are skipped and one change
            // report is made per new pair.
            foreach (GearInstanceProperty g in gearInventory)
                DiscoverGear(g.GearId, g.GradeTier);
        }

        // ---- gear collection ----

        public GearCollectionProperty GetGearCollection(int dataId)
        {
            GearCollectionProperty c;
            return GearCollectionList != null && GearCollectionList.TryGetValue(dataId, out c) ? c : null;
        }

        public void AddGearCollection(GearCollectionProperty collection)
        {
            if (collection == null) return;
            GearCollectionList[collection.DataId] = collection;
            SetDataChanged(PropertySyncType.GearCollection);
        }

        public void UpdateGearCollection(int dataId, short level)
        {
            GearCollectionProperty c = GetGearCollection(dataId);
            if (c == null) return;
            c.Level = level;
            SetDataChanged(PropertySyncType.GearCollection);
        }

        // ---- inventory layout ----

        public List<InventorySlotProperty> GetInventoryLayout()
        {
            return InventoryLayout;
        }

        public void SetInventoryLayout(List<InventorySlotProperty> layout)
        {
            // As with SetGearInventory, the caller's list is kept and cleaned of nulls in place.
            InventoryLayout = layout ?? new List<InventorySlotProperty>();
            InventoryLayout.RemoveAll(e => e == null);
            SetDataChanged(PropertySyncType.InventoryLayout);
        }

        // ---- random boxes ----

        public void SetRandomBoxStash(RandomBoxStashProperty stash)
        {
            // The passed object is stored as is. Null gets a fresh stash with zero counts and
            // three capacities of 100. This setter makes no SetDataChanged call.
            randomBoxStash = stash ?? new RandomBoxStashProperty();
        }

        public int GetRandomBoxCount(int kind)
        {
            int[] counts = randomBoxStash != null ? randomBoxStash.Counts : null;
            // A missing array or an out-of-range kind gives 0, and a negative stored count also
            // reads as 0. For example, kind -1 gives 0, and a stored -2 gives 0.
            return counts != null && kind >= 0 && kind < counts.Length ? Math.Max(0, counts[kind]) : 0;
        }

        /// <summary>The kind's base capacity plus the rune bonus from RuneChestBonusProvider.</summary>
        public int GetRandomBoxCapacity(int kind)
        {
            // The kind is bounded by KindCount rather than by the array length, so only kinds 0 to
            // 2 have a capacity.
            if (kind < 0 || kind >= RandomBoxStashProperty.KindCount) return 0;
            int[] caps = randomBoxStash != null ? randomBoxStash.Capacities : null;
            // A missing, short or non-positive capacity falls back to 100. For example, Capacities
            // {120, 0, 100} gives 120 for kind 0 and 100 for kind 1.
            int cap = caps != null && kind < caps.Length && caps[kind] > 0 ? caps[kind] : RandomBoxStashProperty.DefaultCapacity;
            // The delegate's bonus for the kind is added to the base, and with no delegate set the
            // bonus is 0. For example, a base of 100 with a bonus of 25 gives 125.
            return cap + (RuneChestBonusProvider != null ? RuneChestBonusProvider(kind) : 0);
        }

        // ---- rune board and constellation stars (level per node id) ----

        public int GetRuneLevel(int nodeId)
        {
            int level;
            // Unknown node ids and a null dictionary both read as level 0.
            return runeNodeLevels != null && runeNodeLevels.TryGetValue(nodeId, out level) ? level : 0;
        }

        public void SetRuneLevel(int nodeId, int level)
        {
            if (runeNodeLevels == null) runeNodeLevels = new Dictionary<int, int>();
            // The level is stored as given, with no range check. Setting 0 keeps an entry for the
            // node rather than removing it.
            runeNodeLevels[nodeId] = level;
            SetDataChanged(PropertySyncType.RuneNode);
        }

        public Dictionary<int, int> GetRuneNodeLevels()
        {
            return runeNodeLevels;
        }

        public void SetRuneNodeLevels(Dictionary<int, int> levels)
        {
            // The argument is copied, so the caller's dictionary stays separate.
            // GetRuneNodeLevels, by contrast, returns the stored dictionary itself.
            runeNodeLevels = levels != null ? new Dictionary<int, int>(levels) : new Dictionary<int, int>();
            SetDataChanged(PropertySyncType.RuneNode);
        }

        /// <summary>
        /// Star levels follow the same rules as rune nodes: a missing entry reads as 0, the bulk
        /// setter copies, and the getter returns the live dictionary.
        /// </summary>
        public int GetStarLevel(int starId)
        {
            int level;
            return starLevels != null && starLevels.TryGetValue(starId, out level) ? level : 0;
        }

        public void SetStarLevel(int starId, int level)
        {
            if (starLevels == null) starLevels = new Dictionary<int, int>();
            starLevels[starId] = level;
            SetDataChanged(PropertySyncType.StarLevel);
        }

        public Dictionary<int, int> GetStarLevels()
        {
            return starLevels;
        }

        public void SetStarLevels(Dictionary<int, int> levels)
        {
            starLevels = levels != null ? new Dictionary<int, int>(levels) : new Dictionary<int, int>();
            SetDataChanged(PropertySyncType.StarLevel);
        }

        // ---- monster kills ----

        public void AddMonsterKill(int creatureId)
        {
            if (MonsterKillCounts == null) MonsterKillCounts = new Dictionary<int, int>();
            int n;
            MonsterKillCounts.TryGetValue(creatureId, out n);
            // The count stops at int.MaxValue instead of wrapping to a negative number, and a
            // change is still reported at the cap.
            if (n < int.MaxValue) MonsterKillCounts[creatureId] = n + 1;
            SetDataChanged(PropertySyncType.MonsterKillCount);
        }

        public int GetMonsterKillCount(int creatureId)
        {
            int n;
            return MonsterKillCounts != null && MonsterKillCounts.TryGetValue(creatureId, out n) ? n : 0;
        }

        public Dictionary<int, int> GetMonsterKillCounts()
        {
            // Unlike the other getters here, this one creates the dictionary on demand, so it
            // never returns null and callers can write to it directly.
            if (MonsterKillCounts == null) MonsterKillCounts = new Dictionary<int, int>();
            return MonsterKillCounts;
        }

        public void SetMonsterKillCounts(Dictionary<int, int> counts)
        {
            MonsterKillCounts = counts != null ? new Dictionary<int, int>(counts) : new Dictionary<int, int>();
            SetDataChanged(PropertySyncType.MonsterKillCount);
        }
    }
}
