using GameStruct;
using TordeTec;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    // The shipped tables as DataGame loads them, and the lookups the battle and the economy rest on.
    [Collection("Game")]
    public class DataTests
    {
        [Fact]
        public void EveryTableParsesAndTheBattleAndEconomyLookupsAnswer()
        {
            DataGame game = SingletonObject<DataGame>.Instance;
            game.LoadCommonData(CommonDataType.NULL, false);
            CommonData data = game.CommonData;

            Assert.True(data.GetRuleServer("MAX_OFFLINE_REWARD_TIME") > 0);
            Assert.Equal(0, data.GetRuleServer("NO_SUCH_RULE"));
            for (int id = 1; id <= 401; id += 100)
                Assert.NotNull(data.GetCreature(id));   // the five default heroes
            BattleContentsData stage = data.GetBattleContentsData(LeagueStage.GetBattleContentsId(7, 1));
            Assert.True(stage.Gold > 0 && stage.Exp > 0);
            Assert.NotNull(data.GetMonsterParty(LeagueStage.GetMonsterPartyId(7)));
            Assert.NotNull(data.GetLeague(0));

            // The text tables answer in the stored language and fall back to English.
            DataText text = SingletonObject<DataText>.Instance;
            Language language = game.clientStoredData.Language;
            try
            {
                game.clientStoredData.Language = Language.Korean;
                Assert.Equal("인벤토리가 가득 찼습니다.", text.GetText("TEXT_INVENTORY_FULL"));
                game.clientStoredData.Language = Language.Thai;
                Assert.Equal("Inventory full", text.GetText("TEXT_INVENTORY_FULL"));
                Assert.Equal("Class 2", game.GetHeroClassText(CreatureType.Mage));   // keyed by the name the class's ToString gives
            }
            finally
            {
                game.clientStoredData.Language = language;
            }
        }
    }

    // Job 3's dialogs and every OK/Cancel question use the CommonPopup view.
    [Collection("Game")]
    public class PopupTests
    {
        [Fact]
        public void OkCancelDialogRunsItsCallbackAndCloses()
        {
            bool ok = false;
            GameObject dialog = Popup.ShowOKCancel(Popup.DefaultSize, "Title", "Question?", TMPro.TextAlignmentOptions.Center,
                () => ok = true, () => { });
            Assert.NotNull(dialog);
            Assert.True(dialog.transform.Find("BG/Cancel").gameObject.activeSelf);
            dialog.transform.Find("BG/OK").GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
            GameFixture.Run(() => false, 2);
            Assert.True(ok);
            Assert.True(dialog == null);
        }
    }

    // The nickname rule the nickname job rests on (NicknameRules).
    public class NicknameRuleTests
    {
        [Fact]
        public void NamesAreTrimmedAndOnlyLettersDigitsAndDashesOfTwoToTwelveCount()
        {
            Assert.True(NicknameRules.TryNormalize("  Hero_1-a ", out string name));
            Assert.Equal("Hero_1-a", name);
            Assert.False(NicknameRules.TryNormalize("a", out _));
            Assert.False(NicknameRules.TryNormalize("abcdefghijklm", out _));
            Assert.False(NicknameRules.TryNormalize("two words", out _));
            Assert.Equal("Player7", NicknameRules.Display(7, " "));
        }
    }
}
