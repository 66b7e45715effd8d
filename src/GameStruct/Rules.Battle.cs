using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace GameStruct
{
    /// <summary>
    /// How far campaign monsters pierce a hero's element resistance and damage reduction. Only
    /// difficulty 5 (Inferno) has it: the rule value (a fraction per act) times the stage's act.
    /// </summary>
    public static class EnemyPenetrationRules
    {
        public const int PenetrationDifficulty = 5;

        /// <summary>Penetration fraction (0..1) for a stage 1..40 at a difficulty, from the per-act rule <paramref name="ruleKey"/>.</summary>
        public static double ForStage(int stage, int difficulty, Dictionary<string, double> ruleValues, string ruleKey)
        {
            if (difficulty != PenetrationDifficulty || ruleValues == null || ruleKey == null)
                return 0.0;
            double perAct;
            if (!ruleValues.TryGetValue(ruleKey, out perAct) || double.IsNaN(perAct) || double.IsInfinity(perAct))
                return 0.0;
            int act = (Math.Max(1, Math.Min(40, stage)) - 1) / 10 + 1;
            return Math.Max(0.0, Math.Min(1.0, perAct * act));
        }

        /// <summary>
        /// A mitigation percent turned into the fraction that applies: the penetration (0..1)
        /// removes its share, then the result is held in 0..cap.
        /// </summary>
        public static double CappedFraction(double percent, double penetration, double cap)
        {
            if (double.IsNaN(percent) || percent <= 0)
                return 0.0;
            double pierce = double.IsNaN(penetration) ? 0.0 : Math.Max(0.0, Math.Min(1.0, penetration));
            double fraction = percent * 0.01 * (1.0 - pierce);
            return Math.Max(0.0, Math.Min(cap, fraction));
        }
    }

    /// <summary>
    /// The static strength of a party sent with a battle start and clear: a digest of every hero's
    /// parameters and relic bonuses (in party order) and the party power, the sum of unit powers.
    /// </summary>
    public static class BattleObservationCalculator
    {
        public const int ParamSchemaVersion = 1;
        public const int PowerVersion = 2;
        /// <summary>Crit chance scale: CriticalProb 10000 is a certain crit.</summary>
        const double CritScale = 10000.0;

        public static BattleStaticObservation Compute(List<BattleObservationHero> heroes)
        {
            var canonical = new StringBuilder();
            double power = 0.0;
            int size = 0;
            if (heroes != null)
            {
                foreach (BattleObservationHero hero in heroes)
                {
                    if (hero == null)
                        continue;
                    size++;
                    power += ComputeUnitPower(hero.Param);
                    canonical.Append((int)hero.Type);
                    foreach (double value in Values(hero.Param))
                        canonical.Append(',').Append(value.ToString("R", CultureInfo.InvariantCulture));
                    AppendTable(canonical, 'o', hero.Relics.OutgoingPercent);
                    AppendTable(canonical, 'i', hero.Relics.IncomingPercent);
                    canonical.Append(';');
                }
            }
            byte[] hash;
            using (SHA256 sha = SHA256.Create())
                hash = sha.ComputeHash(Encoding.UTF8.GetBytes(canonical.ToString()));
            return new BattleStaticObservation
            {
                ParamSchemaVersion = ParamSchemaVersion,
                ParamDigest = Convert.ToHexString(hash).ToLowerInvariant(),
                PowerVersion = PowerVersion,
                PartyPower = power,
                PartySize = size
            };
        }

        /// <summary>
        /// One unit's power: offence (damage x attack speed x expected crit x damage bonuses) plus a
        /// tenth of its effective hit points (defence and damage reduction). Never negative.
        /// </summary>
        public static double ComputeUnitPower(BattleParameter p)
        {
            double critChance = Clamp(p.CriticalProb / CritScale, 0.0, 1.0);
            double critMult = Math.Max(1.0, Finite(p.CriticalDamage));
            double speed = p.AttackSpeed > 0 ? Finite(p.AttackSpeed) : 1.0;
            double bonus = 1.0 + Math.Max(0.0, Finite(p.SkillDamage) + Finite(p.AdditionalDamage) + Finite(p.ElementDamage)) * 0.01;
            double offence = Math.Max(0.0, Finite(p.Damage)) * speed * (1.0 + critChance * (critMult - 1.0)) * bonus;
            double reduction = Clamp(Finite(p.DamageReduction) * 0.01, 0.0, 0.6);
            double survival = Math.Max(0.0, Finite(p.Hp)) * (1.0 + Math.Max(0.0, Finite(p.Defense)) * 0.01) / (1.0 - reduction);
            double power = offence + survival * 0.1;
            return double.IsNaN(power) || double.IsInfinity(power) ? 0.0 : power;
        }

        static IEnumerable<double> Values(BattleParameter p)
        {
            return new[]
            {
                p.Hp, p.Damage, p.Penetration, p.CriticalProb, p.CriticalDamage, p.Defense, p.ElemResist, p.SkillDamage,
                p.AttackSpeed, p.AdditionalDamage, p.ElementDamage, p.FireDamage, p.ColdDamage, p.LightningDamage,
                p.ChaosDamage, p.Armor, p.DamageReduction, p.Dodge, p.Block, p.LifeSteal, p.HpRegen, p.CriticalResist,
                p.Cdr, p.CastSpeed, p.SkillArea, p.SkillRange, p.Duration, p.SkillHeal, p.MoveSpeed, p.FireResist,
                p.ColdResist, p.LightningResist, p.ChaosResist
            };
        }

        static void AppendTable(StringBuilder builder, char tag, double[] table)
        {
            builder.Append('|').Append(tag);
            if (table == null)
                return;
            foreach (double value in table)
                builder.Append(',').Append(value.ToString("R", CultureInfo.InvariantCulture));
        }

        static double Finite(double value)
        {
            return double.IsNaN(value) || double.IsInfinity(value) ? 0.0 : value;
        }

        static double Clamp(double value, double min, double max)
        {
            return double.IsNaN(value) ? min : Math.Max(min, Math.Min(max, value));
        }
    }
}
