/*
 * Shows a tabbed list of one creature's computed battle stats. The popup keeps a creature data id,
 * set by a Show overload, by a matching hero-change event, or by Refresh from the paired
 * HeroPopup's current class. Each rebuild computes a BattleParameter from that creature's stored
 * status, then walks the static STATS table and fills pooled rows whose category matches the
 * selected tab; the WHOLE tab takes every entry plus a leading level row. Awake binds missing
 * scene references by child name before wiring button listeners. OnEnable refreshes before
 * subscribing to the Player events, and disable or destroy drops those subscriptions again.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.UI.Extensions;
using TordeTec;
using GameStruct;

namespace TordeTec
{
    // "능력치" panel: tabbed list of a hero's stats. The STATS table formats each stat value itself.
    // Listens to Player.InventoryChangedEvent / Player.EquipmentChangedEvent / Player.HeroChangedEvent
    // so the open panel refreshes after gear or hero changes.
    public class StatusPopup : PopupBase
    {
        // ---- bindable references (context/parent) -------------------------------------------

        [Header("선택 컨텍스트 (비우면 자동 탐색)")]
        [SerializeField] HeroPopup heroPopup;

        /// <summary>
        /// Any of these left empty is looked up by fixed child names in Resolve; a button that is
        /// still null afterwards gets no click listener.
        /// </summary>
        [Header("오버라이드 (비우면 이름으로 자동 탐색)")]
        [SerializeField] Button btnWhole, btnAttack, btnDefense, btnEtc, btnExit;
        /// <summary>
        /// Parent that cloned rows are instantiated under; Resolve fills it with
        /// InnerFrame/ScrollRect/Content when it is empty.
        /// </summary>
        [SerializeField] Transform listRoot;
        /// <summary>
        /// Also serves as the first row itself: EnsureRows wraps this object directly and only
        /// clones it for the second row onward, so it must carry Name and Ability children with
        /// TextMeshProUGUI.
        /// </summary>
        [SerializeField] GameObject listItemTemplate;

        // ---- state --------------------------------------------------------------------------

        BattleParameterCalculator battleParamCalculator;
        /// <summary>
        /// Row pool that only grows; rows are hidden between rebuilds rather than destroyed, and
        /// index i holds the i-th visible entry.
        /// </summary>
        readonly List<Row> rows = new List<Row>();
        /// <summary>
        /// Data id of the creature shown; 0 means none, and PopulateList then leaves every row
        /// hidden.
        /// </summary>
        int creatureId;
        /// <summary>
        /// Kept across refreshes and reopenings, so the popup reopens on the last tab chosen.
        /// </summary>
        StatTab currentTab = StatTab.WHOLE;
        /// <summary>
        /// resolved stops Resolve from running again; listenersHooked keeps click handlers from
        /// being added twice; gearSubscribed pairs each event += with exactly one -=, since both
        /// OnDisable and OnDestroy call Unsubscribe.
        /// </summary>
        bool resolved, listenersHooked, gearSubscribed;

        // ---- helpers ------------------------------------------------------------------------

        static string Flat(double v) => v.ToDamageString();      // Flat/additive stat -> "2,387"
        /// <summary>
        /// N1 rounds to one decimal with culture grouping, so 12.345 becomes 12.3%; callers whose
        /// value is a fraction multiply by 100 before passing it in.
        /// </summary>
        static string Pct1(double v) => v.ToString("N1") + "%";  // percent stat (already x100) -> "12.3%"

        // Some stat label text keys are named differently than their enum value.
        public static string AbilityLabelAlias(AbilityType a)
        {
            // The fourteen listed abilities map to affix-option keys; any other value builds
            // TEXT_ABILITY_ plus the enum name, so HP gives TEXT_ABILITY_HP. PopulateList passes
            // the result to DataText.GetText for each row label.
            switch (a)
            {
                case AbilityType.ADDITIONAL_DAMAGE: return "NAME_AFFIX_OPTION_ADD_DMG";
                case AbilityType.ELEMENT_DAMAGE: return "NAME_AFFIX_OPTION_ELEM_DMG";
                case AbilityType.DAMAGE_REDUCTION: return "NAME_AFFIX_OPTION_DMG_REDUCE";
                case AbilityType.LIFE_STEAL: return "NAME_AFFIX_OPTION_LIFESTEAL";
                case AbilityType.DODGE: return "NAME_AFFIX_OPTION_DODGE";
                case AbilityType.BLOCK: return "NAME_AFFIX_OPTION_BLOCK";
                case AbilityType.CDR: return "NAME_AFFIX_OPTION_CDR";
                case AbilityType.CAST_SPEED: return "NAME_AFFIX_OPTION_CAST_SPD";
                case AbilityType.SKILL_RANGE: return "NAME_AFFIX_OPTION_SKILL_RANGE";
                case AbilityType.SKILL_AREA: return "NAME_AFFIX_OPTION_SKILL_AREA";
                case AbilityType.DURATION: return "NAME_AFFIX_OPTION_DURATION";
                case AbilityType.SKILL_HEAL: return "NAME_AFFIX_OPTION_SKILL_HEAL";
                case AbilityType.HP_REGEN: return "NAME_AFFIX_OPTION_HP_REGEN";
                case AbilityType.ELEM_RESIST: return "NAME_AFFIX_OPTION_ELEM_RESIST";
                default: return "TEXT_ABILITY_" + a.ToString();
            }
        }

        // ---- lifecycle ----------------------------------------------------------------------

        void Awake()
        {
            // Created once and reused by every PopulateList call.
            battleParamCalculator = new BattleParameterCalculator();
            // Resolve must come before HookListeners, otherwise buttons found only by name would
            // still be null and get no click handler.
            Resolve();
            HookListeners();
        }

        public override void OnEnable()
        {
            base.OnEnable();
            // Resolve sets resolved, so after Awake this check skips the lookups.
            if (!resolved) Resolve();
            // The first view comes from this direct refresh; the Player events are subscribed only
            // afterwards.
            Refresh();
            Subscribe();
        }

        /// <summary>
        /// With the gearSubscribed guard, whichever of these two runs second does nothing.
        /// </summary>
        void OnDisable() { Unsubscribe(); }
        void OnDestroy() { Unsubscribe(); }

        void Subscribe()
        {
            // Without this guard a repeated Subscribe would add each handler again and rebuild the
            // list several times per event.
            if (gearSubscribed) return;
            Player.EquipmentChangedEvent += onGearChanged;
            Player.InventoryChangedEvent += onInventoryChanged;
            Player.HeroChangedEvent += onHeroChanged;
            gearSubscribed = true;
        }

        void Unsubscribe()
        {
            if (!gearSubscribed) return;
            Player.EquipmentChangedEvent -= onGearChanged;
            Player.InventoryChangedEvent -= onInventoryChanged;
            Player.HeroChangedEvent -= onHeroChanged;
            gearSubscribed = false;
        }

        // Refresh after warehouse edits so the equipment stat panel reflects the change.
        void onGearChanged(EquipmentType type)
        {
            // Skips the rebuild while not visible in the hierarchy; OnEnable refreshes when the
            // popup comes back.
            if (!gameObject.activeInHierarchy) return;
            Refresh();
        }

        /// <summary>
        /// Same rule as onGearChanged.
        /// </summary>
        void onInventoryChanged()
        {
            if (!gameObject.activeInHierarchy) return;
            Refresh();
        }
        /// <summary>
        /// Reacts only when the change concerns the class being shown: it reads the shown
        /// creature's type and, if that equals the event's type, re-resolves the id so a newly
        /// equipped hero of that class replaces the old one, then rebuilds without Refresh's
        /// HeroPopup fallback.
        /// </summary>
        void onHeroChanged(CreatureType type)
        {
            if (!gameObject.activeInHierarchy) return;
            if (SingletonObject<DataGame>.Instance == null) return;
            CreatureData current = SingletonObject<DataGame>.Instance.CommonData.GetCreature(creatureId);
            // An unknown creature or a change to a different class leaves the panel as it is.
            if (current == null || current.Type != type) return;
            creatureId = ResolveCreatureId(type);
            RefreshList();
        }

        /// <summary>
        /// Keeps the current id; if the popup is already active it refreshes in place, otherwise
        /// activation runs OnEnable, which does the refresh.
        /// </summary>
        public void Show()
        {
            CloseWarehouseForSwitch();
            if (!gameObject.activeSelf)
                gameObject.SetActive(true);
            else
                Refresh();
        }

        /// <summary>
        /// Selects the class's equipped hero, or its default hero; ResolveCreatureId can return 0,
        /// which leaves the list empty.
        /// </summary>
        public void Show(CreatureType type)
        {
            CloseWarehouseForSwitch();
            creatureId = ResolveCreatureId(type);
            // When the popup was inactive, OnEnable's Refresh can still replace a 0 id with the
            // HeroPopup's class; when it is already open, RefreshList keeps the id just set.
            if (!gameObject.activeSelf)
                gameObject.SetActive(true);
            else
                RefreshList();
        }

        /// <summary>
        /// The id is used as given; PopulateList shows nothing if CommonData or storage has no
        /// entry for it.
        /// </summary>
        public void Show(int id)
        {
            CloseWarehouseForSwitch();
            creatureId = id;
            if (!gameObject.activeSelf)
                gameObject.SetActive(true);
            else
                RefreshList();
        }

        // 창고 내부에서 다른 캐릭터의 장비/스탯 보기 진입 시 열린 창고를 먼저 닫는다.
        void CloseWarehouseForSwitch()
        {
            // Inactive objects are searched too, but only a warehouse that is itself active gets
            // closed.
            WarehousePopup w = FindFirstObjectByType<WarehousePopup>(FindObjectsInactive.Include);
            if (w != null && w.gameObject.activeSelf)
                w.gameObject.SetActive(false);
        }

        /// <summary>
        /// Only fills an id that is 0; a non-zero id stays until a Show overload or a hero event
        /// changes it.
        /// </summary>
        void Refresh()
        {
            // With no explicit id, chase whatever the paired hero panel is currently showing.
            if (creatureId == 0 && null != heroPopup)
                creatureId = ResolveCreatureId(heroPopup.CurrentClass);
            RefreshList();
        }

        int ResolveCreatureId(CreatureType type)
        {
            // Returns 0 for types outside KNIGHT..PET_RANDOM in enum order, when Player or its
            // storage is missing, or when neither the equipped hero nor the default hero exists.
            if (type < CreatureType.KNIGHT || type > CreatureType.PET_RANDOM) return 0;
            if (null == SingletonObject<Player>.Instance) return 0;
            PropertyStorage st = SingletonObject<Player>.Instance.Storage;
            if (st == null) return 0;

            // The equipped hero wins, and its DataId can differ from the class default computed
            // below.
            HeroStatusProperty equipped = st.GetEquippedHero(type);
            if (equipped != null)
                return equipped.DataId;

            // 이 캐릭터가 아직 덱에 세팅되지 않았으면 기본값으로 폴백.
            int fallbackId = ((int)type - 1) * 100 + 1;
            // The default id is (type - 1) * 100 + 1, so an enum value of 3 gives 201; it is
            // returned only if storage holds a status for that id.
            HeroStatusProperty candidate = st.GetHeroStatus(type, fallbackId);
            if (candidate == null) return 0;
            return fallbackId;
        }

        // ---- tab buttons --------------------------------------------------------------------

        public void SelectTab(StatTab tab)
        {
            // Public entry point for switching tabs; the chosen tab also applies to every later
            // refresh.
            currentTab = tab;
            UpdateTabVisual();
            PopulateList();
        }

        /// <summary>
        /// Same work as SelectTab, keeping the current tab.
        /// </summary>
        void RefreshList()
        {
            UpdateTabVisual();
            PopulateList();
        }

        void PopulateList()
        {
            // Rows are hidden first, so every early return below leaves an empty list instead of
            // stale rows.
            HideAllRows();
            if (creatureId == 0) return;

            // From here on the DataGame and Player singletons and the storage are used without
            // null checks, so they must exist whenever creatureId is non-zero.
            CommonData commonData = SingletonObject<DataGame>.Instance.CommonData;
            PropertyStorage storage = SingletonObject<Player>.Instance.Storage;

            CreatureData creature = commonData.GetCreature(creatureId);
            if (creature == null) return;
            // Status is looked up by class type plus data id; if none is found, nothing is shown.
            HeroStatusProperty parent = storage.GetHeroStatus(creature.Type, creatureId);
            if (parent == null) return;

            // Computed once per rebuild and shared by every STATS formatter below.
            BattleParameter bp = battleParamCalculator.Calculate(parent, storage, null, null);

            // Counts visible rows so far and is also the pool index of the next row.
            int row = 0;

            // Show the level against the class's own progress.
            if (currentTab == StatTab.WHOLE)
            {
                // The level comes from the class default status, using the same id formula as
                // ResolveCreatureId, and falls back to the shown creature's own status when that
                // default is missing.
                int classDataId = ((int)creature.Type - 1) * 100 + 1;
                HeroStatusProperty classStatus = storage.GetHeroStatus(creature.Type, classDataId) ?? parent;
                EnsureRows(row + 1);
                Row r = rows[row];
                r.obj.SetActive(true);
                r.name.text = SingletonObject<DataText>.Instance.GetText("TEXT_MENU_LEVEL");
                r.ability.text = classStatus.Level.ToString();
                // The level row has no help, which also disables any tooltip this pooled row
                // carried from a stat in an earlier rebuild.
                BindStatHelp(r, null);
                row++;
            }

            foreach (StatDef stat in STATS)
            {
                // WHOLE lists every entry in table order; the other tabs keep only entries of
                // their category.
                if (currentTab != StatTab.WHOLE && stat.category != currentTab) continue;

                string formatted = stat.format(bp, creature);
                // A formatter returning null drops its row, and later entries move up one slot.
                if (formatted == null) continue;

                // The pool grows by at most one row per visible entry; slots past the last visible
                // row stay hidden from HideAllRows.
                EnsureRows(row + 1);
                Row r = rows[row];
                r.obj.SetActive(true);
                r.name.text = SingletonObject<DataText>.Instance.GetText(AbilityLabelAlias(stat.ability));
                r.ability.text = formatted;
                BindStatHelp(r, stat.ability);
                row++;
            }
        }

        /// <summary>
        /// The help key defaults to TEXT_STATUS_HELP_ plus the enum name. The four elemental damage
        /// types share one key and the four elemental resists share another, and a null ability
        /// means no help at all.
        /// </summary>
        static void BindStatHelp(Row row, AbilityType? ability)
        {
            string help = ability.HasValue ? "TEXT_STATUS_HELP_" + ability.Value.ToString() : null;
            if (ability.HasValue)
            {
                switch (ability.Value)
                {
                    case AbilityType.FIRE_DAMAGE:
                    case AbilityType.COLD_DAMAGE:
                    case AbilityType.LIGHTNING_DAMAGE:
                    case AbilityType.CHAOS_DAMAGE:
                        help = "TEXT_STATUS_HELP_ELEMENT_SPECIFIC_DAMAGE";
                        break;
                    case AbilityType.FIRE_RESIST:
                    case AbilityType.COLD_RESIST:
                    case AbilityType.LIGHTNING_RESIST:
                    case AbilityType.CHAOS_RESIST:
                        help = "TEXT_STATUS_HELP_ELEMENT_SPECIFIC_RESIST";
                        break;
                }
            }

            // The tooltip component is added to the Name label on first need and reused after
            // that; when there is no help it is disabled instead of removed.
            DeskTooltipTrigger trigger = row.name.GetComponent<DeskTooltipTrigger>();
            if (help != null)
            {
                if (trigger == null) trigger = row.name.gameObject.AddComponent<DeskTooltipTrigger>();
                trigger.SetText(help, true, null);
            }
            if (trigger != null) trigger.enabled = help != null;
            // Follows help, so the label receives pointer events only while it has a tooltip.
            row.name.raycastTarget = help != null;
        }

        void EnsureRows(int count)
        {
            while (rows.Count < count)
            {
                GameObject obj;
                // Slot 0 is the template object itself and later slots are clones of it, so hiding
                // row 0 hides the template too.
                if (rows.Count == 0)
                    obj = listItemTemplate;
                else
                {
                    obj = Instantiate(listItemTemplate, listRoot);
                    // worldPositionStays false keeps the clone's local layout values under
                    // listRoot.
                    obj.transform.SetParent(listRoot, false);
                }
                rows.Add(WrapRow(obj));
            }
        }

        /// <summary>
        /// Requires children named exactly Name and Ability, each with a TextMeshProUGUI; neither
        /// lookup is checked for null.
        /// </summary>
        Row WrapRow(GameObject go)
        {
            return new Row
            {
                obj = go,
                name = go.transform.Find("Name").GetComponent<TextMeshProUGUI>(),
                ability = go.transform.Find("Ability").GetComponent<TextMeshProUGUI>(),
            };
        }

        void HideAllRows()
        {
            for (int i = 0; i < rows.Count; ++i) rows[i].obj.SetActive(false);
        }

        /// <summary>
        /// Exactly one of the four tab buttons gets the selected style, based on currentTab.
        /// </summary>
        void UpdateTabVisual()
        {
            SetTabSelected(btnWhole, currentTab == StatTab.WHOLE);
            SetTabSelected(btnAttack, currentTab == StatTab.ATTACK);
            SetTabSelected(btnDefense, currentTab == StatTab.DEFENSE);
            SetTabSelected(btnEtc, currentTab == StatTab.ETC);
        }

        // The four tab buttons act as toggles: the current tab keeps its selected look.
        void SetTabSelected(Button btn, bool selected) { DeskTabStyle.Apply(btn, selected, false); }

        // ---- resolution / wiring ------------------------------------------------------------

        void Resolve()
        {
            // Lookup paths are InnerFrame/MenuFrame/Button_* for the tabs, Button_Exit directly
            // under this object, and InnerFrame/ScrollRect/Content for the list. Serialized values
            // are never overwritten.
            Transform innerFrame = transform.Find("InnerFrame");
            Transform menuFrame = (null != innerFrame) ? innerFrame.Find("MenuFrame") : null;

            if (null == btnWhole && null != menuFrame) btnWhole = FindButton(menuFrame, "Button_Whole");
            if (null == btnAttack && null != menuFrame) btnAttack = FindButton(menuFrame, "Button_Attack");
            if (null == btnDefense && null != menuFrame) btnDefense = FindButton(menuFrame, "Button_Defense");
            if (null == btnEtc && null != menuFrame) btnEtc = FindButton(menuFrame, "Button_Etc");
            if (null == btnExit) btnExit = FindButton(transform, "Button_Exit");

            if (null == listRoot && null != innerFrame)
            {
                Transform scrollRect = innerFrame.Find("ScrollRect");
                Transform content = (null != scrollRect) ? scrollRect.Find("Content") : null;
                if (null != content)
                {
                    // The template is seeded only in this branch, so a serialized listRoot needs
                    // its own serialized template.
                    listRoot = content;
                    // Seed the per-row template from the existing PartyInfoListItem_1.
                    if (null == listItemTemplate)
                    {
                        Transform seeded = content.Find("PartyInfoListItem_1");
                        if (null != seeded) listItemTemplate = seeded.gameObject;
                    }
                }
            }

            // Includes inactive objects; the HeroPopup found here supplies the fallback class in
            // Refresh.
            if (null == heroPopup) heroPopup = FindFirstObjectByType<HeroPopup>(FindObjectsInactive.Include);
            // Set even when some lookups fail, so missing children are not searched for again.
            resolved = true;
        }

        Button FindButton(Transform parent, string childName)
        {
            Transform child = parent.Find(childName);
            return (null != child) ? child.GetComponent<Button>() : null;
        }

        void HookListeners()
        {
            // Called from Awake; the flag stops repeated calls from stacking onClick listeners.
            if (listenersHooked) return;

            HookTab(btnWhole, StatTab.WHOLE);
            HookTab(btnAttack, StatTab.ATTACK);
            HookTab(btnDefense, StatTab.DEFENSE);
            HookTab(btnEtc, StatTab.ETC);

            // Exit plays the popup sound when a SoundManager exists, then calls Hide(false).
            if (null != btnExit) btnExit.onClick.AddListener(() => { if (null != SingletonObject<SoundManager>.Instance) SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_EFFECT_POPUP"); Hide(false); });

            listenersHooked = true;
        }
        void HookTab(Button btn, StatTab tab)
        {
            if (null == btn) return;
            StatTab captured = tab;
            // Each tab click plays the button sound when a SoundManager exists, then switches
            // through SelectTab.
            btn.onClick.AddListener(() => {
                if (null != SingletonObject<SoundManager>.Instance) SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON");
                SelectTab(captured);
            });
        }

        // ---- stat table ---------------------------------------------------------------------

        class StatDef
        {
            /// <summary>
            /// ability supplies the row label key, through AbilityLabelAlias, and the help key;
            /// category picks the tab; format turns the computed BattleParameter into display text,
            /// and no entry here reads its CreatureData argument.
            /// </summary>
            public AbilityType ability;
            public StatTab category;
            public bool alwaysShow;
            public Func<BattleParameter, double> raw;
            public Func<BattleParameter, CreatureData, string> format;
        }

        class Row
        {
            public GameObject obj;
            /// <summary>
            /// name and ability are the row's Name and Ability labels; obj is switched on and off
            /// for visibility.
            /// </summary>
            public TextMeshProUGUI name;
            public TextMeshProUGUI ability;
        }

        /// <summary>
        /// ATTACK, DEFENSE and ETC match StatDef.category; no entry uses WHOLE, which stands for
        /// all categories.
        /// </summary>
        public enum StatTab
        {
            WHOLE = 0,
            ATTACK = 1,
            DEFENSE = 2,
            ETC = 3,
        }

        /// <summary>
        /// Table order is display order, both within a tab and on WHOLE. Units differ per entry:
        /// CriticalProb 1234 shows as 12.34% (times 0.01), Penetration 0.2 as 20.0% (times 100),
        /// CriticalDamage is multiplied by 100 before ToDamageString, attack speed is shown against
        /// MaxAttackSpeed, and armor adds its reduction percent only while a Battle instance
        /// exists. Most other entries pass through Pct1 unchanged.
        /// </summary>
        readonly static StatDef[] STATS = new StatDef[]
        {
            //공격력
            new StatDef { ability = AbilityType.DAMAGE, category = StatTab.ATTACK, alwaysShow = true, raw = bp => bp.Damage,
                format = (bp, cd) => Flat(bp.Damage) },
            new StatDef { ability = AbilityType.ADDITIONAL_DAMAGE, category = StatTab.ATTACK, raw = bp => bp.AdditionalDamage,
                format = (bp, cd) => Pct1(bp.AdditionalDamage) },
            new StatDef { ability = AbilityType.ELEMENT_DAMAGE, category = StatTab.ATTACK, raw = bp => bp.ElementDamage,
                format = (bp, cd) => Pct1(bp.ElementDamage) },
            //치명타 확률
            new StatDef { ability = AbilityType.CRITICAL_PROB, category = StatTab.ATTACK, alwaysShow = true, raw = bp => bp.CriticalProb,
                format = (bp, cd) => (bp.CriticalProb * 0.01).ToString("N2") + "%" },
            //치명타 배율
            new StatDef { ability = AbilityType.CRITICAL_DAMAGE, category = StatTab.ATTACK, alwaysShow = true, raw = bp => bp.CriticalDamage,
                format = (bp, cd) => (bp.CriticalDamage * 100.0).ToDamageString() + "%" },
            new StatDef { ability = AbilityType.PENETRATION, category = StatTab.ATTACK, raw = bp => bp.Penetration,
                format = (bp, cd) => Pct1(bp.Penetration * 100.0) },
            new StatDef { ability = AbilityType.ATTACK_SPEED, category = StatTab.ATTACK, alwaysShow = true, raw = bp => bp.AttackSpeed,
                format = (bp, cd) => (bp.AttackSpeed * 100.0).ToString("N1") + "% / " + (BattleParameterCalculator.MaxAttackSpeed * 100.0).ToString("N0") + "%" },
            new StatDef { ability = AbilityType.CAST_SPEED, category = StatTab.ATTACK, raw = bp => bp.CastSpeed,
                format = (bp, cd) => Pct1(bp.CastSpeed) },
            new StatDef { ability = AbilityType.SKILL_DAMAGE, category = StatTab.ATTACK, alwaysShow = true, raw = bp => bp.SkillDamage,
                format = (bp, cd) => (bp.SkillDamage * 100.0).ToString("N0") + "%" },
            new StatDef { ability = AbilityType.SKILL_RANGE, category = StatTab.ATTACK, raw = bp => bp.SkillRange,
                format = (bp, cd) => Pct1(bp.SkillRange) },
            new StatDef { ability = AbilityType.SKILL_AREA, category = StatTab.ATTACK, raw = bp => bp.SkillArea,
                format = (bp, cd) => Pct1(bp.SkillArea) },
            new StatDef { ability = AbilityType.FIRE_DAMAGE, category = StatTab.ATTACK, raw = bp => bp.FireDamage,
                format = (bp, cd) => Pct1(bp.FireDamage) },
            new StatDef { ability = AbilityType.COLD_DAMAGE, category = StatTab.ATTACK, raw = bp => bp.ColdDamage,
                format = (bp, cd) => Pct1(bp.ColdDamage) },
            new StatDef { ability = AbilityType.LIGHTNING_DAMAGE, category = StatTab.ATTACK, raw = bp => bp.LightningDamage,
                format = (bp, cd) => Pct1(bp.LightningDamage) },
            new StatDef { ability = AbilityType.CHAOS_DAMAGE, category = StatTab.ATTACK, raw = bp => bp.ChaosDamage,
                format = (bp, cd) => Pct1(bp.ChaosDamage) },
            //생명력
            new StatDef { ability = AbilityType.HP, category = StatTab.DEFENSE, alwaysShow = true, raw = bp => bp.Hp,
                format = (bp, cd) => Flat(bp.Hp) },
            new StatDef { ability = AbilityType.ARMOR, category = StatTab.DEFENSE, alwaysShow = true, raw = bp => bp.Armor,
                format = (bp, cd) => (null != SingletonObject<Battle>.Instance)
                    ? bp.Armor.ToString("N0") + " (" + (SingletonObject<Battle>.Instance.GetArmorReduction(bp.Armor) * 100.0).ToString("N0") + "%)"
                    : bp.Armor.ToString("N0") },
            new StatDef { ability = AbilityType.CRITICAL_RESIST, category = StatTab.DEFENSE, alwaysShow = true, raw = bp => bp.CriticalResist,
                format = (bp, cd) => (bp.CriticalResist * 0.01).ToString("N1") + "%" },
            new StatDef { ability = AbilityType.DAMAGE_REDUCTION, category = StatTab.DEFENSE, raw = bp => bp.DamageReduction,
                format = (bp, cd) => Pct1(bp.DamageReduction) },
            new StatDef { ability = AbilityType.DODGE, category = StatTab.DEFENSE, raw = bp => bp.Dodge,
                format = (bp, cd) => Pct1(bp.Dodge) },
            new StatDef { ability = AbilityType.BLOCK, category = StatTab.DEFENSE, raw = bp => bp.Block,
                format = (bp, cd) => Pct1(bp.Block) },
            new StatDef { ability = AbilityType.ELEM_RESIST, category = StatTab.DEFENSE, raw = bp => bp.ElemResist,
                format = (bp, cd) => Pct1(bp.ElemResist) },
            new StatDef { ability = AbilityType.FIRE_RESIST, category = StatTab.DEFENSE, raw = bp => bp.FireResist,
                format = (bp, cd) => Pct1(bp.FireResist) },
            new StatDef { ability = AbilityType.COLD_RESIST, category = StatTab.DEFENSE, raw = bp => bp.ColdResist,
                format = (bp, cd) => Pct1(bp.ColdResist) },
            new StatDef { ability = AbilityType.LIGHTNING_RESIST, category = StatTab.DEFENSE, raw = bp => bp.LightningResist,
                format = (bp, cd) => Pct1(bp.LightningResist) },
            new StatDef { ability = AbilityType.CHAOS_RESIST, category = StatTab.DEFENSE, raw = bp => bp.ChaosResist,
                format = (bp, cd) => Pct1(bp.ChaosResist) },
            //그외
            new StatDef { ability = AbilityType.MOVE_SPEED, category = StatTab.ETC, alwaysShow = true, raw = bp => bp.MoveSpeed,
                format = (bp, cd) => Pct1(bp.MoveSpeed * 100.0) },
            new StatDef { ability = AbilityType.CDR, category = StatTab.ETC, raw = bp => bp.Cdr,
                format = (bp, cd) => Pct1(bp.Cdr) },
            new StatDef { ability = AbilityType.DURATION, category = StatTab.ETC, raw = bp => bp.Duration,
                format = (bp, cd) => Pct1(bp.Duration) },
            new StatDef { ability = AbilityType.LIFE_STEAL, category = StatTab.ETC, raw = bp => bp.LifeSteal,
                format = (bp, cd) => Pct1(bp.LifeSteal) },
            new StatDef { ability = AbilityType.HP_REGEN, category = StatTab.ETC, raw = bp => bp.HpRegen,
                format = (bp, cd) => Pct1(bp.HpRegen) },
            new StatDef { ability = AbilityType.SKILL_HEAL, category = StatTab.ETC, raw = bp => bp.SkillHeal,
                format = (bp, cd) => Pct1(bp.SkillHeal) },
        };
    }
}
