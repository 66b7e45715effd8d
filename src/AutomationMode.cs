/*
 * Runs an opt-in background loop that, while switched on, repeatedly plans and carries out sweeps
 * over the player's local inventory. Each sweep moves gear and item stacks into warehouse pages,
 * then synthesizes gear groups, then sells gear, in that order. TryStart checks preconditions,
 * subscribes to box-batch events and starts a coroutine on the API client; a start or an applied
 * box batch sets a flag that the loop consumes to run one sweep. A sweep builds a plan through
 * AutomationRules, rechecks it against current storage, and sends each write through runAction,
 * which retries network-like failures with one request ID and backoff. The static flags IsOn,
 * IsSweeping and HasUnresolvedWrite and a 50-entry log buffer reach the UI through StateChanged
 * and LineAdded.
 */
using System.Collections.Generic;
using GameStruct;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace TordeTec
{
    public static class AutomationMode
    {
        /// <summary>
        /// Category tag attached to each log line so listeners can tell sweep phases, warnings and
        /// errors apart.
        /// </summary>
        public enum LogKind
        {
            Status,
            Preview,
            Stash,
            Synthesis,
            Sell,
            Warning,
            Error
        }

        /// <summary>
        /// Immutable log record stamped with local wall-clock time, stored in the ring buffer and
        /// passed to LineAdded listeners.
        /// </summary>
        public readonly struct LogEntry
        {
            public readonly System.DateTime Time;
            public readonly string Message;
            public readonly LogKind Kind;

            public LogEntry(System.DateTime time, string message, LogKind kind)
            {
                Time = time;
                Message = message;
                Kind = kind;
            }

            // 紧凑单行（时:分:秒 + 消息）。
            public override string ToString() => Time.ToString("HH:mm:ss") + " " + Message;
        }

        /// <summary>
        /// Maximum number of entries kept in _lines; AddLine drops the oldest entry as soon as this
        /// is exceeded.
        /// </summary>
        public const int RING_CAPACITY = 50;
        /// <summary>
        /// Retry backoff starts at 2 seconds and doubles after each retry the server did not pace,
        /// capped at 30: 2, 4, 8, 16, 30, 30 and so on.
        /// </summary>
        private const float RETRY_BASE_SECONDS = 2f;
        private const float RETRY_MAX_SECONDS = 30f;

        private static readonly List<LogEntry> _lines = new List<LogEntry>(RING_CAPACITY);
        /// <summary>
        /// Set by Stop and cleared by TryStart; runLoop exits on it, and the synthesis loop and the
        /// sell step check it between writes.
        /// </summary>
        private static bool _stopRequested;
        /// <summary>
        /// Pending-sweep flag, set on start and on each applied box batch while running, cleared by
        /// runLoop just before sweepOnce; several signals during one sweep collapse into a single
        /// follow-up sweep.
        /// </summary>
        private static bool _sweepRequested;
        /// <summary>
        /// Guards the Player event subscription so repeated starts attach the handler only once;
        /// nothing unsubscribes it, which is why onBoxBatchApplied checks IsOn itself.
        /// </summary>
        private static bool _subscribed;
        /// <summary>
        /// Incremented on each start; every runLoop captures the value and exits once it no longer
        /// matches, so a loop left from an earlier start stops instead of running alongside the new
        /// one.
        /// </summary>
        private static int _loopGeneration;

        public static bool IsOn { get; private set; }

        public static bool IsSweeping { get; private set; }

        /// <summary>
        /// True while runAction is retrying a write whose outcome is not yet known; cleared when
        /// that action reaches a terminal result.
        /// </summary>
        public static bool HasUnresolvedWrite { get; private set; }

        /// <summary>
        /// Reports true whenever a sweep is running or a retried write is unresolved, so callers
        /// can hold back their own writes.
        /// </summary>
        public static bool IsWriteExclusive => IsSweeping || HasUnresolvedWrite;

        public static event System.Action StateChanged;

        public static event System.Action<LogEntry> LineAdded;

        public static IReadOnlyList<LogEntry> RecentLines => _lines;

        /// <summary>
        /// Localization shortcuts: L resolves a text alias, and F formats one with arguments,
        /// falling back to the raw alias when the text singleton is absent.
        /// </summary>
        private static string L(string alias) => GameLogUI.L(alias);

        private static string F(string alias, params object[] args)
        {
            DataText t = SingletonObject<DataText>.Instance;
            return t != null ? t.GetTextValue(alias, args) : alias;
        }

        /// <summary>
        /// Names are looked up by appending the number to a fixed alias prefix; GradeName expects a
        /// zero-based grade index.
        /// </summary>
        private static string CatName(int cat) => L("TEXT_AUTOMATION_CAT_" + cat);

        private static string GradeName(int gradeIndex) => L("TEXT_ITEM_CLASS_" + gradeIndex);

        // 装备的显示名 + 等级；取不到数据时退回实例号。
        private static string DescribeGear(Player pl, long instanceId)
        {
            // Any exception from the storage or data lookups is swallowed and the instance ID is
            // shown instead, so building a log line cannot break a sweep.
            try
            {
                GearInstanceProperty g = pl != null && pl.Storage != null
                    ? pl.Storage.GetGearInstance(instanceId)
                    : null;
                if (g == null)
                {
                    return "#" + instanceId;
                }

                DataGame dataGame = SingletonObject<DataGame>.Instance;
                CommonData common = dataGame != null ? dataGame.CommonData : null;
                GearItemData data = common != null ? common.GetGearData(g.GearId) : null;
                string name = data != null && !string.IsNullOrEmpty(data.NameAlias)
                    ? L(data.NameAlias)
                    : "#" + g.GearId;
                return name + " Lv" + g.Level;
            }
            catch
            {
                return "#" + instanceId;
            }
        }

        // 物品堆的显示名 + 数量；取不到数据时退回「类型:编号」。
        private static string DescribeStack(int type, int id, long count)
        {
            try
            {
                DataGame dataGame = SingletonObject<DataGame>.Instance;
                CommonData common = dataGame != null ? dataGame.CommonData : null;
                string name = null;
                if (common != null)
                {
                    // Picks the data table by numeric item type; an unmatched type or a missing
                    // entry leaves name null, which falls back to the type:id form.
                    switch (type)
                    {
                        case 22:
                        {
                            GemData gem = common.GetGemData(id);
                            if (gem != null)
                            {
                                name = L(gem.NameAlias);
                            }

                            break;
                        }
                        case 23:
                        {
                            AwakenMaterialData material = common.GetAwakenMaterialData(id);
                            if (material != null)
                            {
                                name = L(material.NameAlias);
                            }

                            break;
                        }
                        case 5:
                        {
                            GroceryData grocery = common.GetGroceryData(id);
                            if (grocery != null)
                            {
                                name = L(grocery.NameAlias);
                            }

                            break;
                        }
                        case 24:
                            // Scroll names combine category 5's name with the grade, subtracting
                            // one from GetScrollGrade to get the zero-based index GradeName
                            // expects.
                            name = CatName(5) + " " + GradeName(CommonData.GetScrollGrade(id) - 1);
                            break;
                    }
                }

                if (name == null)
                {
                    name = type + ":" + id;
                }

                return name + " ×" + count;
            }
            catch
            {
                return type + ":" + id + " ×" + count;
            }
        }

        // ---------------- 起止 ----------------

        public static string StartBlockReason()
        {
            // Returns a code for the first failed check, or null when a start is allowed; the
            // order decides which code is reported, so an offline player with no config gets
            // OFFLINE rather than NO_CONFIG.
            if (IsOn)
            {
                return "ALREADY_ON";
            }

            if (HasUnresolvedWrite || IsSweeping)
            {
                return "UNRESOLVED_WRITE";
            }

            if (!OnlineMode.Enabled)
            {
                return "OFFLINE";
            }

            Player pl = SingletonObject<Player>.Instance;
            if (pl == null || ApiClient.Instance == null)
            {
                return "NOT_READY";
            }

            AutomationConfigProperty cfg = pl.AutomationConfig;
            if (cfg == null || AutomationRules.IsDefaultConfig(cfg))
            {
                return "NO_CONFIG";
            }

            // A start requires the current config's hash to equal the hash the player last
            // confirmed, so any unconfirmed edit blocks it with NEEDS_CONFIRM.
            if (AutomationRules.ComputeConfigHash(cfg) != pl.AutomationConfirmedHash)
            {
                return "NEEDS_CONFIRM";
            }

            return null;
        }

        /// <summary>
        /// On success marks the mode on, queues an immediate sweep and starts a new runLoop
        /// coroutine hosted by the API client instance.
        /// </summary>
        public static bool TryStart(out string blockReason)
        {
            blockReason = StartBlockReason();
            if (blockReason != null)
            {
                return false;
            }

            IsOn = true;
            _stopRequested = false;
            // Requesting a sweep right away makes the first pass run without waiting for a box
            // batch.
            _sweepRequested = true;

            if (!_subscribed)
            {
                Player.OnlineBoxBatchApplied += onBoxBatchApplied;
                _subscribed = true;
            }

            AddLine(L("TEXT_AUTOMATION_LINE_START"), LogKind.Status);
            RaiseState();
            // Bumping the generation before the coroutine starts makes any loop still alive from
            // an earlier start exit at its next check.
            _loopGeneration++;
            ApiClient.Instance.StartCoroutine(runLoop());
            return true;
        }

        /// <summary>
        /// Only requests a stop: the running loop sees _stopRequested, skips the remaining groups
        /// or sale, and logs the end line itself.
        /// </summary>
        public static void Stop()
        {
            if (!IsOn)
            {
                return;
            }

            // IsOn drops at once, but IsSweeping stays true until the current sweep returns, so a
            // restart in the meantime is refused with UNRESOLVED_WRITE.
            _stopRequested = true;
            IsOn = false;
            AddLine(L("TEXT_AUTOMATION_LINE_STOPPING"), LogKind.Status);
            RaiseState();
        }

        /// <summary>
        /// Handler for applied box batches; it requests another sweep only while the mode is on and
        /// no stop is pending.
        /// </summary>
        private static void onBoxBatchApplied()
        {
            if (IsOn && !_stopRequested)
            {
                _sweepRequested = true;
            }
        }

        // ---------------- 常驻循环 ----------------

        private static System.Collections.IEnumerator runLoop()
        {
            // The player is captured once for the loop's lifetime; if it is null, a requested
            // sweep waits frame after frame until a stop ends the loop.
            Player pl = SingletonObject<Player>.Instance;
            int generation = _loopGeneration;
            while (true)
            {
                // Checked every frame and again right after each sweep returns.
                if (_stopRequested || generation != _loopGeneration)
                {
                    break;
                }

                if (!_sweepRequested)
                {
                    yield return null;
                    continue;
                }

                // The sweep request stays pending while the player is running a box-open or
                // layout-submit operation.
                if (pl == null || pl.IsBoxOpenRunning || pl.IsLayoutSubmitRunning)
                {
                    // 排队互斥写、开箱子流水线进行中：轮询等待，不加塞。
                    yield return null;
                    continue;
                }

                // Clearing the flag before sweeping lets a box batch arriving mid-sweep queue
                // exactly one more pass.
                _sweepRequested = false;
                // Yielding the nested enumerator makes the loop wait for the whole sweep, retries
                // included.
                yield return sweepOnce(pl);
            }

            // A loop replaced by a newer start leaves the running state to that loop.
            if (generation != _loopGeneration)
            {
                yield break;
            }

            // Only the current-generation loop gets here; it resets the running flags and logs the
            // end line.
            IsOn = false;
            IsSweeping = false;
            AddLine(L("TEXT_AUTOMATION_LINE_END"), LogKind.Status);
            RaiseState();
        }

        /// <summary>
        /// Runs one pass in three ordered phases: stash, synthesis, sell. A failed write sets
        /// failed, which skips every later phase and leads to one abort line at the end.
        /// </summary>
        private static System.Collections.IEnumerator sweepOnce(Player pl)
        {
            IsSweeping = true;
            RaiseState();

            AutomationConfigProperty cfg;
            AutomationRules.SweepPlan plan = buildPlan(pl, null, out cfg);

            // The preview line is logged only when the plan has at least one stash move, synth
            // group or sale; waiting synth groups alone do not trigger it.
            if (plan.StashGears.Count + plan.StashStacks.Count +
                plan.SynthGroups.Count + plan.SellIds.Count > 0)
            {
                AddLine(F("TEXT_AUTOMATION_PREVIEW",
                        plan.StashGears.Count + plan.StashStacks.Count,
                        plan.SynthGroups.Count,
                        plan.WaitingSynthCount,
                        plan.SellIds.Count),
                    LogKind.Preview);
            }

            // Warns about each of the ten categories the planner halted while items of that
            // category were left behind.
            for (int c = 0; c < 10; c++)
            {
                if (plan.HaltedCategories[c] && plan.LeftBehindByCategory[c] > 0)
                {
                    AddLine(F("TEXT_AUTOMATION_LINE_HALT", CatName(c), plan.LeftBehindByCategory[c]),
                        LogKind.Warning);
                }
            }

            bool failed = false;

            // ---------- 1) 归仓 ----------
            List<InventorySlotProperty> layout = buildStashLayout(pl, plan);
            // A null layout means nothing to stash; otherwise the whole rebuilt layout goes out in
            // one request, and per-item lines are logged only after it succeeds.
            if (layout != null)
            {
                yield return runAction("Auto.Stash", (rid, cb) =>
                        ApiClient.Instance.SubmitLayout(layout, rid, cb, true), (r, node) =>
                {
                    failed = !isOk(r);
                });

                if (!failed)
                {
                    foreach (var gm in plan.StashGears)
                    {
                        AddLine(F("TEXT_AUTOMATION_ITEM_STASH", DescribeGear(pl, gm.InstanceId)),
                            LogKind.Stash);
                    }

                    foreach (var sm in plan.StashStacks)
                    {
                        AddLine(F("TEXT_AUTOMATION_ITEM_STASH", DescribeStack(sm.ItemType, sm.ItemId, sm.Count)),
                            LogKind.Stash);
                    }

                    AddLine(F("TEXT_AUTOMATION_LINE_STASH",
                            plan.StashGears.Count, plan.StashStacks.Count),
                        LogKind.Stash);
                }
            }

            // ---------- 2) 合成（逐组重校验） ----------
            if (!failed && cfg != null && cfg.SynthEnabled)
            {
                // Each group is sent as its own request and rechecked first against current
                // storage, since storage may have changed after the plan was built.
                foreach (var grp in plan.SynthGroups)
                {
                    // A stop request is honoured between groups, never in the middle of one.
                    if (_stopRequested)
                    {
                        break;
                    }

                    // A group that no longer qualifies is skipped with a warning rather than
                    // failing the sweep.
                    if (!revalidateSynthGroup(pl, grp, cfg))
                    {
                        AddLine(L("TEXT_AUTOMATION_SKIP_GROUP"), LogKind.Warning);
                        continue;
                    }

                    bool synthFailed = false;
                    // Starts true, so a successful response without an upgraded field counts as an
                    // upgrade.
                    bool upgraded = true;
                    yield return runAction("Auto.Synthesize", (rid, cb) =>
                        ApiClient.Instance.CubeSynthesize(grp.InstanceIds, grp.BandIndex, rid, cb), (r, node) =>
                    {
                        synthFailed = !isOk(r);
                        if (!synthFailed)
                        {
                            // The field is read in either lowercase or capitalized form; the
                            // achievement hook gets the response and the group's grade.
                            JToken u = node?["upgraded"] ?? node?["Upgraded"];
                            upgraded = u == null || (bool)u;
                            SteamAchievements.OnSynthesizeServerResult(node, grp.GradeIndex);
                        }
                    });

                    // A failed synthesis ends the remaining groups and, through failed, the sell
                    // phase.
                    if (synthFailed)
                    {
                        failed = true;
                        break;
                    }

                    // upgraded=false 表示合成成功但未升阶：记为警告。
                    AddLine(F(upgraded ? "TEXT_AUTOMATION_LINE_SYNTH" : "TEXT_AUTOMATION_LINE_SYNTH_FAIL",
                            GradeName(grp.GradeIndex)),
                        upgraded ? LogKind.Synthesis : LogKind.Warning);
                }
            }

            // ---------- 3) 卖出（逐件重校验 + 预期金币防守） ----------
            if (!failed && !_stopRequested && cfg != null && cfg.SellEnabled && plan.SellIds.Count > 0)
            {
                // Sell IDs are filtered again just before selling; only the ones still eligible
                // are named, priced and sold.
                List<long> alive = revalidateSellIds(pl, plan.SellIds, cfg);
                if (alive.Count > 0)
                {
                    // 卖出前先记下名称：卖出后装备已不在本地。
                    List<string> labels = new List<string>(alive.Count);
                    for (int i = 0; i < alive.Count; i++)
                    {
                        labels.Add(DescribeGear(pl, alive[i]));
                    }

                    // 预期金币：逐件售价累加，再叠加卖出金币加成。
                    long expectedGold = 0L;
                    try
                    {
                        for (int i = 0; i < alive.Count; i++)
                        {
                            // A non-positive price zeroes the total and stops summing, so one
                            // unpriceable item blocks the whole sale; prices 40, 0 and 25 give 0.
                            long price = pl.GetGearSellPrice(alive[i]);
                            if (price <= 0L)
                            {
                                expectedGold = 0L;
                                break;
                            }

                            // checked turns a long overflow into OverflowException, caught below
                            // and treated as a zero estimate.
                            expectedGold = checked(expectedGold + price);
                        }

                        // The summed price then goes through the player's sell-gold bonus; for
                        // prices 40 and 25 the bonus is applied to 65.
                        expectedGold = pl.ApplyCubeSellGoldBonus(expectedGold, 0L);
                    }
                    catch (System.OverflowException)
                    {
                        expectedGold = 0L;
                    }

                    if (expectedGold <= 0L)
                    {
                        // 无法本地估价：终止本轮，不发请求。
                        failed = true;
                        // This path leaves the coroutine directly, so it logs the abort line and
                        // clears IsSweeping itself rather than reaching the common ending.
                        AddLine(L("TEXT_AUTOMATION_LINE_ABORT"), LogKind.Error);
                        IsSweeping = false;
                        RaiseState();
                        yield break;
                    }

                    bool sellFailed = false;
                    // The locally computed expected gold is sent together with the surviving IDs.
                    yield return runAction("Auto.Sell", (rid, cb) =>
                            ApiClient.Instance.CubeSell(alive.ToArray(), expectedGold, rid, cb),
                        (r, node) =>
                    {
                        sellFailed = !isOk(r);
                        if (!sellFailed)
                        {
                            SteamAchievements.OnGoldServerResult(node);
                        }
                    });

                    // On success logs each name captured before the sale, then one count line.
                    if (!sellFailed)
                    {
                        for (int i = 0; i < labels.Count; i++)
                        {
                            AddLine(F("TEXT_AUTOMATION_ITEM_SELL", labels[i]), LogKind.Sell);
                        }

                        AddLine(F("TEXT_AUTOMATION_LINE_SELL", alive.Count), LogKind.Sell);
                    }
                    else
                    {
                        failed = true;
                    }
                }
            }

            // One abort line covers whichever phase failed; IsSweeping is cleared here whether the
            // sweep succeeded or not.
            if (failed)
            {
                AddLine(L("TEXT_AUTOMATION_LINE_ABORT"), LogKind.Error);
            }

            IsSweeping = false;
            RaiseState();
        }

        // Preview panel: run the same sweep with the form's pending config and
        // return the plan - no state changes, no I/O.
        public static AutomationRules.SweepPlan PreviewPlan(AutomationConfigProperty cfgOverride)
        {
            Player pl = SingletonObject<Player>.Instance;
            if (pl == null)
            {
                // Without a player an empty plan is returned.
                return new AutomationRules.SweepPlan();
            }

            AutomationConfigProperty cfg;
            // The resolved config is discarded; only the plan is returned.
            return buildPlan(pl, cfgOverride, out cfg);
        }

        // ---------------- 规划 ----------------

        private static AutomationRules.SweepPlan buildPlan(Player pl, AutomationConfigProperty cfgOverride,
            out AutomationConfigProperty cfg)
        {
            // An override, such as the preview form's unsaved config, replaces the stored config
            // for this plan only.
            cfg = cfgOverride != null ? cfgOverride : pl.AutomationConfig;

            PropertyStorage st = pl.Storage;
            List<InventorySlotProperty> inv = st?.GetInventoryLayout();
            int warehousePageCount = pl.GetWarehousePageCount();

            // 已入仓的装备不再参与规划。
            HashSet<long> equippedLocal = new HashSet<long>();
            // 已上锁且不满 5 的物品堆：规划器必须把它的缺口当占用、不许补货。
            Dictionary<(int container, int itemType, int itemId), long> lockedPartials =
                new Dictionary<(int container, int itemType, int itemId), long>();
            // Only slots in a container above zero are scanned: gear slots mark their instance as
            // stored, and locked stacks below 5 add their gap per container, type and item; locked
            // stacks of 3 and 4 of one item on one page give a gap of 3.
            if (inv != null)
            {
                foreach (InventorySlotProperty s in inv)
                {
                    if (s == null || s.Container <= 0)
                    {
                        continue;
                    }

                    if (s.Kind == 0)
                    {
                        equippedLocal.Add(s.GearInstanceId);
                    }
                    else if (s.Kind == 1)
                    {
                        // A count of zero or less is treated as 1.
                        long cnt = s.Count > 0 ? s.Count : 1L;
                        if (s.Locked && cnt < 5L)
                        {
                            var key = (s.Container, s.ItemType, s.ItemId);
                            lockedPartials.TryGetValue(key, out long gap);
                            lockedPartials[key] = gap + (5L - cnt);
                        }
                    }
                }
            }

            // 本地装备池（已入仓的排除）。
            List<AutomationRules.GearInput> gears = new List<AutomationRules.GearInput>();
            List<GearInstanceProperty> gearPool = st?.GetGearInventory();
            if (gearPool != null)
            {
                foreach (GearInstanceProperty g in gearPool)
                {
                    // Gear already placed in a container is left out of the planner's input.
                    if (g == null || equippedLocal.Contains(g.InstanceId))
                    {
                        continue;
                    }

                    // GradeTier is one-based and becomes a zero-based index, with 0 or less mapped
                    // to 0; any non-zero creature type counts as equipped.
                    gears.Add(new AutomationRules.GearInput
                    {
                        InstanceId = g.InstanceId,
                        SlotType = g.SlotType,
                        GradeIndex = g.GradeTier > 0 ? g.GradeTier - 1 : 0,
                        Level = g.Level,
                        Locked = g.Locked,
                        Equipped = g.EquippedCreatureType != 0,
                        Enhanced = IsEnhanced(g)
                    });
                }
            }

            // 可归仓的物品堆（魔晶/千术卷轴/觉醒材料/杂货；杂货 id>=1000 的不计）。
            List<AutomationRules.StackInput> stacks = new List<AutomationRules.StackInput>();
            if (st != null && st.ItemList != null)
            {
                foreach (KeyValuePair<ItemType, Dictionary<int, ItemProperty>> group in st.ItemList)
                {
                    ItemType t = group.Key;
                    if (t != ItemType.CryotearCrystal && t != ItemType.ThousandTricksScroll &&
                        t != ItemType.AwakenMaterial && t != ItemType.NormalItem)
                    {
                        continue;
                    }

                    foreach (KeyValuePair<int, ItemProperty> e in group.Value)
                    {
                        ItemProperty it = e.Value;
                        if (it == null || it.Count <= 0)
                        {
                            continue;
                        }

                        if (t == ItemType.NormalItem && it.ItemId >= 1000)
                        {
                            continue;
                        }

                        // The count passed on is the usable amount reported by the player, not the
                        // raw stack size; items with none usable are skipped.
                        long usable = pl.GetUsableItemContainerCount(t, it.ItemId, 0);
                        if (usable <= 0)
                        {
                            continue;
                        }

                        stacks.Add(new AutomationRules.StackInput
                        {
                            ItemType = (int)t,
                            ItemId = it.ItemId,
                            Count = usable
                        });
                    }
                }
            }

            // Indexed by page number from 1, leaving index 0 unused; each page has 36 slots, so a
            // page with 30 occupied has 6 free.
            int[] freeSlots = new int[warehousePageCount + 1];
            for (int tab = 1; tab <= warehousePageCount; tab++)
            {
                freeSlots[tab] = 36 - pl.GetContainerOccupied(tab);
            }

            // Planning itself is delegated; this method only gathers the inputs.
            return AutomationRules.PlanSweep(gears, stacks, cfg,
                warehousePageCount,
                freeSlots,
                pl.GetBlacksmithLevel(),
                lockedPartials, pl.GetSaleLevelCap());
        }

        // 装备是否被二次加工过（插槽/觉醒/附魔）——这类成品永不参与合成/卖出。
        public static bool IsEnhanced(GearInstanceProperty g)
        {
            return g != null &&
                   ((g.Sockets != null && g.Sockets.Count > 0) ||
                    (g.Awakens != null && g.Awakens.Count > 0) ||
                    (g.Enchants != null && g.Enchants.Count > 0));
        }

        // 归仓布局 = 当前布局 + 计划迁移（整槽搬装备/合并进 5 格物品堆）。
        private static List<InventorySlotProperty> buildStashLayout(Player pl, AutomationRules.SweepPlan plan)
        {
            // Returns null when there is nothing to stash, so the caller skips the request.
            if (plan.StashGears.Count == 0 && plan.StashStacks.Count == 0)
            {
                return null;
            }

            PropertyStorage st = pl.Storage;
            List<InventorySlotProperty> cur = st?.GetInventoryLayout();
            List<InventorySlotProperty> outList = new List<InventorySlotProperty>();
            if (cur != null)
            {
                foreach (InventorySlotProperty s in cur)
                {
                    if (s == null)
                    {
                        continue;
                    }

                    // Each slot is copied into a new object, so the edits below change only these
                    // copies and not the objects the layout returned.
                    outList.Add(new InventorySlotProperty
                    {
                        Slot = s.Slot,
                        Kind = s.Kind,
                        GearInstanceId = s.GearInstanceId,
                        ItemType = s.ItemType,
                        ItemId = s.ItemId,
                        Container = s.Container,
                        Count = s.Count,
                        Locked = s.Locked
                    });
                }
            }

            // Occupied slot numbers per container, consulted and extended by nextFreeSlot; slots
            // in container 0 are not tracked.
            Dictionary<int, HashSet<int>> used = new Dictionary<int, HashSet<int>>();
            foreach (InventorySlotProperty s in outList)
            {
                if (s.Container > 0)
                {
                    if (!used.TryGetValue(s.Container, out HashSet<int> set))
                    {
                        used[s.Container] = set = new HashSet<int>();
                    }

                    set.Add(s.Slot);
                }
            }

            // 装备整槽搬入（每页最多 36 格）。
            foreach (AutomationRules.StashGearMove gm in plan.StashGears)
            {
                // When the target page is full the move is skipped and that gear's slot entry is
                // left unchanged.
                int slot = nextFreeSlot(used, gm.Tab);
                if (slot < 0)
                {
                    continue;
                }

                // Removes the gear's container-0 entry, if present, before adding its new entry on
                // the page.
                for (int i = outList.Count - 1; i >= 0; i--)
                {
                    if (outList[i].Kind == 0 && outList[i].Container == 0 &&
                        outList[i].GearInstanceId == gm.InstanceId)
                    {
                        outList.RemoveAt(i);
                        break;
                    }
                }

                outList.Add(new InventorySlotProperty
                {
                    Kind = 0,
                    Container = gm.Tab,
                    Slot = slot,
                    GearInstanceId = gm.InstanceId
                });
            }

            // 物品堆（每堆不超 5：先补满已有的未锁堆，再占空槽）。
            foreach (AutomationRules.StashStackMove sm in plan.StashStacks)
            {
                InventoryRules.ConsumeFromLayout(outList, sm.ItemType, sm.ItemId, sm.Count, false);
                // What follows places the whole moved count on the target page.
                long remain = sm.Count;

                foreach (InventorySlotProperty s in outList)
                {
                    if (remain <= 0)
                    {
                        break;
                    }

                    if (s.Kind != 1 || s.Locked || s.Container != sm.Tab ||
                        s.ItemType != sm.ItemType || s.ItemId != sm.ItemId)
                    {
                        continue;
                    }

                    // First pass tops up each unlocked stack of the same item on the page to 5;
                    // with 7 to place and a stack of 3, it takes 2 and leaves 5 for new slots.
                    long have = s.Count > 0 ? s.Count : 1L;
                    if (have >= 5L)
                    {
                        continue;
                    }

                    long take = 5L - have;
                    if (take > remain)
                    {
                        take = remain;
                    }

                    s.Count = have + take;
                    remain -= take;
                }

                // The rest goes into new slots of up to 5 each, so 7 becomes 5 then 2; it stops
                // once the page has no free slot.
                while (remain > 0)
                {
                    int slot = nextFreeSlot(used, sm.Tab);
                    if (slot < 0)
                    {
                        break;
                    }

                    long put = remain < 5L ? remain : 5L;
                    outList.Add(new InventorySlotProperty
                    {
                        Kind = 1,
                        Container = sm.Tab,
                        Slot = slot,
                        ItemType = sm.ItemType,
                        ItemId = sm.ItemId,
                        Count = put
                    });
                    remain -= put;
                }
            }

            return outList;
        }

        /// <summary>
        /// Claims the lowest slot from 0 to 35 not yet used on the page and records it, so the next
        /// call gets another; returns -1 when all 36 are taken.
        /// </summary>
        private static int nextFreeSlot(Dictionary<int, HashSet<int>> used, int tab)
        {
            if (!used.TryGetValue(tab, out HashSet<int> set))
            {
                used[tab] = set = new HashSet<int>();
            }

            for (int s = 0; s < 36; s++)
            {
                if (!set.Contains(s))
                {
                    set.Add(s);
                    return s;
                }
            }

            return -1;
        }

        /// <summary>
        /// True only if every gear in the group still exists, is unlocked, unequipped and not
        /// enhanced, and has a zero-based grade inside the config's synth range and no higher than
        /// 6; a group with no IDs passes.
        /// </summary>
        private static bool revalidateSynthGroup(Player pl, AutomationRules.SynthGroup grp, AutomationConfigProperty cfg)
        {
            PropertyStorage st = pl.Storage;
            if (st == null)
            {
                return false;
            }

            foreach (long id in grp.InstanceIds)
            {
                GearInstanceProperty g = st.GetGearInstance(id);
                if (g == null || g.Locked || g.EquippedCreatureType != 0 || IsEnhanced(g))
                {
                    return false;
                }

                int grade = g.GradeTier > 0 ? g.GradeTier - 1 : 0;
                if (grade < cfg.SynthMinGrade || grade > cfg.SynthMaxGrade || grade > 6)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns the IDs that still pass the sell checks, in their original order; the list is
        /// empty when storage is missing or selling is not unlocked.
        /// </summary>
        private static List<long> revalidateSellIds(Player pl, List<long> ids, AutomationConfigProperty cfg)
        {
            List<long> alive = new List<long>();
            PropertyStorage st = pl.Storage;
            if (st == null)
            {
                return alive;
            }

            if (!pl.IsSellUnlocked())
            {
                return alive;
            }

            foreach (long id in ids)
            {
                GearInstanceProperty g = st.GetGearInstance(id);
                if (g == null || g.Locked || g.EquippedCreatureType != 0 || IsEnhanced(g))
                {
                    continue;
                }

                // GradeTier 3 gives grade 2, which is kept only if SellMaxGrade is at least 2 and
                // the player reports the gear's level as sellable.
                int grade = g.GradeTier > 0 ? g.GradeTier - 1 : 0;
                if (grade > cfg.SellMaxGrade || !pl.IsSellableGearLevel(g.Level))
                {
                    continue;
                }

                alive.Add(id);
            }

            return alive;
        }

        // ---------------- 令牌请求 + 退避 ----------------

        private static bool isOk(ApiResult<JObject> r) => r != null && r.Ok;

        // 同一请求 ID 的写动作：网络类错误按退避重发，其余错误直接终止。
        private static System.Collections.IEnumerator
            runAction(string tag,
                System.Func<string, System.Action<ApiResult<JObject>>, System.Collections.IEnumerator> call,
                System.Action<ApiResult<JObject>, JObject> onTerminal)
        {
            // One request ID is generated per action and reused for every retry of that action.
            string rid = ApiClient.NewRequestId();
            float backoff = RETRY_BASE_SECONDS;
            ApiResult<JObject> res = null;
            JObject resNode = null;

            while (true)
            {
                // Reset on each attempt, so a callback that never fires leaves last null, which
                // counts as network-like.
                ApiResult<JObject> last = null;
                JObject lastNode = null;
                yield return SingletonObject<Player>.Instance.RunOnlineActionAwait(rid, call,
                    tag, (r, n) =>
                    {
                        last = r;
                        lastNode = n;
                    });

                res = last;
                resNode = lastNode;
                if (last != null && last.Ok)
                {
                    break;
                }

                string code = last != null ? last.ErrorCode ?? "" : "NULL";
                long http = last != null ? last.HttpStatus : 0L;
                // HTTP 409, 429, 0, 500 and above, or any NETWORK_ code retries; a 400 with
                // another code logs a rejection and ends the action.
                bool networkLike = last == null || code.StartsWith("NETWORK_") || http == 0 || http == 409 ||
                                   http == 429 || http >= 500;
                if (!networkLike)
                {
                    AddLine(F("TEXT_AUTOMATION_LINE_REJECT", tag, code), LogKind.Error);
                    break;
                }

                // Set on the first retry and kept until the action ends, so IsWriteExclusive
                // reports true meanwhile.
                HasUnresolvedWrite = true;
                // 429 且服务端给出 retryAfterSeconds 时按其等待；其余一律指数退避。
                bool serverPaced = http == 429 && last != null && last.RetryAfterSeconds > 0d;
                // There is no attempt limit; the loop ends only on success or on an error that is
                // not network-like.
                float wait = serverPaced ? (float)last.RetryAfterSeconds : backoff;
                AddLine(F("TEXT_AUTOMATION_LINE_RETRY", tag, (int)wait), LogKind.Warning);
                Debug.Log("[Automation] retry " + tag + " code=" + code + " wait=" + wait);
                // Waiting uses real time since startup, so a changed Time.timeScale does not
                // stretch or shorten it.
                float until = Time.realtimeSinceStartup + wait;
                while (Time.realtimeSinceStartup < until)
                {
                    yield return null;
                }

                if (!serverPaced)
                {
                    backoff = Mathf.Min(backoff * 2f, RETRY_MAX_SECONDS);
                }
            }

            // State is raised only when a retry had flagged the write as unresolved.
            if (HasUnresolvedWrite)
            {
                HasUnresolvedWrite = false;
                RaiseState();
            }

            // The callback gets the last result, success or rejection; its exceptions are
            // swallowed so they cannot end the sweep coroutine.
            if (onTerminal != null)
            {
                try
                {
                    onTerminal(res, resNode);
                }
                catch
                {
                }
            }
        }

        // 配置保存（写动作）。
        public static System.Collections.IEnumerator SaveConfig(AutomationConfigProperty cfg, bool confirmed,
            System.Action<ApiResult<JObject>> onDone)
        {
            // Sends a single attempt with no retry loop and hands the result straight to onDone,
            // which may be null.
            string rid = ApiClient.NewRequestId();
            yield return SingletonObject<Player>.Instance.RunOnlineActionAwait(rid,
                (r, cb) => ApiClient.Instance.MetaAutomationConfig(cfg, confirmed, r, cb), "Auto.Config",
                (res, _) => onDone?.Invoke(res));
        }

        // ---------------- 日志圆环缓冲 ----------------

        private static void AddLine(string text, LogKind kind = LogKind.Status)
        {
            // Appends with local time; once the list passes 50 the oldest entry is removed, so it
            // never holds more than 50.
            LogEntry entry = new LogEntry(System.DateTime.Now, text, kind);
            _lines.Add(entry);
            if (_lines.Count > RING_CAPACITY)
            {
                _lines.RemoveAt(0);
            }

            // Listener exceptions are swallowed so logging cannot break the caller.
            try
            {
                LineAdded?.Invoke(entry);
            }
            catch
            {
            }

            Debug.Log("[Automation] " + text);
        }

        private static void RaiseState()
        {
            // Listener exceptions are swallowed, as in AddLine.
            try
            {
                StateChanged?.Invoke();
            }
            catch
            {
            }
        }
    }
}
