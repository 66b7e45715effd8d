// ModSettings.ForgeAndTowerFarm spells CreatureType.NONE as CreatureKind.None.
global using CreatureKind = GameStruct.CreatureType;
using System;
using System.Collections.Generic;

namespace BrateBex
{
    /// <summary>What the star chart auto-buy ranks by; Combat..Loot match StarCategory's order.</summary>
    public enum StarChartFocus { Balanced = 0, Combat, Gold, Exp, Loot, CheapestFirst, CompleteCharts }

    /// <summary>Per-material override over the combine/sell grade matrices.</summary>
    public enum MaterialRule { None = 0, Keep, NeverSell, NeverCombine, AlwaysSell }

    public enum LotteryPickMode { Random = 0, Fixed = 1 }

    public enum CostumeFarmingOrder { RarityAscending = 0, Sequential = 1 }

    /// <summary>One opened batch of chests (newest first in ModSettings.BoxHistory).</summary>
    public class BoxOpenRecord
    {
        public DateTime Timestamp;
        public int BoxKind;            // 0 chest, 1 stage boss, 2 act boss
        public string BoxName;
        public int OpenedCount;
        public double GoldGained;
        public List<BoxDropItem> Drops = new List<BoxDropItem>();
    }

    public class BoxDropItem
    {
        public string Name;
        public bool IsGear;
        public string SlotType;
        public string ColorHex;
        public string GradeName;
        public int Level;
        public long Count;
    }
}
