/*
 * Runs the mod's material and pet farming modes each tick and estimates how often a given gear
 * piece drops from a stage's chests. The two tick methods check the current target, write
 * FarmingStatusText, FarmingTargetText and FarmingProgressText for display, and pass the resolved
 * stage and difficulty to EnsureAtStage. The odds code walks a chest's reward table recursively.
 * It descends into nested boxes, weighting each by column probability and expected repeat count,
 * and for pick-type boxes it combines the grade distribution with a nearest-level candidate draw.
 * GetGearDropOdds applies this to the normal, stage boss and act boss chest of one stage, and the
 * remaining public helpers feed the gear and pet farming UI.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameStruct;
using TordeTec;
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;

namespace BrateBex
{
    public static partial class ModSettings
    {
        /// <summary>
        /// Falls back to the type label plus " #" and the id when the data object is null, the
        /// lookup throws or it returns an empty name, so the result always contains at least " #"
        /// and the id.
        /// </summary>
        public static string ResolveMaterialName(TordeTec.DataGame dg, ItemType type, int id)
        {
            string name = null;
            if (dg != null)
            {
                // Any exception from the item lookup is swallowed and handled like a missing name.
                try { name = dg.GetItemName(type, id); } catch { name = null; }
            }
            if (string.IsNullOrEmpty(name)) name = MaterialTypeLabel(type) + " #" + id;
            return name;
        }

        /// <summary>
        /// Keeps only the ids of this type for which ResolveMaterialFarmLocation reports Found, in
        /// the order GetMaterialIdsOfType yields them; returns an empty list if either argument is
        /// null.
        /// </summary>
        public static List<int> GetFarmableMaterialIds(CommonData cd, Player player, ItemType type)
        {
            var ids = new List<int>();
            if (cd == null || player == null) return ids;
            foreach (int id in GetMaterialIdsOfType(cd, type))
            {
                if (ResolveMaterialFarmLocation(cd, player, type, id).Found) ids.Add(id);
            }
            return ids;
        }

        /// <summary>
        /// Adds the usable container count to the warehouse count, e.g. 3 carried and 7 stored
        /// gives 10. A null player, a non-positive id or any exception from either call yields 0.
        /// </summary>
        public static int GetOwnedMaterialCount(Player player, ItemType type, int id)
        {
            if (player == null || id <= 0) return 0;
            try { return player.GetUsableItemContainerCount(type, id, 0) + player.GetUsableItemWarehouseCount(type, id); }
            catch { return 0; }
        }

        /// <summary>
        /// Each early exit below leaves a message explaining why farming is idle. Only the path
        /// that reaches the end calls EnsureAtStage, so a tick with no valid target never moves the
        /// player.
        /// </summary>
        private static void TickMaterialFarming(Player player, DataGame dg, Battle battle)
        {
            CommonData cd = dg.CommonData;
            if (cd == null) return;

            int id = MaterialFarmId;
            if (id <= 0)
            {
                // An id of zero or less means automatic choice. A picked id is written back to
                // MaterialFarmId so later ticks keep the same material instead of picking again.
                id = PickAutoMaterialFarmId(cd, player, MaterialFarmType);
                if (id > 0) MaterialFarmId = id;
            }
            if (id <= 0)
            {
                FarmingStatusText = string.Format(ModLang.L("No farmable {0} found in the chest tables."), MaterialTypeLabel(MaterialFarmType));
                FarmingTargetText = ModLang.L("Select another material type.");
                FarmingProgressText = ModLang.L("Standby");
                return;
            }

            string name = null;
            try { name = dg.GetItemName(MaterialFarmType, id); } catch { name = null; }
            // Uses the same fallback as ResolveMaterialName, so the status lines always have a
            // name to show.
            if (string.IsNullOrEmpty(name)) name = MaterialTypeLabel(MaterialFarmType) + " #" + id;

            int owned = GetOwnedMaterialCount(player, MaterialFarmType, id);
            // A target count of zero or less means no cap. With a target of 50 and 50 owned,
            // farming stops here before any location is resolved.
            if (MaterialFarmTargetCount > 0 && owned >= MaterialFarmTargetCount)
            {
                FarmingStatusText = string.Format(ModLang.L("Target reached for <color=#66FF66><b>{0}</b></color>!"), name);
                FarmingTargetText = string.Format(ModLang.L("Owned: <b>{0}</b> / {1}"), owned, MaterialFarmTargetCount);
                FarmingProgressText = ModLang.L("Farming stopped. Raise the target or pick another material.");
                return;
            }

            MaterialFarmLocation loc = ResolveMaterialFarmLocation(cd, player, MaterialFarmType, id);
            // A material can exist in the chest tables and still not be found when none of the
            // difficulties it drops at are unlocked for this player.
            if (!loc.Found)
            {
                FarmingStatusText = string.Format(ModLang.L("<b>{0}</b> does not drop at your unlocked difficulties."), name);
                FarmingTargetText = ModLang.L("Unlock a higher difficulty on the World Map, or pick a lower grade.");
                FarmingProgressText = string.Format(ModLang.L("Owned: <b>{0}</b>"), owned);
                return;
            }

            FarmingStatusText = string.Format(ModLang.L("Farming Material: <color=#FFFF66><b>{0}</b></color> ({1})"), name, MaterialTypeLabel(MaterialFarmType));
            FarmingTargetText = string.Format(ModLang.L("Source: <b>Act {0}</b> [{1}] {2} | Chest: <b>{3}</b>"),
                loc.Act, ResolveDifficultyName(loc.Difficulty), LeagueStage.GetDisplay(loc.TargetStage),
                loc.ActBossChest ? "Act Boss Chest" : "Normal / Stage Boss Chests");
            // GradeProb is divided by 100 for display, so a value of 1250 shows as 12.50%. The
            // warning suffix appears only while AutoOpenBoxes is off.
            FarmingProgressText = string.Format(ModLang.L("Owned: <color=#66FF66><b>{0}</b></color>{1} | Grade Chance: <b>{2:0.00}%</b>{3}"),
                owned, MaterialFarmTargetCount > 0 ? " / " + MaterialFarmTargetCount : "",
                loc.GradeProb / 100.0, AutoOpenBoxes ? "" : " | <color=#FF6666>Enable Auto-Open Chests!</color>");

            // The location's stage window is passed along, so EnsureAtStage receives the full
            // range of stages where this material drops.
            EnsureAtStage(loc.TargetStage, loc.Difficulty, loc.ActBossChest, loc.MinStage, loc.MaxStage);
        }

        /// <summary>
        /// Builds the pet list shown for farming. It drops null pets, supporter DLC pets and pets
        /// without a positive unlock monster and kill count, and it drops owned pets unless
        /// includeOwned is set. A null player counts as owning nothing with zero kills.
        /// </summary>
        public static List<PetFarmEntry> GetPetFarmOrder(Player player, CommonData commonData, bool includeOwned)
        {
            var list = new List<PetFarmEntry>();
            if (commonData == null) return list;
            List<PetData> pets = commonData.GetPetDatas();
            if (pets == null) return list;

            foreach (var pet in pets)
            {
                if (pet == null) continue;
                if (pet.SupporterDlc) continue;
                if (pet.UnlockMonsterId <= 0 || pet.UnlockKillCount <= 0) continue;

                bool owned = player != null && player.IsPetOwned(pet.Id);
                if (owned && !includeOwned) continue;

                int kills = player != null ? player.GetMonsterKillCount(pet.UnlockMonsterId) : 0;
                int target = pet.UnlockKillCount;
                int remaining = target - kills;
                // Kills above the requirement clamp remaining to 0. Percent below is not clamped,
                // so 150 kills of 100 gives 150.
                if (remaining < 0) remaining = 0;

                var entry = new PetFarmEntry();
                entry.Pet = pet;
                entry.PetId = pet.Id;
                // Uses the localized alias when DataText is available and the alias is set;
                // otherwise the name is "Pet #" plus the id.
                entry.Name = DataText.Instance != null && !string.IsNullOrEmpty(pet.NameAlias) ? DataText.Instance.GetText(pet.NameAlias) : ("Pet #" + pet.Id);
                entry.MonsterId = pet.UnlockMonsterId;
                entry.MonsterName = ResolveMonsterName(commonData, pet.UnlockMonsterId);
                entry.Kills = kills;
                entry.TargetKills = target;
                entry.RemainingKills = remaining;
                entry.Percent = target > 0 ? (kills * 100.0 / target) : 0;
                entry.Owned = owned;
                // The skipped pet stays in the list. TickPetFarming's cycle mode is what passes
                // over it.
                entry.Skipped = pet.Id == SkippedPetId;
                int loc;
                bool bossWave;
                // A false result leaves LocationFound false, but the entry is still added with
                // whatever stage the out parameters received.
                entry.LocationFound = ResolvePetMonsterLocation(commonData, pet.UnlockMonsterId, out loc, out bossWave);
                entry.TargetStage = loc;
                entry.IsBossStage = bossWave;
                list.Add(entry);
            }

            // Orders unowned pets before owned ones, then fewest remaining kills, then smallest
            // requirement, then id. For example, pet A with 5 remaining of 100 and pet B with 5
            // remaining of 50 sort as B first.
            list.Sort((a, b) =>
            {
                if (a.Owned != b.Owned) return a.Owned ? 1 : -1;
                if (a.RemainingKills != b.RemainingKills) return a.RemainingKills.CompareTo(b.RemainingKills);
                if (a.TargetKills != b.TargetKills) return a.TargetKills.CompareTo(b.TargetKills);
                return a.PetId.CompareTo(b.PetId);
            });

            return list;
        }

        /// <summary>
        /// If SelectedPetId is positive, this farms that one pet; otherwise it cycles through
        /// GetPetFarmOrder. _activePetId records the pet the status texts describe. When the kill
        /// requirement is met and PetAutoBuy is on with enough gold, ActivatePet is called.
        /// </summary>
        private static void TickPetFarming(Player player, DataGame dg, Battle battle)
        {
            CommonData cd = dg.CommonData;
            PropertyStorage storage = player.Storage;
            if (cd == null || storage == null) return;

            // 1. Identify Target Pet
            List<PetData> allPets = cd.GetPetDatas();
            if (allPets == null || allPets.Count == 0)
            {
                FarmingStatusText = ModLang.L("No pet data available.");
                return;
            }

            if (SelectedPetId > 0)
            {
                PetData target = cd.GetPetData(SelectedPetId);
                if (target == null)
                {
                    // An id with no pet data is cleared, and control falls through to cycle mode
                    // in this same tick.
                    SelectedPetId = 0; // Reset to cycle
                }
                else
                {
                    string pName = DataText.Instance != null && !string.IsNullOrEmpty(target.NameAlias) ? DataText.Instance.GetText(target.NameAlias) : ("Pet #" + target.Id);
                    if (player.IsPetOwned(target.Id))
                    {
                        FarmingStatusText = string.Format(ModLang.L("Pet <color=#66FF66><b>{0}</b></color> is ALREADY UNLOCKED & OWNED!"), pName);
                        FarmingTargetText = ModLang.L("No farming needed. Select an unowned pet or choose 'All Pets (Auto-Cycle)'.");
                        FarmingProgressText = ModLang.L("100% Owned");
                        // Owned pets still become the active pet, so the UI keeps pointing at the
                        // selection while nothing is farmed.
                        _activePetId = target.Id;
                        return;
                    }

                    if (target.SupporterDlc || target.UnlockMonsterId <= 0 || target.UnlockKillCount <= 0)
                    {
                        FarmingStatusText = string.Format(ModLang.L("Pet <b>{0}</b> cannot be farmed via monster kills (DLC / Special)."), pName);
                        FarmingTargetText = ModLang.L("Select another pet.");
                        FarmingProgressText = ModLang.L("N/A");
                        _activePetId = target.Id;
                        return;
                    }

                    int kills = player.GetMonsterKillCount(target.UnlockMonsterId);
                    int req = target.UnlockKillCount;
                    string mName = ResolveMonsterName(cd, target.UnlockMonsterId);

                    _activePetId = target.Id;

                    if (kills >= req)
                    {
                        if (PetAutoBuy)
                        {
                            // Gold reads as 0 when UserProp is null, and the purchase condition
                            // also requires UserProp, so a missing profile never triggers
                            // ActivatePet.
                            double gold = storage.UserProp != null ? storage.UserProp.Gold : 0;
                            if (storage.UserProp != null && gold >= (double)target.CostGold)
                            {
                                player.ActivatePet(target.Id);
                                FarmingStatusText = string.Format(ModLang.L("Unlocked & Purchased: <color=#66FF66><b>{0}</b></color>!"), pName);
                                FarmingTargetText = ModLang.L("Pet is now owned!");
                                FarmingProgressText = string.Format(ModLang.L("Cost: {0:N0} Gold"), target.CostGold);
                            }
                            else
                            {
                                FarmingStatusText = string.Format(ModLang.L("Pet <b>{0}</b> READY! Waiting for Gold..."), pName);
                                FarmingTargetText = string.Format(ModLang.L("Requires: <color=#FFD700>{0:N0} Gold</color> (Current: {1:N0})"), target.CostGold, gold);
                                FarmingProgressText = string.Format(ModLang.L("Kills: {0}/{1} (100% READY)"), kills, req);
                            }
                        }
                        else
                        {
                            FarmingStatusText = string.Format(ModLang.L("Pet <b>{0}</b> READY TO UNLOCK!"), pName);
                            FarmingTargetText = ModLang.L("Auto-buy disabled. Click Buy Now or purchase in Pet Popup.");
                            FarmingProgressText = string.Format(ModLang.L("Kills: {0}/{1} (100%)"), kills, req);
                        }
                        // Once kills reach the requirement, this tick ends without moving, whether
                        // the pet was bought, is waiting for gold or needs a manual purchase.
                        return;
                    }

                    // Not unlocked -> Farm target specific monster
                    int loc;
                    bool isBossWave;
                    // If the monster cannot be located, only the status text is updated and no
                    // stage change is requested.
                    if (!ResolvePetMonsterLocation(cd, target.UnlockMonsterId, out loc, out isBossWave))
                    {
                        FarmingStatusText = string.Format(ModLang.L("Could not locate monster ID {0} for Pet {1}."), target.UnlockMonsterId, pName);
                        return;
                    }

                    // Percent of the kill requirement, e.g. 30 of 120 kills gives 25.0%.
                    double mPct = req > 0 ? (kills * 100.0 / req) : 0;
                    FarmingStatusText = string.Format(ModLang.L("Farming Pet: <color=#FFFF66><b>{0}</b></color> (ID: {1})"), pName, target.Id);
                    FarmingTargetText = string.Format(ModLang.L("Target Monster: <b>{0}</b> (ID: {1})"), mName, target.UnlockMonsterId);
                    FarmingProgressText = string.Format(ModLang.L("Kills: <color=#66FF66><b>{0:N0} / {1:N0}</b></color> ({2:0.0}%) | Stage: <b>{3}</b> {4}"), kills, req, mPct, LeagueStage.GetDisplay(loc), isBossWave ? "[BOSS WAVE]" : "[MOB WAVE]");

                    // Difficulty is derived from the stage and wave kind rather than taken from a
                    // setting. Zero min and max stages are passed because a pet monster resolves
                    // to a single stage.
                    int farmDiff = PetFarmDifficulty(loc, isBossWave);
                    FarmingProgressText += " | Difficulty: <b>" + ResolveDifficultyName(farmDiff) + "</b>";
                    EnsureAtStage(loc, farmDiff, isBossWave, 0, 0);
                    return;
                }
            }

            // 2. Cycle mode: Find first unowned pet with unlockable monster.
            List<PetFarmEntry> queue = GetPetFarmOrder(player, cd, false);
            // Visits pets in farm order and handles the first non-skipped pet that is either ready
            // or has a known monster location. Pets whose monster cannot be located are passed
            // over.
            foreach (var entry in queue)
            {
                if (entry.Skipped) continue;
                PetData pet = entry.Pet;
                if (pet == null) continue;
                int kills = entry.Kills;
                int req = entry.TargetKills;

                // Set for every visited entry, so if no entry returns, the reset to 0 after the
                // loop is what clears it.
                _activePetId = pet.Id;

                string pName = entry.Name;
                string mName = entry.MonsterName;

                if (kills >= req)
                {
                    // A ready pet waiting for gold ends the tick here, so the cycle stays on that
                    // pet and does not farm the next one until it is bought.
                    if (PetAutoBuy)
                    {
                        double gold = storage.UserProp != null ? storage.UserProp.Gold : 0;
                        if (storage.UserProp != null && gold >= (double)pet.CostGold)
                        {
                            player.ActivatePet(pet.Id);
                            FarmingStatusText = string.Format(ModLang.L("Unlocked & Purchased: <color=#66FF66><b>{0}</b></color>!"), pName);
                            FarmingTargetText = ModLang.L("Advancing to next pet...");
                            FarmingProgressText = string.Format(ModLang.L("Cost: {0:N0} Gold"), pet.CostGold);
                        }
                        else
                        {
                            FarmingStatusText = string.Format(ModLang.L("Pet <b>{0}</b> READY! Waiting for Gold..."), pName);
                            FarmingTargetText = string.Format(ModLang.L("Requires: <color=#FFD700>{0:N0} Gold</color> (Current: {1:N0})"), pet.CostGold, gold);
                            FarmingProgressText = string.Format(ModLang.L("Kills: {0}/{1} (100% READY)"), kills, req);
                        }
                        return;
                    }
                    else
                    {
                        FarmingStatusText = string.Format(ModLang.L("Pet <b>{0}</b> READY TO UNLOCK!"), pName);
                        FarmingTargetText = ModLang.L("Auto-buy disabled. Click Buy Now or purchase in Pet Popup.");
                        FarmingProgressText = string.Format(ModLang.L("Kills: {0}/{1} (100%)"), kills, req);
                        return;
                    }
                }

                // Farm this pet's monster
                int loc;
                bool isBossWave;
                if (ResolvePetMonsterLocation(cd, pet.UnlockMonsterId, out loc, out isBossWave))
                {
                    double mPct = req > 0 ? (kills * 100.0 / req) : 0;
                    FarmingStatusText = string.Format(ModLang.L("Farming Pet: <color=#FFFF66><b>{0}</b></color> (ID: {1})"), pName, pet.Id);
                    FarmingTargetText = string.Format(ModLang.L("Target Monster: <b>{0}</b> (ID: {1})"), mName, pet.UnlockMonsterId);
                    FarmingProgressText = string.Format(ModLang.L("Kills: <color=#66FF66><b>{0:N0} / {1:N0}</b></color> ({2:0.0}%) | Stage: <b>{3}</b> {4}"), kills, req, mPct, LeagueStage.GetDisplay(loc), isBossWave ? "[BOSS WAVE]" : "[MOB WAVE]");

                    // Auto-move character to required stage!
                    int farmDiff = PetFarmDifficulty(loc, isBossWave);
                    FarmingProgressText += " | Difficulty: <b>" + ResolveDifficultyName(farmDiff) + "</b>";
                    EnsureAtStage(loc, farmDiff, isBossWave, 0, 0);
                    return;
                }
            }

            FarmingStatusText = ModLang.L("All available pets unlocked & owned!");
            FarmingTargetText = ModLang.L("100% Done");
            FarmingProgressText = ModLang.L("All pet requirements completed.");
            // Reached only when every remaining entry was skipped or had no locatable monster.
            _activePetId = 0;
        }

        // Box ID -> (gearElev base, accChance permil) for the gear equipment chests.
        private static bool ResolveGearBoxLocal(int id, out int elev, out int accPermil)
        {
            // Maps the three gear chest ids to an elevation added to the grade-table id and an
            // accessory chance in per mille. For example, 300 gives a 0.3 accessory pass weight in
            // DrawGearBoxProbability. Any other id returns false with zeros.
            switch (id)
            {
                case 60002: elev = 2; accPermil = 50; return true;
                case 60003: elev = 3; accPermil = 300; return true;
                case 60001: elev = 1; accPermil = 0; return true;
                default: elev = 0; accPermil = 0; return false;
            }
        }

        // Expected repeat count for a [min,max) float count.
        private static double ExpectedBoxRepeats(double min, double max)
        {
            // Treats the count as uniform on [min, max) and returns the expected floor. For min
            // 1.5 and max 3 the span is 1.5: value 1 covers 0.5 of it and value 2 covers 1.0,
            // giving 1×0.333 + 2×0.667 ≈ 1.667. An empty or inverted range returns floor(min),
            // e.g. 2 for (2, 2).
            if (max <= min) return Math.Floor(min);
            double span = max - min;
            double expected = 0.0;
            int lo = (int)Math.Floor(min);
            int hi = (int)Math.Ceiling(max);
            for (int v = lo; v < hi; ++v)
            {
                double segLo = Math.Max(min, v);
                double segHi = Math.Min(max, v + 1);
                if (segHi > segLo) expected += v * ((segHi - segLo) / span);
            }
            return expected;
        }

        // Effective grade distribution.
        private static double[] GradeTierProbabilities(List<int> probs, int difficulty, bool accessory)
        {
            // The array has 9 slots so tiers 1 to 8 index directly.
            double[] tp = new double[9]; // index = hierarchy gradeTier, index 0 unused
            // The allowed tier window is the first and last tiers the difficulty permits. If none
            // are allowed, the defaults of 1 and 8 remain.
            int firstTier = 1, lastTier = 8;
            for (int gt = 1; gt <= 8; ++gt)
                if (GameStruct.GearDomainRules.IsGradeAllowedForDifficulty(difficulty, gt)) { firstTier = gt; break; }
            for (int gt = 8; gt >= 1; --gt)
                if (GameStruct.GearDomainRules.IsGradeAllowedForDifficulty(difficulty, gt)) { lastTier = gt; break; }
            // Accessories never roll below tier 3, so their window is raised; the clamp below
            // keeps first no higher than last.
            if (accessory && firstTier < 3) firstTier = 3;
            if (firstTier > lastTier) firstTier = lastTier;

            long sum = 0;
            if (probs != null)
                for (int i = 0; i < 8 && i < probs.Count; ++i)
                {
                    int tier = i + 1;
                    if (tier >= firstTier && tier <= lastTier && probs[i] > 0) sum += probs[i];
                }
            // With no positive weight inside the window, including a null list, all probability
            // goes to the lowest allowed tier.
            if (sum <= 0)
            {
                tp[firstTier] = 1.0;
                return tp;
            }
            // Normalizes the in-window weights. For example, tiers 2 to 4 with weights 60, 30 and
            // 10 become 0.6, 0.3 and 0.1; weights outside the window stay 0.
            for (int i = 0; i < 8 && i < probs.Count; ++i)
            {
                int tier = i + 1;
                if (tier >= firstTier && tier <= lastTier && probs[i] > 0) tp[tier] = probs[i] / (double)sum;
            }
            return tp;
        }

        /// <summary>
        /// Models a draw that first picks one slot/creature group uniformly, then one of the items
        /// whose native level is nearest the anchor. Groups keep first-seen order. Only the first
        /// group containing the target is scored, so with 4 groups and the target tied with one
        /// other nearest item the result is 1/4 × 1/2 = 0.125.
        /// </summary>
        private static double PickNearestProbability(CommonData cd, List<GearItemData> candidates, int anchorLevel, int targetGearId)
        {
            if (candidates == null || candidates.Count == 0) return 0;
            var groups = new Dictionary<string, List<GearItemData>>();
            var groupOrder = new List<string>();
            foreach (var c in candidates)
            {
                if (c == null) continue;
                string key = c.SlotType + "|" + c.CreatureType;
                List<GearItemData> g;
                if (!groups.TryGetValue(key, out g)) { g = new List<GearItemData>(); groups[key] = g; groupOrder.Add(key); }
                g.Add(c);
            }
            if (groupOrder.Count == 0) return 0;
            foreach (var key in groupOrder)
            {
                List<GearItemData> g = groups[key];
                bool has = false;
                foreach (var c in g) if (c.Id == targetGearId) { has = true; break; }
                // Groups without the target are skipped; if no group holds it, the method returns
                // 0 after the loop.
                if (!has) continue;
                int rel = int.MaxValue;
                foreach (var c in g)
                {
                    int d = Math.Abs(c.NativeLevel - anchorLevel);
                    if (d < rel) rel = d;
                }
                int nTied = 0;
                bool tied = false;
                foreach (var c in g)
                    if (Math.Abs(c.NativeLevel - anchorLevel) == rel)
                    {
                        ++nTied;
                        if (c.Id == targetGearId) tied = true;
                    }
                // A target that is not among the nearest-level items in its group can never be
                // drawn, so the result is 0.
                if (!tied || nTied == 0) return 0;
                return (1.0 / groupOrder.Count) * (1.0 / nTied);
            }
            return 0;
        }

        /// <summary>
        /// Chance that one draw from a pick-type box yields the target at or above minGradeTier.
        /// Out-of-range difficulties are treated as 1. The result sums, over each grade tier, pass
        /// weight × tier probability × nearest-pick probability.
        /// </summary>
        private static double DrawGearBoxProbability(CommonData cd, int boxId, int difficulty, int globalLevel, int targetGearId, int minGradeTier)
        {
            GearItemData target = cd.GetGearData(targetGearId);
            if (target == null || target.NativeLevel <= 0) return 0;
            int diff = difficulty < 1 || difficulty > 5 ? 1 : difficulty;

            List<int> probs = null;
            double accChance = 0.0;
            int gearElev;
            int accPermil;
            if (ResolveGearBoxLocal(boxId, out gearElev, out accPermil))
            {
                accChance = accPermil / 1000.0;
                // Chooses a grade table from the global level. For example, level 57 gives
                // (57−1)/5 = 11, so elevation 2 reads table 70112. A non-positive level uses the
                // middle of the difficulty: at difficulty 3 that is 100, giving index 19. The
                // index is clamped to 0–39.
                int actIndex = ((globalLevel > 0 ? globalLevel : (diff - 1) * 40 + 20) - 1) / 5;
                if (actIndex < 0) actIndex = 0;
                if (actIndex > 39) actIndex = 39;
                GameStruct.RandomBoxData rd = cd.GetRandomBoxData(70000 + actIndex * 10 + gearElev);
                if (rd == null) return 0;
                probs = rd.GradeProbs;
            }
            else
            {
                // Boxes outside the local table use their own grade probabilities.
                GameStruct.RandomBoxData rd = cd.GetRandomBoxData(boxId);
                if (rd == null) return 0;
                probs = rd.GradeProbs;
            }

            int globalTarget = GameStruct.GearDomainRules.GetGearTargetLevelFromGlobal(globalLevel, diff);
            int minLv, maxLv;
            GameStruct.GearDomainRules.NativeLevelRangeForDifficulty(diff, out minLv, out maxLv);

            bool targetAccessory = cd.GetGearStatGroup(target.SlotType) == "Accessory";
            double total = 0.0;
            // Pass 0 is the non-accessory roll weighted 1 − accChance; pass 1 is the accessory
            // roll weighted accChance. Only the pass that matches the target's accessory status
            // can add anything.
            for (int pass = 0; pass < 2; ++pass)
            {
                bool accessory = pass == 1;
                double passW = accessory ? accChance : 1.0 - accChance;
                if (passW <= 0) continue;
                if (accessory != targetAccessory) continue;
                double[] gradeProb = GradeTierProbabilities(probs, diff, accessory);

                for (int gt = Math.Max(1, minGradeTier); gt <= 8; ++gt)
                {
                    double gp = gradeProb[gt];
                    if (gp <= 0) continue;
                    List<GearItemData> cand = GameStruct.GearDomainRules.GetCandidates(cd, accessory ? "Accessory" : null, minLv, maxLv, gt);
                    if (cand == null) continue;
                    // The non-accessory pass asks GetCandidates with no slot filter, so accessory
                    // items are removed here to keep them out of the group count.
                    if (!accessory) cand.RemoveAll(c => cd.GetGearStatGroup(c.SlotType) == "Accessory");
                    double w = PickNearestProbability(cd, cand, globalTarget, targetGearId);
                    if (w > 0) total += passW * gradeProb[gt] * w;
                }
            }
            return total;
        }

        // Chance that ONE opened chest of this box type drops the target gear.
        private static double GearChancePerBox(CommonData cd, int boxId, int difficulty, int globalLevel,
            int targetGearId, int minGradeTier, double weight, int depth)
        {
            // Returns the expected number of target drops per opened chest, scaled by weight.
            // Nested boxes recurse with depth + 1 and stop returning anything past depth 6, which
            // bounds cyclic box references.
            if (cd == null || weight <= 0 || depth > 6) return 0.0;
            GameStruct.RandomBoxData rb = cd.GetRandomBoxData(boxId);
            if (rb == null) return 0.0;

            // Reward-group boxes list weighted columns: gear columns add directly, and box columns
            // recurse into the inner box.
            if (rb.RandomRewardGroup > 0)
            {
                List<GameStruct.RandomRewardData> cols = null;
                try { cols = cd.GetRandomRewardDatas(boxId); }
                catch { return 0.0; }
                if (cols == null || cols.Count == 0) return 0.0;

                long sumProb = 0;
                foreach (var c in cols) if (c != null) sumProb += c.Prob;
                double total = 0.0;
                for (int i = 0; i < cols.Count; ++i)
                {
                    GameStruct.RandomRewardData col = cols[i];
                    if (col == null) continue;
                    // Each column's share is its Prob over the total, e.g. 70, 20 and 10 give 0.7,
                    // 0.2 and 0.1. If all are zero, the first column receives everything.
                    double p = sumProb > 0 ? col.Prob / (double)sumProb : (i == 0 ? 1.0 : 0.0);
                    if (p <= 0) continue;

                    if (col.RewardType == ItemType.BOX)
                    {
                        GameStruct.RandomBoxData inner = cd.GetRandomBoxData(col.Id);
                        if (inner == null) continue;
                        int effBoxId = inner.Id;
                        try
                        {
                            // Scroll, craft and awaken boxes are swapped for the box matching the
                            // difficulty. For an awaken box inside an act normal chest, the act
                            // number is the id minus 50051 plus 1, e.g. 50053 gives act 3, and a
                            // disallowed act falls back to box 60001. Any exception here keeps the
                            // inner box id.
                            if (cd.IsScrollBoxId(effBoxId)) effBoxId = cd.ScrollBoxIdByDifficulty(difficulty);
                            else if (cd.IsCraftBoxId(effBoxId)) effBoxId = cd.CraftBoxIdByDifficulty(difficulty);
                            else if (cd.IsAwakenBoxId(effBoxId))
                            {
                                if (GameStruct.CommonData.IsActNormalBoxId(boxId))
                                {
                                    int actNo = effBoxId - 50051 + 1;
                                    if (!cd.IsAwakenActAllowed(difficulty, actNo)) effBoxId = 60001;
                                }
                                else effBoxId = cd.AwakenBoxIdByDifficultyPool(difficulty);
                            }
                        }
                        catch { }

                        // The child weight multiplies by the expected repeat count, so weight 1,
                        // share 0.5 and 2 repeats pass 1.0 down. That is why totals can reach or
                        // exceed 1, which FormatDropChance reports as drops per chest.
                        double reps = ExpectedBoxRepeats(col.ValueMin, col.ValueMax);
                        if (reps <= 0) continue;
                        total += GearChancePerBox(cd, effBoxId, difficulty, globalLevel, targetGearId,
                            minGradeTier, weight * p * reps, depth + 1);
                    }
                    else if (col.RewardType == ItemType.GEAR && col.Id == targetGearId
                             && col.GradeTier >= minGradeTier)
                        total += weight * p;
                }
                return total;
            }

            // Pick-type boxes use the grade-and-nearest-level model; any other draw type
            // contributes 0.
            if (rb.DrawType == GameStruct.DrawType.Pick)
                return weight * DrawGearBoxProbability(cd, boxId, difficulty, globalLevel, targetGearId, minGradeTier);

            return 0.0;
        }

        /// <summary>
        /// Clamps difficulty to 1–5 (else 1) and stage to 1–40, and sets global level to
        /// (difficulty − 1) × 40 + stage, e.g. difficulty 3 stage 12 gives 92. The stage boss chest
        /// is taken as the act normal box id plus 1.
        /// </summary>
        public static GearDropOdds GetGearDropOdds(CommonData cd, int gearId, int gradeTier, int difficulty, int stage)
        {
            GearDropOdds o = new GearDropOdds();
            if (cd == null || gearId <= 0) return o;
            if (difficulty < 1 || difficulty > 5) difficulty = 1;
            if (stage < 1) stage = 1;
            if (stage > 40) stage = 40;
            o.Difficulty = difficulty;
            o.Stage = stage;
            o.MinGradeTier = Math.Max(1, gradeTier);
            int globalLevel = (difficulty - 1) * 40 + stage;
            try
            {
                o.PerNormalChest = GearChancePerBox(cd, LeagueStage.GetActNormalBoxId(stage), difficulty, globalLevel, gearId, o.MinGradeTier, 1.0, 0);
                o.PerStageBossChest = GearChancePerBox(cd, LeagueStage.GetActNormalBoxId(stage) + 1, difficulty, globalLevel, gearId, o.MinGradeTier, 1.0, 0);
                o.PerActBossChest = GearChancePerBox(cd, LeagueStage.GetActBossBoxId(stage), difficulty, globalLevel, gearId, o.MinGradeTier, 1.0, 0);
            }
            catch (Exception ex) { o.Note = "Odds unavailable: " + ex.Message; return o; }
            o.Found = o.PerNormalChest > 0 || o.PerStageBossChest > 0 || o.PerActBossChest > 0;
            if (!o.Found)
            {
                GameStruct.GearItemData gd = cd.GetGearData(gearId);
                bool isAcc = gd != null && GameStruct.GearDomainRules.IsAccessorySlot(gd.SlotType);
                // When nothing drops, the note distinguishes accessories, whose slot check comes
                // from the gear data, from any other gear piece.
                o.Note = isAcc ? "Accessories only come out of stage and act boss chests." : "This piece cannot drop at the selected act and difficulty.";
            }
            return o;
        }

        /// <summary>
        /// Renders a per-chest value. For example, 0.0025 becomes "0.25%  (1 in 400)", 1.5 becomes
        /// "1.5 per chest", and zero or negative becomes "never".
        /// </summary>
        public static string FormatDropChance(double perChest)
        {
            if (perChest <= 0) return "never";
            if (perChest >= 1) return string.Format(ModLang.L("{0:0.##} per chest"), perChest);
            return string.Format("{0:0.####}%  (1 in {1:N0})", perChest * 100.0, Math.Round(1.0 / perChest));
        }

        /// <summary>
        /// Finds the difficulty and stage range where the target is the nearest-level pick among
        /// items of its slot and creature type. It fails if the grade is below the slot's minimum
        /// or not allowed at the gear's native difficulty.
        /// </summary>
        public static bool ResolveGearFarmLocation(CommonData commonData, int gearId, int gradeTier, out int difficulty, out int minStage, out int maxStage, out bool isAccessory)
        {
            // These defaults are what the out parameters hold on every false return.
            difficulty = 1; minStage = 1; maxStage = 10; isAccessory = false;
            if (commonData == null || gearId <= 0) return false;
            GameStruct.GearItemData target = commonData.GetGearData(gearId);
            if (target == null || target.NativeLevel <= 0) return false;

            isAccessory = GameStruct.GearDomainRules.IsAccessorySlot(target.SlotType);
            if (gradeTier < GameStruct.GearDomainRules.MinGradeTierForSlot(target.SlotType)) return false;

            difficulty = GameStruct.GearDomainRules.DifficultyOfNativeLevel(target.NativeLevel);
            if (!GameStruct.GearDomainRules.IsGradeAllowedForDifficulty(difficulty, gradeTier)) return false;

            int minLv, maxLv;
            GameStruct.GearDomainRules.NativeLevelRangeForDifficulty(difficulty, out minLv, out maxLv);
            List<GameStruct.GearItemData> candidates = GameStruct.GearDomainRules.GetCandidates(commonData, null, minLv, maxLv, gradeTier);
            if (candidates == null) return false;

            List<GameStruct.GearItemData> eligible = new List<GameStruct.GearItemData>();
            for (int i = 0; i < candidates.Count; ++i)
            {
                GameStruct.GearItemData c = candidates[i];
                if (c != null && c.SlotType == target.SlotType && c.CreatureType == target.CreatureType) eligible.Add(c);
            }
            if (eligible.Count == 0) return false;

            // Difficulty 5 has 5 acts of 8 stages; the others have 4 acts of 10. Only the first
            // stage of each act is tested.
            int actCnt = difficulty == 5 ? 5 : 4;
            int actStages = difficulty == 5 ? 8 : 10;
            int bestMin = 0, bestMax = 0;
            for (int a = 0; a < actCnt; ++a)
            {
                int stage = a * actStages + 1;
                int wanted = GameStruct.GearDomainRules.GetGearTargetLevel(stage, difficulty);
                int best = Math.Abs(target.NativeLevel - wanted);
                bool closerExists = false;
                for (int i = 0; i < eligible.Count; ++i)
                    if (Math.Abs(eligible[i].NativeLevel - wanted) < best) { closerExists = true; break; }
                // An act counts unless some eligible item is strictly closer to the wanted level,
                // so ties keep the act.
                if (closerExists) continue;
                if (bestMin == 0) bestMin = stage;
                // The range runs from the first qualifying act's start to the last qualifying
                // act's end. If acts 2 and 4 qualify at difficulty 2, the range is 11–40 and
                // includes act 3.
                bestMax = stage + actStages - 1;
            }
            if (bestMin == 0) return false;
            minStage = bestMin;
            maxStage = bestMax;
            return true;
        }

        /// <summary>
        /// Collects each distinct positive target level over all 5 difficulties and 40 stages,
        /// sorted ascending.
        /// </summary>
        public static List<int> GetFarmableGearLevels()
        {
            List<int> list = new List<int>();
            HashSet<int> seen = new HashSet<int>();
            for (int diff = 1; diff <= 5; ++diff)
            {
                for (int s = 1; s <= 40; ++s)
                {
                    int lv = GameStruct.GearDomainRules.GetGearTargetLevel(s, diff);
                    if (lv > 0 && seen.Add(lv)) list.Add(lv);
                }
            }
            list.Sort();
            return list;
        }

        /// <summary>
        /// Counts inventory gear whose level equals the given level exactly; a null or empty slot
        /// filter counts every slot.
        /// </summary>
        public static int CountOwnedGearAtLevel(Player player, int level, string slotFilter)
        {
            if (player == null || player.Storage == null) return 0;
            List<GearInstanceProperty> gears = player.Storage.GetGearInventory();
            if (gears == null) return 0;
            int n = 0;
            for (int i = 0; i < gears.Count; ++i)
            {
                GearInstanceProperty g = gears[i];
                if (g == null || g.Level != level) continue;
                if (!string.IsNullOrEmpty(slotFilter) && g.SlotType != slotFilter) continue;
                n++;
            }
            return n;
        }
    }
}
