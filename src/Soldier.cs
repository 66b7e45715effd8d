/*
 * Keeps a player-side character's battle parameters and skills in step with player, battle and
 * guild events. RegisterEvent subscribes the handlers, most of which just recompute parameters.
 * UnregisterEvent removes them only while _eventsRegistered is set. Stage presets use two events:
 * HP is captured before deactivation and restored, capped to the new maximum, after activation. A
 * revision counter decides whether active skill timers restart on the next battle change. Skill
 * refreshes carry each group's timer state across changeSkill, and updateBattlePower turns the
 * current stats into one score.
 */
using DG.Tweening;
using GameStruct;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TordeTec
{
	public class Soldier : Character
	{
		/// <summary>
		/// The last StageSelectionRevision seen. resetBattleParam compares against it to detect a
		/// preset switch.
		/// </summary>
		long seenPresetActivationRevision;
		/// <summary>
		/// Current HP saved by capturePresetHealth, or null when no capture is pending.
		/// </summary>
		double? healthBeforePreset;

		public override void RegisterEvent()
		{
			// Unsubscribing first stops repeated calls from attaching each handler twice.
			UnregisterEvent();
			_eventsRegistered = true;

			Player.AbilityChangedEvent += updateBattleParamToDefaultValue;
			Player.BaguaChangedEvent += updateBattleParamToDefaultValue;
			Player.CharacterTitleLevelChangedEvent += updateBattleParamToDefaultValue;

			Player.AssistOptionChangedEvent += updateBattleParamToDefaultValue;

			// 획득 시 재계산 방식
			Player.EquipmentCollectedEvent += updateBattleParamToDefaultValue;
			Player.HeroCollectedEvent += updateBattleParamToDefaultValue;
			Player.DevilAbilityChangedEvent += updateBattleParamToDefaultValue;
			Player.DimensionSwordChangedEvent += updateBattleParamToDefaultValue;
			Player.HeroSkillLevelUpEvent += updateBattleParamToDefaultValue;
			Player.SkillLevelUpEvent += onActiveSkillLevelUp;
			Player.StagePresetActivatedEvent += applyStagePreset;
			Player.StagePresetDeactivatingEvent += capturePresetHealth;
			Player.SkillSlotChangedEvent += onSkillSlotChanged;
			Player.PromotionChangedEvent += updateBattleParamToDefaultValue;

			Player.EquipmentChangedEvent += updateEquipment;
			Player.PetChangedEvent += updatePet;
			Player.RingChangedEvent += updateRing;
			// The two BattleChangedEvent handlers run in subscription order: parameters are reset
			// before play-contents parameters are applied.
			Battle.BattleChangedEvent += resetBattleParam;
			Battle.BattleChangedEvent += updatePlayContentsBattleParameter;
			Guild.GuildBuffChangedEvent += updateGuildBuff;
		}

		public override void UnregisterEvent()
		{
			if ( !_eventsRegistered )
			{
				return;
			}

			_eventsRegistered = false;
			Player.AbilityChangedEvent -= updateBattleParamToDefaultValue;
			Player.BaguaChangedEvent -= updateBattleParamToDefaultValue;
			Player.CharacterTitleLevelChangedEvent -= updateBattleParamToDefaultValue;

			Player.AssistOptionChangedEvent -= updateBattleParamToDefaultValue;

			// 획득 시 재계산 방식
			Player.EquipmentCollectedEvent -= updateBattleParamToDefaultValue;
			Player.HeroCollectedEvent -= updateBattleParamToDefaultValue;
			Player.DevilAbilityChangedEvent -= updateBattleParamToDefaultValue;
			Player.DimensionSwordChangedEvent -= updateBattleParamToDefaultValue;
			Player.HeroSkillLevelUpEvent -= updateBattleParamToDefaultValue;
			Player.SkillLevelUpEvent -= onActiveSkillLevelUp;
			Player.StagePresetActivatedEvent -= applyStagePreset;
			Player.StagePresetDeactivatingEvent -= capturePresetHealth;
			Player.SkillSlotChangedEvent -= onSkillSlotChanged;
			Player.PromotionChangedEvent -= updateBattleParamToDefaultValue;

			Player.EquipmentChangedEvent -= updateEquipment;
			Player.PetChangedEvent -= updatePet;
			Player.RingChangedEvent -= updateRing;
			Battle.BattleChangedEvent -= resetBattleParam;
			Battle.BattleChangedEvent -= updatePlayContentsBattleParameter;
            Guild.GuildBuffChangedEvent -= updateGuildBuff;
		}

        public override PropertyStorage GetStorage()
        {
            // League playback storage, when set, takes precedence over the player's storage.
            return _leaguePlaybackStorage ?? SingletonObject<Player>.Instance.Storage;
        }
		// 기본값에 변한 스테이터스를 적용시킴
		void updateBattleParamToDefaultValue()
		{
			updateBattleParameter(false);
		}

		void onActiveSkillLevelUp( int skillGroupId )
		{
			refreshSkillsPreservingRuntimeState();
		}

		void onSkillSlotChanged()
		{
			refreshSkillsPreservingRuntimeState();
		}

		void capturePresetHealth()
		{
			// League units keep no HP across a preset change.
			if ( null == LeagueUnit )
			{
				healthBeforePreset = _playBattleParam.Hp;
			}
		}

		void applyStagePreset()
		{
			if ( null != LeagueUnit )
			{
				return;
			}
			// An alter ego calls CancelPresetSummon and takes no preset.
			if ( IsAlterEgo )
			{
				CancelPresetSummon();
				return;
			}

			// Recording the revision here means the next resetBattleParam sees no change for this
			// activation.
			seenPresetActivationRevision = SingletonObject<Player>.Instance.Storage.SkillPresets?.StageSelectionRevision ?? 0L;
			updateBattleParameter(false);
			// HP returns to the captured value, capped by the new maximum: 800 captured with a new
			// maximum of 600 gives 600. With no capture, the current HP is kept, capped the same
			// way.
			_playBattleParam.Hp = Math.Min(healthBeforePreset ?? _playBattleParam.Hp, _battleParam.Hp);
			healthBeforePreset = null;
			foreach ( var pair in _skillList )
			{
				// Only active groups have their timers restarted and their instances cleared.
				if ( !HeroSkillGroupRules.IsActiveGroup( pair.Key) )
				{
					continue;
				}
				foreach ( var skill in pair.Value )
				{
					skill.passedTime = 0.0f;
					skill.activated = false;
					skill.skillInstanceId = 0;
				}
			}
		}

		void refreshSkillsPreservingRuntimeState()
		{
			if ( null != LeagueUnit )
			{
				return;
			}

			// Only the first SkillInfo of each group is saved. Groups with a null or empty list
			// are not saved.
			Dictionary<int, SkillInfo> oldSkills = new Dictionary<int, SkillInfo>();
			if ( null != _skillList )
			{
				foreach ( var pair in _skillList )
				{
					if ( null != pair.Value && 0 < pair.Value.Count )
					{
						oldSkills[pair.Key] = pair.Value[0];
					}
				}
			}

			changeSkill();
			if ( null != SingletonObject<SkillManager>.Instance )
			{
				foreach ( var pair in oldSkills )
				{
					// Active groups that no longer exist after changeSkill have their buffs and
					// debuffs cancelled.
					if ( HeroSkillGroupRules.IsActiveGroup( pair.Key) && !_skillList.ContainsKey(pair.Key) )
					{
						SingletonObject<SkillManager>.Instance.CancelBuffsAndDebuffsForUnequippedSkill( this, pair.Key);
					}
				}
			}

			foreach ( var pair in _skillList )
			{
				SkillInfo oldSkill;
				// Groups that are new after changeSkill keep their freshly built state.
				if ( null == pair.Value || 0 == pair.Value.Count || !oldSkills.TryGetValue( pair.Key, out oldSkill))
				{
					continue;
				}
				SkillInfo skill = pair.Value[0];
				skill.passedTime = oldSkill.passedTime;
				skill.activated = oldSkill.activated;
				skill.skillInstanceId = oldSkill.skillInstanceId;
			}
		}

		// 장착된 길드 버프 변경될 때 기본값에 변한 스테이터스를 적용시킴
		void updateGuildBuff()
		{
			updatePlayContentsBattleParameter(SingletonObject<Battle>.Instance.BattleContentsType);
		}

		// 직업 변경 시 스테이터스 갱신
		void updateClass()
		{
				updateBattleParameter(false);
		}

		// 장비 변경 스테이터스 갱신
		void updateEquipment(EquipmentType type)
		{
			updateBattleParameter(false);
		}

		void updateCostume()
		{
			updateBattleParameter(false);
		}

		void updatePet()
		{
			updateBattleParameter(false);
		}

		void updateRing()
		{
			updatePlayContentsBattleParameter(SingletonObject<Battle>.Instance.BattleContentsType);
		}

		void resetBattleParam(BattleContentsType type)
		{
			if ( null != LeagueUnit )
			{
				return;
			}

			updateBattleParameter(false);
			ClearSkillEffect();
			long stageSelectionRevision = SingletonObject<Player>.Instance.Storage.SkillPresets?.StageSelectionRevision ?? 0L;
			// A revision newer than the last one seen means a preset switched in between. Active
			// groups then start with passedTime 0, and all others get the skill's Cooltime. Every
			// list must be non-empty here.
			bool activationChanged = stageSelectionRevision > seenPresetActivationRevision;
			seenPresetActivationRevision = stageSelectionRevision;
			foreach ( var pair in _skillList )
			{
				pair.Value[0].passedTime = activationChanged && HeroSkillGroupRules.IsActiveGroup( pair.Key) ? 0.0f : pair.Value[0].skillData.Cooltime;
				pair.Value[0].skillInstanceId = 0;
				pair.Value[0].activated = false;
			}
			UpdateLevel();
			if(null != _hpSlider)
			{
				_hpSlider.Hide();
			}
		}
		
		void updateAssist(CreatureType type)
		{
			updateBattleParameter(false);
		}

		protected override bool isEquippedSkill(int skillId)
		{
			if ( null == LeagueUnit )
			{
				return SingletonObject<Player>.Instance.IsEquippedSkill( skillId );
			}
			// For league units, id 0 and any skill with a positive level count as equipped.
			return 0 == skillId || LeagueUnit.SkillLevel( skillId ) > 0;
		}
		
		protected override void updateBattlePower()
		{
			// No score is computed without battle contents, so the previous _battlePower stays.
			if(BattleContentsType.NONE == SingletonObject<Battle>.Instance.BattleContentsType)
			{	// 대전 스테이터스가 없으면 전투력을 계산하지 않는다.
				return;
			}

			_battlePower = 0.0f;
			
			double equiArmorRate = 1.0d;

			if(0.0f < _playBattleParam.Armor && (null != SingletonObject<Battle>.Instance))
			{
				double reduce = SingletonObject<Battle>.Instance.GetArmorReduction(_playBattleParam.Armor);

				// Armor scales effective HP by 1 / (1 − reduction), so a reduction of 0.5 doubles
				// it. Reductions of 0.99 and above leave the rate at 1.
				if(0.99f > reduce )
				{
					equiArmorRate = 1 / (1 - reduce);
				}
			}

			double fullHP = _playBattleParam.Hp * equiArmorRate;
			// Crit probability is stored in ten-thousandths: 2500 becomes 0.25.
			double critProb = _playBattleParam.CriticalProb * 0.0001d;
			// 전투력 = (최대생명력 + (1-치명타확률+치명타확률*치명타데미지)*기본공격력*공격속도) * (1+치명타저항) * (1+관통력)의 제곱근
			double multiAttackDmg = (1.0d - critProb + _playBattleParam.CriticalDamage * critProb)   * _playBattleParam.Damage * _playBattleParam.AttackSpeed;
			double critResist = 1.0d + _playBattleParam.CriticalResist*0.0001d;
			// Penetration is used as a plain fraction, unlike the ten-thousandths crit values. The
			// score is the square root of the product, with effective HP scaled by
			// MIN_NON_DODGED_DAMAGE_MULT.
			double pene = 1.0d + _playBattleParam.Penetration;

			// (최대생명력 + (1-치명타확률+치명타확률*치명타데미지)*기본공격력*공격속도)
			_battlePower += Math.Pow((fullHP*MIN_NON_DODGED_DAMAGE_MULT + multiAttackDmg)*critResist*pene, 0.5d);
		}
	}
}
