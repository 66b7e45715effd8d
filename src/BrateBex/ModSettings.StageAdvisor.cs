/*
 * Models every unlocked stage against the party's real hero stats and turns each model into a
 * predicted clear time, ranking and a danger ratio, then offers three uses of that model: a ranked
 * advice list with optional auto-move, a per-hero stat gap to reach a goal time, and a readiness
 * analysis that can write recommended multipliers into the class configs. Predicted seconds come
 * from a linear calibration, _advCalC seconds per model unit plus _advCalO seconds per wave,
 * fitted from the player's clean clears, else from the hunting log, else a generic scale of 1.
 * RefreshStageAdvice fills StageAdviceList, which CompareAdvice, TickAdvisorAutoFarm and
 * ComputePowerGap then read. The stage-focus part keeps one StageFocusCtx in _focus, with a
 * baseline from RefreshStageFocusHeroes, so that GearObjective can score gear changes for covered
 * heroes against that stage instead of using the normal power score.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using GameStruct;
using TordeTec;

namespace BrateBex
{
    public static partial class ModSettings
    {
        // ==========================================
        // --- 2. STAGE ADVISOR (MODEL + GPM + CALIBRATION) ---
        // ==========================================
        // Re-reads the game's state and rebuilds one recommendation per unlocked stage.
        public static void RefreshStageAdvisor()
        {
            // Clean clears are loaded before modelling because FitCalibration and the measured
            // times below read _cleanClears. The list is emptied first, so every early return
            // leaves no stale advice behind.
            _advRefreshTimer = 0f;
            LoadCleanClears();
            StageAdviceList.Clear();
            try
            {
                Player player = SingletonObject<Player>.Instance;
                DataGame data = SingletonObject<DataGame>.Instance;
                // Any missing piece of game state ends the refresh with a status message and an
                // empty advice list.
                if (player == null || player.Storage == null || data == null || data.CommonData == null || data.clientStoredData == null)
                {
                    StageAdvisorStatus = ModLang.L("Waiting for game data."); return;
                }
                List<HeroModel> heroModels = BuildHeroModels(false);
                if (heroModels.Count == 0)
                {
                    StageAdvisorStatus = ModLang.L("No equipped heroes found."); return;
                }

                int maxUnlockedDiff = player.GetMaxUnlockedDifficultyForRules();
                // The highest stage is read from slot 5 of the reserved values and clamped to
                // 1..40. It falls back to 1 when the array is missing or too short.
                int highestStage = data.clientStoredData.ReservedIntValues != null && data.clientStoredData.ReservedIntValues.Length > 5
                    ? Mathf.Clamp(data.clientStoredData.ReservedIntValues[5], 1, 40) : 1;

                List<StageAdvice> list = new List<StageAdvice>();
                // Difficulties run from 1 up to the smaller of the unlocked maximum and 5,
                // skipping unreleased ones.
                for (int d = 1; d <= maxUnlockedDiff && d <= 5; d++)
                {
                    if (!LeagueStage.IsReleasedDifficulty(d)) continue;
                    // Act boss stages and locked stages are skipped, and a null model result is
                    // dropped, so the list holds only stages ModelStage could handle.
                    for (int s = 1; s <= 40; s++)
                    {
                        if (LeagueStage.IsActBossStage(s)) continue;
                        if (!LeagueStage.IsStageUnlocked(s, d, highestStage, maxUnlockedDiff)) continue;
                        StageAdvice a = ModelStage(data.CommonData, player, heroModels, s, d);
                        if (a != null) list.Add(a);
                    }
                }
                if (list.Count == 0)
                {
                    StageAdvisorStatus = ModLang.L("No unlocked stages could be modelled."); return;
                }

                // FitCalibration sets _advCalC (seconds per model unit) and _advCalO (seconds per
                // wave). A positive _advCalC is taken to mean the player's own clean clears
                // produced a fit.
                FitCalibration();
                bool calibrated = _advCalC > 0;
                if (calibrated)
                    StageAdvisorCalibration = string.Format(ModLang.L("Calibrated from {0} clean clear(s) of yours: {1:0.00}s per model unit + {2:0.0}s per wave."), _cleanClears.Count, _advCalC, _advCalO);
                else if (FitFromHuntingLog(player, list))
                {
                    calibrated = true;
                    StageAdvisorCalibration = "<color=#FFCC44>Calibrated from the game's hunting log. It can include runs made with mods, so times may look faster than your real power. Clear a few stages with every mod OFF to fix this.</color>";
                }
                else
                {
                    StageAdvisorCalibration = "<color=#FFCC44>Not calibrated yet. Times are rough. Clear a few stages with every mod OFF.</color>";
                    // Only the per-unit scale is set here; _advCalO keeps whatever value
                    // FitCalibration left.
                    _advCalC = 1; // rough generic scale (real clears refine it)
                }

                foreach (StageAdvice a in list)
                {
                    a.Calibrated = calibrated;
                    // Example: with C = 0.5, Work = 40, O = 2 and 5 waves, the result is 20 + 10 =
                    // 30 s. The 5 s floor also keeps the kills-per-minute division below away from
                    // zero.
                    a.PredictedSeconds = Math.Max(5, _advCalC * a.Work + _advCalO * a.Waves);
                    CleanClear mine;
                    // A measured time is attached only when the player has a clean clear recorded
                    // for this stage's ContentsId.
                    if (_cleanClears.TryGetValue(a.ContentsId, out mine)) a.MeasuredSeconds = mine.Seconds;
                    // Kills per predicted second, scaled to a minute. For
                    // example, 60 monsters in a 30 s prediction gives 120 a minute.
                    a.Kpm = a.Monsters / a.PredictedSeconds * SecondsPerMinute;
                    // Gold and exp from ModelStage are treated as per-kill amounts and multiplied
                    // by kills per minute in place.
                    a.GoldPerMin *= a.Kpm;
                    a.ExpPerMin *= a.Kpm;
                    // Every ratio starts at 1.0, which stays in force when no reference stage is
                    // found below.
                    a.DangerRatio = 1.0;
                }

                // The reference danger is the highest danger among stages below the player's
                // frontier, meaning a lower difficulty or a lower stage than highestStage. Each
                // stage's ratio is then its danger over that value. Example: a reference of 200
                // and a stage danger of 300 give a ratio of 1.5.
                double efficient = 0;
                foreach (StageAdvice a in list)
                    if (a.Difficulty < maxUnlockedDiff || a.Stage < highestStage)
                        efficient = Math.Max(efficient, a.Danger);
                if (efficient > 0) foreach (StageAdvice a in list)
                    a.DangerRatio = a.Danger / efficient;

                list.Sort(CompareAdvice);
                StageAdviceList.AddRange(list);
                // The selected power-gap stage is pulled back to the last entry if the list
                // shrank. The list is non-empty here, so the bound is at least 0.
                PowerGapIndex = Math.Min(PowerGapIndex, StageAdviceList.Count - 1);
                StageAdvisorStatus = string.Format(ModLang.L("Modelled {0} unlocked stages with your real stats (no mod bonuses). Updated {1:HH:mm:ss}."), list.Count, DateTime.Now);
            }
            catch (Exception e)
            {
                // An exception before AddRange leaves StageAdviceList empty and shows the message
                // in the status line.
                StageAdvisorStatus = ModLang.L("Error: ") + e.Message;
                Debug.LogError("[BrateBex] Stage advisor error: " + e);
            }
        }

        /// <summary>
        /// Sort mode 1 ranks by exp, 2 by kills, and any other value by gold per minute.
        /// </summary>
        private static double AdviceScore(StageAdvice a)
        {
            if (StageAdvisorSort == 1) return a.ExpPerMin;
            if (StageAdvisorSort == 2) return a.Kpm;
            return a.GoldPerMin;
        }

        /// <summary>
        /// Mode 0 admits only stages no more dangerous than the reference, with a small rounding
        /// tolerance. Mode 1 admits up to 1.5× the reference, and any other mode admits everything.
        /// </summary>
        public static bool AdviceAllowed(StageAdvice a)
        {
            if (StageAdvisorMaxDanger == 0) return a.DangerRatio <= 1.0001; // survive everything
            if (StageAdvisorMaxDanger == 1) return a.DangerRatio <= 1.5;   // one over, allowed with warning
            return true;                                                   // advanced
        }

        /// <summary>
        /// Stages that pass AdviceAllowed sort before those that do not. Within each group the
        /// order is descending by score, because y is compared to x; equal scores return 0.
        /// </summary>
        private static int CompareAdvice(StageAdvice x, StageAdvice y)
        {
            bool xa = AdviceAllowed(x), ya = AdviceAllowed(y);
            if (xa != ya) return xa ? -1 : 1; // stages your party survives always rank first
            return AdviceScore(y).CompareTo(AdviceScore(x));
        }

        /// <summary>
        /// Re-sorts the existing list with the current sort and danger settings without
        /// re-modelling, for example after the sort mode changes.
        /// </summary>
        public static void ResortStageAdvice() { StageAdviceList.Sort(CompareAdvice); }

        // Move the character to the recommended stage.
        public static void GoToAdvice(StageAdvice a)
        {
            // A null advice is ignored. The status is set right after the move request is made.
            if (a == null) return;
            EnsureAtStage(a.Stage, a.Difficulty, false, 0, 0);
            StageAdvisorStatus = ModLang.L("Moving to ") + a.Name + ".";
        }

        // Goal Farm and the Farming bots have priority over the advisor's auto-stay.
        private static void TickAdvisorAutoFarm(Battle battle)
        {
            if (GoalFarm != GoalFarmMode.Off)
            {
                StageAdvisorStatus = ModLang.L("Auto-stay paused: Goal Farm is choosing the stage.");
                return;
            }
            if (CurrentFarmingMode != FarmingMode.None)
            {
                StageAdvisorStatus = ModLang.L("Auto-stay paused: a Farming bot is active.");
                return;
            }
            // Moves happen no more often than every GoalFarmMoveSeconds, measured by
            // _advMoveTimer, and only when advice exists.
            if (_advMoveTimer < GoalFarmMoveSeconds || StageAdviceList.Count == 0) return;

            // The list is sorted allowed-first, so if the top entry is not allowed, no entry is,
            // and nothing happens.
            StageAdvice best = StageAdviceList[0];
            if (!AdviceAllowed(best)) return;

            // The current position is taken from the battle: difficulty is at least 1, and the
            // stage comes from EnemyPartyId when it is in 1..40, otherwise from StageNo.
            int diff = battle.CurrentDifficultyTier >= 1 ? battle.CurrentDifficultyTier : 1;
            int stage = battle.EnemyPartyId >= 1 && battle.EnemyPartyId <= 40
                ? battle.EnemyPartyId : LeagueStage.GetStageFromContentsId(battle.StageNo);
            if (diff == best.Difficulty && stage == best.Stage) return; // already there

            StageAdvice cur = null;
            foreach (StageAdvice a in StageAdviceList)
                if (a.Difficulty == diff && a.Stage == stage) { cur = a; break; }
            // Example: with GoalFarmSwitchGain 1.2 and a current stage scoring 100, a best stage
            // at 115 keeps the party in place (115 < 120), while one at 125 triggers a move. An
            // unknown or disallowed current stage never blocks the move.
            if (cur != null && AdviceAllowed(cur) && AdviceScore(best) < AdviceScore(cur) * GoalFarmSwitchGain)
                return; // sticky: not enough better to be worth the walk

            // The timer is reset before moving, so the next move waits a full interval.
            _advMoveTimer = 0f;
            GoToAdvice(best);
        }

        // ==========================================
        // --- 3. POWER GAP TO A GOAL TIME ---
        // ==========================================
        // Damage needed = (now - walk) / (goalSeconds - walk); survival needed = danger ratio.
        public static void ComputePowerGap()
        {
            PowerGapLines.Clear();
            // The index must point into the current advice list, or the user is asked to pick a
            // stage.
            if (PowerGapIndex < 0 || PowerGapIndex >= StageAdviceList.Count)
            { PowerGapLines.Add("Pick a stage first."); return; }
            // Marks this power gap as a manual one. StageFocusActive reads this flag.
            PowerGapForReadiness = false;
            ComputePowerGapFor(StageAdviceList[PowerGapIndex], PowerGapGoalSeconds);
        }

        public static void ComputePowerGapFor(StageAdvice a, double goalSeconds)
        {
            PowerGapLines.Clear();
            if (a == null) return;
            try
            {
                DataGame data = SingletonObject<DataGame>.Instance;
                if (data == null || data.CommonData == null) return;

                // Time spent on walking and spawns is not shortened by damage, so only the
                // remaining seconds scale. Example: 60 s predicted, O = 2 and 5 waves give 10 s of
                // steps and 50 s modelable; with a 35 s goal the gap is 25 s, so damage must be
                // 2.00×.
                double steps = _advCalO * a.Waves;
                double modelable = a.PredictedSeconds - steps;
                double gap = goalSeconds - steps;
                // A gap of 0.5 s or less is reported as unreachable, which also avoids dividing by
                // a near-zero gap.
                if (gap <= 0.5)
                {
                    PowerGapLines.Add(string.Format(ModLang.L("<color=#FF6666>{0:0}s is not reachable: walking and spawns alone take about {1:0.0}s on this stage.</color>"), goalSeconds, steps));
                    return;
                }
                double need = Math.Max(1, modelable / gap);
                // Survival need is the stage's danger ratio, never below 1.
                double need2 = Math.Max(1, a.DangerRatio);
                PowerGapLines.Add(string.Format(ModLang.L("<b>{0}</b>: now ~{1:0}s, goal {2:0}s. Needs <b>{3:0.00}x</b> party damage{4}."),
                    a.Name, a.PredictedSeconds, goalSeconds, need,
                    need2 > 1.0001 ? string.Format(ModLang.L(" and <b>{0:0.00}x</b> survival (harder than anything you cleared)"), need2) : ""));
                // When both needs are within rounding tolerance, no per-hero breakdown is
                // produced.
                if (need <= 1.0001 && need2 <= 1.0001)
                {
                    PowerGapLines.Add("<color=#66FF66>You already reach this goal with your real stats.</color>");
                    return;
                }

                double[] atkShare;
                int area, perWave;
                BattleContentsData stage;
                // StageTargets returns the enemies to evaluate against and fills the attack share,
                // area, per-wave count and stage data through its out parameters.
                List<SmartTarget> targets = StageTargets(data.CommonData, a.Stage, a.Difficulty, out atkShare, out area, out perWave, out stage);

                // Only the needed amount, spread by what counts most against the stage's own enemies.
                double greedyMax = 4.0 * (11.0 * area + 165.0);
                foreach (HeroModel hero in BuildHeroModels(false))
                {
                    // Each hero starts from a fresh config cleared by ClearSmartOwned, so one
                    // hero's result does not carry into the next.
                    ClassStatConfig bal = new ClassStatConfig(); ClearSmartOwned(bal);
                    // The loop variable is copied into a local so that the lambdas capture this
                    // hero.
                    HeroModel target = hero;
                    Func<ClassStatConfig, double> offense = c => SmartOffense(EvalConfig(target.Base, c), targets, target.Share, target.SkillShare, area);

                    // The greedy search aims at the baseline offense times the needed factor.
                    double baseO = offense(bal);
                    string dmgLine = "none";
                    if (need > 1.0001 && baseO > 0)
                    {
                        SmartGreedy(bal, true, false, offense, baseO * need, greedyMax);
                        // per-stat caps can stop the greedy short: re-apply the rest as the blanket multiplier
                        double got = offense(bal);
                        // Whatever the greedy search could not reach becomes a blanket damage
                        // multiplier, rounded to 2 decimals. Example: target 200 and reached 160
                        // give 1.25.
                        if (got < baseO * need * 0.999 && got > 0)
                            bal.DamageMultiplier = Math.Round(baseO * need / got, 2);
                        dmgLine = DescribeGap(bal, true);
                    }
                    string defLine = "none";
                    if (need2 > 1.0001)
                    {
                        // The survival search runs on the same config after the damage search, so
                        // its baseline already includes the stats chosen for damage.
                        Func<ClassStatConfig, double> tank = c => { var p2 = EvalConfig(target.Base, c); return SmartSurvival(p2, SmartIntake(p2, targets, atkShare, area), 0, 0); };
                        double baseS = tank(bal); SmartGreedy(bal, false, false, tank, baseS * need2, greedyMax);
                        double got = tank(bal);
                        if (got < baseS * need2 * 0.999 && got > 0)
                            bal.HpMultiplier = Math.Round(baseS * need2 / got, 2);
                        defLine = DescribeGap(bal, false);
                    }
                    PowerGapLines.Add(string.Format(ModLang.L("<b>{0}</b> - damage: {1}  |  survival: {2}"),
                        hero.Type, dmgLine, defLine));
                }
                PowerGapLines.Add("<color=#AAAAAA>These are the stats to look for on gear, orbs/runes and passives - nothing is applied. Stats are listed in the order that helps most against this stage's enemies. \"Base Damage +X%\" / \"Base HP +X%\" is what is left after those stats: more gear level, hero level or upgrades.</color>");
            }
            catch (Exception e) { PowerGapLines.Add("Error: " + e.Message); }
        }

        // ==========================================
        // --- 1c. CAN I CLEAR THIS STAGE? (REAL STATS) ---
        // ==========================================
        // Without a stage: the current battle stage, else the readiness target, else the highest unlocked stage.
        public static StageLegitAnalysis ComputeStageLegitAnalysis(int stage = -1, int diff = -1, double goalSeconds = 30.0)
        {
            // A result object is returned on every path; failures are reported only through
            // StatusSummary.
            StageLegitAnalysis result = new StageLegitAnalysis();
            try
            {
                Player player = SingletonObject<Player>.Instance;
                DataGame data = SingletonObject<DataGame>.Instance;
                if (player == null || data == null || data.CommonData == null)
                {
                    result.StatusSummary = ModLang.L("Waiting for game data."); return result;
                }
                // When no stage is given, the fallback order is the current battle, then the
                // readiness target, then the highest unlocked stage.
                if (stage <= 0 || diff <= 0)
                {
                    Battle battle = SingletonObject<Battle>.Instance;
                    if (battle != null && battle.EnemyPartyId > 0)
                    {
                        stage = battle.EnemyPartyId; diff = battle.CurrentDifficultyTier;
                    }
                    else if (ReadinessTarget != null)
                    {
                        stage = ReadinessTarget.Stage; diff = ReadinessTarget.Difficulty;
                    }
                    else
                    {
                        diff = player.GetMaxUnlockedDifficultyForRules();
                        stage = data.clientStoredData != null && data.clientStoredData.ReservedIntValues != null && data.clientStoredData.ReservedIntValues.Length > 5
                            ? Mathf.Clamp(data.clientStoredData.ReservedIntValues[5], 1, 40) : 1;
                    }
                }
                result.Stage = stage; result.Difficulty = diff;
                result.StageName = AdviceName(stage, diff);
                // A goal of zero or less falls back to 30 s.
                result.GoalSeconds = goalSeconds > 0 ? goalSeconds : 30.0;

                List<HeroModel> heroModels = BuildHeroModels(false);
                if (heroModels == null || heroModels.Count == 0)
                {
                    result.StatusSummary = ModLang.L("No equipped heroes found."); return result;
                }

                double partyPower = 0;
                Dictionary<CreatureType, double> classPower = new Dictionary<CreatureType, double>();
                foreach (HeroModel hero in heroModels)
                {
                    double power = 0;
                    // A power calculation that throws counts as 0 for that hero instead of
                    // aborting the analysis.
                    try { power = BattleObservationCalculator.ComputeUnitPower(hero.Base); }
                    catch { power = 0; }
                    classPower[hero.Type] = power;
                    partyPower += power;
                }
                result.CleanPartyPower = partyPower;

                StageAdvice advice = ModelStage(data.CommonData, player, heroModels, stage, diff);
                if (advice == null)
                {
                    result.StatusSummary = string.Format(ModLang.L("Could not model stage {0}."), result.StageName); return result;
                }

                FitCalibration();
                // Uses the same calibration fallback as the advisor: a scale of 1 when no fit
                // exists, and _advCalO as-is.
                double secondsPerUnit = _advCalC > 0 ? _advCalC : 1.0;
                double secondsPerWave = _advCalO;
                advice.PredictedSeconds = Math.Max(5, secondsPerUnit * advice.Work + secondsPerWave * advice.Waves);

                RealCapacity cap = EstimateCapacity(data.CommonData, player, heroModels);
                double dangerRatio = 1.0;
                // Danger is compared to the estimated capacity, else to the proven danger. With
                // neither available, it is treated as 1.0.
                if (cap.Capacity > 0) dangerRatio = advice.Danger / cap.Capacity;
                else dangerRatio = cap.Proven > 0 ? advice.Danger / cap.Proven : 1.0;
                advice.DangerRatio = dangerRatio;
                result.DangerRatio = dangerRatio;
                result.PredictedClearSeconds = advice.PredictedSeconds;

                double steps = secondsPerWave * advice.Waves;
                // Unlike ComputePowerGapFor, both values are floored at 1 s instead of reporting
                // the goal unreachable. A goal shorter than the walking time therefore gives a gap
                // of 1 and a large damage need.
                double modelable = Math.Max(1, advice.PredictedSeconds - steps);
                double gap = Math.Max(1, result.GoalSeconds - steps);
                double needDamage = Math.Max(1, modelable / gap);
                double needHp = Math.Max(1, advice.DangerRatio);
                result.DamageMultiplierNeeded = Math.Round(needDamage, 2);
                result.HpMultiplierNeeded = Math.Round(needHp, 2);

                // Ready means danger within 5% of capacity and a predicted time no longer than the
                // larger of one minute and 1.5 × the goal. For a 30 s goal, the
                // time limit is at least 45 s.
                bool legit = advice.DangerRatio <= 1.05 && advice.PredictedSeconds <= Math.Max(SecondsPerMinute, result.GoalSeconds * 1.5);
                result.IsLegit = legit;
                // Overall power need is the geometric mean of the two needs, at least 1. Example:
                // 2.00× damage and 1.28× HP give √2.56 = 1.6, a 60% deficit.
                double powerFactor = Math.Max(1, Math.Sqrt(needDamage * needHp));
                if (legit)
                {
                    // A ready stage reports no deficit, even when the time goal itself is not met
                    // but still falls within the readiness time limit.
                    result.RequiredStagePower = partyPower;
                    result.PowerDeficit = 0;
                    result.DeficitPercent = 0;
                }
                else
                {
                    result.RequiredStagePower = partyPower * powerFactor;
                    result.PowerDeficit = Math.Max(0, result.RequiredStagePower - partyPower);
                    result.DeficitPercent = (powerFactor - 1) * 100.0;
                }

                double[] atkShare;
                int area, perWave;
                BattleContentsData stageData;
                List<SmartTarget> targets = StageTargets(data.CommonData, stage, diff, out atkShare, out area, out perWave, out stageData);
                double greedyMax = 4.0 * (11.0 * area + 165.0);
                foreach (HeroModel hero in heroModels)
                {
                    StageClassRequirement req = new StageClassRequirement();
                    req.HeroType = hero.Type;
                    req.ClassName = hero.Type.ToString();
                    // A hero type absent from the power table counts as 0 power.
                    req.CleanPower = classPower.ContainsKey(hero.Type) ? classPower[hero.Type] : 0;
                    req.TargetPower = legit ? req.CleanPower : req.CleanPower * powerFactor;
                    // Ready stages recommend 1.0× for both multipliers; otherwise the rounded
                    // party-wide needs are used for every class.
                    req.RecommendedDamageMultiplier = legit ? 1.0 : Math.Max(1, Math.Round(needDamage, 2));
                    req.RecommendedHpMultiplier = legit ? 1.0 : Math.Max(1, Math.Round(needHp, 2));
                    req.IsLegitForStage = legit;
                    try
                    {
                        ClassStatConfig bal = new ClassStatConfig(); ClearSmartOwned(bal);
                        HeroModel target = hero;
                        Func<ClassStatConfig, double> offense = c => SmartOffense(EvalConfig(target.Base, c), targets, target.Share, target.SkillShare, area);
                        double baseO = offense(bal);
                        string atkText = "None needed";
                        // The threshold here is 5%, and leftover shortfall is not turned into a
                        // blanket multiplier, unlike in ComputePowerGapFor.
                        if (needDamage > 1.05 && baseO > 0)
                        {
                            SmartGreedy(bal, true, false, offense, baseO * needDamage, greedyMax);
                            atkText = DescribeGap(bal, true);
                        }
                        string defText = "None needed";
                        if (needHp > 1.05)
                        {
                            Func<ClassStatConfig, double> tank = c => { var p2 = EvalConfig(target.Base, c); return SmartSurvival(p2, SmartIntake(p2, targets, atkShare, area), 0, 0); };
                            double baseS = tank(bal); SmartGreedy(bal, false, false, tank, baseS * needHp, greedyMax);
                            defText = DescribeGap(bal, false);
                        }
                        req.SpecificStatsText = string.Format("ATK: {0} | DEF: {1}", atkText, defText);
                    }
                    catch { req.SpecificStatsText = "-"; }
                    result.ClassRequirements.Add(req);
                }
                // Stored only when the analysis reaches this point;
                // ApplyRecommendedClassMultipliers reads it.
                CurrentStageAnalysis = result;
            }
            catch (Exception e) { result.StatusSummary = "Error: " + e.Message; }
            return result;
        }

        public static void ApplyRecommendedClassMultipliers()
        {
            // Nothing is written unless a previous analysis produced at least one class
            // requirement.
            if (CurrentStageAnalysis == null || CurrentStageAnalysis.ClassRequirements == null || CurrentStageAnalysis.ClassRequirements.Count == 0)
            {
                LastStageLegitActionStatus = ModLang.L("No analysis available to apply."); return;
            }
            foreach (StageClassRequirement req in CurrentStageAnalysis.ClassRequirements)
            {
                // Each requirement overwrites both multipliers of its class config, and the
                // preferences are saved once after the loop.
                ClassStatConfig cfg = GetClassConfig((int)req.HeroType);
                cfg.DamageMultiplier = req.RecommendedDamageMultiplier;
                cfg.HpMultiplier = req.RecommendedHpMultiplier;
            }
            SavePreferences();
            LastStageLegitActionStatus = string.Format(ModLang.L("Applied recommended class multipliers for {0} (Dmg x{1:0.00}, HP x{2:0.00})!"),
                CurrentStageAnalysis.StageName, CurrentStageAnalysis.DamageMultiplierNeeded, CurrentStageAnalysis.HpMultiplierNeeded);
        }

        public static void ResetClassMultipliersToVanilla()
        {
            // Only classes listed in EquipHeroClasses are reset to 1.0×.
            foreach (CreatureType type in EquipHeroClasses)
            {
                ClassStatConfig cfg = GetClassConfig((int)type);
                cfg.DamageMultiplier = 1.0;
                cfg.HpMultiplier = 1.0;
            }
            SavePreferences();
            LastStageLegitActionStatus = ModLang.L("All class multipliers reset to 1.00x (Vanilla Legit).");
        }

        // ==========================================
        // --- 1d. STAGE FOCUS FOR GEAR + CLASS POWER ---  OFF by default.
        // ==========================================
        // Gear for covered heroes is scored against one focus stage: survival and
        // clear speed weighted by whether the stage is still blocked by danger.
        public static bool StageFocusActive()
        {
            // A focus counts only when one exists and either it was not set up for readiness, the
            // stage analysis has finished loading, or readiness has run at least once.
            return _focus != null
                && (!PowerGapForReadiness
                    || (CurrentStageAnalysis != null && !CurrentStageAnalysis.IsLoading)
                    || _readinessEverRan);
        }

        // Register the chosen advice as the focus target.
        // survivalBlocked = has not passed verification yet -> survival first.
        private static void SetStageFocus(StageAdvice stage, bool survivalBlocked, double survRatio)
        {
            // The focus is cleared and the version bumped before any check, so every early return
            // leaves no focus and dependants see that something changed.
            _focus = null;
            _stageFocusVersion++;
            if (stage == null)
            {
                StageFocusStatus = ModLang.L("No focus: the next stages are green, so gear uses the normal power score.");
                return;
            }

            DataGame data = SingletonObject<DataGame>.Instance;
            if (data == null || data.CommonData == null) return;
            double[] atkShare; int area, perWave;
            BattleContentsData stageData;
            List<SmartTarget> targets = StageTargets(data.CommonData, stage.Stage, stage.Difficulty, out atkShare, out area, out perWave, out stageData);
            // A stage with no enemy targets leaves the focus unset.
            if (targets.Count == 0) return;

            StageFocusCtx f = new StageFocusCtx();
            f.Stage = stage; f.AttackShare = atkShare; f.Area = area;
            // Per-wave count and wave count are floored at 1 because StageFocusEval multiplies and
            // divides by them.
            f.PerWave = Math.Max(1, perWave); f.Waves = Math.Max(1, stage.Waves);
            // survival first while the party is still in the danger zone, later the speed
            f.WSurv = survivalBlocked ? 1.0 : 0.35;
            f.WTime = survivalBlocked ? 0.35 : 1.0;
            // Each enemy becomes its own single-target list with weight 1, and its original weight
            // is kept at the same index in Weights for StageFocusEval.
            foreach (SmartTarget t in targets) { f.Singles.Add(new List<SmartTarget> { new SmartTarget { P = t.P, Weight = 1 } }); f.Weights.Add(t.Weight); }

            _focus = f;
            // Passing false means this refresh will not call RefreshReadiness. If no baseline can
            // be computed, the focus is dropped again.
            if (!RefreshStageFocusHeroes(false)) { _focus = null; return; }
            StageFocusStatus = survivalBlocked
                ? string.Format(ModLang.L("Focus: <b>{0}</b> - survival first (danger {1:0.00}x of what your real party can take)."), stage.Name, survRatio)
                : string.Format(ModLang.L("Focus: <b>{0}</b> - clear speed first."), stage.Name);
        }

        // Rebuilds the focus heroes and their baseline. Returns false when the model is
        // not ready yet, so the caller falls back to the normal power score.
        private static bool RefreshStageFocusHeroes(bool allowReadiness = true)
        {
            // With gear stage focus turned off, callers use the normal power score.
            if (!GearStageFocus) return false;
            if (_focus == null)
            {
                if (allowReadiness && !_readinessEverRan) RefreshReadiness();
                if (_focus == null) return false;
            }
            StageFocusCtx f = _focus;
            f.Heroes = BuildHeroModels(false);
            double D, W;
            // The baseline is evaluated with replace false, so every hero uses its own Base
            // parameters.
            if (f.Heroes.Count == 0 || !StageFocusEval(f, default(CreatureType), default(BattleParameter), false, out D, out W)) return false;
            // A changed baseline bumps the version so cached scores can be recognised as stale.
            if (D != f.D0 || W != f.W0) _stageFocusVersion++;
            f.D0 = D; f.W0 = W;
            return true;
        }

        // Shared inner loop. `replace` swaps one hero's parameters (gear / class eval).
        private static bool StageFocusEval(StageFocusCtx f, CreatureType hero, BattleParameter p, bool replace, out double danger, out double work)
        {
            danger = 0; work = 0;
            // For each enemy, work adds weight × enemy HP / party offense, and danger keeps the
            // worst per-hero average of enemy damage × intake / hero HP. Example: weight 3, enemy
            // HP 1000 and party offense 250 add 12 to work.
            for (int v = 0; v < f.Singles.Count; v++)
            {
                List<SmartTarget> t = f.Singles[v];
                BattleParameter cr = t[0].P;
                double partyOff = 0, partyTank = 0;
                foreach (HeroModel hm in f.Heroes)
                {
                    BattleParameter m = replace && hm.Type == hero ? p : hm.Base;
                    partyOff += SmartOffense(m, t, hm.Share, hm.SkillShare, f.Area);
                    partyTank += Math.Max(0, cr.Damage) * SmartIntake(m, t, f.AttackShare, f.Area) / Math.Max(1, m.Hp);
                }
                // Zero or NaN party offense makes the whole evaluation fail, because work would be
                // undefined.
                if (partyOff <= 0 || Double.IsNaN(partyOff)) return false;
                work += f.Weights[v] * Math.Max(1, cr.Hp) / partyOff;
                danger = Math.Max(danger, partyTank / Math.Max(1, f.Heroes.Count));
            }
            // Danger is scaled by how long the party stays exposed per wave.
            danger = danger * (f.PerWave * work / f.Waves);
            return work > 0;
        }

        private static bool StageFocusCovers(CreatureType hero)
        {
            StageFocusCtx f = _focus;
            // A positive baseline work shows the focus was evaluated successfully, which is
            // required before any hero counts as covered.
            if (!GearStageFocus || f == null || f.W0 <= 0) return false;
            foreach (HeroModel hm in f.Heroes) if (hm.Type == hero) return true;
            return false;
        }

        // Score for a hypothetical gear change on a hero the focus covers:
        //   relative improvement toward the survival target  ^ WSurv
        //   * relative improvement toward the speed target   ^ WTime
        // 1000 = nothing changes; higher = better.
        private static double StageFocusScore(CreatureType hero, BattleParameter p)
        {
            StageFocusCtx f = _focus;
            double D, W;
            // Invalid parameters or a failed evaluation score 1e-6, far below the neutral 1000.
            // Example: D0 2 → D 1.6 gives ds 1.25; W0 10 → W 8 gives 1.25; with WSurv 1 and WTime
            // 0.35 the score is about 1000 × 1.25 × 1.081 ≈ 1351.
            if (p.Damage <= 0 || p.Hp <= 0 || !StageFocusEval(f, hero, p, true, out D, out W)) return 1e-6;
            double ds = f.D0 > 1e-12 && D > 1e-12 ? f.D0 / D : 1.0; // >1 = less danger, neutral when unknown
            return 1000.0 * Math.Pow(ds, f.WSurv) * Math.Pow(f.W0 / W, f.WTime);
        }

        // Objective for one class: the stage-focus score for covered heroes, otherwise
        // the normal power score, scaled down while a focus is active.
        private static double GearObjective(CreatureType hero, HeroStatusProperty heroProp, PropertyStorage storage)
        {
            if (StageFocusCovers(hero))
            {
                // The raw model score, without the class modifiers.
                bool old = _suppressClassModifiers;
                // The previous flag value is restored in finally, so an exception from Calculate
                // cannot leave class modifiers suppressed.
                _suppressClassModifiers = true;
                BattleParameter bp;
                try { bp = _powerCalc.Calculate(heroProp, storage, _powerFormula, null); }
                finally { _suppressClassModifiers = old; }
                return StageFocusScore(hero, bp);
            }
            double s = HeroPowerScore(_powerCalc.Calculate(heroProp, storage, _powerFormula, null));
            // While a focus is active, scores for heroes outside it are multiplied by 0.001.
            if (_focus != null && GearStageFocus) s *= 0.001;
            return s;
        }

        // ==========================================
        // --- 1e. CAN MY CHARACTERS CLEAR THIS STAGE? ---
        // ==========================================
        // Real outcomes from the game's hunting log: widest enemy party cleared
        // and narrowest enemy party lost.
        public static string ReadinessColor(int grade)
        {
            // Grade 0 is green, 1 amber, 2 red, and anything else grey.
            switch (grade)
            {
                case 0: return "#66FF66";
                case 1: return "#FFCC44";
                case 2: return "#FF6666";
                default: return "#AAAAAA";
            }
        }

        private static RealCapacity EstimateCapacity(CommonData cd, Player player, List<HeroModel> heroes)
        {
            // Proven is the highest danger among logged wins, together with the name of that
            // stage; the loop also counts wins and losses.
            LoadRealOutcomes();
            RealCapacity rc = new RealCapacity();
            foreach (RealOutcome oc in _realOutcomes)
            {
                if (oc.Win) rc.Wins++; else rc.Losses++;
                if (oc.Win && oc.Danger > rc.Proven) { rc.Proven = oc.Danger; rc.ProvenName = AdviceName(LeagueStage.GetStageFromContentsId(oc.ContentsId), LeagueStage.GetDifficultyFromContentsId(oc.ContentsId)); }
            }
            // Clean clears are proof the party can at least handle that enemy;
            // bring the floor up to them too.
            foreach (KeyValuePair<int, CleanClear> kv in _cleanClears)
            {
                // Each clean clear is re-modelled with the current party, so its danger reflects
                // today's stats rather than the stats at clear time.
                StageAdvice a = ModelStage(cd, player, heroes, LeagueStage.GetStageFromContentsId(kv.Key), LeagueStage.GetDifficultyFromContentsId(kv.Key));
                if (a != null && a.Danger > rc.Proven) { rc.Proven = a.Danger; rc.ProvenName = a.Name; }
            }

            // Danger a clean kill implies there is, scaled by how much of the stage was actually cleared.
            List<double> impliedWins = new List<double>();
            foreach (RealOutcome oc in _realOutcomes)
                if (oc.Win && oc.Danger >= rc.Proven * 0.5)
                    impliedWins.Add(oc.Danger / Math.Max(MinDropForExtrapolation, oc.Drop));
            rc.Capacity = rc.Proven;
            if (impliedWins.Count > 0)
            {
                impliedWins.Sort();
                // Index Count / 2 takes the upper of the two middle values for even counts.
                // Example: four sorted values give index 2. Capacity never falls below Proven.
                rc.Capacity = Math.Max(rc.Proven, impliedWins[impliedWins.Count / 2]); // upper-middle, robust
                rc.Measured = true;
            }

            // A loss sets a limit only if no later entry is a win at equal or higher danger, so
            // the order of _realOutcomes matters. The smallest such loss danger wins.
            for (int killIdx = 0; killIdx < _realOutcomes.Count; killIdx++)
            {
                RealOutcome lo = _realOutcomes[killIdx];                 // a loss not beaten by a later win sets the limit
                if (lo.Win) continue;
                int winsAfter = 0;
                for (int j = killIdx + 1; j < _realOutcomes.Count; j++)
                    if (_realOutcomes[j].Win && _realOutcomes[j].Danger >= lo.Danger) { winsAfter++; }
                if (winsAfter == 0)
                    if (rc.LossLimit <= 0 || lo.Danger < rc.LossLimit) { rc.LossLimit = lo.Danger; rc.LossName = AdviceName(LeagueStage.GetStageFromContentsId(lo.ContentsId), LeagueStage.GetDifficultyFromContentsId(lo.ContentsId)); }
            }
            if (rc.LossLimit > 0)
            {
                // Capacity is capped by the loss limit but never below Proven. Example: Proven
                // 100, Capacity 200 and limit 150 give 150; a limit of 80 gives 100.
                rc.Capacity = Math.Max(rc.Proven, Math.Min(rc.Capacity, rc.LossLimit));
            }
            return rc;
        }

        private static int ReadinessGrade(StageAdvice a, RealCapacity cap, out double survRatio)
        {
            // Without a capacity the ratio is infinite, but the earlier checks can still grade the
            // stage.
            survRatio = cap.Capacity > 0 ? a.Danger / cap.Capacity : Double.PositiveInfinity;
            // Checks run in order: a proven-safe stage, then an unbeaten-loss limit, then a rough
            // rule allowing up to 4× proven when nothing was measured, then the ratio thresholds.
            if (a.Danger <= cap.Proven * 1.0001) return 0; // a stage already cleared for real
            if (cap.LossLimit > 0 && a.Danger >= cap.LossLimit) return 2;
            if (!cap.Measured)
                return a.Danger <= cap.Proven * 4 ? 1 : 2;
            if (survRatio <= ReadySurvivalRatio) return 0; // GO NOW
            if (survRatio <= RiskySurvivalRatio) return 1; // FARM HERE
            return 2;                                       // NEEDS GEAR
        }

        // Map a difficulty-scaled global progress index back to (stage, difficulty).
        private static void ProgressToStage(int index, out int stage, out int diff)
        {
            // Every 40 indices form one difficulty. Example: index 40 maps to stage 40 on
            // difficulty 1, and index 41 to stage 1 on difficulty 2.
            diff = (index - 1) / 40 + 1; stage = (index - 1) % 40 + 1;
        }
    }
}
