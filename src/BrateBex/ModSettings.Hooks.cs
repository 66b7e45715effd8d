using System;
using System.Collections.Generic;
using GameStruct;
using TordeTec;
using UnityEngine;

namespace BrateBex
{
    /// <summary>
    /// What the game calls into. Every hook gives the game's own value back while its setting is
    /// at the default, so with the mod's settings untouched the game plays unchanged.
    /// </summary>
    public static partial class ModSettings
    {
        private static bool IsHeroType(CreatureType t) { return t >= CreatureType.HERO_SWORDMAN && t <= CreatureType.HERO_THIEF; }

        // ---- combat hooks (BattleParameterCalculator, BattleUnit, SkillCooldownBar) ----

        /// <summary>Final stat hook: adds the hero class's overlay, except while the mod measures unmodded power.</summary>
        public static BattleParameter OnCalculateBattleParam(BattleParameter p, HeroStatusProperty hero)
        {
            if (_suppressClassModifiers || hero == null) return p;
            ClassStatConfig cfg = FindClassConfig(hero.Type);
            if (cfg == null || cfg.IsDefault()) return p;
            ApplyStatConfig(cfg, ref p);
            return p;
        }

        /// <summary>"God mode": heroes take no elemental status.</summary>
        public static bool IsHeroImmune(CreatureType type, BattleUnit.ElementStatus status)
        {
            return GodMode && IsHeroType(type);
        }

        /// <summary>Hero skill cooldowns scaled by CooldownMultiplier (1 = the game's cooldown).</summary>
        public static float GetAdjustedCooltime(float cooltime, BattleUnit unit, SkillInfo info)
        {
            if (CooldownMultiplier >= 1f || CooldownMultiplier <= 0f || unit == null || !IsHeroType(unit.Type)) return cooltime;
            return cooltime * CooldownMultiplier;
        }

        /// <summary>Adds the knobs' flat bonuses, then the two multipliers.</summary>
        private static void ApplyStatConfig(ClassStatConfig cfg, ref BattleParameter p)
        {
            if (cfg == null) return;
            foreach (SmartKnob k in SmartKnobs)
            {
                double v = k.Get(cfg);
                if (v != 0.0) k.Apply(ref p, v);
            }
            p.Damage *= cfg.DamageMultiplier;
            p.Hp *= cfg.HpMultiplier;
        }

        /// <summary>The stat overlay of a class (index = (int)CreatureType), created on first use.</summary>
        public static ClassStatConfig GetClassConfig(int cls)
        {
            if (cls < 0 || cls >= _classConfigs.Length) cls = 0;
            return _classConfigs[cls] ?? (_classConfigs[cls] = new ClassStatConfig());
        }

        private static ClassStatConfig FindClassConfig(int cls)
        {
            return cls > 0 && cls < _classConfigs.Length ? _classConfigs[cls] : null;
        }

        /// <summary>Any setting that changes how a fight plays (game speed is not one of them).</summary>
        public static bool AnyCheatActive()
        {
            return PowerCheatActive() || ForceStatusProc || CooldownMultiplier < 1f || Math.Abs(StatusDurationMult - 1f) > 1e-6f
                || Math.Abs(StatusDamageBonusPct - BattleUnit.STATUS_DMG_TAKEN_PCT) > 1e-9 || Math.Abs(ChillSpeedMult - (1f - BattleUnit.STATUS_CHILL_SLOW)) > 1e-6f;
        }

        /// <summary>Settings that change the party's power or the enemies' ability to fight back.</summary>
        public static bool PowerCheatActive()
        {
            if (GodMode || FreezeEnemies || SmartStatsEnabled) return true;
            foreach (ClassStatConfig c in _classConfigs)
                if (c != null && !c.IsDefault()) return true;
            return false;
        }

        /// <summary>Act, stage within the act, difficulty and boss flag of the running battle.</summary>
        private static void GetCurrentCombatContext(out int stage1, out int stage2, out int diff, out bool boss)
        {
            stage1 = 0; stage2 = 0; diff = 0; boss = false;
            Battle battle = SingletonObject<Battle>.Instance;
            if (battle == null) return;
            int stage = battle.EnemyPartyId >= 1 && battle.EnemyPartyId <= 40 ? battle.EnemyPartyId : LeagueStage.GetStageFromContentsId(battle.StageNo);
            stage1 = LeagueStage.GetMap(stage);
            stage2 = LeagueStage.GetRegion(stage);
            diff = battle.CurrentDifficultyTier;
            Player player = SingletonObject<Player>.Instance;
            boss = LeagueStage.IsActBossStage(stage) || (player != null && player.IsActBossBattleActive);
        }

        /// <summary>
        /// "All parameters" Smart Stats: per class, the knobs are climbed greedily against the live
        /// enemies until offense reaches the shared attack boost and survival the class's defense
        /// boost; what the knobs cannot reach is left to the two multipliers.
        /// </summary>
        private static void ApplySmartParamPlans()
        {
            Battle battle = SingletonObject<Battle>.Instance;
            List<SmartTarget> targets = null;
            double[] attackShare = null;
            int[] statusProb;
            bool profile = battle != null && BuildSmartEnemyProfile(battle, out targets, out attackShare, out statusProb);
            RefreshPowerAreaLevel();
            int area = _powerAreaLevel;
            double armorCap = 4.0 * (11.0 * area + 165.0);
            foreach (CreatureType c in EquipHeroClasses)
            {
                ClassStatConfig cfg = GetClassConfig((int)c);
                SmartClassState s = GetSmartState(c);
                BattleParameter b0;
                BattleUnit bu = battle != null ? battle.GetHeroBattleUnit(c) : null;
                if (!profile || bu == null || !TryGetUnmoddedParam(c, out b0))
                {
                    // Nothing to simulate against: the plain multipliers carry the boost.
                    ClearSmartOwned(cfg);
                    cfg.DamageMultiplier = SmartAttackBoost;
                    cfg.HpMultiplier = s.Defense;
                    s.Plan = DescribeSmartPlan(cfg, true) + " | " + DescribeSmartPlan(cfg, false);
                    continue;
                }
                double[] share; double skillShare;
                SmartHeroSkillProfile(bu, out share, out skillShare);
                ClassStatConfig trial = new ClassStatConfig();
                ClearSmartOwned(trial);
                Func<ClassStatConfig, double> offense = x => SmartOffense(EvalConfig(b0, x), targets, share, skillShare, area);
                Func<ClassStatConfig, double> tank = x => { BattleParameter p2 = EvalConfig(b0, x); return SmartSurvival(p2, SmartIntake(p2, targets, attackShare, area), 0, 0); };
                double baseO = offense(trial);
                if (SmartAttackBoost > 1.0001 && baseO > 0)
                {
                    SmartGreedy(trial, true, false, offense, baseO * SmartAttackBoost, armorCap);
                    double got = offense(trial);
                    if (got > 0 && got < baseO * SmartAttackBoost * 0.999) trial.DamageMultiplier = Math.Round(baseO * SmartAttackBoost / got, 2);
                }
                double baseS = tank(trial);
                if (s.Defense > 1.0001 && baseS > 0)
                {
                    SmartGreedy(trial, false, false, tank, baseS * s.Defense, armorCap);
                    double got = tank(trial);
                    if (got > 0 && got < baseS * s.Defense * 0.999) trial.HpMultiplier = Math.Round(baseS * s.Defense / got, 2);
                }
                cfg.CopyFrom(trial);
                s.Plan = DescribeSmartPlan(trial, true) + " | " + DescribeSmartPlan(trial, false);
            }
            SyncClassStatsToLivingHeroesStatic();
        }

        // ---- reward hooks (Player) ----

        /// <summary>Chest statistics and the drop history from the server's box-open grants (null or empty is ignored).</summary>
        public static void RecordBoxGrants(List<OpenBoxGrantDto> grants)
        {
            if (grants == null || grants.Count == 0) return;
            DataGame dg = SingletonObject<DataGame>.Instance;
            Player player = SingletonObject<Player>.Instance;
            foreach (OpenBoxGrantDto g in grants)
            {
                if (g == null || g.Opened <= 0) continue;
                BoxOpenRecord rec = new BoxOpenRecord
                {
                    Timestamp = DateTime.Now, BoxKind = g.Kind, OpenedCount = g.Opened, GoldGained = g.GoldGained,
                    BoxName = g.Kind == 2 ? "Act Boss Chest" : (g.Kind == 1 ? "Stage Boss Chest" : "Chest")
                };
                TotalChestsOpened += g.Opened;
                if (g.GoldGained > 0) TotalGoldFromChests += (long)Math.Min(g.GoldGained, long.MaxValue / 2);
                if (g.Gears != null)
                    foreach (OpenBoxGrantedGearDto gear in g.Gears)
                    {
                        if (gear == null) continue;
                        TotalGearsFromChests++;
                        if (gear.GradeTier >= 0 && gear.GradeTier < GearCountsByTier.Length) GearCountsByTier[gear.GradeTier]++;
                        rec.Drops.Add(new BoxDropItem
                        {
                            Name = ResolveGearName(gear.GearId), IsGear = true, SlotType = gear.SlotType, Level = gear.Level, Count = 1,
                            ColorHex = ResolveGradeColor(gear.GradeTier), GradeName = ResolveGradeTierLabel(gear.GradeTier)
                        });
                    }
                if (g.Items != null)
                    foreach (OpenBoxGrantedItemDto item in g.Items)
                    {
                        if (item == null || item.Count <= 0) continue;
                        TotalItemsFromChests += item.Count;
                        ItemType type = (ItemType)item.ItemType;
                        int tier = 0;
                        try { if (player != null) tier = player.GetMaterialGradeIndex(type, item.ItemId) + 1; } catch { }
                        rec.Drops.Add(new BoxDropItem
                        {
                            Name = ResolveMaterialName(dg, type, item.ItemId), Count = item.Count,
                            ColorHex = tier > 0 ? ResolveGradeColor(tier) : "#FFFFFF", GradeName = tier > 0 ? ResolveGradeTierLabel(tier) : MaterialTypeLabel(type)
                        });
                    }
                lock (BoxHistory)
                {
                    BoxHistory.Insert(0, rec);
                    if (BoxHistory.Count > 100) BoxHistory.RemoveRange(100, BoxHistory.Count - 100);
                }
            }
        }

        public static void ClearBoxHistory() { lock (BoxHistory) BoxHistory.Clear(); }

        public static void ResetBoxStats()
        {
            TotalChestsOpened = 0; TotalGoldFromChests = 0; TotalGearsFromChests = 0; TotalItemsFromChests = 0;
            Array.Clear(GearCountsByTier, 0, GearCountsByTier.Length);
        }

        /// <summary>The server refused a stage-clear reward: the run is not a clean clear and not a real win.</summary>
        public static void OnClearRejected(int stage, string code)
        {
            _advRunDirty = true;
            _runPowerDirty = true;
            StageAdvisorStatus = string.Format(ModLang.L("<color=#FF6666>The server refused the reward for stage {0}</color> ({1}). That clear is not recorded."),
                LeagueStage.GetDisplay(stage), string.IsNullOrEmpty(code) ? "?" : code);
        }

        /// <summary>The server did not confirm a stage clear: it is not recorded either.</summary>
        public static void OnClearUnconfirmed(int stage)
        {
            _advRunDirty = true;
            _runPowerDirty = true;
            StageAdvisorStatus = string.Format(ModLang.L("<color=#FFCC44>The clear of stage {0} was not confirmed</color>. That clear is not recorded."), LeagueStage.GetDisplay(stage));
        }
    }
}
