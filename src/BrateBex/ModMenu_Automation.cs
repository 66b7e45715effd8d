/*
 * Draws the IMGUI sections of the mod menu for prize draws and the kingdom lottery, star chart
 * auto-buying, gear target farming, and a reusable grade-toggle matrix. Nearly every control reads
 * a ModSettings field, compares the widget's result with it, and only on a difference writes the
 * field back and calls SavePreferences. Because immediate-mode GUI redraws every pass, values that
 * must persist between frames live either in ModSettings or in the menu's _gt fields: search text,
 * filters, page and cached list. BuildGearTargetList caches its filtered list by a key made of the
 * filter values, so the per-frame tab redraw rebuilds it only when a filter or the unlocked
 * difficulty changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TordeTec;
using FreeNet;
using GameStruct;
using BrateBex.Network;
using BrateBex.Network.V2;
using BrateBex.Network.V2.NetData;

namespace BrateBex
{
    public partial class ModMenu : MonoBehaviour
    {
        /// <summary>
        /// Runs on every GUI pass. The compare-then-save pattern means preferences are written only
        /// on the frame a control actually changes.
        /// </summary>
        private void DrawDrawsSection()
        {
            GUILayout.Label(L("-- PRIZE DRAW & KINGDOM LOTTERY --"), _headerStyle);

            GUILayout.BeginVertical(GUI.skin.box);

            GUILayout.Label(L("<b>Prize Draw</b>: uses every daily draw automatically. Each draw costs gold and always gives the participation reward."));
            bool prizeOn = ToggleButton(ModSettings.AutoPrizeDraw, L("Auto Prize Draw: ENABLED"), L("Auto Prize Draw: DISABLED"));
            if (prizeOn != ModSettings.AutoPrizeDraw) { ModSettings.AutoPrizeDraw = prizeOn; ModSettings.SavePreferences(); }

            // The reserve field is passed by ref, so the row edits the ModSettings value in place.
            GoldReserveRow(L("Keep at least (gold)"), ref ModSettings.PrizeGoldReserve);

            bool stockOnly = GUILayout.Toggle(ModSettings.PrizeOnlyWithStock, L(" Only draw while at least one prize rank still has stock"));
            if (stockOnly != ModSettings.PrizeOnlyWithStock) { ModSettings.PrizeOnlyWithStock = stockOnly; ModSettings.SavePreferences(); }

            // Status is shown only while auto prize draw is on. The last result and the session
            // count stay visible after it is turned off.
            if (ModSettings.AutoPrizeDraw)
                GUILayout.Label(L("Status: ") + L(ModSettings.PrizeStatus));
            if (!string.IsNullOrEmpty(ModSettings.PrizeLast))
                GUILayout.Label(L("Last: ") + L(ModSettings.PrizeLast));
            // The format string is localized before the numbers are filled in, and the finished
            // sentence is passed through L again.
            if (ModSettings.PrizeDrawsDone > 0)
                GUILayout.Label(L(string.Format(L("This session: {0} draws, {1} prizes won."), ModSettings.PrizeDrawsDone, ModSettings.PrizeWins)));

            GUILayout.Space(6);

            GUILayout.Label(L("<b>Kingdom Lottery</b>: enters every hourly round automatically."));
            GUILayout.Label(L("<color=#AAAAAA>The server draws the winning number after the round closes. The game never receives the seed, so no number can be predicted: each of the 81 numbers (11-99, no zero digit) has the same 1/81 chance every round, whatever came before. Random and fixed picks win equally often.</color>"));

            bool lotteryOn = ToggleButton(ModSettings.AutoLottery, L("Auto Kingdom Lottery: ENABLED"), L("Auto Kingdom Lottery: DISABLED"));
            if (lotteryOn != ModSettings.AutoLottery) { ModSettings.AutoLottery = lotteryOn; ModSettings.SavePreferences(); }

            GUILayout.BeginHorizontal();
            GUILayout.Label(L("Number:"), GUILayout.Width(60));
            // PickButton's result is treated as a click. Selecting a mode stores it and saves at
            // once.
            if (PickButton(ModSettings.LotteryMode == LotteryPickMode.Random, L("Random each round"), GUILayout.Height(22)))
            { ModSettings.LotteryMode = LotteryPickMode.Random; ModSettings.SavePreferences(); }
            if (PickButton(ModSettings.LotteryMode == LotteryPickMode.Fixed, L("Fixed: ") + ModSettings.LotteryFixedNumber, GUILayout.Height(22)))
            { ModSettings.LotteryMode = LotteryPickMode.Fixed; ModSettings.SavePreferences(); }
            if (ModSettings.LotteryMode == LotteryPickMode.Fixed)
            {
                // The stored fixed number is split into digits. For example, 47 gives tens 4 and
                // ones 7.
                int tens = ModSettings.LotteryFixedNumber / 10;
                int ones = ModSettings.LotteryFixedNumber % 10;
                // Each digit wraps within 1..9. Tens - at 1 goes to 9, and Ones + at 9 goes to 1,
                // so these buttons never produce a zero digit.
                if (GUILayout.Button(L("Tens -"), GUILayout.Width(56))) tens = tens <= 1 ? 9 : tens - 1;
                if (GUILayout.Button(L("Tens +"), GUILayout.Width(56))) tens = tens >= 9 ? 1 : tens + 1;
                if (GUILayout.Button(L("Ones -"), GUILayout.Width(56))) ones = ones <= 1 ? 9 : ones - 1;
                if (GUILayout.Button(L("Ones +"), GUILayout.Width(56))) ones = ones >= 9 ? 1 : ones + 1;
                // The clamps also repair a stored value outside that form. A stored 40 becomes 41
                // and a stored 0 becomes 11; the differing pick is then saved on the first frame
                // Fixed mode is shown.
                int pick = Mathf.Clamp(tens, 1, 9) * 10 + Mathf.Clamp(ones, 1, 9);
                if (pick != ModSettings.LotteryFixedNumber)
                { ModSettings.LotteryFixedNumber = pick; ModSettings.SavePreferences(); }
            }
            GUILayout.EndHorizontal();

            if (ModSettings.AutoLottery)
                GUILayout.Label(L("Status: ") + L(ModSettings.LotteryStatus));
            if (!string.IsNullOrEmpty(ModSettings.LotteryLast))
                GUILayout.Label(L("Last: ") + L(ModSettings.LotteryLast));
            if (ModSettings.LotteryEntries > 0)
                GUILayout.Label(L(string.Format(L("This session: {0} entries, {1} wins."), ModSettings.LotteryEntries, ModSettings.LotteryWins)));
            // The stored history is joined in its stored order as a comma-separated list.
            if (ModSettings.LotteryHistory.Count > 0)
                GUILayout.Label(L("Recent winning numbers: ") + string.Join(", ", ModSettings.LotteryHistory.Select(x => x.ToString()).ToArray()));

            GUILayout.EndVertical();
            GUILayout.Space(8);
        }

        /// <summary>
        /// Same per-frame compare-then-save pattern as the draws section, for the star chart buying
        /// options and their live status lines.
        /// </summary>
        private void DrawStarChartSection()
        {
            GUILayout.Label(L("-- STAR CHART (CONSTELLATIONS) AUTOMATION --"), _headerStyle);

            GUILayout.BeginVertical(GUI.skin.box);
            GUILayout.Label(L("Buys star chart levels with gold. Stars add to the same bonus pool as orbs. A chart shows up once you reach its reveal stage."));

            GUILayout.BeginHorizontal();
            bool starsOn = ToggleButton(ModSettings.AutoBuyStars, L("Auto-Buy Stars: ENABLED"), L("Auto-Buy Stars: DISABLED"));
            if (starsOn != ModSettings.AutoBuyStars) { ModSettings.AutoBuyStars = starsOn; ModSettings.SavePreferences(); }
            // The background colour is saved and restored so that the blue tint applies only to
            // the Buy 1 Star button.
            Color prevBg = GUI.backgroundColor;
            GUI.backgroundColor = new Color(0.2f, 0.6f, 0.9f);
            if (GUILayout.Button(L("Buy 1 Star"), GUILayout.Height(26), GUILayout.Width(110)))
                ModSettings.PerformStarBuy(true);
            GUI.backgroundColor = prevBg;
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            GUILayout.Label(L("Focus:"), GUILayout.Width(50));
            // Button index f is cast straight to StarChartFocus, so the order of _starFocusNames
            // must match the enum's integer values.
            for (int f = 0; f < _starFocusNames.Length; f++)
            {
                if (PickButton((int)ModSettings.StarFocus == f, _starFocusNames[f], GUILayout.Height(22)))
                { ModSettings.StarFocus = (StarChartFocus)f; ModSettings.SavePreferences(); }
            }
            GUILayout.EndHorizontal();
            string focusHelp;
            // Any focus without its own case, including the one shown first by default, gets the
            // general description.
            switch (ModSettings.StarFocus)
            {
                case StarChartFocus.Combat: focusHelp = L("Attack, armor, speed and combat keystones. Each option is scored by the real party power gain (game stat calculator, active heroes) per gold."); break;
                case StarChartFocus.Gold: focusHelp = L("Gold gain, offline gold and cube alchemy gold stars."); break;
                case StarChartFocus.Exp: focusHelp = L("EXP gain, offline EXP and cube EXP stars."); break;
                case StarChartFocus.Loot: focusHelp = L("Chest drop rate, chest capacity and inventory slot stars."); break;
                case StarChartFocus.CheapestFirst: focusHelp = L("Always the cheapest star level. Most levels for your gold."); break;
                case StarChartFocus.CompleteCharts: focusHelp = L("Finishes the chart closest to 100% first (keystone tiers are at 33%, 66% and 100%)."); break;
                default: focusHelp = L("Every star counts. Combat stars are scored by real party power gain, gold/EXP/loot stars by the game's reward formulas and your current bonuses. Keystone tiers are planned as a group of stars. Best gain per gold first; party power weighs most, then gold, EXP, loot."); break;
            }
            GUILayout.Label(L("<color=#AAAAAA>" + focusHelp + "</color>"));
            // The Balanced fallback option appears only for focuses whose integer value lies
            // between Combat and Loot inclusive. This relies on those focus values being
            // contiguous in the enum.
            if ((int)ModSettings.StarFocus >= (int)StarChartFocus.Combat && (int)ModSettings.StarFocus <= (int)StarChartFocus.Loot)
            {
                bool fb = GUILayout.Toggle(ModSettings.StarFallbackBalanced, L(" When this focus is maxed, continue with Balanced"));
                if (fb != ModSettings.StarFallbackBalanced) { ModSettings.StarFallbackBalanced = fb; ModSettings.SavePreferences(); }
            }

            GoldReserveRow(L("Keep at least (gold)"), ref ModSettings.StarGoldReserve);

            GUILayout.BeginHorizontal();
            GUILayout.Label(L(string.Format(L("Max share of spare gold per star: <b>{0}%</b>"), ModSettings.StarMaxGoldPct)), GUILayout.Width(260));
            // Only these four presets can be picked here. A stored value outside them is kept, but
            // no button shows as selected.
            foreach (int pct in new int[] { 10, 25, 50, 100 })
            {
                if (PickButton(ModSettings.StarMaxGoldPct == pct, pct + "%", GUILayout.Height(20)))
                { ModSettings.StarMaxGoldPct = pct; ModSettings.SavePreferences(); }
            }
            GUILayout.EndHorizontal();
            GUILayout.Label(L("<color=#AAAAAA>Orb auto-buy also spends gold. A lower share leaves gold for orbs; 100% spends everything above the reserve.</color>"));

            if (!string.IsNullOrEmpty(ModSettings.StarStatus))
                GUILayout.Label(L("Status: ") + L(ModSettings.StarStatus));
            if (!string.IsNullOrEmpty(ModSettings.StarNext))
                GUILayout.Label(L(ModSettings.StarNext));
            // StarTop lines are shown in grey under the next-star line, one label each.
            foreach (string line in ModSettings.StarTop)
                GUILayout.Label("<color=#AAAAAA>" + L(line) + "</color>");
            if (ModSettings.StarsBought > 0)
                GUILayout.Label(L(string.Format(L("Stars bought this session: {0}"), ModSettings.StarsBought)));

            GUILayout.EndVertical();
        }

        /// <summary>
        /// Returns the gear matching the current search, slot, class, grade and unlocked filters,
        /// sorted for paging. The key joins every filter plus maxDiff, so an unchanged key returns
        /// the previous list object as is. Any change rebuilds the list and sends the view back to
        /// page 0.
        /// </summary>
        private List<GearItemData> BuildGearTargetList(CommonData cd, int maxDiff)
        {
            string cacheKey = _gtSearch + "|" + _gtSlot + "|" + _gtClass + "|" + _gtGrade + "|" + _gtOnlyUnlocked + "|" + maxDiff;
            if (cacheKey == _gtCacheKey) return _gtList;
            _gtCacheKey = cacheKey;
            _gtPage = 0;

            List<GearItemData> list = new List<GearItemData>();
            if (cd != null && cd.gearData != null)
            {
                // The search term is trimmed and lowercased. An empty term skips name filtering.
                string term = (_gtSearch ?? "").Trim().ToLowerInvariant();
                foreach (GearItemData gear in cd.gearData.Values)
                {
                    // Entries with a non-positive NativeLevel are never listed.
                    if (gear == null || gear.NativeLevel <= 0) continue;
                    if (!string.IsNullOrEmpty(_gtSlot) && gear.SlotType != _gtSlot) continue;
                    // Gear with no CreatureType counts as "COMMON", so choosing that class filter
                    // also matches them.
                    if (!string.IsNullOrEmpty(_gtClass) && (gear.CreatureType ?? "COMMON") != _gtClass) continue;
                    // A grade of 0 means any grade. Otherwise the gear must be farmable at that
                    // tier.
                    if (_gtGrade > 0 && !ModSettings.IsGearTierFarmable(gear, _gtGrade)) continue;
                    // The difficulty is derived from the gear's native level and compared with the
                    // highest difficulty the player has unlocked.
                    if (_gtOnlyUnlocked && GameStruct.GearDomainRules.DifficultyOfNativeLevel(gear.NativeLevel) > maxDiff) continue;
                    // Both sides are lowercased before the ordinal IndexOf, which makes this a
                    // case-insensitive substring match on the resolved name.
                    if (term.Length > 0 && ModSettings.ResolveGearName(gear.Id).ToLowerInvariant().IndexOf(term, StringComparison.Ordinal) < 0) continue;
                    list.Add(gear);
                }
            }
            // Sorting by level, then slot (ordinal), then Id gives a fixed order, so the same
            // filters always put the same gear on the same page.
            list.Sort(delegate(GearItemData a, GearItemData b)
            {
                if (a.NativeLevel != b.NativeLevel) return a.NativeLevel.CompareTo(b.NativeLevel);
                int c = string.CompareOrdinal(a.SlotType, b.SlotType);
                return c != 0 ? c : a.Id.CompareTo(b.Id);
            });
            _gtList = list;
            return list;
        }

        /// <summary>
        /// oldBg is the caller's background colour. It is restored after each coloured button group
        /// so the tint does not leak into later controls.
        /// </summary>
        private void DrawGearTargetFarmingTab(Color oldBg)
        {
            Player player = SingletonObject<Player>.Instance;
            DataGame dg = SingletonObject<DataGame>.Instance;
            CommonData cd = dg != null ? dg.CommonData : null;
            // Until the Player and DataGame singletons and their common data exist, only a waiting
            // message is drawn.
            if (player == null || cd == null)
            {
                GUILayout.Label(L("Waiting for game data..."));
                return;
            }

            int maxDiff = 1;
            // If the unlocked-difficulty lookup throws, maxDiff stays 1, so "Only unlocked
            // difficulties" then keeps just gear at difficulty 1 or below.
            try { maxDiff = player.GetMaxUnlockedDifficultyForRules(); } catch { }

            // GearTargetId 0 means no target. A lookup that returns null also hides the target
            // panel.
            GearItemData target = ModSettings.GearTargetId > 0 ? cd.GetGearData(ModSettings.GearTargetId) : null;
            if (target != null)
            {
                // A stored tier of 0 falls back to the gear's default tier for display, ownership
                // counting and the selected-button highlight.
                int grade = ModSettings.GearTargetTier > 0 ? ModSettings.GearTargetTier : ModSettings.DefaultGearTargetTier(cd, target);
                GUILayout.BeginVertical(GUI.skin.box);
                GUILayout.Label(L(string.Format(L("<b>Target:</b> <color={0}><b>{1}</b></color>  Lv {2} | {3} | {4} | Owned at {5}+: <b>{6}</b>"),
                    ModSettings.ResolveGradeColor(grade), ModSettings.ResolveGearName(target.Id), target.NativeLevel,
                    target.SlotType, ModSettings.ClassLabel(target.CreatureType), ModSettings.ResolveGradeTierLabel(grade),
                    ModSettings.CountOwnedGear(player, target.Id, grade))));

                GUILayout.BeginHorizontal();
                GUILayout.Label(L("Grade:"), GUILayout.Width(50));
                Color gradePrev = GUI.contentColor;
                // One button per grade 1..8. Tiers where the target cannot be farmed are drawn
                // disabled, and the content colour is reset after each button.
                for (int g = 1; g <= 8; g++)
                {
                    bool valid = ModSettings.IsGearTierFarmable(target, g);
                    GUI.enabled = valid;
                    GUI.backgroundColor = (grade == g) ? new Color(0.9f, 0.7f, 0.2f) : new Color(0.3f, 0.3f, 0.3f);
                    GUI.contentColor = ModSettings.ResolveGradeUnityColor(g);
                    if (GUILayout.Button(L(ModSettings.ResolveGradeTierLabel(g)), GUILayout.Height(20)))
                    { ModSettings.GearTargetTier = g; ModSettings.SavePreferences(); }
                    GUI.contentColor = gradePrev;
                }
                GUI.enabled = true;
                GUI.backgroundColor = oldBg;
                GUILayout.EndHorizontal();

                GUILayout.BeginHorizontal();
                GUILayout.Label(L(string.Format(L("Stop when I own: <b>{0}</b>"), ModSettings.GearTargetCount)), GUILayout.Width(160));
                // The slider's float is rounded, so the stop count stays a whole number from 1 to
                // 20.
                int cnt = Mathf.RoundToInt(GUILayout.HorizontalSlider(ModSettings.GearTargetCount, 1, 20));
                if (cnt != ModSettings.GearTargetCount) { ModSettings.GearTargetCount = cnt; ModSettings.SavePreferences(); }
                // Clearing sets both id and tier to 0, which hides this panel from the next frame
                // on.
                if (GUILayout.Button(L("Clear Target"), GUILayout.Width(100)))
                {
                    ModSettings.GearTargetId = 0;
                    ModSettings.GearTargetTier = 0;
                    ModSettings.SavePreferences();
                }
                GUILayout.EndHorizontal();
                GUILayout.EndVertical();
            }

            GUILayout.Label(L("<b>Find Gear</b>"), _subHeaderStyle);
            GUILayout.BeginVertical(GUI.skin.box);
            GUILayout.BeginHorizontal();
            GUILayout.Label(L("Search:"), GUILayout.Width(55));
            _gtSearch = GUILayout.TextField(_gtSearch ?? "", GUILayout.Width(200));
            _gtOnlyUnlocked = GUILayout.Toggle(_gtOnlyUnlocked, L("Only unlocked difficulties"));
            GUILayout.EndHorizontal();
            // Slot filters are laid out seven per row. For example, 15 names give rows of 7, 7 and
            // 1.
            for (int i = 0; i < _gearSlotFilterNames.Length; i += 7)
            {
                GUILayout.BeginHorizontal();
                for (int j = i; j < Math.Min(i + 7, _gearSlotFilterNames.Length); j++)
                {
                    // Index 0 is the "any slot" entry and maps to an empty string, which
                    // BuildGearTargetList treats as no slot filter.
                    string val = j == 0 ? "" : _gearSlotFilterNames[j];
                    GUI.backgroundColor = (_gtSlot == val) ? new Color(0.9f, 0.7f, 0.2f) : new Color(0.35f, 0.35f, 0.35f);
                    if (GUILayout.Button(L(_gearSlotFilterNames[j]), GUILayout.Height(20))) _gtSlot = val;
                }
                GUI.backgroundColor = oldBg;
                GUILayout.EndHorizontal();
            }
            GUILayout.BeginHorizontal();
            for (int i = 0; i < _gtClassFilters.Length; i++)
            {
                string c = _gtClassFilters[i];
                GUI.backgroundColor = (_gtClass == c) ? new Color(0.9f, 0.7f, 0.2f) : new Color(0.35f, 0.35f, 0.35f);
                // The empty class filter is labelled "Any Class". Other entries use the readable
                // class label.
                if (GUILayout.Button(L(c == "" ? L("Any Class") : ModSettings.ClassLabel(c)), GUILayout.Height(20))) _gtClass = c;
            }
            GUI.backgroundColor = oldBg;
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            Color staticFilterGradePrev = GUI.contentColor;
            // Grade 0 is "Any Grade" and keeps the default text colour. Grades 1..8 are tinted
            // with their grade colour.
            for (int g = 0; g <= 8; g++)
            {
                GUI.backgroundColor = (_gtGrade == g) ? new Color(0.9f, 0.7f, 0.2f) : new Color(0.35f, 0.35f, 0.35f);
                if (g > 0) GUI.contentColor = ModSettings.ResolveGradeUnityColor(g);
                if (GUILayout.Button(L(g == 0 ? L("Any Grade") : ModSettings.ResolveGradeTierLabel(g)), GUILayout.Height(20))) _gtGrade = g;
                GUI.contentColor = staticFilterGradePrev;
            }
            GUI.backgroundColor = oldBg;
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();

            // The list is built after the filter buttons, so a filter clicked this frame takes
            // effect in the same pass.
            List<GearItemData> gears = BuildGearTargetList(cd, maxDiff);
            // Ceiling division with a minimum of one page. For a page size of 10, 25 gear give 3
            // pages and 0 gear give 1.
            int pages = Math.Max(1, (gears.Count + GearTargetPageSize - 1) / GearTargetPageSize);
            // This keeps the page in range when the list shrinks while the cache key stays the
            // same.
            _gtPage = Mathf.Clamp(_gtPage, 0, pages - 1);

            GUILayout.BeginHorizontal();
            GUILayout.Label(L(string.Format(L("<b>{0}</b> gear found | page {1}/{2}"), gears.Count, _gtPage + 1, pages)));
            // Prev is disabled on the first page and Next on the last, so a click cannot leave the
            // range.
            GUI.enabled = _gtPage > 0;
            if (GUILayout.Button(L("< Prev"), GUILayout.Width(70))) _gtPage--;
            GUI.enabled = _gtPage < pages - 1;
            if (GUILayout.Button(L("Next >"), GUILayout.Width(70))) _gtPage++;
            GUI.enabled = true;
            GUILayout.EndHorizontal();

            int start = _gtPage * GearTargetPageSize;
            for (int i = start; i < Math.Min(start + GearTargetPageSize, gears.Count); i++)
            {
                GearItemData gear = gears[i];
                // Each row uses the grade filter if one is set, or else the gear's default tier.
                // The drop location is looked up only when that grade is positive.
                int rowGrade = _gtGrade > 0 ? _gtGrade : ModSettings.DefaultGearTargetTier(cd, gear);
                ModSettings.GearTargetLocation loc = rowGrade > 0 ? ModSettings.GetGearTargetLocation(cd, gear.Id, rowGrade) : null;
                // A found location shows difficulty, the stage range and, for accessories, a
                // boss-chest tag. Otherwise the row says there is no drop at this grade.
                string where = (loc != null && loc.Found)
                    ? string.Format("{0} {1} ~ {2}{3}", ModSettings.ResolveDifficultyName(loc.Difficulty),
                        LeagueStage.GetDisplay(loc.MinStage), LeagueStage.GetDisplay(loc.MaxStage),
                        loc.IsAccessory ? L(" [boss chest]") : "")
                    : L("<color=#888888>no drop at this grade</color>");
                // The row of the current target is highlighted green.
                GUI.backgroundColor = ModSettings.GearTargetId == gear.Id ? new Color(0.2f, 0.85f, 0.3f) : new Color(0.3f, 0.3f, 0.3f);
                string label = string.Format(L("<color={0}><b>{1}</b></color>  <color=#AAAAAA>Lv {2} | {3} | {4}</color>  -  {5}"),
                    ModSettings.ResolveGradeColor(rowGrade), ModSettings.ResolveGearName(gear.Id), gear.NativeLevel, gear.SlotType, ModSettings.ClassLabel(gear.CreatureType), where);
                // Clicking a row makes it the target at the grade shown in that row and saves.
                if (GUILayout.Button(L(label), GUILayout.Height(22)))
                {
                    ModSettings.GearTargetId = gear.Id;
                    ModSettings.GearTargetTier = rowGrade;
                    ModSettings.SavePreferences();
                }
            }
            GUI.backgroundColor = oldBg;
        }

        /// <summary>
        /// Draws one row of grade buttons (grades 1..8 as columns) per entry in rows. It edits the
        /// jagged array m in place and returns true when any cell changed, so the caller can save.
        /// A null valid lets every cell be toggled.
        /// </summary>
        private bool DrawGradeMatrix(string[] rows, bool[][] m, Color onColor, Func<int, int, bool> valid = null)
        {
            bool changed = false;
            // Below 900 pixels of window width, the buttons show short "T1".."T8" labels, with a
            // coloured grade legend above them.
            bool compact = _windowRect.width < 900f;
            Color prevBg = GUI.backgroundColor;
            Color prevFg = GUI.contentColor;
            if (compact)
            {
                List<string> grades = new List<string>();
                for (int g = 1; g <= 8; g++)
                    grades.Add(ModSettings.ColoredGradeLabel(g));
                GUILayout.Label(L("<size=11>" + string.Join("  ", grades.ToArray()) + "</size>"));
            }
            // Stops at the shorter of rows and m, so a mismatched length cannot index past either.
            for (int r = 0; r < rows.Length && r < m.Length; r++)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label(L(rows[r]), GUILayout.Width(75));
                // Only valid cells decide allOn. An invalid cell that is off does not keep the row
                // from counting as all on.
                bool allOn = true;
                for (int c = 0; c < m[r].Length; c++)
                    if ((valid == null || valid(r, c)) && !m[r][c]) { allOn = false; break; }
                GUI.backgroundColor = new Color(0.35f, 0.35f, 0.35f);
                if (GUILayout.Button(L(allOn ? L("None") : L("All")), GUILayout.Width(42), GUILayout.Height(20)))
                {
                    // "All" sets every valid cell and forces invalid cells off, while "None"
                    // clears the whole row. For example, validity [T,T,F] with values [T,T,F]
                    // reads as all on, so the button shows "None" and a click clears the row.
                    for (int c = 0; c < m[r].Length; c++) m[r][c] = (!allOn && (valid == null || valid(r, c)));
                    changed = true;
                }
                for (int c = 0; c < m[r].Length; c++)
                {
                    // An invalid cell is disabled and drawn dark even if its stored value is true.
                    // Column c stands for grade c+1.
                    bool v = valid == null || valid(r, c);
                    GUI.enabled = v;
                    GUI.backgroundColor = (v && m[r][c]) ? onColor : new Color(0.25f, 0.25f, 0.25f);
                    GUI.contentColor = ModSettings.ResolveGradeUnityColor(c + 1);
                    if (GUILayout.Button(L(compact ? "T" + (c + 1) : ModSettings.ResolveGradeTierLabel(c + 1)), GUILayout.Height(20)))
                    {
                        m[r][c] = !m[r][c];
                        changed = true;
                    }
                    GUI.contentColor = prevFg;
                }
                GUI.enabled = true;
                GUI.backgroundColor = prevBg;
                GUILayout.EndHorizontal();
            }
            // The colours read at entry are restored so the matrix leaves GUI state as it found
            // it.
            GUI.backgroundColor = prevBg;
            GUI.contentColor = prevFg;
            return changed;
        }

        /// <summary>
        /// Maps a material rule to the background colour of its button. Any rule without its own
        /// case gets the neutral grey used for unselected buttons.
        /// </summary>
        private static Color MaterialRuleColor(MaterialRule rule)
        {
            switch (rule)
            {
                case MaterialRule.Keep: return new Color(0.2f, 0.6f, 1f);
                case MaterialRule.NeverSell: return new Color(0.2f, 0.75f, 0.4f);
                case MaterialRule.NeverCombine: return new Color(0.75f, 0.6f, 0.2f);
                case MaterialRule.AlwaysSell: return new Color(0.85f, 0.3f, 0.3f);
                default: return new Color(0.35f, 0.35f, 0.35f);
            }
        }
    }
}
