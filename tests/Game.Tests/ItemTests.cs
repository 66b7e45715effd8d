using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using GameStruct;
using TordeTec;
using Xunit;

namespace Game.Tests
{
    // Jobs 24-32: gear, bag and warehouse, cube, growth, relics, tooltip, automation, trade vessel.
    [Collection("Game")]
    public class ItemTests
    {
        static Player P => GameFixture.Player;

        /// <summary>Bag gears that are free to use (not equipped, not locked).</summary>
        static List<GearInstanceProperty> FreeGears() =>
            P.Storage.GetGearInventory().Where(g => g.EquippedCreatureType == CreatureType.None && !g.Locked).ToList();

        /// <summary>Free bag gears (the starter kit); short of n, normal boxes are opened the way the box button does.</summary>
        static List<GearInstanceProperty> BagGears(int n)
        {
            while (FreeGears().Count < n && P.Storage.GetRandomBoxCount(0) > 0)
            {
                Assert.True(P.OpenRandomBoxOnline(0, 10));
                Assert.True(GameFixture.Run(() => !P.IsBoxOpenRunning), "the box open did not end");
            }
            Assert.True(FreeGears().Count >= n, "too few bag gears");
            return FreeGears();
        }

        static GearInstanceProperty ServerGear(long id) => GameFixture.ServerState().Gears.First(g => g.InstanceId == id);

        /// <summary>Polls the server's state (every few frames, up to some seconds) until the condition holds.</summary>
        static bool ServerSoon(Func<ServerPlayerStateDto, bool> condition, double seconds = 30)
        {
            var clock = Stopwatch.StartNew();
            while (clock.Elapsed.TotalSeconds < seconds)
            {
                if (condition(GameFixture.ServerState()))
                    return true;
                GameFixture.Run(() => false, 50);
            }
            return false;
        }

        /// <summary>As GameFixture.Action, with room for the client's replays of a refused (409) request.</summary>
        static bool SlowAction(string tag, Func<bool> start)
        {
            bool? ok = null;
            Action<string, bool, bool> handler = (t, running, success) => { if (t == tag && !running) ok = success; };
            Player.OnlineActionStateChanged += handler;
            try
            {
                if (!start())
                    return false;
                var clock = Stopwatch.StartNew();
                Assert.True(GameFixture.Run(() => ok.HasValue || clock.Elapsed.TotalSeconds > 20, int.MaxValue) && ok.HasValue, tag + " did not end");
                return ok.Value;
            }
            finally
            {
                Player.OnlineActionStateChanged -= handler;
            }
        }

        static InventorySlotProperty GearCell(long id) =>
            P.Storage.GetInventoryLayout().FirstOrDefault(e => e.Kind == (int)InventoryEntryKind.Gear && e.GearInstanceId == id);

        [Fact]
        public void EquipAndUnequipGearReachTheServer() => ModTests.WithBagRoom(1, () =>   // an unequip needs a free bag cell
        {
            GearInstanceProperty gear = BagGears(1)[0];
            long id = gear.InstanceId;
            Assert.True(GameFixture.Action("Equip", () => P.EquipGear(id, CreatureType.WARRIOR)));
            Assert.Equal(CreatureType.WARRIOR, P.Storage.GetGearInstance(id).EquippedCreatureType);
            Assert.Equal(CreatureType.WARRIOR, ServerGear(id).EquippedCreatureType);

            Assert.True(GameFixture.Action("Unequip", () => P.UnequipGear(id)));
            Assert.Equal(CreatureType.None, P.Storage.GetGearInstance(id).EquippedCreatureType);
            Assert.Equal(CreatureType.None, ServerGear(id).EquippedCreatureType);
            Assert.True(P.Storage.GetGearInstance(id).Bound);   // equipping binds for good

            // Unequipping a gear that sits in the bag is refused and changes nothing.
            Assert.False(SlowAction("Unequip", () => P.UnequipGear(id)));
            Assert.Equal(CreatureType.None, P.Storage.GetGearInstance(id).EquippedCreatureType);
        });

        [Fact]
        public void WarehouseMovesAndLocksReachTheServerAndReconcileKeepsTheLayoutWhole()
        {
            int bag = (int)InventoryContainer.Bag;
            // The inventory window reconciles the layout before it reads it: every gear has its cell.
            long id = BagGears(1)[0].InstanceId;
            P.ReconcileInventoryLayout();
            InventorySlotProperty cell = GearCell(id);
            if (cell.Container != bag)
                Assert.True(P.WithdrawToBag(cell.Container, cell.Slot));
            cell = GearCell(id);
            Assert.Equal(bag, cell.Container);

            // Deposit and withdraw go to the server as the layout.
            Assert.True(P.DepositToWarehouse(cell.Slot));
            int page = GearCell(id).Container;
            Assert.True(page >= (int)InventoryContainer.WarehouseFirst);
            Assert.True(ServerSoon(s => s.InventoryLayout.Any(e => e.GearInstanceId == id && e.Container == page)));
            Assert.True(P.WithdrawToBag(page, GearCell(id).Slot));
            Assert.True(ServerSoon(s => s.InventoryLayout.Any(e => e.GearInstanceId == id && e.Container == bag)));

            // The gear lock flips here and on the server (/gear/lock), and back.
            Assert.True(GameFixture.Action("GearLock", () => P.ToggleGearLock(id)));
            Assert.True(P.Storage.GetGearInstance(id).Locked);
            Assert.True(ServerGear(id).Locked);
            Assert.True(GameFixture.Action("GearLock", () => !P.ToggleGearLock(id)));
            Assert.False(ServerGear(id).Locked);

            // A lost cell comes back: one cell for the gear again.
            P.Storage.GetInventoryLayout().Remove(GearCell(id));
            P.ReconcileInventoryLayout();
            Assert.Single(P.Storage.GetInventoryLayout(), e => e.Kind == (int)InventoryEntryKind.Gear && e.GearInstanceId == id);

            // The item lock refuses a gear cell.
            cell = GearCell(id);
            Assert.False(P.ToggleItemLock(cell.Container, cell.Slot));
            Assert.False(cell.Locked);
        }

        [Fact]
        public void RuneStarAndPetPurchasesReachTheServerAndTooLittleGoldIsRefused()
        {
            Assert.True(GameFixture.Action("ActivatePet", () => P.ActivatePet(1)));
            Assert.NotNull(P.Storage.GetPet(1));
            Assert.True(GameFixture.Action("EquipPet", () => { P.ChangePet(1); return true; }));
            Assert.Equal(1, P.Storage.GetPet(1).EquipState);
            Assert.Equal(1, GameFixture.ServerState().Pets.Single(x => x.DataId == 1).EquipState);

            int rune = P.GetRuneLevel(1), star = P.Storage.GetStarLevel(11);
            double runeCost = P.GetRuneNextCost(1), starCost = P.GetStarNextCost(11), gold = P.Storage.UserProp.Gold;
            Assert.True(GameFixture.Action("BuyOrb", () => P.BuyRune(1)));
            Assert.True(GameFixture.Action("BuyStar", () => P.BuyStar(11)));
            var server = GameFixture.ServerState();
            Assert.Equal(rune + 1, server.RuneNodeLevels[1]);
            Assert.Equal(star + 1, server.StarLevels[11]);
            Assert.Equal(gold - runeCost - starCost, server.User.Gold);
            Assert.Equal(rune + 1, P.GetRuneLevel(1));
            Assert.Equal(server.User.Gold, P.Storage.UserProp.Gold);

            // A player short of gold: the orb is refused before any request.
            double held = P.Storage.UserProp.Gold;
            P.Storage.UserProp.Gold = P.GetRuneNextCost(1) - 1;
            bool bought = P.BuyRune(1);
            P.Storage.UserProp.Gold = held;
            Assert.False(bought);
        }

        /// <summary>RelicPopup as its prefab wires it (the opener is scene-only): labels, buttons with a label each, and a row per relic.</summary>
        static RelicPopup OpenRelicPopup()
        {
            var go = new UnityEngine.GameObject("RelicPopup", typeof(UnityEngine.RectTransform));
            go.SetActive(false);
            UnityEngine.GameObject Child(UnityEngine.GameObject parent, string name)
            {
                var child = new UnityEngine.GameObject(name, typeof(UnityEngine.RectTransform));
                child.transform.SetParent(parent.transform, false);
                return child;
            }
            TMPro.TextMeshProUGUI Label(UnityEngine.GameObject parent) => Child(parent, "Text").AddComponent<TMPro.TextMeshProUGUI>();
            UnityEngine.UI.Button Button(string name)
            {
                var b = Child(go, name);
                Label(b);
                return b.AddComponent<UnityEngine.UI.Button>();
            }
            var popup = go.AddComponent<RelicPopup>();
            popup.wallet = Label(go); popup.total = Label(go); popup.notice = Label(go);
            popup.close = Button("Close"); popup.summary = Button("Summary"); popup.back = Button("Back"); popup.retry = Button("Retry");
            popup.listView = new UnityEngine.GameObject("List"); popup.summaryView = new UnityEngine.GameObject("Summary");
            int count = P.Storage.RelicLevels.Length;
            popup.rows = Enumerable.Range(0, count).Select(i => new RelicPopup.Row
            {
                icon = new UnityEngine.GameObject("Icon").AddComponent<UnityEngine.UI.Image>(), name = Label(go), level = Label(go), effect = Label(go),
                cost = Label(go), one = Button("One"), ten = Button("Ten"), max = Button("Max")
            }).ToArray();
            popup.totalRows = Enumerable.Range(0, count).Select(i => Label(go)).ToArray();
            go.SetActive(true);
            return popup;
        }

        [Fact]
        public void RelicUpgradesSpendKarmaAndTooLittleKarmaIsRefused()
        {
            var rules = new RelicRules(SingletonObject<DataGame>.Instance.CommonData.GetRuleServer);
            RelicPopup popup = OpenRelicPopup();
            try
            {
                // The first row's +1.
                int level = P.Storage.RelicLevels[0];
                long karma = P.Storage.Karma;
                popup.rows[0].one.onClick.Invoke();
                Assert.True(GameFixture.Run(() => !ApiClient.Instance.RelicBusy));
                Assert.Equal(level + 1, P.Storage.RelicLevels[0]);
                Assert.Equal(karma - rules.Quote(level, level + 1), P.Storage.Karma);
                Assert.Equal(P.Storage.Karma, GameFixture.ServerState().Karma);

                // "Max" takes the relic as far as the karma goes; then ten more levels cost too much.
                level = P.Storage.RelicLevels[0];
                int max = rules.AffordableTarget(level, P.Storage.Karma);
                popup.rows[0].max.onClick.Invoke();
                Assert.True(GameFixture.Run(() => !ApiClient.Instance.RelicBusy));
                Assert.Equal(max, (int)GameFixture.ServerState().RelicLevels[0]);
                popup.rows[0].ten.onClick.Invoke();
                Assert.True(GameFixture.Run(() => !ApiClient.Instance.RelicBusy));
                Assert.Equal(max, (int)P.Storage.RelicLevels[0]);
                Assert.Equal(max, (int)GameFixture.ServerState().RelicLevels[0]);
            }
            finally
            {
                popup.close.onClick.Invoke();
                UnityEngine.Object.Destroy(popup.gameObject);
            }
        }

        static void Click(string button) =>
            UnityEngine.Object.FindFirstObjectByType<CubePopup>().GetComponentsInChildren<UnityEngine.UI.Button>(true)
                .First(b => b.name == button).onClick.Invoke();

        /// <summary>Puts the bag cells of a material into the open cube until it holds nine units.</summary>
        static void CellsIntoCube(ItemType type, int id)
        {
            P.ReconcileInventoryLayout();
            long units = 0;
            foreach (var cell in P.Storage.GetInventoryLayout().Where(e => e.Kind == (int)InventoryEntryKind.Item && e.ItemType == (int)type
                && e.ItemId == id && !e.Locked).ToList())
            {
                if (units >= 9)
                    break;
                Assert.True(CubePopup.ToggleExternalItem(type, id, cell.Container, cell.Slot));
                units += P.GetCellUnitsAt(cell.Container, cell.Slot);
            }
            Assert.True(units >= 9, "too few units of " + id);
        }

        [Fact]
        public void BlacksmithCubeSynthesizesSellsAndCraftsWithTheServer()
        {
            // The cube gold rune (8) is the sale bonus's source: bought through the growth call unless already owned.
            if (P.GetRuneLevel(8) == 0)
                Assert.True(GameFixture.Action("BuyOrb", () => P.BuyRune(8)));
            Assert.Equal(1, P.GetRuneLevel(8));
            P.ReconcileInventoryLayout();
            CubePopup.Open(CubePopup.Building.BLACKSMITH);
            Assert.True(CubePopup.IsBuildingOpen(CubePopup.Building.BLACKSMITH));

            // Synthesize nine ores, twice: the ores go, the blacksmith gains exp (sales open at level 2, crafts at 5).
            var before = GameFixture.ServerState();
            for (int i = 0; i < 2; i++)
            {
                CellsIntoCube(ItemType.CraftMaterial, 100);
                Assert.True(GameFixture.Action("SynthMaterial", () => { Click("Button_Synthesize"); return true; }));
            }
            var after = GameFixture.ServerState();
            Assert.Equal(GameFixture.ServerItem(before, ItemType.CraftMaterial, 100) - 18, GameFixture.ServerItem(after, ItemType.CraftMaterial, 100));
            Assert.True(after.User.BlacksmithExp > before.User.BlacksmithExp);
            Assert.True(P.GetBlacksmithLevel() >= 5);

            // Craft a weapon of the first band: gold goes, the new gear comes back marked new.
            var known = new HashSet<long>(P.Storage.GetGearInventory().Select(g => g.InstanceId));
            P.ReconcileInventoryLayout();
            Assert.True(GameFixture.Action("Craft", () => P.CraftGear("Weapon", 0, false) != null));
            before = after;
            after = GameFixture.ServerState();
            long made = P.Storage.GetGearInventory().Single(g => !known.Contains(g.InstanceId)).InstanceId;
            Assert.True(P.IsNewGear(made));
            Assert.Equal("Weapon", SingletonObject<DataGame>.Instance.CommonData.GetGearStatGroup(P.Storage.GetGearInstance(made).SlotType));
            Assert.Contains(after.Gears, g => g.InstanceId == made);
            Assert.Equal(before.User.Gold - CubeBandRules.CraftGoldByBand[0], after.User.Gold);

            // Sell it with a rare gear: the sale gold is their price with the rune's 10% bonus.
            long rare = FreeGears().First(g => g.GradeTier == 3 && !AutomationMode.IsEnhanced(g)).InstanceId;
            long raw = P.GetGearSellPrice(made) + P.GetGearSellPrice(rare), gold = P.ApplyCubeSellGoldBonus(raw, 0);
            Assert.True(gold > raw);
            Assert.True(CubePopup.ToggleExternalGear(made));
            Assert.True(CubePopup.ToggleExternalGear(rare));
            Assert.True(GameFixture.Action("SellCombined", () => { Click("Button_Sell"); return true; }));
            before = after;
            after = GameFixture.ServerState();
            Assert.Equal(before.User.Gold + gold, after.User.Gold);
            Assert.DoesNotContain(after.Gears, g => g.InstanceId == made || g.InstanceId == rare);
            Assert.Null(P.Storage.GetGearInstance(made));

            // A locked gear stays out of the cube.
            long locked = BagGears(1)[0].InstanceId;
            Assert.True(GameFixture.Action("GearLock", () => P.ToggleGearLock(locked)));
            CubePopup.ToggleExternalGear(locked);
            Assert.False(CubePopup.IsInCube(locked));
            // Sold beside a free gear by a direct call (as the mod's sweep calls it), the locked one stays and the free one goes.
            long free = BagGears(1)[0].InstanceId;
            gold = P.ApplyCubeSellGoldBonus(P.GetGearSellPrice(free), 0);
            Assert.True(GameFixture.Action("SellCombined", () => P.SellCombined(new List<long> { locked, free }, null, false) > 0));
            before = after;
            after = GameFixture.ServerState();
            Assert.Equal(before.User.Gold + gold, after.User.Gold);
            Assert.Contains(after.Gears, g => g.InstanceId == locked);
            Assert.DoesNotContain(after.Gears, g => g.InstanceId == free);
            Assert.True(GameFixture.Action("GearLock", () => !P.ToggleGearLock(locked)));
            CubePopup.CloseIfOpen();
        }

        /// <summary>Synthesizes nine ores in the blacksmith cube until the blacksmith has reached the level.</summary>
        static void BlacksmithAtLeast(int level)
        {
            while (P.GetBlacksmithLevel() < level)
            {
                P.ReconcileInventoryLayout();
                CubePopup.Open(CubePopup.Building.BLACKSMITH);
                CellsIntoCube(ItemType.CraftMaterial, 100);
                Assert.True(GameFixture.Action("SynthMaterial", () => { Click("Button_Synthesize"); return true; }));
            }
            CubePopup.CloseIfOpen();
        }

        /// <summary>A gear of the grade tier with no cube layer (the starter kit's), taken off its hero if another test put it on.</summary>
        static long TowerPiece(int tier)
        {
            GearInstanceProperty g = P.Storage.GetGearInventory().First(x => x.GradeTier == tier && !x.Locked && !AutomationMode.IsEnhanced(x));
            if (g.EquippedCreatureType != CreatureType.None)
                Assert.True(GameFixture.Action("Unequip", () => P.UnequipGear(g.InstanceId)));
            return g.InstanceId;
        }

        /// <summary>Puts the gear and a cell of the material into the open mage tower.</summary>
        static void IntoTower(long gear, ItemType type, int id)
        {
            P.ReconcileInventoryLayout();
            var cell = P.Storage.GetInventoryLayout().First(e => e.Kind == (int)InventoryEntryKind.Item && e.ItemType == (int)type && e.ItemId == id && !e.Locked);
            if (!CubePopup.IsInCube(gear))
                Assert.True(CubePopup.ToggleExternalGear(gear));
            if (!CubePopup.IsItemInCube(type, id, cell.Container, cell.Slot))
                Assert.True(CubePopup.ToggleExternalItem(type, id, cell.Container, cell.Slot));
        }

        static bool ApplyInTower(string tag, long gear, ItemType type, int id)
        {
            IntoTower(gear, type, id);
            return GameFixture.Action(tag, () => { Click("Button_Apply"); return true; });
        }

        [Fact]
        public void MageTowerAwakensExtractsEnchantsAndSocketsWithTheServer()
        {
            // The tower opens at blacksmith level 3.
            BlacksmithAtLeast(3);
            Assert.True(P.IsMageTowerUnlocked());
            long rare = TowerPiece(3), unique = TowerPiece(6), plain = BagGears(1).First(g => g.GradeTier == 1).InstanceId;
            CubePopup.Open(CubePopup.Building.MAGETOWER);
            var before = GameFixture.ServerState();

            // A plain gear takes no awaken layer: nothing is sent.
            IntoTower(plain, ItemType.AwakenMaterial, 1);
            Click("Button_Apply");
            GameFixture.Run(() => false, 100);
            Assert.Equal(GameFixture.ServerItem(before, ItemType.AwakenMaterial, 1), GameFixture.ServerItem(GameFixture.ServerState(), ItemType.AwakenMaterial, 1));
            Assert.False(AutomationMode.IsEnhanced(P.Storage.GetGearInstance(plain)));

            // The rare piece is awakened, then the layer extracted for its gold (the tower gains exp each time).
            Assert.True(ApplyInTower("Awaken", rare, ItemType.AwakenMaterial, 1));
            Assert.Single(ServerGear(rare).Awakens);
            Assert.Single(P.Storage.GetGearInstance(rare).Awakens);
            long cost = P.GetExtractCost(rare);
            double gold = P.Storage.UserProp.Gold;
            Assert.True(GameFixture.Action("Extract", () => P.ExtractGearLayer(rare, Player.GearLayer.AWAKEN, 0)));
            Assert.Empty(ServerGear(rare).Awakens);
            Assert.Empty(P.Storage.GetGearInstance(rare).Awakens);
            Assert.Equal(gold - cost, GameFixture.ServerState().User.Gold);

            // The unique piece: awakened; with the tower at enchant level, enchanted with a scroll; at socket level, socketed with a gem.
            Assert.True(ApplyInTower("Awaken", unique, ItemType.AwakenMaterial, 1));
            Assert.True(P.GetMageTowerLevel() >= Player.MAGETOWER_ENCHANT_MODE_LEVEL);
            Assert.True(ApplyInTower("Enchant", unique, ItemType.Scroll, 1));
            Assert.True(P.GetMageTowerLevel() >= Player.MAGETOWER_SOCKET_MODE_LEVEL);
            Assert.True(ApplyInTower("Socket", unique, ItemType.Gem, 1));
            var after = GameFixture.ServerState();
            foreach (GearInstanceProperty g in new[] { after.Gears.First(x => x.InstanceId == unique), P.Storage.GetGearInstance(unique) })
            {
                Assert.Single(g.Awakens);
                Assert.Single(g.Enchants);
                Assert.Single(g.Sockets);
            }
            Assert.Equal(GameFixture.ServerItem(before, ItemType.AwakenMaterial, 1) - 2, GameFixture.ServerItem(after, ItemType.AwakenMaterial, 1));
            Assert.Equal(GameFixture.ServerItem(before, ItemType.Scroll, 1) - 1, GameFixture.ServerItem(after, ItemType.Scroll, 1));
            Assert.Equal(GameFixture.ServerItem(before, ItemType.Gem, 1) - 1, GameFixture.ServerItem(after, ItemType.Gem, 1));
            Assert.True(after.User.MageTowerExp > before.User.MageTowerExp);
            CubePopup.CloseIfOpen();
        }

        static string PanelText(string name)
        {
            UnityEngine.Transform panel = ItemTooltip.Instance.transform.parent.Find(name);
            return panel == null || !panel.gameObject.activeSelf ? ""
                : string.Join("\n", panel.GetComponentsInChildren<TMPro.TextMeshProUGUI>(true).Select(x => x.text));
        }

        [Fact]
        public void TooltipShowsAHoveredGearBesideTheEquippedOne() => ModTests.WithBagRoom(1, () =>
        {
            List<GearInstanceProperty> weapons = FreeGears().Where(g => g.SlotType == "WEAPON").ToList();
            GearInstanceProperty worn = weapons.First(g => g.GradeTier == 1), hovered = weapons.First(g => g.InstanceId != worn.InstanceId);
            Assert.True(GameFixture.Action("Equip", () => P.EquipGear(worn.InstanceId, CreatureType.WARRIOR)));
            try
            {
                // A bag cell as the inventory builds it: its trigger compares with the class's gear in that slot.
                // (The engine scene's popup canvas is not written: the test gives one.)
                var canvas = UnityEngine.GameObject.Find("Canvas Popup")
                    ?? new UnityEngine.GameObject("Canvas Popup", typeof(UnityEngine.RectTransform), typeof(UnityEngine.Canvas));
                var cell = new UnityEngine.GameObject("Cell", typeof(UnityEngine.RectTransform));
                cell.transform.SetParent(canvas.transform, false);
                var tip = cell.AddComponent<ItemTooltipTrigger>();
                tip.Set(hovered.InstanceId, ItemType.NONE, 0, true);
                tip.compareProvider = () => P.Storage.GetEquippedGearBySlot(CreatureType.WARRIOR, hovered.SlotType);
                tip.OnPointerEnter(null);
                // The trigger waits its hover delay (0.1 s of unscaled time) before it shows.
                var clock = Stopwatch.StartNew();
                GameFixture.Run(() => ItemTooltip.Instance != null && ItemTooltip.Instance.gameObject.activeSelf && PanelText("ItemTooltipCompare").Length > 0
                    || clock.Elapsed.TotalSeconds > 5, int.MaxValue);
                Assert.True(ItemTooltip.Instance != null && ItemTooltip.Instance.gameObject.activeSelf);
                DataGame data = SingletonObject<DataGame>.Instance;
                Assert.Contains(data.GetGearDisplayName(P.Storage.GetGearInstance(hovered.InstanceId)), PanelText("ItemTooltip"));
                Assert.Contains(data.GetGearDisplayName(P.Storage.GetGearInstance(worn.InstanceId)), PanelText("ItemTooltipCompare"));
                tip.OnPointerExit(null);
                Assert.False(ItemTooltip.Instance.gameObject.activeSelf);

                // An empty cell shows nothing.
                tip.Set(0, ItemType.NONE, 0, false);
                tip.OnPointerEnter(null);
                clock.Restart();
                GameFixture.Run(() => clock.Elapsed.TotalSeconds > 0.3, int.MaxValue);
                Assert.False(ItemTooltip.Instance.gameObject.activeSelf);
                UnityEngine.Object.Destroy(cell);
            }
            finally
            {
                Assert.True(GameFixture.Action("Unequip", () => P.UnequipGear(worn.InstanceId)));
            }
        });

        [Fact]
        public void AutomationStaysGatedWithoutTheDlc()
        {
            Assert.Equal("notOwned", Player.AutomationOwnershipHint);
            Assert.False(AutomationPopup.IsOwnedHint());
            // The engine scene's popup canvas is not written: the test gives one.
            if (UnityEngine.GameObject.Find("Canvas Popup") == null)
                new UnityEngine.GameObject("Canvas Popup", typeof(UnityEngine.RectTransform), typeof(UnityEngine.Canvas));
            AutomationPopup.Open();
            Assert.True(AutomationPopup.IsOpen);

            // Saving a config is refused by the server, so the loop has nothing confirmed to run.
            var cfg = new AutomationConfigProperty { SellEnabled = true, SellMaxGrade = 1 };
            ApiResult<Newtonsoft.Json.Linq.JObject> res = null;
            GameFixture.Await(AutomationMode.SaveConfig(cfg, true, r => res = r));
            Assert.Equal("AUTOMATION_NOT_OWNED", res.ErrorCode);
            Assert.False(AutomationMode.TryStart(out string reason));
            Assert.NotNull(reason);
            Assert.False(AutomationMode.IsOn);
            AutomationPopup.Close();

            // Ownership marked by the test opens the client's gate (the world button shows); the server still holds no licence.
            Player.ApplyDlcOwnershipHints("owned", null, null);
            bool owned = AutomationPopup.IsOwnedHint();
            Player.ApplyDlcOwnershipHints("notOwned", null, null);
            Assert.True(owned);
        }

        /// <summary>The server stand-in's test control: sets the player's automation DLC ownership there (billing answers
        /// "notOwned" unless a test sets it), then the game's own state refresh brings the hint to the client.</summary>
        static void SetAutomationOwnership(string owned)
        {
            GameFixture.TestControl("/test/ownership", "{\"userNo\":" + ApiClient.Instance.UserNo + ",\"automation\":\"" + owned + "\"}");
            bool done = false;
            P.RefreshStateFromServer(() => done = true);
            Assert.True(GameFixture.Run(() => done));
            Assert.Equal(owned, Player.AutomationOwnershipHint);
        }

        /// <summary>Clicks a row of a panel of the automation popup (a toggle row), or one of its arrows ("Prev"/"Next").</summary>
        static void ClickAutomationRow(string panel, int row, string arrow = null)
        {
            UnityEngine.Transform t = UnityEngine.Object.FindFirstObjectByType<AutomationPopup>().transform.Find("Frame/" + panel)
                .Cast<UnityEngine.Transform>().Where(x => x.name == "Row").ElementAt(row);
            (arrow == null ? t : t.Find(arrow)).GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
        }

        /// <summary>The popup's start button: pending edits are saved, the preview asks for confirmation (answered OK),
        /// the confirmed config is saved and the loop starts; then the test waits for the server to show the sweep.</summary>
        static void StartAutomationAndWait(UnityEngine.UI.Button start, Func<ServerPlayerStateDto, bool> swept)
        {
            start.onClick.Invoke();
            UICommonPopup confirm = null;
            Assert.True(GameFixture.Run(() => (confirm = UnityEngine.Object.FindObjectsByType<UICommonPopup>(UnityEngine.FindObjectsSortMode.None)
                .FirstOrDefault(x => x.gameObject.activeSelf && x.name == GameLogUI.L("TEXT_AUTOMATION_CONFIRM_TITLE"))) != null), "no confirmation");
            confirm.transform.Find("BG/OK").GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
            Assert.True(GameFixture.Run(() => AutomationMode.IsOn), "the loop did not start: " + AutomationMode.StartBlockReason() + " / "
                + UnityEngine.Object.FindFirstObjectByType<AutomationPopup>().transform.Find("Frame/Status").GetComponent<TMPro.TextMeshProUGUI>().text);
            Assert.True(ServerSoon(swept), "the sweep did not reach the server");
            Assert.True(GameFixture.Run(() => !AutomationMode.IsSweeping));
            start.onClick.Invoke();
            Assert.False(AutomationMode.IsOn);
            GameFixture.Run(() => false, 5);
        }

        static int PlainGears(ServerPlayerStateDto s) =>
            s.Gears.Count(g => g.GradeTier == 1 && g.EquippedCreatureType == CreatureType.None && !g.Locked);

        [Fact]
        public void AutomationRunsItsLoopAndSavesItsConfigWhenTheTestOwnsTheDlc()
        {
            BlacksmithAtLeast(2);   // sales open at blacksmith level 2
            if (UnityEngine.GameObject.Find("Canvas Popup") == null)
                new UnityEngine.GameObject("Canvas Popup", typeof(UnityEngine.RectTransform), typeof(UnityEngine.Canvas));
            P.ReconcileInventoryLayout();
            SetAutomationOwnership("owned");
            try
            {
                Assert.True(AutomationPopup.IsOwnedHint());
                AutomationPopup.Open();
                UnityEngine.UI.Button start = UnityEngine.Object.FindFirstObjectByType<AutomationPopup>().GetComponentsInChildren<UnityEngine.UI.Button>(true)
                    .First(b => b.name == GameLogUI.L("TEXT_AUTOMATION_START"));

                // Nine plain pieces (weapons aside) in the bag: the starter kit keeps more in the warehouse, withdrawn as needed.
                Func<InventorySlotProperty, bool> plain = e => e.Kind == (int)InventoryEntryKind.Gear && P.Storage.GetGearInstance(e.GearInstanceId) is GearInstanceProperty g
                    && g.GradeTier == 1 && g.SlotType != "WEAPON" && !g.Locked && g.EquippedCreatureType == CreatureType.None && !AutomationMode.IsEnhanced(g);
                // (A full bag first sends another of its cells the other way, gear before items; the weapons stay for the stash.)
                foreach (InventorySlotProperty cell in P.Storage.GetInventoryLayout().Where(e => plain(e) && e.Container != (int)InventoryContainer.Bag).ToList())
                {
                    if (P.Storage.GetInventoryLayout().Count(e => plain(e) && e.Container == (int)InventoryContainer.Bag) >= 9)
                        break;
                    if (P.IsInventoryFull())
                        Assert.True(P.DepositToWarehouse(P.Storage.GetInventoryLayout().Where(e => e.Container == (int)InventoryContainer.Bag && !plain(e)
                            && (e.Kind != (int)InventoryEntryKind.Gear || P.Storage.GetGearInstance(e.GearInstanceId)?.SlotType != "WEAPON")).OrderBy(e => e.Kind).First().Slot));
                    Assert.True(P.WithdrawToBag(cell.Container, cell.Slot));
                }
                Assert.True(P.Storage.GetInventoryLayout().Count(e => plain(e) && e.Container == (int)InventoryContainer.Bag) >= 9, "too few plain gears");

                // Magic pieces (earlier tests' chest drops) go to warehouse page 2, so the synthesis takes the plain ones.
                foreach (InventorySlotProperty cell in P.Storage.GetInventoryLayout().Where(e => e.Kind == (int)InventoryEntryKind.Gear
                    && e.Container == (int)InventoryContainer.Bag && P.Storage.GetGearInstance(e.GearInstanceId)?.GradeTier == 2).ToList())
                    Assert.True(P.DepositToWarehouse(cell.Slot, 2));

                // First run: weapons to warehouse page 1, plain gears synthesized nine at a time.
                var before = GameFixture.ServerState();
                ClickAutomationRow("Panel_Stash", 1, "Next");
                ClickAutomationRow("Panel_Synth", 0);
                int stored = P.Storage.GetInventoryLayout().Count(e => e.Kind == (int)InventoryEntryKind.Gear && e.Container >= (int)InventoryContainer.WarehouseFirst);
                StartAutomationAndWait(start, s => PlainGears(s) <= PlainGears(before) - 9
                    && s.InventoryLayout.Count(e => e.Kind == (int)InventoryEntryKind.Gear && e.Container >= (int)InventoryContainer.WarehouseFirst) > stored);
                var saved = GameFixture.ServerState();
                Assert.True(saved.AutomationConfig.SynthEnabled);
                Assert.Equal(1, saved.AutomationConfig.StashMap[0]);
                Assert.Equal(AutomationRules.ComputeConfigHash(saved.AutomationConfig), saved.AutomationConfirmedHash);

                // Second run: no stash; sales of plain and magic gears on (the synthesis moves up to rare). The plain pieces
                // left go to the warehouse first (the loop leaves warehouse pieces alone), so the synthesized one is sold.
                foreach (InventorySlotProperty cell in P.Storage.GetInventoryLayout().Where(e => e.Kind == (int)InventoryEntryKind.Gear
                    && e.Container == (int)InventoryContainer.Bag && P.Storage.GetGearInstance(e.GearInstanceId)?.GradeTier == 1).ToList())
                    Assert.True(P.DepositToWarehouse(cell.Slot));
                ClickAutomationRow("Panel_Stash", 1, "Prev");
                ClickAutomationRow("Panel_Sell", 0);
                ClickAutomationRow("Panel_Sell", 1, "Next");
                StartAutomationAndWait(start, s => s.User.Gold > saved.User.Gold && s.Gears.Count < saved.Gears.Count);
                Assert.True(GameFixture.ServerState().AutomationConfig.SellEnabled);
            }
            finally
            {
                AutomationMode.Stop();
                AutomationPopup.Close();
                GameFixture.Run(() => false, 5);
                // The shared player goes back to no config and no licence.
                ApiResult<Newtonsoft.Json.Linq.JObject> res = null;
                GameFixture.Await(AutomationMode.SaveConfig(new AutomationConfigProperty(), false, r => res = r));
                SetAutomationOwnership("notOwned");
                Assert.True(res.Ok);
            }
        }

        [Fact]
        public void TradeVesselAnswersUnavailableWithoutSteam()
        {
            TradeVesselPopup.Open();
            Assert.True(TradeVesselPopup.IsOpen);
            long id = BagGears(1)[0].InstanceId;
            bool? ok = null;
            P.MarketDepositGear(id, r => ok = r);
            var clock = Stopwatch.StartNew();
            Assert.True(GameFixture.Run(() => ok.HasValue || clock.Elapsed.TotalSeconds > 30, int.MaxValue) && ok.HasValue, "the deposit did not end");
            Assert.False(ok.Value);
            Assert.NotNull(P.Storage.GetGearInstance(id));
            Assert.Contains(GameFixture.ServerState().Gears, g => g.InstanceId == id);
            TradeVesselPopup.CloseIfOpen();
        }
    }
}
