/*
 * Draws the bodies of the Farming, Orbs, Skills, Stage Advice and Class Stats tabs, plus the
 * material-rule and auto-craft forge sections, as thin views over ModSettings fields and actions.
 * Each control reads a ModSettings field; a click or changed value writes it back and saves
 * preferences, either directly or through the shared Toggle, IntSlider, DoubleSlider, FloatSlider
 * and GoldReserveRow helpers. Buttons call ModSettings actions such as refreshes, purchases,
 * crafts or stat syncs from inside OnGUI. Sections that need live game data read the Player and
 * DataGame singletons and skip their lists or show a waiting label while the player is null.
 */
using System;
using System.Collections.Generic;
using GameStruct;
using TordeTec;
using UnityEngine;

namespace BrateBex
{
    /// <summary>The tabs and sections the frame draws that had no body yet.</summary>
    public partial class ModMenu : MonoBehaviour
    {
        /// <summary>
        /// Each index equals the numeric value of a ModSettings.FarmingMode, which both the
        /// running-bot label and the view buttons rely on when they cast between them; index 0
        /// "Off" labels the no-bot state and is never offered as a view.
        /// </summary>
        private static readonly string[] FarmingModeNames = { "Off", "Costumes", "Pets", "Gear Target", "Materials", "Gear Level", "Act Boss Rotation" };
        /// <summary>
        /// Which bot's setup is shown; this is independent of the bot that is actually running, so
        /// the player can inspect one bot while another runs.
        /// </summary>
        private ModSettings.FarmingMode _farmView = ModSettings.FarmingMode.Costume;
        /// <summary>
        /// Hero class number 1 to 5 whose skill plan the Skills tab shows; it also indexes
        /// AutoSkillClassEnabled.
        /// </summary>
        private int _skillClass = 1;
        private bool _rulesOpen;

        /// <summary>
        /// Saves only when the click actually flipped the value, so an untouched button never
        /// writes preferences.
        /// </summary>
        private static void Toggle(ref bool field, string onLabel, string offLabel)
        {
            bool v = ToggleButton(field, L(onLabel), L(offLabel));
            if (v != field) { field = v; ModSettings.SavePreferences(); }
        }

        private static void StatusLine(string label, string text)
        {
            // Null or empty status texts draw nothing, so unset states take no line.
            if (!string.IsNullOrEmpty(text)) GUILayout.Label(L(label) + L(text));
        }

        // ---- Farming: bot selection, its setup, act boss sweep, goal farm ----
        private void DrawFarmingTab(Color oldBg)
        {
            GUILayout.Label(L("-- STAGE AUTOMATION --"), _headerStyle);
            GUILayout.BeginVertical(GUI.skin.box);
            // Reads the running mode's name by casting it to an index into FarmingModeNames, so
            // the two must stay in the same order.
            GUILayout.Label(L(string.Format(L("Running bot: <b>{0}</b>"), L(FarmingModeNames[(int)ModSettings.CurrentFarmingMode]))));
            StatusLine("Status: ", ModSettings.FarmingStatusText);
            StatusLine("", ModSettings.FarmingTargetText);
            StatusLine("", ModSettings.FarmingProgressText);
            StatusLine("", ModSettings.FarmingOddsText);
            GUILayout.EndVertical();

            GUILayout.BeginHorizontal();
            // Starts at 1 so "Off" never becomes a view; the view is therefore never None.
            for (int i = 1; i < FarmingModeNames.Length; i++)
                if (PickButton((int)_farmView == i, FarmingModeNames[i], GUILayout.Height(22f))) _farmView = (ModSettings.FarmingMode)i;
            GUILayout.EndHorizontal();
            // The button shows RUNNING only when the viewed bot is the one running: with Pets
            // running and Costumes viewed it shows STOPPED, and a click sets the mode to Costumes;
            // stopping sets the mode to None.
            bool running = ModSettings.CurrentFarmingMode == _farmView;
            bool on = ToggleButton(running, string.Format(L("{0} bot: RUNNING (click to stop)"), L(FarmingModeNames[(int)_farmView])), string.Format(L("{0} bot: STOPPED (click to start)"), L(FarmingModeNames[(int)_farmView])));
            if (on != running) ModSettings.SetFarmingMode(on ? _farmView : ModSettings.FarmingMode.None);

            switch (_farmView)
            {
                case ModSettings.FarmingMode.Costume: DrawCostumeFarmingTab(oldBg); break;
                case ModSettings.FarmingMode.Pet: DrawPetFarmingTab(oldBg); break;
                case ModSettings.FarmingMode.GearTarget: DrawGearTargetFarmingTab(oldBg); break;
                case ModSettings.FarmingMode.Material: DrawMaterialFarmSetup(); break;
                case ModSettings.FarmingMode.GearLevel: DrawGearLevelFarmSetup(); break;
                // Covers the Act Boss Rotation view, the only value left once None can no longer
                // be viewed.
                default: DrawActBossSetup(); break;
            }

            GUILayout.Space(6f);
            GUILayout.Label(L("<b>Goal Farm</b> (moves to the best stage your party survives)"), _subHeaderStyle);
            GUILayout.BeginHorizontal();
            foreach (ModSettings.GoalFarmMode m in Enum.GetValues(typeof(ModSettings.GoalFarmMode)))
                if (PickButton(ModSettings.GoalFarm == m, m.ToString(), GUILayout.Height(22f)) && ModSettings.GoalFarm != m) ModSettings.SetGoalFarm(m);
            GUILayout.EndHorizontal();
            StatusLine("Status: ", ModSettings.GoalFarmStatus);
        }

        private void DrawMaterialFarmSetup()
        {
            Player player = SingletonObject<Player>.Instance;
            DataGame dg = SingletonObject<DataGame>.Instance;
            GUILayout.BeginVertical(GUI.skin.box);
            GUILayout.BeginHorizontal();
            for (int i = 0; i < ModSettings.MaterialTypes.Length; i++)
            {
                ItemType t = ModSettings.MaterialTypes[i];
                // Switching material type also resets the chosen id to 0, the auto choice of the
                // least-owned material, so an id picked for another type is not carried over.
                if (PickButton(ModSettings.MaterialFarmType == t, ModSettings.MaterialRowNames[i], GUILayout.Height(22f)) && ModSettings.MaterialFarmType != t)
                { ModSettings.MaterialFarmType = t; ModSettings.MaterialFarmId = 0; ModSettings.SavePreferences(); }
            }
            GUILayout.EndHorizontal();
            if (PickButton(ModSettings.MaterialFarmId == 0, "Auto (least owned)", GUILayout.Height(20f)) && ModSettings.MaterialFarmId != 0)
            { ModSettings.MaterialFarmId = 0; ModSettings.SavePreferences(); }
            // The material list is drawn only once the player and the game's common data exist;
            // before that only the type row, the auto button and the slider show.
            if (player != null && dg != null && dg.CommonData != null)
                foreach (int id in ModSettings.GetFarmableMaterialIds(dg.CommonData, player, ModSettings.MaterialFarmType))
                {
                    // Each button shows the material's resolved name and the owned count, grouped
                    // with separators.
                    string label = string.Format("{0} ({1:N0})", ModSettings.ResolveMaterialName(dg, ModSettings.MaterialFarmType, id), ModSettings.GetOwnedMaterialCount(player, ModSettings.MaterialFarmType, id));
                    if (PickButton(ModSettings.MaterialFarmId == id, label, GUILayout.Height(20f))) { ModSettings.MaterialFarmId = id; ModSettings.SavePreferences(); }
                }
            IntSlider(L("Stop at owned count: <b>{0}</b> (0 = never)"), ref ModSettings.MaterialFarmTargetCount, 0, 999);
            GUILayout.EndVertical();
        }

        private void DrawGearLevelFarmSetup()
        {
            GUILayout.BeginVertical(GUI.skin.box);
            List<int> levels = ModSettings.GetFarmableGearLevels();
            // The level slider runs from 1 to the last entry of the farmable level list, or to 100
            // when that list is null or empty.
            IntSlider(L("Item level: <b>{0}</b>"), ref ModSettings.GearLevelFarmTarget, 1, levels != null && levels.Count > 0 ? levels[levels.Count - 1] : 100);
            IntSlider(L("Grade tier: <b>{0}</b> (0 = any)"), ref ModSettings.GearLevelFarmGradeTier, 0, 8);
            IntSlider(L("Stop at owned count: <b>{0}</b> (0 = never)"), ref ModSettings.GearLevelFarmStopAtCount, 0, 99);
            GUILayout.BeginHorizontal();
            for (int i = 0; i < _gearSlotFilterNames.Length; i++)
            {
                // The "All" button at index 0 stores an empty slot string; other buttons store the
                // slot name itself.
                string val = i == 0 ? "" : _gearSlotFilterNames[i];
                if (PickButton(ModSettings.GearLevelFarmSlot == val, _gearSlotFilterNames[i], GUILayout.Height(20f))) { ModSettings.GearLevelFarmSlot = val; ModSettings.SavePreferences(); }
            }
            GUILayout.EndHorizontal();
            Toggle(ref ModSettings.GearLevelFarmBossChests, "Farm boss chests too: ON", "Farm boss chests too: OFF");
            GUILayout.EndVertical();
        }

        private void DrawActBossSetup()
        {
            GUILayout.BeginVertical(GUI.skin.box);
            Toggle(ref ModSettings.AutoActBossSweep, "Timed act boss sweep (every 2s): ENABLED", "Timed act boss sweep: DISABLED");
            Toggle(ref ModSettings.ActBossRotationUseSweep, "Rotation sweeps cleared bosses: ON", "Rotation sweeps cleared bosses: OFF");
            Toggle(ref ModSettings.AutoCloseSweepPopup, "Close the sweep reward popup: ON", "Close the sweep reward popup: OFF");
            GUILayout.BeginHorizontal();
            GUILayout.Label(L("Difficulties:"), GUILayout.Width(90f));
            // Difficulties 1 to 5 map to ActBossSweepDiffs indexes 0 to 4; each click flips that
            // difficulty's flag and saves.
            for (int d = 1; d <= 5; d++)
                if (PickButton(ModSettings.ActBossSweepDiffs[d - 1], ModSettings.ResolveDifficultyName(d), GUILayout.Height(20f)))
                { ModSettings.ActBossSweepDiffs[d - 1] = !ModSettings.ActBossSweepDiffs[d - 1]; ModSettings.SavePreferences(); }
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            GUILayout.Label(L("Act:"), GUILayout.Width(90f));
            // Act 0 is labelled "All"; 1 to 4 pick a single act.
            for (int a = 0; a <= 4; a++)
                if (PickButton(ModSettings.ActBossSweepAct == a, a == 0 ? "All" : "Act " + a, GUILayout.Height(20f))) { ModSettings.ActBossSweepAct = a; ModSettings.SavePreferences(); }
            GUILayout.EndHorizontal();
            IntSlider(L("Keep entry stones: <b>{0}</b>"), ref ModSettings.ActBossSweepKeepStones, 0, 50);
            StatusLine("Sweep: ", ModSettings.ActBossSweepStatus);
            StatusLine("Last: ", ModSettings.ActBossSweepLast);
            GUILayout.EndVertical();
        }

        // ---- Orbs ----
        private void DrawOrbsTab()
        {
            GUILayout.Label(L("-- ORB (RUNE) AUTO-BUY --"), _headerStyle);
            GUILayout.BeginHorizontal();
            Toggle(ref ModSettings.AutoBuyOrbsEnabled, "Auto-Buy Orbs: ENABLED", "Auto-Buy Orbs: DISABLED");
            if (GUILayout.Button(L("Buy 1 Orb Now"), GUILayout.Width(120f), GUILayout.Height(24f))) ModSettings.PerformAutoBuyOrbs(1);
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            GUILayout.Label(L("Priority:"), GUILayout.Width(60f));
            foreach (ModSettings.OrbBranchPriority p in Enum.GetValues(typeof(ModSettings.OrbBranchPriority)))
                if (PickButton(ModSettings.OrbPriority == p, p.ToString(), GUILayout.Height(20f))) { ModSettings.OrbPriority = p; ModSettings.SavePreferences(); }
            GUILayout.EndHorizontal();
            Toggle(ref ModSettings.OrbChestDropFocus, "Chest branch: drop-rate nodes first: ON", "Chest branch: drop-rate nodes first: OFF");
            Toggle(ref ModSettings.OrbClassUnlockFocus, "Class unlock path first: ON", "Class unlock path first: OFF");
            GoldReserveRow(L("Keep at least (gold)"), ref ModSettings.OrbGoldReserve);
            StatusLine("Status: ", ModSettings.LastOrbBuyStatus);
            StatusLine("Class unlock: ", ModSettings.OrbClassUnlockStatus);
            GUILayout.Label(L(string.Format(L("Session: {0} orbs, {1:N0} gold spent."), ModSettings.TotalOrbsPurchased, ModSettings.TotalGoldSpentOnOrbs)));
            // Holds the list's lock while enumerating it, so code that takes the same lock cannot
            // change it mid-walk.
            lock (ModSettings.RecentOrbsBought)
                foreach (string line in ModSettings.RecentOrbsBought) GUILayout.Label(L("  " + line));

            int total, unlocked, maxed; Dictionary<string, int[]> clusters;
            // Fills the totals through out parameters; the cluster map it also returns is not
            // drawn here.
            ModSettings.GetOrbCircuitSummary(out total, out unlocked, out maxed, out clusters);
            GUILayout.Label(L(string.Format(L("Circuit: {0}/{1} nodes unlocked, {2} maxed."), unlocked, total, maxed)));
            ModSettings.ChestDropSummary s = ModSettings.GetChestDropSummary();
            GUILayout.Label(L(string.Format(L("Chest drop bonus: normal +{0:0.##}% (max +{1:0.##}%), stage boss +{2:0.##}% (max +{3:0.##}%) | {4}/{5} levels, {6:N0} gold to max."),
                s.NormalPercent, s.NormalPercentMax, s.StageBossPercent, s.StageBossPercentMax, s.DropNodesOwnedLevels, s.DropNodesTotalLevels, s.GoldToMaxDropRate)));
            // Shows count over capacity for three chest kinds, BoxCount and BoxCapacity indexes 0
            // to 2.
            GUILayout.Label(L(string.Format(L("Chests: {0}/{1} | {2}/{3} | {4}/{5}"), s.BoxCount[0], s.BoxCapacity[0], s.BoxCount[1], s.BoxCapacity[1], s.BoxCount[2], s.BoxCapacity[2])));
        }

        // ---- Skills ----
        private void DrawSkillsTab()
        {
            GUILayout.Label(L("-- SKILL BUILDS --"), _headerStyle);
            Toggle(ref ModSettings.AutoSkillPointsEnabled, "Auto-Spend Skill Points: ENABLED", "Auto-Spend Skill Points: DISABLED");
            GUILayout.BeginHorizontal();
            Toggle(ref ModSettings.AutoSkillIncludeActives, "Actives: ON", "Actives: OFF");
            Toggle(ref ModSettings.AutoSkillEquipActives, "Equip actives: ON", "Equip actives: OFF");
            Toggle(ref ModSettings.AutoSkillAutoReset, "Auto respec: ON", "Auto respec: OFF");
            GUILayout.EndHorizontal();
            DoubleSlider(L("Respec when better by <b>{0:0}%</b>"), ref ModSettings.AutoSkillRespecMinGainPercent, 0f, 50f, 1.0);
            StatusLine("Status: ", ModSettings.LastSkillPointStatus);
            GUILayout.Label(L(string.Format(L("Session: {0} points spent, {1} resets."), ModSettings.TotalSkillPointsSpent, ModSettings.TotalSkillResets)));

            GUILayout.BeginHorizontal();
            // One button per class 1 to 5; picking one changes only the class shown below, not any
            // setting.
            for (int c = 1; c <= 5; c++)
                if (PickButton(_skillClass == c, ModSettings.ClassLabel(((CreatureType)c).ToString()), GUILayout.Height(22f))) _skillClass = c;
            GUILayout.EndHorizontal();
            // Flips and saves the per-class automation flag for the class currently shown.
            if (PickButton(ModSettings.AutoSkillClassEnabled[_skillClass], ModSettings.AutoSkillClassEnabled[_skillClass] ? "This class: AUTO" : "This class: MANUAL", GUILayout.Height(22f)))
            { ModSettings.AutoSkillClassEnabled[_skillClass] = !ModSettings.AutoSkillClassEnabled[_skillClass]; ModSettings.SavePreferences(); }

            Player player = SingletonObject<Player>.Instance;
            // Returns before building the plan, since BuildSkillPlan needs a live player.
            if (player == null) { GUILayout.Label(L("Waiting for game data...")); return; }
            CreatureType type = (CreatureType)_skillClass;
            List<ModSettings.SkillPlanEntry> plan = ModSettings.BuildSkillPlan(player, type);
            StatusLine("", ModSettings.DescribeSkillPlan(player, type));
            foreach (ModSettings.SkillPlanEntry e in plan)
            {
                // Rows ModSettings marks as plan targets get a green caret; other rows are
                // indented by two spaces so names line up.
                string mark = ModSettings.IsSkillPlanTarget(e) ? "<color=#66FF66>^</color> " : "  ";
                GUILayout.Label(L(string.Format("{0}{1} <b>{2}</b> Lv {3} -> {4} / {5}{6}{7}", mark, e.IsActive ? "[Active]" : "[Passive]", e.Name, e.Level, e.TargetLevel, e.MaxLevel,
                    e.Unlocked ? "" : string.Format(L(" (unlocks at Lv {0})"), e.UnlockLevel), e.Equipped ? L(" [equipped]") : "")));
            }
        }

        // ---- Stage advice, next stage check, class stat gaps ----
        private void DrawStageAdviceTab()
        {
            GUILayout.Label(L("-- STAGE ADVISOR --"), _headerStyle);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(L("Refresh Stage List"), GUILayout.Height(24f))) ModSettings.RefreshStageAdvisor();
            Toggle(ref ModSettings.StageAdvisorAutoFarm, "Auto-stay on best stage: ON", "Auto-stay on best stage: OFF");
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            string[] sorts = { "Gold/min", "EXP/min", "Kills/min" };
            for (int i = 0; i < sorts.Length; i++)
                if (PickButton(ModSettings.StageAdvisorSort == i, sorts[i], GUILayout.Height(20f))) { ModSettings.StageAdvisorSort = i; ModSettings.ResortStageAdvice(); ModSettings.SavePreferences(); }
            string[] dangers = { "Safe only", "Allow edge", "Allow all" };
            for (int i = 0; i < dangers.Length; i++)
                if (PickButton(ModSettings.StageAdvisorMaxDanger == i, dangers[i], GUILayout.Height(20f))) { ModSettings.StageAdvisorMaxDanger = i; ModSettings.ResortStageAdvice(); ModSettings.SavePreferences(); }
            GUILayout.EndHorizontal();
            StatusLine("Status: ", ModSettings.StageAdvisorStatus);
            StatusLine("", ModSettings.StageAdvisorCalibration);
            GUILayout.Label(L(string.Format(L("Clean clears: {0} | real wins: {1}, wipes: {2}"), ModSettings.StageAdvisorCleanCount, ModSettings.RealWinCount, ModSettings.RealLossCount)));
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(L("Forget clean clears"), GUILayout.Height(20f))) ModSettings.ClearCleanClears();
            if (GUILayout.Button(L("Forget wins/wipes"), GUILayout.Height(20f))) ModSettings.ClearRealOutcomes();
            GUILayout.EndHorizontal();
            // Shows at most the first 15 stages of the advice list.
            for (int i = 0; i < ModSettings.StageAdviceList.Count && i < 15; i++)
            {
                ModSettings.StageAdvice a = ModSettings.StageAdviceList[i];
                GUILayout.BeginHorizontal();
                // Red when the danger filter does not allow the stage, yellow when its danger
                // ratio is above 1 (with a 0.0001 margin for rounding), otherwise green.
                string color = !ModSettings.AdviceAllowed(a) ? "#FF6666" : (a.DangerRatio > 1.0001 ? "#FFCC44" : "#66FF66");
                GUILayout.Label(L(string.Format("<color={0}><b>{1}</b></color> ~{2:0}s | {3:N0} gold/min | {4:N0} EXP/min | {5:0.0} kills/min | danger {6:0.00}x",
                    color, a.Name, a.PredictedSeconds, a.GoldPerMin, a.ExpPerMin, a.Kpm, a.DangerRatio)));
                if (GUILayout.Button(L("Go"), GUILayout.Width(40f))) ModSettings.GoToAdvice(a);
                // The row's index is stored before ComputePowerGap runs, so the gap is computed
                // for this row's stage.
                if (GUILayout.Button(L("Gap"), GUILayout.Width(40f))) { ModSettings.PowerGapIndex = i; ModSettings.ComputePowerGap(); }
                GUILayout.EndHorizontal();
            }
            DoubleSlider(L("Goal clear time: <b>{0:0}s</b>"), ref ModSettings.PowerGapGoalSeconds, 5f, 300f, 1.0);
            foreach (string line in ModSettings.PowerGapLines) GUILayout.Label(L(line));

            GUILayout.Space(6f);
            GUILayout.Label(L("<b>Next Stage Check</b> (real stats, mods off)"), _subHeaderStyle);
            if (GUILayout.Button(L("Check Now"), GUILayout.Height(22f))) ModSettings.RefreshReadiness();
            StatusLine("", ModSettings.ReadinessVerdict);
            foreach (string line in ModSettings.ReadinessLines) GUILayout.Label(L(line));

            GUILayout.Space(6f);
            GUILayout.Label(L("<b>Current Stage</b>"), _subHeaderStyle);
            ModSettings.StageLegitAnalysis an = ModSettings.CurrentStageAnalysis;
            // A fresh analysis is shown for this frame only through the local variable; frames
            // without a click show ModSettings.CurrentStageAnalysis.
            if (GUILayout.Button(L("Analyse Current Stage"), GUILayout.Height(22f))) an = ModSettings.ComputeStageLegitAnalysis(-1, -1, ModSettings.PowerGapGoalSeconds);
            if (an != null)
            {
                GUILayout.Label(L(string.Format(L("<b>{0}</b>: {1} | party power {2:N0} | ~{3:0}s | damage x{4:0.00}, HP x{5:0.00} needed"),
                    an.StageName, an.StatusSummary, an.CleanPartyPower, an.PredictedClearSeconds, an.DamageMultiplierNeeded, an.HpMultiplierNeeded)));
                foreach (ModSettings.StageClassRequirement r in an.ClassRequirements)
                    GUILayout.Label(L(string.Format("  <b>{0}</b>: power {1:N0} -> {2:N0} | {3}", r.ClassName, r.CleanPower, r.TargetPower, r.SpecificStatsText)));
                GUILayout.BeginHorizontal();
                if (GUILayout.Button(L("Apply Recommended Multipliers"), GUILayout.Height(22f))) ModSettings.ApplyRecommendedClassMultipliers();
                if (GUILayout.Button(L("Reset Multipliers"), GUILayout.Height(22f))) ModSettings.ResetClassMultipliersToVanilla();
                GUILayout.EndHorizontal();
            }
            StatusLine("", ModSettings.LastStageLegitActionStatus);
        }

        // ---- Class stats, combat settings, Smart Stats ----
        private void DrawClassStatsTab()
        {
            GUILayout.Label(L("-- CLASS STATS & COMBAT --"), _headerStyle);
            foreach (CreatureType c in ModSettings.EquipHeroClasses)
            {
                // Each sliders pass fields of the class's config by ref, so a moved slider writes
                // straight into that config before saving.
                ModSettings.ClassStatConfig cfg = ModSettings.GetClassConfig((int)c);
                GUILayout.Label(L("<b>" + ModSettings.ClassLabel(c.ToString()) + "</b>"));
                // Multipliers range from 1 to 10 in steps of 0.05, so the stat can only be raised
                // from its base.
                DoubleSlider(L("  Damage x<b>{0:0.00}</b>"), ref cfg.DamageMultiplier, 1f, 10f, 0.05);
                DoubleSlider(L("  HP x<b>{0:0.00}</b>"), ref cfg.HpMultiplier, 1f, 10f, 0.05);
            }
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(L("Apply to living heroes"), GUILayout.Height(22f))) ModSettings.SyncClassStatsToLivingHeroesStatic();
            if (GUILayout.Button(L("Reset all classes"), GUILayout.Height(22f)))
            {
                // Resets every class config, saves once after the loop, then pushes the reset
                // values to the living heroes.
                foreach (CreatureType c in ModSettings.EquipHeroClasses) ModSettings.GetClassConfig((int)c).Reset();
                ModSettings.SavePreferences();
                ModSettings.SyncClassStatsToLivingHeroesStatic();
            }
            GUILayout.EndHorizontal();

            GUILayout.Space(6f);
            Toggle(ref ModSettings.GodMode, "Heroes immune to statuses: ON", "Heroes immune to statuses: OFF");
            Toggle(ref ModSettings.ForceStatusProc, "Forced status procs: ON", "Forced status procs: OFF");
            Toggle(ref ModSettings.FreezeEnemies, "Freeze enemies: ON", "Freeze enemies: OFF");
            // Cooldowns can only be shortened, down to 0.05 of normal; status duration and chill
            // speed sliders start at 0.
            FloatSlider(L("Hero cooldowns x<b>{0:0.00}</b>"), ref ModSettings.CooldownMultiplier, 0.05f, 1f, 0.05);
            FloatSlider(L("Status duration x<b>{0:0.00}</b>"), ref ModSettings.StatusDurationMult, 0f, 5f, 0.05);
            DoubleSlider(L("Damage taken per status: <b>+{0:0}%</b>"), ref ModSettings.StatusDamageBonusPct, 0f, 100f, 1.0);
            FloatSlider(L("Chill speed x<b>{0:0.00}</b>"), ref ModSettings.ChillSpeedMult, 0f, 1f, 0.05);

            GUILayout.Space(6f);
            GUILayout.Label(L("<b>Smart Stats</b> (raises class stats until enemies die in time)"), _subHeaderStyle);
            Toggle(ref ModSettings.SmartStatsEnabled, "Smart Stats: ENABLED", "Smart Stats: DISABLED");
            GUILayout.BeginHorizontal();
            string[] modes = { "Relaxed (25s)", "Normal (12s)", "Fast (6s)" };
            // The selected mode is stored as its index 0 to 2 in the order of these labels.
            for (int i = 0; i < modes.Length; i++)
                if (PickButton(ModSettings.SmartStatsMode == i, modes[i], GUILayout.Height(20f))) { ModSettings.SmartStatsMode = i; ModSettings.SavePreferences(); }
            GUILayout.EndHorizontal();
            DoubleSlider(L("Max boost x<b>{0:0}</b>"), ref ModSettings.SmartStatsMaxBoost, 1f, 100f, 1.0);
            Toggle(ref ModSettings.SmartStatsAllParams, "All parameters: ON", "All parameters: OFF (damage and HP only)");
            StatusLine("Status: ", ModSettings.SmartStatsStatus);
            foreach (KeyValuePair<CreatureType, ModSettings.SmartClassState> kv in ModSettings.SmartClassStates)
                if (!string.IsNullOrEmpty(kv.Value.Plan)) GUILayout.Label(L("  " + ModSettings.ClassLabel(kv.Key.ToString()) + ": " + kv.Value.Plan));
        }

        // ---- Forge sections ----
        /// <summary>Per-material rules that override the combine/sell grade matrices.</summary>
        private void DrawMaterialRulesSection()
        {
            // Collapsed by default; the stack list is only fetched while the section is open.
            _rulesOpen = DrawSectionHeader(L("Material rules (keep / never sell / never combine / always sell)"), _rulesOpen);
            if (!_rulesOpen) return;
            Player player = SingletonObject<Player>.Instance;
            if (player == null) { GUILayout.Label(L("Waiting for game data...")); return; }
            GUILayout.BeginVertical(GUI.skin.box);
            List<ModSettings.MaterialStackInfo> stacks = ModSettings.GetMaterialStacks(player, false);
            if (stacks.Count == 0) GUILayout.Label(L("<i>No materials owned.</i>"));
            Color prev = GUI.backgroundColor;
            foreach (ModSettings.MaterialStackInfo st in stacks)
            {
                MaterialRule rule = ModSettings.GetMaterialRule(st.Type, st.Id);
                GUILayout.BeginHorizontal();
                // The grade label is given the stack's combine grade index plus one.
                GUILayout.Label(L(string.Format("{0} {1} x{2:N0}", ModSettings.ColoredGradeLabel(st.CombineGradeIndex + 1), st.Name, st.Count)), GUILayout.Width(300f));
                foreach (MaterialRule r in Enum.GetValues(typeof(MaterialRule)))
                {
                    // The active rule's button is tinted by MaterialRuleColor and the others dark
                    // grey; the row restores the saved colour after its buttons.
                    GUI.backgroundColor = rule == r ? MaterialRuleColor(r) : new Color(0.25f, 0.25f, 0.25f);
                    // Sets a rule only when a different one is clicked, so clicking the active
                    // rule does nothing.
                    if (GUILayout.Button(L(r.ToString()), GUILayout.Height(20f)) && rule != r) ModSettings.SetMaterialRule(st.Type, st.Id, r);
                }
                GUI.backgroundColor = prev;
                GUILayout.EndHorizontal();
            }
            GUILayout.EndVertical();
        }

        /// <summary>Pipeline step 2: crafting gear from ore and special materials.</summary>
        private void DrawAutoCraftSection()
        {
            GUILayout.BeginVertical(GUI.skin.box);
            GUILayout.Label(L("<b>5. Auto-Craft Gear</b>"), _subHeaderStyle);
            GUILayout.BeginHorizontal();
            Toggle(ref ModSettings.AutoCraftEnabled, "Auto-Craft: ENABLED", "Auto-Craft: DISABLED");
            // Runs one craft step at once, whether or not auto-craft is enabled.
            if (GUILayout.Button(L("Craft 1 Now"), GUILayout.Width(110f), GUILayout.Height(24f))) ModSettings.PerformAutoCraftStep();
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            // The selected category is stored as its index into ModSettings.CraftCategories.
            for (int i = 0; i < ModSettings.CraftCategories.Length; i++)
                if (PickButton(ModSettings.AutoCraftCategory == i, ModSettings.CraftCategories[i], GUILayout.Height(20f))) { ModSettings.AutoCraftCategory = i; ModSettings.SavePreferences(); }
            GUILayout.EndHorizontal();
            GoldReserveRow(L("Keep at least (gold)"), ref ModSettings.AutoCraftGoldReserve);
            // Shows the running count of crafted gear with the latest status text.
            GUILayout.Label(L(string.Format(L("Crafted: <b>{0}</b> | Status: {1}"), ModSettings.TotalGearsCrafted, ModSettings.LastCraftStatus)));
            GUILayout.EndVertical();
        }
    }
}
