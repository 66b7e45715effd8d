/*
 * Plans and applies automatic gear-layer work (engrave, enchant, gems, and replacing an existing
 * layer) for equipped heroes, one game action per tick. TickCubeAutomation adds up frame time and
 * calls PerformCubeAutomation every CubeTickSeconds. That method first settles the last submitted
 * action through the shared _cubePending record, then uses BuildCubePlan to score candidate fills
 * against each hero's baseline, relocks gear it unlocked earlier, and submits the first fill or
 * the single upgrade through SubmitCubeAction. A submission stores a pending record that a later
 * tick confirms by re-reading lock state, layer counts or material counts; failure counts and
 * cooldowns are keyed by operation and gear. The remaining helpers switch the forge and tower XP
 * farms and format farm duration and XP-rate readouts.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Globalization;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using UnityEngine.Networking;
using TMPro;
using GameStruct;
using TordeTec;
using Spine;
using Spine.Unity;

namespace BrateBex
{
    public static partial class ModSettings
    {
        // One planning pass over every equipped hero. It only decides WHAT to
        // fill; execution and confirmation go through _cubePending.
        private static CubePlan BuildCubePlan(TordeTec.Player player, GameStruct.CommonData cd, TordeTec.DataGame dg, StringBuilderLite coverage)
        {
            // The plan gathers Fills (one entry per material unit to apply), at most one Upgrade,
            // and LockedSkipped, the number of locked gears that had a free slot.
            var A = new CubePlan();
            var st = player.Storage;
            int mageLv = player.GetMageTowerLevel();
            // Each feature needs its toggle and a Mage Tower level: 1 for engrave, 3 for enchant,
            // 6 for gems and 8 for layer upgrades. At level 5, for example, engrave and enchant
            // run but gems and upgrades stay off.
            bool eng = AutoEngraveEnabled && mageLv >= 1;
            bool enc = AutoEnchantEnabled && mageLv >= 3;
            bool gem = AutoGemEnabled && mageLv >= 6;
            bool upg = CubeUpgradeLayers && mageLv >= 8;
            // avail maps a combined material key to the owned count. The fill pass takes from it,
            // so the plan never schedules more units than the stock read here.
            var avail = new Dictionary<long, int>();
            var awList = new List<GameStruct.AwakenMaterialData>();
            var gemList = new List<GameStruct.GemData>();
            var scrollList = new List<int>();
            // A material becomes a candidate only with a positive count and a non-null definition,
            // so avail never holds a zero stock at the start.
            if (eng && cd.awakenMaterialData != null)
                foreach (var kv in cd.awakenMaterialData)
                {
                    int c = CubeMatCount(player, GameStruct.ItemType.AWAKEN_MATERIAL, kv.Key);
                    if (c > 0 && kv.Value != null) { awList.Add(kv.Value); avail[CubeMatKey(GameStruct.ItemType.AWAKEN_MATERIAL, kv.Key)] = c; }
                }
            if (gem && cd.gemData != null)
                foreach (var kv in cd.gemData)
                {
                    int c = CubeMatCount(player, GameStruct.ItemType.GEM, kv.Key);
                    if (c > 0 && kv.Value != null) { gemList.Add(kv.Value); avail[CubeMatKey(GameStruct.ItemType.GEM, kv.Key)] = c; }
                }
            if (enc)
                foreach (int sid in EnchantScrollIds)
                {
                    // Scrolls from EnchantScrollIds that IsUsableEnchantScroll rejects are skipped
                    // before their count is even read.
                    if (!GameStruct.CommonData.IsUsableEnchantScroll(sid)) continue;
                    int c = CubeMatCount(player, GameStruct.ItemType.GEAR_ENCHANT_SCROLL, sid);
                    if (c > 0) { scrollList.Add(sid); avail[CubeMatKey(GameStruct.ItemType.GEAR_ENCHANT_SCROLL, sid)] = c; }
                }

            // The power area and stage focus are refreshed before scoring, because CubeScoreHero
            // and the memo check below depend on the current focus version.
            RefreshPowerAreaLevel();
            RefreshStageFocusHeroes(true);
            var acts = new List<CubeAction>();
            // Keys are "E|id", "G|id" and "N|id" for free engrave, gem and enchant slots, plus
            // "NPREFIX|id" and "NSUFFIX|id", which hold 1 while that gear has no enchant of that
            // kind.
            var remaining = new Dictionary<string, int>(); // account-wide FREE slot caps
            // Extract candidates, one per existing layer, that the upgrade pass later pairs with a
            // fill of the same operation on the same gear.
            var upgCands = new List<CubeAction>();
            foreach (GameStruct.CreatureType type in EquipHeroClasses)
            {
                // Locked classes, and heroes with no hero record or no equipped gear, add nothing
                // to the plan or the coverage report.
                if (!player.IsClassUnlocked(type))
                    continue;
                HeroStatusProperty hero = st.GetEquippedHero(type);
                List<GearInstanceProperty> gears = st.GetEquippedGears(type);
                if (hero == null || gears == null || gears.Count == 0)
                    continue;

                var ctx = new CubeHeroCtx { Type = type, Hero = hero, Gears = gears };
                // The first non-null gear becomes the probe; a hero whose gear list holds only
                // nulls is skipped.
                foreach (GearInstanceProperty g in gears)
                    if (g != null) { ctx.Probe = g; break; }
                if (ctx.Probe == null)
                    continue;
                // A baseline of negative infinity or not above zero means there is no usable
                // preview, so that hero gets no candidates at all.
                ctx.Baseline = CubeScoreHero(ctx, st);
                if (double.IsNegativeInfinity(ctx.Baseline) || ctx.Baseline <= 0)
                    continue; // preview unavailable - never guess
                // A memoised upgrade gain is only valid against the baseline and
                // focus it was computed from; drop it when either moved.
                double memoBase;
                // For example, a baseline moving from 1200 to 1250, or any change of
                // _stageFocusVersion, clears the cached upgrade results for this hero type.
                if (!_cubeMemoBaseline.TryGetValue(type, out memoBase) || memoBase != ctx.Baseline || _cubeMemoFocusVersion != _stageFocusVersion)
                {
                    _cubeMemoBaseline[type] = ctx.Baseline;
                    _cubeMemo.Remove(type);
                }

                // Marks where this hero's extract candidates begin, so their contributions are
                // computed below with this hero's context only.
                int mEng0 = upgCands.Count;
                // Filled and capacity totals for the coverage line, plus the count of locked gears
                // that were skipped although they had free slots.
                int eEng = 0, eEngCap = 0, eEnc = 0, eEncCap = 0, eGem = 0, eGemCap = 0, nLocked = 0;
                for (int gi = 0; gi < gears.Count; gi++)
                {
                    GearInstanceProperty g = gears[gi];
                    if (g == null) continue;
                    GameStruct.GearItemData gd = cd.GetGearData(g.GearId);
                    if (gd == null) continue;
                    // gr0 is a zero-based grade index; a negative index skips the gear, and the
                    // grade profile is looked up with gr0 + 1.
                    int gr0 = GameStruct.GearDomainRules.InstanceGradeIndex(g);
                    if (gr0 < 0) continue;
                    GameStruct.GearGradeProfileData prof = cd.GetGearGradeProfile(gd.SlotType, gd.CreatureType, gr0 + 1);
                    if (prof == null) continue;
                    string gdomain = cd.GetGearStatGroup(gd.SlotType);
                    bool flexible = IsEquipChangePlanned(type, g.SlotType);
                    // Caps depend on grade: awaken slots from index 2, enchant slots from 3,
                    // sockets from 5, otherwise zero. With gr0 = 3 the gear gets AwakenCount and
                    // EnchantCount but no sockets.
                    int capEng = gr0 >= 2 ? prof.AwakenCount : 0;
                    int capEnc = gr0 >= 3 ? prof.EnchantCount : 0;
                    int capGem = gr0 >= 5 ? prof.SocketCount : 0;
                    int lEng = CubeLayerCount(g, TordeTec.Player.GearLayer.AWAKEN);
                    int lEnc = CubeLayerCount(g, TordeTec.Player.GearLayer.ENCHANT);
                    int lGem = CubeLayerCount(g, TordeTec.Player.GearLayer.SOCKET);
                    // Filled layers are clamped to the cap, so a gear holding more layers than its
                    // profile allows reports cap/cap rather than more.
                    if (eng) { eEng += Math.Min(lEng, capEng); eEngCap += capEng; }
                    if (enc) { eEnc += Math.Min(lEnc, capEnc); eEncCap += capEnc; }
                    if (gem) { eGem += Math.Min(lGem, capGem); eGemCap += capGem; }
                    // True when at least one enabled feature still has a free slot on this gear;
                    // it decides whether a locked gear counts as skipped.
                    bool fillableNow = (eng && lEng < capEng) || (enc && lEnc < capEnc) || (gem && lGem < capGem);

                    // Locked gear with locked-gear use off still counts toward coverage above but
                    // gets no candidates. When use is on it is planned normally and unlocked just
                    // before its action.
                    if (g.Locked && !CubeUseLockedGear)
                    {
                        if (fillableNow) { nLocked++; A.LockedSkipped++; }
                        continue;
                    }
                    // Gear in a slot where IsEquipChangePlanned is true gets no candidates and is
                    // not counted as locked either.
                    if (flexible)
                        continue;
                    string gid = g.InstanceId.ToString(CultureInfo.InvariantCulture);

                    // A gear cooling down for engrave gets no "E|" key, so the fill pass also
                    // skips any engrave action on it.
                    if (eng && capEng > 0 && !IsCubeCoolingDown(ModSettings.CubeOp.Engrave, g.InstanceId))
                    {
                        // Clamped at zero, so a gear with more layers than its cap simply has no
                        // free slots.
                        remaining["E|" + gid] = Math.Max(0, capEng - lEng);
                        // With upgrades on, full gear still gets fill candidates, because the
                        // upgrade pass needs them as the replacement material.
                        if (lEng < capEng || upg)
                            foreach (GameStruct.AwakenMaterialData am in awList)
                            {
                                double gain, ut;
                                CubeEngraveValue(ctx, st, cd, am, gdomain, out gain, out ut);
                                // Materials whose gain and utility CubeWorthUsing rejects never
                                // become actions, for filling or for replacing.
                                if (!CubeWorthUsing(gain, ut))
                                    continue;
                                acts.Add(new ModSettings.CubeAction { Op = ModSettings.CubeOp.Engrave, FillOp = ModSettings.CubeOp.Engrave, Hero = type, Gear = g, MatType = GameStruct.ItemType.AWAKEN_MATERIAL, MatId = am.Id, GainPct = gain, Utility = ut });
                            }
                        // On full gear with upgrades on, every existing awaken layer becomes an
                        // extract candidate, identified by its index li.
                        if (upg && lEng >= capEng)
                            for (int li = 0; li < lEng; li++)
                                upgCands.Add(new ModSettings.CubeAction { Op = ModSettings.CubeOp.Extract, FillOp = ModSettings.CubeOp.Engrave, Hero = type, Gear = g, Layer = TordeTec.Player.GearLayer.AWAKEN, LayerIndex = li });
                    }

                    if (gem && capGem > 0 && !IsCubeCoolingDown(ModSettings.CubeOp.Gem, g.InstanceId))
                    {
                        remaining["G|" + gid] = Math.Max(0, capGem - lGem);
                        if (lGem < capGem || upg)
                            foreach (GameStruct.GemData accGem in gemList)
                            {
                                double gain, ut;
                                CubeGemValue(ctx, st, accGem, gdomain, out gain, out ut);
                                if (!CubeWorthUsing(gain, ut))
                                    continue;
                                acts.Add(new ModSettings.CubeAction { Op = ModSettings.CubeOp.Gem, FillOp = ModSettings.CubeOp.Gem, Hero = type, Gear = g, MatType = GameStruct.ItemType.GEM, MatId = accGem.Id, GainPct = gain, Utility = ut });
                            }
                        // Same pattern as engrave: every socketed gem on full gear becomes an
                        // extract candidate that a gem fill may replace.
                        if (upg && lGem >= capGem)
                            for (int li = 0; li < lGem; li++)
                                upgCands.Add(new ModSettings.CubeAction { Op = ModSettings.CubeOp.Extract, FillOp = ModSettings.CubeOp.Gem, Hero = type, Gear = g, Layer = TordeTec.Player.GearLayer.SOCKET, LayerIndex = li });
                    }

                    if (enc && capEnc > 0 && !IsCubeCoolingDown(ModSettings.CubeOp.Enchant, g.InstanceId))
                    {
                        // An enchant kind (prefix / suffix) takes a scroll only while the
                        // gear holds none of that kind and has a free enchant slot, unless
                        // upgrades are on; existing enchants then become extract candidates.
                        var kinds = new HashSet<string>();
                        // Only enchants whose kind CubeEnchantKindOf resolves are counted; unknown
                        // kinds do not close a prefix or suffix slot.
                        if (g.Enchants != null)
                            foreach (GearOptionProperty en in g.Enchants)
                            {
                                string k = CubeEnchantKindOf(cd, en);
                                if (k != null) kinds.Add(k);
                            }
                        remaining["N|" + gid] = Math.Max(0, capEnc - lEnc);
                        foreach (string kind in new[] { "PREFIX", "SUFFIX" })
                        {
                            bool kindOpen = !kinds.Contains(kind);
                            remaining["N" + kind + "|" + gid] = kindOpen ? 1 : 0;
                            // For example, a gear with one prefix, lEnc = 1 of cap 2 and upgrades
                            // off gets suffix scroll candidates only; with upgrades on, both kinds
                            // are scored.
                            if (!(kindOpen && lEnc < capEnc) && !upg)
                                continue;
                            foreach (int sid in scrollList)
                            {
                                // A scroll is scored only for the kind it produces, so prefix
                                // scrolls never compete for suffix slots.
                                if (GameStruct.CommonData.GetScrollKind(sid) != kind) continue;
                                double gain, ut;
                                CubeEnchantValue(ctx, st, cd, player, sid, gdomain, out gain, out ut);
                                if (!CubeWorthUsing(gain, ut))
                                    continue;
                                acts.Add(new ModSettings.CubeAction { Op = ModSettings.CubeOp.Enchant, FillOp = ModSettings.CubeOp.Enchant, Hero = type, Gear = g, MatType = GameStruct.ItemType.GEAR_ENCHANT_SCROLL, MatId = sid, EnchantKind = kind, GainPct = gain, Utility = ut });
                            }
                        }
                        // Unlike engrave and gems, every enchant of a known kind becomes an
                        // extract candidate whether or not the enchant slots are full.
                        if (upg && (g.Enchants != null))
                            for (int li = 0; li < g.Enchants.Count; li++)
                            {
                                string k = CubeEnchantKindOf(cd, g.Enchants[li]);
                                if (k != null)
                                    upgCands.Add(new ModSettings.CubeAction { Op = ModSettings.CubeOp.Extract, FillOp = ModSettings.CubeOp.Enchant, Hero = type, Gear = g, Layer = TordeTec.Player.GearLayer.ENCHANT, LayerIndex = li, EnchantKind = k });
                            }
                    }
                }

                // One coverage line per hero, showing filled/capacity for each layer type and the
                // count of skipped locked gear when it is above zero.
                if (coverage != null)
                    coverage.Line(string.Format(ModLang.L("<b>{0}</b>: engrave {1}/{2}, enchant {3}/{4}, gems {5}/{6}{7}"), type, eEng, eEngCap, eEnc, eEncCap, eGem, eGemCap, nLocked > 0 ? string.Format(ModLang.L(" <color=#FFCC44>({0} locked item(s) skipped)</color>"), nLocked) : ""));

                // Contribution is the current value of the layer at LayerIndex, which the upgrade
                // pass compares with the replacement gain.
                for (int ci = mEng0; ci < upgCands.Count; ci++)
                    upgCands[ci].Contribution = CubeEntryContributionPct(ctx, st, upgCands[ci].Gear, upgCands[ci].Layer, upgCands[ci].LayerIndex);
            }
            // Stored after all heroes are scored, so the memo check on the next plan compares
            // against this focus version.
            _cubeMemoFocusVersion = _stageFocusVersion;

            // FREE-slot fills, globally best first. Each fill is capped by the
            // gear's remaining free slots and by the stock of its material.
            acts.Sort((CubeAction x, CubeAction y) => CompareCubeActions(x, y));
            foreach (CubeAction c in acts)
            {
                string gid = c.Gear.InstanceId.ToString(CultureInfo.InvariantCulture);
                long mk = CubeMatKey(c.MatType, c.MatId);
                int have;
                // Skips an action whose material was already used up by better-ranked fills.
                if (!avail.TryGetValue(mk, out have) || have <= 0)
                    continue;
                // Enchant actions share the general "N|" slot counter with all enchant kinds on
                // that gear.
                string slotKey = c.Op == ModSettings.CubeOp.Engrave ? ("E|" + gid)
                               : (c.Op == ModSettings.CubeOp.Gem ? ("G|" + gid)
                               : ("N|" + gid));
                int slots;
                if (!remaining.TryGetValue(slotKey, out slots) || slots <= 0)
                    continue;
                // For example, 3 free engrave slots and 2 units give 2 fills; the stock drops to 0
                // and the gear keeps 1 free slot for the next material.
                int n = Math.Min(slots, have);
                if (c.Op == ModSettings.CubeOp.Enchant)
                {
                    // Reserve exactly one slot per gear and enchant kind.
                    string kindKey = "N" + c.EnchantKind + "|" + gid;
                    int kindSlots;
                    if (!remaining.TryGetValue(kindKey, out kindSlots) || kindSlots <= 0)
                        continue;
                    // Closing the kind key limits each gear to one prefix fill and one suffix fill
                    // per plan, each still taking one "N|" slot.
                    remaining[kindKey] = 0;
                    n = 1;
                }
                // The same action object is added n times; execution applies Fills[0] once per
                // tick and re-plans after it.
                for (int k = 0; k < n; k++)
                    A.Fills.Add(c);
                avail[mk] = have - n;
                remaining[slotKey] = slots - n;
            }

            // Upgrade (remove + replace): at most one per plan, and only when the
            // gain is at least CubeUpgradeRatio x the layer's contribution, beats
            // it by at least CubeMinUpgradeGainPct points, and the extract cost
            // fits the gold on hand.
            if (upg && upgCands.Count > 0)
            {
                // With no user record, gold counts as zero, so no extract cost can fit and no
                // upgrade is proposed.
                double goldOnHand = st.UserProp != null ? st.UserProp.Gold : 0;
                double bestNet = 0;
                foreach (CubeAction c in upgCands)
                {
                    // Layers with an infinite contribution, or gear whose extract is cooling down,
                    // are never replaced.
                    if (double.IsPositiveInfinity(c.Contribution) || IsCubeCoolingDown(ModSettings.CubeOp.Extract, c.Gear.InstanceId))
                        continue;
                    foreach (CubeAction f in acts)
                    {
                        // Pairs each extract candidate with fills for the same gear object and the
                        // operation that would refill the freed layer.
                        if (!object.ReferenceEquals(f.Gear, c.Gear) || f.Op != c.FillOp)
                            continue;
                        if (f.Op == ModSettings.CubeOp.Enchant && f.EnchantKind != c.EnchantKind)
                            continue; // same kind only
                        int have;
                        if (!avail.TryGetValue(CubeMatKey(f.MatType, f.MatId), out have) || have <= 0)
                            continue;
                        // Negative contributions count as zero. With contribution 2.0 and ratio
                        // 1.5 a fill needs at least 3.0; a gain of 3.5 gives net 1.5, which must
                        // still meet CubeMinUpgradeGainPct.
                        if (f.GainPct < Math.Max(0, c.Contribution) * CubeUpgradeRatio)
                            continue;
                        double net = f.GainPct - Math.Max(0, c.Contribution);
                        if (net < CubeMinUpgradeGainPct)
                            continue;
                        // bestNet starts at zero, so only a positive net can win, and the best net
                        // across all heroes and gears wins.
                        if (net <= bestNet)
                            continue;
                        // A throwing or missing cost lookup leaves -1, which the next check
                        // rejects.
                        long cost = -1;
                        try { cost = player.GetExtractCost(c.Gear.InstanceId); }
                        catch { }
                        if (cost <= 0 || cost > goldOnHand)
                            continue;   // unverifiable or unaffordable: never propose it
                        bestNet = net;
                        // The winning candidate takes the fill's material and gain. Earlier
                        // winners keep the values copied into them but are no longer referenced by
                        // the plan.
                        c.MatType = f.MatType;
                        c.MatId = f.MatId;
                        c.GainPct = f.GainPct;
                        A.Upgrade = c;
                    }
                }
            }

            // Material names, so the plan carries them for the log.
            foreach (CubeAction f in A.Fills)
                f.MatName = CubeMatName(dg, f.MatType, f.MatId);
            if (A.Upgrade != null)
                A.Upgrade.MatName = CubeMatName(dg, A.Upgrade.MatType, A.Upgrade.MatId);

            // Publish what the whole plan consumes.
            _cubeReservedMats.Clear();
            foreach (CubeAction f in A.Fills)
            {
                long rk = CubeMatKey(f.MatType, f.MatId);
                int rn;
                // TryGetValue leaves rn at 0 for a key not yet present, so the first unit stores
                // 1.
                _cubeReservedMats.TryGetValue(rk, out rn);
                _cubeReservedMats[rk] = rn + 1;
            }
            if (A.Upgrade != null)
            {
                long rk = CubeMatKey(A.Upgrade.MatType, A.Upgrade.MatId);
                int rn;
                _cubeReservedMats.TryGetValue(rk, out rn);
                _cubeReservedMats[rk] = rn + 1;
            }
            return A;
        }
        private static string DescribeCubeAction(CubeAction a)
        {
            // SlotType is the fallback label if the display-name lookup throws.
            string slotName = a.Gear.SlotType;
            try { slotName = TordeTec.SingletonObject<TordeTec.DataGame>.Instance.GetGearDisplayName(a.Gear); }
            catch { }
            // An extract shows the current contribution and the expected gain of its replacement
            // material.
            if (a.Op == ModSettings.CubeOp.Extract)
                return string.Format(ModLang.L("{0} [{1}] {2}: replace {3} layer (now +{4:F2}%) with <b>{5}</b> (exp. +{6:F2}%)"), a.Hero, a.Gear.SlotType, slotName, CubeOpLabel(a.FillOp), a.Contribution, a.MatName, a.GainPct);
            // Other operations add ", utility" when the gain is at most 0.000001 but the action
            // has positive utility.
            return string.Format(ModLang.L("{0} [{1}] {2}: {3} <b>{4}</b> (exp. +{5:F2}%{6})"), a.Hero, a.Gear.SlotType, slotName, CubeOpLabel(a.Op), a.MatName, a.GainPct, a.Utility > 0 && a.GainPct <= 0.000001 ? ", utility" : "");
        }
        // The pending record re-selects the gear by InstanceId and re-reads its
        // state to confirm the last action.
        private static int ResolveCubePending(TordeTec.Player player)
        {
            // Returns 1 when the last action is confirmed, -1 while it waits before its deadline,
            // and 0 when nothing is pending, the gear is gone or the deadline passed.
            CubePending p = _cubePending;
            if (p == null)
                return 0;
            GearInstanceProperty gi = player.Storage.GetGearInstance(p.InstanceId);
            if (gi == null)
            {
                // Gear gone (sold / decomposed behind our back): re-plan.
                _cubePending = null;
                return 0;
            }
            bool ok = false, matSpent = false;
            switch (p.Op)
            {
            // Lock actions are confirmed by the lock flag, extracts by a drop in the layer count,
            // and engrave, gem and enchant by a rise in it.
            case ModSettings.CubeOp.Unlock:
                ok = !gi.Locked;
                break;
            case ModSettings.CubeOp.Relock:
                ok = gi.Locked;
                break;
            case ModSettings.CubeOp.Extract:
                ok = CubeLayerCount(gi, p.Layer) < p.LayerCountBefore;
                break;
            default:
                ok = CubeLayerCount(gi, p.Layer) > p.LayerCountBefore;
                if (!ok && p.Op == ModSettings.CubeOp.Enchant && CubeMatCount(player, p.MatType, p.MatId) < p.MatCountBefore)
                {
                    // Scroll consumed but no enchant layer: a failed roll. The
                    // server already spent the scroll, so count it as done and
                    // move on instead of retrying a scroll that is gone.
                    ok = true;
                    matSpent = true;
                }
                break;
            }
            if (ok)
            {
                _cubePending = null;
                // A confirmed action clears the failure streak for this operation and gear.
                _cubeFailures.Remove(CubeFailKey(p.Op, p.InstanceId));
                if (p.Farm)
                {
                    // Farm events have their own counters.
                    if (p.Op == ModSettings.CubeOp.Extract) TotalTowerFarmExtracts++;
                    else if (matSpent) TotalTowerFarmEnchantFails++;
                    else TotalTowerFarmApplies++;
                }
                else switch (p.Op)
                    {
                    case ModSettings.CubeOp.Engrave: TotalCubeEngraves++; break;
                    case ModSettings.CubeOp.Gem: TotalCubeGems++; break;
                    case ModSettings.CubeOp.Extract: TotalCubeExtracts++; break;
                    case ModSettings.CubeOp.Enchant:
                        if (matSpent) TotalCubeEnchantFails++; else TotalCubeEnchants++;
                        break;
                    // A confirmed relock removes the gear from the set of gear waiting to be
                    // relocked.
                    case ModSettings.CubeOp.Relock:
                        _cubeRelock.Remove(p.InstanceId);
                        break;
                    }
                if (p.Op == ModSettings.CubeOp.Enchant && matSpent)
                    CubeStatusOf(p.Farm) = string.Format(ModLang.L("<color=#FFCC44>Enchant failed</color> (scroll used, item kept): {0}. Retrying with the next scroll."), p.Label);
                else
                    CubeStatusOf(p.Farm) = string.Format(ModLang.L("<color=#66FF66>Done</color>: {0}"), p.Label);
                // Class stats are pushed to living heroes only after non-farm layer changes; lock
                // toggles and farm work do not trigger it.
                if (!p.Farm && (p.Op == ModSettings.CubeOp.Engrave || p.Op == ModSettings.CubeOp.Gem || p.Op == ModSettings.CubeOp.Enchant || p.Op == ModSettings.CubeOp.Extract))
                    SyncClassStatsToLivingHeroesStatic();
                return 1;
            }
            if (Time.realtimeSinceStartup < p.Deadline)
                return -1; // still waiting for the server to confirm
            // Past the deadline without confirmation, the record is dropped and the failure streak
            // for this operation and gear grows by one.
            _cubePending = null;
            string key = CubeFailKey(p.Op, p.InstanceId);
            int fails;
            _cubeFailures.TryGetValue(key, out fails);
            fails++;
            // The first two timeouts store 1 and 2; the third reaches 3, clears the streak and
            // starts a cooldown instead of another retry.
            if (fails >= 3)
            {
                _cubeFailures.Remove(key);
                // Stop retrying a rejected item, but only for the cooldown: a
                // one-off server hiccup must not bench the gear forever.
                _cubeCooldown[key] = Time.realtimeSinceStartup + CubeFailCooldownSeconds;
                // A relock that is given up is also dropped from the relock set, so it is not
                // retried right after the cooldown ends.
                if (p.Op == ModSettings.CubeOp.Relock)
                    _cubeRelock.Remove(p.InstanceId);
                CubeStatusOf(p.Farm) = string.Format(ModLang.L("<color=#FF6666>Gave up</color> on {0} after {1} attempts - the server never confirmed it. Trying again in {2:F0} min."), p.Label, fails, 3f);
            }
            else
            {
                _cubeFailures[key] = fails;
                CubeStatusOf(p.Farm) = string.Format(ModLang.L("<color=#FFCC44>Not confirmed</color>: {0} (attempt {1} of {2}) - retrying."), p.Label, fails, 3);
            }
            return 0;
        }
        // The only place the cube game operations run: locate the cell, call the
        // game helper, and leave verification to the pending record.
        private static bool SubmitCubeAction(TordeTec.Player player, CubeAction a, string label)
        {
            // Confirmation reads LayerCountBefore and MatCountBefore from this record, so both are
            // captured before the game call changes anything.
            long gid = a.Gear.InstanceId;
            CubePending p = new CubePending
            {
                Op = a.Op,
                Layer = a.Op == ModSettings.CubeOp.Extract ? a.Layer : CubeLayerOf(a.Op),
                InstanceId = gid,
                MatType = a.MatType,
                MatId = a.MatId,
                Deadline = Time.realtimeSinceStartup + 8f,
                Label = label,
                Farm = a.Farm,
            };
            p.LayerCountBefore = CubeLayerCount(a.Gear, p.Layer);
            // While a request with the same tag is in flight online, this returns false without
            // setting a cooldown or a pending record.
            if (TordeTec.OnlineMode.Enabled && IsOnlineActionInFlight(CubeOpTag(a.Op)))
            {
                CubeStatusOf(a.Farm) = "Waiting for a " + CubeOpTag(a.Op) + " request already in flight.";
                return false;
            }
            bool ok = false;
            try
            {
                if (a.Op == ModSettings.CubeOp.Unlock || a.Op == ModSettings.CubeOp.Relock)
                {
                    player.ToggleGearLock(gid);
                    ok = true; // local flag, applied immediately in both modes
                }
                else if (a.Op == ModSettings.CubeOp.Extract)
                {
                    ok = player.ExtractGearLayer(gid, a.Layer, a.LayerIndex);
                }
                else
                {
                    int cat, cell;
                    // The action needs an inventory cell holding the material; without one it
                    // returns false before any pending record exists.
                    if (!player.FindUsableItemCell(a.MatType, a.MatId, true, out cat, out cell))
                    {
                        CubeStatusOf(a.Farm) = "Material not found in the inventory: " + a.MatName;
                        return false;
                    }
                    // Counted before any removal, so a later lower count shows that the server
                    // consumed the scroll.
                    p.MatCountBefore = CubeMatCount(player, a.MatType, a.MatId);
                    // Offline, consume the cell here and refund it if the game
                    // refuses. Online, the material stays in the cell until the
                    // server's account view says it is gone.
                    if (!TordeTec.OnlineMode.Enabled && !player.RemoveOneItemCellAt(a.MatType, a.MatId, cat, cell))
                    {
                        // The offline removal failed, so the layout is rebuilt and nothing is
                        // applied.
                        player.ReconcileInventoryLayout();
                        return false;
                    }
                    if (a.Op == ModSettings.CubeOp.Engrave)
                        ok = player.ApplyAwaken(gid, a.MatId, cat, cell);
                    else if (a.Op == ModSettings.CubeOp.Gem)
                        ok = player.SocketGem(gid, a.MatId, cat, cell);
                    else
                        ok = player.EnchantGear(gid, a.MatId, cat, cell, false) != GameStruct.GearApplyEnchantResult.NONE;
                    if (!ok && !TordeTec.OnlineMode.Enabled)
                        player.ReconcileInventoryLayout(); // refused BEFORE writing: the cell is still there
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogError("[BrateBex] Cube action error: " + ex);
                ok = false;
            }
            if (!ok)
            {
                // Any refusal starts the cooldown, so a missing resource backs
                // off instead of being retried every tick.
                string fk = CubeFailKey(a.Op, gid);
                // The cooldown uses the same key as the failure streak, so one refusal benches
                // this operation on this gear.
                _cubeCooldown[fk] = Time.realtimeSinceStartup + CubeFailCooldownSeconds;
                CubeStatusOf(a.Farm) = string.Format(ModLang.L("<color=#FF6666>The game refused</color>: {0}. Skipping this item for {1:F0} min."), label, 3f);
                return false;
            }
            // A pending record is stored only after a successful send, and the next ticks confirm
            // it.
            _cubePending = p;
            CubeStatusOf(a.Farm) = TordeTec.OnlineMode.Enabled
                ? string.Format(ModLang.L("Sent: {0} - waiting for the server to confirm it."), label)
                : string.Format(ModLang.L("Applied: {0}"), label);
            return true;
        }
        public static int PerformCubeAutomation()
        {
            // Returns 1 when an action was submitted this tick, otherwise 0.
            TordeTec.Player player = TordeTec.SingletonObject<TordeTec.Player>.Instance;
            TordeTec.DataGame dg = TordeTec.SingletonObject<TordeTec.DataGame>.Instance;
            GameStruct.CommonData cd = (dg != null) ? dg.CommonData : null;
            if (player == null || player.Storage == null || cd == null)
            {
                LastCubeStatus = ModLang.L("Waiting for the game to finish loading.");
                return 0;
            }
            // Nothing is resolved or submitted during an act boss fight, so a pending action is
            // settled only after it ends.
            if (player.IsActBossBattleActive)
            {
                LastCubeStatus = ModLang.L("Paused: act boss fight in progress.");
                return 0;
            }

            // Resolve whatever the last action did BEFORE computing anything new:
            // a confirmed layer changes inputs, an unconfirmed one must wait out
            // its deadline instead of being double-applied.
            if (ResolveCubePending(player) < 0)
                return 0; // still pending - wait for the server

            if (TordeTec.OnlineMode.Enabled && player.SkillPresetSelectionPending)
            {
                LastCubeStatus = ModLang.L("<color=#FFCC44>Paused:</color> the game is waiting for you to pick a skill preset.");
                return 0;
            }

            StringBuilderLite cov = new StringBuilderLite();
            CubePlan plan;
            // With all cube features off, the plan is empty and reservations are cleared, but
            // relocks and the tower farm still run.
            if (AnyCubeAutomationEnabled())
                plan = BuildCubePlan(player, cd, dg, cov);
            else
            {
                plan = new CubePlan();
                _cubeReservedMats.Clear();
            }
            LastCubeCoverage = cov.ToString();
            StringBuilderLite pl = new StringBuilderLite();
            int shown = 0;
            foreach (CubeAction f in plan.Fills)
            {
                // Preview only: fills are applied one per tick after validation.
                if (shown++ >= 8) { pl.Line(string.Format(ModLang.L("... and {0} more"), plan.Fills.Count - 8)); break; }
                pl.Line(DescribeCubeAction(f));
            }
            // The upgrade is shown only when there are no fills, matching the choice made below.
            if (plan.Fills.Count == 0 && plan.Upgrade != null)
                pl.Line(DescribeCubeAction(plan.Upgrade));
            LastCubePlan = pl.ToString();

            // Re-lock gear we unlocked earlier, once that gear is done being worked on.
            foreach (long gid in new List<long>(_cubeRelock))
            {
                GearInstanceProperty gi = player.Storage.GetGearInstance(gid);
                if (gi == null || gi.Locked) { _cubeRelock.Remove(gid); continue; }
                if (IsCubeCoolingDown(ModSettings.CubeOp.Relock, gid)) continue;
                bool stillNeeded = false;
                // A gear is still needed while any fill, or the upgrade that will run, targets it.
                foreach (CubeAction f in plan.Fills) if (f.Gear.InstanceId == gid) { stillNeeded = true; break; }
                if (plan.Fills.Count == 0 && plan.Upgrade != null && plan.Upgrade.Gear.InstanceId == gid) stillNeeded = true;
                if (!stillNeeded)
                {
                    CubeAction r = new ModSettings.CubeAction { Op = ModSettings.CubeOp.Relock, Gear = gi };
                    // At most one relock is submitted per tick, and it takes the place of any fill
                    // this tick.
                    return SubmitCubeAction(player, r, "relock " + gi.SlotType + " after cube work") ? 1 : 0;
                }
            }

            // Fills always come before the upgrade; the upgrade runs only once nothing is left to
            // fill.
            CubeAction act = plan.Fills.Count > 0 ? plan.Fills[0] : plan.Upgrade;
            if (act == null)
            {
                if (TowerXpFarmEnabled)
                {
                    // Nothing left to fill: the spare materials go to the Mage
                    // Tower XP farm.
                    if (AnyCubeAutomationEnabled())
                        LastCubeStatus = ModLang.L("Equipped gear is done - Mage Tower XP farm is using the spare materials.");
                    return PerformTowerFarmStep(player, cd, dg);
                }
                if (!AnyCubeAutomationEnabled())
                    LastCubeStatus = ModLang.L("Idle");
                else if (plan.LockedSkipped > 0)
                    LastCubeStatus = string.Format(ModLang.L("Nothing to do on unlocked gear. {0} locked item(s) have free slots - turn on 'Work on locked gear' to use them."), plan.LockedSkipped);
                else
                    LastCubeStatus = ModLang.L("All equipped gear is filled with the best materials you own (or no usable material left).");
                return 0;
            }
            // Locked gear is first unlocked and queued for relock; the actual action runs on a
            // later tick after a fresh plan.
            if (act.Gear.Locked)
            {
                CubeAction u = new ModSettings.CubeAction { Op = ModSettings.CubeOp.Unlock, Gear = act.Gear };
                bool okU = SubmitCubeAction(player, u, "unlock " + act.Gear.SlotType + " for " + CubeOpLabel(act.Op));
                if (okU)
                    _cubeRelock.Add(act.Gear.InstanceId);
                return okU ? 1 : 0;
            }
            return SubmitCubeAction(player, act, DescribeCubeAction(act)) ? 1 : 0;
        }
        // Runs PerformCubeAutomation every CubeTickSeconds while any cube feature,
        // the tower farm or unfinished cube work is active.
        public static void TickCubeAutomation(float dt)
        {
            // When nothing is active and no relock or pending confirmation remains, the timer
            // resets and leftover reservations are cleared.
            if (!AnyCubeAutomationEnabled() && !TowerXpFarmEnabled && _cubeRelock.Count == 0 && _cubePending == null)
            {
                _cubeTimer = 0f;
                if (_cubeReservedMats.Count > 0)
                    _cubeReservedMats.Clear();
                return;
            }
            // Frame time adds up until it reaches CubeTickSeconds; with 2 seconds and 0.5-second
            // frames, every fourth call runs a step.
            _cubeTimer += dt;
            if (_cubeTimer < CubeTickSeconds)
                return;
            _cubeTimer = 0f;
            // Exceptions are shown in the status line and logged, so the next tick still runs.
            try { PerformCubeAutomation(); }
            catch (Exception ex)
            {
                LastCubeStatus = ModLang.L("Error: ") + ex.Message;
                UnityEngine.Debug.LogError("[BrateBex] Cube automation error: " + ex);
            }
        }
        /// <summary>
        /// Returns a reference to the tower-farm or cube status field, so callers can assign to
        /// CubeStatusOf(farm) directly.
        /// </summary>
        private static ref string CubeStatusOf(bool farm) { return ref (farm ? ref LastTowerFarmStatus : ref LastCubeStatus); }

        public static void SetForgeXpFarm(bool on)
        {
            // Switching resets the forge meter and burst counter, so rates restart from the new
            // state, and saves the preference.
            ForgeXpFarmEnabled = on;
            _forgeMeter.Reset();
            _forgeFarmBurst = 0;
            LastForgeFarmStatus = on ? "Starting..." : "Idle";
            SavePreferences();
        }
        public static void SetTowerXpFarm(bool on)
        {
            TowerXpFarmEnabled = on;
            _towerMeter.Reset();
            // The remembered anvil id is cleared only when the tower farm is turned off.
            if (!on)
                _towerAnvilId = 0;
            LastTowerFarmStatus = on ? "Starting..." : "Idle";
            SavePreferences();
        }

        private static string FarmDuration(double seconds)
        {
            // NaN, infinite or negative inputs, such as a division by a zero rate, show "?".
            if (double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds < 0)
                return "?";
            // Below 90 s it shows seconds, below 90 minutes minutes, below 48 hours hours, and
            // then days. 7200 gives "2.0 h" and 200000 gives "2.3 days".
            if (seconds < 90)
                return string.Format("{0:F0}s", seconds);
            if (seconds < 90 * 60)
                return string.Format(ModLang.L("{0:F0} min"), seconds / SecondsPerMinute);
            if (seconds < 48 * 3600)
                return string.Format("{0:F1} h", seconds / 3600);
            return string.Format(ModLang.L("{0:F1} days"), seconds / 86400);
        }
        // Both XP readouts share this shape; the XP bar shows progress within
        // the current level.
        private static string DescribeFarmXp(string name, int level, int maxLevel, long exp, long floor, long ceil,
            XpMeter meter, bool running)
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendFormat("<b>{0} Lv {1}</b>", name, level);
            // MAX also covers ceil <= floor, which would give an empty level span.
            if (level >= maxLevel || ceil <= floor)
            {
                sb.Append(" (MAX)");
            }
            else
            {
                // For example, exp 1500, floor 1000 and ceil 3000 show "(500 / 2,000 XP)".
                sb.AppendFormat(" ({0:N0} / {1:N0} XP)", exp - floor, ceil - floor);
            }
            // A negative StartExp means the meter has not recorded a start, so no farmed amount is
            // shown.
            if (running && meter.StartExp >= 0)
            {
                long gained = exp - meter.StartExp;
                double elapsed = Time.realtimeSinceStartup - meter.StartTime;
                sb.AppendFormat(" | farmed <color=#66FF66>+{0:N0} XP</color> in {1}", gained, FarmDuration(elapsed));
                // A rate is shown only after SecondsPerMinute of real time and a positive gain.
                // 6000 XP in 600 s is 10 XP/s, or 36,000 XP/h, and 600 XP left to ceil reads as
                // "next level in ~60s".
                if (elapsed >= SecondsPerMinute && gained > 0)
                {
                    double rate = gained / elapsed;
                    sb.AppendFormat(" = {0:N0} XP/h", rate * 3600);
                    if (level < maxLevel && ceil > exp)
                        sb.AppendFormat(", next level in ~{0}", FarmDuration((ceil - exp) / rate));
                }
            }
            return sb.ToString();
        }
    }
}
