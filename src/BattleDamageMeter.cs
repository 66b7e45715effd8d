/*
 * Adds up battle damage per player class and skill group, and healing per class, in two static
 * dictionaries until Reset clears both. Damage keys pack class and skill group as class times 1000
 * plus group, which KeyClass and KeyGroup split back.
 */
using System.Collections.Generic;
using GameStruct;

namespace TordeTec
{
    public static class BattleDamageMeter
    {
        private static readonly Dictionary<int, double> _damage = new Dictionary<int, double>();
        private static readonly Dictionary<int, double> _healByClass = new Dictionary<int, double>();

        public static IReadOnlyDictionary<int, double> Damage => _damage;
        public static IReadOnlyDictionary<int, double> HealByClass => _healByClass;

        /// <summary>
        /// Key 3012 splits into class 3 and group 12; this holds while group IDs stay below 1000.
        /// </summary>
        public static CreatureType KeyClass(int key) => (CreatureType)(key / 1000);
        public static int KeyGroup(int key) => key % 1000;

        public static void AddDamage(CreatureType type, int skillGroupId, double damage)
        {
            // Non-positive amounts and creature types outside the player range are ignored.
            if (damage <= 0)
            {
                return;
            }

            // 只统计玩家职业（Player_1..Player_Max）。
            if (type < CreatureType.Player_1 || type > CreatureType.Player_Max)
            {
                return;
            }

            int key = (int)type * 1000 + skillGroupId; // 0 = 普攻
            _damage.TryGetValue(key, out double v);
            _damage[key] = v + damage;
        }

        public static void AddHeal(CreatureType type, double heal)
        {
            if (heal <= 0)
            {
                return;
            }

            if (type < CreatureType.Player_1 || type > CreatureType.Player_Max)
            {
                return;
            }

            int key = (int)type;
            _healByClass.TryGetValue(key, out double v);
            _healByClass[key] = v + heal;
        }

        public static void Reset()
        {
            _damage.Clear();
            _healByClass.Clear();
        }
    }
}
