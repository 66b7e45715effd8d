/*
 * Displays an enemy as one of sixteen child character objects, picked by creature id, and maps
 * monster animation requests onto player-style animations. afterInt calls changeHero with the
 * stored type and id. changeHero deactivates all sixteen objects, activates one and caches its
 * PTCharacter in ptChar. ChangeState, changeAnimation and CoFadeOut all act through ptChar, so
 * they rely on changeHero having run first.
 */
using System.Collections.Generic;
using DG.Tweening;
using GameStruct;
using UnityEngine;

namespace TordeTec
{
	/// <summary>
	/// 영웅 적. PTCharacter 16종 중 creatureId 로 분기하여 영웅을 표시한다.
	/// </summary>
	public class EnemyHero : Enemy
	{
		/// <summary>
		/// Needs at least sixteen entries: changeHero deactivates indices 0 to 15 and then
		/// activates one of them by creature id.
		/// </summary>
		public GameObject[] ptCharacterObjs;
		protected PTCharacter ptChar;

		/// <summary>
		/// This override only registers events and does not call the base Awake.
		/// </summary>
		protected override void Awake()
		{
			registerEvent();
		}

		protected override void afterInt()
		{
			changeHero(_type, _creatureId);
		}

		protected void changeHero(CreatureType type, int creatureId_)
		{
			// A type mismatch leaves the current hero, ptChar and _creatureId unchanged.
			if ( Type != type )
			{
				return;
			}

			for ( int i = 0; 16 > i; ++i )
			{
				ptCharacterObjs[i].SetActive(false);
			}

			_creatureId = creatureId_;
			// The last two digits choose the slot, so id 1203 gives 3 - 1 = index 2. Only ids
			// ending in 01 to 16 map onto one of the sixteen objects.
			int index = (_creatureId % 100) - 1;

			ptChar = ptCharacterObjs[index].GetComponent<PTCharacter>();
			ptCharacterObjs[index].SetActive(true);

			// A dead enemy stays hidden. Otherwise IDLE is requested, which fades the character in
			// and loops idle.
			if ( IsDied() )
			{
				ptChar.Hide();
			}
			else
			{
				ChangeState(CreatureState.IDLE, false);
			}

			updateDirection();
		}

		protected override void changeAnimation(MonsterAnimations anim, float timeScale = 1f, bool isLoop = false)
		{
			// Every request other than Attack or Walk, Dead included, plays Idle.
			PlayerAnimations playerAnim = PlayerAnimations.Idle;

			if ( MonsterAnimations.Attack == anim )
			{
				playerAnim = PlayerAnimations.Attack1;
			}
			else if ( MonsterAnimations.Walk == anim )
			{
				playerAnim = PlayerAnimations.Run;
			}

			ptChar.ChangeAnimation(playerAnim, timeScale, isLoop);
		}

		public override void ChangeState(CreatureState newState, bool forceState = false)
		{
			// Immovable enemies ignore MOVE even when forceState is true.
			if ( Immovable && CreatureState.MOVE == newState )
			{
				return;
			}

			// Unless forced, a dead enemy ignores every state and a repeat of the current state is
			// skipped.
			if ( !forceState )
			{
				if ( IsDied() )
				{
					return;
				}

				if ( _state == newState )
				{
					return;
				}
			}

			_state = newState;

			switch ( _state )
			{
				case CreatureState.IDLE:
				{
					ptChar.FadeIn();
					SetAnimation(MonsterAnimations.Idle, true);
				}
				break;

				case CreatureState.MOVE:
				{
					SetAnimation(MonsterAnimations.Walk, true);
				}
				break;

				case CreatureState.DEAD:
				{
					gameObject.tag = "Untagged";

					ptChar.DeathEffect();
					SetAnimation(MonsterAnimations.Dead, false);
					_hpSlider.Hide();

					// An alter ego plays the death effect and animation, but die is not called for
					// it.
					if ( false == IsAlterEgo )
					{
						float deathDelay = 0.5f;
						die(deathDelay);
					}
				}
				break;

				default:
				{
				}
				break;
			}
		}

		protected override System.Collections.IEnumerator CoFadeOut(float fadeOutTime, System.Action nextEvent = null)
		{
			ptChar.FadeOut(fadeOutTime, nextEvent);
			yield return null;
		}

		protected override void updateDirection()
		{
			// Only a positive x scale is flipped, so the hero always ends with a negative x scale.
			if ( 0.0f < transform.localScale.x )
			{
				transform.DOScaleX(-transform.localScale.x, 0.0f);
			}
		}
	}
}
