/*
 * Tracks league stage runs to keep a stored record of clean clear times and real-power wins and
 * losses, and models each stage's Work and Danger from the current heroes' stats. TickStageAdvisor
 * is the frame-driven entry point. Every half second it reads the Battle singleton, detects a
 * finished clear or a new run boundary, and marks a run dirty once any cheat is seen. It also
 * samples hero HP and caches measured damage shares for BuildHeroModels. Both records live in
 * PlayerPrefs as semicolon-separated, colon-delimited entries that are loaded lazily once per
 * session. ModelStage scores the targets from StageTargets into Work, Danger, gold and exp, and
 * FitCalibration and FitFromHuntingLog turn recorded clears into the coefficients that relate Work
 * and waves to seconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using GameStruct;
using TordeTec;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrateBex
{
    public static partial class ModSettings
    {
        #region Stage advisor
        /// <summary>
        /// Reads the dictionary without loading it first, so this reports 0 until LoadCleanClears
        /// has run, which the first TickStageAdvisor call does.
        /// </summary>
        public static int StageAdvisorCleanCount { get { return _cleanClears.Count; } }

        // Persisted: "contents:seconds:work:waves:whenUtcTicks;..."
        private static void LoadCleanClears()
        {
            // The flag is set before parsing, so a failed parse is never retried this session, and
            // entries parsed before an exception are kept.
            if (_advLoaded) return;
            _advLoaded = true;
            try
            {
                string data = PlayerPrefs.GetString("BrateBex_CleanClears", "");
                if (String.IsNullOrEmpty(data)) return;
                foreach (string entry in data.Split(';'))
                {
                    string[] p = entry.Split(':');
                    // Segments with fewer than five fields are skipped, including the empty
                    // segment a trailing ";" would produce. Extra fields are ignored.
                    if (p.Length < 5) continue;
                    int id; CleanClear c = new CleanClear();
                    // All five fields must parse under invariant culture, and seconds and work
                    // must be positive. A later entry with the same id overwrites an earlier one.
                    // Example: "12:30.5:4.2:3:100" gives id 12, 30.5 s, work 4.2, 3 waves.
                    if (Int32.TryParse(p[0], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out id)
                        && Double.TryParse(p[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out c.Seconds)
                        && Double.TryParse(p[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out c.Work)
                        && Int32.TryParse(p[3], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out c.Waves)
                        && Int64.TryParse(p[4], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out c.When)
                        && c.Seconds > 0 && c.Work > 0)
                        _cleanClears[id] = c;
                }
            }
            catch { }
        }
        /// <summary>
        /// Writes each entry in the format the loader reads. The "R" round-trip specifier keeps the
        /// doubles exact across a save and load, and errors are swallowed so saving never breaks
        /// the tick.
        /// </summary>
        private static void SaveCleanClears()
        {
            try
            {
                List<string> items = new List<string>();
                foreach (KeyValuePair<int, CleanClear> kv in _cleanClears)
                    items.Add(String.Format(System.Globalization.CultureInfo.InvariantCulture,
                        "{0}:{1:R}:{2:R}:{3}:{4}", kv.Key, kv.Value.Seconds, kv.Value.Work, kv.Value.Waves, kv.Value.When));
                PlayerPrefs.SetString("BrateBex_CleanClears", String.Join(";", items.ToArray()));
                PlayerPrefs.Save();
            }
            catch { }
        }
        /// <summary>
        /// Saving the now-empty dictionary writes an empty string, which the loader treats as no
        /// data.
        /// </summary>
        public static void ClearCleanClears() { _cleanClears.Clear(); SaveCleanClears(); }

        /// <summary>
        /// All three timers accumulate dt on every call, but only _advTimer throttles this method
        /// to one pass per 0.5 s. _advRefreshTimer gates RefreshStageAdvisor below, and
        /// _advMoveTimer is only advanced here.
        /// </summary>
        public static void TickStageAdvisor(float dt)
        {
            LoadCleanClears();
            _advTimer += dt;
            _advRefreshTimer += dt;
            _advMoveTimer += dt;
            if (_advTimer < 0.5f) return;
            _advTimer = 0f;

            try
            {
                Battle battle = SingletonObject<Battle>.Instance;
                if (battle == null) return;

                var cheatNow = AnyCheatActive();
                var cheatPower = PowerCheatActive();

                // A change of more than 1e-6 in the last clear time counts as a new clear, so the
                // same value seen on later ticks is recorded only once.
                double e = battle.LastLeagueClearElapsed;
                if (e > 0 && Math.Abs(e - _advLastElapsed) > 1e-6)
                {
                    // When no clear time has been seen yet and the run start is still below -1,
                    // the clear cannot be tied to an observed run. In that case it only updates
                    // _advLastElapsed and records nothing.
                    bool ambiguous = _advLastElapsed < 0 && _advRunStart < -1f;
                    _advLastElapsed = e;
                    // A clean clear needs no cheat during the run or now. A real-power win also
                    // needs no loss already logged for the run. Its drop is 1 minus the lowest
                    // hero HP fraction, so a lowest fraction of 0.35 gives a drop of 0.65.
                    if (!ambiguous && !_advRunDirty && !cheatNow) RecordCleanClear(_advRunId, e);
                    if (!ambiguous && !_runPowerDirty && !cheatPower && !_runLossRecorded) RecordRealOutcome(_advRunId, true, 1.0 - _runMinHpFrac);
                }

                int runId = battle.LeagueStageStartContentsId;
                float runStart = battle.LeagueStageStartRealtime;
                // A different contents id, or a start time moved by more than 1 ms, starts a new
                // run and resets the per-run flags and minimum HP. If the previous start was below
                // -1, the new run's beginning was not observed, so it is marked dirty for both
                // kinds of record.
                if (runId != _advRunId || Math.Abs(runStart - _advRunStart) > 0.001f)
                {
                    bool unknownBoundary = _advRunStart < -1f;
                    _advRunId = runId; _advRunStart = runStart; _advRunDirty = cheatNow || unknownBoundary;
                    _runPowerDirty = cheatPower || unknownBoundary;
                    _runMinHpFrac = 1.0; _runLossRecorded = false;
                    // The legit analysis is recomputed only when the enemy party or the difficulty
                    // tier differs from the cached analysis.
                    if (battle.EnemyPartyId > 0
                        && (CurrentStageAnalysis == null || CurrentStageAnalysis.Stage != battle.EnemyPartyId
                            || CurrentStageAnalysis.Difficulty != battle.CurrentDifficultyTier))
                        ComputeStageLegitAnalysis(battle.EnemyPartyId, battle.CurrentDifficultyTier, PowerGapGoalSeconds);
                }
                else
                {
                    // Within one run the dirty flags are sticky: a single tick with a cheat active
                    // disqualifies the whole run.
                    if (cheatNow) _advRunDirty = true;
                    if (cheatPower) _runPowerDirty = true;
                }
                // HP sampling stops once the run is power-dirty or already has a loss, so at most
                // one loss is recorded per run.
                if (battle.InBattle && !_runPowerDirty && !_runLossRecorded)
                    SampleRealRun(battle);
                // The per-class element share and skill share measured from live units are cached
                // here. BuildHeroModels falls back to defaults for a class that has no entry.
                if (battle.InBattle)
                    foreach (CreatureType ct in EquipHeroClasses)
                    {
                        BattleUnit unit = battle.GetHeroBattleUnit(ct);
                        if (unit == null) continue;
                        double[] share; double skillShare;
                        SmartHeroSkillProfile(unit, out share, out skillShare);
                        _heroShareCache[ct] = share;
                        _heroSkillShareCache[ct] = skillShare;
                    }

                // _advRefreshTimer is not reset in this method. Auto-farm ticking happens on every
                // throttled pass, independent of the refresh.
                if (StageAdvisorAutoFarm && _advRefreshTimer >= GoalFarmRefreshSeconds)
                    RefreshStageAdvisor();
                if (StageAdvisorAutoFarm) TickAdvisorAutoFarm(battle);
            }
            catch (Exception ex)
            {
                // The error is logged and swallowed, so one failing pass does not stop later
                // ticks. The timers have already been advanced by then.
                Debug.LogError("[BrateBex] Stage advisor tick error: " + ex);
            }
        }
        #endregion

        #region GoalAdvisor
        /// <summary>
        /// Both counts load the stored outcomes first, so they are correct even before the first
        /// tick.
        /// </summary>
        public static int RealWinCount { get { LoadRealOutcomes(); return _realOutcomes.Count(o => o.Win); } }
        public static int RealLossCount { get { LoadRealOutcomes(); return _realOutcomes.Count(o => !o.Win); } }
        /// <summary>
        /// Uses the same lazy-once pattern and record layout as the clean-clear loader. Field 1
        /// equal to "1" means a win and any other value means a loss, and entries need a positive
        /// danger. List order is kept, and RecordRealOutcome trims from the front.
        /// </summary>
        private static void LoadRealOutcomes()
        {
            if (_realOutcomesLoaded) return;
            _realOutcomesLoaded = true;
            try
            {
                string data = PlayerPrefs.GetString("BrateBex_RealOutcomes", "");
                if (String.IsNullOrEmpty(data)) return;
                foreach (string entry in data.Split(';'))
                {
                    string[] p = entry.Split(':');
                    if (p.Length < 5) continue;
                    RealOutcome o = new RealOutcome();
                    if (!Int32.TryParse(p[0], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out o.ContentsId)) continue;
                    o.Win = p[1] == "1";
                    if (Double.TryParse(p[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out o.Danger)
                        && Double.TryParse(p[3], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out o.Drop)
                        && Int64.TryParse(p[4], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out o.When)
                        && o.Danger > 0) _realOutcomes.Add(o);
                }
            }
            catch { }
        }
        /// <summary>
        /// "R" formatting keeps danger and drop exact for the next load, and the win flag is
        /// written as "1" or "0".
        /// </summary>
        private static void SaveRealOutcomes()
        {
            try
            {
                List<string> items = new List<string>();
                foreach (RealOutcome o in _realOutcomes)
                    items.Add(String.Format(System.Globalization.CultureInfo.InvariantCulture,
                        "{0}:{1}:{2:R}:{3:R}:{4}", o.ContentsId, o.Win ? "1" : "0", o.Danger, o.Drop, o.When));
                PlayerPrefs.SetString("BrateBex_RealOutcomes", String.Join(";", items.ToArray()));
                PlayerPrefs.Save();
            }
            catch { }
        }
        public static void ClearRealOutcomes() { LoadRealOutcomes(); _realOutcomes.Clear(); SaveRealOutcomes(); }
        /// <summary>
        /// Only active heroes with a battle unit are counted. A dead hero contributes 0 to the
        /// minimum HP fraction, and a living one contributes current HP over max HP, for example
        /// 300 of 1200 gives 0.25.
        /// </summary>
        private static void SampleRealRun(Battle battle)
        {
            Player player = SingletonObject<Player>.Instance;
            if (player == null || player.Storage == null) return;
            int seen = 0, alive = 0;
            foreach (CreatureType ct in EquipHeroClasses)
            {
                if (player.Storage.IsHeroInactive(ct)) continue;
                BattleUnit unit = battle.GetHeroBattleUnit(ct);
                if (unit == null) continue;
                seen++;
                double frac = 0;
                // Math.Max(1, …) keeps a zero max HP from dividing by zero, and a negative current
                // HP counts as 0.
                if (!unit.IsDied()) { alive++; frac = Math.Max(0, unit.PlayBattleParam.Hp) / Math.Max(1, unit.BattleParam.Hp); }
                if (frac < _runMinHpFrac) _runMinHpFrac = frac;
            }
            // The party is wiped only if at least one hero was seen and none is alive. That
            // records a loss with drop 1.0 and sets the flag that stops further sampling.
            if (seen > 0 && alive == 0)
            {
                _runLossRecorded = true;
                RecordRealOutcome(_advRunId, false, 1.0);
            }
        }
        /// <summary>
        /// Skips non-positive ids and act-boss stages. Danger is modeled from the heroes as they
        /// are now, so a stage the current heroes cannot damage (null advice) is not recorded.
        /// </summary>
        private static void RecordRealOutcome(int contentsId, bool win, double drop)
        {
            if (contentsId <= 0) return;
            int stage = LeagueStage.GetStageFromContentsId(contentsId);
            int diff = LeagueStage.GetDifficultyFromContentsId(contentsId);
            if (LeagueStage.IsActBossStage(stage)) return;
            List<HeroModel> heroes = BuildHeroModels();
            DataGame dg = SingletonObject<DataGame>.Instance;
            if (heroes.Count == 0 || dg == null || dg.CommonData == null) return;
            StageAdvice a = ModelStage(dg.CommonData, SingletonObject<Player>.Instance, heroes, stage, diff);
            if (a == null || a.Danger <= 0) return;
            LoadRealOutcomes();
            _realOutcomes.Add(new RealOutcome { ContentsId = contentsId, Win = win, Danger = a.Danger,
                Drop = Math.Max(0, Math.Min(1, drop)), When = System.DateTime.UtcNow.Ticks });
            // Keeps only the newest RealOutcomeKeep entries by dropping the oldest from the front
            // of the list.
            if (_realOutcomes.Count > RealOutcomeKeep) _realOutcomes.RemoveRange(0, _realOutcomes.Count - RealOutcomeKeep);
            SaveRealOutcomes();
            // The shown HP is (1 − drop)·100, so a drop of 0.65 reads as "35%".
            StageAdvisorStatus = String.Format(win
                ? "Recorded real-power win on {0}: lowest hero HP {1:0}%."
                : "Recorded real-power loss on {0}: the party was wiped.",
                AdviceName(stage, diff), (1.0 - drop) * 100);
            _readinessTimer = 60f;
        }

        /// <summary>
        /// Times outside 5–1800 s are rejected. There is one entry per contents id, so a newer
        /// clear replaces the older one, and work and waves come from the current heroes at the
        /// moment of the clear.
        /// </summary>
        private static void RecordCleanClear(int contentsId, double seconds)
        {
            if (contentsId <= 0 || seconds < 5 || seconds > 1800) return;
            int stage = LeagueStage.GetStageFromContentsId(contentsId);
            int diff = LeagueStage.GetDifficultyFromContentsId(contentsId);
            if (LeagueStage.IsActBossStage(stage)) return;
            List<HeroModel> heroes = BuildHeroModels();
            CommonData cd = SingletonObject<DataGame>.Instance != null ? SingletonObject<DataGame>.Instance.CommonData : null;
            if (heroes.Count == 0 || cd == null) return;
            StageAdvice a = ModelStage(cd, SingletonObject<Player>.Instance, heroes, stage, diff);
            if (a == null || a.Work <= 0) return;
            _cleanClears[contentsId] = new CleanClear { Seconds = seconds, Work = a.Work, Waves = a.Waves, When = System.DateTime.UtcNow.Ticks };
            SaveCleanClears();
            StageAdvisorStatus = String.Format(ModLang.L("Recorded clean clear of {0} in {1:0.0}s (no mod active)."),
                AdviceName(stage, diff), seconds);
            _readinessTimer = 60f;
        }

        private static string AdviceName(int stage, int diff)
        {
            string[] names = { "Normal", "Hard", "Hell", "Inferno", "Abyss" };
            // Difficulties 1–5 map to the names above, and any other value renders as "D" plus the
            // number, for example 7 gives "D7 ".
            return (diff >= 1 && diff <= names.Length ? names[diff - 1] : "D" + diff) + " " + LeagueStage.GetDisplay(stage);
        }

        /// <summary>
        /// Models only unlocked classes that have an equipped hero and unmodded parameters, and
        /// skips inactive heroes unless includeInactive is set. Heroes not yet measured in battle
        /// get the all-primary share and a skill share of 0.
        /// </summary>
        private static List<HeroModel> BuildHeroModels(bool includeInactive = false)
        {
            List<HeroModel> list = new List<HeroModel>();
            Player player = SingletonObject<Player>.Instance;
            if (player == null || player.Storage == null) return list;
            foreach (CreatureType ct in EquipHeroClasses)
            {
                if (!player.IsClassUnlocked(ct)) continue;
                if (player.Storage.GetEquippedHero(ct) == null) continue;
                if (!includeInactive && player.Storage.IsHeroInactive(ct)) continue;
                BattleParameter hp;
                if (!TryGetUnmoddedParam(ct, out hp)) continue;
                double[] share;
                if (!_heroShareCache.TryGetValue(ct, out share))
                    share = new double[] { 1, 0, 0, 0, 0 }; // no battle to measure yet: all on the primary element
                double skillShare;
                if (!_heroSkillShareCache.TryGetValue(ct, out skillShare)) skillShare = 0;
                list.Add(new HeroModel { Type = ct, Base = hp, Share = share, SkillShare = skillShare });
            }
            return list;
        }

        private static List<SmartTarget> StageTargets(CommonData cd, int stage, int diff, out double[] attackShare, out int area, out int monstersPerWave, out BattleContentsData contents)
        {
            attackShare = new double[5];
            int contentsId = LeagueStage.GetBattleContentsId(stage, diff);
            // The area is half the contents id rounded up, clamped to 1–100. Contents id 57 gives
            // 29, 250 gives 125 and is clamped to 100, and 0 gives 0 and is raised to 1.
            area = Math.Max(1, Math.Min(100, (contentsId + 1) / 2));
            monstersPerWave = 0;
            contents = cd.GetBattleContentsData(contentsId);
            List<SmartTarget> targets = new List<SmartTarget>();
            // An Id of 0 means no contents data was found, and the caller receives an empty target
            // list. Its out values are already set.
            if (contents.Id == 0) return targets;

            int waves = LeagueStage.GetMonsterWaves(stage, diff);
            double penetration = LeagueStage.GetMonsterPenetration(diff);
            bool actBoss = LeagueStage.IsActBossStage(stage);
            // Act-boss stages use their BOSS wave as the whole stage: no minions.
            MonsterPartyData party = actBoss ? null : cd.GetMonsterParty(LeagueStage.GetMonsterPartyId(stage));
            if (party != null && party.MonsterList != null)
                foreach (int monsterId in party.MonsterList)
                {
                    CreatureData cr = cd.GetCreature(monsterId); if (cr == null) continue;
                    // Each party monster keeps its own remaining stats but takes the stage's HP
                    // and damage and the difficulty's penetration. It is weighted by the wave
                    // count because it appears once per wave.
                    BattleParameter p = cr.BattleParameter; p.Hp = contents.BattleParam.Hp; p.Damage = contents.BattleParam.Damage; p.Penetration = penetration;
                    targets.Add(new SmartTarget { P = p, Weight = waves });
                    monstersPerWave++;
                }
            // There is one boss target with weight 1. A normal stage scales it to 2.7× HP and 1.5×
            // damage with crit 500 and defense 0.9, while an act boss uses the stage values with
            // crit 1000 and defense 0.85.
            MonsterPartyData bp = cd.GetMonsterParty(LeagueStage.GetBossPartyId(stage));
            if (bp != null && bp.MonsterList != null && bp.MonsterList.Count > 0)
            {
                CreatureData cr = cd.GetCreature(bp.MonsterList[0]);
                if (cr != null)
                {
                    BattleParameter p = cr.BattleParameter;
                    p.Hp = contents.BattleParam.Hp * (actBoss ? 1.0 : 2.7);
                    p.Damage = contents.BattleParam.Damage * (actBoss ? 1.0 : 1.5);
                    p.Penetration = penetration; p.CriticalProb = actBoss ? 1000 : 500; p.CriticalDamage = 1.5;
                    p.Defense = actBoss ? 0.85 : 0.9; p.ElemResist = 10;
                    targets.Add(new SmartTarget { P = p, Weight = 1 });
                }
            }
            ElementType threat = (ElementType)0;
            // If the threat lookup throws, element 0 is used. Exactly one attackShare slot is 1.0,
            // so all incoming damage is modeled as that element.
            try { threat = LeagueStage.GetPrimaryThreatElement(stage, diff); } catch { }
            attackShare[ElementIndex(threat)] = 1.0;
            return targets;
        }

        // Work = seconds of party damage needed for the whole stage; Danger = incoming damage share per wave.
        private static StageAdvice ModelStage(CommonData cd, Player player, List<HeroModel> heroes, int stage, int diff)
        {
            double[] attackShare; int area, monstersPerWave; BattleContentsData contents;
            List<SmartTarget> targets = StageTargets(cd, stage, diff, out attackShare, out area, out monstersPerWave, out contents);
            if (targets.Count == 0 || heroes.Count == 0) return null;
            // One list slot is reused so each target is scored alone with weight 1. The target's
            // real weight is applied afterwards in the Work sum.
            List<SmartTarget> single = new List<SmartTarget>(1) { null };
            double work = 0, intake = 0;
            foreach (SmartTarget t in targets)
            {
                single[0] = new SmartTarget { P = t.P, Weight = 1 };
                double partyDps = 0;
                foreach (HeroModel h in heroes) partyDps += SmartOffense(h.Base, single, h.Share, h.SkillShare, area);
                // Any target the party cannot damage makes the whole stage unmodeled, so null is
                // returned.
                if (partyDps <= 0) return null;
                // Example: weight 3, HP 6000 and a party DPS of 1500 add 3·6000/1500 = 12 seconds
                // of work.
                work += t.Weight * Math.Max(1.0, t.P.Hp) / partyDps;
                double hit = 0;
                // For each hero, damage times that hero's intake factor is divided by its max HP,
                // then averaged over the party. intake keeps the worst target.
                foreach (HeroModel h in heroes) hit += Math.Max(0.0, t.P.Damage) * SmartIntake(h.Base, single, attackShare, area) / Math.Max(1.0, h.Base.Hp);
                intake = Math.Max(intake, hit / heroes.Count);
            }
            bool actBoss = LeagueStage.IsActBossStage(stage);
            StageAdvice advice = new StageAdvice
            {
                Stage = stage, Difficulty = diff, ContentsId = contents.Id,
                Waves = actBoss ? 1 : LeagueStage.GetWavesPerStage(stage, diff),
                Monsters = actBoss ? 1 : (player != null ? player.GetLeagueMonstersPerStage(stage, diff) : 1),
                Work = work, Name = AdviceName(stage, diff)
            };
            // Example: work 12 over 3 waves gives 4 per wave. With intake 0.02 and 5 monsters per
            // wave, Danger is 0.02·5·4 = 0.4.
            double waveWork = work / Math.Max(1, advice.Waves);
            advice.Danger = intake * Math.Max(1, monstersPerWave) * waveWork;
            double killGold = 0, bossGold = 0;
            try
            {
                // The gold method is called through reflection. If it is absent, the player is
                // null, or the call throws, both gold values stay 0.
                if (_killGoldMethod != null && player != null)
                {
                    killGold = (double)_killGoldMethod.Invoke(player, new object[] { contents, false, false });
                    bossGold = (double)_killGoldMethod.Invoke(player, new object[] { contents, true, false });
                }
            }
            catch { }
            double monsters = Math.Max(1, advice.Monsters);
            // One of the monsters is the boss. With 10 monsters, killGold 5 and bossGold 50, the
            // result is (9·5+50)/10 = 9.5. Exp counts the boss as 8 kills, so Exp 100 gives
            // 10·17/10 = 17.
            advice.GoldPerMin = ((monsters - 1) * killGold + bossGold) / monsters;
            advice.ExpPerMin = contents.Exp / 10.0 * (monsters - 1 + 8) / monsters;
            return advice;
        }
        #endregion

        #region Calibration
        // seconds ≈ work·_advCalC + waves·_advCalO
        private static void FitCalibration()
        {
            // O is reset to its default of 1.5 and C to 0 on every call. With no clears, C stays
            // 0.
            List<CleanClear> clears = new List<CleanClear>(_cleanClears.Values);
            _advCalO = 1.5;
            _advCalC = 0;
            if (clears.Count == 0) return;

            // Least-squares fit of both coefficients once there are at least three clears.
            if (clears.Count >= 3)
            {
                // These are the normal equations for seconds = C·work + O·waves with no intercept.
                // A near-zero determinant, for example when work is proportional to waves in every
                // clear, skips the fit.
                double ww = 0, wv = 0, vv = 0, ws = 0, vs = 0;
                foreach (CleanClear cc in clears)
                {
                    double w = cc.Work, v = cc.Waves, s = cc.Seconds;
                    ww += w * w; wv += w * v; vv += v * v; ws += w * s; vs += v * s;
                }
                double det = ww * vv - wv * wv;
                if (Math.Abs(det) > 1e-9)
                {
                    double fitC = (ws * vv - vs * wv) / det;
                    double fitO = (ww * vs - wv * ws) / det;
                    // A fit is used only if C is positive and O is within 0–6. Otherwise the
                    // median path below runs with O still at 1.5.
                    if (fitC > 0 && fitO >= 0 && fitO <= 6) { _advCalC = fitC; _advCalO = fitO; return; }
                }
            }

            // Otherwise keep the default O and take the median C.
            List<double> cs = new List<double>();
            foreach (CleanClear cc in clears)
            {
                // Example: 30 s, 3 waves and work 12 give (30 − 4.5)/12 = 2.125.
                double ratio = (cc.Seconds - _advCalO * cc.Waves) / cc.Work;
                if (ratio > 0) cs.Add(ratio);
            }
            // If no ratio was positive, O drops to 0 and C becomes seconds/work. The median takes
            // index Count/2, which is the upper middle for even counts.
            if (cs.Count == 0)
            {
                _advCalO = 0;
                foreach (CleanClear cc in clears) cs.Add(cc.Seconds / cc.Work);
            }
            cs.Sort();
            _advCalC = cs[cs.Count / 2];
        }

        /// <summary>
        /// Takes the median C over stages whose hunting-log count is 1–139, using the current
        /// _advCalO without changing it. Returns false and leaves C unchanged when no stage
        /// qualifies.
        /// </summary>
        private static bool FitFromHuntingLog(Player player, List<StageAdvice> all)
        {
            List<double> ccs = new List<double>();
            foreach (StageAdvice a in all)
            {
                long count = 0;
                // A missing storage or item lookup failure is caught and treated as a count of 0.
                try { ItemProperty p = player.Storage.GetItem(ItemType.HuntingLog, a.ContentsId); count = p != null ? p.Count : 0; } catch { }
                if (count <= 0 || count >= 140) continue;
                // Example: 10 monsters, count 20, SecondsPerMinute 60, O 1.5, 3 waves and work 12
                // give (30 − 4.5)/12 = 2.125.
                double c = ((double)a.Monsters / count * SecondsPerMinute - _advCalO * a.Waves) / a.Work;
                if (c > 0) ccs.Add(c);
            }
            if (ccs.Count == 0) return false;
            ccs.Sort();
            _advCalC = ccs[ccs.Count / 2];
            return true;
        }
        #endregion
    }
}
