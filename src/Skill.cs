/*
 * Drives one pooled skill effect object from cast to release. Init copies the SkillData, places
 * and faces the object, works out the hit time and the release delay, and starts any movement
 * tween. Update then advances a timer for each action type and calls applyEffect or
 * checkCollision. Those choose target units and pass them to applyDamage, to skill-effect
 * attachments, or to follow-up skill spawns. _updateOk is true only between the end of Init and
 * the first DestoryObject call, which unregisters the skill and hands it back to the object pool.
 * Awake must have captured the inspector offsets before Init overwrites them.
 */
using System.Collections.Generic;
using DG.Tweening;
using GameStruct;
using UnityEngine;

namespace TordeTec
{
    /// <summary>
    /// Instances are reused by the object pool, so Init resets the per-cast state it reads. Awake
    /// keeps the inspector-authored offsets apart from the values Init writes over them.
    /// </summary>
    public class Skill : MonoBehaviour
    {
        /// <summary>
        /// Assigned from outside through InstanceId. It is the key for SkillManager.RemoveSkill and
        /// the owner id given to AttachSkillEffect and DetachSkillEffect, so each effect can later
        /// be detached by the skill that attached it.
        /// </summary>
        private long _instanceId;

        /// <summary>
        /// Null until the first Init. IsAttachedTo, IsOwnedBuffOrDebuff, Remove and
        /// detachOwnedEffects check for that before reading it.
        /// </summary>
        private SkillData _data;

        /// <summary>
        /// Clamped by SkillData.ClampLevel. Every effect value is built as BaseValues[i] +
        /// LevelUpValues[i] * _level.
        /// </summary>
        private int _level;

        /// <summary>
        /// Position of this instance within a multi-spawn cast. It multiplies the spawn and end
        /// interval offsets and sets the angle in ROUND_FROM_OWNER, and it is passed on to hit
        /// skills.
        /// </summary>
        private int _skillIndex;

        private BattleUnit _owner;

        /// <summary>
        /// Primary target. setEffectPos reads its collider size without a null check, so Init needs
        /// a non-null target. applyEffect puts it first in the target list.
        /// </summary>
        private BattleUnit _target;

        /// <summary>
        /// Rebuilt from scratch on each applyEffect call and kept only to avoid allocating a new
        /// list.
        /// </summary>
        private List<BattleUnit> _targetUnitList = new List<BattleUnit>();

        /// <summary>
        /// Identity credited in BattleDamageMeter. Init replaces the defaults with either the
        /// caller's values or the caster's type and the skill's group id.
        /// </summary>
        private CreatureType _damageMeterType = CreatureType.NONE;
        private int _damageMeterGroupId = -1;

        /// <summary>
        /// Anchor computed by setEffectPos before the head/foot, boss and spawn offsets are added.
        /// applyEffect range checks and the ONE_DEST_POS end point measure from it.
        /// </summary>
        private Vector3 _basePos = Vector3.zero;

        /// <summary>
        /// Instance ids of the units applyEffect has processed, each stored once.
        /// detachOwnedEffects walks them, and later repeat ticks use them to test whether any
        /// target is still alive.
        /// </summary>
        private List<long> _targetList = new List<long>();
        /// <summary>
        /// Tag of the side being targeted. Every Battle unit lookup and count in this class goes
        /// through it.
        /// </summary>
        private string _targetTag;

        /// <summary>
        /// Seconds accumulated by Update. Repeat skills start it at _intervalTime so their first
        /// tick fires on the first Update.
        /// </summary>
        private float _passedTime;

        /// <summary>
        /// Counts repeat ticks and is compared with SkillData.ExecCount. Remove adds ExecCount to
        /// it to push it past that limit.
        /// </summary>
        private float _execCount;

        /// <summary>
        /// For REPEAT and REPEAT_ONLY this is Duration / ExecCount. DASH_TO_POS also uses it as the
        /// length of each dash leg.
        /// </summary>
        private float _intervalTime;

        /// <summary>
        /// Delay from spawn to effect for ACTIVE and DOT_DAMAGE, after cast-speed or cast-time
        /// effect scaling.
        /// </summary>
        private float _hitTime;

        /// <summary>
        /// In applyEffect it is reset for each effect entry and caps how many targets that entry
        /// reaches. In checkCollision it is never reset, so the cap spans all frames of the cast.
        /// </summary>
        private int _targetCount;

        /// <summary>
        /// Delay passed to ObjectPool.ReleaseObject, so the visuals can finish after the skill
        /// logic has stopped.
        /// </summary>
        private float _delayedTimeForDeleting = 0f;

        /// <summary>
        /// Ids already hit through collision, so each unit is hit at most once per cast, across
        /// every DAMAGE or SKILL entry.
        /// </summary>
        private List<long> _collidedTargets = new List<long>();

        /// <summary>
        /// This object's own BoxCollider2D size, read in Awake. Without a collider it stays zero,
        /// and checkSkillRange then uses only the range and the target's box.
        /// </summary>
        private Vector2 _box2DSize = Vector2.zero;
        /// <summary>
        /// Set to 1 + Duration / 100 from the caster's battle params, e.g. 20 gives 1.2. It scales
        /// buff lifetime, stun length, alter-ego lifetime and element status rolls.
        /// </summary>
        private float _durationMult = 1f;

        /// <summary>
        /// Gates Update, checkCollision, cancellation and DestoryObject. Setting it false on
        /// release makes repeated release calls do nothing.
        /// </summary>
        private bool _updateOk;

        /// <summary>
        /// Inspector-authored spawn and end offsets. Init overwrites them on every cast with
        /// resolved and possibly mirrored values.
        /// </summary>
        public float SpawnOffsetX;
        public float SpawnOffsetY;
        public float SpawnIntervalX;
        public float SpawnIntervalY;
        public float EndOffsetX;
        public float EndOffsetY;
        public float EndIntervalX;
        public float EndIntervalY;

        /// <summary>
        /// Copies of the authored offsets taken in Awake. Init resolves from these copies rather
        /// than from the public fields it has already overwritten, so mirroring does not build up
        /// over pooled reuse.
        /// </summary>
        private float _authoredSpawnOffsetX;
        private float _authoredSpawnOffsetY;
        private float _authoredSpawnIntervalX;
        private float _authoredSpawnIntervalY;
        private float _authoredEndOffsetX;
        private float _authoredEndOffsetY;
        private float _authoredEndIntervalX;
        private float _authoredEndIntervalY;

        /// <summary>
        /// Shared by all instances and looked up lazily by GetBattleViewBottomY.
        /// </summary>
        private static Camera _battleCamera;

        public long InstanceId
        {
            get
            {
                return _instanceId;
            }
            set
            {
                _instanceId = value;
            }
        }

        public string TargetTag
        {
            get
            {
                return _targetTag;
            }
        }

        public SkillData CurrentSkillData
        {
            get
            {
                return _data;
            }
        }

        /// <summary>
        /// Public setter lets other code move the timer that Update compares against hit time,
        /// duration or interval.
        /// </summary>
        public float PassedTime
        {
            get
            {
                return _passedTime;
            }

            set
            {
                _passedTime = value;
            }
        }

        /// <summary>
        /// True only for a live instance whose data has TargetAttach and whose primary target is
        /// this exact unit.
        /// </summary>
        public bool IsAttachedTo(BattleUnit target)
        {
            return _updateOk
                && _data != null
                && _data.TargetAttach
                && _target == target;
        }

        /// <summary>
        /// Matches a live BUFF or DEBUFF by caster and by the meter group id. That id may be the
        /// caller's override rather than SkillData.GroupId.
        /// </summary>
        public bool IsOwnedBuffOrDebuff(BattleUnit owner, int skillGroupId)
        {
            return _updateOk
                && _data != null
                && _owner == owner
                && _damageMeterGroupId == skillGroupId
                && (SkillActionType.BUFF == _data.ActionType
                    || SkillActionType.DEBUFF == _data.ActionType);
        }

        /// <summary>
        /// Runs once per pooled object, before any Init, so the captured values are always the
        /// prefab's authored ones.
        /// </summary>
        private void Awake()
        {
            _authoredSpawnOffsetX = SpawnOffsetX;
            _authoredSpawnOffsetY = SpawnOffsetY;
            _authoredSpawnIntervalX = SpawnIntervalX;
            _authoredSpawnIntervalY = SpawnIntervalY;
            _authoredEndOffsetX = EndOffsetX;
            _authoredEndOffsetY = EndOffsetY;
            _authoredEndIntervalX = EndIntervalX;
            _authoredEndIntervalY = EndIntervalY;

            BoxCollider2D boxCollider2D;
            if (TryGetComponent<BoxCollider2D>(out boxCollider2D))
            {
                _box2DSize = boxCollider2D.size;
            }
        }

        /// <summary>
        /// The order matters. Direction and offsets come first, then position (which sets
        /// _basePos), then timings including _intervalTime, then applyMove (which reads both), and
        /// _updateOk is set last so Update does nothing with half-set state.
        /// </summary>
        public void Init(SkillData skillData, int skillLevel, int skillNo, BattleUnit caster, BattleUnit target, string targetTag, CreatureType damageMeterType = CreatureType.NONE, int damageMeterGroupId = -1)
        {
            _data = skillData;
            _level = skillData.ClampLevel(skillLevel);
            _skillIndex = skillNo;

            _owner = caster;

            // The override counts only when its type lies in the HERO..FIELDBOSS enum range and
            // its group id is not negative. Otherwise damage is credited to the caster's type and
            // the skill's own group.
            bool validDamageMeterIdentity = CreatureType.HERO <= damageMeterType
                && damageMeterType <= CreatureType.FIELDBOSS
                && 0 <= damageMeterGroupId;
            _damageMeterType = validDamageMeterIdentity ? damageMeterType : caster.Type;
            _damageMeterGroupId = validDamageMeterIdentity ? damageMeterGroupId : skillData.GroupId;

            // For example, a caster Duration stat of 50 makes every scaled duration 1.5 times the
            // data value. A null caster gives 1.
            _durationMult = null != caster
                ? (float)(1.0 + caster.PlayBattleParam.Duration * 0.01)
                : 1.0f;

            _target = target;

            _targetTag = targetTag;

            _passedTime = 0;

            _execCount = 0;

            _targetCount = 0;

            _targetList.Clear();
            _targetUnitList.Clear();

            // An authored offset other than zero wins over the data offset. An authored 0 and a
            // data value of 1.5 gives 1.5.
            SpawnOffsetX = ResolveCastOffset(_authoredSpawnOffsetX, _data.SpawnOffsetX);
            SpawnOffsetY = ResolveCastOffset(_authoredSpawnOffsetY, _data.SpawnOffsetY);
            SpawnIntervalX = ResolveCastOffset(_authoredSpawnIntervalX, _data.SpawnIntervalX);
            SpawnIntervalY = ResolveCastOffset(_authoredSpawnIntervalY, _data.SpawnIntervalY);
            EndOffsetX = ResolveCastOffset(_authoredEndOffsetX, _data.EndOffsetX);
            EndOffsetY = ResolveCastOffset(_authoredEndOffsetY, _data.EndOffsetY);
            EndIntervalX = ResolveCastOffset(_authoredEndIntervalX, _data.EndIntervalX);
            EndIntervalY = ResolveCastOffset(_authoredEndIntervalY, _data.EndIntervalY);

            // Left-facing casts mirror every X offset, e.g. 0.5 becomes -0.5. For TargetAttach
            // skills, "left" means an owner tagged Monster rather than the owner's Dir, matching
            // updateDirection.
            if (_data.TargetAttach ? _owner.MyTag.Equals("Monster") : Direction.LEFT == _owner.Dir)
            {
                SpawnOffsetX *= -1;
                SpawnIntervalX *= -1;
                EndOffsetX *= -1;
                EndIntervalX *= -1;
            }

            // setEffectPos adds its result to the current localPosition instead of assigning it.
            updateDirection();

            setEffectPos();

            _hitTime = _data.HitTime;

            _collidedTargets.Clear();

            // Group 0 skills are scaled by the owner's cast-time effects: HitTime 1.0 with a 0.2
            // decrease becomes 0.8, and a further 0.5 increase makes 1.2. The result is clamped at
            // 0.
            if(_data.GroupId == 0)
            {
                var effectInfo = _owner.GetSkillEffect(SkillEffectType.DECREASE_BASED_SKILL_CAST_TIME);
                if (null != effectInfo)
                {
                    _hitTime *= (float)(1.0 - effectInfo.effectValue);
                }
                effectInfo = _owner.GetSkillEffect(SkillEffectType.INCREASE_NORMAL_ATTACK_CAST_TIME);
                if (null != effectInfo)
                {
                    _hitTime *= (float)(1.0 + effectInfo.effectValue);
                }

                if (_hitTime < 0f)
                    _hitTime = 0f;
            }
            else
            {
                // Other groups divide by the cast-speed percentage: CastSpeed 25 turns 1.0 into
                // 1.0 / 1.25 = 0.8. A speed of zero or below leaves the hit time unchanged.
                var castSpeed = _owner.PlayBattleParam.CastSpeed;
                if (castSpeed > 0)
                {
                    _hitTime /= (float)(1.0 + castSpeed * 0.01);
                    if (_hitTime < 0f)
                        _hitTime = 0f;
                }
            }

            _delayedTimeForDeleting = 0f;

            // Example: Duration 3 and ExecCount 6 give 0.5 s ticks. The timer starts primed to one
            // interval, so the first tick fires on the first Update, and release waits one more
            // interval.
            if (SkillActionType.REPEAT == _data.ActionType || SkillActionType.REPEAT_ONLY == _data.ActionType)
            {
                _intervalTime = _data.Duration / _data.ExecCount;

                _passedTime = _intervalTime;

                _delayedTimeForDeleting = _intervalTime;
            }
            else if (_data.ActionType == SkillActionType.ACTIVE)
            {
                // Collision-checked ACTIVE skills stay visible for Duration after their logic
                // ends.
                if (true == _data.CollisionCheck)
                {
                    _delayedTimeForDeleting = _data.Duration;
                }
                else
                {
                    // Rebind restarts the animator so that layer 0's current state reports the
                    // clip length, and that length becomes the release delay.
                    Animator animator = GetComponent<Animator>();
                    if (null != animator)
                    {
                        animator.Rebind();

                        var tmpCurStateInfo = animator.GetCurrentAnimatorStateInfo(0);
                        float tmpLength = tmpCurStateInfo.length;
                        if (_delayedTimeForDeleting < tmpLength)
                            _delayedTimeForDeleting = tmpLength;
                    }
                    else
                    {
                        // GetComponentsInChildren includes this object. The first
                        // AnimationController found sets the delay and ends the search, while
                        // Animators seen before it only raise the delay to their longest state
                        // length.
                        var tmpList = GetComponentsInChildren<Transform>();
                        foreach (var tr in tmpList)
                        {
                            var ac = tr.GetComponent<AnimationController>();
                            if (null != ac)
                            {
                                _delayedTimeForDeleting = ac.GetMaxLength();

                                break;
                            }
                            else
                            {
                                var tmpAnimator = tr.GetComponent<Animator>();
                                if (null == tmpAnimator)
                                    continue;

                                tmpAnimator.Rebind();

                                var tmpCurStateInfo = tmpAnimator.GetCurrentAnimatorStateInfo(0);
                                float tmpLength = tmpCurStateInfo.length;
                                if (_delayedTimeForDeleting < tmpLength)
                                    _delayedTimeForDeleting = tmpLength;
                            }
                        }
                    }
                }

                // Release is requested once the hit time has passed, so the hit time is taken off
                // the animation length: a 1.5 s clip with HitTime 0.4 is released 1.1 s later. The
                // result is clamped at 0.
                if (0 < _data.HitTime)
                    _delayedTimeForDeleting -= _data.HitTime;

                if (_delayedTimeForDeleting < 0f)
                    _delayedTimeForDeleting = 0f;
            }

            applyMove();

            // Buffs and debuffs without collision take effect at spawn. Update then only counts
            // down to their expiry.
            if (false == _data.CollisionCheck)
            {
                if (SkillActionType.BUFF == _data.ActionType || SkillActionType.DEBUFF == _data.ActionType)
                {
                    applyEffect();
                }
            }

            // The first reserved client flag decides whether the effect is shown. When it is off
            // the object is hidden but all logic still runs. Only the first matching renderer kind
            // is handled, in the order ParticleSystem, AnimationController, Animator.
            if (true == SingletonObject<DataGame>.Instance.clientStoredData.ReservedBoolValues[0])
            {
                if (TryGetComponent<ParticleSystem>(out var particleSystem))
                {
                    particleSystem?.Play(true);
                }
                else if (TryGetComponent<AnimationController>(out var animationController))
                {
                    animationController.SetVisible(true);
                    animationController.Play();
                }
                else if (TryGetComponent<Animator>(out var animator))
                {
                    animator.Rebind();

                    GetComponent<SpriteRenderer>().DOFade(1f, 0f);
                }
            }
            else
            {
                if (TryGetComponent<ParticleSystem>(out var particleSystem))
                {
                    particleSystem?.Stop(true);
                }
                else if (TryGetComponent<AnimationController>(out var animationController))
                {
                    animationController.SetVisible(false);
                }
                else if (TryGetComponent<Animator>(out var animator))
                {
                    GetComponent<SpriteRenderer>().DOFade(0f, 0f);
                }
            }

            // A sound plays only when the alias is not empty.
            if (0 < skillData.SoundAlias.Length)
            {
                SingletonObject<SoundManager>.Instance.PlaySFX(skillData.SoundAlias, SfxBus.BATTLE);
            }

            // From here on Update, checkCollision and the cancel paths act on this instance.
            _updateOk = true;
        }

        /// <summary>
        /// Mathf.Approximately treats a near-zero authored value as unset, so an authored offset
        /// cannot force zero over a data value that is not zero.
        /// </summary>
        private static float ResolveCastOffset(float authoredValue, float dataValue)
        {
            return Mathf.Approximately(authoredValue, 0f) ? dataValue : authoredValue;
        }

        /// <summary>
        /// Restarts the visuals between repeat ticks. A root Animator is the only one rebound if
        /// present; otherwise every Animator below is rebound.
        /// </summary>
        private void resetAnimation()
        {
            Animator animator = GetComponent<Animator>();
            if (null != animator)
            {
                animator.Rebind();
                return;
            }

            var tmpList = GetComponentsInChildren<Transform>();
            foreach (var tr in tmpList)
            {
                var tmpAnimator = tr.GetComponent<Animator>();
                if (null == tmpAnimator)
                    continue;

                tmpAnimator.Rebind();
            }
        }

        /// <summary>
        /// Does not release the object. It pushes the timer forward by Duration and the tick count
        /// by ExecCount, so that DOT_DAMAGE and repeat skills meet their end conditions on their
        /// next Update check.
        /// </summary>
        public void Remove()
        {
            if (_data == null)
            {
                return;
            }

            _passedTime += _data.Duration;

            _execCount += _data.ExecCount;
        }

        /// <summary>
        /// Passed to SetDash, SetBlock and RollElementStatus. It holds for a non-league owner
        /// tagged Character, with a hero-to-field-boss meter type, that is either an alter ego or
        /// casting a group that HeroSkillGroupRules reports as active.
        /// </summary>
        public bool IsStagePresetSkill
        {
            get
            {
                return _owner != null
                    && _owner.LeagueUnit == null
                    && _owner.gameObject.CompareTag("Character")
                    && CreatureType.HERO <= _damageMeterType
                    && _damageMeterType <= CreatureType.FIELDBOSS
                    && (_owner.IsAlterEgo
                        || HeroSkillGroupRules.IsActiveGroup(_damageMeterGroupId));
            }
        }

        public void CancelForTargetRemoval()
        {
            cancelImmediately("TARGET_REMOVED");
        }

        public void CancelForSkillUnequip()
        {
            cancelImmediately("SKILL_UNEQUIPPED");
        }

        /// <summary>
        /// Does nothing on an instance that was never initialised or is already released. Effects
        /// are detached before release because release clears _updateOk.
        /// </summary>
        private void cancelImmediately(string lifecycle)
        {
            if (!_updateOk)
            {
                return;
            }

            detachOwnedEffects(lifecycle);
            DestoryObject(0f);
        }

        /// <summary>
        /// Only buff and debuff skills attach effects keyed by this InstanceId. Recorded targets
        /// that Battle can no longer resolve are skipped.
        /// </summary>
        private void detachOwnedEffects(string lifecycle)
        {
            if (_data == null
                || (SkillActionType.BUFF != _data.ActionType
                    && SkillActionType.DEBUFF != _data.ActionType))
            {
                return;
            }

            foreach (var effectType in _data.EffectList)
            {
                if (SkillEffectType.NONE == effectType)
                {
                    continue;
                }

                foreach (var targetInstanceId in _targetList)
                {
                    var target = SingletonObject<Battle>.Instance.GetBattleUnitByInstanceId(_targetTag, targetInstanceId);
                    if (null == target)
                    {
                        continue;
                    }

                    target.DetachSkillEffect(effectType, InstanceId);
                }
            }
        }

        /// <summary>
        /// Calling this again has no effect. During the release delay the object may still render,
        /// but Update ignores it.
        /// </summary>
        private void DestoryObject(float delayedTime)
        {
            if (false == _updateOk)
                return;

            _updateOk = false;

            SingletonObject<SkillManager>.Instance.RemoveSkill(InstanceId);

            SingletonObject<ObjectPool>.Instance.ReleaseObject(gameObject, delayedTime);
        }

        /// <summary>
        /// While combat is held the timers are not advanced, so every countdown pauses rather than
        /// running on.
        /// </summary>
        private void Update()
        {
            if (Player.SkillPresetCombatHeld)
            {
                return;
            }

            if (false == _updateOk)
                return;

            // With no units left on the target side the skill ends at once. Buffs and debuffs get
            // a fixed 0.5 s release delay and skip detachOwnedEffects here.
            if (0 == SingletonObject<Battle>.Instance.GetBattleUnitCount(_targetTag))
            {
                if (SkillActionType.BUFF == _data.ActionType || SkillActionType.DEBUFF == _data.ActionType)
                {
                    DestoryObject(0.5f);
                }
                else
                {
                    DestoryObject(_delayedTimeForDeleting);
                }

                return;
            }

            // Collision runs every frame before the timers. For ACTIVE skills this means hits can
            // land only until the hit time releases the object.
            if (true == _data.CollisionCheck)
            {
                checkCollision();
            }

            switch (_data.ActionType)
            {
                // A non-collision ACTIVE skill applies its effect once, when the hit time is
                // reached, and is released on that same frame.
                case SkillActionType.ACTIVE:
                    {
                        _passedTime += Time.deltaTime;
                        if (_hitTime <= _passedTime)
                        {
                            if (false == _data.CollisionCheck)
                            {
                                applyEffect();
                            }

                            DestoryObject(_delayedTimeForDeleting);
                        }
                    }
                    break;

                // The effect fires once, and then _hitTime is set to 0 so the guard fails from
                // then on. A hit time of 0 at spawn therefore never fires it. The object lives
                // until Duration.
                case SkillActionType.DOT_DAMAGE:
                    {
                        _passedTime += Time.deltaTime;

                        if (false == _data.CollisionCheck && 0f < _hitTime && _hitTime <= _passedTime)
                        {
                            applyEffect();
                            _hitTime = 0f;
                        }

                        if (_data.Duration <= _passedTime)
                        {
                            DestoryObject(_delayedTimeForDeleting);
                        }
                    }
                    break;

                // Lifetime is Duration * _durationMult, e.g. 10 s * 1.2 = 12 s. Effects are
                // detached before release.
                case SkillActionType.BUFF:
                case SkillActionType.DEBUFF:
                    {
                        _passedTime += Time.deltaTime;

                        if (_data.Duration * _durationMult <= _passedTime)
                        {
                            detachOwnedEffects("EXPIRE");
                            DestoryObject(_delayedTimeForDeleting);
                        }
                    }
                    break;

                // Example with ExecCount 3: ticks at counts 0, 1 and 2 apply the effect, and the
                // tick at count 3 releases the object. Resetting the timer to 0 drops any time
                // beyond the interval.
                case SkillActionType.REPEAT:
                case SkillActionType.REPEAT_ONLY:
                    {
                        _passedTime += Time.deltaTime;

                        if (_intervalTime <= _passedTime)
                        {
                            _passedTime = 0f;

                            bool isDieTarget = true;

                            // The first tick checks only the primary target. Later ticks go on
                            // while any recorded target is alive.
                            if (0f == _execCount)
                            {
                                if (null != _target && false == _target.IsDied())
                                    isDieTarget = false;
                            }
                            else
                            {
                                foreach (var targetInstanceId in _targetList)
                                {
                                    var target = SingletonObject<Battle>.Instance.GetBattleUnitByInstanceId(_targetTag, targetInstanceId);
                                    if (null != target && false == target.IsDied())
                                        isDieTarget = false;
                                }
                            }

                            if (isDieTarget || _data.ExecCount <= _execCount)
                            {
                                DestoryObject(_delayedTimeForDeleting);
                            }
                            else
                            {
                                if (0f < _execCount)
                                    resetAnimation();

                                applyEffect();
                            }

                            // Increments even on the releasing tick, so the count ends one past
                            // the last applied tick.
                            ++_execCount;
                        }

                        break;
                    }

                default:
                    {
                    }
                    break;
            }
        }

        /// <summary>
        /// Works out where the effect spawns, keeps the unoffset anchor in _basePos, then adds the
        /// vertical and spawn offsets.
        /// </summary>
        private void setEffectPos()
        {
            Vector3 effectPos = Vector3.zero;

            // The head and foot offsets always use the primary target's collider height, even for
            // SELF skills.
            float box2DSizeY = _target.Box2DSize.y;

            _basePos = Vector3.zero;

            // Attached effects use only the target's collider offset divided by the target's
            // scale.
            if (_data.TargetAttach)
            {
                effectPos.x += _target.Box2DOffset.x / _target.transform.localScale.x;
                effectPos.y += _target.Box2DOffset.y / _target.transform.localScale.y;
            }
            else
            {
                if (SkillTarget.ALL_ENEMY == _data.Target)
                {
                    effectPos = _target.getCenterPos();

                    // Only x and y of a unit-sphere point are used, so the offset is at most
                    // TargetRange from the target's center.
                    Vector3 targetOffset = Random.onUnitSphere;

                    effectPos.x += targetOffset.x * _data.TargetRange;
                    effectPos.y += targetOffset.y * _data.TargetRange;
                }
                else if (SkillTarget.SELF == _data.Target)
                {
                    effectPos = _owner.getCenterPos();
                }
                else
                {
                    effectPos = _target.getCenterPos();
                }
            }

            _basePos = effectPos;

            switch (_data.Pos)
            {
                case SkillPos.HEAD:
                    {
                        effectPos.y += box2DSizeY * 0.5f;
                    }
                    break;

                // A non-attached SELF skill placed at the foot sits on the bottom edge of the
                // battle view, lifted by its own sprite half-height. Every other foot placement
                // goes down half the target's box height.
                case SkillPos.FOOT:
                    {
                        if (SkillTarget.SELF == _data.Target && false == _data.TargetAttach)
                            effectPos.y = GetBattleViewBottomY(transform.position.z) + GetVisualHalfHeight();
                        else
                            effectPos.y += box2DSizeY * -0.5f;
                    }
                    break;
            }

            // Bosses are FieldBoss units or Enemies with IsBoss. SkillDomainRules decides the
            // extra Y from BossBottom, that flag and the box height.
            bool isBossTarget = _target is FieldBoss
                || (_target as Enemy) != null && (_target as Enemy).IsBoss;
            effectPos.y += SkillDomainRules.ResolveBossFootAnchorYOffset(
                _data.BossBottom,
                isBossTarget,
                box2DSizeY);

            // Example: offset 0.2, interval 0.5 and index 2 move the effect by 1.2.
            effectPos.x += SpawnOffsetX + SpawnIntervalX * _skillIndex;
            effectPos.y += SpawnOffsetY + SpawnIntervalY * _skillIndex;

            transform.localPosition += effectPos;
        }

        /// <summary>
        /// DOT_DAMAGE skills keep their prefab facing unless they move with BEFORE_SPAWN_POS.
        /// </summary>
        private void updateDirection()
        {
            if (SkillActionType.DOT_DAMAGE == _data.ActionType && SkillMoveType.BEFORE_SPAWN_POS != _data.MoveType)
                return;

            bool leftDir = _data.TargetAttach ? _owner.MyTag.Equals("Monster") : Direction.LEFT == _owner.Dir;

            // Normal prefabs face left with a negative X scale, and inverted prefabs the other way
            // round. The scale is flipped only when its sign is wrong, so repeated casts on a
            // pooled object do not toggle it.
            if (leftDir)
            {
                if (true == _data.PrefabInversion)
                {
                    if (transform.localScale.x < 0f)
                        transform.DOScaleX(transform.localScale.x * -1f, 0f);
                }
                else
                {
                    if (0f < transform.localScale.x)
                        transform.DOScaleX(transform.localScale.x * -1f, 0f);
                }
            }
            else
            {
                if (true == _data.PrefabInversion)
                {
                    if (0f < transform.localScale.x)
                        transform.DOScaleX(transform.localScale.x * -1f, 0f);
                }
                else
                {
                    if (transform.localScale.x < 0f)
                        transform.DOScaleX(transform.localScale.x * -1f, 0f);
                }
            }
        }

        /// <summary>
        /// Half the world-space height of the first SpriteRenderer on this object or below it, or 0
        /// when there is none.
        /// </summary>
        private float GetVisualHalfHeight()
        {
            SpriteRenderer renderer = GetComponentInChildren<SpriteRenderer>();
            if (null == renderer)
                return 0f;

            return renderer.bounds.extents.y;
        }

        /// <summary>
        /// The BattleCamera object is preferred, with the main camera as fallback, and the result
        /// is cached for all skills. Without a camera the bottom is taken as 0.
        /// </summary>
        private static float GetBattleViewBottomY(float worldZ)
        {
            if (null == _battleCamera)
            {
                var battleCameraGo = GameObject.Find("BattleCamera");
                _battleCamera = battleCameraGo != null
                    ? battleCameraGo.GetComponent<Camera>()
                    : Camera.main;
            }

            if (null == _battleCamera)
            {
                return 0f;
            }

            // Casts a ray through the bottom-center of the viewport and intersects it with the
            // plane z = worldZ. For example, origin z -10 and direction z 1 with worldZ 0 give
            // distance 10.
            Ray bottomRay = _battleCamera.ViewportPointToRay(new Vector3(0.5f, 0f, 0f));
            // A ray parallel to that plane has no intersection, so the ray origin's height is used
            // instead.
            if (Mathf.Approximately(bottomRay.direction.z, 0f))
            {
                return bottomRay.origin.y;
            }

            float distance = (worldZ - bottomRay.origin.z) / bottomRay.direction.z;
            return bottomRay.GetPoint(distance).y;
        }

        /// <summary>
        /// Builds the final damage step by step, credits it, applies it, then runs life steal,
        /// curse reflection and the hit effect. The damageType and critical values written here are
        /// passed to SetDamage and also seen by callers.
        /// </summary>
        private void applyDamage(BattleUnit target, bool isSkill, ref DamageType damageType, ref bool critical)
        {
            double realDamage = _owner.PlayBattleParam.Damage;

            // Crit chance is in units of 1/10000 against a roll of 0..9999: 3000 means 30 %, after
            // the target's crit resist is subtracted.
            double realCriticalProb = _owner.PlayBattleParam.CriticalProb - target.PlayBattleParam.CriticalResist;

            int rand = UnityEngine.Random.Range(0, 10000);

            if (rand < realCriticalProb)
            {
                double realCriticalDamage = _owner.PlayBattleParam.CriticalDamage;

                // Crit chance above 10000 raises the crit multiplier. Chance 12000 with
                // CriticalDamage 2.0 gives temp 0.2 and a multiplier of 2.0 + 0.2 * 1.0 = 2.2.
                double temp = (realCriticalProb - 10000) * 0.0001;
                if (0 < temp)
                {
                    realCriticalDamage += temp * (realCriticalDamage - 1);
                }

                realDamage *= realCriticalDamage;

                if (0 < _owner.PlayContentsBattleParam.CriticalDamage)
                {
                    realDamage *= 1 + _owner.PlayContentsBattleParam.CriticalDamage;
                }

                damageType = DamageType.CRITICAL_DAMAGE;
                critical = true;
            }

            // These two effects are read from the attacker, and each scales outgoing damage by (1
            // ± value).
            BattleUnit.SkillEffectInfo effectInfo = null;

            effectInfo = _owner.GetSkillEffect(SkillEffectType.INCREASE_RECEIVING_DAMAGE_RATIO);
            if (null != effectInfo)
            {
                realDamage *= 1 + effectInfo.effectValue;
            }

            effectInfo = _owner.GetSkillEffect(SkillEffectType.DECREASE_ATTACK_BY_COUNT);
            if (null != effectInfo)
            {
                realDamage *= 1 - effectInfo.effectValue;
            }

            if (0 < _owner.PlayContentsBattleParam.Damage)
            {
                realDamage *= 1 + _owner.PlayContentsBattleParam.Damage;
            }

            if (isSkill)
            {
                // Coefficient in percent from the first value pair: 150 + 10 * level 5 = 200,
                // which doubles the damage. A result of 0 or below leaves the damage unscaled.
                double skillCoef = (_data.BaseValues[0] + (_data.LevelUpValues[0] * _level)) * 0.01;
                if (0 < skillCoef)
                {
                    realDamage *= skillCoef;
                }

                if (SingletonObject<DataGame>.Instance.IsHero(_owner.Type) && 0 < _owner.PlayBattleParam.SkillDamage)
                {
                    realDamage *= 1.0 + _owner.PlayBattleParam.SkillDamage;
                }

                effectInfo = _owner.GetSkillEffect(SkillEffectType.INCREASE_SKILL_DAMAGE);
                if (null != effectInfo)
                {
                    realDamage *= 1 + effectInfo.effectValue;
                }

                // Skill hits report SKILL even after a crit set CRITICAL_DAMAGE. The critical flag
                // stays true.
                damageType = DamageType.SKILL;
            }

            // AdditionalDamage is a percentage: 25 multiplies by 1.25.
            double totalAdditionalDamage = _owner.PlayBattleParam.AdditionalDamage;
            if (0 < totalAdditionalDamage)
                realDamage *= 1 + totalAdditionalDamage * 0.01;

            var skillElement = _data.Element;
            var statusProb = _data.StatusProb;
            var element = skillElement;

            // In league content, enemy skills may swap their element and status chance according
            // to the stage and difficulty encoded in the contents id.
            if (CreatureType.ENEMY == _owner.Type &&
                null != SingletonObject<Battle>.Instance &&
                ContentsType.LEAGUE == SingletonObject<Battle>.Instance.BattleContentsData.ContentsType)
            {
                var leagueContentsId = SingletonObject<Battle>.Instance.BattleContentsData.Id;
                var stageNo = LeagueStage.GetStageFromContentsId(leagueContentsId);
                var difficulty = LeagueStage.GetDifficultyFromContentsId(leagueContentsId);
                element = LeagueStage.GetEffectiveEnemyElement(skillElement, stageNo, difficulty);
                statusProb = LeagueStage.GetEffectiveEnemyStatusProb(
                    skillElement,
                    element,
                    statusProb);
            }

            if (ElementType.NONE != element)
            {
                var attackerElementDamage = BattleUnit.GetElementDamagePct(_owner.PlayBattleParam, element);
                if (0 < attackerElementDamage)
                {
                    realDamage *= 1.0 + attackerElementDamage * 0.01;
                }
            }

            // Damage before resist, dodge, block and defense is kept so that the hero damage floor
            // below is measured against it.
            var dodgeReferenceDamage = realDamage;
            if (ElementType.NONE != element)
            {
                // The resist fraction is reduced by the attacker's penetration through
                // CappedFraction, with 0.75 passed as its cap.
                var attackerElementResistPenetration = GameStruct.EnemyPenetrationRules.CappedFraction(
                    BattleUnit.GetElementResistPct(target.PlayBattleParam, element),
                    _owner.ElementResistancePenetration,
                    0.75);
                if (0 < attackerElementResistPenetration)
                {
                    realDamage *= 1.0 - attackerElementResistPenetration;
                }
            }

            // A dodge sends a zero MISS hit and returns at once, so no meter credit, life steal,
            // status roll or hit effect follows. If the dodge fails, a block token below 1 scales
            // the damage and marks it BLOCK.
            if (target.RollDodgeBlock(out var blockDamageToken))
            {
                damageType = DamageType.MISS;

                target.SetDamage(0.0, DamageType.MISS, _owner.Type, 0, SkillEffectType.NONE, false, false);

                return;
            }
            else if (blockDamageToken < 1.0)
            {
                realDamage *= blockDamageToken;
                damageType = DamageType.BLOCK;
            }

            // Damage reduction after penetration is capped through CappedFraction with 0.6, and
            // damage never drops below 1 here.
            if (0.0 < target.PlayBattleParam.DamageReduction)
            {
                double penetratedDamageReduction = GameStruct.EnemyPenetrationRules.CappedFraction(
                    target.PlayBattleParam.DamageReduction,
                    _owner.DamageReductionPenetration,
                    0.6);
                realDamage *= 1 - penetratedDamageReduction;
                if (realDamage < 1.0)
                    realDamage = 1.0;
            }

            // Armor applies only to non-elemental hits. Elemental hits find armor at 0 and fall
            // through to the Defense branch instead.
            double armor = ElementType.NONE == element
                ? target.PlayBattleParam.Armor
                : 0.0;
            if (0.0 < armor)
            {
                double attackerPenetration = _owner.PlayBattleParam.Penetration;
                if (0.0 < attackerPenetration)
                {
                    // Penetration removes a fraction of armor: armor 100 and penetration 0.3 leave
                    // 70. Penetration of 1 or more leaves none.
                    armor *= System.Math.Max(0.0, 1.0 - attackerPenetration);
                }

                double reduction = SingletonObject<Battle>.Instance.GetArmorReduction(armor, realDamage);
                realDamage *= 1 - reduction;
                if (realDamage < 1.0)
                    realDamage = 1.0;
            }
            else if (0.0 < target.PlayBattleParam.Defense)
            {
                // Defense acts as a multiplier capped at 1 and raised by penetration: 0.8 with
                // penetration 0.1 gives 0.88 of the damage.
                double defense = target.PlayBattleParam.Defense;
                double penetration = 1.0 + _owner.PlayBattleParam.Penetration;

                defense *= penetration;
                if (defense > 1)
                    defense = 1;

                realDamage *= defense;
                if (realDamage < 1.0)
                    realDamage = 1.0;
            }

            effectInfo = target.GetSkillEffect(SkillEffectType.DECREASE_RECEIVING_DAMAGE_RATIO);
            if (null != effectInfo)
            {
                realDamage *= 1 - effectInfo.effectValue;
            }

            // Hero targets take their content defense before the non-dodged floor is applied. All
            // other targets take it after the clamp to 1 below.
            bool isTargetHero = SingletonObject<DataGame>.Instance.IsHero(target.Type);

            realDamage *= target.RelicIncomingFrom(_owner);

            if (isTargetHero)
            {
                if (0.0 < target.PlayContentsBattleParam.Defense)
                {
                    realDamage *= target.PlayContentsBattleParam.Defense;
                }
                realDamage = BattleUnit.ApplyNonDodgedDamageFloor(dodgeReferenceDamage, realDamage);
            }

            effectInfo = target.GetSkillEffect(SkillEffectType.INCREASE_DAMAGE_TAKEN_BY_COUNT);
            if (null != effectInfo)
            {
                realDamage *= 1 + effectInfo.effectValue;
            }

            // The status damage-taken percentage is read before the attacker's relic factor is
            // applied, and is applied after it.
            double damageTakenPct = target.GetStatusDamageTakenPct();

            realDamage *= _owner.RelicOutgoingTo(target);

            if (0 < damageTakenPct)
            {
                realDamage *= 1 + damageTakenPct * 0.01;
            }

            if (realDamage < 1)
                realDamage = 1;

            if (false == isTargetHero)
            {
                if (0 < target.PlayContentsBattleParam.Defense)
                {
                    realDamage *= target.PlayContentsBattleParam.Defense;

                    if (realDamage < 1)
                        realDamage = 1;
                }
            }

            // League scaling is applied last. The full scaled amount, including any overkill, is
            // credited to the attacker and the meter before SetDamage runs.
            realDamage = SingletonObject<Battle>.Instance.ScaleLeagueDamage(realDamage);
            _owner.TotalAttackDamage += realDamage;
            BattleDamageMeter.AddDamage(_damageMeterType, _damageMeterGroupId, realDamage);

            // Life steal uses the actual HP lost, clamped at 0. HP 500 taking 800 damage with
            // LifeSteal 10 heals 50.
            double beforeHealthPoint = System.Math.Max(0.0, target.PlayBattleParam.Hp);

            target.SetLastAttacker(_owner);

            target.SetDamage(realDamage, damageType, _owner.Type, 0, SkillEffectType.NONE, critical, false, element);
            target.RollElementStatus(element, statusProb, _durationMult, IsStagePresetSkill);

            double lifeSteal = _owner.PlayBattleParam.LifeSteal;
            if (0d < lifeSteal)
            {
                var afterHealthPoint = System.Math.Max(0.0, target.PlayBattleParam.Hp);
                var healValue = (beforeHealthPoint - afterHealthPoint) * lifeSteal * 0.01;
                if (0 < healValue)
                {
                    var actualHeal = _owner.Heal(healValue);
                    BattleDamageMeter.AddHeal(_owner.Type, actualHeal);
                }
            }

            // A cursed target reflects a fraction of the final damage back to the attacker. It is
            // credited to the curse's own meter identity and uses the primary target's type as the
            // source.
            effectInfo = target.GetSkillEffect(SkillEffectType.RE_CURSE);
            if (null != effectInfo)
            {
                var refCurseDamage = realDamage * effectInfo.effectValue;
                BattleDamageMeter.AddDamage(effectInfo.damageMeterType, effectInfo.damageMeterGroupId, refCurseDamage);
                _owner.SetDamage(refCurseDamage, DamageType.SKILL, _target.Type, 0, SkillEffectType.RE_CURSE, critical, false);
            }

            targetHitEffect(target);
        }

        /// <summary>
        /// Hit prefabs are pooled, parented to the target, take the resource prefab's scale and
        /// rotation, and are placed up to 0.3 off the target's center on each axis.
        /// </summary>
        private void targetHitEffect(BattleUnit target)
        {
            if (false == string.IsNullOrEmpty(_data.HitPrefabName))
            {
                var prefab = SingletonObject<ResourceManager>.Instance.GetResource<GameObject>(_data.HitPrefabName);

                var tmp = SingletonObject<ObjectPool>.Instance.GetObject(_data.HitPrefabName, null, true);
                if (null != tmp)
                {
                    tmp.transform.SetParent(target.transform, false);

                    var centerPos = target.getCenterPos();

                    var rand = new Vector3(Random.Range(-0.3f, 0.3f), Random.Range(-0.3f, 0.3f), 0f);
                    tmp.transform.localScale = prefab.transform.localScale;
                    tmp.transform.rotation = prefab.transform.rotation;
                    tmp.transform.position = centerPos + rand;

                    // The release delay is at least 1 s and is raised by animator state lengths.
                    // An AnimationController found first sets the delay outright and stops the
                    // search. Prefabs that carry a Skill keep 1 s.
                    float duration = 1.0f;
                    if (null == tmp.GetComponent<Skill>())
                    {
                        Animator animator = tmp.GetComponent<Animator>();

                        if (null != animator)
                        {
                            var tmpCurStateInfo = animator.GetCurrentAnimatorStateInfo(0);
                            float tmpLength = tmpCurStateInfo.length;
                            if (duration < tmpLength)
                                duration = tmpLength;
                        }
                        else
                        {
                            var tmpList = tmp.GetComponentsInChildren<Transform>();
                            foreach (var tr in tmpList)
                            {
                                var ac = tr.GetComponent<AnimationController>();
                                if (null != ac)
                                {
                                    duration = ac.GetMaxLength();

                                    break;
                                }
                                else
                                {
                                    var tmpAnimator = tr.GetComponent<Animator>();
                                    if (null == tmpAnimator)
                                        continue;

                                    var tmpCurStateInfo = tmpAnimator.GetCurrentAnimatorStateInfo(0);
                                    float tmpLength = tmpCurStateInfo.length;
                                    if (duration < tmpLength)
                                        duration = tmpLength;
                                }
                            }
                        }
                    }

                    // Same visibility rule as Init, applied to the hit prefab.
                    if (true == SingletonObject<DataGame>.Instance.clientStoredData.ReservedBoolValues[0])
                    {
                        if (tmp.TryGetComponent<ParticleSystem>(out var particleSystem))
                        {
                            particleSystem?.Play(true);
                        }
                        else if (tmp.TryGetComponent<AnimationController>(out var animationController))
                        {
                            animationController.SetVisible(true);
                            animationController.Play();
                        }
                        else if (tmp.TryGetComponent<Animator>(out var animator))
                        {
                            animator.Rebind();

                            tmp.GetComponent<SpriteRenderer>().DOFade(1f, 0f);
                        }
                    }
                    else
                    {
                        if (tmp.TryGetComponent<ParticleSystem>(out var particleSystem))
                        {
                            particleSystem?.Stop(true);
                        }
                        else if (tmp.TryGetComponent<AnimationController>(out var animationController))
                        {
                            animationController.SetVisible(false);
                        }
                        else if (tmp.TryGetComponent<Animator>(out var animator))
                        {
                            tmp.GetComponent<SpriteRenderer>().DOFade(0f, 0f);
                        }
                    }

                    SingletonObject<ObjectPool>.Instance.ReleaseObject(tmp, duration);
                }
            }
        }

        /// <summary>
        /// Chains a follow-up skill by HitSkillId, passing on level, index, owner, tag and meter
        /// identity so its damage is credited to this cast. An id of 0 or below does nothing.
        /// </summary>
        private void attachTargetEffect(BattleUnit target)
        {
            if (0 < _data.HitSkillId)
            {
                var skillData = SingletonObject<DataGame>.Instance.CommonData.GetSkillData(CreatureType.NONE, _data.HitSkillId);

                if (null != skillData)
                    SingletonObject<SkillManager>.Instance.CreateSkill(skillData, _level, _skillIndex, _owner, target, _targetTag, false, _damageMeterType, _damageMeterGroupId);
            }
        }

        /// <summary>
        /// Starts the tween for the data's move type. DASH_TO_POS moves the owner; the other cases
        /// move this effect object.
        /// </summary>
        private void applyMove()
        {
            switch (_data.MoveType)
            {
                case SkillMoveType.DASH_TO_POS:
                    {
                        // The dash is aimed at a point half the target's scaled collider height
                        // above the target's local position.
                        Vector3 ownerPos = _target.transform.localPosition;

                        var boxoffsetY = _target.Box2DSize.y * Mathf.Abs(_target.transform.localScale.y);
                        ownerPos.y += boxoffsetY * 0.5f;

                        Vector3 movePos = ownerPos;
                        Vector3 targetPos = _owner.transform.localPosition;

                        // Kills existing tweens on the owner's transform before a new dash
                        // sequence is queued.
                        _owner.transform.DOKill(false);
                        _owner.SetDash(_data.Duration, IsStagePresetSkill);
                        Sequence sequence = DOTween.Sequence();

                        // Each leg goes MoveDistance beyond the target on the far side of the
                        // previous end point. Target x 0, owner x 5 and distance 2 give legs to
                        // -2, then 2, then -2.
                        for (int idx = 0; idx < _data.ExecCount; ++idx)
                        {
                            movePos = ownerPos;

                            if (ownerPos.x < targetPos.x)
                            {
                                movePos.x -= _data.MoveDistance;
                                // Only the first leg checks the owner's facing. Every later leg
                                // joins a zero-duration X-scale flip to its move.
                                if (idx == 0 && Direction.RIGHT == _owner.Dir)
                                {
                                    _owner.transform.DOScaleX(_owner.transform.localScale.x * -1f, 0f);
                                }
                            }
                            else
                            {
                                movePos.x += _data.MoveDistance;
                                if (idx == 0 && Direction.LEFT == _owner.Dir)
                                {
                                    _owner.transform.DOScaleX(_owner.transform.localScale.x * -1f, 0f);
                                }
                            }
                            // Keeps the owner's current height, so every leg is horizontal.
                            movePos.y = _owner.transform.localPosition.y;

                            sequence.Append(_owner.transform.DOLocalMove(movePos, _intervalTime));

                            if (0 < idx)
                            {
                                sequence.Join(_owner.transform.DOScaleX(_owner.transform.localScale.x * -1f, 0f));
                            }

                            targetPos = movePos;
                        }
                    }
                    break;

                case SkillMoveType.ONE_DEST_POS:
                    {
                        // The end point is the anchor plus the end offsets. The move vector points
                        // from that end point toward the target's center and is resized to
                        // MoveDistance.
                        Vector3 endPos = _basePos;
                        endPos.x += EndOffsetX + EndIntervalX * _skillIndex;
                        endPos.y += EndOffsetY + EndIntervalY * _skillIndex;

                        Vector3 move = _target.getCenterPos() - endPos;
                        var magnitude = move.magnitude;
                        // Zero length is treated as 1 to avoid dividing by zero, which leaves a
                        // zero move vector.
                        if (0 == magnitude)
                            magnitude = 1f;

                        // Example: a vector of (3, 4) has length 5, and distance 10 scales it to
                        // (6, 8), giving an angle of about 53.13 degrees.
                        float distRatio = _data.MoveDistance / magnitude;
                        move *= distRatio;

                        float angle = Mathf.Atan2(move.y, move.x) * 180 / Mathf.PI;

                        transform.localEulerAngles = new Vector3(0, 0, angle);
                        // The resized vector is added to the owner's center, not to the effect's
                        // anchor, to give the tween destination.
                        move += _owner.getCenterPos();
                        transform.DOLocalMove(move, _data.Duration);
                    }
                    break;

                case SkillMoveType.BEFORE_SPAWN_POS:
                    {
                        // Moves from the spawn position by the end offsets over Duration.
                        Vector3 ownerPos = transform.localPosition;

                        ownerPos.x += EndOffsetX + EndIntervalX * _skillIndex;
                        ownerPos.y += EndOffsetY + EndIntervalY * _skillIndex;

                        transform.DOLocalMove(ownerPos, _data.Duration);
                    }
                    break;

                case SkillMoveType.ROUND_FROM_OWNER:
                    {
                        // Integer division spreads instances evenly around the owner: SpawnCount 4
                        // gives 90 degree steps, so index 1 lands MoveDistance straight above.
                        // SpawnCount 7 gives 51 degree steps.
                        int angle = 360 / _data.SpawnCount;
                        float x = Mathf.Cos(_skillIndex * angle * Mathf.Deg2Rad);
                        float y = Mathf.Sin(_skillIndex * angle * Mathf.Deg2Rad);

                        Vector3 ownerPos = new Vector3(x, y, 0) * _data.MoveDistance;
                        ownerPos += _owner.transform.localPosition;

                        transform.DOLocalMove(ownerPos, _data.Duration);
                    }
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Builds the target list once per call, then runs each entry of EffectList over it. The
        /// primary target comes first and is added without a liveness check.
        /// </summary>
        private void applyEffect()
        {
            // Does nothing outside battle or when the target side has no units.
            if (false == SingletonObject<Battle>.Instance.InBattle)
                return;

            var skillTargetCount = _data.TargetCount;

            var battle = SingletonObject<Battle>.Instance;
            var battleUnitCount = battle.GetBattleUnitCount(_targetTag);
            if (0 == battleUnitCount)
                return;

            _targetUnitList.Clear();

            if (null != _target)
            {
                _targetUnitList.Add(_target);
            }

            // Other units are added only when the primary target alone does not meet TargetCount.
            // The per-effect loop below enforces the actual limit.
            if (_targetUnitList.Count < _data.TargetCount)
            {
                if (SkillTarget.ALL_ENEMY_RAND == _data.Target)
                {
                    List<BattleUnit> arrRandomUnit = new List<BattleUnit>();
                    BattleUnit randomUnit = null;

                    // Random picking makes up to one attempt per remaining unit. Each attempt
                    // tries 100 random indices and skips null, dead, primary and already-picked
                    // units. An attempt that finds nothing adds no unit.
                    battleUnitCount -= _targetUnitList.Count;

                    for (int roof1 = 0; roof1 < battleUnitCount; ++roof1)
                    {
                        bool found = false;
                        for (int idx = 0; idx < 100; ++idx)
                        {
                            randomUnit = battle.GetBattleUnit(_targetTag, (int)Random.Range(0f, battle.GetBattleUnitCount(_targetTag)));
                            if (null == randomUnit || randomUnit.IsDied())
                                continue;

                            if (null != _target && _target.InstanceId == randomUnit.InstanceId)
                                continue;

                            bool pass = true;

                            foreach (var pair in arrRandomUnit)
                            {
                                if (pair.InstanceId == randomUnit.InstanceId)
                                {
                                    pass = false;
                                }
                                else
                                {
                                    continue;
                                }
                                break;
                            }

                            if (true == pass)
                            {
                                found = true;
                                break;
                            }
                        }

                        if (false == found)
                            continue;

                        arrRandomUnit.Add(randomUnit);

                        _targetUnitList.Add(randomUnit);
                    }
                }
                else
                {
                    // Non-random targeting appends every living unit except the primary, in battle
                    // order.
                    for (int targetIdx = 0; targetIdx < battleUnitCount; ++targetIdx)
                    {
                        BattleUnit battleUnit = battle.GetBattleUnit(_targetTag, targetIdx);
                        if (null == battleUnit || battleUnit.IsDied())
                            continue;

                        if (null != _target && _target.InstanceId == battleUnit.InstanceId)
                            continue;

                        _targetUnitList.Add(battleUnit);
                    }
                }
            }

            SkillEffectType effectType = SkillEffectType.NONE;
            for (int idx = 0; idx < _data.EffectList.Count; ++idx)
            {
                effectType = _data.EffectList[idx];

                // The count restarts for each effect entry, so each entry can reach up to
                // TargetCount targets.
                _targetCount = 0;

                foreach (var target in _targetUnitList)
                {
                    switch (effectType)
                    {
                        case SkillEffectType.DAMAGE:
                        case SkillEffectType.SKILL:
                        case SkillEffectType.TARGET_DECREASE_MAX_OF_CURRENT_HP:
                            {
                                // Range is measured from the anchor and widened by the owner's
                                // SkillRange percentage: 1.0 with 50 becomes 1.5. A target out of
                                // range is skipped by continue, so it does not count toward
                                // TargetCount and is not recorded.
                                if (false == checkSkillRange(_basePos, target, _data.SkillRange * (float)(1 + _owner.PlayBattleParam.SkillRange * 0.01)))
                                    continue;

                                if (SkillEffectType.DAMAGE == effectType)
                                {
                                    DamageType ownerDamageType = DamageType.DAMAGE;
                                    bool critical = false;
                                    // Owners whose type lies past FIELDBOSS in the enum report
                                    // plain damage as HURT.
                                    if (CreatureType.FIELDBOSS < _owner.Type)
                                    {
                                        ownerDamageType = DamageType.HURT;
                                    }
                                    applyDamage(target, false, ref ownerDamageType, ref critical);
                                }
                                else if (SkillEffectType.SKILL == effectType)
                                {
                                    DamageType ownerDamageType = DamageType.SKILL;
                                    bool critical = false;
                                    applyDamage(target, true, ref ownerDamageType, ref critical);
                                }

                                if (false == target.Immovable)
                                {
                                    // KnockbackProb is a percentage. The push follows the
                                    // horizontal direction from the owner's center to the
                                    // target's, and the target is briefly blocked for 0.3 s.
                                    if (UnityEngine.Random.Range(0, 100) < _data.KnockbackProb)
                                    {
                                        Vector3 knockbackDir = target.getCenterPos() - _owner.getCenterPos();

                                        Vector3 knockback = knockbackDir.normalized * _data.KnockbackDistance;
                                        knockback.y = 0f;

                                        target.SetBlock(0.3f, false, IsStagePresetSkill);
                                        target.transform.position += knockback;
                                    }
                                }
                            }
                            break;

                        case SkillEffectType.ATTACH_HIT_SKILL:
                            {
                                if (false == checkSkillRange(_basePos, target, _data.SkillRange * (float)(1 + _owner.PlayBattleParam.SkillRange * 0.01)))
                                    continue;

                                attachTargetEffect(target);
                            }
                            break;

                        case SkillEffectType.INCREASE_RECEIVING_DAMAGE_RATIO:
                        case SkillEffectType.DECREASE_BASED_SKILL_CAST_TIME:
                        case SkillEffectType.INCREASE_ATTACK_SPEED:
                        case SkillEffectType.DECREASE_RECEIVING_DAMAGE_RATIO:
                        case SkillEffectType.INCREASE_SKILL_DAMAGE:
                        case SkillEffectType.DECREASE_ATTACK_BY_COUNT:
                        case SkillEffectType.INCREASE_NORMAL_ATTACK_CAST_TIME:
                        case SkillEffectType.INCREASE_DAMAGE_TAKEN_BY_COUNT:
                        case SkillEffectType.DECREASE_SKILL_COOLDOWN_SPEED:
                        case SkillEffectType.DECREASE_ATTACK_SPEED:
                        case SkillEffectType.DECREASE_TOTAL_HEAL_RATIO:
                        case SkillEffectType.RE_CURSE:
                            {
                                // Rolls the target's CC resist in percent, and 100 or more always
                                // resists. The break leaves only the switch, so a resisted target
                                // is still recorded and counted.
                                if (SkillEffectType.DECREASE_ATTACK_SPEED == effectType)
                                {
                                    double status_prob = target.GetCCResistProb();
                                    if (100 <= status_prob
                                    || (0 < status_prob && UnityEngine.Random.Range(0f, 100f) < status_prob))
                                        break;
                                }

                                // Percentage value: base 20, level-up 2 and level 5 give 0.30. It
                                // is keyed by this InstanceId so it can be detached later.
                                double effectValue = (_data.BaseValues[idx] + _data.LevelUpValues[idx] * _level) * 0.01f;

                                target.AttachSkillEffect(effectType, effectValue, InstanceId, _damageMeterType, _damageMeterGroupId);

                                if (SkillEffectType.DECREASE_ATTACK_SPEED == effectType)
                                {
                                    target.SetBlock(0.1f, false, IsStagePresetSkill);
                                }
                            }
                            break;

                        case SkillEffectType.SHIELD:
                            {
                                // Shield values are used as raw numbers, not percentages.
                                double effectValue = (_data.BaseValues[idx] + _data.LevelUpValues[idx] * _level);

                                target.AttachSkillEffect(effectType, effectValue, InstanceId, CreatureType.NONE, -1);
                            }
                            break;

                        case SkillEffectType.TARGET_STUN:
                            {
                                // With no value pair for this entry the stun always lands.
                                // Otherwise the chance is clamped to 0..100.
                                double stunProb = 100.0;
                                if (_data.BaseValues != null && idx < _data.BaseValues.Count)
                                {
                                    double levelUpValue = _data.LevelUpValues != null && idx < _data.LevelUpValues.Count ? _data.LevelUpValues[idx] : 0.0;
                                    stunProb = _data.BaseValues[idx] + levelUpValue * _level;
                                }
                                stunProb = System.Math.Max(0.0, System.Math.Min(100.0, stunProb));

                                if (100.0 <= stunProb || UnityEngine.Random.Range(0f, 100f) < stunProb)
                                {
                                    // A stun that lands still has to pass the target's CC resist
                                    // roll. Its length is Duration * _durationMult.
                                    double statusProb = target.GetCCResistProb();
                                    if (100.0 > statusProb && (0 >= statusProb || UnityEngine.Random.Range(0f, 100f) >= statusProb))
                                    {
                                        target.SetBlock(_data.Duration * _durationMult, true, IsStagePresetSkill);
                                    }
                                }
                            }
                            break;

                        case SkillEffectType.TARGET_DIE:
                            {
                                // Only normal hunting targets can be killed outright, with a fixed
                                // 50 % chance, by dealing their current HP as scaled damage.
                                if (BattleContentsType.HUNTING_NORMAL == target.BattleContentsType)
                                {
                                    var hybridProb = 50;
                                    if (UnityEngine.Random.Range(0, 100) < hybridProb)
                                    {
                                        target.SetDamage(SingletonObject<Battle>.Instance.ScaleLeagueDamage(target.PlayBattleParam.Hp), DamageType.NONE, _owner.Type, 0, SkillEffectType.TARGET_DIE, false, false);
                                    }
                                }
                            }
                            break;

                        case SkillEffectType.ATTACH_DOT_DAMAGE:
                            {
                                if (target.IsDied())
                                    break;

                                // Attaches a percentage of target.BattleParam.Hp as the effect's
                                // value.
                                double effect = (_data.BaseValues[idx] + _data.LevelUpValues[idx] * _level) * 0.01f;
                                double attachValue = target.BattleParam.Hp * effect;

                                target.AttachSkillEffect(effectType, attachValue, InstanceId, CreatureType.NONE, -1);
                            }
                            break;

                        case SkillEffectType.AVARAGE_HEALTH_DAMAGE:
                            {
                                if (target.IsDied())
                                    break;

                                // Flat damage, league-scaled, credited to the meter and sent
                                // tagged HIDDEN_DOT_DAMAGE.
                                var damageValue = _data.BaseValues[idx] + _data.LevelUpValues[idx] * _level;
                                damageValue = SingletonObject<Battle>.Instance.ScaleLeagueDamage(damageValue);
                                BattleDamageMeter.AddDamage(_damageMeterType, _damageMeterGroupId, damageValue);
                                target.SetDamage(damageValue, DamageType.SKILL, _owner.Type, 0, SkillEffectType.HIDDEN_DOT_DAMAGE);
                            }
                            break;

                        case SkillEffectType.HIDDEN_DOT_DAMAGE:
                            {
                                // Skipped during league playback. The damage comes from
                                // LeagueBattleRules.BloodCurseDamage and is not credited to the
                                // meter.
                                if (SingletonObject<Battle>.Instance.HasLeaguePlayback
                                    || target.IsDied())
                                    break;

                                var damageValue = _data.BaseValues[idx] + _data.LevelUpValues[idx] * _level;
                                var totalDamage = GameStruct.LeagueBattleRules.BloodCurseDamage(target.BattleParam.Hp, damageValue);
                                target.SetDamage(totalDamage, DamageType.SKILL, _owner.Type, 0, SkillEffectType.HIDDEN_DOT_DAMAGE);
                            }
                            break;

                        case SkillEffectType.ATTACH_HEAL:
                            {
                                // No healing after a league timeout. The heal is a percentage of
                                // target.BattleParam.Hp, raised by the owner's SkillHeal
                                // percentage, and only the amount actually healed is metered.
                                if (SingletonObject<Battle>.Instance.LeagueTimeout
                                    || target.IsDied())
                                    break;

                                double effect = (_data.BaseValues[idx] + _data.LevelUpValues[idx] * _level) * 0.01f;
                                double originMaxHp = target.BattleParam.Hp;
                                double attachValue = originMaxHp * effect;

                                if (0 < _owner.PlayBattleParam.SkillHeal)
                                {
                                    attachValue *= 1 + _owner.PlayBattleParam.SkillHeal * 0.01;
                                }

                                var actualHeal = target.Heal(attachValue);
                                BattleDamageMeter.AddHeal(_owner.Type, actualHeal);
                            }
                            break;

                        case SkillEffectType.REMOVE_DEBUFF:
                            {
                                // Removes BUFF and HIDDEN_BUFF effects on the targeted side. This
                                // runs once for every processed target.
                                float effectValue = (float)(_data.BaseValues[idx] + _data.LevelUpValues[idx] * _level);

                                SingletonObject<SkillManager>.Instance.RemoveBuff(_targetTag, effectValue, SkillEffectType.BUFF, SkillEffectType.HIDDEN_BUFF);
                            }
                            break;

                        case SkillEffectType.REMOVE_BUFF:
                            {
                                // Removes DEBUFF and HIDDEN_DEBUFF effects on the owner's side,
                                // once for every processed target.
                                float effectValue = (float)(_data.BaseValues[idx] + _data.LevelUpValues[idx] * _level);

                                SingletonObject<SkillManager>.Instance.RemoveBuff(_owner.MyTag, effectValue, SkillEffectType.DEBUFF, SkillEffectType.HIDDEN_DEBUFF);
                            }
                            break;

                        case SkillEffectType.CHARGE_COOLDOWN:
                            {
                                // The percentage value goes to the owner's cooldown, once for
                                // every processed target.
                                double effectValue = (_data.BaseValues[idx] + _data.LevelUpValues[idx] * _level) * 0.01f;

                                _owner.changeSkillCooltime((float)effectValue);
                            }
                            break;

                        case SkillEffectType.ATTACH_ALTEREGO:
                            {
                                Vector3 ownerPos = transform.localPosition;
                                int spawnCount = _data.SpawnCount;

                                // Hero owners use this prefab path and add floor(skill 26's level
                                // * the level-up value) extra spawns from their storage. Any other
                                // owner spawns the alternate prefab at 1.5 scale.
                                string monsterName = "Creature/OGong_AlterEgo";
                                var spawnScale = Vector3.one;
                                if (CreatureType.HERO == _owner.Type)
                                {
                                    var skillProp = _owner.GetComponent<Character>().GetStorage().GetSkill(_owner.Type, 26);
                                    if (null != skillProp)
                                    {
                                        var addCnt = (int)(skillProp.Level * _data.LevelUpValues[idx]);
                                        if (0 <= addCnt)
                                            spawnCount += addCnt;
                                    }
                                }
                                else
                                {
                                    monsterName = "Monster/RaidBoss_AlterEgo";
                                    spawnScale.x = 1.5f;
                                    spawnScale.y = 1.5f;
                                }

                                for (int spawnIdx = 0; spawnIdx < spawnCount; ++spawnIdx)
                                {
                                    GameObject alterego = SingletonObject<ObjectPool>.Instance.GetObject(monsterName, battle.transform, true);
                                    if (null == alterego)
                                        continue;

                                    Vector3 spawnPos = Vector3.zero;

                                    // Each spawn lands at a random point within MoveDistance of
                                    // this effect and is pushed out to at least half that radius.
                                    // With radius 2, a point 0.4 out is moved to 1.0.
                                    var r = Random.insideUnitCircle * _data.MoveDistance;
                                    spawnPos.x = r.x;
                                    spawnPos.y = r.y;
                                    if (spawnPos.magnitude < _data.MoveDistance * 0.5f)
                                    {
                                        spawnPos += spawnPos.normalized * (_data.MoveDistance * 0.5f - spawnPos.magnitude);
                                    }
                                    spawnPos.x += ownerPos.x;
                                    spawnPos.y += ownerPos.y;
                                    spawnPos.z = ownerPos.z;

                                    alterego.transform.localPosition = spawnPos;
                                    alterego.transform.localScale = spawnScale;

                                    // Only hero alter egos are initialised. They share the owner's
                                    // storage, take the owner's tag in league battles, and are
                                    // removed after Duration * _durationMult.
                                    if (CreatureType.HERO == _owner.Type)
                                    {
                                        Character alteregoCharacter = alterego.GetComponent<Character>();
                                        alteregoCharacter.SetStorage((_owner as Character)?.GetStorage());
                                        if (null != _owner.LeagueUnit)
                                            alterego.tag = _owner.MyTag;
                                        alteregoCharacter.Init(_owner.Battle, CreatureType.HERO, 1, false, true,
                                            _owner.LeagueUnit?.ForBaseHeroSummon());
                                        alteregoCharacter.RemoveAlterEgo(_data.Duration * _durationMult);
                                    }
                                }
                            }
                            break;

                        default:
                            break;
                    }

                    // Records each target id once so detachOwnedEffects and repeat ticks can find
                    // it later.
                    bool isAlreadyEnterTarget = true;

                    foreach (var targetInstacneId in _targetList)
                    {
                        if (targetInstacneId == target.InstanceId)
                        {
                            isAlreadyEnterTarget = false;

                            break;
                        }
                    }

                    if (true == isAlreadyEnterTarget)
                        _targetList.Add(target.InstanceId);

                    // Counting happens only after a target has been processed. Once TargetCount
                    // targets are reached, this effect entry stops.
                    _targetCount++;
                    if (skillTargetCount <= _targetCount)
                        break;
                }
            }
        }

        /// <summary>
        /// An axis-aligned overlap test. This object's box, centered on basePos and widened by
        /// skillRange on every side, is tested against the target's collider box at its center.
        /// Touching edges count as a hit.
        /// </summary>
        private bool checkSkillRange(Vector2 basePos, BattleUnit targetUnit, float skillRange)
        {
            Vector2 targetPos = targetUnit.getCenterPos();

            float halfX = _box2DSize.x * 0.5f;
            float halfY = _box2DSize.y * 0.5f;

            // Example: basePos x 0, box width 2 and range 1 span -2..2. A target centered at 3
            // with width 1 spans 2.5..3.5 and misses.
            Vector2 rangeStartPos = new Vector2((float)(basePos.x - halfX - skillRange), (float)(basePos.y - halfY - skillRange));
            Vector2 rangeEndPos = new Vector2((float)(basePos.x + halfX + skillRange), (float)(basePos.y + halfY + skillRange));

            Vector2 targetUnitStartPt = new Vector2(targetPos.x - targetUnit.Box2DSize.x * 0.5f, targetPos.y - targetUnit.Box2DSize.y * 0.5f);
            Vector2 targetUnitEndPt = new Vector2(targetPos.x + targetUnit.Box2DSize.x * 0.5f, targetPos.y + targetUnit.Box2DSize.y * 0.5f);

            if (rangeEndPos.x < targetUnitStartPt.x ||
                targetUnitEndPt.x < rangeStartPos.x ||
                rangeEndPos.y < targetUnitStartPt.y ||
                targetUnitEndPt.y < rangeStartPos.y)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Runs every frame for collision skills. It hits each living unit not yet hit whose box
        /// overlaps this object's current world position with no extra range.
        /// </summary>
        private void checkCollision()
        {
            if (false == _updateOk)
                return;

            // _targetCount is never reset here, so the cap covers the whole cast rather than one
            // frame.
            if (_data.TargetCount <= _targetCount)
                return;

            var battle = SingletonObject<Battle>.Instance;

            var battleUnitCount = battle.GetBattleUnitCount(_targetTag);
            if (0 == battleUnitCount)
                return;

            SkillEffectType effectType = SkillEffectType.NONE;

            int idx = 0;
            bool collidedCheck = false;

            for (int effectIdx = 0; effectIdx < _data.EffectList.Count; ++effectIdx)
            {
                effectType = _data.EffectList[effectIdx];

                switch (effectType)
                {
                    case SkillEffectType.DAMAGE:
                    case SkillEffectType.SKILL:
                        {
                            for (int unitIdx = 0; unitIdx < battleUnitCount; ++unitIdx)
                            {
                                BattleUnit target = battle.GetBattleUnit(_targetTag, unitIdx);
                                if (null == target || target.IsDied())
                                    continue;

                                // A unit already in _collidedTargets is skipped by every effect
                                // entry, so a later SKILL entry never hits a unit that an earlier
                                // DAMAGE entry hit.
                                collidedCheck = false;
                                for (idx = 0; idx < _collidedTargets.Count; ++idx)
                                {
                                    if (_collidedTargets[idx] == target.InstanceId)
                                    {
                                        collidedCheck = true;

                                        break;
                                    }
                                }
                                if (true == collidedCheck)
                                    continue;

                                if (false == checkSkillRange(transform.position, target, 0f))
                                    continue;

                                if (SkillEffectType.DAMAGE == effectType)
                                {
                                    DamageType ownerDamageType = DamageType.DAMAGE;
                                    bool critical = false;
                                    applyDamage(target, false, ref ownerDamageType, ref critical);
                                }
                                else if (SkillEffectType.SKILL == effectType)
                                {
                                    DamageType ownerDamageType = DamageType.SKILL;
                                    bool critical = false;
                                    applyDamage(target, true, ref ownerDamageType, ref critical);
                                }

                                if (false == target.Immovable && UnityEngine.Random.Range(0, 100) < _data.KnockbackProb)
                                {
                                    Vector3 knockbackDir = target.getCenterPos() - _owner.getCenterPos();

                                    Vector3 knockback = knockbackDir.normalized * _data.KnockbackDistance;
                                    knockback.y = 0f;

                                    target.SetBlock(0.3f, false, IsStagePresetSkill);
                                    target.transform.position += knockback;
                                }

                                // The unit is recorded only after damage and knockback, so it
                                // cannot be hit twice on later frames.
                                _collidedTargets.Add(target.InstanceId);

                                // Reaching TargetCount releases the object at once with no delay,
                                // instead of waiting for its hit time or duration.
                                _targetCount++;
                                if (_data.TargetCount <= _targetCount)
                                {
                                    DestoryObject(0f);
                                    return;
                                }
                            }
                        }
                        break;

                    default:
                        break;
                }
            }
        }
    }
}
