using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using GameStruct;

namespace TordeTec
{
    /// <summary>
    /// The automation DLC's planner: which bag gear and item stacks a sweep stashes into the
    /// warehouse, which gear it synthesizes (sets of nine) and which it sells. Planning reads
    /// only its inputs; AutomationMode revalidates every step against live state.
    ///
    /// Stash categories (index into AutomationConfigProperty.StashMap, label
    /// TEXT_AUTOMATION_CAT_n): 0 weapon, 1 sub weapon, 2 armor (helmet, gloves, armor, pants,
    /// belt, shoes), 3 accessory (ring, necklace, earring, bracelet), 4 gems (CryotearCrystal),
    /// 5 scrolls (ThousandTricksScroll), 6 awakening materials, 7 groceries (NormalItem),
    /// 8 gear of any other slot, 9 any other item.
    /// </summary>
    public static class AutomationRules
    {
        public const int CATEGORY_COUNT = 10;
        public const int SYNTH_SET_SIZE = 9;
        /// <summary>Grade indexes 0 to 6 can be synthesized; 7 is the top grade.</summary>
        public const int MAX_SYNTH_GRADE = 6;
        public const int BAND_COUNT = 8;
        public const int STACK_SIZE = 5;

        public class GearInput
        {
            public long InstanceId;
            public string SlotType;
            public int GradeIndex;
            public int Level;
            public bool Locked;
            public bool Equipped;
            /// <summary>Socketed, awakened or enchanted: never synthesized or sold.</summary>
            public bool Enhanced;
        }

        public class StackInput
        {
            public int ItemType;
            public int ItemId;
            /// <summary>Movable (unlocked) count in the bag.</summary>
            public long Count;
        }

        public class StashGearMove
        {
            public long InstanceId;
            public int Tab;
        }

        public class StashStackMove
        {
            public int ItemType;
            public int ItemId;
            public long Count;
            public int Tab;
        }

        public class SynthGroup
        {
            public long[] InstanceIds;
            public int BandIndex;
            public int GradeIndex;
        }

        public class SweepPlan
        {
            public List<StashGearMove> StashGears = new List<StashGearMove>();
            public List<StashStackMove> StashStacks = new List<StashStackMove>();
            public List<SynthGroup> SynthGroups = new List<SynthGroup>();
            public List<long> SellIds = new List<long>();
            /// <summary>Synthesis candidates that do not yet make a full set of nine.</summary>
            public int WaitingSynthCount;
            /// <summary>Categories whose warehouse tab ran out of room.</summary>
            public bool[] HaltedCategories = new bool[CATEGORY_COUNT];
            /// <summary>Gear pieces or item units a halted category could not stash.</summary>
            public long[] LeftBehindByCategory = new long[CATEGORY_COUNT];
        }

        /// <summary>A configuration that would do nothing: no synthesis, no sale and no stash tab.</summary>
        public static bool IsDefaultConfig(AutomationConfigProperty cfg)
        {
            if (cfg == null)
                return true;
            if (cfg.SynthEnabled || cfg.SellEnabled)
                return false;
            if (cfg.StashMap != null)
            {
                foreach (int tab in cfg.StashMap)
                {
                    if (tab > 0)
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The hash the server stores when the player confirms a configuration: SHA-256 (lowercase
        /// hex) of the UTF-8 text
        /// "automation-config-v1|synth=E,MIN,MAX|sell=E,MAX,ENH|stashGearMin=G|stash=T0,...,T9"
        /// with E/ENH as 1 or 0 and exactly ten stash entries (missing ones are 0).
        /// </summary>
        public static string ComputeConfigHash(AutomationConfigProperty cfg)
        {
            if (cfg == null)
                return null;
            CultureInfo inv = CultureInfo.InvariantCulture;
            var sb = new StringBuilder("automation-config-v1");
            sb.Append("|synth=").Append(cfg.SynthEnabled ? "1" : "0")
                .Append(',').Append(cfg.SynthMinGrade.ToString(inv))
                .Append(',').Append(cfg.SynthMaxGrade.ToString(inv));
            sb.Append("|sell=").Append(cfg.SellEnabled ? "1" : "0")
                .Append(',').Append(cfg.SellMaxGrade.ToString(inv))
                .Append(',').Append(cfg.SellEnhanced ? "1" : "0");
            sb.Append("|stashGearMin=").Append(cfg.StashGearMinGrade.ToString(inv));
            sb.Append("|stash=");
            for (int i = 0; i < CATEGORY_COUNT; i++)
            {
                if (i > 0)
                    sb.Append(',');
                int tab = cfg.StashMap != null && i < cfg.StashMap.Length ? cfg.StashMap[i] : 0;
                sb.Append(tab.ToString(inv));
            }
            byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString()));
            return Convert.ToHexString(hash).ToLowerInvariant();
        }

        public static int GearCategory(string slotType)
        {
            switch (slotType)
            {
                case "WEAPON": return 0;
                case "SUB_WEAPON": return 1;
                case "HELMET": case "GLOVES": case "ARMOR": case "PANTS": case "BELT": case "SHOES": return 2;
                case "RING": case "NECKLACE": case "EARRING": case "BRACELET": return 3;
                default: return 8;
            }
        }

        public static int StackCategory(int itemType)
        {
            switch ((ItemType)itemType)
            {
                case ItemType.CryotearCrystal: return 4;
                case ItemType.ThousandTricksScroll: return 5;
                case ItemType.AwakenMaterial: return 6;
                case ItemType.NormalItem: return 7;
                default: return 9;
            }
        }

        /// <summary>
        /// Plans one sweep.
        /// 1) Stash: gear of grade StashGearMinGrade or higher (best grade first) and item stacks
        ///    go to their category's tab while it has free slots (freeSlots[tab], tabs 1 to
        ///    warehousePageCount; a slot holds one gear or a stack of up to five). Locked and
        ///    equipped gear stays. A tab that runs out halts the category: the rest is left
        ///    behind and counted. Gaps of locked warehouse stacks (lockedPartials) are never room.
        /// 2) Synthesis: unlocked, unequipped, unenhanced gear inside the synthesis grade window
        ///    (at most grade 6), grouped nine at a time by grade within one valid level band the
        ///    blacksmith has unlocked; pieces that also fit the next band are used last.
        /// 3) Sale: the same kind of gear at or below SellMaxGrade, with a level the sale cap
        ///    allows, once selling is unlocked; synthesis candidates are never sold.
        /// </summary>
        public static SweepPlan PlanSweep(List<GearInput> gears, List<StackInput> stacks, AutomationConfigProperty cfg,
            int warehousePageCount, int[] freeSlots, int blacksmithLevel,
            Dictionary<(int container, int itemType, int itemId), long> lockedPartials, int saleLevelCap)
        {
            var plan = new SweepPlan();
            if (cfg == null)
                return plan;

            int[] room = new int[Math.Max(0, warehousePageCount) + 1];
            for (int tab = 1; tab < room.Length; tab++)
                room[tab] = freeSlots != null && tab < freeSlots.Length ? Math.Max(0, freeSlots[tab]) : 0;

            var kept = new HashSet<long>();
            planGearStash(plan, gears, cfg, room, kept);
            planStackStash(plan, stacks, cfg, room);

            var synthCandidates = new List<GearInput>();
            var sellCandidates = new List<GearInput>();
            if (gears != null)
            {
                bool sellUnlocked = CubeBandRules.IsSellUnlocked(blacksmithLevel);
                foreach (GearInput g in gears)
                {
                    if (g == null || kept.Contains(g.InstanceId) || g.Locked || g.Equipped || g.Enhanced)
                        continue;
                    if (cfg.SynthEnabled && g.GradeIndex >= cfg.SynthMinGrade && g.GradeIndex <= cfg.SynthMaxGrade
                        && g.GradeIndex >= 0 && g.GradeIndex <= MAX_SYNTH_GRADE)
                    {
                        synthCandidates.Add(g);
                    }
                    else if (cfg.SellEnabled && sellUnlocked && g.GradeIndex >= 0 && g.GradeIndex <= cfg.SellMaxGrade
                        && g.Level <= saleLevelCap)
                    {
                        sellCandidates.Add(g);
                    }
                }
            }

            planSynthesis(plan, synthCandidates, blacksmithLevel);
            foreach (GearInput g in sellCandidates)
                plan.SellIds.Add(g.InstanceId);
            return plan;
        }

        static int StashTab(AutomationConfigProperty cfg, int category, int[] room)
        {
            if (cfg.StashMap == null || category < 0 || category >= cfg.StashMap.Length)
                return 0;
            int tab = cfg.StashMap[category];
            return tab >= 1 && tab < room.Length ? tab : 0;
        }

        static void planGearStash(SweepPlan plan, List<GearInput> gears, AutomationConfigProperty cfg, int[] room, HashSet<long> kept)
        {
            if (gears == null)
                return;
            var ordered = new List<GearInput>();
            foreach (GearInput g in gears)
            {
                if (g != null && !g.Locked && !g.Equipped && g.GradeIndex >= cfg.StashGearMinGrade)
                    ordered.Add(g);
            }
            // Best grade first, then highest level, so a short tab keeps the most valuable pieces.
            ordered.Sort((a, b) => a.GradeIndex != b.GradeIndex ? b.GradeIndex.CompareTo(a.GradeIndex) : b.Level.CompareTo(a.Level));

            foreach (GearInput g in ordered)
            {
                int cat = GearCategory(g.SlotType);
                int tab = StashTab(cfg, cat, room);
                if (tab == 0)
                    continue;
                // Gear meant for the warehouse is kept out of synthesis and sale even when it
                // cannot be moved this time.
                kept.Add(g.InstanceId);
                if (plan.HaltedCategories[cat] || room[tab] <= 0)
                {
                    plan.HaltedCategories[cat] = true;
                    plan.LeftBehindByCategory[cat]++;
                    continue;
                }
                room[tab]--;
                plan.StashGears.Add(new StashGearMove { InstanceId = g.InstanceId, Tab = tab });
            }
        }

        static void planStackStash(SweepPlan plan, List<StackInput> stacks, AutomationConfigProperty cfg, int[] room)
        {
            if (stacks == null)
                return;
            foreach (StackInput s in stacks)
            {
                if (s == null || s.Count <= 0)
                    continue;
                int cat = StackCategory(s.ItemType);
                int tab = StashTab(cfg, cat, room);
                if (tab == 0)
                    continue;
                if (plan.HaltedCategories[cat])
                {
                    plan.LeftBehindByCategory[cat] += s.Count;
                    continue;
                }
                long slotsNeeded = (s.Count + STACK_SIZE - 1) / STACK_SIZE;
                long slotsUsed = Math.Min(slotsNeeded, room[tab]);
                long moved = Math.Min(s.Count, slotsUsed * STACK_SIZE);
                room[tab] -= (int)slotsUsed;
                if (moved > 0)
                    plan.StashStacks.Add(new StashStackMove { ItemType = s.ItemType, ItemId = s.ItemId, Count = moved, Tab = tab });
                if (moved < s.Count)
                {
                    plan.HaltedCategories[cat] = true;
                    plan.LeftBehindByCategory[cat] += s.Count - moved;
                }
            }
        }

        static bool BandOpen(int band, int blacksmithLevel)
        {
            return band >= 0 && band < BAND_COUNT && CubeBandRules.IsValidBand(band) && CubeBandRules.IsUnlocked(band, blacksmithLevel);
        }

        static void planSynthesis(SweepPlan plan, List<GearInput> candidates, int blacksmithLevel)
        {
            var byGrade = new SortedDictionary<int, List<GearInput>>();
            foreach (GearInput g in candidates)
            {
                if (!byGrade.TryGetValue(g.GradeIndex, out List<GearInput> bucket))
                    byGrade[g.GradeIndex] = bucket = new List<GearInput>();
                bucket.Add(g);
            }

            var used = new HashSet<long>();
            // Highest grade first.
            var grades = new List<int>(byGrade.Keys);
            grades.Reverse();
            foreach (int grade in grades)
            {
                List<GearInput> pieces = byGrade[grade];
                for (int band = 0; band < BAND_COUNT; band++)
                {
                    if (!BandOpen(band, blacksmithLevel))
                        continue;
                    int next = band + 1;
                    bool hasNext = BandOpen(next, blacksmithLevel);
                    var pool = new List<GearInput>();
                    foreach (GearInput g in pieces)
                    {
                        if (!used.Contains(g.InstanceId) && CubeBandRules.InBand(band, Math.Max(1, g.Level)))
                            pool.Add(g);
                    }
                    int usable = pool.Count / SYNTH_SET_SIZE * SYNTH_SET_SIZE;
                    if (usable == 0)
                        continue;
                    pool.Sort((a, b) =>
                    {
                        bool aNext = hasNext && CubeBandRules.InBand(next, Math.Max(1, a.Level));
                        bool bNext = hasNext && CubeBandRules.InBand(next, Math.Max(1, b.Level));
                        if (aNext != bNext)
                            return aNext ? 1 : -1;
                        return a.Level.CompareTo(b.Level);
                    });
                    for (int i = 0; i < usable; i += SYNTH_SET_SIZE)
                    {
                        var ids = new long[SYNTH_SET_SIZE];
                        for (int k = 0; k < SYNTH_SET_SIZE; k++)
                        {
                            ids[k] = pool[i + k].InstanceId;
                            used.Add(ids[k]);
                        }
                        plan.SynthGroups.Add(new SynthGroup { InstanceIds = ids, BandIndex = band, GradeIndex = grade });
                    }
                }
            }
            plan.WaitingSynthCount = candidates.Count - used.Count;
        }
    }
}
