/*
 * Runs the player's side of a battle unit. Init loads base battle parameters from the shared
 * creature data and builds a skill table keyed by group id from the player skill data and the
 * skill levels in the storage; allied units also subscribe to battle and skill events that rebuild
 * or reset that table. Each frame, UpdateSkill advances cooldowns and frees finished skill
 * instances, then checkAvailableSkill fires any ready skill that has targets. SetStorage has to
 * run before Init for skills to be built, because initSkill does nothing while the storage is
 * null.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using GameStruct;

namespace TordeTec
{
    public class BattlePlayer : BattleUnit
    {
        protected PartyType _partyType;
        protected PropertyStorage _storage;

        /// <summary>
        /// Only Init calls this, and only for allied units. From then on, skill level-ups and skill
        /// changes refill the table through initSkill, a battle change makes every skill ready, and
        /// a deck change restarts every cooldown.
        /// </summary>
        protected virtual void registerEvent()
        {
            Battle.BattleChangedEvent += resetBattleParam;
            Player.SkillLevelUpEvent += initSkill;
            Player.SkillChangedEvent += initSkill;
            Player.SkillDeckChangedEvent += resetSkillPassedTime;
        }

        public void SetStorage(PropertyStorage storage_)
        {
            _storage = storage_;
        }

        public virtual PropertyStorage GetStorage()
        {
            return _storage;
        }

        public virtual void Init(Battle battle_, PartyType partyType, CreatureType creatureType, int creatureId_ = 0, bool soldier = false, bool alterEgo = false)
        {
            if (partyType == PartyType.Allies)
            {
                registerEvent();
            }

            SetTag();

            _isAlterEgo = alterEgo;
            _partyType = partyType;
            _type = creatureType;
            _creatureId = creatureId_;

            _battleParam = new BattleParameter();
            _playBattleParam = new BattleParameter();
            _playContentsBattleParam = new BattleParameter();

            _specialRingAbilityList = new Dictionary<AbilityType, Dictionary<int, double>>();

            // The creature row is looked up by _creatureId, which is 0 unless the caller passes
            // one.
            var baseData = SingletonObject<DataGame>.Instance.CommonData.GetCreature(_creatureId);
            _battleParam = baseData.BattleParameter;
            _playBattleParam = baseData.BattleParameter;

            // The table has to exist before initSkill(0) runs, because that call clears it and
            // then fills it again.
            _skillList = new Dictionary<int, List<SkillInfo>>();
            initSkill(0);

            _autoSkillDelay.Clear();
        }

        /// <summary>
        /// Each group in the table is tracked only through its first entry, Value[0]; any later
        /// entries in a group are neither timed nor fired here.
        /// </summary>
        public void UpdateSkill()
        {
            if (SingletonObject<Battle>.Instance.InBattle == false)
            {
                return;
            }

            if (_skillList == null)
            {
                return;
            }

            var deltaTime = Time.deltaTime;

            foreach (KeyValuePair<int, List<SkillInfo>> group in _skillList)
            {
                var skillInfo = group.Value[0];

                // An active skill gains no cooldown time. Once SkillManager no longer knows its
                // instance, the skill is marked inactive again with its passedTime unchanged.
                if (skillInfo.activated == true)
                {
                    if (0 < skillInfo.skillInstanceId)
                    {
                        if (SingletonObject<SkillManager>.Instance.DoesSkillExist(skillInfo.skillInstanceId) == false)
                        {
                            skillInfo.skillInstanceId = 0;
                            skillInfo.activated = false;
                        }
                    }
                }
                else
                {
                    // Inactive skills accumulate frame time, so sixty frames of 0.016 s add about
                    // 0.96 s.
                    skillInfo.passedTime += deltaTime;
                }
            }

            checkAvailableSkill();
        }

        /// <summary>
        /// A skill is created only when three checks pass in turn: automatic activation is allowed,
        /// at least one living unit has the skill's target tag, and getAttackTargets picks targets
        /// with no extra range.
        /// </summary>
        protected override void checkAvailableSkill()
        {
            if (_skillList == null)
            {
                return;
            }

            foreach (KeyValuePair<int, List<SkillInfo>> group in _skillList)
            {
                var skillInfo = group.Value[0];

                if (checkSkillActivation(skillInfo, manual: false))
                {
                    // _livingTargets is a shared buffer, so it is emptied before each skill's
                    // search.
                    _livingTargets.Clear();
                    if (getLivingTargetList(GetTargetTagForSkill(skillInfo), _livingTargets) != 0)
                    {
                        if (getAttackTargets(skillInfo, extraRange: 0.0f))
                        {
                            createSkill(_targetUnits, skillInfo);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A skillId of 0 rebuilds the whole table. Any other id adds that one skill or updates its
        /// level, and nothing changes if the storage does not hold the skill.
        /// </summary>
        private void initSkill(int skillId)
        {
            if (_storage == null)
            {
                return;
            }

            if (skillId == 0)
            {
                _skillList.Clear();

                var skills = SingletonObject<DataGame>.Instance.CommonData.GetSkillDatas(CreatureType.Player);
                if (skills != null)
                {
                    for (var j = 0; j < skills.Count; j++)
                    {
                        var (key, value) = skills.ElementAt(j);
                        for (var i = 0; i < value.Count; i++)
                        {
                            var data = value[i];

                            // Entries under key 0 go in at level 0 without a storage lookup.
                            // Entries under a positive key are left out when the player does not
                            // own that skill.
                            var skillLevel = (short)0;
                            if (key > 0) {
                                var skill = GetStorage().GetSkill(CreatureType.Player, key);
                                if (skill == null) {
                                    continue;
                                }
                                skillLevel = skill.Level;
                            }

                            // passedTime starts at the full cooltime, the same value
                            // resetBattleParam restores when a battle changes.
                            var skillInfo = new SkillInfo{
                                skillData = data,
                                passedTime = data.Cooltime,
                                level = skillLevel,
                                activated = false,
                                skillInstanceId = 0
                            };

                            if (!_skillList.ContainsKey(data.GroupId))
                            {
                                _skillList.Add(data.GroupId, new List<SkillInfo>());
                            }
                            _skillList[data.GroupId].Add(skillInfo);
                        }
                    }
                }
                else
                {
                    Debug.LogError($"{name} skill information doesn't exist (creatureId:{_creatureId})");
                }
            }
            else
            {
                var skill = GetStorage().GetSkill(CreatureType.Player, skillId);
                if (skill == null) {
                    return;
                }

                var found = false;
                // skillId is looked for among the table's keys, which are group ids. If it is not
                // found, a new entry is appended to its data's group; if it is found, the existing
                // entry from GetSkillInfo takes the new level.
                for (var i = 0; i < _skillList.Count; i++)
                {
                    var (key, _) = _skillList.ElementAt(i);
                    if (key == skillId)
                    {
                        found = true;
                        break;
                    }
                }

                if (!found)
                {
                    var skillData = SingletonObject<DataGame>.Instance.CommonData.GetSkillData(CreatureType.Player, skillId);
                    var skillInfo = new SkillInfo{
                        skillData = skillData,
                        passedTime = skillData.Cooltime,
                        level = skill.Level,
                        activated = false,
                        skillInstanceId = 0
                    };

                    if (!_skillList.ContainsKey(skillData.GroupId))
                    {
                        _skillList.Add(skillData.GroupId, new List<SkillInfo>());
                    }
                    _skillList[skillData.GroupId].Add(skillInfo);
                }
                else
                {
                    var skillInfo = GetSkillInfo(skillId);
                    skillInfo.level = skill.Level;
                }
            }
        }

        /// <summary>
        /// A skill counts as equipped only if it sits in one of the first four slots of the deck
        /// picked by the user's ActionSkillDeckIndex. The result is false when that deck is
        /// missing.
        /// </summary>
        protected override bool isEquippedSkill(int skillId)
        {
            var actionSkillDeck = GetStorage().GetActionSkillDeck(GetStorage().UserProp.ActionSkillDeckIndex);
            if (actionSkillDeck == null)
            {
                return false;
            }

            var skillExists = false;
            for (var j = 0; j < 4; j++)
            {
                if (skillId == actionSkillDeck.SkillIdList[j])
                {
                    skillExists = true;
                    break;
                }
            }

            return skillExists;
        }

        /// <summary>
        /// The stored auto-skill setting matters only for automatic use by allied units. Manual
        /// use, and every unit of any other party, always passes.
        /// </summary>
        protected override bool checkSkillAuto(bool manual)
        {
            if (_partyType == PartyType.Allies &&
                manual == false &&
                SingletonObject<DataGame>.Instance.clientStoredData.AutoSkill == false)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// The battle contents type is ignored. Every group's first skill becomes ready and
        /// inactive, with no instance attached.
        /// </summary>
        private void resetBattleParam(BattleContentsType type)
        {
            foreach (var group in _skillList)
            {
                group.Value[0].passedTime = group.Value[0].skillData.Cooltime;
                group.Value[0].skillInstanceId = 0;
                group.Value[0].activated = false;
            }
        }

        /// <summary>
        /// passedTime goes to zero, so every group's first skill has to wait a full cooldown after
        /// the deck changes.
        /// </summary>
        private void resetSkillPassedTime()
        {
            foreach (var group in _skillList)
            {
                group.Value[0].passedTime = 0.0f;
                group.Value[0].skillInstanceId = 0;
                group.Value[0].activated = false;
            }
        }
    }
}
