/*
 * Positions and animates a pet. It records a base position, faces the pet by party and plays idle,
 * attack and death animations. Init sets the DLC y offset, the dragon flag and the facing.
 * ChangeState stops coroutines and any move tween before starting a new animation. RemovePet does
 * the same before returning the object to the pool. Animations go through SetAnimation, which
 * skips repeats, and then use either an integer AnimationState parameter or named animator states.
 */
using DG.Tweening;
using System.Collections;
using UnityEngine;
using GameStruct;

namespace TordeTec
{
	public class Pet : MonoBehaviour
	{
		/// <summary>
		/// Added to the base y in Init and UpdatePos when supporterDlc is set.
		/// </summary>
		const float DLC_BATTLE_Y_OFFSET = -0.4f;
		public Animator petAnimator;

		int _petId;
		Vector3 _basePos = new Vector3();
		float _battleYOffset = 0.0f;
		bool _isDragon = false;
		Renderer[] _renderers;
		bool _hasAnimationStateParameter = false;
		/// <summary>
		/// The last requested animation. Null means the next SetAnimation call always plays.
		/// </summary>
		MonsterAnimations? _currentAnimation;
		Tween _tween = null;

		public int PetId { get { return _petId; } }


		void Awake()
		{
			// Inactive children are included. Whether the controller has an integer AnimationState
			// parameter is decided once here and fixes how changeAnimation switches animations.
			petAnimator = GetComponentInChildren<Animator>(true);
			_renderers = GetComponentsInChildren<Renderer>(true);

			if ( null != petAnimator )
			{
				AnimatorControllerParameter[] parameters = petAnimator.parameters;
				for ( int i = 0; i < parameters.Length; i++ )
				{
					if ( parameters[i].type == AnimatorControllerParameterType.Int && parameters[i].name == "AnimationState" )
					{
						_hasAnimationStateParameter = true;
						break;
					}
				}
			}
		}

		public void UpdatePos(float x, float y)
		{
			_basePos.x = x;
			// Only the base is stored; the transform moves there on the next IDLE state.
			_basePos.y = y + _battleYOffset;
		}

		public void Init(PartyType partyType, int petId, bool supporterDlc, bool isDragon)
		{
			_petId = petId;
			_battleYOffset = supporterDlc ? DLC_BATTLE_Y_OFFSET : 0.0f;
			_isDragon = isDragon;
			_currentAnimation = null;
			SetVisible(true);

			// Only a child animator is rebound and stepped by zero, which resets its state and
			// pose before the pet is used.
			if ( null != petAnimator && petAnimator.transform != transform )
			{
				petAnimator.Rebind();
				petAnimator.Update(0);
			}

			// The base is the current local position plus the offset. With DLC, a y of 1.0 becomes
			// 0.6, and the pet is moved there at once.
			_basePos = transform.localPosition;
			_basePos.y += _battleYOffset;
			transform.localPosition = _basePos;

			// Player pets end with a positive x scale and all others with a negative one.
			if ( PartyType.PLAYER == partyType )
			{
				if ( 0.0f > transform.localScale.x ) // 플레이어는 오른쪽, 몬스터는 왼쪽으로(기본 값)
				{
					transform.DOScaleX(transform.localScale.x * -1.0f, 0.0f);
				}
			}
			else
			{
				if ( 0.0f < transform.localScale.x ) // 플레이어는 오른쪽, 몬스터는 왼쪽으로(기본 값)
				{
					transform.DOScaleX(transform.localScale.x * -1.0f, 0.0f);
				}
			}
		}

		public void RestoreForCampaign()
		{
			gameObject.SetActive(true);
			SetVisible(true);
		}

		public void SetVisible(bool visible)
		{
			// Renderers are fetched again if none were cached in Awake.
			if ( null == _renderers || 0 == _renderers.Length )
			{
				_renderers = GetComponentsInChildren<Renderer>(true);
			}

			foreach ( Renderer renderer in _renderers )
			{
				if ( null != renderer )
				{
					// forceRenderingOff hides the pet while its GameObject and animator stay
					// active.
					renderer.forceRenderingOff = !visible;
				}
			}
		}

		public void ChangeState(CreatureState state)
		{
			// A pending playFromIdle or dragon move tween is stopped, so it cannot overwrite the
			// new state.
			StopAllCoroutines();

			if ( null != _tween && _tween.IsActive() )
			{
				_tween.Kill(false);
				_tween = null;
			}

			switch ( state )
			{
				case CreatureState.IDLE:
				{
					transform.localPosition = _basePos;
					SetAnimation(MonsterAnimations.Idle, true);
				}
				break;

				case CreatureState.ATTACK:
				{
					// Coroutines cannot start on an inactive object, so in that case the animation
					// is set directly.
					if ( isActiveAndEnabled )
					{
						StartCoroutine(playFromIdle(MonsterAnimations.Attack));
					}
					else
					{
						SetAnimation(MonsterAnimations.Attack, false);
					}
				}
				break;

				case CreatureState.DEAD:
				{
					if ( _isDragon )
					{
						Vector3 deadDragonPos = _basePos;
						// A dragon slides to the fixed local point (0.1, -1.7) over 0.833 seconds.
						// Other pets snap to the base and play Dead.
						deadDragonPos.x = 0.1f;
						deadDragonPos.y = -1.7f;
						_tween = transform.DOLocalMove(deadDragonPos, 0.833f);
						SetAnimation(MonsterAnimations.Dead, false);
					}
					else
					{
						transform.localPosition = _basePos;
						if ( isActiveAndEnabled )
						{
							StartCoroutine(playFromIdle(MonsterAnimations.Dead));
						}
						else
						{
							SetAnimation(MonsterAnimations.Dead, false);
						}
					}
				}
				break;

				default:
				{
				}
				break;
			}
		}

		public void SetAnimation(MonsterAnimations anim, bool isLoop = false)
		{
			if ( null == petAnimator )
			{
				return;
			}

			// A repeat of the current animation is ignored, so a running loop is not restarted.
			if ( _currentAnimation.HasValue && _currentAnimation.Value == anim )
			{
				return;
			}

			_currentAnimation = anim;
			changeAnimation(anim, 1.0f, isLoop);
		}

		protected virtual void changeAnimation(MonsterAnimations anim, float timeScale = 1.0f, bool isLoop = false)
		{
			petAnimator.speed = timeScale;

			if ( _hasAnimationStateParameter )
			{
				// The enum value is passed as the integer, so the controller's transitions must
				// follow MonsterAnimations numbering.
				petAnimator.SetInteger("AnimationState", (int)anim);
				return;
			}

			// Fallback by state name: Attack plays "win", Walk "move", Dead "die" and anything
			// else "idle". If the state is not on layer 0, nothing plays.
			string stateName = "idle";
			switch ( anim )
			{
				case MonsterAnimations.Attack:
				{
					stateName = "win";
				}
				break;

				case MonsterAnimations.Walk:
				{
					stateName = "move";
				}
				break;

				case MonsterAnimations.Dead:
				{
					stateName = "die";
				}
				break;
			}

			int hash = Animator.StringToHash(stateName);
			if ( petAnimator.HasState(0, hash) )
			{
				petAnimator.Play(hash, 0, 0);
			}
		}

		/// <summary>
		/// Idle is set first and the target one frame later. This makes the target differ from
		/// _currentAnimation, so an attack or death replays even right after the same one.
		/// </summary>
		IEnumerator playFromIdle(MonsterAnimations anim)
		{
			SetAnimation(MonsterAnimations.Idle, true);
			yield return null;
			SetAnimation(anim, false);
		}

		public void RemovePet()
		{
			StopAllCoroutines();

			if ( null != _tween )
			{
				_tween.Kill(false);
				_tween = null;
			}

			// Idle and visibility are reset before pooling, so the next user of the object starts
			// idle and visible.
			SetAnimation(MonsterAnimations.Idle, true);
			SetVisible(true);
			SingletonObject<ObjectPool>.Instance.ReleaseObject(gameObject);
		}
	}
}
