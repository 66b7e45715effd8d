using System;
using System.Collections.Generic;
using System.Globalization;
using GameStruct;
using TordeTec;
using UnityEngine;

namespace BrateBex
{
    public static partial class ModSettings
    {
        static SmartClassState GetSmartState(CreatureType t)
        {
            // The state is created on first access, so callers never see null.
            SmartClassState s;
            if (!SmartClassStates.TryGetValue(t, out s))
            {
                s = new SmartClassState();
                SmartClassStates[t] = s;
            }
            return s;
        }

        static void EnsureSmartEvents()
        {
            if (_smartEventsHooked) return;
            // The flag is set before subscribing, so a hook that throws is not retried every tick.
            _smartEventsHooked = true;
            try { Battle.BattleDefeatedEvent += OnSmartDefeat; }
            catch (Exception e) { Debug.LogError("[BrateBex] Smart stats hook failed: " + e); }
        }

        static void OnSmartDefeat()
        {
            if (!SmartStatsEnabled) return;
            // Only a flag is set here. The reaction happens on the next sample in TickSmartStats,
            // outside the event.
            _smartDefeatPending = true;
        }

        static double SmartTargetSeconds(bool isBoss)
        {
            // Mode 0 gives 25s, mode 2 gives 6s, and any other mode gives 12s. Bosses get 2.5x,
            // for example 30s in mode 1.
            double t = (SmartStatsMode == 0) ? 25.0 : (SmartStatsMode == 2) ? 6.0 : 12.0;
            return isBoss ? t * 2.5 : t;   // bosses get room to be real fights
        }

        static double SmartSafetyFactor()
        {
            return (SmartStatsMode == 0) ? 2.0 : 3.0;
        }

        static double ClampBoost(double v)
        {
            double max = Math.Max(1.0, SmartStatsMaxBoost);
            // NaN or anything below 1 becomes 1. The cap is floored at 1 so a setting below 1
            // cannot force boosts under 1x.
            if (double.IsNaN(v) || v < 1.0) return 1.0;
            return v > max ? max : v;
        }

        static void BeginSmartStats()
        {
            // Adopt the player's existing classStats as the starting point instead of
            // zeroing them out, so anything configured by hand carries into the
            // very first second of Smart mode.
            double initBoost = 1.0;
            foreach (CreatureType c in EquipHeroClasses)
            {
                ClassStatConfig cfg = GetClassConfig((int)c);
                SmartClassState s = GetSmartState(c);
                s.SavedDamageMultiplier = cfg.DamageMultiplier;
                s.SavedHpMultiplier = cfg.HpMultiplier;
                s.Saved.CopyFrom(cfg);                 // snapshot for "All parameters" revert
                // Start Smart mode from the player's current build: adopt its
                // multipliers instead of zeroing them out.
                s.Plan = "";
                s.Defense = Math.Max(1.0, cfg.HpMultiplier);
                // -1 means "no HP baseline yet", so the first sample records HP without counting a
                // loss.
                s.LastHp = -1;
                s.LossWindow = 0;
                s.DeathsWindow = 0;
                // Attack is one shared boost, so it starts at the highest damage multiplier among
                // the classes, with a floor of 1.
                initBoost = Math.Max(initBoost, cfg.DamageMultiplier);
            }
            SmartAttackBoost = ClampBoost(initBoost);
            _smartMonsterHp.Clear();
            _smartDealtWindow = 0;
            _smartWindowStart = -1f;
            _smartActive = true;
        }

        public static void StopSmartStats(bool restore)
        {
            // Repeated calls are no-ops until Smart mode begins again.
            if (!_smartActive) return;
            _smartActive = false;
            foreach (CreatureType c in EquipHeroClasses)
            {
                ClassStatConfig cfg = GetClassConfig((int)c);
                SmartClassState s = GetSmartState(c);
                // With "All parameters", the whole config is restored or reset. Otherwise only the
                // two multipliers Smart mode writes are touched.
                if (SmartStatsAllParams)
                {
                    if (restore) cfg.CopyFrom(s.Saved);
                    else cfg.Reset();
                }
                else
                {
                    cfg.DamageMultiplier = restore ? s.SavedDamageMultiplier : 1.0;
                    cfg.HpMultiplier = restore ? s.SavedHpMultiplier : 1.0;
                }
                s.Plan = "";
            }
            SmartAttackBoost = 1.0;
            SyncClassStatsToLivingHeroesStatic();
            SmartStatsStatus = restore ? "Off. Class stats are back to what they were before Smart mode." : "Off. Class stats reset to default.";
        }

        public static void TickSmartStats(float dt)
        {
            if (!SmartStatsEnabled)
            {
                if (_smartActive) StopSmartStats(true);
                return;
            }
            EnsureSmartEvents();
            if (!_smartActive) BeginSmartStats();

            _smartSampleTimer += dt;
            // Sampling runs at most once per SmartSampleSeconds. Accumulated dt carries across
            // frames.
            if (_smartSampleTimer < SmartSampleSeconds) return;
            _smartSampleTimer = 0f;

            try
            {
                Battle battle = SingletonObject<Battle>.Instance;
                if (battle == null || !battle.InBattle)
                {
                    SmartStatsStatus = "Waiting for a battle.";
                    _smartMonsterHp.Clear();
                    _smartWindowStart = -1f;
                    return;
                }

                float now = Time.realtimeSinceStartup;
                // -1 is the "no window open" marker. It is set at start and whenever the battle
                // ends.
                if (_smartWindowStart < 0f)
                {
                    // First sample of a fresh battle: start a new measuring window.
                    _smartWindowStart = now;
                    _smartDealtWindow = 0;
                    foreach (SmartClassState s in SmartClassStates.Values)
                    { s.LossWindow = 0; s.DeathsWindow = 0; }
                }

                SampleSmartHeroes(battle, now);
                double remaining = SampleSmartMonsters(battle);

                bool apply = false;

                // A wipe ends the round: raise every class's HP and push harder before
                // the next one. This reacts immediately instead of waiting out a window.
                if (_smartDefeatPending)
                {
                    _smartDefeatPending = false;
                    SmartAttackBoost = ClampBoost(SmartAttackBoost * 1.5);
                    foreach (CreatureType t in EquipHeroClasses)
                    {
                        SmartClassState s = GetSmartState(t);
                        s.Defense = ClampBoost(s.Defense * 1.5);
                    }
                    // Marks a wall, which blocks the attack unwind in DecideSmartStats for
                    // GoalFarmRefreshSeconds.
                    _smartLastWallAt = now;
                    apply = true;
                    SmartStatsStatus = string.Format(ModLang.L("<color=#FF6666>Party was defeated</color> - raised attack to <b>{0:0.00}x</b> and HP by 1.5x for every class."), SmartAttackBoost);
                }

                float window = now - _smartWindowStart;
                // Decisions wait for at least 2s of data so that DPS and loss rates are not taken
                // from a single sample.
                if (window >= 2f)
                {
                    apply |= DecideSmartStats(battle, remaining, window, now);
                    // "All parameters" lets the boost move even when every plan landed
                    // at the same labels - the value moved, the gear did not.
                    if (SmartStatsAllParams) apply = true;
                    _smartWindowStart = now;
                    _smartDealtWindow = 0;
                    foreach (SmartClassState s in SmartClassStates.Values)
                    { s.LossWindow = 0; s.DeathsWindow = 0; }
                }

                // Configs are written only when something moved, or always in "All parameters"
                // mode.
                if (apply) ApplySmartStats();
            }
            catch (Exception e)
            {
                Debug.LogError("[BrateBex] Smart stats error: " + e);
                SmartStatsStatus = "Error: " + e.Message;
            }
        }

        // Hero deaths and HP loss are the guard rails.
        static void SampleSmartHeroes(Battle battle, float now)
        {
            foreach (CreatureType c in EquipHeroClasses)
            {
                SmartClassState s = GetSmartState(c);
                BattleUnit bu = battle.GetHeroBattleUnit(c);
                bool alive = bu != null && !bu.IsDied();
                // A death is counted on the alive-to-dead transition only, so a hero that stays
                // down is counted once. A missing unit counts as dead.
                if (s.Alive && !alive)
                {
                    s.DeathsWindow++;
                    s.DeathsTotal++;
                    s.LastDeathAt = now;
                }
                if (alive)
                {
                    double hp = bu.PlayBattleParam.Hp;
                    // Loss is counted only between two live samples with a known HP. A revive or
                    // the first sample after Begin (LastHp = -1) starts a new baseline rather than
                    // counting a jump, and healing is never subtracted.
                    if (s.Alive && s.LastHp > 0 && hp < s.LastHp) s.LossWindow += s.LastHp - hp;
                    s.LastHp = hp;
                }
                else
                {
                    s.LastHp = -1;
                }
                s.Alive = alive;
            }
        }

        // Sums live HP over the "Monster" pool.
        // Returns the summed pool HP; per-instance HP drops feed _smartDealtWindow.
        static double SampleSmartMonsters(Battle battle)
        {
            HashSet<long> present = new HashSet<long>();
            double pool = 0;
            int n = battle.GetBattleUnitCount("Monster");
            for (int i = 0; i < n; i++)
            {
                BattleUnit bu = battle.GetBattleUnit("Monster", i);
                if (bu == null) continue;
                long id = bu.InstanceId;
                // A unit that is still listed but dead counts as 0 HP, so its last drop to zero is
                // added to the dealt damage like any other hit.
                double hp = bu.IsDied() ? 0 : bu.PlayBattleParam.Hp;
                present.Add(id);
                pool += hp;
                double prev;
                // Only drops are counted. An id seen for the first time, or a monster that healed,
                // adds nothing to the window.
                if (_smartMonsterHp.TryGetValue(id, out prev) && hp < prev)
                    _smartDealtWindow += prev - hp;
                _smartMonsterHp[id] = hp;
            }
            // Instances that left the field still owe their last HP: removing them
            // without counting it would lose that damage from the window.
            if (_smartMonsterHp.Count > present.Count)
            {
                List<long> gone = new List<long>();
                foreach (var kv in _smartMonsterHp)
                    if (!present.Contains(kv.Key)) gone.Add(kv.Key);
                foreach (long id in gone)
                {
                    _smartDealtWindow += _smartMonsterHp[id];
                    _smartMonsterHp.Remove(id);
                }
            }
            return pool;
        }

        // timeToKill  = current enemy pool HP / measured party DPS
        //                -> above target raises the shared attack boost
        // Defense     = per-class time-to-die against a safety margin
        //
        // Each class keeps its own defense (HP boost), since incoming damage differs
        // a lot per class. Attack stays shared since the kill window is the same
        // question for the whole party.
        static bool DecideSmartStats(Battle battle, double remaining, float window, float now)
        {
            int stage1, stage2, diff; bool boss;
            GetCurrentCombatContext(out stage1, out stage2, out diff, out boss);
            double target = SmartTargetSeconds(boss);
            SmartLastTargetSeconds = target;
            bool changed = false;

            // The window is floored at 0.1s so a near-zero window cannot blow up the DPS.
            double partyDps = _smartDealtWindow / Math.Max(0.1, window);
            _smartLastPartyDps = partyDps;

            string ttkLine;
            if (remaining > 0 && partyDps > 0)
            {
                double ttk = remaining / partyDps;    // seconds to wipe the pool
                SmartLastTtk = ttk;
                double ratio = ttk / target;
                double before = SmartAttackBoost;
                if (ratio > 1.2)
                    SmartAttackBoost = ClampBoost(SmartAttackBoost * Math.Min(1.5, Math.Sqrt(ratio)));
                else if (ratio < 0.5 && now - _smartLastWallAt > GoalFarmRefreshSeconds)
                    SmartAttackBoost = ClampBoost(SmartAttackBoost * 0.93);
                changed |= Math.Abs(before - SmartAttackBoost) > 1e-6;
                ttkLine = string.Format(ModLang.L("enemies die in ~<b>{0:0.0}s</b> (goal {1:0}s)"), ttk, target);
            }
            else if (remaining > 0)
            {
                // Enemies are standing but no damage landed this window: push the
                // boost up.
                SmartLastTtk = double.PositiveInfinity;
                double before = SmartAttackBoost;
                SmartAttackBoost = ClampBoost(SmartAttackBoost * 1.25);
                changed |= Math.Abs(before - SmartAttackBoost) > 1e-6;
                ttkLine = "<color=#FFCC44>no damage landed this window</color>";
            }
            else ttkLine = "no enemies on screen";

            // Example for a 12s target: a TTK of 50s is capped at 36s; an unmeasured (infinite)
            // TTK uses 12s. With mode 1 (factor 3), a 36s window gives a safety of 108s of
            // time-to-die.
            double tToKillUsed = (double.IsNaN(SmartLastTtk) || double.IsInfinity(SmartLastTtk))
                ? target : Math.Min(SmartLastTtk, target * 3.0);
            // The 5s floor keeps very fast kills from shrinking the safety margin to almost
            // nothing.
            double sustainWindow = Math.Max(5.0, tToKillUsed);
            double safety = SmartSafetyFactor() * sustainWindow;

            var defLines = new List<string>();
            foreach (CreatureType t in EquipHeroClasses)
            {
                SmartClassState s = GetSmartState(t);
                BattleUnit bu = battle.GetHeroBattleUnit(t);
                // A class with no unit is skipped unless it died this window, so the death still
                // raises its Defense.
                if (bu == null && s.DeathsWindow == 0) continue;

                double beforeDef = s.Defense;
                double lossRate = s.LossWindow / Math.Max(0.1, window);
                s.LastLossRate = lossRate;
                // HP is floored at 1 so a dead class still gives a finite, tiny time-to-die.
                double hp = bu != null ? Math.Max(1.0, bu.PlayBattleParam.Hp) : 1.0;
                // No measured incoming damage: time-to-die is treated as unbounded.
                double ttd = lossRate > 0 ? hp / lossRate : double.PositiveInfinity;
                s.LastTtd = ttd;

                if (s.DeathsWindow > 0)
                {
                    s.Defense = ClampBoost(s.Defense * 1.6);
                    _smartLastWallAt = now;
                }
                else if (ttd < safety)
                {
                    // Dying soon: add HP proportional to how short we are.
                    s.Defense = ClampBoost(s.Defense * Math.Min(1.5, Math.Max(1.05, Math.Sqrt(safety / ttd))));
                }
                else if (ttd > safety * 4.0 && now - s.LastDeathAt > 60f)
                {
                    // Comfortably above the safety margin and no death in the
                    // last 60s: unwind a little.
                    s.Defense = ClampBoost(s.Defense * 0.93);
                }

                if (Math.Abs(beforeDef - s.Defense) > 1e-6) changed = true;
                if (s.Defense > 1.001 || s.DeathsWindow > 0)
                    defLines.Add(t + " HP " + s.Defense.ToString("0.00") + "x");
            }

            SmartStatsStatus = string.Format(ModLang.L("Stage {0}-{1}{2}: {3}. Attack <b>{4:0.00}x</b>{5}."),
                stage1, stage2, boss ? " (boss)" : "", ttkLine, SmartAttackBoost,
                defLines.Count > 0 ? " | " + string.Join(", ", defLines.ToArray()) : " | no class needs extra HP");
            if (SmartAttackBoost >= SmartStatsMaxBoost - 1e-6)
                SmartStatsStatus += " <color=#FFCC44>At the max boost cap.</color>";
            return changed;
        }

        static void ApplySmartStats()
        {
            if (SmartStatsAllParams)
            {
                ApplySmartParamPlans();
                return;
            }
            foreach (CreatureType c in EquipHeroClasses)
            {
                ClassStatConfig cfg = GetClassConfig((int)c);
                cfg.DamageMultiplier = SmartAttackBoost;
                cfg.HpMultiplier = GetSmartState(c).Defense;
            }
            SyncClassStatsToLivingHeroesStatic();
        }

        // Skills of one battle unit keyed by slot (0 = basic attack slot,
        // 1.. = equipped skills), read from the unit's private skill list field.
        static Dictionary<int, List<SkillInfo>> GetUnitSkills(BattleUnit bu)
        {
            try
            {
                // Returns null when the field is absent, the read throws, or the value is not this
                // dictionary type.
                return (_unitSkillListField != null) ? _unitSkillListField.GetValue(bu) as Dictionary<int, List<SkillInfo>> : null;
            }
            catch { return null; }
        }

        // The element and status chance an enemy skill really uses on the current
        // stage, resolved by the game's own stage tier helpers.
        static ElementType EnemySkillElement(Battle battle, SkillData d, out int statusProb)
        {
            // Both outputs are set before the lookup, so a throw still returns the skill's own
            // values.
            statusProb = d.StatusProb;
            ElementType from = d.Element;
            try
            {
                BattleContentsData data = battle.BattleContentsData;
                if (data.ContentsType == ContentsType.Stage)
                {
                    int stage = LeagueStage.GetStageFromContentsId(data.Id);
                    int diff = LeagueStage.GetDifficultyFromContentsId(data.Id);
                    ElementType to = LeagueStage.GetEffectiveEnemyElement(from, stage, diff);
                    statusProb = LeagueStage.GetEffectiveEnemyStatusProb(from, to, statusProb);
                    from = to;
                }
            }
            catch
            {
                // Fall back to the skill's own element and status chance.
            }
            return from;
        }

        static int ElementIndex(ElementType e)
        {
            int i = (int)e;
            // Values outside 0..4 fall back to index 0.
            return (i < 0 || i >= 5) ? 0 : i;
        }

        // Snapshot of the targets the party will actually be hit with right now:
        // the live Monster pool, the damage-type shares and status chances of the
        // monsters' skills. Returns false while there is nothing on the field to
        // simulate.
        static bool BuildSmartEnemyProfile(Battle battle, out List<SmartTarget> targets,
            out double[] attackShare, out int[] statusProb)
        {
            targets = new List<SmartTarget>();
            attackShare = new double[5];
            statusProb = new int[5];
            Dictionary<string, SmartTarget> merged = new Dictionary<string, SmartTarget>();
            int n = battle.GetBattleUnitCount("Monster");
            for (int id = 0; id < n; id++)
            {
                BattleUnit bu = battle.GetBattleUnit("Monster", id);
                if (bu == null || bu.IsDied()) continue;
                BattleParameter p = bu.PlayBattleParam;
                // Monsters with identical parameters share one target entry under
                // a weight, which yields the same pool-weighted average.
                string key = string.Format(CultureInfo.InvariantCulture,
                    "{0:0}|{1:0.00}|{2:0}|{3:0}|{4:0}|{5:0}|{6:0}|{7:0}|{8:0}|{9:0}|{10:0}|{11:0.00}|{12:0.00}",
                    p.Armor, p.Defense, p.DamageReduction, p.Dodge, p.Block, p.CriticalResist,
                    p.ElemResist + p.FireResist, p.ElemResist + p.ColdResist,
                    p.ElemResist + p.LightningResist, p.ElemResist + p.ChaosResist,
                    p.CriticalProb, p.CriticalDamage, p.Penetration);
                SmartTarget t;
                if (merged.TryGetValue(key, out t)) t.Weight += 1.0;
                else
                {
                    t = new SmartTarget { P = p, Weight = 1.0 };
                    merged[key] = t;
                    targets.Add(t);
                }

                Dictionary<int, List<SkillInfo>> skills = GetUnitSkills(bu);
                if (skills == null) continue;
                foreach (KeyValuePair<int, List<SkillInfo>> e in skills)
                {
                    if (e.Value == null) continue;
                    foreach (SkillInfo si in e.Value)
                    {
                        if (si == null || si.skillData == null) continue;
                        int sp;
                        int idx = ElementIndex(EnemySkillElement(battle, si.skillData, out sp));
                        // Shares count skills per damage type, not damage dealt. Status chance
                        // keeps the highest seen per type.
                        attackShare[idx] += 1.0;
                        if (sp > statusProb[idx]) statusProb[idx] = sp;
                    }
                }
            }
            if (targets.Count == 0) return false;
            // The simulation is per target per candidate per hit, so cap to the
            // six most frequent targets.
            if (targets.Count > 6)
            {
                // Dropped targets take their weight with them. Ties keep no defined order.
                targets.Sort((a, b) => b.Weight.CompareTo(a.Weight));
                targets.RemoveRange(6, targets.Count - 6);
            }
            double sum = 0;
            for (int i = 0; i < 5; i++) sum += attackShare[i];
            // Falls back to index 0 when no skill resolved.
            if (sum <= 0) attackShare[0] = 1.0;   // unresolvable skills: assume basic
            else for (int i = 0; i < 5; i++) attackShare[i] /= sum;
            return true;
        }

        // The hero's own damage-source weights: the basic attack slot carries
        // (1 - SkillDamageShare), equipped skills split SkillDamageShare evenly
        // and keep their own element. Without a basic attack slot the skills
        // carry the whole share.
        static void SmartHeroSkillProfile(BattleUnit bu, out double[] share, out double skillShare)
        {
            share = new double[5];
            skillShare = 0;
            List<int> skillElems = new List<int>();
            bool hasBasic = false;
            Dictionary<int, List<SkillInfo>> all = GetUnitSkills(bu);
            if (all != null)
            {
                foreach (KeyValuePair<int, List<SkillInfo>> e in all)
                {
                    if (e.Value == null || e.Value.Count == 0 || e.Value[0] == null
                        || e.Value[0].skillData == null) continue;
                    int idx = ElementIndex(e.Value[0].skillData.Element);
                    // Example: a physical basic attack plus fire and cold skills with
                    // SkillDamageShare 0.6 gives 0.4 / 0.3 / 0.3 and a skillShare of 0.6.
                    if (e.Key == (int)SkillSlot.None) { share[idx] += 1.0 - SkillDamageShare; hasBasic = true; }
                    else skillElems.Add(idx);
                }
            }
            if (skillElems.Count > 0)
            {
                double each = SkillDamageShare / skillElems.Count;
                foreach (int idx in skillElems) share[idx] += each;
                skillShare = SkillDamageShare;
            }
            if (!hasBasic && skillElems.Count == 0) share[0] = 1.0;  // no data: assume physical
            double sum = 0;
            for (int i = 0; i < 5; i++) sum += share[i];
            if (sum > 0) for (int i = 0; i < 5; i++) share[i] /= sum;
            // Without a basic slot, the skills are normalised to carry everything.
            if (!hasBasic) skillShare = skillElems.Count > 0 ? 1.0 : 0.0;
        }

        static double Clamp01(double v) { return v < 0 ? 0 : (v > 1 ? 1 : v); }

        static bool TryGetUnmoddedParam(CreatureType t, out BattleParameter p)
        {
            p = default(BattleParameter);
            Player player = SingletonObject<Player>.Instance;
            if (player == null || player.Storage == null) return false;
            HeroStatusProperty h = ResolveEquipHero(player.Storage, t);
            if (h == null) return false;
            // The flag makes the calculation skip class modifiers. The finally block clears it
            // even when the calculation throws.
            _suppressClassModifiers = true;
            try
            {
                p = _powerCalc.Calculate(h, player.Storage, _powerFormula, null);
                // A zero damage or HP result is treated as unusable.
                return p.Damage > 0 && p.Hp > 0;
            }
            catch { return false; }
            finally { _suppressClassModifiers = false; }
        }

        // Applies one class's overlay to the unmodded baseline with the same
        // ApplyStatConfig the game hooks use.
        static BattleParameter EvalConfig(BattleParameter b0, ClassStatConfig cfg)
        {
            BattleParameter t = b0;
            ApplyStatConfig(cfg, ref t);
            return t;
        }

        // ---------- matchup model ----------

        // Expected crit multiplier: crit chance edge over crit resistance, scaled at
        // 0.01% per point. Any edge above 10,000 stretches the crit bonus further.
        static double SmartCritMultiplier(double critProb, double critResist, double critDamage)
        {
            double diff = critProb - critResist;
            // Example: crit chance 5000 against resist 1000 gives an edge of 4000, so p = 0.4.
            // With crit damage 2, the result is 0.6 + 0.8 = 1.4. An edge of 12000 gives p = 1 and
            // c = 2 + 2000 * 0.0001 * 1 = 2.2.
            double p = Clamp01(diff * 0.0001);
            double c = Math.Max(1.0, critDamage);
            if (diff > 10000.0) c += (diff - 10000.0) * 0.0001 * (c - 1.0);
            return 1.0 - p + p * c;
        }

        // Expected damage per second of one hero against the target pool, weighted
        // by the hero's damage-type shares and the targets' weights. Skill damage
        // multiplies only the hero's own skill share, cast speed is folded into the
        // swing rate.
        static double SmartOffense(BattleParameter p, List<SmartTarget> targets,
            double[] share, double skillShare, int area)
        {
            // CDR is capped at 50%, so the divisor below never drops under 0.5.
            double cdr = Math.Min(0.50, Math.Max(0.0, p.Cdr) * 0.01);

            // The skill share swings faster with cast speed (0.25% per point) and
            // cooldown reduction.
            double rate = Math.Max(0.01, p.AttackSpeed) *
                (1.0 - skillShare + skillShare * (1.0 + Math.Max(0.0, p.CastSpeed) * 0.0025) / (1.0 - cdr));

            double dmg = Math.Max(0.0, p.Damage);
            if (skillShare > 0.0) dmg *= 1.0 + skillShare * Math.Max(0.0, p.SkillDamage);
            // A relative, open-ended amplifier layered on top of everything above.
            if (p.AdditionalDamage > 0.0) dmg *= 1.0 + p.AdditionalDamage * 0.01;

            double perMonster = 0;
            double wSum = 0;
            foreach (SmartTarget t in targets)
            {
                BattleParameter mp = t.P;
                double perHit = dmg * SmartCritMultiplier(p.CriticalProb, mp.CriticalResist, p.CriticalDamage);
                // Dodge is capped at 75%. Block removes half a hit per blocked chance, so 75 block
                // leaves 0.625.
                perHit *= (1.0 - Math.Min(75.0, Math.Max(0.0, mp.Dodge)) * 0.01) *
                          (1.0 - Math.Min(75.0, Math.Max(0.0, mp.Block)) * 0.005);
                if (mp.DamageReduction > 0.0) perHit *= 1.0 - Math.Min(0.95, mp.DamageReduction * 0.01);

                double perType = 0;
                for (int i = 0; i < 5; i++)
                {
                    double s = share[i];
                    if (s <= 0) continue;
                    double d = perHit;
                    if (i != 0)
                    {
                        double pen = BattleUnit.GetElementDamagePct(p, (ElementType)i);
                        if (pen > 0.0) d *= 1.0 + pen * 0.01;
                        double res = Math.Min(75.0, BattleUnit.GetElementResistPct(mp, (ElementType)i));
                        if (res > 0.0) d *= 1.0 - res * 0.01;
                    }
                    // Armor applies only to the physical share when the target has armor. Every
                    // other case falls to the Defense factor, which is capped at 1.
                    if (i == 0 && mp.Armor > 0.0)
                        d *= 1.0 - ArmorReductionAt(mp.Armor * Math.Max(0.0, 1.0 - p.Penetration), area);
                    else if (mp.Defense > 0.0)
                        d *= Math.Min(1.0, mp.Defense * (1.0 + p.Penetration));
                    perType += s * d;
                }
                perMonster += t.Weight * perType;
                wSum += t.Weight;
            }
            return (wSum > 0 ? perMonster / wSum : 0) * rate;
        }

        // Multiplier over a hit's raw damage that this class really takes, weighted
        // over the incoming damage types - dodge, block, DR and both resistance
        // kinds applied.
        static double SmartIntake(BattleParameter p, List<SmartTarget> targets, double[] attackShare, int area)
        {
            double dodge = Math.Min(75.0, Math.Max(0.0, p.Dodge)) * 0.01;
            double blockP = Math.Min(75.0, Math.Max(0.0, p.Block)) * 0.005;
            double flat = 1.0 - blockP;
            if (p.DamageReduction > 0.0) flat *= 1.0 - Math.Min(0.95, p.DamageReduction * 0.01);

            double perMonster = 0;
            double wSum = 0;
            foreach (SmartTarget t in targets)
            {
                BattleParameter mp = t.P;
                double crit = SmartCritMultiplier(mp.CriticalProb, p.CriticalResist, mp.CriticalDamage);
                double perType = 0;
                for (int i = 0; i < 5; i++)
                {
                    double s = attackShare[i];
                    if (s <= 0) continue;
                    double f = flat;
                    if (i != 0)
                    {
                        double res = Math.Min(75.0, BattleUnit.GetElementResistPct(p, (ElementType)i));
                        if (res > 0.0) f *= 1.0 - res * 0.01;
                    }
                    if (i == 0 && p.Armor > 0.0)
                        f *= 1.0 - ArmorReductionAt(p.Armor * Math.Max(0.0, 1.0 - mp.Penetration), area);
                    else if (p.Defense > 0.0)
                        f *= Math.Min(1.0, p.Defense * (1.0 + mp.Penetration));
                    // The combined reduction never goes below 0.15 of a clean hit.
                    if (f < 0.15) f = 0.15;
                    perType += s * f;
                }
                perMonster += t.Weight * crit * perType;
                wSum += t.Weight;
            }
            // With no targets, the intake defaults to 1, meaning a clean hit.
            return wSum > 0 ? (1.0 - dodge) * perMonster / wSum : 1.0;
        }

        // HP regained per second from regeneration and life steal.
        static double SmartSustain(BattleParameter p, double heroDps)
        {
            return Math.Max(1.0, p.Hp) * Math.Max(0.0, p.HpRegen) * 0.01
                 + Math.Max(0.0, p.LifeSteal) * 0.01 * Math.Max(0.0, heroDps);
        }

        // Hits this class survives: HP over the per-hit loss left after sustain,
        // with at least a small share of each hit always landing.
        static double SmartSurvival(BattleParameter p, double intake, double raw, double heroDps)
        {
            double hp = Math.Max(1.0, p.Hp);
            // Without a raw hit size, sustain is ignored and HP is divided by intake alone.
            if (raw <= 0) return hp / Math.Max(1e-6, intake);
            double loss = raw * intake;
            // The floor keeps net loss positive however strong sustain is, so survival stays
            // finite.
            double net = Math.Max(loss * CubeMinUpgradeGainPct, loss - SmartSustain(p, heroDps));
            // The result is in raw-damage units. Example: HP 1000, raw 100, intake 0.5 gives a
            // loss of 50. With sustain 20, net is 30, so 1000 / 30 * 100, about 3333.
            return hp / net * raw;
        }

        static void ClearSmartOwned(ClassStatConfig c)
        {
            // Every knob goes back to its Min, which DescribeSmartPlan treats as "not used".
            foreach (SmartKnob k in SmartKnobs) k.Set(c, k.Min);
            c.DamageMultiplier = 1.0;
            c.HpMultiplier = 1.0;
        }

        // Greedy hill-climb: each round tries one step on every matching knob and
        // keeps the one that raises the metric most, until the target is reached,
        // no knob gains at least 0.05%, or 400 rounds have run. A negative Max or
        // Step on a knob is resolved from the armor cap.
        static void SmartGreedy(ClassStatConfig trial, bool offense, bool generic,
            Func<ClassStatConfig, double> metric, double target, double armorCap)
        {
            double current = metric(trial);
            // Stops within 0.1% of the target.
            for (int round = 0; round < 400 && current < target * 0.999; round++)
            {
                SmartKnob bestKnob = null;
                double bestValue = 0;
                double bestMetric = current;
                foreach (SmartKnob k in SmartKnobs)
                {
                    if (k.Offense != offense || k.Generic != generic) continue;
                    double max = k.Max < 0 ? armorCap : k.Max;
                    // Armor-scaled steps are a twentieth of the cap, at least 1. Example: a cap of
                    // 300 gives 15.
                    double step = k.Step < 0 ? Math.Max(1.0, Math.Round(armorCap / 20.0)) : k.Step;
                    double v = k.Get(trial);
                    if (v >= max - 1e-9) continue;
                    // Rounding to 4 places stops step sums drifting past Max or failing the at-Max
                    // check.
                    double next = Math.Min(max, Math.Round(v + step, 4));
                    // Each candidate is tried and then reset before the next, so a round compares
                    // single-knob steps from the same state.
                    k.Set(trial, next);
                    double m = metric(trial);
                    k.Set(trial, v);
                    if (m > bestMetric)
                    {
                        bestMetric = m;
                        bestKnob = k;
                        bestValue = next;
                    }
                }
                // A round must improve the metric by at least 0.05%, or climbing stops.
                if (bestKnob == null || bestMetric < current * 1.0005) break;
                bestKnob.Set(trial, bestValue);
                current = bestMetric;
            }
        }

        static string DescribeSmartPlan(ClassStatConfig c, bool offense)
        {
            List<string> parts = new List<string>();
            if (offense && c.DamageMultiplier > 1.0) parts.Add(string.Format(ModLang.L("Damage {0:0.00}x"), c.DamageMultiplier));
            if (!offense && c.HpMultiplier > 1.0) parts.Add("HP " + c.HpMultiplier.ToString("0.00") + "x");
            foreach (SmartKnob k in SmartKnobs)
            {
                if (k.Offense != offense) continue;
                double v = k.Get(c);
                // Knobs left at their Min are omitted from the plan text.
                if (Math.Abs(v - k.Min) < 1e-9) continue;
                parts.Add(k.Name + " " + string.Format(CultureInfo.InvariantCulture, k.Format, v));
            }
            return parts.Count > 0 ? string.Join(", ", parts.ToArray()) : "nothing needed";
        }
    }
}
