/*
 * Automates a hero's skill points per class and the forge's material handling. On skill points,
 * TickSkillPoints throttles by a timer and a backoff time, then asks TickSkillPointsForClass for
 * each enabled class in turn, and stops at the first class that acts. That class does at most one
 * action: a refund, a deck-slot change or a single level-up, each sent through a Send* method that
 * calls the Player API. Online, each send stores a PendingSkillAction under its dispatch tag, and
 * OnOnlineActionState later clears it and updates the counters and status when the server answers.
 * On materials, GetMaterialStacks builds a sorted inventory snapshot that the combine and sell
 * batches consume, lowering its counts as they go, while TickForgeAutomation rotates through four
 * timed phases: equip, craft, combine or farm, and sell.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TordeTec;
using GameStruct;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using DG.Tweening;

namespace BrateBex
{
    public static partial class ModSettings
    {
        /// <summary>
        /// Completion callback for online dispatches. The Send* methods check _skillTagsInFlight
        /// right after calling the Player method and take the tag's presence as proof that the
        /// request went out. This callback then settles the PendingSkillAction stored under that
        /// tag.
        /// </summary>
        private static void OnOnlineActionState(string tag, bool running, bool success)
        {
            // Exceptions are logged here and not passed back to whoever raised the notification.
            try
            {
                // Only track the dispatch tags this mod owns.
                if (string.IsNullOrEmpty(tag) || !IsSkillTag(tag)) return;

                // A running notification only marks the tag busy. Pending records and counters
                // change only on completion.
                if (running) { _skillTagsInFlight.Add(tag); return; }
                // The tag is freed before the pending lookup, so IsSkillTagBusy clears even for a
                // completion that has no record.
                _skillTagsInFlight.Remove(tag);

                // The pending record tells us whether this round-trip was an action we queued.
                PendingSkillAction pending;
                // A completion with no record stored under this tag changes nothing beyond the
                // in-flight set. Removing the record makes each record settle exactly once.
                if (!_pendingSkillActions.TryGetValue(tag, out pending)) return;
                _pendingSkillActions.Remove(tag);

                if (success)
                {
                    // A confirmed deck-slot change only updates the status text. Resets and
                    // level-ups each bump their own counter.
                    if (!pending.IsDeckSlot)
                    {
                        // For example, a confirmed record with IsReset true adds one to
                        // TotalSkillResets, and a plain level-up record adds one to
                        // TotalSkillPointsSpent.
                        if (pending.IsReset) TotalSkillResets++;
                        else                 TotalSkillPointsSpent++;
                    }
                    // Count it now that the server has applied it.
                    LastSkillPointStatus = pending.Description;
                }
                else
                {
                    // The server rejected the change. Back off a few seconds before trying again.
                    _skillBackoffUntil = Time.realtimeSinceStartup + 3f;
                    // A rejection leaves both counters unchanged. The 3-second backoff set above
                    // makes TickSkillPoints skip its ticks until the realtime clock passes it.
                    LastSkillPointStatus = "Server rejected: " + pending.Description;
                }
            }
            catch (Exception ex) { Debug.LogError("[BrateBex] OnOnlineActionState error: " + ex); }
        }

        // True while a skill change we sent is still on the wire. Sending another
        // before the server answers would only ask it again.
        private static bool IsSkillTagBusy(string tag)
        {
            // Offline, nothing is tracked in flight, so no tag ever counts as busy.
            if (!OnlineMode.Enabled) return false;
            return _skillTagsInFlight.Contains(tag);
        }

        /// <summary>
        /// Maps a plan entry to the level-up tag for its kind. The Send methods work out the same
        /// tag from the option index instead.
        /// </summary>
        private static string LevelUpTag(SkillPlanEntry e)
        {
            return e.IsActive ? TagActiveUp : TagPassiveUp;
        }

        private static string ResetTag(SkillPlanEntry e)
        {
            return e.IsActive ? TagActiveReset : TagPassiveReset;
        }

        // Send one level-up for a single passive or active.
        //
        // Online, the change is only counted once the server confirms it
        // (OnOnlineActionState). Offline we just count it.
        private static bool SendSkillLevelUp(Player player, CreatureType type,
                                             int opt, int fromLevel, int targetLevel)
        {
            // Option indexes run 0–11 for passives and 12–17 for actives. The game slot is
            // 1-based, so opt 0 becomes slot 1 and opt 12 becomes slot 13, which matches the 13+
            // group ids used for actives elsewhere.
            bool active = opt >= 12;
            int heroId  = GetClassHeroId(type);
            int slot    = opt + 1;
            string what = SkillOptionName(player, type, opt);

            // Passives and actives use separate tags, so one of each can be in flight at the same
            // time.
            string tag = active ? TagActiveUp : TagPassiveUp;
            if (IsSkillTagBusy(tag))
            {
                // Not a failure - we just wait for the server to finish this one.
                LastSkillPointStatus = string.Format(
                    ModLang.L("{0}: waiting for the server to apply the last point in <b>{1}</b>."), type, what);
                // Returning false with no backoff lets the next tick check the tag again.
                return false;
            }

            bool sent = false;
            try
            {
                // If this call throws, sent stays false and the case is handled like a refusal.
                sent = active ? player.LevelUpActiveSkillByStatPoint (type, heroId, slot)
                              : player.LevelUpPassiveSkillByStatPoint(type, heroId, slot);
            }
            catch (Exception ex) { Debug.LogError("[BrateBex] Skill level up error: " + ex); }

            // The 3-second backoff runs on the realtime clock, so it holds even when game time is
            // scaled.
            if (!sent)
            {
                // The game refused. Keep the plan and retry shortly rather than spinning every tick.
                _skillBackoffUntil = Time.realtimeSinceStartup + 3f;
                LastSkillPointStatus = string.Format(ModLang.L("{0}: the game refused a point in <b>{1}</b>, retrying shortly."), type, what);
                return false;
            }

            // For example, with fromLevel 2 and targetLevel 5 this reads "Lv 2 -> 3, planned 5".
            string desc = string.Format(
                ModLang.L("{0}: +1 into <b>{1}</b> (Lv {2} -> {3}, planned {4})."),
                type, what, fromLevel, fromLevel + 1, targetLevel);

            if (OnlineMode.Enabled)
            {
                // Only count it once the server confirms - OnOnlineActionState reads this.
                // If the in-flight tag is already clear the request never went out, so
                // don't record a pending entry that would never be cleared.
                if (_skillTagsInFlight.Contains(tag))
                {
                    // The record is keyed by tag so that OnOnlineActionState can find it.
                    // IsSkillTagBusy blocks another send on this tag until the completion arrives,
                    // so the record is not overwritten first.
                    _pendingSkillActions[tag] = new PendingSkillAction { Description = desc };
                    LastSkillPointStatus = string.Format(ModLang.L("{0}: sending +1 into <b>{1}</b>..."), type, what);
                    // Returns true before the server confirms, so the caller treats this tick as
                    // having acted.
                    return true;
                }

                LastSkillPointStatus = string.Format(
                    ModLang.L("{0}: the point in <b>{1}</b> never reached the server."), type, what);
                // Unlike a refusal, this case sets no backoff.
                return false;
            }

            // Offline, the Player call returning true is the only confirmation, so the point is
            // counted at once.
            TotalSkillPointsSpent++;
            LastSkillPointStatus = desc;
            return true;
        }

        // Refund a single passive or active so the plan can rebuild it.
        private static bool SendSkillReset(Player player, CreatureType type,
                                           int opt, int level)
        {
            bool active = opt >= 12;
            int heroId  = GetClassHeroId(type);
            int slot    = opt + 1;
            string what = SkillOptionName(player, type, opt);

            // Refunds use their own tags, so a refund and a level-up of the same kind never block
            // each other.
            string tag = active ? TagActiveReset : TagPassiveReset;
            if (IsSkillTagBusy(tag))
            {
                // Returns false with no backoff, the same as the level-up path while its tag is
                // busy.
                LastSkillPointStatus = string.Format(ModLang.L("{0}: waiting for the server to apply the last reset."), type);
                return false;
            }

            bool sent = false;
            try
            {
                sent = active ? player.ResetActiveSkillByStatPoint (type, heroId, slot)
                              : player.ResetPassiveSkillByStatPoint(type, heroId, slot);
            }
            catch (Exception ex) { Debug.LogError("[BrateBex] Skill reset error: " + ex); }

            if (!sent)
            {
                _skillBackoffUntil = Time.realtimeSinceStartup + 3f;
                LastSkillPointStatus = string.Format(ModLang.L("{0}: the game refused the reset of <b>{1}</b>, retrying shortly."), type, what);
                return false;
            }

            // The level fills both placeholders, so refunding a level-4 option reads "Lv 4, +4
            // points".
            string desc = string.Format(
                ModLang.L("{0}: refunded <b>{1}</b> (Lv {2}, +{2} points) to rebuild into a stronger setup."), type, what, level);

            if (OnlineMode.Enabled)
            {
                if (_skillTagsInFlight.Contains(tag))
                {
                    // IsReset tells OnOnlineActionState to count TotalSkillResets on success
                    // instead of TotalSkillPointsSpent.
                    _pendingSkillActions[tag] = new PendingSkillAction { Description = desc, IsReset = true };
                    LastSkillPointStatus = string.Format(ModLang.L("{0}: refunding <b>{1}</b>..."), type, what);
                    return true;
                }

                LastSkillPointStatus = string.Format(
                    ModLang.L("{0}: the reset of <b>{1}</b> never reached the server."), type, what);
                return false;
            }

            // Offline, a reset the game accepts is counted at once.
            TotalSkillResets++;
            LastSkillPointStatus = desc;
            return true;
        }

        // Option names for the messages: passives come from HeroSkillFrame's list,
        // actives from the game's own CommonData.
        private static string SkillOptionName(Player player, CreatureType type, int opt)
        {
            // Actives look up skill id opt+1, for example 13 for opt 12. If DataGame or CommonData
            // is missing, null goes to ResolveSkillName along with that id.
            if (opt >= 12)
                return ResolveSkillName(
                    SingletonObject<DataGame>.Instance != null
                        && SingletonObject<DataGame>.Instance.CommonData != null
                            ? SingletonObject<DataGame>.Instance.CommonData.GetSkillData(type, opt + 1) : null,
                    opt + 1);

            // Passive names come from the class's PassiveStats array. If the array is missing or
            // too short, a 1-based fallback such as "Passive #3" is used for opt 2.
            var opts = HeroSkillFrame.PassiveStats != null && HeroSkillFrame.PassiveStats.TryGetValue(type, out var arr) ? arr : null;
            return opts != null && opt < opts.Length ? opts[opt].ToString()
                                                     : "Passive #" + (opt + 1);
        }

        // Equip an active into a deck slot via ChangeClassSkillSlot.
        private static bool SendDeckSlot(Player player, CreatureType type, int groupId,
                                         int slot, int slotCount, string replacedName)
        {
            // groupId is 13 plus the active index, so groupId - 1 gives the 12–17 option index
            // that SkillOptionName expects.
            string what = SkillOptionName(player, type, groupId - 1);

            // The call returns nothing, so success is judged afterwards. An exception returns
            // false and sets no backoff.
            try { player.ChangeClassSkillSlot(type, groupId, slot); }
            catch (Exception ex)
            {
                Debug.LogError("[BrateBex] Skill deck error: " + ex);
                return false;
            }

            // The slot is 0-based internally but shown 1-based. Slot 0 of a 4-slot deck reads
            // "deck slot 1 of 4".
            string desc = string.Format(
                ModLang.L("{0}: equipped <b>{1}</b> into deck slot {2} of {3}{4}."),
                type, what, slot + 1, slotCount,
                replacedName != null ? " (replacing <b>" + replacedName + "</b>)" : "");

            if (OnlineMode.Enabled)
            {
                // All deck changes share the single TagDeckSlot, so only one can be pending at a
                // time.
                if (_skillTagsInFlight.Contains(TagDeckSlot))
                {
                    _pendingSkillActions[TagDeckSlot] = new PendingSkillAction { Description = desc, IsDeckSlot = true };
                    LastSkillPointStatus = string.Format(
                        ModLang.L("{0}: equipping <b>{1}</b> into deck slot {2}..."), type, what, slot + 1);
                    return true;
                }

                // Online, a tag that never went in flight is treated as a refusal and does set the
                // backoff, unlike the level-up and reset paths.
                _skillBackoffUntil = Time.realtimeSinceStartup + 3f;
                LastSkillPointStatus = string.Format(ModLang.L("{0}: the game refused the deck slot for <b>{1}</b>."), type, what);
                return false;
            }

            // Offline, read the deck back to see whether the change took.
            if (FindDeckSlot(player, type, groupId, slotCount) >= 0)
            {
                LastSkillPointStatus = desc;
                return true;
            }

            _skillBackoffUntil = Time.realtimeSinceStartup + 3f;
            LastSkillPointStatus = string.Format(ModLang.L("{0}: the game refused the deck slot for <b>{1}</b>."), type, what);
            return false;
        }

        // Spend at most one point (or free one) for one class. Builds are computed
        // from the current levels each tick. Returns true if it acted this tick.
        private static bool TickSkillPointsForClass(Player player, CreatureType type)
        {
            // Locked classes never get any skill action.
            if (!player.IsClassUnlocked(type)) return false;

            // The third argument is true only while _skillPlanBuildsThisTick is below 1.
            // TickSkillPoints resets that counter on every acting tick.
            SkillTargetPlan plan = GetSkillTargetPlan(player, type, _skillPlanBuildsThisTick < 1);
            // If the plan is missing any of its parts, the class does nothing this tick.
            if (plan == null || plan.Target == null || plan.Current == null) return false;

            SkillBuild cur = plan.Current;
            SkillBuild build = plan.Target;

            // Respec: shed what the plan wants gone before rebuilding the other way.
            if (AutoSkillAutoReset && plan.Respec)
            {
                // Walks passives in index order and refunds the first one sitting above its target
                // level whose ResettableLevel is not negative. Returning right away keeps it to
                // one refund per tick.
                for (int opt = 0; opt < 12; opt++)
                {
                    if (cur.Passive[opt] <= build.Passive[opt]) continue;
                    if (ResettableLevel(cur.Passive[opt],
                        player.GetPassiveSkillMaxLevel(type, opt + 1)) < 0) continue;
                    return SendSkillReset(player, type, opt, cur.Passive[opt]);
                }
                if (AutoSkillIncludeActives)
                {
                    // Actives use indexes 0–5 here. Their max level is read with group id 13+opt,
                    // and they are refunded as option 12+opt.
                    for (int opt = 0; opt < 6; opt++)
                    {
                        if (cur.Active[opt] <= build.Active[opt]) continue;
                        if (ResettableLevel(cur.Active[opt],
                            player.GetActiveSkillMaxLevel(type, 13 + opt)) < 0) continue;
                        return SendSkillReset(player, type, 12 + opt, cur.Active[opt]);
                    }
                }
            }

            // Planned actives that are learned but not in a deck slot - at most one
            // slot change a tick.
            if (AutoSkillEquipActives && build.Deck.Count > 0 && !IsSkillTagBusy(TagDeckSlot))
            {
                // The slot count is clamped to 1–4 whatever the game reports, so every later slot
                // loop stays within that range.
                int slotCount = Mathf.Clamp(GetClassDeckSlotCount(player), 1, 4);

                // build.Deck holds active indexes 0–5 in plan order. Earlier entries get a slot
                // first.
                foreach (int opt in build.Deck)
                {
                    int groupId = 13 + opt;
                    // An active at level 0 cannot be equipped yet, and one already in the deck
                    // needs no change.
                    if (cur.Active[opt] <= 0) continue;       // not learned yet
                    if (FindDeckSlot(player, type, groupId, slotCount) >= 0) continue;

                    // A negative result means every slot is occupied, so a slot holding an
                    // unplanned option is chosen to be replaced below.
                    int free = FindFreeDeckSlot(player, type, slotCount);
                    string replaced = null;
                    if (free < 0)
                    {
                        // Deck full: take the first slot holding an option the plan doesn't want.
                        try
                        {
                            ActionSkillDeckProperty deck = player.GetClassSkillDeck(type);
                            if (deck != null && deck.SkillIdList != null)
                                for (int s = 0; s < deck.SkillIdList.Length && s < slotCount; s++)
                                {
                                    int id = deck.SkillIdList[s];
                                    // Only ids 13–18 count as active options, and id-13 maps back
                                    // to the plan index. Any other id, including an empty 0, is
                                    // free to replace, but only an id above 0 gets a replaced name
                                    // in the message.
                                    bool planned = id >= 13
                                        && id <= 18
                                        && build.Deck.Contains(id - 13);
                                    if (planned) continue;
                                    free = s;
                                    replaced = id > 0 ? SkillOptionName(player, type, id - 1) : null;
                                    break;
                                }
                        }
                        catch { }
                    }
                    // At most one deck change happens per tick. If no slot can be found for this
                    // active, the loop tries the next one.
                    if (free >= 0) return SendDeckSlot(player, type, groupId, free, slotCount, replaced);
                }
            }

            // Refunds and deck changes above do not need points. Only the level-up path below
            // stops when the class has none.
            if (GetClassStatPoints(player, type) <= 0) return false;

            var buildNow = cur;
            int pick = -1;

            // Replay the plan's pick order from its start levels; the first step the
            // current levels don't cover yet is the next point to spend.
            if (plan.Start != null)
            {
                // have uses indexes 0–11 for passives and 12–17 for actives, seeded with the
                // plan's start levels.
                int[] have = new int[18];
                for (int o = 0; o < 12; o++) have[o] = plan.Start.Passive[o];
                for (int o = 0; o < 6; o++)  have[12 + o] = plan.Start.Active[o];

                // Each pick order step raises one option by a level. For example, with a start
                // passive[0] of 1, order [0,0,3] and a current passive[0] of 2, the first step
                // reaches 2 and is covered, and the second reaches 3, which is above 2, so opt 0
                // is picked.
                foreach (int opt in build.PickOrder)
                {
                    have[opt]++;
                    int now = opt >= 12 ? buildNow.Active[opt - 12] : buildNow.Passive[opt];
                    if (have[opt] > now) { pick = opt; break; }
                }
            }

            // Otherwise take the first option still below its target.
            if (pick < 0)
                for (int opt = 0; opt < 18 && pick < 0; opt++)
                {
                    int have = opt >= 12 ? buildNow.Active[opt - 12] : buildNow.Passive[opt];
                    int want = opt >= 12 ? build.Active[opt - 12] : build.Passive[opt];
                    if (have < want) pick = opt;
                }

            // If every option is at or above its target, nothing is spent.
            if (pick < 0) return false;

            int curLevel = pick >= 12 ? buildNow.Active[pick - 12] : buildNow.Passive[pick];
            int tgtLevel = pick >= 12 ? build.Active[pick - 12] : build.Passive[pick];
            // The result of SendSkillLevelUp is passed through, so a busy tag, a refusal or an
            // unsent request all count as not acting.
            return SendSkillLevelUp(player, type, pick, curLevel, tgtLevel);
        }

        // Looks at every enabled class each tick and spends at most one point
        // (or frees one) per tick.
        public static void TickSkillPoints(float dt)
        {
            // While the feature is disabled the hook is never ensured and no timer runs.
            if (!AutoSkillPointsEnabled) return;
            EnsureOnlineActionHook();

            // The timer builds up per call and is reset to 0, so any overshoot is dropped. With an
            // interval of 1 and dt of 0.25, the work runs every fourth call.
            AutoSkillTimer += dt;
            if (AutoSkillTimer < AutoSkillInterval) return;
            AutoSkillTimer = 0;

            // Honour the backoff set after a refusal or server rejection.
            if (Time.realtimeSinceStartup < _skillBackoffUntil) return;
            // Reset for each acting tick, so only the first plan build of the tick gets the true
            // flag.
            _skillPlanBuildsThisTick = 0;

            try
            {
                Player player = SingletonObject<Player>.Instance;
                if (player == null || player.Storage == null) return;

                // The game blocks class skill changes while an act boss fight is open.
                if (player.IsActBossBattleActive)
                {
                    LastSkillPointStatus = "Paused: skill changes are blocked during an act boss fight.";
                    return;
                }

                // Online, a pending skill-preset choice blocks class actions.
                if (OnlineMode.Enabled && player.SkillPresetSelectionPending)
                {
                    LastSkillPointStatus = "Paused: a skill preset selection is pending.";
                    return;
                }

                // Walks the enum from Warrior to Berserker inclusive and checks each value against
                // the flags array before indexing it.
                for (CreatureType type = CreatureType.Warrior; type <= CreatureType.Berserker; type++)
                {
                    int ci = (int)type;
                    if (ci < 0 || ci >= AutoSkillClassEnabled.Length || !AutoSkillClassEnabled[ci]) continue;
                    // The first class that acts ends the tick, so classes earlier in the enum are
                    // served first.
                    if (TickSkillPointsForClass(player, type)) return;
                }

                // Reached only when no class acted this tick.
                if (!player.HasRemainingHeroStatPoint())
                    LastSkillPointStatus = "All stat points spent. Waiting for the next hero level.";
            }
            catch (Exception ex)
            {
                Debug.LogError("[BrateBex] TickSkillPoints error: " + ex);
                LastSkillPointStatus = "Error: " + ex.Message;
            }
        }

        /// <summary>
        /// Types without a label here fall back to their enum name.
        /// </summary>
        public static string MaterialTypeLabel(ItemType type)
        {
            if (type == ItemType.Gem) return "Gem";
            if (type == ItemType.EngraveMaterial) return "Engrave Material";
            if (type == ItemType.EnchantStone) return "Enchant Scroll";
            if (type == ItemType.CraftMaterial) return "Craft Material";
            return type.ToString();
        }

        public static bool IsMaterialTypeEnabled(ItemType type)
        {
            // Any type not listed is never enabled, so GetMaterialStacks skips it when filtering.
            if (type == ItemType.Gem) return MatTypeGem;
            if (type == ItemType.EngraveMaterial) return MatTypeEngrave;
            if (type == ItemType.EnchantStone) return MatTypeEnchant;
            if (type == ItemType.CraftMaterial) return MatTypeCraft;
            return false;
        }

        // Material ids known from CommonData tables for a given type.
        private static List<int> GetMaterialIdsOfType(CommonData cd, ItemType type)
        {
            var ids = new List<int>();
            // With no CommonData the list is empty, so the type contributes no stacks.
            if (cd == null) return ids;

            if (type == ItemType.Gem)
            {
                if (cd.gemData != null) foreach (var kv in cd.gemData) ids.Add(kv.Key);
            }
            else if (type == ItemType.EngraveMaterial)
            {
                if (cd.awakenMaterialData != null) foreach (var kv in cd.awakenMaterialData) ids.Add(kv.Key);
            }
            else if (type == ItemType.EnchantStone)
            {
                // Enchant ids are fixed: 1–8 and 11–18, sixteen in total.
                for (int i = 1; i <= 8; i++) ids.Add(i);
                for (int i = 11; i <= 18; i++) ids.Add(i);
            }
            else if (type == ItemType.CraftMaterial)
            {
                // For each grade 0–7, the base id and base+1 are added only when
                // IsCraftMaterialGroceryId accepts them. A grade with a base id of 0 or below is
                // skipped.
                for (int grade = 0; grade <= 7; grade++)
                {
                    int baseId = cd.CraftMaterialIdByGrade(grade);
                    if (baseId <= 0) continue;
                    if (cd.IsCraftMaterialGroceryId(baseId)) ids.Add(baseId);
                    if (cd.IsCraftMaterialGroceryId(baseId + 1)) ids.Add(baseId + 1);
                }
            }

            // Sorted ascending, so each type is scanned in id order.
            ids.Sort();
            return ids;
        }

        // Scans the player's inventory for every enabled material type/id combo with a positive count.
        public static List<MaterialStackInfo> GetMaterialStacks(Player player, bool onlyEnabledTypes)
        {
            var result = new List<MaterialStackInfo>();
            var dataGame = SingletonObject<DataGame>.Instance;
            if (player == null || dataGame == null || dataGame.CommonData == null) return result;
            var cd = dataGame.CommonData;

            foreach (var type in MaterialTypes)
            {
                if (onlyEnabledTypes && !IsMaterialTypeEnabled(type)) continue;
                foreach (int id in GetMaterialIdsOfType(cd, type))
                {
                    int count = 0;
                    try
                    {
                        // Counts the usable items in the container and adds the warehouse count
                        // when that option is on. An exception skips the id entirely.
                        count = player.GetUsableItemContainerCount(type, id, 0);
                        if (MaterialIncludeWarehouse) count += player.GetUsableItemWarehouseCount(type, id);
                    }
                    catch { continue; }

                    if (count <= 0) continue;

                    var info = new MaterialStackInfo();
                    info.Type = type;
                    info.Id = id;
                    info.Count = count;
                    // A failed grade lookup stores -1. The sort below places such stacks first,
                    // and they are never marked combinable.
                    try { info.CombineGradeIndex = player.GetMaterialGradeIndex(type, id); } catch { info.CombineGradeIndex = -1; }
                    try { info.SellGradeIndex = player.GetMaterialSaleGradeIndex(type, id); } catch { info.SellGradeIndex = -1; }
                    try { info.UnitSellPrice = player.GetMaterialSellPrice(type, id); } catch { info.UnitSellPrice = 0L; }

                    info.CanCombine = false;
                    // Only grade indexes 0–6 are checked for synthesis. Index 7 and up, like -1,
                    // stays not combinable.
                    if (info.CombineGradeIndex >= 0 && info.CombineGradeIndex < 7)
                    {
                        try
                        {
                            var results = player.GetMaterialSynthesisResultIds(type, id, 1);
                            info.CanCombine = results != null && results.Count > 0;
                        }
                        catch { info.CanCombine = false; }
                    }

                    try { info.Name = dataGame.GetItemName(type, id); } catch { info.Name = null; }
                    // A missing name becomes the label plus the id, for example "Gem #12".
                    if (string.IsNullOrEmpty(info.Name)) info.Name = MaterialTypeLabel(type) + " #" + id;

                    result.Add(info);
                }
            }

            // Sort by grade ascending, then type, then id (cheapest first per bucket).
            result.Sort(delegate (MaterialStackInfo a, MaterialStackInfo b)
            {
                if (a.CombineGradeIndex != b.CombineGradeIndex) return a.CombineGradeIndex.CompareTo(b.CombineGradeIndex);
                if (a.Type != b.Type) return ((int)a.Type).CompareTo((int)b.Type);
                return a.Id.CompareTo(b.Id);
            });
            return result;
        }

        // Fires SynthesizeMaterials on stacks of 9 or more, one batch per call.
        public static int PerformMaterialCombineBatch(int maxBatches = 1)
        {
            var player = SingletonObject<Player>.Instance;
            if (player == null || player.Storage == null) return 0;
            // Never below 9. A setting of 5 acts as 9, and a setting of 20 needs 20.
            int effMin = MaterialCombineMinCount < 9 ? 9 : MaterialCombineMinCount;
            var stacks = GetMaterialStacks(player, true);
            int combined = 0;

            // Group mixed-material engraving candidates by grade.
            var engraveByGrade = new Dictionary<int, List<MaterialStackInfo>>();

            foreach (var stack in stacks)
            {
                // Stacks that cannot combine, stacks kept for the tower farm, and stacks the user
                // excluded are left out of both the direct combine and the mixed fallback.
                if (!stack.CanCombine) continue;
                if (IsTowerFarmMaterial(stack.Type, stack.Id)) continue;
                if (!MatCombineAllowed(stack)) continue;

                if (stack.Count >= effMin)
                {
                    int result = 0;
                    try { result = player.SynthesizeMaterials(stack.Type, stack.Id, MaterialIncludeWarehouse); }
                    catch { result = 0; }

                    if (result != 0)
                    {
                        combined++;
                        TotalMaterialsCombined += 9;
                        // Lowers the snapshot by the 9 units one batch takes, so the fallback
                        // below sees only what is left.
                        stack.Count -= 9;
                        LastMaterialCombineStatus = string.Format(
                            ModLang.L("Combined 9x <b>{0}</b> [{1}] ({2})"),
                            stack.Name,
                            ColoredGradeLabel(stack.CombineGradeIndex + 1),
                            MaterialTypeLabel(stack.Type));
                        // Online, the method returns after the first success, so each call sends
                        // one request.
                        if (combined >= maxBatches || OnlineMode.Enabled) return combined;
                    }
                    else
                    {
                        // A failed stack only updates the status, and the loop goes on to the next
                        // stack.
                        LastMaterialCombineStatus = string.Format(
                            ModLang.L("Could not combine <b>{0}</b> ({1}). Check unlock level / material rules."),
                            stack.Name, MaterialTypeLabel(stack.Type));
                    }
                }

                // Collect engravings for mixed-combo fallback.
                if (stack.Type == ItemType.EngraveMaterial && stack.Count > 0)
                {
                    List<MaterialStackInfo> entries;
                    if (!engraveByGrade.TryGetValue(stack.CombineGradeIndex, out entries))
                    {
                        entries = new List<MaterialStackInfo>();
                        engraveByGrade[stack.CombineGradeIndex] = entries;
                    }
                    entries.Add(stack);
                }
            }

            // Mixed-material engraving fallback: fill one batch of 9 from same-grade
            // engravings, taking from each stack in order.
            if (combined < maxBatches && (!OnlineMode.Enabled || combined == 0))
            {
                foreach (var kv in engraveByGrade)
                {
                    int grade = kv.Key;
                    List<MaterialStackInfo> entries = kv.Value;
                    while (combined < maxBatches && (!OnlineMode.Enabled || combined == 0))
                    {
                        int pool = 0;
                        for (int i = 0; i < entries.Count; i++) pool += entries[i].Count;
                        // For example, same-grade stacks of 5, 3 and 4 make a pool of 12, and the
                        // batch takes 5, 3 and then 1.
                        if (pool < 9) break;

                        var refs = new List<Player.MaterialStackRef>();
                        int need = 9;
                        for (int i = 0; i < entries.Count && need > 0; i++)
                        {
                            var e = entries[i];
                            if (e.Count <= 0) continue;
                            int take = Math.Min(need, e.Count);
                            refs.Add(new Player.MaterialStackRef { Type = e.Type, Id = e.Id, Count = take });
                            need -= take;
                        }
                        // Only a request of exactly 9 units is sent.
                        if (refs.Count <= 0 || need != 0) break;

                        int result = 0;
                        try { result = player.SynthesizeMaterials(refs, MaterialIncludeWarehouse); }
                        catch (Exception ex) { Debug.LogError("[BrateBex] Mixed engrave synthesize error: " + ex); }

                        // A failed mixed combine ends this grade's loop and moves on to the next
                        // grade.
                        if (result == 0) break;

                        combined++;
                        TotalMaterialsCombined += 9;
                        // Each taken count is subtracted from its entry so the next pool total is
                        // correct.
                        foreach (var r in refs)
                            for (int i = 0; i < entries.Count; i++)
                                if (entries[i].Type == r.Type && entries[i].Id == r.Id)
                                { entries[i].Count -= r.Count; break; }
                        LastMaterialCombineStatus = string.Format(
                            ModLang.L("Combined 9x mixed engravings [{0}]"),
                            ColoredGradeLabel(grade + 1));
                        if (combined >= maxBatches || OnlineMode.Enabled) return combined;
                    }
                }
            }

            // The fallback message is set only when the status is still empty, so earlier messages
            // stay.
            if (combined == 0 && string.IsNullOrEmpty(LastMaterialCombineStatus))
                LastMaterialCombineStatus = ModLang.L("No material stack of 9+ matches the selected types and grades.");
            return combined;
        }

        // Sells surplus units of enabled material stacks, keeping combine batches and reserves.
        public static int PerformMaterialSellBatch(int maxCalls = 2)
        {
            var player = SingletonObject<Player>.Instance;
            if (player == null || player.Storage == null) return 0;

            // Nothing is sold until the game reports selling as unlocked.
            if (!player.IsSellUnlocked())
            {
                LastMaterialSellStatus = ModLang.L("Blacksmith level too low to sell (Need Lvl 2+).");
                return 0;
            }

            // Online, send one sell call per tick.
            if (OnlineMode.Enabled && maxCalls > 1) maxCalls = 1;

            var stacks = GetMaterialStacks(player, true);
            int totalSold = 0;
            // A negative keep setting is treated as 0.
            int keep = MaterialSellKeepCount < 0 ? 0 : MaterialSellKeepCount;
            int effMin = MaterialCombineMinCount < 9 ? 9 : MaterialCombineMinCount;

            for (int call = 0; call < maxCalls; call++)
            {
                var refs = new List<Player.MaterialStackRef>();
                int batch = 0;
                foreach (var stack in stacks)
                {
                    // Each sell call gathers at most 9 units, taken from stacks in sorted order.
                    if (batch >= 9) break;
                    if (!MatSellAllowed(stack)) continue;
                    if (stack.UnitSellPrice <= 0L) continue;
                    if (IsTowerFarmMaterial(stack.Type, stack.Id)) continue;

                    // Forge XP farm uses low grades: don't feed those stacks into the sell batch.
                    if (ForgeXpFarmEnabled && IsForgeFarmMaterialGrade(stack))
                        continue;

                    // What is sellable is the count minus the user's reserve and the cube's
                    // reserved amount.
                    int sellable = stack.Count - keep - CubeReservedCount(stack.Type, stack.Id);

                    // Preserve synthesizable batches (one batch = 9).
                    if (MaterialCombineEnabled && stack.CanCombine && MatCombineAllowed(stack))
                    {
                        // Stacks that can combine keep whole batches of 9. For example, a count of
                        // 23 with keep 2 keeps 18 and can sell 23 - 18 - 2 = 3.
                        int batches = stack.Count / 9;
                        int keepCombine = batches * 9;
                        if (batches > 0 && stack.Count >= effMin)
                            sellable = stack.Count - keepCombine - keep;
                    }

                    if (sellable <= 0) continue;

                    int take = sellable;
                    int room = 9 - batch;
                    // A take is capped to the room left in this call's batch of 9.
                    if (take > room) take = room;
                    if (take <= 0) continue;
                    refs.Add(new Player.MaterialStackRef { Type = stack.Type, Id = stack.Id, Count = take });
                    // Lowering the snapshot stops the next call from selling the same units again.
                    stack.Count -= take;
                    batch += take;
                }

                if (refs.Count == 0) break;

                long gold = 0L;
                try { gold = player.SellMaterials(refs, MaterialIncludeWarehouse); }
                catch { gold = 0L; }

                // Gold of 0 or less counts as a rejection and stops any further calls.
                if (gold <= 0L)
                {
                    LastMaterialSellStatus = ModLang.L("Sell request rejected by the game (locked items or sale rules).");
                    break;
                }

                TotalGoldFromMaterialSell += gold;
                TotalMaterialsSold += batch;
                totalSold += batch;
                LastMaterialSellStatus = string.Format(ModLang.L("Sold {0} material units for +{1:N0} Gold!"), batch, gold);
            }

            // The fallback message is shown only when nothing sold and the status still reads
            // "Idle".
            if (totalSold == 0 && LastMaterialSellStatus == "Idle")
                LastMaterialSellStatus = ModLang.L("No material matches the selected types and grades.");
            return totalSold;
        }

        private static float GetAutoPipelinePhaseDelay(int phase)
        {
            // Delays are in seconds. Phase 2 waits CubeTickSeconds while the forge farm is on.
            if (phase == 0) return 2.5f;
            if (phase == 1) return 2.0f;
            if (phase == 2) return ForgeXpFarmEnabled ? CubeTickSeconds : 2.0f;
            return 3.0f;
        }

        private static bool IsSellDue()
        {
            // True only when auto-sell and the forge farm are both on and the bag is under
            // pressure.
            if (!AutoSellEnabled || !ForgeXpFarmEnabled) return false;
            var player = SingletonObject<Player>.Instance;
            return player != null && IsBagUnderPressure(player);
        }

        private static bool IsAutoPipelinePhaseEnabled(int phase)
        {
            // Phases are 0 equip, 1 craft, 2 combine or farm, and 3 sell. Phase 3 also covers any
            // index not listed.
            if (phase == 0) return AutoEquipBestItems;
            if (phase == 1) return AutoCraftEnabled;
            if (phase == 2) return AutoCombineEnabled || MaterialCombineEnabled || ForgeXpFarmEnabled;
            return AutoSellEnabled || MaterialSellEnabled;
        }

        public static void TickForgeAutomation(float dt)
        {
            // When no feature is on, every timer and the phase reset, so turning a feature on
            // later starts from phase 0.
            bool anyEnabled = AutoEquipBestItems || AutoCraftEnabled ||
                              AutoCombineEnabled || AutoSellEnabled || MaterialCombineEnabled || MaterialSellEnabled
                              || ForgeXpFarmEnabled;
            if (!anyEnabled)
            {
                AutoPipelinePhase = 0; AutoPipelineTimer = 0f;
                AutoEquipTimer = 0f; AutoCombineTimer = 0f; AutoSellTimer = 0f;
                return;
            }

            // A phase outside 0–3 is set back to 0.
            if (AutoPipelinePhase < 0 || AutoPipelinePhase >= 4) AutoPipelinePhase = 0;
            AutoPipelineTimer += dt;

            // Disabled phases are skipped within the same call, with at most four checks. The
            // shared timer keeps building and applies to the first enabled phase.
            for (int guard = 0; guard < 4; guard++)
            {
                int phase = AutoPipelinePhase;
                if (!IsAutoPipelinePhaseEnabled(phase)) { AutoPipelinePhase = (phase + 1) % 4; continue; }
                // While the timer is short of the current phase's delay, the call returns with the
                // phase unchanged.
                if (AutoPipelineTimer < GetAutoPipelinePhaseDelay(phase)) return;
                AutoPipelineTimer = 0f;

                if (phase == 0)
                {
                    // Stays in phase 0 while equipping changed something and more upgrades are
                    // pending, unless a sell is due.
                    if (PerformAutoEquipBestItems() > 0 && LastEquipPendingUpgrades > 0 && !IsSellDue())
                    {
                        AutoPipelineTimer = 0f; return;
                    }
                }
                else if (phase == 1)
                {
                    PerformAutoCraftStep();
                }
                else if (phase == 2)
                {
                    if (ForgeXpFarmEnabled)
                    {
                        // Keep farming in short bursts unless the bag needs selling first.
                        if (PerformForgeXpFarmStep() > 0 && !IsSellDue())
                        {
                            // Stays in phase 2 for up to four successful farm steps in a row. On
                            // the fourth, the burst counter reaches 4, resets, and the pipeline
                            // moves on.
                            if (++_forgeFarmBurst < 4) return;
                        }
                        _forgeFarmBurst = 0;
                    }
                    else
                    {
                        if (AutoCombineEnabled) PerformCombineBatch(1);
                        if (MaterialCombineEnabled) PerformMaterialCombineBatch(1);
                    }
                }
                else
                {
                    // Only the phase-3 path reaches the material seller, with a limit of two
                    // calls.
                    if (AutoSellEnabled) PerformSellBatch(50);
                    if (MaterialSellEnabled) PerformMaterialSellBatch(2);
                }

                // After acting, the phase advances by one, wrapping from 3 back to 0.
                AutoPipelinePhase = (phase + 1) % 4;
                return;
            }
        }

        // True when a rune effect raises chest or drop chances.
        public static bool IsChestDropRateEffect(RuneEffectType eff)
        {
            // Only these three effects count as chest or drop rate bonuses.
            return eff == RuneEffectType.ChestRateBonus
                || eff == RuneEffectType.FoodDropChance
                || eff == RuneEffectType.AnyActorDropChance;
        }

        // Chest-branch focus = the OrbChestDropFocus option under the preferred branch.
        private static bool IsFocusNode(RuneNodeData node)
        {
            // A node counts as a focus node only when OrbChestDropFocus is on, the chest branch is
            // the priority, and its effect is one of the chest or drop effects.
            if (node == null) return false;
            if (!OrbChestDropFocus) return false;
            if (OrbPriority != OrbBranchPriority.ChestBranch) return false;
            return IsChestDropRateEffect(node.Effect);
        }
    }
}
