/*
 * Draws the forge tab of the mod menu with Unity's immediate-mode GUI, rebuilding every control
 * from the static ModSettings state on each GUI pass. Each section is a boxed vertical group.
 * Toggle buttons flip a ModSettings flag and persist it with SavePreferences, action buttons call
 * a ModSettings Perform method for one immediate run, and sliders or a text field write a setting
 * back only when the value really changed. Status lines and session counters are read back from
 * ModSettings, so whatever an automation run writes there appears on the next repaint.
 * GUI.backgroundColor is global state, so it is saved once at the start and restored after every
 * tinted button group.
 */
using System;
using UnityEngine;
using DG.Tweening;
using TMPro;
using UnityEngine.UI;
using FreeNet;

namespace BrateBex
{
    public partial class ModMenu : MonoBehaviour
    {
        /// <summary>
        /// IMGUI calls this for both layout and repaint events, so every BeginVertical and
        /// BeginHorizontal below is closed by its matching End call inside the same branch that
        /// opened it; an unbalanced pair would break the layout of the whole tab.
        /// </summary>
        private void DrawForgeTab()
        {
            GUILayout.Label(L("-- FORGE AUTOMATION & SMART GEAR ENGINE --"), _headerStyle);
            // Captured once before any tint is set. Every restore below goes back to this color,
            // so plain labels and the controls drawn after this tab do not inherit the last
            // button's tint.
            Color backup = GUI.backgroundColor;

            // Section 1 box: the auto-equip toggle, the immediate run and verify buttons, the
            // swap-threshold slider, the locked-item and stage-focus toggles, then read-only
            // status lines from the last equip run.
            GUILayout.BeginVertical(GUI.skin.box);
            GUILayout.Label(L("<b>1. Smart Auto-Equip Best Items</b>"), _subHeaderStyle);
            GUILayout.Label(L("Scores every candidate item by measuring the hero's real strength with that item worn, counting the stats the in-game power number leaves out (additional damage, skill damage, element damage, damage reduction, dodge, block, life steal). <color=#66FF66>An item is only swapped in when the hero actually gets stronger, checked again at the moment of the swap, so stronger gear can never be replaced by weaker gear.</color>"));

            GUILayout.BeginHorizontal();
            // Green when the flag is on, gray when off. The same pair of colors marks most feature
            // toggles in this tab.
            GUI.backgroundColor = ModSettings.AutoEquipBestItems ? new Color(0.2f, 0.85f, 0.3f) : new Color(0.5f, 0.5f, 0.5f);
            // GUILayout.Button returns true only for the click event, so the flag flips once per
            // click and is saved immediately in the same branch.
            if (GUILayout.Button(L(ModSettings.AutoEquipBestItems ? L("Auto-Equip on Drop/Timer: ENABLED") : L("Auto-Equip on Drop/Timer: DISABLED")), GUILayout.Height(24)))
            {
                ModSettings.AutoEquipBestItems = !ModSettings.AutoEquipBestItems;
                ModSettings.SavePreferences();
            }
            // Action buttons get a fixed blue tint that does not depend on any flag, which sets
            // them apart from the on/off toggles.
            GUI.backgroundColor = new Color(0.2f, 0.7f, 1.0f);
            if (GUILayout.Button(L("Equip Best Items Now (All Heroes)"), GUILayout.Height(24)))
            {
                // The button calls this whether or not the toggle above is on. The outcome comes
                // back through LastEquipStatus and the pass and pending counters drawn further
                // down.
                ModSettings.PerformAutoEquipBestItems();
            }
            GUI.backgroundColor = new Color(0.85f, 0.7f, 0.2f);
            if (GUILayout.Button(L("Verify Optimal"), GUILayout.Height(24), GUILayout.Width(120f)))
            {
                // Any return value is discarded here. Whatever the check reports has to be read
                // from ModSettings fields.
                ModSettings.VerifyAutoEquipOptimal();
            }
            // Restores the tint before the slider row, so the slider is not drawn in the last
            // button's gold color.
            GUI.backgroundColor = backup;
            GUILayout.EndHorizontal();

            // Hysteresis slider: minimum gain in percent a new item needs before it is swapped in.
            GUILayout.BeginHorizontal();
            GUILayout.Label(L(string.Format(L("Min gain to swap: {0:F2}%"), ModSettings.AutoEquipMinGainPercent)), GUILayout.Width(170f));
            // The setting is a double, but IMGUI sliders work in float. The value is cast down for
            // the slider and compared back with a 0.001 tolerance, so the float round trip alone
            // does not count as a change and trigger a save on every GUI pass. Range is 0 to 5
            // percent.
            double minGainSlider = GUILayout.HorizontalSlider((float)ModSettings.AutoEquipMinGainPercent, 0f, 5f);
            if (Math.Abs(minGainSlider - ModSettings.AutoEquipMinGainPercent) > 0.001)
            {
                // Stored rounded to two decimals to match the F2 label. A drag to 1.2371 is saved
                // as 1.24, and the next pass compares against that rounded value.
                ModSettings.AutoEquipMinGainPercent = Math.Round(minGainSlider, 2);
                ModSettings.SavePreferences();
            }
            GUILayout.EndHorizontal();
            GUILayout.Label(L("<color=#AAAAAA>Hysteresis. Two near-identical items will not trade places every pass.</color>"));

            GUILayout.BeginHorizontal();
            // Same green/gray toggle pattern. This row sets a fixed width so the explanatory label
            // can sit beside the button.
            GUI.backgroundColor = ModSettings.AutoEquipUseLocked ? new Color(0.2f, 0.85f, 0.3f) : new Color(0.5f, 0.5f, 0.5f);
            if (GUILayout.Button(L(ModSettings.AutoEquipUseLocked ? L("Use locked items: ON") : L("Use locked items: OFF")), GUILayout.Height(22), GUILayout.Width(170f)))
            {
                ModSettings.AutoEquipUseLocked = !ModSettings.AutoEquipUseLocked;
                ModSettings.SavePreferences();
            }
            GUI.backgroundColor = backup;
            GUILayout.Label(L("<color=#AAAAAA>Lock only protects from sell/combine; equipping a locked item is safe.</color>"));
            GUILayout.EndHorizontal();

            // Plain informational label with no control tied to it.
            GUILayout.Label(L("<color=#AAAAAA>Empty slots are always filled with the best usable item, even when its stats (move speed, cooldown, gold, exp...) do not change combat power.</color>"));

            GUILayout.BeginHorizontal();
            // Stage-focus toggle, drawn with the same pattern and saved on click.
            GUI.backgroundColor = ModSettings.GearStageFocus ? new Color(0.2f, 0.85f, 0.3f) : new Color(0.5f, 0.5f, 0.5f);
            if (GUILayout.Button(L(ModSettings.GearStageFocus ? L("Focus on next stage: ON") : L("Focus on next stage: OFF")), GUILayout.Height(22), GUILayout.Width(190f)))
            {
                ModSettings.GearStageFocus = !ModSettings.GearStageFocus;
                ModSettings.SavePreferences();
            }
            GUI.backgroundColor = backup;
            GUILayout.Label(L("<color=#AAAAAA>Auto-equip and engrave/enchant/gem pick what makes your real party beat the first stage the Next Stage Check marks yellow or red (survival or speed, whichever blocks you). All green: normal power score.</color>"));
            GUILayout.EndHorizontal();

            // The stage-focus status line appears only while focus is on and some text has been
            // written to it. A null or empty status hides the line entirely.
            if (ModSettings.GearStageFocus && !string.IsNullOrEmpty(ModSettings.StageFocusStatus))
            {
                GUILayout.Label(L(ModSettings.StageFocusStatus));
            }
            // Both status lines show whatever the last equip run left in ModSettings. They stay
            // unchanged until another run updates those fields.
            GUILayout.Label(L(string.Format(L("Status: {0}"), ModSettings.LastEquipStatus)));
            GUILayout.Label(L(string.Format(L("<color=#AAAAAA>Last run: {0} pass(es), {1} swap(s) still pending.</color>"), ModSettings.LastEquipPassCount, ModSettings.LastEquipPendingUpgrades)));

            // Per-class coverage from the last pass.
            if (!string.IsNullOrEmpty(ModSettings.LastEquipCoverage))
            {
                // The coverage text is added below a bold heading, and the block is shown only
                // when the last pass produced non-empty text.
                GUILayout.Label(L("<b>Per class:</b>\n") + L(ModSettings.LastEquipCoverage));
            }
            GUILayout.EndVertical();

            GUILayout.Space(6);
            // Section 1b box for cube work on equipped gear. It holds three independent feature
            // toggles and a one-step button, a second row of behavior toggles, the ratio slider
            // when layer replacement is on, and the status, totals, plan and coverage read-outs.
            GUILayout.BeginVertical(GUI.skin.box);
            GUILayout.Label(L("<b>1b. Auto Engrave / Enchant / Gem (equipped gear)</b>"), _subHeaderStyle);
            GUILayout.Label(L("Works only on gear that is worn by a hero of each unlocked class. Every material is tried on every free slot and ranked by the hero's real power with the new stat (expected value of the random roll; enchant also counts the success rate). The best material goes to the slot that gains the most. <color=#66FF66>Gems only on LEGENDARY or higher gear. Enchant is never destructive.</color>"));

            GUILayout.BeginHorizontal();
            GUI.backgroundColor = ModSettings.AutoEngraveEnabled ? new Color(0.2f, 0.85f, 0.3f) : new Color(0.5f, 0.5f, 0.5f);
            // Engrave, enchant and gem each have their own flag and save, so any combination of
            // the three can be on at once.
            if (GUILayout.Button(L(ModSettings.AutoEngraveEnabled ? L("Auto Engrave: ON") : L("Auto Engrave: OFF")), GUILayout.Height(24)))
            {
                ModSettings.AutoEngraveEnabled = !ModSettings.AutoEngraveEnabled;
                ModSettings.SavePreferences();
            }
            GUI.backgroundColor = ModSettings.AutoEnchantEnabled ? new Color(0.2f, 0.85f, 0.3f) : new Color(0.5f, 0.5f, 0.5f);
            if (GUILayout.Button(L(ModSettings.AutoEnchantEnabled ? L("Auto Enchant: ON") : L("Auto Enchant: OFF")), GUILayout.Height(24)))
            {
                ModSettings.AutoEnchantEnabled = !ModSettings.AutoEnchantEnabled;
                ModSettings.SavePreferences();
            }
            GUI.backgroundColor = ModSettings.AutoGemEnabled ? new Color(0.2f, 0.85f, 0.3f) : new Color(0.5f, 0.5f, 0.5f);
            if (GUILayout.Button(L(ModSettings.AutoGemEnabled ? L("Auto Gem (Legendary+): ON") : L("Auto Gem (Legendary+): OFF")), GUILayout.Height(24)))
            {
                ModSettings.AutoGemEnabled = !ModSettings.AutoGemEnabled;
                ModSettings.SavePreferences();
            }
            GUI.backgroundColor = new Color(0.2f, 0.7f, 1.0f);
            if (GUILayout.Button(L("Run 1 Step Now"), GUILayout.Height(24), GUILayout.Width(120f)))
            {
                // Runs one cube automation call right away. The Run button in the tower farm part
                // of section 1c calls this same method.
                ModSettings.PerformCubeAutomation();
            }
            GUI.backgroundColor = backup;
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            // Second row of behavior toggles, using the same flip-and-save pattern with fixed
            // widths.
            GUI.backgroundColor = ModSettings.CubeUseLockedGear ? new Color(0.2f, 0.85f, 0.3f) : new Color(0.5f, 0.5f, 0.5f);
            if (GUILayout.Button(L(ModSettings.CubeUseLockedGear ? L("Work on locked gear: ON") : L("Work on locked gear: OFF")), GUILayout.Height(22), GUILayout.Width(190f)))
            {
                ModSettings.CubeUseLockedGear = !ModSettings.CubeUseLockedGear;
                ModSettings.SavePreferences();
            }
            GUI.backgroundColor = ModSettings.CubeUseNonCombatStats ? new Color(0.2f, 0.85f, 0.3f) : new Color(0.5f, 0.5f, 0.5f);
            if (GUILayout.Button(L(ModSettings.CubeUseNonCombatStats ? L("Non-combat stats: ON") : L("Non-combat stats: OFF")), GUILayout.Height(22), GUILayout.Width(170f)))
            {
                ModSettings.CubeUseNonCombatStats = !ModSettings.CubeUseNonCombatStats;
                ModSettings.SavePreferences();
            }
            // Layer replacement uses an orange tint instead of green when on, which marks it apart
            // from the other two toggles in the row.
            GUI.backgroundColor = ModSettings.CubeUpgradeLayers ? new Color(0.9f, 0.6f, 0.2f) : new Color(0.5f, 0.5f, 0.5f);
            if (GUILayout.Button(L(ModSettings.CubeUpgradeLayers ? L("Replace weak layers: ON") : L("Replace weak layers: OFF")), GUILayout.Height(22), GUILayout.Width(190f)))
            {
                ModSettings.CubeUpgradeLayers = !ModSettings.CubeUpgradeLayers;
                ModSettings.SavePreferences();
            }
            GUI.backgroundColor = backup;
            GUILayout.EndHorizontal();
            GUILayout.Label(L("<color=#AAAAAA>Locked gear: the game blocks cube work on locked items, so the mod unlocks the item, applies, and locks it again. Non-combat stats: also fill slots with gold/exp/move-speed stats when no combat stat helps. Replace weak layers: pays gold to extract a worn layer when a spare material is expected to be much better (needs Mage Tower 8).</color>"));

            // The ratio slider is drawn only while layer replacement is on. Its stored value is
            // kept while the slider is hidden.
            if (ModSettings.CubeUpgradeLayers)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label(L(string.Format(L("Replace only when new is {0:F1}x better"), ModSettings.CubeUpgradeRatio)), GUILayout.Width(230f));
                // Slider range is 1.1x to 4.0x. As with the gain slider, the float round trip is
                // absorbed by a tolerance, here 0.01, because values are kept to one decimal.
                double ratioSlider = GUILayout.HorizontalSlider((float)ModSettings.CubeUpgradeRatio, 1.1f, 4.0f);
                if (Math.Abs(ratioSlider - ModSettings.CubeUpgradeRatio) > 0.01)
                {
                    // Rounded to one decimal to match the F1 label. Dragging to 2.46 stores 2.5.
                    ModSettings.CubeUpgradeRatio = Math.Round(ratioSlider, 1);
                    ModSettings.SavePreferences();
                }
                GUILayout.EndHorizontal();
            }

            // Status and session counters are read-only here and are written by the cube
            // automation.
            GUILayout.Label(L(string.Format(L("Status: {0}"), ModSettings.LastCubeStatus)));
            // Failed enchant rolls are reported as their own counter next to the enchant total.
            GUILayout.Label(L(string.Format(L("<color=#AAAAAA>Session: {0} engraves, {1} enchants ({2} failed rolls), {3} gems, {4} extracts.</color>"), ModSettings.TotalCubeEngraves, ModSettings.TotalCubeEnchants, ModSettings.TotalCubeEnchantFails, ModSettings.TotalCubeGems, ModSettings.TotalCubeExtracts)));

            // The plan and coverage blocks each appear only when the last run wrote non-empty text
            // for them.
            if (!string.IsNullOrEmpty(ModSettings.LastCubePlan))
            {
                GUILayout.Label(L("<b>Next steps:</b>\n") + L(ModSettings.LastCubePlan));
            }
            if (!string.IsNullOrEmpty(ModSettings.LastCubeCoverage))
            {
                GUILayout.Label(L("<b>Filled slots per class:</b>\n") + L(ModSettings.LastCubeCoverage));
            }
            GUILayout.EndVertical();

            GUILayout.Space(6);
            // Section 1c box covering two farms: the forge farm controls first, then, after a
            // spacer, the tower farm controls.
            GUILayout.BeginVertical(GUI.skin.box);
            GUILayout.Label(L("<b>1c. XP Farm: Forge (Blacksmith) and Mage Tower</b>"), _subHeaderStyle);
            // Both summary lines are built by ModSettings on each pass and drawn as returned.
            GUILayout.Label(L(ModSettings.CubeExpBonusLine()));
            GUILayout.Label(L(ModSettings.ForgeXpLine()));
            GUILayout.Label(L("<color=#AAAAAA>Forge XP: synthesis pays full XP per item and a sale pays half at most, so the farm combines instead of selling. It fills 9-item gear sets across overlapping level bands, combines materials (engrave materials of one grade may be mixed), and keeps combinable gear and materials away from auto-sell. It never crafts: crafting pays less XP per material than combining and costs gold. While ON it replaces the plain Auto-Combine steps.</color>"));
            GUILayout.BeginHorizontal();
            GUI.backgroundColor = ModSettings.ForgeXpFarmEnabled ? new Color(0.2f, 0.85f, 0.3f) : new Color(0.5f, 0.5f, 0.5f);
            if (GUILayout.Button(L(ModSettings.ForgeXpFarmEnabled ? L("Forge XP Farm: ON") : L("Forge XP Farm: OFF")), GUILayout.Height(24)))
            {
                // Unlike the other toggles, this one goes through SetForgeXpFarm instead of
                // assigning the flag here. This tab calls no SavePreferences for it, so any saving
                // or side effects of switching the farm are left to that setter.
                ModSettings.SetForgeXpFarm(!ModSettings.ForgeXpFarmEnabled);
            }
            // Blue tint when on and gray when off, unlike the green used for feature toggles.
            GUI.backgroundColor = ModSettings.ForgeFarmHoldSell ? new Color(0.2f, 0.7f, 1.0f) : new Color(0.5f, 0.5f, 0.5f);
            if (GUILayout.Button(L(ModSettings.ForgeFarmHoldSell ? L("Hold combinable gear from sell: ON") : L("Hold combinable gear from sell: OFF")), GUILayout.Height(24)))
            {
                ModSettings.ForgeFarmHoldSell = !ModSettings.ForgeFarmHoldSell;
                ModSettings.SavePreferences();
            }
            GUI.backgroundColor = new Color(0.2f, 0.7f, 1.0f);
            if (GUILayout.Button(L("Run 1 Step Now"), GUILayout.Height(24), GUILayout.Width(120f)))
            {
                // Runs a single forge farm step right away, whatever the toggle state.
                ModSettings.PerformForgeXpFarmStep();
            }
            GUI.backgroundColor = backup;
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            // The grade limit is stored zero-based, but ColoredGradeLabel receives the stored
            // value plus one. A stored 0 is therefore shown through label argument 1, and the
            // slider top of 6 through 7.
            GUILayout.Label(L(string.Format(L("Combine up to: <b>{0}</b>"), ModSettings.ColoredGradeLabel(ModSettings.ForgeFarmMaxGrade + 1))), GUILayout.Width(190f));
            // The 0 to 6 slider is rounded to the nearest integer, so a drag to 3.6 selects 4.
            // Only a change in that integer triggers a save.
            int newForgeMax = Mathf.RoundToInt(GUILayout.HorizontalSlider((float)ModSettings.ForgeFarmMaxGrade, 0, 6));
            if (newForgeMax != ModSettings.ForgeFarmMaxGrade)
            {
                ModSettings.ForgeFarmMaxGrade = newForgeMax;
                ModSettings.SavePreferences();
            }
            GUILayout.EndHorizontal();
            // The bag-pressure slider is drawn only while hold-from-sell is on.
            if (ModSettings.ForgeFarmHoldSell)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label(L(string.Format(L("Sell anyway when bag is <b>{0}%</b> full"), ModSettings.ForgeFarmBagPressurePct)), GUILayout.Width(230f));
                // Snaps to steps of 5 between 50 and 100. A drag to 73.4 gives 73.4 / 5 = 14.68,
                // rounded to 15, times 5 = 75, so small drags within one step cause no save.
                int newForgePressure = Mathf.RoundToInt(GUILayout.HorizontalSlider((float)ModSettings.ForgeFarmBagPressurePct, 50f, 100f) / 5f) * 5;
                if (newForgePressure != ModSettings.ForgeFarmBagPressurePct)
                {
                    ModSettings.ForgeFarmBagPressurePct = newForgePressure;
                    ModSettings.SavePreferences();
                }
                GUILayout.EndHorizontal();
            }
            GUILayout.Label(string.Format(L("<color=#AAAAAA>Higher grades pay more XP per set but risk losing good items on a failed roll (gear 60% to 10% success, materials 80-90% from Epic up).</color>")));
            // The status prefix and the stored status text are passed through separately and
            // joined.
            GUILayout.Label(L($"Status: ") + L(ModSettings.LastForgeFarmStatus));
            // The plan text is placed before the session counts inside the same grey line,
            // followed by the gear and material set totals.
            GUILayout.Label(string.Format(L("<color=#AAAAAA>{0} Session: {1} gear sets, {2} material sets.</color>"), ModSettings.LastForgeFarmPlan, ModSettings.TotalForgeFarmGearSynths, ModSettings.TotalForgeFarmMatSynths));

            GUILayout.Space(6);
            // Tower farm part of the same box, starting with its summary line from ModSettings.
            GUILayout.Label(L(ModSettings.TowerXpLine()));
            GUILayout.Label(L("<color=#AAAAAA>Tower XP: engrave, enchant and gem pay XP by material grade. From Mage Tower 8, extract pays XP equal to the gear grade and costs the same amount of gold (1 gold = 1 XP). The farm picks the highest-grade spare gear as an anvil, applies the cheapest spare material, extracts it, and repeats. Before Mage Tower 8 it puts cheap materials on junk spare gear. It only touches unequipped, unlocked gear that auto-equip does not plan to use, only extracts layers made from materials within the grade limit, and runs after the equipped-gear cube work above is done.</color>"));
            GUILayout.BeginHorizontal();
            GUI.backgroundColor = ModSettings.TowerXpFarmEnabled ? new Color(0.2f, 0.85f, 0.3f) : new Color(0.5f, 0.5f, 0.5f);
            if (GUILayout.Button(L(ModSettings.TowerXpFarmEnabled ? L("Tower XP Farm: ON") : L("Tower XP Farm: OFF")), GUILayout.Height(24)))
            {
                // Setter-based toggle, like the forge farm, with no save call in this tab.
                ModSettings.SetTowerXpFarm(!ModSettings.TowerXpFarmEnabled);
            }
            GUI.backgroundColor = ModSettings.TowerFarmUseExtract ? new Color(0.2f, 0.7f, 1.0f) : new Color(0.5f, 0.5f, 0.5f);
            // Extract-loop toggle, saved directly. It also controls whether the gold reserve field
            // below is drawn.
            if (GUILayout.Button(L(ModSettings.TowerFarmUseExtract ? L("Extract loop (gold to XP): ON") : L("Extract loop (gold to XP): OFF")), GUILayout.Height(24)))
            {
                ModSettings.TowerFarmUseExtract = !ModSettings.TowerFarmUseExtract;
                ModSettings.SavePreferences();
            }
            GUI.backgroundColor = new Color(0.2f, 0.7f, 1.0f);
            if (GUILayout.Button(L("Run 1 Step Now"), GUILayout.Height(24), GUILayout.Width(120f)))
            {
                // This Run button calls PerformCubeAutomation, the same method as section 1b's Run
                // button, not a tower-specific method.
                ModSettings.PerformCubeAutomation();
            }
            GUI.backgroundColor = backup;
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            GUILayout.Label(string.Format(L("Spend materials up to: <b>{0}</b>"), ModSettings.ColoredGradeLabel(ModSettings.TowerFarmMaxMatGrade + 1)), GUILayout.Width(230f));
            // The material grade limit runs from 0 to 7, one step wider than the forge combine
            // limit, and is shown through ColoredGradeLabel with the same plus-one offset.
            int newMatMax = Mathf.RoundToInt(GUILayout.HorizontalSlider((float)ModSettings.TowerFarmMaxMatGrade, 0, 7));
            if (newMatMax != ModSettings.TowerFarmMaxMatGrade)
            {
                ModSettings.TowerFarmMaxMatGrade = newMatMax;
                ModSettings.SavePreferences();
            }
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            GUILayout.Label(string.Format(L("Keep per material: <b>{0}</b>"), ModSettings.TowerFarmKeepPerMaterial), GUILayout.Width(230f));
            // How many of each material the tower farm keeps, from 0 to 99, rounded to the nearest
            // integer and saved only on change.
            int newKeep = Mathf.RoundToInt(GUILayout.HorizontalSlider((float)ModSettings.TowerFarmKeepPerMaterial, 0, 99));
            if (newKeep != ModSettings.TowerFarmKeepPerMaterial)
            {
                ModSettings.TowerFarmKeepPerMaterial = newKeep;
                ModSettings.SavePreferences();
            }
            GUILayout.EndHorizontal();
            // The gold reserve field is drawn only while the extract loop is on.
            if (ModSettings.TowerFarmUseExtract)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label(string.Format(L("Keep at least <color=#FFD700><b>{0:N0}</b></color> gold"), ModSettings.TowerFarmGoldReserve), GUILayout.Width(230f));
                // The field text is rebuilt from the stored reserve on every pass, in invariant
                // culture with no decimals. Text that does not parse, including an empty field, is
                // therefore replaced by the stored value on the next pass instead of being kept.
                string reserveInput = GUILayout.TextField(ModSettings.TowerFarmGoldReserve.ToString("0", System.Globalization.CultureInfo.InvariantCulture), GUILayout.Width(140f));
                // A new reserve is accepted only if it parses in invariant culture, is not
                // negative, and differs from the stored value by more than 0.5. A stored 1000.4
                // shown as 1000 is not re-saved every pass, while typing 1500 saves 1500.
                if (double.TryParse(reserveInput, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double parsedReserve)
                    && parsedReserve >= 0 && Math.Abs(parsedReserve - ModSettings.TowerFarmGoldReserve) > 0.5)
                {
                    ModSettings.TowerFarmGoldReserve = parsedReserve;
                    ModSettings.SavePreferences();
                }
                GUILayout.EndHorizontal();
            }
            GUILayout.Label(L($"Status: ") + L(ModSettings.LastTowerFarmStatus));
            // Failed enchant rolls are counted apart from applied layers, and the plan text again
            // leads the grey line.
            GUILayout.Label(L(string.Format(L("<color=#AAAAAA>{0} Session: {1} layers applied ({2} failed enchant rolls, XP still paid), {3} extracts.</color>"), ModSettings.LastTowerFarmPlan, ModSettings.TotalTowerFarmApplies, ModSettings.TotalTowerFarmEnchantFails, ModSettings.TotalTowerFarmExtracts)));
            GUILayout.EndVertical();

            GUILayout.Space(6);
            GUILayout.BeginVertical(GUI.skin.box);
            // Section 2 box: the combine toggle and two run buttons, the per-category rarity
            // matrix, the level range sliders and the totals line.
            GUILayout.Label(L("<b>2. Auto Combine (Synthesis)</b>"), _subHeaderStyle);
            GUILayout.Label(L($"Combines groups of 9 identical-rarity items within the same level band. Upgrades to next rarity on success with native pity counter."));

            GUILayout.BeginHorizontal();
            GUI.backgroundColor = ModSettings.AutoCombineEnabled ? new Color(0.2f, 0.85f, 0.3f) : new Color(0.5f, 0.5f, 0.5f);
            // The label text differs between the two states, not just the tint. Only the enabled
            // text mentions the interval.
            if (GUILayout.Button(L(ModSettings.AutoCombineEnabled ? L("Auto-Combine (Every 2s): ENABLED") : L("Auto-Combine: DISABLED")), GUILayout.Height(24)))
            {
                ModSettings.AutoCombineEnabled = !ModSettings.AutoCombineEnabled;
                ModSettings.SavePreferences();
            }
            GUI.backgroundColor = new Color(0.9f, 0.7f, 0.2f);
            if (GUILayout.Button(L("Combine 1 Batch Now"), GUILayout.Height(24)))
            {
                // A return of zero is taken to mean nothing was combined, and the status is
                // overwritten with a not-found message. Any other return leaves whatever status
                // the call itself set.
                if (ModSettings.PerformCombineBatch(1) == 0)
                {
                    ModSettings.LastCombineStatus = L("No matching 9x gear batch found in inventory.");
                }
            }
            GUI.backgroundColor = new Color(0.9f, 0.5f, 0.1f);
            if (GUILayout.Button(L("Combine ALL Batches Now"), GUILayout.Height(24)))
            {
                // The all-batches button passes 50 instead of 1. The same zero-return check
                // applies.
                if (ModSettings.PerformCombineBatch(50) == 0)
                {
                    ModSettings.LastCombineStatus = L("No matching 9x gear batches found in inventory.");
                }
            }
            GUI.backgroundColor = backup;
            GUILayout.EndHorizontal();

            GUILayout.Space(4);
            GUILayout.Label(L("<b>Rarities to Combine</b> (per gear category):"));
            // The returned bool is used as a change flag, so preferences are saved only when it is
            // true.
            if (DrawGradeMatrix(ModSettings.GearCategoryNames, ModSettings.GearCombineFilter, new Color(0.2f, 0.85f, 0.3f)))
            {
                ModSettings.SavePreferences();
            }

            GUILayout.Space(2);
            GUILayout.BeginHorizontal();
            GUILayout.Label(L(string.Format(L("Min Level: <b>{0}</b>"), ModSettings.CombineMinLevel)), GUILayout.Width(110f));
            // Both bounds are captured before either slider runs. A change from either slider, or
            // from the clamp below, can then be detected once both are drawn.
            int oldCombineMin = ModSettings.CombineMinLevel;
            int oldCombineMax = ModSettings.CombineMaxLevel;
            // The (int) cast truncates rather than rounds, so a slider value of 42.9 stores 42.
            // Range is 1 to 100.
            ModSettings.CombineMinLevel = (int)GUILayout.HorizontalSlider(ModSettings.CombineMinLevel, 1, 100);
            GUILayout.Space(10);
            GUILayout.Label(L(string.Format(L("Max Level: <b>{0}</b>"), ModSettings.CombineMaxLevel)), GUILayout.Width(110f));
            ModSettings.CombineMaxLevel = (int)GUILayout.HorizontalSlider(ModSettings.CombineMaxLevel, 1, 100);
            // Only the minimum is pulled down when the two cross. Min 80 with max 60 becomes min
            // 60 and max 60, so dragging max below min also moves min.
            if (ModSettings.CombineMinLevel > ModSettings.CombineMaxLevel) ModSettings.CombineMinLevel = ModSettings.CombineMaxLevel;
            // One save covers a change to either bound, including one made by the clamp.
            if (oldCombineMin != ModSettings.CombineMinLevel || oldCombineMax != ModSettings.CombineMaxLevel)
            {
                ModSettings.SavePreferences();
            }
            GUILayout.EndHorizontal();

            GUILayout.Label(L(string.Format(L("Total Gears Synthesized: <color=#66FF66><b>{0}</b></color> | Status: {1}"), ModSettings.TotalGearsCombined, ModSettings.LastCombineStatus)));
            GUILayout.EndVertical();

            GUILayout.Space(6);
            GUILayout.BeginVertical(GUI.skin.box);
            // Section 3 box for gear selling, laid out like section 2 with its own filter, level
            // range and totals.
            GUILayout.Label(L("<b>3. Auto Sell</b>"), _subHeaderStyle);
            GUILayout.Label(L($"Sells unequipped and unlocked inventory gears matching selected rarities and level range for Gold."));

            GUILayout.BeginHorizontal();
            GUI.backgroundColor = ModSettings.AutoSellEnabled ? new Color(0.2f, 0.85f, 0.3f) : new Color(0.5f, 0.5f, 0.5f);
            if (GUILayout.Button(L(ModSettings.AutoSellEnabled ? L("Auto-Sell (Every 3s): ENABLED") : L("Auto-Sell: DISABLED")), GUILayout.Height(24)))
            {
                ModSettings.AutoSellEnabled = !ModSettings.AutoSellEnabled;
                ModSettings.SavePreferences();
            }
            GUI.backgroundColor = new Color(0.85f, 0.3f, 0.3f);
            if (GUILayout.Button(L("Sell Matching Gears Now"), GUILayout.Height(24)))
            {
                // Passes 200. Unlike the combine buttons, the return value is ignored and the
                // status is left entirely to the call.
                ModSettings.PerformSellBatch(200);
            }
            GUI.backgroundColor = backup;
            GUILayout.EndHorizontal();

            GUILayout.Space(4);
            GUILayout.Label(L("<b>Rarities to Sell</b> (per gear category; locked gear is never sold):"));
            // Same matrix helper as combine, but bound to the sell filter and drawn with an orange
            // tint.
            if (DrawGradeMatrix(ModSettings.GearCategoryNames, ModSettings.GearSellFilter, new Color(0.85f, 0.4f, 0.2f)))
            {
                ModSettings.SavePreferences();
            }

            GUILayout.Space(2);
            GUILayout.BeginHorizontal();
            GUILayout.Label(L(string.Format(L("Min Level: <b>{0}</b>"), ModSettings.SellMinLevel)), GUILayout.Width(110f));
            int oldSellMin = ModSettings.SellMinLevel;
            int oldSellMax = ModSettings.SellMaxLevel;
            // Truncating cast and 1 to 100 range, as for the combine level sliders.
            ModSettings.SellMinLevel = (int)GUILayout.HorizontalSlider(ModSettings.SellMinLevel, 1, 100);
            GUILayout.Space(10);
            GUILayout.Label(L(string.Format(L("Max Level: <b>{0}</b>"), ModSettings.SellMaxLevel)), GUILayout.Width(110f));
            ModSettings.SellMaxLevel = (int)GUILayout.HorizontalSlider(ModSettings.SellMaxLevel, 1, 100);
            // Same clamp rule: when min exceeds max, min is set to max.
            if (ModSettings.SellMinLevel > ModSettings.SellMaxLevel) ModSettings.SellMinLevel = ModSettings.SellMaxLevel;
            if (oldSellMin != ModSettings.SellMinLevel || oldSellMax != ModSettings.SellMaxLevel)
            {
                ModSettings.SavePreferences();
            }
            GUILayout.EndHorizontal();

            // Sold count and gold total are session values kept in ModSettings. The gold is
            // formatted with thousands separators.
            GUILayout.Label(L(string.Format(L("Total Sold: <color=#66FF66><b>{0}</b></color> gears (+<color=#FFD700><b>{1:N0} Gold</b></color>) | Status: {2}"), ModSettings.TotalGearsSold, ModSettings.TotalGoldFromAutoSell, ModSettings.LastSellStatus)));
            GUILayout.EndVertical();

            GUILayout.Space(6);
            GUILayout.BeginVertical(GUI.skin.box);
            // Section 4 box for materials: combine and sell toggles, type filters, two grade
            // matrices, the keep count, the warehouse switch and the run buttons.
            GUILayout.Label(L("<b>4. Material Automation (Gems, Engrave, Enchant, Craft)</b>"), _subHeaderStyle);
            GUILayout.Label(L("Combines 9 identical materials into the next grade and sells the leftovers. The game accepts at most 9 material units per sale request, so selling runs in 9-unit batches."));

            GUILayout.BeginHorizontal();
            GUI.backgroundColor = ModSettings.MaterialCombineEnabled ? new Color(0.2f, 0.85f, 0.3f) : new Color(0.5f, 0.5f, 0.5f);
            // Combine and sell for materials are separate flags, each saved on its own click.
            if (GUILayout.Button(L(ModSettings.MaterialCombineEnabled ? L("Auto-Combine Materials: ENABLED") : L("Auto-Combine Materials: DISABLED")), GUILayout.Height(24)))
            {
                ModSettings.MaterialCombineEnabled = !ModSettings.MaterialCombineEnabled;
                ModSettings.SavePreferences();
            }
            GUI.backgroundColor = ModSettings.MaterialSellEnabled ? new Color(0.2f, 0.85f, 0.3f) : new Color(0.5f, 0.5f, 0.5f);
            if (GUILayout.Button(L(ModSettings.MaterialSellEnabled ? L("Auto-Sell Materials: ENABLED") : L("Auto-Sell Materials: DISABLED")), GUILayout.Height(24)))
            {
                ModSettings.MaterialSellEnabled = !ModSettings.MaterialSellEnabled;
                ModSettings.SavePreferences();
            }
            GUI.backgroundColor = backup;
            GUILayout.EndHorizontal();

            GUILayout.Space(2);
            GUILayout.Label(L("<b>Material Types:</b>"));
            GUILayout.BeginHorizontal();
            // Material type buttons use blue when on and a darker gray when off, unlike the
            // green/gray feature toggles.
            GUI.backgroundColor = ModSettings.MatTypeGem ? new Color(0.2f, 0.7f, 1.0f) : new Color(0.35f, 0.35f, 0.35f);
            if (GUILayout.Button(L("Gems"), GUILayout.Height(22)))
            {
                ModSettings.MatTypeGem = !ModSettings.MatTypeGem;
                ModSettings.SavePreferences();
            }
            GUI.backgroundColor = ModSettings.MatTypeEngrave ? new Color(0.2f, 0.7f, 1.0f) : new Color(0.35f, 0.35f, 0.35f);
            if (GUILayout.Button(L("Engrave Materials"), GUILayout.Height(22)))
            {
                ModSettings.MatTypeEngrave = !ModSettings.MatTypeEngrave;
                ModSettings.SavePreferences();
            }
            GUI.backgroundColor = ModSettings.MatTypeEnchant ? new Color(0.2f, 0.7f, 1.0f) : new Color(0.35f, 0.35f, 0.35f);
            if (GUILayout.Button(L("Enchant Scrolls"), GUILayout.Height(22)))
            {
                ModSettings.MatTypeEnchant = !ModSettings.MatTypeEnchant;
                ModSettings.SavePreferences();
            }
            GUI.backgroundColor = ModSettings.MatTypeCraft ? new Color(0.2f, 0.7f, 1.0f) : new Color(0.35f, 0.35f, 0.35f);
            if (GUILayout.Button(L("Craft Materials"), GUILayout.Height(22)))
            {
                ModSettings.MatTypeCraft = !ModSettings.MatTypeCraft;
                ModSettings.SavePreferences();
            }
            GUI.backgroundColor = backup;
            GUILayout.EndHorizontal();

            GUILayout.Space(2);
            GUILayout.Label(L("<b>Combine Grades</b> (per material type; the highest grade cannot be combined):"));
            // The same matrix helper drives both material filters, with rows from
            // MaterialRowNames. Combine is green and sell is orange, as for gear.
            if (DrawGradeMatrix(ModSettings.MaterialRowNames, ModSettings.MatCombineFilter, new Color(0.2f, 0.85f, 0.3f)))
            {
                ModSettings.SavePreferences();
            }

            GUILayout.Label(L("<b>Sell Grades</b> (per material type):"));
            if (DrawGradeMatrix(ModSettings.MaterialRowNames, ModSettings.MatSellFilter, new Color(0.85f, 0.4f, 0.2f)))
            {
                ModSettings.SavePreferences();
            }

            GUILayout.Space(2);
            GUILayout.BeginHorizontal();
            GUILayout.Label(L(string.Format(L("Keep per material: <b>{0}</b>"), ModSettings.MaterialSellKeepCount)), GUILayout.Width(150f));
            int oldMatKeep = ModSettings.MaterialSellKeepCount;
            // Keep count runs from 0 to 50, truncated like the level sliders. It is compared with
            // the value captured just before the slider to decide whether to save.
            ModSettings.MaterialSellKeepCount = (int)GUILayout.HorizontalSlider(ModSettings.MaterialSellKeepCount, 0, 50);
            if (oldMatKeep != ModSettings.MaterialSellKeepCount)
            {
                ModSettings.SavePreferences();
            }
            GUI.backgroundColor = ModSettings.MaterialIncludeWarehouse ? new Color(0.2f, 0.7f, 1.0f) : new Color(0.4f, 0.4f, 0.4f);
            // The warehouse switch is toggled and saved like the other flags. The two label texts
            // read INCLUDED and BAG ONLY.
            if (GUILayout.Button(L(ModSettings.MaterialIncludeWarehouse ? L("Warehouse: INCLUDED") : L("Warehouse: BAG ONLY")), GUILayout.Width(170f), GUILayout.Height(20)))
            {
                ModSettings.MaterialIncludeWarehouse = !ModSettings.MaterialIncludeWarehouse;
                ModSettings.SavePreferences();
            }
            GUI.backgroundColor = backup;
            GUILayout.EndHorizontal();

            GUILayout.Space(2);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(L("Combine Materials Now"), GUILayout.Height(22)))
            {
                // Material runs pass 5. A zero return replaces the status with a not-found
                // message, the same pattern as the gear combine buttons.
                if (ModSettings.PerformMaterialCombineBatch(5) == 0)
                {
                    ModSettings.LastMaterialCombineStatus = L("No material stack of 9+ matches the selected types and grades.");
                }
            }
            if (GUILayout.Button(L("Sell Materials Now"), GUILayout.Height(22)))
            {
                // The sell run follows the same rule, with its own status field.
                if (ModSettings.PerformMaterialSellBatch(5) == 0)
                {
                    ModSettings.LastMaterialSellStatus = L("No material matches the selected types and grades.");
                }
            }
            GUILayout.EndHorizontal();

            // Combined and sold counts come from separate ModSettings totals, and each line shows
            // its own status.
            GUILayout.Label(L(string.Format(L("Combined: <color=#66FF66><b>{0}</b></color> units | Status: {1}"), ModSettings.TotalMaterialsCombined, ModSettings.LastMaterialCombineStatus)));
            GUILayout.Label(L(string.Format(L("Sold: <color=#66FF66><b>{0}</b></color> units (+<color=#FFD700><b>{1:N0} Gold</b></color>) | Status: {2}"), ModSettings.TotalMaterialsSold, ModSettings.TotalGoldFromMaterialSell, ModSettings.LastMaterialSellStatus)));
            GUILayout.EndVertical();

            // The material rules section and the auto-craft section are drawn by separate methods,
            // placed between the material box and the order summary.
            DrawMaterialRulesSection();

            GUILayout.Space(6);
            DrawAutoCraftSection();

            GUILayout.Space(6);
            GUILayout.BeginVertical(GUI.skin.box);
            GUILayout.Label(L("<b>Automation Order</b>"), _subHeaderStyle);
            // AutoPipelinePhase is clamped into the bounds of the phase-name array before
            // indexing, so an out-of-range phase shows the nearest name instead of throwing. With
            // four names, a phase of 6 shows index 3.
            GUILayout.Label(L(string.Format(L("The automations always run in this fixed order: <b>1. Auto-Equip</b> -> <b>2. Auto-Craft</b> -> <b>3. Auto-Combine (gear + materials)</b> -> <b>4. Auto-Sell (gear + materials)</b>. Disabled steps are skipped. Current step: <color=#66FF66><b>{0}</b></color>."), ModSettings.AutoPipelinePhaseNames[Mathf.Clamp(ModSettings.AutoPipelinePhase, 0, ModSettings.AutoPipelinePhaseNames.Length - 1)])));
            GUILayout.EndVertical();
        }
    }
}
