/*
 * Drives the social screens (nickname popup, mail popup, title popup, ranking boards and profile
 * card) against the shared test player and checks both the client's copy and the server's state.
 * Popups are either loaded as a prefab or built by hand on an inactive GameObject, then activated
 * once their fields are set. Each test waits with GameFixture.Run or GameFixture.Await and tears
 * its objects down in a finally block. Several tests share the player and server of the "Game"
 * collection. For that reason, the profile card test puts back the ranking counters it overwrites.
 */
using System;
using System.Linq;
using System.Reflection;
using GameStruct;
using TMPro;
using TordeTec;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests
{
    // Jobs 36 to 40: rankings, titles, nickname, mail and the own profile card.
    [Collection("Game")]
    public class SocialTests
    {
        // Job 38: the nickname popup, as CharacterInfo opens it, saves a valid name and refuses bad ones.
        [Fact]
        public void NicknameIsSavedAndBadNamesAreRefused()
        {
            var prefab = SingletonObject<ResourceManager>.Instance.GetResource<GameObject>("ChangeUserName");
            Assert.NotNull(prefab);
            // The instance is destroyed in the finally block, so a failed assert leaves no popup
            // behind.
            var popup = UnityEngine.Object.Instantiate(prefab).GetComponent<ChangeUserName>();
            try
            {
                // The name before the bad tries is kept so each refusal can be shown to change
                // nothing, on the client or on the server.
                string before = GameFixture.Player.UserName;
                // Each pair is an input and the key of the status message it must raise: the empty
                // name, and a word to be refused as profane.
                foreach (var bad in new[] { ("", "TEXT_CHANGE_NICKNAME_CAUTION"), ("insultword", "TEXT_PROFANITY_CANNOT_BE_USED") })
                {
                    popup.gameObject.SetActive(true);
                    popup.inputField.text = bad.Item1;
                    popup.confirmBtn.onClick.Invoke();
                    // The condition never holds, so the run takes all 30 steps and gives the
                    // popup's work time to finish before the checks.
                    GameFixture.Run(() => false, 30);
                    Assert.Equal(GameLogUI.L(bad.Item2), popup.statusText.text);
                    Assert.Equal(before, GameFixture.Player.UserName);
                    Assert.Equal(before, GameFixture.ServerState().User.UserName);
                }

                // A name longer than the field's limit (10) is cut to it.
                string name = "N" + DateTime.UtcNow.Ticks.ToString().Substring(6);
                // The tick count has well over 16 digits, so dropping six still leaves more than
                // ten; with the leading N the name passes the limit, and the digits also make it
                // differ from the name of an earlier run.
                popup.inputField.text = name;
                popup.confirmBtn.onClick.Invoke();
                // The popup closing is the sign that the save went through; 600 bounds the wait.
                Assert.True(GameFixture.Run(() => !popup.gameObject.activeSelf, 600), "the popup did not close after the save");
                Assert.Equal(name.Substring(0, 10), GameFixture.Player.UserName);
                Assert.Equal(name.Substring(0, 10), GameFixture.ServerState().User.UserName);
            }
            finally
            {
                UnityEngine.Object.Destroy(popup.gameObject);
            }
        }

        // Job 39: the mail popup lists the claimable mail, claims one row and then all; the rewards land and
        // claim-all is off once nothing is left.
        [Fact]
        public void MailIsClaimedOneThenAll()
        {
            // Ordered by InstanceId because the test claims the popup's first row and then checks
            // that mails[0] left the server.
            var mails = GameFixture.Player.Storage.GetAllMail().Where(m => MailboxAvailability.IsClaimable(m, DateTime.UtcNow))
                .OrderBy(m => m.InstanceId).ToList();
            // Two are needed: one for the single claim and at least one for claim-all.
            Assert.True(mails.Count >= 2, "the new player has no two welcome mails");
            // The root stays inactive until every field is set, since Unity does not run Awake or
            // OnEnable on a component added to an inactive object.
            var root = new GameObject("MailPopup");
            root.SetActive(false);
            // Title and Desc are made as named children with no reference kept.
            Child<TextMeshProUGUI>(root, "Title");
            Child<TextMeshProUGUI>(root, "Desc");
            var popup = root.AddComponent<MailPopup>();
            popup.btnExit = Child<Button>(root, "Button_Exit");
            popup.btnGetAll = Child<Button>(root, "Button_GetAll");
            // An empty container; the checks count its children as the listed mail rows.
            popup.itemList = new GameObject("ItemList");
            popup.itemList.transform.SetParent(root.transform, false);
            try
            {
                // Balances are read before any claim, so the totals can be checked at the end.
                long diamond = GameFixture.ServerState().User.Diamond;
                double gold = GameFixture.ServerState().User.Gold;
                root.SetActive(true);
                Assert.True(GameFixture.Run(() => popup.itemList.transform.childCount == mails.Count && popup.btnGetAll.interactable));

                popup.itemList.transform.GetChild(0).Find("Button_Get").GetComponent<Button>().onClick.Invoke();
                // MailBusy false together with one row fewer shows that the request ended and the
                // list was rebuilt.
                Assert.True(GameFixture.Run(() => !ApiClient.Instance.MailBusy && popup.itemList.transform.childCount == mails.Count - 1));
                Assert.DoesNotContain(GameFixture.ServerState().Mails, m => m.InstanceId == mails[0].InstanceId);

                popup.btnGetAll.onClick.Invoke();
                Assert.True(GameFixture.Run(() => !ApiClient.Instance.MailBusy && popup.itemList.transform.childCount == 0));
                Assert.False(popup.btnGetAll.interactable);
                var server = GameFixture.ServerState();
                Assert.Empty(server.Mails);
                Assert.Empty(GameFixture.Player.Storage.GetAllMail());
                // Diamonds must rise by exactly the attached sum: 100 before, with mails of 50 and
                // 30 diamonds, must give 180.
                Assert.Equal(diamond + mails.Where(m => m.AttachItemType == ItemType.DIAMOND).Sum(m => m.Value), server.User.Diamond);
                // Gold is only checked as a lower bound, so other gold gained meanwhile does not
                // fail the test.
                Assert.True(server.User.Gold >= gold + mails.Where(m => m.AttachItemType == ItemType.GOLD).Sum(m => m.Value));
                // After the claims, the client's diamond count must match the server's.
                Assert.Equal(server.User.Diamond, GameFixture.Player.UserProperty.Diamond);
            }
            finally
            {
                UnityEngine.Object.Destroy(root);
            }
        }

        // Job 37: the title popup loads the titles, refuses a locked one and equips an earned one on the server.
        [Fact]
        public void EarnedTitleIsEquippedAndALockedOneIsNot()
        {
            ClearStagesUpTo(8);   // title 1 is earned by the first eight stage clears
            // Built inactive for the same reason as the mail popup: the fields must be set before
            // activation.
            var root = new GameObject("RankingTitlePopup");
            root.SetActive(false);
            var popup = root.AddComponent<RankingTitlePopup>();
            popup.titleText = Child<TextMeshProUGUI>(root, "Title");
            popup.statusText = Child<TextMeshProUGUI>(root, "Status");
            popup.closeButton = Child<Button>(root, "Button_Close");
            popup.equipButton = Child<Button>(root, "Button_Equip");
            Child<TextMeshProUGUI>(popup.equipButton.gameObject, "Text");
            // Fifteen rows; row i stands for title i + 1, so row 0 is title 1 and row 14 is title
            // 15.
            popup.rowButtons = new Button[15];
            popup.badgeImages = new Image[15];
            popup.nameTexts = new TextMeshProUGUI[15];
            popup.conditionTexts = new TextMeshProUGUI[15];
            popup.stateTexts = new TextMeshProUGUI[15];
            for (int i = 0; i < 15; i++)
            {
                popup.rowButtons[i] = Child<Button>(root, "Row" + i);
                GameObject row = popup.rowButtons[i].gameObject;
                popup.badgeImages[i] = Child<Image>(row, "Badge");
                popup.nameTexts[i] = Child<TextMeshProUGUI>(row, "Name");
                popup.conditionTexts[i] = Child<TextMeshProUGUI>(row, "Condition");
                popup.stateTexts[i] = Child<TextMeshProUGUI>(row, "State");
            }
            try
            {
                root.SetActive(true);
                // Row 0 turning interactable marks the titles as loaded.
                Assert.True(GameFixture.Run(() => popup.rowButtons[0].interactable, 600), "the titles did not load");
                int before = Titles().SelectedTitleId;

                // Selecting the locked title must leave Equip off, and the click below, forced
                // anyway, must not change the server.
                popup.rowButtons[14].onClick.Invoke();   // title 15 is far out of reach
                Assert.False(popup.equipButton.interactable);
                popup.equipButton.onClick.Invoke();
                GameFixture.Run(() => false, 30);
                Assert.Equal(before, Titles().SelectedTitleId);

                // Equip on title 1 toggles it: if title 1 is already on, the expected result is 0
                // (none); otherwise it is 1.
                int expected = before == 1 ? 0 : 1;
                popup.rowButtons[0].onClick.Invoke();
                popup.equipButton.onClick.Invoke();
                // Equip turning interactable again marks the end of the request.
                Assert.True(GameFixture.Run(() => popup.equipButton.interactable, 600), "the equip did not end");
                Assert.Equal(expected, Titles().SelectedTitleId);
                // Row 0 then shows the equipped text if title 1 is on, and "▶" if it is not.
                Assert.Equal(expected == 1 ? GameLogUI.L("TEXT_TITLE_EQUIPPED") : "▶", popup.stateTexts[0].text);
            }
            finally
            {
                UnityEngine.Object.Destroy(root);
            }
        }

        // Job 36: the stage board and the league tier board list the player, and a ranker's profile opens;
        // a rank the snapshot no longer holds is told apart so the popup can reload the board.
        [Fact]
        public void RankingBoardsListThePlayerAndOpenAProfile()
        {
            // Clears at least stage 1, so the player can appear on the stage board.
            ClearStagesUpTo(1);
            ApiClient api = ApiClient.Instance;
            // The session generation read here is passed to every call below.
            long session = api.SessionGeneration;
            ApiResult<StageRankingPageDto> stage = null;
            GameFixture.Await(api.GetStageRanking(r => stage = r, session));
            Assert.True(stage.Ok && stage.Data.IsValid(), "stage board: " + stage.ErrorCode);
            Assert.Equal(GameFixture.Player.UserName, stage.Data.Own.UserName);
            // HighlightedOwnRank is 1-based: a rank of 3 is read from Rows[2].
            Assert.Equal(stage.Data.Own.UserName, stage.Data.Rows[stage.Data.HighlightedOwnRank - 1].UserName);

            ApiResult<RankerProfileDto> profile = null;
            GameFixture.Await(api.GetRankerProfile("stage", stage.Data.Own.Rank, stage.Data.SnapshotUtc, r => profile = r, session));
            Assert.True(profile.Ok && profile.Data.IsValid(), "profile: " + profile.ErrorCode);
            Assert.Equal(GameFixture.Player.UserName, profile.Data.UserName);
            Assert.NotEmpty(profile.Data.Heroes);
            // TotalRanked + 1 is one past the last rank in the snapshot and must come back as
            // RANKING_SNAPSHOT_EXPIRED, not as a plain failure.
            GameFixture.Await(api.GetRankerProfile("stage", stage.Data.TotalRanked + 1, stage.Data.SnapshotUtc, r => profile = r, session));
            Assert.Equal("RANKING_SNAPSHOT_EXPIRED", profile.ErrorCode);

            // The popup's private static RatingTier is bound by reflection, so IsValid checks the
            // board with the popup's own rating-to-tier rule; if the method is not found, the bind
            // throws.
            var ratingTier = (Func<int, int>)Delegate.CreateDelegate(typeof(Func<int, int>),
                typeof(RankingPopup).GetMethod("RatingTier", BindingFlags.NonPublic | BindingFlags.Static));
            ApiResult<LeagueTierPageDto> tier = null;
            // Asked with null, the returned board must list the player.
            GameFixture.Await(api.GetLeagueTierRanking(null, r => tier = r, session));
            Assert.True(tier.Ok && tier.Data.IsValid(ratingTier), "tier board: " + tier.ErrorCode);
            Assert.Equal(GameFixture.Player.UserName, tier.Data.Rows[tier.Data.OwnListedRank - 1].UserName);
            // Moves to the next tier and wraps 8 to 1: tier 3 gives 4, tier 8 gives 1, so for
            // tiers 1..8 the result always differs.
            int other = tier.Data.Tier % 8 + 1;
            GameFixture.Await(api.GetLeagueTierRanking(other, r => tier = r, session));
            Assert.True(tier.Ok && tier.Data.IsValid(ratingTier) && tier.Data.Tier == other, "tier " + other + ": " + tier.ErrorCode);
            // On a board without the player, OwnListedRank is 0.
            Assert.Equal(0, tier.Data.OwnListedRank);
        }

        // Job 40: the profile card's hero stats come from the hero's state through the calculator, and the
        // duel record's rates and counts from the ranking record (no battles: a rate of 0.0%).
        [Fact]
        public void ProfileCardShowsHeroStatsAndTheDuelRecord()
        {
            // The first equipped hero found across the nested dictionaries; First throws if there
            // is none.
            HeroStatusProperty hero = GameFixture.Player.Storage.HeroStatusList.Values.SelectMany(d => d.Values).First(h => h.EquipState == 1);
            var root = new GameObject("ProfileCard");
            root.SetActive(false);
            var heroRows = new GameObject("HeroRows");
            heroRows.transform.SetParent(root.transform, false);
            // listObj gets a Name/Ability row under HeroRows, and the checks read the Ability text
            // of the first two children of HeroRows.
            var heroPanel = root.AddComponent<HeroBattleParameter>();
            heroPanel.listObj = Row(heroRows);
            var record = root.AddComponent<BattleRecord>();
            record.objList = Enumerable.Range(0, 12).Select(i => Row(root)).ToArray();
            RankingProperty rp = GameFixture.Player.Storage.RankingProp;
            // The six counters belong to the shared player and are written back in the finally
            // block.
            int[] kept = { rp.DailyWin, rp.DailyLose, rp.DailyMonsterWin, rp.DailyMonsterLose, rp.Win, rp.Lose };
            (rp.DailyWin, rp.DailyLose, rp.DailyMonsterWin, rp.DailyMonsterLose, rp.Win, rp.Lose) = (3, 1, 1, 1, 0, 0);
            try
            {
                root.SetActive(true);
                heroPanel.UpdateList(hero.DataId);
                var shown = heroRows.transform.GetChild(0).Find("Ability").GetComponent<TextMeshProUGUI>().text;
                // The expected stats come from the same calculator with the same hero and storage.
                var expected = new BattleParameterCalculator().Calculate(hero, GameFixture.Player.Storage, null, null);
                // Guards against both sides matching only because both are zero.
                Assert.True(expected.Damage > 0);
                Assert.Equal(expected.Damage.ToDamageString(), shown);
                Assert.Equal(expected.Hp.ToDamageString(), heroRows.transform.GetChild(1).Find("Ability").GetComponent<TextMeshProUGUI>().text);

                record.UpdateItemList();
                string[] values = record.objList.Select(o => o.transform.Find("Ability").GetComponent<TextMeshProUGUI>().text).ToArray();
                // 3 wins and 1 loss give 3/4 = 75.0%, and 1 monster win with 1 loss gives 50.0%;
                // the expected strings use the same N1 format and culture as the display.
                Assert.Equal(new[] { $"{75.0:N1}%", $"{50.0:N1}%", $"{100.0:N1}%", "3", "1", "2" }, values.Take(6));
                // With Win and Lose both 0, the rate must read 0.0%.
                Assert.Equal($"{0.0:N1}%", values[6]);
            }
            finally
            {
                (rp.DailyWin, rp.DailyLose, rp.DailyMonsterWin, rp.DailyMonsterLose, rp.Win, rp.Lose) = (kept[0], kept[1], kept[2], kept[3], kept[4], kept[5]);
                UnityEngine.Object.Destroy(root);
            }
        }

        /// <summary>
        /// Builds the row shape both panels are read through: a Row with Name and Ability text
        /// children.
        /// </summary>
        static GameObject Row(GameObject parent)
        {
            var row = new GameObject("Row");
            row.transform.SetParent(parent.transform, false);
            Child<TextMeshProUGUI>(row, "Name");
            Child<TextMeshProUGUI>(row, "Ability");
            return row;
        }

        /// <summary>
        /// Reads the title state from the server in the current session and fails the test if the
        /// reply is not valid.
        /// </summary>
        static PlayerTitleStateDto Titles()
        {
            ApiResult<PlayerTitleStateDto> res = null;
            GameFixture.Await(ApiClient.Instance.GetPlayerTitles(r => res = r, ApiClient.Instance.SessionGeneration));
            Assert.True(res.Ok && res.Data.IsValid());
            return res.Data;
        }

        /// <summary>Clears stages of the first difficulty through the battle's calls until stage `last` is cleared.</summary>
        static void ClearStagesUpTo(int last)
        {
            // Rereads User after each clear. From frontier 3 with last 8, it clears stages 3 to 8
            // and stops at frontier 9; it also stops once the difficulty moves past 1.
            for (var user = GameFixture.ServerState().User; user.MaxUnlockedDifficulty == 1 && user.FrontierStage <= last; user = GameFixture.ServerState().User)
                GameFixture.ClearStage(user.FrontierStage, 1);
        }

        /// <summary>
        /// Creates a child named name carrying a T, parented without keeping its world position,
        /// and returns that component.
        /// </summary>
        static T Child<T>(GameObject parent, string name) where T : Component
        {
            var go = new GameObject(name, typeof(T));
            go.transform.SetParent(parent.transform, false);
            return go.GetComponent<T>();
        }
    }
}
