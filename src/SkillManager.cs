/*
 * Tracks every skill created through CreateSkill in a list for iteration and in a dictionary keyed
 * by a generated instance id for lookup. CreateSkill takes a pooled object, copies the prefab's
 * transform, parents it to the target or the battle, initializes its Skill component and records
 * it in both collections. The other methods walk the list to cancel or shorten skills by owner,
 * attachment, tag or stage preset flag, and RemoveSkill drops one id from both collections. Start
 * builds the collections and subscribes RemoveAll to battle changes, which is why later methods
 * check for null; Release unsubscribes and clears them.
 */
using UnityEngine;
using System.Collections.Generic;
using System;
using GameStruct;

namespace TordeTec
{
    public class SkillManager : SingletonObject<SkillManager>
    {
        private List<Skill>                 skills;
        private Dictionary<long, Skill>     skillsById;

        /// <summary>
        /// Static and never reset here, so ids keep rising across battles and manager instances.
        /// </summary>
        protected static long InstanceIdValue;

        void Start()
        {
            Battle.BattleChangedEvent += this.RemoveAll;            

            skills = new List<Skill>();
            skillsById = new Dictionary<long, Skill>();
        }        

        protected override void PreInit() { }
        protected override void Init() { }

        protected override void Release()
        {
            Battle.BattleChangedEvent -= this.RemoveAll;

            if (null != skills)
                skills.Clear();

            if (null != skillsById)
                skillsById.Clear();
        }

        protected static long createInstanceId()
        {
            // Ids run upward from 1 and wrap back to 1 at long.MaxValue, so 0 is never issued and
            // CreateSkill can return 0 to mean failure.
            SkillManager.InstanceIdValue++;
            if (long.MaxValue <= SkillManager.InstanceIdValue)
                SkillManager.InstanceIdValue = 1;

            return SkillManager.InstanceIdValue;
        }

        public long CreateSkill( GameStruct.SkillData skillData, 
                                 int skillLevel,
                                 int skillNo,
                                 BattleUnit caster,        
                                 BattleUnit target,                                
                                 string targetTag,        
                                 bool isAlterEgo,
                                 GameStruct.CreatureType damageMeterType = GameStruct.CreatureType.NONE,
                                 int damageMeterGroupId = -1)                                       
        {
            // Copying from the prefab gives the pooled instance its authored position, rotation
            // and scale, whatever it held before.
            var prefab = TordeTec.SingletonObject<TordeTec.ResourceManager>.Instance.GetResource<GameObject>(skillData.PrefabName);
            var obj = TordeTec.SingletonObject<ObjectPool>.Instance.GetObject(skillData.PrefabName, null, true);
            if (null == obj)
                return 0;

            obj.transform.position = prefab.transform.position;
            obj.transform.rotation = prefab.transform.rotation;
            obj.transform.localScale = prefab.transform.localScale;

            // TargetAttach skills hang under the target, so target must be non-null for them; all
            // other skills go under the Battle object. Passing false keeps the copied values as
            // local ones.
            if (skillData.TargetAttach)
                obj.transform.SetParent(target.transform, false);
            else
                obj.transform.SetParent(SingletonObject<Battle>.Instance.transform, false);

            // Alter-ego casts are collapsed to zero scale after placement, so their visuals are
            // not seen.
            if (isAlterEgo)
            {
                obj.transform.localScale = new Vector3(0, 0, 0);
            }                     

            Skill skill = obj.GetComponent<Skill>();
            skill.InstanceId = createInstanceId();

            skill.Init( skillData, 
                        skillLevel,
                        skillNo,
                        caster, 
                        target, 
                        targetTag,
                        damageMeterType,
                        damageMeterGroupId );

            skills.Add(skill);
            // The id goes into both collections. RemoveSkill finds the skill through the
            // dictionary before taking it out of the list.
            skillsById.Add(skill.InstanceId, skill);

            return skill.InstanceId;
        }

        public bool DoesSkillExist(long instanceId)
        {
            return null != skillsById && skillsById.ContainsKey(instanceId);
        }

        public void RemoveAll(BattleContentsType type)
        {
            // Calls Remove on each skill by index, up to the count read before the loop. This
            // method takes nothing out of skills or skillsById itself, and it does not use the
            // battle type it receives.
            var count = skills.Count;
            for (int i = 0; i < count; i++)
            {
                skills[i].Remove();
            }
        }

        public void RemoveSkill(long instanceId)
        {
            Skill skill = null;
            // Unknown ids, and calls made before Start, are ignored. This only unregisters the
            // skill; the skill object itself is not touched here.
            bool res = null != skillsById && skillsById.TryGetValue(instanceId, out skill);
            if ( false == res)
                return;

            skillsById.Remove(instanceId);
            skills.Remove(skill);
        }

		public void CancelForLeagueTransition() {
			if (null == skills) return;
			// Iterating over a ToArray copy lets CancelForTargetRemoval change the list without
			// breaking the foreach.
			foreach (var skill in skills.ToArray())
				if (null != skill) skill.CancelForTargetRemoval();
		}

		/// <summary>
		/// Stops stage-authored effects, then clears the stage preset state of the
		/// current units and the preset summons of every character.
		/// </summary>
		public void CancelForStagePreset() {
			if (null == skills) return;
			foreach (var skill in skills.ToArray()) {
				if (null != skill && skill.IsStagePresetSkill)
					skill.CancelForTargetRemoval();
			}

			var battle = SingletonObject<Battle>.Instance;
			// Stage preset skills are cancelled in every case, but unit statuses and summons are
			// cleared only when a Battle exists and no league playback is running.
			if (null == battle || battle.HasLeaguePlayback) return;
			string[] tags = { "Character", "Monster" };
			foreach (var tag in tags)
				for (int i = 0; i < battle.GetBattleUnitCount(tag); i++)
					battle.GetBattleUnit(tag, i)?.CancelStagePresetStatus();
			// With no sort order, this visits every active Character object in loaded scenes, not
			// only the units the battle lists.
			foreach (var character in UnityEngine.Object.FindObjectsByType<Character>(
				FindObjectsSortMode.None))
				character.CancelPresetSummon();
		}

		public void CancelBuffsAndDebuffsForUnequippedSkill(BattleUnit owner,int skillGroupId) {
			if (null == owner || null == skills) return;
			// Walking backward keeps the remaining indices valid if a cancel removes the current
			// skill from the list.
			for (int i=skills.Count-1; 0 <= i; --i) {
				var skill = skills[i];
				if (null != skill && skill.IsOwnedBuffOrDebuff(owner,skillGroupId))
					skill.CancelForSkillUnequip();
			}
		}

        public void RemoveSkillsAttachedTo(BattleUnit target) {
            if (null == target || null == skills) return;
            // Also walks backward, for the same reason.
            for (int i=skills.Count-1; 0 <= i; --i)
                if (null != skills[i] && skills[i].IsAttachedTo(target))
                    skills[i].CancelForTargetRemoval();
        }

        /// <summary>
        /// Shortens matching skills by pushing their elapsed time forward one full Duration rather
        /// than removing them. prob is a percent: with a prob of 30, a skill on targetTag is
        /// affected only when Random.Range(0, 100) returns less than 30. Each skill gets its own
        /// roll.
        /// </summary>
        public void RemoveBuff(string targetTag, float prob, GameStruct.SkillEffectType startEffect, GameStruct.SkillEffectType endEffect)
        {
            int count = skills.Count;
            Skill skill = null;
            for (int i = 0; i < count; i++)
            {
                skill = skills[i];
                if (false == skill.TargetTag.Equals(targetTag))
                    continue;

                if (prob <= UnityEngine.Random.Range(0f, 100f))
                    continue;

                bool isExist = false;
                // The effect range excludes both bounds, so startEffect and endEffect themselves
                // never match. break leaves only the inner scan, and later effects are still
                // checked after a match.
                for (var effect = startEffect + 1; effect < endEffect; effect++)
                {
                    for (int j = 0; j < skill.CurrentSkillData.EffectList.Count; j++)
                    {
                        if (skill.CurrentSkillData.EffectList[j] == effect)
                        {
                            isExist = true;
                            break;
                        }
                    }
                }

                if (false == isExist)
                    continue;

                // One Duration is added no matter how much time has already passed, so a skill 2 s
                // into a 5 s duration reaches 7 s.
                skill.PassedTime += skill.CurrentSkillData.Duration;
            }
        }        
    }
}
