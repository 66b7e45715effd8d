/*
 * Drives the stage bots and the goal farm from TickFarming. Each call counts down the stage-move
 * cooldown and runs the goal farm. Once per accumulated second it dispatches to the tick for
 * CurrentFarmingMode, but only after the Player, DataGame and Battle singletons are loaded. The
 * bots report through FarmingStatusText, FarmingTargetText and FarmingProgressText and move the
 * party through RunDropStagePlan or EnsureAtStage. The goal farm pauses whenever a bot is active.
 * The lottery tick is a separate timed loop; its state lives in static fields that the ApiClient
 * coroutine callbacks update.
 */
using System;
using System.Collections.Generic;
using GameStruct;
using TordeTec;
using UnityEngine;

namespace BrateBex
{
    /// <summary>The stage bots' dispatcher and the ticks that were missing (costume, gear target, act boss rotation, goal farm, lottery).</summary>
    public static partial class ModSettings
    {
        /// <summary>Switches the stage bot; the mover may act at once.</summary>
        public static void SetFarmingMode(FarmingMode mode)
        {
            // Changing modes resets the report strings, clears the move cooldown and primes the
            // timer, then saves so the choice survives a restart.
            CurrentFarmingMode = mode;
            FarmingStatusText = mode == FarmingMode.None ? ModLang.L("Off") : ModLang.L("Starting...");
            FarmingTargetText = ""; FarmingProgressText = ""; FarmingOddsText = "";
            StageMoveCooldown = 0f;
            // At 1, the next TickFarming passes the one-second gate at once instead of waiting a
            // full second.
            _farmTimer = 1f;
            SavePreferences();
        }

        /// <summary>Counts down the stage mover, runs the goal farm and, once a second, the active stage bot.</summary>
        public static void TickFarming(float dt)
        {
            // The countdown is floored at zero.
            if (StageMoveCooldown > 0f) StageMoveCooldown = Math.Max(0f, StageMoveCooldown - dt);
            // The goal farm runs before the None check, so it works with no bot selected; it
            // pauses itself whenever a bot is active.
            TickGoalFarm(dt);
            if (CurrentFarmingMode == FarmingMode.None) return;
            _farmTimer += dt;
            if (_farmTimer < 1f) return;
            // The timer is reset to 0 rather than reduced by one second, so leftover time is
            // dropped and bots run at most once per second.
            _farmTimer = 0f;
            Player player = SingletonObject<Player>.Instance;
            DataGame dg = SingletonObject<DataGame>.Instance;
            Battle battle = SingletonObject<Battle>.Instance;
            // Until the game state exists, the tick only reports waiting and tries again on the
            // next second.
            if (player == null || player.Storage == null || dg == null || dg.CommonData == null || battle == null)
            {
                FarmingStatusText = ModLang.L("Waiting for the game to finish loading.");
                return;
            }
            // An exception from a bot is logged and shown in the status text, and the tick runs
            // again a second later.
            try
            {
                switch (CurrentFarmingMode)
                {
                    case FarmingMode.Costume: TickCostumeFarming(player, dg, battle); break;
                    case FarmingMode.Pet: TickPetFarming(player, dg, battle); break;
                    case FarmingMode.GearTarget: TickGearTargetFarming(player, dg, battle); break;
                    case FarmingMode.Material: TickMaterialFarming(player, dg, battle); break;
                    case FarmingMode.GearLevel: TickGearLevelFarming(player, dg, battle); break;
                    case FarmingMode.ActBossRotation: TickActBossRotation(player, dg, battle); break;
                }
            }
            catch (Exception e)
            {
                Debug.LogError("[BrateBex] Farming tick error: " + e);
                FarmingStatusText = ModLang.L("Error: ") + e.Message;
            }
        }

        // ---- costume bot ----
        private static void TickCostumeFarming(Player player, DataGame dg, Battle battle)
        {
            CommonData cd = dg.CommonData;
            int cls, no;
            // False means no unlocked, selected class has an unfinished costume left, so the
            // active id is cleared and the bot idles.
            if (!PickCostumeTarget(player, cd, out cls, out no))
            {
                _activeCostumeId = 0;
                FarmingStatusText = ModLang.L("<color=#66FF66>Every selected costume is complete.</color>");
                FarmingTargetText = ModLang.L("Pick another class or costume, or press Force Refresh Unlocks.");
                FarmingProgressText = "";
                return;
            }
            _activeCostumeId = CostumeId(cls, no);
            int tier; bool claimed;
            // have counts the pieces found for this costume; tier and claimed come back through
            // the out parameters.
            int have = GetCostumeProgress(player, cd, cls, no, out tier, out claimed);
            FarmingStatusText = string.Format(ModLang.L("Costume #{0} [{1}] <b>{2}</b> ({3}): {4}/6 pieces"), no, ColoredGradeLabel(tier), ResolveCostumeName(cd, cls, no), ClassLabels[cls], have);
            GearCollectionData col = cd.GetGearCollectionData(10000 + _activeCostumeId);
            // piece stays 0 when the collection is missing or every listed piece is already
            // discovered at this tier.
            int piece = 0;
            if (col != null && col.EquipmentIdList != null)
                foreach (int id in col.EquipmentIdList)
                    if (!player.Storage.HasDiscoveredGear(id, tier)) { piece = id; break; }
            // This branch also runs when the collection data is missing, because piece is still 0
            // then.
            if (piece == 0)
            {
                // Every piece is found: registering the collection completes the costume.
                player.RefreshCostumeCollections();
                FarmingTargetText = ModLang.L("All pieces found - registering the costume.");
                return;
            }
            string label = ColoredGradeLabel(tier) + " " + ResolveGearName(piece);
            FarmingTargetText = string.Format(ModLang.L("Next piece: <b>{0}</b>"), label);
            // The bot moves to the stage that GetBestDropStage picks for this piece at this tier.
            RunDropStagePlan(player, GetBestDropStage(cd, player, dg, piece, tier), label);
        }

        /// <summary>
        /// The selected costume (first unfinished class when all classes are chosen), or in cycle
        /// mode the first unfinished, unskipped costume in the chosen order.
        /// </summary>
        private static bool PickCostumeTarget(Player player, CommonData cd, out int cls, out int no)
        {
            // Both outs are set up front so they are defined when the method returns false.
            cls = 0; no = 0;
            var classes = new List<int>();
            // A setting of 0 means every unlocked class from 1 to 5; any other value limits the
            // search to that class.
            for (int c = 1; c <= 5; c++)
                if ((CostumeFarmingClass == 0 || CostumeFarmingClass == c) && player.IsClassUnlocked((CreatureType)c)) classes.Add(c);
            var cands = new List<int[]>();   // class, number, tier
            foreach (int c in classes)
                for (int n = 2; n <= 16; n++)
                {
                    // With a specific costume chosen (2 or higher), every other number is skipped.
                    if (SelectedCostumeNo >= 2 && n != SelectedCostumeNo) continue;
                    int tier; bool claimed;
                    int have = GetCostumeProgress(player, cd, c, n, out tier, out claimed);
                    // Claimed costumes and those with all 6 pieces are skipped; the skip list is
                    // consulted only in cycle mode (0).
                    if (claimed || have >= 6 || (SelectedCostumeNo == 0 && _skippedCostumes.Contains(CostumeId(c, n)))) continue;
                    cands.Add(new[] { c, n, tier });
                }
            if (cands.Count == 0) return false;
            // With sequential mode on, the class decides first; next, rarity ascending if that
            // order is chosen; then costume number, then class. For (class 2, no 5) against (class
            // 1, no 7), sequential mode picks class 1, costume 7; without it, costume 5 of class 2
            // wins.
            cands.Sort((a, b) =>
            {
                if (CostumeClassSequential && a[0] != b[0]) return a[0].CompareTo(b[0]);
                if (CostumeOrder == CostumeFarmingOrder.RarityAscending && a[2] != b[2]) return a[2].CompareTo(b[2]);
                return a[1] != b[1] ? a[1].CompareTo(b[1]) : a[0].CompareTo(b[0]);
            });
            cls = cands[0][0]; no = cands[0][1];
            return true;
        }

        // ---- gear target bot ----
        private static void TickGearTargetFarming(Player player, DataGame dg, Battle battle)
        {
            CommonData cd = dg.CommonData;
            // A target id of 0 or less means no target.
            GearItemData gd = GearTargetId > 0 ? cd.GetGearData(GearTargetId) : null;
            if (gd == null)
            {
                FarmingStatusText = ModLang.L("No gear target. Pick one in the Gear Target list.");
                FarmingTargetText = ""; FarmingProgressText = "";
                return;
            }
            // A stored tier of 0 means the tier comes from DefaultGearTargetTier for this gear.
            int tier = GearTargetTier > 0 ? GearTargetTier : DefaultGearTargetTier(cd, gd);
            int owned = CountOwnedGear(player, gd.Id, tier);
            string label = ColoredGradeLabel(tier) + " " + ResolveGearName(gd.Id);
            FarmingTargetText = string.Format(ModLang.L("Owned: <b>{0}</b> / {1}"), owned, GearTargetCount);
            // Once the owned count reaches the target, the bot only reports and no longer moves
            // the party.
            if (owned >= GearTargetCount)
            {
                FarmingStatusText = string.Format(ModLang.L("Target reached for <color=#66FF66><b>{0}</b></color>!"), label);
                FarmingProgressText = ModLang.L("Farming stopped. Raise the count or pick another gear.");
                return;
            }
            FarmingStatusText = string.Format(ModLang.L("Farming <b>{0}</b>"), label);
            RunDropStagePlan(player, GetBestDropStage(cd, player, dg, gd.Id, tier), label);
        }

        // ---- act boss rotation ----
        /// <summary>Sweeps cleared act bosses when it can, otherwise fights the act boss on the highest difficulty with entry stones.</summary>
        private static void TickActBossRotation(Player player, DataGame dg, Battle battle)
        {
            // Held to 1–5 because ActBossSweepDiffs is indexed by difficulty minus one.
            int maxDiff = Mathf.Clamp(player.GetMaxUnlockedDifficultyForRules(), 1, 5);
            var eligible = new List<int>();
            // Eligible difficulties are listed from highest to lowest, so both the sweep and the
            // fight prefer the highest one.
            for (int d = maxDiff; d >= 1; d--)
                if (ActBossSweepDiffs[d - 1] && LeagueStage.IsReleasedDifficulty(d)) eligible.Add(d);
            if (eligible.Count == 0) { FarmingStatusText = ModLang.L("No difficulty selected for the act boss rotation."); return; }
            int act = ActBossSweepAct;
            // An act of 0 or less means automatic: the highest act, from 4 down to 1, whose boss
            // stage (act × 10) is sweep-cleared on any eligible difficulty, or act 1 when none is.
            // If act 3 is cleared on difficulty 2, the target is stage 30.
            if (act <= 0)
            {
                act = 1;
                for (int a = 4; a >= 1 && act == 1; a--)
                    foreach (int d in eligible) if (IsActBossSweepCleared(a * 10, d)) { act = a; break; }
            }
            int stage = act * 10;
            FarmingTargetText = string.Format(ModLang.L("Act boss {0}"), LeagueStage.GetDisplay(stage));
            // The sweep is tried first; when it handles this tick, no fight is started.
            if (RotationSweepStep(player, battle, eligible, stage)) return;
            // Otherwise the first eligible difficulty, which is the highest, that has an entry
            // stone is fought.
            foreach (int d in eligible)
            {
                if (!player.HasActBossEntryItem(d)) continue;
                FarmingStatusText = string.Format(ModLang.L("Fighting the act boss on <b>{0} {1}</b>."), ResolveDifficultyName(d), LeagueStage.GetDisplay(stage));
                FarmingProgressText = string.Format(ModLang.L("Entry stones: {0}"), player.GetActBossEntryItemOwned(d));
                EnsureAtStage(stage, d, true, 0, 0);
                return;
            }
            FarmingStatusText = ModLang.L("No act boss entry stones left on the selected difficulties.");
            FarmingProgressText = "";
        }

        // ---- goal farm ----
        private static double GoalScore(StageAdvice a)
        {
            // Gold per minute is the score for any mode other than Exp and Kills.
            return GoalFarm == GoalFarmMode.Exp ? a.ExpPerMin : (GoalFarm == GoalFarmMode.Kills ? a.Kpm : a.GoldPerMin);
        }

        private static double TotalHeroExp(Player player)
        {
            // Sums Exp over each class's equipped hero; classes without one add nothing.
            double xp = 0;
            foreach (CreatureType c in EquipHeroClasses)
            {
                HeroStatusProperty h = player.Storage.GetEquippedHero(c);
                if (h != null) xp += h.Exp;
            }
            return xp;
        }

        /// <summary>Every GoalFarmRefreshSeconds re-ranks the stages the party survives; moves to the best after GoalFarmMoveSeconds when it beats the current stage by GoalFarmSwitchGain.</summary>
        private static void TickGoalFarm(float dt)
        {
            if (GoalFarm == GoalFarmMode.Off) return;
            _gfTimer += dt; _gfRefreshTimer += dt; _gfMoveTimer += dt;
            // The body runs at most once per 2 seconds of accumulated time, while the refresh and
            // move timers keep counting in between.
            if (_gfTimer < 2f) return;
            _gfTimer = 0f;
            // The goal farm yields while a stage bot is active, so the two never fight over the
            // stage.
            if (CurrentFarmingMode != FarmingMode.None) { GoalFarmStatus = ModLang.L("Paused: a Farming bot is active."); return; }
            Player player = SingletonObject<Player>.Instance;
            Battle battle = SingletonObject<Battle>.Instance;
            if (player == null || player.Storage == null || player.Storage.UserProp == null || battle == null) return;
            try
            {
                // A negative start gold means no baseline has been taken yet; the first working
                // tick records gold and total XP for the "gained" text.
                if (_gfStartGold < 0) { _gfStartGold = player.Storage.UserProp.Gold; _gfStartXp = TotalHeroExp(player); }
                // The ranking is rebuilt when the refresh interval has passed or when no best
                // stage is held yet.
                if (_gfRefreshTimer >= GoalFarmRefreshSeconds || _gfBest == null)
                {
                    _gfRefreshTimer = 0f;
                    RefreshStageAdvisor();
                    _gfBest = null;
                    foreach (StageAdvice a in StageAdviceList)
                        if (AdviceAllowed(a) && (_gfBest == null || GoalScore(a) > GoalScore(_gfBest))) _gfBest = a;
                }
                if (_gfBest == null) { GoalFarmStatus = ModLang.L("No stage your party survives is known yet."); return; }
                string gained = string.Format(ModLang.L("gained +{0:N0} gold, +{1:N0} XP"), player.Storage.UserProp.Gold - _gfStartGold, TotalHeroExp(player) - _gfStartXp);
                GoalFarmStatus = string.Format(ModLang.L("Goal {0}: best stage <b>{1}</b> ({2:N0}/min) | {3}"), GoalFarm, _gfBest.Name, GoalScore(_gfBest), gained);
                // The difficulty falls back to 1 when the battle reports less than 1. The stage is
                // the enemy party id when it is 1–40 and is otherwise derived from StageNo.
                int diff = battle.CurrentDifficultyTier >= 1 ? battle.CurrentDifficultyTier : 1;
                int stage = battle.EnemyPartyId >= 1 && battle.EnemyPartyId <= 40 ? battle.EnemyPartyId : LeagueStage.GetStageFromContentsId(battle.StageNo);
                if (diff == _gfBest.Difficulty && stage == _gfBest.Stage) return;
                // Moves are spaced at least GoalFarmMoveSeconds apart.
                if (_gfMoveTimer < GoalFarmMoveSeconds) return;
                // Staying put takes priority: the party stays when the best score is less than the
                // current stage's score times GoalFarmSwitchGain. With a gain of 1.2 and the
                // current stage at 1000/min, a best of 1150 stays and 1250 moves. An unknown or
                // disallowed current stage always moves.
                foreach (StageAdvice a in StageAdviceList)
                    if (a.Difficulty == diff && a.Stage == stage && AdviceAllowed(a) && GoalScore(_gfBest) < GoalScore(a) * GoalFarmSwitchGain) return;
                _gfMoveTimer = 0f;
                EnsureAtStage(_gfBest.Stage, _gfBest.Difficulty, false, 0, 0);
            }
            catch (Exception e)
            {
                Debug.LogError("[BrateBex] Goal farm error: " + e);
                GoalFarmStatus = ModLang.L("Error: ") + e.Message;
            }
        }

        // ---- Kingdom lottery ----
        /// <summary>
        /// Reads the round; enters once per round with PickLotteryNumber; after the round closes,
        /// reads the result into LotteryLast, LotteryWins and LotteryHistory.
        /// </summary>
        private static void TickLottery(Player player, ApiClient api, float now)
        {
            // Nothing runs while an entry request is busy, a read is in flight, or the next
            // scheduled time has not arrived.
            if (api.LotteryBusy || _lotteryReading || now < _lotteryNextAt) return;
            if (api.LotteryRetryPending)
            {
                // The call passes null state and zero digits; per the status text, the pending
                // entry is resent, and the next attempt waits 3 seconds.
                LotteryStatus = ModLang.L("Retrying the last entry (same request)...");
                _lotteryNextAt = now + 3f;
                api.EnterLottery(null, 0, 0, OnLotteryEntered);
                return;
            }
            // The session generation is captured here and passed with each request.
            long generation = api.SessionGeneration;
            // Set before the coroutine starts and cleared by each callback, so only one read is
            // outstanding at a time.
            _lotteryReading = true;
            // The result is read only once a number has been entered and its expected result time
            // has passed.
            if (_lotteryMyNumber.HasValue && _lotteryResultAt > 0f && now >= _lotteryResultAt)
            {
                // Copied to a local so the callback compares the draw with the number held when
                // the request was made.
                int mine = _lotteryMyNumber.Value;
                api.StartCoroutine(api.GetLotteryResult(r =>
                {
                    _lotteryReading = false;
                    // Whatever the outcome, the next check is 60 seconds after the callback.
                    _lotteryNextAt = Time.realtimeSinceStartup + 60f;
                    // With no winning number yet, the entry is kept, so the result is asked for
                    // again a minute later.
                    if (r == null || !r.Ok || r.Data == null || !r.Data.WinningNumber.HasValue) { LotteryStatus = ModLang.L("Waiting for the lottery result..."); return; }
                    int win = r.Data.WinningNumber.Value;
                    LotteryHistory.Insert(0, win);
                    // Only the 10 newest draws are kept, newest first.
                    if (LotteryHistory.Count > 10) LotteryHistory.RemoveAt(LotteryHistory.Count - 1);
                    // A failure in RefreshMailbox is swallowed so it cannot stop the entry state
                    // from being cleared below.
                    if (win == mine) { LotteryWins++; LotteryLast = string.Format(ModLang.L("<color=#FFD700>Won with {0}!</color> Prize sent to the mailbox."), mine); try { api.RefreshMailbox(); } catch { } }
                    else LotteryLast = string.Format(ModLang.L("Drew {0}, you had {1}: no win."), win, mine);
                    _lotteryMyNumber = null;
                    _lotteryResultAt = 0f;
                }, generation));
                return;
            }
            api.StartCoroutine(api.GetLotteryState(r =>
            {
                _lotteryReading = false;
                float t = Time.realtimeSinceStartup;
                if (r == null || !r.Ok || r.Data == null)
                {
                    LotteryStatus = ModLang.L("Could not read the lottery state") + (r != null && !string.IsNullOrEmpty(r.ErrorCode) ? " (" + r.ErrorCode + ")" : "") + ". Retrying in 1 minute.";
                    _lotteryNextAt = t + 60f;
                    return;
                }
                LotteryStateDto s = r.Data;
                // Seconds until the round closes, measured on the server's clock and floored at 0.
                double toClose = Math.Max(0, (s.CloseUtc - s.ServerUtc).TotalSeconds);
                if (s.SelectedNumber.HasValue)
                {
                    _lotteryMyNumber = s.SelectedNumber.Value;
                    // The result is expected 30 seconds after the close.
                    _lotteryResultAt = t + (float)toClose + 30f;
                    LotteryStatus = string.Format(ModLang.L("Entered with {0}. Result in {1}."), s.SelectedNumber.Value, FormatSpan(toClose + 30));
                    // The next poll is at the result time, but never more than 10 minutes away.
                    _lotteryNextAt = Math.Min(_lotteryResultAt, t + 600f);
                    return;
                }
                // No entries left, settlement pending or an already closed round all mean waiting
                // 5 minutes before checking again.
                if (s.Remaining <= 0 || s.SettlementPending || toClose <= 0)
                {
                    LotteryStatus = ModLang.L("This round is closed. Waiting for the next one.");
                    _lotteryNextAt = t + 300f;
                    return;
                }
                // The number is split into tens and units for the request; for example, 37 is sent
                // as 3 and 7.
                int n = PickLotteryNumber();
                LotteryStatus = string.Format(ModLang.L("Entering with {0}..."), n);
                _lotteryResultAt = t + (float)toClose + 30f;
                // The state is rechecked after 5 seconds, which should then show SelectedNumber
                // and schedule the result read.
                _lotteryNextAt = t + 5f;
                api.EnterLottery(s, n / 10, n % 10, OnLotteryEntered);
            }, generation));
        }
    }
}
