using System;
using System.Collections.Generic;

namespace GameStruct
{
    /// <summary>One owned hero, stored per CreatureType (Type) and hero id (DataId).</summary>
    [Serializable]
    public class HeroStatusProperty
    {
        public long UserNo;
        public byte Type;
        public int DataId;
        public int Level;
        public long Exp;
        public int Count;
        public int TranscendenceLevel;
        /// <summary>1 when this hero is the one shown and fighting for its class.</summary>
        public int EquipState;
        public int StatPoint;
        public long MasteryExp;
        public int MasteryLevel;
        public int MasteryPoints;
    }

    /// <summary>A hero ability level; DataId is the creature type, AbilityType the ability.</summary>
    [Serializable]
    public class HeroAbilityProperty
    {
        public long UserNo;
        public byte DataId;
        public byte AbilityType;
        public int AbilityValue;
    }

    [Serializable]
    public class HeroPassiveProperty
    {
        public long UserNo;
        public int HeroId;
        public int PassiveId;
        public int Level;
    }

    [Serializable]
    public class HeroCollectionProperty
    {
        public long UserNo;
        public int DataId;
        public int Level;
    }

    /// <summary>A learned skill, stored per CreatureType (Type) and skill group id (DataId).</summary>
    [Serializable]
    public class SkillProperty
    {
        public long UserNo;
        public short Type;
        public int DataId;
        public int Count;
        public short Level;
        public int TranscendenceLevel;
    }

    /// <summary>A skill deck: the skill group id per slot, 0 for an empty slot.</summary>
    [Serializable]
    public class ActionSkillDeckProperty
    {
        public const int SlotCount = 4;

        public long UserNo;
        public byte DeckIndex;
        public short[] SkillIdList = new short[SlotCount];
    }

    /// <summary>One skill preset page: its revision and the skills, decks and passives it holds.</summary>
    [Serializable]
    public class HeroSkillPresetPage
    {
        public int Page;
        public long Revision;
        public List<SkillProperty> Skills;
        public List<ActionSkillDeckProperty> Decks;
        public List<HeroPassiveProperty> HeroPassives;
    }

    /// <summary>
    /// The stage and league skill preset pages (1-based) chosen on the server, with the
    /// revisions that requests must quote.
    /// </summary>
    [Serializable]
    public class HeroSkillPresets
    {
        public const int PageCount = 3;

        public int SelectedStagePage = 1;
        public int SelectedLeaguePage = 1;
        public long StageSelectionRevision;
        public long LeagueSelectionRevision;
        public long StageBuildRevision;
        public List<HeroSkillPresetPage> Pages = new List<HeroSkillPresetPage>();

        public static bool IsPage(int page)
        {
            return page >= 1 && page <= PageCount;
        }

        /// <summary>The page with that number; an empty page (revision 0) when none is stored.</summary>
        public HeroSkillPresetPage GetPage(int page)
        {
            if (Pages != null)
            {
                foreach (HeroSkillPresetPage p in Pages)
                {
                    if (p != null && p.Page == page)
                        return p;
                }
            }
            return new HeroSkillPresetPage { Page = page };
        }

        public HeroSkillPresetPage StagePage()
        {
            return GetPage(SelectedStagePage);
        }

        public HeroSkillPresetPage LeaguePage()
        {
            return GetPage(SelectedLeaguePage);
        }
    }

    [Serializable]
    public class AssistProperty
    {
        public long UserNo;
        public byte CreatureType;
        public int DataId;
        public int EquipState;
    }

    [Serializable]
    public class AssistOptionProperty
    {
        public long UserNo;
        public byte PageIndex;
        public byte SlotIndex;
        public int DataId;
        public short Grade;
        public int AbilityValue;
        /// <summary>ItemLockType value.</summary>
        public int Locked;
    }

    [Serializable]
    public class PetProperty
    {
        public long UserNo;
        public int DataId;
        public int Level;
        /// <summary>PetEquipState value; 1 marks the pet that follows the party.</summary>
        public int EquipState;
    }

    [Serializable]
    public class CostumeProperty
    {
        public long UserNo;
        public byte Type;
        public int DataId;
        public int EquipState;
    }
}
