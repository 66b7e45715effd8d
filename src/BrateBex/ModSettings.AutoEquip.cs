using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using TordeTec;
using GameStruct;
using UnityEngine;

namespace BrateBex
{
    public static partial class ModSettings
    {
        // ---- Confirm-before-commit equipping ----
        public class PendingEquip
        {
            public long   InstanceId;
            public CreatureType Hero;
            public string Slot;
            public string Name;      // display name of the gear
            public string Replaced;  // " over X" suffix, or " into an empty slot"
            public double LivePower; // class Power measured before the request
            public double NewPower;
            public double Pct;
            public float  Deadline;  // Time.realtimeSinceStartup give-up point
            public int    Attempts;
        }

        public class EquipUpgrade
        {
            public CreatureType       Hero;
            public string Slot;
            public GearInstanceProperty Candidate;
            public GearInstanceProperty Replaced;
            public double CandidatePower; // estimated class Power if the candidate is worn
            public double CurrentPower;   // estimated class Power right now
            public double Gain;           // CandidatePower - CurrentPower
        }

        // Per-(class, slot, signature) score cache, shared across the class so identical gears
        // are only dressed once.
        private sealed class EquipHeroContext
        {
            public CreatureType Type;
            public HeroStatusProperty Prop;
            public double Baseline;            // Power with nothing traded for this class at all
            public double MinGain;             // AutoEquipMinGainPercent of the baseline
            public Dictionary<string, double> ScoreBySignature; // slot + signature -> Power
            public Dictionary<string, GearInstanceProperty> EquippedBySlot;
        }

        /// <summary>
        /// Builds every improving swap across unlocked classes and slots from one snapshot of
        /// storage. It returns an empty list when player, storage or data is missing, the bag is
        /// empty, or no class can be scored. The result is sorted by Gain, largest first.
        /// ApplyEquipUpgrades works down that order, and VerifyAutoEquipOptimal reports entry 0 as
        /// the best.
        /// </summary>
        public static List<EquipUpgrade> FindEquipUpgrades(Player player, CommonData cd)
        {
            List<EquipUpgrade> result = new List<EquipUpgrade>();
            if (player == null || player.Storage == null || cd == null)
            {
                return result;
            }

            PropertyStorage s = player.Storage;
            List<GearInstanceProperty> inventory = new List<GearInstanceProperty>(s.GetGearInventory());
            if (inventory.Count == 0)
            {
                return result;
            }

            // Score against the area being farmed now.
            RefreshPowerAreaLevel();
            // Both refreshes run before any scoring, so baseline and candidate Power use the same
            // area and focus.
            RefreshStageFocusHeroes(true);

            List<EquipHeroContext> contexts = new List<EquipHeroContext>();
            foreach (CreatureType type in EquipHeroClasses)
            {
                HeroStatusProperty prop = ResolveEquipHero(s, type);
                if (prop == null) continue;

                double baseline = ScoreHeroWith(prop, s, type, null, null);
                // A class whose Power cannot be scored (negative infinity) is left out entirely.
                if (double.IsNegativeInfinity(baseline)) continue;

                Dictionary<string, GearInstanceProperty> equippedBySlot =
                    new Dictionary<string, GearInstanceProperty>();
                List<GearInstanceProperty> equipped = s.GetEquippedGears(type);
                if (equipped != null)
                {
                    foreach (GearInstanceProperty eg in equipped)
                    {
                        if (eg != null && !string.IsNullOrEmpty(eg.SlotType))
                        {
                            // If two gears report the same slot, the later one wins.
                            equippedBySlot[eg.SlotType] = eg;
                        }
                    }
                }

                // MinGain example: a baseline of 50,000 with AutoEquipMinGainPercent 0.5 gives
                // 250. A negative percent is clamped to 0, making the threshold 0.
                contexts.Add(new EquipHeroContext
                {
                    Type = type, Prop = prop,
                    Baseline = baseline,
                    MinGain = baseline * Math.Max(0d, AutoEquipMinGainPercent) * 0.01d,
                    EquippedBySlot = equippedBySlot,
                    ScoreBySignature = new Dictionary<string, double>()
                });
            }

            int heroCount = contexts.Count;
            if (heroCount == 0)
            {
                return result;
            }

            List<string> resolvedSlots = ResolveSlotTypes(inventory, player);
            int[] assignment = new int[heroCount];

            foreach (string slot in resolvedSlots)
            {
                List<GearInstanceProperty> cands = new List<GearInstanceProperty>();
                List<string> sigs = new List<string>();
                Dictionary<string, int> limit = new Dictionary<string, int>();

                foreach (GearInstanceProperty g in inventory)
                {
                    if (g == null || g.SlotType != slot) continue;
                    if (g.EquippedCreatureType != CreatureType.NONE) continue;
                    if (g.Locked && !AutoEquipUseLocked) continue;
                    // Gears awaiting confirmation or cooling down after failed sends are left out,
                    // so they are not sent again meanwhile.
                    if (IsEquipPending(g.InstanceId)) continue;
                    if (IsEquipCoolingDown(g.InstanceId)) continue;

                    string sig = GearStatSignature(g);
                    int used;
                    limit.TryGetValue(sig, out used);
                    // Each hero takes at most one gear per slot, so copies with the same stats
                    // beyond heroCount can never all be placed. With 3 heroes and 5 identical
                    // rings, only the first 3 are scored.
                    if (used >= heroCount) continue; // one equal copy per hero is enough
                    limit[sig] = used + 1;

                    cands.Add(g);
                    sigs.Add(sig);
                }
                if (cands.Count == 0) continue;

                // gain[h,c] = estimated class Power_h(with candidate_c in this slot) - Power_h(now).
                // An unusable candidate is marked with negative infinity.
                double[,] gain = new double[heroCount, cands.Count];
                for (int h = 0; h < heroCount; h++)
                {
                    EquipHeroContext ctx = contexts[h];
                    GearInstanceProperty current;
                    ctx.EquippedBySlot.TryGetValue(slot, out current);

                    for (int c = 0; c < cands.Count; c++)
                    {
                        GearInstanceProperty cand = cands[c];
                        if (!IsUsableCandidate(player, cand, ctx.Type))
                        {
                            gain[h, c] = double.NegativeInfinity;
                            continue;
                        }

                        // The cache key joins slot and stat signature. It holds for this scan
                        // only: current is the same for every candidate of one hero and slot, and
                        // the contexts are rebuilt on every call.
                        string ckey = slot + "\u0001" + sigs[c];
                        double after;
                        if (!ctx.ScoreBySignature.TryGetValue(ckey, out after))
                        {
                            after = ScoreHeroWith(ctx.Prop, s, ctx.Type, cand, current);
                            ctx.ScoreBySignature[ckey] = after;
                        }
                        gain[h, c] = EquipSwapValue(ctx.Baseline, after, cand, current, ctx.MinGain, cd);
                    }
                }

                // Assign at most one candidate per hero for this slot.
                SolveSlotAssignment(gain, heroCount, cands.Count, assignment);
                for (int h = 0; h < heroCount; h++)
                {
                    // A negative entry means the solver gave this hero nothing in this slot. The
                    // array is reused for every slot and overwritten by each solve.
                    int c = assignment[h];
                    if (c < 0) continue;
                    EquipHeroContext ctx = contexts[h];
                    GearInstanceProperty current;
                    ctx.EquippedBySlot.TryGetValue(slot, out current);

                    result.Add(new EquipUpgrade
                    {
                        Hero = ctx.Type,
                        Slot = slot,
                        Candidate = cands[c],
                        Replaced = current,
                        CandidatePower = ctx.Baseline + gain[h, c],
                        CurrentPower = ctx.Baseline,
                        Gain = gain[h, c]
                    });
                }
            }

            // Largest gain first.
            result.Sort(delegate(EquipUpgrade a, EquipUpgrade b) { return b.Gain.CompareTo(a.Gain); });
            return result;
        }

        /// <summary>
        /// Fallbacks: a null gear gives "Gear", an unknown gear id gives "Gear #id", and without
        /// the text table the raw alias is used.
        /// </summary>
        private static string ResolveGearInstanceName(GearInstanceProperty gear, CommonData cd)
        {
            if (gear == null)
            {
                return "Gear";
            }

            GearItemData data = cd != null ? cd.GetGearData(gear.GearId) : null;
            if (data == null)
            {
                return "Gear #" + gear.GearId;
            }

            if (SingletonObject<DataText>.Instance != null && !string.IsNullOrEmpty(data.NameAlias))
            {
                return SingletonObject<DataText>.Instance.GetText(data.NameAlias);
            }

            return data.NameAlias ?? "Gear #" + gear.GearId;
        }

        /// <summary>
        /// Equips banked upgrades through the game's own EquipGear entry point.
        /// Returns the number actually equipped.
        ///
        /// Offline, each equip is checked before the next, and when the game refuses one
        /// the status line says why.
        ///
        /// Online, the first sent request is tagged pending and the call returns;
        /// `ResolvePendingEquip` confirms it once the reply lands. `online` comes from the
        /// caller so this does not reach back into TordeTec.OnlineMode.
        /// </summary>
        /// <param name="upgrades">upgrade list from FindEquipUpgrades</param>
        /// <param name="online">true while an online session is active (equip is async)</param>
        /// <returns>swaps confirmed this call (always 0 online; see ResolvePendingEquip)</returns>
        private static int ApplyEquipUpgrades(Player player, CommonData cd, List<EquipUpgrade> upgrades, bool online)
        {
            PropertyStorage s = player.Storage;
            int applied = 0;
            string lastRefusal = null; // most recent reason the game declined

            // Each result is re-checked against the live state before the swap.
            foreach (EquipUpgrade up in upgrades)
            {
                HeroStatusProperty hero = ResolveEquipHero(s, up.Hero);
                if (hero == null)
                {
                    lastRefusal = up.Hero + " is not unlocked.";
                    continue;
                }
                // The snapshot is from the start of the pass; a gear equipped earlier in this
                // same pass can change what fits where.
                if (!IsUsableCandidate(player, up.Candidate, up.Hero))
                {
                    lastRefusal = string.Format(ModLang.L("{0} cannot be worn by {1} any more (level, class or lock changed)."),
                        ResolveGearInstanceName(up.Candidate, cd), up.Hero);
                    continue;
                }

                GearInstanceProperty current = s.GetEquippedGearBySlot(up.Hero, up.Slot);

                // Re-score against the live equipment, exactly as the scan did.
                double liveBaseline = ScoreHeroWith(hero, s, up.Hero, null, null);
                double after = ScoreHeroWith(hero, s, up.Hero, up.Candidate, current);
                if (double.IsNegativeInfinity(liveBaseline) || double.IsNegativeInfinity(after))
                {
                    lastRefusal = "Could not score " + up.Hero + " reliably, so nothing was swapped.";
                    continue;
                }
                // This is the same threshold as in FindEquipUpgrades, recomputed from the live
                // baseline.
                double minGain = liveBaseline * Math.Max(0d, AutoEquipMinGainPercent) * 0.01d;
                double gainNow = EquipSwapValue(liveBaseline, after, up.Candidate, current, minGain, cd);
                // A swap that no longer gains is skipped without a refusal message, since the game
                // did not refuse anything.
                if (double.IsNegativeInfinity(gainNow) || gainNow <= 0d) continue;

                if (!player.EquipGear(up.Candidate.InstanceId, up.Hero))
                {
                    lastRefusal = DescribeEquipRefusal(player, up, cd);
                    continue;
                }

                // The gear is marked in both modes, so later scans skip it while IsEquipPending
                // reports it.
                MarkEquipPending(up.Candidate.InstanceId);

                string nameOnline = ResolveGearInstanceName(up.Candidate, cd);
                string replacedOnline = current != null
                    ? " over <b>" + ResolveGearInstanceName(current, cd) + "</b>"
                    : " into an empty slot";
                // Percent gain against live Power: 20,000 -> 21,000 gives 5.00. A zero or negative
                // baseline is shown as 100.
                double livePctOnline = liveBaseline > 0d
                    ? (after - liveBaseline) / liveBaseline * 100d : 100d;

                if (online)
                {
                    // The request is in flight. Do not count it, and send nothing more until it settles.
                    BeginPendingEquip(up, nameOnline, replacedOnline, liveBaseline, after, livePctOnline);
                    // Returning here leaves the rest of the list unsent. The next call re-scans
                    // once ResolvePendingEquip has settled this request.
                    return 0;
                }

                applied++;
                LastEquipStatus = string.Format(ModLang.L("Equipped <color=#66FF66><b>{0}</b></color>{1} on <b>{2}</b> [{3}] | Power <b>{4:N0}</b> -> " +
                                   "<color=#66FF66><b>{5:N0}</b></color> (+{6:F2}%)"), nameOnline, replacedOnline, up.Hero, up.Slot, liveBaseline, after, livePctOnline);
            }

            // The refusal reason replaces the status only when nothing at all was equipped, so a
            // successful swap's message stays.
            if (applied == 0 && lastRefusal != null)
            {
                LastEquipStatus = "<color=#FFCC44>Blocked:</color> " + lastRefusal;
            }

            return applied;
        }

        /// <summary>
        /// Why the game turned down a single banked upgrade, phrased for the operator.
        /// </summary>
        private static string DescribeEquipRefusal(Player player, EquipUpgrade up, CommonData cd)
        {
            string name = ResolveGearInstanceName(up.Candidate, cd);

            // RejectActBossChange blocks every gear and skill change during an act boss fight.
            if (player.RejectActBossChange(0L))
                return "the game refuses gear changes during an act boss fight.";

            // Online refusals come from the server or from a waiting request, so the reasons below
            // this block apply offline only.
            if (TordeTec.OnlineMode.Enabled)
            {
                if (player.SkillPresetSelectionPending)
                    return "the game is waiting for you to pick a skill preset. Open the skill screen and choose one, then auto-equip resumes.";
                if (IsOnlineActionInFlight("Equip"))
                    return "another equip request is still in flight; retrying shortly.";
                return "the server refused the equip request for " + name + ".";
            }

            if (!player.CanEquipLevel(up.Candidate.InstanceId, up.Hero))
                return name + " needs a higher " + up.Hero + " level.";

            return "the game refused to equip " + name + ".";
        }

        /// <summary>
        /// Read-only check for the game's own in-flight action table, so auto-equip does not stack
        /// a second identical request while one is still waiting. Reflection is confined to the
        /// mod and only used to delay or report; the equip call still goes through the game.
        /// </summary>
        private static bool IsOnlineActionInFlight(string tag)
        {
            try
            {
                Player player = SingletonObject<Player>.Instance;
                if (player == null)
                    return false;

                // The field is private to Player and is read by name. When it is missing, of
                // another type, or the read throws, the result is false, meaning nothing is
                // reported in flight.
                BindingFlags bindingFlags = BindingFlags.Instance | BindingFlags.NonPublic;
                FieldInfo field = typeof(Player).GetField("_onlineActionsInFlight", bindingFlags);
                System.Collections.Generic.HashSet<string> tags = field != null
                    ? field.GetValue(player) as System.Collections.Generic.HashSet<string>
                    : null;
                return tags != null && tags.Contains(tag);
            }
            catch
            {
                return false;
            }
        }

        // ---- Confirm-before-commit handling (online) ----

        private static bool IsEquipCoolingDown(long instanceId)
        {
            float until;
            if (!_equipCooldown.TryGetValue(instanceId, out until)) return false;
            // Expired entries are removed on lookup, so the table holds only gears still cooling
            // down.
            if (Time.realtimeSinceStartup >= until)
            {
                _equipCooldown.Remove(instanceId);
                return false;
            }
            return true;
        }

        private static void BeginPendingEquip(
            EquipUpgrade up, string name, string replaced,
            double livePower, double newPower, double pct)
        {
            int prev;
            // prev is 0 when the gear has no recorded failure, so a first send gets Attempts = 1.
            _equipFailures.TryGetValue(up.Candidate.InstanceId, out prev);

            // Deadline is 8 seconds of real time. realtimeSinceStartup keeps running when
            // Time.timeScale is changed or the game is paused.
            _pendingEquip = new PendingEquip
            {
                InstanceId = up.Candidate.InstanceId,
                Hero = up.Hero, Slot = up.Slot,
                Name = name, Replaced = replaced,
                LivePower = livePower, NewPower = newPower, Pct = pct,
                Deadline = Time.realtimeSinceStartup + 8f,
                Attempts = prev + 1
            };

            LastEquipStatus = string.Format(ModLang.L("Sent equip for <b>{0}</b> on <b>{1}</b> [{2}] - waiting for the server to confirm it."), name, up.Hero, up.Slot);
        }

        // Runs at the top of every pass. Reports at most ONE confirmed equip per call.
        //
        // Returns 1 when the pending equip was confirmed, 0 when nothing is pending or the
        // request was given up / queued for a retry, and -1 while it is still waiting before
        // its deadline.
        private static int ResolvePendingEquip(Player player)
        {
            if (_pendingEquip == null) return 0;

            PendingEquip pe = _pendingEquip;
            GearInstanceProperty now = player.Storage.GetEquippedGearBySlot(pe.Hero, pe.Slot);

            // Confirmation is read from storage, not from a reply. The request counts as applied
            // only once the slot actually holds the sent instance.
            if (now != null && now.InstanceId == pe.InstanceId)
            {
                _pendingEquip = null;
                _equipFailures.Remove(pe.InstanceId);
                LastEquipStatus = string.Format(ModLang.L("Equipped <color=#66FF66><b>{0}</b></color>{1} on <b>{2}</b> [{3}] | Power <b>{4:N0}</b> -> " +
                                   "<color=#66FF66><b>{5:N0}</b></color> (+{6:F2}%)"), pe.Name, pe.Replaced, pe.Hero, pe.Slot, pe.LivePower, pe.NewPower, pe.Pct);
                return 1;
            }

            // Hold everything until the request settles.
            if (Time.realtimeSinceStartup < pe.Deadline) return -1;

            _pendingEquip = null;
            // Three unconfirmed sends end the retries. The failure count is dropped and the gear
            // sits out EquipCooldownSeconds, so scans skip it and try the next best item. After
            // the cooldown it starts again from attempt 1.
            if (pe.Attempts >= 3)
            {
                _equipFailures.Remove(pe.InstanceId);
                _equipCooldown[pe.InstanceId] = Time.realtimeSinceStartup + EquipCooldownSeconds;
                LastEquipStatus = string.Format(ModLang.L("<color=#FF6666>Gave up on {0}</color> for <b>{1}</b> [{2}] after {3} attempts - the server never confirmed it. Trying the next best item and coming back to this one later."), pe.Name, pe.Hero, pe.Slot, pe.Attempts);
            }
            else
            {
                // Below three, the attempt count is kept per gear. If the next scan picks the same
                // gear again, BeginPendingEquip continues counting from it, so three timed-out
                // sends read as attempts 1, 2 and 3.
                _equipFailures[pe.InstanceId] = pe.Attempts;
                LastEquipStatus = string.Format(ModLang.L("<color=#FFCC44>{0} was not confirmed by the server</color> (attempt {1} of {2}) - retrying."), pe.Name, pe.Attempts, 3);
            }
            return 0;
        }

        /// <summary>
        /// One Auto Equip run over the whole unequipped inventory.
        ///
        /// Online, only one equip request is in flight at a time: a run sends it and stops,
        /// and the next call re-scores against the live storage once the reply has applied.
        /// Offline, passes repeat until nothing changes, the pass cap is reached or the
        /// time budget runs out.
        /// </summary>
        public static int PerformAutoEquipBestItems()
        {
            Player player = SingletonObject<Player>.Instance;
            if (player == null || player.Storage == null)
            {
                LastEquipStatus = "Waiting for the game to finish loading.";
                return 0;
            }

            CommonData cd = (SingletonObject<DataGame>.Instance != null)
                ? SingletonObject<DataGame>.Instance.CommonData : null;
            if (cd == null)
            {
                LastEquipStatus = "Waiting for the game to finish loading.";
                return 0;
            }

            // An act boss fight blocks every gear/skill change anyway.
            if (player.RejectActBossChange(0L))
            {
                LastEquipStatus = "Paused: act boss fight in progress.";
                return 0;
            }

            bool online = OnlineMode.Enabled;

            // Settle any equip sent earlier before starting a new one.
            int confirmed = ResolvePendingEquip(player);
            // -1 means an equip is still awaiting confirmation before its deadline, so this call
            // does nothing else.
            if (confirmed < 0) return 0;
            // A confirmed equip ends this call after syncing stats. The next call scans against
            // the updated equipment.
            if (confirmed > 0)
            {
                SyncClassStatsToLivingHeroesStatic();
                return confirmed;
            }

            // Online, no gear change goes through until a skill preset is picked.
            if (online && player.SkillPresetSelectionPending)
            {
                LastEquipStatus = "<color=#FFCC44>Paused:</color> the game is waiting for you to pick a skill preset. Open the skill screen and choose one - no gear change can go through until then.";
                return 0;
            }

            if (online && IsOnlineActionInFlight("Equip"))
            {
                // Wait for the outstanding equip to land instead of piling a second one onto the queue.
                LastEquipStatus = "Waiting for an equip request already in flight.";
                return 0;
            }

            if (player.Storage.GetGearInventory().Count == 0)
            {
                LastEquipStatus = "No gear in the inventory yet.";
                return 0;
            }

            int applied = 0;
            int passes = 0;

            // A soft time budget on top of the pass cap, so a large bag does not stall the UI.
            Stopwatch clock = Stopwatch.StartNew();

            // Settle passes: after a swap the remaining candidates are re-scored against the new
            // equipment. A pass that equipped nothing leaves the storage untouched, so it stops.
            // Online a single pass is run, since the equip only lands later.
            int maxPasses = online ? 1 : Math.Max(1, AutoEquipMaxPasses);

            // The time check runs only after a pass, so at least one pass always runs, and a
            // single pass can overrun AutoEquipBudgetMs. A budget of zero or less is treated as 1
            // ms.
            while (passes < maxPasses)
            {
                List<EquipUpgrade> fresh = FindEquipUpgrades(player, cd);
                // This is the count from the latest scan. It is read below to decide whether to
                // replace the status line.
                LastEquipPendingUpgrades = fresh.Count;

                // Reserve the candidates so combining and selling leave them alone.
                ReserveEquipCandidates(fresh);

                // The reservation above runs before this check, so it is also given an empty scan.
                if (fresh.Count == 0) break;

                passes++;
                int pass = ApplyEquipUpgrades(player, cd, fresh, online);
                applied += pass;

                // Online: the equip is in flight, not applied.
                if (online) break;

                // No swap was applied this pass, so re-scanning would only reproduce the
                // same result.
                if (pass == 0) break;

                // Spread a large inventory across frames rather than stalling one of them.
                if (clock.ElapsedMilliseconds > Math.Max(1, AutoEquipBudgetMs)) break;
            }

            LastEquipPassCount = passes;

            // Coverage is a read-only pass over the storage.
            try
            {
                LastEquipCoverage = BuildEquipCoverage(player);
            }
            catch
            {
                // A coverage exception must not turn a working equip pass into a visible error.
            }

            if (applied > 0)
            {
                SyncClassStatsToLivingHeroesStatic();
            }
            else if (LastEquipPendingUpgrades == 0 && _pendingEquip == null)
            {
                // Only overwrite the status line when nothing was banked this call and nothing is
                // awaiting confirmation, so a real reason is never clobbered.
                LastEquipStatus = ExplainNothingToEquip(player, cd);
            }

            return applied;
        }

        /// <summary>
        /// Why a zero-swap pass equipped nothing, in the player's terms. Classifies every
        /// unequipped gear by its FIRST blocker.
        /// </summary>
        private static string ExplainNothingToEquip(Player player, CommonData cd)
        {
            PropertyStorage s = player.Storage;

            // A class the game has not unlocked yet cannot be dressed.
            int unlockedCount = 0;
            foreach (CreatureType type in EquipHeroClasses)
            {
                if (ResolveEquipHero(s, type) != null)
                    unlockedCount++;
            }
            if (unlockedCount == 0)
                return "<color=#FF6666>No unlocked class found.</color> Auto-equip needs at least one hero.";

            int unequipped = 0;
            int lockedOut = 0; // locked and Use locked items is off
            int tooLow    = 0; // every class's level lock says no

            foreach (GearInstanceProperty g in s.GetGearInventory())
            {
                if (g == null || g.EquippedCreatureType != CreatureType.NONE) continue;
                unequipped++;

                if (g.Locked && !AutoEquipUseLocked)
                {
                    lockedOut++;
                    continue;
                }

                bool attemptable = false;
                foreach (CreatureType type in EquipHeroClasses)
                {
                    if (ResolveEquipHero(s, type) == null) continue;
                    if (!player.CanEquipLevel(g.InstanceId, type)) continue;
                    attemptable = true;
                    break;
                }
                // A gear that no unlocked class has the level for counts as tooLow. Locked gears
                // were already counted and never reach this check.
                if (!attemptable) tooLow++;
            }

            if (unequipped == 0)
                return "Everything you own is already equipped.";

            // This is checked before the level case. When every spare is locked, tooLow is 0.
            if (lockedOut == unequipped)
                return string.Format(ModLang.L("All {0} spare item(s) are locked, and 'Use locked items' is off."), unequipped);

            // This applies only when every spare is either locked or below every class's level,
            // with at least one of the latter.
            if (tooLow > 0 && tooLow + lockedOut == unequipped)
                return string.Format(ModLang.L("{0} spare item(s) need a higher class level, {1} are locked. Nothing usable yet."), tooLow, lockedOut);

            // Anything else means some spare could be tried, but scoring found no gain for it.
            return string.Format(ModLang.L("Optimal: none of the {0} spare item(s) makes any class stronger."), unequipped);
        }

        /// <summary>
        /// Per-class slot report: which slots have a gear on, and why an empty slot is empty.
        /// Called after a pass, never on a per-frame path.
        /// </summary>
        public static string BuildEquipCoverage(Player player)
        {
            // An empty string means no report, not an error.
            if (player == null || player.Storage == null) return "";

            PropertyStorage s = player.Storage;
            List<GearInstanceProperty> inventory = s.GetGearInventory();
            StringBuilder sb = new StringBuilder(256);

            foreach (CreatureType type in EquipHeroClasses)
            {
                if (ResolveEquipHero(s, type) == null) continue;

                List<GearInstanceProperty> equipped = s.GetEquippedGears(type);
                HashSet<string> coveredSlots = new HashSet<string>();
                if (equipped != null)
                {
                    foreach (GearInstanceProperty eg in equipped)
                        if (eg != null && !string.IsNullOrEmpty(eg.SlotType))
                            coveredSlots.Add(eg.SlotType);
                }

                List<string> gaps = new List<string>();
                foreach (string slot in GearSlotTypes)
                {
                    if (coveredSlots.Contains(slot)) continue;

                    // Why this slot is empty: each spare gear is counted by its first blocker.
                    int owned = 0;
                    // Each spare is counted once, by its first blocker in this order: class tag,
                    // level, lock, pending or cooling down.
                    int wrongTag = 0, tooLow = 0, locked = 0, inFlight = 0, usable = 0;

                    foreach (GearInstanceProperty g in inventory)
                    {
                        if (g == null || g.SlotType != slot) continue;
                        if (g.EquippedCreatureType != CreatureType.NONE) continue;
                        owned++;

                        // Gear tagged with no class, with COMMON or with this class passes. Any
                        // other tag marks it for another class only.
                        if (!string.IsNullOrEmpty(g.CreatureType)
                            && g.CreatureType != "COMMON" && g.CreatureType != type.ToString())
                        {
                            wrongTag++;
                        }
                        else if (!player.CanEquipLevel(g.InstanceId, type))
                        {
                            tooLow++;
                        }
                        else if (g.Locked && !AutoEquipUseLocked)
                        {
                            locked++;
                        }
                        else if (IsEquipPending(g.InstanceId) || IsEquipCoolingDown(g.InstanceId))
                        {
                            inFlight++;
                        }
                        else
                        {
                            usable++;
                        }
                    }

                    string reason;
                    // The reason follows a different priority from the per-gear order: one usable
                    // spare makes the slot "queued" even if others are blocked. "queued" only
                    // means a spare passes these checks; scoring may still find no gain.
                    if (owned == 0) reason = "none owned";
                    else if (usable > 0) reason = "queued";
                    else if (inFlight > 0) reason = "retrying later";
                    else if (tooLow > 0) reason = "level too low";
                    else if (locked > 0) reason = "locked";
                    else if (wrongTag > 0) reason = "other class only";
                    else reason = "none usable";

                    gaps.Add(slot + " (" + reason + ")");
                }

                // Shows filled over total across GearSlotTypes, e.g. 5/7 with two gaps listed.
                sb.Append("<b>").Append(type).Append("</b> ")
                  .Append(GearSlotTypes.Length - gaps.Count).Append('/').Append(GearSlotTypes.Length);
                if (gaps.Count > 0)
                {
                    sb.Append(" - empty: ").Append(string.Join(", ", gaps.ToArray()));
                }
                sb.Append('\n');
            }

            // Drops the final newline. The result is empty when no class is unlocked.
            return sb.ToString().TrimEnd('\n');
        }

        /// <summary>
        /// Read-only confirmation: rescans every slot and says whether the current equipment is
        /// already optimal, without equipping anything.
        /// Backs the panel's "Verify optimal" button.
        /// </summary>
        public static string VerifyAutoEquipOptimal()
        {
            Player player = SingletonObject<Player>.Instance;
            if (player == null || player.Storage == null)
            {
                return "Player data unavailable.";
            }

            CommonData cd = (SingletonObject<DataGame>.Instance != null)
                ? SingletonObject<DataGame>.Instance.CommonData : null;
            if (cd == null)
            {
                return "Game data unavailable.";
            }

            Stopwatch sw = Stopwatch.StartNew();
            List<EquipUpgrade> upgrades = FindEquipUpgrades(player, cd);
            // The timing covers the scan only, not the coverage report.
            sw.Stop();

            // A verification scan is a full slot rescan, so reserve its candidates like a real
            // pass does.
            ReserveEquipCandidates(upgrades);

            // The per-class coverage report rides along with this scan as well.
            try
            {
                LastEquipCoverage = BuildEquipCoverage(player);
            }
            catch
            {
                // Coverage is descriptive; the verification result must survive without it.
            }

            LastEquipPendingUpgrades = upgrades.Count;
            if (upgrades.Count == 0)
            {
                LastEquipStatus = string.Format(ModLang.L("<color=#66FF66>VERIFIED OPTIMAL</color> - 0 improving swaps across all heroes and slots ({0} ms)."), sw.ElapsedMilliseconds);
                return LastEquipStatus;
            }

            // upgrades[0] is the largest gain because FindEquipUpgrades sorts its result.
            EquipUpgrade best = upgrades[0];
            // The percent is Gain over current Power: 500 on 25,000 gives +2.00. A non-positive
            // current Power shows 100.
            LastEquipStatus = string.Format(
                ModLang.L("<color=#FFCC44>NOT OPTIMAL</color> - {0} swap(s) pending. Best: <b>{1}</b> [{2}] +{3:F2}% ({4} ms)."),
                upgrades.Count, best.Hero, best.Slot,
                best.CurrentPower > 0d ? best.Gain / best.CurrentPower * 100d : 100d,
                sw.ElapsedMilliseconds);
            return LastEquipStatus;
        }

        /// <summary>
        /// Runs up to maxBatches nine-into-one combines, each over a fresh snapshot, since a
        /// combine consumes nine gears and adds one. Returns the number of combines. A maxBatches
        /// of 0 or less combines nothing.
        /// </summary>
        public static int PerformCombineBatch(int maxBatches = 1)
        {
            Player player = SingletonObject<Player>.Instance;
            if (player == null || player.Storage == null) return 0;

            int bsLevel = player.GetBlacksmithLevel();
            int combinesPerformed = 0;

            // Online, one batch per call.
            if (OnlineMode.Enabled && maxBatches > 1) maxBatches = 1;

            for (int b = 0; b < maxBatches; b++)
            {
                // Take a fresh inventory snapshot per batch.
                List<GearInstanceProperty> snapshot = new List<GearInstanceProperty>(player.Storage.GetGearInventory());
                if (snapshot.Count == 0) break;

                bool batchPerformed = false;

                // Process from Band 1 up to Band 8
                for (int band = 0; band < 8; band++)
                {
                    // Skip invalid configurations
                    if (!CubeBandRules.IsValidBand(band)) continue;

                    // Strictly Level-gated! Cannot combine if Blacksmith is too low.
                    if (!CubeBandRules.IsUnlocked(band, bsLevel)) continue;

                    // Process each grade from 0 (R1) to 6 (E1) within this band
                    for (int gradeIdx = 0; gradeIdx < 7; gradeIdx++)
                    {
                        if (!AnyGearCombineAtGrade(gradeIdx)) continue;

                        List<long> matchingIds = new List<long>();
                        foreach (GearInstanceProperty g in snapshot)
                        {
                            if (g != null &&
                                g.EquippedCreatureType == CreatureType.NONE &&
                                !g.Locked &&
                                !IsReservedForEquip(g) &&
                                !IsTowerFarmGear(g.InstanceId) &&
                                g.Level >= CombineMinLevel &&
                                g.Level <= CombineMaxLevel &&
                                CubeBandRules.InBand(band, g.Level) &&
                                GearDomainRules.InstanceGradeIndex(g) == gradeIdx &&
                                GearCombineAllowed(g, gradeIdx))
                            {
                                matchingIds.Add(g.InstanceId);
                                // Only the first nine matches in inventory order are taken.
                                if (matchingIds.Count >= 9) break;
                            }
                        }

                        if (matchingIds.Count >= 9)
                        {
                            // Execute the game's 9-into-1 combine.
                            GearInstanceProperty result = player.SynthesizeGears(matchingIds, band);
                            // A null result falls through to the next grade in the same band
                            // instead of ending the batch.
                            if (result != null)
                            {
                                combinesPerformed++;
                                // Counts the nine gears consumed, not the one produced.
                                TotalGearsCombined += 9;
                                // Band is shown 1-based.
                                LastCombineStatus = string.Format(ModLang.L("Combined 9x {0} (Band {1}: Lvl {2}-{3})"), ColoredGradeLabel(gradeIdx + 1), band + 1, CubeBandRules.BandMin[band], CubeBandRules.BandMax[band]);
                                // One combine per batch: both loops are left so the next batch
                                // rescans.
                                batchPerformed = true;
                                break;
                            }
                        }
                    }
                    if (batchPerformed) break;
                }

                // A batch with no combine changed nothing, so a further batch would scan the same
                // inventory.
                if (!batchPerformed) break;
            }

            return combinesPerformed;
        }

        public static int PerformSellBatch(int maxItems = 50)
        {
            Player player = SingletonObject<Player>.Instance;
            if (player == null || player.Storage == null) return 0;

            if (!player.IsSellUnlocked())
            {
                LastSellStatus = "Blacksmith level too low to sell items (Need Lvl 2+).";
                return 0;
            }
            // Online, one cube sale of at most 9 gears per call goes to the server (SellGears is the offline sale).
            if (OnlineMode.Enabled && maxItems > 9) maxItems = 9;

            List<GearInstanceProperty> inventory = new List<GearInstanceProperty>(player.Storage.GetGearInventory());
            if (inventory.Count == 0)
            {
                LastSellStatus = "No gear in the inventory.";
                return 0;
            }

            int maxUnlockDiff = player.GetMaxUnlockedDifficultyForRules();
            int itemsSold = 0;
            List<long> sellQueue = new List<long>();
            // Holding applies only while the Forge XP Farm and its hold option are on and the bag
            // is not under pressure. Under pressure, every matching gear is sold.
            bool holdingForXp = ForgeXpFarmEnabled && ForgeFarmHoldSell && !IsBagUnderPressure(player);
            int blacksmithLevelNow = player.GetBlacksmithLevel();

            foreach (GearInstanceProperty g in inventory)
            {
                if (g != null &&
                    g.EquippedCreatureType == CreatureType.NONE &&
                    !g.Locked &&
                    !IsReservedForEquip(g) &&
                    !IsTowerFarmGear(g.InstanceId) &&
                    g.Level >= SellMinLevel &&
                    g.Level <= SellMaxLevel &&
                    CubeBandRules.IsSellableGearLevel(g.Level, maxUnlockDiff))
                {
                    int tierIdx = GearDomainRules.InstanceGradeIndex(g);
                    if (tierIdx < 0 || !GearSellAllowed(g, tierIdx)) continue;

                    // Hold gear the Forge XP Farm can use until the bag is under pressure.
                    if (holdingForXp && IsForgeFarmSynthCandidate(g, blacksmithLevelNow)) { itemsSold++; continue; }

                    long val = 0L;
                    // A price lookup that throws counts as 0, and gear worth 0 is not queued.
                    try { val = (long)player.GetGearSellPrice(g.InstanceId); } catch { val = 0L; }

                    if (val > 0L)
                    {
                        sellQueue.Add(g.InstanceId);
                        // At most maxItems gears go into one SellGears call.
                        if (sellQueue.Count >= maxItems) break;
                    }
                }
            }

            if (sellQueue.Count > 0)
            {
                long earnedGold = OnlineMode.Enabled ? player.SellCombined(sellQueue, null, false) : player.SellGears(sellQueue);
                TotalGoldFromAutoSell += earnedGold;
                TotalGearsSold += sellQueue.Count;
                LastSellStatus = string.Format(ModLang.L("Sold {0} gears for +{1:N0} Gold!"), sellQueue.Count, earnedGold);
                // Returns the number queued. earnedGold is what SellGears reported.
                return sellQueue.Count;
            }


            // The hold message shows only when nothing was queued for sale.
            if (itemsSold > 0)
            {
                int bagCap = 0, bagOcc = 0;
                try { bagCap = player.GetInventoryCapacity(); bagOcc = player.GetOccupiedInventoryCount(); }
                catch { /* keep 0 */ }
                LastSellStatus = string.Format(ModLang.L("Holding {0} matching gear(s) for Forge XP Farm. Selling starts when the bag is {1}% full (now {2}/{3})."),
                    itemsSold, ForgeFarmBagPressurePct, bagOcc, bagCap);
            }
            else
            {
                LastSellStatus = "No gear matches the selected categories, rarities and level range.";
            }
            return 0;
        }

        // Nominal base weights per stat.
        private static double BaseAbilityWeight(AbilityType a)
        {
            // Stats not listed weigh 10.
            switch (a)
            {
                case AbilityType.ATTACK_DAMAGE: return 100.0;
                case AbilityType.MAGIC_DAMAGE: return 90.0;
                case AbilityType.CRI_CHANCE: return 85.0;
                case AbilityType.BACK_ATTACK_DAMAGE: return 80.0;
                case AbilityType.FRONT_ATTACK_AVADE: return 78.0;
                case AbilityType.CRI_CHANCE_AVADE: return 75.0;
                case AbilityType.MAGIC_AVADE: return 70.0;
                case AbilityType.CRI_DAMAGE: return 65.0;
                case AbilityType.LUCK: return 60.0;              // Luck
                case AbilityType.HP: return 58.0;                // Max HP
                case AbilityType.MAGIC_DURATION: return 45.0;    // Magic Duration
                case AbilityType.CRI_RESIST: return 42.0;
                case AbilityType.SKILL_COOLDOWN: return 40.0;    // Skill Cooldown Decrease
                case AbilityType.GOLD: return 40.0;              // Gold Gain
                case AbilityType.REGENERATION_HP: return 35.0;   // HP Recovery
                case AbilityType.HP_DRAIN: return 32.0;          // Lifesteal
                case AbilityType.EXP: return 30.0;               // EXP Gain
                case AbilityType.ATTACK_SPEED: return 25.0;      // Attack Speed
                case AbilityType.SPEED: return 25.0;             // Movement Speed
                case AbilityType.ATTACK_AVADE: return 20.0;
                case AbilityType.MAGIC_CRI_AVADE: return 20.0;
                case AbilityType.MAGIC_CRI_CHANCE: return 18.0;
                case AbilityType.MAGIC_CRI_RESIST: return 15.0;
                default: return 10.0;
            }
        }

        // Per-class multipliers on the base stat weights.
        private static double ClassAbilityMultiplier(CreatureType type, AbilityType a)
        {
            // Final weight example: WARRIOR Attack Speed is 25 x 1.8 = 45, above its Skill
            // Cooldown at 40 x 1.0. Classes not listed and stats not named keep 1.0.
            switch (type)
            {
                case CreatureType.WARRIOR:
                    if (a == AbilityType.REGENERATION_HP || a == AbilityType.EXP || a == AbilityType.HP_DRAIN) return 2.0;
                    if (a == AbilityType.ATTACK_SPEED) return 1.8;
                    if (a == AbilityType.ATTACK_AVADE || a == AbilityType.MAGIC_CRI_CHANCE) return 1.5;
                    if (a == AbilityType.CRI_RESIST) return 1.3;
                    return 1.0;

                case CreatureType.THIEF:
                    if (a == AbilityType.ATTACK_DAMAGE) return 1.3;
                    if (a == AbilityType.CRI_RESIST) return 1.3;
                    if (a == AbilityType.MAGIC_DAMAGE || a == AbilityType.CRI_DAMAGE) return 1.2;
                    if (a == AbilityType.FRONT_ATTACK_AVADE || a == AbilityType.REGENERATION_HP) return 1.1;
                    return 1.0;

                case CreatureType.ARCHER:
                    if (a == AbilityType.FRONT_ATTACK_AVADE) return 1.5;
                    if (a == AbilityType.BACK_ATTACK_DAMAGE || a == AbilityType.CRI_CHANCE_AVADE) return 1.4;
                    if (a == AbilityType.MAGIC_DAMAGE || a == AbilityType.SPEED) return 1.2;
                    return 1.0;

                case CreatureType.WIZARD:
                    if (a == AbilityType.ATTACK_DAMAGE || a == AbilityType.CRI_CHANCE_AVADE) return 1.3;
                    if (a == AbilityType.BACK_ATTACK_DAMAGE || a == AbilityType.CRI_DAMAGE) return 1.2;
                    if (a == AbilityType.MAGIC_AVADE) return 1.1;
                    return 1.0;

                case CreatureType.PRIEST:
                    if (a == AbilityType.CRI_CHANCE) return 1.6;
                    if (a == AbilityType.MAGIC_AVADE) return 1.4;
                    if (a == AbilityType.LUCK || a == AbilityType.HP) return 1.3;
                    if (a == AbilityType.MAGIC_DURATION) return 1.2;
                    return 1.0;
            }
            return 1.0;
        }

        /// <summary>
        /// The hero id the storage uses for a class.
        /// </summary>
        public static int GetClassHeroId(CreatureType type)
        {
            // A class whose enum value is 3 maps to (3 - 1) * 100 + 1 = 201. A value of 0 gives
            // -99.
            return ((int)type - 1) * 100 + 1;
        }

        /// <summary>
        /// A class's current hero level, or 0 when the hero has not been unlocked yet.
        /// </summary>
        public static int GetClassHeroLevel(Player player, CreatureType type)
        {
            // 0 also stands in when player or storage is missing, not only for a locked hero.
            if (player == null || player.Storage == null) return 0;

            HeroStatusProperty hsp = player.Storage.GetHeroStatus(type, GetClassHeroId(type));
            if (hsp == null) return 0;

            return hsp.Level;
        }
    }
}
