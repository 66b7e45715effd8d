/*
 * Tests the hero screens against the one logged-in game that the Game collection shares and the
 * server behind it. Each test drives Player's own calls, or clicks the buttons of popups built on
 * bare GameObjects, then compares the client's Storage with the state read back from the server.
 * GameFixture.Action starts a call and waits for its tag to end, and ServerState fetches the
 * server's copy. The account is shared, so tests put skills, bench states and the costume back,
 * and EnsureStatPoint clears stages until the warrior has a free point.
 */
using System.Linq;
using GameStruct;
using TordeTec;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests
{
    // Jobs 18–23: hero stats and collection, formation, skill points, deck, skill preset page, costume and
    // representative hero. HeroPopup, HeroSkillFrame and HeroCostumeFrame are scene prefabs, so those jobs run
    // through what their buttons call; HeroFormationPopup and HeroCollectionPopup are built in code.
    [Collection("Game")]
    public class HeroTests
    {
        /// <summary>
        /// Read from the fixture each time, so it is always the game's live Player singleton.
        /// </summary>
        static Player P => GameFixture.Player;
        const CreatureType Warrior = CreatureType.WARRIOR;
        /// <summary>
        /// Data ids used throughout: the warrior's base hero (also its default costume), the active
        /// skill group and the passive that points are spent on.
        /// </summary>
        const int WarriorHero = 1, ActiveGroup = 13, Passive = 1;

        static HeroStatusProperty ClientHero() => P.Storage.GetHeroStatus(Warrior, WarriorHero);
        /// <summary>
        /// The server's worn warrior is the entry with that class and EquipState 1; First throws if
        /// the server holds none.
        /// </summary>
        static HeroStatusProperty ServerHero(ServerPlayerStateDto s) => s.Heroes.First(h => h.Type == (byte)Warrior && h.EquipState == 1);
        /// <summary>
        /// A skill the storage lacks counts as level 0, so unlearned and reset skills compare equal
        /// on both sides.
        /// </summary>
        static int ClientSkill() => P.Storage.GetSkill(Warrior, ActiveGroup)?.Level ?? 0;
        static int ServerSkill(ServerPlayerStateDto s) => s.Skills.FirstOrDefault(k => k.Type == (short)Warrior && k.DataId == ActiveGroup)?.Level ?? 0;
        static int ClientPassive() => P.Storage.GetHeroPassive(WarriorHero, Passive)?.Level ?? 0;
        /// <summary>
        /// Same 0-for-missing rule as the skill lookups, keyed by hero and passive id.
        /// </summary>
        static int ServerPassive(ServerPlayerStateDto s) => s.HeroPassives.FirstOrDefault(k => k.HeroId == WarriorHero && k.PassiveId == Passive)?.Level ?? 0;

        /// <summary>Clears frontier stages through the battle's own calls until the warrior has a free stat point.</summary>
        static void EnsureStatPoint()
        {
            // Each pass re-reads the server state and clears its current frontier stage at the
            // highest unlocked difficulty, so every clear can move the frontier on, until the
            // server's warrior has a point.
            while (ServerHero(GameFixture.ServerState()).StatPoint < 1)
            {
                var s = GameFixture.ServerState();
                GameFixture.ClearStage(s.User.FrontierStage, s.User.MaxUnlockedDifficulty);
            }
            // The server grants the point first; up to 600 frames let the client's Storage catch
            // up.
            Assert.True(GameFixture.Run(() => ClientHero().StatPoint >= 1, 600));
        }

        /// <summary>The warrior's progression skill learned at level 1 at least (for the deck).</summary>
        static void EnsureSkillLearned()
        {
            // A skill already learned is kept as it is, so no point is spent.
            if (ClientSkill() > 0) return;
            EnsureStatPoint();
            Assert.True(GameFixture.Action("SkillActiveUp", () => P.LevelUpActiveSkillByStatPoint(Warrior, WarriorHero, ActiveGroup)));
        }

        [Fact]
        public void SkillPointsLevelAdjustAndResetSkillsAndTooFewPointsAreRefused()
        {
            // Job 20 through what HeroSkillFrame's buttons call.
            if (ClientSkill() > 0)
                Assert.True(GameFixture.Action("SkillActiveReset", () => P.ResetActiveSkillByStatPoint(Warrior, WarriorHero, ActiveGroup)));
            // Any earlier level is reset first, so the skill starts at 0 and the points read next
            // include every refund.
            EnsureStatPoint();
            int points = ClientHero().StatPoint;

            Assert.True(GameFixture.Action("SkillActiveUp", () => P.LevelUpActiveSkillByStatPoint(Warrior, WarriorHero, ActiveGroup)));
            var s = GameFixture.ServerState();
            Assert.Equal(1, ServerSkill(s));
            Assert.Equal(1, ClientSkill());
            // Each level costs one point, so for example 3 points become 2 after one level-up.
            Assert.Equal(points - 1, ServerHero(s).StatPoint);
            Assert.Equal(points - 1, ClientHero().StatPoint);

            // The flag picks the direction: false lowers one level, true raises as far as the
            // points allow.
            Assert.True(GameFixture.Action("SkillActiveDown", () => P.AdjustActiveSkillByStatPoint(Warrior, ActiveGroup, false)));
            Assert.Equal(0, ClientSkill());
            Assert.Equal(points, ClientHero().StatPoint);

            // Max spends every free point (the skill's max level in the data, 99, is above any hero's points).
            Assert.True(GameFixture.Action("SkillActiveMax", () => P.AdjustActiveSkillByStatPoint(Warrior, ActiveGroup, true)));
            // With 3 points, for example, the skill reaches level 3 and leaves none.
            Assert.Equal(points, ServerSkill(GameFixture.ServerState()));
            Assert.Equal(points, ClientSkill());
            Assert.Equal(0, ClientHero().StatPoint);

            // With no point left, a passive level-up is refused before anything is sent.
            Assert.False(P.LevelUpPassiveSkillByStatPoint(Warrior, WarriorHero, Passive));
            // The passive must still be 0, because the refused call changed nothing.
            Assert.Equal(0, ClientPassive());

            // A reset refunds every level, bringing the count back to the baseline.
            Assert.True(GameFixture.Action("SkillActiveReset", () => P.ResetActiveSkillByStatPoint(Warrior, WarriorHero, ActiveGroup)));
            Assert.Equal(0, ServerSkill(GameFixture.ServerState()));
            Assert.Equal(0, ClientSkill());
            Assert.Equal(points, ClientHero().StatPoint);

            // The passive: level up, decrease, max (capped at 1 below hero level 5), reset.
            Assert.True(GameFixture.Action("SkillPassiveUp", () => P.LevelUpPassiveSkillByStatPoint(Warrior, WarriorHero, Passive)));
            Assert.Equal(1, ServerPassive(GameFixture.ServerState()));
            Assert.Equal(1, ClientPassive());
            Assert.Equal(points - 1, ClientHero().StatPoint);
            Assert.True(GameFixture.Action("SkillPassiveDown", () => P.AdjustPassiveSkillByStatPoint(Warrior, Passive, false)));
            Assert.Equal(0, ClientPassive());
            Assert.True(GameFixture.Action("SkillPassiveMax", () => P.AdjustPassiveSkillByStatPoint(Warrior, Passive, true)));
            // Only "at least 1" is checked, since how far max goes depends on the hero's level.
            Assert.True(ClientPassive() >= 1);
            Assert.Equal(ServerPassive(GameFixture.ServerState()), ClientPassive());
            Assert.True(GameFixture.Action("SkillPassiveReset", () => P.ResetPassiveSkillByStatPoint(Warrior, WarriorHero, Passive)));
            Assert.Equal(0, ServerPassive(GameFixture.ServerState()));
            Assert.Equal(0, ClientPassive());
            Assert.Equal(points, ClientHero().StatPoint);
        }
        /// <summary>
        /// Invokes the button's onClick directly, with no pointer event and no check of the
        /// Button's interactable flag.
        /// </summary>
        static void Click(Transform root, string path) => root.Find(path).GetComponent<Button>().onClick.Invoke();

        [Fact]
        public void FormationPopupSavesOrderAndBenchAndKeepsOneHeroFighting()
        {
            // Job 19: the code-built popup on an empty scene instance, its row buttons and Confirm.
            // A second class to order: the priest comes with its unlock rune (rune 4 in the data).
            if (!P.IsClassUnlocked(CreatureType.Priest))
                Assert.True(GameFixture.Action("BuyOrb", () => P.BuyRune(4)));
            // The priest must be unlocked so that at least two rows can be ordered.
            Assert.True(P.IsClassUnlocked(CreatureType.Priest));
            // Built inactive, so the activeSelf check after Open shows that Open is what makes the
            // popup visible.
            var go = new GameObject("HeroFormationPopup", typeof(RectTransform));
            go.SetActive(false);
            GameObject canvas = GameObject.Find("Canvas Popup");
            // Placed under the scene's popup canvas when there is one; otherwise it stays a root
            // object.
            if (canvas != null) go.transform.SetParent(canvas.transform, false);
            go.AddComponent<HeroFormationPopup>();
            try
            {
                HeroFormationPopup.Open();
                Assert.True(go.activeSelf);
                // Looked up after Open, because the rows only exist once the popup has built them.
                Transform rows = go.transform.Find("Frame/Rows");
                var order = P.Storage.HeroFormationOrder.ToList();
                var visible = order.Where(t => P.IsClassUnlocked(t)).ToList();
                Assert.True(visible.Count >= 2, "fewer than two heroes to order");
                // The condition never holds, so this simply runs two frames before the clicks.
                GameFixture.Run(() => false, 2);

                // Move the front hero down one row and bench it.
                CreatureType front = visible[0], second = visible[1];
                // Moving the front hero down swaps it with the next visible row.
                Click(rows, "Row_" + front + "/Button_Down");
                Click(rows, "Row_" + front + "/Button_State");
                // Benching every other hero stops at the last one fighting.
                foreach (CreatureType t in visible.Skip(1))
                    Click(rows, "Row_" + t + "/Button_State");
                Click(go.transform, "Frame/Button_Confirm");
                // Confirm starts the save; the test waits until ApiClient no longer reports one in
                // flight.
                Assert.True(GameFixture.Run(() => !ApiClient.Instance.FormationSaveInFlight, 3000));

                // Positions are swapped in the full order, locked classes included. For example,
                // [Warrior, Priest, X] becomes [Priest, Warrior, X].
                var expected = order.ToList();
                int a = expected.IndexOf(front), b = expected.IndexOf(second);
                expected[a] = second; expected[b] = front;
                // A class's bench bit is 1 << (value - 1): a class valued 2 uses bit value 2. This
                // bit belongs to the last visible hero, which must stay fighting.
                int last = 1 << ((int)visible.Last() - 1);
                Assert.Equal(expected, P.Storage.HeroFormationOrder);
                Assert.Equal(0, P.Storage.HeroInactiveMask & last);
                // The front hero, benched first, is still benched.
                Assert.NotEqual(0, P.Storage.HeroInactiveMask & (1 << ((int)front - 1)));
                var s = GameFixture.ServerState();
                Assert.Equal(expected.Select(t => (int)t), s.HeroFormationOrder);
                Assert.Equal(P.Storage.HeroInactiveMask, s.HeroInactiveMask);
                // A successful Confirm closes the popup.
                Assert.False(go.activeSelf);

                // Put everyone back in the fight for the other tests.
                HeroFormationPopup.Open();
                GameFixture.Run(() => false, 2);
                // Button_State toggles, so only heroes that are benched now are clicked.
                foreach (CreatureType t in visible.Where(t => (P.Storage.HeroInactiveMask & (1 << ((int)t - 1))) != 0))
                    Click(rows, "Row_" + t + "/Button_State");
                Click(go.transform, "Frame/Button_Confirm");
                Assert.True(GameFixture.Run(() => !ApiClient.Instance.FormationSaveInFlight, 3000));
                // The server's mask of 0 shows every hero is fighting again.
                Assert.Equal(0, GameFixture.ServerState().HeroInactiveMask);
            }
            finally
            {
                // UnityEngine.Object.Destroy, so the popup is removed even when an assertion
                // fails.
                Object.Destroy(go);
            }
        }
        [Fact]
        public void DeckSlotEquipsAndUnequipsAClassSkillAndALockedSlotIsRefused()
        {
            // Job 21 through what HeroSkillFrame.OnClickEquip (via EquipSkillPopup) and OnClickUnEquip call.
            EnsureSkillLearned();
            // The skill is unequipped first so that the slot test starts from an empty deck.
            if (P.IsClassSkillEquipped(Warrior, ActiveGroup))
                Assert.True(GameFixture.Action("DeckUnequip", () => { P.UnequipClassSkill(Warrior, ActiveGroup); return true; }));
            // Decks are indexed by the class value minus one.
            int deck = (int)Warrior - 1;

            Assert.True(GameFixture.Action("DeckSlot", () => { P.ChangeClassSkillSlot(Warrior, ActiveGroup, 0); return true; }));
            Assert.True(P.IsClassSkillEquipped(Warrior, ActiveGroup));
            // The server's copy must match too, which shows the change was sent and not only
            // applied locally.
            Assert.Equal(ActiveGroup, (int)P.GetClassSkillDeck(Warrior).SkillIdList[0]);
            Assert.Equal(ActiveGroup, (int)GameFixture.ServerState().Decks.First(d => d.DeckIndex == deck).SkillIdList[0]);

            Assert.True(GameFixture.Action("DeckUnequip", () => { P.UnequipClassSkill(Warrior, ActiveGroup); return true; }));
            Assert.False(P.IsClassSkillEquipped(Warrior, ActiveGroup));
            Assert.DoesNotContain((short)ActiveGroup, GameFixture.ServerState().Decks.First(d => d.DeckIndex == deck).SkillIdList);

            // A slot past the ones the runes open sends nothing.
            int locked = P.GetActionSkillSlotCount();
            Assert.True(locked < 4);
            bool sent = false;
            // Any DeckSlot state change, start or end, counts as sent.
            System.Action<string, bool, bool> watch = (tag, running, ok) => sent |= tag == "DeckSlot";
            Player.OnlineActionStateChanged += watch;
            P.ChangeClassSkillSlot(Warrior, ActiveGroup, locked);
            // The handler is removed without running frames, so the refusal must happen inside the
            // call itself.
            Player.OnlineActionStateChanged -= watch;
            Assert.False(sent);
            Assert.False(P.IsClassSkillEquipped(Warrior, ActiveGroup));
        }
        [Fact]
        public void SkillPresetPageSwitchesOnTheServerAndTheSamePageSendsNothing()
        {
            // Job 22 through what SkillPresetSelector's buttons call.
            foreach (bool league in new[] { false, true })
            {
                var presets = P.Storage.SkillPresets;
                // Cycles through pages 1 to 3: page 3 becomes 1, and 1 becomes 2.
                int page = (league ? presets.SelectedLeaguePage : presets.SelectedStagePage) % 3 + 1;
                // The time scale is saved so the test can check that the selection leaves it
                // unchanged.
                float scale = Time.timeScale;
                P.SelectSkillPreset(page, league);
                // Pending is set at once and cleared when the server answers.
                Assert.True(P.SkillPresetSelectionPending);
                Assert.True(GameFixture.Run(() => !P.SkillPresetSelectionPending, 3000));
                var server = GameFixture.ServerState().SkillPresets;
                Assert.Equal(page, league ? P.Storage.SkillPresets.SelectedLeaguePage : P.Storage.SkillPresets.SelectedStagePage);
                Assert.Equal(page, league ? server.SelectedLeaguePage : server.SelectedStagePage);
                Assert.Equal(scale, Time.timeScale);

                // Picking the page already selected sends nothing.
                long revision = league ? server.LeagueSelectionRevision : server.StageSelectionRevision;
                // The page is already selected, so nothing is pending and no request goes out.
                P.SelectSkillPreset(page, league);
                Assert.False(P.SkillPresetSelectionPending);
                var again = GameFixture.ServerState().SkillPresets;
                // An unchanged server revision shows that no request reached it.
                Assert.Equal(revision, league ? again.LeagueSelectionRevision : again.StageSelectionRevision);
            }
        }
        [Fact]
        public void CostumeAndRepresentativeHeroReachTheServerAndAStaleOrUnownedChoiceIsRefused()
        {
            // Job 23 through what HeroCostumeFrame's btnEquip (Player.ChangeHero) and representativeButton call.
            // ChangeHero's last step moves the scene's Battle, which the unwritten Main scene would hold.
            System.Func<int, System.Func<bool>> wear = id => () =>
            {
                try { P.ChangeHero(Warrior, id); }
                catch (System.NullReferenceException) when (SingletonObject<Battle>.Instance == null) { }
                // Returns true so that Action waits for the EquipCostume tag to end and reports
                // the server's result.
                return true;
            };
            // Costume 2's collection (10002 in the data) is the six pieces of the starter kit, so the server registered it and gave
            // its hero when the kit was found; costume 3 has no collection and is not owned.
            Assert.NotNull(P.Storage.GetGearCollection(10002));
            // With no collection, costume 3 is not owned, so the next call must end in failure.
            Assert.Null(P.Storage.GetGearCollection(10003));
            Assert.False(GameFixture.Action("EquipCostume", wear(3)));
            try
            {
                Assert.True(GameFixture.Action("EquipCostume", wear(2)));
                // The worn hero's DataId is the costume id.
                Assert.Equal(2, P.Storage.GetEquippedHero(Warrior).DataId);
                Assert.Equal(2, ServerHero(GameFixture.ServerState()).DataId);
            }
            finally
            {
                // Back to the base costume for the other tests.
                Assert.True(GameFixture.Action("EquipCostume", wear(WarriorHero)));
            }
            // Checked after the finally block, so the base costume is confirmed on the client and
            // on the server.
            Assert.Equal(WarriorHero, P.Storage.GetEquippedHero(Warrior).DataId);
            Assert.Equal(WarriorHero, ServerHero(GameFixture.ServerState()).DataId);

            var api = ApiClient.Instance;
            long session = api.SessionGeneration;
            // Switches between 101 and 201 so the save always changes the choice; any other
            // current value leads to 101.
            int hero = RepresentativeHeroSelection.Current == 101 ? 201 : 101;
            // The revision from before the save is kept, and later reused as a stale one.
            long revision = RepresentativeHeroSelection.Revision;
            ApiResult<RepresentativeHeroDto> set = null;
            GameFixture.Await(api.SetRepresentativeHero(hero, revision, r => set = r, session));
            Assert.True(set.Ok);
            // Accept applies the server's answer locally, tied to the session generation taken
            // above.
            RepresentativeHeroSelection.Accept(set.Data, session);
            Assert.Equal(hero, RepresentativeHeroSelection.Current);
            Assert.Equal(hero, P.UserProperty.RepresentativeHeroId);
            ApiResult<RepresentativeHeroDto> got = null;
            GameFixture.Await(api.GetRepresentativeHero(r => got = r, session));
            Assert.Equal(hero, got.Data.RepresentativeHeroId);
            // After Accept, the local revision equals the one the server reports.
            Assert.Equal(RepresentativeHeroSelection.Revision, got.Data.RepresentativeHeroRevision);

            // A save made on a stale revision is refused and leaves the choice alone.
            GameFixture.Await(api.SetRepresentativeHero(WarriorHero, revision, r => set = r, session));
            Assert.False(set.Ok);
            GameFixture.Await(api.GetRepresentativeHero(r => got = r, session));
            Assert.Equal(hero, got.Data.RepresentativeHeroId);
        }
        [Fact]
        public void HeroStatsComeFromStateAndDataAndTheCollectionPopupListsOwnedHeroes()
        {
            // Job 18: the stat sheet's calculator for every owned class hero, and the code-built collection tab.
            CommonData data = DataGame.Instance.CommonData;
            var calculator = new BattleParameterCalculator();
            foreach (CreatureType type in new[] { CreatureType.WARRIOR, CreatureType.Priest })
            {
                HeroStatusProperty hero = P.Storage.GetEquippedHero(type);
                // The two nulls leave out the calculator's last two inputs, so only the hero and
                // Storage feed the stats.
                BattleParameter stats = calculator.Calculate(hero, P.Storage, null, null);
                BattleParameter baseStats = data.GetCreature(hero.DataId).BattleParameter;
                // Stats built from state must be at least the data's base values and above zero.
                Assert.True(stats.Hp >= baseStats.Hp && stats.Hp > 0, type + " hp " + stats.Hp);
                Assert.True(stats.Damage >= baseStats.Damage && stats.Damage > 0, type + " damage " + stats.Damage);
            }

            var go = new GameObject("HeroCollectionPopup", typeof(RectTransform));
            GameObject canvas = GameObject.Find("Canvas Popup");
            if (canvas != null) go.transform.SetParent(canvas.transform, false);
            go.AddComponent<HeroCollectionPopup>();
            try
            {
                HeroCollectionData faction = data.GetHeroCollections()[0];
                // A hero counts as owned when its creature data exists and Storage holds a status
                // for that class and id; the pattern match also skips ids with no data.
                int owned = faction.HeroIdList.Count(id => data.GetCreature(id) is CreatureData c && P.Storage.GetHeroStatus(c.Type, c.Id) != null);
                Transform row = go.transform.Find("Scroll/Viewport/Content/Faction_" + faction.Id);
                Assert.NotNull(row);
                // Shown as owned over total, for example "2 / 5".
                Assert.Equal(owned + " / " + faction.HeroIdList.Count, row.Find("Progress").GetComponent<TMPro.TextMeshProUGUI>().text);
                // The bonus is the entry at owned minus one, capped at the list's end: with 2
                // owned it is index 1, and with 7 owned in a list of 5 it is index 4.
                double bonus = faction.AbilityValueList[System.Math.Min(owned, faction.AbilityValueList.Count) - 1];
                // "0.##" drops trailing zeros: 5 shows as "5", 2.5 as "2.5" and 1.234 as "1.23".
                Assert.Contains("+" + bonus.ToString("0.##") + "%", row.Find("Bonus").GetComponent<TMPro.TextMeshProUGUI>().text);
                // There is one icon per hero in the collection, owned or not.
                Assert.Equal(faction.HeroIdList.Count, row.Find("Icons").childCount);
            }
            finally
            {
                // The popup is destroyed even if an assertion above fails.
                Object.Destroy(go);
            }
        }
    }
}
