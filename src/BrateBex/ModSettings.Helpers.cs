/*
 * Gives the settings class its shared helpers: grade and class labels and colours, owned-gear
 * counts, and the filter checks that decide whether a gear or material stack may be combined or
 * sold, where a per-material rule is checked before the row and column matrices. It also computes
 * expected per-chest yields by walking nested reward boxes, and uses them to choose where to farm
 * a material. Two automated actions run one step per call: an act boss sweep sent through the API
 * client, and a single craft. Most helpers read the DataGame, Player or DataText singletons and
 * fall back to a default result when these are not loaded. The rule setter and the skip helpers
 * call SavePreferences, so their changes are persisted.
 */
using System;
using System.Collections.Generic;
using GameStruct;
using TordeTec;
using UnityEngine;

namespace BrateBex
{
    /// <summary>Names, colours, counts and the rule checks the engines and tabs share.</summary>
    public static partial class ModSettings
    {
        /// <summary>
        /// Tiers 1..8 index this array directly and index 0 is the fallback, so it needs nine
        /// entries that stay in step with GradeTierHex.
        /// </summary>
        private static readonly string[] GradeTierLabels = { "-", "Common", "Uncommon", "Magic", "Rare", "Epic", "Legendary", "Mythic", "Eternal" };
        /// <summary>
        /// Entry 0 is the grey used for any tier outside 1..8.
        /// </summary>
        private static readonly string[] GradeTierHex = { "#AAAAAA", "#626E8B", "#34B153", "#3C88F6", "#FDB83A", "#F1424B", "#734DEE", "#FFC900", "#FFFFFF" };
        /// <summary>
        /// Indexes 1..5 follow the int values of CreatureType, and index 0 is the label for gear
        /// that is not tied to a class.
        /// </summary>
        private static readonly string[] ClassLabels = { "All Classes", "Knight", "Warrior", "Assassin", "Archer", "Mage" };

        // ---- grades ----
        public static string ResolveGradeTierLabel(int tier) { return tier >= 1 && tier <= 8 ? GradeTierLabels[tier] : "T" + tier; }
        /// <summary>
        /// An out-of-range tier, such as 0 or 9, gets the grey of entry 0, while its label falls
        /// back to "T" followed by the number.
        /// </summary>
        public static string ResolveGradeColor(int tier) { return tier >= 1 && tier <= 8 ? GradeTierHex[tier] : GradeTierHex[0]; }
        /// <summary>
        /// Builds a rich-text tag. For example, tier 3 gives
        /// "&lt;color=#3C88F6&gt;Magic&lt;/color&gt;".
        /// </summary>
        public static string ColoredGradeLabel(int tier) { return "<color=" + ResolveGradeColor(tier) + ">" + ResolveGradeTierLabel(tier) + "</color>"; }

        public static Color ResolveGradeUnityColor(int tier)
        {
            // The hex string always comes from GradeTierHex, so it always has the "#RRGGBB" form
            // that the parse below expects.
            string h = ResolveGradeColor(tier);
            // Drops the '#' and parses the six hex digits. For example, "#FDB83A" becomes
            // 0xFDB83A.
            int v = Convert.ToInt32(h.Substring(1), 16);
            // Shifts and masks each byte into the 0..1 range; red 0xFD gives 253/255, about 0.992.
            // The three-argument Color constructor leaves alpha at 1.
            return new Color(((v >> 16) & 0xFF) / 255f, ((v >> 8) & 0xFF) / 255f, (v & 0xFF) / 255f);
        }

        // ---- names ----
        /// <summary>Normal/Hard/Hell/Inferno/Abyss, from AdviceName's table ("D6" outside 1..5).</summary>
        public static string ResolveDifficultyName(int diff)
        {
            // Keeps only the text before the first space of AdviceName's result, so the difficulty
            // word is returned without the rest of the advice text.
            string s = AdviceName(1, diff);
            return s.Substring(0, s.IndexOf(' '));
        }

        /// <summary>A gear template's name, by the same lookup as ResolveGearInstanceName.</summary>
        public static string ResolveGearName(int gearId)
        {
            DataGame dg = SingletonObject<DataGame>.Instance;
            // Wraps the id in a bare instance so that the instance lookup can be reused.
            // CommonData is passed as null while DataGame is not loaded.
            return ResolveGearInstanceName(new GearInstanceProperty { GearId = gearId }, dg != null ? dg.CommonData : null);
        }

        /// <summary>A gear class string ("" = any, "COMMON" = every class, else CreatureType names).</summary>
        public static string ClassLabel(string creatureType)
        {
            if (string.IsNullOrEmpty(creatureType) || creatureType == "COMMON") return ClassLabels[0];
            CreatureType t;
            // The parse ignores case. Only values 1..5 have labels, and any other string, whether
            // it parsed or not, is returned unchanged.
            if (Enum.TryParse(creatureType, true, out t) && (int)t >= 1 && (int)t <= 5) return ClassLabels[(int)t];
            return creatureType;
        }

        /// <summary>Owned copies of a gear (bag and worn) at the grade tier or above.</summary>
        public static int CountOwnedGear(Player player, int gearId, int gradeTier)
        {
            // Returns no copies while the player or its storage is not loaded.
            if (player == null || player.Storage == null) return 0;
            var all = new List<GearInstanceProperty>();
            List<GearInstanceProperty> inv = player.Storage.GetGearInventory();
            if (inv != null) all.AddRange(inv);
            // The worn gear of each class in EquipHeroClasses is added to the bag list before the
            // count.
            foreach (CreatureType c in EquipHeroClasses)
            {
                List<GearInstanceProperty> worn = player.Storage.GetEquippedGears(c);
                if (worn != null) all.AddRange(worn);
            }
            int n = 0;
            // Counts by InstanceId, so an instance returned by both the bag and a worn list, or by
            // two class lists, is counted only once.
            var seen = new HashSet<long>();
            foreach (GearInstanceProperty g in all)
                if (g != null && g.GearId == gearId && g.GradeTier >= gradeTier && seen.Add(g.InstanceId)) n++;
            return n;
        }

        // ---- gear combine / sell filters (rows = GearCategoryNames, columns = grade index 0..7) ----
        private static int GearCategoryRow(GearInstanceProperty g)
        {
            DataGame dg = SingletonObject<DataGame>.Instance;
            string slot = g.SlotType;
            // Falls back to the template's slot when the instance does not carry one.
            if (string.IsNullOrEmpty(slot) && dg != null && dg.CommonData != null)
            {
                GearItemData d = dg.CommonData.GetGearData(g.GearId);
                if (d != null) slot = d.SlotType;
            }
            string group = dg != null && dg.CommonData != null ? dg.CommonData.GetGearStatGroup(slot) : "";
            // When the group is missing or unknown, the result is -1, which MatrixAt treats as not
            // allowed.
            return Array.IndexOf(GearCategoryNames, group);
        }

        /// <summary>
        /// Checks the bounds of each row separately because the rows of the jagged matrix may
        /// differ in length. Any index outside the matrix gives false instead of throwing.
        /// </summary>
        private static bool MatrixAt(bool[][] m, int row, int col) { return row >= 0 && row < m.Length && col >= 0 && col < m[row].Length && m[row][col]; }
        public static bool GearCombineAllowed(GearInstanceProperty g, int gradeIdx) { return g != null && MatrixAt(GearCombineFilter, GearCategoryRow(g), gradeIdx); }
        public static bool GearSellAllowed(GearInstanceProperty g, int gradeIdx) { return g != null && MatrixAt(GearSellFilter, GearCategoryRow(g), gradeIdx); }

        public static bool AnyGearCombineAtGrade(int gradeIdx)
        {
            // Returns true if at least one gear category allows combining in this grade column.
            for (int r = 0; r < GearCombineFilter.Length; r++) if (MatrixAt(GearCombineFilter, r, gradeIdx)) return true;
            return false;
        }

        // ---- material rules (a rule overrides the matrices) ----
        public static MaterialRule GetMaterialRule(ItemType type, int id)
        {
            MaterialRule r;
            // A material without a stored rule reads as None, so the matrices decide for it.
            return MaterialRules.TryGetValue(CubeMatKey(type, id), out r) ? r : MaterialRule.None;
        }

        public static void SetMaterialRule(ItemType type, int id, MaterialRule rule)
        {
            // None is stored by removing the entry, so the dictionary only holds non-default
            // rules. Every call saves the preferences.
            if (rule == MaterialRule.None) MaterialRules.Remove(CubeMatKey(type, id));
            else MaterialRules[CubeMatKey(type, id)] = rule;
            SavePreferences();
        }

        /// <summary>A kept material is never combined, sold or spent by the XP farms.</summary>
        public static bool IsMaterialKept(ItemType type, int id) { return GetMaterialRule(type, id) == MaterialRule.Keep; }

        public static bool MatCombineAllowed(MaterialStackInfo st)
        {
            if (st == null) return false;
            MaterialRule r = GetMaterialRule(st.Type, st.Id);
            // AlwaysSell also blocks combining, so a stack marked for sale is not consumed first.
            if (r == MaterialRule.Keep || r == MaterialRule.NeverCombine || r == MaterialRule.AlwaysSell) return false;
            // The row is the material type's position in MaterialTypes. An unlisted type gives -1,
            // which means not allowed.
            return MatrixAt(MatCombineFilter, Array.IndexOf(MaterialTypes, st.Type), st.CombineGradeIndex);
        }

        public static bool MatSellAllowed(MaterialStackInfo st)
        {
            if (st == null) return false;
            MaterialRule r = GetMaterialRule(st.Type, st.Id);
            // AlwaysSell is checked before the Keep and NeverSell vetoes and before the matrix, so
            // it always wins.
            if (r == MaterialRule.AlwaysSell) return true;
            if (r == MaterialRule.Keep || r == MaterialRule.NeverSell) return false;
            return MatrixAt(MatSellFilter, Array.IndexOf(MaterialTypes, st.Type), st.SellGradeIndex);
        }

        // ---- costumes (collection id 10000 + (class - 1) * 100 + number) ----
        private static int CostumeId(int cls, int no) { return (cls - 1) * 100 + no; }

        public static string ResolveCostumeName(CommonData cd, int cls, int no)
        {
            try
            {
                CreatureData c = cd != null ? cd.GetCreature(CostumeId(cls, no)) : null;
                DataText dt = SingletonObject<DataText>.Instance;
                if (c != null && !string.IsNullOrEmpty(c.NameAlias) && dt != null)
                {
                    string t = dt.GetText(c.NameAlias);
                    // A text equal to the alias key counts as untranslated and leads to the
                    // generic name.
                    if (!string.IsNullOrEmpty(t) && t != c.NameAlias) return t;
                }
            }
            catch { }
            return "Costume #" + no;
        }

        /// <summary>Pieces found (0..6) at the collection's grade tier; rewardClaimed once the collection is registered.</summary>
        public static int GetCostumeProgress(Player player, CommonData cd, int cls, int no, out int gradeTier, out bool rewardClaimed)
        {
            int colId = 10000 + CostumeId(cls, no);
            GearCollectionData col = cd != null ? cd.GetGearCollectionData(colId) : null;
            // Without collection data, the tier is estimated from the number: 1-2 give tier 1, 3-4
            // give tier 2, 5-6 give tier 3.
            gradeTier = col != null ? GearDomainRules.CollectionGradeTier(col.Grade) : (no - 1) / 2 + 1;
            rewardClaimed = player != null && player.Storage != null && player.Storage.GetGearCollection(colId) != null;
            // Without a piece list, the progress is 6 for a registered collection and 0 otherwise.
            if (col == null || col.EquipmentIdList == null || player == null || player.Storage == null) return rewardClaimed ? 6 : 0;
            int n = 0;
            foreach (int gearId in col.EquipmentIdList) if (player.Storage.HasDiscoveredGear(gearId, gradeTier)) n++;
            // The result is capped at 6 even if the list holds more pieces.
            return Math.Min(6, n);
        }

        public static void SkipCurrentCostume()
        {
            // Remembers the active costume in the skip set, and clears the saved selection only if
            // one was set.
            if (_activeCostumeId > 0) _skippedCostumes.Add(_activeCostumeId);
            if (SelectedCostumeNo != 0) { SelectedCostumeNo = 0; SavePreferences(); }
            FarmingStatusText = ModLang.L("Costume skipped. Moving on to the next one.");
        }

        /// <summary>Registers finished costume collections and forgets skipped costumes.</summary>
        public static void ForceCostumesRefresh()
        {
            // Empties the skip set before the refresh, so skipped costumes become candidates
            // again.
            _skippedCostumes.Clear();
            try { Player p = SingletonObject<Player>.Instance; if (p != null && p.Storage != null) p.RefreshCostumeCollections(); }
            catch (Exception e) { Debug.LogWarning("[BrateBex] Costume refresh failed: " + e.Message); }
        }

        public static void SkipCurrentPet()
        {
            // Only one skipped pet is held, unlike the set used for costumes.
            SkippedPetId = _activePetId;
            if (SelectedPetId != 0) { SelectedPetId = 0; SavePreferences(); }
            FarmingStatusText = ModLang.L("Pet skipped. Moving on to the next one.");
        }

        // ---- material farm location (chest tables) ----
        /// <summary>Expected units of one item per opened chest, following nested boxes as GearChancePerBox does.</summary>
        private static double ItemChancePerBox(CommonData cd, int boxId, int difficulty, ItemType type, int id, double weight, int depth)
        {
            // The depth limit of 6 ends the recursion through boxes that contain boxes, and a zero
            // weight contributes nothing.
            if (cd == null || weight <= 0 || depth > 6) return 0.0;
            RandomBoxData rb = cd.GetRandomBoxData(boxId);
            if (rb == null || rb.RandomRewardGroup <= 0) return 0.0;
            List<RandomRewardData> cols;
            try { cols = cd.GetRandomRewardDatas(boxId); } catch { return 0.0; }
            if (cols == null) return 0.0;
            long sum = 0;
            // The Prob values are relative weights, and their sum normalises them below.
            foreach (var c in cols) if (c != null) sum += c.Prob;
            double total = 0.0;
            for (int i = 0; i < cols.Count; i++)
            {
                RandomRewardData col = cols[i];
                if (col == null) continue;
                // For example, Prob values of 30 and 70 give 0.3 and 0.7. When every Prob is zero,
                // the first column gets the whole chance.
                double p = sum > 0 ? col.Prob / (double)sum : (i == 0 ? 1.0 : 0.0);
                if (p <= 0) continue;
                if (col.RewardType == ItemType.BOX)
                {
                    int eff = col.Id;
                    try
                    {
                        // Generic box ids are replaced by the box for this difficulty. If a lookup
                        // throws, the original id is kept.
                        if (cd.IsScrollBoxId(eff)) eff = cd.ScrollBoxIdByDifficulty(difficulty);
                        else if (cd.IsCraftBoxId(eff)) eff = cd.CraftBoxIdByDifficulty(difficulty);
                        else if (cd.IsAwakenBoxId(eff))
                        {
                            if (CommonData.IsActNormalBoxId(boxId)) { if (!cd.IsAwakenActAllowed(difficulty, eff - 50051 + 1)) eff = 60001; }
                            else eff = cd.AwakenBoxIdByDifficultyPool(difficulty);
                        }
                    }
                    catch { }
                    // The expected number of nested boxes multiplies the weight. For example, a
                    // weight of 1, a chance of 0.5 and 2 repeats pass a weight of 1.0 to the
                    // nested box.
                    double reps = ExpectedBoxRepeats(col.ValueMin, col.ValueMax);
                    if (reps > 0) total += ItemChancePerBox(cd, eff, difficulty, type, id, weight * p * reps, depth + 1);
                }
                else if (col.RewardType == type && col.Id == id)
                    total += weight * p;
            }
            // The result is the expected number of units per chest, not a probability, so it can
            // exceed 1.
            return total;
        }

        /// <summary>The best unlocked act and difficulty whose chests roll the material, highest difficulty first.</summary>
        private static MaterialFarmLocation ResolveMaterialFarmLocation(CommonData cd, Player player, ItemType type, int id)
        {
            var loc = new MaterialFarmLocation();
            if (cd == null || player == null || id <= 0) return loc;
            int maxDiff = 1, frontier = 1;
            // If the call throws, the search stays on difficulty 1.
            try { maxDiff = Mathf.Clamp(player.GetMaxUnlockedDifficultyForRules(), 1, 5); } catch { }
            DataGame dg = SingletonObject<DataGame>.Instance;
            if (dg != null && dg.clientStoredData != null && dg.clientStoredData.ReservedIntValues != null && dg.clientStoredData.ReservedIntValues.Length > 5)
                frontier = Mathf.Clamp(dg.clientStoredData.ReservedIntValues[5], 1, 40);
            for (int diff = maxDiff; diff >= 1; diff--)
            {
                // Lower difficulties are searched through all 40 stages, and the top difficulty
                // only up to the frontier stage.
                int lastStage = diff < maxDiff ? 40 : frontier;
                for (int act = 4; act >= 1; act--)
                {
                    // An act covers its stages from first to act*10. For example, act 3 covers
                    // stages 21..30.
                    int first = (act - 1) * 10 + 1;
                    if (first > lastStage) continue;
                    // The field yield adds the two consecutive normal chest ids that start at the
                    // act's first stage.
                    double field = ItemChancePerBox(cd, LeagueStage.GetActNormalBoxId(first), diff, type, id, 1.0, 0)
                                 + ItemChancePerBox(cd, LeagueStage.GetActNormalBoxId(first) + 1, diff, type, id, 1.0, 0);
                    // The boss chest counts only when the act's last stage is within reach.
                    double boss = act * 10 <= lastStage ? ItemChancePerBox(cd, LeagueStage.GetActBossBoxId(act * 10), diff, type, id, 1.0, 0) : 0.0;
                    if (field <= 0 && boss <= 0) continue;
                    // Field chests are preferred, and the boss chest is used only when field
                    // chests give none.
                    bool useBoss = field <= 0;
                    loc.Found = true; loc.Act = act; loc.Difficulty = diff; loc.ActBossChest = useBoss;
                    loc.MinStage = first; loc.MaxStage = act * 10;
                    // A field target is the last normal stage that can be reached. For example,
                    // act 2 with a frontier of 15 gives min(19, 15) = 15.
                    loc.TargetStage = useBoss ? act * 10 : Math.Min(act * 10 - 1, lastStage);
                    // The yield is scaled by 10000. For example, 0.0025 units per chest is stored
                    // as 25.
                    loc.GradeProb = (useBoss ? boss : field) * 10000.0;
                    return loc;
                }
            }
            return loc;
        }

        /// <summary>The farmable material of a type the player owns least of (0 when none drops).</summary>
        private static int PickAutoMaterialFarmId(CommonData cd, Player player, ItemType type)
        {
            // On equal counts the first id is kept, and 0 is returned when no material of the type
            // is farmable.
            int best = 0, bestOwned = int.MaxValue;
            foreach (int id in GetFarmableMaterialIds(cd, player, type))
            {
                int owned = GetOwnedMaterialCount(player, type, id);
                if (owned < bestOwned) { best = id; bestOwned = owned; }
            }
            return best;
        }

        // ---- act boss sweep ----
        private static bool SweepApiReady(out ApiClient api, out string error)
        {
            api = ApiClient.Instance;
            error = null;
            if (!OnlineMode.Enabled) error = ModLang.L("Sweeping needs online mode.");
            else if (api == null || !api.IsAuthenticated) error = ModLang.L("Sweeping needs a login.");
            return error == null;
        }

        /// <summary>Cleared as the sweep popup decides: ReservedIntValues[5] is the frontier, [6] the highest difficulty.</summary>
        private static bool IsActBossSweepCleared(int stage, int diff)
        {
            DataGame dg = SingletonObject<DataGame>.Instance;
            int[] v = dg != null && dg.clientStoredData != null ? dg.clientStoredData.ReservedIntValues : null;
            // Needs at least seven reserved values so that indexes 5 and 6 exist.
            return v != null && v.Length > 6 && ActBossSweepRules.IsCleared(stage, diff, v[5], v[6]);
        }

        /// <summary>
        /// Sends one sweep for the first difficulty (in the given order) and act that is cleared
        /// and affordable, keeping keepStones entry stones. stage 0 = ActBossSweepAct (0 = every
        /// act, highest first). True while a sweep is sent or still in flight.
        /// </summary>
        private static bool TryActBossSweep(Player player, List<int> diffs, int stage, int keepStones, out string status)
        {
            ApiClient api;
            if (!SweepApiReady(out api, out status)) return false;
            // A sweep that is busy or pending counts as success, so the caller does not send a
            // second one.
            if (api.ActBossSweepBusy || api.ActBossSweepPending)
            {
                _abSweepInFlight = true;
                status = ModLang.L("A sweep is in flight...");
                return true;
            }
            _abSweepInFlight = false;
            if (player == null || player.Storage == null || diffs == null || diffs.Count == 0) { status = ModLang.L("No difficulty selected."); return false; }
            if (player.IsActBossBattleActive) { status = ModLang.L("Waiting for the act boss fight to end."); return false; }
            var acts = new List<int>();
            // A given stage narrows the search to its own act.
            if (stage > 0) acts.Add(LeagueStage.GetMap(stage));
            else if (ActBossSweepAct > 0) acts.Add(ActBossSweepAct);
            else for (int a = 4; a >= 1; a--) acts.Add(a);
            // Free room in the act boss chest stash (box kind 2). When there is none, no sweep is
            // sent.
            int free = Math.Max(0, player.Storage.GetRandomBoxCapacity(2) - player.Storage.GetRandomBoxCount(2));
            if (free <= 0) { status = ModLang.L("The act boss chest stash is full."); return false; }
            foreach (int d in diffs)
            {
                // Owned stones minus the reserve, where a negative keepStones counts as 0. The
                // subtraction is done in long.
                long stones = (long)player.GetActBossEntryItemOwned(d) - Math.Max(0, keepStones);
                int n = ActBossSweepRules.AvailableCount(stones, free);
                if (n <= 0) continue;
                foreach (int act in acts)
                {
                    if (!IsActBossSweepCleared(act * 10, d)) continue;
                    // Sends a single request for the first cleared act at the first affordable
                    // difficulty, then returns.
                    api.SweepActBoss(act * 10, d, n);
                    _abSweepInFlight = true;
                    WatchSweepPopup(15f);
                    ActBossSweepLast = string.Format(ModLang.L("Swept {0} {1} x{2} at {3:HH:mm:ss}."), ResolveDifficultyName(d), LeagueStage.GetDisplay(act * 10), n, DateTime.Now);
                    status = ActBossSweepLast;
                    return true;
                }
            }
            status = ModLang.L("Nothing to sweep: no cleared act boss with spare entry stones.");
            return false;
        }

        // ---- auto-craft (pipeline phase 1) ----
        /// <summary>Crafts one gear of the chosen category in the highest unlocked band the gold and materials allow.</summary>
        public static int PerformAutoCraftStep()
        {
            Player player = SingletonObject<Player>.Instance;
            // The status text explains each early return of 0 so the caller can show why nothing
            // was crafted.
            if (player == null || player.Storage == null || player.Storage.UserProp == null) { LastCraftStatus = ModLang.L("Waiting for the game to finish loading."); return 0; }
            if (OnlineMode.Enabled && IsOnlineActionInFlight("Craft")) { LastCraftStatus = ModLang.L("Waiting for the last craft to be confirmed."); return 0; }
            // The index is clamped, so an out-of-range setting still picks a valid category.
            string cat = CraftCategories[Mathf.Clamp(AutoCraftCategory, 0, CraftCategories.Length - 1)];
            int bs = player.GetBlacksmithLevel();
            if (bs < 5) { LastCraftStatus = ModLang.L("Crafting needs Blacksmith level 5."); return 0; }
            // Tries the highest band first and falls through to lower bands.
            for (int band = CubeBandRules.BandCount - 1; band >= 0; band--)
            {
                if (!CubeBandRules.IsUnlocked(band, bs)) continue;
                // The gold left after the cost must be at least AutoCraftGoldReserve. For example,
                // 10000 gold minus a cost of 3000 leaves 7000, which is below a reserve of 8000,
                // so the band is skipped.
                if (player.Storage.UserProp.Gold - CubeBandRules.CraftGoldByBand[band] < AutoCraftGoldReserve) continue;
                if (!player.CanCraftGear(cat, band, MaterialIncludeWarehouse)) continue;
                // When a band is affordable but the result would not fit, the whole step stops
                // instead of trying a lower band.
                if (!player.CanCraftFit(CubeBandRules.CraftMaterialGradeIndex(band), cat)) { LastCraftStatus = ModLang.L("Inventory full."); return 0; }
                // A null craft result moves on to the next lower band.
                if (player.CraftGear(cat, band, MaterialIncludeWarehouse) == null) continue;
                TotalGearsCrafted++;
                // The band is shown 1-based, with its level range.
                LastCraftStatus = string.Format(ModLang.L("Crafted a {0} in band {1} (Lv {2}-{3})."), cat, band + 1, CubeBandRules.BandMin[band], CubeBandRules.BandMax[band]);
                return 1;
            }
            LastCraftStatus = string.Format(ModLang.L("Nothing to craft: not enough gold or {0} materials."), cat);
            return 0;
        }
    }
}
