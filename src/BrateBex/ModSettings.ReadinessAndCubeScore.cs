/*
 * Two tools live here. The first is a readiness check. It models the next stage against the
 * party's recorded real-power wins and wipes. It then fills the shared verdict, detail lines,
 * danger level and stage focus that other code displays. The second is a set of scoring helpers
 * for cube automation (engrave, enchant, gem). They estimate how much a stat would change a hero's
 * gear objective. To do this they briefly add or remove an entry on gear, re-score it, and always
 * restore the gear in a finally block. RefreshReadiness runs on demand or every 60 seconds through
 * TickReadiness.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Security.Cryptography;
using System.Xml.Serialization;
using DG.Tweening;
using GameStruct;
using TordeTec;
using Newtonsoft.Json;
using Spine.Unity;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using BrateBex;

#pragma warning disable CS0626
#pragma warning disable CS0436
#pragma warning disable CS8632

namespace BrateBex
{
	public static partial class ModSettings
	{
		/// <summary>
		/// Rebuilds all readiness state from scratch. The shared fields are reset before anything
		/// can fail, so every early exit or exception leaves an empty, consistent result. Resetting
		/// the timer also makes TickReadiness wait a full 60 seconds again.
		/// </summary>
		public static void RefreshReadiness()
		{
			ModSettings._readinessTimer = 0f;
			ModSettings._readinessEverRan = true;
			ModSettings.ReadinessLines.Clear();
			ModSettings.ReadinessTarget = null;
			ModSettings.ReadinessLevel = -1;
			try
			{
				// Clean clears must be loaded before _cleanClears is read further down for the
				// slowest clear time and the win count.
				ModSettings.LoadCleanClears();
				TordeTec.Player player = TordeTec.SingletonObject<TordeTec.Player>.Instance;
				TordeTec.DataGame dataGame = TordeTec.SingletonObject<TordeTec.DataGame>.Instance;
				// Until the player, storage and game data singletons all exist, only a waiting
				// verdict is produced and ReadinessLevel stays -1.
				if (player == null || player.Storage == null || dataGame == null || dataGame.CommonData == null || dataGame.clientStoredData == null)
				{
					ModSettings.ReadinessVerdict = ModLang.L("Waiting for game data.");
				}
				else
				{
					GameStruct.CommonData commonData = dataGame.CommonData;
					List<ModSettings.HeroModel> list = ModSettings.BuildHeroModels(false);
					if (list.Count == 0)
					{
						ModSettings.ReadinessVerdict = ModLang.L("No equipped heroes found.");
					}
					else
					{
						int maxUnlockedDifficultyForRules = player.GetMaxUnlockedDifficultyForRules();
						// Element 5 of ReservedIntValues is used as the stage number, clamped to
						// 1..40. It falls back to 1 when the array is missing or too short.
						int num = (dataGame.clientStoredData.ReservedIntValues != null && dataGame.clientStoredData.ReservedIntValues.Length > 5) ? Mathf.Clamp(dataGame.clientStoredData.ReservedIntValues[5], 1, 40) : 1;
						ModSettings.StageAdvice stageAdvice = ModSettings.ModelStage(commonData, player, list, num, maxUnlockedDifficultyForRules);
						if (stageAdvice == null)
						{
							ModSettings.ReadinessVerdict = ModLang.L("Could not model ") + ModSettings.AdviceName(num, maxUnlockedDifficultyForRules) + ".";
						}
						else
						{
							// When fitting produced a positive slope, the fitted coefficients are
							// used. Otherwise the slope is 1.0, but the offset _advCalO is still
							// applied. Example: calC 0.5, Work 100, calO 2, Waves 10 gives 70
							// seconds. Any result is floored at 5 seconds.
							ModSettings.FitCalibration();
							bool flag = ModSettings._advCalC > 0.0;
							double calC = flag ? ModSettings._advCalC : 1.0;
							double calO = ModSettings._advCalO;
							Func<ModSettings.StageAdvice, double> func = (ModSettings.StageAdvice a) => Math.Max(5.0, calC * a.Work + calO * a.Waves);
							stageAdvice.PredictedSeconds = func(stageAdvice);
							stageAdvice.Calibrated = flag;
							ModSettings.ReadinessTarget = stageAdvice;
							ModSettings.RealCapacity cap = ModSettings.EstimateCapacity(commonData, player, list);
							// Longest recorded clean clear in seconds, or 0 when none is recorded.
							// It feeds the gap goal and the clear-time line.
							double num2 = 0.0;
							foreach (KeyValuePair<int, ModSettings.CleanClear> keyValuePair in ModSettings._cleanClears)
							{
								num2 = Math.Max(num2, keyValuePair.Value.Seconds);
							}
							// Starts at int.MaxValue so Math.Min picks the first real level. If no
							// equipped hero resolves, num4 stays 0 and AddReadinessCommonLines
							// skips the level line.
							int num3 = int.MaxValue;
							int num4 = 0;
							foreach (ModSettings.HeroModel heroModel in list)
							{
								HeroStatusProperty equippedHero = player.Storage.GetEquippedHero(heroModel.Type);
								if (equippedHero != null)
								{
									num3 = Math.Min(num3, equippedHero.Level);
									num4 = Math.Max(num4, equippedHero.Level);
								}
							}
							int num5 = TordeTec.Player.ComputeStageReferenceLevel(num, maxUnlockedDifficultyForRules);
							// Without a proven real-power win there is no yardstick. The target is
							// still shown with an uncalibrated time, and the stage focus is
							// cleared.
							if (cap.Proven <= 0.0)
							{
								ModSettings.ReadinessVerdict = ModLang.L("<color=#FFCC44>NOT ENOUGH DATA</color> - no real-power win recorded yet.");
								ModSettings.ReadinessLines.Add("Play a few stages with god mode, damage, cooldown, freeze, aura, forced procs, Safe Play and class stats OFF (game speed may stay on). Every win and every wipe is recorded and becomes the yardstick for this check.");
								ModSettings.ReadinessLines.Add(string.Format(ModLang.L("Next stage: <b>{0}</b>, ~{1:0}s with your real stats (not calibrated yet)."), stageAdvice.Name, stageAdvice.PredictedSeconds));
								ModSettings.AddReadinessCommonLines(stageAdvice, num3, num4, num5);
								ModSettings.SetStageFocus(null, false, 0.0);
								ModSettings.StageFocusStatus = ModLang.L("No focus yet: needs real-power wins (see Next Stage Check).");
							}
							else
							{
								double num6;
								// The grade is 0 (green), 1 (yellow) or 2 (red). The out value is
								// the danger ratio that is shown as "x" in the lines.
								int num7 = ModSettings.ReadinessGrade(stageAdvice, cap, out num6);
								stageAdvice.DangerRatio = num6;
								ModSettings.ReadinessLevel = num7;
								// The goal is twice the slowest clean clear, floored at 5 seconds,
								// but never above the predicted time. Example: slowest 20s and
								// predicted 70s gives 40s. With no clean clears it is the
								// predicted time.
								ModSettings.ReadinessGapGoal = ((num2 > 0.0) ? Math.Min(stageAdvice.PredictedSeconds, Math.Max(5.0, num2 * 2.0)) : stageAdvice.PredictedSeconds);
								// True when a recorded wipe exists at a danger no higher than this
								// stage's. It only changes the wording of a grade-2 verdict.
								bool flag2 = cap.LossLimit > 0.0 && stageAdvice.Danger >= cap.LossLimit;
								if (num7 == 0)
								{
									ModSettings.ReadinessVerdict = string.Format(ModLang.L("<color=#66FF66><b>PUSH</b></color> - your real party should beat <b>{0}</b>."), stageAdvice.Name);
								}
								else if (num7 == 1 && !cap.Measured)
								{
									ModSettings.ReadinessVerdict = string.Format(ModLang.L("<color=#FFCC44><b>UNTESTED</b></color> - <b>{0}</b> is harder than anything recorded so far. Try it with mods OFF: a win or a wipe settles it."), stageAdvice.Name);
								}
								else if (num7 == 1)
								{
									ModSettings.ReadinessVerdict = string.Format(ModLang.L("<color=#FFCC44><b>RISKY</b></color> - <b>{0}</b> is at the edge of your real power. Try it with mods OFF, or upgrade first."), stageAdvice.Name);
								}
								else if (flag2)
								{
									ModSettings.ReadinessVerdict = string.Format(ModLang.L("<color=#FF6666><b>STOP</b></color> - your real party was wiped at this danger on <b>{0}</b> and has not beaten it since. Farm and upgrade first."), cap.LossName);
								}
								else
								{
									ModSettings.ReadinessVerdict = string.Format(ModLang.L("<color=#FF6666><b>STOP</b></color> - <b>{0}</b> is well beyond your real power. Farm and upgrade first."), stageAdvice.Name);
								}
								// The win count shown adds the clean clears to the capacity wins.
								ModSettings.ReadinessLines.Add(string.Format(ModLang.L("Danger: <color={0}><b>{1:0.00}x</b></color> of what your party can take (estimated from <b>{2}</b> real-power win(s) and <b>{3}</b> wipe(s)). Hardest win so far: <b>{4}</b>."), new object[]
								{
									ModSettings.ReadinessColor(num7),
									num6,
									cap.Wins + ModSettings._cleanClears.Count,
									cap.Losses,
									cap.ProvenName ?? "-"
								}));
								if (!cap.Measured)
								{
									ModSettings.ReadinessLines.Add("<color=#AAAAAA>No HP loss measured yet, so the estimate is only a lower bound. The next real-power win measures how much HP the fight cost and sharpens it.</color>");
								}
								ModSettings.ReadinessLines.Add(string.Format(ModLang.L("Clear time: ~{0:0}s{1}{2}."), stageAdvice.PredictedSeconds, flag ? "" : " (rough)", (num2 > 0.0) ? string.Format(ModLang.L(" (your slowest clean clear: {0:0}s)"), num2) : ""));
								// For a red result, this walks progress indices downward from the
								// one just below the target. It stops at the first stage that
								// grades green and names it as a farming spot. If none is found,
								// no line is added.
								if (num7 == 2)
								{
									string text = null;
									for (int i = ModSettings.ProgressIndex(num, maxUnlockedDifficultyForRules) - 1; i >= 1; i--)
									{
										int num8;
										int num9;
										ModSettings.ProgressToStage(i, out num8, out num9);
										ModSettings.StageAdvice stageAdvice2 = ModSettings.ModelStage(commonData, player, list, num8, num9);
										if (stageAdvice2 != null)
										{
											stageAdvice2.PredictedSeconds = func(stageAdvice2);
											double num10;
											if (ModSettings.ReadinessGrade(stageAdvice2, cap, out num10) == 0)
											{
												text = stageAdvice2.Name;
												break;
											}
										}
									}
									if (text != null)
									{
										ModSettings.ReadinessLines.Add(string.Format(ModLang.L("Your real party is comfortable up to <b>{0}</b>. Farm there or below (Stage Advisor list) and upgrade until this check turns green."), text));
									}
								}
								// The focus is the target itself when it is not green. Otherwise
								// it is the first of the following stages that is not green.
								ModSettings.StageAdvice stageAdvice3 = (num7 > 0) ? stageAdvice : null;
								double num11 = num6;
								List<string> list2 = new List<string>();
								int num12 = ModSettings.ProgressIndex(num, maxUnlockedDifficultyForRules);
								// Looks ahead at most five stages. It stops early on a difficulty
								// above 5, an unreleased difficulty, or a stage that cannot be
								// modelled.
								for (int j = 1; j <= 5; j++)
								{
									int num13;
									int num14;
									ModSettings.ProgressToStage(num12 + j, out num13, out num14);
									if (num14 > 5 || !TordeTec.LeagueStage.IsReleasedDifficulty(num14))
									{
										break;
									}
									ModSettings.StageAdvice stageAdvice4 = ModSettings.ModelStage(commonData, player, list, num13, num14);
									if (stageAdvice4 == null)
									{
										break;
									}
									stageAdvice4.PredictedSeconds = func(stageAdvice4);
									double num15;
									int num16 = ModSettings.ReadinessGrade(stageAdvice4, cap, out num15);
									if (stageAdvice3 == null && num16 > 0)
									{
										stageAdvice3 = stageAdvice4;
										num11 = num15;
									}
									list2.Add(string.Format("<color={0}>{1} {2:0.00}x</color>", ModSettings.ReadinessColor(num16), stageAdvice4.Name, num15));
								}
								if (list2.Count > 0)
								{
									ModSettings.ReadinessLines.Add("After it: " + string.Join(", ", list2.ToArray()));
								}
								// The focus flag re-grades the chosen stage against the same
								// capacity. A null focus passes false with the target's own ratio.
								ModSettings.SetStageFocus(stageAdvice3, stageAdvice3 != null && ModSettings.ReadinessGrade(stageAdvice3, cap, out num11) > 0, num11);
								ModSettings.AddReadinessCommonLines(stageAdvice, num3, num4, num5);
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				// Any exception replaces the verdict with the error message. Detail lines added
				// before the failure remain.
				ModSettings.ReadinessVerdict = ModLang.L("Error: ") + ex.Message;
				Debug.LogError("[BrateBex] Readiness error: " + ex);
			}
		}

		/// <summary>
		/// Flattens (stage, difficulty) into one index with 40 stages per difficulty. Example:
		/// stage 3 on difficulty 2 gives 43. The loops above step through these indices and convert
		/// back with ProgressToStage.
		/// </summary>
		private static int ProgressIndex(int stage, int diff)
		{
			return (diff - 1) * 40 + stage;
		}

		/// <summary>
		/// Adds the lines shared by both verdict paths: the hero level range, an act-boss warning
		/// and a mods-on warning.
		/// </summary>
		private static void AddReadinessCommonLines(ModSettings.StageAdvice target, int minLv, int maxLv, int refLv)
		{
			if (maxLv > 0)
			{
				// Shows a range only when levels differ. Example: min 10 and max 14 gives "10-14",
				// and equal levels give just "10".
				ModSettings.ReadinessLines.Add(string.Format(ModLang.L("Hero level {0}{1} vs stage reference level {2}."), minLv, (maxLv != minLv) ? ("-" + maxLv.ToString()) : "", refLv));
			}
			if (TordeTec.LeagueStage.IsActBossStage(target.Stage))
			{
				ModSettings.ReadinessLines.Add("<color=#AAAAAA>Act boss: one enemy with 1000 crit chance. The model covers its stats, not its skills, so treat a yellow result as red.</color>");
			}
			if (ModSettings.AnyCheatActive())
			{
				ModSettings.ReadinessLines.Add("<color=#FF6666>Mods are ON.</color> This check is about your real party. A clear made with mods on is not a real-power clear - turn every mod off before you push.");
			}
		}

		/// <summary>
		/// Accumulates frame time and refreshes once 60 seconds have built up. The reset happens
		/// inside RefreshReadiness, not here.
		/// </summary>
		public static void TickReadiness(float dt)
		{
			ModSettings._readinessTimer += dt;
			if (ModSettings._readinessTimer < 60f)
			{
				return;
			}
			ModSettings.RefreshReadiness();
		}

		/// <summary>
		/// Lists one side's (offense or defense) stat knobs that differ from their minimum by at
		/// least 1e-9. It also adds the base damage or HP multiplier when it exceeds 1.0001, so
		/// float noise is ignored. Returns "none" when nothing qualifies. Example: DamageMultiplier
		/// 1.25 gives "Base Damage +25%".
		/// </summary>
		private static string DescribeGap(ClassStatConfig c, bool offense)
		{
			List<string> list = new List<string>();
			ModSettings.SmartKnob[] smartKnobs = ModSettings.SmartKnobs;
			for (int i = 0; i < smartKnobs.Length; i++)
			{
				ModSettings.SmartKnob smartKnob = smartKnobs[i];
				if (smartKnob.Offense == offense)
				{
					double num = smartKnob.Get(c);
					if (Math.Abs(num - smartKnob.Min) >= 1E-09)
					{
						// Invariant culture keeps the knob formatting independent of the user's
						// locale.
						list.Add(smartKnob.Name + " " + string.Format(CultureInfo.InvariantCulture, smartKnob.Format, num));
					}
				}
			}
			if (offense && c.DamageMultiplier > 1.0001)
			{
				list.Add(string.Format(ModLang.L("Base Damage +{0:0}%"), (c.DamageMultiplier - 1.0) * 100.0));
			}
			if (!offense && c.HpMultiplier > 1.0001)
			{
				list.Add(string.Format(ModLang.L("Base HP +{0:0}%"), (c.HpMultiplier - 1.0) * 100.0));
			}
			if (list.Count <= 0)
			{
				return "none";
			}
			return string.Join(", ", list.ToArray());
		}

		/// <summary>
		/// Uses reflection to call Character.updateBattleParameter(false) on every living Character
		/// in the scene, so changed class stats take effect at once. If the method is not found,
		/// nothing is called. Every exception is swallowed.
		/// </summary>
		public static void SyncClassStatsToLivingHeroesStatic()
		{
			try
			{
				Character[] array = UnityEngine.Object.FindObjectsOfType<Character>();
				MethodInfo methodInfo = typeof(Character).GetMethod("updateBattleParameter", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
				// One argument array is shared by all calls.
				object[] array2 = new object[] { false };
				foreach (Character character in array)
				{
					if (!(character == null) && !character.IsDied())
					{
						if (methodInfo != null)
						{
							methodInfo.Invoke(character, array2);
						}
					}
				}
			}
			catch
			{
			}
		}

		private static bool AnyCubeAutomationEnabled()
		{
			return ModSettings.AutoEngraveEnabled || ModSettings.AutoEnchantEnabled || ModSettings.AutoGemEnabled;
		}

		/// <summary>
		/// Packs the item type into the high 32 bits and the id into the low 32 bits. The id goes
		/// through uint so a negative id cannot sign-extend over the type. Example: type 3 and id 7
		/// give 0x0000000300000007.
		/// </summary>
		private static long CubeMatKey(GameStruct.ItemType type, int id)
		{
			return ((long)((int)type) << 32) | (long)((ulong)((uint)id));
		}

		/// <summary>
		/// Reservations count only while at least one cube automation is on. Otherwise every
		/// material reports 0 reserved.
		/// </summary>
		public static int CubeReservedCount(GameStruct.ItemType type, int id)
		{
			if (!ModSettings.AnyCubeAutomationEnabled())
			{
				return 0;
			}
			int num;
			if (!ModSettings._cubeReservedMats.TryGetValue(ModSettings.CubeMatKey(type, id), out num))
			{
				return 0;
			}
			return num;
		}

		/// <summary>
		/// Sums the container and warehouse counts. Any exception reports 0.
		/// </summary>
		private static int CubeMatCount(TordeTec.Player player, GameStruct.ItemType type, int id)
		{
			int result;
			try
			{
				result = player.GetUsableItemContainerCount(type, id, 0) + player.GetUsableItemWarehouseCount(type, id);
			}
			catch
			{
				result = 0;
			}
			return result;
		}

		/// <summary>
		/// Falls back to the material type label plus "#id" when the lookup throws or returns an
		/// empty name.
		/// </summary>
		private static string CubeMatName(TordeTec.DataGame dg, GameStruct.ItemType type, int id)
		{
			string text = null;
			try
			{
				text = dg.GetItemName(type, id);
			}
			catch
			{
			}
			if (!string.IsNullOrEmpty(text))
			{
				return text;
			}
			return ModSettings.MaterialTypeLabel(type) + " #" + id.ToString();
		}

		/// <summary>
		/// Gem maps to the socket layer and Engrave to the awaken layer. Enchant and every other op
		/// map to the enchant layer.
		/// </summary>
		private static TordeTec.Player.GearLayer CubeLayerOf(ModSettings.CubeOp op)
		{
			TordeTec.Player.GearLayer result;
			if (op == ModSettings.CubeOp.Gem)
			{
				result = TordeTec.Player.GearLayer.SOCKET;
			}
			else if (op == ModSettings.CubeOp.Engrave)
			{
				result = TordeTec.Player.GearLayer.AWAKEN;
			}
			else
			{
				result = TordeTec.Player.GearLayer.ENCHANT;
			}
			return result;
		}

		/// <summary>
		/// Counts entries on one layer. Null gear or a null list counts as 0.
		/// </summary>
		private static int CubeLayerCount(GameStruct.GearInstanceProperty g, TordeTec.Player.GearLayer layer)
		{
			if (g == null)
			{
				return 0;
			}

			switch (layer)
			{
				case TordeTec.Player.GearLayer.SOCKET:
					if (g.Sockets == null)
					{
						return 0;
					}
					return g.Sockets.Count;
				case TordeTec.Player.GearLayer.AWAKEN:
					if (g.Awakens == null)
					{
						return 0;
					}
					return g.Awakens.Count;
				default:
					if (g.Enchants == null)
					{
						return 0;
					}
					return g.Enchants.Count;
			}
		}

		/// <summary>
		/// Engrave is tagged "Awaken" and Gem "Socket". Ops not listed fall through to "GearLock".
		/// </summary>
		private static string CubeOpTag(ModSettings.CubeOp op)
		{
			switch (op)
			{
				case ModSettings.CubeOp.Engrave:
					return "Awaken";
				case ModSettings.CubeOp.Enchant:
					return "Enchant";
				case ModSettings.CubeOp.Gem:
					return "Socket";
				case ModSettings.CubeOp.Extract:
					return "Extract";
				default:
					return "GearLock";
			}
		}

		/// <summary>
		/// Ops not listed fall through to "Relock".
		/// </summary>
		private static string CubeOpLabel(ModSettings.CubeOp op)
		{
			switch (op)
			{
				case ModSettings.CubeOp.Engrave:
					return "Engrave";
				case ModSettings.CubeOp.Enchant:
					return "Enchant";
				case ModSettings.CubeOp.Gem:
					return "Gem";
				case ModSettings.CubeOp.Extract:
					return "Extract";
				case ModSettings.CubeOp.Unlock:
					return "Unlock";
				default:
					return "Relock";
			}
		}

		/// <summary>
		/// Example: Enchant on instance 12345 gives "Enchant:12345". This key indexes
		/// _cubeCooldown.
		/// </summary>
		private static string CubeFailKey(ModSettings.CubeOp op, long instanceId)
		{
			return ModSettings.CubeOpLabel(op) + ":" + instanceId.ToString();
		}

		/// <summary>
		/// The stored value is the realtime at which the cooldown ends. Expired entries are removed
		/// on lookup, not by a sweep.
		/// </summary>
		private static bool IsCubeCoolingDown(ModSettings.CubeOp op, long instanceId)
		{
			string text = ModSettings.CubeFailKey(op, instanceId);
			float num;
			if (!ModSettings._cubeCooldown.TryGetValue(text, out num))
			{
				return false;
			}
			if (Time.realtimeSinceStartup >= num)
			{
				ModSettings._cubeCooldown.Remove(text);
				return false;
			}
			return true;
		}

		/// <summary>
		/// Returns the raw value only for stats that map to an ability outside
		/// CombatScoredAbilities. This keeps non-combat stats apart from the combat gain
		/// percentage.
		/// </summary>
		private static double CubeStatUtility(string stat, double value)
		{
			if (string.IsNullOrEmpty(stat) || value <= 0.0)
			{
				return 0.0;
			}
			AbilityType gearStatAbility = GameStruct.CommonData.GetGearStatAbility(stat);
			if (gearStatAbility == AbilityType.NONE || ModSettings.CombatScoredAbilities.Contains(gearStatAbility))
			{
				return 0.0;
			}
			return value;
		}

		/// <summary>
		/// NegativeInfinity marks a scoring failure, and callers check for it explicitly.
		/// </summary>
		private static double CubeScoreHero(ModSettings.CubeHeroCtx ctx, PropertyStorage storage)
		{
			double result;
			try
			{
				result = ModSettings.GearObjective(ctx.Type, ctx.Hero, storage);
			}
			catch
			{
				result = double.NegativeInfinity;
			}
			return result;
		}

		/// <summary>
		/// Percent change in the gear objective if a socket with this stat and value were added to
		/// the probe gear. Results are cached per hero type under a "stat=value" key. Example:
		/// baseline 200 and re-score 206 give 3%. A non-positive baseline or value returns 0.
		/// </summary>
		private static double CubeStatGainPct(ModSettings.CubeHeroCtx ctx, PropertyStorage storage, string stat, double value)
		{
			if (string.IsNullOrEmpty(stat) || value <= 0.0 || ctx.Baseline <= 0.0)
			{
				return 0.0;
			}
			Dictionary<string, double> dictionary;
			if (!ModSettings._cubeMemo.TryGetValue(ctx.Type, out dictionary))
			{
				dictionary = new Dictionary<string, double>();
				ModSettings._cubeMemo[ctx.Type] = dictionary;
			}
			// The "R" format keeps distinct doubles from colliding in the cache key.
			string text = stat + "=" + value.ToString("R", CultureInfo.InvariantCulture);
			double num;
			if (dictionary.TryGetValue(text, out num))
			{
				return num;
			}
			// The probe gets a temporary socket. If its list was null, a list is created and later
			// set back to null, so the probe ends as it began.
			GearInstanceProperty probe = ctx.Probe;
			bool flag = probe.Sockets == null;
			if (flag)
			{
				probe.Sockets = new List<GearSocketProperty>();
			}
			probe.Sockets.Add(new GearSocketProperty
			{
				Stat = stat,
				Value = value
			});
			double num2;
			try
			{
				num2 = ModSettings.CubeScoreHero(ctx, storage);
			}
			finally
			{
				// The last entry is removed, which assumes scoring left the socket list as it was
				// apart from the added entry.
				probe.Sockets.RemoveAt(probe.Sockets.Count - 1);
				if (flag)
				{
					probe.Sockets = null;
				}
			}
			// A failed or NaN score counts as 0% and is cached as such.
			num = ((double.IsNegativeInfinity(num2) || double.IsNaN(num2)) ? 0.0 : ((num2 - ctx.Baseline) / ctx.Baseline * 100.0));
			dictionary[text] = num;
			return num;
		}

		/// <summary>
		/// Percent of the baseline that one existing entry provides. The entry is taken out at
		/// index, the hero is re-scored, and the entry is put back at the same index. Example:
		/// baseline 200 and 190 without the entry give 5%. Returns PositiveInfinity when the
		/// baseline is not positive or scoring fails.
		/// </summary>
		private static double CubeEntryContributionPct(ModSettings.CubeHeroCtx ctx, PropertyStorage storage, GearInstanceProperty g, TordeTec.Player.GearLayer layer, int index)
		{
			if (ctx.Baseline <= 0.0)
			{
				return double.PositiveInfinity;
			}
			object obj = null;
			double result;
			try
			{
				switch (layer)
				{
					case TordeTec.Player.GearLayer.SOCKET:
						obj = g.Sockets[index];
						g.Sockets.RemoveAt(index);
						break;
					case TordeTec.Player.GearLayer.AWAKEN:
						obj = g.Awakens[index];
						g.Awakens.RemoveAt(index);
						break;
					default:
						obj = g.Enchants[index];
						g.Enchants.RemoveAt(index);
						break;
				}
				double num = ModSettings.CubeScoreHero(ctx, storage);
				if (double.IsNegativeInfinity(num) || double.IsNaN(num))
				{
					result = double.PositiveInfinity;
				}
				else
				{
					result = (ctx.Baseline - num) / ctx.Baseline * 100.0;
				}
			}
			catch
			{
				result = double.PositiveInfinity;
			}
			finally
			{
				// A null obj means removal never happened (for example, a bad index threw), so
				// nothing is reinserted.
				if (obj != null)
				{
					switch (layer)
					{
						case TordeTec.Player.GearLayer.SOCKET:
							g.Sockets.Insert(index, (GearSocketProperty)obj);
							break;
						case TordeTec.Player.GearLayer.AWAKEN:
							g.Awakens.Insert(index, (GearAwakenProperty)obj);
							break;
						default:
							g.Enchants.Insert(index, (GearOptionProperty)obj);
							break;
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Midpoint of a range, or min when the range is empty or inverted. Example: 4 and 10 give
		/// 7.
		/// </summary>
		private static double CubeMid(double min, double max)
		{
			if (max <= min)
			{
				return min;
			}
			return (min + max) * 0.5;
		}

		/// <summary>
		/// Affix kind of an enchant entry, or null when lookup throws or finds nothing.
		/// </summary>
		private static string CubeEnchantKindOf(GameStruct.CommonData cd, GearOptionProperty e)
		{
			string result;
			try
			{
				EnchantAffixData enchantAffixForEntry = cd.GetEnchantAffixForEntry(e);
				result = ((enchantAffixForEntry != null) ? enchantAffixForEntry.Kind : null);
			}
			catch
			{
				result = null;
			}
			return result;
		}

		/// <summary>
		/// An awaken material has two stats per gear group. If one is empty, the other is used
		/// twice, so a single stat gets full weight. Each stat is valued at the midpoint of its
		/// tier range, rounded to 2 decimals, and weighted 0.5. Stats without a range add nothing.
		/// </summary>
		private static void CubeEngraveValue(ModSettings.CubeHeroCtx ctx, PropertyStorage storage, GameStruct.CommonData cd, GameStruct.AwakenMaterialData mat, string group, out double gain, out double utility)
		{
			gain = 0.0;
			utility = 0.0;
			string text;
			string text2;
			if (group == "Weapon")
			{
				text = mat.WeaponStat1;
				text2 = mat.WeaponStat2;
			}
			else if (group == "Accessory")
			{
				text = mat.AccessoryStat1;
				text2 = mat.AccessoryStat2;
			}
			else
			{
				text = mat.ArmorStat1;
				text2 = mat.ArmorStat2;
			}
			string text3 = (!string.IsNullOrEmpty(text)) ? text : text2;
			string text4 = (!string.IsNullOrEmpty(text2)) ? text2 : text;
			if (string.IsNullOrEmpty(text3))
			{
				return;
			}
			int awakenTierForGroup = cd.GetAwakenTierForGroup(mat, group);
			string[] array = new string[]
			{
				text3,
				text4
			};
			for (int i = 0; i < array.Length; i++)
			{
				string text5 = array[i];
				double num;
				double num2;
				if (cd.GetAwakenStatRange(awakenTierForGroup, text5, out num, out num2))
				{
					double num3 = Math.Round(ModSettings.CubeMid(num, num2), 2);
					gain += 0.5 * ModSettings.CubeStatGainPct(ctx, storage, text5, num3);
					utility += 0.5 * ModSettings.CubeStatUtility(text5, num3);
				}
			}
		}

		/// <summary>
		/// A gem has one stat per gear group, valued at the rounded midpoint of its range with no
		/// weighting.
		/// </summary>
		private static void CubeGemValue(ModSettings.CubeHeroCtx ctx, PropertyStorage storage, GameStruct.GemData gem, string group, out double gain, out double utility)
		{
			string text;
			double num;
			double num2;
			if (group == "Weapon")
			{
				text = gem.WeaponStat;
				num = gem.WeaponMin;
				num2 = gem.WeaponMax;
			}
			else if (group == "Accessory")
			{
				text = gem.AccessoryStat;
				num = gem.AccessoryMin;
				num2 = gem.AccessoryMax;
			}
			else
			{
				text = gem.ArmorStat;
				num = gem.ArmorMin;
				num2 = gem.ArmorMax;
			}
			double num3 = Math.Round(ModSettings.CubeMid(num, num2), 2);
			gain = ModSettings.CubeStatGainPct(ctx, storage, text, num3);
			utility = ModSettings.CubeStatUtility(text, num3);
		}

		/// <summary>
		/// Expected value of an enchant scroll over its affix pool. Affixes are weighted by Weight
		/// when any weight is positive, otherwise uniformly. Only affixes with a positive range
		/// maximum count. The average is multiplied by the success rate. Example: weights 3 and 1
		/// with gains 4% and 0% give 3%, and a 0.5 success rate makes 1.5%.
		/// </summary>
		private static void CubeEnchantValue(ModSettings.CubeHeroCtx ctx, PropertyStorage storage, GameStruct.CommonData cd, TordeTec.Player player, int scrollId, string group, out double gain, out double utility)
		{
			gain = 0.0;
			utility = 0.0;
			string scrollKind = GameStruct.CommonData.GetScrollKind(scrollId);
			int scrollGrade = GameStruct.CommonData.GetScrollGrade(scrollId);
			List<EnchantAffixData> list;
			try
			{
				list = cd.GetEnchantAffixesByKind(scrollKind, group);
			}
			catch
			{
				return;
			}
			if (list == null || list.Count == 0)
			{
				return;
			}
			bool flag = false;
			foreach (EnchantAffixData enchantAffixData in list)
			{
				if (enchantAffixData != null && enchantAffixData.Weight > 0.0)
				{
					flag = true;
					break;
				}
			}
			double num = 0.0;
			double num2 = 0.0;
			double num3 = 0.0;
			foreach (EnchantAffixData enchantAffixData2 in list)
			{
				if (enchantAffixData2 != null)
				{
					double num4 = flag ? enchantAffixData2.Weight : 1.0;
					if (num4 > 0.0)
					{
						double num5;
						double num6;
						if (cd.GetEnchantValueRange(scrollGrade, enchantAffixData2, out num5, out num6) && num6 > 0.0)
						{
							double num7 = Math.Round(ModSettings.CubeMid(num5, num6), 2);
							num += num4;
							num2 += num4 * ModSettings.CubeStatGainPct(ctx, storage, enchantAffixData2.StatType, num7);
							num3 += num4 * ModSettings.CubeStatUtility(enchantAffixData2.StatType, num7);
						}
					}
				}
			}
			if (num <= 0.0)
			{
				return;
			}
			double num8 = 0.0;
			try
			{
				// If the success rate call throws, the rate stays 0, so both gain and utility
				// become 0.
				num8 = player.GetEnchantSuccessRate(scrollId);
			}
			catch
			{
			}
			gain = num2 / num * num8;
			utility = num3 / num * num8;
		}

		/// <summary>
		/// Worth using when gain is positive beyond 1e-6. With CubeUseNonCombatStats on, it is also
		/// worth using when gain is not meaningfully negative and non-combat utility is positive.
		/// </summary>
		private static bool CubeWorthUsing(double gain, double utility)
		{
			return gain > 1E-06 || (ModSettings.CubeUseNonCombatStats && gain > -1E-06 && utility > 0.0);
		}

		/// <summary>
		/// Sorts by gain, highest first, with ties broken by utility, highest first.
		/// </summary>
		private static int CompareCubeActions(ModSettings.CubeAction a, ModSettings.CubeAction b)
		{
			int num = b.GainPct.CompareTo(a.GainPct);
			if (num != 0)
			{
				return num;
			}
			return b.Utility.CompareTo(a.Utility);
		}
	}
}
