using System;
using System.Collections.Generic;
using System.Reflection;
using BrateBex;
using GameStruct;
using TordeTec;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    // The mod's jobs (mod.md §2), run from ModMenu.Install() through the mod's Update with their
    // settings on, against the server stand-in. Each test turns its settings off again.
    [Collection("Game")]
    public class ModTests
    {
        static ModMenu Menu()
        {
            ModMenu.Install();
            ModMenu[] menus = UnityEngine.Object.FindObjectsByType<ModMenu>(FindObjectsSortMode.None);
            Assert.Single(menus);
            return menus[0];
        }

        static object Call(object target, string method, params object[] args)
        {
            Type t = target as Type ?? target.GetType();
            MethodInfo m = t.GetMethod(method, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
            Assert.NotNull(m);
            return m.Invoke(target is Type ? null : target, args);
        }

        /// <summary>Runs frames, moving the clocks on by step seconds a frame, until the condition holds.</summary>
        static bool RunFor(Func<bool> condition, int maxFrames = 400, float step = 0.1f)
        {
            for (int i = 0; i < maxFrames; i++)
            {
                if (condition()) return true;
                EngineHost.AdvanceTime(step);
                EngineHost.RunFrame();
                System.Threading.Thread.Sleep(1);   // lets the server's replies arrive within the game's timeouts
            }
            return condition();
        }

        /// <summary>The automation DLC's ownership hint, set through the game's own call for one test.</summary>
        static void WithAutomationDlc(Action body)
        {
            string before = Player.AutomationOwnershipHint;
            Player.ApplyDlcOwnershipHints("owned", null, null);
            try { body(); }
            finally { Player.ApplyDlcOwnershipHints(before ?? "notOwned", null, null); }
        }

        /// <summary>Opens chests through the game's own call until the bag holds at least n gears (the server adds no gear otherwise).</summary>
        static void EnsureBagGears(int n)
        {
            Player player = GameFixture.Player;
            int Bag() => player.Storage.GetGearInventory().FindAll(g => (int)g.EquippedCreatureType == 0).Count;
            for (int i = 0; i < 10 && Bag() < n && player.Storage.GetRandomBoxCount(0) > 0; i++)
            {
                int had = player.Storage.GetRandomBoxCount(0);
                if (player.OpenRandomBoxOnline(0, Math.Min(had, 20)))
                    RunFor(() => !player.IsBoxOpenRunning && player.Storage.GetRandomBoxCount(0) < had, 200);
            }
            Assert.True(Bag() >= n, "not enough bag gear for the test");
        }

        static int EquippedCount() => GameFixture.Player.Storage.GetGearInventory().FindAll(g => (int)g.EquippedCreatureType != 0).Count;

        /// <summary>The bag screen open, as the Main scene shows it: its layout is reconciled when drawn and on every
        /// inventory change (InventoryPopup.RefreshInventory), so the cube's usable counts see every unit the bag holds;
        /// the mod counts the warehouse's materials too.</summary>
        static void WithBagOpen(Action body)
        {
            Player player = GameFixture.Player;
            Action redraw = player.ReconcileInventoryLayout;
            WithBagRoom(8, () =>
            {
                Player.InventoryChangedEvent += redraw;
                bool warehouse = ModSettings.MaterialIncludeWarehouse;
                ModSettings.MaterialIncludeWarehouse = true;   // the menu's switch: materials in the warehouse count too
                try { body(); }
                finally
                {
                    Player.InventoryChangedEvent -= redraw;
                    ModSettings.MaterialIncludeWarehouse = warehouse;
                    ModSettings.SavePreferences();
                }
            });
        }

        /// <summary>Frees bag cells for the body as the player does in the warehouse screen: plain gears' cells go to the
        /// warehouse (the layout reaches the server), so the bag has room for every material and new piece; afterwards
        /// they come back to the bag as far as it has room.</summary>
        internal static void WithBagRoom(int cells, Action body)
        {
            Player player = GameFixture.Player;
            int bag = (int)InventoryContainer.Bag;
            var moved = new List<long>();
            for (int i = 0; i < 30; i++)
            {
                player.ReconcileInventoryLayout();
                if (player.GetInventoryCapacity() - player.GetOccupiedInventoryCount() >= cells)
                    break;
                InventorySlotProperty cell = player.Storage.GetInventoryLayout().Find(e => e.Container == bag && e.Kind == (int)InventoryEntryKind.Gear
                    && player.Storage.GetGearInstance(e.GearInstanceId)?.GradeTier == 1);
                Assert.True(cell != null && player.DepositToWarehouse(cell.Slot), "no plain gear to move to the warehouse");
                moved.Add(cell.GearInstanceId);
            }
            SettleLayout();
            try { body(); }
            finally
            {
                player.ReconcileInventoryLayout();
                foreach (long id in moved)
                {
                    InventorySlotProperty cell = player.Storage.GetInventoryLayout().Find(e => e.Kind == (int)InventoryEntryKind.Gear && e.GearInstanceId == id);
                    if (cell != null && cell.Container != bag && player.GetInventoryFreeSlotCount() > 0)
                        player.WithdrawToBag(cell.Container, cell.Slot);
                }
                SettleLayout();
            }
        }

        static void SettleLayout()
        {
            RunFor(() => false, 30);   // the layout is sent after a short pause
            Assert.True(RunFor(() => !GameFixture.Player.IsLayoutSubmitRunning, 200));
        }

        /// <summary>A filter matrix as the menu sets it, with only the given (row, grade) cells on, for the body.</summary>
        static void OnlyCells(bool[][] matrix, Action body, params (int Row, int Grade)[] cells)
        {
            bool[][] saved = Array.ConvertAll(matrix, r => (bool[])r.Clone());
            for (int r = 0; r < matrix.Length; r++)
                for (int c = 0; c < matrix[r].Length; c++)
                    matrix[r][c] = Array.IndexOf(cells, (r, c)) >= 0;
            ModSettings.SavePreferences();
            try { body(); }
            finally
            {
                for (int r = 0; r < saved.Length; r++) Array.Copy(saved[r], matrix[r], saved[r].Length);
                ModSettings.SavePreferences();
            }
        }

        /// <summary>Every automation switch the tests use, off and saved.</summary>
        static void AllOff()
        {
            ModSettings.AutoCombineEnabled = ModSettings.AutoSellEnabled = ModSettings.AutoCraftEnabled = false;
            ModSettings.MaterialCombineEnabled = ModSettings.MaterialSellEnabled = ModSettings.ForgeXpFarmEnabled = false;
            ModSettings.AutoEngraveEnabled = ModSettings.AutoEnchantEnabled = ModSettings.AutoGemEnabled = ModSettings.TowerXpFarmEnabled = false;
            ModSettings.SavePreferences();
            RunFor(() => false, 30);   // replies of requests already sent land
        }

        static int CraftRow => Array.IndexOf(ModSettings.MaterialTypes, ItemType.CraftMaterial);

        static long ClientItem(ItemType type, int id) => GameFixture.Player.Storage.GetItem(type, id)?.Count ?? 0;

        /// <summary>Raises the blacksmith by the game's own means: the mod's material combine on nine-ore sets (exp per set).</summary>
        static void RaiseBlacksmith(int level)
        {
            Player player = GameFixture.Player;
            if (player.GetBlacksmithLevel() >= level)
                return;
            WithBagOpen(() => OnlyCells(ModSettings.MatCombineFilter, () =>
            {
                ModSettings.MaterialCombineEnabled = true;
                ModSettings.SavePreferences();
                try { Assert.True(RunFor(() => player.GetBlacksmithLevel() >= level, 1500), "blacksmith: " + ModSettings.LastMaterialCombineStatus); }
                finally { AllOff(); }
            }, (CraftRow, 0)));
        }

        static List<GearInstanceProperty> BagGears(Func<GearInstanceProperty, bool> match) =>
            GameFixture.Player.Storage.GetGearInventory().FindAll(g => (int)g.EquippedCreatureType == 0 && !g.Locked && match(g));

        static int AwakenCount(GearInstanceProperty g) => g?.Awakens?.Count ?? 0;

        /// <summary>Takes a layer the test put on a gear off again through the game's own extract, leaving the piece as it was.</summary>
        static void ExtractAgain(long id, Player.GearLayer layer)
        {
            Assert.True(GameFixture.Action("Extract", () => GameFixture.Player.ExtractGearLayer(id, layer, 0)));
        }

        [Fact]
        public void MenuInstallsOnceDrawsItsTabsPassesTextThroughAndKeepsItsSettings()
        {
            ModMenu menu = Menu();
            Assert.Equal("BrateBex", menu.gameObject.name);
            GameFixture.Run(() => false, 2);   // the window is drawn once a frame (OnGUI)
            foreach (string tab in new[] { "DrawBoxesTab", "DrawForgeTab", "DrawDrawsSection", "DrawStarChartSection", "DrawOrbsTab", "DrawSkillsTab", "DrawStageAdviceTab", "DrawClassStatsTab" })
                Call(menu, tab);
            Call(menu, "DrawFarmingTab", Color.white);

            Assert.Null(ModMenu.L(null));
            Assert.Equal("Chests: <b>{0:N0}</b>", ModMenu.L("Chests: <b>{0:N0}</b>"));
            Assert.Equal("x", ModLang.L(ModLang.L("x")));

            ModSettings.AutoSellEnabled = true;
            ModSettings.SellMinLevel = 7;
            ModSettings.GearSellFilter[1][0] = false;
            ModSettings.SavePreferences();
            ModSettings.AutoSellEnabled = false;
            ModSettings.SellMinLevel = 1;
            ModSettings.GearSellFilter[1][0] = true;
            PlayerPrefs.SetString("BrateBex_AutoOpenInterval", "99");   // out of range: clamped on load
            ModSettings.LoadPreferences();
            try
            {
                Assert.True(ModSettings.AutoSellEnabled);
                Assert.Equal(7, ModSettings.SellMinLevel);
                Assert.False(ModSettings.GearSellFilter[1][0]);
                Assert.Equal(3f, ModSettings.AutoOpenInterval);
            }
            finally
            {
                ModSettings.AutoSellEnabled = false;
                ModSettings.SellMinLevel = 1;
                ModSettings.GearSellFilter[1][0] = true;
                ModSettings.AutoOpenInterval = 0.5f;
                ModSettings.SavePreferences();
            }
        }

        [Fact]
        public void ChestsAutoOpenOnlyWithTheDlcAndOpenStashRecordsTheDrops()
        {
            Player player = GameFixture.Player;
            Menu();
            WithBagRoom(4, () =>   // an open needs a free bag cell
            {
                while (Boxes() < 3)
                    GameFixture.ClearStage(1, 1);   // each clear adds a stage boss chest
                int before = Boxes();
                // The chest HUD that runs auto-open, as UIWorld.Init ensures it under the Main scene's canvas.
                if (GameObject.Find("Canvas Main") == null)
                    new GameObject("Canvas Main", typeof(RectTransform), typeof(Canvas));
                BattleRandomBoxHud.Ensure();
                ModSettings.AutoOpenBoxes = true;
                ModSettings.AutoOpenInterval = 0.05f;
                ModSettings.SavePreferences();
                try
                {
                    // Without the automation DLC the switch does not hold and nothing opens.
                    Assert.False(ModSettings.AutoOpenBoxes);
                    RunFor(() => false, 20);
                    Assert.Equal(before, Boxes());

                    // Every state the server sends carries its "notOwned" hint, so the owner's hint is set again each frame.
                    bool RunOwned(Func<bool> condition) => RunFor(() =>
                    {
                        Player.ApplyDlcOwnershipHints("owned", null, null);
                        return condition();
                    });
                    long opened = ModSettings.TotalChestsOpened;
                    WithAutomationDlc(() =>
                    {
                        Assert.True(ModSettings.AutoOpenBoxes);
                        Assert.True(RunOwned(() => Boxes() < before && ModSettings.TotalChestsOpened > opened), "auto-open did not open a chest");
                    });

                    // "Batch": one request opens a kind's whole stock (two stage boss chests or more here).
                    RunFor(() => !player.IsBoxOpenRunning, 100);
                    while (player.Storage.GetRandomBoxCount(1) < 2)
                        GameFixture.ClearStage(1, 1);
                    ModSettings.ClearBoxHistory();
                    int bossChests = player.Storage.GetRandomBoxCount(1);
                    ModSettings.AutoOpenBatch = true;
                    WithAutomationDlc(() => Assert.True(RunOwned(() => player.Storage.GetRandomBoxCount(1) == 0 && !player.IsBoxOpenRunning),
                        "batch auto-open did not empty the stage boss chests"));
                    var batch = ModSettings.BoxHistory.FindAll(r => r.BoxKind == 1);
                    Assert.Equal(bossChests, Assert.Single(batch).OpenedCount);
                }
                finally
                {
                    ModSettings.AutoOpenBoxes = false;
                    ModSettings.AutoOpenBatch = false;
                    ModSettings.AutoOpenInterval = 0.5f;
                    ModSettings.SavePreferences();
                }
                RunFor(() => !player.IsBoxOpenRunning, 100);

                // Open Stash Now opens the whole stock of the first kind in stock.
                if (Boxes() == 0)
                    GameFixture.ClearStage(1, 1);
                int kind = 0;
                while (player.Storage.GetRandomBoxCount(kind) == 0) kind++;
                int stock = player.Storage.GetRandomBoxCount(kind);
                long chests = ModSettings.TotalChestsOpened;
                int history = ModSettings.BoxHistory.Count;
                Call(Menu(), "OpenAllBoxesNow");
                Assert.True(RunFor(() => ModSettings.BoxHistory.Count > history && !player.IsBoxOpenRunning), "Open Stash Now did not finish");
                Assert.Equal(stock, ModSettings.BoxHistory[0].OpenedCount);
                Assert.Equal(chests + stock, ModSettings.TotalChestsOpened);
                Assert.Equal(0, player.Storage.GetRandomBoxCount(kind));
                Assert.Equal(0, (int)GameFixture.ServerState().RandomBoxStash.Counts[kind]);

                // With every stock emptied, Open Stash Now sends nothing.
                for (int i = 0; i < 3 && Boxes() > 0; i++)
                {
                    Call(Menu(), "OpenAllBoxesNow");
                    RunFor(() => !player.IsBoxOpenRunning, 200);
                }
                Call(Menu(), "OpenAllBoxesNow");
                Assert.False(player.IsBoxOpenRunning);
            });
        }

        static int Boxes()
        {
            int n = 0;
            for (int k = 0; k < 3; k++) n += GameFixture.Player.Storage.GetRandomBoxCount(k);
            return n;
        }

        [Fact]
        public void SmartAutoEquipPutsTheBestBagGearOnAndTheServerKeepsIt()
        {
            Menu();
            EnsureBagGears(1);
            int before = EquippedCount();
            ModSettings.AutoEquipBestItems = true;
            ModSettings.SavePreferences();
            try
            {
                Assert.True(RunFor(() => EquippedCount() > before, 600), "nothing was equipped: " + ModSettings.LastEquipStatus);
            }
            finally
            {
                ModSettings.AutoEquipBestItems = false;
                ModSettings.SavePreferences();
            }
            RunFor(() => false, 20);
            int server = GameFixture.ServerState().Gears.FindAll(g => (int)g.EquippedCreatureType != 0).Count;
            Assert.Equal(EquippedCount(), server);
        }

        [Fact]
        public void GearCombineAndSellRunOnceTheBlacksmithAllowsThem()
        {
            Player player = GameFixture.Player;
            Menu();
            // Nine plain pieces of the first band in the bag, weapons aside (locked for the test, as a player keeps them
            // from the cube: other tests use them); worn plain pieces are taken off when the bag has fewer.
            Func<GearInstanceProperty, bool> plain = g => g.GradeTier == 1 && g.SlotType != "WEAPON";
            foreach (GearInstanceProperty w in player.Storage.GetGearInventory().FindAll(g => plain(g) && (int)g.EquippedCreatureType != 0 && !g.Locked))
                if (BagGears(g => plain(g)).Count < 9)
                    Assert.True(GameFixture.Action("Unequip", () => player.UnequipGear(w.InstanceId)));
            Assert.True(BagGears(g => plain(g)).Count >= 9, "fewer than nine plain pieces besides weapons");
            List<long> weapons = BagGears(g => g.GradeTier == 1 && g.SlotType == "WEAPON").ConvertAll(g => g.InstanceId);
            foreach (long w in weapons) Assert.True(GameFixture.Action("GearLock", () => player.ToggleGearLock(w)));
            var before = GameFixture.ServerState();
            var known = new HashSet<long>(before.Gears.ConvertAll(g => g.InstanceId));
            int combined = ModSettings.TotalGearsCombined;
            try
            {
                // Combine: nine plain pieces (the matrix's first grade on) become one gear a grade up.
                OnlyCells(ModSettings.GearCombineFilter, () =>
                {
                    ModSettings.AutoCombineEnabled = true;
                    ModSettings.SavePreferences();
                    Assert.True(RunFor(() => ModSettings.TotalGearsCombined > combined, 300), ModSettings.LastCombineStatus);
                    ModSettings.AutoCombineEnabled = false;
                    Assert.True(RunFor(() => player.Storage.GetGearInventory().Exists(g => !known.Contains(g.InstanceId)), 100));
                }, (0, 0), (1, 0), (2, 0));
                var after = GameFixture.ServerState();
                Assert.Equal(before.Gears.Count - 8, after.Gears.Count);
                Assert.True(after.User.BlacksmithExp > before.User.BlacksmithExp);
                GearInstanceProperty made = after.Gears.Find(g => !known.Contains(g.InstanceId));
                Assert.Equal(2, made.GradeTier);
                Assert.True(player.IsSellUnlocked());   // the combine's exp opens sales (Blacksmith 2) at the latest

                // Sell: with no cell of the sell matrix on nothing matches; with the new gear's cell on it is sold.
                OnlyCells(ModSettings.GearSellFilter, () =>
                {
                    ModSettings.AutoSellEnabled = true;
                    ModSettings.LastSellStatus = "Idle";
                    ModSettings.SavePreferences();
                    Assert.True(RunFor(() => ModSettings.LastSellStatus.StartsWith("No gear matches"), 300), ModSettings.LastSellStatus);
                });
                double gold = player.Storage.UserProp.Gold;
                OnlyCells(ModSettings.GearSellFilter, () =>
                {
                    ModSettings.AutoSellEnabled = true;
                    ModSettings.SavePreferences();
                    Assert.True(RunFor(() => player.Storage.GetGearInstance(made.InstanceId) == null, 300), ModSettings.LastSellStatus);
                }, ((int)Call(typeof(ModSettings), "GearCategoryRow", player.Storage.GetGearInstance(made.InstanceId) ?? made), 1));
                AllOff();
                var sold = GameFixture.ServerState();
                Assert.DoesNotContain(sold.Gears, g => g.InstanceId == made.InstanceId);
                Assert.True(sold.User.Gold > gold);
                Assert.Equal(sold.User.Gold, player.Storage.UserProp.Gold);
            }
            finally
            {
                AllOff();
                foreach (long w in weapons) GameFixture.Action("GearLock", () => !player.ToggleGearLock(w));
            }
        }

        [Fact]
        public void MaterialCombineSellRulesAndAutoCraftReachTheServer()
        {
            Player player = GameFixture.Player;
            Menu();
            WithBagOpen(() =>
            {
                try
                {
                    // Combine: one set of nine ores (the craft row's first grade, the only cell on) makes one ore of the next grade.
                    var before = GameFixture.ServerState();
                    long ore = ClientItem(ItemType.CraftMaterial, 100);
                    int combined = ModSettings.TotalMaterialsCombined;
                    OnlyCells(ModSettings.MatCombineFilter, () =>
                    {
                        ModSettings.MaterialCombineEnabled = true;
                        ModSettings.SavePreferences();
                        Assert.True(RunFor(() => ModSettings.TotalMaterialsCombined > combined, 300), ModSettings.LastMaterialCombineStatus);
                        ModSettings.MaterialCombineEnabled = false;
                        Assert.True(RunFor(() => ClientItem(ItemType.CraftMaterial, 100) == ore - 9, 100));
                    }, (CraftRow, 0));
                    var after = GameFixture.ServerState();
                    Assert.Equal(GameFixture.ServerItem(before, ItemType.CraftMaterial, 100) - 9, GameFixture.ServerItem(after, ItemType.CraftMaterial, 100));
                    Assert.Equal(GameFixture.ServerItem(before, ItemType.CraftMaterial, 110) + 1, GameFixture.ServerItem(after, ItemType.CraftMaterial, 110));
                    Assert.True(after.User.BlacksmithExp > before.User.BlacksmithExp);

                    // Auto-craft (Blacksmith 5): a gold reserve above the purse crafts nothing; without it one weapon is made.
                    RaiseBlacksmith(5);
                    ModSettings.AutoCraftCategory = 0;
                    ModSettings.AutoCraftGoldReserve = player.Storage.UserProp.Gold + 1e9;
                    ModSettings.AutoCraftEnabled = true;
                    ModSettings.LastCraftStatus = "Idle";
                    ModSettings.SavePreferences();
                    Assert.True(RunFor(() => ModSettings.LastCraftStatus.StartsWith("Nothing to craft"), 300), ModSettings.LastCraftStatus);
                    before = GameFixture.ServerState();
                    int gears = player.Storage.GetGearInventory().Count, crafted = ModSettings.TotalGearsCrafted;
                    ModSettings.AutoCraftGoldReserve = 0;
                    ModSettings.SavePreferences();
                    Assert.True(RunFor(() => ModSettings.TotalGearsCrafted > crafted, 300), ModSettings.LastCraftStatus);
                    ModSettings.AutoCraftEnabled = false;
                    Assert.True(RunFor(() => player.Storage.GetGearInventory().Count > gears, 100));
                    after = GameFixture.ServerState();
                    Assert.Equal(before.Gears.Count + 1, after.Gears.Count);
                    Assert.Equal(before.User.Gold - CubeBandRules.CraftGoldByBand[0], after.User.Gold);
                    Assert.Equal(GameFixture.ServerItem(before, ItemType.CraftMaterial, 101) - 1, GameFixture.ServerItem(after, ItemType.CraftMaterial, 101));

                    // Sell under rules: the craft row may sell its first two grades, but the ores and specials are kept,
                    // so only the next-grade ore goes.
                    foreach (int id in new[] { 100, 101, 102 }) ModSettings.SetMaterialRule(ItemType.CraftMaterial, id, MaterialRule.Keep);
                    ModSettings.MaterialSellKeepCount = 0;
                    before = after;
                    OnlyCells(ModSettings.MatSellFilter, () =>
                    {
                        ModSettings.MaterialSellEnabled = true;
                        ModSettings.SavePreferences();
                        Assert.True(RunFor(() => ClientItem(ItemType.CraftMaterial, 110) == 0, 300), ModSettings.LastMaterialSellStatus);
                    }, (CraftRow, 0), (CraftRow, 1));
                    AllOff();
                    after = GameFixture.ServerState();
                    Assert.Equal(0, GameFixture.ServerItem(after, ItemType.CraftMaterial, 110));
                    foreach (int id in new[] { 100, 101 })
                        Assert.Equal(GameFixture.ServerItem(before, ItemType.CraftMaterial, id), GameFixture.ServerItem(after, ItemType.CraftMaterial, id));
                    Assert.True(after.User.Gold > before.User.Gold);
                }
                finally
                {
                    foreach (int id in new[] { 100, 101, 102 }) ModSettings.SetMaterialRule(ItemType.CraftMaterial, id, MaterialRule.None);
                    ModSettings.MaterialSellKeepCount = 10;
                    ModSettings.AutoCraftGoldReserve = 0;
                    AllOff();
                }
            });
        }

        static int Sum(System.Collections.Generic.Dictionary<int, int> d) { int n = 0; if (d != null) foreach (int v in d.Values) n += v; return n; }

        [Fact]
        public void StarChartAutoBuyBuysTheBestStarAndKeepsTheGoldReserve()
        {
            Player player = GameFixture.Player;
            Menu();
            int before = Sum(GameFixture.ServerState().StarLevels);
            double gold = player.Storage.UserProp.Gold;
            ModSettings.AutoBuyStars = true;
            ModSettings.StarGoldReserve = gold + 1e9;   // a reserve above the purse: nothing is bought
            ModSettings.SavePreferences();
            try
            {
                RunFor(() => false, 60);
                Assert.Equal(before, Sum(GameFixture.ServerState().StarLevels));
                ModSettings.StarGoldReserve = 0;
                ModSettings.SavePreferences();
                Assert.True(RunFor(() => Sum(GameFixture.ServerState().StarLevels) > before, 60), ModSettings.StarStatus);
            }
            finally
            {
                ModSettings.AutoBuyStars = false;
                ModSettings.StarGoldReserve = 0;
                ModSettings.SavePreferences();
            }
            RunFor(() => false, 20);   // the last purchase's reply lands
            Assert.Equal(GameFixture.ServerState().User.Gold, player.Storage.UserProp.Gold);
        }

        [Fact]
        public void OrbAutoBuyBuysAnOrbOnceTheServerConfirmsIt()
        {
            Player player = GameFixture.Player;
            Menu();
            var before = new Dictionary<int, int>(GameFixture.ServerState().RuneNodeLevels ?? new Dictionary<int, int>());
            int bought = ModSettings.TotalOrbsPurchased;
            ModSettings.AutoBuyOrbsEnabled = true;
            ModSettings.OrbPriority = ModSettings.OrbBranchPriority.RedBranch;
            ModSettings.OrbGoldReserve = player.Storage.UserProp.Gold + 1e9;
            ModSettings.SavePreferences();
            try
            {
                RunFor(() => false, 60);
                Assert.Equal(bought, ModSettings.TotalOrbsPurchased);
                ModSettings.OrbGoldReserve = 0;
                ModSettings.SavePreferences();
                Assert.True(RunFor(() => ModSettings.TotalOrbsPurchased > bought, 400), ModSettings.LastOrbBuyStatus);
            }
            finally
            {
                ModSettings.AutoBuyOrbsEnabled = false;
                ModSettings.OrbGoldReserve = 0;
                ModSettings.OrbPriority = ModSettings.OrbBranchPriority.Balanced;
                ModSettings.SavePreferences();
            }
            // Only orbs of the chosen branch's cluster rose on the server.
            var risen = new List<int>();
            foreach (var kv in GameFixture.ServerState().RuneNodeLevels)
                if (kv.Value > (before.TryGetValue(kv.Key, out int was) ? was : 0)) risen.Add(kv.Key);
            Assert.NotEmpty(risen);
            Assert.All(risen, id => Assert.Equal("RED", DataGame.Instance.CommonData.GetRuneNode(id).Cluster));
        }

        [Fact]
        public void PrizeDrawAndLotteryEnterThroughTheServer()
        {
            Menu();
            WithBagRoom(2, () =>   // a prize gear needs a free bag cell
            {
                int draws = ModSettings.PrizeDrawsDone;
                ModSettings.AutoPrizeDraw = true;
                ModSettings.AutoLottery = true;
                ModSettings.SavePreferences();
                try
                {
                    Assert.True(RunFor(() => ModSettings.PrizeDrawsDone > draws, 400), "prize: " + ModSettings.PrizeStatus);
                    Assert.True(RunFor(() => ModSettings.LotteryStatus.StartsWith("Entered with"), 400), "lottery: " + ModSettings.LotteryStatus);
                }
                finally
                {
                    ModSettings.AutoPrizeDraw = false;
                    ModSettings.AutoLottery = false;
                    ModSettings.SavePreferences();
                }
            });
        }

        [Fact]
        public void StageAdviceModelsTheUnlockedStagesAndTheNextStageCheckNeedsARealWin()
        {
            Menu();
            ModSettings.RefreshStageAdvisor();
            Assert.NotEmpty(ModSettings.StageAdviceList);
            Assert.Contains(ModSettings.StageAdviceList, a => a.Stage == 1 && a.Difficulty == 1);
            // No real-power win is recorded in a fresh session: the check says so rather than guessing.
            ModSettings.RefreshReadiness();
            Assert.False(string.IsNullOrEmpty(ModSettings.ReadinessVerdict));
            Assert.DoesNotContain("Error", ModSettings.ReadinessVerdict);
        }

        [Fact]
        public void ClassStatsScaleThePartyThroughTheGamesCalculatorAndSmartStatsWaitsForABattle()
        {
            Player player = GameFixture.Player;
            Menu();
            double before = player.CaptureDesiredLeaguePower().PartyPower;
            foreach (var c in ModSettings.EquipHeroClasses) ModSettings.GetClassConfig((int)c).DamageMultiplier = 3.0;
            ModSettings.SmartStatsEnabled = true;
            ModSettings.SmartStatsStatus = "Off";
            ModSettings.SavePreferences();
            try
            {
                Assert.True(player.CaptureDesiredLeaguePower().PartyPower > before);
                Assert.True(RunFor(() => ModSettings.SmartStatsStatus == "Waiting for a battle.", 100), ModSettings.SmartStatsStatus);
            }
            finally
            {
                foreach (var c in ModSettings.EquipHeroClasses) ModSettings.GetClassConfig((int)c).DamageMultiplier = 1.0;
                ModSettings.SmartStatsEnabled = false;
                ModSettings.SavePreferences();
            }
            Assert.Equal(before, player.CaptureDesiredLeaguePower().PartyPower);
        }

        /// <summary>Unspent stat points of the heroes whose class is unlocked (the others cannot learn skills).</summary>
        static int StatPoints(ServerPlayerStateDto s)
        {
            int n = 0;
            foreach (var h in s.Heroes) if (GameFixture.Player.IsClassUnlocked((CreatureType)h.Type)) n += h.StatPoint;
            return n;
        }

        [Fact]
        public void SkillBuildsSpendTheHeroesStatPointsUntilNoneAreLeft()
        {
            Menu();
            // Stat points come from hero levels: clear the frontier stage until a hero has some.
            for (int i = 0; i < 12 && StatPoints(GameFixture.ServerState()) == 0; i++)
                GameFixture.ClearStage(Math.Min(GameFixture.ServerState().User.FrontierStage, 9), 1);
            int points = StatPoints(GameFixture.ServerState());
            Assert.True(points > 0, "no hero gained a stat point");
            ModSettings.AutoSkillPointsEnabled = true;
            ModSettings.LastSkillPointStatus = "Idle";
            ModSettings.SavePreferences();
            try
            {
                Assert.True(RunFor(() => StatPoints(GameFixture.ServerState()) < points, 300), ModSettings.LastSkillPointStatus);
                // Spent down to nothing, the optimiser waits for the next level.
                Assert.True(RunFor(() => ModSettings.LastSkillPointStatus.StartsWith("All stat points spent"), 600), ModSettings.LastSkillPointStatus);
            }
            finally
            {
                ModSettings.AutoSkillPointsEnabled = false;
                ModSettings.SavePreferences();
            }
            Assert.Equal(0, StatPoints(GameFixture.ServerState()));
        }

        [Fact]
        public void ForgeXpFarmCombinesANineSetForBlacksmithExp()
        {
            Player player = GameFixture.Player;
            Menu();
            // The bag's gear is locked for the test (as a player keeps pieces from the forge), so the step combines a
            // material set and the other tests keep their gear.
            List<long> locked = BagGears(g => true).ConvertAll(g => g.InstanceId);
            foreach (long id in locked) Assert.True(GameFixture.Action("GearLock", () => player.ToggleGearLock(id)));
            try
            {
            WithBagOpen(() =>
            {
                long exp = GameFixture.ServerState().User.BlacksmithExp;
                ModSettings.ForgeXpFarmEnabled = true;
                ModSettings.LastForgeFarmStatus = "Idle";
                ModSettings.SavePreferences();
                try
                {
                    // One step combines at most one gear set and one material set; the farm is stopped after it.
                    Assert.True(RunFor(() => ModSettings.LastForgeFarmStatus != "Idle", 300), ModSettings.LastForgeFarmStatus);
                    ModSettings.ForgeXpFarmEnabled = false;
                    Assert.StartsWith("Sent: combined", ModSettings.LastForgeFarmStatus);
                }
                finally { AllOff(); }
                Assert.True(GameFixture.ServerState().User.BlacksmithExp > exp);
            });
            }
            finally
            {
                foreach (long id in locked) GameFixture.Action("GearLock", () => !player.ToggleGearLock(id));
            }
        }

        [Fact]
        public void TowerFarmAndCubeOpsEngraveRareGearThroughTheServer()
        {
            Player player = GameFixture.Player;
            Menu();
            RaiseBlacksmith(3);   // the Mage Tower opens at Blacksmith 3
            WithBagOpen(() =>
            {
                Func<GearInstanceProperty, bool> open = g => GearDomainRules.InstanceGradeIndex(g) >= 2 && AwakenCount(g) == 0 && !g.Locked;
                Assert.True(ClientItem(ItemType.AwakenMaterial, 1) >= 2, "too few awaken materials");
                // A Rare-or-better piece with a free engrave slot, in the bag (spare gear).
                GearInstanceProperty piece = player.Storage.GetGearInventory().Find(g => open(g) && (int)g.EquippedCreatureType == 0)
                    ?? player.Storage.GetGearInventory().Find(g => open(g));
                Assert.NotNull(piece);
                long id = piece.InstanceId;
                bool worn = false, layered = false;
                if ((int)piece.EquippedCreatureType != 0)
                    Assert.True(GameFixture.Action("Unequip", () => player.UnequipGear(id)));
                try
                {
                    // Job 8: the tower farm puts the cheapest spare material on the spare piece.
                    var before = GameFixture.ServerState();
                    int applies = ModSettings.TotalTowerFarmApplies;
                    ModSettings.TowerXpFarmEnabled = true;
                    ModSettings.TowerFarmKeepPerMaterial = (int)ClientItem(ItemType.AwakenMaterial, 1) - 1;   // one unit to spend
                    ModSettings.LastTowerFarmStatus = "Idle";
                    ModSettings.SavePreferences();
                    Assert.True(RunFor(() => ModSettings.TotalTowerFarmApplies > applies, 400), ModSettings.LastTowerFarmStatus);
                    AllOff();
                    GearInstanceProperty hit = player.Storage.GetGearInventory().Find(g => AwakenCount(g) > AwakenCount(before.Gears.Find(x => x.InstanceId == g.InstanceId)));
                    Assert.NotNull(hit);
                    var after = GameFixture.ServerState();
                    Assert.Single(after.Gears.Find(g => g.InstanceId == hit.InstanceId).Awakens);
                    Assert.Equal(GameFixture.ServerItem(before, ItemType.AwakenMaterial, 1) - 1, GameFixture.ServerItem(after, ItemType.AwakenMaterial, 1));
                    Assert.True(after.User.MageTowerExp > before.User.MageTowerExp);
                    ExtractAgain(hit.InstanceId, Player.GearLayer.AWAKEN);

                    // Job 6 on worn gear: its plan values a layer by the hero's power and fills the worn piece's free
                    // engrave slot; the cube tick confirms it from the server's state.
                    Assert.True(GameFixture.Action("Equip", () => player.EquipGear(id, CreatureType.WARRIOR)));
                    worn = true;
                    before = GameFixture.ServerState();
                    int engraves = ModSettings.TotalCubeEngraves;
                    ModSettings.AutoEngraveEnabled = true;
                    ModSettings.SavePreferences();
                    layered = true;
                    Assert.True(RunFor(() => ModSettings.TotalCubeEngraves > engraves, 400), ModSettings.LastCubeStatus);
                    AllOff();
                    after = GameFixture.ServerState();
                    Assert.Single(after.Gears.Find(g => g.InstanceId == id).Awakens);
                    Assert.Equal(GameFixture.ServerItem(before, ItemType.AwakenMaterial, 1) - 1, GameFixture.ServerItem(after, ItemType.AwakenMaterial, 1));
                }
                finally
                {
                    ModSettings.TowerFarmKeepPerMaterial = 0;
                    AllOff();
                    if (layered && AwakenCount(player.Storage.GetGearInstance(id)) > 0) ExtractAgain(id, Player.GearLayer.AWAKEN);
                    if (worn) GameFixture.Action("Unequip", () => player.UnequipGear(id));
                }
            });
        }

        [Fact]
        public void AutomationRunsEquipBeforeSellInItsFixedOrder()
        {
            Menu();
            ModSettings.AutoEquipBestItems = true;
            ModSettings.AutoSellEnabled = true;
            ModSettings.LastEquipStatus = ModSettings.LastSellStatus = "";
            ModSettings.SavePreferences();
            var seen = new System.Collections.Generic.List<string>();
            try
            {
                // The sell matrix with no cell on: the sell phase runs and reports, and no gear leaves the bag.
                OnlyCells(ModSettings.GearSellFilter, () => RunFor(() =>
                {
                    if (ModSettings.LastEquipStatus != "" && !seen.Contains("equip")) seen.Add("equip");
                    if (ModSettings.LastSellStatus != "" && !seen.Contains("sell")) seen.Add("sell");
                    return seen.Count == 2;
                }, 300));
            }
            finally
            {
                ModSettings.AutoEquipBestItems = false;
                ModSettings.AutoSellEnabled = false;
                ModSettings.SavePreferences();
            }
            Assert.Equal(new[] { "equip", "sell" }, seen);
            RunFor(() => false, 2);
            Assert.Equal(0, ModSettings.AutoPipelinePhase);   // everything off: the order starts again at equip
        }
    
        static long Tickets(ServerPlayerStateDto s) => GameFixture.ServerItem(s, ItemType.Grocery, 21);   // act boss entry stones, difficulty 1

        [Fact]
        public void ActBossSweepRunsWithoutABattleAndKeepsItsStoneReserve()
        {
            Menu();
            // The bot's sweep needs no live battle: the act's boss cleared and a spare entry stone. The clears run up to
            // the next act boss past stage 10; each first clear of a stage x9 gives a stone.
            int start = GameFixture.ServerState().User.FrontierStage, target = ((Math.Max(start, 11) - 1) / 10 + 1) * 10;
            long had = Tickets(GameFixture.ServerState());
            for (int stage = start; stage <= target; stage++)
                GameFixture.ClearStage(stage, 1);
            var before = GameFixture.ServerState();
            long gained = Tickets(before) - had;
            Assert.True(gained >= 1, "no entry stone from the clears");
            ModSettings.AutoActBossSweep = true;
            ModSettings.ActBossSweepAct = 0;
            ModSettings.ActBossSweepKeepStones = (int)Tickets(before);   // every stone kept: nothing is swept
            ModSettings.SavePreferences();
            try
            {
                Assert.True(RunFor(() => ModSettings.ActBossSweepStatus.StartsWith("Nothing to sweep"), 100), ModSettings.ActBossSweepStatus);
                // One stone above the reserve: one sweep (the others' stones stay).
                ModSettings.ActBossSweepKeepStones = (int)Tickets(before) - 1;
                ModSettings.SavePreferences();
                Assert.True(RunFor(() => ModSettings.ActBossSweepStatus.StartsWith("Swept"), 100), ModSettings.ActBossSweepStatus);
                ModSettings.AutoActBossSweep = false;
                Assert.True(RunFor(() => !ApiClient.Instance.ActBossSweepBusy, 200));
            }
            finally
            {
                ModSettings.AutoActBossSweep = false;
                ModSettings.ActBossSweepKeepStones = 0;
                ModSettings.SavePreferences();
            }
            var after = GameFixture.ServerState();
            Assert.Equal(Tickets(before) - 1, Tickets(after));
            Assert.Equal(before.RandomBoxStash.Counts[2] + 1, after.RandomBoxStash.Counts[2]);
            Assert.True(after.User.Gold > before.User.Gold);
        }

        [Fact]
        public void StageMoverTakesTheBotsToAnUnlockedStageOnly()
        {
            Menu();
            // The Main scene's Battle object, not started (its scene-wired parts are not written).
            GameObject go = new GameObject("Battle");
            Battle battle = go.AddComponent<Battle>();
            battle.enabled = false;
            try
            {
                var before = GameFixture.ServerState();
                if (before.User.FrontierStage < 2) GameFixture.ClearStage(1, 1);
                // The unstarted battle reads as stage 1, so the move goes to stage 2 from a selection of 1.
                const int target = 2;
                GameFixture.Player.SubmitStageSelection(1, 1);
                Assert.True(RunFor(() => GameFixture.ServerState().User.SelectedStage == 1, 50));
                ModSettings.StageMoveCooldown = 0f;
                ModSettings.EnsureAtStage(target, 1);
                Assert.Equal(3.5f, ModSettings.StageMoveCooldown);
                Assert.True(RunFor(() => GameFixture.ServerState().User.SelectedStage == target, 50), ModSettings.FarmingStatusText);
                Assert.True(RunFor(() => ModSettings.StageMoveCooldown == 0f, 100));   // counted down by the mod's Update

                ModSettings.EnsureAtStage(39, 1);   // past the frontier: refused
                Assert.Contains("LOCKED", ModSettings.FarmingStatusText);

                // A bot (gear target) plans the best drop stage for its gear and runs there.
                EnsureBagGears(1);
                ModSettings.GearTargetId = GameFixture.Player.Storage.GetGearInventory()[0].GearId;
                ModSettings.GearTargetCount = 20;
                ModSettings.ActBossSweepKeepStones = 99;   // where its best plan is an act boss sweep, every entry stone is kept
                ModSettings.SetFarmingMode(ModSettings.FarmingMode.GearTarget);
                Assert.True(RunFor(() => ModSettings.FarmingStatusText.StartsWith("Farming"), 100), ModSettings.FarmingStatusText);
                Assert.Matches("Target: <b>|Sweep: ", ModSettings.FarmingProgressText);
            }
            finally
            {
                ModSettings.SetFarmingMode(ModSettings.FarmingMode.None);
                ModSettings.ActBossSweepKeepStones = 0;
                ModSettings.GearTargetId = 0;
                ModSettings.GearTargetCount = 1;
                UnityEngine.Object.Destroy(go);
                RunFor(() => false, 2);
            }
        }
    }
}
