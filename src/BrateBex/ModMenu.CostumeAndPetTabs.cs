/*
 * Draws two tabs of the mod menu with Unity's immediate-mode GUI: one for costume farming and one
 * for pet farming. Each is called on every GUI pass with the background color to restore. Both
 * read the Player and DataGame singletons and show a row of action buttons, a tinted "Selected"
 * status box, then collapsible setup, list and detail sections. The open state of those sections
 * and the hide-completed filter are menu fields that both tabs share. Choices are written to
 * ModSettings and saved with SavePreferences on the click that makes them, and a selection of zero
 * means auto-cycle.
 */
using System;
using System.Collections.Generic;
using TordeTec;
using GameStruct;
using UnityEngine;

namespace BrateBex
{
    public partial class ModMenu : MonoBehaviour
    {
        /// <summary>
        /// Renders the costume farming tab. Class ids 1..5 are cast to CreatureType, costume
        /// numbers run from 2 to 16, and SelectedCostumeNo of 0 means auto-cycle.
        /// GUI.backgroundColor is set per control and reset to oldBg after each group, so tints
        /// don't spill onto later controls.
        /// </summary>
        private void DrawCostumeFarmingTab(Color oldBg)
        {
            Player player = SingletonObject<Player>.Instance;
            DataGame dataGame = SingletonObject<DataGame>.Instance;
            // commonData is null when DataGame has no instance. The status box and the detail
            // section skip their costume lookups in that case.
            CommonData commonData = (dataGame != null) ? dataGame.CommonData : null;
            GUILayout.BeginHorizontal(new GUILayoutOption[0]);
            if (GUILayout.Button(L("Skip Current Costume"), new GUILayoutOption[]
            {
                GUILayout.Height(22f)
            }))
            {
                ModSettings.SkipCurrentCostume();
            }
            if (GUILayout.Button(L("Force Refresh Unlocks"), new GUILayoutOption[]
            {
                GUILayout.Height(22f)
            }))
            {
                ModSettings.ForceCostumesRefresh();
            }
            // The && short-circuits, so the reset button is drawn only while a specific costume is
            // selected. Setting the number back to 0 returns farming to auto-cycle and is saved at
            // once.
            if (ModSettings.SelectedCostumeNo != 0 && GUILayout.Button(L("Back to Auto-Cycle"), new GUILayoutOption[]
            {
                GUILayout.Height(22f)
            }))
            {
                ModSettings.SelectedCostumeNo = 0;
                ModSettings.SavePreferences();
            }
            GUILayout.EndHorizontal();
            // Chooses the class whose costumes are shown. A concrete farming class (1..5) wins.
            // With "All Classes" (0) the preview class picked in setup is used instead. Any value
            // outside 1..5 falls back to 1.
            int num = ModSettings.CostumeFarmingClass > 0 ? ModSettings.CostumeFarmingClass : this._previewCostumeClass;
            if (num < 1 || num > 5)
            {
                num = 1;
            }
            string text = L("All Costumes (Auto-Cycle Incomplete)");
            bool flag = false;
            // Only numbers 2..16 get a resolved name and progress. Any other nonzero value keeps
            // the default text but still gets the orange in-progress tint below.
            if (ModSettings.SelectedCostumeNo >= 2 && ModSettings.SelectedCostumeNo <= 16 && commonData != null)
            {
                string str = ModSettings.ResolveCostumeName(commonData, num, ModSettings.SelectedCostumeNo);
                int gradeTier;
                bool rewardClaimed;
                int costumeProgress = ModSettings.GetCostumeProgress(player, commonData, num, ModSettings.SelectedCostumeNo, out gradeTier, out rewardClaimed);
                string str2 = ModSettings.ResolveGradeTierLabel(gradeTier);
                // A costume counts as complete if its reward is claimed or if progress reaches all
                // six pieces. Either condition alone is enough.
                flag = (rewardClaimed || costumeProgress >= 6);
                text = string.Format("#{0} [{1}] {2} - {3} {4}", new object[]
                {
                    ModSettings.SelectedCostumeNo,
                    str2,
                    str,
                    ((CreatureType)num).ToString(),
                    flag ? L("[100% COMPLETED]") : string.Format(L("({0}/6 Pieces)"), costumeProgress)
                });
            }
            // The current color is saved and restored right after the box, so the status tint
            // stays on the box and does not reach the section headers that follow.
            Color backgroundColor = GUI.backgroundColor;
            // The status box is green for a completed selection and blue for auto-cycle. A
            // specific costume that is not finished, or a number outside 2..16, gets orange.
            if (flag)
            {
                GUI.backgroundColor = new Color(0.2f, 0.6f, 0.3f);
            }
            else if (ModSettings.SelectedCostumeNo == 0)
            {
                GUI.backgroundColor = new Color(0.2f, 0.6f, 0.9f);
            }
            else
            {
                GUI.backgroundColor = new Color(0.9f, 0.6f, 0.2f);
            }
            GUILayout.Box(L("Selected: ") + text, new GUILayoutOption[]
            {
                GUILayout.Height(22f),
                GUILayout.ExpandWidth(true)
            });
            GUI.backgroundColor = backgroundColor;
            GUILayout.Space(2f);
            // DrawSectionHeader returns the new open state, and it is stored back into the field.
            // That is how a section stays collapsed or expanded across frames.
            this._farmSetupOpen = this.DrawSectionHeader(L("Setup: class, cycle order"), this._farmSetupOpen);
            if (this._farmSetupOpen)
            {
                GUILayout.BeginVertical(GUI.skin.box, new GUILayoutOption[0]);
                GUILayout.Label(L("<b>Target Hero Class:</b>"), new GUILayoutOption[0]);
                GUILayout.BeginHorizontal(new GUILayoutOption[0]);
                string[] array = new string[]
                {
                    L("All Classes"),
                    L("Knight"),
                    L("Warrior"),
                    L("Assassin"),
                    L("Archer"),
                    L("Mage")
                };
                // The button index is stored directly as CostumeFarmingClass. Index 0 means all
                // classes, and indices 1..5 line up with the CreatureType ids used for the list
                // and the status box.
                for (int i = 0; i < array.Length; i++)
                {
                    GUI.backgroundColor = ((ModSettings.CostumeFarmingClass == i) ? new Color(0.2f, 0.85f, 0.3f) : new Color(0.35f, 0.35f, 0.35f));
                    if (GUILayout.Button(L(array[i]), new GUILayoutOption[]
                    {
                        GUILayout.Height(22f)
                    }))
                    {
                        ModSettings.CostumeFarmingClass = i;
                        // Choosing a concrete class also moves the preview class to it. If the
                        // user later switches to "All Classes", the list keeps showing the class
                        // they last chose.
                        if (i > 0)
                        {
                            this._previewCostumeClass = i;
                        }
                        ModSettings.SavePreferences();
                    }
                }
                GUI.backgroundColor = oldBg;
                GUILayout.EndHorizontal();
                // The class-sequence toggle and the preview picker only appear when farming across
                // all classes, because a single target class leaves nothing to order or preview.
                if (ModSettings.CostumeFarmingClass == 0)
                {
                    GUILayout.Space(2f);
                    GUI.backgroundColor = (ModSettings.CostumeClassSequential ? new Color(0.2f, 0.85f, 0.3f) : new Color(0.4f, 0.4f, 0.4f));
                    if (GUILayout.Button(L(ModSettings.CostumeClassSequential ? L("Class Sequence: Sequential (Finish Knight 100% -> Warrior -> Assassin -> Archer -> Mage)") : L("Class Sequence: Mixed (Lowest ID costume first across all classes)")), new GUILayoutOption[]
                    {
                        GUILayout.Height(24f)
                    }))
                    {
                        ModSettings.CostumeClassSequential = !ModSettings.CostumeClassSequential;
                        ModSettings.SavePreferences();
                    }
                    GUI.backgroundColor = oldBg;
                    GUILayout.Space(2f);
                    GUILayout.BeginHorizontal(new GUILayoutOption[0]);
                    GUILayout.Label(L("<b>Preview Class:</b>"), new GUILayoutOption[]
                    {
                        GUILayout.Width(100f)
                    });
                    // Preview buttons only change which class the list and detail show. No
                    // SavePreferences call is made here, so the value lives only in the menu
                    // field.
                    for (int j = 1; j <= 5; j++)
                    {
                        GUI.backgroundColor = ((this._previewCostumeClass == j) ? new Color(0.2f, 0.7f, 1f) : new Color(0.35f, 0.35f, 0.35f));
                        if (GUILayout.Button(L(((CreatureType)j).ToString()), new GUILayoutOption[]
                        {
                            GUILayout.Height(20f)
                        }))
                        {
                            this._previewCostumeClass = j;
                        }
                    }
                    GUI.backgroundColor = oldBg;
                    GUILayout.EndHorizontal();
                }
                // The farming order only appears in auto-cycle mode. A specific costume selection
                // decides what is farmed without using the order.
                if (ModSettings.SelectedCostumeNo == 0)
                {
                    GUILayout.Space(2f);
                    GUILayout.Label(L("<b>Auto-Cycle Farming Order:</b>"), new GUILayoutOption[0]);
                    GUILayout.BeginHorizontal(new GUILayoutOption[0]);
                    GUI.backgroundColor = ((ModSettings.CostumeOrder == CostumeFarmingOrder.RarityAscending) ? new Color(0.2f, 0.85f, 0.3f) : new Color(0.35f, 0.35f, 0.35f));
                    if (GUILayout.Button(L("Common -> Highest Rarity (Recommended)"), new GUILayoutOption[]
                    {
                        GUILayout.Height(24f)
                    }))
                    {
                        ModSettings.CostumeOrder = CostumeFarmingOrder.RarityAscending;
                        ModSettings.SavePreferences();
                    }
                    GUI.backgroundColor = ((ModSettings.CostumeOrder == CostumeFarmingOrder.Sequential) ? new Color(0.2f, 0.85f, 0.3f) : new Color(0.35f, 0.35f, 0.35f));
                    if (GUILayout.Button(L("Costume Number (Sequential 2..16)"), new GUILayoutOption[]
                    {
                        GUILayout.Height(24f)
                    }))
                    {
                        ModSettings.CostumeOrder = CostumeFarmingOrder.Sequential;
                        ModSettings.SavePreferences();
                    }
                    GUI.backgroundColor = oldBg;
                    GUILayout.EndHorizontal();
                }
                GUILayout.EndVertical();
            }
            // The header names the class in num. That same class drives the status box, each list
            // button and the detail breakdown.
            this._farmListOpen = this.DrawSectionHeader(string.Format(L("Costume list: {0} (Common -> Divine, #2..#16)"), ((CreatureType)num).ToString()), this._farmListOpen);
            if (this._farmListOpen)
            {
                GUILayout.BeginVertical(GUI.skin.box, new GUILayoutOption[0]);
                GUI.backgroundColor = (this._farmHideDone ? new Color(0.2f, 0.7f, 1f) : new Color(0.35f, 0.35f, 0.35f));
                if (GUILayout.Button(L(this._farmHideDone ? L("Filter: Hide Completed Costumes") : L("Filter: Show All Costumes")), new GUILayoutOption[]
                {
                    GUILayout.Height(20f)
                }))
                {
                    this._farmHideDone = !this._farmHideDone;
                }
                GUI.backgroundColor = oldBg;
                // Buttons per row depend on window width: 960 or more gives 5, 720 up to 960 gives
                // 4, and anything narrower gives 3. For example, a width of 800 puts four costumes
                // on each row.
                int num3 = (this._windowRect.width >= 960f) ? 5 : ((this._windowRect.width >= 720f) ? 4 : 3);
                // num4 counts the buttons actually drawn, and flag2 tracks whether a horizontal
                // row is open. Rows are opened lazily when the next visible button arrives and are
                // closed exactly once.
                int num4 = 0;
                bool flag2 = false;
                for (int k = 2; k <= 16; k++)
                {
                    string str2 = ModSettings.ResolveCostumeName(commonData, num, k);
                    int gradeTier2;
                    bool rewardClaimed2;
                    int costumeProgress2 = ModSettings.GetCostumeProgress(player, commonData, num, k, out gradeTier2, out rewardClaimed2);
                    // The hide filter checks only rewardClaimed. A costume showing 6/6 pieces with
                    // its reward still unclaimed stays in the list.
                    if (!(this._farmHideDone && rewardClaimed2))
                    {
                        if (!flag2)
                        {
                            GUILayout.BeginHorizontal(new GUILayoutOption[0]);
                            flag2 = true;
                        }
                        string text2 = ModSettings.ResolveGradeTierLabel(gradeTier2);
                        string text3 = ModSettings.ResolveGradeColor(gradeTier2);
                        // Clicking the costume that is already selected clears the selection back
                        // to 0 (auto-cycle). Clicking any other costume selects it.
                        bool flag3 = ModSettings.SelectedCostumeNo == k;
                        if (flag3)
                        {
                            GUI.backgroundColor = new Color(0.2f, 0.85f, 0.3f);
                        }
                        else if (rewardClaimed2)
                        {
                            GUI.backgroundColor = new Color(0.22f, 0.42f, 0.25f);
                        }
                        else
                        {
                            GUI.backgroundColor = new Color(0.35f, 0.35f, 0.35f);
                        }
                        if (GUILayout.Button(L(string.Format("#{0} <color={1}>[{2}]</color> {3}\n<b>{4}</b>", new object[]
                        {
                            k,
                            text3,
                            text2,
                            str2,
                            rewardClaimed2 ? L("<color=#66FF66>[DONE]</color>") : string.Format("[{0}/6]", costumeProgress2)
                        })), new GUILayoutOption[]
                        {
                            GUILayout.Height(36f),
                            GUILayout.ExpandWidth(true)
                        }))
                        {
                            ModSettings.SelectedCostumeNo = (flag3 ? 0 : k);
                            ModSettings.SavePreferences();
                        }
                        num4++;
                        // A row closes after every num3-th visible button. With num3 = 4 and 15
                        // visible costumes, rows close after the 4th, 8th and 12th buttons, and
                        // the last three wait for the check after the loop.
                        if (num4 % num3 == 0)
                        {
                            GUI.backgroundColor = oldBg;
                            GUILayout.EndHorizontal();
                            flag2 = false;
                        }
                    }
                }
                // This closes a final row that was only partly filled. Without it, BeginHorizontal
                // and EndHorizontal would be unbalanced and Unity's layout would fail for that
                // pass.
                if (flag2)
                {
                    GUI.backgroundColor = oldBg;
                    GUILayout.EndHorizontal();
                }
                GUI.backgroundColor = oldBg;
                // num4 stays 0 only when the hide filter removed every costume of the class, so
                // the message is shown instead of an empty box.
                if (num4 == 0)
                {
                    GUILayout.Label(L("<color=#66FF66><b>Every costume of this class is complete.</b></color>"), new GUILayoutOption[0]);
                }
                GUILayout.EndVertical();
            }
            if (ModSettings.SelectedCostumeNo >= 2 && ModSettings.SelectedCostumeNo <= 16 && commonData != null)
            {
                this._farmDetailOpen = this.DrawSectionHeader(L("Selected costume: 6 pieces and drop locations"), this._farmDetailOpen);
                if (this._farmDetailOpen)
                {
                    // Builds the collection id: 100 numbers per class plus the costume number,
                    // offset by 10000. For example, class 2, costume #5 gives (2-1)*100+5 = 105,
                    // so the id is 10105.
                    int num6 = (num - 1) * 100 + ModSettings.SelectedCostumeNo;
                    int num7 = 10000 + num6;
                    GearCollectionData gearCollectionData = commonData.GetGearCollectionData(num7);
                    // The grade tier comes from the collection's grade when the data exists.
                    // Otherwise it is estimated from the costume number as (n-1)/2+1, so #2 gives
                    // 1, #3 gives 2 and #16 gives 8.
                    int num8 = (gearCollectionData != null) ? GearDomainRules.CollectionGradeTier(gearCollectionData.Grade) : ((ModSettings.SelectedCostumeNo - 1) / 2 + 1);
                    string str3 = ModSettings.ColoredGradeLabel(num8);
                    string str4 = ModSettings.ResolveCostumeName(commonData, num, ModSettings.SelectedCostumeNo);
                    GUILayout.BeginVertical(GUI.skin.box, new GUILayoutOption[0]);
                    GUILayout.Label(L(string.Format(L("<b>Costume #{0} [{1}] {2} - 6 Pieces Breakdown:</b>"), ModSettings.SelectedCostumeNo, str3, str4)), new GUILayoutOption[0]);
                    // The per-piece lines need the collection's equipment list. Without it only
                    // the header, and the completion note if it applies, are shown.
                    if (gearCollectionData != null && gearCollectionData.EquipmentIdList != null)
                    {
                        for (int l = 0; l < gearCollectionData.EquipmentIdList.Count; l++)
                        {
                            int num9 = gearCollectionData.EquipmentIdList[l];
                            // A piece is marked collected only when storage reports it discovered
                            // at this costume's grade tier. If player or storage is null, every
                            // piece shows as missing.
                            bool flag4 = player != null && player.Storage != null && player.Storage.HasDiscoveredGear(num9, num8);
                            string text4 = ModSettings.ResolveGearName(num9);
                            int difficulty;
                            int chapter;
                            int num10;
                            bool isBossStage;
                            // When the location lookup succeeds, the line shows the difficulty, a
                            // stage range from chapter to the third out value, the act map, and
                            // whether the piece drops from boss chests or mob waves. Otherwise it
                            // reads "Location Unknown".
                            string str5 = ModSettings.ResolveGearFarmLocation(commonData, num9, num8, out difficulty, out chapter, out num10, out isBossStage) ? string.Format(L("{0} {1}~{2} [Act {3}] {4}"), new object[]
                            {
                                ModSettings.ResolveDifficultyName(difficulty),
                                LeagueStage.GetDisplay(chapter),
                                LeagueStage.GetDisplay(num10),
                                LeagueStage.GetMap(chapter),
                                isBossStage ? L("[Boss Chests]") : L("[Mob Waves]")
                            }) : L("Location Unknown");
                            string str6 = flag4 ? L("<color=#66FF66>[COLLECTED]</color>") : L("<color=#FF6666>[MISSING]</color>");
                            GUILayout.Label(L(string.Format(L("Piece {0}: {1} <b>{2}</b> (ID: {3}) | Drop: <b>{4}</b>"), new object[]
                            {
                                l + 1,
                                str6,
                                text4,
                                num9,
                                str5
                            })), new GUILayoutOption[0]);
                        }
                    }
                    // flag is the completion result computed for the status box. It was computed
                    // with the same class and costume number, so it applies to this breakdown.
                    if (flag)
                    {
                        GUILayout.Space(2f);
                        GUILayout.Label(L("<color=#66FF66><b>COSTUME 100% COMPLETED & UNLOCKED!</b></color>\nAll 6 pieces discovered. Select another costume or go back to Auto-Cycle."), new GUILayoutOption[0]);
                    }
                    GUILayout.EndVertical();
                }
            }
            GUILayout.Space(4f);
            GUILayout.Label(L("<b>Costume Farming:</b> Automatically travels to the target stages and acts on the world map to collect missing costume pieces for your selected class or all classes. Automatically progresses to the next piece or costume once completed."), new GUILayoutOption[0]);
        }

        /// <summary>
        /// Renders the pet farming tab. The farm order is rebuilt from player and game data on
        /// every pass, and SelectedPetId of 0 means auto-cycle. This tab uses the same section-open
        /// fields and hide filter as the costume tab, so those states carry over when switching
        /// tabs.
        /// </summary>
        private void DrawPetFarmingTab(Color oldBg)
        {
            Player player = SingletonObject<Player>.Instance;
            DataGame dataGame = SingletonObject<DataGame>.Instance;
            CommonData commonData = (dataGame != null) ? dataGame.CommonData : null;
            // The list is rebuilt each pass. Its order is what the list section shows, its Count
            // appears in the list header, and it is also searched for the current selection.
            List<ModSettings.PetFarmEntry> petFarmOrder = ModSettings.GetPetFarmOrder(player, commonData, true);
            GUILayout.BeginHorizontal(new GUILayoutOption[0]);
            if (GUILayout.Button(L("Skip Current Pet"), new GUILayoutOption[]
            {
                GUILayout.Height(22f)
            }))
            {
                ModSettings.SkipCurrentPet();
            }
            // The button is evaluated first, so the player and commonData checks guard only the
            // purchase loop and never stop the button from being drawn.
            if (GUILayout.Button(L("Buy Ready Pets Now"), new GUILayoutOption[]
            {
                GUILayout.Height(22f)
            }) && player != null && commonData != null)
            {
                foreach (PetData petData in commonData.GetPetDatas())
                {
                    // A pet is activated when it is not supporter DLC, not already owned, and its
                    // unlock monster's kill count has reached the requirement. For example, 500
                    // kills against a requirement of 500 qualifies.
                    if (petData != null && !petData.SupporterDlc && !player.IsPetOwned(petData.Id) && player.GetMonsterKillCount(petData.UnlockMonsterId) >= petData.UnlockKillCount)
                    {
                        player.ActivatePet(petData.Id);
                    }
                }
            }
            if (ModSettings.SelectedPetId != 0 && GUILayout.Button(L("Back to Auto-Cycle"), new GUILayoutOption[]
            {
                GUILayout.Height(22f)
            }))
            {
                ModSettings.SelectedPetId = 0;
                ModSettings.SavePreferences();
            }
            GUILayout.EndHorizontal();
            string text = L("All Pets (Auto-Cycle, fewest kills first)");
            bool flag = false;
            ModSettings.PetFarmEntry petFarmEntry = null;
            // The selected id is looked up in the freshly built order. If it is absent,
            // petFarmEntry stays null: the default text remains, the box is tinted orange, and the
            // detail section is skipped.
            if (ModSettings.SelectedPetId > 0)
            {
                for (int j = 0; j < petFarmOrder.Count; j++)
                {
                    if (petFarmOrder[j].PetId == ModSettings.SelectedPetId)
                    {
                        petFarmEntry = petFarmOrder[j];
                        break;
                    }
                }
                if (petFarmEntry != null)
                {
                    // For pets, complete means owned. Kill progress alone does not turn the status
                    // box green.
                    flag = petFarmEntry.Owned;
                    text = string.Format("#{0} {1} {2}", petFarmEntry.PetId, petFarmEntry.Name, flag ? L("[UNLOCKED / OWNED]") : string.Format(L("({0}/{1} Kills)"), petFarmEntry.Kills, petFarmEntry.TargetKills));
                }
            }
            Color backgroundColor = GUI.backgroundColor;
            if (flag)
            {
                GUI.backgroundColor = new Color(0.2f, 0.6f, 0.3f);
            }
            else if (ModSettings.SelectedPetId == 0)
            {
                GUI.backgroundColor = new Color(0.2f, 0.6f, 0.9f);
            }
            else
            {
                GUI.backgroundColor = new Color(0.9f, 0.6f, 0.2f);
            }
            GUILayout.Box(L("Selected: ") + text, new GUILayoutOption[]
            {
                GUILayout.Height(22f),
                GUILayout.ExpandWidth(true)
            });
            GUI.backgroundColor = backgroundColor;
            // The notice under the box explains that an owned selection gives farming nothing left
            // to do.
            if (flag)
            {
                GUILayout.Label(L("<color=#66FF66><b>PET ALREADY UNLOCKED & OWNED!</b></color>\nFarming is inactive for this pet. Pick an unowned pet or go back to Auto-Cycle."), GUI.skin.box, new GUILayoutOption[0]);
            }
            GUILayout.Space(2f);
            // The header text differs from the costume tab, but it toggles the same field, so
            // expanding setup here also expands it on the costume tab.
            this._farmSetupOpen = this.DrawSectionHeader(L("Setup: auto-buy, list filter"), this._farmSetupOpen);
            if (this._farmSetupOpen)
            {
                GUILayout.BeginVertical(GUI.skin.box, new GUILayoutOption[0]);
                GUI.backgroundColor = (ModSettings.PetAutoBuy ? new Color(0.2f, 0.85f, 0.3f) : new Color(0.5f, 0.5f, 0.5f));
                if (GUILayout.Button(L(ModSettings.PetAutoBuy ? L("Auto-Buy Pet with Gold when Unlocked: ENABLED") : L("Auto-Buy Pet: DISABLED")), new GUILayoutOption[]
                {
                    GUILayout.Height(24f)
                }))
                {
                    ModSettings.PetAutoBuy = !ModSettings.PetAutoBuy;
                    ModSettings.SavePreferences();
                }
                GUI.backgroundColor = (this._farmHideDone ? new Color(0.2f, 0.7f, 1f) : new Color(0.35f, 0.35f, 0.35f));
                if (GUILayout.Button(L(this._farmHideDone ? L("Filter: Hide Owned Pets") : L("Filter: Show All Pets")), new GUILayoutOption[]
                {
                    GUILayout.Height(20f)
                }))
                {
                    this._farmHideDone = !this._farmHideDone;
                }
                GUI.backgroundColor = oldBg;
                GUILayout.Label(L("Auto-Cycle order: <b>fewest kills still required first</b>, then the cheaper unlock requirement, then pet id."), new GUILayoutOption[0]);
                GUILayout.EndVertical();
            }
            this._farmListOpen = this.DrawSectionHeader(string.Format(L("Pet list ({0} farmable pets, fewest kills left first)"), petFarmOrder.Count), this._farmListOpen);
            if (this._farmListOpen)
            {
                GUILayout.BeginVertical(GUI.skin.box, new GUILayoutOption[0]);
                int num = 0;
                foreach (ModSettings.PetFarmEntry petFarmEntry2 in petFarmOrder)
                {
                    // The hide filter drops owned pets only. Pets that are ready to unlock but not
                    // yet bought stay visible.
                    if (!(this._farmHideDone && petFarmEntry2.Owned))
                    {
                        bool flag2 = ModSettings.SelectedPetId == petFarmEntry2.PetId;
                        // Tint priority: the selected pet is bright green, then owned pets are
                        // dark green, then pets with no kills remaining are gold, and everything
                        // else is grey.
                        if (flag2)
                        {
                            GUI.backgroundColor = new Color(0.2f, 0.85f, 0.3f);
                        }
                        else if (petFarmEntry2.Owned)
                        {
                            GUI.backgroundColor = new Color(0.22f, 0.42f, 0.25f);
                        }
                        else if (petFarmEntry2.RemainingKills <= 0)
                        {
                            GUI.backgroundColor = new Color(0.9f, 0.75f, 0.2f);
                        }
                        else
                        {
                            GUI.backgroundColor = new Color(0.35f, 0.35f, 0.35f);
                        }
                        // A pet that is not owned but has zero or negative remaining kills is
                        // shown as ready to unlock instead of a kill count.
                        string str = petFarmEntry2.Owned ? L("<color=#66FF66>[OWNED]</color>") : ((petFarmEntry2.RemainingKills <= 0) ? L("<color=#FFD700>[READY TO UNLOCK]</color>") : string.Format(L("<b>{0:N0} kills left</b>"), petFarmEntry2.RemainingKills));
                        // The stage text is built from PetFarmDifficulty, using the target stage
                        // and boss flag, only when a location was found. Otherwise it shows
                        // "Unknown". The boss or mob tag is shown either way.
                        if (GUILayout.Button(L(string.Format(L("#{0} <b>{1}</b> {2}{3}\nKills: {4:N0}/{5:N0} ({6:0.0}%) | Monster: {7} | Stage: {8} {9}"), new object[]
                        {
                            petFarmEntry2.PetId,
                            petFarmEntry2.Name,
                            str,
                            petFarmEntry2.Skipped ? L(" <color=#FF9999>[SKIPPED]</color>") : "",
                            petFarmEntry2.Kills,
                            petFarmEntry2.TargetKills,
                            petFarmEntry2.Percent,
                            petFarmEntry2.MonsterName,
                            petFarmEntry2.LocationFound ? ModSettings.ResolveDifficultyName(ModSettings.PetFarmDifficulty(petFarmEntry2.TargetStage, petFarmEntry2.IsBossStage)) + " " + LeagueStage.GetDisplay(petFarmEntry2.TargetStage) : L("Unknown"),
                            petFarmEntry2.IsBossStage ? L("[BOSS WAVE]") : L("[MOB WAVE]")
                        })), new GUILayoutOption[]
                        {
                            GUILayout.Height(34f),
                            GUILayout.ExpandWidth(true)
                        }))
                        {
                            // Same toggle as the costume list: clicking the selected pet clears it
                            // to 0 (auto-cycle), and clicking another pet selects it.
                            ModSettings.SelectedPetId = (flag2 ? 0 : petFarmEntry2.PetId);
                            ModSettings.SavePreferences();
                        }
                        num++;
                    }
                }
                GUI.backgroundColor = oldBg;
                // num counts the rows drawn. It is zero when the order is empty or the filter hid
                // every pet.
                if (num == 0)
                {
                    GUILayout.Label(L("<color=#66FF66><b>All farmable pets are unlocked and owned.</b></color>"), new GUILayoutOption[0]);
                }
                GUILayout.EndVertical();
            }
            // Details are shown only when the selected id was found in this pass's order.
            if (petFarmEntry != null)
            {
                this._farmDetailOpen = this.DrawSectionHeader(L("Selected pet details"), this._farmDetailOpen);
                if (this._farmDetailOpen)
                {
                    GUILayout.BeginVertical(GUI.skin.box, new GUILayoutOption[0]);
                    GUILayout.Label(L(string.Format("<b>#{0} {1}</b>", petFarmEntry.PetId, petFarmEntry.Name)), new GUILayoutOption[0]);
                    GUILayout.Label(L(string.Format(L("Unlock Monster: <b>{0}</b> (ID: {1})"), petFarmEntry.MonsterName, petFarmEntry.MonsterId)), new GUILayoutOption[0]);
                    GUILayout.Label(L(string.Format(L("Kills: <color=#66FF66><b>{0:N0} / {1:N0}</b></color> ({2:0.0}%) | Remaining: <b>{3:N0}</b>"), petFarmEntry.Kills, petFarmEntry.TargetKills, petFarmEntry.Percent, petFarmEntry.RemainingKills)), new GUILayoutOption[0]);
                    // This line adds the "(highest unlocked difficulty)" note to the same
                    // difficulty and stage formula used in the list rows.
                    GUILayout.Label(L(string.Format(L("Farm Stage: <b>{0}</b> {1}"), petFarmEntry.LocationFound ? ModSettings.ResolveDifficultyName(ModSettings.PetFarmDifficulty(petFarmEntry.TargetStage, petFarmEntry.IsBossStage)) + " " + LeagueStage.GetDisplay(petFarmEntry.TargetStage) + L(" (highest unlocked difficulty)") : L("Unknown"), petFarmEntry.IsBossStage ? L("[BOSS WAVE]") : L("[MOB WAVE]"))), new GUILayoutOption[0]);
                    // The cost line needs the entry's underlying pet data and is left out when Pet
                    // is null.
                    if (petFarmEntry.Pet != null)
                    {
                        GUILayout.Label(L(string.Format(L("Purchase Cost: <color=#FFD700><b>{0:N0} Gold</b></color> | Auto-Buy: <b>{1}</b>"), petFarmEntry.Pet.CostGold, ModSettings.PetAutoBuy ? L("ENABLED") : L("DISABLED"))), new GUILayoutOption[0]);
                    }
                    GUILayout.EndVertical();
                }
            }
            GUILayout.Space(4f);
            GUILayout.Label(L("<b>Pet Farming:</b> Automatically navigates to the required stages to defeat target monsters and accumulate required kills for unowned pets. Auto-cycle starts with the pet that needs the fewest remaining kills."), new GUILayoutOption[0]);
        }
    }
}
