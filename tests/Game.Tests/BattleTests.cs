using System.Collections.Generic;
using System.Linq;
using GameStruct;
using TordeTec;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests
{
    // Jobs 10, 13–17 and 11: the campaign battle's server path and what hangs on it. The Main scene is
    // not written, so the Battle singleton's scene-wired fields do not exist: the jobs run through the
    // calls the battle makes (Player.PrepareLeagueBattle, SubmitLeagueClear, AbandonLeagueBattleObservation).
    [Collection("Game")]
    public class BattleTests
    {
        static Player P => GameFixture.Player;

        /// <summary>Heroes' exp as one growing number (level first, then exp inside the level).</summary>
        static long ExpOf(IEnumerable<HeroStatusProperty> heroes) =>
            heroes.Where(h => h != null).Sum(h => h.Level * 1000000000L + h.Exp);

        static long ClientExp() => ExpOf(P.Storage.HeroStatusList.Values.SelectMany(d => d.Values));

        /// <summary>The canvas the Main scene would hold; the code-built HUDs go under it.</summary>
        static GameObject MainCanvas()
        {
            GameObject canvas = GameObject.Find("Canvas Main");
            return canvas != null ? canvas : new GameObject("Canvas Main", typeof(RectTransform), typeof(Canvas));
        }

        [Fact]
        public void StageClearPaysGoldAndExpAndOpensTheNextStage()
        {
            var before = GameFixture.ServerState();
            int stage = before.User.FrontierStage, difficulty = before.User.MaxUnlockedDifficulty;
            long clientExp = ClientExp();

            // The start's party observation comes from the shipped hero data (BattleParameterCalculator).
            BattleStaticObservation party = P.CaptureDesiredLeaguePower();
            Assert.True(party.PartySize > 0 && party.PartyPower > 0 && party.ParamDigest.Length == 64);
            GameFixture.ClearStage(stage, difficulty);

            var after = GameFixture.ServerState();
            Assert.Equal(stage + 1, after.User.FrontierStage);
            Assert.True(after.User.Gold > before.User.Gold);
            Assert.True(ExpOf(after.Heroes) > ExpOf(before.Heroes));
            Assert.Equal(after.User.Gold, P.Storage.UserProp.Gold);
            Assert.Equal(after.User.FrontierStage, DataGame.Instance.clientStoredData.ReservedIntValues[5]);
            Assert.True(ClientExp() > clientExp);

            // A defeat abandons the attempt: a clear sent after it pays nothing.
            bool? ready = null;
            GameFixture.Await(P.PrepareLeagueBattle(stage, difficulty, ok => ready = ok));
            Assert.True(ready == true && P.LeagueAttemptInProgress);
            P.AbandonLeagueBattleObservation();
            Assert.False(P.LeagueAttemptInProgress);
            P.SubmitLeagueClear(stage, difficulty, 30, 45.0, 0, party);
            Assert.True(GameFixture.Run(() => !P.LeagueClearInFlight, 600));
            Assert.Equal(after.User.Gold, GameFixture.ServerState().User.Gold);

            // A stage past the frontier is refused by the server and the battle stops retrying.
            ready = null;
            GameFixture.Await(P.PrepareLeagueBattle(after.User.FrontierStage + 3, difficulty, ok => ready = ok));
            Assert.True(ready == false && P.LeagueStartBlocked && !P.LeagueAttemptInProgress);
        }

        static int Boxes(ServerPlayerStateDto state) => state.RandomBoxStash.Counts.Sum();

        [Fact]
        public void LootBoxHudOpensOneThenAllAndBurstsTheLoot()
        {
            // Stage-boss boxes from this test's own clears of stage 1 (the normal boxes are left to other tests).
            const int kind = (int)RandomBoxKind.StageBoss;
            string columnPath = "BattleRandomBoxHud/Box_" + RandomBoxKind.StageBoss;
            for (int i = 0; i < 5; i++)
                GameFixture.ClearStage(1, 1);
            int have = P.Storage.GetRandomBoxCount(kind);
            Assert.True(have >= 5);
            GameObject canvas = MainCanvas();
            BattleRandomBoxHud.Ensure();
            GameFixture.Run(() => false, 2);   // the rebuilt columns replace the first ones at the frame's end
            int total = Boxes(GameFixture.ServerState());

            // Auto-open is locked for this player (no unlock rune, no automation DLC): time passing opens nothing.
            EngineHost.AdvanceTime(40f);
            GameFixture.Run(() => false, 5);
            Assert.False(P.IsBoxOpenRunning);
            Assert.Equal(total, Boxes(GameFixture.ServerState()));

            // With the automation DLC's benefit the timer opens one box once its interval has passed.
            Player.ApplyDlcOwnershipHints("owned", null, null);
            try
            {
                EngineHost.AdvanceTime(40f);
                Assert.True(GameFixture.Run(() => P.IsBoxOpenRunning, 5));
            }
            finally
            {
                Player.ApplyDlcOwnershipHints("notOwned", null, null);
            }
            Assert.True(GameFixture.Run(() => !P.IsBoxOpenRunning, 3000));
            Assert.Equal(total - 1, Boxes(GameFixture.ServerState()));

            // A full bag refuses the click: cells withdrawn from the warehouse fill it, and go back after
            // (each into a free bag cell of its own, so that no item stack merges into a partial one).
            GameFixture.Run(() => false, 2);
            have = P.Storage.GetRandomBoxCount(kind);
            Button open = canvas.transform.Find(columnPath + "/OpenHitTarget").GetComponent<Button>();
            var bagSlots = P.Storage.GetInventoryLayout().Where(e => e.Container == (int)InventoryContainer.Bag).Select(e => e.Slot).ToList();
            foreach (InventorySlotProperty cell in P.Storage.GetInventoryLayout().Where(e => e.Container != (int)InventoryContainer.Bag)
                .OrderBy(e => e.Kind).ToList())
            {
                if (P.IsInventoryFull())
                    break;
                Assert.True(P.MoveInventoryEntryToSlot(cell.Container, cell.Slot, (int)InventoryContainer.Bag, P.FindFreeContainerSlot((int)InventoryContainer.Bag)));
            }
            Assert.True(P.IsInventoryFull());
            open.onClick.Invoke();
            Assert.False(P.IsBoxOpenRunning);
            Assert.Equal(have, GameFixture.ServerState().RandomBoxStash.Counts[kind]);
            foreach (InventorySlotProperty cell in P.Storage.GetInventoryLayout().Where(e => e.Container == (int)InventoryContainer.Bag
                && !bagSlots.Contains(e.Slot)).ToList())
                Assert.True(P.DepositToWarehouse(cell.Slot));

            // Left click opens one box; a second click while it runs opens no other.
            GameFixture.Run(() => false, 2);
            open.onClick.Invoke();
            Assert.True(P.IsBoxOpenRunning);
            open.onClick.Invoke();
            Assert.True(GameFixture.Run(() => !P.IsBoxOpenRunning, 3000));
            Assert.Equal(have - 1, GameFixture.ServerState().RandomBoxStash.Counts[kind]);
            Assert.Equal(have - 1, P.Storage.GetRandomBoxCount(kind));

            // Right click opens the whole stack; its loot bursts out of the HUD.
            GameFixture.Run(() => false, 2);
            var right = new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Right };
            canvas.transform.Find(columnPath + "/OpenHitTarget").GetComponent<PointerClickRelay>().OnPointerClick(right);
            Assert.True(GameFixture.Run(() => !P.IsBoxOpenRunning, 3000));
            var server = GameFixture.ServerState();
            Assert.Equal(0, server.RandomBoxStash.Counts[kind]);
            Assert.Equal(0, P.Storage.GetRandomBoxCount(kind));
            Assert.Equal(server.User.Gold, P.Storage.UserProp.Gold);
            Assert.NotNull(canvas.transform.Find("BattleLootBurst"));
            GameFixture.Run(() => false, 2);
            Assert.Null(canvas.transform.Find(columnPath));
        }

        static long Tickets(ServerPlayerStateDto state) => GameFixture.ServerItem(state, ItemType.GROCERY, 21);

        [Fact]
        public void ActBossSweepSpendsATicketAndPaysTheClearReward()
        {
            // Act 1's boss (stage 10) cleared on difficulty 1; the first clear of stage 9 gives its ticket.
            for (int stage = GameFixture.ServerState().User.FrontierStage; stage <= 10; stage++)
                GameFixture.ClearStage(stage, 1);
            var before = GameFixture.ServerState();
            Assert.True(Tickets(before) >= 1);
            Assert.Equal(Tickets(before), P.GetActBossEntryItemOwned(1));   // the popup's count, from the bag's cells

            // The popup's confirm: sweep act 1 once.
            ApiClient.Instance.SweepActBoss(10, 1, 1);
            Assert.True(GameFixture.Run(() => !ApiClient.Instance.ActBossSweepBusy, 3000));
            var after = GameFixture.ServerState();
            Assert.Equal(Tickets(before) - 1, Tickets(after));
            Assert.Equal(before.RandomBoxStash.Counts[2] + 1, after.RandomBoxStash.Counts[2]);
            Assert.True(after.User.Gold > before.User.Gold);
            Assert.Equal(after.User.Gold, P.Storage.UserProp.Gold);
            Assert.Equal(after.RandomBoxStash.Counts[2], P.Storage.GetRandomBoxCount(2));
            Assert.Equal(Tickets(after), P.GetActBossEntryItemOwned(1));

            // More sweeps than tickets: refused, nothing paid or spent.
            ApiClient.Instance.SweepActBoss(10, 1, (int)Tickets(after) + 1);
            Assert.True(GameFixture.Run(() => !ApiClient.Instance.ActBossSweepBusy, 3000));
            var refused = GameFixture.ServerState();
            Assert.Equal(after.User.Gold, refused.User.Gold);
            Assert.Equal(Tickets(after), Tickets(refused));
        }

        [Fact]
        public void StageAdviceFromTheServerIsShownInThePopup()
        {
            // The popup with the fields its prefab wires; Show is what the world map's advice button calls.
            var go = new GameObject("StageAdvicePopup", typeof(RectTransform));
            go.SetActive(false);
            go.transform.SetParent(MainCanvas().transform, false);
            var popup = go.AddComponent<StageAdvicePopup>();
            popup.title = new GameObject("Title").AddComponent<TMPro.TextMeshProUGUI>();
            popup.body = new GameObject("Body").AddComponent<TMPro.TextMeshProUGUI>();
            popup.closeButton = new GameObject("Close").AddComponent<Button>();
            popup.scroll = new GameObject("Scroll").AddComponent<ScrollRect>();
            try
            {
                popup.Show();
                string clearable = DataText.Instance.GetText("TEXT_AI_ADVICE_CLEARABLE");
                Assert.True(GameFixture.Run(() => popup.body.text == clearable, 3000), "shown: " + popup.body.text);
                var user = GameFixture.ServerState().User;
                Assert.Contains(LeagueStage.GetDisplay(user.SelectedStage), popup.title.text);
            }
            finally
            {
                Object.Destroy(go);
            }
        }

        [Fact]
        public void AutoBossChallengeChoiceIsSavedAndReadBack()
        {
            // What UIWorld.setAutoChallenge stores once the battle holds the choice; the battle reads
            // it back (loadAutoChallengePreference) from the reloaded client data.
            DataGame data = DataGame.Instance;
            bool was = data.clientStoredData.IsAutoChallengeEnabled();
            foreach (bool on in new[] { !was, was })
            {
                data.clientStoredData.SetAutoChallengeEnabled(on);
                data.SaveClientStoredData();
                data.LoadClientStoredData();
                Assert.Equal(on, data.clientStoredData.IsAutoChallengeEnabled());
            }
        }

        static bool BarShows(string message) =>
            GameObject.Find("Canvas Main").GetComponentsInChildren<BattleLogBar>(true)[0]
                .GetComponentsInChildren<TMPro.TextMeshProUGUI>(true).Any(t => t.text != null && t.text.Contains(message));

        [Fact]
        public void StageClearIsLoggedInTheBarUntilItsCategoryIsSwitchedOff()
        {
            MainCanvas();
            if (GameObject.Find("Canvas Popup") == null)
                new GameObject("Canvas Popup", typeof(RectTransform), typeof(Canvas));
            BattleLogBar.Ensure();
            var user = GameFixture.ServerState().User;
            GameFixture.ClearStage(user.FrontierStage, user.MaxUnlockedDifficulty);
            GameLogEntry entry = GameLog.Entries.Last(e => e.Category == GameLogCategory.StageClear);
            Assert.Contains(LeagueStage.GetDisplay(user.FrontierStage), entry.Message);
            Assert.True(BarShows(entry.Message));

            // The log settings popup: its first row switches the stage-clear category off, and the bar drops the line.
            LogPopup.Open();
            Button stageClearRow = GameObject.Find("Canvas Popup").transform
                .Find("LogPopup/Frame/Panel_Settings/Scroll/Viewport/Content/Row").GetComponent<Button>();
            stageClearRow.onClick.Invoke();
            try
            {
                Assert.False(DataGame.Instance.clientStoredData.IsLogCategoryEnabled((int)GameLogCategory.StageClear));
                GameFixture.Run(() => false, 2);
                Assert.False(BarShows(entry.Message));
            }
            finally
            {
                stageClearRow.onClick.Invoke();
                LogPopup.Close();
            }
            Assert.True(DataGame.Instance.clientStoredData.IsLogCategoryEnabled((int)GameLogCategory.StageClear));
        }

        [Fact]
        public void DpsHudShowsTheBattlesDamageByClassAndItsResetClearsIt()
        {
            Transform hud = MainCanvas().transform;
            BattleDpsHud.Ensure();
            hud = hud.Find("BattleDpsHud");
            BattleDamageMeter.Reset();
            // The hits the battle's skills report (Skill calls the meter on every hit); a non-hero's hit is not counted.
            BattleDamageMeter.AddDamage(CreatureType.Player_1, 0, 1200);
            BattleDamageMeter.AddDamage(CreatureType.Player_1, 3, 800);
            BattleDamageMeter.AddDamage(CreatureType.NONE, 0, 5000);
            hud.Find("DpsIcon").GetComponent<Button>().onClick.Invoke();
            var text = hud.Find("DpsPanel/Text").GetComponent<TMPro.TextMeshProUGUI>();
            string warrior = DataGame.Instance.GetHeroClassText(CreatureType.Player_1);
            Assert.True(GameFixture.Run(() => text.text.StartsWith(warrior + "  " + 2000.0.ToDamageString()), 60), "shown: " + text.text);
            Assert.Single(text.text.Trim().Split('\n'));

            // RESET empties the meter and the panel.
            hud.Find("DpsPanel/Button_Reset").GetComponent<Button>().onClick.Invoke();
            Assert.Empty(BattleDamageMeter.Damage);
            EngineHost.AdvanceTime(1f);
            Assert.True(GameFixture.Run(() => text.text == "", 60), "shown: " + text.text);
            hud.Find("DpsIcon").GetComponent<Button>().onClick.Invoke();
        }
    }
}
