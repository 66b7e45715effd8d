/*
 * Manages the hero side of PropertyStorage: party order and sit-out mask, hero records, hero
 * abilities, passives, hero collection, skills, skill decks, assists, assist options, pets and
 * costumes. Most sections are dictionaries keyed by a type and then an id, or lists grouped by a
 * type or page. Getters return null when the type or id is absent. Adders create the inner
 * container on first use and replace any record with the same key. Most Update methods change the
 * found record in place and ignore a missing one, but UpdateHeroCount, UpdateHeroAbility,
 * UpdateActionSkillDeckSlot and UpdateAssistOption create it. LeagueSkillProjection returns a
 * shallow copy whose skill, deck and passive sections can come from the league preset page.
 */
using System;
using System.Collections.Generic;

namespace GameStruct
{
    public partial class PropertyStorage
    {
        /// <summary>
        /// Assigned by SetHeroFormation; before any call, HeroFormationOrder reads null.
        /// </summary>
        private List<CreatureType> heroFormationOrder;

        /// <summary>The party order: each hero class exactly once (see HeroFormation).</summary>
        public List<CreatureType> HeroFormationOrder
        {
            get { return heroFormationOrder; }
        }

        /// <summary>HeroFormation.Bit(type) set = that hero class sits out.</summary>
        public byte HeroInactiveMask { get; private set; }

        public static List<CreatureType> CanonicalHeroFormationOrder()
        {
            // The canonical sequence is wrapped in a new list on each call, so callers can reorder
            // the result without affecting later calls.
            return new List<CreatureType>(HeroFormation.CanonicalOrder());
        }

        /// <summary>
        /// Stores the order normalized by HeroFormation.NormalizeOrder (each hero class once,
        /// missing ones appended in canonical order); only the hero class bits of the mask are kept.
        /// </summary>
        public void SetHeroFormation(IEnumerable<int> order, int inactiveMask)
        {
            // A null order stays null and is passed to NormalizeOrder as is, while an empty
            // sequence becomes an empty list.
            List<CreatureType> requested = null;
            if (order != null)
            {
                requested = new List<CreatureType>();
                foreach (int t in order)
                    requested.Add((CreatureType)t);
            }
            heroFormationOrder = HeroFormation.NormalizeOrder(requested);
            // classBits is the OR of Bit(t) over every canonical hero class, so the mask keeps
            // only bits that name a class. For example, if the classes used bits 1, 2 and 4, an
            // inactiveMask of 13 would keep 5.
            int classBits = 0;
            foreach (CreatureType t in HeroFormation.CanonicalOrder())
                classBits |= HeroFormation.Bit(t);
            // Neither the order nor the mask is passed to SetDataChanged. The mask is independent
            // of the order, so a class can be in the order and still sit out.
            HeroInactiveMask = (byte)(inactiveMask & classBits);
        }

        public bool IsHeroInactive(CreatureType type)
        {
            return HeroFormation.IsInactive(HeroInactiveMask, type);
        }

        // ---- heroes ----

        public HeroStatusProperty GetHeroStatus(CreatureType type, int dataId)
        {
            Dictionary<int, HeroStatusProperty> byId;
            HeroStatusProperty hero;
            // Each level is guarded: a null section, a missing class, a null inner dictionary or a
            // missing id all give null.
            if (HeroStatusList != null && HeroStatusList.TryGetValue(type, out byId) && byId != null && byId.TryGetValue(dataId, out hero))
                return hero;
            return null;
        }

        /// <summary>The hero of that class with EquipState 1, or null.</summary>
        public HeroStatusProperty GetEquippedHero(CreatureType type)
        {
            Dictionary<int, HeroStatusProperty> byId;
            if (HeroStatusList == null || !HeroStatusList.TryGetValue(type, out byId) || byId == null)
                return null;
            foreach (HeroStatusProperty hero in byId.Values)
            {
                // If several heroes of the class carry EquipState 1, the one returned depends on
                // dictionary enumeration order.
                if (hero != null && hero.EquipState == 1)
                    return hero;
            }
            return null;
        }

        public void AddHeroStatus(CreatureType type, HeroStatusProperty hero)
        {
            if (hero == null) return;
            Dictionary<int, HeroStatusProperty> byId;
            // A key that is present with a null value also gets a new inner dictionary.
            if (!HeroStatusList.TryGetValue(type, out byId) || byId == null)
                HeroStatusList[type] = byId = new Dictionary<int, HeroStatusProperty>();
            // The type argument, not hero.Type, chooses the class group. Within it, the record is
            // stored under hero.DataId, replacing any earlier one.
            byId[hero.DataId] = hero;
            SetDataChanged(PropertySyncType.HeroStatus);
        }

        /// <summary>
        /// Adds a signed number of copies. A hero not owned yet is created by a positive change;
        /// the count never goes below zero.
        /// </summary>
        public void UpdateHeroCount(CreatureType type, int dataId, int delta)
        {
            HeroStatusProperty hero = GetHeroStatus(type, dataId);
            if (hero == null)
            {
                // A zero or negative change on a hero not yet owned does nothing, so a removal
                // never creates a record.
                if (delta <= 0) return;
                // A new hero starts at Level 1 and TranscendenceLevel 1 with Count equal to delta;
                // for example, delta 3 gives Count 3. AddHeroStatus reports the change.
                AddHeroStatus(type, new HeroStatusProperty
                {
                    UserNo = UserNo, Type = (byte)type, DataId = dataId, Level = 1, Count = delta, TranscendenceLevel = 1
                });
                return;
            }
            // The count is clamped at zero: Count 2 with delta -5 ends at 0, and the record stays
            // in the dictionary.
            hero.Count = Math.Max(0, hero.Count + delta);
            SetDataChanged(PropertySyncType.HeroStatus);
        }

        /// <summary>Makes <paramref name="dataId"/> the equipped hero of its class.</summary>
        public void ChangeEquippedHero(CreatureType type, int dataId)
        {
            Dictionary<int, HeroStatusProperty> byId;
            // Nothing changes unless the id is already owned, so an unknown id cannot leave the
            // class with no equipped hero.
            if (!HeroStatusList.TryGetValue(type, out byId) || byId == null || !byId.ContainsKey(dataId))
                return;
            foreach (HeroStatusProperty hero in byId.Values)
                hero.EquipState = hero.DataId == dataId ? 1 : 0;
            SetDataChanged(PropertySyncType.HeroStatus);
        }

        public void AddHeroExp(CreatureType type, int dataId, long exp)
        {
            HeroStatusProperty hero = GetHeroStatus(type, dataId);
            if (hero == null) return;
            // Level is not touched here; raising it is AddHeroLevel's job.
            hero.Exp += exp;
            SetDataChanged(PropertySyncType.HeroStatus);
        }

        public void SetHeroExp(CreatureType type, int dataId, long exp)
        {
            HeroStatusProperty hero = GetHeroStatus(type, dataId);
            if (hero == null) return;
            // Exp is overwritten rather than added, unlike AddHeroExp.
            hero.Exp = exp;
            SetDataChanged(PropertySyncType.HeroStatus);
        }

        public void AddHeroLevel(CreatureType type, int dataId, int levels)
        {
            HeroStatusProperty hero = GetHeroStatus(type, dataId);
            if (hero == null) return;
            // The levels are added with no cap, and a negative value lowers the level.
            hero.Level += levels;
            SetDataChanged(PropertySyncType.HeroStatus);
        }

        // ---- hero abilities (DataId = creature type) ----

        public HeroAbilityProperty GetHeroAbility(byte creatureType, byte abilityType)
        {
            Dictionary<byte, HeroAbilityProperty> byType;
            HeroAbilityProperty a;
            // The outer dictionary is checked for null, but each inner dictionary must be
            // non-null. A missing creature type or ability type gives null.
            if (HeroAbilityList != null && HeroAbilityList.TryGetValue(creatureType, out byType) && byType.TryGetValue(abilityType, out a))
                return a;
            return null;
        }

        public void AddHeroAbility(HeroAbilityProperty ability)
        {
            if (ability == null) return;
            Dictionary<byte, HeroAbilityProperty> byType;
            // The ability's DataId holds the creature type, so it serves as the outer key.
            if (!HeroAbilityList.TryGetValue(ability.DataId, out byType))
                HeroAbilityList[ability.DataId] = byType = new Dictionary<byte, HeroAbilityProperty>();
            byType[ability.AbilityType] = ability;
            SetDataChanged(PropertySyncType.HeroAbility);
        }

        public void UpdateHeroAbility(byte creatureType, byte abilityType, int value)
        {
            HeroAbilityProperty a = GetHeroAbility(creatureType, abilityType);
            if (a == null)
            {
                // A missing ability is created with the given value, so this update also works as
                // an insert. AddHeroAbility reports the change.
                AddHeroAbility(new HeroAbilityProperty { UserNo = UserNo, DataId = creatureType, AbilityType = abilityType, AbilityValue = value });
                return;
            }
            a.AbilityValue = value;
            SetDataChanged(PropertySyncType.HeroAbility);
        }

        // ---- hero passives (per hero id, then passive id) ----

        public HeroPassiveProperty GetHeroPassive(int heroId, int passiveId)
        {
            Dictionary<int, HeroPassiveProperty> byPassive;
            HeroPassiveProperty p;
            if (HeroPassiveList != null && HeroPassiveList.TryGetValue(heroId, out byPassive) && byPassive != null && byPassive.TryGetValue(passiveId, out p))
                return p;
            return null;
        }

        public void AddHeroPassive(HeroPassiveProperty passive)
        {
            if (passive == null) return;
            Dictionary<int, HeroPassiveProperty> byPassive;
            // Passives are grouped by HeroId and then by PassiveId, and a passive with the same
            // pair is overwritten.
            if (!HeroPassiveList.TryGetValue(passive.HeroId, out byPassive) || byPassive == null)
                HeroPassiveList[passive.HeroId] = byPassive = new Dictionary<int, HeroPassiveProperty>();
            byPassive[passive.PassiveId] = passive;
            SetDataChanged(PropertySyncType.HeroPassive);
        }

        public void UpdateHeroPassive(int heroId, int passiveId, short level)
        {
            HeroPassiveProperty p = GetHeroPassive(heroId, passiveId);
            // Unlike the ability update, a missing passive is not created; the call is ignored.
            if (p == null) return;
            p.Level = level;
            SetDataChanged(PropertySyncType.HeroPassive);
        }

        public bool RemoveHeroPassive(int heroId, int passiveId)
        {
            Dictionary<int, HeroPassiveProperty> byPassive;
            if (HeroPassiveList == null || !HeroPassiveList.TryGetValue(heroId, out byPassive) || byPassive == null || !byPassive.Remove(passiveId))
                return false;
            // An emptied hero group is removed entirely, so a removal never leaves an empty inner
            // dictionary in HeroPassiveList.
            if (byPassive.Count == 0)
                HeroPassiveList.Remove(heroId);
            SetDataChanged(PropertySyncType.HeroPassive);
            return true;
        }

        // ---- hero collection ----

        public HeroCollectionProperty GetHeroCollection(int dataId)
        {
            HeroCollectionProperty c;
            return HeroCollectionList != null && HeroCollectionList.TryGetValue(dataId, out c) ? c : null;
        }

        public void AddHeroCollection(HeroCollectionProperty collection)
        {
            if (collection == null) return;
            HeroCollectionList[collection.DataId] = collection;
            SetDataChanged(PropertySyncType.HeroCollection);
        }

        // ---- skills (per creature type, then skill group id) ----

        public SkillProperty GetSkill(CreatureType type, int dataId)
        {
            Dictionary<int, SkillProperty> byId;
            SkillProperty s;
            if (SkillList != null && SkillList.TryGetValue(type, out byId) && byId != null && byId.TryGetValue(dataId, out s))
                return s;
            return null;
        }

        public void AddSkill(SkillProperty skill)
        {
            if (skill == null) return;
            // The skill's numeric Type is cast to CreatureType to choose the group, and DataId is
            // the key within it.
            CreatureType type = (CreatureType)skill.Type;
            Dictionary<int, SkillProperty> byId;
            if (!SkillList.TryGetValue(type, out byId) || byId == null)
                SkillList[type] = byId = new Dictionary<int, SkillProperty>();
            byId[skill.DataId] = skill;
            SetDataChanged(PropertySyncType.Skill);
        }

        /// <summary>Sets the number of copies held (the new total, not a change).</summary>
        public void UpdateSkillCount(CreatureType type, int dataId, int count)
        {
            SkillProperty s = GetSkill(type, dataId);
            if (s == null) return;
            // A negative total is stored as 0. For example, a count of -1 leaves 0 copies but
            // keeps the skill record.
            s.Count = Math.Max(0, count);
            SetDataChanged(PropertySyncType.Skill);
        }

        public void UpdateSkillLevel(CreatureType type, int dataId, short level, int transcendenceLevel)
        {
            SkillProperty s = GetSkill(type, dataId);
            if (s == null) return;
            s.Level = level;
            s.TranscendenceLevel = transcendenceLevel;
            SetDataChanged(PropertySyncType.Skill);
        }

        public bool RemoveSkill(CreatureType type, int dataId)
        {
            Dictionary<int, SkillProperty> byId;
            // Unlike RemoveHeroPassive, removing the last skill of a class leaves its empty inner
            // dictionary in place.
            if (SkillList == null || !SkillList.TryGetValue(type, out byId) || byId == null || !byId.Remove(dataId))
                return false;
            SetDataChanged(PropertySyncType.Skill);
            return true;
        }

        public void ClearSkill()
        {
            // Every class is cleared at once. The outer dictionary object is kept, so existing
            // references to it stay valid.
            SkillList.Clear();
            SetDataChanged(PropertySyncType.Skill);
        }

        // ---- skill decks ----

        public ActionSkillDeckProperty GetActionSkillDeck(int deckIndex)
        {
            ActionSkillDeckProperty d;
            return ActionSkillDeckList != null && ActionSkillDeckList.TryGetValue(deckIndex, out d) ? d : null;
        }

        public void AddActionSkillDeck(ActionSkillDeckProperty deck)
        {
            if (deck == null) return;
            // A deck without slots gets SlotCount empty (0) entries before it is stored.
            if (deck.SkillIdList == null)
                deck.SkillIdList = new short[ActionSkillDeckProperty.SlotCount];
            ActionSkillDeckList[deck.DeckIndex] = deck;
            SetDataChanged(PropertySyncType.ActionSkillDeck);
        }

        /// <summary>Puts a skill group id (0 = empty) into one slot, creating the deck when missing.</summary>
        public void UpdateActionSkillDeckSlot(int deckIndex, int slotIndex, short skillId)
        {
            ActionSkillDeckProperty deck = GetActionSkillDeck(deckIndex);
            if (deck == null)
            {
                // A missing deck is created with this account's UserNo and stored at once; its
                // slot array is built in the next step.
                deck = new ActionSkillDeckProperty { UserNo = UserNo, DeckIndex = (byte)deckIndex };
                ActionSkillDeckList[deckIndex] = deck;
            }
            if (slotIndex < 0) return;
            // A short or missing array grows to at least SlotCount and to slotIndex + 1, keeping
            // the old entries. For example, if SlotCount were 6, slot 8 would grow a 6-entry array
            // to 9, and slot 2 on a null array would give 6.
            if (deck.SkillIdList == null || deck.SkillIdList.Length <= slotIndex)
            {
                short[] grown = new short[Math.Max(ActionSkillDeckProperty.SlotCount, slotIndex + 1)];
                if (deck.SkillIdList != null)
                    Array.Copy(deck.SkillIdList, grown, deck.SkillIdList.Length);
                deck.SkillIdList = grown;
            }
            deck.SkillIdList[slotIndex] = skillId;
            SetDataChanged(PropertySyncType.ActionSkillDeck);
        }

        /// <summary>
        /// A read-only view of this account with the skills, decks and passives of the selected
        /// league preset page in place of the stage ones; every other section is shared.
        /// </summary>
        public PropertyStorage LeagueSkillProjection()
        {
            // MemberwiseClone is a shallow copy, so the view starts with the same dictionary
            // references as this storage. That is why the three sections are replaced with new
            // dictionaries below rather than cleared; clearing them would empty the originals.
            PropertyStorage view = (PropertyStorage)MemberwiseClone();
            // With no presets, or with the league page equal to the stage page, the stage sections
            // already apply and the shallow copy is returned unchanged.
            if (SkillPresets == null || SkillPresets.SelectedLeaguePage == SkillPresets.SelectedStagePage)
                return view;
            HeroSkillPresetPage page = SkillPresets.LeaguePage();
            // A page that has none of the three lists also leaves the stage data in place.
            if (page.Skills == null && page.Decks == null && page.HeroPassives == null)
                return view;
            // Once any list is present, all three sections are replaced, so a page with skills but
            // no passives gives a view with no passives at all.
            view.SkillList = new Dictionary<CreatureType, Dictionary<int, SkillProperty>>();
            view.ActionSkillDeckList = new Dictionary<int, ActionSkillDeckProperty>();
            view.HeroPassiveList = new Dictionary<int, Dictionary<int, HeroPassiveProperty>>();
            if (page.Skills != null)
            {
                foreach (SkillProperty s in page.Skills)
                {
                    if (s == null) continue;
                    Dictionary<int, SkillProperty> byId;
                    if (!view.SkillList.TryGetValue((CreatureType)s.Type, out byId))
                        view.SkillList[(CreatureType)s.Type] = byId = new Dictionary<int, SkillProperty>();
                    // The page's skill objects go into the view directly, not as copies, and a
                    // later duplicate DataId in the same class overwrites the earlier one.
                    byId[s.DataId] = s;
                }
            }
            if (page.Decks != null)
            {
                foreach (ActionSkillDeckProperty d in page.Decks)
                {
                    if (d != null) view.ActionSkillDeckList[d.DeckIndex] = d;
                }
            }
            if (page.HeroPassives != null)
            {
                foreach (HeroPassiveProperty p in page.HeroPassives)
                {
                    if (p == null) continue;
                    Dictionary<int, HeroPassiveProperty> byPassive;
                    if (!view.HeroPassiveList.TryGetValue(p.HeroId, out byPassive))
                        view.HeroPassiveList[p.HeroId] = byPassive = new Dictionary<int, HeroPassiveProperty>();
                    byPassive[p.PassiveId] = p;
                }
            }
            return view;
        }

        // ---- assists ----

        public void AddAssist(AssistProperty assist)
        {
            if (assist == null) return;
            CreatureType type = (CreatureType)assist.CreatureType;
            List<AssistProperty> list;
            if (!AssistList.TryGetValue(type, out list) || list == null)
                AssistList[type] = list = new List<AssistProperty>();
            // Any assist with the same DataId is removed first, so the list keeps one entry per
            // DataId, and the new one goes at the end.
            list.RemoveAll(a => a.DataId == assist.DataId);
            list.Add(assist);
            SetDataChanged(PropertySyncType.Assist);
        }

        /// <summary>The owned assist of that type with the highest DataId, or null.</summary>
        public AssistProperty GetTopLevelAssist(CreatureType type)
        {
            List<AssistProperty> list;
            if (AssistList == null || !AssistList.TryGetValue(type, out list) || list == null)
                return null;
            AssistProperty top = null;
            foreach (AssistProperty a in list)
            {
                // The comparison is strictly greater, so among equal DataIds the first in the list
                // wins; null entries are skipped.
                if (a != null && (top == null || a.DataId > top.DataId))
                    top = a;
            }
            return top;
        }

        public void ChangeAssistEquipped(CreatureType type, int dataId)
        {
            List<AssistProperty> list;
            if (!AssistList.TryGetValue(type, out list) || list == null)
                return;
            // Every assist of the type is rewritten. An unknown dataId sets them all to 0, leaving
            // none equipped, and a change is still reported.
            foreach (AssistProperty a in list)
                a.EquipState = a.DataId == dataId ? 1 : 0;
            SetDataChanged(PropertySyncType.Assist);
        }

        // ---- assist options (per page, by slot index) ----

        public AssistOptionProperty GetAssistOptionByIndex(int page, int index)
        {
            List<AssistOptionProperty> list;
            if (AssistOptionList == null || !AssistOptionList.TryGetValue(page, out list) || list == null)
                return null;
            foreach (AssistOptionProperty o in list)
            {
                // Options are matched by SlotIndex, not by position, because AddAssistOption
                // appends new options at the end regardless of slot.
                if (o != null && o.SlotIndex == index)
                    return o;
            }
            return null;
        }

        public void AddAssistOption(int page, AssistOptionProperty option)
        {
            if (option == null) return;
            List<AssistOptionProperty> list;
            if (!AssistOptionList.TryGetValue(page, out list) || list == null)
                AssistOptionList[page] = list = new List<AssistOptionProperty>();
            // PageIndex is written from the page argument, so the stored record names the list it
            // sits in.
            option.PageIndex = (byte)page;
            // An older option in the same slot is replaced, and the new one is appended, so list
            // order follows insertion rather than slot.
            list.RemoveAll(o => o.SlotIndex == option.SlotIndex);
            list.Add(option);
            SetDataChanged(PropertySyncType.AssistOption);
        }

        public void UpdateAssistOption(int page, int index, int dataId, short grade, int abilityValue)
        {
            AssistOptionProperty o = GetAssistOptionByIndex(page, index);
            if (o == null)
            {
                // A missing slot is created through AddAssistOption, which also sets PageIndex and
                // reports the change.
                AddAssistOption(page, new AssistOptionProperty { UserNo = UserNo, SlotIndex = (byte)index, DataId = dataId, Grade = grade, AbilityValue = abilityValue });
                return;
            }
            o.DataId = dataId;
            o.Grade = grade;
            o.AbilityValue = abilityValue;
            SetDataChanged(PropertySyncType.AssistOption);
        }

        public void UpdateAssistOptionLock(int page, int index, byte lockType)
        {
            AssistOptionProperty o = GetAssistOptionByIndex(page, index);
            if (o == null) return;
            // Locking does not create a missing option; in that case the call is ignored.
            o.Locked = lockType;
            SetDataChanged(PropertySyncType.AssistOption);
        }

        // ---- pets ----

        public PetProperty GetPet(int petId)
        {
            PetProperty p;
            return PetList != null && PetList.TryGetValue(petId, out p) ? p : null;
        }

        public void AddPet(PetProperty pet)
        {
            if (pet == null) return;
            PetList[pet.DataId] = pet;
            SetDataChanged(PropertySyncType.Pet);
        }

        public void UpdatePet(int petId, short level)
        {
            PetProperty p = GetPet(petId);
            if (p == null) return;
            p.Level = level;
            SetDataChanged(PropertySyncType.Pet);
        }

        public void UpdateEquippedPet(int petId, int equipState)
        {
            PetProperty p = GetPet(petId);
            if (p == null) return;
            // Only this pet's state is set and other pets keep theirs, so switching pets means
            // clearing the old one as well. GetEquippedPetId returns the first pet found with
            // state 1.
            p.EquipState = equipState;
            SetDataChanged(PropertySyncType.Pet);
        }

        /// <summary>The id of the pet with EquipState 1, or 0.</summary>
        public int GetEquippedPetId()
        {
            if (PetList == null) return 0;
            foreach (PetProperty p in PetList.Values)
            {
                // The first pet with EquipState 1 in dictionary order is returned. A null PetList
                // or no equipped pet gives 0.
                if (p != null && p.EquipState == 1)
                    return p.DataId;
            }
            return 0;
        }

        // ---- costumes ----

        public CostumeProperty GetCostume(CostumeType type, int dataId)
        {
            Dictionary<int, CostumeProperty> byId;
            CostumeProperty c;
            // Inner dictionaries are not null-checked. A missing costume type or id gives null.
            if (CostumeList != null && CostumeList.TryGetValue(type, out byId) && byId.TryGetValue(dataId, out c))
                return c;
            return null;
        }

        public void AddCostume(CostumeProperty costume)
        {
            if (costume == null) return;
            CostumeType type = (CostumeType)costume.Type;
            Dictionary<int, CostumeProperty> byId;
            if (!CostumeList.TryGetValue(type, out byId))
                CostumeList[type] = byId = new Dictionary<int, CostumeProperty>();
            // Costumes are keyed by type and then by DataId, and a costume with the same pair
            // replaces the earlier one.
            byId[costume.DataId] = costume;
            SetDataChanged(PropertySyncType.Costume);
        }

        public void UpdateCostume(CostumeType type, int dataId, int equipState)
        {
            CostumeProperty c = GetCostume(type, dataId);
            if (c == null) return;
            // Only this costume's EquipState is set, and other costumes of the same type keep
            // theirs. ChangeEquippedHero, by contrast, rewrites the whole class.
            c.EquipState = equipState;
            SetDataChanged(PropertySyncType.Costume);
        }
    }
}
