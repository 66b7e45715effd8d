using System.Collections;
using System.Linq;
using TMPro;
using TordeTec;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests
{
    // Jobs 33-35: a league match, league admin, the kingdom lottery and the prize draw.
    [Collection("Game")]
    public class LeagueTests
    {
        static TextMeshProUGUI Text(Transform parent, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            return go.AddComponent<TextMeshProUGUI>();
        }

        static Button Button(Transform parent, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            Text(go.transform, "Label");
            return go.AddComponent<Button>();
        }

        /// <summary>The panel as ContentHubPopup holds it; OpenDraw activates it.</summary>
        static DrawContentPanel Panel(bool lottery)
        {
            var go = new GameObject(lottery ? "LotteryPanel" : "PrizePanel");
            go.SetActive(false);
            var p = go.AddComponent<DrawContentPanel>();
            var t = go.transform;
            p.lottery = lottery;
            p.summary = Text(t, "Summary"); p.quota = Text(t, "Quota"); p.countdown = Text(t, "Countdown");
            p.selection = Text(t, "Selection"); p.result = Text(t, "Result"); p.status = Text(t, "Status");
            p.prizeRanks = Enumerable.Range(0, 3).Select(i => Text(t, "Rank" + i)).ToArray();
            p.enter = Button(t, "Enter"); p.refresh = Button(t, "Refresh");
            p.tensButtons = Enumerable.Range(1, 9).Select(i => Button(t, "Tens" + i)).ToArray();
            p.onesButtons = Enumerable.Range(1, 9).Select(i => Button(t, "Ones" + i)).ToArray();
            go.SetActive(true);
            return p;
        }

        static T Get<T>(System.Func<System.Action<ApiResult<T>>, IEnumerator> read)
        {
            ApiResult<T> r = null;
            GameFixture.Await(read(x => r = x));
            Assert.True(r != null && r.Ok, "read failed: " + r?.ErrorCode);
            return r.Data;
        }

        [Fact]
        public void LotteryEntryAndPrizeDrawReachTheServerThroughTheDrawPanel()
        {
            var api = ApiClient.Instance;
            // Kingdom lottery: pick 4 and 7, enter, and the server holds 47; the panel then locks the entry.
            // One number a day: when another test (the mod's auto lottery) entered first, the held number shows locked.
            int? held = Get<LotteryStateDto>(cb => api.GetLotteryState(cb, api.SessionGeneration)).SelectedNumber;
            var lottery = Panel(true);
            if (!held.HasValue)
            {
                Assert.True(GameFixture.Run(() => lottery.enter.interactable, 600), "the lottery state was not read");
                lottery.tensButtons[3].onClick.Invoke();
                lottery.onesButtons[6].onClick.Invoke();
                lottery.enter.onClick.Invoke();
            }
            int expected = held ?? 47;
            Assert.True(GameFixture.Run(() => !api.LotteryBusy && lottery.selection.text == DataText.Instance.GetTextValue("TEXT_DRAW_SELECTED", expected) && !lottery.enter.interactable, 600),
                "sel=" + lottery.selection.text + " st=" + lottery.status.text);
            Assert.Equal(expected, Get<LotteryStateDto>(cb => api.GetLotteryState(cb, api.SessionGeneration)).SelectedNumber);
            Assert.False(lottery.tensButtons[0].interactable);
            Object.Destroy(lottery.gameObject);

            // Prize draw: one draw costs the coin and pays any win; the client's wallet follows the server's.
            // The panel refuses a draw on a full bag (the starter kit may fill it): room is made through the warehouse first.
            var p = GameFixture.Player;
            while (p.IsInventoryFull())
                Assert.True(p.DepositToWarehouse(p.Storage.GetInventoryLayout().Last(e => e.Container == (int)GameStruct.InventoryContainer.Bag).Slot));
            var prize = Panel(false);
            Assert.True(GameFixture.Run(() => prize.enter.interactable, 600), "the prize state was not read");
            var before = Get<PrizeStateDto>(cb => api.GetPrizeState(cb, api.SessionGeneration));
            double gold = GameFixture.ServerState().User.Gold;
            prize.enter.onClick.Invoke();
            Assert.True(GameFixture.Run(() => !api.PrizeBusy && prize.result.text.Length > 0, 600), "no draw result: " + prize.status.text);
            var after = Get<PrizeStateDto>(cb => api.GetPrizeState(cb, api.SessionGeneration));
            Assert.Equal(before.Remaining - 1, after.Remaining);
            double serverGold = GameFixture.ServerState().User.Gold;
            Assert.Contains(serverGold - gold + before.CoinCost, new double[] { 0, 500, 1000, 10000 });
            Assert.Equal(serverGold, GameFixture.Player.Storage.UserProp.Gold);
            Object.Destroy(prize.gameObject);
        }

        /// <summary>League entry and defense need five heroes: the class runes 4-7 unlock the other four classes.</summary>
        static void FiveHeroParty()
        {
            var p = GameFixture.Player;
            foreach (var (rune, type) in new[] { (4, GameStruct.CreatureType.Priest), (5, GameStruct.CreatureType.Mage),
                (6, GameStruct.CreatureType.Alchemist), (7, GameStruct.CreatureType.BeastMaster) })
                if (!p.IsClassUnlocked(type))
                    Assert.True(GameFixture.Action("BuyOrb", () => p.BuyRune(rune)), "rune " + rune);
            Assert.Equal(5, p.CaptureDesiredLeaguePower().PartySize);
        }

        [Fact]
        public void DefenseSaveRewardPreviewAndHistoryFollowTheHubsHandlers()
        {
            var api = ApiClient.Instance;
            // Save defense (ContentHubPopup.SaveDefense): a five-hero party is saved, then the cooldown refuses a second save.
            FiveHeroParty();
            long version = GameFixture.ServerState().DataVersion;
            bool? saved = null; string message = null;
            Assert.True(api.SaveLeagueDefense((ok, m) => { saved = ok; message = m; }));
            Assert.True(GameFixture.Run(() => saved.HasValue, 600), "the defense save did not end");
            Assert.True(saved.Value, message);
            Assert.Equal("TEXT_LEAGUE_DEFENSE_SAVED", message);
            Assert.True(GameFixture.ServerState().DataVersion > version);
            Assert.Equal(GameFixture.ServerState().DataVersion, GameFixture.Player.ServerStateVersion);
            Assert.InRange(api.LeagueDefenseSaveRemaining, 1, 300);
            Assert.False(api.SaveLeagueDefense((ok, m) => saved = null));

            // Reward preview (ContentHubPopup.RefreshRewards) on its 60 s read schedule.
            var reads = new LeagueReadSchedule(60);
            var read = reads.TryBegin(Time.realtimeSinceStartup);
            var preview = Get<LeagueRewardPreviewDto>(cb => api.GetLeagueRewards(cb, api.SessionGeneration));
            Assert.True(preview.IsValid());
            Assert.True(reads.Complete(read, Time.realtimeSinceStartup, true, false));
            Assert.Null(reads.TryBegin(Time.realtimeSinceStartup));

            // History (historyDetails -> LeagueHistoryPopup.Show): today's record as the server counts it.
            var go = new GameObject("LeagueHistoryPopup");
            go.SetActive(false);
            var history = go.AddComponent<LeagueHistoryPopup>();
            history.close = Button(go.transform, "Close");
            history.title = Text(go.transform, "Title"); history.description = Text(go.transform, "Description");
            history.status = Text(go.transform, "Status");
            history.opponentHeader = Text(go.transform, "Opponent"); history.resultHeader = Text(go.transform, "Result");
            var scroll = new GameObject("Scroll");
            scroll.transform.SetParent(go.transform, false);
            history.scroll = scroll.AddComponent<ScrollRect>();
            history.scroll.content = new GameObject("Content").AddComponent<RectTransform>();
            history.scroll.content.SetParent(scroll.transform, false);
            history.rowTemplate = new GameObject("Row").AddComponent<RectTransform>();
            history.rowTemplate.SetParent(go.transform, false);
            foreach (string n in new[] { "Name", "League", "Time", "Rating" }) Text(history.rowTemplate, n);
            new GameObject("Icon").AddComponent<Image>().transform.SetParent(history.rowTemplate, false);
            history.Show();
            var state = Get<LeagueStateDto>(cb => api.GetLeagueState(cb, api.SessionGeneration));
            long played = state.DailyRecord.Wins + state.DailyRecord.Losses + state.DailyRecord.Draws;
            Assert.True(GameFixture.Run(() => history.status.text != GameLogUI.L("TEXT_LEAGUE_CONNECTING"), 600));
            Assert.NotEqual(GameLogUI.L("TEXT_RETRY"), history.status.text);
            Assert.Equal(played, history.scroll.content.GetComponentsInChildren<RectTransform>().Count(r => r.name.StartsWith("Row")));
            Object.Destroy(go);
        }

        /// <summary>
        /// The admission LeagueBattleRunner's Start step sends (ApiClient.StartLeagueMatch with a LeagueStartCommand).
        /// The Start step itself needs the live campaign battle of the Main scene, which is not written.
        /// </summary>
        static ApiResult<LeagueActionResponseDto> Admit()
        {
            var p = GameFixture.Player;
            var api = ApiClient.Instance;
            bool refreshed = false;
            GameFixture.Await(p.ApplyServerActionSnapshot(null, ok => refreshed = ok, api.SessionGeneration));
            Assert.True(refreshed);
            var command = new LeagueStartCommand(ApiClient.NewRequestId(), p.ServerStateVersion, ApiConfig.LocalDataFingerprint, p.CaptureDesiredLeaguePower());
            ApiResult<LeagueActionResponseDto> r = null;
            System.Action<ApiResult<LeagueActionResponseDto>> done = x => r = x;
            var start = typeof(ApiClient).GetMethod("StartLeagueMatch", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            GameFixture.Await((IEnumerator)start.Invoke(api, new object[] { command, done, api.SessionGeneration }));
            return r;
        }

        [Fact]
        public void LeagueMatchIsAdmittedResumedByTheRunnerAndSettledByItsForfeit()
        {
            var api = ApiClient.Instance;
            var runner = api.LeagueRunner;
            FiveHeroParty();
            var before = Get<LeagueStateDto>(cb => api.GetLeagueState(cb, api.SessionGeneration));
            Assert.Null(before.ActiveMatch);
            var admitted = Admit();
            Assert.True(admitted.Ok, admitted.ErrorCode);
            var admission = admitted.Data.Admission;
            Assert.Equal(admission.MatchId, admitted.Data.League.ActiveMatch.MatchId);
            // The playback's units as EnterLeaguePlayback freezes them, five against five; each own hero's
            // playback storage (LeaguePlaybackStorage, built by Character.Init) holds that hero equipped.
            var own = admission.Own.FreezeUnits();
            Assert.Equal(5, own.Length);
            Assert.Equal(5, admission.Opponent.FreezeUnits().Length);
            var create = typeof(ApiClient).Assembly.GetType("TordeTec.LeaguePlaybackStorage").GetMethod("Create", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
            foreach (var unit in own)
            {
                var storage = (GameStruct.PropertyStorage)create.Invoke(null, new object[] { unit });
                Assert.Equal(1, storage.HeroStatusList[unit.Type][unit.CreatureId].EquipState);
            }
            Assert.Equal(api.UserNo, admission.Own.UserNo);
            // A second entry while one match is open is refused.
            Assert.Equal("LEAGUE_MATCH_ACTIVE", Admit().ErrorCode);

            // Battle.Start's Boot: the runner finds the open match on /league/state and takes the battle;
            // the exit button (Stop) forfeits it and the runner settles it and hands the battle back.
            var go = new GameObject("Battle");
            go.SetActive(false);
            var battle = go.AddComponent<Battle>();
            try
            {
                runner.Boot(battle, true);
                Assert.True(GameFixture.Run(() => runner.OwnsBattle && runner.StopLabelAlias == "TEXT_LEAGUE_FORFEIT" && runner.CanStop, 600), "the open match was not resumed");
                Assert.True(runner.Stop());
                // Settled, the result shows for LeagueBattleRunner.ResultPresentationSeconds before the hand-back.
                Assert.True(GameFixture.Run(() => runner.StopLabelAlias == "TEXT_LEAGUE_EXIT", 1200), "the forfeit was not settled");
                EngineHost.AdvanceTime(2f);
                Assert.True(GameFixture.Run(() => !runner.OwnsBattle, 1200), "the runner did not hand the battle back: " + runner.StatusText + " / " + runner.StopLabelAlias + " " + runner.CanStop);
            }
            finally
            {
                // Never leave the shared player in an open match.
                if (runner.OwnsBattle && runner.Stop())
                {
                    EngineHost.AdvanceTime(2f);
                    GameFixture.Run(() => !runner.OwnsBattle, 1200);
                }
                Object.Destroy(go);
            }

            ApiResult<LeagueReceiptDto> receipt = null;
            GameFixture.Await(api.GetLeagueReceipt(admission.MatchId, r => receipt = r));
            Assert.True(receipt.Ok && receipt.Data.Settlement != null, "no receipt");
            var settlement = receipt.Data.Settlement;
            Assert.Equal(GameStruct.LeagueMatchOutcome.Defeat, settlement.Outcome);
            var after = Get<LeagueStateDto>(cb => api.GetLeagueState(cb, api.SessionGeneration));
            Assert.Null(after.ActiveMatch);
            Assert.Equal(settlement.RatingAfter, after.Rating);
            Assert.Equal(before.DailyRecord.Losses + 1, after.DailyRecord.Losses);
            Assert.Equal(before.Used + 1, after.Used);
            Assert.Equal(GameFixture.ServerState().User.Gold, GameFixture.Player.Storage.UserProp.Gold);
        }

        static long Grocery(ServerPlayerStateDto s, System.Func<int, bool> id) =>
            s.Items.Where(i => i.ItemType == GameStruct.ItemType.GROCERY && id(i.ItemId)).Sum(i => i.Count);

        /// <summary>ContentHubPopup.ClaimRewards' flow (ClaimFlow) on a popup held off screen, for the cycle it would send.</summary>
        static void Claim(string cycle)
        {
            var go = new GameObject("ContentHubPopup");
            go.SetActive(false);
            var hub = go.AddComponent<ContentHubPopup>();
            var flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
            var slot = (SessionOperationSlot)typeof(ContentHubPopup).GetField("rewardClaims", flags).GetValue(hub);
            var api = ApiClient.Instance;
            GameFixture.Await((IEnumerator)typeof(ContentHubPopup).GetMethod("ClaimFlow", flags).Invoke(hub, new object[] { api, cycle, slot.TryBegin(api.SessionGeneration) }));
            Object.Destroy(go);
        }

        [Fact]
        public void CompletedVictoryIsSettledAndTheDaysRewardIsClaimedOnce()
        {
            // Job 33's finish: LeagueBattleRunner.Report sends a LeagueFinishCommand built on the live battle's observation, which
            // needs the Main scene's spawned heroes; the same command goes out here with the state's observation.
            var api = ApiClient.Instance;
            var p = GameFixture.Player;
            FiveHeroParty();
            var admitted = Admit();
            Assert.True(admitted.Ok, admitted.ErrorCode);
            var finish = new LeagueFinishCommand(admitted.Data.Admission.MatchId, GameStruct.LeagueMatchOutcome.Victory, p.CaptureDesiredLeaguePower());
            ApiResult<LeagueActionResponseDto> done = null;
            var complete = typeof(ApiClient).GetMethod("CompleteLeagueMatch", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            GameFixture.Await((IEnumerator)complete.Invoke(api, new object[] { finish, (System.Action<ApiResult<LeagueActionResponseDto>>)(r => done = r), api.SessionGeneration }));
            Assert.True(done.Ok, done.ErrorCode);
            Assert.Equal(GameStruct.LeagueMatchOutcome.Victory, done.Data.Settlement.Outcome);
            Assert.Equal("COMPLETED", done.Data.Settlement.TerminalKind);   // the kind after which LeagueBattleRunner offers a rematch
            Assert.Equal(admitted.Data.Admission.RatingBefore + done.Data.Settlement.RatingDelta, done.Data.League.Rating);
            Assert.True(done.Data.Settlement.RatingDelta > 0);
            Assert.Null(done.Data.League.ActiveMatch);

            // Job 34: with a match settled today the preview holds the day's standing, and the hub's claim flow takes it once.
            var preview = Get<LeagueRewardPreviewDto>(cb => api.GetLeagueRewards(cb, api.SessionGeneration));
            var latest = preview.Latest;
            Assert.True(preview.IsValid() && latest != null && latest.Eligible && latest.CanClaim && latest.Rank >= 1, "no claimable standing");
            var before = GameFixture.ServerState();
            string cycle = latest.DayUtc.ToString("yyyy-MM-dd");
            Claim(cycle);
            var after = GameFixture.ServerState();
            Assert.Equal(Grocery(before, id => id == 3) + latest.Tickets, Grocery(after, id => id == 3));
            Assert.Equal(Grocery(before, id => id >= 100) + latest.MaterialBoxes.Sum(b => b.Count), Grocery(after, id => id >= 100));
            foreach (var item in after.Items.Where(i => i.ItemType == GameStruct.ItemType.GROCERY))
                Assert.Equal(item.Count, p.Storage.GetItem(item.ItemType, item.ItemId)?.Count ?? 0);

            // Claimed: the standing says so and a second claim grants nothing.
            var claimed = Get<LeagueRewardPreviewDto>(cb => api.GetLeagueRewards(cb, api.SessionGeneration));
            Assert.True(claimed.IsValid());
            Assert.True(claimed.Latest.ClaimedUtc.HasValue && !claimed.Latest.CanClaim);
            Claim(cycle);
            Assert.Equal(Grocery(after, id => true), Grocery(GameFixture.ServerState(), id => true));
        }
    }
}
