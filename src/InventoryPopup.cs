/*
 * Runs an in-battle inventory panel with three parts: equipment slots for the selected hero class,
 * four display-only skill slots with live cooldown overlays, and a bag grid that can grow. Awake
 * and OnEnable find scene children by name, wrap each one in a private Slot record and subscribe
 * to static Player and CubePopup events. Those events, together with the class, tab and sort
 * buttons, call RefreshEquip, RefreshSkills and RefreshInventory, which rebind the slots from the
 * Player's storage. Clicks reach the handlers through relay components, and the handler chosen for
 * a right click depends on which side panel is open. Update polls which side panels are open and
 * redraws the skill cooldowns every frame.
 */
using System;
using System.Collections.Generic;
using GameStruct;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TordeTec
{
    // Path of Exile식 단축 인벤토리 (BATTLE InnerFrame의 EquipFrame/SkillFrame/InventoryFrame).
    // 마우스오버=툴팁, 우클릭=장착/착용해제/보관, Alt+좌클릭=잠금.
    public class InventoryPopup : PopupBase
    {
        /// <summary>
        /// Index i of this array is also the index into equipSlots and the suffix of the scene
        /// child "Equip_" + name. RefreshEquip queries storage with the same string, and the click
        /// handlers receive the index. All lookups go through this one array, so the order only
        /// decides which array position holds which scene child.
        /// </summary>
        private static readonly string[] EquipSlotTypes = new string[]
        {
            "WEAPON", "SUB_WEAPON",
            "HELMET", "GLOVES", "RING",
            "NECKLACE", "ARMOR", "PANTS",
            "BELT", "SHOES", "EARRING", "BRACELET"
        };

        // 프레임 색상은 장착 종류가 아닌 "등급"으로 결정 (ItemFrame 스프라이트).
        // 보석/각성/식료품 등 grade enum -> GradeFrame 인덱스(0=기본).
        private static readonly string[] GradeFrame = new string[]
        {
            "ItemFrame03_Gray",      // 00 기본
            "ItemFrame03_Green",     // 01
            "ItemFrame03_Blue",      // 02
            "ItemFrame03_Orange",    // 03
            "ItemFrame03_Red",       // 04
            "ItemFrame03_Purple",    // 05
            "ItemFrame03_Yellow",    // 06
            "ItemFrame03_Hologram",  // 07
        };
        /// <summary>
        /// Used for empty cells, for out-of-range grade indices and for items with no grade data.
        /// It is the same sprite as grade index 0, so an empty cell and a base-grade item share a
        /// frame.
        /// </summary>
        private const string EmptyFrame = "ItemFrame03_Gray";
        /// <summary>
        /// Atlas that SetFrame reads every frame sprite from, both GradeFrame entries and
        /// EmptyFrame.
        /// </summary>
        private const string FrameAtlas = "UI_Frame";
        /// <summary>
        /// Atlas for skill icons, looked up by the IconImg field of the skill data.
        /// </summary>
        private const string SkillAtlas = "UI_SkillIcon";
        // 추가 버튼에 쓸 만한 아이콘 후보 (첫 번째로 존재하는 스프라이트 사용). 없으면 아이콘 없이 표시.
        private static readonly string[] PlusIconCandidates = new string[] { "mark00", "PictoIcon_Plus_1", "icon_plus", "btn_plus", "plus", "icon_add" };

        /// <summary>
        /// Applied to every unlocked class button whether or not it is selected. The selected class
        /// is shown by making its button non-interactable, not by a colour.
        /// </summary>
        private static readonly Color SelectedClassColor = Color.white;

        // ---- serialized (auto-resolved by name when unset) ----
        [Header("오버라이드 (비우면 이름으로 자동 탐색)")]
        [SerializeField] private Button btnStatus;
        /// <summary>
        /// When left empty, this is found by type, including inactive objects, in both Resolve and
        /// SelectClass.
        /// </summary>
        [SerializeField] private StatusPopup statusPopup;
        [SerializeField] private Button btnExit;
        /// <summary>
        /// Button index i selects CreatureType (1 + i). Resolve rebuilds the whole array by name
        /// whenever it is null or shorter than ClassButtonNames.
        /// </summary>
        [SerializeField] private Button[] classButtons;
        /// <summary>
        /// Every name lookup for the slot frames and tab buttons starts here, and the resolved flag
        /// becomes true only once this is set.
        /// </summary>
        [SerializeField] private Transform innerFrame;

        /// <summary>
        /// The order must follow CreatureType values KNIGHT = 1 through MAGE = 5. HookListeners
        /// maps button i to (CreatureType)(1 + i), and SelectClass maps a type back to the index
        /// (int)type - 1.
        /// </summary>
        private static readonly string[] ClassButtonNames = new string[]
        {
            "Button_Knight", "Button_Warrior", "Button_Assassin", "Button_Archer", "Button_Mage"
        };

        // ---- runtime ----
        private CreatureType currentClass = CreatureType.KNIGHT;
        /// <summary>
        /// Holds the class selection that is shared with the surrounding layout. OnEnable and Show
        /// read it, and SelectClass writes it back.
        /// </summary>
        private BattlePopupLayoutController layout;
        /// <summary>
        /// One entry per EquipSlotTypes name, built once. An entry stays null when its scene child
        /// is missing, and every loop skips null entries.
        /// </summary>
        private Slot[] equipSlots;
        /// <summary>
        /// Fixed at four entries. An entry stays null when its SkillSlot_ child is missing.
        /// </summary>
        private Slot[] skillSlots;

        /// <summary>
        /// Parent of every cloned cell and of the Expand tile, so the grid layout on this object
        /// arranges them.
        /// </summary>
        private RectTransform invContent;       // InventoryFrame/Viewport/Content
        private GameObject invCellTemplate;     // Content > Cell (template, disabled)
        /// <summary>
        /// The list only grows. A cell's list index is its grid position, and EnsureInventorySlots
        /// captures that index in the cell's click handlers.
        /// </summary>
        private readonly List<Slot> invSlots = new List<Slot>();
        /// <summary>
        /// The tile that opens the growth menu. RefreshInventory moves it after the last cell each
        /// time it rebinds.
        /// </summary>
        private Slot expandSlot;

        /// <summary>
        /// Set from whether innerFrame was found. While it is false, every OnEnable runs Resolve
        /// again.
        /// </summary>
        private bool resolved;
        /// <summary>
        /// Awake and OnEnable both call Subscribe. This flag stops the handlers from being added
        /// twice to the static events, and it tells Unsubscribe whether there is anything to
        /// remove.
        /// </summary>
        private bool subscribed;
        /// <summary>
        /// Taken from the first TextMeshPro component found in the scene. Cooldown labels without a
        /// font, cube marks and count labels use it.
        /// </summary>
        private TMP_FontAsset _skillFont;

        /// <summary>
        /// Resolve has to run before HookListeners, because the status, exit and class buttons it
        /// wires are only found by Resolve.
        /// </summary>
        private void Awake()
        {
            Resolve();
            HookListeners();
            Subscribe();
        }

        /// <summary>
        /// Clearing _menuSelectionInitialized makes the next Update restyle all four menu buttons.
        /// Zeroing the refresh time makes the first Update write the cooldown text at once.
        /// SelectClass then rebinds every slot for the class held by the layout.
        /// </summary>
        public override void OnEnable()
        {
            base.OnEnable();
            _menuSelectionInitialized = false;
            _nextCooldownTextRefresh = 0f;
            if (!resolved)
            {
                Resolve();
            }
            Subscribe();
            if (layout != null)
            {
                currentClass = layout.SelectedClass;
            }
            SelectClass(currentClass);
        }

        /// <summary>
        /// Stops event-driven refreshes while the panel is hidden. The event handlers also check
        /// activeInHierarchy as a second guard.
        /// </summary>
        private void OnDisable()
        {
            Unsubscribe();
            // Removes new-item markers the player has seen once the panel closes.
            if (SingletonObject<Player>.Instance != null)
            {
                SingletonObject<Player>.Instance.ClearInventoryNewMarks();
            }
            // The warehouse panel, cube window, trade vessel panel and deposit confirm overlay all
            // close together with the inventory.
            if (warehousePopup != null && warehousePopup.gameObject.activeSelf)
            {
                warehousePopup.gameObject.SetActive(false);
            }
            CubePopup.CloseIfOpen();
            TradeVesselPopup.CloseIfOpen();
            HideDepositConfirm();
        }

        /// <summary>
        /// The static Player and CubePopup events would otherwise keep calling handlers on a
        /// destroyed component.
        /// </summary>
        private void OnDestroy()
        {
            Unsubscribe();
        }

        /// <summary>
        /// When the panel is already active, SetActive(true) does not fire OnEnable again, so this
        /// method re-selects the class itself to force a full rebind.
        /// </summary>
        public void Show()
        {
            if (!gameObject.activeSelf)
            {
                gameObject.SetActive(true);
            }
            else
            {
                SelectClass(layout != null ? layout.SelectedClass : currentClass);
            }
        }

        /// <summary>
        /// Types outside KNIGHT..MAGE are ignored. A class that is still locked falls back to
        /// KNIGHT, and KNIGHT's own unlock state is not checked.
        /// </summary>
        public void SelectClass(CreatureType type)
        {
            if (type < CreatureType.KNIGHT || type > CreatureType.MAGE)
            {
                return;
            }
            if (SingletonObject<Player>.Instance != null && !SingletonObject<Player>.Instance.IsClassUnlocked(type))
            {
                type = CreatureType.KNIGHT;
            }

            currentClass = type;
            if (layout != null)
            {
                layout.SetSelectedClass(type);
            }

            // Turns the enum into a button index. For example, MAGE (5) becomes index 4, which
            // greys out the fifth button as the current selection.
            int selectedIndex = (int)type - 1;
            RefreshClassButtonStates(selectedIndex, GetClassUnlockMask());

            RefreshAll();

            // Status panel shows the selected hero's status too.
            if (statusPopup == null)
            {
                // Looked up again here because the status panel may not have existed when Resolve
                // ran.
                statusPopup = UnityEngine.Object.FindFirstObjectByType<StatusPopup>(FindObjectsInactive.Include);
            }
            // The status panel is only redirected to the new class while it is visible. A hidden
            // status panel is left closed.
            if (statusPopup != null && statusPopup.gameObject.activeSelf)
            {
                statusPopup.Show(currentClass);
            }
        }

        // ---------------- refresh ----------------

        private void RefreshAll()
        {
            // All three rebinds read currentClass, so SelectClass has to set it before calling
            // this method.
            RefreshEquip();
            RefreshSkills();
            RefreshInventory();
        }

        /// <summary>
        /// With no player or storage, every equipment slot is bound as empty.
        /// </summary>
        private void RefreshEquip()
        {
            if (equipSlots == null) return;
            PropertyStorage storage = (SingletonObject<Player>.Instance != null) ? SingletonObject<Player>.Instance.Storage : null;
            for (int i = 0; i < equipSlots.Length; i++)
            {
                if (equipSlots[i] == null) continue;
                // Asks storage for the gear equipped on currentClass in the slot type with the
                // same index. Null means the slot is empty.
                GearInstanceProperty gear = (storage != null) ? storage.GetEquippedGearBySlot(currentClass, EquipSlotTypes[i]) : null;
                BindGear(equipSlots[i], gear);
            }
        }

        /// <summary>
        /// A slot is locked when its index is at or above the unlocked count, and a locked slot is
        /// treated as holding skill 0. With no player the count defaults to 4. For example, a count
        /// of 2 leaves slots 2 and 3 showing the lock icon and no skill.
        /// </summary>
        private void RefreshSkills()
        {
            if (skillSlots == null) return;
            ActionSkillDeckProperty deck = (SingletonObject<Player>.Instance != null) ? SingletonObject<Player>.Instance.GetClassSkillDeck(currentClass) : null;
            CommonData cd = (SingletonObject<DataGame>.Instance != null) ? SingletonObject<DataGame>.Instance.CommonData : null;
            int unlockedSlots = (SingletonObject<Player>.Instance != null) ? SingletonObject<Player>.Instance.GetActionSkillSlotCount() : 4;

            for (int i = 0; i < skillSlots.Length; i++)
            {
                if (skillSlots[i] == null) continue;
                bool locked = i >= unlockedSlots;
                // Reads the deck's skill id for this index, but only when the slot is unlocked and
                // the index fits the deck. In every other case the id is 0, which means no skill.
                int skillId = (!locked && deck != null && deck.SkillIdList != null && i < deck.SkillIdList.Length) ? deck.SkillIdList[i] : 0;
                Sprite sp = null;
                if (skillId > 0 && cd != null)
                {
                    var sdata = cd.GetSkillData(currentClass, skillId);
                    if (sdata != null)
                    {
                        // The icon stays null when the skill data is missing or the atlas has no
                        // sprite by that name. SetIcon then hides the icon object.
                        sp = SingletonObject<ResourceManager>.Instance.GetSpriteFromAtlas(SkillAtlas, sdata.IconImg);
                    }
                }
                // 스킬은 프레임을 쓰지 않는다 (해금된 빈 슬롯도 프레임이 아이콘을 가리지 않게).
                SetIcon(skillSlots[i], sp);
                // Clears any cooldown fill, activation overlay and text left from the previous
                // class. Update repaints them on the next frame.
                ResetSkillVisual(skillSlots[i]);
                if (skillSlots[i].skillLock != null)
                {
                    // Fetches the lock sprite here when WrapSlot could not load it earlier.
                    if (locked && skillSlots[i].skillLock.sprite == null && SingletonObject<ResourceManager>.Instance != null)
                    {
                        skillSlots[i].skillLock.sprite = SingletonObject<ResourceManager>.Instance.GetSpriteFromAtlas("UI_CommonIcon", "Lock32x32");
                    }
                    // The image is enabled only when it has a sprite, and the object is active
                    // only for locked slots.
                    skillSlots[i].skillLock.enabled = skillSlots[i].skillLock.sprite != null;
                    skillSlots[i].skillLock.gameObject.SetActive(locked);
                    if (locked)
                    {
                        // Moved to the end of the sibling list so the lock is drawn above the
                        // icon, mask and cooldown text.
                        skillSlots[i].skillLock.transform.SetAsLastSibling();
                    }
                }
                if (skillSlots[i].tip != null)
                {
                    // The tooltip is enabled only for an unlocked slot that holds a real skill.
                    skillSlots[i].tip.SetSkill(currentClass, skillId, !locked && skillId > 0);
                }
            }
        }

        /// <summary>
        /// Builds the list of (cell, entry) pairs for bag entries, sizes the grid, then clears
        /// every cell before binding each pair.
        /// </summary>
        private void RefreshInventory()
        {
            if (invContent == null) return;

            Player player = SingletonObject<Player>.Instance;
            PropertyStorage storage = (player != null) ? player.Storage : null;
            if (player == null || storage == null)
            {
                // Without a player, the grid shows 25 empty cells so the panel still has a body.
                EnsureInventorySlots(25);
                for (int i = 0; i < invSlots.Count; i++) BindGear(invSlots[i], null);
                return;
            }

            // The layout is reconciled first, so the entries read on the next line match the
            // player's current holdings.
            player.ReconcileInventoryLayout();
            List<InventorySlotProperty> entries = storage.GetInventoryLayout();
            int fixedCapacity = player.GetInventoryCapacity();
            var ordered = new List<KeyValuePair<int,InventorySlotProperty>>();
            int lastVisible = -1;

            // The All tab places each entry at its stored slot number, so gaps between items stay
            // visible. The other tabs sort the entries by slot and pack the matches from cell 0.
            // For example, Weapon matches at slots 3, 7 and 12 go to cells 0, 1 and 2.
            if (currentTab == InvTab.All)
            {
                for (int i = 0; i < entries.Count; i++)
                {
                    InventorySlotProperty e = entries[i];
                    if (e.Container != 0) continue; // 0 = 가방
                    ordered.Add(new KeyValuePair<int, InventorySlotProperty>(e.Slot, e));
                    if (e.Slot > lastVisible) lastVisible = e.Slot;
                }
            }
            else
            {
                var filtered = new List<InventorySlotProperty>(entries);
                // Sorts a copy of the list, so the storage's own entry order is left unchanged.
                filtered.Sort((x, y) => x.Slot.CompareTo(y.Slot));
                int dense = 0;
                for (int i = 0; i < filtered.Count; i++)
                {
                    if (filtered[i].Container != 0) continue;
                    if (!MatchesTab(filtered[i])) continue;
                    ordered.Add(new KeyValuePair<int, InventorySlotProperty>(dense, filtered[i]));
                    lastVisible = dense;
                    dense++;
                }
            }

            // 가방 용량만큼은 항상 보이고, 그 너머는 물건이 실제로 들어 있는 마지막 칸까지만 늘어난다
            // (필터 탭은 정렬 뒤 밀도(dense) 기준으로 같은 규칙을 적용).
            int visible = Mathf.Max(fixedCapacity, lastVisible + 1);
            // For example, a capacity of 30 with the last item at slot 34 gives 35 cells. An empty
            // bag still gives 30 cells.
            EnsureInventorySlots(visible);

            // Every cell is cleared first, so a cell whose entry disappeared does not keep a stale
            // item. In filtered tabs an unfilled cell gets dragSlot -1, and the click and drag
            // code treats -1 as no bag slot.
            for (int i = 0; i < invSlots.Count; i++)
            {
                BindGear(invSlots[i], null);
                invSlots[i].dragSlot = (currentTab == InvTab.All) ? i : -1;
            }

            // New-item dots: mark at most as many cells per item kind as the player has new units of it.
            var newItemRendered = new Dictionary<long, int>();
            for (int e = 0; e < ordered.Count; e++)
            {
                int cell = ordered[e].Key;
                InventorySlotProperty entry = ordered[e].Value;
                // Skips entries whose cell falls outside the grid that was built.
                if (cell < 0 || cell >= invSlots.Count) continue;
                // This is always the real bag slot number, even in a filtered tab. Locks, splits
                // and deposits act on the stored slot, not on the cell shown.
                invSlots[cell].dragSlot = entry.Slot;
                if (entry.Kind == 0) // 0 = 장비
                {
                    GearInstanceProperty gear = storage.GetGearInstance(entry.GearInstanceId);
                    // Equipped gear is left out of the bag view, so a layout entry that points at
                    // equipped gear shows as an empty cell.
                    if (gear != null && gear.EquippedCreatureType == CreatureType.NONE)
                    {
                        BindGear(invSlots[cell], gear);
                    }
                }
                else
                {
                    ItemType itype = (ItemType)entry.ItemType;
                    // The check is made per cell in cell order, so the first cells of an item kind
                    // get the dots.
                    bool showNew = ShouldShowNewItem(itype, entry.ItemId, newItemRendered);
                    BindItem(invSlots[cell], itype, entry.ItemId, entry.Count, showNew, entry.Locked);
                }
            }

            // Keep the expand tile after the last cell.
            if (expandSlot != null)
            {
                // New cells are appended after the Expand tile, so it has to be moved back to the
                // end on each refresh.
                expandSlot.frame.transform.SetAsLastSibling();
            }
        }

        /// <summary>
        /// Packs the type into the bits above bit 20 and the id into the low bits. For example, a
        /// type value of 3 with id 7 gives (3 &lt;&lt; 20) | 7 = 3145735.
        /// </summary>
        private static long ItemKey(ItemType type, int id)
        {
            return ((long)type << 20) | (uint)id;
        }

        // True while a NEW dot should be shown for this item kind (at most count renders per kind).
        private bool ShouldShowNewItem(ItemType type, int id, Dictionary<long, int> rendered)
        {
            // Returns false when there is no player or no map. Otherwise it allows one dot per new
            // unit the player has. For example, with GetNewItemCount returning 2 and three cells
            // of that item, the first two cells get a dot and the third does not.
            if (SingletonObject<Player>.Instance == null || rendered == null)
            {
                return false;
            }
            int total = SingletonObject<Player>.Instance.GetNewItemCount(type, id);
            if (total <= 0)
            {
                return false;
            }
            long key = ItemKey(type, id);
            int shown = rendered.ContainsKey(key) ? rendered[key] : 0;
            if (shown >= total)
            {
                return false;
            }
            // Counts this cell against the item kind, so the later cells compare against the
            // updated count.
            rendered[key] = shown + 1;
            return true;
        }

        /// <summary>
        /// Gear entries are kind 0 and material entries are kind 1. Material accepts only kind 1.
        /// Every other tab accepts only gear that resolves in storage and whose slot type maps to
        /// that tab.
        /// </summary>
        private bool MatchesTab(InventorySlotProperty e)
        {
            switch (currentTab)
            {
                case InvTab.All: return true;
                case InvTab.Material: return e.Kind == 1;
                default:
                    if (e.Kind != 0) return false;
                    PropertyStorage st = (SingletonObject<Player>.Instance != null) ? SingletonObject<Player>.Instance.Storage : null;
                    GearInstanceProperty g = (st != null) ? st.GetGearInstance(e.GearInstanceId) : null;
                    // Gear that cannot be found in storage never matches a gear tab.
                    return g != null && SlotTypeCategory(g.SlotType) == currentTab;
            }
        }

        /// <summary>
        /// Maps a gear slot string to a tab. An unknown slot type maps to Material, but MatchesTab
        /// rejects gear on the Material tab, so such gear only ever appears in the All tab.
        /// </summary>
        private static InvTab SlotTypeCategory(string slotType)
        {
            switch (slotType)
            {
                case "WEAPON": return InvTab.Weapon;
                case "SUB_WEAPON": return InvTab.Sub;
                case "HELMET": case "GLOVES": case "ARMOR":
                case "PANTS": case "BELT": case "SHOES": return InvTab.Armor;
                case "RING": case "NECKLACE": case "EARRING": case "BRACELET": return InvTab.Accessory;
                default: return InvTab.Material;
            }
        }

        /// <summary>
        /// The tab index from the button's position is cast straight to InvTab, so TabNames and
        /// InvTab have to stay in the same order.
        /// </summary>
        private void SetTab(InvTab tab)
        {
            PlayButtonSfx();
            currentTab = tab;
            UpdateTabVisuals();
            RefreshInventory();
        }

        /// <summary>
        /// Exactly one button is styled as selected: the one whose index equals the current tab's
        /// value.
        /// </summary>
        private void UpdateTabVisuals()
        {
            if (tabButtons == null) return;
            for (int i = 0; i < tabButtons.Length; i++)
            {
                SetTabSelected(tabButtons[i], i == (int)currentTab);
            }
        }

        /// <summary>
        /// The open state of each panel is polled every frame. A button is restyled only when its
        /// state has changed, or on the first pass after OnEnable clears _menuSelectionInitialized.
        /// The cached values are stored afterwards.
        /// </summary>
        private void UpdateMenuSelectionVisuals()
        {
            bool warehouseOpen = WarehousePopup.IsOpen;
            bool blacksmithOpen = CubePopup.IsBuildingOpen(CubePopup.Building.BLACKSMITH);
            bool mageTowerOpen = CubePopup.IsBuildingOpen(CubePopup.Building.MAGETOWER);
            bool tradeVesselOpen = TradeVesselPopup.IsOpen;
            if (!_menuSelectionInitialized || warehouseOpen != _warehouseSelected)
            {
                SetMenuSelected(btnWarehouse, warehouseOpen);
            }
            if (!_menuSelectionInitialized || blacksmithOpen != _blacksmithSelected)
            {
                SetMenuSelected(btnBlacksmith, blacksmithOpen);
            }
            if (!_menuSelectionInitialized || mageTowerOpen != _mageTowerSelected)
            {
                SetMenuSelected(btnMageTower, mageTowerOpen);
            }
            if (!_menuSelectionInitialized || tradeVesselOpen != _tradeVesselSelected)
            {
                SetMenuSelected(btnTradeVessel, tradeVesselOpen);
            }
            _warehouseSelected = warehouseOpen;
            _blacksmithSelected = blacksmithOpen;
            _mageTowerSelected = mageTowerOpen;
            _tradeVesselSelected = tradeVesselOpen;
            _menuSelectionInitialized = true;
        }

        /// <summary>
        /// Menu buttons pass true and tab buttons pass false to the same shared style call.
        /// </summary>
        private void SetMenuSelected(Button btn, bool selected)
        {
            DeskTabStyle.Apply(btn, selected, true);
        }

        private void SetTabSelected(Button btn, bool selected)
        {
            DeskTabStyle.Apply(btn, selected, false);
        }

        /// <summary>
        /// These cached open states let UpdateMenuSelectionVisuals skip restyling when nothing has
        /// changed.
        /// </summary>
        private bool _menuSelectionInitialized;
        private bool _warehouseSelected;
        private bool _blacksmithSelected;
        private bool _mageTowerSelected;
        private bool _tradeVesselSelected;
        /// <summary>
        /// Kept in unscaled time, so the 0.1 second text throttle keeps running when the game's
        /// time scale is changed or is 0.
        /// </summary>
        private float _nextCooldownTextRefresh;

        // 스킬 쿨타임 표시(마스크 fill)를 매 프레임, 남은 시간 텍스트는 0.1초마다 갱신한다.
        private void Update()
        {
            UpdateMenuSelectionVisuals();
            // Computed before the early returns below, so the throttle clock moves even on frames
            // that draw no skills.
            bool refreshCooldownText = Time.unscaledTime >= _nextCooldownTextRefresh;
            if (refreshCooldownText)
            {
                _nextCooldownTextRefresh = Time.unscaledTime + 0.1f;
            }

            if (skillSlots == null) return;
            // Without a battle there is no hero unit to read cooldowns from, so all cooldown
            // visuals are cleared.
            if (SingletonObject<Battle>.Instance == null)
            {
                ClearSkillCooldownVisuals();
                return;
            }
            BattleUnit heroUnit = SingletonObject<Battle>.Instance.GetHeroBattleUnit(currentClass);
            ActionSkillDeckProperty deck = (SingletonObject<Player>.Instance != null) ? SingletonObject<Player>.Instance.GetClassSkillDeck(currentClass) : null;

            for (int i = 0; i < skillSlots.Length; i++)
            {
                Slot s = skillSlots[i];
                if (s == null) continue;
                // Reads the deck id directly. A slot with id 0, or with no hero unit, gets its
                // visuals reset.
                int skillId = (deck != null && deck.SkillIdList != null && i < deck.SkillIdList.Length) ? deck.SkillIdList[i] : 0;
                if (skillId == 0 || heroUnit == null)
                {
                    ResetSkillVisual(s);
                    continue;
                }
                SkillInfo info = heroUnit.GetSkillInfo(skillId);
                if (info == null || info.skillData == null)
                {
                    ResetSkillVisual(s);
                    continue;
                }

                // The full cooldown length in seconds comes from the skill's data, and the time
                // since use comes from the unit's SkillInfo.
                float total = info.skillData.Cooltime;
                // 패시브/토글형 카운트다운 리셋 스킬만 액티베이션 표시.
                bool activeSkill = info.activated && (info.skillData.ActionType == SkillActionType.Passive ||
                                                      info.skillData.ActionType == SkillActionType.OneTime ||
                                                      info.skillData.ActionType == SkillActionType.CountDownReset);
                // An activated Passive, OneTime or CountDownReset skill shows the activation
                // overlay with no fill or text. Any other skill, or one that is not activated,
                // falls through to the cooldown drawing.
                if (activeSkill)
                {
                    if (s.activation != null) s.activation.SetActive(true);
                    if (s.mask != null) s.mask.fillAmount = 0f;
                    if (s.cooltimeText != null) s.cooltimeText.text = "";
                    continue;
                }
                if (s.activation != null) s.activation.SetActive(false);

                // passedTime은 "남은 쿨타임"이 아니라 "사용 후 지난 시간"이다.
                float remaining = total - (float)info.passedTime;
                // For example, a Cooltime of 10 with a passedTime of 3 leaves 7 seconds, a fill of
                // 0.7 and the text "7.0s". A passedTime of 12 leaves -2, so the fill is 0. A total
                // of 0 or less also gives a fill of 0.
                float fill = (total <= 0f || remaining <= 0f) ? 0f : remaining / total;
                if (s.mask != null) s.mask.fillAmount = fill;
                if (refreshCooldownText && s.cooltimeText != null)
                {
                    // Less than 0.1 seconds remaining shows an empty label, so "0.0s" never
                    // flickers at the end of the cooldown.
                    string newCooldownText = (remaining < 0.1f) ? "" : string.Format("{0:0.0}s", remaining);
                    // The text is assigned only when it changes, so the TextMeshPro mesh is not
                    // rebuilt on every tick.
                    if (s.cooltimeText.text != newCooldownText)
                    {
                        s.cooltimeText.text = newCooldownText;
                    }
                }
            }
        }

        /// <summary>
        /// Resets every skill slot. ResetSkillVisual skips the null entries.
        /// </summary>
        private void ClearSkillCooldownVisuals()
        {
            if (skillSlots == null)
            {
                return;
            }
            for (int i = 0; i < skillSlots.Length; i++)
            {
                ResetSkillVisual(skillSlots[i]);
            }
        }

        /// <summary>
        /// Clears the radial fill, hides the activation overlay and empties the label. Locked state
        /// and icons are left untouched.
        /// </summary>
        private void ResetSkillVisual(Slot s)
        {
            if (s == null) return;
            if (s.mask != null) s.mask.fillAmount = 0f;
            if (s.activation != null) s.activation.SetActive(false);
            if (s.cooltimeText != null) s.cooltimeText.text = "";
        }

        /// <summary>
        /// A slot holds gear when instanceId is above 0 and itemType is NONE. This method clears
        /// the item fields so later click, drag and tooltip code reads the slot as gear or as
        /// empty.
        /// </summary>
        private void BindGear(Slot slot, GearInstanceProperty gear)
        {
            if (slot == null) return;
            slot.itemType = ItemType.NONE;
            slot.itemId = 0;
            // Gear never stacks, so the count label is always hidden for gear.
            if (slot.countText != null) slot.countText.gameObject.SetActive(false);
            if (gear == null)
            {
                slot.instanceId = 0;
                SetFrame(slot, EmptyFrame);
                SetIcon(slot, null);
                // 슬롯 종류 힌트(어떤 칸인지)는 빈 칸일 때만 표시한다.
                if (slot.typeHint != null) slot.typeHint.gameObject.SetActive(true);
                // 빈 칸은 마크 없음.
                SetOverlays(slot, false, false);
                if (slot.lockOverlay != null) slot.lockOverlay.gameObject.SetActive(false);
                if (slot.cubeMark != null) CubePopup.SetCubeMarkVisible(slot.cubeMark, false, null);
                if (slot.pipRoot != null) slot.pipRoot.gameObject.SetActive(false);
                // Turns the tooltip off for an empty slot by passing id 0, type NONE and false.
                if (slot.tip != null) slot.tip.Set(0, ItemType.NONE, 0, false);
                return;
            }
            // The instance id is stored before the visuals are drawn. The right-click, lock, drag
            // and compare code all read it from the slot.
            slot.instanceId = gear.InstanceId;
            if (slot.typeHint != null) slot.typeHint.gameObject.SetActive(false);

            // 프레임 = 장비 등급. 범위를 벗어나면 기본(회색).
            int gradeIdx = GameStruct.GearDomainRules.InstanceGradeIndex(gear);
            SetFrame(slot, gradeIdx >= 0 && gradeIdx < GradeFrame.Length ? GradeFrame[gradeIdx] : EmptyFrame);
            Sprite ic = (SingletonObject<DataGame>.Instance != null) ? SingletonObject<DataGame>.Instance.GetItemIconSprite(ItemType.GEAR, gear.GearId) : null;
            SetIcon(slot, ic);

            // 현재 직업이 장착할 수 없는 장비는 잠금 X 마크, 새 장비는 NEW 점.
            bool newGear = (SingletonObject<Player>.Instance != null) && SingletonObject<Player>.Instance.IsNewGear(gear.InstanceId);
            // The X mark appears when the gear's class tag names a class other than the selected
            // one.
            SetOverlays(slot, !IsGearEquippableByCurrentClass(gear), newGear);
            if (slot.lockOverlay != null) slot.lockOverlay.gameObject.SetActive(gear.Locked);
            if (slot.cubeMark != null)
            {
                // The cube mark shows the cube's selection label while this gear instance is
                // placed in the cube.
                bool inCubeNow = CubePopup.IsInCube(gear.InstanceId);
                CubePopup.SetCubeMarkVisible(slot.cubeMark, inCubeNow, inCubeNow ? CubePopup.GetSelectionLabel() : null);
            }

            // 소켓 / 각성 / 강화 표시: 슬롯 하단 세 줄. 칸 수는 등급 프로필에서 가져온다.
            int socketMax = 0, awakenMax = 0, enchantMax = 0;
            CommonData cdGear = (SingletonObject<DataGame>.Instance != null) ? SingletonObject<DataGame>.Instance.CommonData : null;
            GearItemData gdef = (cdGear != null) ? cdGear.GetGearData(gear.GearId) : null;
            // The profile lookup takes a grade that starts at 1, while the arrays here start at 0.
            // For example, grade index 2 asks for profile grade 3. With no profile, all three
            // maxima stay 0 and no pips are drawn.
            GearGradeProfileData prof = (cdGear != null && gdef != null) ? cdGear.GetGearGradeProfile(gdef.SlotType, gdef.CreatureType, gradeIdx + 1) : null;
            if (prof != null)
            {
                socketMax = prof.SocketCount;
                awakenMax = prof.AwakenCount;
                enchantMax = prof.EnchantCount;
            }
            // The border colour falls back to gray when the grade index is outside PipGradeColor.
            Color gradeCol = (gradeIdx >= 0 && gradeIdx < PipGradeColor.Length) ? PipGradeColor[gradeIdx] : Color.gray;
            BindGearSlotPips(slot, gear, socketMax, awakenMax, enchantMax, gradeCol);

            // Passes the instance id and true so the tooltip describes this gear.
            if (slot.tip != null) slot.tip.Set(gear.InstanceId, ItemType.NONE, 0, true);
        }

        /// <summary>
        /// Inner fill colours for filled awaken, enchant and socket pips, plus the dark colour for
        /// unfilled pips.
        /// </summary>
        private static readonly Color PIP_AWAKEN = new Color(0.32f, 0.7f, 1f, 1f);
        private static readonly Color PIP_ENCHANT = new Color(0.96f, 0.62f, 0.2f, 1f);
        private static readonly Color PIP_SOCKET = new Color(0.3f, 0.86f, 0.42f, 1f);
        private static readonly Color PIP_EMPTY = new Color(0.13f, 0.13f, 0.16f, 1f);
        /// <summary>
        /// Border colours indexed by the same grade index as GradeFrame. Both arrays have eight
        /// entries.
        /// </summary>
        private static readonly Color[] PipGradeColor = new Color[]
        {
            new Color(0.384f, 0.431f, 0.545f),
            new Color(0.204f, 0.694f, 0.325f),
            new Color(0.235f, 0.533f, 0.965f),
            new Color(0.992f, 0.722f, 0.227f),
            new Color(0.945f, 0.259f, 0.294f),
            new Color(0.451f, 0.302f, 0.933f),
            new Color(1f, 0.788f, 0f),
            new Color(1f, 1f, 1f)
        };
        /// <summary>
        /// A pip is 11 px and the gap is 2 px, so both pip columns and pip rows step by 13 px.
        /// </summary>
        private const float PIP_SIZE = 11f;
        private const float PIP_GAP = 2f;

        // 슬롯 하단 줄 표시(소켓/각성/강화). 세 줄: 각성 / 강화 / 소켓(아랫줄부터).
        // 가능한 모든 칸을 표시하고 채워진 칸은 종류색, 빈 칸은 어두운 색.
        private void BindGearSlotPips(Slot slot, GearInstanceProperty gear, int socketMax, int awakenMax, int enchantMax, Color gradeCol)
        {
            // The pip container is created once per slot, beside the icon under the icon's parent,
            // anchored bottom-left in a 44 by 44 area. Without an icon there is no parent to use,
            // so no pips are drawn.
            if (slot.pipRoot == null && slot.icon != null)
            {
                GameObject go = new GameObject("SlotPips", typeof(RectTransform));
                RectTransform rt = go.GetComponent<RectTransform>();
                rt.SetParent(slot.icon.transform.parent, false);
                rt.anchorMin = rt.anchorMax = new Vector2(0f, 0f);
                rt.pivot = new Vector2(0f, 0f);
                // 칸 크기(11px) + 간격(2px)에 맞춰 줄 간격 13px, 인벤토리 셀 안쪽 하단 여백 2px.
                rt.anchoredPosition = new Vector2(2f, 2f);
                rt.sizeDelta = new Vector2(44f, 44f);
                slot.pipRoot = rt;
            }
            if (slot.pipRoot == null) return;

            // Every old pip is destroyed before the rows are rebuilt. Unity's Destroy takes effect
            // at the end of the frame, and new pips are created as fresh objects.
            for (int i = slot.pipRoot.childCount - 1; i >= 0; i--)
            {
                UnityEngine.Object.Destroy(slot.pipRoot.GetChild(i).gameObject);
            }
            // Each filled count is the number of entries in the gear's list. A null list counts as
            // 0.
            int filledSockets = (gear.Sockets != null) ? gear.Sockets.Count : 0;
            int filledAwakens = (gear.Awakens != null) ? gear.Awakens.Count : 0;
            int filledEnchants = (gear.Enchants != null) ? gear.Enchants.Count : 0;
            // Row 0 is at the bottom. Each drawn row raises the next one by 13 px.
            int row = 0;
            // 아랫줄부터: 각성(파랑) / 강화(주황) / 소켓(초록).
            row = addPipRow(slot.pipRoot, row, awakenMax, filledAwakens, PIP_AWAKEN, gradeCol);
            row = addPipRow(slot.pipRoot, row, enchantMax, filledEnchants, PIP_ENCHANT, gradeCol);
            row = addPipRow(slot.pipRoot, row, socketMax, filledSockets, PIP_SOCKET, gradeCol);

            // When all three maxima are 0 no row is added, so the container is hidden. When rows
            // exist it moves last so it draws above the icon.
            bool anyRow = row > 0;
            slot.pipRoot.gameObject.SetActive(anyRow);
            if (anyRow) slot.pipRoot.SetAsLastSibling();
        }

        // 한 줄(row) 안에 칸 max개를 가로로 배치한다(채워진 칸=typeCol, 빈 칸=어두운 색).
        private int addPipRow(RectTransform root, int row, int max, int filled, Color typeCol, Color borderCol)
        {
            // A row with no capacity is skipped and the row number stays the same, so the next row
            // moves down. For example, awakenMax 0 and enchantMax 3 put the enchant pips on row 0
            // at y = 0.
            if (max <= 0) return row;

            // For example, row 2 sits at y = 2 × 13 = 26 px.
            float y = row * (PIP_SIZE + PIP_GAP);
            for (int c = 0; c < max; c++)
            {
                GameObject cell = new GameObject("Pip", typeof(RectTransform), typeof(Image));
                RectTransform crt = cell.GetComponent<RectTransform>();
                crt.SetParent(root, false);
                crt.anchorMin = crt.anchorMax = new Vector2(0f, 0f);
                crt.pivot = new Vector2(0f, 0f);
                // Pip c sits at x = c × 13. For example, the fourth pip (c = 3) starts at 39 px.
                crt.anchoredPosition = new Vector2(c * (PIP_SIZE + PIP_GAP), y);
                crt.sizeDelta = new Vector2(PIP_SIZE, PIP_SIZE);

                // 가장자리(등급색) → 안쪽 2px(종류색 또는 어두운 색).
                Image border = cell.GetComponent<Image>();
                // The outer image shows the grade colour. The inner image, inset 2 px, covers all
                // of it except a border.
                border.color = borderCol;
                border.raycastTarget = false;

                GameObject innerGo = new GameObject("Fill", typeof(RectTransform), typeof(Image));
                RectTransform irt = innerGo.GetComponent<RectTransform>();
                irt.SetParent(crt, false);
                irt.anchorMin = Vector2.zero;
                irt.anchorMax = Vector2.one;
                // A 2 px inset on every side leaves a 7 by 7 fill inside each 11 px pip.
                irt.offsetMin = new Vector2(2f, 2f);
                irt.offsetMax = new Vector2(-2f, -2f);
                Image inner = innerGo.GetComponent<Image>();
                // The first `filled` pips use the type colour and the rest are dark. A filled
                // count above max simply colours every pip.
                inner.color = (c < filled) ? typeCol : PIP_EMPTY;
                inner.raycastTarget = false;
            }
            // Returns the next free row number for the caller to pass on.
            return row + 1;
        }

        /// <summary>
        /// Null gear, an empty class tag and "COMMON" all count as wearable. Any other tag must
        /// equal the enum name of currentClass, for example "KNIGHT".
        /// </summary>
        private bool IsGearEquippableByCurrentClass(GearInstanceProperty gear)
        {
            if (gear == null)
            {
                return true;
            }
            string gearClass = gear.CreatureType;
            if (string.IsNullOrEmpty(gearClass) || gearClass == "COMMON")
            {
                return true;
            }
            return gearClass == currentClass.ToString();
        }

        // Shows/hides the lock X mark and the NEW dot of a cell.
        private void SetOverlays(Slot slot, bool showLock, bool showNew)
        {
            // Each overlay is switched separately, and a null overlay is skipped.
            if (slot == null) return;
            if (slot.lockMark != null)
            {
                slot.lockMark.gameObject.SetActive(showLock);
            }
            if (slot.newDot != null)
            {
                slot.newDot.gameObject.SetActive(showNew);
            }
        }

        /// <summary>
        /// A stackable item is marked by instanceId 0 and a non-NONE itemType. The frame comes from
        /// ItemFrameName and the count label shows only for stacks above 1.
        /// </summary>
        private void BindItem(Slot slot, ItemType type, int id, long count, bool showNew, bool locked)
        {
            if (slot == null) return;
            slot.instanceId = 0;
            slot.itemType = type;
            slot.itemId = id;
            SetFrame(slot, ItemFrameName(type, id));
            Sprite ic = (SingletonObject<DataGame>.Instance != null) ? SingletonObject<DataGame>.Instance.GetItemIconSprite(type, id) : null;
            SetIcon(slot, ic);
            if (slot.countText != null)
            {
                bool showCount = count > 1;
                slot.countText.gameObject.SetActive(showCount);
                if (showCount)
                {
                    // Counts above 9999 are capped. For example, 12000 shows "9999+".
                    slot.countText.text = count > 9999 ? "9999+" : count.ToString();
                }
            }
            SetOverlays(slot, false, showNew);
            if (slot.lockOverlay != null) slot.lockOverlay.gameObject.SetActive(locked);
            if (slot.cubeMark != null)
            {
                // Locked stacks never show the cube mark. Other stacks ask the cube whether it
                // holds this item from bag container 0 at this cell's slot.
                bool inStructureCube = !locked && CubePopup.IsItemInCube(type, id, 0, slot.dragSlot);
                CubePopup.SetCubeMarkVisible(slot.cubeMark, inStructureCube, inStructureCube ? CubePopup.GetSelectionLabel() : null);
            }
            if (slot.tip != null)
            {
                // The count and lock state are set before Set, so the tooltip trigger has them
                // when it shows.
                slot.tip.SetCellState(count, locked);
                slot.tip.Set(0, type, id, ItemTooltip.IsSupported(type));
            }
        }

        /// <summary>
        /// Returns the gear the current class wears in the hovered gear's slot type, for the
        /// tooltip comparison. Items, empty cells, gear the class cannot wear, and gear that is
        /// itself the one worn all return null.
        /// </summary>
        private GearInstanceProperty GetEquippedCompareFor(Slot slot)
        {
            if (slot == null || slot.itemType != ItemType.NONE || slot.instanceId <= 0)
            {
                return null;
            }
            Player player = SingletonObject<Player>.Instance;
            PropertyStorage storage = (player != null) ? player.Storage : null;
            if (storage == null)
            {
                return null;
            }
            GearInstanceProperty hovered = storage.GetGearInstance(slot.instanceId);
            if (hovered == null || !IsGearEquippableByCurrentClass(hovered))
            {
                return null;
            }
            GearInstanceProperty equipped = storage.GetEquippedGearBySlot(currentClass, hovered.SlotType);
            // Compares instance ids, so the hovered gear is never compared with itself.
            return equipped != null && equipped.InstanceId != hovered.InstanceId ? equipped : null;
        }

        /// <summary>
        /// Only the first hover after a dot appears does any work. It hides the dot and then clears
        /// the matching new marker in Player, by instance id for gear or by type and id for items.
        /// </summary>
        private void OnHoverCell(Slot slot)
        {
            if (slot == null || slot.newDot == null) return;
            if (!slot.newDot.gameObject.activeSelf) return; // already seen
            slot.newDot.gameObject.SetActive(false);
            if (SingletonObject<Player>.Instance == null) return;
            if (slot.itemType == ItemType.NONE)
            {
                if (slot.instanceId > 0)
                {
                    SingletonObject<Player>.Instance.ClearNewGear(slot.instanceId);
                }
            }
            else
            {
                SingletonObject<Player>.Instance.ClearNewItem(slot.itemType, slot.itemId);
            }
        }

        /// <summary>
        /// Picks a frame by item type. GEM and AWAKEN_MATERIAL go through the data's grade index,
        /// GROCERY and GEM_FUSION_SCROLL compute an index directly, and every other type gets the
        /// gray frame. Missing data also returns the gray frame.
        /// </summary>
        private string ItemFrameName(ItemType type, int id)
        {
            CommonData cd = (SingletonObject<DataGame>.Instance != null) ? SingletonObject<DataGame>.Instance.CommonData : null;
            if (cd == null) return EmptyFrame;
            int idx = -1;
            switch (type)
            {
                case ItemType.GEM:
                {
                    if (cd != null)
                    {
                        GemData g = cd.GetGemData(id);
                        if (g != null)
                        {
                            idx = cd.GetGearGradeIndex(g.Grade);
                        }
                    }
                    break;
                }
                case ItemType.AWAKEN_MATERIAL:
                {
                    if (cd != null)
                    {
                        AwakenMaterialData a = cd.GetAwakenMaterialData(id);
                        if (a != null)
                        {
                            idx = cd.GetGearGradeIndex(a.Grade);
                        }
                    }
                    break;
                }
                case ItemType.GROCERY:
                {
                    if (cd != null)
                    {
                        GroceryData gr = cd.GetGroceryData(id);
                        if (gr != null && gr.Grade != GroceryGrade.NONE)
                        {
                            // The grocery grade enum value is divided by 4 and clamped to 0..7.
                            // For example, a value of 9 gives 9 / 4 = 2 and uses GradeFrame[2].
                            int gi = ((int)gr.Grade) / 4;
                            return GradeFrame[Mathf.Clamp(gi, 0, GradeFrame.Length - 1)];
                        }
                    }
                    break;
                }
                case ItemType.GEM_FUSION_SCROLL:
                {
                    // Scroll grades start at 1. For example, grade 3 maps to index 2, and grade 0
                    // or below clamps to index 0.
                    int gi = Mathf.Clamp(CommonData.GetScrollGrade(id) - 1, 0, GradeFrame.Length - 1);
                    return GradeFrame[gi];
                }
                default:
                    return EmptyFrame;
            }
            // A grade index outside the frame table falls back to the gray frame.
            if (idx < 0 || idx >= GradeFrame.Length) return EmptyFrame;
            return GradeFrame[idx];
        }

        /// <summary>
        /// A name missing from the atlas keeps whatever sprite the frame already had. The colour is
        /// reset to white every time, so no tint remains.
        /// </summary>
        private void SetFrame(Slot slot, string frameName)
        {
            if (slot == null || slot.frame == null) return;
            Sprite sp = SingletonObject<ResourceManager>.Instance.GetSpriteFromAtlas(FrameAtlas, frameName);
            if (sp != null)
            {
                slot.frame.sprite = sp;
            }
            slot.frame.color = Color.white;
        }

        /// <summary>
        /// An empty sprite hides the icon by disabling the image and deactivating its object.
        /// SetActive runs only when the state actually changes.
        /// </summary>
        private void SetIcon(Slot slot, Sprite spr)
        {
            if (slot == null || slot.icon == null) return;
            slot.icon.sprite = spr;
            slot.icon.enabled = spr != null;
            if (slot.icon.gameObject.activeSelf != (spr != null))
            {
                slot.icon.gameObject.SetActive(spr != null);
            }
        }

        // 슬롯 오브젝트에 우클릭 동작을 붙인다.
        private void AddRightClick(GameObject go, Action action)
        {
            // Left and right clicks share one relay per object. Each call replaces only its own
            // callback, so calling it again overrides the earlier action.
            if (go == null) return;
            PointerClickRelay relay = go.GetComponent<PointerClickRelay>();
            if (relay == null) relay = go.AddComponent<PointerClickRelay>();
            relay.onRightClick = action;
        }

        // AddRightClick 의 좌클릭(onLeftClick) 버전.
        private void AddLeftClick(GameObject go, Action action)
        {
            // The same relay component as AddRightClick, with only the left-click callback set.
            if (go == null) return;
            PointerClickRelay relay = go.GetComponent<PointerClickRelay>();
            if (relay == null) relay = go.AddComponent<PointerClickRelay>();
            relay.onLeftClick = action;
        }

        private void AddInvDrag(GameObject go, Slot slot)
        {
            // The provider is a closure over the Slot, so the drag payload is built from the
            // slot's state when the drag starts, not from its state when the handler was wired.
            if (go == null || slot == null) return;
            ItemDragRelay relay = go.GetComponent<ItemDragRelay>();
            if (relay == null) relay = go.AddComponent<ItemDragRelay>();
            relay.provider = () =>
            {
                // An item cell counts as occupied whether it holds gear or an item stack. Empty
                // cells report draggable false.
                bool occ = slot.instanceId > 0 || slot.itemType != ItemType.NONE;
                return new DragSlot
                {
                    container = 0,
                    slot = slot.dragSlot,
                    klass = currentClass,
                    occupied = occ,
                    instanceId = slot.instanceId,
                    itemType = slot.itemType,
                    itemId = slot.itemId,
                    icon = (slot.icon != null) ? slot.icon.sprite : null,
                    draggable = occ
                };
            };
        }

        // 장착 슬롯도 가방 슬롯처럼 드래그할 수 있게 공급자를 붙인다.
        private void AddEquipDrag(GameObject go, Slot slot)
        {
            // container -1 marks an equipment slot. Only the gear instance and slot type are sent,
            // with itemType NONE.
            if (go == null || slot == null) return;
            ItemDragRelay relay = go.GetComponent<ItemDragRelay>();
            if (relay == null) relay = go.AddComponent<ItemDragRelay>();
            relay.provider = () =>
            {
                bool occ = slot.instanceId > 0;
                return new DragSlot
                {
                    container = -1,
                    equipSlotType = slot.equipSlotType,
                    klass = currentClass,
                    occupied = occ,
                    instanceId = slot.instanceId,
                    itemType = ItemType.NONE,
                    icon = (slot.icon != null) ? slot.icon.sprite : null,
                    draggable = occ
                };
            };
        }

        // 인벤토리 셀 좌클릭.
        // Alt + 좌클릭 = 잠금/해제 토글. 툴팁은 마우스오버.
        private void OnLeftClickInventorySlot(int index)
        {
            // Does nothing without Alt held. Gear locks are toggled by instance id. An item stack
            // is locked by bag container 0 and its slot, so an item cell with dragSlot -1 is
            // ignored.
            if (index < 0 || index >= invSlots.Count) return;
            Slot s = invSlots[index];
            if ((Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt)) && SingletonObject<Player>.Instance != null)
            {
                if (s.itemType == ItemType.NONE && s.instanceId > 0)
                {
                    PlayButtonSfx();
                    SingletonObject<Player>.Instance.ToggleGearLock(s.instanceId);
                }
                else if (s.itemType != ItemType.NONE && s.dragSlot >= 0)
                {
                    PlayButtonSfx();
                    SingletonObject<Player>.Instance.ToggleItemLock(0, s.dragSlot);
                }
            }
        }

        // 장착 슬롯 Alt + 좌클릭 = 잠금/해제 토글.
        private void OnLeftClickEquipSlot(int index)
        {
            // Only occupied equipment slots toggle a lock, keyed by the gear's instance id.
            if (equipSlots == null || index < 0 || index >= equipSlots.Length || equipSlots[index] == null) return;
            Slot s = equipSlots[index];
            if ((Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt)) && s.instanceId > 0 && SingletonObject<Player>.Instance != null)
            {
                PlayButtonSfx();
                SingletonObject<Player>.Instance.ToggleGearLock(s.instanceId);
            }
        }

        // 장착 슬롯 우클릭 = 장착 해제 (인벤토리로 반환).
        private void OnClickEquipSlot(int index)
        {
            // The click sound plays before any checks. The slot must hold gear and
            // Player.RejectActBossChange must return false. A failed UnequipGear shows the
            // inventory-full notice.
            PlayButtonSfx();
            if (equipSlots == null || index < 0 || index >= equipSlots.Length || equipSlots[index] == null) return;
            long iid = equipSlots[index].instanceId;
            if (iid <= 0 || SingletonObject<Player>.Instance == null) return;
            if (SingletonObject<Player>.Instance.RejectActBossChange()) return;
            if (!SingletonObject<Player>.Instance.UnequipGear(iid))
            {
                Notify("TEXT_INVENTORY_FULL");
            }
        }

        // 인벤토리 셀 우클릭 = 장착 / 창고·교역선 보관 / 분할 이동.
        private void OnClickInventorySlot(int index)
        {
            // Handling runs in this order of priority: the Shift split, then the cube window, then
            // the trade vessel, then the warehouse, then equipping. Each step that handles the
            // click returns, so at most one of them acts.
            PlayButtonSfx();
            if (index < 0 || index >= invSlots.Count) return;
            Slot s = invSlots[index];

            // Shift+우클릭 = 아이템 분할 이동(창고 열림 + 2개 이상 칸에서만; 1개면 일반 우클릭으로 진행).
            if (s.itemType != ItemType.NONE && IsShiftHeld() && SingletonObject<Player>.Instance != null)
            {
                // A locked stack refuses the split before the warehouse check runs.
                if (s.dragSlot >= 0 && SingletonObject<Player>.Instance.IsItemCellLocked(0, s.dragSlot))
                {
                    Notify("TEXT_ITEM_STACK_LOCKED");
                    return;
                }
                if (!WarehousePopup.IsOpen)
                {
                    Notify("TEXT_SPLIT_NEED_WAREHOUSE");
                    return;
                }
                int bagSlot = s.dragSlot;
                // The unit count is read from the stored bag slot. A cell with no bag slot counts
                // 0, so it drops to the normal right-click handling below.
                long cnt = bagSlot >= 0 ? SingletonObject<Player>.Instance.GetCellUnitsAt(0, bagSlot) : 0;
                if (cnt >= 2)
                {
                    ItemType st = s.itemType;
                    int sid = s.itemId;
                    int whPage = WarehousePopup.CurrentPage;
                    Sprite qIcon = (SingletonObject<DataGame>.Instance != null) ? SingletonObject<DataGame>.Instance.GetItemIconSprite(st, sid) : null;
                    // The picker allows 1 to cnt units and starts at about half, rounded up. For
                    // example, cnt 5 starts at 3 and cnt 2 starts at 1.
                    QuantityPickerPopup.Open(
                        (SingletonObject<DataText>.Instance != null) ? SingletonObject<DataText>.Instance.GetText("TEXT_QTY_TITLE") : "수량 지정 이동",
                        qIcon, 1, cnt, (cnt + 1) / 2,
                        delegate(long n) {
                            // The type, id, bag slot and warehouse page are captured when the
                            // picker opens. The move uses those values even if the cell is rebound
                            // or the page changes before confirmation.
                            if (SingletonObject<Player>.Instance == null) return;
                            if (!SingletonObject<Player>.Instance.SplitMoveItem(st, sid, 0, bagSlot, whPage, n))
                            {
                                Notify("TEXT_WAREHOUSE_PAGE_FULL");
                            }
                        });
                    return;
                }
                // cnt <= 1: 일반 우클릭 동작으로 진행
            }

            // 큐브 창이 이 항목을 처리하면 여기서 끝.
            if (s.itemType == ItemType.NONE && s.instanceId > 0 && CubePopup.ToggleExternalGear(s.instanceId)) return;
            // The gear check on the line above and this item check each let an open cube window
            // take the entry. When the cube handles it, nothing else runs.
            if (s.itemType != ItemType.NONE && CubePopup.ToggleExternalItem(s.itemType, s.itemId, 0, s.dragSlot)) return;

            // While the trade vessel panel is open, every right click ends here, including clicks
            // on empty cells.
            if (TradeVesselPopup.IsOpen)
            {
                if (s.itemType == ItemType.NONE)
                {
                    if (s.instanceId > 0)
                    {
                        // The instance id is copied before the confirm prompt, because the slot
                        // object may be rebound before the player confirms.
                        long gearIid = s.instanceId;
                        // 맡길 수 없는 장비면 안내 문구를 띄운다.
                        string alias = TradeVesselPopup.DepositBlockAlias(gearIid);
                        if (alias != null)
                        {
                            Notify(alias);
                            return;
                        }
                        // The deposit request is sent only through the confirm prompt, or at once
                        // when the prompt is skipped.
                        ShowDepositConfirm(s, delegate { TradeVesselPopup.RequestDepositGear(gearIid); });
                    }
                }
                else
                {
                    ItemType t = s.itemType;
                    int itemId = s.itemId;
                    int itemSlot = s.dragSlot;
                    // Locked item stacks are refused before the deposit prompt is shown.
                    if (itemSlot >= 0 && SingletonObject<Player>.Instance != null && SingletonObject<Player>.Instance.IsItemCellLocked(0, itemSlot))
                    {
                        Notify("TEXT_ITEM_STACK_LOCKED");
                        return;
                    }
                    // Type, id and slot are local copies, so the delegate keeps them even if the
                    // cell changes later.
                    ShowDepositConfirm(s, delegate { TradeVesselPopup.RequestDepositItem(t, itemId, itemSlot); });
                }
                return;
            }

            // 창고 패널이 열려 있으면 우클릭 = 현재 보고 있는 창고 페이지로 이동.
            if (WarehousePopup.IsOpen && SingletonObject<Player>.Instance != null)
            {
                // The current page is checked against the player's page count. For example, with 3
                // pages a current page of 4 is refused.
                int page = WarehousePopup.CurrentPage;
                if (page > SingletonObject<Player>.Instance.GetWarehousePageCount())
                {
                    Notify("TEXT_WAREHOUSE_PAGE_LOCKED"); // 잠긴 페이지는 안 받음
                    return;
                }
                bool ok;
                if (s.itemType != ItemType.NONE)
                {
                    // An item stack can only be deposited from a real bag slot. dragSlot -1 counts
                    // as a failure and shows the page-full notice.
                    ok = s.dragSlot >= 0 && SingletonObject<Player>.Instance.DepositToWarehouse(s.dragSlot, page);
                }
                else
                {
                    // An empty cell ends the click silently, with no notice.
                    if (s.instanceId <= 0) return;
                    ok = SingletonObject<Player>.Instance.DepositGearToWarehouse(s.instanceId, page);
                }
                if (!ok)
                {
                    Notify("TEXT_WAREHOUSE_PAGE_FULL");
                }
                return;
            }

            // When no side panel took the click, only gear can act, by being equipped. Item stacks
            // stop here.
            if (s.itemType != ItemType.NONE) return;
            long iid = s.instanceId;
            if (iid <= 0 || SingletonObject<Player>.Instance == null) return;
            if (SingletonObject<Player>.Instance.RejectActBossChange()) return;

            // 레벨 미달은 장착 불가 — 안내 한 번.
            if (!SingletonObject<Player>.Instance.CanEquipLevel(iid, currentClass))
            {
                Notify("TEXT_EQUIP_NEED_LEVEL");
                return;
            }
            if (!SingletonObject<Player>.Instance.EquipGear(iid, currentClass))
            {
                Notify("TEXT_CANNOT_EQUIP");
            }
        }

        /// <summary>
        /// Looks for the layout controller each time, including inactive ones, and switches it to
        /// the growth menu. Without a controller, a notice is shown instead.
        /// </summary>
        private void OnClickExpand()
        {
            PlayButtonSfx();
            BattlePopupLayoutController l = UnityEngine.Object.FindFirstObjectByType<BattlePopupLayoutController>(FindObjectsInactive.Include);
            if (l != null)
            {
                l.OnMenuButton(UIMainMenu.MenuType.GROWTH);
            }
            else
            {
                Notify("TEXT_INVENTORY_EXPAND_LATER");
            }
        }

        // ---------------- resolve / wire ----------------

        private void Resolve()
        {
            // Every field is filled only while it is still unset. Inspector overrides take
            // priority, and calling Resolve again does not search a second time for what was
            // already found.
            if (innerFrame == null)
            {
                Transform t = transform.Find("InnerFrame");
                if (t != null) innerFrame = t;
            }
            if (btnStatus == null)
            {
                Transform t = transform.Find("Button_Status");
                if (t != null) btnStatus = t.GetComponent<Button>();
            }
            if (btnExit == null)
            {
                Transform t = transform.Find("Button_Exit");
                if (t != null) btnExit = t.GetComponent<Button>();
            }
            if (layout == null)
            {
                layout = GetComponentInParent<BattlePopupLayoutController>();
                if (layout == null)
                {
                    // The true argument includes inactive objects, as a fallback when no parent
                    // has the controller.
                    layout = UnityEngine.Object.FindObjectOfType<BattlePopupLayoutController>(true);
                }
            }
            if (statusPopup == null)
            {
                statusPopup = UnityEngine.Object.FindFirstObjectByType<StatusPopup>(FindObjectsInactive.Include);
            }
            // Only the direct children of ClassFrame are searched. A missing child leaves a null
            // entry that later loops skip.
            if (classButtons == null || classButtons.Length < ClassButtonNames.Length)
            {
                classButtons = new Button[ClassButtonNames.Length];
                Transform frame = transform.Find("ClassFrame");
                if (frame != null)
                {
                    for (int i = 0; i < ClassButtonNames.Length; i++)
                    {
                        Transform t = frame.Find(ClassButtonNames[i]);
                        classButtons[i] = (t != null) ? t.GetComponent<Button>() : null;
                    }
                }
            }

            // ResolveSlots and ResolveControls both search under innerFrame, so they do little
            // until it has been found.
            ResolveSlots();
            ResolveControls();
            // Resolution counts as done once innerFrame exists, even when some slots or buttons
            // were not found.
            resolved = innerFrame != null;
        }

        // ---------------- 정렬/탭/창고/대장간 ----------------

        private InvTab currentTab = InvTab.All;
        /// <summary>
        /// The index order must match the InvTab values, because SetTab casts the button index to
        /// InvTab.
        /// </summary>
        private static readonly string[] TabNames = { "Tab_All", "Tab_Weapon", "Tab_Sub", "Tab_Armor", "Tab_Accessory", "Tab_Material" };
        private Button[] tabButtons;
        private Button btnSort, btnWarehouse, btnBlacksmith, btnMageTower, btnTradeVessel;

        /// <summary>
        /// Each control is looked up and wired once, only while its field is null. tabButtons is
        /// created even when no tab exists, so later calls do not search for tabs again.
        /// </summary>
        private void ResolveControls()
        {
            if (tabButtons == null)
            {
                tabButtons = new Button[TabNames.Length];
                for (int i = 0; i < TabNames.Length; i++)
                {
                    Transform t = FindDeepByName(innerFrame, TabNames[i]);
                    Button b = (t != null) ? t.GetComponent<Button>() : null;
                    tabButtons[i] = b;
                    // The index is copied into ti so each lambda captures its own tab value rather
                    // than the shared loop variable.
                    if (b != null) { int ti = i; b.onClick.AddListener(() => SetTab((InvTab)ti)); }
                }
                UpdateTabVisuals();
            }
            if (btnSort == null)
            {
                Transform t = FindDeepByName(transform, "Button_Sort");
                if (t != null) { btnSort = t.GetComponent<Button>(); if (btnSort != null) btnSort.onClick.AddListener(() => OnClickSort()); }
            }
            if (btnWarehouse == null)
            {
                Transform t = FindDeepByName(transform, "Button_Warehouse");
                if (t != null) { btnWarehouse = t.GetComponent<Button>(); if (btnWarehouse != null) btnWarehouse.onClick.AddListener(() => OnClickWarehouse()); }
            }
            if (btnBlacksmith == null)
            {
                Transform t = FindDeepByName(transform, "Button_Blacksmith");
                if (t != null) { btnBlacksmith = t.GetComponent<Button>(); if (btnBlacksmith != null) btnBlacksmith.onClick.AddListener(() => OnClickBlacksmith()); }
            }
            if (btnMageTower == null)
            {
                Transform t = FindDeepByName(transform, "Button_MageTower");
                if (t != null) { btnMageTower = t.GetComponent<Button>(); if (btnMageTower != null) btnMageTower.onClick.AddListener(() => OnClickMageTower()); }
            }
            // 교역선 버튼(씬에 없으면 마탑 버튼을 복제해 같은 행에 배치)
            if (btnTradeVessel == null && btnMageTower != null && FindDeepByName(transform, "Button_TradeVessel") == null)
            {
                // The clone is made only when the mage tower button exists and the scene has no
                // trade vessel button. It shares the same parent and y position and is placed at x
                // = 430.
                GameObject srcBtn = btnMageTower.gameObject;
                GameObject go = UnityEngine.Object.Instantiate(srcBtn, srcBtn.transform.parent);
                go.name = "Button_TradeVessel";
                go.transform.localScale = Vector3.one;
                // 복제본의 UITextMesh 컴포넌트는 떼어내고 텍스트를 직접 지정한다.
                RectTransform trowRt = (RectTransform)go.transform;
                trowRt.anchoredPosition = new Vector2(430f, trowRt.anchoredPosition.y);
                UITextMesh[] clonedTexts = go.GetComponentsInChildren<UITextMesh>(true);
                for (int i = 0; i < clonedTexts.Length; i++)
                {
                    UnityEngine.Object.Destroy(clonedTexts[i]);
                }
                btnTradeVessel = go.GetComponent<Button>();
                if (btnTradeVessel != null)
                {
                    // Clears the runtime listeners on the clone's click event before wiring the
                    // trade vessel handler.
                    btnTradeVessel.onClick.RemoveAllListeners();
                    btnTradeVessel.onClick.AddListener(() => OnClickTradeVessel());
                }
                Transform txtT = go.transform.Find("Text");
                TextMeshProUGUI txt = (txtT != null) ? txtT.GetComponent<TextMeshProUGUI>() : null;
                if (txt != null)
                {
                    // Uses the localised text when DataText exists, and otherwise the literal
                    // label.
                    txt.text = (SingletonObject<DataText>.Instance != null) ? SingletonObject<DataText>.Instance.GetText("TEXT_BTN_TRADE_VESSEL") : "교역선";
                }
                // The button gets the lock overlay while the market is turned off in ApiConfig.
                ApplyTradeVesselLock(btnTradeVessel, !ApiConfig.MarketEnabled);
            }
        }

        // 교역선 버튼 잠금: 반투명 마스크 + 가운데 Lock32x32 아이콘.
        private const string TradeVesselLockMaskName = "TradeVesselLockMask";

        /// <summary>
        /// The mask is found by its name, so it is created at most once per button. Later calls
        /// only switch it on or off. It does not block raycasts.
        /// </summary>
        private static void ApplyTradeVesselLock(Button btn, bool locked)
        {
            if (btn == null)
            {
                return;
            }
            Transform mask = btn.transform.Find(TradeVesselLockMaskName);
            if (mask == null)
            {
                GameObject maskGo = new GameObject(TradeVesselLockMaskName, typeof(RectTransform), typeof(Image));
                RectTransform maskRt = maskGo.GetComponent<RectTransform>();
                maskRt.SetParent(btn.transform, false);
                maskRt.anchorMin = Vector2.zero;
                maskRt.anchorMax = Vector2.one;
                maskRt.offsetMin = Vector2.zero;
                maskRt.offsetMax = Vector2.zero;

                Image mi = maskGo.GetComponent<Image>();
                // A 50 percent black fill over the whole button dims it while locked.
                mi.color = new Color(0f, 0f, 0f, 0.5f);
                mi.raycastTarget = false;

                GameObject iconGo = new GameObject("Lock", typeof(RectTransform), typeof(Image));
                RectTransform iconRt = iconGo.GetComponent<RectTransform>();
                iconRt.SetParent(maskRt, false);
                iconRt.anchorMin = iconRt.anchorMax = new Vector2(0.5f, 0.5f);
                iconRt.pivot = new Vector2(0.5f, 0.5f);
                iconRt.anchoredPosition = Vector2.zero;
                iconRt.sizeDelta = new Vector2(28f, 28f);
                Image ii = iconGo.GetComponent<Image>();
                ii.sprite = (SingletonObject<ResourceManager>.Instance != null)
                    ? SingletonObject<ResourceManager>.Instance.GetSpriteFromAtlas("UI_CommonIcon", "Lock32x32")
                    : null;
                ii.enabled = ii.sprite != null;
                ii.raycastTarget = false;
                ii.preserveAspect = true;
                mask = maskGo.transform;
            }
            mask.gameObject.SetActive(locked);
            if (locked)
            {
                // Moved to the end of the sibling list so the mask draws above the button's text.
                mask.SetAsLastSibling();
            }
        }

        /// <summary>
        /// Searches every descendant, including inactive ones and the root itself, and returns the
        /// first name match in the order GetComponentsInChildren lists them. Returns null for a
        /// null root.
        /// </summary>
        private Transform FindDeepByName(Transform root, string childName)
        {
            if (root == null) return null;
            Transform[] all = root.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i].name == childName) return all[i];
            }
            return null;
        }

        /// <summary>
        /// Sorting rewrites the stored layout, and then the grid is rebound right away.
        /// </summary>
        private void OnClickSort()
        {
            PlayButtonSfx();
            if (SingletonObject<Player>.Instance != null)
            {
                SingletonObject<Player>.Instance.SortInventoryLayout();
                RefreshInventory();
            }
        }

        /// <summary>
        /// Found the first time the warehouse button is used and reused after that. OnDisable also
        /// uses it to close the warehouse.
        /// </summary>
        private WarehousePopup warehousePopup;

        /// <summary>
        /// Toggles the warehouse: it is hidden when active and opened through Show when not.
        /// </summary>
        private void OnClickWarehouse()
        {
            PlayButtonSfx();
            if (warehousePopup == null)
            {
                warehousePopup = UnityEngine.Object.FindFirstObjectByType<WarehousePopup>(FindObjectsInactive.Include);
            }
            if (warehousePopup != null)
            {
                if (warehousePopup.gameObject.activeSelf)
                {
                    warehousePopup.gameObject.SetActive(false);
                }
                else
                {
                    warehousePopup.Show();
                }
            }
            else
            {
                // A hard-coded message, shown when no warehouse panel exists in the scene.
                Popup.Notification("창고 UI가 아직 씬에 배치되지 않았습니다.");
            }
        }


        // 대장간 = 인벤토리 옆 집. 큐브 창은 그 집 안(팝업 안 팝업)에 뜬다.
        private void OnClickBlacksmith()
        {
            PlayButtonSfx();
            // The blacksmith and mage tower buttons both toggle CubePopup, each with its own
            // building value.
            CubePopup.Toggle(CubePopup.Building.BLACKSMITH);
        }

        private void OnClickMageTower()
        {
            PlayButtonSfx();
            CubePopup.Toggle(CubePopup.Building.MAGETOWER);
        }

        private void OnClickTradeVessel()
        {
            PlayButtonSfx();
            TradeVesselPopup.Toggle();
        }

        // 교역선 보관 확인: 슬롯 위 빨강 X(취소) / 초록 V(확정). 화면 탭으로도 닫힘.
        private GameObject _depositConfirm;

        /// <summary>
        /// Any previous prompt is removed first, so only one exists at a time. The action runs at
        /// once with no prompt when the player has turned confirmations off, when the slot has no
        /// frame, or when no canvas is found.
        /// </summary>
        private void ShowDepositConfirm(Slot slot, Action onConfirm)
        {
            HideDepositConfirm();
            if (SingletonObject<DataGame>.Instance != null && SingletonObject<DataGame>.Instance.clientStoredData.VesselConfirmDisabled)
            {
                onConfirm?.Invoke();
                return;
            }
            if (slot == null || slot.frame == null)
            {
                onConfirm?.Invoke();
                return;
            }
            Canvas canvas = slot.frame.GetComponentInParent<Canvas>();
            if (canvas == null)
            {
                onConfirm?.Invoke();
                return;
            }

            // This full-canvas root catches every click outside the buttons. Clicking it cancels
            // the deposit.
            GameObject root = new GameObject("DepositConfirm", typeof(RectTransform), typeof(Image), typeof(Button));
            root.transform.SetParent(canvas.transform, false);
            _depositConfirm = root;
            RectTransform rd = (RectTransform)root.transform;
            rd.anchorMin = Vector2.zero;
            rd.anchorMax = Vector2.one;
            rd.offsetMin = Vector2.zero;
            rd.offsetMax = Vector2.zero;
            // An alpha of 0.01 is practically invisible, but the image is still a raycast target,
            // so clicks outside the buttons land on it.
            root.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.01f);
            root.GetComponent<Button>().onClick.AddListener(() => HideDepositConfirm());
            root.transform.SetAsLastSibling();

            GameObject panel = new GameObject("Panel", typeof(RectTransform), typeof(Image));
            panel.transform.SetParent(rd, false);
            RectTransform pr = (RectTransform)panel.transform;
            // A 94 by 44 panel with its pivot at the bottom centre. Placing it at the top edge of
            // the slot makes it sit just above the slot.
            pr.sizeDelta = new Vector2(94f, 44f);
            pr.pivot = new Vector2(0.5f, 0f);
            panel.GetComponent<Image>().color = new Color(0.08f, 0.09f, 0.12f, 0.96f);
            Vector3[] corners = new Vector3[4];
            slot.frame.rectTransform.GetWorldCorners(corners);
            // World corners come in the order bottom-left, top-left, top-right, bottom-right, so
            // indices 1 and 2 average to the middle of the top edge.
            pr.position = (corners[1] + corners[2]) * 0.5f;

            // The 40 px buttons centred at -23 and +23 span -43..-3 and 3..43, which fits inside
            // the 94 px panel with a 6 px gap.
            MakeConfirmBtn(pr, "V", new Color(0.2f, 0.55f, 0.25f, 1f), new Vector2(-23f, 0f), delegate
            {
                HideDepositConfirm();
                onConfirm?.Invoke();
            });
            MakeConfirmBtn(pr, "X", new Color(0.62f, 0.2f, 0.2f, 1f), new Vector2(23f, 0f), () => HideDepositConfirm());
        }

        /// <summary>
        /// Builds a coloured button with a centred bold label and places it by anchoredPosition
        /// inside the panel.
        /// </summary>
        private void MakeConfirmBtn(RectTransform parent, string label, Color col, Vector2 pos, Action onClick)
        {
            GameObject go = new GameObject(label, typeof(RectTransform), typeof(Image), typeof(Button));
            go.transform.SetParent(parent, false);
            RectTransform r = (RectTransform)go.transform;
            r.sizeDelta = new Vector2(40f, 36f);
            r.anchoredPosition = pos;
            go.GetComponent<Image>().color = col;
            go.GetComponent<Button>().onClick.AddListener(() => onClick());
            GameObject tgo = new GameObject("T", typeof(RectTransform));
            tgo.transform.SetParent(r, false);
            TextMeshProUGUI t = tgo.AddComponent<TextMeshProUGUI>();
            // Uses GameLogUI's font when one is found. Otherwise TextMeshPro's default font stays.
            TMP_FontAsset f = GameLogUI.ResolveFont();
            if (f != null) t.font = f;
            t.text = label;
            t.fontSize = 22f;
            t.color = Color.white;
            t.raycastTarget = false;
            t.alignment = TextAlignmentOptions.Center;
            t.fontStyle = FontStyles.Bold;
            RectTransform tr = t.rectTransform;
            tr.anchorMin = Vector2.zero; tr.anchorMax = Vector2.one; tr.offsetMin = Vector2.zero; tr.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// Destroy is deferred, but the field is cleared at once, so ShowDepositConfirm can create
        /// a new root straight away.
        /// </summary>
        private void HideDepositConfirm()
        {
            if (_depositConfirm != null)
            {
                Destroy(_depositConfirm);
                _depositConfirm = null;
            }
        }

        /// <summary>
        /// Each part is built only while its field is still empty, so running Resolve again does
        /// not duplicate slots or add click handlers twice.
        /// </summary>
        private void ResolveSlots()
        {
            if (innerFrame == null) return;
            // Capture a TMP font from any existing text (used for cooltime and cell overlays).
            if (_skillFont == null)
            {
                // Searches the whole scene, including inactive objects, and takes the first
                // TextMeshPro font it finds.
                TextMeshProUGUI any = UnityEngine.Object.FindFirstObjectByType<TextMeshProUGUI>(FindObjectsInactive.Include);
                if (any != null)
                {
                    _skillFont = any.font;
                }
            }

            Transform equipFrame = innerFrame.Find("EquipFrame");
            // A missing "Equip_" child leaves a null entry, which the refresh and click code skip.
            if (equipFrame != null && equipSlots == null)
            {
                equipSlots = new Slot[EquipSlotTypes.Length];
                for (int i = 0; i < EquipSlotTypes.Length; i++)
                {
                    Transform t = equipFrame.Find("Equip_" + EquipSlotTypes[i]);
                    if (t == null) continue;
                    Slot s = WrapSlot(t.gameObject, false);
                    // idx is a copy taken per iteration, so each handler keeps its own slot index.
                    int idx = i;
                    s.equipSlotType = EquipSlotTypes[i];
                    s.typeHint = EnsureEquipTypeHint(t, EquipSlotTypes[i]);
                    AddRightClick(t.gameObject, () => OnClickEquipSlot(idx));
                    AddLeftClick(t.gameObject, () => OnLeftClickEquipSlot(idx));
                    AddEquipDrag(t.gameObject, s);
                    equipSlots[i] = s;
                }
            }

            Transform skillFrame = innerFrame.Find("SkillFrame");
            if (skillFrame != null && skillSlots == null)
            {
                // Always four skill slots, named SkillSlot_0 to SkillSlot_3.
                skillSlots = new Slot[4];
                for (int i = 0; i < 4; i++)
                {
                    Transform t = skillFrame.Find("SkillSlot_" + i);
                    if (t == null) continue;
                    Slot s = WrapSlot(t.gameObject, true);
                    // Skill slots only display information, so their buttons stay
                    // non-interactable. Only the tooltip responds.
                    if (s.btn != null) s.btn.interactable = false; // skills are display-only
                    skillSlots[i] = s;
                }
            }

            Transform invFrame = innerFrame.Find("InventoryFrame");
            if (invFrame != null)
            {
                if (invContent == null)
                {
                    Transform content = invFrame.Find("Viewport/Content");
                    if (content != null)
                    {
                        // The `as` cast yields null if Content has only a plain Transform. Without
                        // it, RefreshInventory does nothing.
                        invContent = content as RectTransform; // Content is a RectTransform in the hierarchy
                    }
                }
                if (invContent != null && invCellTemplate == null)
                {
                    Transform template = invContent.Find("Cell");
                    if (template != null)
                    {
                        invCellTemplate = template.gameObject;
                        // The template stays inactive and is only used as the source for clones.
                        invCellTemplate.SetActive(false);
                    }
                }
                if (invContent != null && expandSlot == null)
                {
                    Transform expand = invContent.Find("Expand");
                    if (expand != null)
                    {
                        // The Expand tile is wrapped like a cell but gets only a button listener,
                        // with no right-click, drag or hover handlers.
                        expandSlot = WrapSlot(expand.gameObject, false);
                        if (expandSlot.btn != null)
                        {
                            expandSlot.btn.onClick.AddListener(() => OnClickExpand());
                        }
                        SetFrame(expandSlot, EmptyFrame);
                        // Shows a plus icon when one of the candidate sprites exists, and
                        // otherwise no icon.
                        SetIcon(expandSlot, TryLoadPlusIcon());
                    }
                }
            }
        }

        // 빈 슬롯에 표시할 종류별 타입 힌트(어떤 칸인지) 스프라이트 (UI_Item 아틀라스, Item_equip01–12).
        private static readonly Dictionary<string, string> EquipTypeHintSprite = new Dictionary<string, string>
        {
            { "WEAPON", "Item_equip01" }, { "SUB_WEAPON", "Item_equip02" }, { "ARMOR", "Item_equip03" },
            { "PANTS", "Item_equip04" }, { "SHOES", "Item_equip05" }, { "GLOVES", "Item_equip06" },
            { "HELMET", "Item_equip07" }, { "BELT", "Item_equip08" }, { "EARRING", "Item_equip09" },
            { "NECKLACE", "Item_equip10" }, { "RING", "Item_equip11" }, { "BRACELET", "Item_equip12" },
        };

        // 슬롯의 "TypeHint" 자식 이미지를 찾거나(씬에 이미 존재) 없으면 생성한다(아이콘 아래). 장착중엔 숨김.
        private Image EnsureEquipTypeHint(Transform slotRoot, string slotType)
        {
            // Reuses a TypeHint child that already exists in the scene. Otherwise it creates one
            // inset 6 px on each side that ignores raycasts.
            Transform existing = slotRoot.Find("TypeHint");
            Image img;
            if (existing != null)
            {
                img = existing.GetComponent<Image>();
            }
            else
            {
                GameObject go = new GameObject("TypeHint", typeof(RectTransform), typeof(Image));
                RectTransform rt = go.GetComponent<RectTransform>();
                rt.SetParent(slotRoot, false);
                rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.offsetMin = new Vector2(6f, 6f); rt.offsetMax = new Vector2(-6f, -6f);
                go.transform.SetAsFirstSibling(); // 아이콘(나중 형제) 보다 뒤 = 아이콘 아래
                img = go.GetComponent<Image>();
                img.raycastTarget = false;
                img.preserveAspect = true;
            }
            if (img != null)
            {
                string sprName;
                // A slot type missing from the map, or no ResourceManager, leaves the hint without
                // a sprite and disabled.
                Sprite sp = (EquipTypeHintSprite.TryGetValue(slotType, out sprName) && SingletonObject<ResourceManager>.Instance != null)
                    ? SingletonObject<ResourceManager>.Instance.GetSpriteFromAtlas("UI_Item", sprName)
                    : null;
                img.sprite = sp;
                img.enabled = sp != null;
            }
            return img;
        }

        // Captures the existing design children (Icon / Mask / Cooltime / Activation / Locked) for a slot
        // and wires the button and tooltip.
        private Slot WrapSlot(GameObject go, bool isSkill)
        {
            // Reuses the object's own Image as the frame and its Button. A Button is added if
            // missing and uses the frame as its target graphic.
            Slot s = new Slot();
            s.frame = go.GetComponent<Image>();
            s.btn = go.GetComponent<Button>();
            if (s.btn == null) s.btn = go.AddComponent<Button>();
            if (s.frame != null && s.btn.targetGraphic == null) s.btn.targetGraphic = s.frame;

            // Design hierarchy uses "Icon" (no IconFrame).
            Transform ift = go.transform.Find("Icon");
            if (ift != null)
            {
                // The icon ignores raycasts so clicks pass through to the slot's button and
                // relays.
                s.icon = ift.GetComponent<Image>();
                if (s.icon != null)
                {
                    s.icon.raycastTarget = false;
                    s.icon.preserveAspect = true;
                }
            }

            if (isSkill)
            {
                Transform mt = go.transform.Find("Mask");
                if (mt != null)
                {
                    s.mask = mt.GetComponent<Image>();
                    if (s.mask != null)
                    {
                        // The mask is a 55 percent black overlay drawn as a radial fill from the
                        // top, clockwise. Update sets fillAmount to the share of cooldown still
                        // left.
                        s.mask.sprite = WhiteSprite;
                        s.mask.color = new Color(0, 0, 0, 0.55f);
                        s.mask.raycastTarget = false;
                        s.mask.type = Image.Type.Filled;
                        s.mask.fillMethod = Image.FillMethod.Radial360;
                        s.mask.fillOrigin = (int)Image.Origin360.Top;
                        s.mask.fillClockwise = true;
                        s.mask.fillAmount = 0f;
                    }
                }
                Transform ct = go.transform.Find("Cooltime");
                if (ct != null)
                {
                    s.cooltimeText = ct.GetComponent<TextMeshProUGUI>();
                    if (s.cooltimeText != null)
                    {
                        // A font is supplied only when the label has none, so a font set in the
                        // scene is kept.
                        if (_skillFont != null && s.cooltimeText.font == null)
                        {
                            s.cooltimeText.font = _skillFont;
                        }
                        s.cooltimeText.raycastTarget = false;
                        s.cooltimeText.fontStyle = FontStyles.Bold; // 볼드체로 보이게
                        s.cooltimeText.text = "";
                    }
                }
                // 토글형 스킬이 켜져 있을 때 표시되는 Activation 오버레이.
                Transform actT = go.transform.Find("Activation");
                if (actT != null)
                {
                    // Starts hidden. Update shows it only for activated skills of the listed
                    // action types.
                    actT.gameObject.SetActive(false);
                    s.activation = actT.gameObject;
                }
                // 해금되지 않은 스킬 칸의 잠금 아이콘. 기본은 비활성.
                Transform wr = go.transform.Find("Locked");
                // Creates a centred 34 by 34 lock image when the scene has no Locked child.
                if (wr == null)
                {
                    GameObject wg = new GameObject("Locked", typeof(RectTransform), typeof(Image));
                    RectTransform wrt = wg.GetComponent<RectTransform>();
                    wrt.SetParent(go.transform, false);
                    wrt.pivot = new Vector2(0.5f, 0.5f);
                    wrt.anchorMin = wrt.anchorMax = new Vector2(0.5f, 0.5f);
                    wrt.anchoredPosition = Vector2.zero;
                    wrt.sizeDelta = new Vector2(34f, 34f);
                    wr = wrt;
                }
                s.skillLock = wr.GetComponent<Image>();
                if (s.skillLock != null)
                {
                    s.skillLock.sprite = (SingletonObject<ResourceManager>.Instance != null) ? SingletonObject<ResourceManager>.Instance.GetSpriteFromAtlas("UI_CommonIcon", "Lock32x32") : null;
                    s.skillLock.enabled = s.skillLock.sprite != null;
                    s.skillLock.raycastTarget = false;
                    s.skillLock.preserveAspect = true;
                    s.skillLock.gameObject.SetActive(false);
                    // Placed last among its siblings so that, once shown, it draws above the icon
                    // and mask.
                    s.skillLock.transform.SetAsLastSibling();
                }
            }

            // Every wrapped slot gets a tooltip trigger, added if missing. Bind methods later turn
            // it on or off through Set.
            s.tip = go.GetComponent<ItemTooltipTrigger>();
            if (s.tip == null) s.tip = go.AddComponent<ItemTooltipTrigger>();
            return s;
        }

        // ---------------- dynamic inventory grid ----------------

        // Ensure at least `count` cells exist (clones the template). Cells beyond `count` are
        // deactivated. Cells share the template's parent so the Grid layout applies.
        private void EnsureInventorySlots(int count)
        {
            // Cells are only ever added. Cells beyond count are deactivated and kept, so a tab
            // with fewer cells reuses them later.
            if (invContent == null || invCellTemplate == null) return;

            while (invSlots.Count < count)
            {
                GameObject go = UnityEngine.Object.Instantiate(invCellTemplate, invContent);
                go.name = "Inv_" + invSlots.Count;
                go.SetActive(true);
                Slot s = WrapSlot(go, false);
                EnsureCellOverlays(s, go); // 잠금/NEW/큐브 마크 + 개수 텍스트
                // The cell's index at creation is captured in its click handlers. It always
                // matches its position in invSlots because cells are never removed.
                int idx = invSlots.Count;
                AddRightClick(go, () => OnClickInventorySlot(idx));
                AddLeftClick(go, () => OnLeftClickInventorySlot(idx));
                AddInvDrag(go, s);
                if (s.tip != null)
                {
                    // Hovering clears the NEW dot, and the compare provider supplies equipped gear
                    // for the tooltip. Both read the slot as it is at that moment.
                    s.tip.onPointerEnter = () => OnHoverCell(s);
                    s.tip.compareProvider = () => GetEquippedCompareFor(s);
                }
                invSlots.Add(s);
            }

            for (int i = 0; i < invSlots.Count; i++)
            {
                if (invSlots[i].frame != null)
                {
                    // For example, with 40 cells and count 30, cells 30 to 39 are hidden.
                    invSlots[i].frame.gameObject.SetActive(i < count);
                }
            }
        }

        // 셀 오버레이를 없으면 생성: 잠금 X(우하단), NEW 점(우상단), 잠금 아이콘(우상단), 큐브 마크(하단 띠), 개수(우하단).
        private void EnsureCellOverlays(Slot slot, GameObject go)
        {
            // Each overlay is created only when missing, and each starts hidden. Bind methods show
            // them as needed.
            if (slot == null || go == null) return;
            if (slot.lockMark == null)
            {
                // 현재 직업이 장착할 수 없는 장비 표시용 X 마크. 모든 셀이 같은 스프라이트를 공유한다.
                GameObject xgo = new GameObject("LockX", typeof(RectTransform), typeof(Image));
                RectTransform xrt = xgo.GetComponent<RectTransform>();
                xrt.SetParent(go.transform, false);
                xrt.anchorMin = xrt.anchorMax = new Vector2(1f, 0f);
                xrt.pivot = new Vector2(1f, 0f);
                // The positive x and negative y offsets push the 60 px mark past the cell's
                // bottom-right corner.
                xrt.anchoredPosition = new Vector2(7f, -7f);
                xrt.sizeDelta = new Vector2(60f, 60f);
                Image xi = xgo.GetComponent<Image>();
                xi.sprite = LockXSprite;
                xi.raycastTarget = false;
                xi.preserveAspect = true;
                xgo.SetActive(false);
                slot.lockMark = xi;
            }
            if (slot.newDot == null)
            {
                // New-item marker (top-right), shared procedural blue circle.
                GameObject ngo = new GameObject("NewDot", typeof(RectTransform), typeof(Image));
                RectTransform nrt = ngo.GetComponent<RectTransform>();
                nrt.SetParent(go.transform, false);
                nrt.anchorMin = nrt.anchorMax = new Vector2(1f, 1f);
                nrt.pivot = new Vector2(1f, 1f);
                nrt.anchoredPosition = new Vector2(-2f, -2f);
                nrt.sizeDelta = new Vector2(13f, 13f);
                Image ni = ngo.GetComponent<Image>();
                ni.sprite = NewDotSprite;
                ni.raycastTarget = false;
                ngo.transform.SetAsLastSibling(); // on top of the item icon
                ngo.SetActive(false);
                slot.newDot = ni;
            }
            if (slot.lockOverlay == null)
            {
                // 잠금(보호) 표식 — 우상단 Lock32x32 아이콘.
                GameObject lgo = new GameObject("LockOverlay", typeof(RectTransform), typeof(Image));
                RectTransform lrt = lgo.GetComponent<RectTransform>();
                lrt.SetParent(go.transform, false);
                lrt.anchorMin = lrt.anchorMax = new Vector2(1f, 1f);
                lrt.pivot = new Vector2(1f, 1f);
                // Shares the top-right anchor with the NEW dot. It is created after the dot, so it
                // draws above the dot when both are visible.
                lrt.anchoredPosition = new Vector2(-2f, -2f);
                lrt.sizeDelta = new Vector2(18f, 18f);
                Image li = lgo.GetComponent<Image>();
                li.sprite = SingletonObject<ResourceManager>.Instance.GetSpriteFromAtlas("UI_CommonIcon", "Lock32x32");
                li.raycastTarget = false;
                li.preserveAspect = true;
                lgo.transform.SetAsLastSibling();
                lgo.SetActive(false);
                slot.lockOverlay = li;
            }
            if (slot.cubeMark == null)
            {
                GameObject mgo = new GameObject("CubeMark", typeof(RectTransform), typeof(Image));
                RectTransform mrt = mgo.GetComponent<RectTransform>();
                mrt.SetParent(go.transform, false);
                mrt.anchorMin = new Vector2(0f, 0f);
                mrt.anchorMax = new Vector2(1f, 0f);
                mrt.pivot = new Vector2(0.5f, 0f);
                mrt.offsetMin = new Vector2(0f, 0f);
                // A 24 px strip across the bottom of the cell, dark at 72 percent alpha, with the
                // selection label centred on it.
                mrt.offsetMax = new Vector2(0f, 24f);
                Image mi = mgo.GetComponent<Image>();
                mi.color = new Color(0f, 0f, 0f, 0.72f);

                GameObject tx = new GameObject("Text", typeof(RectTransform));
                RectTransform trt = tx.GetComponent<RectTransform>();
                trt.SetParent(mrt, false);
                trt.anchorMin = Vector2.zero;
                trt.anchorMax = Vector2.one;
                trt.offsetMin = Vector2.zero;
                trt.offsetMax = Vector2.zero;
                TextMeshProUGUI markText = tx.AddComponent<TextMeshProUGUI>();
                TMP_FontAsset f = _skillFont;
                if (f == null)
                {
                    // This fallback search leaves out inactive objects, unlike the one in
                    // ResolveSlots.
                    TextMeshProUGUI any = UnityEngine.Object.FindFirstObjectByType<TextMeshProUGUI>();
                    if (any != null) f = any.font;
                }
                if (f != null) markText.font = f;
                markText.text = "";
                markText.fontSize = 16f;
                markText.color = new Color(0.96f, 0.86f, 0.46f, 1f);
                markText.alignment = TextAlignmentOptions.Center;
                markText.raycastTarget = false;
                mgo.transform.SetAsLastSibling();
                mgo.SetActive(false);
                slot.cubeMark = markText;
            }
            if (slot.countText == null)
            {
                GameObject cgo = new GameObject("Count", typeof(RectTransform));
                RectTransform crt = cgo.GetComponent<RectTransform>();
                crt.SetParent(go.transform, false);
                crt.anchorMin = new Vector2(0f, 0f);
                crt.anchorMax = new Vector2(1f, 0f);
                crt.pivot = new Vector2(1f, 0f);
                crt.offsetMin = new Vector2(0f, 1f);
                // Fills the cell's width less 4 px on the right and rises 26 px from the bottom,
                // with text aligned bottom-right.
                crt.offsetMax = new Vector2(-4f, 26f);
                TextMeshProUGUI t = cgo.AddComponent<TextMeshProUGUI>();
                TMP_FontAsset f = _skillFont;
                if (f == null)
                {
                    TextMeshProUGUI any = UnityEngine.Object.FindFirstObjectByType<TextMeshProUGUI>();
                    if (any != null) f = any.font;
                }
                if (f != null) t.font = f;
                t.text = "";
                t.fontSize = 20f;
                t.color = Color.white;
                t.fontStyle = FontStyles.Bold;
                t.alignment = TextAlignmentOptions.BottomRight;
                t.raycastTarget = false;
                t.enableWordWrapping = false;
                t.outlineWidth = 0.25f;
                t.outlineColor = new Color32(0, 0, 0, 255);
                cgo.transform.SetAsLastSibling();
                cgo.SetActive(false);
                slot.countText = t;
            }
        }

        private Sprite TryLoadPlusIcon()
        {
            // Each candidate name is tried in UI_CommonIcon and then in UI_Button. The first
            // sprite found is returned, or null when none exists.
            ResourceManager rm = SingletonObject<ResourceManager>.Instance;
            for (int i = 0; i < PlusIconCandidates.Length; i++)
            {
                Sprite sp = rm.GetSpriteFromAtlas("UI_CommonIcon", PlusIconCandidates[i]);
                if (sp != null) return sp;
                sp = rm.GetSpriteFromAtlas("UI_Button", PlusIconCandidates[i]);
                if (sp != null) return sp;
            }
            return null;
        }

        // ---------------- listeners / async events ----------------

        private bool listenersHooked;

        private void HookListeners()
        {
            // The flag stops buttons from getting duplicate listeners if this runs more than once.
            if (listenersHooked) return;
            if (btnStatus != null)
            {
                btnStatus.onClick.AddListener(() => OnClickStatus());
            }
            if (btnExit != null)
            {
                btnExit.onClick.AddListener(() => OnClickClose());
            }
            if (classButtons != null)
            {
                for (int i = 0; i < classButtons.Length; i++)
                {
                    int idx = i;
                    Button b = classButtons[i];
                    if (b != null)
                    {
                        // Button i selects CreatureType (1 + i). SelectClass still refuses locked
                        // classes.
                        b.onClick.AddListener(() => { PlayButtonSfx(); SelectClass((CreatureType)(1 + idx)); });
                    }
                }
            }
            listenersHooked = true;
        }

        private void Subscribe()
        {
            if (subscribed) return;
            // Inventory, random box stash and cube grid changes all use one handler that rebinds
            // the bag grid.
            Player.EquipmentChangedEvent += OnEquipmentChanged;
            Player.SkillSlotChangedEvent += OnSkillSlotChanged;
            Player.RandomBoxStashChangedEvent += OnItemStashChanged;
            Player.InventoryChangedEvent += OnItemStashChanged;
            Player.RuneChangedEvent += OnRuneChanged;
            CubePopup.CubeGridChangedEvent += OnItemStashChanged;
            subscribed = true;
        }

        // 룬 변경 = 스킬 칸 + 클래스 버튼 잠금 즉시 갱신.
        private void OnRuneChanged()
        {
            // Ignored while hidden. The skill slots are rebound, and the class buttons are rebuilt
            // only when the unlock mask has changed.
            if (!gameObject.activeInHierarchy) return;
            RefreshSkills();
            int mask = GetClassUnlockMask();
            // The -1 starting value never equals a real mask, so the first check always rebuilds.
            if (mask != classUnlockMask)
            {
                RefreshClassButtonStates((int)currentClass - 1, mask);
            }
        }

        // 직업 해금 현황(해금된 직업 비트마스크) — 5개 버튼을 같은 규칙으로 잠근다.
        private int classUnlockMask = -1;

        /// <summary>
        /// Bit i is set when class (1 + i) is unlocked, and with no player every bit is set. For
        /// example, with only Knight and Archer unlocked the mask is 1 | 8 = 9.
        /// </summary>
        private int GetClassUnlockMask()
        {
            int mask = 0;
            for (int i = 0; i < ClassButtonNames.Length; i++)
            {
                CreatureType type = (CreatureType)(1 + i);
                if (SingletonObject<Player>.Instance == null || SingletonObject<Player>.Instance.IsClassUnlocked(type))
                {
                    mask |= 1 << i;
                }
            }
            return mask;
        }

        private void RefreshClassButtonStates(int selected, int unlockMask)
        {
            // The mask is stored before the null check, so OnRuneChanged compares against it even
            // when no buttons exist.
            classUnlockMask = unlockMask;
            if (classButtons == null) return;
            for (int i = 0; i < classButtons.Length; i++)
            {
                Button b = classButtons[i];
                if (b == null) continue;
                // For example, with the selection at 0 and a mask of 9: button 0 is disabled as
                // the selected one, buttons 1, 2 and 4 are locked and greyed, and button 3 is
                // interactable.
                bool locked = (unlockMask & (1 << i)) == 0;
                b.interactable = i != selected && !locked;
                if (b.targetGraphic != null)
                {
                    b.targetGraphic.color = locked ? new Color(0.35f, 0.35f, 0.38f, 1f) : SelectedClassColor;
                }
                HeroPopup.ApplyClassLock(b, locked);
            }
        }

        /// <summary>
        /// Ignored while hidden. OnEnable's SelectClass catches up when the panel opens.
        /// </summary>
        private void OnItemStashChanged()
        {
            if (!gameObject.activeInHierarchy) return;
            RefreshInventory();
        }

        /// <summary>
        /// Removes exactly the handlers Subscribe added, and only when they are attached.
        /// </summary>
        private void Unsubscribe()
        {
            if (!subscribed) return;
            Player.EquipmentChangedEvent -= OnEquipmentChanged;
            Player.SkillSlotChangedEvent -= OnSkillSlotChanged;
            Player.RandomBoxStashChangedEvent -= OnItemStashChanged;
            Player.InventoryChangedEvent -= OnItemStashChanged;
            Player.RuneChangedEvent -= OnRuneChanged;
            CubePopup.CubeGridChangedEvent -= OnItemStashChanged;
            subscribed = false;
        }

        /// <summary>
        /// The equipment type argument is not used. Both the equipment slots and the bag are
        /// rebound.
        /// </summary>
        private void OnEquipmentChanged(EquipmentType type)
        {
            if (!gameObject.activeInHierarchy) return;
            RefreshEquip();
            RefreshInventory(); // freed slot may show a re-added item
        }

        private void OnSkillSlotChanged()
        {
            if (!gameObject.activeInHierarchy) return;
            RefreshSkills();
        }

        // ---------------- close / navigation ----------------

        private void OnClickStatus()
        {
            // Toggles the status panel. Without one, only the click sound plays.
            PlayButtonSfx();
            if (statusPopup == null) return;
            // 상태 창 열기/닫기 토글.
            if (statusPopup.gameObject.activeSelf)
            {
                statusPopup.Hide(false);
            }
            else
            {
                statusPopup.Show(currentClass);
            }
        }

        /// <summary>
        /// The layout controller handles closing when it exists. Otherwise the panel just
        /// deactivates itself.
        /// </summary>
        private void OnClickClose()
        {
            PlayButtonSfx();
            if (layout != null)
            {
                layout.CloseInventory();
            }
            else
            {
                gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Disables the button when selected and resets its graphic to the white colour. Null
        /// buttons are ignored.
        /// </summary>
        private void SetClassSelected(Button btn, bool selected)
        {
            if (btn == null) return;
            btn.interactable = !selected;
            Graphic g = btn.targetGraphic;
            if (g != null)
            {
                g.color = SelectedClassColor;
            }
        }

        /// <summary>
        /// Looks up the localised text for the alias. Without DataText no notice is shown.
        /// </summary>
        private void Notify(string alias)
        {
            if (SingletonObject<DataText>.Instance != null)
            {
                Popup.Notification(SingletonObject<DataText>.Instance.GetText(alias));
            }
        }

        /// <summary>
        /// Plays the shared button sound when a SoundManager exists.
        /// </summary>
        private void PlayButtonSfx()
        {
            if (SingletonObject<SoundManager>.Instance != null)
            {
                SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON");
            }
        }

        /// <summary>
        /// Either Shift key counts.
        /// </summary>
        private static bool IsShiftHeld()
        {
            return Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
        }
        // ---------------- shared sprites ----------------

        private static Sprite _whiteSprite;
        /// <summary>
        /// These sprites are static and created on first use, so all instances share them.
        /// </summary>
        private static Sprite _newDotSprite;
        private static Sprite _lockXSprite;

        /// <summary>
        /// Wraps Unity's built-in white texture, giving the radial cooldown mask a sprite to fill.
        /// </summary>
        private static Sprite WhiteSprite
        {
            get
            {
                if (_whiteSprite == null)
                {
                    Texture2D tex = Texture2D.whiteTexture;
                    _whiteSprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
                }
                return _whiteSprite;
            }
        }

        /// <summary>
        /// Built once as a 16 px anti-aliased blue circle and reused by every cell.
        /// </summary>
        private static Sprite NewDotSprite
        {
            get
            {
                if (_newDotSprite == null) _newDotSprite = MakeCircleSprite(new Color(0.2f, 0.55f, 1f, 1f)); // NEW marker: blue
                return _newDotSprite;
            }
        }

        // 잠금 X 마크: UI_CommonIcon "mark01", 없으면 "icon_clear", 그래도 없으면 직접 그린 빨간 X.
        private static Sprite LockXSprite
        {
            // A sprite found in an atlas is stored in _lockXSprite. The drawn X fallback is not
            // stored, so a later call tries the atlas lookups again.
            get
            {
                if (_lockXSprite != null) return _lockXSprite;
                if (SingletonObject<ResourceManager>.Instance != null)
                {
                    _lockXSprite = SingletonObject<ResourceManager>.Instance.GetSpriteFromAtlas("UI_CommonIcon", "mark01");
                    if (_lockXSprite == null)
                    {
                        _lockXSprite = SingletonObject<ResourceManager>.Instance.GetSpriteFromAtlas("UI_CommonIcon", "icon_clear");
                    }
                }
                return _lockXSprite != null ? _lockXSprite : MakeXSprite(new Color(0.92f, 0.12f, 0.12f, 0.95f));
            }
        }

        /// <summary>
        /// The texture is 16 px with centre 7.5 and radius 7. Alpha is clamp(r - dist + 0.5), which
        /// gives about a 1 px soft edge. For example, pixel (7,7) is about 0.71 from the centre and
        /// gets alpha 1, while pixel (0,0) is about 10.6 away and gets 0.
        /// </summary>
        private static Sprite MakeCircleSprite(Color col)
        {
            int size = 16;
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            float c = (size - 1) * 0.5f;
            float r = size * 0.5f - 1f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dist = Mathf.Sqrt((x - c) * (x - c) + (y - c) * (y - c));
                    float a = Mathf.Clamp01(r - dist + 0.5f);
                    tex.SetPixel(x, y, new Color(col.r, col.g, col.b, col.a * a));
                }
            }
            tex.Apply();
            return Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f);
        }

        private static Sprite MakeXSprite(Color col)
        {
            int size = 32;
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            float w = 2.4f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // d1 is the pixel's offset from the nearer of the two diagonals of the 32 px
                    // square.
                    float d1 = Mathf.Min(Mathf.Abs(x - y), Mathf.Abs(x + y - (size - 1))); // 45/135 deg diagonals
                    // Alpha is clamp(2.4 - d1) inside a 4 px margin and 0 outside it. For example,
                    // (10,10) lies on a diagonal and gets 1, while (10,12) has d1 = 2 and gets
                    // 0.4.
                    float a = (x > 3 && x < size - 4 && y > 3 && y < size - 4) ? Mathf.Clamp01(w - d1) : 0f;
                    tex.SetPixel(x, y, new Color(col.r, col.g, col.b, col.a * a));
                }
            }
            tex.Apply();
            return Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f);
        }

        /// <summary>
        /// One record per slot object. instanceId above 0 with itemType NONE means gear, a non-NONE
        /// itemType means a stack, and neither means empty. Click, drag and tooltip handlers read
        /// these fields live.
        /// </summary>
        private class Slot
        {
            public Image frame;
            public Image icon;
            public Button btn;
            public long instanceId;
            public ItemType itemType;
            public int itemId;
            public Image typeHint;
            public Image newDot;
            public Image lockMark;
            public Image lockOverlay;
            public TextMeshProUGUI cubeMark;
            public TextMeshProUGUI countText;
            public RectTransform pipRoot;
            public Image mask;
            public GameObject activation;
            public TextMeshProUGUI cooltimeText;
            public Image skillLock;
            public ItemTooltipTrigger tip;
            public string equipSlotType;
            /// <summary>
            /// The stored bag slot of a cell's entry, or -1 when no bag entry backs it, which is
            /// also the default for equipment and skill slots.
            /// </summary>
            public int dragSlot = -1;
        }

        /// <summary>
        /// Values must match the index order of TabNames, because button indices are cast directly
        /// to this enum.
        /// </summary>
        private enum InvTab
        {
            All = 0,
            Weapon = 1,
            Sub = 2,
            Armor = 3,
            Accessory = 4,
            Material = 5,
        }
    }
}
