/*
 * Ranks star-chart node upgrades for the player, buys the best affordable one on a timer, and
 * plans which stage to farm for a gear piece at a grade. RankStarCandidates scores each buyable
 * node under the chosen focus and adds multi-step keystone plans. RankStarCandidatesCached keeps
 * one ranking per focus until the chart signature changes or a time limit passes. PerformStarBuy
 * takes the head of that ranking, and in online mode it carries a pending purchase across calls
 * until the server confirms it or it times out. GetBestDropStage caches BuildDropStagePlan for 60
 * seconds per progress key, and RunDropStagePlan turns the plan into farming text and stage moves.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrateBex
{
    public static partial class ModSettings
    {
        // Star chart (constellation / 별자리) helper: ranks revealed nodes by upgrade value per gold cost
        // (diminishing returns) and can spend gold on the best one, biased toward the keystone tier.
        public static List<StarCandidate> RankStarCandidates(TordeTec.Player player, StarChartFocus focus)
        {
            // An empty list is returned when game data, the player or its storage is missing, so
            // callers treat that the same as nothing to buy.
            var list = new List<StarCandidate>();
            var cd = TordeTec.SingletonObject<TordeTec.DataGame>.Instance != null ? TordeTec.SingletonObject<TordeTec.DataGame>.Instance.CommonData : null;
            if (cd == null || player == null || player.Storage == null) return list;
            List<GameStruct.ConstellationData> charts = cd.GetConstellationList();
            // Only value-based focuses build an evaluation context, so ctx stays null under
            // CheapestFirst and CompleteCharts, and StarGain is only reached in branches where it
            // was built.
            bool ranked = focus != StarChartFocus.CheapestFirst && focus != StarChartFocus.CompleteCharts;
            StarEvalContext ctx = ranked ? BuildStarEvalContext(player, focus) : null;
            // Thresholds are fractions of a chart's total levels. For example, with 30 levels in
            // all, the first tier needs 10 done, because 9/30 = 0.30 is still below 0.33.
            double[] tiers = { 0.33, 0.66, 1.0 };

            foreach (GameStruct.ConstellationData chart in charts)
            {
                if (!player.IsConstellationRevealed(chart.Id)) continue; // sealed charts are never bought
                int n = chart.Stars.Count;
                int[] lv = new int[n];
                int total = 0, done = 0;
                double remaining = 0;
                for (int i = 0; i < n; i++)
                {
                    GameStruct.StarNodeData st = chart.Stars[i];
                    total += st.MaxLevel; lv[i] = player.GetStarLevel(st.Id); done += lv[i];
                    // Sums the linear price of every missing level. For example, with BaseCost 100
                    // and CostStep 50, a node at level 1 of max 3 adds 150 + 200 = 350.
                    for (int l = lv[i]; l < st.MaxLevel; l++) remaining += chart.BaseCost + chart.CostStep * l;
                }
                // Skipping total <= 0 also keeps the frac division below from dividing by zero.
                if (total <= 0 || done >= total) continue; // chart full
                double frac = (double)done / total;
                // Keystone strength at the current completion; each keystone step is priced as the
                // rise over this value.
                double curKF = KeystoneAt(chart, frac);
                bool hasKey = chart.KeystoneEffect != GameStruct.RuneEffectType.None;

                // Snapshot of each node's "add one level" gain prices the keystone-plan steps below.
                double[] singleGain = new double[n];
                for (int i = 0; i < n; i++)
                {
                    GameStruct.StarNodeData st = chart.Stars[i];
                    if (lv[i] >= st.MaxLevel) continue;
                    double cost = player.GetStarNextCost(st.Id);
                    // Nodes the game prices at zero or below are dropped, which also keeps every
                    // Score = gain / cost finite.
                    if (cost <= 0) continue;
                    StarCandidate c = new StarCandidate { Star = st, Chart = chart, Level = lv[i], Cost = cost, TotalCost = cost };
                    if (focus == StarChartFocus.CheapestFirst)
                    {
                        // A cheaper node scores higher. For example, a cost of 200 gives 0.005,
                        // which beats a cost of 500 at 0.002.
                        c.Score = 1.0 / cost;
                        c.Why = "cheapest";
                    }
                    else if (focus == StarChartFocus.CompleteCharts)
                    {
                        // Every node in a chart shares this score, so the chart with the least
                        // gold left to finish ranks first; the sort then orders its nodes cheapest
                        // first.
                        c.Score = 1.0 / Math.Max(1.0, remaining);
                        c.Why = string.Format(ModLang.L("{0:0}% done, {1} left to finish"), frac * 100.0, FormatGold(remaining));
                    }
                    else
                    {
                        var gainItems = new Dictionary<GameStruct.RuneEffectType, double>();
                        AddExtra(gainItems, st.Effect, st.ValuePerLevel);
                        // The node's own one-level gain is stored apart from the keystone bonus so
                        // the keystone plan can break ties with it.
                        singleGain[i] = gainItems.Count > 0 ? StarGain(ctx, gainItems) : 0;
                        // A copy, so adding the keystone term leaves the plain gain used for
                        // singleGain untouched.
                        var afterItems = new Dictionary<GameStruct.RuneEffectType, double>(gainItems);
                        // If this star would close the chart's tier segment, include reaching the new
                        // keystone tier — it changes what every remaining point of this chart is worth.
                        double keyDelta = hasKey ? KeystoneAt(chart, (double)(done + 1) / total) - curKF : 0;
                        if (keyDelta > 0) AddExtra(afterItems, chart.KeystoneEffect, keyDelta);
                        c.Gain = keyDelta > 0 ? StarGain(ctx, afterItems) : singleGain[i];
                        if (c.Gain <= 0) continue; // class/damage role does not use this upgrade
                        // Gain per gold spent, the value that every value-based focus is compared
                        // on.
                        c.Score = c.Gain / cost;
                        c.Why = keyDelta > 0
                            ? string.Format(ModLang.L("+{0:0.###}% incl. keystone tier"), c.Gain * 100.0)
                            : string.Format("+{0:0.###}%", c.Gain * 100.0);
                    }
                    list.Add(c);
                }

                // Keystone plan: simulate buying the next K lowest-level nodes (best marginal gain first on ties)
                // until the chart crosses the next tier threshold, then add that node's true price once.
                if (ranked && hasKey)
                {
                    foreach (double t in tiers)
                    {
                        // Tiers the chart has already reached are skipped.
                        if (frac >= t) continue;
                        double krat = KeystoneAt(chart, t) - curKF;
                        if (krat <= 0) continue;
                        int k = 0;
                        while (done + k < total && (double)(done + k) / total < t) k++;
                        // A one-level crossing is already priced through keyDelta above, so only
                        // plans of two or more levels are built here.
                        if ((double)(done + k) / total < t || k < 2) continue; // single nodes handled by the loop above
                        // The simulation runs on a copy so that lv still holds the real levels
                        // reported as Level.
                        int[] scratch = (int[])lv.Clone();
                        var added = new Dictionary<GameStruct.RuneEffectType, double>();
                        double raw = 0;
                        int firstIdx = -1;
                        bool ok = true;
                        for (int step = 0; step < k; step++)
                        {
                            int pick = -1;
                            for (int i = 0; i < n; i++)
                            {
                                if (scratch[i] >= chart.Stars[i].MaxLevel) continue;
                                // Picks the lowest-level unmaxed node, and on equal levels the one
                                // with the larger single gain. This spreads levels evenly across
                                // the chart.
                                if (pick < 0 || scratch[i] < scratch[pick] || (scratch[i] == scratch[pick] && singleGain[i] > singleGain[pick])) pick = i;
                            }
                            // The search can run out of picks only if every node is maxed before k
                            // steps.
                            if (pick < 0) { ok = false; break; }
                            if (firstIdx < 0) firstIdx = pick;
                            // The plan uses the linear cost formula for each simulated level, not
                            // the game's quoted price.
                            raw += chart.BaseCost + chart.CostStep * scratch[pick];
                            AddExtra(added, chart.Stars[pick].Effect, chart.Stars[pick].ValuePerLevel);
                            scratch[pick]++;
                        }
                        if (!ok || firstIdx < 0 || raw <= 0) continue;
                        // The keystone rise is added once, on top of the summed node effects.
                        AddExtra(added, chart.KeystoneEffect, krat);
                        double gain2 = StarGain(ctx, added);
                        if (gain2 <= 0) continue;
                        GameStruct.StarNodeData s0 = chart.Stars[firstIdx];
                        // The candidate stands for buying only the plan's first node. Cost is that
                        // node's real next price, while Score divides by the whole plan's raw cost
                        // so the plan competes fairly with single-level candidates.
                        double now = player.GetStarNextCost(s0.Id);
                        if (now <= 0) continue;
                        list.Add(new StarCandidate
                        {
                            Star = s0, Chart = chart, Level = lv[firstIdx], Cost = now, TotalCost = raw,
                            Steps = k, Gain = gain2, Score = gain2 / raw,
                            Why = string.Format(ModLang.L("step 1/{0} to {1:0}% keystone ({2} {3:0.##}), plan {4} gold, +{5:0.###}%"),
                                k, t * 100.0, chart.KeystoneEffect, KeystoneAt(chart, t), FormatGold(raw), gain2 * 100.0)
                        });
                    }
                }
            }
            // Sorts by highest score first, and breaks ties with the cheaper cost.
            list.Sort((a, b) => { int c2 = b.Score.CompareTo(a.Score); return c2 != 0 ? c2 : a.Cost.CompareTo(b.Cost); });
            return list;
        }
        // Revealed-chart levels only change when something buys or unlocks; memoize the ranking on that
        // signature so the Players tab's per-frame reads stay cheap.
        private static long StarStateSignature(TordeTec.Player player)
        {
            // Seeding with the hero mask makes a party change invalidate the cached ranking as
            // well.
            long s = player.Storage.HeroInactiveMask;
            foreach (GameStruct.ConstellationData ch in TordeTec.SingletonObject<TordeTec.DataGame>.Instance.CommonData.GetConstellationList())
            {
                // Folds in each chart's revealed flag and every node level, so any purchase or
                // unlock changes the value.
                s = s * 31 + (player.IsConstellationRevealed(ch.Id) ? 1 : 0);
                foreach (GameStruct.StarNodeData st in ch.Stars) s = s * 31 + player.GetStarLevel(st.Id);
            }
            return s;
        }
        private static List<StarCandidate> RankStarCandidatesCached(TordeTec.Player player, StarChartFocus focus)
        {
            long sig = StarStateSignature(player); float now = Time.realtimeSinceStartup;
            StarRankEntry e;
            // Recomputes when the focus has no entry, the signature moved, or the entry is older
            // than GoalFarmMoveSeconds. The age limit also picks up changes the signature does not
            // cover.
            if (!_starRankCache.TryGetValue(focus, out e) || e.Sig != sig || now - e.At > GoalFarmMoveSeconds)
            { e = new StarRankEntry { List = RankStarCandidates(player, focus), Sig = sig, At = now }; _starRankCache[focus] = e; }
            return e.List;
        }
        public static string StarDisplayName(StarCandidate c)
        {
            string chart = c.Chart.NameAlias;
            // Uses the localized chart name when DataText yields one; any exception or empty text
            // keeps the alias.
            try { var dt = TordeTec.SingletonObject<TordeTec.DataText>.Instance; if (dt != null) { string t = dt.GetText(c.Chart.NameAlias); if (!string.IsNullOrEmpty(t)) chart = t; } } catch { }
            // For example, "ChartName Attack Lv2->3 (+1.5)".
            return string.Format("{0} {1} Lv{2}->{3} (+{4:0.##})", chart, c.Star.Effect, c.Level, c.Level + 1, c.Star.ValuePerLevel);
        }
        private static string FormatGold(double v)
        {
            // For example, 2,500,000 gives "2.5M" and 999 gives "999".
            if (v >= 1e9) return string.Format("{0:0.0}B", v / 1e9);
            if (v >= 1e6) return string.Format("{0:0.0}M", v / 1e6);
            if (v >= 1e3) return string.Format("{0:0.0}K", v / 1e3);
            return string.Format("{0:0}", v);
        }

        // Performs one cycle: keeps the spend above the gold reserve and buys the top star.
        // manual=true ignores the per-purchase cap and uses all gold above the reserve.
        public static bool PerformStarBuy(bool manual)
        {
            var player = TordeTec.SingletonObject<TordeTec.Player>.Instance;
            if (player == null || player.Storage == null || player.Storage.UserProp == null) return false;
            // A purchase sent in online mode is confirmed only when the node's level rises above
            // the level recorded before buying.
            if (_starPendingId != 0)
            {
                // While the confirmation window is open, no further purchase is sent, so only one
                // purchase is ever pending.
                if (player.GetStarLevel(_starPendingId) > _starPendingLevel) { StarsBought++; _starPendingId = 0; }
                else if (Time.realtimeSinceStartup < _starPendingUntil) { StarStatus = ModLang.L("Waiting for the server to confirm the last star..."); return false; }
                else { _starPendingId = 0; StarStatus = ModLang.L("<color=#FFCC44>Last star purchase was not confirmed.</color>"); }
            }
            // Spendable goes negative when gold is below the reserve; then no positive cost fits
            // under cap and the saving message is shown.
            double spendable = player.Storage.UserProp.Gold - StarGoldReserve;
            // For example, gold 10,000, reserve 2,000 and 50% give spendable 8,000 and cap 4,000;
            // a manual buy may use all 8,000.
            double cap = manual ? spendable : spendable * Mathf.Clamp(StarMaxGoldPct, 1, 100) / 100.0;
            StarChartFocus focus = StarFocus;
            List<StarCandidate> ranked = RankStarCandidatesCached(player, focus);
            // The Balanced fallback applies only to value-based focuses other than Balanced
            // itself.
            if (ranked.Count == 0 && StarFallbackBalanced && focus != StarChartFocus.Balanced && focus != StarChartFocus.CheapestFirst && focus != StarChartFocus.CompleteCharts)
            { focus = StarChartFocus.Balanced; ranked = RankStarCandidatesCached(player, focus); }
            StarTop.Clear();
            if (ranked.Count == 0) { StarStatus = ModLang.L("Every revealed star is maxed, or nothing matches this focus."); StarNext = ""; return false; }
            StarCandidate best = ranked[0];
            StarNext = string.Format(ModLang.L("Best next: {0} for {1} gold ({2})."), StarDisplayName(best), FormatGold(best.Cost), best.Why);
            // The list shows ranks 2 to 5, numbered from 2 because the best candidate is shown as
            // "Best next".
            for (int i = 1; i < ranked.Count && StarTop.Count < 4; i++)
            { StarCandidate c = ranked[i]; StarTop.Add(string.Format(ModLang.L("{0}. {1} - {2} gold ({3})"), StarTop.Count + 2, StarDisplayName(c), FormatGold(c.Cost), c.Why)); }

            bool score = focus != StarChartFocus.CheapestFirst && focus != StarChartFocus.CompleteCharts;
            StarCandidate pick = null;
            foreach (StarCandidate c in ranked)
            {
                // Value-based focuses stop once a candidate scores below half the best. For
                // example, with a best of 0.004, anything under 0.002 is never bought merely
                // because it is affordable.
                if (score && c.Score < best.Score * 0.5) break;
                // CheapestFirst goes on through the whole list until one candidate fits the cap
                // and the game allows it.
                if (c.Cost <= cap && player.CanBuyStar(c.Star.Id)) { pick = c; break; }
                // Complete Charts works chart by chart: when the focused chart's steps are out of reach,
                // do not drift into other charts — save gold until this chart can progress.
                if (focus == StarChartFocus.CompleteCharts) break;
            }
            if (pick == null)
            {
                // The message quotes the best candidate's cost even when it failed on CanBuyStar
                // rather than on the cap.
                StarStatus = string.Format(ModLang.L("Saving gold for the best star: need {0} (reserve {1}, max {2}% of gold per star)."), FormatGold(best.Cost), FormatGold(StarGoldReserve), manual ? 100 : StarMaxGoldPct);
                return false;
            }
            // The level is read before buying so the pending check can compare against it.
            int levelBefore = player.GetStarLevel(pick.Star.Id);
            if (!player.BuyStar(pick.Star.Id)) { StarStatus = ModLang.L("The game refused the purchase (another star purchase may still be running)."); return false; }
            // Online purchases count only after the server confirms them on a later call; offline
            // purchases count at once.
            if (TordeTec.OnlineMode.Enabled)
            {
                _starPendingId = pick.Star.Id;
                _starPendingLevel = levelBefore;
                _starPendingUntil = Time.realtimeSinceStartup + ForgeFarmSentSeconds;
            }
            else
                StarsBought++;
            StarStatus = string.Format(ModLang.L("Bought {0} for {1} gold."), StarDisplayName(pick), FormatGold(pick.Cost));
            return true;
        }
        public static void TickStarChart(float dt)
        {
            // Runs at most once per CubeTickSeconds. Resetting to zero drops any leftover time
            // instead of carrying it over.
            if (!AutoBuyStars) return;
            _starTimer += dt;
            if (_starTimer < CubeTickSeconds) return;
            _starTimer = 0f;
            // Errors are logged and shown in StarStatus rather than thrown into the frame loop.
            try { PerformStarBuy(false); }
            catch (Exception ex) { Debug.LogError("[BrateBex] TickStarChart error: " + ex); StarStatus = ModLang.L("Error: ") + ex.Message; }
        }
        private static void LoadAutoContentPrefs()
        {
            // Flags are stored as 0 or 1. Clamps bring back out-of-range values into their valid
            // ranges; for example, a stored lottery number of 5 loads as 11.
            AutoActBossSweep = PlayerPrefs.GetInt("BrateBex_AbSweep", 0) == 1;
            ActBossRotationUseSweep = PlayerPrefs.GetInt("BrateBex_AbrSweep", 1) == 1;
            ActBossSweepAct = Mathf.Clamp(PlayerPrefs.GetInt("BrateBex_AbSweepAct", 0), 0, 4);
            StringToBoolArray(PlayerPrefs.GetString("BrateBex_AbSweepDiffs", "11111"), ActBossSweepDiffs);
            ActBossSweepKeepStones = Math.Max(0, PlayerPrefs.GetInt("BrateBex_AbSweepKeep", 0));
            AutoCloseSweepPopup = PlayerPrefs.GetInt("BrateBex_AbSweepClose", 1) == 1;
            AutoPrizeDraw = PlayerPrefs.GetInt("BrateBex_PrizeAuto", 0) == 1;
            PrizeGoldReserve = PlayerPrefs.GetFloat("BrateBex_PrizeReserve", 0f);
            PrizeOnlyWithStock = PlayerPrefs.GetInt("BrateBex_PrizeStock", 1) == 1;
            AutoLottery = PlayerPrefs.GetInt("BrateBex_LotteryAuto", 0) == 1;
            LotteryMode = (LotteryPickMode)Mathf.Clamp(PlayerPrefs.GetInt("BrateBex_LotteryMode", 0), 0, 1);
            LotteryFixedNumber = Mathf.Clamp(PlayerPrefs.GetInt("BrateBex_LotteryNum", 77), 11, 99);
            AutoBuyStars = PlayerPrefs.GetInt("BrateBex_StarAuto", 0) == 1;
            // The stored focus is clamped to 0 through 6.
            StarFocus = (StarChartFocus)Mathf.Clamp(PlayerPrefs.GetInt("BrateBex_StarFocus", 0), 0, 6);
            StarFallbackBalanced = PlayerPrefs.GetInt("BrateBex_StarFallback", 1) == 1;
            StarGoldReserve = PlayerPrefs.GetFloat("BrateBex_StarReserve", 0f);
            StarMaxGoldPct = Mathf.Clamp(PlayerPrefs.GetInt("BrateBex_StarMaxPct", 50), 1, 100);
        }
        private static void SaveAutoContentPrefs()
        {
            // Writes the same keys LoadAutoContentPrefs reads, with flags as 0 or 1.
            PlayerPrefs.SetInt("BrateBex_AbSweep", AutoActBossSweep ? 1 : 0);
            PlayerPrefs.SetInt("BrateBex_AbrSweep", ActBossRotationUseSweep ? 1 : 0);
            PlayerPrefs.SetInt("BrateBex_AbSweepAct", ActBossSweepAct);
            PlayerPrefs.SetString("BrateBex_AbSweepDiffs", BoolArrayToString(ActBossSweepDiffs));
            PlayerPrefs.SetInt("BrateBex_AbSweepKeep", ActBossSweepKeepStones);
            PlayerPrefs.SetInt("BrateBex_AbSweepClose", AutoCloseSweepPopup ? 1 : 0);
            PlayerPrefs.SetInt("BrateBex_PrizeAuto", AutoPrizeDraw ? 1 : 0);
            // Reserves are stored as float, so they keep only float precision after a reload.
            PlayerPrefs.SetFloat("BrateBex_PrizeReserve", (float)PrizeGoldReserve);
            PlayerPrefs.SetInt("BrateBex_PrizeStock", PrizeOnlyWithStock ? 1 : 0);
            PlayerPrefs.SetInt("BrateBex_LotteryAuto", AutoLottery ? 1 : 0);
            PlayerPrefs.SetInt("BrateBex_LotteryMode", (int)LotteryMode);
            PlayerPrefs.SetInt("BrateBex_LotteryNum", LotteryFixedNumber);
            PlayerPrefs.SetInt("BrateBex_StarAuto", AutoBuyStars ? 1 : 0);
            PlayerPrefs.SetInt("BrateBex_StarFocus", (int)StarFocus);
            PlayerPrefs.SetInt("BrateBex_StarFallback", StarFallbackBalanced ? 1 : 0);
            PlayerPrefs.SetFloat("BrateBex_StarReserve", (float)StarGoldReserve);
            PlayerPrefs.SetInt("BrateBex_StarMaxPct", StarMaxGoldPct);
        }
        // Table lookups are deterministic for a client session, and a gear scan asks the same
        // (piece,grade,stage) question dozens of times — memoise instead of rebuilding tables.
        private static GearDropOdds MemoGearDropOdds(GameStruct.CommonData cd, int gearId, int gradeTier, int diff, int stage)
        {
            // Packs the arguments into one key, with the grade in 4 bits, the difficulty in 3 and
            // the stage in 8. For example, gear 5, tier 3, difficulty 2 and stage 12 give 327680 +
            // 12288 + 512 + 12 = 340492.
            long key = ((long)gearId << 16) | ((gradeTier & 0xF) << 12) | ((diff & 7) << 8) | (stage & 0xFF);
            GearDropOdds hit;
            if (_dropOddsMemo.TryGetValue(key, out hit)) return hit;
            hit = GetGearDropOdds(cd, gearId, gradeTier, diff, stage);
            // Whatever GetGearDropOdds returns is stored, including null, and the entry never
            // expires.
            _dropOddsMemo[key] = hit;
            return hit;
        }
        /// <summary>
        /// Best stage to farm a piece at a grade from the current progress: chance per clear against the
        /// estimated clear time, within the unlocked stages. Cached for a minute per progress state.
        /// </summary>
        public static DropStagePlan GetBestDropStage(GameStruct.CommonData cd, TordeTec.Player player, TordeTec.DataGame dg, int gearId, int gradeTier)
        {
            // Bad input yields a default plan, which callers see as neither found nor reachable.
            if (cd == null || player == null || dg == null || gearId <= 0) return new DropStagePlan();
            int maxDiff = player.GetMaxUnlockedDifficultyForRules();
            // The frontier stage comes from the stored client value at index 5, clamped to 1..40,
            // and defaults to 1.
            int frontier = dg.clientStoredData != null && dg.clientStoredData.ReservedIntValues != null && dg.clientStoredData.ReservedIntValues.Length > 5
                ? Mathf.Clamp(dg.clientStoredData.ReservedIntValues[5], 1, 40) : 1;
            GameStruct.GearItemData gd = cd.GetGearData(gearId);
            // A missing piece or a non-positive native level gives difficulty 0, and
            // BuildDropStagePlan then returns an empty plan.
            int diff = gd != null && gd.NativeLevel > 0 ? GameStruct.GearDomainRules.DifficultyOfNativeLevel(gd.NativeLevel) : 0;
            bool stones = false;
            // An exception from the item check leaves stones false.
            try { stones = diff >= 1 && diff <= 5 && player.HasActBossEntryItem(diff); } catch { }
            // The key holds every input the plan is built from except hero strength, so stronger
            // heroes change the plan only after the 60-second expiry.
            long key = ((long)gearId << 20) | ((long)(gradeTier & 0xF) << 16) | ((long)(maxDiff & 7) << 8) | ((long)(frontier & 63) << 1) | (stones ? 1L : 0L);
            float now = Time.realtimeSinceStartup;
            DropStagePlan plan;
            float at;
            // A hit needs both the plan and its timestamp to be present.
            if (_dropPlanCache.TryGetValue(key, out plan) && _dropPlanCacheAt.TryGetValue(key, out at) && now - at < 60f) return plan;
            plan = BuildDropStagePlan(cd, player, gearId, gradeTier, diff, maxDiff, frontier, stones);
            _dropPlanCache[key] = plan;
            _dropPlanCacheAt[key] = now;
            return plan;
        }
        public static void ClearDropStagePlanCache()
        {
            _dropPlanCache.Clear();
            _dropPlanCacheAt.Clear();
        }
        // Modelled clear time when the party can be simulated; otherwise a rough per-wave guess.
        private static double EstimateClearSeconds(GameStruct.CommonData cd, TordeTec.Player player, List<HeroModel> heroes, int stage, int diff, int waves)
        {
            if (heroes != null && heroes.Count > 0)
            {
                StageAdvice adv = null;
                try { adv = ModelStage(cd, player, heroes, stage, diff); } catch { }
                if (adv != null)
                {
                    // When the calibration factor is not positive, a scale of 1 is used. For
                    // example, scale 1.2, Work 50, offset 2 and 5 waves give 60 + 10 = 70 seconds,
                    // never less than 5.
                    double scale = _advCalC > 0 ? _advCalC : 1.0;
                    return Math.Max(5.0, scale * adv.Work + _advCalO * adv.Waves);
                }
            }
            // Without a model, a field stage takes 3 seconds per wave with a floor of 5, so 10
            // waves give 30; an act boss stage is 30 seconds.
            if (!TordeTec.LeagueStage.IsActBossStage(stage)) return Math.Max(5.0, 3.0 * waves);
            return 30.0;
        }
        private static DropStagePlan BuildDropStagePlan(GameStruct.CommonData cd, TordeTec.Player player, int gearId, int gradeTier, int diff, int maxDiff, int frontier, bool stones)
        {
            var plan = new DropStagePlan();
            // Only difficulties 1 through 5 are planned.
            if (diff < 1 || diff > 5) return plan;
            plan.Difficulty = diff;
            plan.MinGradeTier = Math.Max(1, gradeTier);
            List<HeroModel> heroes = null;
            // If the hero build throws, heroes stays null and the clear times fall back to the
            // rough guesses.
            try { heroes = BuildHeroModels(false); } catch { }
            bool released = TordeTec.LeagueStage.IsReleasedDifficulty(diff);
            TordeTec.ApiClient api;
            string apiError;
            bool sweepReady = SweepApiReady(out api, out apiError);
            int bestCleared = 0, bestFrontier = 0, bestBoss = 0, bestSweep = 0;
            double rateCleared = 0, rateFrontier = 0, rateBoss = 0, sweepChance = 0;
            // The arrays are indexed directly by stage number 1..40, so slot 0 is left unused.
            double[] perClear = new double[41];
            double[] seconds = new double[41];
            var odds = new GearDropOdds[41];
            int from = 1, to = 40;
            int locDiff, locMin, locMax;
            bool locAccessory;
            // When the piece's known farm location is on this difficulty, the scan is narrowed to
            // its stage range.
            if (ResolveGearFarmLocation(cd, gearId, gradeTier, out locDiff, out locMin, out locMax, out locAccessory) && locDiff == diff)
            {
                from = Math.Max(1, locMin);
                to = Math.Min(40, locMax);
            }
            for (int stage = from; stage <= to; stage++)
            {
                GearDropOdds o;
                try { o = MemoGearDropOdds(cd, gearId, gradeTier, diff, stage); }
                catch { continue; }
                if (o == null || !o.Found) continue;
                bool actBoss = TordeTec.LeagueStage.IsActBossStage(stage);
                int waves = actBoss ? 1 : Math.Max(1, TordeTec.LeagueStage.GetWavesPerStage(stage, diff));
                // Each wave but one adds FieldChestPerWave field chests, and each clear adds
                // StageBossChestPerClear stage boss chests. For example, 5 waves give 4 ×
                // FieldChestPerWave × PerNormalChest + StageBossChestPerClear × PerStageBossChest.
                double chance = actBoss ? o.PerActBossChest : Math.Max(0, waves - 1) * FieldChestPerWave * o.PerNormalChest + StageBossChestPerClear * o.PerStageBossChest;
                if (chance <= 0) continue;
                plan.Found = true;
                // Found and FirstStage are set before the unlock check, so a plan can still name
                // the first locked stage that drops the piece.
                if (plan.FirstStage == 0) plan.FirstStage = stage;
                if (!released || !TordeTec.LeagueStage.IsStageUnlocked(stage, diff, frontier, maxDiff)) continue;
                // A stage counts as cleared when it lies on a lower difficulty than the highest
                // unlocked one, or before the frontier.
                bool cleared = diff < maxDiff || stage < frontier;
                odds[stage] = o;
                perClear[stage] = chance;
                if (actBoss)
                {
                    // An act boss stage needs entry stones; without them it is not counted as a
                    // candidate.
                    if (!stones) continue;
                    // A sweepable act boss is ranked by chance alone and gets no clear time, since
                    // sweeping skips the fight.
                    if (sweepReady && IsActBossSweepCleared(stage, diff))
                    {
                        if (chance > sweepChance) { sweepChance = chance; bestSweep = stage; }
                        continue;
                    }
                    if (!cleared) continue;
                }
                seconds[stage] = EstimateClearSeconds(cd, player, heroes, stage, diff, waves);
                // Expected drops per minute, computed as chance over estimated seconds and scaled
                // by SecondsPerMinute.
                double rate = chance / seconds[stage] * SecondsPerMinute;
                plan.Candidates++;
                if (actBoss)
                {
                    if (rate > rateBoss) { rateBoss = rate; bestBoss = stage; }
                }
                else if (cleared)
                {
                    if (rate > rateCleared) { rateCleared = rate; bestCleared = stage; }
                }
                else if (rate > rateFrontier) { rateFrontier = rate; bestFrontier = stage; }
            }
            // A cleared field stage is preferred, and a frontier stage is used only when none is
            // cleared.
            int fieldStage = bestCleared > 0 ? bestCleared : bestFrontier;
            double fieldRate = bestCleared > 0 ? rateCleared : rateFrontier;
            int target;
            // A sweep wins whenever one exists, whatever its rate, while FarmStage keeps the party
            // on the best field stage.
            if (bestSweep > 0)
            {
                plan.Sweep = true;
                plan.ActBoss = true;
                target = bestSweep;
                plan.FarmStage = fieldStage;
            }
            else if (bestBoss > 0 && rateBoss > fieldRate)
            {
                plan.ActBoss = true;
                target = bestBoss;
                plan.FarmStage = bestBoss;
            }
            else
            {
                target = fieldStage;
                plan.FarmStage = fieldStage;
            }
            // With no target the plan stays unreachable, though Found may still be true for locked
            // stages.
            if (target <= 0) return plan;
            plan.Reachable = true;
            plan.Stage = target;
            plan.PerClear = perClear[target];
            plan.Seconds = seconds[target];
            // A sweep target has no estimated seconds, so its PerMinute stays 0.
            plan.PerMinute = plan.Seconds > 0 ? plan.PerClear / plan.Seconds * SecondsPerMinute : 0;
            GearDropOdds chosen = odds[target];
            if (chosen != null)
            {
                plan.FieldPerChest = chosen.PerNormalChest;
                plan.StageBossPerChest = chosen.PerStageBossChest;
                plan.ActBossPerChest = chosen.PerActBossChest;
            }
            return plan;
        }
        // Publishes the plan's odds to the farming texts and moves to (or sweeps) the planned stage.
        // Changes the farming targets as a side effect.
        public static bool RunDropStagePlan(TordeTec.Player player, DropStagePlan plan, string pieceLabel)
        {
            string diffName = ResolveDifficultyName(plan.Difficulty);
            if (!plan.Reachable)
            {
                // A found but unreachable plan names the first locked stage that drops the piece.
                if (plan.Found)
                    FarmingProgressText = string.Format(ModLang.L("First stage that rolls it: <b>{0} {1}</b> (LOCKED). Clear the World Map up to there."), diffName, TordeTec.LeagueStage.GetDisplay(plan.FirstStage));
                else
                    FarmingProgressText = ModLang.L("No stage chest rolls this piece at this grade.");
                FarmingOddsText = "";
                FarmingOddsPerChest = 0;
                FarmingOddsPerClear = 0;
                return false;
            }
            string kind = plan.Sweep ? ModLang.L("[ACT BOSS SWEEP]") : plan.ActBoss ? ModLang.L("[ACT BOSS CHEST]") : ModLang.L("[FIELD + STAGE BOSS CHESTS]");
            FarmingOddsGearId = 0;
            _oddsCacheGear = 0;
            // The per-chest figure and gear id are zeroed, and the per-clear chance from the plan
            // is published.
            FarmingOddsPerChest = 0;
            FarmingOddsPerClear = plan.PerClear;
            // A sweep is reported with no clear time.
            FarmingOddsClearSeconds = plan.Sweep ? 0 : plan.Seconds;
            FarmingOddsText = string.Format(ModLang.L("Best stage <b>{0} {1}</b> {2}: <color=#FFFF66><b>{3}</b></color> per clear | per chest: field {4}, stage boss {5}, act boss {6} (grade T{7}+)"),
                diffName, TordeTec.LeagueStage.GetDisplay(plan.Stage), kind, FormatDropChance(plan.PerClear), FormatDropChance(plan.FieldPerChest),
                FormatDropChance(plan.StageBossPerChest), FormatDropChance(plan.ActBossPerChest), plan.MinGradeTier);
            if (plan.Sweep)
            {
                string sweepMsg;
                // The sweep's message is shown whether or not the sweep succeeded.
                TryActBossSweep(player, new List<int> { plan.Difficulty }, plan.Stage, ActBossSweepKeepStones, out sweepMsg);
                FarmingProgressText = string.Format(ModLang.L("{0} | Sweep: {1}"), pieceLabel, sweepMsg ?? "");
                // While an act boss battle is active, RepeatBossChallenge(false) is called on the
                // battle; otherwise the party is moved to the field stage.
                if (player.IsActBossBattleActive)
                {
                    try
                    {
                        var battle = TordeTec.SingletonObject<TordeTec.Battle>.Instance;
                        if (battle != null) battle.RepeatBossChallenge(false);
                    }
                    catch { }
                }
                else if (plan.FarmStage > 0)
                    EnsureAtStage(plan.FarmStage, plan.Difficulty, false, 0, 0);
                return true;
            }
            FarmingProgressText = string.Format(ModLang.L("{0} | Target: <b>{1} {2}</b> {3} | ~{4:0}s per clear"), pieceLabel, diffName, TordeTec.LeagueStage.GetDisplay(plan.Stage), kind, plan.Seconds);
            // Moves to the planned stage, passing the act boss flag on to EnsureAtStage.
            EnsureAtStage(plan.FarmStage, plan.Difficulty, plan.ActBoss, 0, 0);
            return true;
        }
        private static void WatchSweepPopup(float seconds)
        {
            // The watch window can only be extended here, never shortened.
            _sweepPopupWatchUntil = Math.Max(_sweepPopupWatchUntil, Time.realtimeSinceStartup + seconds);
        }
        public static void TickSweepPopupClose()
        {
            if (!AutoCloseSweepPopup) return;
            // Only polls while a sweep is in flight or the watch window is still open.
            if (!_abSweepInFlight && Time.realtimeSinceStartup > _sweepPopupWatchUntil) return;
            try
            {
                // The popup is looked up once, including inactive objects, and the reference is
                // reused on later ticks.
                if (_acqPopup == null)
                {
                    var pops = UnityEngine.Object.FindObjectsByType<TordeTec.ItemAcquisitionPopup>(FindObjectsInactive.Include, FindObjectsSortMode.None);
                    _acqPopup = pops != null && pops.Length > 0 ? pops[0] : null;
                }
                // The popup is hidden only while it is active in the hierarchy.
                if (_acqPopup == null || !_acqPopup.gameObject.activeInHierarchy) return;
                _acqPopup.Hide(false);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[BrateBex] Sweep popup close failed: " + e.Message);
                // A failure closes the watch window; polling goes on only while a sweep is in
                // flight or until the window is reopened.
                _sweepPopupWatchUntil = 0f;
            }
        }
        public static GearTargetLocation GetGearTargetLocation(GameStruct.CommonData cd, int gearId, int tier)
        {
            // For example, gear 5 and tier 3 give 5 × 256 + 3 = 1283.
            long key = ((long)gearId << 8) | (uint)tier;
            GearTargetLocation hit;
            if (_gearTargetLocCache.TryGetValue(key, out hit)) return hit;
            var loc = new GearTargetLocation();
            try { loc.Found = ResolveGearFarmLocation(cd, gearId, tier, out loc.Difficulty, out loc.MinStage, out loc.MaxStage, out loc.IsAccessory); }
            catch { loc.Found = false; }
            _gearTargetLocCache[key] = loc;
            return loc;
        }
        /// <summary>
        /// True when this piece can drop at the given grade tier: the tier is within 1..8, not below the
        /// slot's minimum tier, and allowed for the difficulty the piece natively belongs to.
        /// </summary>
        public static bool IsGearTierFarmable(GameStruct.GearItemData gd, int tier)
        {
            if (gd == null || tier < 1 || tier > 8) return false;
            if (tier < GameStruct.GearDomainRules.MinGradeTierForSlot(gd.SlotType)) return false;
            return GameStruct.GearDomainRules.IsGradeAllowedForDifficulty(GameStruct.GearDomainRules.DifficultyOfNativeLevel(gd.NativeLevel), tier);
        }
        public static int DefaultGearTargetTier(GameStruct.CommonData cd, GameStruct.GearItemData gd)
        {
            int top = 0;
            // top ends as the highest farmable tier from 1 to 8, or 0 when there is none.
            for (int t = 1; t <= 8; t++) if (IsGearTierFarmable(gd, t)) top = t;
            // Prefer the tier the piece currently carries when IT is farmable; otherwise the highest
            // farmable tier.
            int cur = 0;
            // A failed grade lookup leaves cur at 0, which IsGearTierFarmable rejects, so the
            // highest farmable tier is used.
            try { cur = cd.GetGearGradeIndex(gd.Grade) + 1; } catch { }
            if (!IsGearTierFarmable(gd, cur)) return top;
            return cur;
        }
    }
}
