/*
 * Runs the battle scene for every content type: it picks the next content, builds the hero party
 * from pooled soldiers, loads map and enemies, and each frame Update drives skills, scrolling,
 * timers and the win or loss checks that lead to Victory, Defeat or a Finish method. Transitions
 * go through updateBattleState and processStep, a countdown state machine that ends in
 * StartBattleContents, which calls initBattle and starts one Progress coroutine that finally sets
 * _inBattle. League playback matches take a separate path bound to a match session and callbacks.
 * Units are shared through _battleUnitList, keyed by "Character" and "Monster".
 */
using CodeStage.AntiCheat.Common;
using CodeStage.AntiCheat.Detectors;
using DG.Tweening;
using GameStruct;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Linq;
using UnityEngine;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace TordeTec
{
    /// <summary>
    /// Scene singleton whose Update is the only per-frame driver of combat; its public predicates
    /// (CanEnterLeague, LeagueUiLocked, CanForfeitLeagueMatch) combine battle, session and runner
    /// state so callers can check whether a menu, forfeit or stage move is allowed at that moment.
    /// </summary>
    public class Battle : SingletonObject<Battle>
    {
        public LeagueArenaPresentation leagueArena;
        /// <summary>
        /// Non-null only between EnterLeaguePlayback and LeaveLeaguePresentation;
        /// HasLeaguePlayback, the damage scaling and the time limit all key off it.
        /// </summary>
        LeagueAdmissionDto leagueAdmission;
        /// <summary>
        /// Created per playback from the admission rules and ticked by TickLeaguePlayback; it
        /// supplies the remaining time, expiry and how many curse ticks are due each frame.
        /// </summary>
        LeagueCombatClock leagueClock;
        /// <summary>
        /// Damage dealt by units already removed from their list during playback; RemoveBattleUnit
        /// adds to these so GetLeagueTeamDamage still counts units that have left the field.
        /// </summary>
        double leagueOwnRetiredDamage;
        double leagueEnemyRetiredDamage;
        /// <summary>
        /// Current step of the transition state machine that processStep runs; processStep resets
        /// it to NONE after a step unless a handler set a new state.
        /// </summary>
        BattleState _battleState;
        /// <summary>
        /// Seconds left before processStep acts on _battleState; each frame subtracts
        /// Time.deltaTime until it is zero or less.
        /// </summary>
        float _stateInterval;
        public GameObject Earth;
        /// <summary>
        /// Scroll components on the loaded map; league playback swaps in an empty array, and Update
        /// sets their speed from how far Earth moved.
        /// </summary>
        BackgroundScroll[] _parallaxBackgroundScroll;
        public GameObject mapBackgroundObj;
        GameObject _map;
        /// <summary>
        /// Set by updateMap once the map object exists; the Progress coroutines wait on it before
        /// summoning monsters.
        /// </summary>
        bool _mapIsLoaded;
        public SpriteRenderer simpleBackground;
        public Vector2 mapLeftBottom;
        public Vector2 mapRightTop;
        public GameObject monsterSpawnObj;
        public GameObject movingLineObj;
        public Canvas effectParent;
        public BattlePlayer[] battlePlayers;
        public GameObject[] petObjList;
        Pet[] _petList;
        public GameObject[] heroPartySpawnPosList;
        public GameObject[] monsterPartySpawnPosList;
        public GameObject[] heroPartyTowerSpawnPosList;
        public GameObject[] monsterPartyTowerSpawnPosList;
        public GameObject[] heroPartyDefensiveSpawnPosList;
        public int[] duelEnemyHeroIdListForTest;
        public int EnemyPartyIdForTest;
        /// <summary>
        /// Active hero party in formation order; reconcileHeroPartyAtBattleStart replaces the whole
        /// array rather than editing it, and many loops assume it is non-null and has no null
        /// entries.
        /// </summary>
        Soldier[] _characters;
        MonsterSpawner _monsterSpawner;
        bool _inBattle;
        int _battleId;
        LeagueData _leagueData;
        int _enemyPartyId;
        int _enemyPartyRating;
        int _numberOfConsecutiveWins;
        /// <summary>
        /// Wave shown for league stages; in league mode Update recomputes it from kills when the
        /// total monster count is known.
        /// </summary>
        int _currentWave;
        int _leagueTotalMonsters;
        /// <summary>
        /// X at which league monster groups are placed, computed once per stage from the front hero
        /// plus the marker gap.
        /// </summary>
        float _leagueBaseX;
        /// <summary>
        /// Index of the league group now on the field; group indices run from 0 to
        /// _leagueMonsterWaves, the last one being the boss group.
        /// </summary>
        int _leagueGroupIndex;
        /// <summary>
        /// Number of normal league groups before the boss; it is 0 when the stage has no monster
        /// party data, so only group 0 is spawned.
        /// </summary>
        int _leagueMonsterWaves;
        /// <summary>
        /// Monsters spawned in the current league group, used as the denominator of LeagueProgress.
        /// </summary>
        int _leagueCurrentGroupSize;
        /// <summary>
        /// Latched by HaltLeagueBattleForSpawnFailure so repeated failures halt only once;
        /// ProgressLeagueBattleCore clears it when a stage starts.
        /// </summary>
        bool _leagueGroupSpawnBlocked;
        /// <summary>
        /// Earth's world X in the previous frame, so Update can turn the per-frame change into a
        /// parallax speed.
        /// </summary>
        float _prevEarthWorldX;
        /// <summary>
        /// Front hero X captured after the portal entrance; Earth is shifted by how far the front
        /// hero has gone past it.
        /// </summary>
        float _leagueEarthAnchorX;
        BattleContentsData _contentsData;
        BattleContentsType _battleContentsType;
        /// <summary>
        /// Content that the next initBattle will start; ChallengeBoss, GoLeagueBattle and the
        /// packet handlers set it, and initBattle clears it back to NONE.
        /// </summary>
        BattleContentsType _reservedBattleContentsType;
        /// <summary>
        /// Enemy summoner storage for campaign league stages; initBattle rebuilds its skills and
        /// deck slot each time.
        /// </summary>
        PropertyStorage _monsterStorage;
        /// <summary>
        /// Opponent's properties: the server's packet in offline league-user fights, or a locally
        /// built name and rating for playback.
        /// </summary>
        PropertyStorage _leagueOpponentStorage;
        int _stageNo;
        double _totalBattlePower;
        bool _autoBossChallenge;
        bool _bossDefeatIngore;
        /// <summary>
        /// Despite the name, a countdown of seconds left; initBattle sets it per content type and
        /// Update counts it down to 0.
        /// </summary>
        float _passedTime;
        bool _leagueTimeout;
        bool _eventDungeonTimeCheck;
        float _battlePowerUpdateInterval;
        /// <summary>
        /// Changed through Interlocked so increments and the reset in initBattle stay atomic.
        /// </summary>
        int _numberOfMonsterKills;
        /// <summary>
        /// League stage gold total; AddLeagueStageGold saturates it at long.MaxValue instead of
        /// overflowing.
        /// </summary>
        long _leagueStageGoldEarned;
        float _baseScreenRatio;
        float _creaturePosAdjustmentValue;
        /// <summary>
        /// Forfeit handler for the bound league match; its second argument is a callback that
        /// reports whether the forfeit was committed.
        /// </summary>
        Action<string, Action<bool>> _submitLeagueForfeit;
        /// <summary>
        /// Result handler for the bound league match, called once per accepted submission in
        /// SubmitLeagueMatchResult.
        /// </summary>
        Action<string, BattleResult> _submitLeagueResult;
        /// <summary>
        /// Marker offsets added once by applySpawnYOffset; heroes get both the Y and the X offset,
        /// monster markers only the Y offset.
        /// </summary>
        public const float LEAGUE_SPAWN_Y_OFFSET = -0.05f;
        public const float LEAGUE_HERO_SPAWN_X_OFFSET = 0.3f;
        /// <summary>
        /// Guards applySpawnYOffset, which shifts transforms by addition and would move the markers
        /// again on a second call.
        /// </summary>
        bool _spawnYOffsetApplied;
        /// <summary>
        /// Last state given to the hero pet; updatePetMapAnimation leaves the animation alone while
        /// this is ATTACK or DEAD.
        /// </summary>
        CreatureState _petHeroState;
        /// <summary>
        /// Time the hero pet keeps running after scrolling stops, so a frame or two without
        /// scrolling does not flicker it to idle.
        /// </summary>
        const float PET_MAP_SCROLL_STOP_GRACE_SECONDS = 0.08f;
        bool _stageMoveRequested;
        /// <summary>
        /// Highest damage reduction GetArmorReduction can return, whatever the armor value.
        /// </summary>
        public const double ARMOR_REDUCTION_CAP = 0.85;
        /// <summary>
        /// Per-level and base parts of the armor formula's k term; see GetArmorReduction for a
        /// worked value.
        /// </summary>
        public const double ARMOR_K_PER_LEVEL = 11d;
        public const double ARMOR_K_BASE = 165d;
        /// <summary>
        /// Spacing passed to the spawner between league monsters in a group.
        /// </summary>
        const float LEAGUE_GROUP_SPACING = 6f;
        /// <summary>
        /// Retry pacing for league group spawns: 30 attempts at 0.1 s of real time gives up after
        /// about 3 seconds.
        /// </summary>
        const float LEAGUE_GROUP_SPAWN_RETRY_SECONDS = 0.1f;
        const int LEAGUE_GROUP_SPAWN_MAX_RETRIES = 30;
        /// <summary>
        /// Also used as the raid countdown length in initBattle.
        /// </summary>
        public const float REVIVE_SECONDS = 45f;
        /// <summary>
        /// Token of the league start now running; ProgressLeagueBattle refuses to start while it is
        /// set, and FinishLeagueStart only acts for the token that matches.
        /// </summary>
        object leagueStartOwner;

        /// <summary>
        /// Holds one pooled Soldier per hero class plus the desired order and inactive mask that
        /// reconciliation reads.
        /// </summary>
        readonly HeroPartyRoster _heroPartyRoster = new HeroPartyRoster();
        /// <summary>
        /// Tracks roster revisions and the portal entrance so the party is not rebuilt while an
        /// entrance is on screen.
        /// </summary>
        readonly HeroPartyPresentationCoordinator _heroPartyPresentation = new HeroPartyPresentationCoordinator();
        /// <summary>
        /// Live combatants by tag; adds and removals lock _objectLock, and TickLeaguePlayback and
        /// applyLeagueTimeoutDebuff index it with both tags directly, so both keys must exist by
        /// then.
        /// </summary>
        Dictionary<string, List<BattleUnit>> _battleUnitList = new Dictionary<string, List<BattleUnit>>();
        readonly object _objectLock = new object();
        /// <summary>
        /// League difficulty; initBattle clamps it from stored data, and it starts at 1.
        /// </summary>
        int _leagueDifficultyTier = 1;
        /// <summary>
        /// Counts auto-challenge defeats per stage and difficulty; Defeat asks it whether auto
        /// challenge should stop.
        /// </summary>
        readonly AutoChallengeRetryState _autoChallengeRetries = new AutoChallengeRetryState();
        readonly LeagueMatchSession _leagueMatchSession = new LeagueMatchSession();
        /// <summary>
        /// Time until which the hero pet keeps its run animation after scrolling stops; reset to
        /// negative infinity whenever the pet state changes.
        /// </summary>
        float _petMapScrollHoldUntil = float.NegativeInfinity;
        /// <summary>
        /// Real time at which the league stage began combat, or -1 before any; Victory derives the
        /// clear time from it.
        /// </summary>
        public float LeagueStageStartRealtime { get; private set; } = -1f;
        public double LastLeagueClearElapsed { get; private set; } = -1d;
        /// <summary>
        /// Built once from HeroFormation's canonical order and used as the default formation when
        /// the roster resets.
        /// </summary>
        static readonly CreatureType[] CANONICAL_HERO_PARTY_ORDER = CreateCanonicalHeroPartyOrder();
        /// <summary>
        /// Indexed by (int)type - 1, so creature type 1 loads the first prefab and type 5 the last;
        /// any other type gets no hero.
        /// </summary>
        static readonly string[] HERO_PREFABS = new string[] { "Hero/Swordman", "Hero/Warrior", "Hero/Assassin", "Hero/Archer", "Hero/Mage" };

        public int LeagueRatingBefore => leagueAdmission?.RatingBefore ?? 0;
        public bool HasLeaguePlayback => leagueAdmission != null;
        /// <summary>
        /// Leaves damage unchanged when no playback or no rules are present; otherwise the
        /// admission rules scale it.
        /// </summary>
        public double ScaleLeagueDamage(double damage) => leagueAdmission?.Rules == null ? damage : leagueAdmission.Rules.ScaleDamage(damage);
        public bool SkipLeagueIntroduction { get; private set; }
        /// <summary>
        /// Falls back to 1 second when there are no rules, so a caller dividing by the limit never
        /// divides by zero.
        /// </summary>
        public float LeagueTimeLimit => leagueAdmission?.Rules == null ? 1f : (float)leagueAdmission.Rules.TimeLimitSeconds;
        public string LeagueStatusText => ApiClient.Instance != null ? ApiClient.Instance.LeagueRunner.StatusText : "";
        /// <summary>
        /// Text alias for the exit button: the runner's label while it owns the battle, otherwise
        /// the forfeit label.
        /// </summary>
        public string LeagueExitLabelAlias => LeagueRunner == null || !LeagueRunner.OwnsBattle ? "TEXT_LEAGUE_FORFEIT" : LeagueRunner.StopLabelAlias;
        LeagueBattleRunner LeagueRunner => ApiClient.Instance != null ? ApiClient.Instance.LeagueRunner : null;
        /// <summary>
        /// Entering a league match needs every one of these at once: a spawner, no league lock or
        /// defense save in flight, an unlocked content menu, a campaign league stage in combat, no
        /// league start running, no pending skill preset or clear submission, and no stage move.
        /// </summary>
        public bool CanEnterLeague => _monsterSpawner != null && !LeagueUiLocked
            && (ApiClient.Instance == null || !ApiClient.Instance.LeagueDefenseSaveInFlight)
            && !UIMainMenu.IsMenuLocked(UIMainMenu.MenuType.CONTENT) && _battleContentsType == BattleContentsType.LEAGUE
            && _inBattle && leagueStartOwner == null && !Player.Instance.SkillPresetSelectionPending
            && !Player.Instance.LeagueClearInFlight && !_stageMoveRequested;
        public static event System.Action LeagueControlChangedEvent;
        /// <summary>
        /// Raises LeagueControlChangedEvent; subscribers re-read the league predicates after any
        /// ownership or forfeit change.
        /// </summary>
        public void NotifyLeagueControlChanged() => LeagueControlChangedEvent?.Invoke();

        /// <summary>
        /// Stops campaign combat so a league match can take over; boot skips the CanEnterLeague
        /// check for the startup path. Speed-hack detection is stopped and the state machine and
        /// reservation are cleared so processStep does not restart the campaign underneath.
        /// </summary>
        public bool PauseForLeague(bool boot = false)
        {
            if (!boot && !CanEnterLeague) return false;
            SpeedHackDetector.StopDetection();
            FreezeLeagueCombat();
            _battleState = BattleState.NONE;
            _reservedBattleContentsType = BattleContentsType.NONE;
            Player.Instance.DiscardLegacyLeagueKillDisplay();
            Player.Instance.AbandonLeagueBattleObservation();
            return true;
        }

        /// <summary>
        /// Halts combat without tearing down units. _inBattle goes false first so Update stops
        /// fighting; the portal entrance is cancelled before StopAllCoroutines so hidden heroes are
        /// shown and snapped back, and monsters and scrolling are stopped after heroes are idled.
        /// </summary>
        public void FreezeLeagueCombat()
        {
            _inBattle = false;
            cancelHeroPartyPresentation();
            StopAllCoroutines();
            freezeCharactersForTransition();
            if (_monsterSpawner != null) _monsterSpawner.BattleFinished();
            if (_parallaxBackgroundScroll != null)
                foreach (var scroller in _parallaxBackgroundScroll)
                    if (scroller != null) scroller.Scrolling = false;
        }

        /// <summary>
        /// Binds recovery handlers for a league match that routes forfeits to the runner's Stop and
        /// results to its Report. Binding twice with the same id does nothing; a different id while
        /// a session is active throws, as does a failed bind.
        /// </summary>
        public void BindLeagueRecovery(string matchId)
        {
            if (_leagueMatchSession.IsActive)
            {
                if (_leagueMatchSession.MatchId != matchId) throw new InvalidOperationException("League match ownership changed.");
                return;
            }
            if (!BindLeagueMatchControl(
                    matchId,
                    (id, done) => LeagueRunner.Stop(),
                    (id, result) => LeagueRunner.Report(result)))
                throw new InvalidOperationException("Unable to own league match.");
        }

        /// <summary>
        /// Coroutine that sets up a league playback. Admission, data fingerprint and owner are
        /// checked before anything changes; then campaign units are cleared, heroes are reused or
        /// spawned per unit type, and the enemy party is spawned. current() is checked after every
        /// yield so a superseded entry stops silently, and done reports false when the enemy spawn
        /// fails and true once combat is live.
        /// </summary>
        public IEnumerator EnterLeaguePlayback(LeagueAdmissionDto admission, Func<bool> current, Action<bool> done, bool immediate = false)
        {
            if (admission == null || admission.DataFingerprint != ApiConfig.LocalDataFingerprint)
                throw new ArgumentException("League data cohort mismatch.");
            var own = admission.Own.FreezeUnits();
            var enemy = admission.Opponent.FreezeUnits();
            if (admission.Own.Kind != "USER" || admission.Own.UserNo != ApiClient.Instance.UserNo)
                throw new ArgumentException("League owner mismatch.");
            // The clock is built from the rules before match ownership is bound and before the
            // scene is cleared.
            var clock = new LeagueCombatClock(admission.Rules);
            BindLeagueRecovery(admission.MatchId);
            FreezeLeagueCombat();
            SkillManager.Instance.CancelForLeagueTransition();
            _monsterSpawner.ClearLeagueParty();
            _monsterSpawner.RemoveMonster();
            ClearBattleUnit("Monster");
            ClearBattleUnit("Character");
            leagueAdmission = admission; SkipLeagueIntroduction = immediate; leagueClock = clock;
            leagueOwnRetiredDamage = leagueEnemyRetiredDamage = 0d;
            _battleContentsType = BattleContentsType.LEAGUE_USER; _reservedBattleContentsType = BattleContentsType.NONE;
            // _passedTime mirrors the clock's remaining time so the timer readout works the same
            // as in campaign fights.
            _battleState = BattleState.NONE; _leagueTimeout = false; _passedTime = (float)clock.Remaining;
            // Falls back to the last league when no league covers the rating before the match.
            _leagueData = DataGame.Instance.CommonData.GetLeague(admission.RatingBefore)
                          ?? DataGame.Instance.CommonData.GetLastLeague();
            _enemyPartyRating = admission.Opponent.Rating; _stageNo = 1;
            _contentsData = DataGame.Instance.CommonData.GetBattleContentsData(_stageNo);
            _leagueOpponentStorage = new PropertyStorage(true);
            var enemyAlias = admission.Opponent.NameAlias;
            // A monster opponent with an empty or unknown name alias takes the name of the first
            // enemy unit's creature instead.
            if (admission.Opponent.Kind == "MONSTER" && (string.IsNullOrEmpty(enemyAlias) || !DataText.Instance.Contain(enemyAlias)))
                enemyAlias = DataGame.Instance.CommonData.GetCreature(enemy[0].CreatureId).NameAlias;
            _leagueOpponentStorage.UserProp = new UserProperty { UserName = admission.Opponent.Kind == "USER" ? admission.Opponent.Name : DataText.Instance.GetText(enemyAlias) };
            _leagueOpponentStorage.RankingProp = new RankingProperty { Rating = admission.Opponent.Rating };
            Earth.transform.localPosition = Vector3.zero;
            // Pets are hidden, not removed; updatePet returns early during playback, so they stay
            // hidden until the playback ends.
            if (_petList != null) foreach (var pet in _petList) if (pet != null) pet.gameObject.SetActive(false);
            if (leagueArena == null) throw new InvalidOperationException("League arena is missing from Main.");
            // The rating arena replaces the normal map for this hand-off.
            if (_map != null) { ObjectPool.Instance.ReleaseObject(_map); _map = null; }
            leagueArena.Show(_leagueData.League); _mapIsLoaded = true;
            // League owns its camera and epoch; ranked-stage parallax does not apply.
            _parallaxBackgroundScroll = System.Array.Empty<BackgroundScroll>();
            var roster = new List<Soldier>();
            foreach (var unit in own)
            {
                if (!_heroPartyRoster.TryGetMember(unit.Type, out var hero))
                {
                    // First entry to a class or trait variant; it remains in the heroPartyroster.
                    hero = spawnPartyMember(unit.Type);
                    if (hero == null) throw new InvalidOperationException("League hero pool missing.");
                    _heroPartyRoster.AddMember(unit.Type, hero);
                }
                // DOTween transforms are keyed by Transform; stale spawn tweens through the arena.
                hero.transform.DOKill(false); hero.gameObject.SetActive(true); hero.gameObject.tag = "Character";
                hero.Init(this, unit.Type, unit.CreatureId, true, false, unit);
                // Spawn slot index is the hero's position in the roster, so slots follow the order
                // of the admission's own units.
                hero.ResetPos(leagueArena.SpawnPosition(true, roster.Count, hero.transform.parent, hero.Box2DSize.x * 0.5f));
                hero.InitialDirectionSetting(); roster.Add(hero); AddBattleUnit("Character", hero);
                // The array is refreshed on each pass so _characters is current while later
                // members are still being set up.
                _characters = roster.ToArray();
            }
            _characters = roster.ToArray();
            var spawned = false;
            // The spawner reports success through the callback; current is passed along so it can
            // also stop if the entry is superseded.
            yield return _monsterSpawner.SpawnLeagueParty(enemy, current, ok => spawned = ok);
            if (!current()) yield break;
            if (!spawned) { done(false); yield break; }
            foreach (var hero in _characters) hero.InitialDirectionSetting();
            BattleChangedEvent?.Invoke(_battleContentsType);
            StageStartEvent?.Invoke();
            // Real-time wait so the 1.8 s intro is unaffected by Time.timeScale; an immediate
            // entry skips it.
            if (!immediate) yield return new WaitForSecondsRealtime(1.8f);
            if (!current()) yield break;
            foreach (var hero in _characters) { hero.ChangeState(CreatureState.IDLE, true); hero.SetHpBarVisible(true); }
            _inBattle = true; done(true);
        }

        /// <summary>
        /// Advances the playback clock by the frame time. The timeout debuff is applied when
        /// Advance reports a timeout, each due curse tick hits every living unit of both sides, and
        /// the match ends once a side is wiped or the clock expires.
        /// </summary>
        void TickLeaguePlayback()
        {
            if (leagueClock.Advance(Time.deltaTime)) { _leagueTimeout = true; applyLeagueTimeoutDebuff(); }
            _passedTime = (float)leagueClock.Remaining;
            for (var due = 0; due < leagueClock.CurseTicksDue; due++)
                foreach (var unit in _battleUnitList["Character"].Concat(_battleUnitList["Monster"]).ToArray())
                    if (unit != null && !unit.IsDied())
                        unit.SetDamage(leagueClock.CurseDamage(unit.BattleParam.Hp),
                            DamageType.SKILL, CreatureType.NONE, 0, SkillEffectType.DeepCurse);
            var own = _battleUnitList["Character"].Any(x => x != null && x.gameObject.activeSelf && !x.IsDied());
            var enemy = _battleUnitList["Monster"].Any(x => x != null && x.gameObject.activeSelf && !x.IsDied());
            if (!own || !enemy || leagueClock.Expired)
                SubmitLeagueMatchResult(!own && !enemy ? 0 : !own ? BattleResult.LOSE : !enemy ? BattleResult.WIN : 0);
        }

        /// <summary>
        /// Team damage so far: retired damage for the tag plus TotalAttackDamage of every unit
        /// still listed; a tag with no list returns only the retired part.
        /// </summary>
        public double GetLeagueTeamDamage(string tag)
        {
            var total = tag == "Character" ? leagueOwnRetiredDamage : leagueEnemyRetiredDamage;
            if (_battleUnitList.TryGetValue(tag, out var units))
                foreach (var unit in units) if (unit != null) total += unit.TotalAttackDamage;
            return total;
        }

        /// <summary>
        /// Clears the match callbacks only when the session accepts a terminal receipt for this
        /// match id; otherwise nothing changes.
        /// </summary>
        public void AcceptLeagueReceipt(string matchId)
        {
            if (!_leagueMatchSession.AcceptTerminalReceipt(matchId)) return;
            _submitLeagueForfeit = null; _submitLeagueResult = null;
            NotifyLeagueControlChanged();
        }

        /// <summary>
        /// Returns to the campaign once league control is released. With no party built yet it does
        /// a full start: reserve LEAGUE, reset the state machine, restart speed detection and call
        /// StartBattleContents; otherwise it goes through GoLeagueBattle with a 0.5 s delay.
        /// </summary>
        public void ResumeCampaignAfterLeague()
        {
            if (_leagueMatchSession.IsActive || LeagueRunner != null && LeagueRunner.OwnsBattle) return;
            if (_characters == null)
            {
                _reservedBattleContentsType = BattleContentsType.LEAGUE;
                _battleState = BattleState.NONE;
                StartCampaignSpeedDetection();
                StartBattleContents();
                return;
            }
            GoLeagueBattle(0.5f);
        }
        public void AcceptLeagueRecoveryClearance(string matchId) => AcceptLeagueReceipt(matchId);

        public void ShowLeagueResultPopup(string result, bool rematch, System.DateTime? day)
        {
            var popup = FindFirstObjectByType<BattlePopupLayoutController>();
            if (popup != null) popup.ShowLeagueResult(result, rematch, day);
        }

        /// <summary>
        /// Shows the coin popup at the midpoint of the arena's two edges; nothing appears for
        /// non-positive gold, outside playback, or when an edge is missing.
        /// </summary>
        public void ShowLeagueCoinReward(double gold)
        {
            if (gold <= 0d || !HasLeaguePlayback || leagueArena == null
                || leagueArena.leftEdge == null || leagueArena.rightEdge == null) return;
            var position = (leagueArena.leftEdge.position + leagueArena.rightEdge.position) * 0.5f;
            // "N0" formats with group separators and no decimals under the current culture, e.g.
            // 12345 becomes "12,345" with a comma separator.
            Popup.KillRewardNotify(ItemType.COIN, 0, "+" + gold.ToString("N0"), position);
        }
        /// <summary>
        /// Tears down a playback and hands the scene back to the campaign league type. Heroes that
        /// carried a league unit are re-initialized from the equipped hero, with ((int)type - 1) *
        /// 100 + 1 as the fallback data id, e.g. type 3 gives 201.
        /// </summary>
        public void LeaveLeaguePresentation(bool resumeCampaign)
        {
            FreezeLeagueCombat(); _battleState = BattleState.NONE;
            _leagueMatchSession.EndSession();
            _submitLeagueForfeit = null; _submitLeagueResult = null;
            SkillManager.Instance?.CancelForLeagueTransition();
            _monsterSpawner?.ClearLeagueParty();
            if (leagueArena != null) leagueArena.Hide();
            leagueAdmission = null; leagueClock = null; _leagueTimeout = false; SkipLeagueIntroduction = false;
            _battleContentsType = BattleContentsType.LEAGUE;
            // Restore pooled heroes for the normal ranked simulation.
            if (_characters != null && Player.Instance != null)
                foreach (var hero in _characters)
                    if (hero != null && hero.LeagueUnit != null)
                    {
                        hero.transform.DOKill(false); hero.gameObject.tag = "Character";
                        var equipped = Player.Instance.Storage.GetEquippedHero(hero.Type);
                        hero.Init(this, hero.Type, equipped != null ? equipped.DataId : ((int)hero.Type - 1) * 100 + 1, true, false);
                    }
            _leagueOpponentStorage = null; NotifyLeagueControlChanged();
            if (resumeCampaign) ResumeCampaignAfterLeague();
        }

        /// <summary>
        /// Static events are raised only through null checks, so having no subscribers is never an
        /// error.
        /// </summary>
        public static event Battle.StageStartHandler StageStartEvent;
        public static event Battle.StageFinishedHandler StageFinishedEvent;
        public static event Battle.BattleChangedHandler BattleChangedEvent;
        public static event Battle.StageMoveStartedHandler StageMoveStartedEvent;
        public static event Battle.BattleDefeatedHandler BattleDefeatedEvent;
        public static event Battle.BattleVictoryHandler BattleVictoryEvent;
        public static event Battle.ItemDropHandler ItemDropEvent;
        public static event Battle.RaidResultHandler RaidResultEvent;
        public static event Battle.TowerResultHandler TowerResultEvent;
        public static event Battle.BattleTimeoutHandler BattleTimeoutEvent;
        public delegate void StageStartHandler();
        public delegate void StageFinishedHandler();
        public delegate void BattleChangedHandler(BattleContentsType type);
        public delegate void StageMoveStartedHandler();
        public delegate void BattleDefeatedHandler();
        public delegate void BattleVictoryHandler(BattleContentsType type, bool bossClear);
        public delegate void ItemDropHandler(ItemType type, int dataId, double value);
        public delegate void RaidResultHandler(double damage, long rewardDiamond);
        public delegate void TowerResultHandler(long killCount, RewardData reward);
        public delegate void BattleTimeoutHandler();

        static CreatureType[] CreateCanonicalHeroPartyOrder() => HeroFormation.CanonicalOrder().ToArray();

        /// <summary>
        /// One pooled Soldier per class is kept for the life of the roster; Reset clears only the
        /// lookup, not the scene objects.
        /// </summary>
        private sealed class HeroPartyRoster
        {
            // Inactive classes retain their slot but do not occupy the formed vanguard rank.
            byte _inactiveMask;
            readonly List<CreatureType> _desiredOrder = new List<CreatureType>();
            readonly Dictionary<CreatureType, Soldier> _members = new Dictionary<CreatureType, Soldier>();
            public HeroPartyRoster()
            {
                SetDesiredFormation(CANONICAL_HERO_PARTY_ORDER, 0);
            }
            public void Reset()
            {
                _members.Clear();
                SetDesiredFormation(CANONICAL_HERO_PARTY_ORDER, 0);
            }
            public void SetDesiredFormation(IEnumerable<CreatureType> requestedOrder, int inactiveMask)
            {
                _desiredOrder.Clear();
                // The requested order is normalized by HeroFormation before it is stored.
                _desiredOrder.AddRange(HeroFormation.NormalizeOrder(requestedOrder));
                // Keeps only the low five bits, e.g. a mask of 0x25 is stored as 0x05.
                _inactiveMask = (byte)(inactiveMask & 31);
            }
            /// <summary>
            /// A type counts only when HeroFormation calls it a hero class and its bit is not set
            /// in the inactive mask.
            /// </summary>
            public bool IsActive(CreatureType type)
                => HeroFormation.IsHeroClass(type) && !HeroFormation.IsInactive(_inactiveMask, type);
            public CreatureType[] DesiredOrderSnapshot() => _desiredOrder.ToArray();
            public bool TryGetMember(CreatureType type, out Soldier member) => _members.TryGetValue(type, out member);
            public void AddMember(CreatureType type, Soldier member) => _members[type] = member;
        }
        enum HeroPartyPresentationPhase
        {
            Stable,
            PortalEntrance
        }
        /// <summary>
        /// One portal entrance run. Members and slots are cloned, so changes to _characters after
        /// the start do not alter the run; it also owns at most one portal effect at a time.
        /// </summary>
        sealed class PortalEntranceTransition
        {
            public readonly int TransitionId;
            public readonly Soldier[] Members;
            public readonly Vector3[] Slots;
            PortalEffect _ownedPortal;

            public PortalEntranceTransition(int transitionId, Soldier[] members, Vector3[] slots)
            {
                TransitionId = transitionId;
                Members = (Soldier[])members.Clone();
                Slots = (Vector3[])slots.Clone();
            }

            /// <summary>
            /// Taking the same portal again does nothing; a different one makes the previous portal
            /// release at once.
            /// </summary>
            public void TakePortalOwnership(PortalEffect portal)
            {
                if (ReferenceEquals(_ownedPortal, portal)) return;
                // Reissuing this local presentation does not wait for an asynchronous release.
                if (_ownedPortal != null) _ownedPortal.ReleaseImmediately();
                _ownedPortal = portal;
            }

            /// <summary>
            /// Fades out over 0.35 s and drops the reference, so a later release call has nothing
            /// left to release twice.
            /// </summary>
            public void BeginPortalFadeOutAndRelease()
            {
                if (_ownedPortal == null) return;
                _ownedPortal.BeginFadeOutAndRelease(0.35f);
                _ownedPortal = null;
            }

            public void ReleasePortalImmediately()
            {
                if (_ownedPortal == null) return;
                _ownedPortal.ReleaseImmediately();
                _ownedPortal = null;
            }
        }

        /// <summary>
        /// Revision counters say whether the roster needs rebuilding; the phase says whether a
        /// portal entrance is on screen. Reconciliation may run only in the Stable phase.
        /// </summary>
        sealed class HeroPartyPresentationCoordinator
        {
            HeroPartyPresentationPhase _phase;
            /// <summary>
            /// Desired starts one ahead of applied, so the first reconcile after construction or
            /// Reset always runs.
            /// </summary>
            long _desiredRevision = 1;
            long _appliedRevision;
            int _nextTransitionId;
            PortalEntranceTransition _activePortalEntrance;

            public bool CanReconcile => _phase == HeroPartyPresentationPhase.Stable;
            public bool NeedsReconcile => _appliedRevision != _desiredRevision;
            public long DesiredRevision => _desiredRevision;

            public void Reset()
            {
                _phase = HeroPartyPresentationPhase.Stable;
                _desiredRevision = 1;
                _appliedRevision = 0;
                _activePortalEntrance = null;
            }

            public void InvalidateDesiredRoster() => _desiredRevision += 1;
            /// <summary>
            /// Applied revision only moves forward, so a late mark for an older revision cannot
            /// undo a newer one.
            /// </summary>
            public void MarkReconciled(long revision) { if (revision > _appliedRevision) _appliedRevision = revision; }

            /// <summary>
            /// Throws if an entrance is already running; callers cancel the active presentation
            /// first. Transition ids grow by one per entrance so stale ids can be told apart.
            /// </summary>
            public PortalEntranceTransition BeginPortalEntrance(Soldier[] members, Vector3[] slots)
            {
                if (!CanReconcile) throw new InvalidOperationException("A hero-party presentation is already active.");
                _phase = HeroPartyPresentationPhase.PortalEntrance;
                return _activePortalEntrance = new PortalEntranceTransition(++_nextTransitionId, members, slots);
            }

            /// <summary>
            /// Returns null when the id is not the active entrance, so a finishing coroutine for a
            /// cancelled entrance changes nothing.
            /// </summary>
            public PortalEntranceTransition CompletePortalEntrance(int transitionId)
            {
                if (_activePortalEntrance == null || _activePortalEntrance.TransitionId != transitionId) return null;
                var transition = _activePortalEntrance;
                _activePortalEntrance = null;
                _phase = HeroPartyPresentationPhase.Stable;
                return transition;
            }

            public PortalEntranceTransition CancelPortalEntrance(int transitionId)
            {
                if (_activePortalEntrance == null || _activePortalEntrance.TransitionId != transitionId) return null;
                return CancelActivePresentation();
            }

            /// <summary>
            /// Clears any active entrance regardless of id and returns it, or null, so the caller
            /// can restore its members.
            /// </summary>
            public PortalEntranceTransition CancelActivePresentation()
            {
                var transition = _activePortalEntrance;
                _activePortalEntrance = null;
                _phase = HeroPartyPresentationPhase.Stable;
                return transition;
            }
        }
        public enum BattleState
        {
            NONE,
            FINISH_STAGE,
            REQUEST_LEAGUE_USER_BATTLE,
            INIT_BATTLE_CONTENT
        }
        public int StageNo
        {
            get { return _stageNo; }
            set { _stageNo = value; }
        }

        public int CurrentWave { get { return _currentWave; } }

        public float PassedTime { get { return _passedTime; } }
        public bool AutoBossChallenge { get { return _autoBossChallenge; } }
        public bool BossDefeatIngore { get { return _bossDefeatIngore; } }
        public int NumberOfMonsterKills { get { return _numberOfMonsterKills; } }

        public bool InBattle { get { return _inBattle; } }

        // LEAGUE has no Pause: nothing may run under the picker.
        public bool LeagueUiLocked => _leagueMatchSession.IsActive || _battleContentsType == BattleContentsType.LEAGUE_USER
            || LeagueRunner != null && LeagueRunner.LocksMenus;
        public bool LeagueControlPending => LeagueUiLocked || LeagueRunner != null && LeagueRunner.OwnsBattle;
        /// <summary>
        /// Offline reward presentation waits until a party exists and no league control is pending.
        /// </summary>
        public bool OfflineRewardPresentationReady => _characters != null && !LeagueControlPending;

        /// <summary>
        /// Runner ownership takes priority and defers to the runner; otherwise an active session
        /// decides, and with neither a forfeit is allowed only in a loaded playback that is in
        /// combat.
        /// </summary>
        public bool CanForfeitLeagueMatch => LeagueRunner != null && LeagueRunner.OwnsBattle
            ? LeagueRunner.CanStop
            : _leagueMatchSession.IsActive ? _leagueMatchSession.CanForfeit
            : _battleContentsType == BattleContentsType.LEAGUE_USER && _inBattle;
        /// <summary>
        /// Binding needs both callbacks and the session's consent for this match id; on failure no
        /// handler is changed and false is returned.
        /// </summary>
        public bool BindLeagueMatchControl(string matchId, Action<string, Action<bool>> submitForfeit, Action<string, BattleResult> submitResult)
        {
            if (submitForfeit == null || submitResult == null || !_leagueMatchSession.Begin(matchId)) return false;
            _submitLeagueForfeit = submitForfeit; _submitLeagueResult = submitResult;
            LeagueControlChangedEvent?.Invoke();
            return true;
        }

        /// <summary>
        /// Ends control for the match when the session accepts the completion, clearing both
        /// handlers and notifying listeners.
        /// </summary>
        public bool CompleteLeagueMatchControl(string matchId)
        {
            if (!_leagueMatchSession.Complete(matchId)) return false;
            _submitLeagueForfeit = null; _submitLeagueResult = null;
            LeagueControlChangedEvent?.Invoke();
            return true;
        }

        /// <summary>
        /// With the runner in charge the forfeit goes to its Stop. Without a session, forfeiting
        /// returns straight to the campaign. With a session, combat stops first, then the forfeit
        /// handler runs; true means the request was issued, not that it was committed.
        /// </summary>
        public bool TryForfeitLeagueMatch()
        {
            if (LeagueRunner != null && LeagueRunner.OwnsBattle) return LeagueRunner.Stop();
            if (!CanForfeitLeagueMatch) return false;
            if (!_leagueMatchSession.IsActive)
            {
                GoLeagueBattle(0.5f);
                return true;
            }
            if (!_leagueMatchSession.RequestForfeit()) return false;
            var matchId = _leagueMatchSession.MatchId;
            _inBattle = false;
            cancelHeroPartyPresentation();
            StopAllCoroutines();
            freezeCharactersForTransition();
            LeagueControlChangedEvent?.Invoke();
            try
            {
                // The response may come later; a committed forfeit clears the handlers and resumes
                // the campaign, while a rejected one leaves the session to decide what happens
                // next.
                _submitLeagueForfeit(matchId, committed =>
                {
                    // Responses the session does not accept for this match id are dropped.
                    if (!_leagueMatchSession.ForfeitResponse(matchId, committed)) return;
                    if (committed)
                    {
                        _submitLeagueForfeit = null; _submitLeagueResult = null;
                        GoLeagueBattle(0.5f);
                    }
                    LeagueControlChangedEvent?.Invoke();
                });
            }
            catch (Exception error)
            {
                // A throwing handler is treated as an uncommitted response so the session does not
                // wait for a reply that will not come.
                _leagueMatchSession.ForfeitResponse(matchId, false);
                LeagueControlChangedEvent?.Invoke();
                Debug.LogException(error);
            }
            return true;
        }

        /// <summary>
        /// Sends the match result when the session accepts a submission; combat and monsters stop
        /// first, so later frames cannot change the outcome after it is sent.
        /// </summary>
        void SubmitLeagueMatchResult(BattleResult result)
        {
            if (!_leagueMatchSession.SubmitResult()) return;
            _inBattle = false; freezeCharactersForTransition();
            if (_monsterSpawner != null) _monsterSpawner.BattleFinished();
            LeagueControlChangedEvent?.Invoke();
            _submitLeagueResult(_leagueMatchSession.MatchId, result);
        }

        public bool StageMoveRequested => _stageMoveRequested;

        public bool EventDungeonTimeCheck => _eventDungeonTimeCheck;

        public float CreaturePosAdjustmentValue
        {
            // Returns 1 until adjustCreaturePos has computed a positive value.
            get { return 0f < _creaturePosAdjustmentValue ? _creaturePosAdjustmentValue : 1f; }
        }

        public bool LeagueTimeout => _leagueTimeout;

        /// <summary>
        /// Fraction of the league stage cleared, counting whole groups plus the share of the
        /// current group killed. Example: 4 waves give 5 slots; at group 2 with 2 of 5 monsters
        /// alive the current group is 0.6 done, so (2 + 0.6) / 5 = 0.52.
        /// </summary>
        public float LeagueProgress
        {
            get
            {
                var aliveMonsters = (_monsterSpawner != null) ? _monsterSpawner.GetMonsterCount() : 0;
                var groupSlots = _leagueMonsterWaves + 1; // normal waves + boss
                if (groupSlots <= 0) return 0f;
                var groupProgress = 0f;
                if (_leagueCurrentGroupSize > 0)
                    groupProgress = 1f - ((float)aliveMonsters / (float)_leagueCurrentGroupSize);
                var total = (_leagueGroupIndex + groupProgress) / groupSlots;
                return Mathf.Clamp01(total);
            }
        }

        public LeagueData LeagueData => _leagueData;
        public int EnemyPartyId => _enemyPartyId;
        public int CurrentDifficultyTier => _leagueDifficultyTier;
        public int EnemyPartyRating => _enemyPartyRating;
        public int NumberOfConsecutiveWins => _numberOfConsecutiveWins;

        public double TotalBattlePower => _totalBattlePower;

        /// <summary>
        /// Builds the hero list for the observation calculator, skipping null entries, and stores
        /// the party power in _totalBattlePower as a side effect.
        /// </summary>
        public BattleStaticObservation CaptureLeagueStaticObservation()
        {
            var heroes = new List<BattleObservationHero>();
            if (_characters != null)
                for (var i = 0; i < _characters.Length; i++)
                {
                    var hero = _characters[i];
                    if (hero == null) continue;
                    heroes.Add(new BattleObservationHero { Type = hero.Type, Param = hero.BattleParam, Relics = hero.Relics });
                }
            var observation = BattleObservationCalculator.Compute(heroes);
            _totalBattlePower = observation.PartyPower;
            return observation;
        }

        public BattleContentsType BattleContentsType => _battleContentsType;
        public BattleContentsData BattleContentsData => _contentsData;
        public PropertyStorage LeagueOpponentStorage => _leagueOpponentStorage;
        public static event System.Action AutoChallengeChangedEvent;

        protected override void PreInit()
        {
        }
        protected override void Init()
        {
        }
        protected override void Release()
        {
            // Drops any league battle observation still pending when the singleton is released.
            if (Player.Instance != null) Player.Instance.AbandonLeagueBattleObservation();
        }
        /// <summary>
        /// Wires packet and pet events, sets up both summoner players (the enemy starts with no
        /// storage), resets the party and pet slots, and reserves a LEAGUE start. Online play hands
        /// booting to the league runner; offline play starts at once. Speed detection starts last
        /// and returns early while league control is pending.
        /// </summary>
        void Start()
        {
            ProcessPacket.RecvSuccessPacketEvent += processPacket;
            ProcessPacket.RecvFailPacketEvent += recvFailPacketHandler;
            Player.EquippedPetChangedEvent += updatePet;

            _battleContentsType = BattleContentsType.NONE;
            _reservedBattleContentsType = BattleContentsType.NONE;

            battlePlayers[0].SetStorage(Player.Instance.Storage);
            battlePlayers[0].Init(this, PartyType.HERO, CreatureType.SUMMONER);
            battlePlayers[1].SetStorage(null);
            battlePlayers[1].Init(this, PartyType.ENEMY, CreatureType.SUMMONER);

            _monsterStorage = new PropertyStorage(true);
            ActionSkillDeckProperty monsterActionSkillDeck = new ActionSkillDeckProperty();
            _monsterStorage.AddActionSkillDeck(monsterActionSkillDeck);

            applySpawnYOffset();

            _characters = null;
            _heroPartyRoster.Reset();
            _heroPartyPresentation.Reset();

            _petList = new Pet[2];
            // Pet slots are indexed by (int)PartyType, from HERO to ENEMY inclusive, matching the
            // two-element array.
            for (var type = PartyType.HERO; type < PartyType.ENEMY + 1; ++type)
                _petList[(int)type] = null;

            _monsterSpawner = monsterSpawnObj.GetComponent<MonsterSpawner>();
            _monsterSpawner.SetBattle(this);

            _autoBossChallenge = loadAutoChallengePreference();
            StopAutoChallengeIfActBossBoxesFull();
            _bossDefeatIngore = false;

            _inBattle = false;
            _battleId = 0;

            _totalBattlePower = 0;
            _numberOfConsecutiveWins = 0;

            _reservedBattleContentsType = BattleContentsType.LEAGUE;
            updateBattleState(BattleState.NONE, 0f);
            if (OnlineMode.Enabled && ApiClient.Instance != null)
                ApiClient.Instance.LeagueRunner.Boot(this);
            else StartBattleContents();
            StartCampaignSpeedDetection();
        }

        /// <summary>
        /// Starts the speed-hack detector unless league control is pending or the detector is
        /// already running.
        /// </summary>
        void StartCampaignSpeedDetection()
        {
            if (LeagueControlPending
                || KeepAliveBehaviour<SpeedHackDetector>.Instance != null
                   && KeepAliveBehaviour<SpeedHackDetector>.Instance.IsRunning)
                return;
            SpeedHackDetector.StartDetection(() =>
            {
                // Delayed detector callbacks cannot intercept League.
                if (LeagueUiLocked) return;
                // A detection outside the league lock shows a notice and bans the player; the lock
                // check runs when the callback fires, not when detection started.
                Popup.Notification(DataText.Instance.GetText("UI_TEXT_SPEED_HACE_DETECTION_TITLE"), 0);
                Player.Instance.Ban();
            });
        }
        /// <summary>
        /// Shifts spawn markers once: hero markers by both offsets, monster markers by the Y offset
        /// only; null markers are skipped.
        /// </summary>
        void applySpawnYOffset()
        {
            if (_spawnYOffsetApplied) return;
            _spawnYOffsetApplied = true;
            if (heroPartySpawnPosList != null)
                for (var i = 0; i < heroPartySpawnPosList.Length; i++)
                    if (null == heroPartySpawnPosList[i])
                        continue;
                    else
                    {
                        var tr = heroPartySpawnPosList[i].transform;
                        var pos = tr.localPosition;
                        pos.y += LEAGUE_SPAWN_Y_OFFSET;
                        pos.x += LEAGUE_HERO_SPAWN_X_OFFSET;
                        tr.localPosition = pos;
                    }
            if (monsterPartySpawnPosList != null)
                for (var i = 0; i < monsterPartySpawnPosList.Length; i++)
                    if (null == monsterPartySpawnPosList[i])
                        continue;
                    else
                    {
                        var tr = monsterPartySpawnPosList[i].transform;
                        var pos = tr.localPosition;
                        pos.y += LEAGUE_SPAWN_Y_OFFSET;
                        tr.localPosition = pos;
                    }
        }

        /// <summary>
        /// Scales every marker's X by (16/9) divided by the screen's height/width ratio. Example:
        /// 1080 wide and 2400 tall gives 2.222, so the factor is 0.8 and a marker at x = 2.5 moves
        /// to 2.0. Each call multiplies again.
        /// </summary>
        void adjustCreaturePos()
        {
            _baseScreenRatio = 16f / 9f;

            var aspectRatio = (float)Screen.height / (float)Screen.width;
            _creaturePosAdjustmentValue = _baseScreenRatio / aspectRatio;

            // 캐릭터 위치 보정
            for (var i = 0; i < heroPartySpawnPosList.Length; i++)
            {
                var pos = heroPartySpawnPosList[i].transform.localPosition;
                pos.x *= _creaturePosAdjustmentValue;
                heroPartySpawnPosList[i].transform.localPosition = pos;
            }

            // 몬스터 위치 보정
            for (var i = 0; i < monsterPartySpawnPosList.Length; i++)
            {
                var pos = monsterPartySpawnPosList[i].transform.localPosition;
                pos.x *= _creaturePosAdjustmentValue;
                monsterPartySpawnPosList[i].transform.localPosition = pos;
            }

            // 캐릭터 탑 위치 보정
            for (var i = 0; i < heroPartyTowerSpawnPosList.Length; i++)
            {
                var pos = heroPartyTowerSpawnPosList[i].transform.localPosition;
                pos.x *= _creaturePosAdjustmentValue;
                heroPartyTowerSpawnPosList[i].transform.localPosition = pos;
            }

            // 몬스터 탑 위치 보정
            for (var i = 0; i < monsterPartyTowerSpawnPosList.Length; i++)
            {
                var pos = monsterPartyTowerSpawnPosList[i].transform.localPosition;
                pos.x *= _creaturePosAdjustmentValue;
                monsterPartyTowerSpawnPosList[i].transform.localPosition = pos;
            }

            // 캐릭터 수비전 위치 보정
            for (var i = 0; i < heroPartyDefensiveSpawnPosList.Length; i++)
            {
                var pos = heroPartyDefensiveSpawnPosList[i].transform.localPosition;
                pos.x *= _creaturePosAdjustmentValue;
                heroPartyDefensiveSpawnPosList[i].transform.localPosition = pos;
            }

            // Pet 위치 보정
            for (var type = PartyType.HERO; type < PartyType.ENEMY + 1; ++type)
            {
                var pos = petObjList[(int)type].transform.localPosition;
                pos.x *= _creaturePosAdjustmentValue;
                petObjList[(int)type].transform.localPosition = pos;
            }
        }

        /// <summary>
        /// Handles server replies for raid results, tower results and the offline league-user
        /// opponent; other protocols are ignored.
        /// </summary>
        private void processPacket(PROTOCOL protocol, FreeNet.CPacket msg)
        {
            switch (protocol)
            {
                case PROTOCOL.RaidResultRes:
                    {
                        var recvPacket = msg.pop_object<RaidResultSuccessResPacket>();
                        // The stored best becomes the larger of the old best and this raid's
                        // damage, while the current damage is always this raid's.
                        if (Player.Instance.Storage.RaidRankingProp.MaxDamage < recvPacket.Damage)
                            Player.Instance.Storage.UpdateRaidInfo(recvPacket.Damage, recvPacket.Damage);
                        else
                            Player.Instance.Storage.UpdateRaidInfo(recvPacket.Damage, Player.Instance.Storage.RaidRankingProp.MaxDamage);

                        // 레이드 보상 추가
                        if (1 < Player.Instance.AbilityOpt.RaidChallengeRewardUp)
                            recvPacket.RewardDiamond = (long)(recvPacket.RewardDiamond * Player.Instance.AbilityOpt.RaidChallengeRewardUp);

                        var vipRaidRewardUp = Player.Instance.GetVipBenefits(AbilityType.RAID_CHALLENGE_REWARD_UP);
                        if (0 < vipRaidRewardUp)
                            recvPacket.RewardDiamond = (long)(recvPacket.RewardDiamond * (1 + vipRaidRewardUp));

                        if (RaidResultEvent != null)
                            RaidResultEvent(recvPacket.Damage, recvPacket.RewardDiamond);
                    }
                    break;

                case PROTOCOL.TowerResultRes:
                    {
                        var recvPacket = msg.pop_object<TowerResultResPacket>();

                        // Same two-stage bonus as raids: the ability multiplier above 1, then 1 +
                        // the VIP bonus.
                        if (1 < Player.Instance.AbilityOpt.TowerRewardUp)
                            recvPacket.Reward.Value *= Player.Instance.AbilityOpt.TowerRewardUp;

                        var vipRewardUp = Player.Instance.GetVipBenefits(AbilityType.TOWER_REWARD_UP);
                        if (0 < vipRewardUp)
                            recvPacket.Reward.Value = (long)(recvPacket.Reward.Value * (1 + vipRewardUp));

                        if (TowerResultEvent != null)
                            TowerResultEvent(recvPacket.Score, recvPacket.Reward);
                    }
                    break;

                case PROTOCOL.RequestLeagueBattleRes:
                    {
                        // Online play gets league opponents elsewhere, so this reply is ignored
                        // there.
                        if (OnlineMode.Enabled) break;
                        var recvPacket = msg.pop_object<RequestLeagueBattleSuccessResPacket>();
                        _leagueOpponentStorage = recvPacket.TargetPropertyStorage;
                        battlePlayers[1].SetStorage(_leagueOpponentStorage);
                        battlePlayers[1].Init(this, PartyType.ENEMY, CreatureType.SUMMONER);
                        // Moves the state machine so the next processStep starts the league-user
                        // fight with the opponent just stored.
                        _battleState = BattleState.INIT_BATTLE_CONTENT;
                    }
                    break;
            }
        }

        /// <summary>
        /// An empty ranking means no opponent was found, so the next start falls back to a campaign
        /// league stage.
        /// </summary>
        void recvFailPacketHandler(PACKET_RESULT result)
        {
            if (result == PACKET_RESULT.RANKING_EMPTY)
            {
                _reservedBattleContentsType = BattleContentsType.LEAGUE;
                _battleState = BattleState.INIT_BATTLE_CONTENT;
            }
        }

        public void KillMonster() { System.Threading.Interlocked.Increment(ref _numberOfMonsterKills); }

        /// <summary>
        /// Ignores non-positive values and clamps at long.MaxValue; e.g. with the total at
        /// long.MaxValue - 3, adding 10 gives long.MaxValue.
        /// </summary>
        public void AddLeagueStageGold(long value)
        {
            if (value <= 0) return;
            _leagueStageGoldEarned = _leagueStageGoldEarned >= long.MaxValue - value ? long.MaxValue : _leagueStageGoldEarned + value;
        }

        void requestHeroPartyReconciliation() { _heroPartyPresentation.InvalidateDesiredRoster(); }

        /// <summary>
        /// Reads the saved formation and inactive mask, marks the roster stale, rebuilds the party,
        /// then puts members on the markers.
        /// </summary>
        void ensurePartySize()
        {
            if (Player.Instance != null && Player.Instance.Storage != null)
            {
                _heroPartyRoster.SetDesiredFormation(Player.Instance.Storage.HeroFormationOrder, Player.Instance.Storage.HeroInactiveMask);
                requestHeroPartyReconciliation();
            }
            reconcileHeroPartyAtBattleStart();
            applyHeroPartyFormation(_characters);
        }

        /// <summary>
        /// Rebuilds _characters from the desired order. It does nothing while a portal entrance
        /// runs or when the roster is current, and returns early when the player, Earth, the pool
        /// or the markers are missing.
        /// </summary>
        void reconcileHeroPartyAtBattleStart()
        {
            if (!_heroPartyPresentation.CanReconcile || !_heroPartyPresentation.NeedsReconcile) return;
            if (null == Player.Instance || Player.Instance.Storage == null) return;
            if (null == Earth || null == ObjectPool.Instance) return;
            var formationMarkers = getHeroFormationMarkers(BattleContentsType);
            if (formationMarkers == null) return;

            var desiredRevision = _heroPartyPresentation.DesiredRevision;
            // The party is capped at five and at the number of markers for the current content.
            var desiredPartySize = Math.Min(5, formationMarkers.Length);
            var desiredParty = new List<Soldier>(desiredPartySize);
            var insertedBattleUnits = new HashSet<BattleUnit>();
            var spawnFailed = false;
            foreach (var type in _heroPartyRoster.DesiredOrderSnapshot())
            {
                if (desiredParty.Count >= desiredPartySize) break;
                // Classes that are locked, marked inactive or have no equipped hero are skipped;
                // e.g. with an order of three classes and the second inactive, the party holds the
                // first and third.
                if (!Player.Instance.IsClassUnlocked(type) || !_heroPartyRoster.IsActive(type) || Player.Instance.Storage.GetEquippedHero(type) == null) continue;
                // Cached members are reused; new ones are spawned and inactive ones reactivated,
                // and both are noted so the unit list can take them in.
                if (!_heroPartyRoster.TryGetMember(type, out var member))
                {
                    member = spawnPartyMember(type);
                    if (null == member)
                    {
                        // A failed spawn leaves the revision unapplied so the next reconcile
                        // retries, while the members that did spawn are still used.
                        spawnFailed = true;
                        continue;
                    }
                    _heroPartyRoster.AddMember(type, member);
                    insertedBattleUnits.Add(member.GetComponent<BattleUnit>());
                }
                else if (!member.gameObject.activeSelf)
                {
                    member.gameObject.SetActive(true);
                    insertedBattleUnits.Add(member.GetComponent<BattleUnit>());
                }
                desiredParty.Add(member);
            }

            var nextArray = desiredParty.ToArray();
            // The party counts as changed when the length differs or any slot holds a different
            // object; equal contents keep the current array.
            var changed = _characters == null || _characters.Length != nextArray.Length;
            if (!changed)
                for (var i = 0; i < nextArray.Length; i++)
                    if (!ReferenceEquals(_characters[i], nextArray[i])) { changed = true; break; }
            if (changed)
            {
                var previousMembers = _characters;
                _characters = nextArray;
                synchronizeLiveHeroBattleUnits(insertedBattleUnits);
                // A retired member remains on Main until its death or exhausted revival policy says otherwise.
                if (previousMembers != null)
                    for (var i = 0; i < previousMembers.Length; i++)
                    {
                        var formerMember = previousMembers[i];
                        if (formerMember == null || desiredParty.Contains(formerMember)) continue;
                        formerMember.SetHpBarVisible(false);
                        formerMember.gameObject.SetActive(false);
                    }
            }
            if (!spawnFailed) _heroPartyPresentation.MarkReconciled(desiredRevision);
        }

        /// <summary>
        /// Spawns a pooled hero under Earth for a class. It returns null when the class index is
        /// out of range, no hero is equipped, the pool yields nothing, or the object has no
        /// Soldier; in the last case the object goes back to the pool.
        /// </summary>
        Soldier spawnPartyMember(CreatureType type)
        {
            var classIndex = (int)type - 1;
            if (classIndex < 0 || classIndex >= HERO_PREFABS.Length) return null;
            var equipped = Player.Instance.Storage.GetEquippedHero(type);
            if (equipped == null) return null;
            var go = ObjectPool.Instance.GetObject(HERO_PREFABS[classIndex], Earth.transform);
            if (null == go) return null;
            var member = go.GetComponent<Soldier>();
            if (null == member) { ObjectPool.Instance.ReleaseObject(go); return null; }
            member.RegisterEvent();
            member.Init(this, type, equipped.DataId, true, false);
            return member;
        }

        /// <summary>
        /// Rebuilds the "Character" list in party order, taking only units already listed or just
        /// spawned or reactivated; a member removed earlier, for example after dying, is not added
        /// back.
        /// </summary>
        void synchronizeLiveHeroBattleUnits(HashSet<BattleUnit> newlySpawnedUnits)
        {
            lock (_objectLock)
            {
                if (!_battleUnitList.TryGetValue("Character", out var units))
                {
                    units = new List<BattleUnit>();
                    _battleUnitList.Add("Character", units);
                }
                var priorUnits = new HashSet<BattleUnit>(units);
                units.Clear();
                foreach (var member in _characters)
                {
                    var unit = member.GetComponent<BattleUnit>();
                    if (priorUnits.Contains(unit) || newlySpawnedUnits.Contains(unit)) units.Add(unit);
                }
            }
        }

        /// <summary>
        /// Tower and defensive content use their own markers when assigned; anything else, or a
        /// missing list, uses the standard hero markers.
        /// </summary>
        GameObject[] getHeroFormationMarkers(BattleContentsType contentsType)
        {
            if (BattleContentsType.TOWER == contentsType && heroPartyTowerSpawnPosList != null)
                return heroPartyTowerSpawnPosList;
            if (BattleContentsType.DEFENSIVE_BATTLE == contentsType && heroPartyDefensiveSpawnPosList != null)
                return heroPartyDefensiveSpawnPosList;
            return heroPartySpawnPosList;
        }

        /// <summary>
        /// Pairs member i with marker i and snaps it there; members past the last marker keep their
        /// position, and null members or markers are skipped.
        /// </summary>
        void applyHeroPartyFormation(Soldier[] members)
        {
            if (members == null)
                return;
            var formationMarkers = getHeroFormationMarkers(BattleContentsType);
            if (formationMarkers == null)
                return;

            var immovableDefensiveHeroes = BattleContentsType.DEFENSIVE_BATTLE == BattleContentsType;
            var count = Math.Min(members.Length, formationMarkers.Length);
            for (var i = 0; i < count; i++)
            {
                var character = members[i];
                if (null == character) continue;
                var spawnPoint = formationMarkers[i];
                if (null == spawnPoint) continue;
                // Defensive battle heroes are locked in place; other content clears the flag on
                // each placed member.
                character.Immovable = immovableDefensiveHeroes;
                character.ResetPos(spawnPoint.transform.localPosition);
            }
        }

        /// <summary>
        /// Prepares a content: sets the type, resets kill and gold totals and Earth, sets the
        /// countdown, and picks the stage and enemy. Returns before the party and map are built
        /// when league data, the boss party or the next promotion is missing.
        /// </summary>
        void initBattle(BattleContentsType contentsType)
        {
            _leagueTimeout = false;
            _battleContentsType = contentsType;
            _reservedBattleContentsType = BattleContentsType.NONE;


            if (BattleContentsType.LEAGUE == _battleContentsType)
            {
                _autoBossChallenge = loadAutoChallengePreference();
                StopAutoChallengeIfActBossBoxesFull();
            }
            else
            {
                _autoChallengeRetries.Reset();
            }

            System.Threading.Interlocked.Exchange(ref _numberOfMonsterKills, 0);
            _leagueStageGoldEarned = 0L;
            // 리그 스테이지 시작 시 에스콤(집) 위치 초기화 — 배경이 몬스터 진행에 따라 좌측으로 자연스럽게 이동하도록
            Earth.transform.localPosition = Vector3.zero;

            // Countdown lengths per content: raid 45 s, devils world and defensive 30 s, dungeon
            // and plunder 20 s, tower 40 s, and 10 s for the rest.
            if (BattleContentsType.RAID == _battleContentsType)
            {
                _passedTime = REVIVE_SECONDS;
            }
            else if (BattleContentsType.DEVILS_WORLD == _battleContentsType || BattleContentsType.DEFENSIVE_BATTLE == _battleContentsType)
            {
                _passedTime = 30f;
            }
            else if (BattleContentsType.DUNGEON == _battleContentsType || BattleContentsType.DIMENSION_PLUNDER == _battleContentsType)
            {
                _passedTime = 20f;
            }
            else if (BattleContentsType.TOWER == _battleContentsType)
            {
                _passedTime = 40f;
            }
            else
            {
                _passedTime = 10f;
            }

            if (BattleContentsType.LEAGUE == _battleContentsType)
            {
                int maxStage;
                int monsterPartyId;

                // Stored difficulty is clamped to a released tier, and the clamped value is
                // written back only when it differs.
                var reservedDifficulty = DataGame.Instance.clientStoredData.ReservedIntValues[1];
                _leagueDifficultyTier = LeagueStage.ClampReleasedDifficulty(reservedDifficulty);

                if (reservedDifficulty != _leagueDifficultyTier)
                {
                    DataGame.Instance.clientStoredData.ReservedIntValues[1] = _leagueDifficultyTier;
                    DataGame.Instance.SaveClientStoredData();
                }

                var myRating = Player.Instance.Storage.RankingProp.Rating;
                _leagueData = DataGame.Instance.CommonData.GetLeague(myRating);
                if (_leagueData == null) return;

                // 적 파티는 레이팅 구간에 맞는 대표 파티를 그대로 사용하고, 스테이지 진행도와 난이도에 따라 순환한다.
                _enemyPartyId = UnityEngine.Random.Range(_leagueData.StartPartyId, _leagueData.EndPartyId + 1);

                // Stored stage is kept within 1 to 40.
                maxStage = DataGame.Instance.clientStoredData.ReservedIntValues[0];
                if (maxStage < 1)
                    maxStage = 1;
                if (maxStage > 40)
                    maxStage = 40;

                if (LeagueStage.IsActBossStage(maxStage))
                {
                    int boss_difficulty = CurrentDifficultyTier;
                    // 혹시 아이템이 없다면 해당 스테이지보다 1단계 낮춰 자동 재설정
                    if (null == Player.Instance || !Player.Instance.HasActBossEntryItem(boss_difficulty))
                    {
                        maxStage = Mathf.Max(1, maxStage - 1);
                        DataGame.Instance.clientStoredData.ReservedIntValues[0] = maxStage;
                        DataGame.Instance.SaveClientStoredData();
                        Popup.Notification(DataText.Instance.GetText("TEXT_NEED_ACT_BOSS_KEY"), 0);
                    }
                }

                _enemyPartyId = maxStage;
                monsterPartyId = LeagueStage.GetBossPartyId(_enemyPartyId);

                var bossParty = DataGame.Instance.CommonData.GetMonsterParty(monsterPartyId);
                if (bossParty == null) return;

                // Opponent rating is drawn from the league's range narrowed to the player's rating
                // minus and plus the server scopes; e.g. league 1000–1500, rating 1200, scopes 100
                // and 150 give 1100–1350.
                int ratingMin = _leagueData.StartingRating;
                var minLimit = (int)DataGame.Instance.CommonData.GetRuleServer("PVP_ENEMY_STARTING_RATING_SCOPE");
                if (ratingMin < (myRating - minLimit)) ratingMin = myRating - minLimit;

                int ratingMax = _leagueData.EndRating;
                var maxLimit = (int)DataGame.Instance.CommonData.GetRuleServer("PVP_ENEMY_END_RATING_SCOPE");
                if ((myRating + maxLimit) < ratingMax) ratingMax = myRating + maxLimit;

                _enemyPartyRating = UnityEngine.Random.Range(ratingMin, ratingMax + 1);

                _stageNo = LeagueStage.GetBattleContentsId(_enemyPartyId, CurrentDifficultyTier);

                // The enemy deck is emptied every stage, so a summoner skill from an earlier stage
                // cannot carry over.
                _monsterStorage.ClearSkill();
                for (var i = 0; i < 4; ++i)
                    _monsterStorage.UpdateActionSkillDeckSlot(0, i, (short)0);

                var summonerProb = _leagueData.SummonerSkillProb; // summoner skill probability %
                // The summoner skill is granted on a roll below the league's percentage and fills
                // the first deck slot; a zero skill id leaves the deck empty.
                if (GameUtil.Random(0, 100) < summonerProb)
                {
                    var skillIndex = GameUtil.Random(0, _leagueData.SummonerSkillIdList.Count);
                    var skillDataId = _leagueData.SummonerSkillIdList[skillIndex];
                    if (0 < skillDataId)
                    {
                        var skillProperty = new SkillProperty
                        {
                            UserNo = 0,
                            Type = (short)CreatureType.SUMMONER,
                            DataId = skillDataId,
                            Count = 1,
                            Level = (short)_leagueData.SummonerSkillLevel,
                            TranscendenceLevel = 7
                        };
                        _monsterStorage.AddSkill(skillProperty);
                        _monsterStorage.UpdateActionSkillDeckSlot(0, 0, (short)skillDataId);
                    }
                }

                battlePlayers[1].SetStorage(_monsterStorage);
                battlePlayers[1].Init(this, PartyType.ENEMY, CreatureType.SUMMONER);
            }
            else if (BattleContentsType.LEAGUE_USER == _battleContentsType)
            {
                var myRating = Player.Instance.Storage.RankingProp.Rating;
                _leagueData = DataGame.Instance.CommonData.GetLeague(myRating);
                if (_leagueData == null) return;

                _enemyPartyRating = _leagueOpponentStorage.RankingProp.Rating;

                _stageNo = 1;

                // League-user stage number is rating divided by the server scope, and 1 below it;
                // e.g. rating 2500 with a scope of 500 gives stage 5.
                var dividedValue = (int)DataGame.Instance.CommonData.GetRuleServer("RATING_SCOPE_FOR_MONSTER_PARTY");
                if (dividedValue <= myRating)
                    _stageNo = myRating / dividedValue;
            }
            else if (BattleContentsType.DUNGEON == _battleContentsType || BattleContentsType.RAID == _battleContentsType || BattleContentsType.TOWER == _battleContentsType || BattleContentsType.DEFENSIVE_BATTLE == _battleContentsType || BattleContentsType.DIMENSION_PLUNDER == _battleContentsType || BattleContentsType.EVENT_DUNGEON == _battleContentsType || BattleContentsType.DEVILS_WORLD == _battleContentsType)
            {
                // These contents take their stage from the battle id that ChallengeBoss stored.
                _stageNo = _battleId;
            }
            else if (BattleContentsType.PROMOTION == _battleContentsType)
            {
                var nextPromotionId = Player.Instance.GetNextPromotionId();
                if (nextPromotionId == 0) return;

                var data = DataGame.Instance.CommonData.GetMilitaryRank(nextPromotionId);
                _stageNo = data.BattleId;

                // 승급 전투
            }

            ensurePartySize();
            // Damage totals are zeroed here so per-fight sums such as raid damage start from zero.
            foreach (var character in _characters)
            {
                character.TotalAttackDamage = 0;
                character.TotalDamageReceived = 0;
            }
            _contentsData = DataGame.Instance.CommonData.GetBattleContentsData(_stageNo);

            // League-user fights use their own spawner content; everything else takes it from the
            // battle contents data.
            if (BattleContentsType.LEAGUE_USER == _battleContentsType)
                _monsterSpawner.SetData(GameStruct.ContentsType.LEAGUE_USER);
            else
                _monsterSpawner.SetData(_contentsData.ContentsType);

            updatePet();
            adjustPetPos();
            changePetState((int)PartyType.HERO, CreatureState.IDLE);

            if (BattleContentsType.LEAGUE_USER == _battleContentsType)
                changePetState((int)PartyType.ENEMY, CreatureState.IDLE);

            // Cleared before the map coroutine starts so Progress coroutines wait for the new map,
            // not the old one.
            _mapIsLoaded = false;
            StartCoroutine(updateMap());

            if (BattleChangedEvent != null)
                BattleChangedEvent(_battleContentsType);
        }

        /// <summary>
        /// Places the tower map at a fixed position, activates it and caches its scrollers with
        /// scrolling off; Update turns scrolling on while heroes move.
        /// </summary>
        void updateParallaxBackgroundScroll()
        {
            if (null == _map)
                return;

            var new_pos = _map.transform.localPosition;
            new_pos.x = 1.19f;
            new_pos.y = 3.2f;
            _map.transform.localPosition = new_pos;
            _map.SetActive(true);

            _parallaxBackgroundScroll = _map.GetComponents<BackgroundScroll>();
            var count = 0;
            foreach (var b in _parallaxBackgroundScroll)
            {
                b.Scrolling = false;
                count++;
            }
        }

        /// <summary>
        /// Releases the old map and loads the content's prefab from the pool, creating the pool and
        /// loading in its callback when the pool has none, then waits until the map exists. Only
        /// league maps refresh the cached scrollers here, and _mapIsLoaded is set last.
        /// </summary>
        System.Collections.IEnumerator updateMap()
        {
            if (null != _map)
            {
                ObjectPool.Instance.ReleaseObject(_map);
                _map = null;
            }

            if (BattleContentsType.TOWER == _battleContentsType)
            {
                // Tower data is looked up by the last two digits of the stage, e.g. stage 305
                // gives id 5.
                var id = _stageNo % 100;
                var dimensionData = DataGame.Instance.CommonData.GetDimensionTowerData(id);
                if (dimensionData != null)
                {
                    _map = ObjectPool.Instance.GetObject(dimensionData.MapPrefab, transform);
                    if (null == _map)
                    {
                        ObjectPool.Instance.CreatePool(dimensionData.MapPrefab, 1,
                            () =>
                            {
                                _map = ObjectPool.Instance.GetObject(dimensionData.MapPrefab, transform);
                                updateParallaxBackgroundScroll();
                            });
                    }
                    else
                        updateParallaxBackgroundScroll();
                }
            }
            else
            {
                string prefabName = "";

                if (BattleContentsType.LEAGUE == _battleContentsType)
                {
                    var data = DataGame.Instance.CommonData.GetMapData(_enemyPartyId);
                    prefabName = data.PrefabName;
                    // League maps with no prefab name fall back to a default map.
                    if (string.IsNullOrEmpty(prefabName))
                        prefabName = "Map_1_1";
                }
                else if (BattleContentsType.LEAGUE_USER == _battleContentsType)
                {
                    var data = DataGame.Instance.CommonData.GetMapData(_leagueData.MapId);
                    prefabName = data.PrefabName;
                }
                else if (BattleContentsType.DUNGEON == _battleContentsType)
                {
                    var data = DataGame.Instance.CommonData.GetDungeonDataByBattleId(_stageNo);
                    var mapData = DataGame.Instance.CommonData.GetMapData(data.MapId);
                    prefabName = mapData.PrefabName;
                }
                else if (BattleContentsType.RAID == _battleContentsType)
                {
                    var data = DataGame.Instance.CommonData.GetRaidDataByBattleId(_stageNo);
                    var mapData = DataGame.Instance.CommonData.GetMapData(data.MapId);
                    prefabName = mapData.PrefabName;
                }
                else if (BattleContentsType.DEFENSIVE_BATTLE == _battleContentsType)
                {
                    var data = DataGame.Instance.CommonData.GetDefensiveBattleDataByBattleId(_stageNo);
                    var mapData = DataGame.Instance.CommonData.GetMapData(data.MapId);
                    prefabName = mapData.PrefabName;
                }
                else if (BattleContentsType.DIMENSION_PLUNDER == _battleContentsType)
                {
                    var data = DataGame.Instance.CommonData.GetDimensionPlunderDataByBattleId(_stageNo);
                    var mapData = DataGame.Instance.CommonData.GetMapData(data.MapId);
                    prefabName = mapData.PrefabName;
                }
                else if (BattleContentsType.PROMOTION == _battleContentsType)
                {
                    var id = Player.Instance.GetNextPromotionId();
                    var data = DataGame.Instance.CommonData.GetMilitaryRank(id);
                    var mapData = DataGame.Instance.CommonData.GetMapData(data.MapId);
                    prefabName = mapData.PrefabName;
                }
                else if (BattleContentsType.DEVILS_WORLD == _battleContentsType)
                {
                    var mapData = DataGame.Instance.CommonData.GetMapData(7);
                    prefabName = mapData.PrefabName;
                }

                _map = ObjectPool.Instance.GetObject(prefabName, mapBackgroundObj.transform);
                if (null == _map)
                {
                    ObjectPool.Instance.CreatePool(prefabName, 1,
                        () =>
                        {
                            _map = ObjectPool.Instance.GetObject(prefabName, mapBackgroundObj.transform);
                            _map.transform.localScale = Vector3.one;
                            _map.SetActive(true);
                        });
                }
                else
                {
                    _map.transform.localScale = Vector3.one;
                    _map.SetActive(true);
                }
            }
            // Covers both the direct load and the pool-creation callback, whichever sets _map.
            yield return new WaitUntil(() => null != _map);

            if (BattleContentsType.LEAGUE == _battleContentsType
                || BattleContentsType.LEAGUE_USER == _battleContentsType)
            {
                _parallaxBackgroundScroll = _map.GetComponents<BackgroundScroll>();
                if (_parallaxBackgroundScroll != null)
                    foreach (var b in _parallaxBackgroundScroll)
                        b.Scrolling = false;
            }

            _mapIsLoaded = true;
        }

        /// <summary>
        /// Reads the first member's state, so it needs a non-empty party.
        /// </summary>
        public CreatureState GetState() { return _characters[0].State; }

        public Soldier GetCharacter()
        {
            if (_characters == null)
                return null;
            return _characters[0];
        }

        public Vector2 GetMapLeftBottom() { return mapLeftBottom; }

        public Vector2 GetMapRightTop() { return mapRightTop; }

        /// <summary>
        /// Creates the tag's list on first use, then adds under _objectLock.
        /// </summary>
        public void AddBattleUnit(string targetTag, BattleUnit unit)
        {
            if (!_battleUnitList.ContainsKey(targetTag))
            {
                var list = new List<BattleUnit>();
                _battleUnitList.Add(targetTag, list);
            }

            lock (_objectLock)
            {
                _battleUnitList[targetTag].Add(unit);
            }
        }

        /// <summary>
        /// Checks at most the first five "Character" entries and stops at the first index with no
        /// unit.
        /// </summary>
        public BattleUnit GetHeroBattleUnit(CreatureType type)
        {
            if (!_battleUnitList.ContainsKey("Character"))
                return null;

            for (var i = 0; i < 5; i++)
            {
                var unit = GetBattleUnit("Character", i);
                if (null == unit) break;
                if (unit.Type == type)
                    return unit;
            }
            return null;
        }

        public BattleUnit GetBattleUnit(string targetTag, int index)
        {
            if (!_battleUnitList.ContainsKey(targetTag))
                return null;
            if (_battleUnitList[targetTag].Count <= index)
                return null;
            return _battleUnitList[targetTag][index];
        }

        /// <summary>
        /// Matches on InstanceId and returns the first hit, or null when the tag or unit is absent.
        /// </summary>
        public BattleUnit GetBattleUnitByInstanceId(string targetTag, long instanceId)
        {
            if (!_battleUnitList.ContainsKey(targetTag))
                return null;
            for (var i = 0; i < _battleUnitList[targetTag].Count; ++i)
            {
                if (_battleUnitList[targetTag][i].InstanceId == instanceId)
                {
                    return _battleUnitList[targetTag][i];
                }
            }
            return null;
        }

        public int GetBattleUnitCount(string targetTag)
        {
            if (!_battleUnitList.ContainsKey(targetTag))
                return 0;
            return _battleUnitList[targetTag].Count;
        }

        /// <summary>
        /// Removes the first unit with a matching InstanceId. During playback its damage is banked
        /// in the retired totals first, and skills attached to it are removed before the list
        /// entry.
        /// </summary>
        public void RemoveBattleUnit(string targetTag, BattleUnit unit)
        {
            if (!_battleUnitList.ContainsKey(targetTag))
                return;
            for (var i = 0; i < _battleUnitList[targetTag].Count; ++i)
            {
                if (_battleUnitList[targetTag][i].InstanceId == unit.InstanceId)
                {
                    if (HasLeaguePlayback)
                    {
                        if (targetTag == "Character") leagueOwnRetiredDamage += unit.TotalAttackDamage;
                        else if (targetTag == "Monster") leagueEnemyRetiredDamage += unit.TotalAttackDamage;
                    }
                    // Bounded attachments follow the combatant's normal lifecycle.
                    SkillManager.Instance?.RemoveSkillsAttachedTo(unit);
                    lock (_objectLock)
                    {
                        _battleUnitList[targetTag].RemoveAt(i);
                    }
                    return;
                }
            }
        }

        public void ClearBattleUnit(string targetTag)
        {
            if (!_battleUnitList.ContainsKey(targetTag))
                return;
            lock (_objectLock)
            {
                _battleUnitList[targetTag].Clear();
            }
        }

        /// <summary>
        /// Syncs both pets with their equipped ids, skipped during playback. A pet whose id is
        /// unchanged is restored in place; otherwise the old one is removed and a new one is
        /// spawned at its slot's origin.
        /// </summary>
        void updatePet()
        {
            if (HasLeaguePlayback) return;
            for (var type = PartyType.HERO; type < PartyType.ENEMY + 1; ++type)
            {
                var partyType = (int)type;
                var petId = 0;

                if ((int)PartyType.HERO == (int)type)
                {
                    petId = Player.Instance.Storage.GetEquippedPetId();
                }
                else
                {
                    // The enemy pet exists only in league-user fights with opponent data;
                    // otherwise the id stays 0 and any enemy pet is removed.
                    if (BattleContentsType.LEAGUE_USER == _battleContentsType && _leagueOpponentStorage != null)
                        petId = _leagueOpponentStorage.GetEquippedPetId();
                }

                if (0 < petId && null != _petList[partyType] && _petList[partyType].PetId == petId)
                {
                    _petList[partyType].RestoreForCampaign();
                    continue;
                }

                if (null != _petList[partyType])
                {
                    _petList[partyType].RemovePet();
                    _petList[partyType] = null;
                }

                if (petId != 0)
                {
                    var petData = DataGame.Instance.CommonData.GetPetData(petId);
                    if (petData != null)
                    {
                        var go = ObjectPool.Instance.GetObject(petData.Prefab, petObjList[partyType].transform);
                        if (null == go)
                            continue;

                        var pos = go.transform.localPosition;
                        pos.x = 0f;
                        pos.y = 0f;
                        go.transform.localPosition = pos;
                        _petList[partyType] = go.GetComponent<Pet>();
                        // Dragon pets are recognized by a case-insensitive prefix on the prefab
                        // path.
                        var isDragonPet = !string.IsNullOrEmpty(petData.Prefab)
                            && petData.Prefab.StartsWith("Pet/Dragon", StringComparison.OrdinalIgnoreCase);
                        _petList[partyType].Init(type, petId, petData.SupporterDlc, isDragonPet);
                        changePetState(partyType, CreatureState.IDLE);
                    }
                }
            }
        }

        void changePetState(int petIndex, CreatureState state)
        {
            // Hero pet changes are recorded and the scroll hold is cleared, so the run or idle
            // choice restarts from the new state.
            if (petIndex == 0) { _petHeroState = state; _petMapScrollHoldUntil = float.NegativeInfinity; }
            if (null == _petList[petIndex])
                return;
            _petList[petIndex].ChangeState(state);
        }

        void changePetAnimation(int petIndex, MonsterAnimations anim)
        {
            if (null == _petList[petIndex])
                return;
            _petList[petIndex].SetAnimation(anim);
        }

        /// <summary>
        /// Moves both pets by a content offset: -1.45 for tower, 0.4 for defensive, 0 otherwise.
        /// </summary>
        void adjustPetPos()
        {
            var offsetX = 0f;

            if (BattleContentsType.TOWER == BattleContentsType)
                offsetX = -1.45f;
            else if (BattleContentsType.DEFENSIVE_BATTLE == BattleContentsType)
                offsetX = 0.4f;

            for (var type = PartyType.HERO; type < PartyType.ENEMY + 1; ++type)
            {
                var partyType = (int)type;
                if (null != _petList[partyType])
                    _petList[partyType].UpdatePos(0f, offsetX);
            }
        }

        /// <summary>
        /// Reserves another content and starts the change. Requests for league-user, or for the
        /// content already reserved or running, are ignored; leaving a league stage drops its
        /// observation, and auto challenge is turned off except for hunting boss.
        /// </summary>
        public void ChallengeBoss(BattleContentsType type, int battleId = 0)
        {
            if (type == BattleContentsType.LEAGUE_USER)
                return;

            if (_reservedBattleContentsType == type)
                return;

            if (_battleContentsType == type)
                return;

            if (_battleContentsType == BattleContentsType.LEAGUE && Player.Instance != null)
                Player.Instance.AbandonLeagueBattleObservation();

            _reservedBattleContentsType = type;

            if (BattleContentsType.HUNTING_BOSS != _reservedBattleContentsType)
                RepeatBossChallenge(false);

            _inBattle = false;
            _battleId = battleId;
            cancelHeroPartyPresentation();
            StopAllCoroutines();

            freezeCharactersForTransition();

            // No delay: the next processStep raises StageFinishedEvent, waits 0.8 s, then starts
            // the reserved content.
            updateBattleState(BattleState.FINISH_STAGE, 0f);
        }

        void freezeCharactersForTransition()
        {
            // Scrolling stops first so the map does not drift while heroes are idled in place.
            if (_parallaxBackgroundScroll != null)
                foreach (var scroller in _parallaxBackgroundScroll)
                    if (null != scroller) scroller.Scrolling = false;

            // 파티 퇴장 애니메이션은 필요 없으므로, 생존 캐릭터를 제자리 IDLE로 고정한다.
            // ChangeState(DEAD)는 AnimateDead 내 DOJump/DOLocalMoveX를 시작해 캐릭터가 점프하며 사라지는 버그의 원인이므로 사용하지 않는다.
            if (_characters == null)
                return;
            foreach (var character in _characters)
            {
                if (null == character || character.IsDied()) continue;
                character.ChangeState(CreatureState.IDLE, true);
            }
        }

        /// <summary>
        /// Reserves a league stage and restarts through the state machine after startDelay; e.g. a
        /// delay of 0.5 s reaches FINISH_STAGE after 0.5 s and the new stage starts about 0.8 s
        /// later. It does nothing while league control is held.
        /// </summary>
        public void GoLeagueBattle(float startDelay = 0f)
        {
            if (_leagueMatchSession.IsActive || LeagueRunner != null && LeagueRunner.OwnsBattle) return;
            if (null == KeepAliveBehaviour<SpeedHackDetector>.Instance || !KeepAliveBehaviour<SpeedHackDetector>.Instance.IsRunning)
                StartCampaignSpeedDetection();
            if (_battleContentsType == BattleContentsType.LEAGUE && null != Player.Instance)
            {
                Player.Instance.DiscardLegacyLeagueKillDisplay();
                Player.Instance.AbandonLeagueBattleObservation();
            }
            _reservedBattleContentsType = BattleContentsType.LEAGUE;

            _inBattle = false;
            cancelHeroPartyPresentation();
            StopAllCoroutines();

            freezeCharactersForTransition();

            updateBattleState(BattleState.FINISH_STAGE, startDelay);
        }

        /// <summary>
        /// Holds back a start while a league start or online attempt is still running, retrying
        /// INIT_BATTLE_CONTENT every 0.25 s. A stale online attempt, with no start running, not in
        /// battle and no clear in flight, is abandoned so it cannot block forever.
        /// </summary>
        bool DeferBattleStart()
        {
            var player = Player.Instance;
            var attemptInProgress = OnlineMode.Enabled && player != null && player.LeagueAttemptInProgress;
            if (leagueStartOwner == null && attemptInProgress && !_inBattle && !player.LeagueClearInFlight)
            {
                player.AbandonLeagueBattleObservation();
                attemptInProgress = false;
            }
            if (leagueStartOwner == null && !attemptInProgress)
                return false;
            updateBattleState(BattleState.INIT_BATTLE_CONTENT, 0.25f);
            return true;
        }

        /// <summary>
        /// Starts the reserved content: runs initBattle, resets each hero's battle info, records
        /// the content's quests and starts its Progress coroutine. It does nothing while the runner
        /// owns the battle or when the start is deferred.
        /// </summary>
        public void StartBattleContents()
        {
            if (LeagueRunner != null && LeagueRunner.OwnsBattle) return;
            if (DeferBattleStart()) return;
            _stageMoveRequested = false;

            initBattle(_reservedBattleContentsType);

            foreach (var character in _characters)
                character.ResetBattleInfo();

            if (BattleContentsType.LEAGUE_USER == _battleContentsType)
            {
                StartCoroutine(ProgressLeagueUserBattle());
            }
            else if (BattleContentsType.RAID == _battleContentsType)
            {
                Player.Instance.DoQuest(747, 1);
                Player.Instance.DoQuest(6, 1);

                // Extra quests run only while the server's event-shop rule is positive.
                var val = DataGame.Instance.CommonData.GetRuleServer("ENABLE_EVENT_ITEM_SHOP");
                if ((int)val > 0)
                {
                    Player.Instance.DoQuest(2008, 1);

                    Player.Instance.DoQuest(2028, 1);

                    Player.Instance.DoQuest(2048, 1);
                }

                StartCoroutine(ProgressRaidBattle());
            }
            else if (BattleContentsType.DUNGEON == _battleContentsType)
            {
                Player.Instance.DoQuest(7, 1);

                // Dungeon quests depend on the dungeon's region; regions other than the three
                // listed add none.
                var info = DataGame.Instance.CommonData.GetDungeonDataByBattleId(_stageNo);
                if (1 == info.RegionId)
                {
                    Player.Instance.DoQuest(715, 1);
                }
                else if (2 == info.RegionId)
                {
                    Player.Instance.DoQuest(722, 1);
                }
                else if (3 == info.RegionId)
                {
                    Player.Instance.DoQuest(730, 1);
                }

                var val = DataGame.Instance.CommonData.GetRuleServer("ENABLE_EVENT_ITEM_SHOP");
                if ((int)val > 0)
                {
                    Player.Instance.DoQuest(2009, 1);

                    Player.Instance.DoQuest(2029, 1);

                    Player.Instance.DoQuest(2049, 1);
                }

                StartCoroutine(ProgressDungeonBattle());
            }
            else if (BattleContentsType.TOWER == _battleContentsType)
            {
                StartCoroutine(ProgressTowerBattle());
            }
            else if (BattleContentsType.LEAGUE == _battleContentsType)
            {
                StartCoroutine(ProgressLeagueBattle());
            }
            else if (BattleContentsType.DEFENSIVE_BATTLE == _battleContentsType)
            {
                StartCoroutine(ProgressDefensiveBattle());

                var val = DataGame.Instance.CommonData.GetRuleServer("ENABLE_EVENT_ITEM_SHOP");
                if ((int)val > 0)
                {
                    Player.Instance.DoQuest(2007, 1);

                    Player.Instance.DoQuest(2027, 1);

                    Player.Instance.DoQuest(2047, 1);
                }

                Player.Instance.DoQuest(757, 1);
            }
            else if (BattleContentsType.DIMENSION_PLUNDER == _battleContentsType)
            {
                StartCoroutine(ProgressDimensionPlunderBattle());
            }
            else if (BattleContentsType.HUNTING_BOSS == _battleContentsType
                || BattleContentsType.PROMOTION == _battleContentsType)
            {
                StartCoroutine(ProgressBossBattle());
            }
            else if (BattleContentsType.DEVILS_WORLD == _battleContentsType)
            {
                StartCoroutine(ProgressDevilsWorldBattle());
            }
        }

        /// <summary>
        /// Stored released stage and difficulty are floored at 1 before the unlock check.
        /// </summary>
        static bool IsLocalStageUnlocked(int stage, int difficulty)
        {
            var values = DataGame.Instance.clientStoredData.ReservedIntValues;
            var releasedStage = Mathf.Max(1, values[5]);
            var releasedDifficulty = Mathf.Max(1, values[6]);
            return LeagueStage.IsStageUnlocked(stage, difficulty, releasedStage, releasedDifficulty);
        }

        /// <summary>
        /// Flags a stage move after checking league control, an existing move and the unlock; it
        /// also resets auto-challenge retries and raises StageMoveStartedEvent.
        /// </summary>
        public bool TryBeginManualStageMove(int targetStage, int difficulty)
        {
            if (LeagueControlPending || _stageMoveRequested || !IsLocalStageUnlocked(targetStage, difficulty))
                return false;
            _stageMoveRequested = true;
            _autoChallengeRetries.Reset();
            StageMoveStartedEvent?.Invoke();
            return true;
        }

        static bool loadAutoChallengePreference()
        {
            var data = DataGame.Instance;
            // Auto challenge defaults to on when game data or stored data is missing.
            return null == data || data.clientStoredData == null || data.clientStoredData.IsAutoChallengeEnabled();
        }

        /// <summary>
        /// Changing the setting resets the retry count; turning it on during a league stage starts
        /// a new attempt for the current stage and difficulty, and a full box store can switch it
        /// straight back off.
        /// </summary>
        public void RepeatBossChallenge(bool bOn)
        {
            if (_autoBossChallenge != bOn) _autoChallengeRetries.Reset();
            _autoBossChallenge = bOn;
            if (bOn && BattleContentsType.LEAGUE == _battleContentsType)
                _autoChallengeRetries.BeginAttempt(_enemyPartyId, CurrentDifficultyTier);
            StopAutoChallengeIfActBossBoxesFull();
            AutoChallengeChangedEvent?.Invoke();
        }

        /// <summary>
        /// Box store counts as full only when it has a positive capacity and the count has reached
        /// it.
        /// </summary>
        static bool ActBossBoxesFull()
        {
            var storage = Player.Instance?.Storage;
            if (storage == null) return false;
            var type = 2; // MP Act Box
            var cap = storage.GetRandomBoxCapacity(type);
            return cap > 0 && storage.GetRandomBoxCount(type) >= cap;
        }

        /// <summary>
        /// Turns auto challenge off, saves that, and notifies, but only while it is on and the
        /// boxes are full; Update calls it every frame.
        /// </summary>
        void StopAutoChallengeIfActBossBoxesFull()
        {
            if (!_autoBossChallenge || !ActBossBoxesFull()) return;
            _autoBossChallenge = false;
            _autoChallengeRetries.Reset();
            var data = DataGame.Instance;
            if (data?.clientStoredData != null)
            {
                data.clientStoredData.SetAutoChallengeEnabled(false);
                data.SaveClientStoredData();
            }
            AutoChallengeChangedEvent?.Invoke();
            if (DataText.Instance != null)
                Popup.Notification(DataText.Instance.GetText("TEXT_ACT_BOSS_BOX_FULL_AUTO_STOP"), 0);
        }
        /// <summary>
        /// Moves one stage forward from the stored stage. It requires a league stage, no pending
        /// move, a stage below 40, the next stage unlocked, and the entry item for an act boss
        /// stage; the new stage is saved and sent before travel begins.
        /// </summary>
        public bool GoToNextStage()
        {
            if (BattleContentsType.LEAGUE != _battleContentsType)
                return false;
            if (_stageMoveRequested)
                return false;

            var maxStage = DataGame.Instance.clientStoredData.ReservedIntValues[0];
            if (maxStage >= 40)
                return false;

            var nextStage = maxStage + 1;
            var diff = DataGame.Instance.clientStoredData.ReservedIntValues[1] < 1 ? 1 : DataGame.Instance.clientStoredData.ReservedIntValues[1];
            // A persisted previous-stage clear may be minutes old; retest immediately before travel.
            if (!IsLocalStageUnlocked(nextStage, diff))
            {
                Popup.Notification(DataText.Instance.GetText("TEXT_HAVE_NOT_CLEAR_BOSS_YET"), 0);
                return false;
            }

            if (LeagueStage.IsActBossStage(nextStage))
            {
                if (null == Player.Instance || !Player.Instance.HasActBossEntryItem(diff))
                {
                    Popup.Notification(DataText.Instance.GetText("TEXT_NEED_ACT_BOSS_KEY"), 0);
                    return false;
                }
            }

            if (!TryBeginManualStageMove(nextStage, diff))
                return false;

            DataGame.Instance.clientStoredData.ReservedIntValues[0] = nextStage;
            DataGame.Instance.SaveClientStoredData();
            if (null != Player.Instance)
            {
                Player.Instance.SubmitStageSelection(nextStage, diff);
            }

            // 스테이지 이동(=동선 연출) 시작 플래그
            GoLeagueBattle(0.5f);
            return true;
        }
        /// <summary>
        /// Steps back one stage, at least to 1, from an act boss stage in league content, saving
        /// and sending the choice before travel.
        /// </summary>
        public void EscapeActBossStage()
        {
            if (BattleContentsType.LEAGUE != _battleContentsType)
                return;

            var currentStage = DataGame.Instance.clientStoredData.ReservedIntValues[0];
            if (!LeagueStage.IsActBossStage(currentStage))
                return;

            var previousStage = Mathf.Max(1, currentStage - 1);
            var diff = DataGame.Instance.clientStoredData.ReservedIntValues[1] < 1 ? 1 : DataGame.Instance.clientStoredData.ReservedIntValues[1];
            if (!TryBeginManualStageMove(previousStage, diff))
                return;

            DataGame.Instance.clientStoredData.ReservedIntValues[0] = previousStage;
            DataGame.Instance.SaveClientStoredData();

            if (null != Player.Instance)
            {
                Player.Instance.SubmitStageSelection(previousStage, diff);
            }

            GoLeagueBattle(0.5f);
        }

        public void SetBossDefeatIngore(bool bOn) { _bossDefeatIngore = bOn; }

        /// <summary> 영역 레벨 (전투 콘텐츠의 레벨 개념) </summary>
        public int GetAreaLevel()
        {
            // League level is (stage + 1) / 2 clamped to 1–100, e.g. stage 7 gives 4; any other
            // content, or a league stage of 0, uses 50.
            if (BattleContentsType.LEAGUE == _battleContentsType)
            {
                if (0 < _stageNo)
                {
                    var rawLevel = (_stageNo + 1) / 2;
                    if (rawLevel < 1) return 1;
                    if (rawLevel <= 100) return rawLevel;
                    return 100;
                }
            }

            return 50;
        }

        /// <summary> 방어력 경감 비율 </summary>
        public double GetArmorReduction(double armor)
        {
            // Same as the two-argument form with no hit damage, so the stage baseline is unscaled.
            return GetArmorReduction(armor, 0);
        }

        /// <summary> 방어력 경감 비율. 스테이지 보정에 피해 상황(기준 스테이지 피해 대비 유입 피해)을 반영한다. </summary>
        public double GetArmorReduction(double armor, double hitDamage)
        {
            // Reduction is armor² / (armor² + k) with k = (11·level + 165)·(armor +
            // 0.4·stageBase), capped at 0.85. Example: level 4 gives stageBase 15.6 and factor
            // 209; armor 100 gives k ≈ 22204 and a reduction of about 0.31. A hit twice the
            // reference damage doubles stageBase, giving about 0.30.
            if (armor <= 0)
                return 0d;

            var level = GetAreaLevel();
            var stageBase = 1.4 * level + 10d;

            // Excess hit damage raises the stage baseline; the 0.85 cap remains intact.
            if (hitDamage > 0)
            {
                // The reference damage exists only for league stages with contents data; elsewhere
                // hit damage has no effect.
                var refDamage = (BattleContentsType.LEAGUE == _battleContentsType && 0 < _contentsData.Id)
                                ? _contentsData.BattleParam.Damage
                                : 0d;
                if (refDamage > 0)
                    stageBase *= (hitDamage / refDamage);
            }

            var k = (ARMOR_K_PER_LEVEL * level + ARMOR_K_BASE) * (armor + 0.4 * stageBase);
            var reduction = (armor * armor) / (armor * armor + k);
            return (reduction > ARMOR_REDUCTION_CAP) ? ARMOR_REDUCTION_CAP : reduction;
        }

        /// <summary>
        /// Keeps trying to spawn a league group until it succeeds, the configuration is fatal, or
        /// 30 attempts fail. The loop quits quietly if the content, stage or group index changes
        /// meanwhile; combat starts on success only when asked.
        /// </summary>
        IEnumerator SpawnLeagueGroupWhenReady(int groupIndex, bool beginCombatWhenSpawned)
        {
            var startedPartyId = _enemyPartyId;
            var attempts = 0;
            while (BattleContentsType.LEAGUE == _battleContentsType && startedPartyId == _enemyPartyId && groupIndex == _leagueGroupIndex)
            {
                var status = _monsterSpawner.SummonLeagueGroup(groupIndex, _leagueBaseX, LEAGUE_GROUP_SPACING,
                        LeagueStage.GetBossCreatureId(_enemyPartyId), _leagueMonsterWaves, out var spawnedCount);
                if (MonsterSpawner.LeagueGroupSpawnStatus.Success == status)
                {
                    _leagueCurrentGroupSize = spawnedCount;
                    if (beginCombatWhenSpawned)
                        _inBattle = true;
                    yield break;
                }
                if (MonsterSpawner.LeagueGroupSpawnStatus.FatalConfiguration == status)
                {
                    HaltLeagueBattleForSpawnFailure(groupIndex, "configuration");
                    yield break;
                }
                if (++attempts >= LEAGUE_GROUP_SPAWN_MAX_RETRIES)
                {
                    HaltLeagueBattleForSpawnFailure(groupIndex, "pool-timeout");
                    yield break;
                }
                yield return new WaitForSecondsRealtime(LEAGUE_GROUP_SPAWN_RETRY_SECONDS);
            }
        }

        /// <summary>
        /// Halts the stage once: combat stops, heroes idle, the kill display is discarded, and the
        /// failure is logged and shown.
        /// </summary>
        void HaltLeagueBattleForSpawnFailure(int groupIndex, string reason)
        {
            if (_leagueGroupSpawnBlocked) return;
            _leagueGroupSpawnBlocked = true;
            _inBattle = false;
            freezeCharactersForTransition();
            if (null != Player.Instance) Player.Instance.DiscardLegacyLeagueKillDisplay();
            Debug.LogError("[LeagueSpawn] battle halted stage=" + _enemyPartyId + " difficulty=" + CurrentDifficultyTier
                + " group=" + groupIndex + "/" + _leagueMonsterWaves + " reason=" + reason);
            if (null != DataText.Instance)
            {
                var message = DataText.Instance.GetTextValue("TEXT_LOG_STAGE_SPAWN_FAILED", new object[] { LeagueStage.GetDisplay(_enemyPartyId) });
                GameLog.Add(GameLogCategory.StageFail, message);
                Popup.Notification(message, 0);
            }
        }

        /// <summary>
        /// X of the front-most living hero; when all are dead the first member's X is used.
        /// </summary>
        float GetLeagueFrontHeroX()
        {
            float max = float.MinValue;
            foreach (var character in _characters)
            {
                if (!character.IsDied() && character.transform.localPosition.x > max)
                    max = character.transform.localPosition.x;
            }
            if (float.MinValue == max)
                max = _characters[0].transform.localPosition.x;
            return max;
        }

        /// <summary>
        /// Puts a revived hero just behind the party's back edge. Example: another living hero
        /// centered at 2.0 with width 1.0 gives edge 1.5; a revived hero of width 0.8 and offset
        /// 0.1 lands at 1.5 - 0.4 - 0.1 = 1.0.
        /// </summary>
        void PlaceRevivedHeroBehindParty(Soldier revived)
        {
            var backEdge = float.PositiveInfinity;
            foreach (var other in _characters)
                if (other != null && other != revived && other.gameObject.activeInHierarchy && !other.IsDied())
                    backEdge = Mathf.Min(backEdge, other.getCenterPos().x - Mathf.Abs(other.Box2DSize.x) * 0.5f);
            if (float.IsPositiveInfinity(backEdge)) return; // Group death, not single-actor revival.
            var position = revived.transform.position;
            position.x = backEdge - Mathf.Abs(revived.Box2DSize.x) * 0.5f - revived.Box2DOffset.x;
            revived.transform.position = position;
        }

        public int LeagueStageStartContentsId { get; private set; }

        /// <summary>
        /// Conditional attribute: calls are compiled only when UNITY_EDITOR is defined, and the
        /// bodies are empty.
        /// </summary>
        [System.Diagnostics.Conditional("UNITY_EDITOR")]
        void LeagueTrace(string ev, string extra = null)
        {
        }

        [System.Diagnostics.Conditional("UNITY_EDITOR")]
        public void TraceHero(string ev, Character hero, string extra = null)
        {
        }

        [System.Diagnostics.Conditional("UNITY_EDITOR")]
        void LeagueTraceHeroParams()
        {
        }

        /// <summary>
        /// Three decimals with the invariant culture, so traces read the same under any locale.
        /// </summary>
        static string TraceNum(double value) => value.ToString("F3", CultureInfo.InvariantCulture);

        /// <summary>
        /// Front living hero's X, or NaN when no party or no living hero.
        /// </summary>
        float LeagueTraceFrontX()
        {
            var frontX = float.NaN;
            if (_characters == null) return frontX;
            foreach (var character in _characters)
            {
                if (character == null || character.IsDied()) continue;
                var x = character.transform.localPosition.x;
                if (float.IsNaN(frontX) || x > frontX) frontX = x;
            }
            return frontX;
        }

        /// <summary>
        /// Move speed of the front living hero, falling back to 2 when it is zero or no hero
        /// qualifies.
        /// </summary>
        float LeagueTraceFrontSpeed()
        {
            var frontX = float.NaN;
            var speed = 0f;
            if (_characters == null) return speed;
            foreach (var character in _characters)
            {
                if (character == null || character.IsDied()) continue;
                var x = character.transform.localPosition.x;
                if (float.IsNaN(frontX) || x > frontX)
                {
                    frontX = x;
                    speed = (float)character.PlayBattleParam.MoveSpeed;
                }
            }
            return speed > 0f ? speed : 2f;
        }

        /// <summary>
        /// Runs one league start under an owner token; a second start while one runs exits at once.
        /// The finally block hands the outcome to FinishLeagueStart, and completed is true only if
        /// combat went live.
        /// </summary>
        IEnumerator ProgressLeagueBattle()
        {
            if (leagueStartOwner != null) yield break;
            var owner = new object();
            leagueStartOwner = owner;
            var completed = false; var ended = false;
            try
            {
                yield return CoroutineSequence.Run(ProgressLeagueBattleCore(),
                    error => Debug.LogException(error));
                completed = _inBattle; ended = true;
            }
            finally { FinishLeagueStart(owner, ended, completed); }
        }

        /// <summary>
        /// Acts only for the current token. A start that did not reach combat drops its
        /// observation; if it ended without combat it stops when spawns failed or starts are
        /// blocked, and otherwise retries in 2 s unless the session was revoked.
        /// </summary>
        void FinishLeagueStart(object owner, bool ended, bool completed)
        {
            if (!ReferenceEquals(leagueStartOwner, owner)) return;
            leagueStartOwner = null;
            if (!completed && Player.Instance != null) Player.Instance.AbandonLeagueBattleObservation();
            if (!ended || completed) return;
            if (_leagueGroupSpawnBlocked || Player.Instance != null && Player.Instance.LeagueStartBlocked)
                updateBattleState(BattleState.NONE, 0f);
            // Suppressed cancellation instead invalidates its predecessor inside the started reservation.
            else if (!ApiClient.SessionRevoked) GoLeagueBattle(2f);
        }

        /// <summary>
        /// League stage start: wait for the map, pool monsters and boss, confirm the online
        /// attempt, place group 0, play the portal entrance, then enable combat. Any early exit
        /// leaves _inBattle false so FinishLeagueStart retries or stops.
        /// </summary>
        IEnumerator ProgressLeagueBattleCore()
        {
            _inBattle = false;
            _leagueGroupSpawnBlocked = false;
            yield return new WaitUntil(() => _mapIsLoaded);
            yield return _monsterSpawner.PoolingLeagueMonster(LeagueStage.GetMonsterPartyId(_enemyPartyId));
            yield return new WaitUntil(() => _monsterSpawner.PoolingCompleted);
            yield return _monsterSpawner.PoolingLeagueBoss(LeagueStage.GetBossCreatureId(_enemyPartyId));

            if (OnlineMode.Enabled)
            {
                // Acceleration is judged from scratch at each online attempt start; Update only
                // ever sets it, never clears it.
                StageTimingAccelerated = Time.timeScale > 1.001f;
                var ready = false;
                yield return Player.Instance.PrepareLeagueBattle(_enemyPartyId, CurrentDifficultyTier, ok => ready = ok);
                // An unprepared attempt ends the start, and the party is rebuilt from the
                // server-confirmed formation before the observation is taken.
                if (!ready) yield break;
                var activeFormation = Player.Instance.ActiveLeagueFormation;
                _heroPartyRoster.SetDesiredFormation(activeFormation.Order, activeFormation.InactiveMask);
                requestHeroPartyReconciliation();
                reconcileHeroPartyAtBattleStart();
                applyHeroPartyFormation(_characters);
                foreach (var soldier in _characters) if (soldier != null) soldier.ResetBattleInfo();
                if (!Player.Instance.ConfirmLeagueBattleObservation(CaptureLeagueStaticObservation())) yield break;
            }

            LeagueStageStartRealtime = Time.realtimeSinceStartup;
            LeagueStageStartContentsId = _stageNo;
            _autoChallengeRetries.BeginAttempt(_enemyPartyId, CurrentDifficultyTier);
            if (null != Player.Instance) Player.Instance.BeginLeagueExpStage(_enemyPartyId, CurrentDifficultyTier);
            SteamAchievements.OnLeagueStageStart(_characters != null && _characters.Length == 1 && _characters[0] != null && _characters[0].Type == CreatureType.SWORDSMAN);

            _currentWave = 1;

            // Groups are placed the same distance ahead of the front hero as the first monster
            // marker sits from the first hero marker.
            var positionGap = monsterPartySpawnPosList[0].transform.localPosition.x - heroPartySpawnPosList[0].transform.localPosition.x;
            _leagueBaseX = GetLeagueFrontHeroX() + positionGap;

            var isBoss = DataGame.Instance.CommonData.GetMonsterParty(LeagueStage.GetMonsterPartyId(_enemyPartyId)) != null;

            // No monster party data means no normal waves, so group 0 is the only group.
            _leagueMonsterWaves = isBoss ? LeagueStage.GetMonsterWaves(_enemyPartyId, CurrentDifficultyTier) : 0;

            _leagueGroupIndex = 0;
            // Group 0 spawns without starting combat, because the portal entrance must finish
            // first.
            yield return SpawnLeagueGroupWhenReady(0, false);
            if (_leagueGroupSpawnBlocked) yield break;

            foreach (var character in _characters)
            {
                character.InitialDirectionSetting();
                character.ChangeState(CreatureState.IDLE, true);
            }

            if (StageStartEvent != null)
                StageStartEvent();
            yield return playLeaguePortalEntrance();

            _leagueTimeout = false;
            // Anchors are captured after the entrance, so Earth's offset starts at zero where the
            // heroes stand.
            _leagueEarthAnchorX = GetLeagueFrontHeroX();
            _prevEarthWorldX = Earth.transform.position.x;

            _inBattle = true;
            // Cleared at stage start; Victory and Defeat set it back to true.
            DataGame.Instance.clientStoredData.ReservedBoolValues[4] = false;
            DataGame.Instance.SaveClientStoredData();
        }

        void stopPortalRunCoroutines()
        {
            foreach (var coroutine in _portalRunCoroutines)
                if (coroutine != null) StopCoroutine(coroutine);
            _portalRunCoroutines.Clear();
        }

        /// <summary>
        /// Completes only the entrance still active with this id; the run list is cleared because
        /// the runs have finished, and the portal fades out.
        /// </summary>
        void completeHeroPartyPresentation(PortalEntranceTransition entrance)
        {
            if (entrance == null)
                return;
            var active = _heroPartyPresentation.CompletePortalEntrance(entrance.TransitionId);
            if (active == null)
                return;
            _portalRunCoroutines.Clear();
            active.BeginPortalFadeOutAndRelease();
        }

        /// <summary>
        /// Undoes a cancelled entrance: the portal is released, runs are stopped, members are faded
        /// in and idled, the hero pet is shown, and members snap to their slots.
        /// </summary>
        void restoreCancelledPortalEntrance(PortalEntranceTransition entrance)
        {
            if (entrance == null)
                return;
            entrance.ReleasePortalImmediately();
            stopPortalRunCoroutines();
            foreach (var member in entrance.Members)
                if (null != member) { member.PTCharacter.FadeIn(); member.SetAnimation(PlayerAnimations.Idle, true); }
            var heroPetIndex = (int)PartyType.HERO;
            var heroPet = _petList != null && heroPetIndex < _petList.Length ? _petList[heroPetIndex] : null;
            if (null != heroPet) heroPet.SetVisible(true);
            // A superseded formation preempts this cosmetic run without changing authoritative HP or death.
            applyHeroPartyFormation(entrance.Members);
        }

        void abortHeroPartyPresentation(PortalEntranceTransition entrance)
        {
            if (entrance == null)
                return;
            restoreCancelledPortalEntrance(_heroPartyPresentation.CancelPortalEntrance(entrance.TransitionId));
        }

        /// <summary>
        /// Also drops the league start token, so a start cut off by this cancel no longer blocks
        /// the next one.
        /// </summary>
        void cancelHeroPartyPresentation()
        {
            leagueStartOwner = null;
            restoreCancelledPortalEntrance(_heroPartyPresentation.CancelActivePresentation());
        }

        const float PORTAL_SCALE = 1.4f;
        const float PORTAL_EXIT_STAGGER = 0.25f;
        // Together with PORTAL_EXIT_STAGGER, this preserves March's measured 0.65 s total cadence.
        const float PORTAL_RUN_TIME = 0.4f;
        const float PORTAL_EXIT_X_OFFSET = 0.3f;
        const float PORTAL_SCREEN_MARGIN = -0.25f;
        /// <summary>
        /// Portal anchor height and portal size as fractions of the viewport height.
        /// </summary>
        const float PORTAL_VIEW_Y01 = 0.3263f;
        const float PORTAL_VIEW_HEIGHT01 = 0.586f;
        readonly List<Coroutine> _portalRunCoroutines = new List<Coroutine>();
        /// <summary>
        /// Portal entrance for the league party. It bails out when the party or markers are
        /// missing; otherwise members are hidden at the portal, which opens, and they run out one
        /// by one to their slots. The finally block completes the entrance on success and aborts it
        /// otherwise.
        /// </summary>
        IEnumerator playLeaguePortalEntrance()
        {
            if (_characters == null || _characters.Length == 0) yield break;
            if (heroPartySpawnPosList == null || heroPartySpawnPosList.Length < _characters.Length) yield break;
            for (var i = 0; i < _characters.Length; ++i)
                if (null == _characters[i] || null == heroPartySpawnPosList[i]) yield break;

            // Clones, cached vanguard slots, and the cached summoner remain behind PortalEffect.
            var portalParty = _petList != null && (int)PartyType.HERO < _petList.Length ? _petList[(int)PartyType.HERO] : null;
            if (null != portalParty) portalParty.SetVisible(false);
            stopPortalRunCoroutines();
            // Exit runners preserve intended targets across camera transforms independently.
            var members = (Soldier[])_characters.Clone();
            var count = members.Length;
            var formation = new Vector3[count];
            var frontSlot = float.MaxValue;
            float meanY = 0f;
            for (var i = 0; i < count; ++i)
            {
                var sp = heroPartySpawnPosList[i].transform.localPosition;
                // Slots subtract each hero's box offset, so the collider center, not the pivot,
                // lands on the marker.
                formation[i] = new Vector3(sp.x - members[i].Box2DOffset.x, sp.y - members[i].Box2DOffset.y,
                    members[i].transform.localPosition.z);
                if (formation[i].x < frontSlot) frontSlot = formation[i].x;
                meanY += formation[i].y;
            }
            meanY /= count;
            // Any earlier entrance must be cancelled first, since the coordinator throws while one
            // is active.
            var entrance = _heroPartyPresentation.BeginPortalEntrance(members, formation);
            var entrySucceeded = false; var portal = (PortalEffect)null;
            try
            {
                // Every portal request names its own frame; do not inherit Earth's gameplay pitch.
                var anchorX = frontSlot - 0.5f;
                var anchorY = meanY - 0.84f;
                var s = PORTAL_SCALE;
                var mainCamera = GameObject.Find("BattleCamera");
                var screenCamera = mainCamera != null ? mainCamera.GetComponent<Camera>() : Camera.main;
                if (screenCamera != null)
                {
                    // Earth is orthographic; Earth-parent-local points avoid its nonuniform pitch.
                    var camZ = Mathf.Abs(Earth.transform.position.z - screenCamera.transform.position.z);
                    var mid = screenCamera.ViewportToWorldPoint(new Vector3(0f, 0.5f, camZ));
                    var bottom = screenCamera.ViewportToWorldPoint(new Vector3(0f, 0f, camZ));
                    var top = screenCamera.ViewportToWorldPoint(new Vector3(0f, 1f, camZ));
                    var viewportLeftX   = Earth.transform.InverseTransformPoint(mid).x;
                    var viewportBottomY = Earth.transform.InverseTransformPoint(bottom).y;
                    var viewportTopY    = Earth.transform.InverseTransformPoint(top).y;
                    // Portal scale follows the visible height; e.g. a viewport 10 local units tall
                    // gives s = 10 × 0.586 / 1.2 ≈ 4.88.
                    s = (viewportTopY - viewportBottomY) * PORTAL_VIEW_HEIGHT01 / 1.2f;
                    var effect_widthLocal = 0.42f * s;
                    // Margin and exit offset scale with the portal's own constant-viewport-height model.
                    anchorX = viewportLeftX + effect_widthLocal + PORTAL_SCREEN_MARGIN * (s / PORTAL_SCALE);
                    // Anchor height sits 32.63% of the way up the viewport.
                    anchorY = Mathf.Lerp(viewportBottomY, viewportTopY, PORTAL_VIEW_Y01);
                }
                var anchor = new Vector3(anchorX, anchorY, 0f);
                var stagedX = anchor.x + PORTAL_EXIT_X_OFFSET * (s / PORTAL_SCALE);
                for (var i = 0; i < count; ++i)
                {
                    // Members start stacked at the portal exit at the mean slot height, hidden
                    // until their run begins.
                    entrance.Members[i].transform.localPosition = new Vector3(stagedX, meanY, entrance.Slots[i].z);
                    entrance.Members[i].PTCharacter.Hide();
                }

                // Act boss stages use the dark portal effect.
                var fxName = LeagueStage.IsActBossStage(_enemyPartyId) ? "Effect/fx_darkPortal" : "Effect/fx_portal";
                portal = null;
                var go = ObjectPool.Instance.GetObject(fxName, Earth.transform);
                if (null != go)
                {
                    go.transform.localPosition = anchor;
                    go.transform.localScale = Vector3.one * s;
                    portal = go.GetComponent<PortalEffect>();
                    // An object without a PortalEffect goes back to the pool, and the entrance
                    // runs without a portal.
                    if (null != portal) entrance.TakePortalOwnership(portal);
                    else ObjectPool.Instance.ReleaseObject(go);
                }

                yield return new WaitForSeconds(0.35f);
                if (null != portal) yield return StartCoroutine(portal.PlayOpen());
                for (var i = 0; i < count; ++i)
                {
                    _portalRunCoroutines.Add(StartCoroutine(runOutOfPortal(entrance.Members[i], entrance.Slots[i])));
                    // Runners start PORTAL_EXIT_STAGGER apart; no wait follows the last one.
                    if (i < count - 1) yield return new WaitForSeconds(PORTAL_EXIT_STAGGER);
                }
                foreach (var run in _portalRunCoroutines)
                    if (run != null) yield return run;
                if (null != portalParty)
                {
                    portalParty.SetVisible(true);
                    yield return new WaitForSeconds(PORTAL_EXIT_STAGGER);
                }
                entrySucceeded = true;
                portal = null;
            }
            finally
            {
                if (entrySucceeded) completeHeroPartyPresentation(entrance);
                else abortHeroPartyPresentation(entrance);
            }
        }

        /// <summary>
        /// Hero pet runs while any scroller scrolls and for 0.08 s after, then idles; it is left
        /// alone while attacking or dead.
        /// </summary>
        void updatePetMapAnimation()
        {
            // Headplay owns the hero; another state change refreshes the animation-cache entry.
            if (CreatureState.ATTACK == _petHeroState || CreatureState.DEAD == _petHeroState) return;
            var anyMapScrolling = false;
            if (_parallaxBackgroundScroll != null)
                foreach (var scroller in _parallaxBackgroundScroll)
                    if (null != scroller && scroller.Scrolling) { anyMapScrolling = true; break; }
            if (anyMapScrolling) _petMapScrollHoldUntil = Time.time + PET_MAP_SCROLL_STOP_GRACE_SECONDS;
            var shouldRun = anyMapScrolling || Time.time < _petMapScrollHoldUntil;
            changePetAnimation((int)PartyType.HERO, shouldRun ? MonsterAnimations.Run : MonsterAnimations.Idle);
        }
        /// <summary>
        /// Moves a hero from the portal to its slot over PORTAL_RUN_TIME using scaled frame time,
        /// then snaps to the slot and idles.
        /// </summary>
        IEnumerator runOutOfPortal(Soldier character, Vector3 slot)
        {
            if (null == character) yield break;
            character.PTCharacter.FadeIn();
            character.SetAnimation(PlayerAnimations.Run, true);
            var from = character.transform.localPosition;
            float t = 0f;
            while (t < PORTAL_RUN_TIME)
            {
                t += Time.deltaTime;
                character.transform.localPosition = Vector3.Lerp(from, slot, Mathf.Clamp01(t / PORTAL_RUN_TIME));
                yield return null;
            }
            character.transform.localPosition = slot;
            character.SetAnimation(PlayerAnimations.Idle, true);
        }

        /// <summary>
        /// Moves to the next league wave: living heroes return to their markers, the map scrolls
        /// for 1 s, monsters are replaced by the boss on a boss wave or by normal monsters, the
        /// countdown resets to 10 s, and combat resumes after 0.5 s.
        /// </summary>
        IEnumerator ProgressNextLeagueWave()
        {
            _currentWave++;

            var offset = 0;
            foreach (var character in _characters)
            {
                if (!character.IsDied())
                {
                    character.ResetPos(heroPartySpawnPosList[offset].transform.localPosition);
                    character.ChangeState(CreatureState.IDLE, true);
                    character.SetAnimation(PlayerAnimations.Run, true);
                    character.SetHpBarVisible(false);
                }
                // The offset counts dead heroes too, so each living hero keeps the marker of its
                // party index.
                offset++;
            }

            if (_parallaxBackgroundScroll != null)
            {
                foreach (var scroller in _parallaxBackgroundScroll)
                {
                    scroller.SpeedUp = 1f;
                    scroller.Scrolling = true;
                }
            }

            yield return new WaitForSeconds(1.0f);

            if (_parallaxBackgroundScroll != null)
            {
                foreach (var scroller in _parallaxBackgroundScroll)
                {
                    scroller.Scrolling = false;
                }
            }

            _monsterSpawner.RemoveMonster();

            if (LeagueStage.IsBossWave(_currentWave))
                _monsterSpawner.SummonLeagueBoss(LeagueStage.GetBossCreatureId(_enemyPartyId));
            else
                _monsterSpawner.SummonMonster(0);

            foreach (var character in _characters)
            {
                character.InitialDirectionSetting();
                if (!character.IsDied())
                    character.ChangeState(CreatureState.IDLE, true);
            }

            _passedTime = 10f;
            _leagueTimeout = false;

            yield return new WaitForSeconds(0.5f);
            _inBattle = true;
        }

        /// <summary>
        /// Tower start: wait for the map, pool tower monsters and wait for pooling, summon, face
        /// and idle heroes, raise StageStartEvent, and start combat after 1.5 s.
        /// </summary>
        IEnumerator ProgressTowerBattle()
        {
            _inBattle = false;

            yield return new WaitUntil(() => _mapIsLoaded);
            StartCoroutine(_monsterSpawner.PoolingTowerMonster(_contentsData.Id));
            yield return new WaitUntil(() => _monsterSpawner.PoolingCompleted);
            _monsterSpawner.SummonMonster(_contentsData.Id);

            foreach (var character in _characters)
            {
                character.InitialDirectionSetting();
                character.ChangeState(CreatureState.IDLE, true);
            }

            if (StageStartEvent != null)
                StageStartEvent();

            yield return new WaitForSeconds(1.5f);
            _inBattle = true;
        }

        /// <summary>
        /// League-user start: wait for the map plus 0.1 s, summon the opponent, idle heroes, and
        /// start combat after 1.8 s with the timeout flag cleared.
        /// </summary>
        IEnumerator ProgressLeagueUserBattle()
        {
            _inBattle = false;

            yield return new WaitUntil(() => _mapIsLoaded);
            yield return new WaitForSeconds(LEAGUE_GROUP_SPAWN_RETRY_SECONDS);
            _monsterSpawner.SummonMonster(_contentsData.Id);

            foreach (var character in _characters)
            {
                character.InitialDirectionSetting();
                character.ChangeState(CreatureState.IDLE, true);
            }

            if (StageStartEvent != null)
                StageStartEvent();

            yield return new WaitForSeconds(1.8f);

            _leagueTimeout = false;
            _inBattle = true;
        }

        /// <summary>
        /// Raid start: same sequence as the dungeon start, with a 2.6 s delay before combat.
        /// </summary>
        IEnumerator ProgressRaidBattle()
        {
            _inBattle = false;

            yield return new WaitUntil(() => _mapIsLoaded);
            yield return new WaitForSeconds(LEAGUE_GROUP_SPAWN_RETRY_SECONDS);
            _monsterSpawner.SummonMonster(_contentsData.Id);

            foreach (var character in _characters)
            {
                character.InitialDirectionSetting();
                character.ChangeState(CreatureState.IDLE, true);
            }

            if (StageStartEvent != null)
                StageStartEvent();

            yield return new WaitForSeconds(2.6f);
            _inBattle = true;
        }

        /// <summary>
        /// Dungeon start: wait for the map plus 0.1 s, summon, idle heroes, raise StageStartEvent,
        /// and start combat after 1.8 s.
        /// </summary>
        IEnumerator ProgressDungeonBattle()
        {
            _inBattle = false;

            yield return new WaitUntil(() => _mapIsLoaded);
            yield return new WaitForSeconds(LEAGUE_GROUP_SPAWN_RETRY_SECONDS);
            _monsterSpawner.SummonMonster(_contentsData.Id);

            foreach (var character in _characters)
            {
                character.InitialDirectionSetting();
                character.ChangeState(CreatureState.IDLE, true);
            }

            if (StageStartEvent != null)
                StageStartEvent();

            yield return new WaitForSeconds(1.8f);
            _inBattle = true;

        }

        /// <summary>
        /// Devils world start: same sequence and 1.8 s delay as the dungeon start.
        /// </summary>
        IEnumerator ProgressDevilsWorldBattle()
        {
            _inBattle = false;

            yield return new WaitUntil(() => _mapIsLoaded);
            yield return new WaitForSeconds(LEAGUE_GROUP_SPAWN_RETRY_SECONDS);
            _monsterSpawner.SummonMonster(_contentsData.Id);

            foreach (var character in _characters)
            {
                character.InitialDirectionSetting();
                character.ChangeState(CreatureState.IDLE, true);
            }

            if (StageStartEvent != null)
                StageStartEvent();

            yield return new WaitForSeconds(1.8f);
            _inBattle = true;

        }
        /// <summary>
        /// Defensive start: pool its monsters and wait for pooling before summoning; combat starts
        /// after 1.0 s.
        /// </summary>
        IEnumerator ProgressDefensiveBattle()
        {
            _inBattle = false;

            yield return new WaitUntil(() => _mapIsLoaded);
            StartCoroutine(_monsterSpawner.PoolingDefensiveBattleMonster(_contentsData.Id));
            yield return new WaitUntil(() => _monsterSpawner.PoolingCompleted);
            _monsterSpawner.SummonMonster(_contentsData.Id);

            foreach (var character in _characters)
            {
                character.InitialDirectionSetting();
                character.ChangeState(CreatureState.IDLE, true);
            }

            if (StageStartEvent != null)
                StageStartEvent();

            yield return new WaitForSeconds(1.0f);
            _inBattle = true;
        }

        /// <summary>
        /// Dimension plunder start: same as the defensive start with its own pooling; combat after
        /// 1.0 s.
        /// </summary>
        IEnumerator ProgressDimensionPlunderBattle()
        {
            _inBattle = false;

            yield return new WaitUntil(() => _mapIsLoaded);
            StartCoroutine(_monsterSpawner.PoolingDimensionPlunderBattleMonster(_contentsData.Id));
            yield return new WaitUntil(() => _monsterSpawner.PoolingCompleted);
            _monsterSpawner.SummonMonster(_contentsData.Id);

            foreach (var character in _characters)
            {
                character.InitialDirectionSetting();
                character.ChangeState(CreatureState.IDLE, true);
            }

            if (StageStartEvent != null)
                StageStartEvent();

            yield return new WaitForSeconds(1.0f);
            _inBattle = true;
        }

        /// <summary>
        /// Hunting boss and promotion start; auto challenge halves the wait before combat from 1.8
        /// s to 0.9 s.
        /// </summary>
        IEnumerator ProgressBossBattle()
        {
            _inBattle = false;

            yield return new WaitUntil(() => _mapIsLoaded);
            yield return new WaitForSeconds(LEAGUE_GROUP_SPAWN_RETRY_SECONDS);
            _monsterSpawner.SummonMonster(_contentsData.Id);

            foreach (var character in _characters)
            {
                character.InitialDirectionSetting();
                character.ChangeState(CreatureState.IDLE, true);
            }

            if (StageStartEvent != null)
                StageStartEvent();

            if (_autoBossChallenge)
                yield return new WaitForSeconds(0.9f);
            else
                yield return new WaitForSeconds(1.8f);

            _inBattle = true;
        }

        /// <summary>
        /// Handles a won fight. A bound match only submits WIN. League fights update the streak,
        /// stored progress, rewards and clear submission, then chain the next stage; other contents
        /// go to their Finish method, and promotion returns to the league.
        /// </summary>
        IEnumerator Victory(float waiting)
        {
            if (_leagueMatchSession.IsActive)
            {
                SubmitLeagueMatchResult(BattleResult.WIN); yield break;
            }

            // Auto Challenge may only repeat the currently unlocked world/stage.
            if (BattleContentsType.LEAGUE == _battleContentsType)
                _autoChallengeRetries.Reset();

            SoundManager.Instance.PlaySFX("SOUND_SFX_BATTLE_WIN", SfxBus.BATTLE);

            foreach (var character in _characters)
                character.ChangeState(CreatureState.IDLE, false);

            changePetState((int)PartyType.HERO, CreatureState.ATTACK);

            if (BattleContentsType.LEAGUE_USER == _battleContentsType)
                changePetState((int)PartyType.ENEMY, CreatureState.DEAD);

            if (BattleContentsType.LEAGUE == _battleContentsType || BattleContentsType.LEAGUE_USER == _battleContentsType)
            {
                _numberOfConsecutiveWins += 1;

                // Offline play finishes the experience stage locally; online play leaves it to the
                // clear submission.
                if (BattleContentsType.LEAGUE == _battleContentsType && !OnlineMode.Enabled)
                    Player.Instance.CompleteLeagueExpStage(_enemyPartyId, CurrentDifficultyTier);

                // Online campaign league results are not recorded here; league-user results always
                // are.
                if (!OnlineMode.Enabled || BattleContentsType.LEAGUE != _battleContentsType)
                    Player.Instance.UpdateLeagueBattleResult(_contentsData, _leagueData, BattleResult.WIN);

                if (BattleContentsType.LEAGUE == _battleContentsType)
                {
                    int[] values = DataGame.Instance.clientStoredData.ReservedIntValues;
                    DataGame.Instance.clientStoredData.ReservedBoolValues[4] = true;

                    var clearedStage = _enemyPartyId;
                    var clearedDifficulty = CurrentDifficultyTier;
                    var maxUnlockedDifficulty = values[6] < 1 ? 1 : values[6];
                    // Clear time is 0 when the stage start time was never recorded.
                    var clearElapsed = LeagueStageStartRealtime > 0 ? Time.realtimeSinceStartup - LeagueStageStartRealtime : 0d;
                    LastLeagueClearElapsed = clearElapsed;
                    var speedrunAchievementLevel = SteamAchievements.OnLeagueVictoryScreen(clearedStage, clearedDifficulty, clearElapsed, OnlineMode.Enabled);

                    if (!OnlineMode.Enabled && LeagueStage.IsActBossStage(clearedStage) && null != Player.Instance)
                        Player.Instance.ConsumeActBossEntryItem(clearedDifficulty);

                    // First-clear rewards go only offline, at the highest unlocked difficulty,
                    // when this stage is at or beyond the released stage.
                    if (clearedDifficulty == maxUnlockedDifficulty && values[5] <= clearedStage && null != Player.Instance && !OnlineMode.Enabled)
                        Player.Instance.GiveLeagueFirstClearReward(clearedStage, clearedDifficulty);

                    // At the highest difficulty, clearing stage N below 40 releases N + 1 offline.
                    // Clearing 40 with a higher tier released moves the current selection to stage
                    // 1 of the next tier, and offline also unlocks that tier; at the last tier 41
                    // marks everything cleared offline.
                    if (clearedDifficulty == maxUnlockedDifficulty)
                    {
                        if (clearedStage < 40)
                        {
                            if (!OnlineMode.Enabled && values[5] < clearedStage + 1)
                                values[5] = clearedStage + 1;
                        }
                        else if (maxUnlockedDifficulty < LeagueStage.ReleasedMaxDifficulty)
                        {
                            if (!OnlineMode.Enabled)
                            {
                                values[6] = maxUnlockedDifficulty + 1;
                                values[5] = 1;
                                if (null != Player.Instance) Player.Instance.RefreshCostumeCollections();
                            }
                            values[1] = maxUnlockedDifficulty + 1;
                            values[0] = 1;
                        }
                        else if (clearedStage >= 40 && !OnlineMode.Enabled)
                        {
                            values[5] = 41;
                        }
                    }
                    StopAutoChallengeIfActBossBoxesFull();
                    if (_autoBossChallenge && clearedStage < 40)
                    {
                        // Use the same runtime predicates as consumption; enqueue a normal overthrow trial.
                        var nextStage = clearedStage + 1;
                        // Auto challenge moves to the next stage unless it is an act boss stage
                        // the player cannot enter; otherwise the stored stage stays.
                        if (!LeagueStage.IsActBossStage(nextStage) || (!ActBossBoxesFull() && null != Player.Instance && Player.Instance.HasActBossEntryItem(clearedDifficulty)))
                            values[0] = nextStage;
                    }
                    DataGame.Instance.SaveClientStoredData();
                    // Online play submits the clear with kills, time and observation; offline play
                    // adds a local clear log.
                    if (OnlineMode.Enabled && null != Player.Instance)
                        Player.Instance.SubmitLeagueClear(
                            clearedStage, clearedDifficulty, _numberOfMonsterKills, clearElapsed,
                            speedrunAchievementLevel, CaptureLeagueStaticObservation());
                    else if (null != Player.Instance)
                        Player.Instance.AddLeagueClearLog(clearedStage, clearElapsed, _leagueStageGoldEarned);
                }

                if (BattleVictoryEvent != null)
                    BattleVictoryEvent(_battleContentsType, true);

                if (BattleContentsType.LEAGUE_USER == _battleContentsType)
                {
                    if (null != DataText.Instance)
                        GameLog.Add(GameLogCategory.StageClear, DataText.Instance.GetTextValue("TEXT_LOG_STAGE_CLEAR", new object[] { LeagueStage.GetDisplay(_enemyPartyId) }));
                }

                foreach (var character in _characters)
                {
                    if (!character.IsDied())
                        character.ChangeState(CreatureState.HAPPY, false);
                }

                yield return new WaitForSeconds(waiting);

                var nextBattleDelay = 2.6f;
                // Waits for the clear sync and counts that time against the 2.6 s pause; e.g. a 1
                // s sync leaves a 1.6 s delay, and a sync over 2.6 s leaves none.
                if (OnlineMode.Enabled && null != Player.Instance && Player.Instance.LeagueClearInFlight)
                {
                    var syncWaitStarted = Time.realtimeSinceStartup;
                    yield return new WaitUntil(() => !Player.Instance.LeagueClearInFlight);
                    nextBattleDelay = Mathf.Max(0f, nextBattleDelay - (Time.realtimeSinceStartup - syncWaitStarted));
                }
                GoLeagueBattle(nextBattleDelay);
            }
            else if (BattleContentsType.DUNGEON == _battleContentsType)
            {
                FinishDungeon();
            }
            else if (BattleContentsType.TOWER == _battleContentsType)
            {
                FinishTower();
            }
            else if (BattleContentsType.DEFENSIVE_BATTLE == _battleContentsType)
            {
                FinishDefensiveBattle();
            }
            else if (BattleContentsType.PROMOTION == _battleContentsType)
            {
                // Logs the promotion clear with the stage id and the first hero's stats before the
                // promotion is applied.
                ClientLogging.Instance.Send(
                    string.Format("P, dataId:{0}, parameter:{1}",
                        _contentsData.Id, _characters[0].BattleParam.ToString())
                    );

                Player.Instance.GetPromoted();

                if (BattleVictoryEvent != null)
                    BattleVictoryEvent(_battleContentsType, true);

                yield return new WaitForSeconds(waiting);
                GoLeagueBattle(1f);
            }
            else if (BattleContentsType.DIMENSION_PLUNDER == _battleContentsType)
            {
                FinishDimensionPlunder();
            }
            else if (BattleContentsType.RAID == _battleContentsType)
            {
                FinishRaid();
            }
            else if (BattleContentsType.DEVILS_WORLD == _battleContentsType)
            {
                FinishDevilsWorld();
            }
        }

        /// <summary>
        /// Handles a lost fight. A bound match submits LOSE when any of the first five monsters
        /// lives, else DRAW. Other contents play defeat effects, update stored stages and retries
        /// per type, and mostly return to the league.
        /// </summary>
        void Defeat()
        {
            if (_leagueMatchSession.IsActive)
            {
                var anyMonsterAlive = false;
                for (var i = 0; i < 5; ++i)
                {
                    var unit = GetBattleUnit("Monster", i);
                    if (unit != null && !unit.IsDied()) { anyMonsterAlive = true; break; }
                }
                SubmitLeagueMatchResult(anyMonsterAlive ? BattleResult.LOSE : BattleResult.DRAW);
                return;
            }
            if (_battleContentsType == BattleContentsType.LEAGUE && LeagueStage.IsActBossStage(_enemyPartyId) && null != Player.Instance)
                Player.Instance.AbandonLeagueBattleObservation();
            SoundManager.Instance.PlaySFX("SOUND_SFX_BATTLE_LOSE", SfxBus.BATTLE);

            changePetState((int)PartyType.HERO, CreatureState.DEAD);

            if (BattleContentsType.LEAGUE_USER == _battleContentsType)
                changePetState((int)PartyType.ENEMY, CreatureState.ATTACK);

            _monsterSpawner.BattleFinished();

            if (BattleContentsType.HUNTING_BOSS == _battleContentsType)
            {
                // Losing a hunting boss ends auto challenge unless defeats are set to be ignored.
                if (false == _bossDefeatIngore)
                    _autoBossChallenge = false;
                if (BattleDefeatedEvent != null)
                    BattleDefeatedEvent();
            }
            else if (BattleContentsType.HUNTING_NORMAL == _battleContentsType)
            {
                // Normal hunting steps back one stage, not below 1.
                DataGame.Instance.clientStoredData.ReservedIntValues[0] -= 1;
                if (DataGame.Instance.clientStoredData.ReservedIntValues[0] < 1)
                    DataGame.Instance.clientStoredData.ReservedIntValues[0] = 1;

                DataGame.Instance.SaveClientStoredData();

                if (BattleDefeatedEvent != null)
                    BattleDefeatedEvent();
            }
            else if (BattleContentsType.PROMOTION == _battleContentsType
                     || BattleContentsType.DIMENSION_PLUNDER == _battleContentsType
                     || BattleContentsType.EVENT_DUNGEON == _battleContentsType)
            {
                if (BattleDefeatedEvent != null)
                    BattleDefeatedEvent();

                GoLeagueBattle(1f);
            }
            else if (BattleContentsType.LEAGUE == _battleContentsType
                     || BattleContentsType.LEAGUE_USER == _battleContentsType)
            {
                if (BattleContentsType.LEAGUE == _battleContentsType && null != Player.Instance)
                    Player.Instance.DiscardLegacyLeagueKillDisplay();
                var result = BattleResult.DRAW;

                // Any living monster among the first five makes the result LOSE; none left makes
                // it DRAW.
                for (var i = 0; i < 5; ++i)
                {
                    var monster = GetBattleUnit("Monster", i);
                    if (null == monster || monster.IsDied()) continue;

                    result = BattleResult.LOSE;
                    break;
                }

                _numberOfConsecutiveWins = 0;

                DataGame.Instance.clientStoredData.ReservedBoolValues[4] = true;
                DataGame.Instance.SaveClientStoredData();

                if (!OnlineMode.Enabled || BattleContentsType.LEAGUE != _battleContentsType)
                    Player.Instance.UpdateLeagueBattleResult(_contentsData, _leagueData, result);

                // When the retry policy says to stop, auto challenge is switched off and saved;
                // since that sets _autoBossChallenge false, the block below also steps back a
                // stage.
                if (BattleContentsType.LEAGUE == _battleContentsType && _autoChallengeRetries.RecordDefeat(_autoBossChallenge))
                {
                    RepeatBossChallenge(false);
                    DataGame.Instance.clientStoredData.SetAutoChallengeEnabled(false);
                    DataGame.Instance.SaveClientStoredData();
                    if (null != DataText.Instance) Popup.Notification(DataText.Instance.GetText("TEXT_AUTO_CHALLENGE_STOPPED"), 0);
                }

                // Without auto challenge a loss steps back one stage, at least to 1, and sends the
                // new selection.
                if (BattleContentsType.LEAGUE == _battleContentsType && !_autoBossChallenge)
                {
                    var maxStage = DataGame.Instance.clientStoredData.ReservedIntValues[0];
                    var newStage = Math.Max(1, maxStage - 1);
                    DataGame.Instance.clientStoredData.ReservedIntValues[0] = newStage;
                    DataGame.Instance.SaveClientStoredData();

                    if (null != Player.Instance)
                    {
                        var diff = DataGame.Instance.clientStoredData.ReservedIntValues[1] < 1 ? 1 : DataGame.Instance.clientStoredData.ReservedIntValues[1];
                        Player.Instance.SubmitStageSelection(newStage, diff);
                    }
                }

                if (null != DataText.Instance)
                {
                    GameLog.Add(GameLogCategory.StageFail, DataText.Instance.GetTextValue("TEXT_LOG_STAGE_FAIL", new object[] { LeagueStage.GetDisplay(_enemyPartyId) }));
                }

                if (BattleDefeatedEvent != null)
                    BattleDefeatedEvent();

                GoLeagueBattle(2.6f);
            }
        }

        public void AddDropInfo(ItemType type, int dataId, double value)
        {
            if (ItemDropEvent != null)
                ItemDropEvent(type, dataId, value);
        }
        /// <summary>
        /// Sums the party's damage and sends it; the reply is handled by processPacket, which
        /// raises RaidResultEvent.
        /// </summary>
        void FinishRaid()
        {
            var damage = 0d;
            foreach (var hero in _characters)
            {
                damage += hero.TotalAttackDamage;
                hero.ChangeState(CreatureState.IDLE, false);
            }
            SendPacket.Server.RaidResultReq(damage);
        }

        /// <summary>
        /// Grants one dungeon reward for the stage's region when dungeon data exists.
        /// </summary>
        void FinishDungeon()
        {
            foreach (var character in _characters)
                character.ChangeState(CreatureState.IDLE, false);

            var info = DataGame.Instance.CommonData.GetDungeonDataByBattleId(StageNo);
            if (info != null)
                Player.Instance.GetDungeonReward(info.RegionId, 1, false);
        }

        /// <summary>
        /// Defensive reward scales with the kills counted in this fight.
        /// </summary>
        void FinishDefensiveBattle()
        {
            foreach (var character in _characters)
                character.ChangeState(CreatureState.IDLE, false);

            var info = DataGame.Instance.CommonData.GetDefensiveBattleDataByBattleId(StageNo);
            if (info != null)
                Player.Instance.GiveDefensiveBattleReward(info.RegionId, _numberOfMonsterKills);
        }

        /// <summary>
        /// Unlocks the plunder entry and raises victory only when the data exists, then returns to
        /// the league after 2 s either way.
        /// </summary>
        void FinishDimensionPlunder()
        {
            foreach (var character in _characters)
                character.ChangeState(CreatureState.IDLE, false);

            var info = DataGame.Instance.CommonData.GetDimensionPlunderDataByBattleId(StageNo);
            if (info != null)
            {
                Player.Instance.DimensionUnlocked(info.Id);

                if (BattleVictoryEvent != null)
                    BattleVictoryEvent(_battleContentsType, true);
            }

            GoLeagueBattle(2f);
        }
        /// <summary>
        /// Sums the party's damage, marks heroes dead, and grants the devils world reward based on
        /// that damage.
        /// </summary>
        void FinishDevilsWorld()
        {
            var damage = 0d;
            foreach (var hero in _characters)
            {
                damage += hero.TotalAttackDamage;
                hero.ChangeState(CreatureState.DEAD, false);
            }
            var info = DataGame.Instance.CommonData.GetDevilAbilitydDataByBattleId(StageNo);
            if (info != null)
                Player.Instance.GetDevilChallengeReward(info.DataId, damage);
        }

        /// <summary>
        /// Event dungeons always end through Defeat, which raises the defeat event and returns to
        /// the league.
        /// </summary>
        void FinishEventDungeon()
        {
            foreach (var character in _characters)
                character.ChangeState(CreatureState.DEAD, false);

            _eventDungeonTimeCheck = false;

            Defeat();
        }

        /// <summary>
        /// Stops scrolling, reports kills for the tower id (the stage's last two digits) to the
        /// server and locally, and zeroes the countdown; the server reply arrives in processPacket.
        /// </summary>
        void FinishTower()
        {
            foreach (var scroller in _parallaxBackgroundScroll)
                scroller.Scrolling = false;

            foreach (var character in _characters)
                character.ChangeState(CreatureState.IDLE, false);

            var id = (short)(StageNo % 100);
            SendPacket.User.TowerResultReq(id, _numberOfMonsterKills);
            Player.Instance.UpdateDimensionTowerScore(id, _numberOfMonsterKills);
            _passedTime = 0;
        }

        /// <summary>
        /// Sets the next state and how long processStep waits before acting on it.
        /// </summary>
        void updateBattleState(BattleState state, float time)
        {
            _battleState = state;
            _stateInterval = time;
        }

        /// <summary>
        /// While the wait is positive it only counts down. Then FINISH_STAGE raises its event and
        /// moves on after 0.8 s, the request state sends the opponent request once, and INIT starts
        /// the content or re-defers. The state returns to NONE only when the step left it
        /// unchanged.
        /// </summary>
        void processStep(BattleState currentState)
        {
            if (0f < _stateInterval)
            {
                _stateInterval -= Time.deltaTime;
                return;
            }

            switch (_battleState)
            {
                case BattleState.FINISH_STAGE:
                    {
                        if (StageFinishedEvent != null)
                            StageFinishedEvent();

                        _stateInterval = 0.8f;

                        if (BattleContentsType.LEAGUE_USER == _reservedBattleContentsType)
                            _battleState = BattleState.REQUEST_LEAGUE_USER_BATTLE;
                        else
                            _battleState = BattleState.INIT_BATTLE_CONTENT;
                    }
                    break;

                case BattleState.REQUEST_LEAGUE_USER_BATTLE:
                    {
                        SendPacket.Server.RequestLeagueBattleReq();
                    }
                    break;

                case BattleState.INIT_BATTLE_CONTENT:
                    {
                        if (DeferBattleStart())
                            return;
                        _monsterSpawner.RemoveMonster();

                        var offset = 0;
                        foreach (var character in _characters)
                        {
                            character.ChangeState(CreatureState.IDLE, true);
                            offset++;
                        }

                        StartBattleContents();
                    }
                    break;
            }

            // 다른 곳에서 상태 변경 요청이 없었다면 NONE으로 리셋
            if (currentState == _battleState)
                _battleState = BattleState.NONE;
        }

        /// <summary>
        /// Set by Update whenever time scale exceeds 1.001, and reset only at an online league
        /// attempt start.
        /// </summary>
        public bool StageTimingAccelerated { get; private set; }
        public bool StageRankingTimingEligible
            => !StageTimingAccelerated && Time.timeScale <= 1.001f;

        /// <summary>
        /// Per-frame driver. Update stops entirely while presets hold combat, and only ticks
        /// playback while the runner owns the battle. Otherwise it runs the state machine, then, in
        /// combat, skills, scrolling, revives, the all-dead checks and the countdown, each ending
        /// the fight in its content's way.
        /// </summary>
        void Update()
        {
            // Freeze the entire pitch while the one Skill Management binding is temporarily seized.
            if (Player.SkillPresetCombatHeld) return;
            // Ranking evidence is attempt-scoped, never a persistent EventsTime claim.
            if (Time.timeScale > 1.001f) StageTimingAccelerated = true;
            StopAutoChallengeIfActBossBoxesFull();
            if (LeagueRunner != null && LeagueRunner.OwnsBattle)
            { if (_inBattle && leagueClock != null) TickLeaguePlayback(); return; }
            processStep(_battleState);

            if (BattleContentsType.EVENT_DUNGEON == _battleContentsType)
            {
                // Event dungeons count down here, and only while the time check is on; the shared
                // countdown below skips them.
                if (_eventDungeonTimeCheck && 0f < _passedTime)
                {
                    _passedTime -= Time.deltaTime;
                    if (_passedTime < 0f)
                        _passedTime = 0;
                }
            }

            if (false == _inBattle)
            {
                updatePetMapAnimation();
                return;
            }

            // Hero skills always update; the enemy summoner acts only in league and league-user
            // fights.
            for (var type = PartyType.HERO; type < PartyType.ENEMY + 1; ++type)
            {
                if (BattleContentsType.LEAGUE == this.BattleContentsType
                    || BattleContentsType.LEAGUE_USER == this.BattleContentsType
                    || PartyType.ENEMY != type)
                {
                    battlePlayers[(int)type].UpdateSkill();
                }
            }

            if (BattleContentsType.TOWER == _battleContentsType)
            {
                var changed = false;
                var speedUp = 1f;
                // The first living hero drives the tower: Earth follows its X once past 0, and
                // scroll speed is its current-to-base move speed ratio.
                foreach (var character in _characters)
                {
                    if (false == character.IsDied())
                    {
                        if (CreatureState.MOVE == character.State)
                            changed = true;

                        if (0f < character.transform.localPosition.x)
                            Earth.transform.localPosition = new Vector3(-character.transform.localPosition.x, Earth.transform.localPosition.y, 0f);

                        speedUp = (float)(character.PlayBattleParam.MoveSpeed / character.BattleParam.MoveSpeed);

                        break;
                    }
                }

                if (_parallaxBackgroundScroll != null)
                {
                    if (changed)
                    {
                        foreach (var scroller in _parallaxBackgroundScroll)
                        {
                            scroller.Scrolling = true;
                            scroller.SpeedUp = speedUp;
                        }
                    }
                    else
                    {
                        foreach (var scroller in _parallaxBackgroundScroll)
                            scroller.Scrolling = false;
                    }
                }
            }

            if (BattleContentsType.LEAGUE == _battleContentsType)
            {
                if (0 < _leagueTotalMonsters)
                {
                    // Wave is kills / 5 + 1, capped at 5; e.g. 12 monsters with 4 alive gives 8
                    // kills and wave 2.
                    var killed = _leagueTotalMonsters - _monsterSpawner.GetMonsterCount();
                    _currentWave = Mathf.Min((killed / 5) + 1, 5);
                }

                // HP bars, attacks, and monster movement use consistent logical coordinates; only the map moves.
                Soldier frontHero = null;
                float frontX = float.MinValue;
                foreach (var character in _characters)
                {
                    if (!character.IsDied() && character.transform.localPosition.x > frontX)
                    {
                        frontX = character.transform.localPosition.x;
                        frontHero = character;
                    }
                }
                if (null != frontHero)
                    Earth.transform.localPosition = new Vector3(-(frontX - _leagueEarthAnchorX), Earth.transform.localPosition.y, 0f);

                if (_parallaxBackgroundScroll != null)
                {
                    var currentEarthWorldX = Earth.transform.position.x;
                    var worldDeltaX = currentEarthWorldX - _prevEarthWorldX;
                    _prevEarthWorldX = currentEarthWorldX;
                    var dt = Time.deltaTime;
                    if (dt > 0f && Mathf.Abs(worldDeltaX) > 0.00001f)
                    {
                        var mapScale = (null != _map) ? Mathf.Abs(_map.transform.lossyScale.x) : 1f;
                        if (mapScale < 1e-4f) mapScale = 1f;
                        // Scroll speed is Earth's world speed divided by the map scale; e.g. a
                        // shift of 0.05 in 0.02 s is 2.5 units per second, and map scale 0.5 gives
                        // 5.
                        float speedUp = Mathf.Abs(worldDeltaX / dt) / mapScale;
                        foreach (var scroller in _parallaxBackgroundScroll)
                        {
                            scroller.SpeedUp = speedUp;
                            scroller.Scrolling = true;
                        }
                    }
                    else
                    {
                        foreach (var scroller in _parallaxBackgroundScroll)
                            scroller.Scrolling = false;
                    }
                }
            }


            // 방향과 이펙트 스프라이트, 히트박스를 캐릭터와 방향을 맞춘다
            updatePetMapAnimation();

            if (_monsterSpawner.MonsterAllDied)
            {
                _inBattle = false;

                if (BattleContentsType.LEAGUE == _battleContentsType)
                {
                    // Normal groups advance one at a time; after the boss group (index equal to
                    // the wave count) the stage is won.
                    if (_leagueGroupIndex < _leagueMonsterWaves)
                    {
                        _leagueGroupIndex++;

                        _monsterSpawner.RemoveMonster();
                        StartCoroutine(SpawnLeagueGroupWhenReady(_leagueGroupIndex, true));
                        return;
                    }
                    StartCoroutine(Victory(0f));
                }
                else if (BattleContentsType.LEAGUE_USER == _battleContentsType)
                {
                    StartCoroutine(Victory(0f));
                }
                else if (BattleContentsType.HUNTING_BOSS == _battleContentsType)
                {
                    StartCoroutine(Victory(0f));
                }
                else if (BattleContentsType.PROMOTION == _battleContentsType)
                {
                    StartCoroutine(Victory(0f));
                }
                else if (BattleContentsType.DUNGEON == _battleContentsType)
                {
                    StartCoroutine(Victory(0f));
                }
                else if (BattleContentsType.RAID == _battleContentsType)
                {
                    StartCoroutine(Victory(0f));
                }
                else if (BattleContentsType.TOWER == _battleContentsType)
                {
                    StartCoroutine(Victory(0f));
                }
                else if (BattleContentsType.DEFENSIVE_BATTLE == _battleContentsType)
                {
                    StartCoroutine(Victory(0f));
                }
                else if (BattleContentsType.DEVILS_WORLD == _battleContentsType)
                {
                    StartCoroutine(Victory(0f));
                }
                else if (BattleContentsType.DIMENSION_PLUNDER == _battleContentsType)
                {
                    StartCoroutine(Victory(0f));
                }

                return;
            }

            // 만능캐릭터의 벡터 계산
            if (BattleContentsType.LEAGUE == _battleContentsType)
            {
                foreach (var c in _characters)
                {
                    // A dead hero with a pending revive ticks toward it and is placed behind the
                    // party on the frame it revives.
                    if (c.IsDied() && c.IsReviving && c.TickRevive(Time.deltaTime))
                    {
                        PlaceRevivedHeroBehindParty(c);
                        c.InitialDirectionSetting();
                    }
                }
            }

            // 만능캐릭터의 살아있는지 체크
            var isDied = true;
            foreach (var character in _characters)
            {
                if (false == character.IsDied())
                {
                    isDied = false;
                    break;
                }
            }

            if (isDied)
            {
                _inBattle = false;

                if (BattleContentsType.RAID == _battleContentsType)
                {
                    FinishRaid();
                }
                else if (BattleContentsType.TOWER == _battleContentsType)
                {
                    FinishTower();
                }
                else if (BattleContentsType.DUNGEON == _battleContentsType)
                {
                    FinishDungeon();
                }
                else if (BattleContentsType.DEFENSIVE_BATTLE == _battleContentsType)
                {
                    FinishDefensiveBattle();
                }
                else if (BattleContentsType.EVENT_DUNGEON == _battleContentsType)
                {
                    FinishEventDungeon();
                }
                else if (BattleContentsType.DEVILS_WORLD == _battleContentsType)
                {
                    FinishDevilsWorld();
                }
                else
                {
                    Defeat();
                }

                return;
            }

            // Normal hunting has no countdown; everything else counts down, with event dungeons
            // counted earlier.
            if (BattleContentsType.HUNTING_NORMAL != _battleContentsType)
            {
                if (BattleContentsType.EVENT_DUNGEON != _battleContentsType
                    && 0f < _passedTime)
                {
                    _passedTime -= Time.deltaTime;
                    if (_passedTime < 0f)
                        _passedTime = 0;
                }

                if (_passedTime <= 0f)
                {
                    // A campaign league stage has no time-out; the timer just stays at 0.
                    if (BattleContentsType.LEAGUE == _battleContentsType)
                    {
                        _passedTime = 0;
                    }
                    else if (BattleContentsType.LEAGUE_USER == _battleContentsType)
                    {
                        // A league-user time-out applies the debuff once and lets the fight
                        // continue.
                        if (false == _leagueTimeout)
                        {
                            _passedTime = 0;
                            _leagueTimeout = true;
                            applyLeagueTimeoutDebuff();
                        }
                    }
                    else
                    {
                        _inBattle = false;

                        if (BattleContentsType.RAID == _battleContentsType)
                        {
                            FinishRaid();
                        }
                        else if (BattleContentsType.TOWER == _battleContentsType)
                        {
                            FinishTower();
                        }
                        else if (BattleContentsType.DUNGEON == _battleContentsType)
                        {
                            FinishDungeon();
                        }
                        else if (BattleContentsType.DEFENSIVE_BATTLE == _battleContentsType)
                        {
                            FinishDefensiveBattle();
                        }
                        else if (BattleContentsType.DEVILS_WORLD == _battleContentsType)
                        {
                            FinishDevilsWorld();
                        }
                        else if (BattleContentsType.EVENT_DUNGEON == _battleContentsType)
                        {
                            FinishEventDungeon();
                        }
                        else
                        {
                            // Any other content with no Finish method loses when time runs out:
                            // heroes are marked dead, then Defeat runs.
                            foreach (var character in _characters)
                                character.ChangeState(CreatureState.DEAD, false);

                            Defeat();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Applies the time-out skill to every living unit on both sides, each casting it on
        /// itself, then raises BattleTimeoutEvent. It returns before any of this when the skill
        /// data is missing.
        /// </summary>
        void applyLeagueTimeoutDebuff()
        {
            var paralysisSkill = DataGame.Instance.CommonData.GetSkillData(CreatureType.NONE, 1);
            if (paralysisSkill == null) return; // guard missing dataset

            var types = new[] { "Character", "Monster" };

            var go = ResourceManager.Instance.GetResource<GameObject>(paralysisSkill.PrefabName); // optional prefab

            foreach (var type in types)
            {
                var all = _battleUnitList[type].ToArray();

                foreach (var target in all)
                {
                    if (target == null) continue;
                    if (target.IsDied()) continue;

                    SkillManager.Instance.CreateSkill(
                        paralysisSkill, skillLevel: 1, skillNo: 1,
                        caster: target, target: target,
                        targetTag: type, isAlterEgo: false,
                        damageMeterType: CreatureType.NONE, damageMeterGroupId: -1);
                }
            }

            if (BattleTimeoutEvent != null) BattleTimeoutEvent();
        }
        /// <summary>
        /// Changes only the first party member of that type; with no such member nothing happens.
        /// </summary>
        public void ChangeHero(CreatureType type, int creatureId)
        {
            foreach (var character in _characters)
            {
                if (character.Type == type)
                {
                    character.ChangeHero(type, creatureId);
                    return;
                }
            }
        }

    }
}
