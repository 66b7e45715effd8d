/*
 * Draws the Boxes tab of an IMGUI mod menu for chest auto-opening. Its toggles and slider write
 * auto-open settings into ModSettings and save them at once. It shows live counts of stored boxes
 * of kinds 0, 1 and 2, read from the Player singleton, and a button that opens them through
 * OpenAllBoxesNow. Below that come lifetime totals, a per-tier gear breakdown built by
 * FormatRarityTier, and up to 30 records from ModSettings.BoxHistory, read under a lock on that
 * list. As with any GUILayout code, each control is drawn and its click is handled in the same
 * call.
 */
using TordeTec;
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace BrateBex;

public partial class ModMenu : MonoBehaviour
{
    // =========================================================================
    //  Boxes tab (auto-open chests + drop history)
    // =========================================================================
    private void DrawBoxesTab()
    {
        GUILayout.Label(L("-- AUTO-OPEN CHESTS --"), _headerStyle);

        // Each coloured button tints GUI.backgroundColor, and this saved value is put back
        // afterwards; without the restore, the last tint would carry over to every control drawn
        // later.
        Color oldColor = GUI.backgroundColor;

        // Auto Open Toggle / 1-by-1 / Batch
        GUILayout.BeginHorizontal();
        // Green when enabled and red when disabled; a click flips the flag and saves it
        // immediately.
        GUI.backgroundColor = ModSettings.AutoOpenBoxes ? new Color(0.2f, 0.85f, 0.3f) : new Color(0.85f, 0.2f, 0.2f);
        if (GUILayout.Button(L(ModSettings.AutoOpenBoxes ? L("Auto-Open: ENABLED") : L("Auto-Open: DISABLED")), new GUILayoutOption[] { GUILayout.Height(24f) }))
        {
            ModSettings.AutoOpenBoxes = !ModSettings.AutoOpenBoxes;
            ModSettings.SavePreferences();
        }

        // The 1 by 1 and Batch buttons act as a radio pair over the single AutoOpenBatch flag: the
        // selected one is blue and the other grey, and clicking either one sets the flag rather
        // than toggling it.
        GUI.backgroundColor = !ModSettings.AutoOpenBatch ? new Color(0.2f, 0.7f, 1f) : new Color(0.4f, 0.4f, 0.4f);
        if (GUILayout.Button(L("1 by 1"), new GUILayoutOption[] { GUILayout.Width(70f), GUILayout.Height(24f) }))
        {
            ModSettings.AutoOpenBatch = false;
            ModSettings.SavePreferences();
        }

        GUI.backgroundColor = ModSettings.AutoOpenBatch ? new Color(0.2f, 0.7f, 1f) : new Color(0.4f, 0.4f, 0.4f);
        if (GUILayout.Button(L("Batch"), new GUILayoutOption[] { GUILayout.Width(70f), GUILayout.Height(24f) }))
        {
            ModSettings.AutoOpenBatch = true;
            ModSettings.SavePreferences();
        }
        GUI.backgroundColor = oldColor;
        GUILayout.EndHorizontal();

        // Interval slider
        GUILayout.BeginHorizontal();
        GUILayout.Label(L(string.Format(L("Interval: <color=#66FF66><b>{0:0.00}s</b></color>"), ModSettings.AutoOpenInterval)), new GUILayoutOption[] { GUILayout.Width(110f) });
        float rawInterval = GUILayout.HorizontalSlider(ModSettings.AutoOpenInterval, 0.05f, 3.0f);
        // The raw slider value, from 0.05 to 3.0 seconds, is rounded to two decimals and written
        // only when it moves more than 0.01 from the stored value, so an idle redraw never calls
        // SavePreferences. Example: stored 0.50 and slider 0.503 rounds to 0.50, so nothing is
        // saved; dragging to 0.527 gives 0.53, and 0.53 is stored and saved.
        float roundedInterval = (float)Math.Round(rawInterval, 2);
        if (Math.Abs(roundedInterval - ModSettings.AutoOpenInterval) > 0.01f)
        {
            ModSettings.AutoOpenInterval = roundedInterval;
            ModSettings.SavePreferences();
        }
        GUILayout.EndHorizontal();

        // Manual Open button
        GUILayout.Space(4f);
        // The counts start at zero and any exception while reading the player or its storage is
        // swallowed, so the tab still draws, showing zeros, when no player is available.
        int normalCount = 0;
        int stageCount = 0;
        int bossCount = 0;
        try
        {
            Player player = TordeTec.SingletonObject<Player>.Instance;
            if (player != null && player.Storage != null)
            {
                normalCount = player.Storage.GetRandomBoxCount(0);
                stageCount = player.Storage.GetRandomBoxCount(1);
                bossCount = player.Storage.GetRandomBoxCount(2);
            }
        }
        catch { }

        GUILayout.BeginHorizontal(GUI.skin.box);
        GUILayout.Label(L(string.Format(L("Normal: <b>{0}</b> | Stage: <b>{1}</b> | Boss: <b>{2}</b>"), normalCount, stageCount, bossCount)));
        GUI.backgroundColor = new Color(1f, 0.6f, 0.1f);
        if (GUILayout.Button(L("Open Stash Now"), new GUILayoutOption[] { GUILayout.Width(120f), GUILayout.Height(22f) }))
        {
            OpenAllBoxesNow();
        }
        GUI.backgroundColor = oldColor;
        GUILayout.EndHorizontal();

        // ---- Stats & History ------------------------------------------------
        GUILayout.Space(4f);
        GUILayout.Label(L("-- CHEST DROPS & HISTORY --"), _headerStyle);

        GUILayout.BeginVertical(GUI.skin.box);
        GUILayout.Label(L(string.Format(L("Chests: <b><color=#66FF66>{0:N0}</color></b> | Gold: <b><color=#FFD700>+{1:N0}</color></b> | Gears: <b><color=#BA55D3>{2:N0}</color></b> | Items: <b>{3:N0}</b>"),
            ModSettings.TotalChestsOpened, ModSettings.TotalGoldFromChests, ModSettings.TotalGearsFromChests, ModSettings.TotalItemsFromChests)));

        // Rarity breakdown: tiers 1-8 in two rows of four.
        GUILayout.Space(2f);
        GUILayout.Label(L("<b>Rarity Statistics & Drops Breakdown:</b>"), _subHeaderStyle);
        // This total is the denominator for every tier's percentage.
        long gearsTotal = ModSettings.TotalGearsFromChests;
        for (int rarityRow = 0; rarityRow < 2; rarityRow++)
        {
            GUILayout.BeginHorizontal();
            // For rarityRow 0 the loop runs tiers 1 to 4; for rarityRow 1 it runs 1*4+1 to 1*4+4,
            // that is 5 to 8.
            for (int tier = rarityRow * 4 + 1; tier <= rarityRow * 4 + 4; tier++)
                GUILayout.Label(L(FormatRarityTier(ModSettings.ResolveGradeTierLabel(tier), tier,
                    ModSettings.ResolveGradeColor(tier), gearsTotal)));
            GUILayout.EndHorizontal();
        }

        // History entries (newest at top)
        GUILayout.Space(4f);
        GUILayout.BeginHorizontal();
        // The header shows the full history size, while the list below is capped at 30.
        GUILayout.Label(L(string.Format(L("Logs ({0}):"), ModSettings.BoxHistory.Count)), _subHeaderStyle);
        if (GUILayout.Button(L("Clear History"), new GUILayoutOption[] { GUILayout.Width(90f), GUILayout.Height(20f) }))
        {
            ModSettings.ClearBoxHistory();
        }
        if (GUILayout.Button(L("Reset Stats"), new GUILayoutOption[] { GUILayout.Width(80f), GUILayout.Height(20f) }))
        {
            ModSettings.ResetBoxStats();
        }
        GUILayout.EndHorizontal();
        GUILayout.EndVertical();

        if (ModSettings.BoxHistory.Count == 0)
        {
            GUILayout.Label(L("<i>(No chests opened yet in this session)</i>"));
        }
        else
        {
            // Indexing happens inside lock(ModSettings.BoxHistory), so these reads are serialized
            // with any other code that locks the same list instance; the Count check above is made
            // outside the lock.
            lock (ModSettings.BoxHistory)
            {
                // With 45 records, indices 0 to 29 are drawn and the rest appear only in the
                // header count.
                int show = Math.Min(ModSettings.BoxHistory.Count, 30);
                for (int i = 0; i < show; i++)
                {
                    BoxOpenRecord rec = ModSettings.BoxHistory[i];
                    // A null entry is skipped but still uses one of the 30 slots.
                    if (rec == null) continue;

                    GUILayout.BeginVertical(GUI.skin.box);

                    // Kind 2 is magenta and tagged Act Boss, kind 1 is blue and tagged Stage Boss,
                    // and any other kind is white and tagged Chest.
                    string kindHex = rec.BoxKind == 2 ? "#FF55FF" : (rec.BoxKind == 1 ? "#55AAFF" : "#FFFFFF");
                    string kindText = rec.BoxKind == 2 ? L("[Act Boss]") : (rec.BoxKind == 1 ? L("[Stage Boss]") : L("[Chest]"));

                    GUILayout.BeginHorizontal();
                    GUILayout.Label(L($"<color=#888888>[{rec.Timestamp:HH:mm:ss}]</color> {kindText} <color={kindHex}><b>{rec.BoxName}</b></color> <color=#FFFF66>x{rec.OpenedCount}</color>"));
                    // Gold gets its own fixed-width label only when it is positive.
                    if (rec.GoldGained > 0)
                    {
                        GUILayout.Label(L($"<color=#FFD700>+{rec.GoldGained:N0} G</color>"), new GUILayoutOption[] { GUILayout.Width(100f) });
                    }
                    GUILayout.EndHorizontal();

                    if (rec.Drops != null && rec.Drops.Count > 0)
                    {
                        for (int d = 0; d < rec.Drops.Count; d++)
                        {
                            BoxDropItem item = rec.Drops[d];
                            // Drops named Gold are left out here, because the record's gold is
                            // shown on the header row through GoldGained.
                            if (item == null || item.Name == "Gold") continue;

                            if (item.IsGear)
                            {
                                // The slot prefix is added only when SlotType is non-empty;
                                // otherwise the name follows the grade directly.
                                string slotStr = !string.IsNullOrEmpty(item.SlotType) ? $"<color=#999999>[{item.SlotType}]</color> " : "";
                                // Gear lines show grade, slot and item level; non-gear lines show
                                // grade and stack count instead.
                                GUILayout.Label(L(string.Format(L("   [Gear] <color={0}><b>[{1}]</b></color> {2}<color={0}><b>{3}</b></color> <color=#888888>(Item Lv.{4})</color>"),
                                    item.ColorHex, item.GradeName, slotStr, item.Name, item.Level)));
                            }
                            else
                            {
                                GUILayout.Label(L(string.Format(L("   [Item] <color={0}><b>[{1}] {2}</b></color> <color=#FFFF66>x{3:N0}</color>"),
                                    item.ColorHex, item.GradeName, item.Name, item.Count)));
                            }
                        }
                    }

                    GUILayout.EndVertical();
                }
            }
        }
    }

    /// <summary>
    /// Formats one tier as its coloured label plus the gear count for that tier, taken from
    /// ModSettings.GearCountsByTier, and that count's share of the total. A tier outside the array
    /// counts as 0, and a total of 0 gives 0.0% rather than a division by zero. Example: 25 of 200
    /// gears gives 12.5%.
    /// </summary>
    private string FormatRarityTier(string label, int tier, string hex, long total)
    {
        long c = (tier >= 0 && tier < ModSettings.GearCountsByTier.Length) ? ModSettings.GearCountsByTier[tier] : 0L;
        double pct = total > 0 ? ((double)c / total) * 100.0 : 0.0;
        return $"<color={hex}><b>{label}</b></color>: {c:N0} <color=#AAAAAA>({pct:0.0}%)</color>";
    }

    private void OpenAllBoxesNow()
    {
        try
        {
            Player player = TordeTec.SingletonObject<Player>.Instance;
            // Nothing is opened unless the player and storage exist, no box opening is already
            // running and the inventory is not full.
            if (player != null && player.Storage != null && !player.IsBoxOpenRunning && !player.IsInventoryFull())
            {
                // Open the whole stock of the first box kind that has any
                for (int kind = 0; kind < 3; kind++)
                {
                    int count = player.Storage.GetRandomBoxCount(kind);
                    if (count > 0)
                    {
                        player.OpenRandomBoxOnline(kind, count);
                        // Only one kind is opened per click. Example: counts 0, 4 and 2 skip kind
                        // 0, open all 4 of kind 1 in one call, and leave kind 2 for a later click.
                        break;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // The exception is logged rather than rethrown, so it never escapes into the GUI draw
            // that triggered the button.
            Debug.LogError("[BrateBex] Error opening boxes: " + ex);
        }
    }

}
