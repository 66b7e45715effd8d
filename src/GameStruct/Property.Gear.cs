using System;
using System.Collections.Generic;

namespace GameStruct
{
    /// <summary>
    /// One gear piece the account owns. EquippedCreatureType is None while it lies in the bag at
    /// InventorySlot; Options are its rolled potentials, Enchants/Sockets/Awakens the cube layers.
    /// </summary>
    [Serializable]
    public class GearInstanceProperty
    {
        public long InstanceId;
        public long UserNo;
        public int GearId;
        public string SlotType;
        /// <summary>The class the gear is made for (the template's CreatureType text).</summary>
        public string CreatureType;
        public int Level;
        public int GradeTier;
        public int EnhancementStep;
        public string BaseStat;
        public double BaseStatValue;
        public List<GearOptionProperty> Options = new List<GearOptionProperty>();
        public List<GearOptionProperty> Enchants = new List<GearOptionProperty>();
        public List<GearSocketProperty> Sockets = new List<GearSocketProperty>();
        public List<GearAwakenProperty> Awakens = new List<GearAwakenProperty>();
        public GameStruct.CreatureType EquippedCreatureType;
        public int InventorySlot = -1;
        public bool Locked;
        public bool Bound;
    }

    [Serializable]
    public class GearOptionProperty
    {
        public int Tier;
        public string Stat;
        public double Value;
    }

    [Serializable]
    public class GearSocketProperty
    {
        public int GemId;
        public int Tier;
        public string Stat;
        public double Value;
    }

    [Serializable]
    public class GearAwakenProperty
    {
        public int MaterialId;
        public int Tier;
        public string Stat1;
        public double Value1;
        public string Stat2;
        public double Value2;
    }

    [Serializable]
    public class GearCollectionProperty
    {
        public long UserNo;
        public int DataId;
        public int Level;
    }
}
