/*
 * Declares plain data holders. BattleFormula keeps per-source bonus values as doubles, and the
 * smaller classes carry logging records, play totals, skill state and a map's monster list.
 * BattleFormula's only logic is three reset methods that zero disjoint groups of its fields:
 * general battle stats, content-specific artifact and ring bonuses, and gold, exp and drop
 * bonuses. This lets one kind of bonus be cleared without touching the others. Nothing in this
 * file computes the values.
 */
using GameStruct;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TordeTec
{
    /// <summary>
    /// Each field defaults to 0. A new field must also be added to the reset method for its group,
    /// or it will keep its old value across resets.
    /// </summary>
    public class BattleFormula
    {
        /// <summary>
        /// Cleared by ResetBattleParameter.
        /// </summary>
        public double AbilityDamage;
        public double AbilityHp;
        public double AbilityCriticalProb;

        /// <summary>
        /// StatStr and StatHp are cleared by ResetBattleParameter.
        /// </summary>
        public double StatStr;
        public double StatHp;
        /// <summary>
        /// None of the three reset methods clears these numbered stat fields, so they keep their
        /// values across every reset.
        /// </summary>
        public double StatStr2;
        public double StatHp2;
        public double StatCri2;
        public double StatLuck2;
        public double StatStr3;
        public double StatHp3;
        public double StatCri3;
        public double StatLuck3;

        /// <summary>
        /// All eleven training fields are cleared by ResetBattleParameter, including the three with
        /// the 4 suffix.
        /// </summary>
        public double TrainingSumDamage;
        public double TrainingSumHp;        
        public double TrainingMulDamage;
        public double TrainingMulHp;
        public double TrainingMulCriticalDamage;
        public double TrainingAmplifierDamage;
        public double TrainingAmplifierHp;
        public double TrainingAmplifierCriticalDamage;
        public double TrainingAmplifierDamage4;
        public double TrainingAmplifierHp4;
        public double TrainingAmplifierCriticalDamage4;

        /// <summary>
        /// All eight title fields are cleared by ResetBattleParameter.
        /// </summary>
        public double TitleSumDamage;
        public double TitleSumHp;
        public double TitleMulDamage;
        public double TitleMulHp;
        public double TitleMulCriticalDamage;
        public double TitleAmplifierDamage;
        public double TitleAmplifierHp;
        public double TitleAmplifierCriticalDamage;
        
        /// <summary>
        /// Promotion, equipment and treasure plate collection values are cleared by
        /// ResetBattleParameter.
        /// </summary>
        public double PromotionDamage;
        public double PromotionHp;

        public double EquipmentDamage;
        public double EquipmentHp;
        public double EquipmentCriticalDamage;
        
        public double TreasurePlateCollectionDamage;
        public double TreasurePlateCollectionHp;
        public double TreasurePlateCollectionCriticalDamage;

        /// <summary>
        /// These eight and the four AdvancedMedal fields are cleared by ResetBattleParameter; the
        /// MedalDungeon fields further down belong to ResetAbilityOption instead.
        /// </summary>
        public double MedalDamage;
        public double MedalHp;
        public double MedalCriticalDamage;
        public double MedalCriticalResist;
        public double MedalDefense;
        public double MedalAttackSpeed;
        public double MedalMoveSpeed;
        public double MedalSkillDamage;
        public double AdvancedMedalDamage;
        public double AdvancedMedalHp;
        public double AdvancedMedalCriticalDamage;
        public double AdvancedMedalDefense;

        /// <summary>
        /// ArtifactGold and ArtifactExp are cleared by none of the three reset methods.
        /// </summary>
        public double ArtifactGold;
        public double ArtifactExp;
        /// <summary>
        /// Every other artifact field is cleared by ResetPlayBattleContents. It covers field boss,
        /// field monster, league, pvp, raid boss, dungeon boss, tower and defensive content.
        /// </summary>
        public double ArtifactFieldBossDamage;
        public double ArtifactFieldBossCriticalDamage;
        public double ArtifactFieldBossDefense;
        public double ArtifactFieldMonsterDamage;
        public double ArtifactFieldMonsterCriticalDamage;
        public double ArtifactLeagueDamage;
        public double ArtifactLeagueCriticalDamage;
        public double ArtifactLeagueDefense;
        public double ArtifactPvpDamage;
        public double ArtifactPvpCriticalDamage;
        public double ArtifactPvpDefense;
        public double ArtifactRaidBossDamage;
        public double ArtifactRaidBossCriticalDamage;
        public double ArtifactRaidBossDefense;
        public double ArtifactDungeonBossDamage;
        public double ArtifactDungeonBossCriticalDamage;
        public double ArtifactDungeonBossDefense;
        public double ArtifactTowerDamage;
        public double ArtifactTowerCriticalDamage;
        public double ArtifactTowerDefense;
        public double ArtifactDefensiveDamage;
        public double ArtifactDefensiveCriticalDamage;
        public double ArtifactDefensiveDefense;

        /// <summary>
        /// Cleared together with the content-specific artifact fields in ResetPlayBattleContents.
        /// </summary>
        public double RingFieldBossDamage;
        public double RingFieldBossDefense;

        /// <summary>
        /// All nine elixir fields, advanced ones included, are cleared by ResetBattleParameter.
        /// </summary>
        public double ElixirHp;
        public double ElixirDamage;
        public double ElixirCriticalDamage;
        public double ElixirCriticalResist;
        public double ElixirDefense;
        public double AdvancedElixirHp;
        public double AdvancedElixirDamage;
        public double AdvancedElixirCriticalDamage;
        public double AdvancedElixirDefense;
        
        /// <summary>
        /// The tattoo fields are split between resets. Damage, critical damage, skill damage and
        /// hp, plus the advanced damage, critical damage, defense and hp, go to
        /// ResetBattleParameter; the four gold and exp fields go to ResetAbilityOption.
        /// </summary>
        public double TattooDamage;
        public double TattooCriticalDamage;
        public double TattooSkillDamage;
        public double TattooHp;
        public double TattooGold;
        public double TattooExp;
        public double AdvancedTattooDamage;
        public double AdvancedTattooCriticalDamage;
        public double AdvancedTattooDefense;
        public double AdvancedTattooHp;
        public double AdvancedTattooGold;
        public double AdvancedTattooExp;

        /// <summary>
        /// The sum, mul, amplifier and amplifier2 fields are cleared by ResetBattleParameter.
        /// </summary>
        public double CostumeSumDamage;
        public double CostumeSumHp;
        public double CostumeMulDamage;
        public double CostumeMulHp;
        public double CostumeMulCriticalDamage;
        public double CostumeAmplifierDamage;
        public double CostumeAmplifierHp;
        public double CostumeAmplifierCriticalDamage;
        public double CostumeAmplifier2Damage; 
        public double CostumeAmplifier2Hp;
        public double CostumeAmplifier2CriticalDamage;
        /// <summary>
        /// CostumeGold through CostumeAmpExp are cleared by ResetAbilityOption.
        /// </summary>
        public double CostumeGold;
        public double CostumeExp;
        public double CostumeItem;
        public double CostumeEquipment;
        public double CostumeDungeonCowKing;
        public double CostumeDungeonDragonKing;
        public double CostumeDungeonHellKing;
        public double CostumeDungeonJadeEmperor;        
        public double CostumeAmpGold;
        public double CostumeAmpExp;
        /// <summary>
        /// Cleared by ResetAbilityOption, unlike the other medal fields.
        /// </summary>
        public double MedalDungeonCowKing;
        public double MedalDungeonDragonKing;
        public double MedalDungeonHellKing;
        public double MedalDungeonJadeEmperor;

        /// <summary>
        /// Cleared by ResetBattleParameter, together with VehicleMoveSpeed.
        /// </summary>
        public double PetAmplifierDamage;
        public double PetAmplifierHp;
        public double PetAmplifierCriticalDamage;
        public double PetDefense;
        public double VehicleMoveSpeed;

        /// <summary>
        /// These four assist fields are cleared by ResetBattleParameter; the assist gold and exp
        /// fields and everything down to PetEquipment are cleared by ResetAbilityOption.
        /// </summary>
        public double AssistOptionDamage;
        public double AssistOptionCriticalDamage;
        public double AssistOptionSkillDamage;
        public double AssistOptionHp;
        public double AssistOptionGold;
        public double AssistOptionExp;
        public double AdBuffItemGold;
        public double AdBuffItemExp;
        public double MonthlyPassGold;
        public double MonthlyPassExp;
        public double PremiumPassGold;
        public double PremiumPassExp;
        public double VehicleGold;
        public double PetAmpExp;
        public double PetItem;
        public double PetEquipment;

        /// <summary>
        /// BaguaGold and BaguaExp are cleared by ResetAbilityOption, and the other six by
        /// ResetBattleParameter.
        /// </summary>
        public double BaguaDamage;
        public double BaguaCriticalDamage;
        public double BaguaSkillDamage;
        public double BaguaHp;
        public double BaguaDefense;
        public double BaguaMoveSpeed;
        public double BaguaGold;
        public double BaguaExp;
        /// <summary>
        /// DevilAbilityGold and DevilAbilityExp are cleared by ResetAbilityOption, and the other
        /// three by ResetBattleParameter.
        /// </summary>
        public double DevilAbilityDamage;
        public double DevilAbilityCriticalDamage;
        public double DevilAbilityHp;
        public double DevilAbilityGold;
        public double DevilAbilityExp;

        /// <summary>
        /// Cleared by ResetBattleParameter even though some names point at equipment slots and
        /// skills rather than stats.
        /// </summary>
        public double SpecialRingUpperCriticalDamage;
        public double SpecialRingEquipmentWeapon;
        public double SpecialRingEquipmentHelmet;
        public double SpecialRingEquipmentArmor;
        public double SpecialRingSkill;

        /// <summary>
        /// Three tiers of three values each, all cleared by ResetBattleParameter.
        /// </summary>
        public double DimensionSwordDamage1;
        public double DimensionSwordHp1;
        public double DimensionSwordCriticalDamage1;
        public double DimensionSwordDamage2;
        public double DimensionSwordHp2;
        public double DimensionSwordCriticalDamage2;
        public double DimensionSwordDamage3;
        public double DimensionSwordHp3;
        public double DimensionSwordCriticalDamage3;

        /// <summary>
        /// Zeroes the general battle stats: damage, hp, critical, defense, speed and skill values
        /// from every source except artifacts and rings. The numbered stat fields, ArtifactGold,
        /// ArtifactExp and every gold, exp or drop bonus are left as they are.
        /// </summary>
        public void ResetBattleParameter()
        {
            AbilityDamage = 0;
            AbilityHp = 0;
            AbilityCriticalProb = 0;

            // Only these two of the ten stat fields are cleared here.
            StatStr = 0;
            StatHp = 0;

            TrainingSumDamage = 0;
            TrainingSumHp = 0;
            TrainingMulDamage = 0;
            TrainingMulHp = 0;
            TrainingMulCriticalDamage = 0;
            TrainingAmplifierDamage = 0;
            TrainingAmplifierHp = 0;
            TrainingAmplifierCriticalDamage = 0;
            TrainingAmplifierDamage4 = 0;
            TrainingAmplifierHp4 = 0;
            TrainingAmplifierCriticalDamage4 = 0;

            TitleSumDamage = 0;
            TitleSumHp = 0;
            TitleMulDamage = 0;
            TitleMulHp = 0;
            TitleMulCriticalDamage = 0;
            TitleAmplifierDamage = 0;
            TitleAmplifierHp = 0;
            TitleAmplifierCriticalDamage = 0;

            PromotionDamage = 0;
            PromotionHp = 0;

            EquipmentDamage = 0;
            EquipmentHp = 0;
            EquipmentCriticalDamage = 0;

            TreasurePlateCollectionDamage = 0;
            TreasurePlateCollectionHp = 0;
            TreasurePlateCollectionCriticalDamage = 0;

            MedalDamage = 0;
            MedalHp = 0;
            MedalCriticalDamage = 0;
            MedalCriticalResist = 0;
            MedalDefense = 0;
            MedalMoveSpeed = 0;
            MedalAttackSpeed = 0;
            MedalSkillDamage = 0;
            AdvancedMedalHp = 0;
            AdvancedMedalDamage = 0;
            AdvancedMedalCriticalDamage = 0;
            AdvancedMedalDefense = 0;

            ElixirHp = 0;
            ElixirDamage = 0;
            ElixirCriticalDamage = 0;
            ElixirCriticalResist = 0;
            ElixirDefense = 0;
            AdvancedElixirHp = 0;
            AdvancedElixirDamage = 0;
            AdvancedElixirCriticalDamage = 0;
            AdvancedElixirDefense = 0;

            TattooDamage = 0;
            TattooCriticalDamage = 0;
            TattooSkillDamage = 0;
            TattooHp = 0;
            AdvancedTattooDamage = 0;
            AdvancedTattooCriticalDamage = 0;
            AdvancedTattooDefense = 0;
            AdvancedTattooHp = 0;

            AssistOptionDamage = 0;
            AssistOptionCriticalDamage = 0;
            AssistOptionSkillDamage = 0;
            AssistOptionHp = 0;

            CostumeSumDamage = 0;
            CostumeSumHp = 0;
            CostumeMulDamage = 0;
            CostumeMulHp = 0;
            CostumeMulCriticalDamage = 0;
            CostumeAmplifierDamage = 0;
            CostumeAmplifierHp = 0;
            CostumeAmplifierCriticalDamage = 0;
            CostumeAmplifier2Damage = 0;
            CostumeAmplifier2Hp = 0;
            CostumeAmplifier2CriticalDamage = 0;

            PetAmplifierDamage = 0;
            PetAmplifierHp = 0;
            PetAmplifierCriticalDamage = 0;
            PetDefense = 0;
            VehicleMoveSpeed = 0;

            BaguaDamage = 0;
            BaguaCriticalDamage = 0;
            BaguaSkillDamage = 0;
            BaguaHp = 0;
            BaguaDefense = 0;
            BaguaMoveSpeed = 0;

            DevilAbilityDamage = 0;
            DevilAbilityCriticalDamage = 0;
            DevilAbilityHp = 0;

            SpecialRingUpperCriticalDamage = 0;
            SpecialRingEquipmentWeapon = 0;
            SpecialRingEquipmentHelmet = 0;
            SpecialRingEquipmentArmor = 0;
            SpecialRingSkill = 0;

            DimensionSwordDamage1 = 0;
            DimensionSwordHp1 = 0;
            DimensionSwordCriticalDamage1 = 0;
            DimensionSwordDamage2 = 0;
            DimensionSwordHp2 = 0;
            DimensionSwordCriticalDamage2 = 0;
            DimensionSwordDamage3 = 0;
            DimensionSwordHp3 = 0;
            DimensionSwordCriticalDamage3 = 0;
        }

        /// <summary>
        /// Zeroes only the artifact and ring bonuses tied to a specific kind of content, 25 fields
        /// in all. ArtifactGold and ArtifactExp are not among them.
        /// </summary>
        public void ResetPlayBattleContents()
        {
            ArtifactFieldBossDamage = 0;
            ArtifactFieldBossCriticalDamage = 0;
            ArtifactFieldBossDefense = 0;
            ArtifactFieldMonsterDamage = 0;
            ArtifactFieldMonsterCriticalDamage = 0;
            ArtifactLeagueDamage = 0;
            ArtifactLeagueCriticalDamage = 0;
            ArtifactLeagueDefense = 0;
            ArtifactPvpDamage = 0;
            ArtifactPvpCriticalDamage = 0;
            ArtifactPvpDefense = 0;
            ArtifactRaidBossDamage = 0;
            ArtifactRaidBossCriticalDamage = 0;
            ArtifactRaidBossDefense = 0;
            ArtifactDungeonBossDamage = 0;
            ArtifactDungeonBossCriticalDamage = 0;
            ArtifactDungeonBossDefense = 0;
            ArtifactTowerDamage = 0;
            ArtifactTowerCriticalDamage = 0;
            ArtifactTowerDefense = 0;
            ArtifactDefensiveDamage = 0;
            ArtifactDefensiveCriticalDamage = 0;
            ArtifactDefensiveDefense = 0;

            RingFieldBossDamage = 0;
            RingFieldBossDefense = 0;
        }

        /// <summary>
        /// Zeroes the gold, exp, item, equipment and dungeon bonuses from every source, 34 fields
        /// in all. Battle stats are left to ResetBattleParameter.
        /// </summary>
        public void ResetAbilityOption()
        {
            AdBuffItemGold = 0;
            AdBuffItemExp = 0;
            MonthlyPassGold = 0;
            MonthlyPassExp = 0;
            PremiumPassGold = 0;
            PremiumPassExp = 0;
            TattooGold = 0;
            TattooExp = 0;
            AdvancedTattooGold = 0;
            AdvancedTattooExp = 0;
            AssistOptionGold = 0;
            AssistOptionExp = 0;
            BaguaGold = 0;
            BaguaExp = 0;
            CostumeGold = 0;
            CostumeExp = 0;
            CostumeItem = 0;
            CostumeEquipment = 0;
            CostumeDungeonCowKing = 0;
            CostumeDungeonDragonKing = 0;
            CostumeDungeonHellKing = 0;
            CostumeDungeonJadeEmperor = 0;
            CostumeAmpGold = 0;
            CostumeAmpExp = 0;
            MedalDungeonCowKing = 0;
            MedalDungeonDragonKing = 0;
            MedalDungeonHellKing = 0;
            MedalDungeonJadeEmperor = 0;
            VehicleGold = 0;
            PetAmpExp = 0;
            PetItem = 0;
            PetEquipment = 0;
            DevilAbilityGold = 0;
            DevilAbilityExp = 0;
        }
    }

    /// <summary>
    /// Plain record; each field is assigned by its users, and Updated defaults to
    /// DateTime.MinValue.
    /// </summary>
    public class ClientLoggingInfo
    {
        public int ShopId;
        public long Cost; 
        public long Before;
        public long Current;
        public long Count;
        public DateTime Updated;
    }

    /// <summary>
    /// Running totals start at zero; the gold and exp totals are doubles, while the kill count is
    /// an int.
    /// </summary>
    public class PlayInfoData
    {
        public float TotalTime = 0;
        public int TotalMonsterKillCount = 0;
        public double TotalGold = 0;
        public double TotalExp = 0;
    }

    /// <summary>
    /// Plain per-skill state; skillData starts null and the other fields start at their defaults.
    /// </summary>
    public class SkillInfo
    {
        public SkillData skillData;
        public float passedTime;
        public short level;
        public bool activated;
        public long skillInstanceId;
    }

    /// <summary>
    /// MonsterIdList starts null, and nothing in this class creates it.
    /// </summary>
    public class MonsterRaceInfo
    {
        public int MapId;
        public List<int> MonsterIdList;
        public int SelectedIndex;
    }
}
