/*
 * Holds the shared combat logic for units on the battlefield: current versus maximum stats, skill
 * lists and cooldowns, timed skill effects, elemental status timers, hit boxes and targeting.
 * behavior runs the early checks, gathers living opponents through the Battle singleton and then
 * calls checkAvailableSkill. checkAvailableSkill gates each skill group through
 * checkSkillActivation and fires it with createSkill, which asks SkillManager to spawn the skill.
 * HitEvent and ShootEvent only queue events; updateAnimationEvent later drains the queue and
 * applies the normal-attack hit or shot. FixedUpdate regenerates HP and ticks status timers, and
 * it calls move only while no block timer is running.
 */
using GameStruct;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TordeTec
{
    public class BattleUnit : MonoBehaviour
    {
        /// <summary>
        /// When above zero, checkAvailableSkill skips every non-normal skill group except the one
        /// with this group id; normal attacks are unaffected.
        /// </summary>
        public int CurrentSkillForTest = 0;
        
        protected CreatureType _type;
        
        /// <summary>
        /// Maximum stats; Heal and updateHpRegen treat its Hp as the ceiling for the current value.
        /// </summary>
        private protected BattleParameter _battleParam;
        /// <summary>
        /// Current in-battle stats. Its Hp is the live value raised by Heal, and its other fields
        /// feed dodge, block, regen, attack speed, cooldown reduction and skill area.
        /// </summary>
        private protected BattleParameter _playBattleParam;
        /// <summary>
        /// Reset to its default by InitLeagueUnit whenever a league unit is set or replaced.
        /// </summary>
        protected BattleParameter _playContentsBattleParam;

        protected HpSlider _hpSlider;
        protected TextMeshProUGUI _levelText;
        /// <summary>
        /// While above zero, FixedUpdate skips move; SetBlock, SetDash and freeze set it.
        /// </summary>
        protected float _blockTime;
        /// <summary>
        /// Stage-preset counterpart of _blockTime, kept apart so CancelStagePresetStatus and
        /// ClearElementStatus can drop it without touching an ordinary block.
        /// </summary>
        protected float _presetBlockTime;
        /// <summary>
        /// While above zero, checkNormalAttack starts no normal attack even when targets are in
        /// range.
        /// </summary>
        protected float _attackBlockTime;
        protected double _totalAttackDamage;
        protected double _totalDamageRecived;
        protected CreatureState _state;
        protected Direction _dir;
        /// <summary>
        /// Maps a skill group id to its skill entries. Group 0 holds the normal attacks, and most
        /// callers use only the first entry of each group.
        /// </summary>
        protected Dictionary<int, List<SkillInfo>> _skillList;
        /// <summary>
        /// Active timed effects; entries are flagged expired and then removed by
        /// CheckExpiredSkillEffect.
        /// </summary>
        protected List<SkillEffectInfo> _skillEffectList;
        protected float _skillPassedTime;
        /// <summary>
        /// False while the skill list is being rebuilt; behavior stops before targeting until it is
        /// true again.
        /// </summary>
        protected bool _skillUpdate;
        /// <summary>
        /// When true, checkNormalAttack does not steer the unit toward the closest enemy.
        /// </summary>
        protected bool _manualMovement;
        protected bool _costumeChanging;
        protected bool _immovable;
        protected bool _isAlterEgo;
        protected long _instanceId;
        protected string _myTag;
        protected string _targetTag;
        /// <summary>
        /// Set by getAttackTargets to the nearest living target, whether or not it is in range;
        /// checkNormalAttack walks toward it.
        /// </summary>
        protected BattleUnit _closestEnemy;
        protected float _distanceFromEnemy;
        /// <summary>
        /// Counts normal attacks started by soldier units that have several normal-attack entries;
        /// taken modulo the entry count, it picks the next swing.
        /// </summary>
        private int _normalAtkCounter;
        /// <summary>
        /// Swing index chosen when the current attack started. The hit and shoot events read it
        /// back so the damage matches the animated entry.
        /// </summary>
        private int _normalAtkSwing;
        /// <summary>
        /// Extra reach added on the single retry a soldier's hit event makes when nothing is in
        /// range.
        /// </summary>
        private const float COMBO_GRACE_RANGE = 0.75f;

        /// <summary>
        /// Filled by behavior with living units of the target tag; getAttackTargets searches only
        /// this list.
        /// </summary>
        protected List<BattleUnit> _livingTargets = new List<BattleUnit>();
        protected List<BattleUnit> _targetsForManualSkill = new List<BattleUnit>();
        /// <summary>
        /// Result of getAttackTargets: the in-range targets sorted by DistanceFromEnemy.
        /// </summary>
        protected List<BattleUnit> _targetUnits = new List<BattleUnit>();

        public FrozenLeagueUnit LeagueUnit { get; protected set; }
        public RelicContextBonus Relics { get; protected set; }
        /// <summary>
        /// Classifies the pairing for relic bonuses. With a league unit, types from HERO_SWORDMAN
        /// to HERO_THIEF count as the player's heroes and anything else counts as the opponent
        /// roster. Without one, only a boss Enemy gets a category, split by whether the current
        /// enemy party is an act boss stage.
        /// </summary>
        private RelicTarget RelicEncounter(BattleUnit other)
        {
            if (LeagueUnit != null)
                return other.Type >= CreatureType.HERO_SWORDMAN && other.Type <= CreatureType.HERO_THIEF ? RelicTarget.LEAGUE_PLAYER_HERO : RelicTarget.LEAGUE_OPPONENT_ROSTER;
            var enemy = other as Enemy;
            if (enemy == null || !enemy.IsBoss)
                return RelicTarget.NONE;
            return LeagueStage.IsActBossStage(Battle.Instance.EnemyPartyId) ? RelicTarget.LEAGUE_ACT_BOSS : RelicTarget.STANCE_BOSS;
        }

        /// <summary>
        /// Returns 1.0 unless this unit has a league unit or the battle is a league battle.
        /// Otherwise it returns the Relics multiplier for the encounter category of other.
        /// </summary>
        public double RelicOutgoingTo(BattleUnit other)
        {
            if (LeagueUnit == null && !(Battle.Instance != null && Battle.Instance.BattleContentsType == BattleContentsType.LEAGUE))
                return 1.0;
            return Relics.Outgoing(RelicEncounter(other));
        }

        /// <summary>
        /// Uses the same gate as RelicOutgoingTo and returns the relic multiplier for damage this
        /// unit takes from other.
        /// </summary>
        public double RelicIncomingFrom(BattleUnit other)
        {
            if (LeagueUnit == null && !(Battle.Instance != null && Battle.Instance.BattleContentsType == BattleContentsType.LEAGUE))
                return 1.0;
            return Relics.Incoming(RelicEncounter(other));
        }

        public double ElementResistancePenetration { get; protected set; }
        public double DamageReductionPenetration { get; protected set; }
        /// <summary>
        /// Binds or clears league data. A non-null unit must match the slot's type and creature id,
        /// or an ArgumentException is thrown before the league data changes. If either the new or
        /// the previous league unit is non-null, per-battle timers, counters, queues and target
        /// lists are reset so nothing carries over between league fights. Plain non-league setups
        /// skip the reset.
        /// </summary>
        protected void InitLeagueUnit(FrozenLeagueUnit unit, CreatureType type, int creatureId)
        {
            ElementResistancePenetration = 0.0;
            DamageReductionPenetration = 0.0;
            if (unit != null && (unit.Type != type || unit.CreatureId != creatureId))
                throw new ArgumentException("League unit identity does not match its START slot.");
            if (unit != null || LeagueUnit != null)
            {
                ClearElementStatus();
                _blockTime = 0f;
                _attackBlockTime = 0f;
                _skillPassedTime = 0f;
                _normalAtkCounter = 0;
                _normalAtkSwing = 0;
                _hpRegenAccum = 0.0;
                _totalAttackDamage = 0.0;
                _totalDamageRecived = 0.0;
                // Clearing the event queue drops hits that animations queued during the previous
                // fight.
                _autoSkillDelay.Clear(); _animationEventQueue.Clear(); _livingTargets.Clear();
                _targetsForManualSkill.Clear(); _targetUnits.Clear(); _closestEnemy = null;
                _playContentsBattleParam = default;
            }
            LeagueUnit = unit;
            // Relics falls back to its default value when no league unit is set.
            Relics = unit == null ? default : unit.Relics;
        }
        /// <summary>
        /// Rebuilds skills from the league unit's levels and requires LeagueUnit to be non-null.
        /// Group 0 is always kept; other groups are skipped at level 0 or below. Only entries whose
        /// creature id range covers this unit are added, and passedTime starts at 0, so every
        /// league skill begins on a full cooldown.
        /// </summary>
        protected void InitLeagueSkills()
        {
            // Turned off during the rebuild so behavior does not fire from a half-built list.
            _skillUpdate = false;
            _skillList.Clear();
            var groups = DataGame.Instance.CommonData.GetSkillDatas(Type);
            if (groups != null)
            {
                foreach (var group in groups)
                {
                    int level = LeagueUnit.SkillLevel(group.Key);
                    if (group.Key != 0 && level <= 0)
                        continue;
                    foreach (var skill in group.Value)
                    {
                        if (_creatureId >= skill.CreatureStartId && _creatureId <= skill.CreatureEndId)
                        {
                            if (!_skillList.TryGetValue(group.Key, out var attached))
                                _skillList.Add(group.Key, attached = new List<SkillInfo>());
                            // The level is narrowed to short. The group key, not the entry's
                            // GroupId, chooses the list the entry joins.
                            attached.Add(new SkillInfo { skillData = skill, level = (short)level, passedTime = 0f, activated = false, skillInstanceId = 0L });
                        }
                    }
                }
            }
            _skillUpdate = true;
        }
        protected float _uiHeight = 0.0f;
        protected int _creatureId = 0;
        protected int _lastAttackerCreatureId = 0;

        public long InstanceId { get { return _instanceId; } }
        public CreatureType Type { get { return _type; } }
        public Battle Battle { get { return Battle.Instance; } }
        public BattleContentsType BattleContentsType { get { return Battle.Instance.BattleContentsType; } }
        public BattleParameter BattleParam { get { return _battleParam; } }
        public BattleParameter PlayBattleParam { get { return _playBattleParam; } }
        public BattleParameter PlayContentsBattleParam { get { return _playContentsBattleParam; } }
        public CreatureState State { get { return _state; } }
        public Direction Dir { get { return _dir; } }
        public Vector3 TargetPos { get { return _targetPos; } set { _targetPos = value; } }
        public Vector2 Box2DOffset { get { return _box2DOffset; } }
        public Vector2 Box2DSize { get { return _box2DSize; } }

        public float UiHeight { get { return _uiHeight; } }
        public int CreatureId { get { return _creatureId; } }
        public bool IsAlterEgo { get { return _isAlterEgo; } }
        public int LastAttackerCreatureId { get { return _lastAttackerCreatureId; } }

        /// <summary>
        /// A null attacker leaves the previously stored id in place.
        /// </summary>
        public void SetLastAttacker(BattleUnit attacker)
        {
            if (null != attacker)
            {
                _lastAttackerCreatureId = attacker.CreatureId;
            }
        }

        public double TotalAttackDamage { get { return _totalAttackDamage; } set { _totalAttackDamage = value; } }
        public double TotalDamageReceived { get { return _totalDamageRecived; } set { _totalDamageRecived = value; } }

        public float DistanceFromEnemy { get { return _distanceFromEnemy; } set { _distanceFromEnemy = value; } }
        public bool CostumeChanging { get { return _costumeChanging; } set { _costumeChanging = value; } }
        public bool Immovable { get { return _immovable; } set { _immovable = value; } }

        public string MyTag { get { return _myTag; } }

        /// <summary>
        /// Shared by all BattleUnit instances, so ids stay unique across units until the counter
        /// wraps.
        /// </summary>
        protected static long InstanceIdValue = 0;
        /// <summary>
        /// Returns the next id, starting at 1. On reaching long.MaxValue it restarts at 1, so 0 is
        /// never returned.
        /// </summary>
        protected static long createInstanceId()
        {
            InstanceIdValue++;
            if (long.MaxValue <= InstanceIdValue)
            {
                InstanceIdValue = 1;
            }
            return InstanceIdValue;
        }

        /// <summary>
        /// League units take the league path and ignore the argument. Otherwise the list is rebuilt
        /// from data only when skillGroupIdList is empty; a non-empty list leaves _skillList as it
        /// was. New entries get level 0 and passedTime equal to their base cooltime, so they can be
        /// ready at once.
        /// </summary>
        protected virtual void initSkill(List<int> skillGroupIdList)
        {
            if (LeagueUnit != null)
            {
                InitLeagueSkills();
                return;
            }
            _skillUpdate = false;
            if (0 == skillGroupIdList.Count)
            {
                _skillList.Clear();
                var skillDatas = DataGame.Instance.CommonData.GetSkillDatas(this.Type);

                if (null != skillDatas)
                {
                    for (int i = 0; i < skillDatas.Count; i++)
                    {
                        // ElementAt on a dictionary walks the enumeration from the start on every
                        // call.
                        var item = skillDatas.ElementAt(i);

                        var id = item.Key;
                        var skillDataList = item.Value;

                        for (int j = 0; j < skillDataList.Count; j++)
                        {
                            var skillData = skillDataList[j];

                            // Both ends of the creature id range are inclusive; a range of 100 to
                            // 105 covers creatures 100 and 105.
                            if (_creatureId >= skillData.CreatureStartId && skillData.CreatureEndId >= _creatureId)
                            {
                                SkillInfo skillInfo = new SkillInfo
                                {
                                    skillData = skillData,
                                    passedTime = skillData.Cooltime,
                                    level = 0,
                                    activated = false,
                                    skillInstanceId = 0L
                                };

                                if (!_skillList.ContainsKey(skillData.GroupId))
                                {
                                    _skillList.Add(skillData.GroupId, new List<SkillInfo>());
                                }
                                _skillList[skillData.GroupId].Add(skillInfo);
                            }
                        }
                    }
                }
            }
            _skillUpdate = true;
        }

        public bool IsDied()
        {
            if (CreatureState.DEAD == _state)
            {
                return true;
            }
            return false;
        }

        public virtual void ForceKill(float delay = 0.0f)
        { }

        /// <summary>
        /// Does nothing when the unit has no HP slider.
        /// </summary>
        public void SetHpBarVisible(bool visible)
        {
            if (null == _hpSlider)
            {
                return;
            }

            if (visible)
            {
                _hpSlider.Show();
            }
            else
            {
                _hpSlider.Hide();
            }
        }

        /// <summary>
        /// Percent chance from 0 to 100 to resist crowd control; the base unit resists nothing.
        /// RollElementStatus uses it only for freeze.
        /// </summary>
        public virtual double GetCCResistProb()
        { return 0.0; }

        /// <summary>
        /// A stage preset sets the separate preset timer, so cancelling presets leaves an ordinary
        /// stun running. A living unit is forced to IDLE, and a stun also shows its popup text.
        /// </summary>
        public void SetBlock(float duration, bool isStun = false, bool stagePreset = false)
        {
            if (stagePreset) _presetBlockTime = duration; else _blockTime = duration;

            if (IsDied() == false)
            {
                ChangeState(CreatureState.IDLE, true);
            }

            if (isStun)
            {
                ShowSkillEffectText(SkillEffectType.STUN);
            }
        }

        /// <summary>
        /// Blocks only normal attacks; movement and other skills continue.
        /// </summary>
        public void SetAttackBlock(float duration)
        {
            _attackBlockTime = duration;

            if (IsDied() == false)
            {
                ChangeState(CreatureState.IDLE, true);
            }
        }

        /// <summary>
        /// The preset flag marks the dash so CancelStagePresetStatus can return the unit to IDLE.
        /// This asks for MOVE without checking IsDied.
        /// </summary>
        public void SetDash(float duration, bool stagePreset = false)
        {
            if (stagePreset) { _presetBlockTime = duration; _presetDash = true; }
            else _blockTime = duration;
            ChangeState(CreatureState.MOVE);
        }

        /// <summary>
        /// Places the unit so that its collider center lands on pos in local space. The scaled
        /// collider offset is subtracted, and z keeps its current value.
        /// </summary>
        public void ResetPos(Vector3 pos)
        {
            var currentPos = transform.localPosition;
            currentPos.x = pos.x;
            currentPos.y = pos.y;

            currentPos.x = currentPos.x - _box2DOffset.x;
            currentPos.y = currentPos.y - _box2DOffset.y;

            transform.localPosition = currentPos;
        }

        /// <summary>
        /// True while a stage-preset dash is running.
        /// </summary>
        private bool _presetDash;

        /// <summary>
        /// Damage and hit hooks do nothing here; subclasses handle them.
        /// </summary>
        public virtual void SetDamage(double damage, DamageType type, CreatureType ownerType, int upperCriticalNo, SkillEffectType effectType = SkillEffectType.NONE, bool skillCritical = false, bool damageHide = false, ElementType element = ElementType.NONE)
        { }
        public virtual void Attacked()
        { }

        /// <summary>
        /// Raises current Hp, capped at max Hp, and returns the amount actually gained. For
        /// example, max 100, current 90 and a heal of 25 give Hp 100 and return 10. Non-positive
        /// heals, and any heal during a league timeout, return 0 without changing Hp.
        /// </summary>
        public double Heal(double heal)
        {
            if (heal <= 0.0) return 0.0;
            if (Battle.Instance != null && Battle.Instance.LeagueTimeout) return 0.0;
            var prev = _playBattleParam.Hp;
            _playBattleParam.Hp += heal;
            if (_battleParam.Hp < _playBattleParam.Hp) _playBattleParam.Hp = _battleParam.Hp;
            return Math.Max(0.0, _playBattleParam.Hp - prev);
        }

        // Dodge first, then block, both on a 0-100% scale capped at 75%.
        public bool RollDodgeBlock(out double blockMult)
        {
            // A dodged hit never rolls block. Percent values become a 0 to 9999 integer roll:
            // dodge 30 gives 3000 winning values, which is a 30% chance.
            blockMult = 1.0;
            double dodge = Math.Min(_playBattleParam.Dodge, 75.0);
            if (dodge > 0.0 && UnityEngine.Random.Range(0, 10000) < dodge * 100.0) return true;   // miss
            double block = Math.Min(_playBattleParam.Block, 75.0);
            // A successful block halves the hit through blockMult. Any value above 75 is treated
            // as 75, as with dodge.
            if (block > 0.0 && UnityEngine.Random.Range(0, 10000) < block * 100.0) blockMult = 0.5; // mitigated
            return false;
        }

        /// <summary>
        /// Fraction of the pre-defense hit that every non-dodged hit keeps.
        /// </summary>
        public const double MIN_NON_DODGED_DAMAGE_MULT = 0.1;
        // Mitigated damage never falls below this fraction of the pre-defense hit.
        public static double ApplyNonDodgedDamageFloor(double preDefenseDamage, double mitigatedDamage)
        {
            // Non-positive pre-defense damage passes the mitigated value through unchanged. For
            // example, pre-defense 200 and mitigated 5 give max(5, 20) = 20.
            if (preDefenseDamage <= 0.0) return mitigatedDamage;
            return Math.Max(mitigatedDamage, preDefenseDamage * MIN_NON_DODGED_DAMAGE_MULT);
        }

        /// <summary>
        /// Adds generic element damage to the element's own bonus; ElementDamage 10 and FireDamage
        /// 15 give 25 for fire. NONE and unlisted elements give 0.
        /// </summary>
        public static double GetElementDamagePct(BattleParameter p, ElementType e)
        {
            switch (e)
            {
                case ElementType.FIRE: return p.ElementDamage + p.FireDamage;
                case ElementType.COLD: return p.ElementDamage + p.ColdDamage;
                case ElementType.LIGHTNING: return p.ElementDamage + p.LightningDamage;
                case ElementType.CHAOS: return p.ElementDamage + p.ChaosDamage;
                default: return 0.0;
            }
        }

        /// <summary>
        /// The same sum for resistances: ElemResist plus the element's own resist. Unlisted
        /// elements give 0.
        /// </summary>
        public static double GetElementResistPct(BattleParameter p, ElementType e)
        {
            switch (e)
            {
                case ElementType.FIRE: return p.ElemResist + p.FireResist;
                case ElementType.COLD: return p.ElemResist + p.ColdResist;
                case ElementType.LIGHTNING: return p.ElemResist + p.LightningResist;
                case ElementType.CHAOS: return p.ElemResist + p.ChaosResist;
                default: return 0.0;
            }
        }

        // ---- elemental status effects ---------------------------------------
        public enum ElementStatus { CHILL, FREEZE, IGNITE, SHOCK, BLEED, COUNT }
        /// <summary>
        /// Base durations in seconds; ApplyElementStatus scales them by its multiplier and the
        /// ModSettings duration multiplier.
        /// </summary>
        public const float STATUS_CHILL_DURATION = 4.0f;
        public const float STATUS_FREEZE_DURATION = 1.5f;
        public const float STATUS_CHILL_SLOW = 0.15f;
        public const float STATUS_IGNITE_DURATION = 4.0f;
        public const float STATUS_SHOCK_DURATION = 6.0f;
        public const float STATUS_BLEED_DURATION = 7.0f;
        public const double STATUS_DMG_TAKEN_PCT = 10.0;
        /// <summary>
        /// Chance that a cold proc tries freeze instead of chill, tested against Random.value.
        /// </summary>
        public const float FREEZE_SHARE_OF_COLD_PROC = 0.25f;

        /// <summary>
        /// Remaining seconds for each status, indexed by ElementStatus; a value above zero means
        /// the status is active.
        /// </summary>
        private readonly float[] _statusRemain = new float[(int)ElementStatus.COUNT];
        /// <summary>
        /// The same timers for stage-preset statuses, kept apart so CancelStagePresetStatus can
        /// drop only these.
        /// </summary>
        private readonly float[] _presetStatusRemain = new float[(int)ElementStatus.COUNT];

        public bool HasElementStatus(ElementStatus s) { return _statusRemain[(int)s] > 0f || _presetStatusRemain[(int)s] > 0f; }

        /// <summary>
        /// Checks ModSettings immunity for this unit type first, then does nothing for a dead unit.
        /// CHILL has no case of its own and takes the default branch, which gives it
        /// STATUS_IGNITE_DURATION. For example, a freeze with durationMult 2 and a settings
        /// multiplier of 1 lasts 3 seconds.
        /// </summary>
        public void ApplyElementStatus(ElementStatus s, float durationMult = 1f, bool stagePreset = false)
        {
            if (BrateBex.ModSettings.IsHeroImmune(Type, s)) return;
            durationMult *= BrateBex.ModSettings.StatusDurationMult;
            if (IsDied()) return;
            float duration;
            switch (s)
            {
                case ElementStatus.FREEZE: duration = STATUS_FREEZE_DURATION; break;
                case ElementStatus.IGNITE: duration = STATUS_IGNITE_DURATION; break;
                case ElementStatus.SHOCK: duration = STATUS_SHOCK_DURATION; break;
                case ElementStatus.BLEED: duration = STATUS_BLEED_DURATION; break;
                default: duration = STATUS_IGNITE_DURATION; break;
            }
            duration *= durationMult;
            var slots = stagePreset ? _presetStatusRemain : _statusRemain;
            // Refresh, never stack.
            if (slots[(int)s] < duration) slots[(int)s] = duration;
            // A freeze also sets the matching block timer, but only when that lengthens it, so a
            // longer stun already running is kept.
            if (ElementStatus.FREEZE == s)
            {
                // Freeze also blocks the unit for its duration.
                if (duration > (stagePreset ? _presetBlockTime : _blockTime))
                    SetBlock(duration, false, stagePreset);
            }
        }

        /// <summary>
        /// Rolls whether an element hit applies its status. ForceStatusProc raises the chance to
        /// 100, and a chance of 100 or more skips the roll. A cold proc splits between freeze and
        /// chill, and a freeze stopped by CC resist applies nothing. Chaos never applies a status,
        /// while NONE and any unlisted element apply bleed.
        /// </summary>
        public void RollElementStatus(ElementType element, int statusProb, float durationMult = 1f, bool stagePreset = false)
        {
            if (BrateBex.ModSettings.ForceStatusProc) statusProb = 100;
            if (statusProb <= 0 || IsDied()) return;
            if (statusProb < 100 && UnityEngine.Random.Range(0f, 100f) >= statusProb) return;
            switch (element)
            {
                case ElementType.FIRE: ApplyElementStatus(ElementStatus.IGNITE, durationMult, stagePreset); break;
                case ElementType.COLD:
                    if (UnityEngine.Random.value < FREEZE_SHARE_OF_COLD_PROC)
                    {
                        double ccResist = GetCCResistProb();
                        // A CC resist of 100 or more always stops the freeze. Between 0 and 100 it
                        // stops it with that percent chance, so 40 stops 40% of freezes.
                        if (100.0 <= ccResist || (0.0 < ccResist && UnityEngine.Random.Range(0f, 100f) < ccResist)) break;
                        ApplyElementStatus(ElementStatus.FREEZE, durationMult, stagePreset);
                    }
                    else ApplyElementStatus(ElementStatus.CHILL, durationMult, stagePreset);
                    break;
                case ElementType.LIGHTNING: ApplyElementStatus(ElementStatus.SHOCK, durationMult, stagePreset); break;
                case ElementType.CHAOS: break;
                default: ApplyElementStatus(ElementStatus.BLEED, durationMult, stagePreset); break;
            }
        }

        /// <summary>
        /// Adds the ModSettings bonus once for each active status among ignite, shock and bleed, so
        /// all three together give three times the bonus. Chill and freeze add nothing.
        /// </summary>
        public double GetStatusDamageTakenPct()
        {
            double pct = 0.0;
            if (HasElementStatus(ElementStatus.IGNITE)) pct += BrateBex.ModSettings.StatusDamageBonusPct;
            if (HasElementStatus(ElementStatus.SHOCK)) pct += BrateBex.ModSettings.StatusDamageBonusPct;
            if (HasElementStatus(ElementStatus.BLEED)) pct += BrateBex.ModSettings.StatusDamageBonusPct;
            return pct;
        }

        /// <summary>
        /// Attack-speed factor read by checkSkillActivation; it is 1 when the unit is not chilled.
        /// </summary>
        public float GetChillSpeedMult()
        {
            return HasElementStatus(ElementStatus.CHILL) ? BrateBex.ModSettings.ChillSpeedMult : 1f;
        }

        /// <summary>
        /// Counts down only timers still above zero. A timer can end slightly below zero, which
        /// HasElementStatus treats as inactive.
        /// </summary>
        protected void tickElementStatus(float dt)
        {
            for (int i = 0; i < _statusRemain.Length; i++)
            {
                if (_statusRemain[i] > 0f) _statusRemain[i] -= dt;
                if (_presetStatusRemain[i] > 0f) _presetStatusRemain[i] -= dt;
            }
        }

        /// <summary>
        /// Clears both normal and preset statuses, plus the preset block and dash. It leaves
        /// _blockTime alone, so an ordinary stun survives.
        /// </summary>
        public void ClearElementStatus()
        {
            for (int i = 0; i < _statusRemain.Length; i++) _statusRemain[i] = _presetStatusRemain[i] = 0f;
            _presetBlockTime = 0f;
            _presetDash = false;
        }

        /// <summary>
        /// Drops only stage-preset statuses and the preset block time. A preset dash is ended by
        /// forcing a living unit back to IDLE.
        /// </summary>
        public void CancelStagePresetStatus()
        {
            for (int i = 0; i < _presetStatusRemain.Length; i++) _presetStatusRemain[i] = 0f;
            _presetBlockTime = 0f;
            if (_presetDash && !IsDied()) ChangeState(CreatureState.IDLE, true);
            _presetDash = false;
        }

        /// <summary>
        /// The base version ignores the request; SetBlock and the other callers rely on subclasses
        /// to apply state changes.
        /// </summary>
        public virtual void ChangeState(CreatureState newState, bool forceState = false)
        { }

        protected virtual void PlayAttackAnim(int skillId)
        { }

        /// <summary>
        /// World-space center of the collider, using the offset already scaled in calculateBox2D.
        /// </summary>
        public Vector3 getCenterPos()
        {
            Vector3 centerPos = transform.position;
            centerPos.x += _box2DOffset.x;
            centerPos.y += _box2DOffset.y;
            return centerPos;
        }

        /// <summary>
        /// Shows a floating label for an effect, skipped when client stored flag 0 is false. The
        /// text key is TEXT_EFFECT_ followed by the enum name, and stun text sits a tenth of the UI
        /// height higher than other labels.
        /// </summary>
        public void ShowSkillEffectText(SkillEffectType effectType)
        {
            if (false == SingletonObject<DataGame>.Instance.clientStoredData.ReservedBoolValues[0])
                return;

            var offsetRate = 0.8f;
            if (SkillEffectType.STUN == effectType)
            {
                offsetRate += 0.1f;
            }

            var centerPos = getCenterPos();
            var textPos = new Vector3(centerPos.x, centerPos.y + _uiHeight * offsetRate, 0.0f);
            var text = string.Format("{0}{1}", "TEXT_EFFECT_", effectType.ToString());
            Popup.TextNotify(SingletonObject<DataText>.Instance.GetText(text), textPos);
        }

        /// <summary>
        /// Gated by client stored flag 2. Takes a pooled effect under the battle effect parent and
        /// converts a point near the top of the unit to UI space. It resets alpha and scale so a
        /// reused object starts opaque at normal size, returns the object to the pool after 0.7
        /// seconds and plays the critical sound.
        /// </summary>
        protected void showCriticalEffect()
        {
            if (false == SingletonObject<DataGame>.Instance.clientStoredData.ReservedBoolValues[2])
                return;

            GameObject effect = SingletonObject<ObjectPool>.Instance.GetObject("CriticalEffect", SingletonObject<Battle>.Instance.effectParent.transform, true);
            if (null != effect)
            {
                var centerPos = getCenterPos();
                var effectPos = new Vector3(centerPos.x, centerPos.y + _uiHeight * 0.95f, 0.0f);
                RectTransform effectTr = (RectTransform)effect.transform;
                effectTr.anchoredPosition3D = SingletonObject<DataGame>.Instance.WorldToUI(SingletonObject<Battle>.Instance.effectParent.worldCamera, (RectTransform)SingletonObject<Battle>.Instance.effectParent.transform, effectPos);
                effectTr.localScale = Vector3.one;

                Image img = effectTr.GetComponent<Image>();
                Color color = img.color;
                color.a = 1.0f;
                img.color = color;
                img.transform.localScale = Vector3.one;

                SingletonObject<ObjectPool>.Instance.ReleaseObject(effect, 0.7f);

                SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_EFFECT_CRITICAL", SfxBus.BATTLE);
            }
        }

        /// <summary>
        /// Returns the first entry of the group, or null if the group is missing. It finds the
        /// group by scanning entries in order rather than by key lookup.
        /// </summary>
        public SkillInfo GetSkillInfo(int skillGroupId)
        {
            for (int i = 0; i < _skillList.Count; i++)
            {
                var skill = _skillList.ElementAt(i);
                if (skill.Key == skillGroupId)
                {
                    return skill.Value[0];
                }
            }
            return null;
        }

        /// <summary>
        /// One active timed effect; the expired flag marks it for removal by
        /// CheckExpiredSkillEffect.
        /// </summary>
        public class SkillEffectInfo
        {
            public SkillEffectType effectType;
            public double effectValue;
            public long sourceSkillInstanceId;
            public CreatureType damageMeterType;
            public int damageMeterGroupId = -1;
            public bool expired;
        }

        /// <summary>
        /// Replaces rather than stacks: every effect of the same type is detached first, whatever
        /// its source. The new one is then added under the list lock and its popup text is shown.
        /// </summary>
        public void AttachSkillEffect(SkillEffectType effectType, double effectValue,
            long sourceSkillInstanceId = 0L, CreatureType damageMeterType = CreatureType.NONE,
            int damageMeterGroupId = -1)
        {
            DetachSkillEffect(effectType);
            var info = new SkillEffectInfo
            {
                effectType = effectType,
                effectValue = effectValue,
                sourceSkillInstanceId = sourceSkillInstanceId,
                damageMeterType = damageMeterType,
                damageMeterGroupId = damageMeterGroupId,
                expired = false
            };
            lock (_skillEffectList) _skillEffectList.Add(info);
            ShowSkillEffectText(effectType);
        }

        /// <summary>
        /// Returns the first effect of that type, or null when there is none or the list itself is
        /// null.
        /// </summary>
        public SkillEffectInfo GetSkillEffect(SkillEffectType type)
        {
            if (null == _skillEffectList) return null;
            foreach (var info in _skillEffectList)
            {
                if (info.effectType == type)
                {
                    return info;
                }
            }
            return null;
        }

        /// <summary>
        /// Removes expired entries one at a time. Each pass removes the first expired entry,
        /// rescans, and repeats until none is left; breaking right after RemoveAt avoids walking
        /// the list with shifted indices.
        /// </summary>
        public void CheckExpiredSkillEffect()
        {
            bool hadExpired;
            do
            {
                for (int i = 0; i < _skillEffectList.Count; i++)
                {
                    if (_skillEffectList[i].expired)
                    {
                        lock (_skillEffectList) _skillEffectList.RemoveAt(i);
                        break;
                    }
                }
                hadExpired = true;
                for (int i = 0; i < _skillEffectList.Count; i++)
                {
                    if (_skillEffectList[i].expired) { hadExpired = false; break; }
                }
            } while (false == hadExpired);
        }

        /// <summary>
        /// A source id of 0 expires every effect of the type, while a non-zero id expires only
        /// effects from that skill instance. Entries are only flagged inside the foreach and
        /// removed afterwards, because removing while enumerating a List throws.
        /// </summary>
        public void DetachSkillEffect(SkillEffectType type, long sourceSkillInstanceId = 0L)
        {
            foreach (SkillEffectInfo info in _skillEffectList)
            {
                if (info.effectType == type)
                {
                    if (0L == sourceSkillInstanceId || info.sourceSkillInstanceId == sourceSkillInstanceId)
                    {
                        info.expired = true;
                    }
                }
            }
            CheckExpiredSkillEffect();
        }

        public void ClearSkillEffect()
        { lock (_skillEffectList) _skillEffectList.Clear(); }

        /// <summary>
        /// Caches the collider offset and size, scaled by the unit's local scale, and derives the
        /// popup height from them. The height is size.y plus 0.1/size.y, or minus it when size.y is
        /// 1 or more: 0.5 gives 0.7 and 2 gives 1.95. Bosses in dungeon battles take 90% of that
        /// height.
        /// </summary>
        protected void calculateBox2D()
        {
            _box2DOffset = transform.GetComponent<BoxCollider2D>().offset;
            _box2DSize = transform.GetComponent<BoxCollider2D>().size;

            _box2DOffset.x *= gameObject.transform.localScale.x;
            _box2DOffset.y *= gameObject.transform.localScale.y;

            _box2DSize.x *= gameObject.transform.localScale.x;
            _box2DSize.y *= gameObject.transform.localScale.y;

            float height = (1.0f / _box2DSize.y) * 0.1f;
            if (1.0f <= _box2DSize.y)
            {
                height = height * -1.0f;
            }
            _uiHeight = _box2DSize.y + height;

            if (BattleContentsType.DUNGEON == SingletonObject<Battle>.Instance.BattleContentsType &&
                CreatureType.BOSS == Type)
            {
                _uiHeight *= 0.9f;
            }
        }

        /// <summary>
        /// Units tagged Monster target Character. Every other tag, Untagged included, is treated as
        /// Character and targets Monster.
        /// </summary>
        public void SetTag()
        {
            if (true == gameObject.CompareTag("Monster"))
            {
                _myTag = "Monster";
                _targetTag = "Character";
            }
            else
            {
                _myTag = "Character";
                _targetTag = "Monster";
            }
        }

        public string GetTargetTag()
        {
            return _targetTag;
        }

        /// <summary>
        /// Self and all-ally skills look up this unit's own tag; every other target kind looks up
        /// the opposing tag.
        /// </summary>
        public string GetTargetTagForSkill(SkillInfo skillInfo)
        {
            string targetTag = _myTag;

            if (skillInfo.skillData.Target != SkillTarget.MYSELF &&
                skillInfo.skillData.Target != SkillTarget.ALL_ALLIES)
            {
                targetTag = _targetTag;
            }

            return targetTag;
        }

        /// <summary>
        /// Per-update decision step. Dead units, HAPPY units and untagged non-alter-ego units do
        /// nothing, and APPEAR turns into IDLE for one call. With no opponents registered, or none
        /// alive, the unit idles. While skills are being rebuilt it waits; otherwise it refreshes
        /// _livingTargets and hands over to checkAvailableSkill.
        /// </summary>
        protected void behavior()
        {
            if (IsDied())
                return;
            if (CreatureState.HAPPY == State)
                return;
            if (IsAlterEgo == false && gameObject.CompareTag("Untagged"))
                return;
            if (CreatureState.APPEAR == State)
            {
                ChangeState(CreatureState.IDLE);
                return;
            }

            if (SingletonObject<Battle>.Instance.GetBattleUnitCount(GetTargetTag()) == 0)
            {
                ChangeState(CreatureState.IDLE);
                return;
            }

            if (_skillUpdate == false)
                return;

            // Cleared first because getLivingTargetList appends to the list.
            _livingTargets.Clear();
            if (getLivingTargetList(_targetTag, _livingTargets) == 0)
            {
                ChangeState(CreatureState.IDLE);
                return;
            }

            checkAvailableSkill();
        }

        /// <summary>
        /// Subclasses return true to turn on alternating normal attacks and the hit-event retry.
        /// </summary>
        protected virtual bool IsSoldierUnit { get { return false; } }

        /// <summary>
        /// Alternation needs a soldier unit with more than one normal-attack entry; otherwise entry
        /// 0 is always used.
        /// </summary>
        private bool alternatesNormalAtk(List<SkillInfo> list)
        {
            return IsSoldierUnit && null != list && 1 < list.Count;
        }

        /// <summary>
        /// Starts a normal attack when a target is in range, and with FreezeEnemies set, non-hero
        /// types never attack. The swing is the counter modulo the entry count, so counter 5 with 2
        /// entries picks entry 1. With no target in range and no manual movement, the unit walks to
        /// the closest enemy if it is within sight range, and idles otherwise.
        /// </summary>
        private void checkNormalAttack()
        {
            if (BrateBex.ModSettings.FreezeEnemies && !(Type >= CreatureType.HERO_SWORDMAN && Type <= CreatureType.HERO_THIEF)) return;
            if (CreatureState.ATTACK == State)
                return;

            // Requires group 0 to exist in _skillList.
            List<SkillInfo> normalAtkList = _skillList[0];
            int swing = alternatesNormalAtk(normalAtkList) ? _normalAtkCounter % normalAtkList.Count : 0;

            if (getAttackTargets(normalAtkList[swing]))
            {
                // The attack block is checked only after the target search, so _closestEnemy is
                // still refreshed while blocked.
                if (0.0f < _attackBlockTime)
                {
                    return;
                }

                // CON_IGNORE gives a chance equal to its value, from 0 to 1, to skip the attack
                // and block normal attacks for one second.
                var skillEffectInfo = GetSkillEffect(SkillEffectType.CON_IGNORE);
                if (null != skillEffectInfo)
                {
                    var rand = UnityEngine.Random.Range(0.0f, 1.0f);
                    if (rand < skillEffectInfo.effectValue)
                    {
                        SetAttackBlock(1.0f);
                        return;
                    }
                }

                ChangeState(CreatureState.ATTACK);
                // The swing is stored before the counter advances, so the hit event later uses the
                // entry that was animated.
                _normalAtkSwing = swing;
                if (alternatesNormalAtk(normalAtkList)) _normalAtkCounter++;

                PlayAttackAnim(normalAtkList[swing].skillData.GroupId);

                // Restarts this entry's cooldown from zero.
                normalAtkList[swing].passedTime = 0f;
            }
            else if (false == _manualMovement)
            {
                if (null != _closestEnemy)
                {
                    if (Vector2.Distance(getCenterPos(), _closestEnemy.getCenterPos()) <= GetSightRange())
                    {
                        _targetPos = _closestEnemy.getCenterPos();
                        updateDirection();
                        ChangeState(CreatureState.MOVE);
                    }
                    else
                    {
                        ChangeState(CreatureState.IDLE);
                    }
                }
            }
        }

        protected virtual float GetSightRange() { return float.MaxValue; }

        /// <summary>
        /// Collects targets whose horizontal extent overlaps this unit's box, widened on each side
        /// by the skill's effective cast range plus extraRange; only x extents are compared. For
        /// example, own center x 0, width 2 and range 3 reach from -4 to 4, so an enemy of width 1
        /// centered at 4.4 (3.9 to 4.9) is taken. The closest living target is recorded regardless
        /// of range, with ties going to the later one. Returns true if any target is in range.
        /// </summary>
        protected bool getAttackTargets(SkillInfo skillInfo, float extraRange = 0.0f)
        {
            float closestDistanceFromEnemy = float.MaxValue;
            _closestEnemy = null;
            _targetUnits.Clear();

            Vector3 centerPos = getCenterPos();

            float range = SkillDomainRules.EffectiveCastRange(skillInfo.skillData, PlayBattleParam.SkillArea) + extraRange;

            foreach (var enemy in _livingTargets)
            {
                if (false == enemy.IsDied())
                {
                    Vector3 enemyCenterPos = enemy.getCenterPos();
                    float distanceFromEnemy = Vector2.Distance(centerPos, enemyCenterPos);
                    if (distanceFromEnemy <= closestDistanceFromEnemy)
                    {
                        _closestEnemy = enemy;
                        closestDistanceFromEnemy = distanceFromEnemy;
                    }

                    Vector2 tgtMyPoint = new Vector2(centerPos.x - _box2DSize.x * 0.5f - range, centerPos.y - _box2DSize.y * 0.5f - range);
                    Vector2 tgtMyPoint2 = new Vector2(centerPos.x + _box2DSize.x * 0.5f + range, centerPos.y + _box2DSize.y * 0.5f + range);


                    Vector2 tgtEnemyPoint = new Vector2(enemyCenterPos.x - enemy.Box2DSize.x * 0.5f, enemyCenterPos.y - enemy.Box2DSize.y * 0.5f);
                    Vector2 tgtEnemyPoint2 = new Vector2(enemyCenterPos.x + enemy.Box2DSize.x * 0.5f, enemyCenterPos.y + enemy.Box2DSize.y * 0.5f);


                    if (tgtMyPoint2.x < tgtEnemyPoint.x)
                    {
                        continue;
                    }

                    if (tgtEnemyPoint2.x < tgtMyPoint.x)
                    {
                        continue;
                    }

                    _targetUnits.Add(enemy);
                }
            }

            // Sorts ascending by each target's stored DistanceFromEnemy, not by the distance
            // computed above.
            _targetUnits.Sort((a, b) =>
            {
                if (a.DistanceFromEnemy > b._distanceFromEnemy)
                    return 1;
                else if (a._distanceFromEnemy < b.DistanceFromEnemy)
                    return -1;

                return 0;
            });

            return 0 < _targetUnits.Count;
        }


        public enum AnimationEventType
        {
            HIT,
            SHOOT
        }

        public struct AnimationEvent
        {
            public AnimationEventType eventType;
            public string param;
            public int index;
        }


        /// <summary>
        /// Written by HitEvent and ShootEvent and drained by updateAnimationEvent; ConcurrentQueue
        /// allows enqueuing without a lock.
        /// </summary>
        protected ConcurrentQueue<AnimationEvent> _animationEventQueue = new ConcurrentQueue<AnimationEvent>();

        /// <summary>
        /// Only queues the event; the hit is applied when updateAnimationEvent runs.
        /// </summary>
        public void HitEvent(string param)
        {
            AnimationEvent animationEvent = new AnimationEvent
            {
                eventType = AnimationEventType.HIT,
                param = param
            };

            _animationEventQueue.Enqueue(animationEvent);
        }

        /// <summary>
        /// Queues the shoot index for executeShootEvent.
        /// </summary>
        public void ShootEvent(int index)
        {
            AnimationEvent animationEvent = new AnimationEvent
            {
                eventType = AnimationEventType.SHOOT,
                index = index
            };

            _animationEventQueue.Enqueue(animationEvent);
        }

        /// <summary>
        /// The param "end" finishes the attack: the unit goes IDLE with a 0.1 second block. Any
        /// other param applies the hit with the swing chosen at attack start, looking targets up
        /// again at this moment. A non-soldier with nothing in range drops the hit; a soldier
        /// retries once with COMBO_GRACE_RANGE and goes IDLE if that also fails.
        /// </summary>
        private void executeHitEvent(string param)
        {
            if (IsDied())
                return;

            if (true == param.Equals("end"))
            {
                ChangeState(CreatureState.IDLE);
                SetBlock(0.1f);
                return;
            }

            List<SkillInfo> normalAtkList = _skillList[0];
            int hitSwing = alternatesNormalAtk(normalAtkList) ? _normalAtkSwing : 0;
            // Falls back to entry 0 if the stored swing is outside the current list.
            if (hitSwing < 0 || hitSwing >= normalAtkList.Count) hitSwing = 0;
            if (getAttackTargets(normalAtkList[hitSwing]))
            {
                createSkill(_targetUnits, normalAtkList[hitSwing]);
            }
            else if (IsSoldierUnit)
            {
                // Retry once with a little extra reach before giving up the swing.
                if (getAttackTargets(normalAtkList[hitSwing], COMBO_GRACE_RANGE))
                {
                    createSkill(_targetUnits, normalAtkList[hitSwing]);
                }
                else
                {
                    ChangeState(CreatureState.IDLE);
                }
            }
        }

        /// <summary>
        /// Picks the swing. Alternating soldiers reuse the stored swing; other units use the given
        /// index only if that entry's action is SHOOT, and entry 0 otherwise. For example, index 1
        /// with entry 1 of action SHOOT fires entry 1, while index 3 with two entries fires entry
        /// 0.
        /// </summary>
        private void executeShootEvent(int index)
        {
            if (IsDied())
                return;

            List<SkillInfo> normalAtkList = _skillList[0];
            int shootSwing;
            if (alternatesNormalAtk(normalAtkList)) shootSwing = _normalAtkSwing;
            else
            {
                shootSwing = 0;
                for (int i = 0; i < normalAtkList.Count; i++)
                {
                    if (SkillActionType.SHOOT == normalAtkList[i].skillData.ActionType
                        && i == index)
                    {
                        shootSwing = i;
                        break;
                    }
                }
            }
            if (shootSwing < 0 || shootSwing >= normalAtkList.Count) shootSwing = 0;
            // The result is ignored; with no targets, createSkill spawns nothing because its loop
            // stops on an empty list.
            getAttackTargets(normalAtkList[shootSwing]);
            createSkill(_targetUnits, normalAtkList[shootSwing]);
        }

        /// <summary>
        /// Regen and the status countdown run every physics step, even while blocked. Only move
        /// waits until both block timers are zero or less.
        /// </summary>
        protected void FixedUpdate()
        {
            updateHpRegen();
            tickElementStatus(UnityEngine.Time.fixedDeltaTime);
            if (_blockTime > 0.0f || _presetBlockTime > 0f)
            {
                return;
            }
            move();
        }

        /// <summary>
        /// Fractional healing carried across physics steps until it reaches at least 1 HP.
        /// </summary>
        private double _hpRegenAccum;
        /// <summary>
        /// Regenerates HpRegen percent of max Hp per second while below max. For example, max 1000,
        /// HpRegen 0.5 and a 0.02 s step add 0.1 per step, so about every ten steps roughly 1 HP is
        /// healed and the accumulator resets. A league timeout discards the accumulator.
        /// </summary>
        private void updateHpRegen()
        {
            if (Battle.Instance != null && Battle.Instance.LeagueTimeout) { _hpRegenAccum = 0.0; return; }
            if (IsDied()) return;
            double regenPerSec = _playBattleParam.HpRegen;
            if (regenPerSec <= 0.0) return;
            if (_battleParam.Hp <= _playBattleParam.Hp) return;
            _hpRegenAccum += _battleParam.Hp * regenPerSec * 0.01 * UnityEngine.Time.fixedDeltaTime;
            if (_hpRegenAccum >= 1.0) { Heal(_hpRegenAccum); _hpRegenAccum = 0.0; }
        }

        /// <summary>
        /// Drains queued events in arrival order, including any added while draining.
        /// </summary>
        protected void updateAnimationEvent()
        {
            if (0 == _animationEventQueue.Count)
            {
                return;
            }

            while (true)
            {
                if (false == _animationEventQueue.TryDequeue(out var animationEvent))
                {
                    break;
                }

                switch (animationEvent.eventType)
                {
                    case AnimationEventType.HIT:
                        executeHitEvent(animationEvent.param);
                        break;

                    case AnimationEventType.SHOOT:
                        executeShootEvent(animationEvent.index);
                        break;
                }
            }
        }

        protected virtual void move()
        {
        }

        protected virtual void updateDirection()
        {
        }

        /// <summary>
        /// Per-logic random delays for automatic mechanic support skills. A value of 0 means the
        /// delay has run out, and the next check arms a new one.
        /// </summary>
        protected Dictionary<SkillEffectType, float> _autoSkillDelay = new Dictionary<SkillEffectType, float>();
        protected Vector3 _targetPos = Vector3.zero;
        protected Vector2 _box2DSize = Vector2.zero;
        protected Vector2 _box2DOffset = Vector2.zero;

        /// <summary>
        /// Adds value times each group's base cooltime to its first entry's passed time. A value of
        /// 0.2 with cooltime 10 brings the skill 2 seconds closer to ready, and a negative value
        /// pushes it back.
        /// </summary>
        public void changeSkillCooltime(float value)
        {
            if (null != _skillList)
            {
                foreach (var skill in _skillList)
                {
                    skill.Value[0].passedTime += (skill.Value[0].skillData.Cooltime * value);
                }
            }
        }

        /// <summary>
        /// Spawns the skill once per slot, up to SpawnCount, and stops when targets run out.
        /// Enemy-targeting random skills pick random targets; all others take the list in order.
        /// Dead targets use up a slot without spawning. When any spawn succeeds, the cooldown
        /// restarts with a head start instead of from zero.
        /// </summary>
        protected void createSkill(List<BattleUnit> targets, SkillInfo skillInfo)
        {
            var targetTag = GetTargetTagForSkill(skillInfo);

            BattleUnit target = null;
            // Targets already picked by random targeting during this call.
            List<BattleUnit> targetedList = new List<BattleUnit>();

            bool activated = false;
            int targetIndex = 0;
            for (int spawnIndex = 0; spawnIndex < skillInfo.skillData.SpawnCount; spawnIndex++)
            {
                // targetIndex grows on every slot, random ones included, so the number of spawns
                // never exceeds the target count.
                if (targets.Count <= targetIndex)
                {
                    break;
                }

                if (skillInfo.skillData.Target != SkillTarget.MYSELF &&
                    skillInfo.skillData.Target != SkillTarget.ALL_ALLIES)
                {
                    targetTag = _targetTag;

                    if (SkillTarget.RANDOM_ENEMY == skillInfo.skillData.Target)
                    {
                        // Makes up to 100 random draws looking for a target not yet picked; if
                        // every draw repeats, the last one is used.
                        for (int i = 0; i < 100; ++i)
                        {
                            target = targets.ElementAt(UnityEngine.Random.Range(0, targets.Count));

                            bool ok = true;
                            foreach (var each in targetedList)
                            {
                                if (each.InstanceId == target.InstanceId)
                                {
                                    ok = false;
                                }
                            }

                            if (ok)
                            {
                                break;
                            }
                        }

                        targetedList.Add(target);
                    }
                    else
                    {
                        target = targets.ElementAt(targetIndex);
                    }


                    // If the target invalidates skills and this skill carries
                    // INVALIDATED_INVALIDATION, the whole call returns at once, with no further
                    // spawns and no cooldown reset.
                    if (target.CheckSkillInvalidation())
                    {
                        for (int i = 0; i < skillInfo.skillData.EffectList.Count; i++)
                        {
                            if (SkillEffectType.INVALIDATED_INVALIDATION == skillInfo.skillData.EffectList[i])
                            {//무효화 무효화
                                return;
                            }
                        }
                    }
                }
                else
                {
                    target = targets.ElementAt(targetIndex);
                }

                targetIndex++;

                if (target.IsDied())
                {
                    continue;
                }

                long instanceId = SingletonObject<SkillManager>.Instance.CreateSkill(
                skillInfo.skillData, skillInfo.level, spawnIndex, this, target, targetTag, _isAlterEgo);

                // A positive id means SkillManager created the skill; the entry keeps the latest
                // id.
                if (0L < instanceId)
                {
                    skillInfo.activated = true;
                    activated = true;
                    skillInfo.skillInstanceId = instanceId;  // 스킬의 고유번호
                }

                // 다중 피격 금지형 스킬은 첫 대상 처리 후 종료한다.
                if (skillInfo.skillData.ConcurrentType == SkillConcurrentType.NON_CONCURRENT)
                {
                    // NON_CONCURRENT skills stop after the first slot, whether or not it spawned.
                    break;
                }
            }

            if (activated)
            {
                float cooltimeReduction = 0.0f;
                // Mechanic hero skills outside the league add the player's skill integration
                // ability.
                if (null == LeagueUnit && CreatureType.HERO_MECHANIC == skillInfo.skillData.CreatureType)
                {
                    cooltimeReduction = SingletonObject<Player>.Instance.GetSkillIntegrationLevelAbility();
                }

                // Only non-normal groups add Cdr percent and are capped at 0.5. Cdr 20 gives 0.2,
                // and with 0.35 from the mechanic bonus the 0.55 total is capped to 0.5.
                if (0 != skillInfo.skillData.GroupId)
                {
                    cooltimeReduction += (float)(_playBattleParam.Cdr * 0.01);

                    if (cooltimeReduction > 0.5f)
                    {
                        cooltimeReduction = 0.5f;
                    }
                }

                // The reduction works as a head start: passedTime begins at the adjusted cooltime
                // times the reduction. A cooltime of 10 with reduction 0.3 starts at 3, leaving 7
                // seconds. For normal attacks of non-mechanic units the reduction is 0, so they
                // restart from zero.
                skillInfo.passedTime = BrateBex.ModSettings.GetAdjustedCooltime(skillInfo.skillData.Cooltime, this, skillInfo) * cooltimeReduction;
            }
        }

        /// <summary>
        /// The defaults allow every skill; checkSkillActivation consults these two only for
        /// mechanic heroes.
        /// </summary>
        protected virtual bool isEquippedSkill(int skillId) { return true; }
        protected virtual bool checkSkillAuto(bool manual) { return true; }

        /// <summary>
        /// Appends living units with the tag without clearing targets, and returns the list's total
        /// count, so callers clear it first. Returns 0 without touching the list when the battle
        /// reports no units.
        /// </summary>
        protected int getLivingTargetList(string targetTag, List<BattleUnit> targets)
        {
            var count = SingletonObject<Battle>.Instance.GetBattleUnitCount(targetTag);
            if (count == 0)
            {
                return 0;
            }

            BattleUnit target = null;
            for (int i = 0; i < count; ++i)
            {
                target = SingletonObject<Battle>.Instance.GetBattleUnit(targetTag, i);
                if (null != target && false == target.IsDied())
                {
                    targets.Add(target);
                }
            }
            return targets.Count;
        }

        /// <summary>
        /// The default is no invalidation; units that override it make createSkill check for
        /// INVALIDATED_INVALIDATION.
        /// </summary>
        protected virtual bool CheckSkillInvalidation() { return false; }

        /// <summary>
        /// Decides whether a skill may fire now. Non-normal skills of mechanic heroes must be
        /// equipped and allowed by checkSkillAuto, and in automatic mode their support logic must
        /// find a reason to cast. Then the cooldown is checked against the adjusted cooltime, with
        /// normal attacks scaled by attack speed, and finally the skill's probability is rolled.
        /// Manual calls skip only the support logic.
        /// </summary>
        protected bool checkSkillActivation(SkillInfo skillInfo, bool manual)
        {
            if (0 != skillInfo.skillData.GroupId && CreatureType.HERO_MECHANIC == Type)
            {
                if (false == isEquippedSkill(skillInfo.skillData.GroupId))
                    return false;

                if (false == checkSkillAuto(manual))
                    return false;

                if (false == manual)
                {
                    bool usingLogic1 = false;
                    bool usingLogic2 = false;
                    bool usingLogic3 = false;

                    bool exist = false;
                    // Several logic flags can be set while scanning. Low party HP breaks out at
                    // once, and the checks after the loop give it priority over ally buff, then
                    // random buff.
                    for (int i = 0; i < skillInfo.skillData.EffectList.Count; i++)
                    {
                        if (SkillEffectType.LOGIC_PRIEST_LOW_PARTY_HP == skillInfo.skillData.EffectList[i])
                        {
                            usingLogic1 = true;
                            // Threshold as a fraction of max Hp: base 30 and level-up 2 at level 5
                            // give 0.40. An ally with max 1000 missing 450 Hp qualifies, as would
                            // any ally missing more than half.
                            double percentage = (skillInfo.skillData.BaseValues[i] + skillInfo.skillData.LevelUpValues[i] * skillInfo.level) * 0.0100000004f;
                            // Scans fixed slots 0 to 4 of this unit's own side.
                            for (int j = 0; j < 5; j++)
                            {
                                var unit = SingletonObject<Battle>.Instance.GetBattleUnit(_myTag, j);
                                if (null != unit && false == unit.IsDied())
                                {
                                    var hpMax = unit.BattleParam.Hp;
                                    var hpMissing = unit.BattleParam.Hp - unit.PlayBattleParam.Hp;

                                    var percent = hpMax * percentage;
                                    if ((hpMax * 0.5 < hpMissing || percent < hpMissing))
                                    {
                                        exist = true;
                                        break;
                                    }
                                }
                            }
                            break;
                        }
                        else if (SkillEffectType.LOGIC_PRIEST_ALLY_BUFF == skillInfo.skillData.EffectList[i])
                        {
                            usingLogic2 = true;
                            // Scans slots 0 to 4 of the opposing tag for any of the six effect
                            // types starting at CDR_UP.
                            for (int j = 0; j < 5; j++)
                            {
                                var unit = SingletonObject<Battle>.Instance.GetBattleUnit(_targetTag, j);
                                if (null != unit && false == unit.IsDied())
                                {
                                    for (SkillEffectType type = SkillEffectType.CDR_UP; type < SkillEffectType.CDR_UP + 6; type++)
                                    {
                                        if (null != unit.GetSkillEffect(type))
                                        {
                                            exist = true;
                                            break;
                                        }
                                    }
                                    if (exist) break;
                                }
                            }
                        }
                        else if (SkillEffectType.LOGIC_WARRIOR_RANDOM_BUFF == skillInfo.skillData.EffectList[i])
                        {
                            usingLogic3 = true;
                            // Scans slots 0 to 4 of its own side for any of the six effect types
                            // starting at AD_CRITICAL_UP.
                            for (int j = 0; j < 5; j++)
                            {
                                var unit = SingletonObject<Battle>.Instance.GetBattleUnit(_myTag, j);
                                if (null != unit && false == unit.IsDied())
                                {
                                    for (SkillEffectType type = SkillEffectType.AD_CRITICAL_UP; type < SkillEffectType.AD_CRITICAL_UP + 6; type++)
                                    {
                                        if (null != unit.GetSkillEffect(type))
                                        {
                                            exist = true;
                                            break;
                                        }
                                    }
                                    if (exist) break;
                                }
                            }
                        }
                    }

                    if (usingLogic1)
                    {
                        if (false == exist)
                        {
                            return false;
                        }
                    }
                    else if (usingLogic2)
                    {
                        if (false == exist)
                        {
                            return false;
                        }

                        // Adds a random pause before automatic casts. The first check arms 0.5 to
                        // 1.8 seconds and refuses; later checks count down by frame time and allow
                        // the cast once the pause reaches 0. The next check then finds 0 and arms
                        // a new pause.
                        if (_autoSkillDelay.ContainsKey(SkillEffectType.LOGIC_PRIEST_ALLY_BUFF))
                        {
                            if (0.0f == _autoSkillDelay[SkillEffectType.LOGIC_PRIEST_ALLY_BUFF])
                            {
                                _autoSkillDelay[SkillEffectType.LOGIC_PRIEST_ALLY_BUFF] = UnityEngine.Random.Range(0.5f, 1.8f);
                                return false;
                            }

                            _autoSkillDelay[SkillEffectType.LOGIC_PRIEST_ALLY_BUFF] -= UnityEngine.Time.deltaTime;
                            if (_autoSkillDelay[SkillEffectType.LOGIC_PRIEST_ALLY_BUFF] <= 0.0f)
                            {
                                _autoSkillDelay[SkillEffectType.LOGIC_PRIEST_ALLY_BUFF] = 0.0f;
                            }
                            else
                            {
                                return false;
                            }
                        }
                        else
                        {
                            _autoSkillDelay.Add(SkillEffectType.LOGIC_PRIEST_ALLY_BUFF, UnityEngine.Random.Range(0.5f, 1.8f));
                            return false;
                        }
                    }
                    else if (usingLogic3)
                    {
                        if (false == exist)
                        {
                            return false;
                        }

                        // The same random pause as the ally-buff logic, tracked under its own key.
                        if (_autoSkillDelay.ContainsKey(SkillEffectType.LOGIC_WARRIOR_RANDOM_BUFF))
                        {
                            if (0.0f == _autoSkillDelay[SkillEffectType.LOGIC_WARRIOR_RANDOM_BUFF])
                            {
                                _autoSkillDelay[SkillEffectType.LOGIC_WARRIOR_RANDOM_BUFF] = UnityEngine.Random.Range(0.5f, 1.8f);
                                return false;
                            }

                            _autoSkillDelay[SkillEffectType.LOGIC_WARRIOR_RANDOM_BUFF] -= UnityEngine.Time.deltaTime;
                            if (_autoSkillDelay[SkillEffectType.LOGIC_WARRIOR_RANDOM_BUFF] <= 0.0f)
                            {
                                _autoSkillDelay[SkillEffectType.LOGIC_WARRIOR_RANDOM_BUFF] = 0.0f;
                            }
                            else
                            {
                                return false;
                            }
                        }
                        else
                        {
                            _autoSkillDelay.Add(SkillEffectType.LOGIC_WARRIOR_RANDOM_BUFF, UnityEngine.Random.Range(0.5f, 1.8f));
                            return false;
                        }
                    }
                }
            }

            // The cooldown is compared with the ModSettings adjusted cooltime for this unit and
            // skill.
            float adjustedCooltime = BrateBex.ModSettings.GetAdjustedCooltime(skillInfo.skillData.Cooltime, this, skillInfo);
            // Normal attacks divide the cooltime by attack speed after AS_UP, AS_DOWN and chill.
            // Cooltime 1, speed 1.25 and AS_UP 0.2 give a speed of 1.5, so an attack is ready
            // every 0.667 seconds. A speed of zero or less allows no normal attack.
            if (0 == skillInfo.skillData.GroupId)
            {
                float attackSpeed = (float)_playBattleParam.AttackSpeed;

                var buff = GetSkillEffect(SkillEffectType.AS_UP);
                if (null != buff)
                {
                    attackSpeed = attackSpeed * (float)(1.0 + buff.effectValue);
                }

                var debuff = GetSkillEffect(SkillEffectType.AS_DOWN);
                if (null != debuff)
                {
                    double asDown = GameStruct.SkillDomainRules.SpeedDownFactor(debuff.effectValue);
                    attackSpeed = attackSpeed * (float)asDown;
                }

                attackSpeed *= GetChillSpeedMult();
                if (attackSpeed <= 0f)
                    return false;
                attackSpeed = (float)(1.0 / attackSpeed);
                adjustedCooltime *= attackSpeed;
            }

            if (skillInfo.passedTime < adjustedCooltime)
            {
                return false;
            }

            // Fire chance in percent plus PROB_UP; the skill fires only when the 0 to 100 roll is
            // below it.
            float prob = skillInfo.skillData.Prob;
            var probBuff = GetSkillEffect(SkillEffectType.PROB_UP);
            if (null != probBuff)
            {
                prob += (float)probBuff.effectValue;
            }

            float rand = UnityEngine.Random.Range(0.0f, 100.0f);
            if (prob <= rand)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Walks every skill group and tries its first entry. Group 0 goes to checkNormalAttack
        /// once its cooldown and chance pass, and alter egos use only normal attacks. Self and
        /// all-ally skills target this unit or every living ally, skipping when no ally lives;
        /// other skills need targets in cast range.
        /// </summary>
        protected virtual void checkAvailableSkill()
        {
            if (BrateBex.ModSettings.FreezeEnemies && !(Type >= CreatureType.HERO_SWORDMAN && Type <= CreatureType.HERO_THIEF)) return;

            if (null == _skillList)
            {
                return;
            }

            foreach (var skill in _skillList)
            {
                var skillInfo = skill.Value[0];

                if (false == checkSkillActivation(skillInfo, false))
                {
                    continue;
                }

                if (0 == skillInfo.skillData.GroupId)
                {
                    checkNormalAttack();
                    continue;
                }

                if (_isAlterEgo)
                {
                    continue;
                }

                if (0 < CurrentSkillForTest && CurrentSkillForTest != skillInfo.skillData.GroupId)
                {
                    continue;
                }

                SkillData skillData = skillInfo.skillData;

                if (SkillTarget.MYSELF == skillData.Target ||
                    SkillTarget.ALL_ALLIES == skillData.Target)
                {
                    // A reused list, cleared before each fill.
                    _targetsForManualSkill.Clear();
                    if (SkillTarget.MYSELF == skillData.Target)
                    {
                        _targetsForManualSkill.Add(this);
                    }
                    else
                    {
                        if (0 == getLivingTargetList(GetTargetTagForSkill(skillInfo), _targetsForManualSkill))
                        {
                            continue;
                        }
                    }

                    createSkill(_targetsForManualSkill, skillInfo);
                    continue;
                }
                else if (getAttackTargets(skillInfo))
                {
                    createSkill(_targetUnits, skillInfo);
                }
            }
        }

        /// <summary>
        /// Manual cast by group id that bypasses the automatic support logic. Only the first group
        /// whose first entry has the id is tried. Hero active skills aimed at enemies need targets
        /// in cast range, and when there are none nothing fires. Every other skill targets all
        /// living units of its tag.
        /// </summary>
        public void UseSkill(int skillId)
        {
            Dictionary<int, List<SkillInfo>>.Enumerator e = _skillList.GetEnumerator();
            while (e.MoveNext())
            {
                SkillInfo skillInfo = e.Current.Value[0];
                if (skillInfo.skillData.GroupId == skillId)
                {
                    if (false == checkSkillActivation(skillInfo, true))
                    {
                        return;
                    }

                    _targetsForManualSkill.Clear();
                    SkillData skillData = skillInfo.skillData;
                    if (skillData.CreatureType >= CreatureType.HERO_SWORDMAN && skillData.CreatureType <= CreatureType.HERO_THIEF &&
                        HeroSkillGroupRules.IsActiveGroup(skillData.GroupId) &&
                        skillData.Target != SkillTarget.MYSELF &&
                        skillData.Target != SkillTarget.ALL_ALLIES)
                    {
                        if (!getAttackTargets(skillInfo))
                            break;
                        createSkill(_targetUnits, skillInfo);
                        return;
                    }

                    if (0 == getLivingTargetList(GetTargetTagForSkill(skillInfo), _targetsForManualSkill))
                    {
                        return;
                    }

                    createSkill(_targetsForManualSkill, skillInfo);
                    return;
                }
            }
        }

        protected Dictionary<AbilityType, Dictionary<int, double>> _specialRingAbilityList = null;

        /// <summary>
        /// Returns 0 when the table, the ability type or the id is absent, so callers need no
        /// existence checks.
        /// </summary>
        public double GetSpecialRingAbility(AbilityType abilityType, int id)
        {
            if (null == _specialRingAbilityList)
            {
                return 0.0;
            }

            if (false == _specialRingAbilityList.ContainsKey(abilityType))
            {
                return 0.0;
            }

            if (false == _specialRingAbilityList[abilityType].ContainsKey(id))
            {
                return 0.0;
            }

            return _specialRingAbilityList[abilityType][id];
        }
    }
}
