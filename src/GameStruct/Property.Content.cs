/*
 * Serializable per-account records for content progress, each tied to a UserNo and identified by a
 * DataId, a type or a page. Each of them is the element type of a connect notify list. Most track
 * one progress number, such as a clear stage, a kill count or a level. DevilChallengeProperty
 * instead keeps both the current and the best damage as doubles.
 */
using System;
using System.Collections.Generic;

namespace GameStruct
{
    [Serializable]
    public class DungeonProperty
    {
        public long UserNo;
        public int DataId;
        public int ClearStage;
    }

    [Serializable]
    public class DimensionTowerProperty
    {
        public long UserNo;
        public int DataId;
        public int MaxKill;
    }

    [Serializable]
    public class DimensionPlunderProperty
    {
        public long UserNo;
        public int DataId;
        public int Level;
    }

    [Serializable]
    public class DevilChallengeProperty
    {
        public long UserNo;
        public int DataId;
        /// <summary>
        /// CurrentDamage and MaxDamage are both doubles, so the best can be held apart from the
        /// latest attempt.
        /// </summary>
        public double CurrentDamage;
        public double MaxDamage;
    }

    [Serializable]
    public class RingProperty
    {
        public long UserNo;
        public int DataId;
        public int Level;
        public int EquipState;
    }

    [Serializable]
    public class RingCollectionProperty
    {
        public long UserNo;
        public int DataId;
        public int Level;
    }

    [Serializable]
    public class BaguaProperty
    {
        public long UserNo;
        /// <summary>
        /// Bagua rows add a PageIndex, so they are identified by page as well as by DataId.
        /// </summary>
        public byte PageIndex;
        public int DataId;
        public int Level;
    }

    [Serializable]
    public class SpecialRingProperty
    {
        public long UserNo;
        public int DataId;
        public int Level;
    }

    [Serializable]
    public class DimensionSwordProperty
    {
        public long UserNo;
        /// <summary>
        /// A byte Type sits beside DataId, so sword rows are grouped by type.
        /// </summary>
        public byte Type;
        public int DataId;
        public int Level;
    }

    [Serializable]
    public class AccessoryProperty
    {
        public long UserNo;
        /// <summary>
        /// AccessoryProperty has no DataId; a row is identified by its Type and AbilityType bytes,
        /// with a Level.
        /// </summary>
        public byte Type;
        public byte AbilityType;
        public int Level;
    }
}
