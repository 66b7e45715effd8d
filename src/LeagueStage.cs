/*
 * Maps stage numbers 1..40 and difficulty tiers 1..5 to contents ids, act and region numbers,
 * party ids, name aliases and boss or monster tuning values, and estimates which element a stage's
 * enemies mostly deal. Most methods clamp out-of-range input instead of failing.
 * ReleasedMaxDifficulty is the only mutable shared state: SetReleasedMaxDifficulty writes it, and
 * ClampReleasedDifficulty, IsReleasedDifficulty, IsStageUnlocked and the offline-reward lookup
 * read it. The threat estimate runs GetPrimaryThreatElement, then DominantPartyElement, then
 * AddCreatureThreat. It reads parties, creatures and skills from the DataGame singleton and passes
 * each skill's element through GetEffectiveEnemyElement.
 */
using System;
using System.Collections.Generic;
using GameStruct;
using UnityEngine;

namespace TordeTec
{
    public static class LeagueStage
    {
        public const int MAPS = 4;
        public const int REGIONS_PER_MAP = 10;
        /// <summary>
        /// MAX_STAGE must equal MAPS * REGIONS_PER_MAP (4 * 10). STAGE_NAME_ALIASES is indexed by
        /// stage - 1, and MAP_NAME_ALIASES by map - 1, on that assumption.
        /// </summary>
        public const int MAX_STAGE = 40;

        public const int DIFFICULTY_COUNT = 5;
        public const int DEFAULT_RELEASE_MAX_DIFFICULTY = 3;

        public const double STAGE_BOSS_HP_MULT = 2.7;
        public const double STAGE_BOSS_DMG_MULT = 1.5;
        public const double STAGE_BOSS_CRIT_PROB = 500d;
        public const double ACT_BOSS_CRIT_PROB = 1000d;
        public const double BOSS_CRIT_DAMAGE = 1.5;
        public const double STAGE_BOSS_DEFENSE = 0.9;
        public const double ACT_BOSS_DEFENSE = 0.85;
        public const double BOSS_ELEM_RESIST = 10d;

        public const double MONSTER_PENETRATION_PER_DIFFICULTY = 0.06;

        public const double CC_RESIST_STAGE_BOSS_BASE = 20d;
        public const double CC_RESIST_ACT_BOSS_BASE = 40d;
        public const double CC_RESIST_PER_DIFFICULTY = 15d;

        public const double STAGE_BOSS_REWARD_MULT = 8d;
        public const double ACT_BOSS_REWARD_MULT = 30d;

        public const int MONSTER_WAVES = 4;
        /// <summary>
        /// One wave per monster wave plus the boss wave, so 5. IsBossWave compares against this
        /// fixed count, not against GetWavesPerStage.
        /// </summary>
        public const int WAVES_PER_STAGE = MONSTER_WAVES + 1;
        public const bool INCREMENTAL_SPAWN = true;
        public const int ACT_BOSS_ENTRY_COUNT = 1;
        /// <summary>
        /// Starts at 3 and changes only through SetReleasedMaxDifficulty, which keeps it within
        /// 1..DIFFICULTY_COUNT.
        /// </summary>
        public static int ReleasedMaxDifficulty { get; private set; } = DEFAULT_RELEASE_MAX_DIFFICULTY;

        public static readonly string[] MAP_NAME_ALIASES = new string[]
        {
            "NAME_ACT_1", "NAME_ACT_2", "NAME_ACT_3", "NAME_ACT_4"
        };

        public static readonly string[] STAGE_NAME_ALIASES = new string[]
        {
            "NAME_STAGE_1_1", "NAME_STAGE_1_2", "NAME_STAGE_1_3", "NAME_STAGE_1_4", "NAME_STAGE_1_5",
            "NAME_STAGE_1_6", "NAME_STAGE_1_7", "NAME_STAGE_1_8", "NAME_STAGE_1_9", "NAME_STAGE_1_10",
            "NAME_STAGE_2_1", "NAME_STAGE_2_2", "NAME_STAGE_2_3", "NAME_STAGE_2_4", "NAME_STAGE_2_5",
            "NAME_STAGE_2_6", "NAME_STAGE_2_7", "NAME_STAGE_2_8", "NAME_STAGE_2_9", "NAME_STAGE_2_10",
            "NAME_STAGE_3_1", "NAME_STAGE_3_2", "NAME_STAGE_3_3", "NAME_STAGE_3_4", "NAME_STAGE_3_5",
            "NAME_STAGE_3_6", "NAME_STAGE_3_7", "NAME_STAGE_3_8", "NAME_STAGE_3_9", "NAME_STAGE_3_10",
            "NAME_STAGE_4_1", "NAME_STAGE_4_2", "NAME_STAGE_4_3", "NAME_STAGE_4_4", "NAME_STAGE_4_5",
            "NAME_STAGE_4_6", "NAME_STAGE_4_7", "NAME_STAGE_4_8", "NAME_STAGE_4_9", "NAME_STAGE_4_10"
        };

        /// <summary>
        /// Indexed by difficulty tier - 1 in GetActBossEntryItemAlias, so there is one entry per
        /// tier, five in all.
        /// </summary>
        public static readonly string[] ACT_BOSS_ENTRY_ALIAS = new string[]
        {
            "ITEM_BOSS_SOUL_STONE_1",
            "ITEM_BOSS_SOUL_STONE_2",
            "ITEM_BOSS_SOUL_STONE_3",
            "ITEM_BOSS_SOUL_STONE_4",
            "ITEM_BOSS_SOUL_STONE_5"
        };

        public static bool SetReleasedMaxDifficulty(int difficultyTier)
        {
            // A tier outside 1..5 is rejected and leaves the current value unchanged, so callers
            // must check the returned bool.
            if (difficultyTier < 1 || difficultyTier > DIFFICULTY_COUNT)
                return false;
            ReleasedMaxDifficulty = difficultyTier;
            return true;
        }

        public static int ClampReleasedDifficulty(int difficultyTier)
        {
            if (difficultyTier < 1) return 1;
            // Values below 1 become 1, and values above the released maximum are lowered to it;
            // with the maximum at 3, an input of 5 gives 3.
            return ReleasedMaxDifficulty < difficultyTier ? ReleasedMaxDifficulty : difficultyTier;
        }

        public static bool IsReleasedDifficulty(int difficultyTier)
        {
            return 1 <= difficultyTier && difficultyTier <= ReleasedMaxDifficulty;
        }

        public static bool IsStageUnlocked(int stage, int difficultyTier, int frontierStage, int maxUnlockedDifficulty)
        {
            // All stages of a tier below maxUnlockedDifficulty are open; on the top unlocked tier
            // only stages up to frontierStage are. Example: max unlocked 3, frontier 12 gives tier
            // 2 stage 40 open, tier 3 stage 12 open and tier 3 stage 13 locked.
            return IsReleasedDifficulty(difficultyTier)
                && difficultyTier <= maxUnlockedDifficulty
                && 1 <= stage && stage <= MAX_STAGE
                && (difficultyTier < maxUnlockedDifficulty || stage <= frontierStage);
        }

        /// <summary>
        /// BattleContentsID is the progression key: 1..40 per Normal/Hard/Hell/Abyss/Chaos.
        /// </summary>
        public static int GetBattleContentsId(int stage, int difficultyTier)
        {
            if (stage < 1) stage = 1;
            if (stage > MAX_STAGE) stage = MAX_STAGE;
            if (difficultyTier < 1) difficultyTier = 1;
            if (difficultyTier > DIFFICULTY_COUNT) difficultyTier = DIFFICULTY_COUNT;

            // Worked example: stage 15 on tier 3 gives 2 * 40 + 15 = 95. Both inputs are clamped
            // first, so the result stays in 1..200.
            return (difficultyTier - 1) * MAX_STAGE + stage;
        }

        public static int GetStageFromContentsId(int battleContentsId)
        {
            if (battleContentsId < 1) battleContentsId = 1;
            // Inverse of GetBattleContentsId: 95 gives (94 % 40) + 1 = 15. Ids above 200 are not
            // capped here and still wrap to 1..40.
            return ((battleContentsId - 1) % MAX_STAGE) + 1;
        }

        public static int GetDifficultyFromContentsId(int battleContentsId)
        {
            if (battleContentsId < 1) battleContentsId = 1;
            int difficulty = ((battleContentsId - 1) / MAX_STAGE) + 1;
            // 95 gives 94 / 40 + 1 = 3. Ids above 200 would give 6 or more, so the result is
            // capped at tier 5.
            return difficulty <= DIFFICULTY_COUNT ? difficulty : DIFFICULTY_COUNT;
        }

        public static double GetMonsterPenetration(int difficultyTier)
        {
            if (difficultyTier < 1) difficultyTier = 1;
            if (difficultyTier > DIFFICULTY_COUNT) difficultyTier = DIFFICULTY_COUNT;
            // Tier 1 adds nothing, and each further tier adds 0.06, up to 0.24 on tier 5.
            return MONSTER_PENETRATION_PER_DIFFICULTY * (difficultyTier - 1);
        }

        public static double GetMonsterElementDamage(int globalStage)
        {
            int act = GetActFromStage(globalStage) - 1;
            // Grows by 4 per act after the first: stages 1-10 give 0 and stages 31-40 give 12.
            return 4d * act;
        }

        public static int GetActFromStage(int globalStage)
        {
            if (globalStage < 1) globalStage = 1;
            if (globalStage > MAX_STAGE) globalStage = MAX_STAGE;
            // Stage 15 gives 14 / 10 + 1 = 2. Because of the clamp, the act is always 1..4.
            int act = ((globalStage - 1) / REGIONS_PER_MAP) + 1;
            return act;
        }

        public static int GetActNormalBoxId(int stage)
        {
            // Stage 15 (act 2) gives 11000 + 20 + 1 = 11021. The act boss id differs only by the
            // last term, so in this sequence the two ids for one act differ by 2.
            return 11000 + GetActFromStage(stage) * REGIONS_PER_MAP + 1;
        }

        public static int GetActBossBoxId(int stage)
        {
            return 11000 + GetActFromStage(stage) * REGIONS_PER_MAP + 3;
        }

        public static double GetBossCCResist(bool isActBoss, int difficultyTier)
        {
            if (difficultyTier < 1) difficultyTier = 1;
            if (difficultyTier > DIFFICULTY_COUNT) difficultyTier = DIFFICULTY_COUNT;
            double resist = (isActBoss ? CC_RESIST_ACT_BOSS_BASE : CC_RESIST_STAGE_BOSS_BASE)
                + CC_RESIST_PER_DIFFICULTY * (difficultyTier - 1);
            // Tier 5 gives 40 + 60 = 100 for an act boss and 20 + 60 = 80 for a stage boss. With
            // these constants the 100 cap is reached exactly and never exceeded, but it guards any
            // change to them.
            return resist > 100d ? 100d : resist;
        }

        public static int GetMonsterPartyId(int stage)
        {
            // Stage is clamped, so wave party ids are 101..140 and boss party ids (below) are
            // 1001..1040, whatever the tier.
            return 100 + Clamp(stage);
        }

        public static int GetBossPartyId(int stage)
        {
            return 1000 + Clamp(stage);
        }

        public static int GetBossCreatureId(int stage)
        {
            // The boss party's first listed monster is taken as the boss creature.
            MonsterPartyData party = SingletonObject<DataGame>.Instance.CommonData.GetMonsterParty(GetBossPartyId(stage));
            if (party != null && 0 < party.MonsterList.Count)
                return party.MonsterList[0];

            // Fallback for unreleased/incomplete data.
            return 2001;
        }

        /// <summary>
        /// Normal strips every enemy element; Hard keeps only the element designated for the
        /// stage (Lightning on 6-9, Chaos on 20 and 40, Fire on 30); higher difficulties keep
        /// the authored element.
        /// </summary>
        public static ElementType GetEffectiveEnemyElement(ElementType authoredElement, int stage, int difficulty)
        {
            // Example on tier 2: stage 7 with an authored FIRE element returns NONE, while
            // authored LIGHTNING stays LIGHTNING. A stage with no designated element returns NONE
            // for any authored element.
            int localStage = Clamp(stage);
            if (difficulty <= 1)
                return ElementType.NONE;
            if (difficulty == 2)
            {
                ElementType hardElement = ElementType.NONE;
                if (6 <= localStage && localStage <= 9)
                    hardElement = ElementType.LIGHTNING;
                else if (localStage == 20 || localStage == MAX_STAGE)
                    hardElement = ElementType.CHAOS;
                else if (localStage == 30)
                    hardElement = ElementType.FIRE;
                return authoredElement == hardElement ? authoredElement : ElementType.NONE;
            }
            return authoredElement;
        }

        public static int GetEffectiveEnemyStatusProb(ElementType authoredElement, ElementType effectiveElement, int authoredStatusProb)
        {
            // The status chance is zeroed only when an authored element was stripped by
            // difficulty. Enemies authored with no element keep their chance.
            return authoredElement != ElementType.NONE && effectiveElement == ElementType.NONE
                ? 0 : authoredStatusProb;
        }

        /// <summary>
        /// Element that dominates the boss party's damage skills, falling back to the
        /// regular wave party when the boss party shows none.
        /// </summary>
        public static ElementType GetPrimaryThreatElement(int stage, int difficulty)
        {
            DataGame data = SingletonObject<DataGame>.Instance;
            // Without loaded game data there is nothing to weigh, so NONE is returned. That makes
            // GetThreatCounterAlias fall back to the defense text.
            CommonData common = null != data ? data.CommonData : null;
            if (common == null) return ElementType.NONE;

            MonsterPartyData boss = common.GetMonsterParty(GetBossPartyId(stage));
            ElementType best = DominantPartyElement(common, boss, stage, difficulty);
            if (best != ElementType.NONE) return best;

            MonsterPartyData wave = common.GetMonsterParty(GetMonsterPartyId(stage));
            // The wave party is consulted only when the boss party's strongest weight lands on
            // NONE, including a boss party that is missing or empty.
            return DominantPartyElement(common, wave, stage, difficulty);
        }

        public static string GetThreatCounterAlias(int stage, int difficulty)
        {
            switch (GetPrimaryThreatElement(stage, difficulty))
            {
                case ElementType.FIRE: return "TEXT_ABILITY_FIRE_RESIST";
                case ElementType.COLD: return "TEXT_ABILITY_COLD_RESIST";
                case ElementType.LIGHTNING: return "TEXT_ABILITY_LIGHTNING_RESIST";
                case ElementType.CHAOS: return "TEXT_ABILITY_CHAOS_RESIST";
                // NONE and any element not listed here map to the general defense text.
                default: return "TEXT_ABILITY_DEFENSE";
            }
        }

        private static ElementType DominantPartyElement(CommonData common, MonsterPartyData party, int stage, int difficulty)
        {
            // One weight per ElementType value up to CHAOS, indexed by the enum's integer value.
            double[] weights = new double[(int)ElementType.CHAOS + 1];
            if (party != null && party.MonsterList != null)
            {
                for (int i = 0; i < party.MonsterList.Count; i++)
                    AddCreatureThreat(common, party.MonsterList[i], weights, stage, difficulty);
            }
            int best = 0;
            for (int i = 1; i < weights.Length; i++)
                if (weights[best] < weights[i]) best = i;
            return (ElementType)best;
        }

        private static void AddCreatureThreat(CommonData common, int creatureId, double[] weights, int stage, int difficulty)
        {
            CreatureData creature = common.GetCreature(creatureId);
            // A creature or skill table that cannot be found still adds one unit to NONE, so an
            // unknown monster pulls the result toward no element.
            if (creature == null) { weights[(int)ElementType.NONE] += 1d; return; }
            Dictionary<int, List<SkillData>> bySlot = common.GetSkillDatas(creature.Type);
            if (bySlot == null) { weights[(int)ElementType.NONE] += 1d; return; }

            bool foundSkill = false;
            foreach (KeyValuePair<int, List<SkillData>> pair in bySlot)
            {
                if (pair.Value == null) continue;
                SkillData skill = null;
                for (int i = 0; i < pair.Value.Count; i++)
                {
                    SkillData data = pair.Value[i];
                    // In each slot, only the first skill whose creature id range contains this
                    // creature is used.
                    if (data.CreatureStartId <= creatureId && creatureId <= data.CreatureEndId)
                    { skill = data; break; }
                }
                if (skill == null || skill.EffectList == null) continue;
                // Skills with neither a damage nor a chain-damage effect add no weight.
                if (!skill.EffectList.Contains(SkillEffectType.DAMAGE) && !skill.EffectList.Contains(SkillEffectType.CHAIN_DAMAGE))
                    continue;

                double power = skill.BaseValues != null && 0 < skill.BaseValues.Count ? skill.BaseValues[0] * 0.01 : 0d;
                if (pair.Key == 0) // passive probability may be absent/zero in the data; count it once
                {
                    foundSkill = true;
                    // A slot-0 damage skill with no positive base value is still counted with
                    // weight 1. Only slot 0 sets foundSkill.
                    if (power <= 0d) power = 1d;
                }
                else
                {
                    if (power <= 0d) continue;
                    power /= Math.Max(0.5d, skill.Cooltime);
                    // Example: base value 200 gives 2.0; cooltime 4 gives 0.5; spawn 1, exec 2 and
                    // target 3 give 3.0; prob 50 gives 1.5. A zero or negative Prob removes the
                    // skill's weight.
                    power *= Math.Max(1, skill.SpawnCount) * Math.Max(1, skill.ExecCount) * Math.Max(1, skill.TargetCount)
                        * Math.Max(0, skill.Prob) * 0.01;
                }
                int effectiveSlot = (int)GetEffectiveEnemyElement(skill.Element, stage, difficulty);
                // Casting the effective element back to an index could fall outside the array, so
                // out-of-range values are counted as NONE.
                if (effectiveSlot < 0 || effectiveSlot >= weights.Length) effectiveSlot = (int)ElementType.NONE;
                weights[effectiveSlot] += power;
            }
            // A creature with no slot-0 damage skill adds one unit to NONE, even if other slots
            // added elemental weight.
            if (!foundSkill) weights[(int)ElementType.NONE] += 1d;
        }

        public static string GetRegionNameAlias(int stage)
        {
            // GetMap clamps the stage, so the index is always 0..3.
            return MAP_NAME_ALIASES[GetMap(stage) - 1];
        }

        public static string GetStageName(int stage)
        {
            return SingletonObject<DataText>.Instance.GetText(STAGE_NAME_ALIASES[Clamp(stage) - 1]);
        }

        public static int GetWavesPerStage(int stage, int difficulty)
        {
            int localStage = Clamp(stage);
            if (difficulty < 1) difficulty = 1;
            if (difficulty > DIFFICULTY_COUNT) difficulty = DIFFICULTY_COUNT;
            int battleContentsId = (difficulty - 1) * MAX_STAGE + localStage;
            // Example: stage 15 on tier 3 gives id 95 and 10 + 94 / 4 = 33 waves; stage 1 on tier
            // 1 gives 10. The rune bonus is then subtracted.
            int waves = REGIONS_PER_MAP + (battleContentsId - 1) / MONSTER_WAVES;
            Player player = SingletonObject<Player>.Instance;
            if (null != player)
                waves -= (int)player.GetRuneBonus(RuneEffectType.FINISH_WAVE);
            // The rune bonus can push the count down, so it is floored at 2, which leaves at least
            // one monster wave before the boss.
            if (waves < 2) waves = 2;
            return waves;
        }

        public static int GetMonsterWaves(int stage, int difficulty)
        {
            // The boss wave is excluded, so the result is at least 1.
            return GetWavesPerStage(stage, difficulty) - 1;
        }

        public static bool IsBossWave(int waveNo)
        {
            // Any wave number of 5 or more counts as the boss wave.
            return waveNo >= WAVES_PER_STAGE;
        }

        public static int GetMap(int stage)
        {
            return ((Clamp(stage) - 1) / REGIONS_PER_MAP) + 1;
        }

        public static int GetRegion(int stage)
        {
            // Stage 15 gives map 2, region 5, so GetDisplay shows "2-5". Region 10 marks an act
            // boss stage.
            return ((Clamp(stage) - 1) % REGIONS_PER_MAP) + 1;
        }

        public static string GetDisplay(int stage)
        {
            int c = Clamp(stage);
            return GetMap(c) + "-" + GetRegion(c);
        }

        public static int Clamp(int stage)
        {
            if (stage < 1) return 1;
            if (stage > MAX_STAGE) return MAX_STAGE;
            return stage;
        }

        public static bool IsActBossStage(int globalStage)
        {
            // 마지막 지역(10의 배수)이 장(Act) 보스.
            return GetRegion(globalStage) == REGIONS_PER_MAP;
        }

        // Offline rewards use the highest non-act-boss stage at or below the current
        // frontier that has hunting records; without any, the frontier itself, stepping
        // back from an act boss stage.
        public static int GetOfflineRewardReferenceContentsId(int frontierStage, int maxUnlockedDifficulty, Func<int, long> getHuntingLog)
        {
            int unlockedDifficulty = maxUnlockedDifficulty;
            if (unlockedDifficulty < 1) unlockedDifficulty = 1;
            if (unlockedDifficulty > DIFFICULTY_COUNT) unlockedDifficulty = DIFFICULTY_COUNT;
            int activeDifficulty = ClampReleasedDifficulty(unlockedDifficulty);
            // When the released cap is below the unlocked tier, that lower tier counts as fully
            // cleared, so its frontier is stage 40.
            int activeFrontier = activeDifficulty < unlockedDifficulty ? MAX_STAGE : Clamp(frontierStage);
            int activeContentsId = GetBattleContentsId(activeFrontier, activeDifficulty);
            if (getHuntingLog != null)
                for (int contentsId = activeContentsId; contentsId >= 1; contentsId--)
                    if (!IsActBossStage(GetStageFromContentsId(contentsId)) && getHuntingLog(contentsId) > 0L)
                        return contentsId;
            if (IsActBossStage(activeFrontier)) --activeFrontier;
            // Example: released max 3, unlocked tier 4, no hunting logs: the frontier is stage 40
            // on tier 3, which is an act boss stage, so it steps back to 39 and returns id 119.
            return GetBattleContentsId(activeFrontier, activeDifficulty);
        }

        public static string GetActBossEntryItemAlias(int difficultyTier)
        {
            // Returns null for any tier outside 1..5 instead of throwing.
            if (difficultyTier < 1 || difficultyTier > ACT_BOSS_ENTRY_ALIAS.Length)
                return null;
            return ACT_BOSS_ENTRY_ALIAS[difficultyTier - 1];
        }
    }
}
