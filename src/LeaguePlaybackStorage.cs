/*
 * Builds a PropertyStorage describing a single frozen league unit: its hero entries, one action
 * skill deck and its skill levels. Enemy units get only empty user and ranking properties.
 */
using System.Collections.Generic;
using GameStruct;

namespace TordeTec
{
internal static class LeaguePlaybackStorage
{
    internal static GameStruct.PropertyStorage Create(GameStruct.FrozenLeagueUnit unit)
    {
        GameStruct.PropertyStorage storage = new GameStruct.PropertyStorage(true);
        storage.UserProp = new UserProperty();
        storage.RankingProp = new RankingProperty();
        if (unit.Type == GameStruct.CreatureType.ENEMY)
            return storage;

        // Each creature type owns a block of 100 ids; a type value of 2 gives base id 101 and deck
        // index 1.
        int baseCreatureId = ((int)unit.Type - 1) * 100 + 1;
        Dictionary<int, HeroStatusProperty> heroes = new Dictionary<int, HeroStatusProperty>();
        // The base hero is equipped only when it is the unit's own creature; otherwise a second
        // entry for the creature is added and equipped, so exactly one entry has EquipState 1.
        heroes.Add(baseCreatureId, new HeroStatusProperty { Type = (byte)unit.Type, DataId = baseCreatureId, Level = unit.HeroLevel, Count = 1, EquipState = (byte)(baseCreatureId == unit.CreatureId ? 1 : 0) });
        if (baseCreatureId != unit.CreatureId)
            heroes.Add(unit.CreatureId, new HeroStatusProperty { Type = (byte)unit.Type, DataId = unit.CreatureId, Level = unit.HeroLevel, Count = 1, EquipState = 1 });
        storage.HeroStatusList.Add(unit.Type, heroes);

        ActionSkillDeckProperty deck = new ActionSkillDeckProperty { DeckIndex = (byte)((int)unit.Type - 1), SkillIdList = new short[unit.SlotCount] };
        Dictionary<int, SkillProperty> skills = new Dictionary<int, SkillProperty>();
        for (int i = 0; i < unit.SlotCount; i++)
        {
            short skillId = unit.SkillAt(i);
            deck.SkillIdList[i] = skillId;
            // Slots with non-positive ids stay in the deck list but get no skill entry; a repeated
            // skill id overwrites its single entry.
            if (0 < skillId)
                skills[skillId] = new SkillProperty { Type = (byte)unit.Type, DataId = skillId, Level = (short)unit.SkillLevel(skillId), Count = 1 };
        }
        storage.ActionSkillDeckList.Add(deck.DeckIndex, deck);
        storage.SkillList.Add(unit.Type, skills);
        return storage;
    }
}
}
