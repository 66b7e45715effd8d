/*
 * Drives one battle unit, either an allied hero or an enemy creature, built on BattleUnit. Init
 * resolves league state, stats, the body sprite, the HP bar and the skill list, in that order, and
 * ends in a forced IDLE state. Each frame, Update advances skill timers, keeps the HP bar in place
 * and handles block timers before it moves the unit and runs its behaviour. SetDamage absorbs hits
 * with a block effect, can grant a one-time second-wind heal, and otherwise kills the unit. In
 * LEAGUE content a dead hero starts a 45-second countdown that the battle loop advances through
 * TickRevive until Revive restores it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Rendering;
using GameStruct;

namespace TordeTec
{
    public class Character : BattleUnit
    {
        #region Definition

        /// <summary>
        /// Raised from SetAnimation with the final playback speed, and only for soldier units.
        /// </summary>
        public delegate void AnimationChanged(PlayerAnimations anim, float timeScale = 1.0f, bool isLoop = false);
        public static event AnimationChanged AnimationChangedEvent;

        #endregion Definition

        /// <summary>
        /// The player's storage, passed in through SetStorage. For league units GetStorage prefers
        /// _leaguePlaybackStorage over this one.
        /// </summary>
        protected GameStruct.PropertyStorage _storage;
        // Playback-side storage, set only for league units. Reads of effective
        // active status go through GetStorage(), which returns this object for
        // league units and `_storage` otherwise.
        protected GameStruct.PropertyStorage _leaguePlaybackStorage;
        protected BattleParameterCalculator _battleParamCalculator;
        /// <summary>
        /// Set when the second-wind heal in SetDamage fires. Only Init clears it, so the heal can
        /// fire at most once between Init calls.
        /// </summary>
        bool _reviveUsed;

        // Async revive state: countdown that the Battle loop ticks.
        bool  _reviving;
        /// <summary>
        /// Seconds left on the respawn countdown. TickRevive lowers it, and Revive sets it to 0.
        /// </summary>
        float _reviveRemain;
        /// <summary>
        /// Full length of the countdown, used as the divisor in ReviveProgress01. It is 0 until
        /// beginRevive runs for the first time.
        /// </summary>
        float _reviveTotal;

        /// <summary>
        /// Shared with the game data for allied non-league units; enemies and league units each get
        /// their own instance.
        /// </summary>
        protected BattleFormula _battleFormula;

        /// <summary>
        /// One body per appearance. updateHero indexes into this array by the last two digits of
        /// the creature id.
        /// </summary>
        public GameObject[] ptCharacterObjs;

        protected PTCharacter _ptChar;

        /// <summary>
        /// Selects the ally or enemy behaviour: HP bar prefab, facing, death handling and animation
        /// events.
        /// </summary>
        protected bool _isSoldier;
        private Rigidbody2D _rid2dD; // Rigidbody2D 컴포넌트
        protected double _battlePower;
        protected bool _eventsRegistered;

        /// <summary>
        /// Any league unit counts as a soldier unit here, even when _isSoldier is false.
        /// </summary>
        protected override bool IsSoldierUnit => _isSoldier || LeagueUnit != null;

        #region RevivingMechanism

        /// <summary> True while a dead battle hero is counting down its async respawn. </summary>
        public bool  IsReviving  { get { return _reviving; } }

        /// <summary> Seconds remaining until this hero respawns (0 when not reviving). </summary>
        public float ReviveRemain { get { return _reviveRemain; } }

        /// <summary> 0..1 progress of the current respawn countdown (0 when not reviving). </summary>
        public float ReviveProgress01
        {
            get
            {
                // Guards the division below. Before any countdown, _reviveTotal is 0 and progress
                // reads as 0.
                if (_reviveTotal <= 0f) return 0f;
                // Example: total 45 with 30 seconds left gives 1 - 30/45 ≈ 0.33. The clamp keeps
                // the value at 1 if the remaining time drops below 0.
                return Mathf.Clamp01(1f - _reviveRemain / _reviveTotal);
            }
        }

        /// <summary>
        /// Raised by beginRevive with the dying hero and the display name of its last attacker,
        /// which is empty when that attacker is unknown.
        /// </summary>
        public static event Action<Character, string> HeroDiedEvent;

        /// <summary>
        /// Raised from ChangeState the first time a reviving hero enters any state other than DEAD.
        /// </summary>
        public static event Action<Character> HeroRevivedEvent;

        #endregion RevivingMechanism

        #region Properties
        public PTCharacter PTCharacter
        {
            get { return _ptChar; }
        }

        public bool IsSoldier
        {
            get { return _isSoldier; }
        }

        public double BattlePower
        {
            get { return _battlePower; }
        }

        /// <summary>
        /// The order matters. League data and the creature id have to be in place before stats and
        /// skills are calculated, and _skillList has to exist before initSkill fills it. The call
        /// ends with a forced IDLE, so the unit starts standing whatever its previous state was.
        /// </summary>
        public virtual void Init(Battle battle_, GameStruct.CreatureType creatureType, int creatureId_, bool soldier, bool alterEgo = false, GameStruct.FrozenLeagueUnit leagueUnit = null)
        {
            // Runs first so that LeagueUnit is already set when initBattleParam and initSkill
            // check it.
            InitLeagueUnit(leagueUnit, creatureType, creatureId_);
            // Non-league units get null here, so GetStorage falls back to _storage for them.
            _leaguePlaybackStorage = leagueUnit == null ? null : LeaguePlaybackStorage.Create(leagueUnit);

            SetTag();

            _instanceId = createInstanceId();

            _isSoldier = soldier;
            _isAlterEgo = alterEgo;

            _type = creatureType;
            _creatureId = creatureId_;
            _reviveUsed = false;
            _reviving = false;

            _lastAttackerCreatureId = 0;

            calculateBox2D();

            _battleParamCalculator = new BattleParameterCalculator();
            _battleParam = new GameStruct.BattleParameter();
            _playBattleParam = new GameStruct.BattleParameter();
            _playContentsBattleParam = new GameStruct.BattleParameter();
            _specialRingAbilityList = new Dictionary<GameStruct.AbilityType, Dictionary<int, double>>();
            // The true argument marks a fresh start: the play parameters, HP included, are
            // overwritten rather than merged.
            initBattleParam(true, soldier);

            // Sets the body sprite from the creature id. It also recalculates stats without the
            // init flag, so the current HP is kept.
            updateHero();

            _rid2dD = transform.GetComponent<Rigidbody2D>();

            // Create and attach HP bar if not already present.
            if (null == _hpSlider)
            {
                // Without a nearest canvas no HP bar is made. Later code that calls _hpSlider.Hide
                // needs this bar to exist.
                Transform canvas = Popup.canvasNearest;
                if (null != canvas)
                {
                    // Allies and enemies use different HP bar prefabs, and only allies also get a
                    // skill cooldown bar.
                    string resourcePath = IsSoldier ? "Battle/Slider_HealthBar_Hero" : "Battle/Slider_HealthBar_Enemy";
                    GameObject hpSliderObject = GameObject.Instantiate(SingletonObject<ResourceManager>.Instance.GetResource<GameObject>(resourcePath), transform);
                    // Created under the unit and then moved to the canvas with worldPositionStays
                    // false, so it takes on canvas-local layout. Update then places it each frame.
                    hpSliderObject.transform.SetParent(canvas.transform, false);
                    _hpSlider = hpSliderObject.GetComponent<HpSlider>();
                    _hpSlider.target = this;
                    if (IsSoldier)
                        SkillCooldownBar.Attach(_hpSlider, this);
                }
            }

            _manualMovement = false;

            _skillList = new Dictionary<int, List<SkillInfo>>();
            _skillEffectList = new List<SkillEffectInfo>();
            // An empty list makes initSkill rebuild the whole skill set from the game data.
            initSkill(new List<int>());
            _skillUpdate = true;

            _animationEventQueue.Clear();

            _totalAttackDamage = 0.0;

            ChangeState(CreatureState.IDLE, true);
        }

        /// <summary>
        /// Loads the stat sources. League units keep frozen stats and only get a new formula on
        /// init. Other units read base stats from the creature data, choose a formula, and then
        /// recalculate through updateBattleParameter.
        /// </summary>
        void initBattleParam(bool init, bool soldier)
        {
            if (LeagueUnit != null)
            {
                if (init)
                    _battleFormula = new BattleFormula();
                updateBattleParameter(init);
                updatePlayContentsBattleParameter(SingletonObject<Battle>.Instance.BattleContentsType);
                return;
            }

            // 캐릭터 정보 업데이트
            GameStruct.CreatureData creatureData = SingletonObject<DataGame>.Instance.CommonData.GetCreature(_creatureId);
            // Replaced right away by updateBattleParameter, which calculates the stats from the
            // storage.
            _battleParam = creatureData.BattleParameter;
            if (init)
                _playBattleParam = creatureData.BattleParameter;

            // Allies share the game's battle formula; enemies get their own.
            if (soldier)
                _battleFormula = SingletonObject<DataGame>.Instance.battleFormula;
            else
                _battleFormula = new BattleFormula();

            _battlePower = 0.0;
            // 업데이트.
            updateBattleParameter(init);
            updatePlayContentsBattleParameter(SingletonObject<Battle>.Instance.BattleContentsType);
        }

        /// <summary>
        /// Called after a hero swap to rebuild every skill for the new creature id.
        /// </summary>
        protected void changeSkill()
        {
            // change skill
            initSkill(new List<int>());
        }

        /// <summary>
        /// Only swaps within the same creature type, and league units can never be swapped. The new
        /// id goes through updateHero for stats and body, then skills are rebuilt.
        /// </summary>
        public void ChangeHero(GameStruct.CreatureType type, int creatureId)
        {
            // League units are pinned to their frozen loadout.
            if (LeagueUnit != null) return;

            if (Type != type) return;

            _creatureId = creatureId;
            updateHero();
            changeSkill();
        }

        /// <summary>
        /// CostumeChanging stays true while stats and the visible body are switched over. Living
        /// units fade in and reset to IDLE; dead ones stay hidden.
        /// </summary>
        protected void updateHero()
        {
            CostumeChanging = true;

            initBattleParam(false, true);

            int i;
            // Every body object is turned off first, so only one stays active. This needs at least
            // 16 entries in ptCharacterObjs.
            for (i = 0; i < 16; ++i)
            {
                ptCharacterObjs[i].SetActive(false);
            }

            // The last two digits of the id pick the body. For example, creature id 203 gives 3 -
            // 1 = 2. Ids ending in 01 to 16 map onto the 16 entries.
            int id = _creatureId % 100 - 1;
            _ptChar = ptCharacterObjs[id].GetComponent<PTCharacter>();
            ptCharacterObjs[id].SetActive(true);

            // Hide if dead; otherwise fade in and reset to idle.
            if (IsDied())
                _ptChar.Hide();
            else
            {
                _ptChar.FadeIn();
                ChangeState(CreatureState.IDLE);
            }

            CostumeChanging = false;
        }

        /// <summary>
        /// Unsubscribes before subscribing, so calling this again never adds the handler twice.
        /// </summary>
        public virtual void RegisterEvent()
        {
            UnregisterEvent();
            _eventsRegistered = true;
            TordeTec.Battle.BattleChangedEvent += battleChanged;
        }

        public virtual void UnregisterEvent()
        {
            // The flag makes repeated unregister calls, such as a later one from OnDestroy, do
            // nothing.
            if (!_eventsRegistered) return;
            _eventsRegistered = false;
            TordeTec.Battle.BattleChangedEvent -= battleChanged;
        }

        protected virtual void OnDestroy()
        {
            UnregisterEvent();
        }

        /// <summary>
        /// On a battle content change, inactive units are ignored. Alter egos stop their coroutines
        /// and are released right away (delay 0), and every other active unit only hides its HP
        /// bar.
        /// </summary>
        void battleChanged(BattleContentsType type)
        {
            if (!gameObject.activeSelf) return;
            if (IsAlterEgo)
            {
                StopAllCoroutines();
                RemoveAlterEgo();
            }
            _hpSlider.Hide();
        }

        public void ResetBattleInfo()
        {
            // Brings the in-play stats back to the calculated base, HP included.
            _playBattleParam = _battleParam;
        }

        /// <summary>
        /// 전투에 사용할 스토리지 설정.
        /// </summary>
        /// <param name="storage_"></param>
        public void SetStorage(GameStruct.PropertyStorage storage_)
        {
            _storage = storage_;
        }

        /// <summary>
        /// 전투에 사용할 스토리지 리턴.
        /// </summary>
        /// <returns></returns>
        // Effective active-status source: the playback storage for league units,
        // the player's storage otherwise.
        public virtual GameStruct.PropertyStorage GetStorage()
        {
            // The league playback storage wins whenever it is set, so league units never read the
            // player's live storage.
            return _leaguePlaybackStorage ?? _storage;
        }

        protected virtual void updateBattlePower()
        {

        }

        /// <summary>
        /// Level labels show only in LEAGUE and LEAGUE_USER content. The label is taken from the
        /// object pool once and placed 0.55 UI heights above the unit's centre.
        /// </summary>
        public void UpdateLevel()
        {
            if (BattleContentsType.LEAGUE != SingletonObject<Battle>.Instance.BattleContentsType &&
                BattleContentsType.LEAGUE_USER != SingletonObject<Battle>.Instance.BattleContentsType)
                return;

            if (null == _levelText)
            {
                Transform canvas = Popup.canvasNearest;
                if (null != canvas)
                {
                    GameObject go = SingletonObject<ObjectPool>.Instance.GetObject("LevelText", canvas, true);
                    _levelText = go.GetComponent<TextMeshProUGUI>();

                    Vector3 tPos = getCenterPos();
                    Vector3 pos = new Vector3(tPos.x, tPos.y + (_uiHeight * 0.55f), 0.0f);
                    RectTransform rt = (RectTransform)_levelText.gameObject.transform;
                    rt.anchoredPosition3D = SingletonObject<DataGame>.Instance.WorldToUI(canvas.GetComponent<Canvas>().worldCamera, (RectTransform)canvas, pos);
                    rt.localScale = Vector3.one;
                }
            }

            if (null != _levelText)
            {
                // The text is left as it is when no hero is equipped for this type.
                HeroStatusProperty hero = GetStorage().GetEquippedHero(Type);
                if (hero != null)
                    _levelText.text = "Lv." + hero.Level.ToString();
            }
        }

        /// <summary>
        /// Fills _skillList, which is keyed by skill group id. League units take their frozen
        /// skills instead. An empty argument rebuilds everything from the game data; a non-empty
        /// one only adds, removes or re-levels the listed groups. _skillUpdate stays false while
        /// the list is being changed.
        /// </summary>
        protected override void initSkill(List<int> skillGroupIdList)
        {
            if (LeagueUnit != null)
            {
                InitLeagueSkills();
                return;
            }

            _skillUpdate = false;
            GameStruct.PropertyStorage storage = GetStorage();
            bool heroUnit = SingletonObject<DataGame>.Instance.IsHero(_type);
            int heroLevel = 1;
            if (heroUnit && storage != null)
            {
                // Builds the id of the first creature of this hero type. For example, a type value
                // of 2 gives (2-1)*100+1 = 101, whose stored level then gates which active skills
                // unlock.
                int heroId = ((int)Type - 1) * 100 + 1;
                HeroStatusProperty heroStatus = storage.GetHeroStatus(Type, heroId);
                if (heroStatus != null && heroStatus.Level > 0)
                    heroLevel = heroStatus.Level;
            }

            if (0 == skillGroupIdList.Count)
            {
                _skillList.Clear();
                Dictionary<int, List<GameStruct.SkillData>> skillDatas = SingletonObject<DataGame>.Instance.CommonData.GetSkillDatas(Type);
                if (null != skillDatas)
                {
                    int index;
                    for (index = 0; index < skillDatas.Count; ++index)
                    {
                        KeyValuePair<int, List<GameStruct.SkillData>> data = skillDatas.ElementAt(index);
                        int key = data.Key;
                        List<GameStruct.SkillData> skillSequences = data.Value;
                        int seqIndex;
                        for (seqIndex = 0; seqIndex < skillSequences.Count; ++seqIndex)
                        {
                            GameStruct.SkillData skillSequenceData = skillSequences[seqIndex];
                            // Only sequence entries whose creature id range includes this creature
                            // are used. An entry with start 201 and end 205 matches creature 203.
                            if (_creatureId >= skillSequenceData.CreatureStartId && skillSequenceData.CreatureEndId >= _creatureId)
                            {
                                short skillLevel = (short)0;
                                // Key 0 holds base entries. They are added at level 0 with no
                                // unlock, storage or deck check. Positive keys go through every
                                // check below.
                                if (0 < key)
                                {
                                    if (heroUnit && !GameStruct.SkillDomainRules.IsActiveSkillUnlocked(heroLevel, key))
                                        continue;
                                    SkillProperty skill = storage.GetSkill(Type, key);
                                    if (skill != null)
                                        skillLevel = skill.Level;
                                    // Skills the player has not learned (level below 1) are left
                                    // out.
                                    if (skillLevel < 1)
                                        continue;
                                    if (heroUnit)
                                    {
                                        ActionSkillDeckProperty deck = storage.GetActionSkillDeck((int)Type - 1);
                                        // The slot is indexed by skill id.
                                        int skillSlot = deck != null ? Array.IndexOf(deck.SkillIdList, (short)key) : -1;
                                        int skillSlotCount = null != SingletonObject<Player>.Instance ? SingletonObject<Player>.Instance.GetActionSkillSlotCount() : (deck != null ? deck.SkillIdList.Length : 0);
                                        // A hero's skill has to sit in its action deck inside the
                                        // usable slot count. Example: deck {5, 9, 12} with 2
                                        // slots, so key 12 is at index 2, 2 is not below 2, and
                                        // the skill is skipped.
                                        if (skillSlot < 0 || skillSlotCount <= skillSlot)
                                            continue;
                                    }
                                }

                                SkillInfo skillInfo = new SkillInfo();
                                skillInfo.skillData = skillSequenceData;
                                skillInfo.passedTime = 0f;
                                skillInfo.level = skillLevel;
                                skillInfo.activated = false;
                                skillInfo.skillInstanceId = 0L;
                                // Groups are created on first use, so several matching sequence
                                // entries can pile up in one group's list.
                                if (!_skillList.ContainsKey(skillSequenceData.GroupId))
                                    _skillList.Add(skillSequenceData.GroupId, new List<SkillInfo>());
                                _skillList[skillSequenceData.GroupId].Add(skillInfo);
                            }
                        }
                    }
                }
            }
            else
            {
                foreach (int id in skillGroupIdList)
                {
                    // A listed group that is still locked for the hero's level is removed instead
                    // of updated.
                    if (heroUnit && !GameStruct.SkillDomainRules.IsActiveSkillUnlocked(heroLevel, id))
                    {
                        _skillList.Remove(id);
                        continue;
                    }

                    SkillProperty skill = storage.GetSkill(Type, id);
                    if (skill == null)
                        continue;

                    bool findSkill = false;
                    int index;
                    // Searches the existing group keys for this id to choose between adding a new
                    // entry and updating the level of the one already there.
                    for (index = 0; index < _skillList.Count; ++index)
                    {
                        if (_skillList.ElementAt(index).Key == id)
                        {
                            findSkill = true;
                            break;
                        }
                    }

                    if (!findSkill)
                    {
                        GameStruct.SkillData gameSkill = SingletonObject<DataGame>.Instance.CommonData.GetSkillData(Type, id);

                        SkillInfo skillInfo = new SkillInfo();
                        skillInfo.skillData = gameSkill;
                        skillInfo.passedTime = 0.0f;
                        skillInfo.level = skill.Level;
                        skillInfo.activated = false;
                        skillInfo.skillInstanceId = 0L;
                        if (!_skillList.ContainsKey(gameSkill.GroupId))
                            _skillList.Add(gameSkill.GroupId, new List<SkillInfo>());
                        _skillList[gameSkill.GroupId].Add(skillInfo);
                    }
                    else
                    {
                        GetSkillInfo(id).level = skill.Level;
                    }
                }
            }

            _skillUpdate = true;
        }

        /// <summary>
        /// Rebuilds _battleParam from the storage, the formula and the relic levels, then copies it
        /// into the play parameters. On init the HP is reset; otherwise the current HP is kept.
        /// League units only take their frozen stats on init, and later calls do nothing.
        /// </summary>
        private protected void updateBattleParameter(bool init = false)
        {
            if (LeagueUnit != null)
            {
                // Frozen stats: never recalculated against the player storage.
                if (init)
                {
                    _battleParam = LeagueUnit.Param;
                    Relics = LeagueUnit.Relics;
                    _playBattleParam = _battleParam;
                    updateBattlePower();
                }
                return;
            }

            GameStruct.CommonData commonData = SingletonObject<DataGame>.Instance.CommonData;
            GameStruct.PropertyStorage storage = GetStorage();

            // Resolve battle formula.
            _battleFormula.ResetBattleParameter();
            updateSpecialRingAbility();

            HeroStatusProperty hero = storage.GetEquippedHero(_type);
            // Relic levels of the active battle when a player exists, otherwise the storage's.
            byte[] relicLevels = SingletonObject<Player>.Instance != null ? SingletonObject<Player>.Instance.ActiveBattleRelicLevels : storage.RelicLevels;
            // The calculator combines the equipped hero, the storage, the freshly reset formula
            // and the relic levels into the base stats.
            _battleParam = _battleParamCalculator.Calculate(hero, storage, _battleFormula, relicLevels);

            // Resolve the relic context bonus.
            Relics = GameStruct.RelicRules.Total(relicLevels) != 0
                ? new GameStruct.RelicRules(commonData.GetRuleServer).Resolve(relicLevels)
                : new GameStruct.RelicContextBonus();

            // Example without init: current HP 350 and a new maximum of 1200. The play parameters
            // take the new stats but HP stays at 350, so a stat refresh never heals.
            if (init)
                _playBattleParam = _battleParam;
            else
            {
                double hp = _playBattleParam.Hp;
                _playBattleParam = _battleParam;
                _playBattleParam.Hp = hp;
            }

            updateBattlePower();
        }

        /// <summary>
        /// Clears content-specific bonuses. The type argument is not read here, so every content
        /// type gets the same reset.
        /// </summary>
        protected void updatePlayContentsBattleParameter(BattleContentsType type)
        {
            _battleFormula.ResetPlayBattleContents();
            _playContentsBattleParam.Damage = 0.0;
            _playContentsBattleParam.CriticalDamage = 0.0;
            _playContentsBattleParam.Defense = 0.0;
        }

        protected void updateSpecialRingAbility()
        {
        }

        #endregion Properties

        #region Implements

        /// <summary>
        /// Skips ChangeState, so no death effect or fade runs. Stopping coroutines also cancels a
        /// pending RemoveEnemy before the unit is removed right away.
        /// </summary>
        public override void ForceKill(float delay = 0f)
        {
            if (IsDied())
                return;

            _state = CreatureState.DEAD;
            StopAllCoroutines();
            removeEnemy();
        }

        /// <summary>
        /// Waits for the death fade that ChangeState starts before taking the enemy off the field.
        /// </summary>
        IEnumerator RemoveEnemy(float delay)
        {
            yield return new WaitForSeconds(delay);
            removeEnemy();
        }

        void removeEnemy()
        {
            // Untagging keeps tag-based searches from finding the unit after removal.
            gameObject.tag = "Untagged";
            SingletonObject<Battle>.Instance.RemoveBattleUnit("Monster", this);

            if (null != _levelText)
            {
                // The level label goes back to the pool so another unit can reuse it.
                SingletonObject<ObjectPool>.Instance.ReleaseObject(_levelText.gameObject);
                _levelText = null;
            }

            _hpSlider.Hide();
            gameObject.SetActive(false);
        }

        #endregion Implements

        #region Method

        // Cancels a manually summoned alter ego on the player's side and frees its slot.
        public void CancelPresetSummon()
        {
            // Only the player's own non-league alter egos tagged "Character" can be cancelled.
            // Other units return untouched.
            if (!IsAlterEgo || LeagueUnit != null || MyTag != "Character")
                return;
            StopAllCoroutines();
            UnregisterEvent();
            TordeTec.Battle.BattleChangedEvent -= battleChanged;
            _state = CreatureState.DEAD;
            SingletonObject<Battle>.Instance.RemoveBattleUnit(MyTag, this);
            SingletonObject<ObjectPool>.Instance.ReleaseObject(gameObject);
        }

        public void RemoveAlterEgo(float delay = 0f)
        {
            StartCoroutine(removeAlterEgo(delay));
        }

        /// <summary>
        /// With a delay, the unit plays its death state and waits STATUS_FREEZE_DURATION before
        /// going back to the pool. With no delay, it is only marked DEAD and released at once.
        /// </summary>
        IEnumerator removeAlterEgo(float delay = 0f)
        {
            yield return new WaitForSeconds(delay);
            // Unsubscribing after the wait means the handler is still attached while the wait
            // runs.
            TordeTec.Battle.BattleChangedEvent -= battleChanged;

            if (0f < delay)
            {
                ChangeState(CreatureState.DEAD, true);
                yield return new WaitForSeconds(STATUS_FREEZE_DURATION);
                SingletonObject<ObjectPool>.Instance.ReleaseObject(gameObject);
            }
            else
            {
                _state = CreatureState.DEAD;
                SingletonObject<ObjectPool>.Instance.ReleaseObject(gameObject);
            }
        }

        /// <summary>
        /// Attack-type animations play at attack speed, then the acceleration, deceleration and
        /// chill modifiers are applied. Example: attack speed 1.2 and acceleration 0.25 give 1.2 ×
        /// 1.25 = 1.5 before deceleration and chill. Every other animation plays at 1.
        /// </summary>
        public void SetAnimation(PlayerAnimations anim, bool isLoop)
        {
            float animSpeed = 1.0f;
            // Attack animations are scaled by attack speed (and chill).
            if (PlayerAnimations.Attack1 == anim || PlayerAnimations.Attack2 == anim || PlayerAnimations.Special == anim)
            {
                animSpeed = (float)_playBattleParam.AttackSpeed;

                // special: attack speed accele/deccel
                SkillEffectInfo slowInfo = GetSkillEffect(GameStruct.SkillEffectType.SPECIAL_SPEED_ACCELL_1);
                if (slowInfo != null)
                    animSpeed *= (float)(1.0 + slowInfo.effectValue);
                slowInfo = GetSkillEffect(GameStruct.SkillEffectType.SPECIAL_SPEED_DECCEL_1);
                if (slowInfo != null)
                    animSpeed *= (float)GameStruct.SkillDomainRules.SpeedDownFactor(slowInfo.effectValue);
                animSpeed *= GetChillSpeedMult();
            }

            _ptChar.ChangeAnimation(anim, animSpeed, isLoop);

            if (_isSoldier)
                AnimationChangedEvent?.Invoke(anim, animSpeed, isLoop);
        }

        /// <summary>
        /// Without forceState, a change is refused when the unit is dead, already in that state, or
        /// in HAPPY, which holds until it is forced. Immovable units refuse MOVE even when forced.
        /// </summary>
        public override void ChangeState(CreatureState newState, bool forceState = false)
        {
            if (this.Immovable && CreatureState.MOVE == newState)
                return;

            if (!forceState)
            {
                if (IsDied())
                    return;

                if (_state == newState)
                    return;

                if (CreatureState.HAPPY == _state)
                    return;
            }

            _state = newState;

            // Clear the revive guard as soon as the hero is alive again.
            if (_reviving && CreatureState.DEAD != newState)
            {
                _reviving = false;
                HeroRevivedEvent?.Invoke(this);
            }

            switch (_state)
            {
                case CreatureState.IDLE:
                _ptChar.FadeIn();
                SetAnimation(PlayerAnimations.Idle, true);
                break;
                case CreatureState.MOVE:
                SetAnimation(PlayerAnimations.Run, true);
                break;
                case CreatureState.HAPPY:
                    _hpSlider.Hide();
                    SetAnimation(PlayerAnimations.Happy, true);
                    break;
                case CreatureState.DEAD:
                    _hpSlider.Hide();
                    _ptChar.DeathEffect();
                    // Allies stay in place after fading out, so they can be revived. Enemies are
                    // removed once the 0.65-second fade has finished.
                    _ptChar.FadeOut(0.65f, null);
                    if (!_isSoldier)
                    {
                        StartCoroutine(RemoveEnemy(0.65f));
                    }
                    break;
                case CreatureState.ATTACK:
                case CreatureState.APPEAR:
                case CreatureState.CAST:
                    break;
            }
        }

        protected override void PlayAttackAnim(int skillId)
        {
            GameStruct.CreatureType type = _type;
            // The unsigned subtraction covers WARRIOR and the four types after it. Types below
            // WARRIOR wrap around to a large value and fail the test, so they play no attack
            // animation.
            if ((uint)(type - GameStruct.CreatureType.WARRIOR) <= 4u)
            {
                SetAnimation(PlayerAnimations.Attack1, false);
            }
        }

        /// <summary>
        /// Handles, in order: block absorption, HP loss, the damage popup, critical effects, and
        /// then death or second wind. Dead units ignore damage.
        /// </summary>
        public override void SetDamage(double damage, DamageType type, GameStruct.CreatureType ownerType, int upperCriticalNo, GameStruct.SkillEffectType effectType = GameStruct.SkillEffectType.NONE, bool skillCritical = false, bool damageHide = false, GameStruct.ElementType element = GameStruct.ElementType.NONE)
        {
            if (IsDied())
                return;

            // Damage block: an active block effect absorbs incoming damage until
            // its value is used up.
            if (damage > 0 && !SingletonObject<Battle>.Instance.LeagueTimeout)
            {
                SkillEffectInfo blockInfo = GetSkillEffect(GameStruct.SkillEffectType.DAMAGE_BLOCK_1);
                if (blockInfo != null && 0.0 < blockInfo.effectValue)
                {
                    if (blockInfo.effectValue < damage)
                    {
                        damage -= blockInfo.effectValue;
                        blockInfo.effectValue = 0.0;
                    }
                    else
                    {
                        blockInfo.effectValue -= damage;
                        return;
                    }
                }
            }

            if (damage > 0)
                SteamAchievements.OnAllyDamaged();

            _playBattleParam.Hp -= damage;
            TotalDamageReceived += damage;

            if (_isSoldier)
                _ = null != SingletonObject<Battle>.Instance;

            Vector3 pos3D = getCenterPos();
            Vector3 uiPos = new Vector3(pos3D.x, pos3D.y + _uiHeight * 0.9f, 0f);

            Popup.DamageNotify(damage, uiPos, type, upperCriticalNo, element);

            if (DamageType.CRITICAL_DAMAGE == type)
            {
                showCriticalEffect();
            }

            if (skillCritical)
            {
                showCriticalEffect();
            }

            if (_playBattleParam.Hp <= 0.0)
            {
                // Second-wind revive: heroes only, once per life.
                if (!_reviveUsed &&
                    (GameStruct.CreatureType.WARRIOR <= _type && _type <= GameStruct.CreatureType.HERO5) &&
                    (LeagueUnit != null || null != SingletonObject<Player>.Instance))
                {
                    double revivePer = LeagueUnit != null ? LeagueUnit.RevivePercent :
                        SingletonObject<Player>.Instance.GetRuneBonus(GameStruct.RuneEffectType.HPRECOVERY_HERO_BY_MAXHP);

                    if (revivePer > 0)
                    {
                        _reviveUsed = true;
                        // The percentage applies to the base maximum HP. For example, 20 percent
                        // of 1000 gives 200 HP. The minimum of 1 keeps a small percentage from
                        // leaving the hero at 0 HP.
                        _playBattleParam.Hp = _battleParam.Hp * (revivePer * 0.01);
                        if (_playBattleParam.Hp < 1.0)
                            _playBattleParam.Hp = 1.0;
                        showCriticalEffect();
                        return; // stay alive — no DEAD state, no removal, no debuff
                    }
                }

                ChangeState(CreatureState.DEAD);

                // Player HERO dies in league: start the async respawn countdown.
                // Enemies and non-league heroes keep the original immediate death.
                if (_isSoldier && !_isAlterEgo &&
                    (GameStruct.CreatureType.WARRIOR <= _type && _type <= GameStruct.CreatureType.HERO5) &&
                    BattleContentsType.LEAGUE == SingletonObject<Battle>.Instance.BattleContentsType)
                {
                    beginRevive();
                }
            }
        }

        /// <summary>
        /// Starts a fixed 45-second countdown. It relies on ChangeState having already set DEAD,
        /// which keeps _reviving set until Revive forces IDLE.
        /// </summary>
        private void beginRevive()
        {
            _reviving = true;
            _reviveTotal = 45f;
            _reviveRemain = _reviveTotal;

            _ = null != SingletonObject<Battle>.Instance;

            HeroDiedEvent?.Invoke(this, resolveLastAttackerName());
        }

        /// <summary>
        /// Advance the respawn countdown. Returns true the frame the hero revives.
        /// </summary>
        public bool TickRevive(float dt)
        {
            // Returns false while the countdown is running. On the frame the remaining time
            // reaches 0 or below, it revives the hero and returns true once.
            if (!_reviving) return false;
            _reviveRemain -= dt;
            if (_reviveRemain > 0f) return false;
            Revive();
            return true;
        }

        /// <summary>
        /// Restores full base HP and clears all skill effects. IDLE is forced so the dead-state
        /// guard in ChangeState cannot reject it, and that same call clears _reviving and raises
        /// HeroRevivedEvent. The log line is only written when text data is loaded.
        /// </summary>
        private void Revive()
        {
            _reviveRemain = 0f;

            _ = null != SingletonObject<Battle>.Instance;

            _playBattleParam.Hp = _battleParam.Hp;
            ClearSkillEffect();
            ChangeState(CreatureState.IDLE, true);
            SetHpBarVisible(true);
            showCriticalEffect();

            if (null != SingletonObject<DataText>.Instance)
            {
                GameStruct.CreatureData creatureData = SingletonObject<DataGame>.Instance.CommonData.GetCreature(CreatureId);
                if (creatureData != null)
                    GameLog.Add(GameLogCategory.HeroRevive, SingletonObject<DataText>.Instance.GetTextValue("TEXT_LOG_HERO_REVIVE", SingletonObject<DataText>.Instance.GetText(creatureData.NameAlias)));
            }
        }

        private string resolveLastAttackerName()
        {
            // An unknown attacker gives an empty name rather than failing.
            if (_lastAttackerCreatureId <= 0) return "";
            GameStruct.CreatureData creatureData = SingletonObject<DataGame>.Instance.CommonData.GetCreature(_lastAttackerCreatureId);
            if (creatureData == null) return "";
            return SingletonObject<DataText>.Instance.GetText(creatureData.NameAlias);
        }

        public void OpeningAction()
        {

        }

        /// <summary>
        /// The order of these steps matters. It checks the hold and in-battle gates, blanks the
        /// level label, skips dead units, and then runs animation events and skill timers. Next
        /// come HP bar placement and the block timers, and only then movement and behaviour.
        /// </summary>
        protected void Update()
        {
            // Skip updates while skill-preset combat is held.
            if (Player.SkillPresetCombatHeld)
                return;
            if (!SingletonObject<Battle>.Instance.InBattle)
                return;

            // hide level text
            if (null != _levelText)
                _levelText.text = "";

            if (IsDied())
                return;

            updateAnimationEvent();

            float deltaTime = Time.deltaTime;
            if (this._presetBlockTime > 0f)
                this._presetBlockTime -= deltaTime;
            // Only the first entry of each group is advanced. An active skill's timer is frozen
            // until the SkillManager no longer holds its instance, and then the entry goes back to
            // counting.
            foreach (KeyValuePair<int, List<SkillInfo>> skilldatas in _skillList)
            {
                SkillInfo sinfo = skilldatas.Value[0];
                if (sinfo.activated)
                {
                    // Clear "activated" once the skill object backing this instance is gone.
                    if (0L < sinfo.skillInstanceId && !SingletonObject<SkillManager>.Instance.DoesSkillExist(sinfo.skillInstanceId))
                    {
                        sinfo.skillInstanceId = 0L;
                        sinfo.activated = false;
                    }
                    continue;
                }
                else
                    sinfo.passedTime += deltaTime;
            }

            // DEFENSIVE_BATTLE content leaves the HP bar where it is. Elsewhere the bar is mapped
            // from world space to the canvas each frame and scaled by 4.5.
            if (BattleContentsType.DEFENSIVE_BATTLE != SingletonObject<Battle>.Instance.BattleContentsType && null != _hpSlider)
            {
                Vector3 tPos = getCenterPos();
                // Anchor the HP bar above the unit.
                Vector3 pos = new Vector3(tPos.x + STATUS_CHILL_SLOW,
                                          tPos.y + (_uiHeight * 0.42f),
                                          0.0f);
                RectTransform rtsBar = (RectTransform)_hpSlider.gameObject.transform;
                rtsBar.anchoredPosition3D = SingletonObject<DataGame>.Instance.WorldToUI(Popup.canvasNearest.GetComponent<Canvas>().worldCamera, (RectTransform)Popup.canvasNearest, pos);

                rtsBar.localScale = Vector3.one * 4.5f;
                _hpSlider.UpdateUi();
            }


            if (0f < _attackBlockTime)
                _attackBlockTime -= Time.deltaTime;

            // Either timer still above 0 stops movement and behaviour for this frame.
            // _presetBlockTime was already decremented above. Once both reach 0, _blockTime is
            // snapped to 0 and the frame goes on.
            if (0f < _blockTime || 0f < _presetBlockTime)
            {
                _blockTime -= Time.deltaTime;
                if (_blockTime <= 0f && _presetBlockTime <= 0f)
                {
                    this._blockTime = 0f;
                    // allow follow-through (no return)
                }
                else
                {
                    // hard block
                    return;
                }
            }

            MoveByUser();

            behavior();
        }

        #region VirtualMethods

        /// <summary>
        /// Faces the nearest living target when the unit spawns. Because the comparison uses &lt;=,
        /// a tie goes to the target with the higher index. With no targets, or only dead ones, the
        /// facing is left as it is.
        /// </summary>
        public void InitialDirectionSetting()
        {
            long count = SingletonObject<Battle>.Instance.GetBattleUnitCount(GetTargetTag());
            if (0 == count)
                return;

            float dstDegree = float.MaxValue;
            BattleUnit nearTarget = null;
            BattleUnit actionUnit = null;
            int i;
            for (i = 0; i < count; ++i)
            {
                actionUnit = SingletonObject<Battle>.Instance.GetBattleUnit(GetTargetTag(), i);
                if (null == actionUnit || actionUnit.IsDied())
                    continue;

                float totDis = Vector2.Distance(this.getCenterPos(), actionUnit.getCenterPos());
                if (totDis <= dstDegree)
                {
                    nearTarget = actionUnit;
                    dstDegree = totDis;
                }
            }

            if (null != nearTarget)
            {
                _targetPos = nearTarget.getCenterPos();
                updateDirection();
            }
        }

        /// <summary>
        /// Moves only in MOVE state or under manual movement, and BERSERK_DISABLE stops it
        /// completely. A non-positive base speed falls back to 2 before the fast, slow and chill
        /// modifiers are applied.
        /// </summary>
        protected override void move()
        {
            if ((CreatureState.MOVE != State) && !_manualMovement)
                return;

            updateDirection();

            // Check if berserk is disabled.
            SkillEffectInfo berserkInfo = GetSkillEffect(GameStruct.SkillEffectType.BERSERK_DISABLE);
            if (berserkInfo != null)
                return;

            float moveSpeed = (float)_playBattleParam.MoveSpeed;
            if (moveSpeed <= 0.0)
            {
                moveSpeed = 2f;
            }

            // Check if speed is increased.
            SkillEffectInfo speedInfo = GetSkillEffect(GameStruct.SkillEffectType.FAST_1);
            if (speedInfo != null)
                moveSpeed *= (float)(1.0 + speedInfo.effectValue);
            // Check if speed is decreased.
            speedInfo = GetSkillEffect(GameStruct.SkillEffectType.DEBUFF_SLOW_1);
            if (speedInfo != null)
                moveSpeed *= (float)GameStruct.SkillDomainRules.SpeedDownFactor(speedInfo.effectValue);
            moveSpeed *= GetChillSpeedMult();

            if (moveSpeed <= 0f)
                return;
            // Converts speed into seconds per unit of distance, so that moveTime below is the time
            // needed to reach the target.
            float finalPos = 1f / (moveSpeed);

            Vector3 diff = this._targetPos - getCenterPos();
            float moveTime = diff.magnitude * finalPos;
            if (0f == moveTime)
                moveTime = 0.01f;

            // Each frame covers deltaTime/moveTime of the remaining gap. Example: speed 4 and
            // distance 2 give moveTime 0.5, so a 0.016-second frame covers 3.2 percent. Lerp
            // clamps the fraction at 1 so the unit never overshoots.
            Vector3 curPos = Vector3.Lerp(getCenterPos(), _targetPos, Time.deltaTime / moveTime);
            // Removes the collider offset so that the transform ends up where the collider centre
            // should be.
            curPos.x -= _box2DOffset.x;
            // Keep the current Y position; only X moves here.
            curPos.y = transform.position.y;

            this.transform.position = curPos;
        }

        /// <summary>
        /// Allies and enemies flip in opposite senses. Facing left means a negative x scale for
        /// allies and a positive one for enemies. The scale is only negated when its sign is wrong,
        /// so calling this again does nothing.
        /// </summary>
        protected override void updateDirection()
        {
            if (IsSoldier)
            {
                if ((this._targetPos - getCenterPos()).x <= 0f)
                {
                    if (0f < this.transform.localScale.x)
                        this.transform.DOScaleX(this.transform.localScale.x * -1f, 0f);
                    _dir = Direction.LEFT;
                }
                else
                {
                    if (0f > this.transform.localScale.x)
                        this.transform.DOScaleX(this.transform.localScale.x * -1f, 0f);
                    _dir = Direction.RIGHT;
                }
            }
            else // if enemy
            {
                if ((this._targetPos - getCenterPos()).x <= 0f)
                {
                    if (0f > this.transform.localScale.x)
                        this.transform.DOScaleX(this.transform.localScale.x * -1f, 0f);
                    _dir = Direction.LEFT;
                }
                else
                {
                    if (0f < this.transform.localScale.x)
                        this.transform.DOScaleX(this.transform.localScale.x * -1f, 0f);
                    _dir = Direction.RIGHT;
                }
            }
        }

        void MoveByUser()
        {
        }

        public float GetVelocity()
        {
            // Reads the Rigidbody2D found in Init, so it needs that component on the object.
            return _rid2dD.linearVelocity.magnitude;
        }

        protected override bool checkSkillAuto(bool manual)
        {
            // Always allows automatic skill use, whatever the manual flag says.
            return true;
        }

        #endregion VirtualMethods

        #endregion Method
    }
}
