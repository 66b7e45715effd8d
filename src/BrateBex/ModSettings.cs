/*
 * Automates timed game chores and scores star chart rune choices. TickActBossSweep and TickDraws
 * are per-frame entry points: each accumulates delta time, acts at most once per interval, and
 * reads the Player and ApiClient singletons. Prize draws run as a state machine built on
 * _prizeState, _prizeReading and _prizeNextAt. A read fills the cached state, a tick consumes it
 * and either waits or enters a draw, and the result callback can push the next attempt back. The
 * star chart half builds a StarEvalContext from the live rune bonus dictionary and party, then
 * StarGain combines a simulated combat gain with per-effect heuristics and memoizes each distinct
 * bonus set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GameStruct;
using UnityEngine;

namespace BrateBex
{
    public static partial class ModSettings
    {
        // ===== Rune effect ids used by the star chart gain estimate =====
        private const GameStruct.RuneEffectType RuneAtkFlat = (GameStruct.RuneEffectType)1;
        private const GameStruct.RuneEffectType RuneAtkPct = (GameStruct.RuneEffectType)2;
        private const GameStruct.RuneEffectType RuneHpFlat = (GameStruct.RuneEffectType)3;
        private const GameStruct.RuneEffectType RuneHpPct = (GameStruct.RuneEffectType)4;
        private const GameStruct.RuneEffectType RuneCritDamagePct = (GameStruct.RuneEffectType)5;
        private const GameStruct.RuneEffectType RuneAtkSpeedPct = (GameStruct.RuneEffectType)6;
        private const GameStruct.RuneEffectType RuneGoldFlat = (GameStruct.RuneEffectType)7;
        private const GameStruct.RuneEffectType RuneGoldPerKill = (GameStruct.RuneEffectType)8;
        private const GameStruct.RuneEffectType RuneGoldPerBoss = (GameStruct.RuneEffectType)9;
        private const GameStruct.RuneEffectType RuneGoldPerCube = (GameStruct.RuneEffectType)10;
        private const GameStruct.RuneEffectType RuneGoldPct = (GameStruct.RuneEffectType)11;
        private const GameStruct.RuneEffectType RuneExpFlat = (GameStruct.RuneEffectType)12;
        private const GameStruct.RuneEffectType RuneExpPerKill = (GameStruct.RuneEffectType)13;
        private const GameStruct.RuneEffectType RuneExpPerBoss = (GameStruct.RuneEffectType)14;
        private const GameStruct.RuneEffectType RuneExpPct = (GameStruct.RuneEffectType)16;
        private const GameStruct.RuneEffectType RuneInventorySlot = (GameStruct.RuneEffectType)17;
        private const GameStruct.RuneEffectType RuneStashPage = (GameStruct.RuneEffectType)18;
        private const GameStruct.RuneEffectType RuneKeystoneA = (GameStruct.RuneEffectType)21;
        private const GameStruct.RuneEffectType RuneKeystoneB = (GameStruct.RuneEffectType)22;
        private const GameStruct.RuneEffectType RuneKeystoneC = (GameStruct.RuneEffectType)23;
        private const GameStruct.RuneEffectType RuneDropPct = (GameStruct.RuneEffectType)30;
        private const GameStruct.RuneEffectType RuneDropRarityPct = (GameStruct.RuneEffectType)31;
        private const GameStruct.RuneEffectType RuneOfflineGoldPct = (GameStruct.RuneEffectType)35;
        private const GameStruct.RuneEffectType RuneOfflineExpPct = (GameStruct.RuneEffectType)36;
        private const GameStruct.RuneEffectType RuneCubeGoldPct = (GameStruct.RuneEffectType)37;
        private const GameStruct.RuneEffectType RuneCubeExpPct = (GameStruct.RuneEffectType)38;
        private const GameStruct.RuneEffectType RuneAtkPctBonus = (GameStruct.RuneEffectType)40;
        private const GameStruct.RuneEffectType RuneHpPctBonus = (GameStruct.RuneEffectType)41;
        private const GameStruct.RuneEffectType RuneArmorPct = (GameStruct.RuneEffectType)42;
        private const GameStruct.RuneEffectType RuneAtkSpeedPctBonus = (GameStruct.RuneEffectType)43;
        private const GameStruct.RuneEffectType RuneGoldPctBonus = (GameStruct.RuneEffectType)44;
        private const GameStruct.RuneEffectType RuneExpPctBonus = (GameStruct.RuneEffectType)45;
        private const GameStruct.RuneEffectType RuneDropPctBonus = (GameStruct.RuneEffectType)46;
        private const GameStruct.RuneEffectType RuneMoveSpeed = (GameStruct.RuneEffectType)47;
        private const GameStruct.RuneEffectType RuneCritChance = (GameStruct.RuneEffectType)48;
        private const GameStruct.RuneEffectType RuneEvasion = (GameStruct.RuneEffectType)49;
        private const GameStruct.RuneEffectType RuneChestSlot = (GameStruct.RuneEffectType)50;

        // ===== Act boss sweep =====
        public static void TickActBossSweep(float dt)
        {
            // Rotation mode does its own sweeping through RotationSweepStep, so this timer stays
            // idle while that mode is active.
            if (!AutoActBossSweep || CurrentFarmingMode == FarmingMode.ActBossRotation) return;
            // Accumulates frame time and acts only once 2 seconds have built up; the reset comes
            // before the try block, so a throwing attempt still waits a full interval before the
            // next one.
            _abSweepTimer += dt;
            if (_abSweepTimer < 2f) return;
            _abSweepTimer = 0f;
            try
            {
                TordeTec.Player player = TordeTec.SingletonObject<TordeTec.Player>.Instance;
                if (player == null || player.Storage == null) return;
                List<int> diffs = new List<int>();
                // Builds the list from highest to lowest difficulty. ActBossSweepDiffs is
                // zero-based, so difficulty d reads slot d-1, and only difficulties both ticked
                // and released by the game are kept.
                for (int d = 5; d >= 1; d--)
                {
                    if (ActBossSweepDiffs[d - 1] && TordeTec.LeagueStage.IsReleasedDifficulty(d))
                        diffs.Add(d);
                }
                string status;
                // Stage 0 and the keep-stones setting are passed here, unlike the rotation path.
                // The bool result is not needed because only the status text is shown.
                TryActBossSweep(player, diffs, 0, ActBossSweepKeepStones, out status);
                // A null status is stored as an empty string so the displayed value never becomes
                // null.
                ActBossSweepStatus = status ?? "";
            }
            catch (Exception e)
            {
                // The error is logged in full and its message shown in the status, and the next
                // tick tries again.
                Debug.LogError("[BrateBex] TickActBossSweep error: " + e);
                ActBossSweepStatus = ModLang.L("Error: ") + e.Message;
            }
        }

        /// <summary>
        /// Returns true when it has taken this rotation step (waiting for a fight to end or
        /// sweeping), so the caller should not also start a fight. Returns false to let normal
        /// rotation continue.
        /// </summary>
        private static bool RotationSweepStep(TordeTec.Player player, TordeTec.Battle battle, List<int> eligible, int stage)
        {
            if (!ActBossRotationUseSweep) return false;
            // Only eligible difficulties already cleared on this stage can be swept, ordered
            // highest first.
            List<int> cleared = eligible.Where(d => IsActBossSweepCleared(stage, d)).OrderByDescending(d => d).ToList();
            // With nothing to sweep and no sweep under way, rotation proceeds as usual. If a sweep
            // is in flight, the call below still runs even with an empty list.
            if (cleared.Count == 0 && !_abSweepInFlight) return false;
            // A sweep can't start while a boss fight runs, so boss repeat is switched off and the
            // step is held until the current fight finishes.
            if (player.IsActBossBattleActive && cleared.Count > 0)
            {
                try
                {
                    if (battle != null) battle.RepeatBossChallenge(false);
                }
                catch { }
                FarmingStatusText = "Finishing the current act boss fight, then sweeping the cleared difficulties.";
                return true;
            }
            string status;
            // Passes the rotation stage and keeps no stones. On success the sweep status becomes
            // the farming display text.
            if (TryActBossSweep(player, cleared, stage, 0, out status))
            {
                FarmingStatusText = "<b>Sweep:</b> " + status;
                FarmingTargetText = ActBossSweepLast;
                return true;
            }
            // A failed sweep reports its reason only when one was given, so an earlier message is
            // not wiped by an empty one.
            if (!string.IsNullOrEmpty(status)) ActBossSweepStatus = status;
            return false;
        }

        // ===== Prize draw =====
        private static void ReadPrizeState(TordeTec.ApiClient api)
        {
            // Marks a read as in flight so TickPrizeDraw issues no second read or draw until the
            // callback clears it.
            _prizeReading = true;
            // The session generation is captured now and passed with the request callback.
            long generation = api.SessionGeneration;
            api.StartCoroutine(api.GetPrizeState(r =>
            {
                // The callback clears the in-flight flag on every path, success or failure.
                _prizeReading = false;
                if (r != null && r.Ok && r.Data != null)
                {
                    // Success leaves _prizeNextAt alone, so the next one-second tick can use the
                    // fresh state at once.
                    _prizeState = r.Data;
                    return;
                }
                // On failure the cached state is dropped and the next attempt waits 60 seconds. An
                // error code, if any, is added to the status in parentheses.
                _prizeState = null;
                PrizeStatus = ModLang.L("Could not read prize draw state") + (r != null && !string.IsNullOrEmpty(r.ErrorCode) ? " (" + r.ErrorCode + ")" : "") + ". Retrying in 1 minute.";
                _prizeNextAt = Time.realtimeSinceStartup + 60f;
            }, generation));
        }

        /// <summary>
        /// Gates run in a fixed order: busy or waiting, pending retry, missing state, no draws
        /// left, sold out, gold, inventory, and only then a draw. Every branch that uses the cached
        /// state also clears it, so each decision starts from a fresh server read.
        /// </summary>
        private static void TickPrizeDraw(TordeTec.Player player, TordeTec.ApiClient api, float now)
        {
            // Nothing happens while a draw request is busy, a state read is in flight, or the
            // scheduled wait has not passed.
            if (api.PrizeBusy || _prizeReading || now < _prizeNextAt) return;
            // A pending retry takes priority. It is re-entered with a null state, and the next
            // check is put 3 seconds out.
            if (api.PrizeRetryPending)
            {
                PrizeStatus = ModLang.L("Retrying the last draw (same request, no double charge)...");
                _prizeNextAt = now + 3f;
                api.EnterPrize(null, 1, OnPrizeResult);
                return;
            }
            TordeTec.PrizeStateDto state = _prizeState;
            if (state == null)
            {
                ReadPrizeState(api);
                return;
            }
            // Time to reset is taken from the server's own reset and current times, not the local
            // clock.
            double secondsToReset = (state.ResetUtc - state.ServerUtc).TotalSeconds;
            if (state.Remaining <= 0)
            {
                PrizeStatus = string.Format(ModLang.L("No draws left today. Next reset in {0}."), FormatSpan(secondsToReset));
                _prizeState = null;
                // Waits until just after the reset, clamped to between 30 seconds and 30 minutes.
                // With 3 hours left the 1800-second cap applies and the check repeats every half
                // hour. With 10 seconds left plus a random 7, the 17 seconds is raised to 30.
                _prizeNextAt = now + (float)Math.Min(1800d, Math.Max(30d, secondsToReset + UnityEngine.Random.Range(5f, GoalFarmRefreshSeconds)));
                return;
            }
            // Counts as in stock when any non-null rank still has at least one prize left. An
            // absent rank list counts as sold out.
            bool inStock = state.Ranks != null && state.Ranks.Any(x => x != null && x.RemainingCount > 0);
            if (PrizeOnlyWithStock && !inStock)
            {
                PrizeStatus = ModLang.L("All prizes are sold out today. Waiting for the reset.");
                _prizeState = null;
                _prizeNextAt = now + (float)Math.Min(1800d, Math.Max(30d, secondsToReset + UnityEngine.Random.Range(5f, GoalFarmRefreshSeconds)));
                return;
            }
            // Gold counts as 0 when the user properties are missing, which sends this to the
            // waiting branch.
            double gold = player.Storage.UserProp != null ? player.Storage.UserProp.Gold : 0d;
            // A draw must leave at least the reserve. With 10,000 gold, a 3,000 cost and an 8,000
            // reserve, 7,000 is left, so it waits 60 seconds.
            if (gold - state.CoinCost < PrizeGoldReserve)
            {
                PrizeStatus = string.Format(ModLang.L("Waiting for gold: a draw costs {0:N0}, reserve {1:N0}, you have {2:N0}."), state.CoinCost, PrizeGoldReserve, gold);
                _prizeState = null;
                _prizeNextAt = now + 60f;
                return;
            }
            if (player.IsInventoryFull())
            {
                PrizeStatus = ModLang.L("Inventory full. Prize gear needs a free slot.");
                _prizeState = null;
                _prizeNextAt = now + 60f;
                return;
            }
            PrizeStatus = string.Format(ModLang.L("Drawing ({0} left today, {1:N0} gold each)..."), state.Remaining, state.CoinCost);
            // The state is dropped before the draw so the next draw re-reads the remaining count.
            // The draw request is sent last, after the next check time is set.
            _prizeState = null;
            _prizeNextAt = now + CubeTickSeconds;
            api.EnterPrize(state, 1, OnPrizeResult);
        }

        /// <summary>
        /// Counts each roll in the result and reports the last one. It also pushes the next attempt
        /// back after errors that waiting can fix.
        /// </summary>
        private static void OnPrizeResult(TordeTec.ApiResult<TordeTec.PrizeResultDto> r)
        {
            if (r != null && r.Ok && r.Data != null && r.Data.Draws != null)
            {
                foreach (TordeTec.PrizeRollDto roll in r.Data.Draws)
                {
                    PrizeDrawsDone++;
                    // A rank above zero is a win. The mailbox refresh is best effort, and a
                    // failure there does not stop the roll loop.
                    if (roll.Rank > 0)
                    {
                        PrizeWins++;
                        PrizeLast = string.Format(ModLang.L("<color=#FFD700>Won rank {0} with number {1}!</color> Prize sent to the mailbox."), roll.Rank, roll.Number);
                        try
                        {
                            TordeTec.ApiClient.Instance.RefreshMailbox();
                        }
                        catch { }
                    }
                    else
                    {
                        PrizeLast = string.Format(ModLang.L("Rolled {0}: no prize (participation reward kept)."), roll.Number);
                    }
                }
                return;
            }
            string error = r != null ? r.ErrorCode : null;
            PrizeLast = "Draw failed" + (string.IsNullOrEmpty(error) ? "" : ": " + error);
            // These four error codes move the next attempt 5 minutes out, overriding the wait
            // TickPrizeDraw set. Other errors keep that earlier wait.
            if (error == "DRAW_NOT_ENOUGH_COIN" || error == "DRAW_QUOTA_EXHAUSTED" || error == "DRAW_SOLD_OUT" || error == "DRAW_INVENTORY_FULL")
                _prizeNextAt = Time.realtimeSinceStartup + 300f;
        }

        // ===== Lottery =====
        private static int PickLotteryNumber()
        {
            // Each result has two digits from 1 to 9, so every result falls between 11 and 99 and
            // never contains a zero.
            if (LotteryMode == LotteryPickMode.Fixed)
            {
                // Each digit of the fixed number is clamped separately. 105 gives tens 10, clamped
                // to 9, and ones 5, so 95. 40 gives ones 0, raised to 1, so 41.
                int tens = Mathf.Clamp(LotteryFixedNumber / 10, 1, 9);
                int ones = Mathf.Clamp(LotteryFixedNumber % 10, 1, 9);
                return tens * 10 + ones;
            }
            // The integer Random.Range excludes its upper bound, so each digit is drawn from 1 to
            // 9.
            return UnityEngine.Random.Range(1, 10) * 10 + UnityEngine.Random.Range(1, 10);
        }

        private static void OnLotteryEntered(TordeTec.ApiResult<TordeTec.LotteryEntryDto> r)
        {
            if (r != null && r.Ok)
            {
                // A success increments the entry count and remembers the chosen number whenever
                // the response carries data.
                LotteryEntries++;
                if (r.Data != null) _lotteryMyNumber = r.Data.SelectedNumber;
                return;
            }
            string error = r != null ? r.ErrorCode : null;
            // An already-entered reply keeps the stored number and result time, since an entry
            // already stands.
            if (error == "DRAW_ALREADY_ENTERED") return;
            // Any other failure forgets the number and result time and records the reason.
            _lotteryMyNumber = null;
            _lotteryResultAt = 0f;
            LotteryLast = "Entry failed" + (string.IsNullOrEmpty(error) ? "" : ": " + error);
        }

        public static void TickDraws(float dt)
        {
            // Prize draws and the lottery share one 1-second timer, which runs only while at least
            // one of them is enabled.
            if (!AutoPrizeDraw && !AutoLottery) return;
            _drawTimer += dt;
            if (_drawTimer < 1f) return;
            _drawTimer = 0f;
            try
            {
                TordeTec.Player player = TordeTec.SingletonObject<TordeTec.Player>.Instance;
                TordeTec.ApiClient api = TordeTec.ApiClient.Instance;
                if (player == null || player.Storage == null) return;
                // Without online mode and a logged-in client, each enabled feature shows why it is
                // idle and no request is made.
                if (api == null || !TordeTec.OnlineMode.Enabled || !api.IsAuthenticated)
                {
                    if (AutoPrizeDraw) PrizeStatus = ModLang.L("Needs online mode and a login.");
                    if (AutoLottery) LotteryStatus = ModLang.L("Needs online mode and a login.");
                    return;
                }
                // Both features get the same realtime timestamp for this tick. The prize draw runs
                // before the lottery.
                float now = Time.realtimeSinceStartup;
                if (AutoPrizeDraw) TickPrizeDraw(player, api, now);
                if (AutoLottery) TickLottery(player, api, now);
            }
            catch (Exception e)
            {
                Debug.LogError("[BrateBex] TickDraws error: " + e);
            }
        }

        /// <summary>
        /// Negative inputs become zero. Spans of an hour or more show hours and minutes, others
        /// minutes and seconds: 3725 gives "1h 02m" and 125 gives "2m 05s".
        /// </summary>
        private static string FormatSpan(double seconds)
        {
            if (seconds < 0d) seconds = 0d;
            TimeSpan span = TimeSpan.FromSeconds(seconds);
            if (span.TotalHours >= 1d)
                return string.Format("{0}h {1:00}m", (int)span.TotalHours, span.Minutes);
            return string.Format("{0}m {1:00}s", span.Minutes, span.Seconds);
        }

        // ===== Star chart rune planner power score =====
        public static StarCategory CategorizeStarEffect(GameStruct.RuneEffectType e)
        {
            // Classifies by the enum's name text, so a new effect lands in a category only when
            // its name follows one of these patterns.
            string name = e.ToString();
            if (name.StartsWith("KEYSTONE_"))
            {
                // Keystone names are tested in order GOLD, EXP, DROP, so a name holding more than
                // one counts as the first found. Any keystone without these words counts as
                // Combat.
                if (name.Contains("GOLD")) return StarCategory.Gold;
                if (name.Contains("EXP")) return StarCategory.Exp;
                if (name.Contains("DROP")) return StarCategory.Loot;
                return StarCategory.Combat;
            }
            if (name.StartsWith("ATK_") || name.StartsWith("ARMOR_") || name == "MOVE_SPEED" || name.EndsWith("_RESIST"))
                return StarCategory.Combat;
            if (name.StartsWith("GOLD_") || name == "OFFLINE_GOLD_PCT" || name == "CUBE_ALCHEMY_GOLD_PCT")
                return StarCategory.Gold;
            if (name.StartsWith("EXP_") || name == "OFFLINE_EXP_PCT" || name == "CUBE_EXP_PCT")
                return StarCategory.Exp;
            if (name.StartsWith("DROP_") || name.StartsWith("CHEST_") || name == "INVENTORY_SLOT" || name == "STASH_PAGE")
                return StarCategory.Loot;
            // Names that match no pattern fall to Other.
            return StarCategory.Other;
        }

        private static double StarCategoryWeight(StarCategory c, StarChartFocus focus)
        {
            // A single-category focus scores its own category at 1 and every other category at 0.
            // Any other focus value uses the blended weights below.
            switch (focus)
            {
                case StarChartFocus.Combat:
                    return c == StarCategory.Combat ? 1d : 0d;
                case StarChartFocus.Gold:
                    return c == StarCategory.Gold ? 1d : 0d;
                case StarChartFocus.Exp:
                    return c == StarCategory.Exp ? 1d : 0d;
                case StarChartFocus.Loot:
                    return c == StarCategory.Loot ? 1d : 0d;
                default:
                    switch (c)
                    {
                        case StarCategory.Combat: return 1d;
                        case StarCategory.Gold: return 0.8;
                        case StarCategory.Exp: return 0.6;
                        case StarCategory.Loot: return 0.5;
                        default: return 0.3;
                    }
            }
        }

        /// <summary>
        /// Picks the keystone value for a completion ratio: 0.5 returns Keystone33 and 0.7 returns
        /// Keystone66. Below 0.33 nothing is unlocked, so it returns 0.
        /// </summary>
        private static double KeystoneAt(GameStruct.ConstellationData c, double ratio)
        {
            if (ratio >= 1d) return c.Keystone100;
            if (ratio >= 0.66) return c.Keystone66;
            if (ratio >= 0.33) return c.Keystone33;
            return 0d;
        }

        private static Dictionary<GameStruct.RuneEffectType, double> LiveRunePool(TordeTec.Player player)
        {
            // Reading any bonus fills the player's rune bonus cache
            player.GetRuneBonus(RuneAtkPct);
            // The private field lookup is cached in _runePoolField after the first success and
            // retried on each call while it is still null.
            if (_runePoolField == null)
                _runePoolField = typeof(TordeTec.Player).GetField("_runeBonusCache", BindingFlags.Instance | BindingFlags.NonPublic);
            if (_runePoolField == null) return null;
            // Returns the player's own dictionary, not a copy, so writes change live bonuses. It
            // returns null when the field is missing or holds another type.
            return _runePoolField.GetValue(player) as Dictionary<GameStruct.RuneEffectType, double>;
        }

        private static StarEvalContext BuildStarEvalContext(TordeTec.Player player, StarChartFocus focus)
        {
            // Read errors leave the pool null, and later steps treat a null pool as "cannot
            // simulate".
            StarEvalContext ctx = new StarEvalContext { Player = player, Focus = focus };
            try
            {
                ctx.Pool = LiveRunePool(player);
            }
            catch
            {
                ctx.Pool = null;
            }
            GameStruct.PropertyStorage storage = player.Storage;
            byte inactive = storage.HeroInactiveMask;
            // Creature types 1 to 5 are checked, and any whose bit is set in the inactive mask is
            // skipped.
            for (int i = 1; i <= 5; i++)
            {
                GameStruct.CreatureType type = (GameStruct.CreatureType)i;
                if ((inactive & GameStruct.HeroFormation.Bit(type)) != 0) continue;
                HeroStatusProperty hero = ResolveEquipHero(storage, type);
                if (hero != null) ctx.Party.Add(hero);
            }
            // Baseline combat numbers are computed only when both the pool and a party exist, with
            // the power area level refreshed first. A failure here leaves both baselines at zero.
            if (ctx.Pool != null && ctx.Party.Count > 0)
            {
                RefreshPowerAreaLevel();
                try
                {
                    PartyCombat(ctx, out ctx.BaseOffense, out ctx.BaseEhp);
                }
                catch
                {
                    ctx.BaseOffense = 0d;
                    ctx.BaseEhp = 0d;
                }
            }
            try
            {
                TordeTec.Battle battle = TordeTec.SingletonObject<TordeTec.Battle>.Instance;
                GameStruct.CommonData common = TordeTec.SingletonObject<TordeTec.DataGame>.Instance.CommonData;
                if (battle != null && common != null)
                {
                    int contentsId = TordeTec.LeagueStage.GetBattleContentsId(battle.EnemyPartyId, battle.CurrentDifficultyTier);
                    GameStruct.BattleContentsData contents = common.GetBattleContentsData(contentsId);
                    // The stage's experience is divided by 10 to get the per-kill figure, so 500
                    // gives 50. If the battle data is missing, the field keeps its initial value.
                    if (contents.Id != 0 && contents.Exp > 0L)
                        ctx.ExpPerNormalKill = contents.Exp / 10d;
                }
            }
            catch { }
            return ctx;
        }

        /// <summary>
        /// Sums offense and effective HP over the party. Class modifiers are turned off while it
        /// runs, and the earlier flag value is put back in finally, so a nested or throwing call
        /// leaves it as it was.
        /// </summary>
        private static void PartyCombat(StarEvalContext ctx, out double offense, out double ehp)
        {
            offense = 0d;
            ehp = 0d;
            GameStruct.PropertyStorage storage = ctx.Player.Storage;
            bool previous = _suppressClassModifiers;
            _suppressClassModifiers = true;
            try
            {
                foreach (HeroStatusProperty hero in ctx.Party)
                {
                    GameStruct.BattleParameter param = _powerCalc.Calculate(hero, storage, _powerFormula, null);
                    double heroOffense, heroEhp, other;
                    HeroPowerParts(param, out heroOffense, out heroEhp, out other);
                    // Skill damage raises offense by its share. With SkillDamage 0.4 and a share
                    // of 0.5, offense is multiplied by 1.2.
                    if (param.SkillDamage > 0d)
                        heroOffense *= 1d + param.SkillDamage * SkillDamageShare;
                    offense += heroOffense;
                    ehp += heroEhp;
                }
            }
            finally
            {
                _suppressClassModifiers = previous;
            }
        }

        /// <summary>
        /// Temporarily writes the extra bonuses into the live pool, reruns PartyCombat, and undoes
        /// every write in finally, so the player's bonuses come back even if the calculation
        /// throws.
        /// </summary>
        private static double SimulatedCombatGain(StarEvalContext ctx, Dictionary<GameStruct.RuneEffectType, double> extra)
        {
            List<KeyValuePair<GameStruct.RuneEffectType, double>> restore = new List<KeyValuePair<GameStruct.RuneEffectType, double>>();
            List<GameStruct.RuneEffectType> added = new List<GameStruct.RuneEffectType>();
            try
            {
                foreach (KeyValuePair<GameStruct.RuneEffectType, double> kv in extra)
                {
                    // Only effects in SimulatedStarEffects with a nonzero value are applied. The
                    // others are scored by SideGain instead.
                    if (!SimulatedStarEffects.Contains(kv.Key) || kv.Value == 0d) continue;
                    double current;
                    // Existing keys have their old value saved to restore later. New keys are
                    // listed for removal, and their current value reads as 0 because TryGetValue
                    // fails.
                    if (ctx.Pool.TryGetValue(kv.Key, out current))
                        restore.Add(new KeyValuePair<GameStruct.RuneEffectType, double>(kv.Key, current));
                    else
                        added.Add(kv.Key);
                    ctx.Pool[kv.Key] = current + kv.Value;
                }
                // If nothing was applied there is nothing to compare, so the gain is zero.
                if (restore.Count == 0 && added.Count == 0) return 0d;
                double offense, ehp;
                PartyCombat(ctx, out offense, out ehp);
                // The gain is the product of the offense and EHP ratios minus one. Offense up 10%
                // and EHP up 5% gives 1.1 × 1.05 − 1 = 0.155. Zero baselines give NaN or infinity,
                // which map to 0, and losses are clamped to 0.
                double gain = offense / ctx.BaseOffense * (ehp / ctx.BaseEhp) - 1d;
                return double.IsNaN(gain) || double.IsInfinity(gain) ? 0d : Math.Max(0d, gain);
            }
            finally
            {
                foreach (KeyValuePair<GameStruct.RuneEffectType, double> kv in restore)
                    ctx.Pool[kv.Key] = kv.Value;
                foreach (GameStruct.RuneEffectType key in added)
                    ctx.Pool.Remove(key);
            }
        }

        /// <summary>
        /// The value as a fraction of 100 plus the current percentage, so the same bonus is worth
        /// less as it stacks. 10 on top of 50 gives 10/150 ≈ 0.067. Negative current values count
        /// as 0.
        /// </summary>
        private static double PctGain(double v, double current)
        {
            return v / (100d + Math.Max(0d, current));
        }

        /// <summary>
        /// Gives a heuristic relative gain for one effect and value. Percent stats use PctGain
        /// against the matching existing bonus, flat stats use fixed factors, and income effects
        /// compare against existing flat sources.
        /// </summary>
        private static double SideGain(StarEvalContext ctx, GameStruct.RuneEffectType e, double v)
        {
            switch (e)
            {
                case RuneAtkPct:
                case RuneAtkPctBonus:
                    return PctGain(v, ctx.Bonus(RuneAtkPct));
                case RuneHpPct:
                case RuneHpPctBonus:
                case RuneArmorPct:
                    // HP, HP bonus and armor percentages are all measured against the HP percent
                    // bonus and count half.
                    return 0.5 * PctGain(v, ctx.Bonus(RuneHpPct));
                case RuneAtkSpeedPct:
                case RuneAtkSpeedPctBonus:
                    return PctGain(v, ctx.Bonus(RuneAtkSpeedPct));
                case RuneAtkFlat:
                    return 0.002 * v;
                case RuneHpFlat:
                    return 0.001 * v;
                case RuneCritChance:
                    return 0.01 * v;
                case RuneEvasion:
                    return 0.005 * v;
                case RuneCritDamagePct:
                    return 0.15 * PctGain(v, ctx.Bonus(RuneCritDamagePct));
                case RuneMoveSpeed:
                    return 0.1 * v / 100d;
                case RuneGoldPct:
                case RuneGoldPctBonus:
                    return PctGain(v, ctx.Bonus(RuneGoldPct) + ctx.Bonus(RuneGoldPctBonus));
                case RuneGoldFlat:
                    // Flat gold adds to both the kill and the boss chest gold: 80% against the
                    // existing flat plus per-kill gold, plus the boss chest share against flat
                    // plus per-boss gold.
                    return 0.8 * v / (1d + ctx.Bonus(RuneGoldFlat) + ctx.Bonus(RuneGoldPerKill))
                        + StageBossChestPerClear * v / (1d + ctx.Bonus(RuneGoldFlat) + ctx.Bonus(RuneGoldPerBoss));
                case RuneGoldPerKill:
                    // With v 5, existing flat 10 and per-kill 4, this gives 0.8 × 5 / 15 ≈ 0.267.
                    return 0.8 * v / (1d + ctx.Bonus(RuneGoldFlat) + ctx.Bonus(RuneGoldPerKill));
                case RuneGoldPerBoss:
                    return StageBossChestPerClear * v / (1d + ctx.Bonus(RuneGoldFlat) + ctx.Bonus(RuneGoldPerBoss));
                case RuneGoldPerCube:
                    return CubeMinUpgradeGainPct * v / (1d + ctx.Bonus(RuneGoldFlat) + ctx.Bonus(RuneGoldPerCube));
                case RuneOfflineGoldPct:
                    return 0.15 * PctGain(v, ctx.Bonus(RuneOfflineGoldPct) + ctx.Bonus(RuneGoldPct) + ctx.Bonus(RuneGoldPctBonus));
                case RuneCubeGoldPct:
                    return 0.15 * PctGain(v, ctx.Bonus(RuneCubeGoldPct));
                case RuneExpPct:
                case RuneExpPctBonus:
                    return PctGain(v, ctx.Bonus(RuneExpPct) + ctx.Bonus(RuneExpPctBonus));
                case RuneExpFlat:
                    // Experience terms compare against the per-kill experience from the context.
                    // The boss term uses 8 times that figure as its base.
                    return 0.8 * v / (ctx.ExpPerNormalKill + ctx.Bonus(RuneExpFlat) + ctx.Bonus(RuneExpPerKill))
                        + StageBossChestPerClear * v / (8d * ctx.ExpPerNormalKill + ctx.Bonus(RuneExpFlat) + ctx.Bonus(RuneExpPerBoss));
                case RuneExpPerKill:
                    return 0.8 * v / (ctx.ExpPerNormalKill + ctx.Bonus(RuneExpFlat) + ctx.Bonus(RuneExpPerKill));
                case RuneExpPerBoss:
                    return StageBossChestPerClear * v / (8d * ctx.ExpPerNormalKill + ctx.Bonus(RuneExpFlat) + ctx.Bonus(RuneExpPerBoss));
                case RuneOfflineExpPct:
                    return 0.15 * PctGain(v, ctx.Bonus(RuneOfflineExpPct) + ctx.Bonus(RuneExpPct));
                case RuneCubeExpPct:
                    return 0.15 * PctGain(v, ctx.Bonus(RuneCubeExpPct));
                case RuneDropPct:
                case RuneDropPctBonus:
                    return 0.6 * PctGain(v, ctx.Bonus(RuneDropPct) + ctx.Bonus(RuneDropPctBonus));
                case RuneDropRarityPct:
                    return 0.4 * PctGain(v, ctx.Bonus(RuneDropRarityPct));
                case RuneChestSlot:
                    return 0.08 * v;
                case RuneKeystoneA:
                case RuneKeystoneB:
                case RuneKeystoneC:
                    return 0.03 * v;
                case RuneInventorySlot:
                    return 0.01 * v;
                case RuneStashPage:
                    return 0.02 * v;
                default:
                    // Any other effect whose name ends in _RESIST is scored by PctGain against its
                    // own bonus. Everything left gets a small fixed factor on the absolute value.
                    if (e.ToString().EndsWith("_RESIST"))
                        return StageBossChestPerClear * PctGain(v, ctx.Bonus(e));
                    return 0.005 * Math.Abs(v);
            }
        }

        /// <summary>
        /// Scores one set of extra bonuses. The simulated combat gain and the side gains are each
        /// weighted by the focus, and each distinct set is computed once per context.
        /// </summary>
        private static double StarGain(StarEvalContext ctx, Dictionary<GameStruct.RuneEffectType, double> extra)
        {
            List<string> parts = new List<string>();
            foreach (KeyValuePair<GameStruct.RuneEffectType, double> kv in extra)
            {
                if (kv.Value != 0d)
                    parts.Add(((int)kv.Key).ToString() + ":" + kv.Value.ToString("R"));
            }
            if (parts.Count == 0) return 0d;
            // Sorting makes the key independent of the dictionary's order, so {40:3, 2:5} and
            // {2:5, 40:3} both become "2:5|40:3".
            parts.Sort(StringComparer.Ordinal);
            string key = string.Join("|", parts.ToArray());
            double cached;
            if (ctx.Memo.TryGetValue(key, out cached)) return cached;

            bool simulate = ctx.CanSimulate;
            double gain = 0d;
            double combatWeight = StarCategoryWeight(StarCategory.Combat, ctx.Focus);
            // One simulation covers all simulated effects together, weighted as Combat under the
            // current focus, and is skipped when that weight is zero.
            if (simulate && combatWeight > 0d)
                gain += combatWeight * SimulatedCombatGain(ctx, extra);
            foreach (KeyValuePair<GameStruct.RuneEffectType, double> kv in extra)
            {
                if (kv.Value == 0d) continue;
                // When simulating, effects already in the simulation are skipped here so they are
                // not counted twice.
                if (simulate && SimulatedStarEffects.Contains(kv.Key)) continue;
                double weight = StarCategoryWeight(CategorizeStarEffect(kv.Key), ctx.Focus);
                if (weight > 0d)
                    gain += weight * SideGain(ctx, kv.Key, kv.Value);
            }
            // The result is memoized even when it is zero.
            ctx.Memo[key] = gain;
            return gain;
        }

        /// <summary>
        /// Adds a value into an accumulator. The enum's default value and zero values are ignored,
        /// and repeated effects are summed, since TryGetValue leaves current at 0 for a new key.
        /// </summary>
        private static void AddExtra(Dictionary<GameStruct.RuneEffectType, double> extra, GameStruct.RuneEffectType e, double v)
        {
            if (e == default(GameStruct.RuneEffectType) || v == 0d) return;
            double current;
            extra.TryGetValue(e, out current);
            extra[e] = current + v;
        }
    }
}
