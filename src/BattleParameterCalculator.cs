/*
 * Builds a hero's final BattleParameter from the data of the first hero of its creature type, then
 * adds level stats and contributions from equipped gear, unlocked passives, owned gear and hero
 * collections, and player runes. Most contributions pass through the local Route helper. Route
 * either writes straight into the parameter or adds to percentage accumulators, which are applied
 * once after every source is summed. Rune buffs and relic totals are then layered on top, four
 * stats are capped, and the result is handed to ModSettings.OnCalculateBattleParam. The two static
 * tables supply the per-level gain and the level cap used in the passive step.
 */
using System;
using System.Collections.Generic;
using GameStruct;

namespace TordeTec
{
    public class BattleParameterCalculator
    {
        // Stat gained per passive level.
        public static double PassiveValuePerLevel(GameStruct.AbilityType ability)
        {
            // Several abilities share a gain. Any ability without a case, such as the fire, cold,
            // lightning and chaos types, falls through to 2.0. For example, three Defence passive
            // levels are worth 3 × 15.0 = 45 percentage points.
            switch (ability)
            {
                case GameStruct.AbilityType.Attack: case GameStruct.AbilityType.Hp: return 2.0;
                case GameStruct.AbilityType.SkillDamage: case GameStruct.AbilityType.AdditionalDamage: return 2.0;
                case GameStruct.AbilityType.CriticalProbability: case GameStruct.AbilityType.CDR: return 1.0;
                case GameStruct.AbilityType.AttackSpeed: return 2.0;
                case GameStruct.AbilityType.SkillHeal: return 2.0;
                case GameStruct.AbilityType.CriticalDamage: case GameStruct.AbilityType.ElementDamage: return 3.0;
                case GameStruct.AbilityType.Penetration: return 1.2;
                case GameStruct.AbilityType.DamageReduction: case GameStruct.AbilityType.Dodge: return 1.5;
                case GameStruct.AbilityType.LifeSteal: return 1.0;
                case GameStruct.AbilityType.Defence: return 15.0;
                case GameStruct.AbilityType.HpRegen: return 0.3;
                case GameStruct.AbilityType.Block: return 2.5;
                case GameStruct.AbilityType.SkillRange: case GameStruct.AbilityType.SkillArea: case GameStruct.AbilityType.Duration: return 4.0;
                case GameStruct.AbilityType.CriticalResistance: case GameStruct.AbilityType.MoveSpeed: return 3.0;
                case GameStruct.AbilityType.CastSpeed: return 5.0;
                case GameStruct.AbilityType.ElemResist: return 4.0;
            }
            return 2.0;
        }

        // Max realized passive level per stat (PassiveInvestmentCap).
        public static int PassiveMaxLevel(GameStruct.AbilityType ability)
        {
            // This base cap is then passed through SkillDomainRules.PassiveInvestmentMaxLevel
            // together with the hero level, so the realized cap can differ from the value returned
            // here.
            switch (ability)
            {
                case GameStruct.AbilityType.Attack: case GameStruct.AbilityType.Hp: return 15;
                case GameStruct.AbilityType.CriticalProbability: case GameStruct.AbilityType.SkillDamage: case GameStruct.AbilityType.AdditionalDamage: return 12;
                case GameStruct.AbilityType.CDR: return 8;
                case GameStruct.AbilityType.CriticalDamage: case GameStruct.AbilityType.Defence: case GameStruct.AbilityType.Penetration: case GameStruct.AbilityType.ElementDamage: case GameStruct.AbilityType.SkillHeal: return 10;
                case GameStruct.AbilityType.LifeSteal: return 9;
                case GameStruct.AbilityType.AttackSpeed: case GameStruct.AbilityType.DamageReduction: case GameStruct.AbilityType.Dodge: case GameStruct.AbilityType.HpRegen: return 6;
                case GameStruct.AbilityType.SkillRange: case GameStruct.AbilityType.Duration: return 7;
                case GameStruct.AbilityType.Block: case GameStruct.AbilityType.SkillArea: return 4;
                case GameStruct.AbilityType.CriticalResistance: case GameStruct.AbilityType.MoveSpeed: case GameStruct.AbilityType.CastSpeed: case GameStruct.AbilityType.ElemResist: return 3;
            }
            // Default cap for any ability not listed in the switch.
            return 6;
        }

        /// <summary>
        /// relicLevels, when given, replaces storage.RelicLevels for the relic step only. Every
        /// other source is read from storage, the CommonData singleton and the Player singleton.
        /// </summary>
        public GameStruct.BattleParameter Calculate(
            HeroStatusProperty heroProp,
            PropertyStorage storage,
            BattleFormula battleFormula,
            byte[] relicLevels = null)
        {
            CommonData cmd = SingletonObject<DataGame>.Instance.CommonData;
            CreatureData creature = cmd.GetCreature(heroProp.DataId);
            // First hero id in the type's block of a hundred: type 1 gives 1, type 3 gives (3 − 1)
            // × 100 + 1 = 201.
            int heroIdOfType = (((int)creature.Type - 1) * 100) + 1;
            HeroStatusProperty statusOfType = storage.GetHeroStatus(creature.Type, heroIdOfType);
            CreatureData heroOfType = cmd.GetCreature(heroIdOfType);
            // Level and transcendence come from that first hero's status when storage has it, so
            // heroes of the same type share them. heroProp is used only when no such status
            // exists.
            HeroStatusProperty status = ((statusOfType != null) ? statusOfType : heroProp);
            CreatureData creatureOfType = ((heroOfType != null) ? heroOfType : creature);
            // The starting parameter is the first type hero's base BattleParameter, falling back
            // to the requested creature's when that hero is missing from data.
            GameStruct.BattleParameter battleParam = ((heroOfType != null) ? heroOfType.BattleParameter : creature.BattleParameter);

            // Level stats are added before any percentage bonus, so the later damagePer and hpPer
            // multipliers scale them too.
            battleParam.Damage += cmd.GetLevelStatValue(creature.Type, creatureOfType.Grade, (int)status.TranscendenceLevel, GameStruct.StatType.Atk, status.Level);
            battleParam.Hp += cmd.GetLevelStatValue(creature.Type, creatureOfType.Grade, (int)status.TranscendenceLevel, GameStruct.StatType.Hp, status.Level);

            // CriticalProb base default
            if (0.0 >= battleParam.CriticalProb) battleParam.CriticalProb = BaseCritProb(creature.Type);
            // CriticalDamage base default (1.5 fallback floor)
            if (battleParam.CriticalDamage < BaseCritDamage(creature.Type)) battleParam.CriticalDamage = BaseCritDamage(creature.Type);

            // Accumulators
            double damagePer = 0.0;
            // The "Per" accumulators hold percentage points summed over all sources. They are
            // applied once after collection, so bonuses from different sources add together
            // instead of compounding. flatDamage and flatHp are added before those multipliers so
            // percentages scale them as well.
            double hpPer = 0.0;
            double criticalDamagePer = 0.0;
            double criticalResistPer = 0.0;
            double defensePer = 0.0;
            double attackSpeedPer = 0.0;
            double moveSpeedPer = 0.0;
            double skillDamagePer = 0.0;
            double penetrationPer = 0.0;
            double flatDamage = 0.0;
            double flatHp = 0.0;

            // Values of zero or less are dropped, so no source can lower a stat through this path.
            // atkHpFlat matters only for Attack and Hp: gear passes true and adds flat points,
            // while passives and collections pass false and add percentage points. Abilities
            // without a case are ignored.
            void Route(GameStruct.AbilityType ability, double v, bool atkHpFlat)
            {
                if (0d >= v) return;
                switch (ability)
                {
                    case AbilityType.Attack:            if (atkHpFlat) flatDamage += v; else damagePer += v; break;
                    case AbilityType.Hp:                if (atkHpFlat) flatHp += v; else hpPer += v; break;
                    case AbilityType.Defence:           defensePer += v; break;
                    case AbilityType.CriticalDamage:    criticalDamagePer += v; break;
                    // Critical probability goes straight into the parameter scaled by 100, so a
                    // value of 5 adds 500.
                    case AbilityType.CriticalProbability: battleParam.CriticalProb += v * 100.0; break;
                    case AbilityType.CriticalResistance: criticalResistPer += v; break;
                    case AbilityType.AttackSpeed:       attackSpeedPer += v; break;
                    case AbilityType.MoveSpeed:         moveSpeedPer += v; break;
                    case AbilityType.SkillDamage:       skillDamagePer += v; break;
                    case AbilityType.Penetration:       penetrationPer += v; break;
                    case AbilityType.AdditionalDamage:  battleParam.AdditionalDamage += v; break;
                    case AbilityType.ElementDamage:     battleParam.ElementDamage += v; break;
                    case AbilityType.DamageReduction:   battleParam.DamageReduction += v; break;
                    case AbilityType.LifeSteal:         battleParam.LifeSteal += v; break;
                    case AbilityType.Dodge:             battleParam.Dodge += v; break;
                    case AbilityType.Block:             battleParam.Block += v; break;
                    case AbilityType.CDR:               battleParam.Cdr += v; break;
                    case AbilityType.CastSpeed:         battleParam.CastSpeed += v; break;
                    case AbilityType.SkillRange:        battleParam.SkillRange += v; break;
                    case AbilityType.SkillArea:         battleParam.SkillArea += v; break;
                    case AbilityType.Duration:          battleParam.Duration += v; break;
                    case AbilityType.SkillHeal:         battleParam.SkillHeal += v; break;
                    case AbilityType.HpRegen:           battleParam.HpRegen += v; break;
                    case AbilityType.ElemResist:        battleParam.ElemResist += v; break;
                    case AbilityType.FireDamage:        battleParam.FireDamage += v; break;
                    case AbilityType.ColdDamage:        battleParam.ColdDamage += v; break;
                    case AbilityType.LightningDamage:   battleParam.LightningDamage += v; break;
                    case AbilityType.ChaosDamage:       battleParam.ChaosDamage += v; break;
                    case AbilityType.FireResist:        battleParam.FireResist += v; break;
                    case AbilityType.ColdResist:        battleParam.ColdResist += v; break;
                    case AbilityType.LightningResist:   battleParam.LightningResist += v; break;
                    case AbilityType.ChaosResist:       battleParam.ChaosResist += v; break;
                }
            }

            // --- Gear equip contribution ---
            List<GearInstanceProperty> gears = storage.GetEquippedGears(creature.Type);
            // A weapon with a positive AttackSpeed replaces the base attack speed rather than
            // adding to it. If several equipped gears qualify, the last one in the list wins.
            // Percentage attack-speed bonuses are applied on top of it later.
            for (int i = 0; i < gears.Count; i++)
            {
                GameStruct.GearItemData gearData = cmd.GetGearData(gears[i].GearId);
                if (gearData != null && gearData.SlotType == "WEAPON" && 0.0 < gearData.AttackSpeed)
                    battleParam.AttackSpeed = gearData.AttackSpeed;
                // Each gear's effective stats are routed as flat values, so gear Attack and Hp
                // become flatDamage and flatHp.
                foreach (KeyValuePair<GameStruct.AbilityType, double> stat in cmd.GetGearEffectiveStats(gears[i]))
                    Route(stat.Key, stat.Value, true);
            }

            // --- Passive skill stats ---
            GameStruct.AbilityType[] passives;
            // Types without an entry in PassiveStats get no passive contribution. Array position i
            // maps to passive slot i + 1, which is looked up under the type's first hero id.
            if (HeroSkillFrame.PassiveStats.TryGetValue(creature.Type, out passives))
            {
                int heroIdOfAnyType = (((int)creature.Type - 1) * 100) + 1;
                for (int i = 0; i < passives.Length; i++)
                {
                    // Slots not yet unlocked at the shared status level add nothing, even if a
                    // stored passive level exists.
                    if (!SkillDomainRules.IsPassiveSkillUnlocked(status.Level, i + 1)) continue;
                    HeroPassiveProperty passive = storage.GetHeroPassive(heroIdOfAnyType, i + 1);
                    int passiveLevel = (passive != null) ? passive.Level : 0;
                    int passiveCap = SkillDomainRules.PassiveInvestmentMaxLevel(PassiveMaxLevel(passives[i]), status.Level);
                    // The stored level is clamped to the range from 0 up to the realized cap. If
                    // an Attack passive is stored at 20 and the cap comes back as 15, 15 × 2.0 =
                    // 30 points go into damagePer.
                    int remaining = Math.Max(0, Math.Min(passiveLevel, passiveCap));
                    if (0 < remaining)
                        Route(passives[i], (double)remaining * PassiveValuePerLevel(passives[i]), false);
                }
            }

            // --- Gear collection effects ---
            List<GameStruct.GearCollectionData> gearCollections = cmd.GetGearCollections();
            // Gear collection ids encode their hero as Id − 10000. For type 2 the base is 100, so
            // ids 10101 through 10200 apply. Only the first value of AbilityValueList is used, and
            // only when storage holds that collection.
            int collectionHeroIdBase = ((int)creature.Type - 1) * 100;
            for (int i = 0; ((gearCollections != null) && (i < gearCollections.Count)); i++)
            {
                GameStruct.GearCollectionData gearCollection = gearCollections[i];
                if (gearCollection != null && gearCollection.Id >= 10000)
                {
                    int rawCollectionHeroId = gearCollection.Id - 10000;
                    if (rawCollectionHeroId > collectionHeroIdBase
                        && collectionHeroIdBase + 100 >= rawCollectionHeroId
                        && 0 < gearCollection.AbilityValueList.Count
                        && storage.GetGearCollection(gearCollection.Id) != null)
                    {
                        Route(gearCollection.AbilityType, gearCollection.AbilityValueList[0], false);
                    }
                }
            }

            // --- Hero collection effects ---
            List<GameStruct.HeroCollectionData> heroCollections = cmd.GetHeroCollections();
            // Hero collections are not filtered by type, so every owned collection applies to
            // every hero. Heroes missing from data, or not in storage, are not counted as owned.
            if (heroCollections != null)
            {
                for (int i = 0; i < heroCollections.Count; i++)
                {
                    GameStruct.HeroCollectionData heroCollection = heroCollections[i];
                    if (heroCollection == null || heroCollection.HeroIdList == null || 0 >= heroCollection.AbilityValueList.Count)
                        continue;
                    int owned = 0;
                    for (int j = 0; j < heroCollection.HeroIdList.Count; j++)
                    {
                        CreatureData collectionHero = cmd.GetCreature(heroCollection.HeroIdList[j]);
                        if (collectionHero != null && storage.GetHeroStatus(collectionHero.Type, collectionHero.Id) != null)
                            owned++;
                    }
                    if (0 >= owned) continue;
                    // The tier used is the owned count, capped at the number of values. With 3
                    // values, owning 2 picks index 1 and owning 5 picks index 2.
                    int abilityIndex = (owned <= heroCollection.AbilityValueList.Count) ? owned : heroCollection.AbilityValueList.Count;
                    Route(heroCollection.AbilityType, heroCollection.AbilityValueList[abilityIndex - 1], false);
                }
            }

            // --- Player Rune System contributions ---
            if (null != SingletonObject<Player>.Instance)
            {
                // These rune bonuses feed the accumulators, so they sum with gear, passive and
                // collection percentages before any multiplier is applied.
                Player player = SingletonObject<Player>.Instance;
                // Flat attack/hp rune effects
                flatDamage += player.GetRuneBonus(GameStruct.RuneEffectType.AttackUp);
                damagePer += player.GetRuneBonus(GameStruct.RuneEffectType.AttackPercentUp);
                defensePer += player.GetRuneBonus(GameStruct.RuneEffectType.DamageReduction);
                attackSpeedPer += player.GetRuneBonus(GameStruct.RuneEffectType.AttackSpeedUp);
                moveSpeedPer += player.GetRuneBonus(GameStruct.RuneEffectType.MoveSpeedUp);
                // GuiltyBuff (4): defencePer * (1.0 + guilty*0.01)
                double guiltyBuff = player.GetRuneBonus(GameStruct.RuneEffectType.GuiltyBuff);
                // This multiplies the defence sum collected so far rather than adding to it:
                // defensePer 20 with guiltyBuff 10 becomes 22.
                if (guiltyBuff > 0.0)
                    defensePer *= 1.0 + guiltyBuff * 0.01;
                // Element/Fire/Cold/Lightning/Chaos Resist runes
                battleParam.ElemResist += player.GetRuneBonus(GameStruct.RuneEffectType.ElementalResist);
                battleParam.FireResist += player.GetRuneBonus(GameStruct.RuneEffectType.FireResist);
                battleParam.ColdResist += player.GetRuneBonus(GameStruct.RuneEffectType.ColdResist);
                battleParam.LightningResist += player.GetRuneBonus(GameStruct.RuneEffectType.LightningResist);
                battleParam.ChaosResist += player.GetRuneBonus(GameStruct.RuneEffectType.ChaosResist);
                // BlockChance (42): defencePer * (1.0 + blockChance*0.01)
                double blockChance = player.GetRuneBonus(GameStruct.RuneEffectType.BlockChance);
                // Applied after GuiltyBuff, so the two compound: 20 becomes 22 and then, with
                // blockChance 10, 24.2.
                if (blockChance > 0.0)
                    defensePer *= 1.0 + blockChance * 0.01;
                // DodgeChance (43): attackSpeedPer + dodge, moveSpeedPer + dodge
                double dodgeChance = player.GetRuneBonus(GameStruct.RuneEffectType.DodgeChance);
                // The dodge rune value is added to both the attack-speed and move-speed
                // accumulators and does not change Dodge itself.
                if (dodgeChance > 0.0)
                {
                    attackSpeedPer += dodgeChance;
                    moveSpeedPer += dodgeChance;
                }
            }

            // Apply flat damage
            battleParam.Damage += flatDamage;
            // Flat points land before the multipliers: damage 100 plus flat 20 with damagePer 50
            // gives 120 × 1.5 = 180.
            battleParam.Hp += flatHp;

            // Apply multiplicative percentages
            if (0.0 < damagePer) battleParam.Damage *= 1.0 + (damagePer * 0.01);
            // Hp and AttackSpeed scale multiplicatively, like Damage. CriticalDamage, SkillDamage,
            // MoveSpeed and Penetration instead gain points divided by 100, so criticalDamagePer
            // 30 adds 0.3. CriticalResist gains points multiplied by 100.
            if (0.0 < hpPer) battleParam.Hp *= 1.0 + (hpPer * 0.01);
            if (0.0 < criticalDamagePer) battleParam.CriticalDamage += criticalDamagePer * 0.01;
            if (0.0 < criticalResistPer) battleParam.CriticalResist += criticalResistPer * 100.0;
            if (0.0 < attackSpeedPer) battleParam.AttackSpeed *= 1.0 + (attackSpeedPer * 0.01);
            if (0.0 < skillDamagePer) battleParam.SkillDamage += skillDamagePer * 0.01;
            if (0.0 < moveSpeedPer)
                battleParam.MoveSpeed += moveSpeedPer * 0.01;
            if (0.0 < penetrationPer) battleParam.Penetration += penetrationPer * 0.01;
            // Armor is overwritten with the defence total, so any Armor in the base parameter is
            // replaced, and it becomes 0 when no defence source contributed.
            battleParam.Armor = defensePer;

            // --- Player Rune System contributions --- (later overrides)
            if (null != SingletonObject<Player>.Instance)
            {
                // This rune pass runs after the percentage step, so its buffs compound on the
                // finished values: damage 180 with DamageBuff 10 becomes 198.
                Player player = SingletonObject<Player>.Instance;
                // DamageBuff (40): damage *= (1.0 + val*0.01)
                double dmgBonus = player.GetRuneBonus(GameStruct.RuneEffectType.DamageBuff);
                // HpBuff (41): hp *= (1.0 + val*0.01)
                double hpBonus = player.GetRuneBonus(GameStruct.RuneEffectType.HpBuff);
                if (dmgBonus > 0.0) battleParam.Damage *= 1.0 + dmgBonus * 0.01;
                if (hpBonus > 0.0) battleParam.Hp *= 1.0 + hpBonus * 0.01;
                // CriticalBuff (48): criticalProb += val*100.0
                double critBonus = player.GetRuneBonus(GameStruct.RuneEffectType.CriticalBuff);
                if (critBonus > 0.0) battleParam.CriticalProb += critBonus * 100.0;
                // SpecialAttackEnhance (49): penetration += val*0.01
                double specatkBonus = player.GetRuneBonus(GameStruct.RuneEffectType.SpecialAttackEnhance);
                if (specatkBonus > 0.0) battleParam.Penetration += specatkBonus * 0.01;
            }

            byte[] relic = relicLevels ?? storage.RelicLevels;
            // Relic totals apply only when the summed relic levels are positive. They come after
            // every rune effect and before the caps.
            if (GameStruct.RelicRules.Total(relic) > 0)
                new GameStruct.RelicRules(cmd.GetRuleServer).ApplyTotals(ref battleParam, relic);

            // --- Final clamps ---
            if (9.0 < battleParam.MoveSpeed) battleParam.MoveSpeed = 9.0;
            // The caps run after relics, so no earlier source can push these four stats past them.
            // Only upper bounds are enforced here; no lower bound is applied.
            if (MAX_ATTACK_SPEED < battleParam.AttackSpeed) battleParam.AttackSpeed = MAX_ATTACK_SPEED;
            if (8.0 < battleParam.HpRegen) battleParam.HpRegen = 8.0;
            if (MAX_LIFE_STEAL < battleParam.LifeSteal) battleParam.LifeSteal = MAX_LIFE_STEAL;

            // The caller receives whatever the ModSettings hook returns for the capped parameter
            // and the original heroProp.
            return BrateBex.ModSettings.OnCalculateBattleParam(battleParam, heroProp);
        }

        /// <summary>
        /// Public read-only view of the attack-speed cap used in the final clamps.
        /// </summary>
        public static double MaxAttackSpeed => BattleParameterCalculator.MAX_ATTACK_SPEED;
        private const double MAX_MOVE_SPEED = 9.0;
        private const double MAX_ATTACK_SPEED = 2.25;
        private const double MAX_HP_REGEN = 8.0;
        private const double MAX_LIFE_STEAL = 30.0;
        /// <summary>
        /// Both class tables are indexed by creature type minus one, so type 1 reads the first
        /// entry.
        /// </summary>
        private static readonly double[] BASE_CRITICAL_PROB_BY_CLASS = new double[]
        { 250.0, 250.0, 500.0, 400.0, 500.0 };
        private static readonly double[] BASE_CRITICAL_DAMAGE_BY_CLASS = new double[]
        { 1.4, 1.8, 1.65, 1.5, 1.65 };

        /// <summary>
        /// Supplies a default critical chance only when the base parameter has none. Type 3 reads
        /// index 2, giving 500.0, and types outside the table also get 500.0.
        /// </summary>
        private static double BaseCritProb(GameStruct.CreatureType t)
        {
            int i = (int)t - 1;
            if (0 > i || i >= BattleParameterCalculator.BASE_CRITICAL_PROB_BY_CLASS.Length)
                return 500.0;
            return BattleParameterCalculator.BASE_CRITICAL_PROB_BY_CLASS[i];
        }

        /// <summary>
        /// Acts as a floor for critical damage, so a base value below the class entry is raised to
        /// it. Type 2 gives 1.8, and types outside the table get 1.5.
        /// </summary>
        private static double BaseCritDamage(GameStruct.CreatureType t)
        {
            int i = (int)t - 1;
            if (0 > i || i >= BattleParameterCalculator.BASE_CRITICAL_DAMAGE_BY_CLASS.Length)
                return 1.5;
            return BattleParameterCalculator.BASE_CRITICAL_DAMAGE_BY_CLASS[i];
        }
    }
}
