/*
 * Holds the cube's selection in static state: a list of gear instance ids, a list of item cells
 * and the open building, all shared by a single on-screen instance. Open finds or creates that
 * instance beside the inventory, closes the trade vessel window, clears the selection when the
 * building changes, then renders and fires CubeGridChangedEvent. Inventory clicks and drops go
 * through TryAddGear and TryAddItem, which apply the lock, capacity and tower-material rules
 * before calling Changed. That call re-renders and raises the event. The Sell, Synthesize and
 * Apply handlers hand the selection to Player methods, then clear or prune the lists.
 */
using System;
using System.Collections.Generic;
using GameStruct;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TordeTec
{
    /// <summary>
    /// The cube window of the two inventory buildings, built in code beside the inventory. While
    /// it is open, clicking or dropping a bag or warehouse cell puts that gear or item stack into
    /// the cube's nine-cell grid (again to take it out); those cells show the cube mark. The
    /// blacksmith sells what the grid holds or synthesizes nine materials of one grade; the mage
    /// tower holds the one gear piece being worked on and one material cell (awaken material, gem
    /// or enchant scroll) that Apply engraves, sockets or enchants into it. The selection lives
    /// only while the window is open and CubeGridChangedEvent fires on every change.
    /// </summary>
    public class CubePopup : MonoBehaviour
    {
        public enum Building
        {
            BLACKSMITH,
            MAGETOWER
        }

        /// <summary>An item stack in the grid: its kind and the cell it sits in.</summary>
        private sealed class ItemCell
        {
            public ItemType Type;
            public int Id;
            /// <summary>
            /// FindItem matches all four fields, so the same material in two different cells makes
            /// two separate entries.
            /// </summary>
            public int Container;
            public int Slot;
        }

        public const int GRID_SIZE = 9;
        /// <summary>
        /// These sizes drive Build's layout: the panel is 640 by 620, and it is shifted 680 units
        /// sideways from the inventory.
        /// </summary>
        private const float W = 640f, H = 620f, SIDE_OFFSET = 680f, CELL = 104f;
        private static readonly Color BgColor = new Color(0.090f, 0.090f, 0.120f, 0.98f);
        private static readonly Color EmptyCellColor = new Color(0.12f, 0.13f, 0.17f, 1f);
        private static readonly Color PrimaryColor = new Color(0.80f, 0.58f, 0.18f, 1f);
        private static readonly Color SecondaryColor = new Color(0.25f, 0.27f, 0.35f, 1f);

        /// <summary>
        /// Static, with no arguments: subscribers hear about every selection change from any
        /// instance and have to read state back through IsInCube and IsItemInCube.
        /// </summary>
        public static event Action CubeGridChangedEvent;

        private static CubePopup _instance;
        /// <summary>
        /// Until the first Open this holds the enum's first value, BLACKSMITH, which is what
        /// GetSelectionLabel and Capacity read.
        /// </summary>
        private static Building _building;
        /// <summary>
        /// These lists outlive the window object; CloseIfOpen and OnDestroy are what empty them.
        /// </summary>
        private static readonly List<long> _gears = new List<long>();
        private static readonly List<ItemCell> _items = new List<ItemCell>();

        private TMP_FontAsset _font;
        private TextMeshProUGUI _title, _result;
        private readonly List<Image> _cellIcons = new List<Image>();
        private readonly List<TextMeshProUGUI> _cellCounts = new List<TextMeshProUGUI>();
        private GameObject _sellButton, _synthButton, _applyButton;
        private bool _built;

        /// <summary>
        /// Tests activeSelf, not activeInHierarchy, so the window counts as open even when a hidden
        /// parent keeps it off screen.
        /// </summary>
        public static bool IsOpen => _instance != null && _instance.gameObject.activeSelf;

        public static bool IsBuildingOpen(Building building)
        {
            return IsOpen && _building == building;
        }

        /// <summary>
        /// Asking for the building already shown closes the window; asking for the other one
        /// switches to it, and Open then clears the old selection.
        /// </summary>
        public static void Toggle(Building building)
        {
            if (IsBuildingOpen(building))
                CloseIfOpen();
            else
                Open(building);
        }

        public static void Open(Building building)
        {
            // Inactive objects are included so a hidden inventory is still found and can serve as
            // both parent and position anchor.
            var inv = UnityEngine.Object.FindFirstObjectByType<InventoryPopup>(FindObjectsInactive.Include);
            if (_instance == null)
                _instance = UnityEngine.Object.FindFirstObjectByType<CubePopup>(FindObjectsInactive.Include);
            if (_instance == null)
            {
                // The window is made a sibling of the inventory; if no inventory exists it falls
                // back to the root canvas of the first Canvas found.
                Transform parent = inv != null ? inv.transform.parent : null;
                if (parent == null)
                {
                    Canvas canvas = UnityEngine.Object.FindFirstObjectByType<Canvas>();
                    if (canvas != null)
                        parent = canvas.rootCanvas.transform;
                }
                // With no canvas at all, Open returns before _building changes, so nothing is
                // shown and the state stays as it was.
                if (parent == null)
                    return;
                var go = new GameObject("CubePopup", typeof(RectTransform));
                go.transform.SetParent(parent, false);
                _instance = go.AddComponent<CubePopup>();
            }
            // The trade vessel sits in the same place beside the inventory.
            TradeVesselPopup.CloseIfOpen();
            // Cleared without notifying, because the event fires at the end of Open anyway.
            if (_building != building)
                ClearSelection(false);
            _building = building;
            _instance.Build();
            _instance.PositionBesideInventory(inv);
            _instance._result.text = "";
            _instance.gameObject.SetActive(true);
            // Moved to last sibling so it draws above the inventory and other panels under the
            // same parent.
            _instance.transform.SetAsLastSibling();
            _instance.Render();
            CubeGridChangedEvent?.Invoke();
        }

        public static void CloseIfOpen()
        {
            if (!IsOpen)
                return;
            _instance.gameObject.SetActive(false);
            // Runs after deactivation, so IsOpen is already false when subscribers react to the
            // event.
            ClearSelection(true);
        }

        public static bool IsInCube(long instanceId)
        {
            // Ids of 0 or below never match, and while the window is closed every query answers
            // false.
            return IsOpen && instanceId > 0 && _gears.Contains(instanceId);
        }

        public static bool IsItemInCube(ItemType type, int id, int container, int slot)
        {
            return IsOpen && FindItem(type, id, container, slot) >= 0;
        }

        /// <summary>The text of the mark on cells the open building holds.</summary>
        public static string GetSelectionLabel()
        {
            return L(_building == Building.MAGETOWER ? "TEXT_CUBE_MARK_MAGETOWER" : "TEXT_CUBE_MARK_BLACKSMITH");
        }

        /// <summary>Shows or hides a cell's cube mark (the band the mark text sits in) and sets its text.</summary>
        public static void SetCubeMarkVisible(TextMeshProUGUI mark, bool visible, string label = null)
        {
            if (mark == null)
                return;
            mark.text = visible && label != null ? label : "";
            // The mark's parent is treated as the band and toggled as a whole; a mark without a
            // parent toggles itself.
            GameObject band = mark.transform.parent != null ? mark.transform.parent.gameObject : mark.gameObject;
            if (band.activeSelf != visible)
                band.SetActive(visible);
        }

        /// <summary>Puts the gear into the grid or takes it out. False when the cube is closed.</summary>
        public static bool ToggleExternalGear(long instanceId)
        {
            // True means the cube handled the click, not that the gear went in: a refused add
            // shows its notification and still returns true.
            if (!IsOpen || instanceId <= 0)
                return false;
            // Remove both tests and takes out, so a second click on the same gear removes it.
            if (_gears.Remove(instanceId))
            {
                Changed();
                return true;
            }
            TryAddGear(instanceId);
            return true;
        }

        /// <summary>Puts the item stack of that cell into the grid or takes it out. False when the cube is closed.</summary>
        public static bool ToggleExternalItem(ItemType type, int id, int container, int slot)
        {
            if (!IsOpen)
                return false;
            int index = FindItem(type, id, container, slot);
            if (index >= 0)
            {
                _items.RemoveAt(index);
                Changed();
                return true;
            }
            TryAddItem(type, id, container, slot);
            return true;
        }

        /// <summary>A dragged cell dropped on the cube goes into the grid.</summary>
        public void HandleExternalDrop(DragSlot drag)
        {
            // Drops only add, unlike the toggles: a cell already in the grid stays there.
            if (drag == null || !drag.occupied || !IsOpen)
                return;
            // A positive instance id marks a gear drag; otherwise the drag is treated as an item
            // cell, and only when its container is 0 or above.
            if (drag.instanceId > 0)
            {
                if (!_gears.Contains(drag.instanceId))
                    TryAddGear(drag.instanceId);
            }
            else if (drag.container >= 0 && FindItem(drag.itemType, drag.itemId, drag.container, drag.slot) < 0)
            {
                TryAddItem(drag.itemType, drag.itemId, drag.container, drag.slot);
            }
        }

        /// <summary>A locked cell can no longer be used, so it leaves the grid.</summary>
        public static void OnItemCellLockChanged(ItemType type, int id, int container, int slot, bool locked)
        {
            // Unlocking changes nothing; only locking removes a selected cell.
            if (!locked)
                return;
            int index = FindItem(type, id, container, slot);
            if (index < 0)
                return;
            _items.RemoveAt(index);
            Changed();
        }

        /// <summary>A material synthesis finished: tier 0 same grade, 1 one grade up, 2 great success.</summary>
        public static void NotifySynthesisResultMaterial(ItemType type, int resultId, int tier)
        {
            if (!IsOpen)
                return;
            string name = SingletonObject<DataGame>.Instance != null ? SingletonObject<DataGame>.Instance.GetItemName(type, resultId) : resultId.ToString();
            // The tier is clamped, so 5 reads as the _2 text and -1 as _0. Without DataGame, the
            // name falls back to the id digits.
            _instance._result.text = L("TEXT_CUBE_RESULT_SYNTH_" + Mathf.Clamp(tier, 0, 2)) + "\n" + name;
        }

        /// <summary>A crafted gear arrived; the window shows it as the result.</summary>
        public static void NotifyCraftResultGear(long instanceId)
        {
            ShowResultGear("TEXT_CUBE_RESULT_CRAFT", instanceId);
        }

        /// <summary>A gear synthesis finished; the window shows the resulting gear.</summary>
        public static void NotifySynthesisResultGear(long instanceId)
        {
            ShowResultGear("TEXT_CUBE_RESULT_SYNTH_GEAR", instanceId);
        }

        private static void ShowResultGear(string alias, long instanceId)
        {
            if (!IsOpen || instanceId <= 0)
                return;
            GearInstanceProperty gear = Player.Instance != null && Player.Instance.Storage != null ? Player.Instance.Storage.GetGearInstance(instanceId) : null;
            // A gear not yet in storage, or a missing DataGame, shows "#" followed by the instance
            // id.
            string name = gear != null && SingletonObject<DataGame>.Instance != null
                ? SingletonObject<DataGame>.Instance.GetItemName(ItemType.GEAR, gear.GearId) : "#" + instanceId;
            _instance._result.text = L(alias) + "\n" + name;
        }

        /// <summary>Gives a button the cube's action look: amber for the main action, slate otherwise.</summary>
        public static void StyleActionButton(GameObject button, bool primary)
        {
            if (button == null)
                return;
            Image image = button.GetComponent<Image>();
            if (image != null)
            {
                image.color = primary ? PrimaryColor : SecondaryColor;
                // Set as a raycast target so the image receives the button's clicks.
                image.raycastTarget = true;
            }
            Button b = button.GetComponent<Button>();
            if (b != null)
                b.transition = Selectable.Transition.ColorTint;
        }

        /// <summary>
        /// Consulted only in the blacksmith branches of TryAddGear and TryAddItem, where it is 9.
        /// The tower replaces entries instead, so it ends up holding one gear and one item.
        /// </summary>
        private static int Capacity => _building == Building.MAGETOWER ? 1 : GRID_SIZE;

        private static void TryAddGear(long instanceId)
        {
            GearInstanceProperty gear = Player.Instance != null && Player.Instance.Storage != null ? Player.Instance.Storage.GetGearInstance(instanceId) : null;
            if (gear == null)
                return;
            // Locked gear and gear equipped on any creature are both refused with the same locked
            // message.
            if (gear.Locked || gear.EquippedCreatureType != CreatureType.None)
            {
                Popup.Notification(L("TEXT_CUBE_MSG_LOCKED"), 0f);
                return;
            }
            if (_building == Building.MAGETOWER)
            {
                // The tower works on one piece: a new one replaces the old.
                _gears.Clear();
            }
            else if (_gears.Count + _items.Count >= Capacity)
            {
                Popup.Notification(L("TEXT_CUBE_MSG_FULL"), 0f);
                return;
            }
            _gears.Add(instanceId);
            Changed();
        }

        private static void TryAddItem(ItemType type, int id, int container, int slot)
        {
            Player player = Player.Instance;
            if (player == null)
                return;
            // The tower takes only what it can work into gear.
            if (_building == Building.MAGETOWER && type != ItemType.AwakenMaterial && type != ItemType.Gem && type != ItemType.Scroll)
                return;
            // An empty cell is refused with the same message as a locked one.
            if (player.IsItemCellLocked(container, slot) || player.GetCellUnitsAt(container, slot) <= 0)
            {
                Popup.Notification(L("TEXT_CUBE_MSG_LOCKED"), 0f);
                return;
            }
            if (_building == Building.MAGETOWER)
            {
                // One material cell at a time: a new one replaces the old.
                _items.Clear();
            }
            else if (_gears.Count + _items.Count >= Capacity)
            {
                Popup.Notification(L("TEXT_CUBE_MSG_FULL"), 0f);
                return;
            }
            _items.Add(new ItemCell { Type = type, Id = id, Container = container, Slot = slot });
            Changed();
        }

        private static int FindItem(ItemType type, int id, int container, int slot)
        {
            for (int i = 0; i < _items.Count; i++)
            {
                ItemCell c = _items[i];
                if (c.Type == type && c.Id == id && c.Container == container && c.Slot == slot)
                    return i;
            }
            return -1;
        }

        private static void ClearSelection(bool notify)
        {
            if (_gears.Count == 0 && _items.Count == 0)
                return;
            _gears.Clear();
            _items.Clear();
            if (notify)
                CubeGridChangedEvent?.Invoke();
        }

        private static void Changed()
        {
            if (_instance != null)
                _instance.Render();
            CubeGridChangedEvent?.Invoke();
        }

        private static string L(string alias)
        {
            return GameLogUI.L(alias);
        }

        private List<Player.MaterialStackRef> SelectedStacks(out bool includeWarehouse)
        {
            includeWarehouse = false;
            // Cells of one material make one stack (a cell holds at most five units), and the
            // cube takes nine units at most, as the sale and the synthesis count them.
            var stacks = new List<Player.MaterialStackRef>();
            int left = GRID_SIZE;
            foreach (ItemCell c in _items)
            {
                // Units are capped by what is left of the nine in selection order. Cells of 5, 5
                // and 3 units give 5, then min(5, 4) = 4, and the third is skipped because 0
                // remain.
                int units = (int)Math.Min(Player.Instance.GetCellUnitsAt(c.Container, c.Slot), left);
                if (units <= 0)
                    continue;
                left -= units;
                // Any cell with a Container above 0 sets the flag for the whole call.
                includeWarehouse |= c.Container > 0;
                int at = stacks.FindIndex(s => s.Type == c.Type && s.Id == c.Id);
                if (at >= 0)
                    stacks[at] = new Player.MaterialStackRef { Type = c.Type, Id = c.Id, Count = stacks[at].Count + units };
                else
                    stacks.Add(new Player.MaterialStackRef { Type = c.Type, Id = c.Id, Count = units });
            }
            return stacks;
        }

        private void OnClickSell()
        {
            Player player = Player.Instance;
            if (player == null || (_gears.Count == 0 && _items.Count == 0))
                return;
            bool includeWarehouse;
            List<Player.MaterialStackRef> stacks = SelectedStacks(out includeWarehouse);
            // A copy is passed, so the later ClearSelection on _gears leaves the list given to
            // SellCombined untouched.
            var gears = new List<long>(_gears);
            long gold = player.SellCombined(gears, stacks, includeWarehouse, confirmed =>
            {
                // The callback reads _instance when it runs and does nothing if the component or
                // its result text is gone by then.
                if (_instance != null && _instance._result != null)
                    _instance._result.text = L("TEXT_CUBE_RESULT_SELL") + "\n+" + confirmed.ToMoneyString();
            });
            // A return of 0 is treated as failure; the selection is kept so the player can try
            // again.
            if (gold == 0)
            {
                Popup.Notification(L("TEXT_CUBE_MSG_ACTION_FAILED"), 0f);
                return;
            }
            // ClearSelection does not render, so the explicit Render is what blanks the cells.
            ClearSelection(true);
            Render();
        }

        private void OnClickSynthesize()
        {
            Player player = Player.Instance;
            // Synthesis takes materials only: any gear in the grid blocks it with the same message
            // as an empty grid.
            if (player == null || _items.Count == 0 || _gears.Count > 0)
            {
                Popup.Notification(L("TEXT_CUBE_MSG_SYNTH_MATERIALS"), 0f);
                return;
            }
            bool includeWarehouse;
            List<Player.MaterialStackRef> stacks = SelectedStacks(out includeWarehouse);
            int result = player.SynthesizeMaterials(stacks, includeWarehouse);
            if (result == 0)
            {
                Popup.Notification(L("TEXT_CUBE_MSG_ACTION_FAILED"), 0f);
                return;
            }
            ClearSelection(true);
            Render();
        }

        /// <summary>
        /// Works the tower's material into its gear piece: an awaken material engraves, a gem
        /// sockets, a scroll enchants (never destructive). Offline the outcome shows at once;
        /// online the server's state brings it.
        /// </summary>
        private void OnClickApply()
        {
            Player player = Player.Instance;
            if (player == null || _gears.Count == 0 || _items.Count == 0)
            {
                Popup.Notification(L("TEXT_CUBE_MSG_APPLY_SELECT"), 0f);
                return;
            }
            // Under the tower's replace rule each list holds at most one entry, so index 0 is the
            // whole selection.
            long gearId = _gears[0];
            ItemCell cell = _items[0];
            bool ok;
            string resultAlias;
            // TryAddItem admits only awaken materials, gems and scrolls to the tower, so the final
            // branch handles scrolls.
            if (cell.Type == ItemType.AwakenMaterial)
            {
                ok = player.ApplyAwaken(gearId, cell.Id, cell.Container, cell.Slot);
                resultAlias = "TEXT_CUBE_RESULT_AWAKEN";
            }
            else if (cell.Type == ItemType.Gem)
            {
                ok = player.SocketGem(gearId, cell.Id, cell.Container, cell.Slot);
                resultAlias = "TEXT_CUBE_RESULT_SOCKET";
            }
            else
            {
                GearApplyEnchantResult result = player.EnchantGear(gearId, cell.Id, cell.Container, cell.Slot, false);
                ok = result != GearApplyEnchantResult.NONE;
                // NONE counts as failure. The three known outcomes pick a result text, and any
                // other value leaves the alias null, so no text is shown.
                resultAlias = result == GearApplyEnchantResult.APPLIED ? "TEXT_CUBE_RESULT_ENCHANT"
                    : result == GearApplyEnchantResult.FAILED_PRESERVED ? "TEXT_CUBE_RESULT_ENCHANT_FAIL"
                    : result == GearApplyEnchantResult.FAILED_DESTROYED ? "TEXT_CUBE_RESULT_ENCHANT_DESTROY"
                    : null;
            }
            if (!ok)
            {
                Popup.Notification(L("TEXT_CUBE_MSG_ACTION_FAILED"), 0f);
                return;
            }
            if (!OnlineMode.Enabled && resultAlias != null)
                _result.text = L(resultAlias);
            // The used cell may be empty now, and a destroyed piece is gone.
            if (player.GetCellUnitsAt(cell.Container, cell.Slot) <= 0)
                _items.Clear();
            if (player.Storage.GetGearInstance(gearId) == null)
                _gears.Clear();
            Changed();
        }

        private void OnClickClear()
        {
            ClearSelection(true);
            Render();
        }

        private void PositionBesideInventory(InventoryPopup inv)
        {
            var mine = (RectTransform)transform;
            if (inv != null)
            {
                var src = (RectTransform)inv.transform;
                mine.anchorMin = src.anchorMin;
                mine.anchorMax = src.anchorMax;
                mine.pivot = src.pivot;
                // Copies the inventory's anchors and pivot, so the offset is measured in the same
                // frame, 680 units to the side.
                mine.anchoredPosition = src.anchoredPosition + new Vector2(SIDE_OFFSET, 0f);
            }
            else
            {
                // Without an inventory the window is centred on its parent and then shifted by the
                // same offset.
                mine.pivot = mine.anchorMin = mine.anchorMax = new Vector2(0.5f, 0.5f);
                mine.anchoredPosition = new Vector2(SIDE_OFFSET, 0f);
            }
            mine.sizeDelta = new Vector2(W, H);
        }

        private void Build()
        {
            // Runs once per component; later Opens reuse the objects built here.
            if (_built)
                return;
            _built = true;
            if (_font == null)
            {
                // The font is borrowed from the first TextMeshPro text in the scene; if there is
                // none, _font stays null and MakeText leaves each text's default font.
                TextMeshProUGUI any = UnityEngine.Object.FindFirstObjectByType<TextMeshProUGUI>();
                if (any != null)
                    _font = any.font;
            }

            RectTransform root = (RectTransform)transform;
            Image bg = gameObject.GetComponent<Image>();
            if (bg == null)
                bg = gameObject.AddComponent<Image>();
            bg.color = BgColor;
            // The background is a raycast target, so clicks and drops over the panel land on it
            // rather than on what lies behind.
            bg.raycastTarget = true;
            CubeDropTarget drop = gameObject.GetComponent<CubeDropTarget>();
            if (drop == null)
                drop = gameObject.AddComponent<CubeDropTarget>();
            drop.owner = this;

            _title = MakeText(root, "Title", "", 30, new Vector2(0f, -24f), new Vector2(W - 120f, 48f), TextAlignmentOptions.Center);
            MakeButton(root, "Button_Exit", "X", new Vector2(W * 0.5f - 36f, -24f), new Vector2(48f, 48f), false, () => CloseIfOpen());

            // Three rows of three cells.
            for (int i = 0; i < GRID_SIZE; i++)
            {
                int row = i / 3, col = i % 3;
                var cell = new GameObject("Cell" + i, typeof(RectTransform), typeof(Image));
                var crt = (RectTransform)cell.transform;
                crt.SetParent(root, false);
                crt.pivot = crt.anchorMin = crt.anchorMax = new Vector2(0.5f, 1f);
                crt.sizeDelta = new Vector2(CELL, CELL);
                // Columns sit at x = -116, 0 and 116 (CELL plus a 12 gap), and rows at y = -96,
                // -212 and -328 from the top edge.
                crt.anchoredPosition = new Vector2((col - 1) * (CELL + 12f), -96f - row * (CELL + 12f));
                cell.GetComponent<Image>().color = EmptyCellColor;
                // Each cell gets its own drop target, with owner set to this window, like the
                // panel root.
                cell.AddComponent<CubeDropTarget>().owner = this;

                var icon = new GameObject("Icon", typeof(RectTransform), typeof(Image));
                var irt = (RectTransform)icon.transform;
                irt.SetParent(crt, false);
                irt.anchorMin = Vector2.zero;
                irt.anchorMax = Vector2.one;
                irt.offsetMin = new Vector2(8f, 8f);
                irt.offsetMax = new Vector2(-8f, -8f);
                Image iconImage = icon.GetComponent<Image>();
                iconImage.preserveAspect = true;
                iconImage.raycastTarget = false;
                _cellIcons.Add(iconImage);
                // With a top pivot, y = -CELL + 24 = -80 and a height of 24, the count fills the
                // bottom strip of its cell.
                _cellCounts.Add(MakeText(crt, "Count", "", 18, new Vector2(0f, -CELL + 24f), new Vector2(CELL - 8f, 24f), TextAlignmentOptions.BottomRight));
            }

            _result = MakeText(root, "Result", "", 20, new Vector2(0f, -460f), new Vector2(W - 60f, 60f), TextAlignmentOptions.Center);
            _sellButton = MakeButton(root, "Button_Sell", L("TEXT_CUBE_BTN_SELL"), new Vector2(-150f, -540f), new Vector2(160f, 56f), true, OnClickSell);
            _synthButton = MakeButton(root, "Button_Synthesize", L("TEXT_CUBE_BTN_SYNTHESIZE"), new Vector2(30f, -540f), new Vector2(160f, 56f), true, OnClickSynthesize);
            // Apply shares the row with Sell and Synthesize and overlaps them; Render shows either
            // the pair or Apply, never both.
            _applyButton = MakeButton(root, "Button_Apply", L("TEXT_CUBE_BTN_APPLY"), new Vector2(-60f, -540f), new Vector2(200f, 56f), true, OnClickApply);
            MakeButton(root, "Button_Clear", L("TEXT_CUBE_BTN_CLEAR"), new Vector2(200f, -540f), new Vector2(120f, 56f), false, OnClickClear);
        }

        private void Render()
        {
            if (!_built)
                return;
            _title.text = L(_building == Building.MAGETOWER ? "TEXT_BTN_MAGE_TOWER" : "TEXT_BTN_BLACKSMITH");
            bool blacksmith = _building == Building.BLACKSMITH;
            _sellButton.SetActive(blacksmith);
            _synthButton.SetActive(blacksmith);
            _applyButton.SetActive(!blacksmith);

            DataGame data = SingletonObject<DataGame>.Instance;
            Player player = Player.Instance;
            int index = 0;
            // Gears fill the first cells and items follow, each in selection order. A gear missing
            // from storage keeps its cell but shows no icon and no level.
            foreach (long id in _gears)
            {
                GearInstanceProperty gear = player != null && player.Storage != null ? player.Storage.GetGearInstance(id) : null;
                SetCell(index++, gear != null && data != null ? data.GetItemIconSprite(ItemType.GEAR, gear.GearId) : null,
                    gear != null ? "Lv." + gear.Level : "");
            }
            foreach (ItemCell c in _items)
            {
                long units = player != null ? player.GetCellUnitsAt(c.Container, c.Slot) : 0L;
                // A count appears only above one unit; a single unit or an empty cell shows no
                // number.
                SetCell(index++, data != null ? data.GetItemIconSprite(c.Type, c.Id) : null, units > 1 ? units.ToString() : "");
            }
            // Every cell past the last selection is blanked, so removed entries leave no stale
            // icon.
            for (; index < GRID_SIZE; index++)
                SetCell(index, null, "");
        }

        private void SetCell(int index, Sprite icon, string count)
        {
            // Indices outside the built cells are ignored, which also covers a call before Build.
            if (index < 0 || index >= _cellIcons.Count)
                return;
            _cellIcons[index].sprite = icon;
            _cellIcons[index].enabled = icon != null;
            _cellCounts[index].text = count;
        }

        private TextMeshProUGUI MakeText(RectTransform parent, string name, string text, int fontSize, Vector2 pos, Vector2 size, TextAlignmentOptions alignment)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            // Anchored at the top centre, so positions are offsets from the panel's top edge and
            // negative y moves down.
            rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
            rt.sizeDelta = size;
            rt.anchoredPosition = pos;
            var t = go.AddComponent<TextMeshProUGUI>();
            if (_font != null)
                t.font = _font;
            t.text = text;
            t.fontSize = fontSize;
            t.color = Color.white;
            t.alignment = alignment;
            t.raycastTarget = false;
            return t;
        }

        private GameObject MakeButton(RectTransform parent, string name, string label, Vector2 pos, Vector2 size, bool primary, UnityEngine.Events.UnityAction onClick)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button));
            var rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
            rt.sizeDelta = size;
            rt.anchoredPosition = pos;
            StyleActionButton(go, primary);
            go.GetComponent<Button>().onClick.AddListener(onClick);
            TextMeshProUGUI text = MakeText(rt, "Text", label, 22, Vector2.zero, size, TextAlignmentOptions.Center);
            // Re-anchored to the centre so the zero position centres the label inside the button.
            text.rectTransform.pivot = text.rectTransform.anchorMin = text.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            return go;
        }

        private void OnDestroy()
        {
            // Only the registered instance clears the shared lists, and no change event fires
            // here.
            if (_instance == this)
            {
                _instance = null;
                _gears.Clear();
                _items.Clear();
            }
        }
    }
}
