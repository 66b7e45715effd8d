/*
 * Reports chest-drop statistics and spends the player's gold on rune-tree ("orb") levels
 * automatically. PerformAutoBuyOrbs is the purchase sweep. It first settles earlier buys through
 * ResolveOrbPending. It can then hand control to TryBuyClassUnlockFocus, which uses
 * BuildClassUnlockPath to aim purchases at a locked class. Otherwise it scores, sorts and buys
 * candidate nodes above the gold reserve. Each successful BuyRune adds an entry to the shared
 * _orbPending map with an 8-second expiry, and pending nodes are skipped until a later resolve
 * sees the level rise or the entry expire. TickOrbAutomation runs sweeps on a timer, and the
 * summary methods read the same rune data for display.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using TordeTec;
using GameStruct;

namespace BrateBex
{
    public static partial class ModSettings
    {
        /// <summary>
        /// Builds a read-only snapshot of chest-drop rune progress. Any missing singleton returns
        /// the zeroed summary, and any exception returns whatever fields were already filled before
        /// it was thrown.
        /// </summary>
        public static ChestDropSummary GetChestDropSummary()
        {
            ChestDropSummary s = new ChestDropSummary();
            try
            {
                Player p = SingletonObject<Player>.Instance;
                DataGame game = SingletonObject<DataGame>.Instance;
                // Storage is needed for owned rune levels and box counts, and CommonData for node
                // and level tables. Without them the summary stays at its defaults.
                if (p == null || game == null || game.CommonData == null || p.Storage == null) return s;
                CommonData cd = game.CommonData;

                // The rune bonus is scaled by 0.02 to give a percent: a bonus of 50 becomes 1.0
                // percent.
                s.NormalPercent = p.GetRuneBonus(RuneEffectType.AdditionalNormalInventoryRate) * 0.02;
                s.StageBossPercent = p.GetRuneBonus(RuneEffectType.AdditionalStageBossInventoryRate) * 0.02;

                List<RuneNodeData> list = cd.GetRuneList();
                if (list != null)
                {
                    foreach (RuneNodeData n in list)
                    {
                        // Skips null entries and any node whose effect IsChestDropRateEffect
                        // rejects, so only drop-rate nodes feed the level and gold totals.
                        if (n == null || !IsChestDropRateEffect(n.Effect)) continue;
                        int owned = p.Storage.GetRuneLevel(n.Id);
                        s.DropNodesOwnedLevels += owned;
                        s.DropNodesTotalLevels += n.MaxLevel;
                        // Walks only the levels not yet owned. With owned 3 and MaxLevel 5 it
                        // reads levels 4 and 5. When owned is already at or above MaxLevel the
                        // loop body never runs.
                        for (int lv = owned + 1; lv <= n.MaxLevel; lv++)
                        {
                            RuneLevelData d = cd.GetRuneLevelData(n.Id, lv);
                            if (d == null) continue;
                            // Costs of zero or less are not added, so GoldToMaxDropRate is the
                            // gold still needed for the remaining paid levels.
                            if (d.Cost > 0) s.GoldToMaxDropRate += (long)d.Cost;
                            // Each remaining level's Value gets the same 0.02 scaling as the
                            // current bonus, and the result is routed by effect into the normal or
                            // stage-boss maximum.
                            double bonus = d.Value * 0.02;
                            if (n.Effect == RuneEffectType.AdditionalNormalInventoryRate) s.NormalPercentMax += bonus;
                            else if (n.Effect == RuneEffectType.AdditionalStageBossInventoryRate) s.StageBossPercentMax += bonus;
                        }
                    }
                }
                // Until here the maxima hold only the gains still to buy. Adding the current
                // percent turns them into the total reachable: current 1.0 plus remaining 0.6
                // gives 1.6.
                s.NormalPercentMax += s.NormalPercent;
                s.StageBossPercentMax += s.StageBossPercent;

                // Box types are read by index 0 to 2, and the same index is used for both count
                // and capacity.
                for (int t = 0; t < 3; t++)
                {
                    s.BoxCount[t] = p.Storage.GetRandomBoxCount(t);
                    s.BoxCapacity[t] = p.Storage.GetRandomBoxCapacity(t);
                }
            }
            catch { }
            return s;
        }


        // Orb Circuit data cluster mapping
        private static string GetBranchCluster(OrbBranchPriority prio)
        {
            // Gives the upper-case cluster tag that IsNodeInBranch compares against a node's
            // trimmed, upper-cased Cluster. None, Balanced and unknown values return null, and
            // callers treat null as no cluster.
            switch (prio)
            {
                case OrbBranchPriority.RedBranch: return "RED";
                case OrbBranchPriority.BlueBranch: return "BLUE";
                case OrbBranchPriority.GreenBranch: return "GREEN";
                case OrbBranchPriority.GoldBranch: return "GOLD";
                case OrbBranchPriority.VioletBranch: return "VIOLET";
                case OrbBranchPriority.ChestBranch: return "CHEST";
                default: return null;
            }
        }

        private static bool IsOrbPending(int nodeId)
        {
            // An entry exists from a successful BuyRune until ResolveOrbPending confirms it or
            // lets it expire. Callers use this to avoid buying the same node twice while a buy is
            // unresolved.
            return _orbPending.ContainsKey(nodeId);
        }

        private static void ResolveOrbPending(Player player)
        {
            // With nothing pending, or no player storage to read levels from, there is nothing to
            // confirm.
            if (_orbPending.Count == 0 || player == null || player.Storage == null) return;
            // Finished ids are collected first and removed after the loop, because removing from a
            // Dictionary while enumerating it throws.
            List<int> done = new List<int>();
            foreach (KeyValuePair<int, OrbPendingBuy> kv in _orbPending)
            {
                OrbPendingBuy pb = kv.Value;
                int now = player.Storage.GetRuneLevel(pb.NodeId);
                // Confirmation means the live level is above the level recorded just before
                // BuyRune. A rise of any size counts once, and the text shows the new level.
                if (now > pb.LevelAtSubmit)
                {
                    // Confirmed: the level went up. Only HERE do we count it.
                    TotalOrbsPurchased++;
                    // Cost is the gold figure passed to BuyRune at submit time, not a fresh cost
                    // read.
                    TotalGoldSpentOnOrbs += pb.Cost;
                    string bought = string.Format(ModLang.L("[{0}] {1} to Lv.{2} (-{3:N0} Gold)"), pb.Cluster, pb.Name, now, pb.Cost);
                    LastOrbBoughtText = string.Format("{0} at {1:HH:mm:ss}", bought, DateTime.Now);
                    // RecentOrbsBought is locked because other code may read it. Entries go in
                    // newest first.
                    lock (RecentOrbsBought)
                    {
                        RecentOrbsBought.Insert(0, LastOrbBoughtText);
                        // Caps the history at 10: inserting an 11th entry drops the oldest one
                        // from the end.
                        if (RecentOrbsBought.Count > 10) RecentOrbsBought.RemoveAt(RecentOrbsBought.Count - 1);
                    }
                    LastOrbBuyStatus = string.Format(ModLang.L("Upgraded [{0}] <b>{1}</b> to Lv.{2} (-{3:N0} Gold)"), pb.Cluster, pb.Name, now, pb.Cost);
                    done.Add(kv.Key);
                }
                else if (Time.realtimeSinceStartup >= pb.Expiry)
                {
                    // No confirmation by expiry: release the slot so the next
                    // sweep retries. No purchase was counted.
                    LastOrbBuyStatus = string.Format(ModLang.L("Server did not confirm [{0}] <b>{1}</b> - will retry."), pb.Cluster, pb.Name);
                    // The entry is dropped without touching the totals. Because the node is no
                    // longer pending, the next sweep may pick it again.
                    done.Add(kv.Key);
                }
            }
            // Removal happens here, after enumeration has finished.
            for (int i = 0; i < done.Count; i++) _orbPending.Remove(done[i]);
        }

        // Names for an upgrade-purchase toast. The localized name is what the
        // player recognises; falls back to the effect type if it is unusable.
        public static string ResolveRuneNodeName(RuneNodeData node)
        {
            // A null node still gets a usable label for status text.
            if (node == null) return "Orb";
            if (!string.IsNullOrEmpty(node.NameAlias) && SingletonObject<DataText>.Instance != null)
            {
                string t = SingletonObject<DataText>.Instance.GetText(node.NameAlias);
                // A lookup that comes back empty or unchanged from the alias counts as
                // untranslated. The name then falls back to the effect description plus the id,
                // for example "Gold % #42".
                if (!string.IsNullOrEmpty(t) && t != node.NameAlias) return t;
            }
            return DescribeRuneEffect(node.Effect) + " #" + node.Id;
        }

        // Effect-type fallback names.
        public static string DescribeRuneEffect(RuneEffectType eff)
        {
            // Fixed English labels for each known effect. Any effect not listed falls through to
            // its enum name.
            switch (eff)
            {
                case RuneEffectType.Core_Level: return "Prime Orb";
                case RuneEffectType.Attack: return "Attack (flat)";
                case RuneEffectType.AttackPercent: return "Attack %";
                case RuneEffectType.AttackSpeed: return "Attack Speed";
                case RuneEffectType.Defense: return "Armor (flat)";
                case RuneEffectType.DefensePercent: return "Armor %";
                case RuneEffectType.Speed: return "Move Speed";
                case RuneEffectType.Element: return "Element Resist";
                case RuneEffectType.ElementFire: return "Fire Resist";
                case RuneEffectType.ElementFrost: return "Cold Resist";
                case RuneEffectType.ElementLightning: return "Lightning Resist";
                case RuneEffectType.ElementChaos: return "Chaos Resist";
                case RuneEffectType.Gold: return "Gold (flat)";
                case RuneEffectType.GoldNormal: return "Gold from Normal";
                case RuneEffectType.GoldBossStage: return "Gold from Stage Boss";
                case RuneEffectType.GoldBossAct: return "Gold from Act Boss";
                case RuneEffectType.GoldPercent: return "Gold %";
                case RuneEffectType.NormalMonsterGold: return "Gold from Normal (independent)";
                case RuneEffectType.StageBossMonsterGold: return "Gold from Stage Boss (independent)";
                case RuneEffectType.Exp: return "EXP (flat)";
                case RuneEffectType.ExpNormal: return "EXP from Normal";
                case RuneEffectType.ExpBossStage: return "EXP from Stage Boss";
                case RuneEffectType.ExpBossAct: return "EXP from Act Boss";
                case RuneEffectType.ExpPercent: return "EXP %";
                case RuneEffectType.HoldItemCount: return "Inventory Slots";
                case RuneEffectType.Inventory_Page: return "Stash Page";
                case RuneEffectType.OfflineReward: return "Offline Rewards Unlock";
                case RuneEffectType.OfflineRewardGold: return "Offline Gold %";
                case RuneEffectType.OfflineRewardExp: return "Offline EXP %";
                case RuneEffectType.ClassUnlock: return "Class Unlock";
                case RuneEffectType.ClassUnlock_Warrior: return "Unlock Warrior";
                case RuneEffectType.ClassUnlock_Assasin: return "Unlock Assassin";
                case RuneEffectType.ClassUnlock_Archer: return "Unlock Archer";
                case RuneEffectType.ClassUnlock_Mage: return "Unlock Mage";
                case RuneEffectType.ClassPreview: return "Skill Slot";
                case RuneEffectType.WaveReductionRate: return "Wave Reduction";
                case RuneEffectType.ElementConvert: return "Cube Alchemy Gold %";
                case RuneEffectType.CubeAlchemyExpRate: return "Cube EXP %";
                case RuneEffectType.AdditionalNormalInventory: return "Normal Chest Capacity";
                case RuneEffectType.AdditionalStageBossInventory: return "Stage Boss Chest Capacity";
                case RuneEffectType.AdditionalActBossInventory: return "Act Boss Chest Capacity";
                case RuneEffectType.AdditionalAllInventorySlot: return "All Chest Capacity";
                case RuneEffectType.AutoRandomBoxUseNormalType: return "Auto-Open Normal";
                case RuneEffectType.AutoRandomBoxUseStageBossType: return "Auto-Open Stage Boss";
                case RuneEffectType.AutoRandomBoxUseActBossType: return "Auto-Open Act Boss";
                case RuneEffectType.AutoRandomBoxTypeNormal_TimeOutRate: return "Auto-Open Normal Speed";
                case RuneEffectType.AutoRandomBoxTypeStageBoss_TimeOutRate: return "Auto-Open Stage Boss Speed";
                case RuneEffectType.AutoRandomBoxTypeActBoss_TimeOutRate: return "Auto-Open Act Boss Speed";
                case RuneEffectType.AutoRandomBoxTypeAll_TimeOutRate: return "Auto-Open Speed %";
                case RuneEffectType.AdditionalNormalInventoryRate: return "Normal Chest Drop %";
                case RuneEffectType.AdditionalStageBossInventoryRate: return "Stage Boss Chest Drop %";
                case RuneEffectType.AutoRandomBoxType_One: return "Open One Type";
                case RuneEffectType.AutoRandomBoxTypeAll: return "Open All Types";
                case RuneEffectType.KeystoneAttack: return "Keystone: Attack";
                case RuneEffectType.KeystoneHP: return "Keystone: HP";
                case RuneEffectType.KeystoneDef: return "Keystone: Defense";
                case RuneEffectType.KeystoneSpeed: return "Keystone: Speed";
                case RuneEffectType.KeystoneGold: return "Keystone: Gold";
                case RuneEffectType.KeystoneExp: return "Keystone: EXP";
                case RuneEffectType.KeystoneDrop: return "Keystone: Drops";
                case RuneEffectType.KeystoneRevive: return "Keystone: Revive";
                case RuneEffectType.KeystoneCritical: return "Keystone: Critical";
                case RuneEffectType.KeystonePenetration: return "Keystone: Penetration";
                default: return eff.ToString();
            }
        }

        // ---- Class unlock focus ----

        private static RuneEffectType ClassUnlockEffect(CreatureType t)
        {
            // Only Warrior, Assasin and Archer have their own cases. Every other creature type,
            // Mage included, maps to the Mage unlock effect.
            switch (t)
            {
                case CreatureType.Warrior: return RuneEffectType.ClassUnlock_Warrior;
                case CreatureType.Assasin: return RuneEffectType.ClassUnlock_Assasin;
                case CreatureType.Archer: return RuneEffectType.ClassUnlock_Archer;
                default: return RuneEffectType.ClassUnlock_Mage;
            }
        }

        // Starting from the node that grants the class effect, walk back toward
        // the root to build the exact path (each ancestor at least to its own
        // prerequisite level).
        private static Dictionary<int, int> BuildClassUnlockPath(Player player, Dictionary<int, RuneNodeData> allNodes, RuneNodeData target, out int stepsLeft)
        {
            // Maps node id to the minimum level that node must reach for the target to become
            // buyable.
            Dictionary<int, int> required = new Dictionary<int, int>();
            stepsLeft = 0;
            // The target itself only needs level 1, and only if it is not owned yet.
            if (player.Storage.GetRuneLevel(target.Id) < 1) required[target.Id] = 1;
            RuneNodeData cur = target;
            int guard = 0;
            // The 256-step guard ends the walk even if parent links form a loop. A parent id
            // missing from allNodes also ends it.
            while (cur.Parent > 0 && guard++ < 256)
            {
                RuneNodeData parent;
                if (!allNodes.TryGetValue(cur.Parent, out parent)) break;
                // A node's PrereqLevel is the level its parent must reach. Zero or negative is
                // treated as 1.
                int need = cur.PrereqLevel <= 0 ? 1 : cur.PrereqLevel;
                // The walk stops at the first ancestor that already meets its need, so nothing
                // above that ancestor is added.
                if (player.Storage.GetRuneLevel(parent.Id) >= need) break;
                int prev;
                // If a node is already recorded, the higher of the two requirements is kept.
                if (!required.TryGetValue(parent.Id, out prev) || prev < need) required[parent.Id] = need;
                cur = parent;
            }
            // stepsLeft is the total of missing levels. Example: target at 0 needing 1 plus parent
            // at 1 needing 3 gives 1 + 2 = 3.
            foreach (KeyValuePair<int, int> kv in required)
                stepsLeft += Math.Max(0, kv.Value - player.Storage.GetRuneLevel(kv.Key));
            return required;
        }

        /// <summary>
        /// Returns -1 when the caller should fall back to normal buying: no locked class, or
        /// nothing on any unlock path can be bought. Otherwise it returns the number of purchases
        /// made, which may be 0 while it saves gold.
        /// </summary>
        private static int TryBuyClassUnlockFocus(Player player, List<RuneNodeData> runeList, Dictionary<int, RuneNodeData> allNodes, bool online, int maxPurchases)
        {
            List<CreatureType> locked = new List<CreatureType>();
            // Only classes from LockableClasses that the player has not unlocked are considered.
            foreach (CreatureType t in LockableClasses)
                if (!player.IsClassUnlocked(t)) locked.Add(t);
            if (locked.Count == 0)
            {
                OrbClassUnlockStatus = ModLang.L("All classes are unlocked.");
                return -1;
            }

            // Tracks the best path found over all locked classes and every node granting their
            // unlock effect.
            CreatureType best = default(CreatureType);
            int bestSteps = int.MaxValue;
            double bestCost = double.MaxValue;
            List<RuneNodeCandidate> bestPath = null;

            foreach (CreatureType t in locked)
            {
                RuneEffectType eff = ClassUnlockEffect(t);
                // Every node carrying the class's unlock effect is tried as a target, so a class
                // with several such nodes picks its best path.
                foreach (RuneNodeData n in runeList)
                {
                    if (n == null || n.Effect != eff) continue;
                    int steps;
                    Dictionary<int, int> required = BuildClassUnlockPath(player, allNodes, n, out steps);
                    if (steps <= 0) continue;   // already reachable; no help needed
                    List<RuneNodeCandidate> path = new List<RuneNodeCandidate>();
                    foreach (KeyValuePair<int, int> kv in required)
                    {
                        int id = kv.Key;
                        // A path node is dropped if it is pending, locked, maxed, already at its
                        // required level, refused by CanBuyRune, or has an unusable cost.
                        if (IsOrbPending(id)) continue;
                        if (!player.IsRuneUnlocked(id)) continue;
                        if (player.IsRuneMaxed(id)) continue;
                        if (player.Storage.GetRuneLevel(id) >= kv.Value) continue;
                        if (!player.CanBuyRune(id)) continue;
                        double c = player.GetRuneNextCost(id);
                        if (c < 0d || double.IsNaN(c) || double.IsInfinity(c)) continue;
                        // Every id in required came from the target or from an allNodes lookup, so
                        // the indexer finds it.
                        RuneNodeData node = allNodes[id];
                        path.Add(new RuneNodeCandidate
                        {
                            Node = node,
                            Cost = c,
                            CurrentLevel = player.Storage.GetRuneLevel(id),
                            Cluster = (node.Cluster ?? string.Empty).Trim().ToUpperInvariant()
                        });
                    }
                    if (path.Count == 0) continue;
                    // Sorting by cost puts the cheapest buyable node first, and path[0] is used as
                    // the tiebreak below.
                    path.Sort((a, b) => a.Cost.CompareTo(b.Cost));
                    // Fewest remaining levels wins. On a tie, the path whose cheapest node costs
                    // less wins.
                    if (steps < bestSteps || (steps == bestSteps && path[0].Cost < bestCost))
                    {
                        best = t; bestSteps = steps; bestCost = path[0].Cost; bestPath = path;
                    }
                }
            }

            // Nothing is buyable on any path, so the status lists the locked classes and -1 lets
            // the normal sweep run.
            if (bestPath == null)
            {
                OrbClassUnlockStatus = string.Format(
                    ModLang.L("Locked: {0}. No orb on their unlock path can be bought right now (content not released or a purchase is pending). Buying normally."),
                    string.Join(", ", System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(locked, x => x.ToString()))));
                return -1;
            }

            // Buys along the chosen path in cost order, up to maxPurchases.
            int purchases = 0;
            foreach (RuneNodeCandidate c in bestPath)
            {
                if (purchases >= maxPurchases) break;
                // The cost is re-read because an earlier purchase in this loop may have changed
                // it.
                double cost = player.GetRuneNextCost(c.Node.Id);
                if (cost < 0d || double.IsNaN(cost) || double.IsInfinity(cost)) continue;
                double curGold = player.Storage.UserProp.Gold;
                string displayName = ResolveRuneNodeName(c.Node);
                // Keeps gold at or above OrbGoldReserve, while free levels always pass. Example:
                // gold 1000, reserve 200, cost 900 leaves 100 below 200, so it waits and reports
                // 900 + 200 - 1000 = 100 more needed.
                if (cost > 0d && curGold - cost < OrbGoldReserve)
                {
                    // The saving message is written only if nothing was bought in this call, so a
                    // status from a purchase made earlier in the call is not overwritten.
                    if (purchases == 0)
                    {
                        OrbClassUnlockStatus = string.Format(
                            ModLang.L("Saving gold for <b>{0}</b> unlock: next <b>{1}</b> Lv.{2} costs {3:N0} Gold (need {4:N0} more above reserve). {5} orb level(s) left on the path."),
                            best, displayName, c.CurrentLevel + 1, cost, Math.Max(0d, cost + OrbGoldReserve - curGold), bestSteps);
                        LastOrbBuyStatus = OrbClassUnlockStatus;
                    }
                    // Stops the whole path at the first level it cannot afford rather than
                    // skipping to later nodes.
                    break;
                }
                // The level before the buy is what ResolveOrbPending later compares against.
                int levelBefore = player.Storage.GetRuneLevel(c.Node.Id);
                if (player.BuyRune(c.Node.Id, cost))
                {
                    purchases++;
                    // Marks the node pending for 8 seconds of real time, whether online or not.
                    _orbPending[c.Node.Id] = new OrbPendingBuy
                    {
                        NodeId = c.Node.Id, LevelAtSubmit = levelBefore,
                        Cost = cost, Name = displayName, Cluster = c.Cluster,
                        Expiry = Time.realtimeSinceStartup + 8f
                    };
                    OrbClassUnlockStatus = string.Format(
                        ModLang.L("Unlocking <b>{0}</b>: bought [{1}] <b>{2}</b> Lv.{3} for {4:N0} Gold. {5} orb level(s) left on the path."),
                        best, c.Cluster, displayName, levelBefore + 1, cost, Math.Max(0, bestSteps - purchases));
                    LastOrbBuyStatus = OrbClassUnlockStatus + (online ? " Awaiting server..." : "");
                    // Online mode submits one buy per sweep and waits for the server.
                    if (online) break;
                }
            }
            // Settles pending buys at once, so buys whose level has already risen are counted in
            // this call.
            ResolveOrbPending(player);
            return purchases;
        }

        /// <summary>
        /// Returns the number of BuyRune calls that succeeded. It returns 0 when data is missing,
        /// nothing qualifies, online mode is still waiting, or an exception occurs.
        /// </summary>
        public static int PerformAutoBuyOrbs(int maxPurchases = 1)
        {
            try
            {
                Player player = SingletonObject<Player>.Instance;
                DataGame game = SingletonObject<DataGame>.Instance;
                if (player == null || game == null || game.CommonData == null || player.Storage == null || player.Storage.UserProp == null)
                {
                    LastOrbBuyStatus = ModLang.L("Player or game data unavailable.");
                    return 0;
                }
                // Resolving first frees confirmed and expired slots before candidates are
                // filtered.
                ResolveOrbPending(player);

                List<RuneNodeData> runeList = game.CommonData.GetRuneList();
                if (runeList == null || runeList.Count == 0)
                {
                    LastOrbBuyStatus = ModLang.L("No rune node data found in game.");
                    return 0;
                }
                bool online = OnlineMode.Enabled;
                if (online)
                {
                    // Submit one authoritative buy at a time, never overlapping.
                    if (_orbPending.Count > 0) return 0;
                    // Online, the caller's limit is overridden to one purchase.
                    maxPurchases = 1;
                }

                double curGold = player.Storage.UserProp.Gold;
                // budget can be negative when gold is below the reserve. In that case only free
                // levels pass the candidate filter.
                double budget = curGold - OrbGoldReserve;
                Dictionary<int, RuneNodeData> allNodes = new Dictionary<int, RuneNodeData>();
                // Id lookup used for parent walks. If ids repeat, the later entry wins.
                for (int i = 0; i < runeList.Count; i++)
                    if (runeList[i] != null) allNodes[runeList[i].Id] = runeList[i];

                // FIRST: if a class is locked, use rune purchases to build a real unlock path.
                if (OrbClassUnlockFocus)
                {
                    // Any result of 0 or more, including 0 while saving gold, ends the sweep. Only
                    // -1 falls through to branch or balanced buying.
                    int focused = TryBuyClassUnlockFocus(player, runeList, allNodes, online, maxPurchases);
                    if (focused >= 0) return focused;
                }

                // None and Balanced both mean no cluster filter, and they differ only in sort
                // order.
                bool isSpecificBranch = OrbPriority != OrbBranchPriority.None && OrbPriority != OrbBranchPriority.Balanced;

                int totalBranchNodes = 0;
                int maxedBranchNodes = 0;
                List<RuneNodeData> targetBranchNodes = new List<RuneNodeData>();
                Dictionary<int, int> requiredAncestors = new Dictionary<int, int>();
                Dictionary<int, int> focusAncestors = new Dictionary<int, int>();

                if (isSpecificBranch)
                {
                    // Counts the branch's nodes and keeps the non-maxed ones as targets.
                    for (int i = 0; i < runeList.Count; i++)
                    {
                        RuneNodeData node = runeList[i];
                        if (node != null && IsNodeInBranch(node, OrbPriority))
                        {
                            totalBranchNodes++;
                            if (player.IsRuneMaxed(node.Id)) maxedBranchNodes++;
                            else targetBranchNodes.Add(node);
                        }
                    }

                    // An empty cluster tag match means no node carries this branch's tag.
                    if (totalBranchNodes == 0)
                    {
                        LastOrbBuyStatus = string.Format(ModLang.L("No orbs found in cluster {0}. Game data may have changed."), GetBranchCluster(OrbPriority) ?? "?");
                        return 0;
                    }

                    // Every branch node is maxed, so the sweep stops instead of buying outside the
                    // branch.
                    if (maxedBranchNodes >= totalBranchNodes)
                    {
                        LastOrbBuyStatus = string.Format(ModLang.L("All {0} orbs are 100% maxed! Select another branch or choose 'Balanced'."), GetBranchName(OrbPriority));
                        return 0;
                    }

                    // For each still-locked branch node, walks up the parent chain to find the
                    // first ancestor that is unlocked, not maxed and below the level its child
                    // needs. That ancestor is marked as required.
                    for (int i = 0; i < targetBranchNodes.Count; i++)
                    {
                        RuneNodeData node = targetBranchNodes[i];
                        // Unlocked branch nodes are candidates in their own right and need no
                        // ancestor routing.
                        if (player.IsRuneUnlocked(node.Id)) continue;

                        // Ancestors of focus nodes are also recorded separately so they can
                        // outrank ordinary branch upgrades.
                        bool isFocus = IsFocusNode(node);
                        int curr = node.Parent;
                        // policy is the level the current parent must reach, taken from the
                        // child's PrereqLevel, with 0 or less treated as 1.
                        int policy = node.PrereqLevel <= 0 ? 1 : node.PrereqLevel;

                        while (curr > 0)
                        {
                            RuneNodeData parentNode;
                            if (!allNodes.TryGetValue(curr, out parentNode)) break;
                            int have = player.Storage.GetRuneLevel(curr);
                            if (have < policy && player.IsRuneUnlocked(curr) && !player.IsRuneMaxed(curr))
                            {
                                int required;
                                if (!requiredAncestors.TryGetValue(curr, out required) || required < policy) requiredAncestors[curr] = policy;
                                if (isFocus)
                                {
                                    if (!focusAncestors.TryGetValue(curr, out required) || required < policy) focusAncestors[curr] = policy;
                                }
                                // Only the nearest buyable ancestor is marked. Ancestors further
                                // up are reached in later sweeps once this one unlocks more of the
                                // chain.
                                break;
                            }
                            // Otherwise the walk steps up one level, and the requirement becomes
                            // this ancestor's own PrereqLevel for its parent.
                            policy = parentNode.PrereqLevel <= 0 ? 1 : parentNode.PrereqLevel;
                            curr = parentNode.Parent;
                        }
                    }
                }

                // Builds the list of nodes that can be bought now, filtering in order: pending,
                // locked, maxed, branch score, cost validity, CanBuyRune, budget.
                List<RuneNodeCandidate> candidates = new List<RuneNodeCandidate>();
                for (int i = 0; i < runeList.Count; i++)
                {
                    RuneNodeData node = runeList[i];
                    if (node == null) continue;
                    // Never try to buy a node whose server purchase is still in flight.
                    if (IsOrbPending(node.Id)) continue;

                    bool unlocked = player.IsRuneUnlocked(node.Id);

                    if (!unlocked) continue;

                    bool maxed = player.IsRuneMaxed(node.Id);

                    if (maxed) continue;

                    int currentLevel = player.Storage.GetRuneLevel(node.Id);
                    int priorityScore = 0;

                    // Lower scores sort first. Scores: 0 for branch focus nodes, 1 for focus-path
                    // ancestors below their level, 2 for other branch nodes, 3 for other required
                    // ancestors.
                    if (isSpecificBranch)
                    {
                        bool isInBranch = IsNodeInBranch(node, OrbPriority);
                        // A node counts as required only while its level is still under the
                        // recorded requirement.
                        bool isRequired = requiredAncestors.TryGetValue(node.Id, out int requiredLvl) && currentLevel < requiredLvl;

                        if (isInBranch && IsFocusNode(node))
                        {
                            priorityScore = 0; // Focus node of the targeted branch
                        }
                        else if (focusAncestors.TryGetValue(node.Id, out int focusLvl) && currentLevel < focusLvl)
                        {
                            priorityScore = 1; // Critical ancestor leading to focus node
                        }
                        else if (isInBranch)
                        {
                            priorityScore = 2; // Optional upgrade inside the targeted branch
                        }
                        else if (isRequired)
                        {
                            priorityScore = 3; // Ancestors routing to the target branch
                        }
                        else
                        {
                            // With a specific branch, nodes that are outside it and not needed to
                            // reach it are never bought.
                            continue;
                        }
                    }

                    double cost = player.GetRuneNextCost(node.Id);

                    if (cost < 0d || double.IsNaN(cost) || double.IsInfinity(cost)) continue;

                    bool has = player.CanBuyRune(node.Id);

                    if (!has) continue;

                    // Free levels pass even when budget is negative. Paid levels must fit within
                    // gold minus the reserve.
                    if (cost > 0d && cost > budget) continue;

                    candidates.Add(new RuneNodeCandidate { Node = node, Cost = cost, CurrentLevel = currentLevel, Cluster = (node.Cluster ?? string.Empty).Trim().ToUpperInvariant(), PriorityScore = priorityScore });
                }

                // When nothing qualifies, the status is set to explain why.
                if (candidates.Count == 0)
                {
                    ReportNoOrbCandidates(player, runeList, requiredAncestors, isSpecificBranch, curGold);
                    return 0;
                }

                // With a specific branch, priority score decides first. Balanced raises the
                // lowest-level node first. Then cheaper cost wins, and the node id breaks exact
                // ties so the order is stable between sweeps.
                candidates.Sort((a, b) =>
                {
                    if (isSpecificBranch && a.PriorityScore != b.PriorityScore)
                    {
                        return a.PriorityScore.CompareTo(b.PriorityScore);
                    }

                    if (OrbPriority == OrbBranchPriority.Balanced && a.CurrentLevel != b.CurrentLevel)
                    {
                        return a.CurrentLevel.CompareTo(b.CurrentLevel);
                    }

                    int c = a.Cost.CompareTo(b.Cost);
                    if (c != 0) return c;
                    return a.Node.Id.CompareTo(b.Node.Id);
                });

                int purchases = 0;
                for (int i = 0; i < candidates.Count; i++)
                {
                    if (purchases >= maxPurchases) break;

                    RuneNodeCandidate c = candidates[i];
                    // Cost and gold are re-read for each candidate, because every purchase in this
                    // loop can change both.
                    if (IsOrbPending(c.Node.Id)) continue;
                    double cost = player.GetRuneNextCost(c.Node.Id);
                    if (cost < 0d || double.IsNaN(cost) || double.IsInfinity(cost)) continue;
                    double curGoldInner = player.Storage.UserProp.Gold;
                    // A failed reserve check skips to the next candidate instead of stopping, so a
                    // cheaper later node can still be bought.
                    if (cost > 0d && curGoldInner - cost < OrbGoldReserve) continue;

                    int levelBefore = player.Storage.GetRuneLevel(c.Node.Id);
                    if (player.BuyRune(c.Node.Id, cost))
                    {
                        purchases++;
                        string displayName = ResolveRuneNodeName(c.Node);
                        _orbPending[c.Node.Id] = new OrbPendingBuy
                        {
                            NodeId = c.Node.Id, LevelAtSubmit = levelBefore,
                            Cost = cost, Name = displayName, Cluster = c.Cluster,
                            Expiry = Time.realtimeSinceStartup + 8f
                        };
                        // Offline buys get no status here. ResolveOrbPending writes it once the
                        // level change is seen.
                        if (online)
                        {
                            // Server is authoritative. Report the attempt now;
                            // the purchase is counted only once the level goes up.
                            LastOrbBuyStatus = string.Format(ModLang.L("Requested [{0}] <b>{1}</b> Lv.{2} for {3:N0} Gold - awaiting server..."), c.Cluster, displayName, levelBefore + 1, cost);
                            break; // exactly one online buy per sweep
                        }
                    }
                }

                // Settles the buys made above, counting those whose level already rose.
                ResolveOrbPending(player);
                return purchases;
            }
            catch (Exception ex)
            {
                // Any exception is shown as status and logged with its stack, and the sweep
                // reports 0 purchases.
                LastOrbBuyStatus = ModLang.L("Orb purchase error: ") + ex.Message;
                Debug.LogError("[BrateBex] PerformAutoBuyOrbs error: " + ex);
                return 0;
            }
        }

        private static void ReportNoOrbCandidates(Player player, List<RuneNodeData> runeList, Dictionary<int, int> requiredAncestors, bool isSpecificBranch, double curGold)
        {
            // Diagnose why nothing was bought.
            if (!isSpecificBranch)
            {
                // Without a branch filter it reports the cheapest unlocked, non-maxed node with a
                // positive cost. It ignores CanBuyRune and pending state here.
                double cheapestCost = -1;
                string cheapestName = "";
                for (int i = 0; i < runeList.Count; i++)
                {
                    RuneNodeData n = runeList[i];
                    if (n == null) continue;
                    if (!player.IsRuneUnlocked(n.Id) || player.IsRuneMaxed(n.Id)) continue;
                    double c = player.GetRuneNextCost(n.Id);
                    if (c <= 0d) continue;
                    if (cheapestCost < 0 || c < cheapestCost) { cheapestCost = c; cheapestName = ResolveRuneNodeName(n); }
                }
                if (cheapestCost > 0)
                {
                    // Shortfall is cost plus reserve minus gold, clamped at 0. Example: cost 500,
                    // reserve 100, gold 450 gives 150.
                    LastOrbBuyStatus = string.Format(ModLang.L("Waiting for gold: cheapest orb <b>{0}</b> costs {1:N0} Gold (need {2:N0} more above reserve)."), cheapestName, cheapestCost, Math.Max(0, cheapestCost + OrbGoldReserve - curGold));
                }
                else
                {
                    // Also shown when the only remaining levels are free ones, since those were
                    // excluded above.
                    LastOrbBuyStatus = ModLang.L("Every unlocked orb is maxed.");
                }
            }
            else
            {
                string bName = GetBranchName(OrbPriority);
                double minReachableCost = -1;
                string cheapestName = "";
                for (int i = 0; i < runeList.Count; i++)
                {
                    RuneNodeData n = runeList[i];
                    if (n == null) continue;
                    if (!player.IsRuneUnlocked(n.Id) || player.IsRuneMaxed(n.Id)) continue;
                    int curLvl = player.Storage.GetRuneLevel(n.Id);
                    // Reachable means inside the branch or a required ancestor still under its
                    // level, the same test as candidate scoring.
                    bool reachable = IsNodeInBranch(n, OrbPriority) || (requiredAncestors.TryGetValue(n.Id, out int req) && curLvl < req);
                    if (!reachable) continue;
                    double c = player.GetRuneNextCost(n.Id);
                    if (c <= 0d) continue;
                    if (minReachableCost < 0 || c < minReachableCost) { minReachableCost = c; cheapestName = ResolveRuneNodeName(n); }
                }
                if (minReachableCost > 0)
                {
                    LastOrbBuyStatus = string.Format(ModLang.L("Waiting for gold for [{0}] <b>{1}</b>: cost {2:N0} Gold (need {3:N0} more above reserve)."), bName, cheapestName, minReachableCost, Math.Max(0, minReachableCost + OrbGoldReserve - curGold));
                }
                else
                {
                    // No reachable node has a positive cost, so the branch is treated as blocked
                    // rather than waiting for gold.
                    LastOrbBuyStatus = string.Format(ModLang.L("Waiting for [{0}] path unlock - no reachable orb in that cluster right now."), bName);
                }
            }
        }

        private static bool IsNodeInBranch(RuneNodeData node, OrbBranchPriority prio)
        {
            // None and Balanced match every node. Any other priority without a cluster tag matches
            // none.
            if (node == null) return false;
            if (prio == OrbBranchPriority.None || prio == OrbBranchPriority.Balanced) return true;
            string targetCluster = GetBranchCluster(prio);
            if (string.IsNullOrEmpty(targetCluster)) return false;
            // A null or blank cluster becomes an empty string, which never equals a real tag.
            string nodeCluster = (node.Cluster ?? "").Trim().ToUpperInvariant();
            return nodeCluster == targetCluster;
        }

        private static string GetBranchName(OrbBranchPriority prio)
        {
            // Display labels for status text. Values not listed, None among them, fall back to the
            // enum name.
            switch (prio)
            {
                case OrbBranchPriority.RedBranch: return "RED (Combat)";
                case OrbBranchPriority.BlueBranch: return "BLUE (Storage & Offline)";
                case OrbBranchPriority.GreenBranch: return "GREEN (Classes & Skill Slots)";
                case OrbBranchPriority.GoldBranch: return "GOLD (Gold Gain)";
                case OrbBranchPriority.VioletBranch: return "VIOLET (EXP Gain)";
                case OrbBranchPriority.ChestBranch: return "CHEST (Chests & Auto-Open)";
                case OrbBranchPriority.Balanced: return "Balanced";
                default: return prio.ToString();
            }
        }

        // Runs one purchase sweep each time the interval elapses.
        public static void TickOrbAutomation(float dt)
        {
            // The timer only advances while automation is enabled. It resets to 0 rather than
            // subtracting the interval, so a large dt triggers one sweep and discards the
            // overshoot.
            if (AutoBuyOrbsEnabled)
            {
                AutoBuyOrbsTimer += dt;
                if (AutoBuyOrbsTimer >= AutoBuyOrbsInterval)
                {
                    AutoBuyOrbsTimer = 0f;
                    // Uses the default of one purchase per sweep.
                    PerformAutoBuyOrbs();
                }
            }
        }

        // Compute a summary of orb circuit progress (by cluster colors)
        public static void GetOrbCircuitSummary(out int totalNodes, out int unlockedNodes, out int maxedNodes, out Dictionary<string, int[]> clusterLevels)
        {
            // Outputs are assigned before the try, so callers get zeros and an empty map on any
            // failure.
            totalNodes = 0;
            unlockedNodes = 0;
            maxedNodes = 0;
            clusterLevels = new Dictionary<string, int[]>(); // ClusterName -> [CurrentLevelSum, MaxLevelSum]

            try
            {
                Player player = SingletonObject<Player>.Instance;
                DataGame game = SingletonObject<DataGame>.Instance;
                if (player == null || game == null || game.CommonData == null || player.Storage == null) return;

                List<RuneNodeData> runeList = game.CommonData.GetRuneList();
                if (runeList == null) return;

                // totalNodes counts every list entry, including nulls, while the per-node tallies
                // skip nulls.
                totalNodes = runeList.Count;

                for (int i = 0; i < runeList.Count; i++)
                {
                    RuneNodeData node = runeList[i];
                    if (node == null) continue;

                    // Blank clusters are pooled under "OTHER", and names are trimmed and
                    // upper-cased so " red" and "RED" share one entry.
                    string cluster = string.IsNullOrEmpty(node.Cluster) ? "OTHER" : node.Cluster.Trim().ToUpperInvariant();
                    if (!clusterLevels.ContainsKey(cluster)) clusterLevels[cluster] = new int[2];

                    // Per cluster, index 0 sums owned levels and index 1 sums MaxLevel. Two nodes
                    // at 2/5 and 0/3 give [2, 8].
                    int curr = player.Storage.GetRuneLevel(node.Id);
                    clusterLevels[cluster][0] += curr;
                    clusterLevels[cluster][1] += node.MaxLevel;

                    if (player.IsRuneUnlocked(node.Id)) unlockedNodes++;
                    if (player.IsRuneMaxed(node.Id)) maxedNodes++;
                }
            }
            catch { }
        }
    }
}
