/*
 * Shows one page of warehouse storage as a grid of 36 cells. It lets the player withdraw, deposit,
 * split, lock, sort and drag gear and stacked items between the warehouse and the bag (container
 * 0). Resolve finds child UI by name, and EnsureCells clones a template cell into Slot records.
 * Refresh clears every cell, then binds each storage layout entry whose container equals
 * currentPage. Player and cube events trigger Refresh while the object is active. The number of
 * page tabs shown is the larger of the owned page count and the highest occupied container (capped
 * at 7). Pages past the owned count accept withdrawals only.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using GameStruct;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TordeTec
{
    public class WarehousePopup : PopupBase
    {
        /// <summary>
        /// The same name is GradeFrame[0], so empty cells and grade-0 gear share one frame.
        /// </summary>
        private const string EmptyFrame = "ItemFrame03_Gray";
        private const string FrameAtlas = "UI_Frame";
        /// <summary>
        /// Refresh always builds exactly this many cells. Layout entries whose slot falls outside
        /// 0..35 are skipped.
        /// </summary>
        private const int CellsPerPage = 36;
        /// <summary>
        /// Used as the owned page count whenever the Player singleton is missing.
        /// </summary>
        private const int DefaultWarehousePages = 1;
        /// <summary>
        /// Caps HighestOccupiedPage, and matches the seven Page_N tabs that Resolve looks up.
        /// </summary>
        private const int OverflowPage = 7;

        /// <summary>
        /// Indexed by a zero-based grade index. BindGear and ItemFrameName fall back to EmptyFrame
        /// for gear and gem indices out of range. Material and scroll grades are clamped into 0..7
        /// instead.
        /// </summary>
        private static readonly string[] GradeFrame = new string[]
        {
            "ItemFrame03_Gray",
            "ItemFrame03_Green",
            "ItemFrame03_Blue",
            "ItemFrame03_Orange",
            "ItemFrame03_Red",
            "ItemFrame03_Purple",
            "ItemFrame03_Yellow",
            "ItemFrame03_Hologram",
        };

        private static readonly Color NormalTabTextColor = Color.white;

        // 창고 전용 현재 페이지.
        public static int CurrentPage { get; private set; } = 1;
        /// <summary>
        /// One-based page shown by this instance. After every clamp (OnEnable, OnDlcHintChanged,
        /// SetPage) it is copied into the static CurrentPage.
        /// </summary>
        private int currentPage = 1;
        /// <summary>
        /// True from OnEnable until OnDisable or OnDestroy.
        /// </summary>
        public static bool IsOpen { get; private set; }

        /// <summary>
        /// Serialized references; Resolve only looks these up by child name when they are left
        /// unset.
        /// </summary>
        [SerializeField] private Button btnExit;
        [SerializeField] private Transform innerFrame;

        /// <summary>
        /// Index i holds the tab for page i + 1. An entry stays null when no child named Page_N
        /// with a Button exists.
        /// </summary>
        private Button[] pageButtons;
        private Button btnPageExpand;
        private Button btnToBag;
        private Button btnToWarehouse;
        private Button btnSort;
        private RectTransform invContent;
        /// <summary>
        /// Deactivated in ResolveGrid and used only as the source that EnsureCells clones.
        /// </summary>
        private GameObject invCellTemplate;

        /// <summary>
        /// A cell's list index equals the layout slot number within the current page. The list
        /// grows on demand and is never shrunk.
        /// </summary>
        private readonly List<Slot> cells = new List<Slot>();
        /// <summary>
        /// Set only when both innerFrame and invContent were found. OnEnable calls Resolve again
        /// until this holds.
        /// </summary>
        private bool resolved;
        /// <summary>
        /// Guard flag so that the calls from Awake and OnEnable subscribe to the events only once.
        /// </summary>
        private bool subscribed;
        private bool listenersHooked;
        /// <summary>
        /// Cached by CurrentClass after its first successful lookup.
        /// </summary>
        private BattlePopupLayoutController _layout;
        /// <summary>
        /// Static, so every popup instance reuses the font taken from the first TextMeshProUGUI
        /// found in the scene.
        /// </summary>
        private static TMP_FontAsset _font;

        // ─────────────────────────────────────────────────────────────

        private void Awake()
        {
            // Resolve runs first because HookListeners attaches handlers to the buttons Resolve
            // finds.
            Resolve();
            HookListeners();
            Subscribe();
        }

        public override void OnEnable()
        {
            base.OnEnable();

            if (!resolved)
            {
                Resolve();
            }

            Subscribe();
            Player.DlcOwnershipHintChangedEvent += OnDlcHintChanged;
            IsOpen = true;

            // The page count can shrink while the popup is closed, so the saved page is clamped
            // before drawing. Example: currentPage 5 with DisplayPageCount 3 becomes 3.
            currentPage = Mathf.Clamp(currentPage, 1, DisplayPageCount());
            CurrentPage = currentPage;

            // Draws the cached state immediately, before the server request below is made.
            Refresh();

            // 창고 창을 열 때 서버에서 최신 상태를 수신해 동기화한다.
            var player = SingletonObject<Player>.Instance;
            if (player != null)
            {
                player.RefreshStateFromServer(null, false, true);
            }
        }

        private void OnDisable()
        {
            Unsubscribe();
            Player.DlcOwnershipHintChangedEvent -= OnDlcHintChanged;
            IsOpen = false;
        }

        /// <summary>
        /// A DLC ownership hint change can alter GetWarehousePageCount, so the page is re-clamped
        /// and redrawn.
        /// </summary>
        private void OnDlcHintChanged()
        {
            currentPage = Mathf.Clamp(currentPage, 1, DisplayPageCount());
            CurrentPage = currentPage;
            Refresh();
        }

        private void Update()
        {
            var player = SingletonObject<Player>.Instance;
            if (player == null)
            {
                return;
            }

            // Number keys only reach owned pages, and at most nine, since only Alpha1..Alpha9
            // exist. Overflow pages beyond the owned count need a tab click or a drag hover.
            int total = Mathf.Min(player.GetWarehousePageCount(), 9);
            for (int i = 0; i < total; i++)
            {
                // Alpha1..Alpha9 and Keypad1..Keypad9 are consecutive KeyCode values, so adding i
                // selects digit i + 1. Example: i = 2 reads Alpha3 and Keypad3 and targets page 3.
                if (Input.GetKeyDown((KeyCode)((int)KeyCode.Alpha1 + i)) ||
                    Input.GetKeyDown((KeyCode)((int)KeyCode.Keypad1 + i)))
                {
                    int target = i + 1;
                    if (target != currentPage)
                    {
                        SetPage(target);
                    }
                    // Stops at the first pressed digit, so at most one page switch happens per
                    // frame. Pressing the current page's digit does nothing and plays no sound.
                    return;
                }
            }
        }

        private void OnDestroy()
        {
            Unsubscribe();
            IsOpen = false;
        }

        // ─────────────────────────────────────────────────────────────
        // Public show / private refresh.

        public void Show()
        {
            // The search includes inactive objects, but the status popup is hidden only when it is
            // active.
            var status = FindFirstObjectByType<StatusPopup>(FindObjectsInactive.Include);
            if (status != null && status.gameObject.activeSelf)
            {
                status.Hide();
            }

            // Activating the object runs OnEnable, which already refreshes. Only an already active
            // popup needs a direct Refresh.
            if (!gameObject.activeSelf)
            {
                gameObject.SetActive(true);
            }
            else
            {
                Refresh();
            }
        }

        private void Refresh()
        {
            // invContent is null until ResolveGrid finds the grid, and then nothing can be drawn.
            if (invContent == null)
            {
                return;
            }

            var player = SingletonObject<Player>.Instance;
            var store = player != null ? player.Storage : null;
            // Without a player or storage, the grid still shows 36 empty cells.
            if (player == null || store == null)
            {
                EnsureCells(CellsPerPage);
                for (int i = 0; i < cells.Count; i++)
                {
                    BindGear(cells[i], null);
                }
                return;
            }

            // Called before GetInventoryLayout so the layout read below reflects whatever
            // reconciliation changed. Tabs are updated before the cells.
            player.ReconcileInventoryLayout();
            UpdatePageVisuals();

            int count = CellsPerPage;
            EnsureCells(count);
            // The layout lists occupied slots only, so every cell is wiped first. Any cell without
            // a matching entry stays empty.
            for (int i = 0; i < cells.Count; i++)
            {
                BindGear(cells[i], null);
            }

            // Each entry gives a container (page number; 0 is the bag), a slot and a kind. Kind 0
            // is gear found by instance id. Any other kind is a stack drawn from its own type, id,
            // count and lock flag.
            var layout = store.GetInventoryLayout();
            for (int i = 0; i < layout.Count; i++)
            {
                var entry = layout[i];
                if (entry.Container != currentPage)
                {
                    continue;
                }
                // Entries with a slot outside the built cells are skipped, not drawn elsewhere.
                if (entry.Slot < 0 || entry.Slot >= cells.Count)
                {
                    continue;
                }

                if (entry.Kind == 0)
                {
                    var gear = store.GetGearInstance(entry.GearInstanceId);
                    // When the instance id no longer resolves to gear, the cell stays empty.
                    if (gear != null)
                    {
                        BindGear(cells[entry.Slot], gear);
                    }
                }
                else
                {
                    BindItem(cells[entry.Slot], (ItemType)entry.ItemType, entry.ItemId, entry.Count, entry.Locked);
                }
            }
        }

        // ─────────────────────────────────────────────────────────────
        // Page tabs.

        private void NormalizeActionButtonText(Button btn)
        {
            // Sets the first child label (active or not) of an action button to white. Missing
            // buttons or labels are ignored.
            if (btn == null)
            {
                return;
            }

            var label = btn.GetComponentInChildren<TextMeshProUGUI>(true);
            if (label != null)
            {
                label.color = NormalTabTextColor;
            }
        }

        private void UpdatePageVisuals()
        {
            // Nothing happens before Resolve has built the tab array.
            if (pageButtons == null)
            {
                return;
            }

            var unlockPlayer = SingletonObject<Player>.Instance;
            // The owned page count decides locking, while DisplayPageCount decides which tabs are
            // visible.
            int warehousePageCount = unlockPlayer != null ? unlockPlayer.GetWarehousePageCount() : DefaultWarehousePages;
            int displayPageCount = DisplayPageCount();

            // 넘치는 아이템이 있으면 필요한 만큼 페이지 탭이 추가로 보인다.
            for (int i = 0; i < pageButtons.Length; i++)
            {
                if (pageButtons[i] == null)
                {
                    continue;
                }

                // Example: 2 owned pages and an item in container 4 give a display count of 4.
                // Tabs 1 to 4 are then visible, and tabs 3 and 4 are locked.
                bool tabVisible = (i + 1) <= displayPageCount;
                pageButtons[i].gameObject.SetActive(tabVisible);

                bool locked = (i + 1) > warehousePageCount;
                bool selected = (i + 1) == currentPage;
                // The locked tint below is written after DeskTabStyle.Apply and only on unselected
                // tabs, so a selected locked tab keeps the plain selected look.
                DeskTabStyle.Apply(pageButtons[i], selected, false);

                var label = pageButtons[i].GetComponentInChildren<TextMeshProUGUI>(true);
                if (locked && label != null && !selected)
                {
                    label.color = new Color(1f, 0.45f, 0.35f, 1f);
                }

                var hover = pageButtons[i].GetComponent<DeskTooltipTrigger>();
                if (hover != null)
                {
                    // Locked tabs get the locked-page text. Other tabs get the shortcut-number
                    // text for i + 1. When DataText is missing, the Korean fallback strings are
                    // used.
                    string tip = locked
                        ? (SingletonObject<DataText>.Instance != null
                            ? SingletonObject<DataText>.Instance.GetText("TEXT_WAREHOUSE_PAGE_LOCKED")
                            : "잠긴 창고 — 꺼내기만 가능")
                        : (SingletonObject<DataText>.Instance != null
                            ? SingletonObject<DataText>.Instance.GetTextValue("TEXT_SHORTCUT_NUMBER", i + 1)
                            : "단축키: 숫자 " + (i + 1));
                    hover.SetText(tip);
                }
            }

            // The expand button is forced hidden on every visual update, not only in Resolve.
            if (btnPageExpand != null)
            {
                // 추가 페이지는 넘침 슬롯이 잡히면 자동으로 생긴다. 별도 확장 버튼은 쓰지 않는다.
                btnPageExpand.gameObject.SetActive(false);
            }
        }

        private void SetPage(int page)
        {
            // The sound plays even when the clamp leaves the page unchanged. Tab clicks,
            // drag-hover relays and number keys all route here.
            PlayButtonSfx();
            currentPage = Mathf.Clamp(page, 1, DisplayPageCount());
            CurrentPage = currentPage;
            Refresh();
        }

        // 레이아웃 컨테이너 번호가 가장 높은 곳(숨어 있던 넘침 슬롯 포함)이 표시 페이지 수를 결정한다.
        private int HighestOccupiedPage()
        {
            // Starts at 0, so a layout holding only bag entries (container 0) returns 0. Null
            // entries are skipped, and a missing player or storage also yields 0.
            int highest = 0;
            var layout = SingletonObject<Player>.Instance != null && SingletonObject<Player>.Instance.Storage != null
                ? SingletonObject<Player>.Instance.Storage.GetInventoryLayout()
                : null;
            if (layout != null)
            {
                foreach (var entry in layout)
                {
                    if (entry != null && entry.Container > highest)
                    {
                        highest = entry.Container;
                    }
                }
            }
            // Example: an entry in container 9 returns 7, and an entry in container 4 returns 4.
            return highest <= OverflowPage ? highest : OverflowPage;
        }

        private int DisplayPageCount()
        {
            // Returns the larger of the owned count and the highest occupied container. Example: 1
            // owned page and an item in container 3 give 3 tabs.
            int warehousePageCount = SingletonObject<Player>.Instance != null
                ? SingletonObject<Player>.Instance.GetWarehousePageCount()
                : DefaultWarehousePages;
            int highest = HighestOccupiedPage();
            return highest > warehousePageCount ? highest : warehousePageCount;
        }

        // 넘치는 페이지(보유 페이지 뒤쪽)는 항상 보이지만 꺼내기만 가능하다.
        public bool IsPageLocked(int page)
        {
            // A page is locked when its number exceeds the owned count. Deposit and sort check
            // this and refuse locked pages. Right-click withdrawals and OnClickToBag do not check
            // it, so locked pages can still be emptied.
            int warehousePageCount = SingletonObject<Player>.Instance != null
                ? SingletonObject<Player>.Instance.GetWarehousePageCount()
                : DefaultWarehousePages;
            return page > warehousePageCount;
        }

        // ─────────────────────────────────────────────────────────────
        // Cell binding.

        private void BindGear(Slot slot, GearInstanceProperty gear)
        {
            if (slot == null)
            {
                return;
            }

            // Stack fields are reset first so a cell that showed a stack is no longer treated as
            // one. The count text is hidden because gear shows no count.
            slot.itemType = ItemType.ITEM_NULL;
            slot.itemId = 0;
            if (slot.countText != null)
            {
                slot.countText.gameObject.SetActive(false);
            }

            // A null gear wipes the cell completely: instance 0, empty frame, no icon, and hidden
            // lock and cube marks. The tooltip is set to show nothing. Refresh relies on this to
            // clear every cell.
            if (gear == null)
            {
                slot.instanceId = 0;
                SetFrame(slot, EmptyFrame);
                SetIcon(slot, null);
                if (slot.lockOverlay != null)
                {
                    slot.lockOverlay.gameObject.SetActive(false);
                }
                if (slot.cubeMark != null)
                {
                    CubePopup.SetCubeMarkVisible(slot.cubeMark, false);
                }
                if (slot.tip != null)
                {
                    slot.tip.Set(0L, ItemType.ITEM_NULL, 0, false);
                }
                return;
            }

            slot.instanceId = gear.InstanceId;

            if (slot.cubeMark != null)
            {
                bool inCube = CubePopup.IsInCube(gear.InstanceId);
                // The selection label is passed only when the gear is in the cube; otherwise the
                // mark is hidden.
                CubePopup.SetCubeMarkVisible(slot.cubeMark, inCube, inCube ? CubePopup.GetSelectionLabel() : null);
            }

            int gradeIndex = GearDomainRules.InstanceGradeIndex(gear);
            // A grade index outside 0..7 falls back to EmptyFrame.
            SetFrame(slot, gradeIndex >= 0 && gradeIndex < GradeFrame.Length ? GradeFrame[gradeIndex] : EmptyFrame);

            var dataGame = SingletonObject<DataGame>.Instance;
            SetIcon(slot, dataGame != null ? dataGame.GetItemIconSprite(ItemType.ITEM_EQUIP, gear.GearId) : null);

            if (slot.lockOverlay != null)
            {
                slot.lockOverlay.gameObject.SetActive(gear.Locked);
            }

            if (slot.tip != null)
            {
                // Gear tooltips are keyed by instance id, with the item type left as ITEM_NULL.
                slot.tip.Set(gear.InstanceId, ItemType.ITEM_NULL, 0, true);
            }
        }

        private void BindItem(Slot slot, ItemType type, int id, long count, bool locked)
        {
            if (slot == null)
            {
                return;
            }

            // instanceId 0 together with a non-null itemType marks the cell as a stack. Click,
            // drag and compare code use this pair to tell stacks from gear.
            slot.instanceId = 0;
            slot.itemType = type;
            slot.itemId = id;

            SetFrame(slot, ItemFrameName(type, id));
            var dataGame = SingletonObject<DataGame>.Instance;
            SetIcon(slot, dataGame != null ? dataGame.GetItemIconSprite(type, id) : null);

            if (slot.countText != null)
            {
                // The count shows only above 1 and is capped in display. Examples: 1 is hidden,
                // 250 shows "250", and 12000 shows "9999+".
                bool stackable = count > 1;
                slot.countText.gameObject.SetActive(stackable);
                if (stackable)
                {
                    slot.countText.text = count > 9999 ? "9999+" : count.ToString();
                }
            }

            if (slot.cubeMark != null)
            {
                // BindItem receives only the Slot, so its position is recovered by IndexOf. Page
                // plus cell index identify this exact stack to the cube. Locked stacks never show
                // the cube mark.
                int cellIndex = cells.IndexOf(slot);
                bool inCube = !locked && CubePopup.IsItemInCube(type, id, currentPage, cellIndex);
                CubePopup.SetCubeMarkVisible(slot.cubeMark, inCube, inCube ? CubePopup.GetSelectionLabel() : null);
            }

            if (slot.lockOverlay != null)
            {
                slot.lockOverlay.gameObject.SetActive(locked);
            }

            if (slot.tip != null)
            {
                // The cell's count and lock state are passed before Set receives the item
                // identity.
                slot.tip.SetCellState(count, locked);
                slot.tip.Set(0L, type, id, ItemTooltip.IsSupported(type));
            }
        }

        private string ItemFrameName(ItemType type, int id)
        {
            // Without common data, every stack gets the empty frame.
            var data = SingletonObject<DataGame>.Instance != null ? SingletonObject<DataGame>.Instance.CommonData : null;
            if (data == null)
            {
                return EmptyFrame;
            }

            // Gems and awaken materials convert their data grade to an index, and the common range
            // check at the end applies. Materials and scrolls return directly, and every other
            // type gets EmptyFrame.
            int grade = -1;
            switch (type)
            {
                case ItemType.ITEM_GEM:
                {
                    var gem = data.GetGemData(id);
                    if (gem != null)
                    {
                        grade = data.GetGearGradeIndex(gem.Grade);
                    }
                    break;
                }
                case ItemType.ITEM_AWAKEN_MATERIAL:
                {
                    var mat = data.GetAwakenMaterialData(id);
                    if (mat != null)
                    {
                        grade = data.GetGearGradeIndex(mat.Grade);
                    }
                    break;
                }
                case ItemType.ITEM_MATERIAL:
                {
                    // 재료 Grade는 4단계씩 묶어 GradeFrame 인덱스가 된다.
                    var material = data.GetGroceryData(id);
                    // Materials graded ItemRare.OUT, or missing data, leave grade at -1 and end on
                    // EmptyFrame. Example: a grade value of 9 gives 9 / 4 = 2, the third frame.
                    if (material != null && material.Grade != ItemRare.OUT)
                    {
                        return GradeFrame[Mathf.Clamp((int)material.Grade / 4, 0, GradeFrame.Length - 1)];
                    }
                    break;
                }
                case ItemType.ITEM_SCROLL:
                    // Scroll grades are one-based, so 1 maps to index 0. Values of 0 or below
                    // clamp to 0, and 9 or above clamp to 7.
                    return GradeFrame[Mathf.Clamp(CommonData.GetScrollGrade(id) - 1, 0, GradeFrame.Length - 1)];
                default:
                    return EmptyFrame;
            }

            return grade >= 0 && grade < GradeFrame.Length ? GradeFrame[grade] : EmptyFrame;
        }

        private void SetFrame(Slot slot, string frameName)
        {
            if (slot == null || slot.frame == null)
            {
                return;
            }

            // When the atlas has no sprite of that name, the previous sprite stays. The color is
            // reset to white either way.
            var resource = SingletonObject<ResourceManager>.Instance;
            var spr = resource.GetSpriteFromAtlas(FrameAtlas, frameName);
            if (spr != null)
            {
                slot.frame.sprite = spr;
            }

            slot.frame.color = Color.white;
        }

        private void SetIcon(Slot slot, Sprite spr)
        {
            if (slot == null || slot.icon == null)
            {
                return;
            }

            // With no sprite, the icon is both disabled and deactivated. SetActive is only called
            // when the active state actually differs.
            slot.icon.sprite = spr;
            slot.icon.enabled = spr != null;

            if (slot.icon.gameObject.activeSelf != (spr != null))
            {
                slot.icon.gameObject.SetActive(spr != null);
            }
        }

        private void OnRightClickCell(int index)
        {
            // The sound plays before validation. The flow then tries, in order, a Shift split, a
            // cube toggle and a withdrawal, each returning once handled.
            PlayButtonSfx();
            if (index < 0 || index >= cells.Count)
            {
                return;
            }

            var slot = cells[index];
            var playerForCube = SingletonObject<Player>.Instance;
            if (playerForCube == null)
            {
                return;
            }

            // Shift + 쌓이는 아이템 우클릭 = 수량 지정 이동(장비에는 적용 안 함; 장비는 항상 1개).
            if (slot.itemType != ItemType.ITEM_NULL && IsShiftHeld())
            {
                // A locked stack cannot be split, and the Shift click ends here with a notice.
                if (playerForCube.IsItemCellLocked(currentPage, index))
                {
                    Notify("TEXT_ITEM_STACK_LOCKED");
                    return;
                }
                // Splitting needs at least 2 units. A single unit falls through to the cube and
                // withdraw steps. The picker spans 1..stack with the default (stack + 1) / 2:
                // stack 5 defaults to 3, and stack 2 defaults to 1.
                long stack = playerForCube.GetCellUnitsAt(currentPage, index);
                if (stack >= 2)
                {
                    // The source is captured when the picker opens, so the callback moves from
                    // that cell even if the page changes before it confirms.
                    var splitType = slot.itemType;
                    int splitId = slot.itemId;
                    int fromPage = currentPage;
                    int fromSlot = index;
                    var splitIcon = SingletonObject<DataGame>.Instance != null
                        ? SingletonObject<DataGame>.Instance.GetItemIconSprite(splitType, splitId)
                        : null;
                    QuantityPickerPopup.Open(
                        SingletonObject<DataText>.Instance != null ? SingletonObject<DataText>.Instance.GetText("TEXT_QTY_TITLE") : "수량 지정 이동",
                        splitIcon, 1, stack, (stack + 1) / 2,
                        amount =>
                        {
                            // The player is fetched again because the callback may run after the
                            // singleton has changed or gone.
                            var splitPlayer = SingletonObject<Player>.Instance;
                            if (splitPlayer == null)
                            {
                                return;
                            }
                            // The destination container is 0, the bag. A false result shows the
                            // inventory-full notice.
                            if (!splitPlayer.SplitMoveItem(splitType, splitId, fromPage, fromSlot, 0, amount))
                            {
                                Notify("TEXT_INVENTORY_FULL");
                            }
                        });
                    return;
                }
            }

            // A true return from the cube toggle means the click was consumed and nothing is
            // withdrawn. Gear is identified by instance id, and stacks by type, id, page and cell.
            if (slot.itemType == ItemType.ITEM_NULL && slot.instanceId > 0 && CubePopup.ToggleExternalGear(slot.instanceId))
            {
                return;
            }
            if (slot.itemType != ItemType.ITEM_NULL && CubePopup.ToggleExternalItem(slot.itemType, slot.itemId, currentPage, index))
            {
                return;
            }

            bool withdrawn;
            // Stacks are withdrawn by page and cell, gear by instance id. A truly empty cell
            // returns without a sound change or notice.
            if (slot.itemType != ItemType.ITEM_NULL)
            {
                // 우클릭 출고: 인벤에 여유가 없으면 경고.
                withdrawn = playerForCube.WithdrawToBag(currentPage, index);
            }
            else if (slot.instanceId > 0)
            {
                withdrawn = playerForCube.WithdrawGearToBag(slot.instanceId);
            }
            else
            {
                return;
            }

            if (!withdrawn)
            {
                Notify("TEXT_INVENTORY_FULL");
            }
        }

        // 활성 페이지의 실제 저장 슬롯을 낮은 칸부터 모은다(빈 칸은 저장하지 않는 단일 모델).
        private System.Collections.Generic.List<int> CollectSlotsAscending(int container)
        {
            // The list is empty when there is no player. Slot numbers are sorted so the lowest
            // cells are processed first.
            var list = new System.Collections.Generic.List<int>();
            var p = SingletonObject<Player>.Instance;
            if (p == null)
            {
                return list;
            }
            var layout = p.Storage.GetInventoryLayout();
            for (int i = 0; i < layout.Count; i++)
            {
                if (layout[i].Container == container)
                {
                    list.Add(layout[i].Slot);
                }
            }
            list.Sort();
            return list;
        }

        // 모두 꺼내기: 활성 페이지 슬롯을 낮은 칸부터 인벤으로 꺼낸다. 실패하면 중단한다.
        private void OnClickToBag()
        {
            PlayButtonSfx();
            var player = SingletonObject<Player>.Instance;
            if (player == null)
            {
                return;
            }

            // BatchInventoryOps stays set for the whole loop. The finally block clears it and
            // raises a single inventory-changed event even if a call throws, and that event lets
            // OnChanged redraw the grid once. The loop stops at the first failed withdrawal.
            var slots = CollectSlotsAscending(currentPage);
            int moved = 0;
            player.BatchInventoryOps = true;
            try
            {
                for (int i = 0; i < slots.Count; i++)
                {
                    if (!player.WithdrawToBag(currentPage, slots[i]))
                    {
                        break; // 인벤 여유가 없으면 이후도 실패하므로 중단
                    }

                    moved++;
                }
            }
            finally
            {
                player.BatchInventoryOps = false;
                player.RaiseInventoryChanged();
            }

            // The notice appears only when nothing moved from a non-empty page. A partial move or
            // an empty page stays silent.
            if (moved == 0 && slots.Count > 0)
            {
                Notify("TEXT_INVENTORY_FULL");
            }
        }

        // 모두 저장: 컨테이너 0의 실제 슬롯을 활성 창고 페이지의 빈 칸에 저장한다. 잠긴 페이지는 저장 없음.
        private void OnClickToWarehouse()
        {
            PlayButtonSfx();
            // Locked pages are checked before anything else, so no sound-only no-op reaches the
            // player lookup.
            if (IsPageLocked(currentPage))
            {
                Notify("TEXT_WAREHOUSE_PAGE_LOCKED");
                return;
            }

            var player = SingletonObject<Player>.Instance;
            if (player == null)
            {
                return;
            }

            // The source is container 0 (the bag) and the target is the current page. As in
            // OnClickToBag, the loop stops at the first failure and the batch flag is cleared in
            // finally.
            var slots = CollectSlotsAscending(0);
            int moved = 0;
            player.BatchInventoryOps = true;
            try
            {
                for (int i = 0; i < slots.Count; i++)
                {
                    if (!player.DepositToWarehouse(slots[i], currentPage))
                    {
                        break;
                    }

                    moved++;
                }
            }
            finally
            {
                player.BatchInventoryOps = false;
                player.RaiseInventoryChanged();
            }

            // The page-full notice shows only when the bag had entries and none could be stored.
            if (moved == 0 && slots.Count > 0)
            {
                Notify("TEXT_WAREHOUSE_PAGE_FULL");
            }
        }

        private void OnClickSort()
        {
            PlayButtonSfx();
            if (IsPageLocked(currentPage))
            {
                Notify("TEXT_WAREHOUSE_PAGE_LOCKED");
                return;
            }

            var p = SingletonObject<Player>.Instance;
            if (p != null)
            {
                // Refresh is called directly after sorting instead of waiting for an event.
                p.SortInventoryLayout(currentPage);
                Refresh();
            }
        }

        // ─────────────────────────────────────────────────────────────
        // Dynamic resolution: find children by name.

        private void Resolve()
        {
            // Serialized references win. Each lookup below runs only when its field is unset,
            // using a direct child for InnerFrame and Button_Exit.
            if (innerFrame == null)
            {
                var found = transform.Find("InnerFrame");
                if (found != null)
                {
                    innerFrame = found;
                }
            }

            if (btnExit == null)
            {
                var b = transform.Find("Button_Exit");
                if (b != null)
                {
                    btnExit = b.GetComponent<Button>();
                }
            }

            // Page tabs Page_1..Page_7.
            pageButtons = new Button[7];
            // Tabs are searched anywhere below this transform, including inactive children, via
            // FindDeepByName.
            for (int i = 0; i < pageButtons.Length; i++)
            {
                var pb = FindDeepByName(transform, "Page_" + (i + 1));
                pageButtons[i] = pb != null ? pb.GetComponent<Button>() : null;
                if (pageButtons[i] != null)
                {
                    // A copy of i is captured because a for loop variable is shared by every
                    // lambda created in the loop. Without the copy, every tab would open page 8.
                    int page = i + 1;
                    pageButtons[i].onClick.AddListener(() => SetPage(page));
                    var relay = pageButtons[i].gameObject.GetComponent<DragPageSwitchRelay>();
                    if (relay == null)
                    {
                        relay = pageButtons[i].gameObject.AddComponent<DragPageSwitchRelay>();
                    }
                    // Hovering a tab during a drag switches to that page, so the drop lands on the
                    // newly shown grid.
                    relay.onHoverWhileDragging = () => SetPage(page);
                    // UpdatePageVisuals writes tooltip text through this component, so every found
                    // tab gets one.
                    if (pageButtons[i].gameObject.GetComponent<DeskTooltipTrigger>() == null)
                    {
                        pageButtons[i].gameObject.AddComponent<DeskTooltipTrigger>();
                    }
                }
            }

            // 페이지 확장 버튼은 사용하지 않는다 — 추가 페이지는 넘침 슬롯이 잡히면 자동으로 생긴다.
            var capTransform = FindDeepByName(transform, "Page_Expand");
            if (capTransform != null)
            {
                btnPageExpand = capTransform.GetComponent<Button>();
                if (btnPageExpand != null)
                {
                    btnPageExpand.gameObject.SetActive(false);
                }
            }

            // Inventory grid.
            ResolveGrid();

            // Action buttons.
            var toBag = FindDeepByName(transform, "Button_ToBag");
            if (toBag != null)
            {
                btnToBag = toBag.GetComponent<Button>();
            }

            var toWh = FindDeepByName(transform, "Button_ToWarehouse");
            if (toWh != null)
            {
                btnToWarehouse = toWh.GetComponent<Button>();
            }

            var sort = FindDeepByName(transform, "Button_Sort");
            if (sort != null)
            {
                btnSort = sort.GetComponent<Button>();
            }

            NormalizeActionButtonText(btnToBag);
            NormalizeActionButtonText(btnToWarehouse);
            NormalizeActionButtonText(btnSort);

            // Requires both the frame and the grid content, the two things Refresh and ResolveGrid
            // depend on.
            resolved = innerFrame != null && invContent != null;
        }

        private void ResolveGrid()
        {
            // The expected path is InnerFrame/InventoryFrame/Viewport/Content/Cell. Any missing
            // step leaves the grid unresolved.
            var frame = innerFrame != null ? innerFrame.Find("InventoryFrame") : null;
            if (frame == null)
            {
                return;
            }

            if (invContent == null)
            {
                var content = frame.Find("Viewport/Content");
                if (content != null)
                {
                    invContent = content as RectTransform;
                }
            }

            if (invContent != null && invCellTemplate == null)
            {
                var tmpl = invContent.Find("Cell");
                if (tmpl != null)
                {
                    invCellTemplate = tmpl.gameObject;
                    // The template itself is hidden so it never shows as an extra cell.
                    // EnsureCells activates each clone.
                    invCellTemplate.SetActive(false);
                }
            }
        }

        private void EnsureCells(int count)
        {
            if (invContent == null || invCellTemplate == null)
            {
                return;
            }

            // idx is read before cells.Add, so it equals the index the new Slot receives, and the
            // click and drag handlers use that index. Clones are named Wh_0, Wh_1 and so on.
            while (cells.Count < count)
            {
                var go = Instantiate(invCellTemplate, invContent);
                go.name = "Wh_" + cells.Count;
                go.SetActive(true);
                Slot s = WrapCell(go);
                int idx = cells.Count;
                AddRightClick(go, () => OnRightClickCell(idx));
                AddLeftClick(go, () => OnLeftClickCell(idx));
                AddCellDrag(go, s, idx);
                cells.Add(s);
            }

            // frame is the Image on the cell root, so deactivating it hides the whole cell beyond
            // count.
            for (int i = 0; i < cells.Count; i++)
            {
                if (cells[i].frame != null)
                {
                    cells[i].frame.gameObject.SetActive(i < count);
                }
            }
        }

        // ─────────────────────────────────────────────────────────────
        // Cell wrapping.

        private Slot WrapCell(GameObject go)
        {
            // The cell's root Image becomes the frame and the Button's target graphic. A Button is
            // added when the template lacks one.
            var s = new Slot();
            s.frame = go.GetComponent<Image>();

            var btn = go.GetComponent<Button>();
            if (btn == null)
            {
                btn = go.AddComponent<Button>();
            }

            if (s.frame != null && btn.targetGraphic == null)
            {
                btn.targetGraphic = s.frame;
            }

            var iconTr = go.transform.Find("Icon");
            if (iconTr != null)
            {
                s.icon = iconTr.GetComponent<Image>();
                if (s.icon != null)
                {
                    // The icon ignores raycasts so clicks and drags reach the cell underneath.
                    s.icon.raycastTarget = false;
                    // 업스케일/다운스케일 모두 비율을 보존해 맞춘다 (스케일 배율에 영향없음).
                    s.icon.preserveAspect = true;
                }
            }

            s.tip = go.GetComponent<ItemTooltipTrigger>();
            if (s.tip == null)
            {
                s.tip = go.AddComponent<ItemTooltipTrigger>();
            }

            // The compare provider reads the Slot when the tooltip asks, so it always uses the
            // cell's current contents.
            s.tip.compareProvider = () => GetEquippedCompareFor(s);
            // Overlays are added in this order, and each one ends up later among the cell's
            // children. The lock icon is therefore drawn above the count and the cube mark.
            s.cubeMark = MakeCubeMark(go);
            s.countText = MakeCountText(go);
            s.lockOverlay = MakeLockOverlay(go);
            return s;
        }

        private Image MakeLockOverlay(GameObject cell)
        {
            // An 18×18 lock icon anchored to the cell's top-right corner, inset 2 px. It starts
            // hidden.
            var go = new GameObject("LockOverlay", typeof(RectTransform), typeof(Image));
            var rect = go.GetComponent<RectTransform>();
            rect.SetParent(cell.transform, false);
            rect.anchorMax = new Vector2(1f, 1f);
            rect.anchorMin = new Vector2(1f, 1f);
            rect.pivot = new Vector2(1f, 1f);
            rect.anchoredPosition = new Vector2(-2f, -2f);
            rect.sizeDelta = new Vector2(18f, 18f);

            var img = go.GetComponent<Image>();
            img.sprite = SingletonObject<ResourceManager>.Instance.GetSpriteFromAtlas("UI_CommonIcon", "Lock32x32");
            img.raycastTarget = false;
            img.preserveAspect = true;
            go.transform.SetAsLastSibling();
            go.SetActive(false);
            return img;
        }

        private TextMeshProUGUI MakeCountText(GameObject cell)
        {
            // The font comes from the first TextMeshProUGUI found and is cached statically. If
            // none exists, the component keeps its default font.
            if (_font == null)
            {
                var any = FindFirstObjectByType<TextMeshProUGUI>();
                if (any != null)
                {
                    _font = any.font;
                }
            }

            var go = new GameObject("Count", typeof(RectTransform));
            var rect = go.GetComponent<RectTransform>();
            rect.SetParent(cell.transform, false);
            // A bottom strip from 1 to 26 px high, spanning the cell width less 4 px on the right.
            // The text is bold and right-aligned with a black outline.
            rect.anchorMin = new Vector2(0f, 0f);
            rect.anchorMax = new Vector2(1f, 0f);
            rect.pivot = new Vector2(1f, 0f);
            rect.offsetMin = new Vector2(0f, 1f);
            rect.offsetMax = new Vector2(-4f, 26f);

            var text = go.AddComponent<TextMeshProUGUI>();
            if (_font != null)
            {
                text.font = _font;
            }

            text.text = "";
            text.fontSize = 20f;
            text.color = Color.white;
            text.fontStyle = FontStyles.Bold;
            text.alignment = TextAlignmentOptions.BottomRight;
            text.raycastTarget = false;
            text.enableWordWrapping = false;
            text.outlineWidth = 0.25f;
            text.outlineColor = new Color32(0, 0, 0, 255);
            go.transform.SetAsLastSibling();
            go.SetActive(false);
            return text;
        }

        private CreatureType CurrentClass
        {
            get
            {
                // The parent chain is searched first, then the whole scene including inactive
                // objects. The result is cached, with MELEE as the fallback.
                if (_layout == null)
                {
                    _layout = GetComponentInParent<BattlePopupLayoutController>();
                }
                if (_layout == null)
                {
                    _layout = FindObjectOfType<BattlePopupLayoutController>(true);
                }
                return _layout != null ? _layout.SelectedClass : CreatureType.MELEE;
            }
        }

        // 툴팁 비교 대상: 호버한 장비와 같은 슬롯에 모험가의 스토리지 장착분(비교 기준은 스토리지 장착).
        private GearInstanceProperty GetEquippedCompareFor(Slot slot)
        {
            // Comparisons apply only to gear cells.
            if (slot == null || slot.itemType != ItemType.ITEM_NULL || slot.instanceId <= 0)
            {
                return null;
            }
            var store = SingletonObject<Player>.Instance != null ? SingletonObject<Player>.Instance.Storage : null;
            if (store == null)
            {
                return null;
            }
            var item = store.GetGearInstance(slot.instanceId);
            if (item == null)
            {
                return null;
            }
            var cls = CurrentClass;
            var ownerClass = item.CreatureType;
            // Gear with an empty owner, "COMMON", or an owner matching the selected class's name
            // is compared. Gear for another class gets no comparison.
            if (!string.IsNullOrEmpty(ownerClass) && ownerClass != "COMMON" && ownerClass != cls.ToString())
            {
                return null;
            }
            var equipped = store.GetEquippedGearBySlot(cls, item.SlotType);
            // No comparison when nothing is equipped in that slot or the hovered gear is the
            // equipped piece itself.
            if (equipped == null || equipped.InstanceId == item.InstanceId)
            {
                return null;
            }
            return equipped;
        }

        private void AddRightClick(GameObject go, Action action)
        {
            if (go == null)
            {
                return;
            }

            // Right and left clicks share one PointerClickRelay, so a cell carries both callbacks
            // on the same component.
            var r = go.GetComponent<PointerClickRelay>();
            if (r == null)
            {
                r = go.AddComponent<PointerClickRelay>();
            }

            r.onRightClick = action;
        }

        private void AddLeftClick(GameObject go, Action action)
        {
            if (go == null)
            {
                return;
            }

            var r = go.GetComponent<PointerClickRelay>();
            if (r == null)
            {
                r = go.AddComponent<PointerClickRelay>();
            }

            r.onLeftClick = action;
        }

        private void OnLeftClickCell(int index)
        {
            // Left click does anything here only while Alt is held.
            if (!(Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt)))
            {
                return;
            }

            if (index < 0 || index >= cells.Count)
            {
                return;
            }

            var slot = cells[index];
            var player = SingletonObject<Player>.Instance;
            if (player == null)
            {
                return;
            }

            // Gear locks are toggled by instance id, stack locks by page and cell. An empty cell
            // does nothing and plays no sound.
            if (slot.itemType == ItemType.ITEM_NULL && slot.instanceId > 0)
            {
                PlayButtonSfx();
                player.ToggleGearLock(slot.instanceId);
            }
            else if (slot.itemType != ItemType.ITEM_NULL)
            {
                PlayButtonSfx();
                player.ToggleItemLock(currentPage, index);
            }
        }

        private TextMeshProUGUI MakeCubeMark(GameObject cell)
        {
            if (_font == null)
            {
                var any = FindFirstObjectByType<TextMeshProUGUI>();
                if (any != null)
                {
                    _font = any.font;
                }
            }

            // A 24 px bar across the bottom of the cell with a dark, mostly opaque background. The
            // returned text is its child, and the bar starts inactive.
            var go = new GameObject("CubeMark", typeof(RectTransform), typeof(Image));
            var rect = go.GetComponent<RectTransform>();
            rect.SetParent(cell.transform, false);
            rect.anchorMin = new Vector2(0f, 0f);
            rect.anchorMax = new Vector2(1f, 0f);
            rect.pivot = new Vector2(0.5f, 0f);
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = new Vector2(0f, 24f);

            var bg = go.GetComponent<Image>();
            bg.color = new Color(0f, 0f, 0f, 0.72f);

            var textGo = new GameObject("Text", typeof(RectTransform));
            var textRect = textGo.GetComponent<RectTransform>();
            textRect.SetParent(rect, false);
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            textRect.offsetMin = Vector2.zero;
            textRect.offsetMax = Vector2.zero;
            var text = textGo.AddComponent<TextMeshProUGUI>();
            if (_font != null)
            {
                text.font = _font;
            }
            text.text = "";
            text.fontSize = 16f;
            text.color = new Color(0.96f, 0.86f, 0.46f, 1f);
            text.alignment = TextAlignmentOptions.Center;
            text.raycastTarget = false;

            go.SetActive(false);
            return text;
        }

        private void AddCellDrag(GameObject go, Slot slot, int idx)
        {
            if (go == null || slot == null)
            {
                return;
            }

            var relay = go.GetComponent<ItemDragRelay>();
            if (relay == null)
            {
                relay = go.AddComponent<ItemDragRelay>();
            }

            // The provider runs when a drag starts, so it reports the current page and the slot
            // contents at that moment. Empty cells report draggable false.
            relay.provider = () =>
            {
                bool occupied = slot.instanceId > 0 || slot.itemType != ItemType.ITEM_NULL;
                return new DragSlot
                {
                    container = currentPage,
                    slot = idx,
                    occupied = occupied,
                    instanceId = slot.instanceId,
                    itemType = slot.itemType,
                    itemId = slot.itemId,
                    icon = slot.icon != null ? slot.icon.sprite : null,
                    draggable = occupied,
                };
            };
        }

        // ─────────────────────────────────────────────────────────────

        private Transform FindDeepByName(Transform root, string childName)
        {
            if (root == null)
            {
                return null;
            }

            // The search includes inactive objects and the root itself, and returns the first
            // match. With duplicate names, the earliest in hierarchy order wins.
            var all = root.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i].name == childName)
                {
                    return all[i];
                }
            }

            return null;
        }

        private void HookListeners()
        {
            // Runs once per instance, so repeated calls never stack duplicate click handlers.
            if (listenersHooked)
            {
                return;
            }

            if (btnExit != null)
            {
                btnExit.onClick.AddListener(() => OnClickClose());
            }

            if (btnToBag != null)
            {
                btnToBag.onClick.AddListener(() => OnClickToBag());
            }

            if (btnToWarehouse != null)
            {
                btnToWarehouse.onClick.AddListener(() => OnClickToWarehouse());
            }

            if (btnSort != null)
            {
                btnSort.onClick.AddListener(() => OnClickSort());
            }

            listenersHooked = true;
        }

        private void Subscribe()
        {
            if (subscribed)
            {
                return;
            }

            // Equipment changes use a separate handler only because that event carries an
            // EquipmentType argument. Both handlers just refresh.
            Player.WarehouseChangedEvent += OnChanged;
            Player.InventoryChangedEvent += OnChanged;
            Player.EquipmentChangedEvent += OnEquipChanged;
            Player.RuneChangedEvent += OnChanged;
            CubePopup.CubeGridChangedEvent += OnChanged;
            subscribed = true;
        }

        private void Unsubscribe()
        {
            if (!subscribed)
            {
                return;
            }

            Player.WarehouseChangedEvent -= OnChanged;
            Player.InventoryChangedEvent -= OnChanged;
            Player.EquipmentChangedEvent -= OnEquipChanged;
            Player.RuneChangedEvent -= OnChanged;
            CubePopup.CubeGridChangedEvent -= OnChanged;
            subscribed = false;
        }

        private void OnChanged()
        {
            // Events arriving while the popup is inactive are ignored. The Refresh in OnEnable
            // catches up on reopening.
            if (gameObject.activeInHierarchy)
            {
                Refresh();
            }
        }

        private void OnEquipChanged(EquipmentType type)
        {
            if (gameObject.activeInHierarchy)
            {
                Refresh();
            }
        }

        private void OnClickClose()
        {
            PlayButtonSfx();
            gameObject.SetActive(false);
        }

        private void Notify(string alias)
        {
            // Without DataText, the notice is skipped silently.
            if (SingletonObject<DataText>.Instance != null)
            {
                Popup.Notification(SingletonObject<DataText>.Instance.GetText(alias));
            }
        }

        private void PlayButtonSfx()
        {
            if (SingletonObject<SoundManager>.Instance != null)
            {
                SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON");
            }
        }

        private static bool IsShiftHeld()
        {
            return Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
        }

        // ─────────────────────────────────────────────────────────────

        private class Slot
        {
            /// <summary>
            /// The Image on the cell's root object, which also serves as the Button target.
            /// </summary>
            public Image frame;
            public Image icon;
            public TextMeshProUGUI cubeMark;
            public TextMeshProUGUI countText;
            public Image lockOverlay;
            /// <summary>
            /// A value above 0 marks gear, and a non-null itemType marks a stack. When both are
            /// unset, the cell is empty.
            /// </summary>
            public long instanceId;
            public ItemType itemType;
            public int itemId;
            public ItemTooltipTrigger tip;
        }
    }
}
