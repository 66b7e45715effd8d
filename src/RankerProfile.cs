/*
 * Data shapes for another player's captured profile, with up to five heroes and their gear and up
 * to 32 pets. IsValid checks the structure before display. ToDisplayGear turns one gear record
 * into a GearInstanceProperty using the game's gear data table. The file also holds
 * probability-statistics shapes whose timestamps stay as strings.
 */
using System;
using System.Collections.Generic;
using GameStruct;

namespace TordeTec
{
    [Serializable]
    public sealed class RankerProfileDto
    {
        public string UserName;
        public int TitleId;
        public DateTime CapturedUtc;
        public RankerHeroDto[] Heroes;
        public RankerPetDto[] Pets;

        public bool IsValid()
        {
            // Null hero or pet arrays are rejected here, so the loops below and ToDisplayGear can
            // iterate them.
            if (UserName == null || CapturedUtc.Kind != DateTimeKind.Utc || Heroes == null
                || Heroes.Length > 5 || Pets == null || Pets.Length > 32) return false;
            var heroClasses = new HashSet<int>();
            foreach (RankerHeroDto h in Heroes)
            {
                // Class ids run 1 to 5, and the HashSet rejects a repeated class, so five heroes
                // means one per class. Hero level starts at 1, and a hero carries at most 12 gear
                // records.
                if (h == null || h.ClassId < 1 || h.ClassId > 5 || !heroClasses.Add(h.ClassId)
                    || h.CreatureId <= 0 || h.Level < 1 || h.Gear == null || h.Gear.Length > 12)
                    return false;
                // Every gear list must be non-null, because ToDisplayGear copies each one into a
                // new List, which throws on null.
                foreach (RankerGearDto g in h.Gear)
                    if (g == null || g.GearId <= 0 || g.GradeTier < 1 || g.GradeTier > 8
                        || g.Options == null || g.Sockets == null || g.Awakens == null
                        || g.Enchants == null)
                        return false;
            }
            // Pet level may be 0, unlike hero level.
            foreach (RankerPetDto p in Pets)
                if (p == null || p.DataId <= 0 || p.Level < 0) return false;
            return true;
        }
    }

    [Serializable]
    public sealed class RankerHeroDto
    {
        public int ClassId;
        public int CreatureId;
        public int Level;
        public RankerGearDto[] Gear;
    }

    [Serializable]
    public sealed class RankerPetDto
    {
        public int DataId;
        public int Level;
    }

    [Serializable]
    public sealed class RankerGearDto
    {
        public int GearId;
        public int Level;
        public int GradeTier;
        public int EnhancementStep;
        public double BaseStatValue;
        public GearOptionProperty[] Options;
        public GearOptionProperty[] Enchants;
        public GearSocketProperty[] Sockets;
        public GearAwakenProperty[] Awakens;

        /// <summary>
        /// Returns null when the data table has no gear for GearId. Slot, creature type and base
        /// stat come from the table, while level, grade and options come from the record.
        /// InstanceId is -1, Bound is true, and every list is copied so the result does not share
        /// this record's arrays.
        /// </summary>
        public GearInstanceProperty ToDisplayGear(GameStruct.CreatureType owner)
        {
            GameStruct.GearItemData data = SingletonObject<DataGame>.Instance.CommonData.GetGearData(GearId);
            if (data == null) return null;
            return new GearInstanceProperty
            {
                InstanceId = -1, GearId = GearId, Level = Level, GradeTier = GradeTier,
                EnhancementStep = EnhancementStep, BaseStatValue = BaseStatValue, Bound = true,
                SlotType = data.SlotType, CreatureType = data.CreatureType, BaseStat = data.BaseStat,
                EquippedCreatureType = owner, Options = new List<GearOptionProperty>(Options),
                Enchants = new List<GearOptionProperty>(Enchants), Sockets = new List<GearSocketProperty>(Sockets),
                Awakens = new List<GearAwakenProperty>(Awakens)
            };
        }
    }

    [Serializable]
    public sealed class ProbabilityStatsDto
    {
        public string startedUtc;
        public string asOfUtc;
        public ProbabilityStatsWindowDto[] windows;
    }

    [Serializable]
    public sealed class ProbabilityStatsWindowDto
    {
        /// <summary>
        /// Timestamps here stay as strings and are not parsed by this code.
        /// </summary>
        public int hours;
        public string fromUtc;
        public bool fullWindow;
        public ProbabilityStatsRowDto[] rows;
    }
}
