using System;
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
            int before = player.Storage.GetRandomBoxCount(0);
            Assert.True(before > 0, "no normal chests in stock");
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
                Assert.Equal(before, player.Storage.GetRandomBoxCount(0));

                long opened = ModSettings.TotalChestsOpened;
                WithAutomationDlc(() =>
                {
                    Assert.True(ModSettings.AutoOpenBoxes);
                    // Every state the server sends carries its "notOwned" hint, so the owner's hint is set again each frame.
                    Assert.True(RunFor(() =>
                    {
                        Player.ApplyDlcOwnershipHints("owned", null, null);
                        return player.Storage.GetRandomBoxCount(0) < before && ModSettings.TotalChestsOpened > opened;
                    }),
                        "auto-open did not open a chest");
                });
            }
            finally
            {
                ModSettings.AutoOpenBoxes = false;
                ModSettings.AutoOpenInterval = 0.5f;
                ModSettings.SavePreferences();
            }
            RunFor(() => !player.IsBoxOpenRunning, 100);

            int stock = player.Storage.GetRandomBoxCount(0);
            long chests = ModSettings.TotalChestsOpened;
            int history = ModSettings.BoxHistory.Count;
            Call(Menu(), "OpenAllBoxesNow");
            Assert.True(RunFor(() => ModSettings.BoxHistory.Count > history && !player.IsBoxOpenRunning), "Open Stash Now did not finish");
            Assert.Equal(stock, ModSettings.BoxHistory[0].OpenedCount);
            Assert.Equal(chests + stock, ModSettings.TotalChestsOpened);
            Assert.Equal(0, player.Storage.GetRandomBoxCount(0));
            Assert.Equal(0, (int)GameFixture.ServerState().RandomBoxStash.Counts[0]);

            // With the stock empty, Open Stash Now sends nothing.
            Call(Menu(), "OpenAllBoxesNow");
            Assert.False(player.IsBoxOpenRunning);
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
        public void GearSellSellsUnwornGearOnceTheBlacksmithAllowsIt()
        {
            Player player = GameFixture.Player;
            Menu();
            EnsureBagGears(1);
            int gears = GameFixture.ServerState().Gears.Count;
            double gold = player.Storage.UserProp.Gold;
            bool unlocked = player.IsSellUnlocked();
            // The sell matrix as the menu sets it: only the category and grade of one bag gear, so the
            // other tests' gear stays.
            GearInstanceProperty pick = player.Storage.GetGearInventory().Find(g => (int)g.EquippedCreatureType == 0 && !g.Locked);
            int row = (int)Call(typeof(ModSettings), "GearCategoryRow", pick), grade = GearDomainRules.InstanceGradeIndex(pick);
            bool[][] saved = Array.ConvertAll(ModSettings.GearSellFilter, r => (bool[])r.Clone());
            for (int r = 0; r < saved.Length; r++)
                for (int c = 0; c < saved[r].Length; c++)
                    ModSettings.GearSellFilter[r][c] = r == row && c == grade;
            ModSettings.AutoCombineEnabled = true;
            ModSettings.AutoSellEnabled = true;
            ModSettings.LastSellStatus = "Idle";
            ModSettings.SavePreferences();
            try
            {
                if (unlocked)
                    Assert.True(RunFor(() => player.Storage.UserProp.Gold > gold, 300), ModSettings.LastSellStatus);
                else
                    // Below Blacksmith level 2 the sell phase refuses and nothing leaves the bag.
                    Assert.True(RunFor(() => ModSettings.LastSellStatus.Contains("Blacksmith level too low"), 300), ModSettings.LastSellStatus);
            }
            finally
            {
                ModSettings.AutoCombineEnabled = false;
                ModSettings.AutoSellEnabled = false;
                for (int r = 0; r < saved.Length; r++) Array.Copy(saved[r], ModSettings.GearSellFilter[r], saved[r].Length);
                ModSettings.SavePreferences();
            }
            RunFor(() => false, 30);
            var server = GameFixture.ServerState();
            Assert.Equal(unlocked, server.Gears.Count < gears);
            Assert.Equal(server.User.Gold, player.Storage.UserProp.Gold);
        }

        static long Units(ServerPlayerStateDto s) { long n = 0; foreach (var i in s.Items) n += i.Count; return n; }

        [Fact]
        public void MaterialCombineSellAndCraftKeepTheirGates()
        {
            Player player = GameFixture.Player;
            Menu();
            long units = Units(GameFixture.ServerState());
            int combined = ModSettings.TotalMaterialsCombined + ModSettings.TotalForgeFarmMatSynths;
            ModSettings.MaterialCombineEnabled = true;
            ModSettings.AutoCraftEnabled = true;
            ModSettings.LastMaterialCombineStatus = ModSettings.LastCraftStatus = "Idle";
            ModSettings.SavePreferences();
            try
            {
                // The chests' drops hold no gem, engraving, enchant or craft stack of 9 (the forge XP farm
                // combines the other kinds): the combine phase runs and leaves the stock alone.
                RunFor(() => false, 100);
                if (ModSettings.TotalMaterialsCombined + ModSettings.TotalForgeFarmMatSynths > combined)
                    Assert.True(RunFor(() => Units(GameFixture.ServerState()) < units, 50), ModSettings.LastMaterialCombineStatus);
                if (player.GetBlacksmithLevel() < 5)
                    Assert.True(RunFor(() => ModSettings.LastCraftStatus.Contains("Blacksmith level 5"), 100), ModSettings.LastCraftStatus);

                ModSettings.MaterialCombineEnabled = false;
                ModSettings.MaterialSellEnabled = true;
                ModSettings.LastMaterialSellStatus = "Idle";
                Assert.True(RunFor(() => ModSettings.LastMaterialSellStatus != "Idle", 300));
                if (!player.IsSellUnlocked())
                    Assert.Contains("Blacksmith level too low", ModSettings.LastMaterialSellStatus);
            }
            finally
            {
                ModSettings.MaterialCombineEnabled = false;
                ModSettings.MaterialSellEnabled = false;
                ModSettings.AutoCraftEnabled = false;
                ModSettings.SavePreferences();
            }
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
            Assert.True(player.Storage.UserProp.Gold < gold);
        }

        [Fact]
        public void OrbAutoBuyBuysAnOrbOnceTheServerConfirmsIt()
        {
            Player player = GameFixture.Player;
            Menu();
            int before = Sum(GameFixture.ServerState().RuneNodeLevels);
            int bought = ModSettings.TotalOrbsPurchased;
            ModSettings.AutoBuyOrbsEnabled = true;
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
                ModSettings.SavePreferences();
            }
            Assert.True(Sum(GameFixture.ServerState().RuneNodeLevels) > before);
        }

        [Fact]
        public void PrizeDrawAndLotteryEnterThroughTheServer()
        {
            Menu();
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
                ClearStage(Math.Min(GameFixture.ServerState().User.FrontierStage, 9), 1);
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
        public void CubeOpsForgeAndTowerFarmsRespectTheirLevelGates()
        {
            Menu();
            EnsureBagGears(1);
            long units = Units(GameFixture.ServerState());
            ModSettings.AutoEngraveEnabled = ModSettings.AutoEnchantEnabled = ModSettings.AutoGemEnabled = true;
            ModSettings.ForgeXpFarmEnabled = true;
            ModSettings.TowerXpFarmEnabled = true;
            ModSettings.LastCubeStatus = ModSettings.LastForgeFarmStatus = ModSettings.LastTowerFarmStatus = "Idle";
            ModSettings.SavePreferences();
            try
            {
                // The forge farm is stopped after its first step, leaving the other tests' stock.
                Assert.True(RunFor(() => ModSettings.LastForgeFarmStatus != "Idle", 300), ModSettings.LastForgeFarmStatus);
                ModSettings.ForgeXpFarmEnabled = false;
                if (ModSettings.LastForgeFarmStatus.StartsWith("Sent"))   // nine units went into one synthesis
                    Assert.True(RunFor(() => Units(GameFixture.ServerState()) == units - 8, 100), ModSettings.LastForgeFarmStatus);
                else
                    Assert.StartsWith("Nothing to combine", ModSettings.LastForgeFarmStatus);
                Assert.True(RunFor(() => ModSettings.LastCubeStatus != "Idle" && ModSettings.LastTowerFarmStatus != "Idle", 300),
                    ModSettings.LastCubeStatus + " / " + ModSettings.LastForgeFarmStatus + " / " + ModSettings.LastTowerFarmStatus);
                // Below Blacksmith level 3 the Mage Tower is shut.
                if (GameFixture.Player.GetBlacksmithLevel() < 3)
                    Assert.Contains("Mage Tower is locked", ModSettings.LastTowerFarmStatus);
                Assert.DoesNotContain("rror", ModSettings.LastCubeStatus + ModSettings.LastForgeFarmStatus + ModSettings.LastTowerFarmStatus);
            }
            finally
            {
                ModSettings.AutoEngraveEnabled = ModSettings.AutoEnchantEnabled = ModSettings.AutoGemEnabled = false;
                ModSettings.ForgeXpFarmEnabled = false;
                ModSettings.TowerXpFarmEnabled = false;
                ModSettings.SavePreferences();
            }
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
                RunFor(() =>
                {
                    if (ModSettings.LastEquipStatus != "" && !seen.Contains("equip")) seen.Add("equip");
                    if (ModSettings.LastSellStatus != "" && !seen.Contains("sell")) seen.Add("sell");
                    return seen.Count == 2;
                }, 300);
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
    
        /// <summary>A stage clear as Battle's state machine makes it (start, observation, clear).</summary>
        static void ClearStage(int stage, int difficulty)
        {
            Player p = GameFixture.Player;
            bool? ready = null;
            GameFixture.Await(p.PrepareLeagueBattle(stage, difficulty, ok => ready = ok));
            Assert.True(ready == true, "the server did not start stage " + stage);
            BattleStaticObservation observation = p.CaptureDesiredLeaguePower();
            Assert.True(p.ConfirmLeagueBattleObservation(observation));
            p.SubmitLeagueClear(stage, difficulty, 30, 45.0, 0, observation);
            Assert.True(GameFixture.Run(() => !p.LeagueClearInFlight && !p.LeagueAttemptInProgress, 3000), "the clear did not end");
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
                if (before.User.FrontierStage < 2) ClearStage(1, 1);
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
                ModSettings.SetFarmingMode(ModSettings.FarmingMode.GearTarget);
                Assert.True(RunFor(() => ModSettings.FarmingStatusText.StartsWith("Farming"), 100), ModSettings.FarmingStatusText);
                Assert.Contains("Target: <b>", ModSettings.FarmingProgressText);
            }
            finally
            {
                ModSettings.SetFarmingMode(ModSettings.FarmingMode.None);
                ModSettings.GearTargetId = 0;
                ModSettings.GearTargetCount = 1;
                UnityEngine.Object.Destroy(go);
                RunFor(() => false, 2);
            }
        }
    }
}
