using System;
using System.Collections.Generic;
using TordeTec;
using UnityEngine;

namespace GameStruct
{
    /// <summary>
    /// A unit's flat stat block. It is a value type: callers copy it (play stats start as a copy
    /// of the base stats, the mod edits copies), reset it with default and pass it by ref.
    /// Percent-style stats are stored as the numbers the calculator adds up (e.g. Dodge 30 = 30%).
    /// </summary>
    [Serializable]
    public struct BattleParameter
    {
        public double Hp;
        public double Damage;
        public double Penetration;
        public double CriticalProb;
        public double CriticalDamage;
        public double Defense;
        public double ElemResist;
        public double SkillDamage;
        public double AttackSpeed;
        public double AdditionalDamage;
        public double ElementDamage;
        public double FireDamage;
        public double ColdDamage;
        public double LightningDamage;
        public double ChaosDamage;
        public double Armor;
        public double DamageReduction;
        public double Dodge;
        public double Block;
        public double LifeSteal;
        public double HpRegen;
        public double CriticalResist;
        public double Cdr;
        public double CastSpeed;
        public double SkillArea;
        public double SkillRange;
        public double Duration;
        public double SkillHeal;
        public double MoveSpeed;
        public double FireResist;
        public double ColdResist;
        public double LightningResist;
        public double ChaosResist;
    }

    /// <summary>
    /// Relic bonuses that depend on whom a unit fights (BattleUnit.RelicEncounter picks the
    /// target). Percents are indexed by (int)RelicTarget; a missing entry is 0. The default value
    /// is neutral: Outgoing and Incoming return 1.0 for every target, so callers can multiply
    /// unconditionally. RelicRules.Resolve fills the percents from the relic levels.
    /// </summary>
    [Serializable]
    public struct RelicContextBonus
    {
        /// <summary>Extra damage dealt to a target, in percent (10 = +10%).</summary>
        public double[] OutgoingPercent;
        /// <summary>Damage taken from a target reduced by this percent (10 = -10%).</summary>
        public double[] IncomingPercent;

        public RelicContextBonus(double[] outgoingPercent, double[] incomingPercent)
        {
            OutgoingPercent = outgoingPercent;
            IncomingPercent = incomingPercent;
        }

        /// <summary>Multiplier for damage this unit deals to the target.</summary>
        public double Outgoing(RelicTarget target)
        {
            return Math.Max(0.0, 1.0 + Percent(OutgoingPercent, target) * 0.01);
        }

        /// <summary>Multiplier for damage this unit takes from the target.</summary>
        public double Incoming(RelicTarget target)
        {
            return Math.Max(0.0, 1.0 - Percent(IncomingPercent, target) * 0.01);
        }

        static double Percent(double[] table, RelicTarget target)
        {
            int index = (int)target;
            if (table == null || index < 0 || index >= table.Length)
                return 0.0;
            double value = table[index];
            return double.IsNaN(value) || double.IsInfinity(value) ? 0.0 : value;
        }
    }

    /// <summary>
    /// The static strength of a party, computed by BattleObservationCalculator. It is sent with a
    /// battle start and clear, and a start's observation must match the one taken when combat
    /// begins (LeagueStageSession.Confirm).
    /// </summary>
    [Serializable]
    public class BattleStaticObservation
    {
        public int ParamSchemaVersion;
        /// <summary>Digest of the party's canonical parameters; equal digests mean equal stats.</summary>
        public string ParamDigest;
        public int PowerVersion;
        public double PartyPower;
        public int PartySize;
    }

    /// <summary>One hero's input to BattleObservationCalculator.Compute.</summary>
    public class BattleObservationHero
    {
        public CreatureType Type;
        public BattleParameter Param;
        public RelicContextBonus Relics;
    }

    /// <summary>
    /// One unit of a league party, frozen when the match was admitted: its identity, stats,
    /// relic bonus, revive share and action skills are fixed for the whole playback.
    /// </summary>
    public sealed class FrozenLeagueUnit
    {
        readonly short[] _skills;
        readonly Dictionary<int, int> _skillLevels;

        public FrozenLeagueUnit(CreatureType type, int creatureId, int heroLevel, BattleParameter param,
            RelicContextBonus relics, double revivePercent, short[] skills, IDictionary<int, int> skillLevels)
        {
            Type = type;
            CreatureId = creatureId;
            HeroLevel = heroLevel;
            Param = param;
            Relics = relics;
            RevivePercent = revivePercent;
            _skills = skills != null ? (short[])skills.Clone() : new short[0];
            _skillLevels = skillLevels != null ? new Dictionary<int, int>(skillLevels) : new Dictionary<int, int>();
        }

        public CreatureType Type { get; }
        public int CreatureId { get; }
        public int HeroLevel { get; }
        public BattleParameter Param { get; }
        public RelicContextBonus Relics { get; }
        /// <summary>Percent of max HP restored by the once-per-life second wind (0 = none).</summary>
        public double RevivePercent { get; }
        /// <summary>Number of action skill slots, including empty ones.</summary>
        public int SlotCount => _skills.Length;

        /// <summary>Skill id in a deck slot; 0 or below is an empty slot.</summary>
        public short SkillAt(int slot)
        {
            return slot >= 0 && slot < _skills.Length ? _skills[slot] : (short)0;
        }

        /// <summary>Frozen level of a skill (by id); 0 when the unit has no such skill.</summary>
        public int SkillLevel(int skillId)
        {
            return _skillLevels.TryGetValue(skillId, out int level) ? level : 0;
        }

        /// <summary>
        /// The unit a summoned base hero (CreatureType.HERO, id 1) plays as: the summoner's frozen
        /// stats, relics and skills under the summon's identity. A summon gets no second wind.
        /// </summary>
        public FrozenLeagueUnit ForBaseHeroSummon()
        {
            return new FrozenLeagueUnit(CreatureType.HERO, 1, HeroLevel, Param, Relics, 0.0, _skills, _skillLevels);
        }
    }

    /// <summary>
    /// The five hero classes of a party: their canonical order, their bit in an inactive mask
    /// (bit i = i-th class in canonical order) and order normalization.
    /// </summary>
    public static class HeroFormation
    {
        public const int CLASS_COUNT = 5;

        public static bool IsHeroClass(CreatureType type)
        {
            return type >= CreatureType.HERO_SWORDMAN && type <= CreatureType.HERO_THIEF;
        }

        public static byte Bit(CreatureType type)
        {
            if (!IsHeroClass(type))
                return 0;
            return (byte)(1 << ((int)type - (int)CreatureType.HERO_SWORDMAN));
        }

        public static bool IsInactive(int inactiveMask, CreatureType type)
        {
            byte bit = Bit(type);
            return bit != 0 && (inactiveMask & bit) != 0;
        }

        public static IEnumerable<CreatureType> CanonicalOrder()
        {
            for (int i = 0; i < CLASS_COUNT; i++)
                yield return (CreatureType)((int)CreatureType.HERO_SWORDMAN + i);
        }

        /// <summary>
        /// Every hero class exactly once: the classes of the requested order first (non-hero
        /// types and repeats dropped), then the missing ones in canonical order. Null gives the
        /// canonical order.
        /// </summary>
        public static List<CreatureType> NormalizeOrder(IEnumerable<CreatureType> requestedOrder)
        {
            var result = new List<CreatureType>(CLASS_COUNT);
            if (requestedOrder != null)
            {
                foreach (CreatureType type in requestedOrder)
                {
                    if (IsHeroClass(type) && !result.Contains(type))
                        result.Add(type);
                }
            }
            foreach (CreatureType type in CanonicalOrder())
            {
                if (!result.Contains(type))
                    result.Add(type);
            }
            return result;
        }
    }

    /// <summary>
    /// Plays a code-driven effect made of child Animators and renderers (an effect prefab without
    /// a ParticleSystem or an Animator of its own).
    /// </summary>
    public class AnimationController : MonoBehaviour
    {
        /// <summary>Length in seconds of the longest clip its Animators are playing.</summary>
        public float GetMaxLength()
        {
            float max = 0f;
            foreach (Animator animator in GetComponentsInChildren<Animator>(true))
            {
                if (animator == null)
                    continue;
                float length = animator.GetCurrentAnimatorStateInfo(0).length;
                if (max < length)
                    max = length;
            }
            return max;
        }

        /// <summary>Shows or hides every renderer of the effect.</summary>
        public void SetVisible(bool visible)
        {
            foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true))
            {
                if (renderer != null)
                    renderer.enabled = visible;
            }
        }

        /// <summary>Restarts every Animator of the effect from its first frame.</summary>
        public void Play()
        {
            foreach (Animator animator in GetComponentsInChildren<Animator>(true))
            {
                if (animator == null)
                    continue;
                animator.Rebind();
                animator.Update(0f);
            }
        }
    }

    /// <summary>Legacy character states still compared against BattleUnit.State.</summary>
    public static class CharacterBase
    {
        public static class State
        {
            /// <summary>
            /// An invisible unit. No BattleUnit state is invisible, so this is a value outside
            /// CreatureState's named states and comparisons with a unit's state are false.
            /// </summary>
            public const CreatureState INVISIBLE = (CreatureState)127;
        }
    }
}
