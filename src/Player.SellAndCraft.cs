/*
 * Runs the blacksmith cube on the player singleton: selling gear and materials, combining nine
 * materials into a higher grade, crafting random gear, and pricing gear extraction. Each sale
 * first builds a plan (TryBuildGearSalePlan, TryBuildMaterialSalePlan) that checks the whole
 * request and totals gold and exp in checked arithmetic without changing any state. Offline paths
 * then commit by consuming items or removing gear, crediting gold with the rune bonus, adding
 * blacksmith exp, raising change events and writing a log line. Online paths send the planned
 * items and the expected gold through submitOnlineAction and return that expectation right away,
 * leaving the result to a callback. Material grades are indices 0 to 7 from GetMaterialGradeIndex,
 * shared by pricing, the synthesis chain and crafting costs, and every path reads and writes
 * Storage, commonData and the player's gold.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using Newtonsoft.Json.Linq;
using GameStruct;

namespace TordeTec
{
    public partial class Player : SingletonObject<Player>
    {
        /// <summary>
        /// Turns gear instance ids into an all-or-nothing sale plan: any bad id makes the whole
        /// call return false, and otherwise plan holds the ids in input order, with rawGold summing
        /// GetGearSellPrice and exp summing per-gear sale exp. For example, two valid gears priced
        /// 120 and 80 give rawGold 200. No gear is removed here; SellGears and SellCombined commit
        /// the plan.
        /// </summary>
        private bool TryBuildGearSalePlan(List<long> instanceIds, out List<long> plan, out long rawGold, out long exp)
        {
            plan = new List<long>();
            rawGold = 0;
            exp = 0;
            // Null or empty input is refused with all outputs already zeroed.
            if (instanceIds == null || instanceIds.Count == 0)
                return false;
            // The blacksmith level gates selling and also sets the exp each gear earns further
            // down.
            int level = GetBlacksmithLevel();
            if (!CubeBandRules.IsSellUnlocked(level))
                return false;
            int maxUnlockedDifficulty = GetMaxUnlockedDifficultyForRules();
            // Ids already seen go into this set, so a repeated id refuses the request instead of
            // being priced and removed twice.
            var sourceIds = new HashSet<long>();
            try
            {
                foreach (var id in instanceIds)
                {
                    if (!sourceIds.Add(id))
                        return false;
                    var gear = Storage.GetGearInstance(id);
                    // Gear that is missing, locked or equipped (any nonzero EquippedCreatureType)
                    // refuses the whole sale rather than being skipped.
                    if (gear == null || gear.Locked || gear.EquippedCreatureType != 0)
                        return false;
                    // The allowed gear level depends on the highest unlocked difficulty, which
                    // GetMaxUnlockedDifficultyForRules clamps to 1..5.
                    if (!CubeBandRules.IsSellableGearLevel(gear.Level, maxUnlockedDifficulty))
                        return false;
                    int grade = GearDomainRules.InstanceGradeIndex(gear);
                    // A negative index means the gear's grade is unknown, and no exp can be
                    // derived for it.
                    if (grade < 0)
                        return false;
                    long price = GetGearSellPrice(id);
                    if (price <= 0)
                        return false;
                    // Checked addition throws OverflowException on overflow instead of wrapping to
                    // a negative total; the catch below turns that into a refusal.
                    rawGold = checked(rawGold + price);
                    // The true argument selects the gear formula, with one unit at the current
                    // blacksmith level.
                    exp = checked(exp + GetSaleExp(true, grade, 1L, level));
                    plan.Add(id);
                }
            }
            catch (OverflowException)
            {
                // Clearing the partial plan and zeroing the totals keeps the outputs consistent
                // with the false result.
                plan.Clear();
                rawGold = exp = 0;
                return false;
            }
            return plan.Count > 0;
        }

        /// <summary>
        /// Maps a material to a grade index from 0 to 7, or -1 when it isn't recognised. Gems and
        /// awaken materials read their data row's Grade and convert it with GetGearGradeIndex,
        /// scrolls use their own grade table, and craft materials are placed by comparing the id
        /// against each grade's base id. An unknown row or any other item type gives -1.
        /// </summary>
        public int GetMaterialGradeIndex(ItemType type, int id)
        {
            switch (type)
            {
                case ItemType.Gem:
                    GemData gemData = commonData.GetGemData(id);
                    return gemData != null ? commonData.GetGearGradeIndex(gemData.Grade) : -1;
                case ItemType.AwakenMaterial:
                    AwakenMaterialData awakenData = commonData.GetAwakenMaterialData(id);
                    return awakenData != null ? commonData.GetGearGradeIndex(awakenData.Grade) : -1;
                case ItemType.Scroll:
                    // Only ids 1..8 and 11..18 count as scrolls; anything else, such as 9 or 10,
                    // gives -1.
                    if (!(id >= 1 && id <= 8) && !(id >= 11 && id <= 18))
                        return -1;
                    // CommonData.GetScrollGrade is shifted down by one to produce the index used
                    // by the other cases.
                    return CommonData.GetScrollGrade(id) - 1;
                case ItemType.CraftMaterial:
                    // The grocery-id check comes first so that other grocery items aren't placed
                    // into a grade just because their id lies above some base id.
                    if (!commonData.IsCraftMaterialGroceryId(id))
                        return -1;
                    // Searching from grade 7 down returns the highest grade whose base id does not
                    // exceed id. With bases of 300 for grade 2 and 310 for grade 3, for instance,
                    // id 301 gives 2 and id 310 gives 3.
                    for (int g = 7; g >= 0; g--)
                        if (id >= commonData.CraftMaterialIdByGrade(g))
                            return g;
                    // An id below grade 0's base id belongs to no grade.
                    return -1;
                default:
                    return -1;
            }
        }

        /// <summary>
        /// Lists the template ids that lie gradeSteps grades above the input. The list is empty
        /// when the input grade is unknown, gradeSteps is below 1, or the target would pass 7; a
        /// grade-5 input allows 2 steps (to 7) but not 3. Awaken materials can produce any awaken
        /// material of the target grade, so their whole table is scanned. Every other type yields
        /// at most one id, taken from the step chain.
        /// </summary>
        public List<int> GetMaterialSynthesisResultIds(ItemType type, int id, int gradeSteps = 1)
        {
            List<int> ids = new List<int>();
            int grade = GetMaterialGradeIndex(type, id);
            if (grade < 0 || gradeSteps < 1 || grade + gradeSteps > 7)
                return ids;
            if (type == ItemType.AwakenMaterial)
            {
                // A missing awaken table yields no results, which SynthesizeMaterials treats as a
                // refusal.
                if (commonData.awakenMaterialData == null)
                    return ids;
                foreach (var pair in commonData.awakenMaterialData)
                {
                    // Rows are kept when their grade index equals the target exactly, so a
                    // two-step query returns only materials exactly two grades up.
                    if (pair.Value != null && commonData.GetGearGradeIndex(pair.Value.Grade) == grade + gradeSteps)
                        ids.Add(pair.Key);
                }
                // Sorting by id gives a stable order, independent of table order, for the random
                // pick in SynthesizeMaterials.
                ids.Sort();
                return ids;
            }
            // A chain result of 0 means no valid id, so the list stays empty.
            int nextId = GetMaterialSynthesisNextId(type, id, gradeSteps);
            if (nextId > 0)
                ids.Add(nextId);
            return ids;
        }

        /// <summary>
        /// Applies MaterialSynthesisNextIdOnce gradeSteps times and returns 0 as soon as any step
        /// yields no id. A gradeSteps of 0 or less returns id unchanged.
        /// </summary>
        public int GetMaterialSynthesisNextId(ItemType type, int id, int gradeSteps = 1)
        {
            int nextId = id;
            for (int i = 0; i < gradeSteps; i++)
            {
                nextId = MaterialSynthesisNextIdOnce(type, nextId);
                if (nextId <= 0)
                    return 0;
            }
            return nextId;
        }

        /// <summary>
        /// Gives the id exactly one grade above, or 0 when there is none. Grade 7 and unknown
        /// grades have no next grade. Awaken materials always give 0 here because their results
        /// come from the table scan in GetMaterialSynthesisResultIds.
        /// </summary>
        private int MaterialSynthesisNextIdOnce(ItemType type, int id)
        {
            int grade = GetMaterialGradeIndex(type, id);
            if (grade < 0 || grade >= 7)
                return 0;
            switch (type)
            {
                case ItemType.Gem:
                    GemData nextGem = commonData.GetGemData(id + 1);
                    // The next gem id must exist and sit exactly one grade higher; a gap in the
                    // gem table or a grade jump stops the chain.
                    if (nextGem == null || commonData.GetGearGradeIndex(nextGem.Grade) != grade + 1)
                        return 0;
                    return id + 1;
                case ItemType.AwakenMaterial:
                    return 0;
                case ItemType.Scroll:
                    // Scrolls move to the next id; the grade check above has already refused the
                    // top grade.
                    return id + 1;
                case ItemType.CraftMaterial:
                    int inputIdBase = commonData.CraftMaterialIdByGrade(grade);
                    int resultIdBase = commonData.CraftMaterialIdByGrade(grade + 1);
                    // The grade's base id maps to the next grade's base id, and any other id of
                    // the grade maps to the next base plus one. With bases 300 and 310, for
                    // example, 300 becomes 310 and 301 becomes 311.
                    return id == inputIdBase ? resultIdBase : resultIdBase + 1;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Grade index used for pricing. Soul stones and coin chests are priced by their grocery
        /// Grade divided by 4 and clamped to 0..7, so a Grade of 13 gives 3 and 40 gives 7; a Grade
        /// of -1 or a missing row makes them unsellable. All other materials use their synthesis
        /// grade.
        /// </summary>
        public int GetMaterialSaleGradeIndex(ItemType type, int id)
        {
            if (type == ItemType.CraftMaterial && (commonData.IsSoulStoneGroceryId(id) || CoinChestRules.IsCoinChest(type, id)))
            {
                GroceryData grocery = commonData.GetGroceryData(id);
                return grocery != null && (int)grocery.Grade != -1 ? Mathf.Clamp((int)grocery.Grade / 4, 0, 7) : -1;
            }
            return GetMaterialGradeIndex(type, id);
        }

        /// <summary>
        /// Unit price of one material, or 0 when it can't be sold. Coin chests have one fixed price
        /// and soul stones have a per-id ticket price. Everything else takes the grade's table
        /// price at level 0 with the gear flag off.
        /// </summary>
        public long GetMaterialSellPrice(ItemType type, int id)
        {
            int gradeIndex = GetMaterialSaleGradeIndex(type, id);
            if (gradeIndex < 0)
                return 0;
            if (CoinChestRules.IsCoinChest(type, id))
                return commonData.GetCoinChestSellPrice();
            if (type == ItemType.CraftMaterial && commonData.IsSoulStoneGroceryId(id))
                return commonData.GetActBossTicketSellPrice(id);
            return DataGame.Instance.GetSellPrice(gradeIndex, 0, false);
        }

        /// <summary>
        /// Public entry point, which always applies the cube gold bonus in the offline path.
        /// </summary>
        public long SellMaterials(List<MaterialStackRef> stacks, bool includeWarehouse)
        {
            return SellMaterialsInternal(stacks, includeWarehouse, true);
        }

        /// <summary>
        /// Validates a material sale without changing state. The plan is built from the rows
        /// returned by InventoryRules.TryAggregateSaleStacks, not from the raw stacks, and a
        /// refusal there refuses the sale. rawGold covers every row, fixedGold is the coin-chest
        /// part of it, exp leaves coin chests out, and units is the total count of sold items.
        /// </summary>
        private bool TryBuildMaterialSalePlan(List<MaterialStackRef> stacks, bool includeWarehouse,
            out List<MaterialStackRef> plan, out long rawGold, out long exp, out long units, out long fixedGold)
        {
            plan = new List<MaterialStackRef>();
            rawGold = exp = units = fixedGold = 0;
            if (stacks == null || stacks.Count == 0)
                return false;
            // Checked before any stock lookup, so a sale that is still locked fails cheaply.
            if (!IsSellUnlocked())
                return false;
            var saleInputs = new List<InventoryRules.SaleStackInput>(stacks.Count);
            foreach (var stack in stacks)
                saleInputs.Add(new InventoryRules.SaleStackInput((int)stack.Type, stack.Id, stack.Count));
            List<InventoryRules.SaleStackInput> aggregated;
            if (!InventoryRules.TryAggregateSaleStacks(saleInputs, 9, out aggregated))
                return false;
            int level = GetBlacksmithLevel();
            try
            {
                foreach (var row in aggregated)
                {
                    ItemType type = (ItemType)row.ItemType;
                    int gradeIndex = GetMaterialSaleGradeIndex(type, row.ItemId);
                    if (gradeIndex < 0)
                        return false;
                    // Container 0 is always counted; warehouse stock is added only when
                    // includeWarehouse is set.
                    long available = GetUsableItemContainerCount(type, row.ItemId, 0) + (includeWarehouse ? GetUsableItemWarehouseCount(type, row.ItemId) : 0);
                    if (available < row.Count)
                        return false;
                    ItemProperty item = Storage != null ? Storage.GetItem(type, row.ItemId) : null;
                    // The stored item total must also cover the count. Both this check and the
                    // container check must pass, because the commit later changes both the item
                    // count and the layout cells.
                    if (item == null || item.Count < row.Count)
                        return false;
                    long price = GetMaterialSellPrice(type, row.ItemId);
                    if (price <= 0)
                        return false;
                    // price * row.Count is also evaluated inside checked, so a large count
                    // overflows into the catch instead of producing a wrong total.
                    rawGold = checked(rawGold + (price * row.Count));
                    if (CoinChestRules.IsCoinChest(type, row.ItemId))
                        fixedGold = checked(fixedGold + (price * row.Count));
                    else
                        exp = checked(exp + GetSaleExp(false, gradeIndex, row.Count, level));
                    units = checked(units + row.Count);
                    plan.Add(new MaterialStackRef { Type = type, Id = row.ItemId, Count = row.Count });
                }
            }
            catch (OverflowException)
            {
                plan.Clear();
                rawGold = exp = units = 0;
                return false;
            }
            return plan.Count > 0;
        }

        /// <summary>
        /// Sells a material plan online or offline. Online, the bonus is always applied to the
        /// expected gold sent to the server, and that value is returned before any reply arrives.
        /// Offline, the bonus depends on applyBonus, the credit is checked before anything is
        /// consumed, and gold is credited only after every stack has been consumed.
        /// </summary>
        private long SellMaterialsInternal(List<MaterialStackRef> stacks, bool includeWarehouse, bool applyBonus)
        {
            List<MaterialStackRef> plan;
            long rawGold, exp, units, fixedGold;
            if (!TryBuildMaterialSalePlan(stacks, includeWarehouse, out plan, out rawGold, out exp, out units, out fixedGold))
                return 0;

            if (OnlineMode.Enabled)
            {
                object[] items = new object[plan.Count];
                for (int i = 0; i < plan.Count; i++)
                    items[i] = new { type = (int)plan[i].Type, templateId = plan[i].Id, count = plan[i].Count };
                long expectedGold = ApplyCubeSellGoldBonus(rawGold, fixedGold);
                // A non-positive expectation stops the request before it is sent.
                if (expectedGold <= 0)
                    return 0;
                submitOnlineAction((rid, cb) => ApiClient.Instance.CubeSellMaterials(items, expectedGold, rid, cb),
                    "SellMaterials", SteamAchievements.OnGoldServerResult, false, null);
                return expectedGold;
            }

            long offlineGold = rawGold;
            if (applyBonus)
                offlineGold = ApplyCubeSellGoldBonus(offlineGold, fixedGold);
            // This check runs before consumption, so a refused credit leaves all items in place.
            if (!CanCreditGold(offlineGold))
                return 0;
            foreach (var stack in plan)
            {
                if (!ConsumeItemPreferBag(stack.Type, stack.Id, stack.Count, includeWarehouse))
                    return 0;
            }
            UpdateMoney(offlineGold, 0);
            // Exp was summed during planning at the level read then, and it excludes coin chests.
            AddBlacksmithExp(exp);
            if (InventoryChangedEvent != null)
                InventoryChangedEvent();
            if (null != SingletonObject<DataText>.Instance)
                GameLog.Add(GameLogCategory.CubeSell, SingletonObject<DataText>.Instance.GetTextValue("TEXT_LOG_CUBE_SELL", new object[] { units.ToString(), offlineGold.ToString() }), -1);
            return offlineGold;
        }

        /// <summary>
        /// Sells gear and materials in one call. Offline, a request with only one kind goes to
        /// SellGears or SellMaterials; a mixed request builds both plans, enforces the nine-unit
        /// cap on their sum and then commits both. Online, the gear is filtered and the materials
        /// are planned, then both are sent together with the expected gold. onConfirmed gets the
        /// paid gold at once offline, but online only after the reply reports a positive
        /// GoldGained.
        /// </summary>
        public long SellCombined(List<long> instanceIds, List<MaterialStackRef> stacks, bool includeWarehouse,
            Action<long> onConfirmed = null)
        {
            bool hasGear = instanceIds != null && instanceIds.Count > 0;
            bool hasMaterial = stacks != null && stacks.Count > 0;
            if (!hasGear && !hasMaterial)
                return 0;

            if (!OnlineMode.Enabled)
            {
                if (!hasMaterial)
                {
                    long gold = SellGears(instanceIds);
                    NotifyCubeSaleConfirmed(onConfirmed, gold);
                    return gold;
                }
                if (!hasGear)
                {
                    long gold = SellMaterials(stacks, includeWarehouse);
                    NotifyCubeSaleConfirmed(onConfirmed, gold);
                    return gold;
                }

                List<long> gearPlan;
                long gearGold, gearExp;
                List<MaterialStackRef> materialSalePlan;
                long materialGold, materialExp, materialUnits, materialSaleFixedGold;
                if (!TryBuildGearSalePlan(instanceIds, out gearPlan, out gearGold, out gearExp) ||
                    !TryBuildMaterialSalePlan(stacks, includeWarehouse, out materialSalePlan, out materialGold,
                        out materialExp, out materialUnits, out materialSaleFixedGold))
                    return 0;

                long sourceUnits, rawGold, exp;
                try
                {
                    // Because the gear plan rejects duplicates and every id either joins it or
                    // fails it, instanceIds.Count equals the number of planned gear here.
                    sourceUnits = checked(instanceIds.Count + materialUnits);
                    rawGold = checked(gearGold + materialGold);
                    exp = checked(gearExp + materialExp);
                }
                catch (OverflowException)
                {
                    return 0;
                }
                // The nine-unit cap covers gear and materials together: 4 gears plus 5 ore is
                // allowed, while 4 gears plus 6 ore is refused.
                if (sourceUnits > 9)
                    return 0;
                // Only materials carry a fixed part, since gear never contains coin chests.
                long combinedGold = ApplyCubeSellGoldBonus(rawGold, materialSaleFixedGold);
                if (!CanCreditGold(combinedGold))
                    return 0;

                foreach (var stack in materialSalePlan)
                {
                    if (!ConsumeItemPreferBag(stack.Type, stack.Id, stack.Count, includeWarehouse))
                        throw new InvalidOperationException("Prevalidated material sale plan changed before commit.");
                }
                foreach (var id in gearPlan)
                {
                    // Gear is removed only after all material stacks were consumed without error.
                    Storage.RemoveGear(id);
                    ClearNewGear(id);
                }

                UpdateMoney(combinedGold, 0);
                AddBlacksmithExp(exp);
                // Flags both the gear data and the user property, which holds the gold, for
                // storage sync.
                Storage.SetDataChanged(PropertySyncType.TYPE_BASIC_GEAR | PropertySyncType.TYPE_USER_PROPERTY);
                if (EquipmentChangedEvent != null)
                    EquipmentChangedEvent(EquipmentType.TYPE_GEAR);
                if (InventoryChangedEvent != null)
                    InventoryChangedEvent();
                if (null != SingletonObject<DataText>.Instance)
                    GameLog.Add(GameLogCategory.CubeSell, SingletonObject<DataText>.Instance.GetTextValue("TEXT_LOG_CUBE_SELL", new object[] { sourceUnits.ToString(), combinedGold.ToString() }), -1);
                NotifyCubeSaleConfirmed(onConfirmed, combinedGold);
                return combinedGold;
            }
            // Online branch: only an expected total is computed here, and the server applies the
            // sale.
            long goldSoFar = 0;
            var sellableGearIds = new List<long>();
            if (hasGear)
            {
                foreach (var id in instanceIds)
                {
                    var gear = Storage.GetGearInstance(id);
                    // Unsellable gear is skipped rather than refusing the request, and no level or
                    // grade check is made on this path.
                    if (gear == null || gear.Locked || gear.EquippedCreatureType != 0)
                        continue;
                    goldSoFar += GetGearSellPrice(id);
                    sellableGearIds.Add(id);
                }
            }
            long materialFixedGold = 0;
            var materialPlan = new List<MaterialStackRef>();
            if (hasMaterial)
            {
                long materialGold;
                // The material plan's exp and units are discarded here; batchUnits below recounts
                // from the plan.
                if (!TryBuildMaterialSalePlan(stacks, includeWarehouse, out materialPlan, out materialGold, out _, out _, out materialFixedGold))
                    return 0;
                goldSoFar = checked(goldSoFar + materialGold);
            }
            var materialItems = new object[materialPlan.Count];
            for (int i = 0; i < materialPlan.Count; i++)
                materialItems[i] = new { type = (int)materialPlan[i].Type, templateId = materialPlan[i].Id, count = materialPlan[i].Count };
            long[] gearIds = sellableGearIds.ToArray();
            // batchUnits counts the filtered gear plus the material counts in the plan, so gear
            // that was skipped does not use up the cap.
            long batchUnits = gearIds.Length;
            foreach (var stack in materialPlan)
                batchUnits = checked(batchUnits + stack.Count);
            if (batchUnits > 9)
                return 0;
            // Refuses a request in which every gear was filtered out and no materials were given.
            if (gearIds.Length == 0 && materialItems.Length == 0)
                return 0;
            long expectedGold = ApplyCubeSellGoldBonus(goldSoFar, materialFixedGold);
            if (expectedGold <= 0)
                return 0;
            submitOnlineAction((rid, cb) => ApiClient.Instance.CubeSellCombined(gearIds, materialItems,
                    expectedGold, rid, cb),
                "SellCombined",
                delegate (JObject result)
                {
                    SteamAchievements.OnGoldServerResult(result);
                    long gained = ParseCubeSaleGoldGained(result);
                    NotifyCubeSaleConfirmed(onConfirmed, gained);
                },
                true,
                GetActiveCubeLoadingTarget());
            // This is only the expected value; the amount actually granted comes from the
            // callback.
            return expectedGold;
        }

        /// <summary>
        /// Calls the sale feedback callback only when one is given and the amount is positive. Any
        /// exception it throws is caught and logged as a warning, so a feedback failure cannot undo
        /// the sale or escape into the code that committed it.
        /// </summary>
        private static void NotifyCubeSaleConfirmed(Action<long> onConfirmed, long amount)
        {
            if (onConfirmed == null || amount <= 0)
                return;
            try
            {
                onConfirmed(amount);
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning("[CubeSell] confirmed-Gold feedback failed (sale remains committed): " + ex.Message);
            }
        }

        /// <summary>
        /// Culture-invariant read of the gold gained from a sale response.
        /// Missing or malformed values count as zero.
        /// </summary>
        private static long ParseCubeSaleGoldGained(JObject response)
        {
            try
            {
                if (response == null)
                    return 0;
                // Both casings are tried at the top level before looking inside a result object in
                // either casing.
                JToken token = response["GoldGained"] ?? response["goldGained"];
                if (token == null)
                {
                    JObject body = response["result"] as JObject ?? response["Result"] as JObject;
                    if (body != null)
                        token = body["GoldGained"] ?? body["goldGained"];
                }
                if (token == null)
                    return 0;
                long gained;
                // A value such as "1,000" or "12.5" fails NumberStyles.Integer and counts as zero,
                // and so do negative values.
                return long.TryParse(token.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out gained) && gained > 0
                    ? gained : 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// The crafted gear's instance id from the craft reply: InstanceId (either casing) at the
        /// top level, then inside a gear object. Missing or non-positive values give 0.
        /// </summary>
        private static long ParseCraftResultInstanceId(JObject result)
        {
            try
            {
                if (result == null)
                    return 0;
                // Top-level keys in both casings are tried before the nested gear object.
                JToken token = result["InstanceId"] ?? result["instanceId"];
                if (token == null)
                {
                    JObject gear = result["gear"] as JObject ?? result["Gear"] as JObject;
                    if (gear != null)
                        token = gear["InstanceId"] ?? gear["instanceId"];
                }
                long id;
                // Zero, a negative number or a non-integer string all give 0, which the craft
                // callback treats as no gear to show.
                return token != null && long.TryParse(token.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out id) && id > 0
                    ? id : 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Sale price of one unequipped or equipped gear: its grade's base price scaled by its level
        /// (DataGame.GetSellPrice). Unknown gear or grade sells for 0.
        /// </summary>
        public long GetGearSellPrice(long instanceId)
        {
            // A missing Storage or gear gives grade -1, so gear that doesn't exist sells for 0.
            GearInstanceProperty gear = Storage != null ? Storage.GetGearInstance(instanceId) : null;
            int grade = gear != null ? GearDomainRules.InstanceGradeIndex(gear) : -1;
            return grade < 0 ? 0 : DataGame.Instance.GetSellPrice(grade, gear.Level, true);
        }

        /// <summary>
        /// Adds the cube's sale gold bonus (the cube gold rune, in percent) to a sale total. The
        /// fixed part (coin chest gold) gets no bonus; the result is truncated.
        /// </summary>
        public long ApplyCubeSellGoldBonus(long rawGold, long fixedGold)
        {
            // Worked example: rawGold 1000, fixedGold 200 and a 10% rune give a bonus base of 800,
            // a bonus of 80 and a result of 1080. With a 12.5% rune on a base of 30, the bonus of
            // 3.75 is truncated to 3. When there is no rune, or fixedGold is at least rawGold,
            // rawGold is returned unchanged.
            double percent = GetRuneBonus(RuneEffectType.CubeGoldPercent);
            long bonusBase = rawGold - fixedGold;
            if (percent <= 0.0 || bonusBase <= 0)
                return rawGold;
            // The checked addition throws OverflowException to the caller instead of wrapping.
            return checked(rawGold + (long)(bonusBase * percent * 0.01));
        }

        /// <summary>
        /// The offline gear-only sale: all of the plan or nothing. The gear is removed, the gold
        /// with the cube bonus and the blacksmith exp are credited. Returns the gold paid, or 0.
        /// </summary>
        public long SellGears(List<long> instanceIds)
        {
            // Commit order: plan, compute gold, check the credit, remove the gear, then credit
            // gold and exp, so a refusal at any earlier step leaves the gear in place.
            List<long> plan;
            long rawGold, exp;
            if (!TryBuildGearSalePlan(instanceIds, out plan, out rawGold, out exp))
                return 0;
            // Gear has no fixed part, so the bonus applies to the whole total.
            long gold = ApplyCubeSellGoldBonus(rawGold, 0L);
            if (!CanCreditGold(gold))
                return 0;
            foreach (var id in plan)
            {
                Storage.RemoveGear(id);
                // Clearing the new-gear mark keeps removed ids out of the new-item set.
                ClearNewGear(id);
            }
            UpdateMoney(gold, 0);
            AddBlacksmithExp(exp);
            Storage.SetDataChanged(PropertySyncType.TYPE_BASIC_GEAR | PropertySyncType.TYPE_USER_PROPERTY);
            if (EquipmentChangedEvent != null)
                EquipmentChangedEvent(EquipmentType.TYPE_GEAR);
            if (InventoryChangedEvent != null)
                InventoryChangedEvent();
            if (null != SingletonObject<DataText>.Instance)
                GameLog.Add(GameLogCategory.CubeSell, SingletonObject<DataText>.Instance.GetTextValue("TEXT_LOG_CUBE_SELL", new object[] { plan.Count.ToString(), gold.ToString() }), -1);
            return gold;
        }

        /// <summary>
        /// Convenience overload that tries to combine nine of a single material id.
        /// </summary>
        public int SynthesizeMaterials(ItemType type, int id, bool includeWarehouse)
        {
            var stacks = new List<MaterialStackRef>();
            stacks.Add(new MaterialStackRef { Type = type, Id = id, Count = 9 });
            return SynthesizeMaterials(stacks, includeWarehouse);
        }

        /// <summary>
        /// Combines nine materials of one grade into a higher-grade one. Returns the resulting
        /// template id, 0 when refused, or -1 while an online request is awaiting the server.
        /// </summary>
        public int SynthesizeMaterials(List<MaterialStackRef> stacks, bool includeWarehouse)
        {
            // Checks the whole request before doing anything: each stack must have a positive
            // count, a distinct (type, id) pair, a known grade, the same type and grade as the
            // other stacks, and enough stock. The total must be exactly nine and the grade below
            // 7. Only awaken materials may mix ids, so 5 of one awaken id plus 4 of another of the
            // same grade is accepted, while 5 gems plus 4 different gems is refused.
            if (stacks == null || stacks.Count == 0)
                return 0;
            ItemType type = default(ItemType);
            int grade = -1;
            int total = 0;
            var materialKeys = new HashSet<ValueTuple<ItemType, int>>();
            foreach (var stack in stacks)
            {
                if (stack.Count <= 0 || !materialKeys.Add(new ValueTuple<ItemType, int>(stack.Type, stack.Id)))
                    return 0;
                // An overflowing sum refuses the request instead of wrapping to a small total.
                try { total = checked(total + stack.Count); }
                catch (OverflowException) { return 0; }
                int stackGrade = GetMaterialGradeIndex(stack.Type, stack.Id);
                if (stackGrade < 0)
                    return 0;
                // The default type value marks that no stack has been read yet; the first stack
                // fixes the type and grade every later stack must match.
                if (type == default(ItemType))
                {
                    type = stack.Type;
                    grade = stackGrade;
                }
                else if (stack.Type != type || stackGrade != grade)
                {
                    return 0;
                }
                long available = GetUsableItemContainerCount(stack.Type, stack.Id, 0) +
                    (includeWarehouse ? GetUsableItemWarehouseCount(stack.Type, stack.Id) : 0);
                if (available < stack.Count)
                    return 0;
            }
            // Grade 7 has no higher grade, so it can't be synthesized even with exactly nine
            // items.
            if (total != 9 || grade >= 7)
                return 0;
            if (type != ItemType.AwakenMaterial && stacks.Count != 1)
                return 0;
            // All stacks share one grade, so the first stack's id gives the same awaken result
            // list any stack would.
            List<int> resultIds = GetMaterialSynthesisResultIds(type, stacks[0].Id);
            if (resultIds.Count == 0)
                return 0;
            // A great success needs a result two grades up.
            if (CubeBandRules.MaterialSynthGreatSuccessPercent(grade) > 0 &&
                GetMaterialSynthesisResultIds(type, stacks[0].Id, 2).Count == 0)
                return 0;
            if (OnlineMode.Enabled)
            {
                // Send the complete stack set; the server resolves the outcome.
                object[] items = stacks
                    .Select(s => (object)new { type = (int)s.Type, templateId = s.Id, count = s.Count })
                    .ToArray();
                // The grade is copied into a local for the reply callback, which compares it with
                // the produced grade.
                int inputGrade = grade;
                if (!submitOnlineAction(
                        (rid, cb) => ApiClient.Instance.CubeSynthesizeMaterial(items, rid, cb),
                        "SynthMaterial",
                        delegate (JObject jo)
                        {
                            // Tier 2 means at least two grades up, 1 one grade up, and 0 anything
                            // else, such as an input id returned on failure. For example, an input
                            // of grade 3 and a produced grade of 5 gives tier 2.
                            JToken rt = jo?["ResultId"] ?? jo?["resultId"];
                            if (rt != null && int.TryParse(rt.ToString(), out int produced) && produced > 0)
                            {
                                int producedGrade = GetMaterialGradeIndex(type, produced);
                                int tier = producedGrade >= inputGrade + 2 ? 2
                                    : producedGrade > inputGrade ? 1
                                    : 0;
                                CubePopup.NotifySynthesisResultMaterial(type, produced, tier);
                            }
                        },
                        false,
                        null))
                    return 0;
                // -1 means the request is in flight; a refused submission returned 0 just above.
                return -1;
            }
            // Offline roll. The rates are in basis points out of 10000, and the great-success
            // percent is multiplied by 100 to match.
            int greatPercent = CubeBandRules.MaterialSynthGreatSuccessPercent(grade);
            List<int> greatResultIds = greatPercent > 0
                ? GetMaterialSynthesisResultIds(type, stacks[0].Id, 2)
                : new List<int>();
            int level = GetBlacksmithLevel();
            int successBasis = CubeBandRules.GetMaterialSynthSuccessBasisPoints(grade, level);
            int greatBasis = greatPercent * 100;
            // With great at 5% (500) and success at 7000, rolls below 500 give a great success,
            // rolls from 500 up to 7499 give a success, and the rest fail.
            int roll = GameUtil.Random(0, 10000);
            bool failed = false;
            int resultId;
            if (roll < greatBasis)
            {
                // Great success: a result two grades up.
                resultId = greatResultIds.Count == 1
                    ? greatResultIds[0]
                    : greatResultIds[GameUtil.Random(0, greatResultIds.Count)];
            }
            else if (roll < greatBasis + successBasis)
            {
                // Success: a next-grade result.
                resultId = resultIds.Count == 1
                    ? resultIds[0]
                    : resultIds[GameUtil.Random(0, resultIds.Count)];
            }
            else
            {
                // Failure: one of the input materials, weighted by count.
                failed = true;
                // A failure returns one of the inputs weighted by count. With 5 of A and 4 of B,
                // picks 0 to 4 give A; pick 6 passes A, drops to 1 and gives B.
                int pick = GameUtil.Random(0, total);
                resultId = stacks[stacks.Count - 1].Id;
                foreach (var stack in stacks)
                {
                    if (pick < stack.Count)
                    {
                        resultId = stack.Id;
                        break;
                    }
                    pick -= stack.Count;
                }
            }
            // Consumption follows the roll, so a refusal here happens before any result is added.
            foreach (var stack in stacks)
            {
                if (!ConsumeItemPreferBag(stack.Type, stack.Id, stack.Count, includeWarehouse))
                    return 0;
            }
            // Exactly one result item is added, whether it came from a success or a failure.
            UpdateItem(type, resultId, 1, 0);
            // Exp is the grade's cube exp times nine and doesn't depend on the outcome.
            AddBlacksmithExp(GetCubeExpForGrade(grade) * 9);
            if (InventoryChangedEvent != null)
                InventoryChangedEvent();
            if (null != SingletonObject<DataText>.Instance)
                GameLog.Add(GameLogCategory.CubeSynthesis, SingletonObject<DataText>.Instance.GetTextValue(failed ? "TEXT_LOG_CUBE_SYNTH_FAIL" : "TEXT_LOG_CUBE_SYNTH", new object[] { SingletonObject<DataGame>.Instance.GetItemName(type, resultId) }), grade + 1);
            return resultId;
        }

        /// <summary>
        /// Removes count units of a material. It checks stock in the container and, if asked, the
        /// warehouse, plus the stored total, before lowering the stored count, then takes the same
        /// units out of the layout cells and marks the layout changed. A zero or negative count is
        /// refused.
        /// </summary>
        private bool ConsumeItemPreferBag(ItemType type, int id, int count, bool includeWarehouse)
        {
            long available = GetUsableItemContainerCount(type, id, 0) + (includeWarehouse ? GetUsableItemWarehouseCount(type, id) : 0L);
            ItemProperty item = Storage != null ? Storage.GetItem(type, id) : null;
            if (count <= 0 || available < count || item == null || item.Count < count)
                return false;
            // The layout is changed only after the stored count update succeeds.
            if (!Storage.UpdateItem(type, id, -count, false))
                return false;
            InventoryRules.ConsumeFromLayout(Storage != null ? Storage.GetInventoryLayout() : null, (int)type, id, count, includeWarehouse);
            markLayoutChanged();
            return true;
        }

        public bool IsSellUnlocked()
        {
            return CubeBandRules.IsSellUnlocked(GetBlacksmithLevel());
        }

        public int GetMaxUnlockedDifficultyForRules()
        {
            int difficulty = 1;
            try
            {
                // Slot 6 of the stored reserved values holds the highest unlocked difficulty; any
                // exception while reading it falls back to 1.
                difficulty = SingletonObject<DataGame>.Instance.clientStoredData.ReservedIntValues[6];
            }
            catch
            {
                difficulty = 1;
            }
            // The result is clamped to 1..5, so 0 becomes 1 and 8 becomes 5.
            if (difficulty < 1)
                return 1;
            return difficulty > 5 ? 5 : difficulty;
        }

        public int GetSaleLevelCap()
        {
            return CubeBandRules.SaleLevelCap(GetMaxUnlockedDifficultyForRules());
        }

        public bool IsSellableGearLevel(int level)
        {
            return CubeBandRules.IsSellableGearLevel(level, GetMaxUnlockedDifficultyForRules());
        }

        // ------------------------------------------------------------ crafting

        public int GetCraftOreId(int gradeIndex)
        {
            // The ore for a grade is that grade's base craft-material id.
            return commonData.CraftMaterialIdByGrade(gradeIndex);
        }

        /// <summary>
        /// The special material sits next to the ore: grade 0 for a category other than Weapon uses
        /// base + 2, and every other case uses base + 1. With a base of 300, grade 0 armour needs
        /// 302 and a weapon 301.
        /// </summary>
        public int GetCraftSpecialId(int gradeIndex, string category)
        {
            int oreId = commonData.CraftMaterialIdByGrade(gradeIndex);
            if (gradeIndex == 0 && category != "Weapon")
                return oreId + 2;
            return oreId + 1;
        }

        private int CraftAllowedCount(int id, bool includeWarehouse)
        {
            // Usable stock in container 0, plus the warehouse when includeWarehouse is set.
            return GetUsableItemContainerCount(ItemType.CraftMaterial, id, 0) +
                   (includeWarehouse ? GetUsableItemWarehouseCount(ItemType.CraftMaterial, id) : 0);
        }

        /// <summary>
        /// Crafting needs blacksmith level 5 or higher, a band that is valid for the category and
        /// unlocked, enough gold for the band's cost, and enough ore and special material for the
        /// band's grade.
        /// </summary>
        public bool CanCraftGear(string category, int bandIndex, bool includeWarehouse)
        {
            if (GetBlacksmithLevel() < 5)
                return false;
            if (!CubeBandRules.IsCraftCategoryBandValid(category, bandIndex))
                return false;
            if (!CubeBandRules.IsUnlocked(bandIndex, GetBlacksmithLevel()))
                return false;
            int gradeIndex = CubeBandRules.CraftMaterialGradeIndex(bandIndex);
            // CraftGoldByBand is read only after the band has been validated for the category.
            if (UserProperty == null || !IsFinitePositiveGoldPurchase(UserProperty.Gold, CubeBandRules.CraftGoldByBand[bandIndex]))
                return false;
            if (CraftAllowedCount(GetCraftOreId(gradeIndex), includeWarehouse) < CubeBandRules.GetCraftOreCount(gradeIndex))
                return false;
            if (CraftAllowedCount(GetCraftSpecialId(gradeIndex, category), includeWarehouse) < CubeBandRules.GetCraftSpecialCount(gradeIndex))
                return false;
            return true;
        }

        /// <summary>
        /// Whether the crafted gear fits into the bag, counting the cells freed by the consumed materials.
        /// </summary>
        public bool CanCraftFit(int gradeIndex, string category)
        {
            // Example: with capacity 50 and 50 cells occupied, a craft whose materials empty one
            // cell gives 50 - 1 + 1 = 50, so the gear fits.
            int capacity = GetInventoryCapacity();
            int occupied = GetOccupiedInventoryCount();
            if (occupied + 1 <= capacity)
                return true;
            int freed = SimulateBagCellsFreed(ItemType.CraftMaterial, GetCraftOreId(gradeIndex),
                    CubeBandRules.GetCraftOreCount(gradeIndex))
                + SimulateBagCellsFreed(ItemType.CraftMaterial, GetCraftSpecialId(gradeIndex, category),
                    CubeBandRules.GetCraftSpecialCount(gradeIndex));
            return occupied - freed + 1 <= capacity;
        }

        /// <summary>
        /// Counts the cells freed by consuming the given items, simulated on a copy of the layout.
        /// An unavailable layout frees nothing.
        /// </summary>
        private int SimulateBagCellsFreed(ItemType type, int id, int count)
        {
            // The simulation runs on copies of the slots so that the real layout is left
            // untouched; null slots are dropped.
            List<InventorySlotProperty> layout = Storage != null ? Storage.GetInventoryLayout() : null;
            if (layout == null)
                return 0;
            var clone = new List<InventorySlotProperty>(layout.Count);
            for (int i = 0; i < layout.Count; i++)
            {
                var slot = layout[i];
                if (slot == null)
                    continue;
                clone.Add(new InventorySlotProperty
                {
                    Slot = slot.Slot,
                    Kind = slot.Kind,
                    GearInstanceId = slot.GearInstanceId,
                    ItemType = slot.ItemType,
                    ItemId = slot.ItemId,
                    Container = slot.Container,
                    Count = slot.Count,
                    Locked = slot.Locked
                });
            }
            // The warehouse flag is always true here.
            return InventoryRules.ConsumeFromLayout(clone, (int)type, id, count, true);
        }

        /// <summary>
        /// Spends craft materials. It returns false only on a shortfall, and in that case nothing
        /// changes. Unlike ConsumeItemPreferBag, the layout cells are taken first and the stored
        /// count is lowered afterwards through UpdateItem.
        /// </summary>
        private bool ConsumeGroceryPreferBag(int id, int count, bool includeWarehouse)
        {
            if (CraftAllowedCount(id, includeWarehouse) < count)
                return false;
            InventoryRules.ConsumeFromLayout(Storage != null ? Storage.GetInventoryLayout() : null,
                (int)ItemType.CraftMaterial, id, count, includeWarehouse);
            markLayoutChanged();
            UpdateItem(ItemType.CraftMaterial, id, -count, 0);
            return true;
        }

        /// <summary>
        /// Crafts one random gear in the selected category/band, spending gold, one ore and one
        /// special material. Online the server decides the result and the popup shows it when it
        /// arrives; offline the draw and consumption run on the local store.
        /// </summary>
        public GearInstanceProperty CraftGear(string category, int bandIndex, bool includeWarehouse)
        {
            // Band, gold, material and bag-space checks run before either path, so both the online
            // and offline crafts start from the same validated request.
            if (!CanCraftGear(category, bandIndex, includeWarehouse))
                return null;
            int gradeIndex = CubeBandRules.CraftMaterialGradeIndex(bandIndex);
            if (!CanCraftFit(gradeIndex, category))
                return null;
            // The crafted gear's level is the material grade index plus one.
            int resultLevel = gradeIndex + 1;

            if (OnlineMode.Enabled)
            {
                // Send the expected cost so the server can refuse a mismatched request.
                long expectedCostGold = CubeBandRules.CraftGoldByBand[bandIndex];
                submitOnlineAction((rid, cb) => ApiClient.Instance.CubeCraft(category, bandIndex,
                        expectedCostGold, rid, cb),
                    "Craft",
                    delegate (JObject jo)
                    {
                        // On the reply, a positive instance id from the result is marked as new
                        // gear and shown in the popup.
                        SteamAchievements.OnCrafted(bandIndex);
                        long newId = ParseCraftResultInstanceId(jo);
                        if (newId > 0)
                        {
                            MarkNewGear(newId);
                            CubePopup.NotifyCraftResultGear(newId);
                        }
                    },
                    false,
                    null);
                // A placeholder with instance id 0 reports that the request went out; the real
                // gear arrives through the callback.
                return new GearInstanceProperty { InstanceId = 0 };
            }

            // Offline: draw and apply on the local store.
            var candidates = GearDomainRules.GetCandidates(commonData, category,
                CubeBandRules.BandMin[bandIndex], CubeBandRules.BandMax[bandIndex], resultLevel);
            if (candidates.Count == 0)
                return null;

            int resultTemplateId = GearDomainRules.PickUniformByFamily(candidates);
            if (resultTemplateId <= 0)
                return null;
            // This check comes before spending gold, so a gear that can't be created costs
            // nothing.
            if (!CanCreateGear(resultTemplateId, resultLevel))
                return null;

            // Gold is spent before materials are taken; a failed spend stops before any material
            // is consumed.
            if (!TrySpendGold(CubeBandRules.CraftGoldByBand[bandIndex]))
                return null;
            // Materials are taken from the bag first, then the warehouse.
            ConsumeGroceryPreferBag(GetCraftOreId(gradeIndex), CubeBandRules.GetCraftOreCount(gradeIndex), includeWarehouse);
            ConsumeGroceryPreferBag(GetCraftSpecialId(gradeIndex, category), CubeBandRules.GetCraftSpecialCount(gradeIndex), includeWarehouse);

            GearInstanceProperty result = AcquireGear(resultTemplateId, resultLevel);
            // Exp is the grade's cube exp times the number of craft materials for that grade.
            AddBlacksmithExp(GetCubeExpForGrade(gradeIndex) * CubeBandRules.GetCraftMaterialCount(gradeIndex));
            Storage.SetDataChanged(PropertySyncType.TYPE_BASIC_GEAR | PropertySyncType.TYPE_USER_PROPERTY);
            if (InventoryChangedEvent != null)
                InventoryChangedEvent();
            if (result != null && null != SingletonObject<DataText>.Instance)
                GameLog.Add(GameLogCategory.CubeCraft, SingletonObject<DataText>.Instance.GetTextValue("TEXT_LOG_CUBE_CRAFT", new object[] { SingletonObject<DataGame>.Instance.GetGearDisplayName(result) }), gradeIndex);
            if (result != null)
                SteamAchievements.OnCrafted(gradeIndex);
            return result;
        }
        #region Extract

        /// <summary>
        /// Coin cost to extract the gear, or -1 when the gear or its grade is unknown.
        /// </summary>
        public long GetExtractCost(long instanceId)
        {
            // Extraction is priced by the gear's grade index; an index above 7 is clamped to 7,
            // and the cost table is indexed by it.
            GearInstanceProperty gi = Storage.GetGearInstance(instanceId);
            if (gi == null)
                return -1;
            int grade = GearDomainRules.InstanceGradeIndex(gi);
            if (grade < 0)
                return -1;
            if (grade > 7) grade = 7;
            return ExtractCoinByGrade[grade];
        }
        #endregion
    }
}
