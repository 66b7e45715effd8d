/*
 * Lookup and update methods for per-id content records kept in PropertyStorage dictionaries:
 * dungeons, dimension tower, dimension plunder, devil challenge, and the ring, ring collection,
 * bagua, special ring, dimension sword and accessory sections. Each Get here returns null both
 * when its dictionary is null and when the id is absent. Each Add ignores null and otherwise
 * stores the record by key, replacing any record already there. Each Update first looks the record
 * up and does nothing if it is missing, so an Update before the matching Add is dropped without
 * notice. After every change the section's PropertySyncType is passed to SetDataChanged.
 */
using System;
using System.Collections.Generic;

namespace GameStruct
{
    public partial class PropertyStorage
    {
        // ---- dungeons ----

        public DungeonProperty GetDungeon(int dataId)
        {
            DungeonProperty d;
            // TryGetValue leaves d null on a miss. Because the null check on DungeonList comes
            // first, a section that was never filled reads as no record instead of throwing.
            return DungeonList != null && DungeonList.TryGetValue(dataId, out d) ? d : null;
        }

        public void AddDungeon(DungeonProperty dungeon)
        {
            if (dungeon == null) return;
            // This uses indexer assignment, not Add, so a second dungeon with the same DataId
            // replaces the first rather than throwing.
            DungeonList[dungeon.DataId] = dungeon;
            SetDataChanged(PropertySyncType.Dungeon);
        }

        public void UpdateDungeon(int dataId, short clearStage)
        {
            DungeonProperty d = GetDungeon(dataId);
            if (d == null) return;
            // The stored object is changed in place, so a caller still holding the DungeonProperty
            // returned by GetDungeon sees the new ClearStage.
            d.ClearStage = clearStage;
            SetDataChanged(PropertySyncType.Dungeon);
        }

        // ---- dimension tower ----

        public DimensionTowerProperty GetDimensionTower(int dataId)
        {
            DimensionTowerProperty t;
            return DimensionTowerList != null && DimensionTowerList.TryGetValue(dataId, out t) ? t : null;
        }

        public void AddDimensionTower(DimensionTowerProperty tower)
        {
            if (tower == null) return;
            DimensionTowerList[tower.DataId] = tower;
            SetDataChanged(PropertySyncType.DimensionTower);
        }

        public void UpdateDimensionTower(int dataId, short maxKill)
        {
            DimensionTowerProperty t = GetDimensionTower(dataId);
            if (t == null) return;
            // MaxKill is overwritten with the given value, not compared with the old one, so
            // passing a lower count lowers the stored record.
            t.MaxKill = maxKill;
            SetDataChanged(PropertySyncType.DimensionTower);
        }

        // ---- dimension plunder ----

        public DimensionPlunderProperty GetDimensionPlunder(int dataId)
        {
            DimensionPlunderProperty p;
            return DimensionPlunderList != null && DimensionPlunderList.TryGetValue(dataId, out p) ? p : null;
        }

        public void AddDimensionPlunder(DimensionPlunderProperty plunder)
        {
            if (plunder == null) return;
            DimensionPlunderList[plunder.DataId] = plunder;
            SetDataChanged(PropertySyncType.DimensionPlunder);
        }

        public void UpdateDimensionPlunder(int dataId, short level)
        {
            DimensionPlunderProperty p = GetDimensionPlunder(dataId);
            if (p == null) return;
            // The level is set outright, with no range check in this method.
            p.Level = level;
            SetDataChanged(PropertySyncType.DimensionPlunder);
        }

        // ---- devil challenge ----

        public DevilChallengeProperty GetDevilChallenge(int dataId)
        {
            DevilChallengeProperty d;
            return DevilChallengeList != null && DevilChallengeList.TryGetValue(dataId, out d) ? d : null;
        }

        public void AddDevilChallenge(DevilChallengeProperty challenge)
        {
            if (challenge == null) return;
            DevilChallengeList[challenge.DataId] = challenge;
            SetDataChanged(PropertySyncType.DevilChallenge);
        }

        public void UpdateDevilChallenge(int dataId, double currentDamage, double maxDamage)
        {
            DevilChallengeProperty d = GetDevilChallenge(dataId);
            if (d == null) return;
            // Both damage values are written as passed. The old MaxDamage is not compared, so the
            // caller must pass the best value itself; passing 500 over a stored 900 leaves 500.
            d.CurrentDamage = currentDamage;
            d.MaxDamage = maxDamage;
            SetDataChanged(PropertySyncType.DevilChallenge);
        }

        // ---- legacy sections the server still sends (stored as given) ----

        public void AddRing(RingProperty ring)
        {
            if (ring == null) return;
            RingList[ring.DataId] = ring;
            SetDataChanged(PropertySyncType.Ring);
        }

        public void AddRingCollection(RingCollectionProperty collection)
        {
            if (collection == null) return;
            RingCollectionList[collection.DataId] = collection;
            SetDataChanged(PropertySyncType.RingCollection);
        }

        public void AddBagua(int page, BaguaProperty bagua)
        {
            if (bagua == null) return;
            Dictionary<int, BaguaProperty> byId;
            // Bagua records are grouped by page first. A page's inner dictionary is created with
            // its first record, and the same DataId can then exist once on each page.
            if (!BaguaList.TryGetValue(page, out byId))
                BaguaList[page] = byId = new Dictionary<int, BaguaProperty>();
            byId[bagua.DataId] = bagua;
            SetDataChanged(PropertySyncType.Bagua);
        }

        public void AddSpecialRing(SpecialRingProperty ring)
        {
            if (ring == null) return;
            SpecialRingList[ring.DataId] = ring;
            SetDataChanged(PropertySyncType.SpecialRing);
        }

        public void AddDimensionSword(DimensionSwordProperty sword)
        {
            if (sword == null) return;
            // The sword's numeric Type is cast to the enum to choose the outer group. C# enum
            // casts are unchecked, so a value with no named member still becomes a key.
            DimensionSwordType type = (DimensionSwordType)sword.Type;
            Dictionary<int, DimensionSwordProperty> byId;
            if (!DimensionSwordList.TryGetValue(type, out byId))
                DimensionSwordList[type] = byId = new Dictionary<int, DimensionSwordProperty>();
            byId[sword.DataId] = sword;
            SetDataChanged(PropertySyncType.DimensionSword);
        }

        public void AddAccessory(AccessoryProperty accessory)
        {
            if (accessory == null) return;
            AccessoryType type = (AccessoryType)accessory.Type;
            Dictionary<AbilityType, AccessoryProperty> byAbility;
            if (!AccessoryList.TryGetValue(type, out byAbility))
                AccessoryList[type] = byAbility = new Dictionary<AbilityType, AccessoryProperty>();
            // Records are keyed by accessory type and then by ability type, so each type holds at
            // most one record per AbilityType. A later accessory with the same pair replaces the
            // earlier one.
            byAbility[(AbilityType)accessory.AbilityType] = accessory;
            SetDataChanged(PropertySyncType.Accessory);
        }
    }
}
