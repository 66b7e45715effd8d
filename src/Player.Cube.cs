using System;
using System.Collections.Generic;
using UnityEngine;
using Newtonsoft.Json.Linq;
using GameStruct;

namespace TordeTec
{
    public partial class Player : SingletonObject<Player>
    {
        /// <summary>
        /// Base enchant success by scroll grade 1..8, before the mage tower mastery bonus: 90% for
        /// a grade 1 scroll, 10 points less per grade, 20% for grade 8.
        /// </summary>
        private static readonly double[] EnchantSuccessRateByScrollGrade = { 0.90, 0.80, 0.70, 0.60, 0.50, 0.40, 0.30, 0.20 };

        /// <summary>
        /// Failed gear syntheses in a row (per band and input grade) after which the next one
        /// always succeeds. A success resets the counter.
        /// </summary>
        public const int GEAR_SYNTH_PITY_FAILURES = 3;

        // ------------------------------------------------------------ mage tower

        /// <summary>
        /// The chance (0..1) that an enchant with this scroll succeeds: the scroll grade's base
        /// rate plus MAGETOWER_ENCHANT_BONUS_PER_LEVEL for each mage tower level above
        /// MAGETOWER_ENCHANT_MASTERY_START_LEVEL. For example, a grade 3 scroll at tower level 13
        /// gives 0.70 + 10 * 0.005 = 0.75. An unusable scroll id gives 0.
        /// </summary>
        public double GetEnchantSuccessRate(int scrollId)
        {
            if (!CommonData.IsUsableEnchantScroll(scrollId))
                return 0.0;
            double rate = EnchantSuccessRateByScrollGrade[CommonData.GetScrollGrade(scrollId) - 1];
            int masteryLevels = GetMageTowerLevel() - MAGETOWER_ENCHANT_MASTERY_START_LEVEL;
            if (masteryLevels > 0)
                rate += masteryLevels * (double)MAGETOWER_ENCHANT_BONUS_PER_LEVEL;
            // Rounded so the float bonus adds no stray digits (0.75, not 0.7499999988).
            return Math.Max(0.0, Math.Min(1.0, Math.Round(rate, 6)));
        }

        /// <summary>
        /// Engraves one awaken material into a free awaken slot of the gear (Rare or higher, see
        /// GearCanAwaken). The layer gets one of the material's two stats for the gear's group,
        /// picked by weight, at the material's tier. Online, true only means the request was
        /// submitted; offline the material is taken from the cell and the layer added here.
        /// </summary>
        public bool ApplyAwaken(long gearInstanceId, int materialId, int container, int slot)
        {
            if (RejectActBossChange(gearInstanceId))
                return false;
            if (!IsMageTowerModeOpen(MAGETOWER_AWAKEN_MODE_LEVEL) || !GearCanAwaken(gearInstanceId))
                return false;
            GearInstanceProperty inst = Storage.GetGearInstance(gearInstanceId);
            AwakenMaterialData material = commonData.GetAwakenMaterialData(materialId);
            string group = GearStatGroupOf(inst);
            if (material == null || commonData.GetAwakenTierForGroup(material, group) <= 0)
                return false;
            if (!CanTakeCubeMaterial(ItemType.AwakenMaterial, materialId, container, slot))
                return false;

            if (OnlineMode.Enabled)
            {
                return submitOnlineAction(
                    (rid, cb) => ApiClient.Instance.CubeAwaken(gearInstanceId, materialId, container, slot, rid, cb),
                    "Awaken",
                    jo => SteamAchievements.OnAwakenApplied(),
                    false, null);
            }

            // The roll comes before the material is taken, so a stat without a range costs nothing.
            GearAwakenProperty layer = RollAwakenLayer(material, group);
            if (layer == null || !TakeCubeMaterial(ItemType.AwakenMaterial, materialId, container, slot))
                return false;
            if (inst.Awakens == null)
                inst.Awakens = new List<GearAwakenProperty>();
            inst.Awakens.Add(layer);
            FinishMageTowerAction(inst, GameLogCategory.CubeAwaken, "TEXT_LOG_CUBE_AWAKEN");
            SteamAchievements.OnAwakenApplied();
            return true;
        }

        /// <summary>
        /// Sets one gem into a free socket of the gear (Unique or higher, see GearCanGem). The
        /// socket gets the gem's stat for the gear's group, rolled in its range. Online, true only
        /// means the request was submitted.
        /// </summary>
        public bool SocketGem(long gearInstanceId, int gemId, int container, int slot)
        {
            if (RejectActBossChange(gearInstanceId))
                return false;
            if (!IsMageTowerModeOpen(MAGETOWER_SOCKET_MODE_LEVEL) || !GearCanGem(gearInstanceId))
                return false;
            GearInstanceProperty inst = Storage.GetGearInstance(gearInstanceId);
            GemData gem = commonData.GetGemData(gemId);
            string group = GearStatGroupOf(inst);
            int tier = commonData.GetGemTierForGroup(gem, group);
            if (gem == null || tier <= 0)
                return false;
            if (!CanTakeCubeMaterial(ItemType.Gem, gemId, container, slot))
                return false;

            if (OnlineMode.Enabled)
            {
                return submitOnlineAction(
                    (rid, cb) => ApiClient.Instance.CubeSocket(gearInstanceId, gemId, container, slot, rid, cb),
                    "Socket",
                    jo => SteamAchievements.OnSocketApplied(),
                    false, null);
            }

            string stat;
            double min, max;
            GemStatForGroup(gem, group, out stat, out min, out max);
            if (!TakeCubeMaterial(ItemType.Gem, gemId, container, slot))
                return false;
            if (inst.Sockets == null)
                inst.Sockets = new List<GearSocketProperty>();
            inst.Sockets.Add(new GearSocketProperty { GemId = gemId, Tier = tier, Stat = stat, Value = RollCubeValue(min, max) });
            FinishMageTowerAction(inst, GameLogCategory.CubeSocket, "TEXT_LOG_CUBE_SOCKET");
            SteamAchievements.OnSocketApplied();
            return true;
        }

        /// <summary>
        /// Enchants the gear with a scroll (Epic or higher, see GetEnchantSlotAction). The scroll
        /// is always used; the roll succeeds with GetEnchantSuccessRate. A success adds an affix of
        /// the scroll's kind for the gear's group, picked by weight and rolled in the scroll
        /// grade's range; it replaces an affix of the same kind the gear already holds. A failure
        /// keeps the gear unchanged, or destroys it when destructive is set. NONE means refused;
        /// online the result is GearApplyEnchantResult.SUBMITTED and the server decides.
        /// </summary>
        public GearApplyEnchantResult EnchantGear(long gearInstanceId, int scrollId, int container, int slot, bool destructive)
        {
            if (RejectActBossChange(gearInstanceId))
                return GearApplyEnchantResult.NONE;
            if (!IsMageTowerModeOpen(MAGETOWER_ENCHANT_MODE_LEVEL))
                return GearApplyEnchantResult.NONE;
            EnchantSlotAction action = GetEnchantSlotAction(gearInstanceId, scrollId);
            if (action != EnchantSlotAction.Add && action != EnchantSlotAction.OccupiedSameKind)
                return GearApplyEnchantResult.NONE;
            GearInstanceProperty inst = Storage.GetGearInstance(gearInstanceId);
            string kind = CommonData.GetScrollKind(scrollId);
            List<EnchantAffixData> pool = commonData.GetEnchantAffixesByKind(kind, GearStatGroupOf(inst));
            if (pool.Count == 0)
                return GearApplyEnchantResult.NONE;
            if (!CanTakeCubeMaterial(ItemType.Scroll, scrollId, container, slot))
                return GearApplyEnchantResult.NONE;

            if (OnlineMode.Enabled)
            {
                bool submitted = submitOnlineAction(
                    (rid, cb) => ApiClient.Instance.CubeEnchant(gearInstanceId, scrollId, container, slot, destructive, rid, cb),
                    "Enchant",
                    jo => SteamAchievements.OnEnchantServerResult(jo, scrollId),
                    false, null);
                return submitted ? GearApplyEnchantResult.SUBMITTED : GearApplyEnchantResult.NONE;
            }

            int scrollGrade = CommonData.GetScrollGrade(scrollId);
            GearOptionProperty entry = RollEnchantEntry(pool, scrollGrade);
            if (entry == null)
                return GearApplyEnchantResult.NONE;
            int successBasis = (int)Math.Round(GetEnchantSuccessRate(scrollId) * 10000.0);
            bool success = GameUtil.Random(0, 10000) < successBasis;
            if (!TakeCubeMaterial(ItemType.Scroll, scrollId, container, slot))
                return GearApplyEnchantResult.NONE;

            GearApplyEnchantResult result;
            string logAlias;
            if (success)
            {
                int sameKind = action == EnchantSlotAction.OccupiedSameKind ? IndexOfEnchantKind(inst, kind) : -1;
                if (inst.Enchants == null)
                    inst.Enchants = new List<GearOptionProperty>();
                if (sameKind >= 0)
                    inst.Enchants[sameKind] = entry;
                else
                    inst.Enchants.Add(entry);
                result = GearApplyEnchantResult.APPLIED;
                logAlias = "TEXT_LOG_CUBE_ENCHANT";
            }
            else if (destructive)
            {
                result = GearApplyEnchantResult.FAILED_DESTROYED;
                logAlias = "TEXT_LOG_CUBE_ENCHANT_DESTROY";
            }
            else
            {
                result = GearApplyEnchantResult.FAILED_PRESERVED;
                logAlias = "TEXT_LOG_CUBE_ENCHANT_FAIL";
            }
            if (result == GearApplyEnchantResult.FAILED_DESTROYED)
            {
                Storage.RemoveGear(gearInstanceId);
                ClearNewGear(gearInstanceId);
            }
            // The exp and the log read the instance itself, so a destroyed piece still counts.
            FinishMageTowerAction(inst, GameLogCategory.CubeEnchant, logAlias);
            // A preserved failure is no achievement event; a destroyed piece is the failed one.
            if (result != GearApplyEnchantResult.FAILED_PRESERVED)
                SteamAchievements.OnEnchantResult(success, scrollGrade);
            return result;
        }

        private bool IsMageTowerModeOpen(int modeLevel)
        {
            return IsMageTowerUnlocked() && GetMageTowerLevel() >= modeLevel;
        }

        private string GearStatGroupOf(GearInstanceProperty inst)
        {
            GearItemData data = inst != null ? commonData.GetGearData(inst.GearId) : null;
            return data != null ? commonData.GetGearStatGroup(data.SlotType) : "";
        }

        /// <summary>
        /// Whether one unit of the material can be taken from the cell. A caller may already have
        /// taken that unit out of the layout (the mod does so offline), so the cell may be gone:
        /// while the layout holds fewer units than the store, the stored count alone decides.
        /// Online the server takes the unit, so the cell itself must hold it.
        /// </summary>
        private bool CanTakeCubeMaterial(ItemType type, int id, int container, int slot)
        {
            if (OnlineMode.Enabled)
                return IsUsableItemCell(type, id, container, slot);
            ItemProperty item = Storage != null ? Storage.GetItem(type, id) : null;
            if (item == null || item.Count < 1)
                return false;
            return GetItemContainerCountAll(type, id) < item.Count || IsUsableItemCell(type, id, container, slot);
        }

        /// <summary>
        /// Takes one unit from the store and, unless the caller already took it out of the
        /// layout, from the given cell, so the layout never holds more units than the store.
        /// </summary>
        private bool TakeCubeMaterial(ItemType type, int id, int container, int slot)
        {
            ItemProperty item = Storage.GetItem(type, id);
            if (item == null)
                return false;
            bool cellHoldsUnit = GetItemContainerCountAll(type, id) >= item.Count;
            if (!Storage.UpdateItem(type, id, -1L, false))
                return false;
            if (cellHoldsUnit && !RemoveOneItemCellAt(type, id, container, slot))
                ReconcileInventoryLayout();
            return true;
        }

        /// <summary>
        /// The common end of an applied mage tower action: the tower exp for the gear's grade
        /// (as ExtractGearLayer grants it), the change marks, the events and the log line.
        /// </summary>
        private void FinishMageTowerAction(GearInstanceProperty inst, GameLogCategory category, string logAlias)
        {
            int grade = Math.Max(0, GearDomainRules.InstanceGradeIndex(inst));
            AddMageTowerExp(GetCubeExpForGrade(grade));
            Storage.SetDataChanged(PropertySyncType.GEAR_INSTANCE);
            EquipmentChangedEvent?.Invoke(GameStruct.EquipmentType.GEAR);
            InventoryChangedEvent?.Invoke();
            if (null != SingletonObject<DataText>.Instance)
            {
                GameLog.Add(category,
                    SingletonObject<DataText>.Instance.GetTextValue(logAlias,
                        new object[] { SingletonObject<DataGame>.Instance.GetGearDisplayName(inst) }),
                    grade);
            }
        }

        /// <summary>
        /// One awaken layer: stat 1 or stat 2 of the gear's group with the odds the tooltip shows
        /// (armor uses the material's weights, weapon and accessory equal odds), rolled in the
        /// range of the material's tier. Null when the picked stat has no range.
        /// </summary>
        private GearAwakenProperty RollAwakenLayer(AwakenMaterialData material, string group)
        {
            string stat1, stat2;
            double weight1 = 1.0, weight2 = 1.0;
            if (group == "Weapon")
            {
                stat1 = material.WeaponStat1;
                stat2 = material.WeaponStat2;
            }
            else if (group == "Accessory")
            {
                stat1 = material.AccessoryStat1;
                stat2 = material.AccessoryStat2;
            }
            else
            {
                stat1 = material.ArmorStat1;
                stat2 = material.ArmorStat2;
                weight1 = material.ArmorStat1Weight;
                weight2 = material.ArmorStat2Weight;
            }
            double chance = EnhancementSelectionRules.FirstAwakenChance(stat1, stat2, weight1, weight2);
            string stat = UnityEngine.Random.value < chance ? stat1 : stat2;
            int tier = commonData.GetAwakenTierForGroup(material, group);
            double min, max;
            if (string.IsNullOrEmpty(stat) || !commonData.GetAwakenStatRange(tier, stat, out min, out max))
                return null;
            return new GearAwakenProperty { MaterialId = material.Id, Tier = tier, Stat1 = stat, Value1 = RollCubeValue(min, max), Stat2 = "", Value2 = 0.0 };
        }

        private static void GemStatForGroup(GemData gem, string group, out string stat, out double min, out double max)
        {
            if (group == "Weapon")
            {
                stat = gem.WeaponStat;
                min = gem.WeaponMin;
                max = gem.WeaponMax;
            }
            else if (group == "Accessory")
            {
                stat = gem.AccessoryStat;
                min = gem.AccessoryMin;
                max = gem.AccessoryMax;
            }
            else
            {
                stat = gem.ArmorStat;
                min = gem.ArmorMin;
                max = gem.ArmorMax;
            }
        }

        /// <summary>
        /// One enchant affix: picked by weight among the pool's positive weights (as
        /// EnhancementSelectionRules.EnchantChance shows them; equal odds when none is positive),
        /// with a value rolled in the scroll grade's range. Null when that affix has no range.
        /// </summary>
        private GearOptionProperty RollEnchantEntry(List<EnchantAffixData> pool, int scrollGrade)
        {
            double total = 0.0;
            foreach (EnchantAffixData affix in pool)
                if (affix != null && affix.Weight > 0)
                    total += affix.Weight;
            EnchantAffixData picked = null;
            if (total > 0)
            {
                double pick = UnityEngine.Random.value * total;
                foreach (EnchantAffixData affix in pool)
                {
                    if (affix == null || !(affix.Weight > 0))
                        continue;
                    picked = affix;
                    if (pick < affix.Weight)
                        break;
                    pick -= affix.Weight;
                }
            }
            else
            {
                picked = pool[UnityEngine.Random.Range(0, pool.Count)];
            }
            double min, max;
            if (picked == null || !commonData.GetEnchantValueRange(scrollGrade, picked, out min, out max))
                return null;
            return new GearOptionProperty { Tier = scrollGrade, Stat = picked.StatType, Value = RollCubeValue(min, max) };
        }

        private int IndexOfEnchantKind(GearInstanceProperty inst, string kind)
        {
            if (inst.Enchants == null)
                return -1;
            for (int i = 0; i < inst.Enchants.Count; i++)
            {
                EnchantAffixData affix = commonData.GetEnchantAffixForEntry(inst.Enchants[i]);
                if (affix != null && affix.Kind == kind)
                    return i;
            }
            return -1;
        }

        /// <summary>A value in min..max rounded to 2 decimals, as AcquireGear rolls gear stats.</summary>
        private static double RollCubeValue(double min, double max)
        {
            return max > min ? Math.Round(UnityEngine.Random.Range((float)min, (float)max), 2) : min;
        }

        // ------------------------------------------------------------ blacksmith gear synthesis

        /// <summary>
        /// Combines SYNTHESIS_INPUT_COUNT distinct bag gears of one grade (below the top grade),
        /// all inside the band's levels, in a band the blacksmith level has unlocked. A success
        /// makes one gear of the next grade from the band's templates; a failure keeps one of the
        /// inputs at random and uses up the rest. The chance is the plain success chance of a
        /// nine-unit synthesis (CubeBandRules); after GEAR_SYNTH_PITY_FAILURES failures in a row
        /// for the band and grade the next one succeeds. Returns the resulting gear, null when
        /// refused, or a gear with InstanceId 0 while an online request awaits the server.
        /// </summary>
        public GearInstanceProperty SynthesizeGears(List<long> instanceIds, int band)
        {
            if (instanceIds == null || instanceIds.Count != SYNTHESIS_INPUT_COUNT)
                return null;
            int level = GetBlacksmithLevel();
            if (!CubeBandRules.IsUnlocked(band, level))
                return null;
            int grade = -1;
            var seen = new HashSet<long>();
            foreach (long id in instanceIds)
            {
                GearInstanceProperty gear = seen.Add(id) ? Storage.GetGearInstance(id) : null;
                if (gear == null || gear.Locked || gear.EquippedCreatureType != CreatureType.None)
                    return null;
                if (!CubeBandRules.InBand(band, gear.Level))
                    return null;
                int gearGrade = GearDomainRules.InstanceGradeIndex(gear);
                if (gearGrade < 0 || (grade >= 0 && gearGrade != grade))
                    return null;
                grade = gearGrade;
            }
            if (grade >= CubeBandRules.SynthInputGrades)
                return null;
            // The grade index is one below the tier, so the next grade's tier is grade + 2.
            int resultTier = grade + 2;
            List<GearItemData> candidates = GearDomainRules.GetCandidates(commonData, null,
                CubeBandRules.BandMin[band], CubeBandRules.BandMax[band], resultTier);
            if (candidates.Count == 0)
                return null;

            if (OnlineMode.Enabled)
            {
                long[] ids = instanceIds.ToArray();
                int inputGrade = grade;
                if (!submitOnlineAction(
                        (rid, cb) => ApiClient.Instance.CubeSynthesize(ids, band, rid, cb),
                        "Synthesize",
                        delegate (JObject jo)
                        {
                            SteamAchievements.OnSynthesizeServerResult(jo, inputGrade);
                            long newId = ParseCraftResultInstanceId(jo);
                            if (newId > 0)
                            {
                                MarkNewGear(newId);
                                CubePopup.NotifySynthesisResultGear(newId);
                            }
                        },
                        false,
                        null))
                    return null;
                return new GearInstanceProperty { InstanceId = 0 };
            }

            int failures = GetGearSynthesisFailureCount(band, grade);
            bool success = failures >= GEAR_SYNTH_PITY_FAILURES ||
                GameUtil.Random(0, 10000) < CubeBandRules.GetMaterialSynthSuccessBasisPoints(grade, level);
            int resultTemplateId = 0;
            long keptId = 0;
            if (success)
            {
                resultTemplateId = GearDomainRules.PickUniformByFamily(candidates);
                // Checked before any input is removed, so a refusal costs nothing.
                if (resultTemplateId <= 0 || !CanCreateGear(resultTemplateId, resultTier))
                    return null;
            }
            else
            {
                keptId = instanceIds[GameUtil.Random(0, instanceIds.Count)];
            }
            foreach (long id in instanceIds)
            {
                if (id == keptId)
                    continue;
                Storage.RemoveGear(id);
                ClearNewGear(id);
            }
            // Nine bag cells were freed, so the new gear always fits.
            GearInstanceProperty result = success ? AcquireGear(resultTemplateId, resultTier) : Storage.GetGearInstance(keptId);

            int pityIndex = band * CubeBandRules.SynthInputGrades + grade;
            Storage.UserProp.GearSynthesisFailureCounts[pityIndex] = (byte)(success ? 0 : Math.Min(byte.MaxValue, failures + 1));
            Storage.SetDataChanged(PropertySyncType.USERPROP);
            // Exp is the per-unit exp of the input grade times the nine gears used.
            AddBlacksmithExp(GetCubeExpForGrade(grade) * SYNTHESIS_INPUT_COUNT);
            Storage.SetDataChanged(PropertySyncType.GEAR_INSTANCE);
            EquipmentChangedEvent?.Invoke(EquipmentType.GEAR);
            InventoryChangedEvent?.Invoke();
            if (result != null && null != SingletonObject<DataText>.Instance)
            {
                GameLog.Add(GameLogCategory.CubeSynthesis,
                    SingletonObject<DataText>.Instance.GetTextValue(success ? "TEXT_LOG_CUBE_SYNTH" : "TEXT_LOG_CUBE_SYNTH_FAIL",
                        new object[] { SingletonObject<DataGame>.Instance.GetGearDisplayName(result) }),
                    GearDomainRules.InstanceGradeIndex(result));
            }
            if (result != null)
                SteamAchievements.OnSynthesized(success, result.GradeTier);
            return result;
        }
    }
}
