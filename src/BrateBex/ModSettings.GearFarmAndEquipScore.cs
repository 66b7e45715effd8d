/*
 * Computes a combat-power score for a hero from its battle stats, and uses that score to weigh
 * gear swaps and assign candidate items to hero slots. It also plans gear-level farming: it picks
 * the difficulty and stage run whose target level is nearest the request, lists the items that can
 * drop there, and drives the battle to those stages. For pet farming it finds a monster's stage
 * and picks a difficulty. HeroPowerParts reads the area level stored by RefreshPowerAreaLevel, so
 * that refresh should run before scoring. The equip reservation sets filled by
 * ReserveEquipCandidates are what IsReservedForEquip and IsEquipChangePlanned consult.
 * StageMoveCooldown throttles EnsureAtStage between moves.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Text;
using GameStruct;
using TordeTec;

namespace BrateBex
{
    public static partial class ModSettings
    {
        /// <summary>
        /// Stores the area level that HeroPowerParts uses to turn armor into a damage reduction. It
        /// starts at 50 and takes the battle's level only when that level is within 1..100, so a
        /// missing battle, an out-of-range level or a thrown exception all leave 50.
        /// </summary>
        private static void RefreshPowerAreaLevel()
        {
            _powerAreaLevel = 50;
            try
            {
                var battle = SingletonObject<Battle>.Instance;
                if (null != battle)
                {
                    int lv = battle.GetAreaLevel();
                    if (lv >= 1 && lv <= 100) _powerAreaLevel = lv;
                }
            }
            catch { }
        }

        // 게임식: DR = 방어² ÷ (방어² + (11·lv + 165)·(방어 + 0.4·(1.4·lv + 10))), 상한 85%.
        private static double ArmorReductionAt(double armor, int areaLevel)
        {
            // Armor is squared below, so a negative value would otherwise produce a positive
            // reduction; this guard returns zero instead. Example at area level 50 with armor
            // 1000: pierce 80, divisor 715 × 1032 = 737,880, and reduction = 1,000,000 / 1,737,880
            // ≈ 0.575.
            if (armor <= 0.0) return 0.0;
            double pierceAtLevel = 1.4 * areaLevel + 10.0;
            double divisor = (11.0 * areaLevel + 165.0) * (armor + 0.4 * pierceAtLevel);
            double reduction = armor * armor / (armor * armor + divisor);
            // Reductions above 85% are clamped, so armor can at most multiply effective health by
            // about 6.67.
            return reduction > 0.85 ? 0.85 : reduction;
        }

        /// <summary>영웅 간 전투력 비교용 종합 점수. DPS·체력은 방어/회피/차단/저항/흡혈/회복으로 보정한다.</summary>
        public static double HeroPowerScore(BattleParameter p)
        {
            double offense; double ehp; double critResist;
            HeroPowerParts(p, out offense, out ehp, out critResist);
            // The skill damage factor is applied only here, so callers that pair HeroPowerParts
            // with CombinePower directly get a score without it.
            if (p.SkillDamage > 0.0)
            {
                offense *= 1.0 + p.SkillDamage * SkillDamageShare;
            }
            return CombinePower(offense, ehp, critResist);
        }

        public static double CombinePower(double offense, double ehp, double critResist)
        {
            // Health counts at a tenth of offense, and the square root compresses the gaps between
            // heroes. Example: offense 500, ehp 10000 and critResist 1.2 give (1000 + 500) × 1.2 =
            // 1800, which returns about 42.4. Non-positive, NaN or infinite products score 0.
            double raw = (ehp * 0.1 + offense) * critResist;
            if (raw <= 0.0 || Double.IsNaN(raw) || Double.IsInfinity(raw)) return 0.0;
            return Math.Sqrt(raw);
        }

        public static void HeroPowerParts(BattleParameter p, out double offense, out double ehp, out double critResist)
        {
            // CriticalProb is on a 0..10000 scale, so 2500 means 25%, capped at 100%. The next
            // line is the expected hit multiplier. With 25% chance and CriticalDamage 2.0 it is
            // 0.75 + 0.5 = 1.25. A CriticalDamage below 1 is treated as 1, so crits never lower
            // the value.
            double crit = Math.Max(0.0, p.CriticalProb) * 0.0001;
            if (crit > 1.0) crit = 1.0;
            double dist = 1.0 - crit + Math.Max(1.0, p.CriticalDamage) * crit;
            // Negative damage or attack speed is clamped to zero, which zeroes offense outright.
            offense = Math.Max(0.0, p.Damage) * Math.Max(0.0, p.AttackSpeed) * dist;
            if (p.AdditionalDamage > 0.0)
            {
                // AdditionalDamage is a percent: 20 multiplies offense by 1.2.
                offense *= (1.0 + p.AdditionalDamage * 0.01);
            }
            // Only the largest of the four typed element damages is added to the generic element
            // damage, not their sum. The total is then weighted by ElementDamageShare.
            double element = p.ElementDamage;
            double maxElement = Math.Max(Math.Max(p.FireDamage, p.ColdDamage), Math.Max(p.LightningDamage, p.ChaosDamage));
            if (maxElement > 0.0) element += maxElement;
            if (element > 0.0)
            {
                offense *= (1.0 + element * 0.01 * ElementDamageShare);
            }
            if (p.Penetration > 0.0)
            {
                // Penetration is used as a fraction, not a percent: 0.3 gives a 1.3 multiplier.
                offense *= (1.0 + p.Penetration);
            }
            ehp = Math.Max(0.0, p.Hp);
            // Armor takes priority. Defense is used only when armor is not positive and Defense
            // lies strictly between 0 and 1. It then acts as a damage-taken multiplier: 0.8
            // divides health by 0.8, giving 1.25×.
            if (p.Armor > 0.0)
            {
                double reduction = ArmorReductionAt(p.Armor, _powerAreaLevel);
                if (reduction > 0.0 && reduction < 0.99)
                {
                    ehp /= (1.0 - reduction);
                }
            }
            else if (p.Defense > 0.0 && p.Defense < 1.0)
            {
                ehp /= p.Defense;
            }
            if (p.DamageReduction > 0.0)
            {
                // DamageReduction is a percent capped at 95%, so the divisor never reaches zero:
                // 20 divides health by 0.8.
                ehp /= (1.0 - Math.Min(0.95, p.DamageReduction * 0.01));
            }
            // Dodge, block and element resist are percents clamped to 0..75. The cap keeps each
            // divisor at 0.25 or more, so health grows at most fourfold per stat.
            double dodge = Math.Min(75.0, Math.Max(0.0, p.Dodge)) * 0.01;
            if (dodge > 0.0)
            {
                ehp /= (1.0 - dodge);
            }
            double block = Math.Min(75.0, Math.Max(0.0, p.Block)) * 0.01;
            if (block > 0.0)
            {
                // Block counts at half weight: 50% block divides health by 0.75.
                ehp /= (1.0 - block * 0.5);
            }
            double elemResist = Math.Min(75.0, Math.Max(0.0, p.ElemResist)) * 0.01;
            if (elemResist > 0.0)
            {
                // Resist is scaled by ElementDamageShare because it only applies to the assumed
                // elemental share of incoming damage.
                ehp /= (1.0 - elemResist * ElementDamageShare);
            }
            if (p.LifeSteal > 0.0)
            {
                // Life steal and regeneration are capped at 30% and 8%, so together they can raise
                // health by at most 1.3 × 1.08 ≈ 1.40.
                ehp *= (1.0 + Math.Min(30.0, p.LifeSteal) * 0.01);
            }
            if (p.HpRegen > 0.0)
            {
                ehp *= (1.0 + Math.Min(8.0, p.HpRegen) * 0.01);
            }
            // CriticalResist uses the same 0..10000 scale as crit chance: 2000 gives a multiplier
            // of 1.2 in CombinePower.
            critResist = 1.0 + Math.Max(0.0, p.CriticalResist) * 0.0001;
        }

        // heroProp의 spec으로 단일 장비 변경 후 전투력 평가. 예외시 -inf (후보 스킵).
        // incoming/outgoing 장비의 EquippedCreatureType을 잠시 바꿔 점수를 계산한 뒤 되돌린다.
        private static double ScoreHeroWith(HeroStatusProperty heroProp, PropertyStorage storage,
                                            CreatureType hero, GearInstanceProperty incoming,
                                            GearInstanceProperty outgoing)
        {
            CreatureType incomingPrev = default(CreatureType);
            CreatureType outgoingPrev = default(CreatureType);
            // The previous owners are saved first so the finally block can restore them. The
            // outgoing item is marked as unequipped by giving it the default creature type.
            if (null != incoming)
            {
                incomingPrev = incoming.EquippedCreatureType;
                incoming.EquippedCreatureType = hero;
            }
            if (null != outgoing)
            {
                outgoingPrev = outgoing.EquippedCreatureType;
                outgoing.EquippedCreatureType = default(CreatureType);
            }
            try
            {
                return GearObjective(hero, heroProp, storage);
            }
            catch
            {
                // Negative infinity tells EquipSwapValue to reject this candidate.
                return Double.NegativeInfinity;
            }
            finally
            {
                // Restoration runs whether scoring returned or threw, so the storage's equip state
                // is unchanged once this method returns.
                if (null != incoming) incoming.EquippedCreatureType = incomingPrev;
                if (null != outgoing) outgoing.EquippedCreatureType = outgoingPrev;
            }
        }

        /// <summary>
        /// Entries expire lazily: an expired id is removed from the map the first time it is
        /// checked.
        /// </summary>
        private static bool IsEquipPending(long instanceId)
        {
            float expiry;
            if (!_equipPending.TryGetValue(instanceId, out expiry)) return false;
            if (Time.realtimeSinceStartup >= expiry)
            {
                _equipPending.Remove(instanceId);
                return false;
            }
            return true;
        }

        private static void MarkEquipPending(long instanceId)
        {
            // Uses unscaled real time, so the six-second hold is not affected by the game's time
            // scale. Marking an id again resets its expiry.
            _equipPending[instanceId] = Time.realtimeSinceStartup + 6.0f;
        }

        public static GearLevelFarmPlan ResolveGearLevelFarmPlan(CommonData cd, int requestedLevel,
                                                                 int gradeTier, string slotFilter)
        {
            // Returned with Found left false when there is no data or no farmable level exists.
            GearLevelFarmPlan empty = new GearLevelFarmPlan();
            empty.RequestedLevel = requestedLevel;
            if (null == cd) return empty;

            // Gather every farmable level anchor: [difficulty][stageStart..stageEnd] of one level.
            int bestDiff = 0, bestStart = 0, bestEnd = 0;
            int bestLevel = 0;
            int bestDistance = int.MaxValue;
            // Scans difficulties 1..5 and stages 1..40, grouping consecutive stages with the same
            // target level into runs. Each run is scored by its distance to the requested level.
            // Stage 41 yields int.MinValue as a sentinel so the last real run is always closed and
            // scored. Runs with level 0 or below are ignored.
            for (int diff = 1; diff <= 5; diff++)
            {
                int run = 1;
                int runLevel = GearDomainRules.GetGearTargetLevel(1, diff);
                for (int s = 2; s <= 41; s++)
                {
                    int lv = s <= 40 ? GearDomainRules.GetGearTargetLevel(s, diff) : int.MinValue;
                    if (lv != runLevel)
                    {
                        if (runLevel > 0)
                        {
                            int dist = Math.Abs(runLevel - requestedLevel);
                            // A strict comparison keeps the first run found on a tie, which is the
                            // lowest difficulty and earliest stage. Example: with requested 25, a
                            // run at 24 found first beats a later run at 26.
                            if (dist < bestDistance)
                            {
                                bestDistance = dist;
                                bestLevel = runLevel;
                                bestDiff = diff; bestStart = run; bestEnd = s - 1;
                            }
                        }
                        runLevel = lv;
                        run = s;
                    }
                }
            }
            if (bestDiff == 0) return empty;

            GearLevelFarmPlan plan = new GearLevelFarmPlan();
            plan.RequestedLevel = requestedLevel;
            plan.Found = true;
            plan.AnchorLevel = bestLevel;
            plan.Difficulty = bestDiff;
            plan.MinStage = bestStart;
            plan.MaxStage = bestEnd;
            // The plan targets the first stage of the run, but MinStage and MaxStage let
            // EnsureAtStage accept any stage in it.
            plan.TargetStage = bestStart;

            // Grades the chosen difficulty can roll, for the UI / validation.
            plan.GradeMin = 0; plan.GradeMax = 0;
            // Only the lowest and highest allowed grade tiers are recorded. A gap between them is
            // not represented.
            for (int t = 1; t <= 8; t++)
            {
                if (GearDomainRules.IsGradeAllowedForDifficulty(bestDiff, t))
                {
                    if (plan.GradeMin == 0) plan.GradeMin = t;
                    plan.GradeMax = t;
                }
            }
            if (plan.GradeMin == 0)
            {
                plan.Note = "This difficulty rolls no gear grades.";
                return plan;
            }
            // A grade tier of zero or less means no grade was requested, so the grade counts as
            // reachable.
            plan.GradeReachable = gradeTier <= 0
                                  || GearDomainRules.IsGradeAllowedForDifficulty(bestDiff, gradeTier);

            // Candidate pool: requested grade when legal, otherwise the highest this difficulty gets.
            int tier = (gradeTier > 0 && plan.GradeReachable) ? gradeTier : plan.GradeMax;
            int diffMin, diffMax;
            GearDomainRules.NativeLevelRangeForDifficulty(bestDiff, out diffMin, out diffMax);
            List<GearItemData> pool = GearDomainRules.GetCandidates(cd, null, diffMin, diffMax, tier);
            if (null == pool || pool.Count == 0)
            {
                plan.Note = "No gear table entries for this difficulty.";
                return plan;
            }

            // Keep the items nearest to the anchor level, per slot and creature type, so one slot's
            // native levels do not limit another's.
            Dictionary<string, List<GearItemData>> bySlot = new Dictionary<string, List<GearItemData>>();
            // Items are grouped by slot and creature type, so the nearest native level is chosen
            // within each group independently.
            foreach (GearItemData g in pool)
            {
                if (null == g) continue;
                string key = g.SlotType + "|" + g.CreatureType;
                List<GearItemData> slotList;
                if (!bySlot.TryGetValue(key, out slotList))
                {
                    slotList = new List<GearItemData>();
                    bySlot[key] = slotList;
                }
                slotList.Add(g);
            }
            // Every item at the minimum distance is kept, so ties on both sides survive: with an
            // anchor of 30, items at 28 and 32 are both kept. The slot filter is applied after the
            // distance is found, so it removes items without changing which level counts as
            // nearest.
            foreach (KeyValuePair<string, List<GearItemData>> slotEntry in bySlot)
            {
                int slotBest = int.MaxValue;
                foreach (GearItemData g in slotEntry.Value)
                {
                    int dist = Math.Abs(g.NativeLevel - bestLevel);
                    if (dist < slotBest) slotBest = dist;
                }
                foreach (GearItemData g in slotEntry.Value)
                {
                    if (Math.Abs(g.NativeLevel - bestLevel) != slotBest) continue;
                    if (!string.IsNullOrEmpty(slotFilter) && g.SlotType != slotFilter) continue;
                    plan.Drops.Add(g);
                }
            }

            // Ordinal slot order, then Id, gives a stable display order across calls.
            plan.Drops.Sort(delegate(GearItemData a, GearItemData b) {
                int c = string.CompareOrdinal(a.SlotType, b.SlotType);
                if (c != 0) return c;
                return a.Id.CompareTo(b.Id);
            });

            foreach (GearItemData g in plan.Drops)
            {
                // ExactCount compares against the requested level, not the anchor. Any accessory
                // in the list means boss chests are needed.
                if (g.NativeLevel == requestedLevel) plan.ExactCount++;
                if (GearDomainRules.IsAccessorySlot(g.SlotType)) plan.NeedsBossChest = true;
            }
            if (plan.Drops.Count == 0)
            {
                plan.Note = string.IsNullOrEmpty(slotFilter)
                    ? "Nothing drops here."
                    : "No " + slotFilter + " drops at this level. Pick another slot or level.";
            }
            else if (plan.ExactCount == 0)
            {
                // The quoted level is that of the first sorted item, which may differ from other
                // slots' nearest levels.
                plan.Note = string.Format(ModLang.L("No item sits exactly on level {0}; the nearest rolls are level {1}."),
                                          requestedLevel, plan.Drops[0].NativeLevel);
            }
            return plan;
        }

        /// <summary>
        /// Runs one farming step, checking in order: plan found, stop count reached, grade
        /// reachable, drops present. Each failed check only sets the three status strings and
        /// returns without moving. The stop check comes before the grade check, so a reached target
        /// is reported even when the grade cannot drop.
        /// </summary>
        private static void TickGearLevelFarming(Player player, DataGame dg, Battle battle)
        {
            CommonData cd = dg.CommonData;
            if (null == cd) return;

            GearLevelFarmPlan plan = ResolveGearLevelFarmPlan(cd, GearLevelFarmTarget,
                                                              GearLevelFarmGradeTier, GearLevelFarmSlot);
            if (!plan.Found)
            {
                FarmingStatusText = ModLang.L("Could not resolve a stage for that item level.");
                FarmingTargetText = ModLang.L("Pick another level.");
                FarmingProgressText = ModLang.L("Standby");
                return;
            }

            // Counts owned items at the anchor level, which can differ from the requested level
            // when no stage gives it exactly.
            int count = CountOwnedGearAtLevel(player, plan.AnchorLevel, GearLevelFarmSlot);

            if (GearLevelFarmStopAtCount > 0 && count >= GearLevelFarmStopAtCount)
            {
                FarmingStatusText = string.Format(ModLang.L("Target reached: <color=#66FF66><b>{0}</b></color> items at level <b>{1}</b>."),
                                                  count, plan.AnchorLevel);
                FarmingTargetText = string.Format(ModLang.L("Owned: <b>{0}</b> / {1}"), count, GearLevelFarmStopAtCount);
                FarmingProgressText = ModLang.L("Farming stopped. Raise the target or pick another level.");
                return;
            }

            if (!plan.GradeReachable)
            {
                FarmingStatusText = string.Format(ModLang.L("Grade T{0} never drops at [{1}]."),
                                                  GearLevelFarmGradeTier, ResolveDifficultyName(plan.Difficulty));
                FarmingTargetText = string.Format(ModLang.L("Level {0} comes from [{1}], which rolls T{2}-T{3} only."),
                                                  plan.AnchorLevel, ResolveDifficultyName(plan.Difficulty),
                                                  plan.GradeMin, plan.GradeMax);
                FarmingProgressText = ModLang.L("Pick a grade in that range, or a different item level.");
                return;
            }

            if (plan.Drops.Count == 0)
            {
                FarmingStatusText = plan.Note;
                FarmingTargetText = string.Format(ModLang.L("Level {0} | [{1}] {2} ~ {3}"),
                                                  plan.AnchorLevel, ResolveDifficultyName(plan.Difficulty),
                                                  LeagueStage.GetDisplay(plan.MinStage),
                                                  LeagueStage.GetDisplay(plan.MaxStage));
                FarmingProgressText = string.Format(ModLang.L("Owned at level {0}: <b>{1}</b>"), plan.AnchorLevel, count);
                return;
            }

            // The nearest-level note appears only when the anchor differs from what the user asked
            // for.
            string anchorNote = plan.AnchorLevel == GearLevelFarmTarget
                ? ""
                : string.Format(ModLang.L(" <color=#FFCC44>(nearest farmable level to {0})</color>"), GearLevelFarmTarget);
            FarmingStatusText = string.Format(ModLang.L("Farming item level <color=#FFFF66><b>{0}</b></color>{1}"),
                                              plan.AnchorLevel, anchorNote);
            FarmingTargetText = string.Format(ModLang.L("Source: [{0}] <b>{1} ~ {2}</b> | Grades <b>T{3}-T{4}</b> | Chests: <b>{5}</b>"),
                                              ResolveDifficultyName(plan.Difficulty),
                                              LeagueStage.GetDisplay(plan.MinStage),
                                              LeagueStage.GetDisplay(plan.MaxStage),
                                              plan.GradeMin, plan.GradeMax,
                                              plan.NeedsBossChest ? "Stage / Act Boss (accessories)" : "All chests");
            FarmingProgressText = string.Format(ModLang.L("Owned at level {0}: <color=#66FF66><b>{1}</b></color>{2} | Droppable items here: <b>{3}</b>{4}"),
                                                plan.AnchorLevel, count,
                                                GearLevelFarmStopAtCount > 0 ? " / " + GearLevelFarmStopAtCount : "",
                                                plan.Drops.Count,
                                                AutoOpenBoxes ? "" : " | <color=#FF6666>Enable Auto-Open Chests!</color>");

            // Passing the stage run means any stage within it counts as already in place. Boss
            // repetition is kept when accessories are involved or the user enabled boss chests.
            EnsureAtStage(plan.TargetStage, plan.Difficulty, plan.NeedsBossChest || GearLevelFarmBossChests,
                          plan.MinStage, plan.MaxStage);
        }

        /// <summary>
        /// 펫 파밍용 스테이지별 권장 난이도. 플레이어 해금 조건과 보스 입장권 보유 여부를 함께 본다.
        /// </summary>
        public static int PetFarmDifficulty(int stage, bool isBossStage)
        {
            try
            {
                Player player = SingletonObject<Player>.Instance;
                DataGame dg = SingletonObject<DataGame>.Instance;
                // Without player or stored data the method falls back to difficulty 1, as it does
                // on any exception.
                if (null == player || null == dg || null == dg.clientStoredData) return 1;

                int carryCap = player.GetMaxUnlockedDifficultyForRules();
                // Slot 5 of the stored integers is read as a stage-progress count, clamped to
                // 1..40. A missing or short array gives 1. EnsureAtStage reads the same value.
                int arenaUnits = dg.clientStoredData.ReservedIntValues != null
                    && dg.clientStoredData.ReservedIntValues.Length > 5
                    ? Mathf.Clamp(dg.clientStoredData.ReservedIntValues[5], 1, 40)
                    : 1;
                // An entry item is required only for act boss stages. Other boss stages are
                // treated like normal ones.
                bool requireBossItem = isBossStage && LeagueStage.IsActBossStage(stage);
                int firstUnlocked = 0;

                // 높은 난이도부터 내려가며 처음 해금된 난이도가 최고 난이도다. 보스 입장권이
                // 어느 난이도에도 없으면 그 최고 난이도를 쓴다.
                for (int diff = Math.Min(5, carryCap); diff >= 1; diff--)
                {
                    if (!LeagueStage.IsReleasedDifficulty(diff)) continue;
                    if (!LeagueStage.IsStageUnlocked(stage, diff, arenaUnits, carryCap)) continue;
                    if (firstUnlocked == 0) firstUnlocked = diff;
                    // Returns the highest unlocked difficulty for which the boss item is held.
                    // Otherwise it returns the highest unlocked difficulty, and otherwise 1.
                    // Example: cap 4, stage unlocked at 4 and 3, entry item only at 3 gives 3.
                    if (!requireBossItem || player.HasActBossEntryItem(diff)) return diff;
                }
                return firstUnlocked > 0 ? firstUnlocked : 1;
            }
            catch { return 1; }
        }

        /// <summary>펫 파밍 플랜용 monster id → 등장 스테이지/보스 여부(스테이지 파티를 순회해 역참조).</summary>
        public static bool ResolvePetMonsterLocation(CommonData cd, int monsterId, out int targetStage, out bool isBossStage)
        {
            // The outputs default to stage 1 and non-boss, so they hold defined values even when
            // false is returned.
            targetStage = 1;
            isBossStage = false;
            if (null == cd || monsterId <= 0) return false;
            // Normal parties are searched across all 40 stages before any boss party. A monster in
            // both therefore resolves to its lowest normal stage.
            for (int s = 1; s <= 40; s++)
            {
                MonsterPartyData party = cd.GetMonsterParty(LeagueStage.GetMonsterPartyId(s));
                if (null == party || null == party.MonsterList) continue;
                if (party.MonsterList.Contains(monsterId))
                {
                    targetStage = s;
                    isBossStage = false;
                    return true;
                }
            }
            for (int s = 1; s <= 40; s++)
            {
                MonsterPartyData party = cd.GetMonsterParty(LeagueStage.GetBossPartyId(s));
                if (null == party || null == party.MonsterList) continue;
                if (party.MonsterList.Contains(monsterId))
                {
                    targetStage = s;
                    isBossStage = true;
                    return true;
                }
            }
            return false;
        }

        public static void EnsureAtStage(int targetStage, int diff, bool keepBossRepeating = false,
                                         int minActStage = 0, int maxActStage = 0)
        {
            try
            {
                Battle battle = SingletonObject<Battle>.Instance;
                Player player = SingletonObject<Player>.Instance;
                DataGame dg = SingletonObject<DataGame>.Instance;
                if (null == battle || null == player || null == dg || null == dg.clientStoredData) return;

                // Out-of-range difficulty falls back to 1. The current stage comes from the enemy
                // party id, then from the stage number, then from stored slot 0.
                int curDiff = (battle.CurrentDifficultyTier >= 1 && battle.CurrentDifficultyTier <= 5) ? battle.CurrentDifficultyTier : 1;
                int curStage = (battle.EnemyPartyId >= 1 && battle.EnemyPartyId <= 40) ? battle.EnemyPartyId : LeagueStage.GetStageFromContentsId(battle.StageNo);
                if (curStage < 1 && dg.clientStoredData.ReservedIntValues != null && dg.clientStoredData.ReservedIntValues.Length != 0)
                {
                    curStage = dg.clientStoredData.ReservedIntValues[0];
                }

                // With a stage range, being anywhere in the range at the right difficulty counts
                // as arrived. Otherwise the stage must match exactly. Arrival only refreshes the
                // boss-repeat flag and returns.
                if (minActStage > 0 && maxActStage >= minActStage)
                {
                    if (curDiff == diff && curStage >= minActStage && curStage <= maxActStage)
                    {
                        battle.RepeatBossChallenge(keepBossRepeating);
                        return;
                    }
                }
                else if (curDiff == diff && curStage == targetStage)
                {
                    battle.RepeatBossChallenge(keepBossRepeating);
                    return;
                }
                // While the cooldown is positive no move is issued. Arrival checks above still
                // run.
                if (StageMoveCooldown > 0f) return;

                if (LeagueStage.IsActBossStage(targetStage) && !player.HasActBossEntryItem(diff))
                {
                    // Example: an act boss at stage 10 without an entry item at this difficulty
                    // sends the move to stage 9. Stage 1 stays 1.
                    targetStage = Math.Max(1, targetStage - 1); // 보스 입장권 없음 → 직전 스테이지로
                }

                int maxDiff = player.GetMaxUnlockedDifficultyForRules();
                int arenaUnits = dg.clientStoredData.ReservedIntValues != null && dg.clientStoredData.ReservedIntValues.Length > 5
                    ? Mathf.Clamp(dg.clientStoredData.ReservedIntValues[5], 1, 40)
                    : 1;
                // A target is locked when its difficulty exceeds the highest unlocked one, or sits
                // at that difficulty beyond the progress count.
                if (diff > maxDiff || (diff == maxDiff && targetStage > arenaUnits))
                {
                    // 구간 지정 경로: 잠겨 있으면 구간 안에서 도달 가능한 가장 가까운 스테이지로 대체.
                    if (minActStage > 0 && (diff < maxDiff || (diff == maxDiff && minActStage <= arenaUnits)))
                    {
                        // The target is clamped down to the progress count, then up to the range
                        // start. Example: range 8..12, progress 9, target 10 gives 9.
                        targetStage = Math.Min(targetStage, arenaUnits);
                        if (targetStage < minActStage) targetStage = minActStage;
                    }
                    else
                    {
                        FarmingStatusText = string.Format(ModLang.L("Target [{0}] {1} is LOCKED! Clear up to there on World Map."),
                                                          ResolveDifficultyName(diff), LeagueStage.GetDisplay(targetStage));
                        return;
                    }
                }

                // The cooldown and last target are set before the move calls, so a throwing call
                // still blocks an immediate retry.
                StageMoveCooldown = 3.5f;
                LastTargetStage = targetStage;
                LastTargetDiff = diff;

                // Stage and difficulty are persisted to slots 0 and 1 only when the array has at
                // least two entries.
                if (dg.clientStoredData.ReservedIntValues != null && dg.clientStoredData.ReservedIntValues.Length > 1)
                {
                    dg.clientStoredData.ReservedIntValues[0] = targetStage;
                    dg.clientStoredData.ReservedIntValues[1] = diff;
                    dg.SaveClientStoredData();
                }

                // Submits the selection, starts the manual move, enters the league battle after a
                // 0.3-second delay, then applies the boss-repeat flag.
                player.SubmitStageSelection(targetStage, diff);
                battle.TryBeginManualStageMove(targetStage, diff);
                battle.GoLeagueBattle(0.3f);
                battle.RepeatBossChallenge(keepBossRepeating);
            }
            catch (Exception e)
            {
                Debug.LogError("[BrateBex] EnsureAtStage error: " + e);
            }
        }

        public static string ResolveMonsterName(CommonData cd, int monsterId)
        {
            try
            {
                if (null != cd && monsterId > 0)
                {
                    CreatureData cdata = cd.GetCreature(monsterId);
                    if (null != cdata && !string.IsNullOrEmpty(cdata.NameAlias)
                        && null != SingletonObject<DataText>.Instance)
                    {
                        string text = SingletonObject<DataText>.Instance.GetText(cdata.NameAlias);
                        // If the lookup returns the alias itself, it is treated as untranslated
                        // and the numeric fallback is used.
                        if (!string.IsNullOrEmpty(text) && text != cdata.NameAlias) return text;
                    }
                }
            }
            catch { }
            return "Monster #" + monsterId;
        }

        private static List<string> ResolveSlotTypes(List<GearInstanceProperty> gearInv, Player player)
        {
            // Starts from the configured slot order and appends unseen slot types from the
            // inventory, then from gear worn by each creature type in enum order. The set drops
            // duplicates while the list keeps first-seen order.
            List<string> slots = new List<string>(GearSlotTypes);
            HashSet<string> seen = new HashSet<string>(slots);
            if (null != gearInv)
            {
                foreach (GearInstanceProperty g in gearInv)
                {
                    if (null == g || string.IsNullOrEmpty(g.SlotType)) continue;
                    if (seen.Add(g.SlotType)) slots.Add(g.SlotType);
                }
            }
            if (null != player && null != player.Storage)
            {
                for (CreatureType t = CreatureType.CT_Warrior; t <= CreatureType.CT_Bard; t = (CreatureType)((int)t + 1))
                {
                    List<GearInstanceProperty> worn = player.Storage.GetEquippedGears(t);
                    if (null == worn) continue;
                    foreach (GearInstanceProperty g in worn)
                    {
                        if (null == g || string.IsNullOrEmpty(g.SlotType)) continue;
                        if (seen.Add(g.SlotType)) slots.Add(g.SlotType);
                    }
                }
            }
            return slots;
        }

        private static string GearStatSignature(GearInstanceProperty g)
        {
            // Builds a key of every stat-bearing field, without the instance id, so two copies
            // with the same rolls get equal keys. The "R" format round-trips doubles, so distinct
            // values never print alike. The o:, s:, a: and e: prefixes keep sections from running
            // together.
            StringBuilder sb = new StringBuilder(64);
            sb.Append(g.GearId).Append('|').Append(g.Level).Append('|')
              .Append(g.GradeTier).Append('|').Append(g.EnhancementStep).Append('|')
              .Append(g.BaseStat).Append('=').Append(g.BaseStatValue.ToString("R"));
            if (null != g.Options)
            {
                foreach (GearOptionProperty o in g.Options)
                    sb.Append("|o:").Append(o.Stat).Append('=').Append(o.Value.ToString("R"));
            }
            if (null != g.Sockets)
            {
                foreach (GearSocketProperty s in g.Sockets)
                    sb.Append("|s:").Append(s.Stat).Append('=').Append(s.Value.ToString("R"));
            }
            if (null != g.Awakens)
            {
                foreach (GearAwakenProperty a in g.Awakens)
                    sb.Append("|a:").Append(a.Stat1).Append('=').Append(a.Value1.ToString("R"))
                      .Append(',').Append(a.Stat2).Append('=').Append(a.Value2.ToString("R"));
            }
            if (null != g.Enchants)
            {
                foreach (GearOptionProperty e in g.Enchants)
                    sb.Append("|e:").Append(e.Stat).Append('=').Append(e.Value.ToString("R"));
            }
            return sb.ToString();
        }

        private static void ReserveEquipCandidates(List<EquipUpgrade> upgrades)
        {
            // Both sets are rebuilt from scratch on each call. Upgrades without a candidate add
            // nothing. The hero|slot key format must match the one built in IsEquipChangePlanned.
            _equipReserved.Clear();
            _equipPlannedSlots.Clear();
            if (null == upgrades) return;
            foreach (EquipUpgrade u in upgrades)
            {
                if (null == u.Candidate) continue;
                _equipReserved.Add(u.Candidate.InstanceId);
                _equipPlannedSlots.Add(u.Hero + "|" + u.Slot);
            }
        }

        /// <summary>
        /// 이 슬롯 교체 액션이 이미 계획되어 있는가(같은 히어로·슬롯).
        /// </summary>
        private static bool IsEquipChangePlanned(CreatureType hero, string slot)
        {
            // With auto-equip off, nothing counts as planned. Otherwise the single pending swap
            // counts as well as the reserved set.
            if (!AutoEquipBestItems) return false;
            if (null != _pendingEquip && _pendingEquip.Hero == hero && _pendingEquip.Slot == slot) return true;
            return _equipPlannedSlots.Contains(hero + "|" + slot);
        }

        public static bool IsReservedForEquip(GearInstanceProperty g)
        {
            // The pending swap's item counts as reserved even before the next reservation pass.
            if (null == g || !AutoEquipBestItems) return false;
            if (null != _pendingEquip && _pendingEquip.InstanceId == g.InstanceId) return true;
            return _equipReserved.Contains(g.InstanceId);
        }

        private static HeroStatusProperty ResolveEquipHero(PropertyStorage storage, CreatureType type)
        {
            HeroStatusProperty hero = storage.GetEquippedHero(type);
            if (null != hero) return hero;
            // Falls back to a status id derived from the type's numeric value: a value of 3 gives
            // 201.
            return storage.GetHeroStatus(type, ((int)type - 1) * 100 + 1);
        }

        private static double GearUtilityScore(GearInstanceProperty g, CommonData cd)
        {
            if (null == g || null == cd) return 0.0;
            double total = 0.0;
            try
            {
                foreach (KeyValuePair<AbilityType, double> stat in cd.GetGearEffectiveStats(g))
                {
                    // Sums only positive stats the combat score does not already cover, so utility
                    // does not double-count power. An exception keeps whatever was summed before
                    // it.
                    if (stat.Value <= 0.0 || CombatScoredAbilities.Contains(stat.Key)) continue;
                    total += stat.Value;
                }
            }
            catch { }
            return total;
        }

        private static double GearQualityScore(GearInstanceProperty g)
        {
            if (null == g) return 0.0;
            // Example: level 60, tier 5 and enhancement 10 give raw 120 and a score of 120 / 320 =
            // 0.375. The result always stays below 1.
            double raw = g.Level + g.GradeTier * 10.0 + g.EnhancementStep;
            return raw <= 0.0 ? 0.0 : raw / (raw + 200.0);
        }

        private static double EquipSwapValue(double baseline, double score, GearInstanceProperty cand,
            GearInstanceProperty worn, double minGain, CommonData cd)
        {
            if (Double.IsNegativeInfinity(score) || Double.IsNaN(score)) return Double.NegativeInfinity;
            double gain = score - baseline;
            // eps is a relative tolerance: with baseline 50000 it is 0.05, and baselines under 1
            // use 1e-6.
            double eps = Math.Max(1.0, Math.Abs(baseline)) * 1e-6;
            // For an empty slot every scored candidate gets a positive value. The novelty bonus,
            // at most eps × (1.5 + MinDropForExtrapolation), ranks candidates by utility and
            // quality when they add no power.
            if (null == worn)
            {
                double utility = GearUtilityScore(cand, cd);
                double novelty = 1.0 + 0.5 * utility / (1.0 + utility) + MinDropForExtrapolation * GearQualityScore(cand);
                return Math.Max(0.0, gain) + eps * novelty;
            }
            // Otherwise, a near-zero loss with a positive utility difference yields a value below
            // eps. Anything worse is rejected with negative infinity.
            if (gain > minGain) return gain;
            if (gain >= -eps * 0.001)
            {
                double utilityGain = GearUtilityScore(cand, cd) - GearUtilityScore(worn, cd);
                if (utilityGain > 1e-9) return eps * utilityGain / (1.0 + utilityGain);
            }
            return Double.NegativeInfinity;
        }

        private static bool IsUsableCandidate(Player player, GearInstanceProperty cand, CreatureType heroType)
        {
            if (null == cand) return false;
            // Any non-default creature type means the item is already worn and cannot be a
            // candidate.
            if (cand.EquippedCreatureType != default(CreatureType)) return false;
            // 잠긴 장비는 AutoEquipUseLocked가 켜진 경우에만 후보로 쓴다.
            if (cand.Locked && !AutoEquipUseLocked) return false;
            if (IsEquipPending(cand.InstanceId)) return false;
            if (IsEquipCoolingDown(cand.InstanceId)) return false;
            // An item passes the type check when its creature type is empty, "COMMON", or equal to
            // the hero enum's name. The level check runs last.
            if (!string.IsNullOrEmpty(cand.CreatureType)
                && cand.CreatureType != "COMMON"
                && cand.CreatureType != heroType.ToString()) return false;
            return player.CanEquipLevel(cand.InstanceId, heroType);
        }

        /// <summary>
        /// Maximum-gain assignment: each hero gets at most one slot and each slot at most one hero.
        /// This is a tiny knapsack over hero subsets, so the best pair can beat each hero's
        /// independent best.
        /// </summary>
        private static void SolveSlotAssignment(double[,] gain, int heroCount, int colCount, int[] assignedCol)
        {
            // Heroes left at -1 receive no slot.
            for (int h = 0; h < heroCount; h++) assignedCol[h] = -1;
            if (heroCount <= 0 || colCount <= 0) return;

            // The table has one row per column and one entry per subset of heroes. The work grows
            // as colCount × 2^heroCount × heroCount. Example: gains h0 = [5, 4] and h1 = [4, 1].
            // Giving each hero its own best would pick column 0 twice. This table yields h0→col1
            // plus h1→col0 for 8, beating 5 + 1 = 6.
            int states = 1 << heroCount;
            double[][] best = new double[colCount + 1][];
            int[][] previousMask = new int[colCount + 1][];
            int[][] previousHero = new int[colCount + 1][];
            for (int c = 0; c <= colCount; c++)
            {
                best[c] = new double[states];
                previousMask[c] = new int[states];
                previousHero[c] = new int[states];
                for (int m = 0; m < states; m++)
                {
                    best[c][m] = Double.NegativeInfinity;
                    previousMask[c][m] = -1;
                    previousHero[c][m] = -1;
                }
            }

            // Before any column is processed only the empty set is reachable, with value 0.
            best[0][0] = 0.0;
            for (int c = 0; c < colCount; c++)
            {
                for (int m = 0; m < states; m++)
                {
                    double value = best[c][m];
                    if (Double.IsNegativeInfinity(value)) continue;

                    // Skip this slot.
                    if (value > best[c + 1][m])
                    {
                        best[c + 1][m] = value;
                        previousMask[c + 1][m] = m;
                        previousHero[c + 1][m] = -1;
                    }

                    for (int h = 0; h < heroCount; h++)
                    {
                        if ((m & (1 << h)) != 0) continue;
                        double g = gain[h, c];
                        // Non-positive or rejected gains are never assigned, so a hero stays
                        // unassigned rather than take a losing swap.
                        if (Double.IsNegativeInfinity(g) || g <= 0.0) continue;
                        int nextMask = m | (1 << h);
                        double candidate = value + g;
                        if (candidate > best[c + 1][nextMask])
                        {
                            best[c + 1][nextMask] = candidate;
                            previousMask[c + 1][nextMask] = m;
                            previousHero[c + 1][nextMask] = h;
                        }
                    }
                }
            }

            int endMask = 0;
            double endValue = Double.NegativeInfinity;
            for (int m = 0; m < states; m++)
            {
                if (best[colCount][m] > endValue)
                {
                    endValue = best[colCount][m];
                    endMask = m;
                }
            }
            if (Double.IsNegativeInfinity(endValue)) return;

            int cursorMask = endMask;
            // Walks back from the best end state. A previous hero of -1 marks a skipped column,
            // and a previous mask below zero stops the walk.
            for (int c = colCount; c > 0; c--)
            {
                int hero = previousHero[c][cursorMask];
                int prevMask = previousMask[c][cursorMask];
                if (prevMask < 0) break;
                if (hero >= 0) assignedCol[hero] = c - 1;
                cursorMask = prevMask;
            }
        }
    }
}
