/*
 * Builds a recommended skill-point plan for a class hero. BuildSkillContext gathers the hero's
 * passive and active skill data, ScoreSkillBuild rates a build with a heuristic power model, and
 * GreedySpend spends points one at a time on whichever level raises that rating most.
 * GetSkillTargetPlan snapshots the current levels and reuses a per-class cached plan when its
 * signature and age allow. Otherwise it runs a keep-current pass and, when enabled, a respec pass
 * from a blank sheet. ParamWithPassives swaps the hero's passives in storage for each trial and
 * memoizes the results, and BuildSkillPlan and DescribeSkillPlan turn the cached plan into display
 * entries and text.
 */
using UnityEngine;
using GameStruct;
using TordeTec;
using System.Collections.Generic;

namespace BrateBex
{
    public static partial class ModSettings
    {
        /// <summary>
        /// Unspent stat points of the class's hero. Returns 0 when the player, storage or hero
        /// status record is absent, so callers treat that as an empty budget.
        /// </summary>
        public static int GetClassStatPoints(Player player, CreatureType type)
        {
            if (player == null || player.Storage == null) return 0;
            var heroStatus = player.Storage.GetHeroStatus(type, GetClassHeroId(type));
            if (heroStatus == null) return 0;
            return heroStatus.StatPoint;
        }

        // Rough effectiveness of an active skill at the given level: its first value, scaled by
        // executions and extra targets, per second of cooldown.
        public static double EstimateActivePower(SkillData skillData, int level)
        {
            if (skillData == null) return 0.0;
            double baseValue = skillData.BaseValues != null && skillData.BaseValues.Count > 0 ? skillData.BaseValues[0] : 1.0;
            double step = skillData.LevelUpValues != null && skillData.LevelUpValues.Count > 0 ? skillData.LevelUpValues[0] : 0.0;
            // Level 1 yields the base value, and each level above it adds one step. Example: base
            // 100, step 20, level 5 gives 100 + 20*4 = 180.
            double value = baseValue + step * System.Math.Max(0, level - 1);
            int exec = skillData.ExecCount > 0 ? skillData.ExecCount : 1;
            int targets = skillData.TargetCount > 0 ? skillData.TargetCount : 1;
            // Cooldowns of 0.1 or less fall back to one second, which keeps the division below
            // from exploding.
            double cooldown = skillData.Cooltime > 0.1f ? skillData.Cooltime : 1.0;
            // Each target beyond the first adds half a target, so 3 targets give 2.0. With value
            // 180, exec 2 and cooldown 4 the result is 180*2*2.0/4 = 180.
            double targetFactor = 1.0 + System.Math.Max(0, targets - 1) * 0.5;
            return value * exec * targetFactor / cooldown;
        }

        /// <summary>
        /// Falls back to a single slot when there is no player or the slot query throws.
        /// BuildSkillContext further clamps the result to 1..4.
        /// </summary>
        public static int GetClassDeckSlotCount(Player player)
        {
            if (player == null) return 1;
            try { return player.GetActionSkillSlotCount(); }
            catch { return 1; }
        }

        /// <summary>
        /// Scans only the first slotCount deck entries and returns the slot holding the group id.
        /// Returns -1 when the group is absent, the deck is missing or the lookup throws.
        /// </summary>
        private static int FindDeckSlot(Player player, CreatureType type, int skillGroupId, int slotCount)
        {
            try
            {
                var deck = player.GetClassSkillDeck(type);
                if (deck == null || deck.SkillIdList == null) return -1;
                for (int i = 0; i < deck.SkillIdList.Length && i < slotCount; i++)
                    if (deck.SkillIdList[i] == skillGroupId) return i;
            }
            catch { }
            return -1;
        }

        /// <summary>
        /// Returns the first slot within slotCount whose entry is 0, treating that as empty.
        /// Returns -1 otherwise, including when the lookup throws.
        /// </summary>
        private static int FindFreeDeckSlot(Player player, CreatureType type, int slotCount)
        {
            try
            {
                var deck = player.GetClassSkillDeck(type);
                if (deck == null || deck.SkillIdList == null) return -1;
                for (int i = 0; i < deck.SkillIdList.Length && i < slotCount; i++)
                    if (deck.SkillIdList[i] == 0) return i;
            }
            catch { }
            return -1;
        }

        // Picks the skill variant of a group that covers the hero's data id, falling back to the first one.
        private static SkillData ResolveHeroSkillData(CommonData cd, CreatureType type, int groupId, int heroDataId)
        {
            List<SkillData> group = null;
            // A throwing group lookup is treated like an empty group, so the method returns null.
            try { group = cd.GetSkillGroupData(type, groupId); }
            catch { }
            if (group == null || group.Count == 0) return null;
            foreach (var sd in group)
                if (sd != null && sd.CreatureStartId <= heroDataId && heroDataId <= sd.CreatureEndId) return sd;
            return group[0];
        }

        /// <summary>
        /// Value at index plus the per-level step times level, so level 0 yields the raw base
        /// value, unlike EstimateActivePower which uses level-1. Example: base 50, step 5, level 3
        /// gives 65. An index without a base value gives 0, and one without a step adds nothing.
        /// </summary>
        private static double SkillValueAt(SkillData d, int index, int level)
        {
            if (d == null || d.BaseValues == null || index >= d.BaseValues.Count) return 0.0;
            double step = d.LevelUpValues != null && index < d.LevelUpValues.Count ? d.LevelUpValues[index] : 0.0;
            return d.BaseValues[index] + step * level;
        }

        /// <summary>
        /// Collects everything scoring needs once per plan build. Returns null when the data
        /// singleton, storage or equipped hero is unavailable, and GetSkillTargetPlan then returns
        /// null as well.
        /// </summary>
        private static SkillOptContext BuildSkillContext(Player player, CreatureType type)
        {
            var dataGame = TordeTec.SingletonObject<DataGame>.Instance;
            if (player == null || player.Storage == null || dataGame == null || dataGame.CommonData == null) return null;
            var commonData = dataGame.CommonData;
            var heroProp = ResolveEquipHero(player.Storage, type);
            if (heroProp == null) return null;

            var context = new SkillOptContext();
            context.Type = type;
            context.HeroProp = heroProp;
            context.HeroId = GetClassHeroId(type);
            context.HeroLevel = GetClassHeroLevel(player, type);
            // A reported 6 slots becomes 4, and 0 becomes 1.
            context.SlotCount = System.Math.Max(1, System.Math.Min(4, GetClassDeckSlotCount(player)));

            AbilityType[] passiveStats = null;
            if (HeroSkillFrame.PassiveStats != null)
                HeroSkillFrame.PassiveStats.TryGetValue(type, out passiveStats);
            // When the class has no passive stat table, an empty array makes every passive fail
            // the length check below and stay locked.
            context.PassiveStats = passiveStats ?? new AbilityType[0];

            // Passive index i has id i+1. A locked passive gets cap 0, so GreedySpend never
            // invests in it. The authored max defaults to 10 when the query throws and is then
            // limited by hero level.
            for (int i = 0; i < 12; i++)
            {
                int passiveId = i + 1;
                context.PassiveUnlocked[i] = passiveId <= context.PassiveStats.Length && SkillDomainRules.IsPassiveSkillUnlocked(context.HeroLevel, passiveId);
                int authoredMax = 10;
                try { authoredMax = player.GetPassiveSkillMaxLevel(type, passiveId); }
                catch { }
                context.PassiveCap[i] = context.PassiveUnlocked[i] ? SkillDomainRules.PassiveInvestmentMaxLevel(authoredMax, context.HeroLevel) : 0;
            }

            // Group 0 is scored as the basic attack, which sets the baseline rate every active is
            // measured against.
            var basic = ResolveHeroSkillData(commonData, type, 0, heroProp.DataId);
            if (basic != null)
            {
                // The first value at level 0 is read as a percentage and turned into a fraction,
                // and a non-positive value counts as 1.0. Example: value 120 with cooltime 1.5
                // gives 1.2/1.5 = 0.8 per second. A zero cooltime counts as 1 second, and the
                // divisor never drops below 0.1.
                double basicValue = SkillValueAt(basic, 0, 0) * 0.01;
                if (basicValue <= 0.0) basicValue = 1.0;
                context.BasicRate = basicValue / System.Math.Max(0.1, basic.Cooltime > 0f ? basic.Cooltime : 1.0);
            }

            // Active groups 13–18 map to indices 0–5 in every per-active array.
            for (int i = 0; i < 6; i++)
            {
                int g = 13 + i;
                var d = ResolveHeroSkillData(commonData, type, g, heroProp.DataId);
                context.ActiveUnlocked[i] = d != null && SkillDomainRules.IsActiveSkillUnlocked(context.HeroLevel, g);
                int authoredMax = 10;
                try { authoredMax = player.GetActiveSkillMaxLevel(type, g); }
                catch { }
                // Locked actives get max 0, so GreedySpend never raises them.
                context.ActiveMax[i] = context.ActiveUnlocked[i] ? authoredMax : 0;
                // The model is built whenever data exists, even for locked skills. EvaluateActive
                // can still score them, for example when they sit in the player's actual deck.
                if (d != null)
                {
                    double targets = System.Math.Max(1, d.TargetCount);
                    // HitsPerCast multiplies spawns by executions and adds 0.6 per extra target:
                    // spawn 2, exec 3, targets 3 give 2*3*2.2 = 13.2. Prob is a percent capped at
                    // 100, and a non-positive value means the skill always fires. Cooldown is
                    // floored at 0.5 seconds.
                    context.Actives[i] = new ActiveSkillModel
                    {
                        GroupId = g,
                        Data = d,
                        ValueSource = SkillDomainRules.ResolveDisplayValueSource(commonData, d) ?? d,
                        Cooldown = System.Math.Max(0.5, (double)d.Cooltime),
                        HitsPerCast = System.Math.Max(1, d.SpawnCount) * System.Math.Max(1, d.ExecCount) * (1.0 + (targets - 1.0) * 0.6),
                        Prob = d.Prob > 0 ? System.Math.Min(100, d.Prob) * 0.01 : 1.0,
                        AlliesBuffed = d.Target == SkillTarget.Ally
                    };
                }
            }
            return context;
        }

        // Battle parameters with the hero's passives temporarily replaced by the given levels.
        private static BattleParameter ParamWithPassives(SkillOptContext ctx, PropertyStorage storage, int[] passive)
        {
            // The key is the comma-joined passive levels. The cache lives on the context, which
            // BuildSkillContext creates fresh for each plan build, so entries are reused only
            // within one build. Trials that change only active levels hit this cache.
            string key = string.Join<int>(",", passive);
            BattleParameter cached;
            if (ctx.ParamCache.TryGetValue(key, out cached)) return cached;
            // Without a passive list the storage is calculated as it stands, ignoring the
            // requested levels, and the result is not cached.
            if (storage.HeroPassiveList == null) return _powerCalc.Calculate(ctx.HeroProp, storage, _powerFormula, null);

            Dictionary<int, HeroPassiveProperty> original = null;
            bool hadOriginal = storage.HeroPassiveList.TryGetValue(ctx.HeroId, out original);
            // Only levels above zero are written, keyed by passive id (index + 1).
            var trial = new Dictionary<int, HeroPassiveProperty>();
            for (int i = 0; i < 12; i++)
                if (passive[i] > 0)
                    trial[i + 1] = new HeroPassiveProperty { HeroId = ctx.HeroId, PassiveId = i + 1, Level = (short)passive[i] };

            BattleParameter result;
            try
            {
                // The calculator reads passives from storage, so the trial set is swapped in under
                // the hero id. The finally block restores the original entry, or removes the key
                // when there was none, even if Calculate throws.
                storage.HeroPassiveList[ctx.HeroId] = trial;
                result = _powerCalc.Calculate(ctx.HeroProp, storage, _powerFormula, null);
            }
            finally
            {
                if (hadOriginal) storage.HeroPassiveList[ctx.HeroId] = original;
                else storage.HeroPassiveList.Remove(ctx.HeroId);
            }
            // Only successful calculations reach the cache.
            ctx.ParamCache[key] = result;
            return result;
        }

        /// <summary>
        /// Turns one active at a level into rates and fractional bonuses measured against the basic
        /// attack, which ScoreSkillBuild sums over the deck. Returns all zeros for a missing model,
        /// level 0 or zero probability.
        /// </summary>
        private static ActiveContribution EvaluateActive(ActiveSkillModel m, int level, BattleParameter p, double damageStat)
        {
            var contrib = default(ActiveContribution);
            if (m == null || level <= 0 || m.Prob <= 0.0) return contrib;

            // Cooldown reduction is a percent capped at 50%, and the cooldown never drops below
            // 0.25 seconds. Example: cooldown 10 with Cdr 30 gives 7 seconds, and Cdr 80 is capped
            // to give 5.
            double cdr = System.Math.Min(0.5, System.Math.Max(0.0, p.Cdr * 0.01));
            double cooldown = System.Math.Max(0.25, m.Cooldown * (1.0 - cdr));
            // Stats are percents weighted partially: 30% of cast speed, 50% of area, 20% of range
            // and all of duration. Negative stats count as zero.
            double castFactor = 1.0 + 0.3 * System.Math.Max(0.0, p.CastSpeed) * 0.01;
            double areaFactor = 1.0 + 0.5 * System.Math.Max(0.0, p.SkillArea) * 0.01;
            double rangeFactor = 1.0 + 0.2 * System.Math.Max(0.0, p.SkillRange) * 0.01;
            double durationFactor = 1.0 + System.Math.Max(0.0, p.Duration) * 0.01;
            // Example: prob 0.5, cooldown 5 and cast speed 20 give 0.5/5*1.06 = 0.106 casts per
            // second.
            double castsPerSecond = m.Prob / cooldown * castFactor;
            // Fraction of time a timed effect is up, capped at 1. Example: duration 4 at 0.106
            // casts per second gives 0.424.
            double uptime = System.Math.Min(1.0, m.Data.Duration * durationFactor * castsPerSecond);
            double allyFactor = m.AlliesBuffed ? 1.5 : 1.0;

            var effects = m.Data.EffectList;
            if (effects == null) return contrib;
            // The i-th effect uses the i-th base and level-up values, so effect order must match
            // value order.
            for (int i = 0; i < effects.Count; i++)
            {
                double value = SkillValueAt(m.Data, i, level);
                double rate = value * 0.01;
                switch (effects[i])
                {
                    case SkillEffectType.Damage:
                    case SkillEffectType.ContinuousDamage:
                        // Hit damage takes the first value from the display source and falls back
                        // to the skill's own first value when that is not positive.
                        double hitRate = SkillValueAt(m.ValueSource, 0, level) * 0.01;
                        if (hitRate <= 0.0) hitRate = SkillValueAt(m.Data, 0, level) * 0.01;
                        if (hitRate > 0.0) contrib.SkillRate += hitRate * m.HitsPerCast * castsPerSecond * areaFactor * rangeFactor;
                        break;
                    case SkillEffectType.FixedDamage:
                        // Flat damage is divided by the damage stat to put it in the same relative
                        // units as percentage hits. It is skipped when the damage stat is zero.
                        if (damageStat > 0.0) contrib.SkillRate += value / damageStat * m.HitsPerCast * castsPerSecond;
                        break;
                    case SkillEffectType.DamageUp:
                        contrib.DamageUp += rate * uptime * allyFactor;
                        break;
                    case SkillEffectType.AttackSpeedUp:
                        contrib.AttackSpeedUp += rate * uptime * allyFactor;
                        break;
                    case SkillEffectType.SkillDamageUp:
                        contrib.SkillDamageUp += rate * uptime * allyFactor;
                        break;
                    case SkillEffectType.DefenseDown:
                        // Enemy debuffs count at half weight and never receive the ally factor.
                        contrib.DamageUp += 0.5 * rate * uptime;
                        break;
                    case SkillEffectType.DefenseUp:
                        contrib.EhpUp += 0.5 * rate * uptime * allyFactor;
                        break;
                    case SkillEffectType.DamageReduce:
                        contrib.EhpUp += rate * uptime;
                        break;
                    case SkillEffectType.Evasion:
                        contrib.EhpUp += 0.5 * rate * uptime;
                        break;
                    case SkillEffectType.Heal:
                        // Healing over six seconds of casts is counted as a fraction of health,
                        // capped at 100%. Example: rate 0.1 at 0.2 casts per second gives 0.12
                        // before the heal-stat and ally factors.
                        contrib.EhpUp += System.Math.Min(1.0, rate * castsPerSecond * 6.0) * (1.0 + System.Math.Max(0.0, p.SkillHeal) * 0.01) * allyFactor;
                        break;
                    case SkillEffectType.Regen:
                        contrib.EhpUp += System.Math.Min(1.0, rate * castsPerSecond * 6.0) * allyFactor;
                        break;
                    case SkillEffectType.Stun:
                    case SkillEffectType.Freeze:
                        contrib.EhpUp += 0.3 * uptime;
                        break;
                    case SkillEffectType.CooltimeDown:
                        // Cooldown reduction is not scaled by uptime or ally factor.
                        contrib.SkillDamageUp += 0.3 * rate;
                        break;
                    case SkillEffectType.Mark:
                        contrib.DamageUp += 0.2 * uptime;
                        break;
                    case SkillEffectType.Summon:
                        // castsPerSecond times cooldown equals prob times castFactor, so the
                        // summon term does not depend on cooldown.
                        contrib.DamageUp += 0.05 * castsPerSecond * cooldown;
                        break;
                    case SkillEffectType.Barrier:
                        contrib.EhpUp += 0.2 * rate * uptime;
                        break;
                }
            }
            return contrib;
        }

        /// <summary>
        /// Mutates the build. It always writes b.Score, and when pickDeck is true it replaces
        /// b.Deck with the best-ranked leveled actives. With pickDeck false the existing deck is
        /// scored as given.
        /// </summary>
        private static double ScoreSkillBuild(SkillOptContext ctx, PropertyStorage storage, SkillBuild b, bool pickDeck)
        {
            var p = ParamWithPassives(ctx, storage, b.Passive);
            double offense, defense, extra;
            HeroPowerParts(p, out offense, out defense, out extra);

            var contrib = new ActiveContribution[6];
            for (int i = 0; i < 6; i++)
                contrib[i] = EvaluateActive(ctx.Actives[i], b.Active[i], p, p.Damage);

            if (pickDeck)
            {
                var candidates = new List<int>();
                for (int i = 0; i < 6; i++)
                    if (b.Active[i] > 0 && ctx.ActiveUnlocked[i]) candidates.Add(i);
                // Sorts descending by solo value, because y is compared to x. Only leveled,
                // unlocked actives are candidates, and the top SlotCount of them are kept.
                candidates.Sort((x, y) => ActiveSoloValue(contrib[y], ctx.BasicRate, p).CompareTo(ActiveSoloValue(contrib[x], ctx.BasicRate, p)));
                b.Deck.Clear();
                for (int i = 0; i < candidates.Count && i < ctx.SlotCount; i++)
                    b.Deck.Add(candidates[i]);
            }

            double basicRate = ctx.BasicRate * System.Math.Max(0.1, p.AttackSpeed);
            double skillRate = 0.0, damageUp = 0.0, attackSpeedUp = 0.0, skillDamageUp = 0.0, ehpUp = 0.0;
            foreach (int slot in b.Deck)
            {
                skillRate += contrib[slot].SkillRate;
                damageUp += contrib[slot].DamageUp;
                attackSpeedUp += contrib[slot].AttackSpeedUp;
                skillDamageUp += contrib[slot].SkillDamageUp;
                ehpUp += contrib[slot].EhpUp;
            }
            double skillMultiplier = 1.0 + System.Math.Max(0.0, p.SkillDamage) + skillDamageUp;
            // Total damage rate relative to the plain basic rate. Example: basic 1, attack-speed
            // bonus 0.1, skill rate 0.5, skill multiplier 1.2 and damage bonus 0.2 give (1.1 +
            // 0.6)/1*1.2 = 2.04. An empty deck with no bonuses gives 1, leaving offense unchanged.
            double dpsMultiplier = (basicRate * (1.0 + attackSpeedUp) + skillRate * skillMultiplier) / basicRate * (1.0 + damageUp);
            // Move speed adds 0.2% per point up to 3%, a cap reached at 15 points.
            double moveFactor = 1.0 + System.Math.Min(0.03, System.Math.Max(0.0, p.MoveSpeed) * 0.002);
            // The survivability bonus is capped at 2, so defense is at most tripled.
            b.Score = CombinePower(offense * dpsMultiplier, defense * (1.0 + System.Math.Min(2.0, ehpUp)), extra) * moveFactor;
            return b.Score;
        }

        /// <summary>
        /// Ranks actives for deck selection. Skill rate is measured against the speed-adjusted
        /// basic rate, skill-damage buffs count half and survivability counts 0.3.
        /// </summary>
        private static double ActiveSoloValue(ActiveContribution c, double basicRate, BattleParameter p)
        {
            double basic = basicRate * System.Math.Max(0.1, p.AttackSpeed);
            return c.SkillRate * (1.0 + System.Math.Max(0.0, p.SkillDamage)) / basic + c.DamageUp + c.AttackSpeedUp + c.SkillDamageUp * 0.5 + c.EhpUp * 0.3;
        }

        /// <summary>
        /// The passive's stat weight times the class multiplier. Indices past the stat table use
        /// AbilityType.None.
        /// </summary>
        private static double PassiveTieBreak(SkillOptContext ctx, int i)
        {
            var ability = i < ctx.PassiveStats.Length ? ctx.PassiveStats[i] : AbilityType.None;
            return BaseAbilityWeight(ability) * ClassAbilityMultiplier(ctx.Type, ability);
        }

        // Spends the points one at a time on whichever passive (or active) level raises the score most.
        private static SkillBuild GreedySpend(SkillOptContext ctx, PropertyStorage storage, SkillBuild start, int points, bool allowActives, double[] firstGain)
        {
            // The clone leaves start untouched, and GetSkillTargetPlan stores that start in the
            // plan. The initial scoring sets the baseline Score and deck.
            var build = start.Clone();
            ScoreSkillBuild(ctx, storage, build, true);
            for (int step = 0; step < points; step++)
            {
                int bestPick = -1;
                double bestValue = double.NegativeInfinity;
                double baseScore = build.Score;
                // Candidates 0–11 are passives and 12–17 are actives (index c - 12), matching the
                // NextGain layout used by BuildSkillPlan.
                for (int c = 0; c < 18; c++)
                {
                    bool isActive = c >= 12;
                    int idx = isActive ? c - 12 : c;
                    if (isActive)
                    {
                        if (!allowActives || !ctx.ActiveUnlocked[idx] || build.Active[idx] >= ctx.ActiveMax[idx]) continue;
                    }
                    else if (!ctx.PassiveUnlocked[idx] || build.Passive[idx] >= ctx.PassiveCap[idx]) continue;

                    var trial = build.Clone();
                    if (isActive) trial.Active[idx]++;
                    else trial.Passive[idx]++;
                    double score = ScoreSkillBuild(ctx, storage, trial, true);
                    double delta = score - baseScore;
                    // On the first step only, each eligible candidate's gain is recorded as a
                    // percent of the current score. Ineligible candidates leave their slot
                    // untouched.
                    if (step == 0 && firstGain != null)
                        firstGain[c] = baseScore > 0.0 ? delta / baseScore * 100.0 : 0.0;
                    // The tie-break is scaled by 1e-9 and the base score, so it only decides
                    // between near-equal deltas. Actives get none.
                    double tieBreak = isActive ? 0.0 : PassiveTieBreak(ctx, idx) * 1e-9 * System.Math.Max(1.0, baseScore);
                    double value = delta + tieBreak;
                    // Strict comparison means exact ties go to the lowest candidate index.
                    if (value > bestValue)
                    {
                        bestValue = value;
                        bestPick = c;
                    }
                }
                // Stops when nothing is eligible, leaving the remaining points unspent.
                if (bestPick < 0) break;
                if (bestPick >= 12) build.Active[bestPick - 12]++;
                else build.Passive[bestPick]++;
                build.PickOrder.Add(bestPick);
                // Rescoring refreshes Score and Deck so the next step measures deltas from the new
                // build.
                ScoreSkillBuild(ctx, storage, build, true);
            }
            return build;
        }

        /// <summary>
        /// Compares levels only. Decks are ignored.
        /// </summary>
        private static bool SameLevels(ModSettings.SkillBuild a, ModSettings.SkillBuild b)
        {
            for (int p = 0; p < 12; p++) if (a.Passive[p] != b.Passive[p]) return false;
            for (int q = 0; q < 6; q++) if (a.Active[q] != b.Active[q]) return false;
            return true;
        }

        /// <summary>
        /// A level is resettable only when its refund equals the level itself. Otherwise -1 tells
        /// the respec pass to keep it fixed.
        /// </summary>
        private static int ResettableLevel(int level, int authoredMax)
        {
            return SkillDomainRules.ResetRefundStatPoints(level, authoredMax) == level ? level : -1;
        }

        /// <summary>
        /// Returns the cached plan when it is still acceptable. With allowBuild false it never
        /// builds and may return null. Each build increments _skillPlanBuildsThisTick.
        /// </summary>
        private static SkillTargetPlan GetSkillTargetPlan(Player player, CreatureType type, bool allowBuild)
        {
            var storage = player.Storage;
            var commonData = TordeTec.SingletonObject<DataGame>.Instance != null ? TordeTec.SingletonObject<DataGame>.Instance.CommonData : null;
            if (commonData == null) return null;
            int heroId = GetClassHeroId(type);
            int heroLevel = GetClassHeroLevel(player, type);
            int statPoints = GetClassStatPoints(player, type);

            // Snapshot the current levels by value.
            var current = new SkillBuild();
            for (int a = 0; a < 12; a++)
            {
                var hp = storage.GetHeroPassive(heroId, a + 1);
                current.Passive[a] = hp != null ? System.Math.Max(0, (int)hp.Level) : 0;
            }
            for (int a = 0; a < 6; a++)
            {
                var cs = storage.GetSkill(type, 13 + a);
                var agd = commonData.GetSkillData(type, 13 + a);
                // Active levels are clamped through ClampLevel against the skill data.
                current.Active[a] = SkillDomainRules.ClampLevel(agd, cs != null ? cs.Level : 0);
            }

            // Equipped gear is folded into the signature so a gear change inside the rebuild
            // window still produces a fresh plan instead of a stale 45s one.
            long envSig = 17;
            // Each equipped gear instance id is mixed in as sig*31 + id, starting from 17. An
            // exception leaves the partial hash.
            try { foreach (var gp in storage.GetEquippedGears(type)) envSig = envSig * 31 + gp.InstanceId; } catch { }
            int deckSlots = GetClassDeckSlotCount(player);
            int pointsTotal = statPoints;
            // Unspent plus invested points, so spending a point leaves the signature unchanged: 5
            // unspent and 20 invested make 25, and after one spend 4 + 21 is still 25.
            foreach (int w in current.Passive) pointsTotal += w;
            foreach (int w in current.Active) pointsTotal += w;
            // Settings are part of the signature, so changing them forces a rebuild once the
            // respec and age checks pass.
            string sig = $"{heroLevel}|{pointsTotal}|{deckSlots}|{envSig}|{AutoSkillIncludeActives}|{AutoSkillAutoReset}|{AutoSkillRespecMinGainPercent}";

            SkillTargetPlan plan;
            _skillTargets.TryGetValue(type, out plan);

            // True when the current levels already match the target, which lets a finished respec
            // fall through to the normal signature check.
            bool stableState = plan != null && plan.Target != null && SameLevels(current, plan.Target);
            if (plan != null && plan.Respec && plan.Target != null && !stableState)
            {
                // A pending respec keeps its plan while the refunded pool covers the target,
                // the hero level is unchanged and the plan is younger than 300 seconds.
                int pool = statPoints;
                foreach (var v in current.Passive) pool += v;
                foreach (var v in current.Active) pool += v;
                int targetCost = 0;
                for (int i = 0; i < 12; i++) targetCost += plan.Target.Passive[i];
                for (int i = 0; i < 6; i++) targetCost += plan.Target.Active[i];
                // Checks that the signature starts with the hero level, such as "30|".
                bool sameHero = plan.Signature != null && plan.Signature.StartsWith(heroLevel + "|");
                if (pool >= targetCost && sameHero && UnityEngine.Time.realtimeSinceStartup - plan.BuiltAt < 300f)
                {
                    plan.Current = current;
                    return plan;
                }
            }
            // Otherwise the plan is reused while the signature matches exactly and it is younger
            // than SkillPlanMaxAgeSeconds.
            if (plan != null && plan.Signature == sig
                && UnityEngine.Time.realtimeSinceStartup - plan.BuiltAt < SkillPlanMaxAgeSeconds)
            {
                plan.Current = current;
                return plan;
            }
            // Without build permission, the stale plan (or null) is returned with only its
            // snapshot refreshed.
            if (!allowBuild)
            {
                if (plan != null) plan.Current = current;
                return plan;
            }
            _skillPlanBuildsThisTick++;

            var context = BuildSkillContext(player, type);
            if (context == null) return null;

            // Clamp the snapshot to the current authored caps.
            var start = current.Clone();
            // Only passives are clamped to their caps here. Active levels pass through as they
            // are.
            for (int a = 0; a < 12; a++)
                start.Passive[a] = System.Math.Min(start.Passive[a], System.Math.Max(context.PassiveCap[a], 0));
            var currentDeck = new System.Collections.Generic.List<int>();
            try
            {
                var actual = player.GetClassSkillDeck(type);
                if (actual != null && actual.SkillIdList != null)
                    for (int i = 0; i < actual.SkillIdList.Length && i < context.SlotCount; i++)
                    {
                        int g = actual.SkillIdList[i];
                        // Deck entries outside groups 13–18 are ignored, and the rest become
                        // indices 0–5.
                        if (g >= 13 && g <= 18) currentDeck.Add(g - 13);
                    }
            }
            catch { }
            var startScored = start.Clone(); startScored.Deck = currentDeck;
            // The current score uses the actually equipped deck, while the plan passes pick their
            // own decks, so the percent shown by DescribeSkillPlan includes deck changes.
            double currentScore = ScoreSkillBuild(context, storage, startScored, false);

            // Marginal gain per candidate at the current state, recorded on the first greedy iteration.
            var gain = new double[18];
            // The keep pass spends only the unspent points on top of the current levels and fills
            // gain with first-step percentages.
            var keep = GreedySpend(context, storage, start, statPoints, AutoSkillIncludeActives, gain);

            var best = keep;
            var respecStart = start;
            bool respec = false;
            double freshScore = keep.Score;

            // Respec option: rebuild from a blank sheet with every refundable level returned to the budget.
            if (AutoSkillAutoReset)
            {
                var blank = new SkillBuild();
                int respecBudget = statPoints;
                for (int p = 0; p < 12; p++)
                {
                    // A non-refundable passive keeps its current level in the blank sheet, and a
                    // refundable one returns its level to the budget.
                    int lv = ResettableLevel(current.Passive[p], player.GetPassiveSkillMaxLevel(type, p + 1));
                    if (lv < 0) blank.Passive[p] = current.Passive[p]; else respecBudget += lv;
                }
                for (int q = 0; q < 6; q++)
                {
                    // With actives excluded, their levels carry over into the blank sheet and are
                    // not refunded.
                    if (!AutoSkillIncludeActives) blank.Active[q] = current.Active[q];
                    else
                    {
                        int lv = ResettableLevel(current.Active[q], player.GetActiveSkillMaxLevel(type, 13 + q));
                        if (lv < 0) blank.Active[q] = current.Active[q]; else respecBudget += lv;
                    }
                }

                var freshScored = GreedySpend(context, storage, blank, respecBudget, AutoSkillIncludeActives, null);
                freshScore = freshScored.Score;
                // Example: keep score 1000 with a 5% minimum means the fresh build must exceed
                // 1050. A negative setting counts as 0.
                if (freshScored.Score > keep.Score * (1.0 + System.Math.Max(0.0, AutoSkillRespecMinGainPercent) * 0.01))
                {
                    best = freshScored;
                    respecStart = blank;
                    respec = true;
                }
            }

            // The new plan replaces the cached one for this class. NextGain always comes from the
            // keep pass, even when the respec wins.
            plan = new SkillTargetPlan
            {
                Signature = sig,
                BuiltAt = UnityEngine.Time.realtimeSinceStartup,
                Target = best,
                Start = respecStart,
                Current = current,
                CurrentScore = currentScore,
                KeepScore = keep.Score,
                FreshScore = freshScore,
                Respec = respec,
                NextGain = gain
            };
            _skillTargets[type] = plan;
            return plan;
        }

        /// <summary>
        /// Returns an empty list when data is missing or the class is locked. Plan errors are
        /// logged and the entries are still built, with target levels equal to current levels and
        /// scores of 0.
        /// </summary>
        public static List<SkillPlanEntry> BuildSkillPlan(Player player, CreatureType type)
        {
            var entries = new List<SkillPlanEntry>();
            var dataGame = TordeTec.SingletonObject<DataGame>.Instance;
            if (player == null || player.Storage == null || dataGame == null || dataGame.CommonData == null) return entries;
            if (!player.IsClassUnlocked(type)) return entries;

            SkillTargetPlan plan = null;
            try { plan = GetSkillTargetPlan(player, type, true); }
            catch (System.Exception ex) { UnityEngine.Debug.LogError("[BrateBex] skill plan error: " + ex); }

            int heroLevel = GetClassHeroLevel(player, type);
            int heroId = GetClassHeroId(type);
            int deckSlots = GetClassDeckSlotCount(player);
            AbilityType[] passiveStats = null;
            if (HeroSkillFrame.PassiveStats != null)
                HeroSkillFrame.PassiveStats.TryGetValue(type, out passiveStats);

            for (int id = 1; id <= 12; id++)
            {
                var entry = new SkillPlanEntry();
                entry.IsActive = false;
                entry.Id = id;
                entry.Ability = passiveStats != null && id <= passiveStats.Length ? passiveStats[id - 1] : AbilityType.None;
                entry.UnlockLevel = SkillDomainRules.PassiveUnlockLevel(id);
                entry.Unlocked = SkillDomainRules.IsPassiveSkillUnlocked(heroLevel, id);
                var hp = player.Storage.GetHeroPassive(heroId, id);
                entry.Level = hp != null ? hp.Level : 0;
                try { entry.AuthoredMax = player.GetPassiveSkillMaxLevel(type, id); }
                catch { entry.AuthoredMax = 10; }
                entry.MaxLevel = SkillDomainRules.PassiveInvestmentMaxLevel(entry.AuthoredMax, heroLevel);
                entry.Name = entry.Ability != AbilityType.None ? entry.Ability.ToString() : "Passive #" + id;
                entry.TargetLevel = plan != null && plan.Target != null ? plan.Target.Passive[id - 1] : entry.Level;
                // The first-step percent gain from the keep pass, at index id - 1.
                entry.Score = plan != null ? plan.NextGain[id - 1] : 0.0;
                entry.InBuild = entry.TargetLevel > 0;
                entries.Add(entry);
            }

            for (int g = 13; g <= 18; g++)
            {
                int idx = g - 13;
                var entry = new SkillPlanEntry();
                entry.IsActive = true;
                entry.Id = g;
                // Every active entry is labelled with the SkillDamage ability.
                entry.Ability = AbilityType.SkillDamage;
                entry.UnlockLevel = SkillDomainRules.ActiveUnlockLevel(g);
                var sd = dataGame.CommonData.GetSkillData(type, g);
                entry.Unlocked = sd != null && SkillDomainRules.IsActiveSkillUnlocked(heroLevel, g);
                var skill = player.Storage.GetSkill(type, g);
                entry.Level = SkillDomainRules.ClampLevel(sd, skill != null ? skill.Level : 0);
                try { entry.AuthoredMax = player.GetActiveSkillMaxLevel(type, g); }
                catch { entry.AuthoredMax = 10; }
                entry.MaxLevel = entry.AuthoredMax;
                entry.Name = ResolveSkillName(sd, g);
                entry.DeckSlot = FindDeckSlot(player, type, g, deckSlots);
                entry.Equipped = entry.DeckSlot >= 0;
                entry.TargetLevel = plan != null && plan.Target != null ? plan.Target.Active[idx] : entry.Level;
                // For actives, InBuild means a place in the target deck, not merely a target level
                // above zero.
                entry.InBuild = plan != null && plan.Target != null && plan.Target.Deck.Contains(idx);
                entry.Score = plan != null ? plan.NextGain[12 + idx] : 0.0;
                // Power is estimated at level 1 or higher, so unlearned skills still show a value.
                entry.ActivePower = EstimateActivePower(sd, System.Math.Max(1, entry.Level));
                entries.Add(entry);
            }

            // Orders entries in-build first, then by higher target level, then by higher
            // first-step gain.
            entries.Sort((a, b) =>
            {
                if (a.InBuild != b.InBuild) return a.InBuild ? -1 : 1;
                int byTarget = b.TargetLevel.CompareTo(a.TargetLevel);
                if (byTarget != 0) return byTarget;
                return b.Score.CompareTo(a.Score);
            });
            return entries;
        }

        /// <summary>
        /// Reads only the cached plan and never builds one, returning an empty string when none
        /// exists. Example: current 1000 and target 1100 show +10.0%, and the format prints a sign
        /// either way.
        /// </summary>
        public static string DescribeSkillPlan(Player player, CreatureType type)
        {
            SkillTargetPlan plan;
            if (!_skillTargets.TryGetValue(type, out plan) || plan == null) return "";
            double pct = plan.CurrentScore > 0.0 ? (plan.Target.Score - plan.CurrentScore) / plan.CurrentScore * 100.0 : 0.0;
            string respecText = plan.Respec
                ? string.Format(ModLang.L(" | <color=#66CCFF>respec</color>: full rebuild beats keeping current points by {0:0.0}%"),
                    plan.KeepScore > 0.0 ? (plan.FreshScore - plan.KeepScore) / plan.KeepScore * 100.0 : 0.0)
                : "";
            return string.Format(ModLang.L("Build power now <b>{0:N0}</b> -> target <b>{1:N0}</b> ({2:+0.0;-0.0}%){3}"),
                plan.CurrentScore, plan.Target.Score, pct, respecText);
        }

        /// <summary>
        /// An entry is a plan target when it is unlocked and below its target level.
        /// </summary>
        public static bool IsSkillPlanTarget(SkillPlanEntry e)
        {
            if (e == null || !e.Unlocked) return false;
            return e.Level < e.TargetLevel;
        }

        /// <summary>
        /// The localized name is used only when the lookup returns non-empty text that differs from
        /// the alias. Otherwise a numbered fallback name is returned.
        /// </summary>
        public static string ResolveSkillName(SkillData skillData, int groupId)
        {
            if (skillData != null && !string.IsNullOrEmpty(skillData.NameAlias) && TordeTec.SingletonObject<DataText>.Instance != null)
            {
                string text = TordeTec.SingletonObject<DataText>.Instance.GetText(skillData.NameAlias);
                if (!string.IsNullOrEmpty(text) && text != skillData.NameAlias) return text;
            }
            return "Active Skill #" + groupId;
        }

        /// <summary>
        /// Matches any of the five skill tag constants.
        /// </summary>
        private static bool IsSkillTag(string tag)
        {
            return tag == TagPassiveUp || tag == TagActiveUp || tag == TagPassiveReset || tag == TagActiveReset || tag == TagDeckSlot;
        }

        private static void EnsureOnlineActionHook()
        {
            // The flag is set before subscribing, so a failed subscription is logged once and not
            // retried.
            if (_onlineActionHookInstalled) return;
            _onlineActionHookInstalled = true;
            try
            {
                Player.OnlineActionStateChanged += OnOnlineActionState;
            }
            catch (System.Exception ex)
            {
                UnityEngine.Debug.LogError("[BrateBex] OnlineActionStateChanged hook failed: " + ex);
            }
        }
    }
}
