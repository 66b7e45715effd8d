/*
 * Turns cumulative XP into levels for two tracks, blacksmith (the cube curve) and Mage Tower, and
 * banks new XP on them with a rune bonus, raising CubeLevelChangedEvent. Each track's thresholds
 * come from a geometric curve whose later levels are rescaled onto a fixed final total. The file
 * also counts, locates, locks and removes item units by filtering the flat inventory layout from
 * Storage on kind, type, id, container and lock state. Gear queries decide which enhancements a
 * gear instance can take, and ExtractGearLayer removes one layer, either locally for gold or
 * through an online request. The quest region claims tutorial rewards and batches all finished
 * achievements of a type into one merged grant, plus a server request for diamonds.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using TMPro;
using GameStruct;
using Newtonsoft.Json.Linq;
using DG.Tweening;
using System.Linq;

namespace TordeTec
{
    public partial class Player : SingletonObject<Player>
    {
        /// <summary>
        /// Lazily built table of cumulative XP per cube level, indexed by level (index 0 is
        /// unused). It is computed on first access and then cached in _cubeExpThreshold, so every
        /// later call shares the same array.
        /// </summary>
        private static long[] CubeExpThreshold
        {
            get
            {
                if (_cubeExpThreshold == null)
                {
                    _cubeExpThreshold = BuildCubeExpThresholds();
                }
                return _cubeExpThreshold;
            }
        }

        /// <summary>
        /// The early levels follow a geometric curve of per-level XP costs. The remaining levels,
        /// up to MAX_CUBE_LEVEL, are rescaled so the top level lands exactly on CUBE_MAX_EXP. For
        /// example, with a level-2 cost of 100 and a growth of 1.5, thresholds 2, 3 and 4 come out
        /// as 100, 250 and 475.
        /// </summary>
        private static long[] BuildCubeExpThresholds()
        {
            long[] thresholds = new long[MAX_CUBE_LEVEL + 1];
            thresholds[1] = 0;
            // The running per-level cost stays a double and only each increment is rounded, so
            // rounding error does not compound across levels.
            double exactXp = CUBE_LV2_XP;
            for (int level = 2; level <= CUBE_RESAMPLE_START_LEVEL; ++level)
            {
                thresholds[level] = thresholds[level - 1] + (long)System.Math.Round(exactXp);
                exactXp *= CUBE_EXP_GROWTH;
            }
            // Using the cube root of the growth means three rescaled levels grow together about as
            // much as one step of the early curve.
            FillRescaledThresholdSegment(thresholds,
                CUBE_RESAMPLE_START_LEVEL,
                MAX_CUBE_LEVEL,
                CUBE_MAX_EXP,
                System.Math.Pow(CUBE_EXP_GROWTH, 1.0 / 3.0));
            return thresholds;
        }

        /// <summary>
        /// Spreads the XP between thresholds[startLevel] and targetExp over the segment using
        /// weights growth^0 … growth^(n-1), normalised by their sum, so each level costs growth
        /// times the one before it. For example, start 1000, target 1700, two levels and growth 2
        /// give weights 1 and 2 (total 3), producing 1233 and then 1700. When endLevel equals
        /// startLevel, no step runs and only the final assignment writes targetExp over the start
        /// threshold.
        /// </summary>
        private static void FillRescaledThresholdSegment(long[] thresholds, int startLevel, int endLevel, long targetExp, double growth)
        {
            int segmentLevels = endLevel - startLevel;
            double totalWeight = 0.0;
            for (int step = 0; step < segmentLevels; ++step)
            {
                totalWeight += System.Math.Pow(growth, step);
            }

            double accumulatedWeight = 0.0;
            long startThreshold = thresholds[startLevel];
            for (int step = 1; step <= segmentLevels; ++step)
            {
                accumulatedWeight += System.Math.Pow(growth, step - 1);
                thresholds[startLevel + step] =
                    startThreshold + (long)System.Math.Round((targetExp - startThreshold) * accumulatedWeight / totalWeight);
            }
            // Pins the last level exactly to targetExp, whatever floating-point rounding left in
            // the loop.
            thresholds[endLevel] = targetExp;
        }

        /// <summary>
        /// Builds the Mage Tower table for levels 1 to 30 (31 slots, index 0 unused). Levels 2 to 8
        /// come straight from the geometric curve, computing each increment with Pow rather than a
        /// running product. Levels 9 to 30 are then rescaled so level 30 lands on the cumulative XP
        /// that the uncompressed curve reaches at MAGETOWER_LEGACY_MAX_LEVEL.
        /// </summary>
        private static long[] BuildMageTowerExpThresholds()
        {
            long[] thresholds = new long[31];
            thresholds[1] = 0;
            for (int level = 2; level <= 8; ++level)
            {
                thresholds[level] = thresholds[level - 1] + (long)System.Math.Round(
                    MAGETOWER_LV2_XP * System.Math.Pow(MAGETOWER_EXP_GROWTH, level - 2));
            }

            // The total is summed again from level 2 because the uncompressed curve beyond level 8
            // is never stored in the array.
            long legacyMaxExp = 0;
            for (int level = 2; level <= MAGETOWER_LEGACY_MAX_LEVEL; ++level)
            {
                legacyMaxExp += (long)System.Math.Round(
                    MAGETOWER_LV2_XP * System.Math.Pow(MAGETOWER_EXP_GROWTH, level - 2));
            }

            // Over the 22 rescaled steps from level 8 to level 30, a per-step growth of
            // growth^(12/22) multiplies out to growth^12. The rescaled segment therefore spans the
            // same overall growth ratio as 12 steps of the base curve.
            double sampledGrowth = System.Math.Pow(MAGETOWER_EXP_GROWTH, 12.0 / 22.0);
            FillRescaledThresholdSegment(thresholds, 8, 30, legacyMaxExp, sampledGrowth);
            return thresholds;
        }

        /// <summary>
        /// Linear scan that returns the highest level whose threshold is at or below exp, assuming
        /// the thresholds never decrease. With thresholds 0, 100, 250 for levels 1 to 3, exp 249
        /// gives level 2 and exp 250 gives level 3. A negative exp breaks at level 1, and anything
        /// past the last threshold returns MAX_CUBE_LEVEL.
        /// </summary>
        public int CubeLevelFromExp(long exp)
        {
            long[] th = CubeExpThreshold;
            int level = 1;
            for (int i = 1; i <= MAX_CUBE_LEVEL; ++i)
            {
                if (exp < th[i]) break;
                level = i;
            }
            return level;
        }

        // XP thresholds at the current-level floor / next-level ceiling.

        public long GetCubeExpFloor(int level)
        {
            // Clamps to the table range so out-of-range levels read the first or last threshold
            // instead of throwing.
            int lv = level < 1 ? 1 : (level > MAX_CUBE_LEVEL ? MAX_CUBE_LEVEL : level);
            return CubeExpThreshold[lv];
        }

        /// <summary>
        /// Returns the next level's threshold. At MAX_CUBE_LEVEL or above it returns the top
        /// threshold, so floor and ceil are equal and the span between them is zero at the cap.
        /// </summary>
        public long GetCubeExpCeil(int level)
        {
            int lv = level < 1 ? 1 : level;
            if (lv < MAX_CUBE_LEVEL)
            {
                return CubeExpThreshold[lv + 1];
            }
            return CubeExpThreshold[MAX_CUBE_LEVEL];
        }

        public long GetCubeExpForGrade(int gradeIdx)
        {
            // Grades are clamped to the eight entries 0 to 7 of CubeExpByGrade.
            int g = gradeIdx < 0 ? 0 : (gradeIdx > 7 ? 7 : gradeIdx);
            return CubeExpByGrade[g];
        }

        // Grade-difference-penalized XP amount of a sale.
        public long GetSaleExp(bool isGear, int gradeIdx, long count, int blacksmithLevel)
        {
            // A zero or negative count yields no XP, so the sale path never grants or subtracts XP
            // for an empty sale.
            if (count <= 0)
            {
                return 0;
            }
            int g = gradeIdx < 0 ? 0 : (gradeIdx > 7 ? 7 : gradeIdx);
            // b is one above the highest band the blacksmith has unlocked, so grades up to b sell
            // without a penalty.
            int b = UnlockedBandIndex(blacksmithLevel) + 1;

            int diff = g - b; 
            if (diff < 0) { diff = 0; }

            // The base divider is 2 for gear and 4 for other items, doubled once per grade above
            // b. For example, gear of grade 5 with band index 2 unlocked gives b = 3, diff = 2 and
            // divider 8, so 3 items at 800 XP each give 2400 / 8 = 300.
            long divider = (isGear ? 2L : 4L) << diff;
            // Multiplies before dividing so the integer division truncates only once, at the end.
            long saleExp = CubeExpByGrade[g] * count / divider;
            return saleExp;
        }

        // Index of the highest grade the cube can synthesize at this blacksmith level
        // (0 = Normal band only ... 7 = all eight bands open).
        public static int UnlockedBandIndex(int blacksmithLevel)
        {
            // Checks all eight bands and keeps the last index whose unlock level is met, rather
            // than stopping at the first band that fails. When no band qualifies, the result stays
            // 0.
            int unlocked = 0;
            for (int i = 0; i < 8; ++i)
            {
                if (blacksmithLevel >= GameStruct.CubeBandRules.UnlockBlacksmithLevel[i])
                {
                    unlocked = i;
                }
            }
            return unlocked;
        }

        /// <summary>
        /// Raised after XP is added to either the blacksmith or the Mage Tower track; listeners are
        /// not told which one changed.
        /// </summary>
        public static event System.Action CubeLevelChangedEvent;

        public long GetBlacksmithExp()
        {
            // Reports zero XP until Storage and its UserProp exist, which makes the derived level
            // 1.
            if (Storage == null || Storage.UserProp == null)
            {
                return 0L;
            }
            return Storage.UserProp.BlacksmithExp;
        }

        public long GetMageTowerExp()
        {
            if (Storage == null || Storage.UserProp == null)
            {
                return 0L;
            }
            return Storage.UserProp.MageTowerExp;
        }

        public int GetBlacksmithLevel()
        {
            // The blacksmith level is read off the cube threshold table.
            return CubeLevelFromExp(GetBlacksmithExp());
        }

        public int GetMageTowerLevel()
        {
            return MageTowerLevelFromExp(GetMageTowerExp());
        }

        public int GetGearSynthesisFailureCount(int bandIndex, int inputGradeIndex)
        {
            if (Storage == null || Storage.UserProp == null)
            {
                return 0;
            }
            // Normalises the stored failure-count collection and writes the result back before
            // reading it. A plain query therefore also replaces
            // UserProp.GearSynthesisFailureCounts.
            Storage.UserProp.GearSynthesisFailureCounts = CubeBandRules.NormalizeSynthPityCounts(
                Storage.UserProp.GearSynthesisFailureCounts);
            return CubeBandRules.GetSynthPityFailureCount(
                Storage.UserProp.GearSynthesisFailureCounts, bandIndex, inputGradeIndex);
        }

        public bool IsMageTowerUnlocked()
        {
            // The Mage Tower opens at blacksmith level 3, derived from blacksmith XP rather than
            // from Mage Tower XP.
            return GetBlacksmithLevel() >= 3;
        }

        /// <summary>
        /// Same highest-reached-threshold scan as CubeLevelFromExp, against the Mage Tower table
        /// with a fixed top level of 30.
        /// </summary>
        public int MageTowerLevelFromExp(long exp)
        {
            int level = 1;
            for (int i = 1; i <= 30; ++i)
            {
                if (exp < MageTowerExpThreshold[i])
                {
                    break;
                }
                level = i;
            }
            return level;
        }

        public long GetMageTowerExpFloor(int level)
        {
            // Clamps to levels 1 to 30 before indexing the table.
            int lv = level < 1 ? 1 : (level > 30 ? 30 : level);
            return MageTowerExpThreshold[lv];
        }

        public long GetMageTowerExpCeil(int level)
        {
            // At level 30 and above, the ceiling equals the level-30 floor.
            int lv = level < 1 ? 1 : level;
            if (lv < 30)
            {
                return MageTowerExpThreshold[lv + 1];
            }
            return MageTowerExpThreshold[30];
        }

        public void AddBlacksmithExp(long amount)
        {
            // Non-positive amounts, and calls made before Storage is loaded, are ignored without
            // raising the event.
            if (amount <= 0 || Storage == null || Storage.UserProp == null)
            {
                return;
            }

            double expBonusPercent = GetRuneBonus(RuneEffectType.SIRIUS_BLK_EXP_PERCENT);
            if (expBonusPercent > 0.0)
            {
                // The percentage bonus scales the amount and the result is truncated toward zero.
                // For example, 1000 XP with a 12.5 bonus becomes 1125.
                amount = (long)(amount * (1.0 + expBonusPercent * 0.01));
            }

            Storage.UserProp.BlacksmithExp += amount;
            // Marks USERPROP dirty so the change is synced, and only then notifies listeners, so
            // handlers read the new total.
            Storage.SetDataChanged(PropertySyncType.USERPROP);
            CubeLevelChangedEvent?.Invoke();
        }

        // Banks Mage Tower XP with the Sirius sky-rune bonus applied.
        public void AddMageTowerExp(long amount)
        {
            if (amount <= 0 || Storage == null || Storage.UserProp == null)
            {
                return;
            }

            double expBonusPercent = GetRuneBonus(RuneEffectType.SIRIUS_BLK_EXP_PERCENT);
            if (expBonusPercent > 0.0)
            {
                amount = (long)(amount * (1.0 + expBonusPercent * 0.01));
            }

            // Follows the same order as AddBlacksmithExp: bonus applied, total updated, USERPROP
            // marked dirty, then CubeLevelChangedEvent raised.
            Storage.UserProp.MageTowerExp += amount;
            Storage.SetDataChanged(PropertySyncType.USERPROP);
            CubeLevelChangedEvent?.Invoke();
        }

        // ---------------------------------------------------------------
        // Per-container item accounts over the inventory layout (Cube popup)
        // ---------------------------------------------------------------

        // A material cell's holding.
        private static long ItemCellUnits(InventorySlotProperty e)
        {
            // A cell with a zero or negative Count still counts as one unit, so every matching
            // cell adds at least 1.
            return e.Count > 0 ? e.Count : 1L;
        }

        // Units of an item held in one container (backpack = 0, warehouse = 1 ... by unlock order);
        // a split stack counts every cell, locked cells included.
        public int GetItemContainerCount(GameStruct.ItemType type, int id, int container)
        {
            // All four counters below share this filter on kind ITEM, item type, id and container.
            // They differ only in whether the container must match exactly or be 1 or higher, and
            // in whether locked cells are skipped.
            List<GameStruct.InventorySlotProperty> layout = Storage != null ? Storage.GetInventoryLayout() : null;
            long total = 0;
            if (layout != null)
            {
                for (int i = 0; i < layout.Count; ++i)
                {
                    GameStruct.InventorySlotProperty entry = layout[i];
                    if (entry.Kind != (int)GameStruct.InventoryItemKind.ITEM || entry.ItemType != (int)type
                        || entry.ItemId != id || entry.Container != container)
                    {
                        continue;
                    }
                    total += ItemCellUnits(entry);
                }
            }
            // The sum is kept in a long and clamped to int.MaxValue instead of wrapping when
            // converted.
            return total > int.MaxValue ? int.MaxValue : (int)total;
        }

        // As above, counting only unlocked cells (material cost checks and cube inputs).
        public int GetUsableItemContainerCount(GameStruct.ItemType type, int id, int container)
        {
            List<GameStruct.InventorySlotProperty> layout = Storage != null ? Storage.GetInventoryLayout() : null;
            long total = 0;
            if (layout != null)
            {
                for (int i = 0; i < layout.Count; ++i)
                {
                    GameStruct.InventorySlotProperty entry = layout[i];
                    // Locked cells are skipped here, so the total covers only units a cost or cube
                    // input may draw from.
                    if (entry.Kind != (int)GameStruct.InventoryItemKind.ITEM || entry.Locked || entry.ItemType != (int)type
                        || entry.ItemId != id || entry.Container != container)
                    {
                        continue;
                    }
                    total += ItemCellUnits(entry);
                }
            }
            return total > int.MaxValue ? int.MaxValue : (int)total;
        }

        // A material's total holding over every warehouse container (Cube source display).
        public int GetItemWarehouseCount(GameStruct.ItemType type, int id)
        {
            List<GameStruct.InventorySlotProperty> layout = Storage != null ? Storage.GetInventoryLayout() : null;
            long total = 0;
            if (layout != null)
            {
                for (int i = 0; i < layout.Count; ++i)
                {
                    GameStruct.InventorySlotProperty entry = layout[i];
                    // Container 0 (the backpack) is excluded, and every container numbered 1 or
                    // higher is summed together.
                    if (entry.Kind != (int)GameStruct.InventoryItemKind.ITEM || entry.ItemType != (int)type
                        || entry.ItemId != id || entry.Container < 1)
                    {
                        continue;
                    }
                    total += ItemCellUnits(entry);
                }
            }
            return total > int.MaxValue ? int.MaxValue : (int)total;
        }

        // As above, counting only unlocked warehouse cells (material cost checks and cube inputs).
        public int GetUsableItemWarehouseCount(GameStruct.ItemType type, int id)
        {
            List<GameStruct.InventorySlotProperty> layout = Storage != null ? Storage.GetInventoryLayout() : null;
            long total = 0;
            if (layout != null)
            {
                for (int i = 0; i < layout.Count; ++i)
                {
                    GameStruct.InventorySlotProperty entry = layout[i];
                    // Same warehouse filter, with locked cells skipped as well.
                    if (entry.Kind != (int)GameStruct.InventoryItemKind.ITEM || entry.Locked || entry.ItemType != (int)type
                        || entry.ItemId != id || entry.Container < 1)
                    {
                        continue;
                    }
                    total += ItemCellUnits(entry);
                }
            }
            return total > int.MaxValue ? int.MaxValue : (int)total;
        }

        public bool IsItemCellLocked(int container, int slot)
        {
            GameStruct.InventorySlotProperty entry = FindLayoutEntry(container, slot);
            // Reports false for a missing cell and for a gear cell, not only for an unlocked item
            // cell.
            return entry != null && entry.Kind == (int)GameStruct.InventoryItemKind.ITEM && entry.Locked;
        }

        public bool IsUsableItemCell(GameStruct.ItemType type, int id, int container, int slot)
        {
            GameStruct.InventorySlotProperty entry = FindLayoutEntry(container, slot);
            // Requires the cell to exist, be an unlocked ITEM cell and match both the type and the
            // id exactly.
            return entry != null && entry.Kind == (int)GameStruct.InventoryItemKind.ITEM && !entry.Locked
                && entry.ItemType == (int)type && entry.ItemId == id && ItemCellUnits(entry) > 0;
        }

        // Lowest container index of an unlocked item stack (warehouse only when requested).
        public bool FindUsableItemCell(GameStruct.ItemType type, int id, bool includeWarehouse, out int container, out int slot)
        {
            // The outputs start at -1, so a false return always leaves container and slot at -1.
            container = -1;
            slot = -1;
            List<GameStruct.InventorySlotProperty> layout = Storage != null ? Storage.GetInventoryLayout() : null;
            if (layout == null)
            {
                return false;
            }
            for (int i = 0; i < layout.Count; ++i)
            {
                GameStruct.InventorySlotProperty entry = layout[i];
                // When includeWarehouse is false, only backpack cells (container 0) pass this
                // filter.
                if (entry.Kind != (int)GameStruct.InventoryItemKind.ITEM || entry.Locked || entry.ItemType != (int)type
                    || entry.ItemId != id || (entry.Container != 0 && !includeWarehouse))
                {
                    continue;
                }
                // Keeps the smallest (container, slot) pair and ignores negative containers. For
                // example, candidates (1,3), (0,7) and (0,2) resolve to (0,2).
                if (entry.Container >= 0 && (container < 0 || entry.Container < container
                    || (entry.Container == container && entry.Slot < slot)))
                {
                    container = entry.Container;
                    slot = entry.Slot;
                }
            }
            return container >= 0;
        }

        // Returns the new lock state, or false if the cell is unknown or it is a Gear cell.
        public bool ToggleItemLock(int container, int slot)
        {
            GameStruct.InventorySlotProperty entry = FindLayoutEntry(container, slot);
            if (entry == null || entry.Kind != (int)GameStruct.InventoryItemKind.ITEM)
            {
                return false;
            }
            // Steps run in order: flip the flag, mark the layout changed, tell the Cube popup
            // about the new state, then raise the inventory event.
            entry.Locked = !entry.Locked;
            markLayoutChanged();
            CubePopup.OnItemCellLockChanged((GameStruct.ItemType)entry.ItemType, entry.ItemId,
                container, slot, entry.Locked);
            // While BatchInventoryOps is set, the per-call inventory event is suppressed.
            if (!BatchInventoryOps)
            {
                RaiseInventoryChanged();
            }
            return entry.Locked;
        }

        // The gear counterpart of ToggleItemLock: flips the stored lock at once and, online, asks the
        // server for the same flip (/gear/lock). Returns the new lock state, or false for unknown gear.
        public bool ToggleGearLock(long instanceId)
        {
            GameStruct.GearInstanceProperty gear = Storage != null ? Storage.GetGearInstance(instanceId) : null;
            if (gear == null)
            {
                return false;
            }
            // The lock is flipped locally and EQUIPMENT is marked dirty before any online request
            // is submitted, so local state changes whether or not the game is online.
            gear.Locked = !gear.Locked;
            Storage.SetDataChanged(GameStruct.PropertySyncType.EQUIPMENT);
            if (OnlineMode.Enabled)
            {
                submitOnlineAction((rid, cb) => ApiClient.Instance.GearLock(instanceId, rid, cb), "GearLock");
            }
            if (!BatchInventoryOps)
            {
                RaiseInventoryChanged();
            }
            return gear.Locked;
        }

        // Removes one unit from a specific item container.
        public bool RemoveOneItemUnit(GameStruct.ItemType type, int id, int container)
        {
            // Delegates to RemoveOneItemCell, so it shares its smallest-stack-first choice and its
            // rule of skipping locked cells.
            return RemoveOneItemCell(type, id, container);
        }

        // Target container for consuming an item cost: the backpack when it holds at least one
        // unlocked unit, otherwise (cost flows that may draw from the warehouse) the first
        // warehouse container holding one.
        public int PickMaterialConsumeContainer(GameStruct.ItemType type, int id, bool includeWarehouse)
        {
            // The backpack wins whenever it holds at least one unlocked unit, even if a warehouse
            // holds more.
            if (GetUsableItemContainerCount(type, id, 0) > 0)
            {
                return 0;
            }
            // When includeWarehouse is false and the backpack has no unlocked unit, the result is
            // -1.
            if (includeWarehouse)
            {
                List<GameStruct.InventorySlotProperty> layout = Storage != null ? Storage.GetInventoryLayout() : null;
                int best = -1;
                if (layout != null)
                {
                    for (int i = 0; i < layout.Count; ++i)
                    {
                        GameStruct.InventorySlotProperty entry = layout[i];
                        if (entry.Kind != (int)GameStruct.InventoryItemKind.ITEM || entry.Locked || entry.ItemType != (int)type
                            || entry.ItemId != id || entry.Container < 1)
                        {
                            continue;
                        }
                        // Keeps the lowest-numbered warehouse container holding an unlocked
                        // matching cell. The result stays -1 if there is none.
                        if (best < 0 || entry.Container < best)
                        {
                            best = entry.Container;
                        }
                    }
                }
                return best;
            }
            return -1;
        }

        // Removes one unit from an item cell: the smallest-holding unlocked stack of the given
        // container goes first. A cell still holding 2+ units just decrements in place.
        public bool RemoveOneItemCell(GameStruct.ItemType type, int id, int container)
        {
            List<GameStruct.InventorySlotProperty> layout = Storage != null ? Storage.GetInventoryLayout() : null;
            if (layout == null)
            {
                return false;
            }
            // Chooses the unlocked matching cell with the fewest units, and ties keep the earliest
            // cell because the comparison is strict. With stacks of 5, 2 and 2, the first 2-stack
            // drops to 1.
            int bestIndex = -1;
            long bestCount = long.MaxValue;
            for (int i = 0; i < layout.Count; ++i)
            {
                GameStruct.InventorySlotProperty entry = layout[i];
                if (entry.Kind != (int)GameStruct.InventoryItemKind.ITEM || entry.Locked || entry.ItemType != (int)type
                    || entry.ItemId != id || entry.Container != container)
                {
                    continue;
                }
                long count = ItemCellUnits(entry);
                if (count < bestCount)
                {
                    bestIndex = i;
                    bestCount = count;
                }
            }
            if (bestIndex < 0)
            {
                return false;
            }
            if (bestCount <= 1L)
            {
                // The last unit removes the entry from the layout list itself rather than leaving
                // a zero-count cell.
                layout.RemoveAt(bestIndex);
            }
            else
            {
                layout[bestIndex].Count = bestCount - 1L;
            }
            markLayoutChanged();
            return true;
        }

        // Removes one unit from the EXACT item cell addressed by (container, slot). A cell still
        // holding 2+ units decrements in place; the last unit removes the cell itself
        // (no compaction, so the remaining cell addresses do not shift).
        public bool RemoveOneItemCellAt(GameStruct.ItemType type, int id, int container, int slot)
        {
            GameStruct.InventorySlotProperty entry = FindLayoutEntry(container, slot);
            // Fails for a missing, gear, locked or mismatched cell, and nothing is changed in
            // those cases.
            if (entry == null || entry.Kind != (int)GameStruct.InventoryItemKind.ITEM || entry.Locked
                || entry.ItemType != (int)type || entry.ItemId != id)
            {
                return false;
            }
            long count = ItemCellUnits(entry);
            if (count <= 1L)
            {
                // Removes this exact entry by reference from the live layout list.
                Storage.GetInventoryLayout().Remove(entry);
            }
            else
            {
                entry.Count = count - 1L;
            }
            markLayoutChanged();
            return true;
        }

        // ---------------------------------------------------------------
        // Gear-instance location / capability / enhancement queries
        // ---------------------------------------------------------------

        public int GetGearContainer(long instanceId)
        {
            // Reads Storage.InventoryLayout directly instead of GetInventoryLayout. It returns 0
            // both when the gear is in the backpack and when it is not found.
            List<GameStruct.InventorySlotProperty> layout = Storage != null ? Storage.InventoryLayout : null;
            if (layout != null)
            {
                for (int i = 0; i < layout.Count; ++i)
                {
                    if (layout[i].Kind == (int)GameStruct.InventoryItemKind.GEAR
                        && layout[i].GearInstanceId == instanceId)
                    {
                        return layout[i].Container;
                    }
                }
            }
            return 0;
        }

        public bool GearCanAwaken(long instanceId)
        {
            // Needs grade index 2 or higher. The grade profile is looked up by slot type, creature
            // type and the 1-based grade (gradeIndex + 1). The result is true while the awaken
            // count is below the profile's AwakenCount.
            GearInstanceProperty inst = Storage.GetGearInstance(instanceId);
            if (inst == null) return false;
            GearItemData data = commonData.GetGearData(inst.GearId);
            if (data == null) return false;
            int gradeIndex = GearDomainRules.InstanceGradeIndex(inst);
            if (gradeIndex < 2) return false; // Rare or higher required
            GearGradeProfileData profile = commonData.GetGearGradeProfile(data.SlotType, data.CreatureType, gradeIndex + 1);
            if (profile == null) return false;
            int count = inst.Awakens != null ? inst.Awakens.Count : 0;
            return count < profile.AwakenCount;
        }

        public bool GearCanGem(long instanceId)
        {
            // Same pattern as GearCanAwaken, with grade index 5 or higher required and sockets
            // counted against SocketCount.
            GearInstanceProperty inst = Storage.GetGearInstance(instanceId);
            if (inst == null) return false;
            GearItemData data = commonData.GetGearData(inst.GearId);
            if (data == null) return false;
            int gradeIndex = GearDomainRules.InstanceGradeIndex(inst);
            if (gradeIndex < 5) return false; // Unique or higher required
            GearGradeProfileData profile = commonData.GetGearGradeProfile(data.SlotType, data.CreatureType, gradeIndex + 1);
            if (profile == null) return false;
            int count = inst.Sockets != null ? inst.Sockets.Count : 0;
            return count < profile.SocketCount;
        }

        public bool GearCanEnchant(long instanceId)
        {
            // Locked gear is rejected here. Only a positive EnchantCount is checked, not whether
            // free slots remain; GetEnchantSlotAction decides that.
            GearInstanceProperty inst = Storage.GetGearInstance(instanceId);
            if (inst == null || inst.Locked) return false;
            GearItemData data = commonData.GetGearData(inst.GearId);
            if (data == null) return false;
            int gradeIndex = GearDomainRules.InstanceGradeIndex(inst);
            if (gradeIndex < 3) return false; // Epic or higher required
            GearGradeProfileData profile = commonData.GetGearGradeProfile(data.SlotType, data.CreatureType, gradeIndex + 1);
            if (profile == null) return false;
            return profile.EnchantCount > 0;
        }

        public EnchantSlotAction GetEnchantSlotAction(long instanceId, int scrollId)
        {
            // The checks run in order (usable scroll, gear present and unlocked, gear data, grade
            // index 3 or higher, positive EnchantCount), and any failure gives Blocked.
            if (!CommonData.IsUsableEnchantScroll(scrollId))
            {
                return EnchantSlotAction.Blocked;
            }
            GearInstanceProperty inst = Storage.GetGearInstance(instanceId);
            if (inst == null || inst.Locked)
            {
                return EnchantSlotAction.Blocked;
            }
            GearItemData data = commonData.GetGearData(inst.GearId);
            if (data == null)
            {
                return EnchantSlotAction.Blocked;
            }
            int gradeIndex = GearDomainRules.InstanceGradeIndex(inst);
            if (gradeIndex < 3)
            {
                return EnchantSlotAction.Blocked;
            }
            GearGradeProfileData profile = commonData.GetGearGradeProfile(data.SlotType, data.CreatureType, gradeIndex + 1);
            if (profile == null || profile.EnchantCount <= 0)
            {
                return EnchantSlotAction.Blocked;
            }
            // A same-kind seal slot is a merge target no matter how many slots the grade has.
            string targetKind = CommonData.GetScrollKind(scrollId);
            // filledSlots counts every enchant entry, including entries whose affix lookup fails.
            int filledSlots = inst.Enchants != null ? inst.Enchants.Count : 0;
            if (inst.Enchants != null)
            {
                for (int i = 0; i < inst.Enchants.Count; ++i)
                {
                    EnchantAffixData affix = commonData.GetEnchantAffixForEntry(inst.Enchants[i]);
                    if (affix != null && affix.Kind == targetKind)
                    {
                        return EnchantSlotAction.OccupiedSameKind;
                    }
                }
            }
            // Only when no same-kind slot exists does capacity matter. For example, with two slots
            // filled by kinds A and B, a kind-A scroll gives OccupiedSameKind while a kind-C
            // scroll gives FullDifferentKind.
            return filledSlots < profile.EnchantCount ? EnchantSlotAction.Add : EnchantSlotAction.FullDifferentKind;
        }

        public bool GearHasEnhancement(long instanceId)
        {
            GearInstanceProperty inst = Storage.GetGearInstance(instanceId);
            if (inst == null) return false;
            // True when any of the three layer lists holds at least one entry; null lists count as
            // empty.
            if ((inst.Awakens != null && inst.Awakens.Count > 0)
             || (inst.Sockets != null && inst.Sockets.Count > 0)
             || (inst.Enchants != null && inst.Enchants.Count > 0))
                return true;
            return false;
        }

        public int GetGearGradeIndexOf(long instanceId)
        {
            GearInstanceProperty inst = Storage.GetGearInstance(instanceId);
            if (inst == null) return 0;
            // A missing gear instance or a negative grade index both yield 0.
            return Math.Max(0, GearDomainRules.InstanceGradeIndex(inst));
        }

        // Removes one socket / awaken / enchant entry from a gear instance for a gold cost.
        public bool ExtractGearLayer(long instanceId, GearLayer layer, int index)
        {
            // The act-boss check runs first and applies to both online and offline modes.
            if (RejectActBossChange(instanceId))
            {
                return false;
            }
            if (OnlineMode.Enabled)
            {
                // Online, only a positive cost is checked locally. The gear's layers are left
                // untouched and the call returns true once the request is submitted, with the
                // achievement hook passed as the success callback.
                long expectedCostGold = GetExtractCost(instanceId);
                if (expectedCostGold <= 0L)
                {
                    return false;
                }
                submitOnlineAction(
                    (rid, cb) => ApiClient.Instance.CubeExtract(instanceId, (int)layer, index, expectedCostGold, rid, cb),
                    "Extract",
                    jo => SteamAchievements.OnExtracted(),
                    false, null);
                return true;
            }

            GearInstanceProperty inst = Storage.GetGearInstance(instanceId);
            if (inst == null || inst.Locked)
            {
                return false;
            }
            // Offline, the index must fall within the chosen layer's list. A layer value that none
            // of the cases handle leaves validIndex false.
            bool validIndex = false;
            switch (layer)
            {
                case GearLayer.SOCKET:
                    validIndex = inst.Sockets != null && index >= 0 && index < inst.Sockets.Count;
                    break;
                case GearLayer.AWAKEN:
                    validIndex = inst.Awakens != null && index >= 0 && index < inst.Awakens.Count;
                    break;
                case GearLayer.ENCHANT:
                    validIndex = inst.Enchants != null && index >= 0 && index < inst.Enchants.Count;
                    break;
            }
            if (!validIndex)
            {
                return false;
            }
            // Gold is spent only after the gear and index pass validation, so a rejected request
            // costs nothing, and a non-positive cost is refused.
            long cost = GetExtractCost(instanceId);
            if (cost <= 0L || !TrySpendGold(cost))
            {
                return false;
            }
            switch (layer)
            {
                case GearLayer.SOCKET:
                    inst.Sockets.RemoveAt(index);
                    break;
                case GearLayer.AWAKEN:
                    inst.Awakens.RemoveAt(index);
                    break;
                case GearLayer.ENCHANT:
                    inst.Enchants.RemoveAt(index);
                    break;
            }
            // Grants Mage Tower XP equal to the cube XP of the gear's grade, with the rune bonus
            // applied by AddMageTowerExp.
            AddMageTowerExp(GetCubeExpForGrade(GetGearGradeIndexOf(instanceId)));
            Storage.SetDataChanged(PropertySyncType.GEAR_INSTANCE);
            EquipmentChangedEvent?.Invoke(GameStruct.EquipmentType.GEAR);
            InventoryChangedEvent?.Invoke();
            // The log entry is written only when the DataText singleton exists; the extraction
            // itself has already happened.
            if (null != SingletonObject<DataText>.Instance)
            {
                GameLog.Add(GameLogCategory.CubeExtract,
                    SingletonObject<DataText>.Instance.GetTextValue("TEXT_LOG_CUBE_EXTRACT",
                        new object[] { SingletonObject<DataGame>.Instance.GetGearDisplayName(inst) }),
                    GetGearGradeIndexOf(instanceId));
            }
            SteamAchievements.OnExtracted();
            return true;
        }

        public void ChangeAssist(GameStruct.CreatureType type, int dataId, bool changedEvent = true)
        {
            // Storage is updated in every case; changedEvent set to false only suppresses the
            // AssistChangedEvent notification.
            Storage.ChangeAssistEquipped(type, dataId);
            if(changedEvent)
            {
                AssistChangedEvent?.Invoke(type);
            }
            
        }

        #region _QUEST_

        public void StartTutorial(GameStruct.AchievementDataId id)
        {
            // Only raises the event; no storage state changes here.
            TutorialCompletedEvent?.Invoke(id);
        }

        public bool GetTutorialQuestReward()
        {
            // Find the first finished-but-unclaimed tutorial quest (701..768).
            for(GameStruct.AchievementDataId id = GameStruct.AchievementDataId.TEST_ALAN_QUEST_TUTORIAL_FIRST; id <= GameStruct.AchievementDataId.TEST_ALAN_QUEST_TUTORIAL_LAST; ++id)
            {
                GameStruct.AchievementData data = commonData.GetAchievementData((int)id, 0);
                AchievementProperty achie = Storage.GetAchievement((int)id);
                if(null != achie && 1 == achie.Finished)
                {
                    GiveAchievementReward(data.Id, 1);

                    if(GameStruct.AchievementDataId.TEST_ALAN_QUEST_TUTORIAL_LAST - 1 == id)// 마지막 퀘 완료 시 다음 사냥터로 별도 전송
                    {
                        DoQuest((int)GameStruct.AchievementDataId.TEST_ALAN_QUEST_TUTORIAL_LAST, 1); // 튜토 완료 퀘 데이터
                        TutorialAllClearEvent?.Invoke();// 퀘스트패널 quest탭 열기
                    }
                    else
                    {
                        // For any other tutorial quest, listeners are pointed at the next id in
                        // sequence.
                        TutorialCompletedEvent?.Invoke(id + 1);
                    }
                    return true;
                }
            }
            return false;
        }

        public bool IsTutorialQuestFinished()
        {
            return true;
        }

        public void GiveAllAchievementReward(GameStruct.AchievementType type)
        {
            // 보상 체크
            Dictionary< int, Dictionary<int, GameStruct.AchievementData> > achievementDatas = SingletonObject<DataGame>.Instance.CommonData.GetAchievementDatas();
            long diamond = 0;
            DateTime now = SingletonObject<DataServer>.Instance.GetServerTime();
            List<GameStruct.RewardData> rewards = new List<GameStruct.RewardData>();
            List<GameStruct.AchievementAllReqPacket.AchievementInfo> achievements = new List<GameStruct.AchievementAllReqPacket.AchievementInfo>();

            // 업적 id 순회
            foreach (Dictionary<int, GameStruct.AchievementData> idInfo in achievementDatas.Values)
            {
                GameStruct.AchievementData fisrt = idInfo.Values.First();
                // A whole group is included or skipped based only on its first entry's Type.
                if (fisrt.Type != type )
                {
                    // 업적 들이 정렬되어 있다 가정한 협약 사항.. 
                    continue;
                }
                
                // The loop keeps claiming while Storage reports Finished as 1 for the group's
                // first id, so several completed stages or repeats can be claimed in one call. It
                // stops at the first unfinished state or at missing or invalid data.
                while (true)
                {
                    AchievementProperty achievementProp = Storage.GetAchievement(fisrt.Id);
                    if (null == achievementProp || 1 != achievementProp.Finished)
                    {
                        break;
                    }

                    GameStruct.AchievementData data = commonData.GetAchievementData(achievementProp.Id, achievementProp.SubId);
                    if (null == data)
                    {
                        UnityEngine.Debug.LogError($"[Achievement] Missing data id={achievementProp.Id}, subId={achievementProp.SubId}; stopping reward traversal.");
                        break;
                    }

                    int currentSubId = achievementProp.SubId;
                    // Staged achievements (SubId above 0) advance to the next SubId when it
                    // exists. The new stage is marked REWARDED if the recorded RepeatCount already
                    // meets its requirement, and NONE otherwise. When no next stage exists, the
                    // achievement is marked ALL_REWARDED.
                    if (0 < achievementProp.SubId)
                    {
                        // 새로운 단계, tutorial 에 사용
                        GameStruct.AchievementData nextData = commonData.GetAchievementData(achievementProp.Id, achievementProp.SubId + 1);
                        if (null != nextData)
                        {
                            achievementProp.SubId = nextData.SubId;
                            Storage.UpdateAchievementSubId(achievementProp.Id, achievementProp.SubId);
                            if (nextData.RepeatCount <= achievementProp.RepeatCount)  
                            {
                                Storage.UpdateAchievementReward(achievementProp.Id, (byte)Property.FinishFlag.REWARDED, now);
                            }
                            else
                            {
                                Storage.UpdateAchievementReward(achievementProp.Id, (byte)Property.FinishFlag.NONE, now);
                            }
                        }
                        else
                        {
                            Storage.UpdateAchievementReward(achievementProp.Id, (byte)Property.FinishFlag.ALL_REWARDED, now);
                        }
                    }
                    else if (GameStruct.AchievementType.REPEAT == fisrt.Type)
                    {
                        // A non-positive requirement would never use up any progress, so the
                        // traversal is stopped instead of looping.
                        if (data.RepeatCount <= 0) { UnityEngine.Debug.LogError($"[Achievement] Non-positive RepeatCount in data id={achievementProp.Id}, subId={achievementProp.SubId}; stopping reward traversal."); break; }
                        // 반복될 반복 업적은 key 값이 같도록 가짐.
                        // 달성 조건 초과 보상 처리.
                        Storage.UpdateAchievementRepeatCount(achievementProp.Id, achievementProp.RepeatCount - data.RepeatCount);

                        achievementProp = Storage.GetAchievement(data.Id);
                        if (data.RepeatCount <= achievementProp.RepeatCount)  // 재차 완료하는 단계 체크 로직
                        {
                            Storage.UpdateAchievementReward(achievementProp.Id, (byte)Property.FinishFlag.REWARDED, now);
                        }
                        else
                        {
                            Storage.UpdateAchievementReward(achievementProp.Id, (byte)Property.FinishFlag.NONE, now);
                        }
                    }
                    else
                    {
                        // Achievements that are neither staged nor repeatable are closed as
                        // ALL_REWARDED after a single claim.
                        Storage.UpdateAchievementReward(achievementProp.Id, (byte)Property.FinishFlag.ALL_REWARDED, now);
                    }

                    // Rewards sharing an item type and data id are summed into one entry in the
                    // rewards list, so each item is granted and shown once.
                    if (GameStruct.ItemType.NONE != data.Reward.ItemType)
                    {
                        bool findFlag = false;
                        foreach (var item in rewards)
                        {
                            if (item.ItemType == data.Reward.ItemType && item.DataId == data.Reward.DataId)
                            {
                                item.Value += data.Reward.Value;
                                findFlag = true;
                                break;
                            }
                        }

                        if (false == findFlag)
                        {
                            GameStruct.RewardData reward = new GameStruct.RewardData();
                            reward.ItemType = data.Reward.ItemType;
                            reward.DataId = data.Reward.DataId;
                            reward.Value = data.Reward.Value;
                            rewards.Add(reward);
                        }
                    }

                    if (GameStruct.ItemType.DIAMOND == data.Reward.ItemType)
                    {
                        // Diamonds are both added to the merged reward list and itemised per
                        // claim, so the server request lists every individual diamond claim.
                        diamond += (long)data.Reward.Value;

                        GameStruct.AchievementAllReqPacket.AchievementInfo info = new GameStruct.AchievementAllReqPacket.AchievementInfo();
                        info.Id = data.Id;
                        info.SubId = currentSubId;   // 밖에서 achievementProp.SubId 를 진행시키므로, 루프 진입 시점 값을 캡처해둔다.
                        info.Value = data.Reward.Value;

                        achievements.Add(info);
                    }
                }
            }

            if (0 < rewards.Count)
            {
                // Every merged reward is granted before any notification is shown.
                foreach (var reward in rewards)
                {
                    GiveReward(reward);
                    // 성단 열쇠 같은 핵심 퀘스트 보상은 로그서버 ItemLog 에 GA(task_key=ACR)로
                    // 기록해야 어드민 .goodslog 조회에 남는다.
                    if (GameStruct.ItemType.KEY_RESOURCE == reward.ItemType)
                    {
                        SingletonObject<ClientLogging>.Instance.Send(
                            string.Format("AG, ACR, dataId:{0}, val:{1}, cur:{2}, type:{3}",
                                reward.DataId, reward.Value, GetItemCount(reward.DataId), type),
                            0, 0, 0, 0, 0, 0);
                    }
                }

                // Single entry → dedicated overlay; mixed/multi entries → batch popup.
                if (1 == rewards.Count)
                {
                    ShowItemAcquisitionNotification(rewards[0], 0.65f);
                }
                else
                {
                    ItemAcquisitionEvent?.Invoke(rewards);
                }
            }

            // All six achievement badge categories are refreshed, whichever type was just claimed.
            SingletonObject<ContentsNotification>.Instance.UpdateNotification(NotificationType.ACHIEVEMENT_DAILY_COMPLETED);
            SingletonObject<ContentsNotification>.Instance.UpdateNotification(NotificationType.ACHIEVEMENT_REPEAT_COMPLETED);
            SingletonObject<ContentsNotification>.Instance.UpdateNotification(NotificationType.ACHIEVEMENT_PERMANENT_COMPLETED);
            SingletonObject<ContentsNotification>.Instance.UpdateNotification(NotificationType.ACHIEVEMENT_PASS_COMPLETED);
            SingletonObject<ContentsNotification>.Instance.UpdateNotification(NotificationType.ACHIEVEMENT_EVENT_PASS_COMPLETED);
            SingletonObject<ContentsNotification>.Instance.UpdateNotification(NotificationType.ACHIEVEMENT_EVENT_COMPLETED);

            // The log line and server request go out only when diamonds were claimed; claims with
            // other reward types send no packet here.
            if (0 < diamond)
            {
                SingletonObject<ClientLogging>.Instance.Send($"AD, ACR, val:{diamond}, cur:{UserProperty.Diamond}, type:{type}", 0, 0, 0, 0, 0, 0);
                SendPacket.Server.AchievementAllReq(achievements);
            }
        }
        #endregion QUEST
    }
}
