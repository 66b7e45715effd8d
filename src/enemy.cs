/*
 * Runs one enemy battle unit from setup to removal. Init builds _battleParam from creature and
 * stage data, applies the stage and boss modifiers, copies the result into _playBattleParam (the
 * working copy that hits lower), creates the HP bar and forces the first state. Each frame, Update
 * counts down block timers and skill timers and moves the HP bar, then calls behavior(); move and
 * updateDirection steer toward _targetPos. Attacked runs the enemy's normal hit against the first
 * "Character" unit through a fixed order of multipliers and mitigations. SetDamage lowers HP; in
 * dungeon, raid and devils-world battles a lethal hit first tries to load the next stage's numbers
 * into the same object, and otherwise ChangeState(DEAD) fades the unit out and releases it to the
 * object pool.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using DG.Tweening.Core;
using DG.Tweening.Plugins.Options;
using GameStruct;
using TMPro;
using UnityEngine;

namespace TordeTec
{
    /// <summary>
    /// Objects are returned to the object pool and reused, and field initializers run only once per
    /// object. Because of this, Init resets every per-life field (kill count, block time, element,
    /// skill lists, alpha) explicitly.
    /// </summary>
    public class Enemy : BattleUnit
    {

        /// <summary>
        /// Fetched once in Awake. The same GameObject's SpriteRenderer is read through it for alpha
        /// fades, sorting order and the death effect, so the Animator and the SpriteRenderer must
        /// sit on one object.
        /// </summary>
        protected Animator _monsterAnimator;

        /// <summary>
        /// Comes from Init's isBoss_ argument and is separate from the CreatureType passed there.
        /// Stage boss scaling and CC resist read this flag, while state and attack animations read
        /// _type.
        /// </summary>
        protected bool _isBoss;
        /// <summary>
        /// Used in raid battles only: the number of bosses already beaten in the current stage's
        /// BossNo sequence. It is raised in SetDamage and by overkill in
        /// updateRaidBossBattleParameter, and reset to 0 when that method moves to the next stage.
        /// </summary>
        protected int _bossKillCount;

        /// <summary>
        /// Looked up from the stage number in Init and replaced by changeBattleDetailData and by
        /// the raid stage advance. Its Id and ContentsType decide stage scaling, CC resist, element
        /// resolution and which stage comes next.
        /// </summary>
        protected GameStruct.BattleContentsData _contentsData;

        protected GameStruct.BattleStageParameterData _parameterData;

        /// <summary>
        /// Returned by GetSightRange only while the battle content is LEAGUE; every other content
        /// type gets float.MaxValue.
        /// </summary>
        public const float LEAGUE_SIGHT_RANGE = 4.0f;

        public delegate void MonsterDiedHandler(GameObject obj);

        /// <summary>
        /// Static, so one subscription receives the death of every enemy. removeEnemy raises it
        /// with the GameObject before that object is released to the pool.
        /// </summary>
        public static event MonsterDiedHandler MonsterDiedEvent;

        // elemental attack of the normal attack and its status chance
        private GameStruct.ElementType _attackElement = GameStruct.ElementType.NONE;
        /// <summary>
        /// Passed to soldier.RollElementStatus after each hit that lands. Init resets both fields,
        /// and resolveNormalAttackElement is called only for STAGE content, so other content keeps
        /// NONE and 0.
        /// </summary>
        private int _attackStatusProb = 0;

        public bool IsBoss
        {
            get 
            {
                return _isBoss;
            }
        }

        // Use this for initialization
        protected virtual void Awake()
        {
            // Awake runs once per pooled object and not once per Init, so anything a subclass
            // subscribes in registerEvent stays in place across reuse.
            registerEvent();
            _monsterAnimator = GetComponent<Animator>();
            // 캐릭터보다 앞에 있도록
            _monsterAnimator.transform.GetComponent<SpriteRenderer>().sortingOrder = 30;
        }

        /// <summary>
        /// monsterId:몬스터ID,
        /// bossNo:지금 몇번째 보스인가.
        /// </summary>
        public void Init(CreatureType type_, int monsterId_, int stageNo, bool isBoss_ = false, bool alterEgo = false, FrozenLeagueUnit leagueUnit = null)
        {

            // Runs first so LeagueUnit is set before the parameter branch below, which chooses
            // between the frozen league stats and the stage-derived stats.
            InitLeagueUnit(leagueUnit, type_, monsterId_);
            SetTag();
            // A trigger collider detects overlap without a physical collision response.
            // removeEnemy sets this back to false before pooling, so every reuse must set it
            // again.
            GetComponent<BoxCollider2D>().isTrigger = true;

            // A pooled object gets a new instance id each time it is initialised, so anything
            // keyed by id does not carry over from its previous life.
            _instanceId = createInstanceId();
            _type = type_;
            _creatureId = monsterId_;
            _isBoss = isBoss_;
            _isAlterEgo = alterEgo;
            _bossKillCount = 0;
            _blockTime = 0;
            _immovable = false;

            // elemental handling, default to no element
            ClearElementStatus();
            _attackElement = GameStruct.ElementType.NONE;
            _attackStatusProb = 0;

            // 바운스가 자연스럽고 싶으면 더 뒤로 붙여짐.
            calculateBox2D();

            // 몬스터 배틀파라미터가 별도로 잇대.
            CreatureData data = SingletonObject<DataGame>.Instance.CommonData.GetCreature(_creatureId);
            // Provides the base stats. For non-league units the Hp and Damage taken from here are
            // replaced below by the stage's values.
            _battleParam = data.BattleParameter;

            // Loaded for league units too: the raid check below and GetCCResistProb still read it.
            _contentsData = SingletonObject<DataGame>.Instance.CommonData.GetBattleContentsData(stageNo);

            // the amount of hp (health points) the minion will have during battle
            // if this is a league battle, skip this part as we pull from a Frozen unit instead
            if (LeagueUnit is not null)
                _battleParam = LeagueUnit.Param;
            else
            {
                // Every non-league monster on a stage starts from the same Hp and Damage. Only the
                // modifiers below tell bosses and creature types apart.
                _battleParam.Hp = _contentsData.BattleParam.Hp;
                _battleParam.Damage = _contentsData.BattleParam.Damage;

                // new modifier on INFERNO mode / bosses etc....
                if (_contentsData.ContentsType == ContentsType.STAGE)
                {
                    int stageNumber = LeagueStage.GetStageFromContentsId(_contentsData.Id);
                    var isActBoss = LeagueStage.IsActBossStage(stageNumber);
                    // Act-boss stages skip the raw Hp and Damage boost and get the crit and
                    // defense block below instead. For example, a regular boss on a stage with Hp
                    // 1000 and Damage 100 starts at Hp 2700 and Damage 150.
                    bool isBossMonster = _isBoss && !isActBoss;

                    // beef bosses up!
                    if (isBossMonster)
                    {
                        _battleParam.Hp *= 2.7;
                        _battleParam.Damage *= 1.5;
                    }

                    // monster type / id reflects their attack power
                    double damagePercent = getNormalAttackDamageCoef();
                    // The coefficient is a percentage, so 120 multiplies damage by 1.2 and 50
                    // halves it. A result of 0 means no matching normal-attack data, and damage is
                    // left as it is.
                    if (damagePercent > 0)
                        _battleParam.Damage *= (damagePercent * 0.01);

                    // armor penetration and penetration of resistances by difficulty
                    _battleParam.Penetration = LeagueStage.GetMonsterPenetration(LeagueStage.GetDifficultyFromContentsId(_contentsData.Id));
                    int leagueDifficulty = LeagueStage.GetDifficultyFromContentsId(_contentsData.Id);
                    var ruleValues = SingletonObject<DataGame>.Instance.CommonData.ruleServer;
                    // The rule key picks a per-act server value. Both penetrations are used later
                    // in Attacked as the penetration arguments to CappedFraction, against the
                    // target's element resistance and damage reduction.
                    ElementResistancePenetration = EnemyPenetrationRules.ForStage(stageNumber, leagueDifficulty, ruleValues,
                        ruleKey: "INFERNO_ELEMENT_RESIST_PENETRATION_PER_ACT");
                    DamageReductionPenetration = EnemyPenetrationRules.ForStage(stageNumber, leagueDifficulty, ruleValues,
                        ruleKey: "INFERNO_DAMAGE_REDUCTION_PENETRATION_PER_ACT");

                    // Covers every monster on an act-boss stage and flagged bosses on other
                    // stages. Act-boss stages get CriticalProb 1000 and Defense 0.85; other bosses
                    // get 500 and 0.90.
                    if (isActBoss || isBossMonster)
                    {
                        // set bosses to a larger amount of critical chance
                        // more critical damage as well, plus a little less damage resistant
                        _battleParam.CriticalProb = isActBoss ? 1000 : 500;
                        _battleParam.CriticalDamage = 1.5;
                        _battleParam.Defense = (isActBoss ? 0.85 : 0.90);
                        // let's also give them some elemental resistance
                        _battleParam.ElemResist = 10;
                    }
                    // determine a monsters elemental affinity, base off of normal attack
                    resolveNormalAttackElement();
                    // Must come after resolveNormalAttackElement, because _attackElement chooses
                    // the branch. With a value of 20, an elemental monster gets ElementDamage 20
                    // (read in Attacked through GetElementDamagePct), while a neutral monster's
                    // Damage is multiplied by 1.2.
                    double monsterElementDamage = LeagueStage.GetMonsterElementDamage(stageNumber);
                    // if we have a elemental attack, then counts as element damage
                    if (_attackElement != GameStruct.ElementType.NONE)
                        _battleParam.ElementDamage = monsterElementDamage;
                    // if a neutral (staff) monsters, give them a straight damage boost
                    else if (monsterElementDamage > 0)
                        _battleParam.Damage *= (1.0 + monsterElementDamage * 0.01);
                }
            }

            // 캐릭터가 공격을 하거나 공격을 받을 때 일시적으로 바뀔수있기 때문에
            // 원본 배틀파라미터를 유지하고 있도록 한다.
            _playBattleParam = _battleParam;

            // _playBattleParam was just copied from a fresh _battleParam, so its Hp is positive,
            // the overkill in updateRaidBossBattleParameter is 0 and its loop runs once, setting
            // boss share number _bossKillCount + 1. The copy is taken again because that method
            // writes _battleParam.
            if (LeagueUnit is null && ContentsType.RAID == _contentsData.ContentsType)
            {
                updateRaidBossBattleParameter();
                _playBattleParam = _battleParam;
            }
            // Created only when missing, so a pooled object keeps its bar across reuse. The bar is
            // instantiated under this transform, then reparented to the canvas with
            // worldPositionStays false so it lives in UI space. Update then places it every frame.
            // Without a canvas, no bar is made.
            if (null == _hpSlider)
            {
                Transform canvasTransform = Popup.canvasNearest;
                if (null != canvasTransform)
                {
                    //HpSlider
                    GameObject hpObj = Instantiate(
                        SingletonObject<ResourceManager>.Instance.
                            GetResource<GameObject>("Battle/Slider_HealthBar_Enemy"),
                                transform);
                    hpObj.transform.SetParent(canvasTransform.transform, false);

                    _hpSlider = hpObj.GetComponent<HpSlider>();
                    _hpSlider.target = this;
                }
            }

            _manualMovement = false;
            // Skill containers are rebuilt on every Init, and initSkill gets an empty id list, so
            // no skill state carries over from an earlier life.
            _skillList = new Dictionary<int, List<SkillInfo>>();
            _skillEffectList = new List<SkillEffectInfo>();
            initSkill(new List<int>());
            // Drops animation events queued in a previous life so they do not fire on the new one.
            _animationEventQueue.Clear();
            // Subclass hook that runs after the stats and skills are set and before the first
            // state is entered.
            afterInt();
            // forceState is true so that ChangeState skips its died check and same-state check.
            // Without it, a pooled object that still held DEAD from its last life would stay dead.
            if (CreatureType.ENEMY_BOSS == Type)
            {
                ChangeState(CreatureState.APPEAR, true);
            }
            else
            {
                ChangeState(CreatureState.IDLE, true);
            }

            // 알파채널 초기화
            if (null != _monsterAnimator)
            {
                // CoFadeOut leaves alpha at 0 and the DEAD state lowers sortingOrder to 29, so
                // both are restored here for a reused object.
                Color tempColor = _monsterAnimator.GetComponent<SpriteRenderer>().color;
                tempColor.a = 1.0f;
                _monsterAnimator.GetComponent<SpriteRenderer>().color = tempColor;
                _monsterAnimator.transform.GetComponent<SpriteRenderer>().sortingOrder = 30;
            }

        }

        protected virtual void afterInt()
        {
        }

        protected virtual void registerEvent()
        {
        }

        public void ShowLevel()
        {
            // The label comes from the object pool only once. Its position is fixed when created,
            // 0.55 × _uiHeight above the centre, and converted to canvas coordinates through
            // WorldToUI with the canvas camera.
            if (null == _levelText)
            {
                Transform canvasTransform = Popup.canvasNearest;
                if (null != canvasTransform)
                {
                    GameObject textLevel = SingletonObject<ObjectPool>.Instance.GetObject("LevelText", canvasTransform);

                    _levelText = textLevel.GetComponent<TextMeshProUGUI>();
                    Vector3 worldPos = getCenterPos();
                    Vector3 pos = new Vector3(worldPos.x, worldPos.y + (_uiHeight * 0.55f), 0);

                    RectTransform rt = (RectTransform)_levelText.gameObject.transform;
                    rt.anchoredPosition3D = (Vector3)SingletonObject<DataGame>.Instance.WorldToUI(
                        canvasTransform.GetComponent<Canvas>().worldCamera,
                        (RectTransform)canvasTransform,
                        pos);
                    rt.localScale = Vector3.one;
                }
            }
            if (null != _levelText)
            {
                // The shown level is the battle StageNo times 1.5, truncated: stage 7 gives 10.5,
                // shown as "Lv.10". Update empties this text every frame while InBattle, so it
                // stays visible only outside battle.
                _levelText.text = "Lv." + ((int)(SingletonObject<Battle>.Instance.StageNo * 1.5)).ToString();
            }
        }

        protected override float GetSightRange()
        {
            if (BattleContentsType.LEAGUE == SingletonObject<Battle>.Instance.BattleContentsType)
                return LEAGUE_SIGHT_RANGE;
            return float.MaxValue;
        }

        /// <summary>
        /// A negative Hp on the working copy is overkill from the hit that just ended a boss, and
        /// it carries over as oldHp. In each pass, boss k of a stage with BossNo n gets Hp = stage
        /// Hp / n × k, and the next stage is loaded once k would pass n. If the overkill covers the
        /// new boss, that boss also counts as killed and the loop repeats. Example: Hp 1000, n 4,
        /// kill count 1, overkill 600: boss 2 has 500, is killed, 100 remains; boss 3 has 750 and
        /// stops the loop.
        /// </summary>
        private void updateRaidBossBattleParameter()
        {
            double oldHp = 0;
            if (_playBattleParam.Hp < 0)
                oldHp = (-_playBattleParam.Hp);

            do
            {
                // 넘어가면 다음 스테이지꺼 준비.
                if (_contentsData.BossNo <= _bossKillCount)
                {
                    _bossKillCount = 0;
                    // Moving to the next raid stage changes the battle's shared StageNo, not just
                    // this unit's data, and restarts the boss count at boss 1 of the new stage.
                    SingletonObject<Battle>.Instance.StageNo++;
                    _contentsData = SingletonObject<DataGame>.Instance.CommonData.GetBattleContentsData(SingletonObject<Battle>.Instance.StageNo);
                }
                int currentBossNo = _bossKillCount + 1;

                _battleParam.Hp = _contentsData.BattleParam.Hp / _contentsData.BossNo * currentBossNo;
                _battleParam.Damage = _contentsData.BattleParam.Damage / _contentsData.BossNo * currentBossNo;

                int totalBossNo = _bossKillCount;   // 현재 스테이지까지 처치한 보스개수.
                // Above stage 12001 the previous stage's full Hp and Damage are added on top of
                // the current boss's share, so each boss's numbers include the earlier stage's
                // totals.
                if (12001 < SingletonObject<Battle>.Instance.StageNo)
                {
                    var contentsData = SingletonObject<DataGame>.Instance.CommonData.GetBattleContentsData(SingletonObject<Battle>.Instance.StageNo - 1);
                    _battleParam.Hp += contentsData.BattleParam.Hp;
                    _battleParam.Damage += contentsData.BattleParam.Damage;

                    totalBossNo += contentsData.BossSum;
                }

                // The boss that stops the loop starts with its full computed Hp. The leftover
                // overkill is not taken from it.
                if (_battleParam.Hp <= oldHp)
                {
                    oldHp -= _battleParam.Hp;
                    _bossKillCount++;
                    // Each boss cleared by overkill is reported to the battle one at a time, as if
                    // it had been killed normally.
                    SingletonObject<Battle>.Instance.KillMonster();
                }
                else
                {
                    break;
                }
            }
            while (0 < oldHp);
        }

        protected override bool CheckSkillInvalidation()
        {
            return false;
        }

        // 클리어를 했다.
        private bool changeBattleDetailData(int stageNo)
        {
            // Called from SetDamage when a lethal hit lands. A result with Id 0 counts as "no such
            // stage", and the caller then sends the unit to DEAD.
            _contentsData = SingletonObject<DataGame>.Instance.CommonData.GetBattleContentsData(stageNo);
            if (0 == _contentsData.Id)
            {
                return false;
            }

            // Replaces the parameters with the stage's raw values. The boss, element and
            // penetration modifiers from Init are not applied again.
            _battleParam = _contentsData.BattleParam;

            if (BattleContentsType.RAID == SingletonObject<Battle>.Instance.BattleContentsType)
            {
                // This runs before _playBattleParam is reassigned below, so
                // updateRaidBossBattleParameter still sees the negative Hp that the killing hit
                // left and can turn it into further kills.
                updateRaidBossBattleParameter();
            }
            else if (BattleContentsType.DUNGEON == SingletonObject<Battle>.Instance.BattleContentsType)
            {
                Popup.Notification(SingletonObject<DataText>.Instance.GetText("TEXT_DUNGEON_BOSS_POWER_UP"));
            } else if (BattleContentsType.DEVILS_WORLD == SingletonObject<Battle>.Instance.BattleContentsType)
            {
                Popup.Notification(SingletonObject<DataText>.Instance.GetText("TEXT_DEVILS_WORLD_BOSS_POWER_UP"));
            }

            // 캐릭터가 공격을 하거나 공격을 받을 때 일시적으로 바뀔수있기 때문에
            // 원본 배틀파라미터를 유지하고 있도록 한다.
            _playBattleParam = _battleParam;

            // Returning true keeps this same object alive as the next opponent, with fresh HP
            // taken from the new stage.
            return true;
        }

        /// <summary>
        /// Goes straight to removeEnemy without entering DEAD through ChangeState, so there is no
        /// death animation, no death effect, no fade and no GiveReward. The early return stops a
        /// second removal of a unit that is already dead.
        /// </summary>
        public override void ForceKill(float delay = 0)
        {
            if (IsDied())
                return;

            // Stops a running fade or alter-ego removal so that its callback cannot release the
            // pooled object a second time.
            StopAllCoroutines();

            gameObject.tag = "Untagged";
            _state = CreatureState.DEAD;

            removeEnemy();
        }

        /// <summary>
        /// Only alter egos react to a battle change, and they are removed at once with no delay.
        /// The handler unsubscribes itself inside removeAlterEgo.
        /// </summary>
        protected void battleChanged(BattleContentsType type)
        {
            if (IsAlterEgo)
            {
                StopAllCoroutines();
                RemoveAlterEgo();
            }
        }

        /// <summary>
        /// With a delay, the unit enters DEAD through ChangeState and is pooled after
        /// STATUS_FREEZE_DURATION more. For alter egos that path skips die and GiveReward. With a
        /// delay of 0, the state is set directly, with no death animation or effect.
        /// </summary>
        protected IEnumerator removeAlterEgo(float delay)
        {
            yield return new WaitForSeconds(delay);

            Battle.BattleChangedEvent -= battleChanged;
            if (0 < delay)
            {
                ChangeState(CreatureState.DEAD, true);
                yield return new WaitForSeconds(STATUS_FREEZE_DURATION);
                SingletonObject<ObjectPool>.Instance.ReleaseObject(this.gameObject);
            }
            else
            {
                _state = CreatureState.DEAD;
                SingletonObject<ObjectPool>.Instance.ReleaseObject(this.gameObject);
            }
        }

        public void RemoveAlterEgo(float delay = 0.0f)
        {
            StartCoroutine(removeAlterEgo(delay));
        }

        protected void OnEventAnimation(Spine.TrackEntry trackEntry, Spine.Event e)
        {
        }

        /// <summary>
        /// The order matters: the unit leaves the battle's "Monster" list and its UI is released or
        /// hidden before MonsterDiedEvent fires. The Idle animation is set so a reused object does
        /// not start in the death pose. Physics is reset last, just before release.
        /// </summary>
        protected void removeEnemy()
        {
            SingletonObject<Battle>.Instance.RemoveBattleUnit("Monster", this);
            if (null != _levelText)
            {
                SingletonObject<ObjectPool>.Instance.
                    ReleaseObject(_levelText.gameObject);
                _levelText = null;
            }
            _hpSlider.Hide();
            SetAnimation(MonsterAnimations.Idle, true);

            if (MonsterDiedEvent != null)
            {
                MonsterDiedEvent(gameObject);
            }

            GetComponent<BoxCollider2D>().isTrigger = false;
            // Clearing the velocity stops a reused object from drifting with motion left over from
            // its previous life.
            GetComponent<Rigidbody2D>().linearVelocity = Vector3.zero;
            SingletonObject<ObjectPool>.Instance.ReleaseObject(gameObject);
        }

        /// <summary>
        /// Non-alter-ego deaths take this path: the sprite fades over the given time, then
        /// removeEnemy returns the object to the pool.
        /// </summary>
        protected void die(float delay)
        {
            StartCoroutine(CoFadeOut(delay, () =>
            {
                removeEnemy();

            }));

        }

        /// <summary>
        /// A time of 0 is treated as 1 second. Each frame, alpha drops by deltaTime / fadeOutTime,
        /// so a 0.5 s fade at 60 fps loses about 0.033 per frame and ends in about 30 frames. The
        /// fade starts from the current alpha, so a sprite that is already partly faded finishes
        /// sooner.
        /// </summary>
        protected virtual IEnumerator CoFadeOut(float fadeOutTime, System.Action nextEvent = null)
        {
            if (0.0f == fadeOutTime)
            {
                fadeOutTime = 1.0f;
            }

            var render = _monsterAnimator.GetComponent<SpriteRenderer>();
            Color tempColor = render.color;

            while (tempColor.a > 0.0f)
            {
                tempColor.a -= Time.deltaTime / fadeOutTime;
                if (tempColor.a <= 0.0f)
                {
                    tempColor.a = 0.0f;
                }
                render.color = tempColor;
                yield return null;
            }

            // Runs only after alpha reaches exactly 0, so removal never happens while the sprite
            // is still visible.
            if (null != nextEvent)
            {
                nextEvent();
            }
        }

        protected virtual void Update()
        {
            // Holding skill presets freezes every enemy, including timers and the HP bar position.
            if (Player.SkillPresetCombatHeld)
                return;
            
            if (!SingletonObject<Battle>.Instance.InBattle)
                return;

            if (null != _levelText)
            {
                // Runs every battle frame, which keeps the level label empty for as long as the
                // battle lasts.
                _levelText.text = "";
            }

            if (CreatureType.PET_PARTNER == _type)
            {
                // 전투중이 아닌 펫은 패스.
                return;
            }
            // 죽었으면 상태 업데이트 하지않음.
            if (IsDied())
            {
                return;
            }
            updateAnimationEvent();

            float deltaTime = Time.deltaTime;

            // The preset block time counts down on its own clock and also holds behavior back in
            // the check further below.
            if (0 < _presetBlockTime)
            {
                _presetBlockTime -= deltaTime;
            }

            if (null != _skillList)
            {
                // Only the first SkillInfo in each list is tracked. An activated skill becomes
                // available again once SkillManager no longer knows its instance. An inactive
                // skill adds time to passedTime.
                foreach (KeyValuePair<int, List<SkillInfo>> item in _skillList)
                {
                    SkillInfo info = item.Value[0];
                    if (info.activated)
                    {
                        if (0 < info.skillInstanceId && !SingletonObject<SkillManager>.Instance.DoesSkillExist(info.skillInstanceId))
                        {
                            info.skillInstanceId = 0;
                            info.activated = false;
                        }
                    }
                    else
                    {
                        info.passedTime += deltaTime;
                    }
                }
            }

            if (null != _hpSlider)
            {
                // The bar follows the unit at 0.42 × _uiHeight above its centre and is scaled to
                // 4.5 each frame, so anything else that sets its scale is overwritten.
                Vector3 pos = getCenterPos();
                Vector3 calcPos = new Vector3(pos.x, pos.y + (_uiHeight * 0.42f), 0);

                RectTransform rt = (RectTransform)_hpSlider.gameObject.transform;
                rt.anchoredPosition3D = (Vector3)SingletonObject<DataGame>.Instance.
                    WorldToUI(Popup.canvasNearest.GetComponent<Canvas>().worldCamera,
                        (RectTransform)Popup.canvasNearest, calcPos);
                rt.localScale = Vector3.one * 4.5f;
                _hpSlider.UpdateUi();

            }
            // The attack block time counts down every frame, even while the block check below
            // returns before behavior runs.
            if (0 < _attackBlockTime)
            {
                _attackBlockTime -= Time.deltaTime;
            }

            // behavior is skipped while either block timer is positive. _blockTime can go below 0
            // while the preset timer still runs, and it is set back to 0 only when both have
            // expired, so a later positive block time starts from a clean value.
            if (0 < _blockTime || 0 < _presetBlockTime)
            {
                _blockTime -= deltaTime;
                if (0 >= _blockTime && 0 >= _presetBlockTime)
                {
                    _blockTime = 0;
                }
                return;
            }

            behavior();
        }

        /// <summary>
        /// Moves only in MOVE state or under manual movement, and never while stunned. The speed
        /// starts from the creature table and not from _playBattleParam, then the buff, the slow
        /// and the chill multiplier are applied; a speed of 0 or less means no movement.
        /// </summary>
        protected override void move()
        {
            if (CreatureState.MOVE != State && !_manualMovement)
            {
                return;
            }
            var skillEffectData = GetSkillEffect(SkillEffectType.STUN);
            if (null != skillEffectData)
            {
                return;
            }
            float moveSpeed = (float)SingletonObject<DataGame>.Instance.CommonData.GetCreature(_creatureId).BattleParameter.MoveSpeed;
            skillEffectData = GetSkillEffect(SkillEffectType.MOVE_SPEED_BUF);
            if (null != skillEffectData)
            {
                moveSpeed = (float)(moveSpeed * (1 + skillEffectData.effectValue));
            }
            skillEffectData = GetSkillEffect(SkillEffectType.MOVE_SPEED_DOWN);
            if (null != skillEffectData)
            {
                moveSpeed = (float)(moveSpeed * GameStruct.SkillDomainRules.SpeedDownFactor(skillEffectData.effectValue));
            }

            moveSpeed *= GetChillSpeedMult();
            if (moveSpeed <= 0f)
                return;
            var oneDivSpeed = 1.0f / moveSpeed;
            Vector3 pos = getCenterPos();
            Vector3 dir = _targetPos - pos;
            // totalTime is distance / speed, so the lerp factor is speed × deltaTime / distance
            // and the unit moves about speed × deltaTime each frame. Example: distance 4, speed 2,
            // deltaTime 0.02 gives factor 0.01 and a step of 0.04. A zero distance uses 0.01 to
            // avoid dividing by zero.
            var totalTime = dir.magnitude * oneDivSpeed;
            if (0 == totalTime)
            {
                totalTime = 0.01f;
            }
            Vector3 movedPos = Vector3.Lerp(pos, _targetPos, Time.deltaTime/totalTime);
            // The centre includes the box offset while the transform does not, so the offset is
            // removed again. Keeping the current y limits movement to the horizontal axis.
            movedPos.x -= _box2DOffset.x;
            movedPos.y = transform.position.y;
            transform.position = movedPos;
        }

        protected override void updateDirection()
        {
            // A target at or left of the centre means LEFT with a positive scale x; a target to
            // the right means negative scale x. The tween has duration 0, so the flip happens at
            // once and only when the sign must change.
            if ((_targetPos - getCenterPos()).x <= 0)
            {
                if (transform.localScale.x < 0)
                {
                    transform.DOScaleX(-transform.localScale.x, 0);
                }
                _dir = Direction.LEFT;
            }
            else
            {
                if (0 < transform.localScale.x)
                {
                    transform.DOScaleX(-transform.localScale.x, 0);
                }
                _dir = Direction.RIGHT;
            }
        }

        // boss CC resist
        public override double GetCCResistProb()
        {
            // Only STAGE content gives CC resistance. Every monster on an act-boss stage gets it,
            // including minions, because isActBoss depends on the stage and not on the unit.
            // Flagged bosses on other stages get the non-act value.
            if(this._contentsData.ContentsType == ContentsType.STAGE)
            {
                bool isActBoss = LeagueStage.IsActBossStage(LeagueStage.GetStageFromContentsId(_contentsData.Id));
                if (isActBoss || this._isBoss)
                    return LeagueStage.GetBossCCResist(isActBoss,
                                    LeagueStage.GetDifficultyFromContentsId(this._contentsData.Id));
            }
            return 0;
        }

        // determine an enemy's elemental affinity, base off of their normal attack
        private void resolveNormalAttackElement()
        {
            // Reads the key-0 skill list for this creature type and takes the first entry whose
            // inclusive id range contains _creatureId. On STAGE content the element can be
            // replaced according to stage and difficulty. The status chance is worked out from
            // both the table element and the final element, and no match leaves NONE and 0.
            _attackElement = GameStruct.ElementType.NONE;
            _attackStatusProb = 0;
            var ndSkills = SingletonObject<DataGame>.Instance.CommonData.GetSkillDatas(_type);
            if (ndSkills is null || !ndSkills.ContainsKey(0))
                return;
            var skillList = ndSkills[0];
            for(int i = 0; i < skillList.Count; i++)
            {
                var skillData = skillList[i];
                if (_creatureId >= skillData.CreatureStartId && skillData.CreatureEndId >= _creatureId)
                {
                    var skilElem = skillData.Element;
                    var resolvedElem = skilElem;
                    if (_contentsData.ContentsType == ContentsType.STAGE)
                    {
                        int stageNo = LeagueStage.GetStageFromContentsId(_contentsData.Id);
                        int difficulty = LeagueStage.GetDifficultyFromContentsId(_contentsData.Id);
                        resolvedElem = LeagueStage.GetEffectiveEnemyElement(skilElem, stageNo, difficulty);
                    }
                    _attackElement = resolvedElem;
                    _attackStatusProb = LeagueStage.GetEffectiveEnemyStatusProb(skilElem, resolvedElem, skillData.StatusProb);
                    return;
                }
            }
        }

        private double getNormalAttackDamageCoef()
        {
            // Uses the same key-0 list and id-range match as resolveNormalAttackElement, but it
            // skips entries whose first base value is missing or not positive. The two methods can
            // therefore settle on different entries.
            var ndSkills = SingletonObject<DataGame>.Instance.CommonData.GetSkillDatas(_type);
            if (ndSkills is null || !ndSkills.ContainsKey(0))
                return 0.0;
            var skillList = ndSkills[0];
            for (int i = 0; i < skillList.Count; i++)
            {
                var skillData = skillList[i];
                if (_creatureId >= skillData.CreatureStartId &&
                    skillData.CreatureEndId >= _creatureId &&
                    skillData.BaseValues is not null && skillData.BaseValues.Count > 0
                    && skillData.BaseValues[0] > 0)
                    return skillData.BaseValues[0];
            }
            return 0.0;
        }

        //물리공격
        // 이때 타켓 = 캐릭터
        public override void Attacked()
        {
            // The target is always index 0 of the battle's "Character" units, cast to Soldier. The
            // hit does nothing if this unit or that soldier is dead, or if there is no character
            // at all.
            if (IsDied())
            {
                return;
            }

            long objectCount = SingletonObject<Battle>.Instance.GetBattleUnitCount("Character");
            if (0 == objectCount)
            {
                return;
            }
            Soldier soldier = (Soldier)SingletonObject<Battle>.Instance.GetBattleUnit("Character", (int)0);
            if (soldier.IsDied())
            {
                return;
            }

            DamageType type = DamageType.HURT;

            //크리티컬 판별
            double resultDamage = _playBattleParam.Damage;

            // 크리티컬
            double criticalProb = _playBattleParam.CriticalProb - soldier.PlayBattleParam.CriticalResist;

            // The chance is on a 0–10000 scale after the soldier's CriticalResist is subtracted. A
            // result of 0 or less never crits; 10000 or more always crits.
            if (UnityEngine.Random.Range(0, 10000) < criticalProb)
            {
                double bonus = _playBattleParam.CriticalDamage;
                // Past 100%: additional critical multiplier scales with excess caster critical chance.
                double critorw = ((criticalProb) - 10000) * 0.0001;
                if(critorw > 0.0)
                    bonus = bonus + (critorw * (bonus - 1.0));
                resultDamage = resultDamage * bonus;
            }

            // 권능으로 인해 타격 준 몬스터 보유 스킬 사용됬는가.
            var skillEffectData = GetSkillEffect(SkillEffectType.APPLY_SPECIAL_SKILL);
            if (null != skillEffectData)
            {
                resultDamage *= (1 + skillEffectData.effectValue);
            }
            skillEffectData = GetSkillEffect(SkillEffectType.OUT_DAMAGE_DOWN);
            if (null != skillEffectData)
            {
                resultDamage *= (1.0 - skillEffectData.effectValue);
            }
            if (_attackElement != ElementType.NONE)
            {
                double elementDamagePct = BattleUnit.GetElementDamagePct(_playBattleParam, _attackElement);
                if (elementDamagePct > 0)
                    resultDamage *= (1.0 + elementDamagePct * 0.01);
            }

            // A snapshot taken after every offensive multiplier and before any defense. It is
            // later passed to ApplyNonDodgedDamageFloor together with the mitigated value.
            double dmgBeforeMitigation = resultDamage;

            if (_attackElement != ElementType.NONE)
            {
                // Only elemental hits check resistance. The soldier's resist percentage, this
                // unit's ElementResistancePenetration and a cap argument of 0.75 go into
                // CappedFraction, and the fraction it returns lowers the damage.
                double elemResistPct = EnemyPenetrationRules.CappedFraction(
                    BattleUnit.GetElementResistPct(soldier.PlayBattleParam, _attackElement),
                    ElementResistancePenetration,
                    0.75);
                if (elemResistPct > 0)
                {
                    resultDamage *= (1 - elemResistPct);
                }
            }

            //회피판별
            if (soldier.RollDodgeBlock(out var blockMult))
            {
                // A dodge shows MISS with 0 damage and still calls afterAttack, but it skips the
                // element status roll and does not change _totalAttackDamage.
                soldier.SetDamage(0, DamageType.MISS, Type, 0);
                afterAttack();
                return;
            }
            else if (blockMult < 1.0)
            {
                resultDamage *= blockMult;
                type = DamageType.BLOCK;
            }

            // 대미지 경감되는수치가 있으면 조정
            if (0 < soldier.PlayBattleParam.DamageReduction)
            {
                // Same pattern as the element check, using DamageReductionPenetration and a cap
                // argument of 0.6. The result is floored at 1 so a hit that lands always does some
                // damage.
                double reduction = EnemyPenetrationRules.CappedFraction(
                    soldier.PlayBattleParam.DamageReduction,
                    DamageReductionPenetration,
                    0.6);
                resultDamage *= (1 - reduction);
                if (resultDamage < 1)
                {
                    resultDamage = 1;
                }
            }

            // Physical hits go through armor; elemental hits see armor as 0 and fall through to
            // the soldier's Defense multiplier. So exactly one of the armor path and
            // PlayBattleParam.Defense applies.
            double armor = _attackElement == ElementType.NONE ? soldier.PlayBattleParam.Armor : 0;
            if (0 < armor)
            {
                double armorPenetration = _playBattleParam.Penetration;
                // Penetration removes part of the existing armor before the hit's armour reduction is computed;
                // it never repairs a target whose armour is already gone.
                if (0 < armorPenetration)
                {
                    // With penetration 0.3, armor 100 becomes 70. Penetration of 1 or more drives
                    // armor to 0 and never makes it negative.
                    armor *= Math.Max(0.0, 1.0 - armorPenetration);
                }

                // The reduction is calculated from both the reduced armor and the damage as it
                // stands at this point, so earlier multipliers change how much armor takes away.
                var armorOriginalDamageReduction =
                    SingletonObject<Battle>.Instance.GetArmorReduction(armor,
                        resultDamage);

                resultDamage *= (1 - armorOriginalDamageReduction);
                // 대미지가 1 이하면 1로 처리.
                if (resultDamage < 1)
                {
                    resultDamage = 1;
                }
            }
            else if (0 < (soldier.PlayBattleParam.Defense))
            {
                resultDamage *= soldier.PlayBattleParam.Defense;
                if (resultDamage < 1)
                {
                    resultDamage = 1;
                }
            }
            
            // The contents Defense multiplier always applies, on top of whichever of armor or
            // Defense was used above, and is floored at 1 as well.
            if (0 < soldier.PlayContentsBattleParam.Defense)
            {
                resultDamage *= soldier.PlayContentsBattleParam.Defense;
                if (resultDamage < 1)
                {
                    resultDamage = 1;
                }
            }

            // 적 혹은 캐릭터의 모든 몬스터카드가 유지하고 있는 몬스터카드 효과
            resultDamage *= soldier.RelicIncomingFrom(this);
            // The floor is applied after the soldier's incoming relic multiplier and before this
            // unit's outgoing relic multiplier, so the outgoing relic and status multipliers can
            // still move the result past it.
            resultDamage = ApplyNonDodgedDamageFloor(dmgBeforeMitigation, resultDamage);
            resultDamage *= RelicOutgoingTo(soldier);

            var debuffDamageTakenPct = soldier.GetStatusDamageTakenPct();
            if (debuffDamageTakenPct > 0)
                resultDamage *= (1.0 + debuffDamageTakenPct * 0.01);
            // League scaling comes last, and the scaled value is what is both added to
            // _totalAttackDamage and dealt to the soldier.
            var leagueScaledDamage = SingletonObject<Battle>.Instance.ScaleLeagueDamage(resultDamage);
            // A soldier already at 0 HP takes nothing here, but afterAttack still runs below.
            if (0 < soldier.PlayBattleParam.Hp)
            {
                _totalAttackDamage += leagueScaledDamage;
                soldier.SetLastAttacker(this);
                soldier.SetDamage(leagueScaledDamage, type, Type, 0, SkillEffectType.NONE, false, false, _attackElement);
                soldier.RollElementStatus(_attackElement, _attackStatusProb);
            }
            afterAttack();            
        }

        protected virtual void afterAttack()
        {

        }

        /// <summary>
        /// Minions always play Attack. Bosses play Attack for skill id 0 and Cast for any other id.
        /// Other creature types play no attack animation here.
        /// </summary>
        protected override void PlayAttackAnim(int skillId)
        {
            switch (_type)
            {
                case CreatureType.ENEMY_MINION:
                    SetAnimation(MonsterAnimations.Attack, false);
                    break;
                case CreatureType.ENEMY_BOSS:
                    //스킬시에는 캐스트
                    if (0 == skillId)
                    {
                        SetAnimation(MonsterAnimations.Attack, false);
                    }
                    else
                    {
                        SetAnimation(MonsterAnimations.Cast, false);
                    }
                    break;
            }
        }

        // Sets the animation of the monster.
        //이벤트를 설정.
        public void SetAnimation(MonsterAnimations anim, bool isLoop)
        {
            // Every animation runs at AttackSpeed, Idle and Walk included. The speed buff, the
            // speed debuff and the chill multiplier adjust only the Attack animation.
            var timeScale = (float)_playBattleParam.AttackSpeed;
            if(MonsterAnimations.Attack == anim)
            {
                timeScale = (float)_playBattleParam.AttackSpeed;
                var skillData = GetSkillEffect(SkillEffectType.ATTACK_SPEED_BUF);
                if (null != skillData)
                {
                    timeScale = (float)(timeScale * (1 + skillData.effectValue));
                }
                skillData = GetSkillEffect(SkillEffectType.ATTACK_SPEED_DOWN);
                if (null != skillData)
                {
                    timeScale = (float)(timeScale * GameStruct.SkillDomainRules.SpeedDownFactor(skillData.effectValue));
                }
                timeScale *= GetChillSpeedMult();
            }

            changeAnimation(anim, timeScale, isLoop);
        }

        /// <summary>
        /// Animation is driven by the integer value of the enum written to the Animator's
        /// "AnimationState" parameter. The timescale is set as the Animator's speed. With no
        /// Animator, the call does nothing.
        /// </summary>
        protected virtual void changeAnimation(MonsterAnimations anim,
            float timeScale = 1.0f, bool isLoop = false)
        {
            if (null == _monsterAnimator)
            {
                return;
            }
            _monsterAnimator.speed = timeScale;
            _monsterAnimator.SetInteger("AnimationState", (int)anim);
        }

        /// <summary>
        /// Immovable blocks MOVE even when the state is forced. Unforced calls are ignored on dead
        /// units and on the state the unit already has.
        /// </summary>
        public override void ChangeState(CreatureState newState, bool forceState = false)
        {
            if (Immovable && CreatureState.MOVE == newState)
                return;

            if (!forceState)
            {
                if (IsDied())
                {
                    return;
                }

                if (_state == newState)
                {
                    return;
                }
            }
            _state = newState;

            switch (_state)
            {               
                case CreatureState.APPEAR:
                    SetAnimation(MonsterAnimations.Appear, true);
                    return;
                case CreatureState.IDLE:
                    SetAnimation(MonsterAnimations.Idle, true);
                    return;
                case CreatureState.MOVE:
                    SetAnimation(MonsterAnimations.Walk, true);
                    return;
                case CreatureState.DEAD:
                    // Untagging removes the unit from tag-based lookups at once. Sorting order 29
                    // puts the corpse behind live monsters, which use 30. A non-alter ego fades
                    // for 0.5 s and is then pooled, while GiveReward runs right away. Alter egos
                    // stay until RemoveAlterEgo releases them.
                    gameObject.tag = "Untagged";
                    _monsterAnimator.transform.GetComponent<SpriteRenderer>().sortingOrder = 29;
                    SetAnimation(MonsterAnimations.Dead, false);
                    _hpSlider.Hide();
                    DeathEffect();
                    if (!IsAlterEgo)
                    {
                        float dieTime = 0.5f;
                        die(dieTime);
                        GiveReward();
                    }
                    break;
                case CreatureState.ATTACK:
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Takes a pooled effect, copies the prefab's transform, and then places it in the
        /// monster's local units: the box offset is divided by the monster's scale because the
        /// effect is parented with worldPositionStays false. The effect is released after the
        /// length of the first animator state.
        /// </summary>
        public void DeathEffect()
        {
            string effectPath = "Effect/fx_teleport";
            GameObject resource = SingletonObject<ResourceManager>.Instance.GetResource<GameObject>(effectPath);
            var effect = SingletonObject<ObjectPool>.Instance.GetObject(effectPath);
            if (null != effect)
            {
                effect.transform.position = resource.transform.position;
                effect.transform.rotation = resource.transform.rotation;
                effect.transform.localScale = resource.transform.localScale;
                Vector3 effectLocalPos = effect.transform.localPosition;
                effectLocalPos.x = _box2DOffset.x / transform.localScale.x;
                effectLocalPos.y = _box2DOffset.y / transform.localScale.y;

                float effectAnimSizeY = effect.transform.GetComponent<SpriteRenderer>().bounds.size.y;

                // Lines the bottom of the effect sprite up with the bottom of the collider box.
                // Example: local y 0.5, box height 2 at scale 2, effect height 3: effect bottom
                // -1.0, box bottom 0.0, so the effect moves up by 1.0.
                float parentMonsterY =
                    effectLocalPos.y - (effectAnimSizeY * 0.5f);
                float effectResourceY = effectLocalPos.y - (Box2DSize.y / transform.localScale.y * 0.5f);
                if (parentMonsterY != effectResourceY)
                {
                    effectLocalPos.y += (effectResourceY - parentMonsterY);
                }

                effect.transform.localPosition = effectLocalPos;
                effect.GetComponent<Animator>().Rebind();
                effect.transform.SetParent(transform, false);
                AnimatorStateInfo info = effect.GetComponent<Animator>().GetCurrentAnimatorStateInfo(0);
                SingletonObject<ObjectPool>.Instance.ReleaseObject(effect, info.length);
            }
        }
        
        // 아이템 떨굴 수 있으면 떨구기.
        public virtual void GiveReward()
        {
        }

        /// <summary>
        /// Damage is kept as a double and can push Hp below 0. The raid path uses that negative
        /// value as overkill. A lethal hit calls KillMonster once in every content type, even when
        /// the unit goes on with the next stage's numbers.
        /// </summary>
        public override void SetDamage(double damage, DamageType type, CreatureType ownerType,
            int upperCriticalNo, SkillEffectType effectType = SkillEffectType.NONE,
            bool skillCritical = false, bool damageHide = false,
            GameStruct.ElementType element = GameStruct.ElementType.NONE)
        {
            if (IsDied())
                return;

            if (BattleContentsType.DUNGEON == SingletonObject<Battle>.Instance.BattleContentsType)
            {
                GameStruct.DungeonData dungeonData =
                    SingletonObject<DataGame>.Instance.CommonData.
                    GetDungeonDataByBattleId(SingletonObject<Battle>.Instance.StageNo);
                if (null != dungeonData)
                {
                    // In a dungeon with a hero restriction, hits from the restricted owner type
                    // are ignored completely: no HP loss, no number shown and no effect.
                    if (dungeonData.HeroRestriction == ownerType)
                    {
                        return;
                    }
                }
            }

            _playBattleParam.Hp -= damage;
            Vector3 pos = getCenterPos();

            Vector3 showPos = new Vector3(pos.x, pos.y + (_uiHeight * 0.9f), 0);

            // Signal slashes show their effect text instead of a damage number, and damageHide
            // hides ordinary numbers only.
            if (SkillEffectType.SLASH_SIGNAL == effectType)
            {
                ShowSkillEffectText(effectType);
            }
            else if (!damageHide)
            {
                Popup.DamageNotify(damage, showPos, type, upperCriticalNo, element);
            }
         
            ShowDamagedEffect(type);

            if (skillCritical && !damageHide )
            {
                showCriticalEffect();
            }

            
            
            if (0 >= _playBattleParam.Hp)
            {

                if (BattleContentsType.DUNGEON == SingletonObject<Battle>.Instance.BattleContentsType)
                {
                    GameStruct.DungeonData dungeonData =
                        SingletonObject<DataGame>.Instance.CommonData.
                        GetDungeonDataByBattleId(SingletonObject<Battle>.Instance.StageNo);

                    if (null != dungeonData)
                    {
                        // The region's clear is recorded with the last two digits of the contents
                        // Id, so Id 30105 records clear 5. The battle stage then moves forward and
                        // the next contents Id is tried.
                        int contentsid = _contentsData.Id % 100;
                        SingletonObject<Player>.Instance.
                            UpdateDungeonClear(dungeonData.RegionId, contentsid);
                        
                        SingletonObject<Battle>.Instance.StageNo++;
                    }
                    if (false == changeBattleDetailData(_contentsData.Id + 1))
                    {
                        ChangeState(CreatureState.DEAD);
                    }
                }
                else if (BattleContentsType.RAID == SingletonObject<Battle>.Instance.BattleContentsType)
                {
                    // The count must go up before changeBattleDetailData, because the raid
                    // recalculation uses it to choose which boss share, or which next stage, to
                    // load.
                    ++_bossKillCount;

                    if (false == changeBattleDetailData(SingletonObject<Battle>.Instance.StageNo))
                    {
                        ChangeState(CreatureState.DEAD);
                    }
                }
                else if (BattleContentsType.DEVILS_WORLD == SingletonObject<Battle>.Instance.BattleContentsType)
                {
                    if (false == changeBattleDetailData(_contentsData.Id + 1))
                    {
                        ChangeState(CreatureState.DEAD);
                    }
                }
                else
                {
                    ChangeState(CreatureState.DEAD);
                }

                SingletonObject<Battle>.Instance.KillMonster();

            }
        }

        /// <summary>
        /// Returns early unless the client-stored flag read here is set, and even then only
        /// critical damage shows the effect. The skill-critical effect in SetDamage does not check
        /// this flag.
        /// </summary>
        public void ShowDamagedEffect(DamageType type)
        {
            if ( !SingletonObject<DataGame>.Instance.clientStoredData.ReservedBoolValues[2] )
                return;

            if (DamageType.CRITICAL_DAMAGE == type)
            {
                showCriticalEffect();                    
            }

        }

        ////////////////////////////////////////////////////////////////////////////////////      
    }
}
