/*
 * Bridges a battle unit's visual child object and its parent BattleUnit: animation events (hit,
 * shoot) are passed up to the parent, animation changes are pushed into an Animator integer
 * parameter, and the SpriteRenderer's alpha is faded, hidden or restored. Start looks up the
 * parent BattleUnit, which HitEvent, ShootEvent and DeathEffect use, and raises sprites from
 * monster to hero sorting order. DeathEffect takes a pooled effect, fits it to the unit's
 * collision box and returns it to the pool once its animation has played.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using DG.Tweening;

using TMPro;
using System;
using Spine.Unity;
using Spine;
using GameStruct;

namespace TordeTec
{
    public class PTCharacter : MonoBehaviour {

        private BattleUnit	character;
        private Animator	characterAnimator;
        private PlayerAnimations AnimationToPlay;

        public SkeletonAnimation petAnimator;
		public string			skinName;
		public string			weaponSkinName;
		public int 				weaponId;
		public int 				weaponSkinId;
		public string			cloudImg;

		public const int HERO_SORTING_ORDER = 31;
		const int MONSTER_SORTING_ORDER = 30;

		void Awake()
        {
			characterAnimator = GetComponent<Animator>();
		}

		void Start()
        {
			// The parent lookup requires this object to sit directly under a BattleUnit; until
			// Start runs, character is null.
			character = gameObject.transform.parent.GetComponent<BattleUnit>();
			applyHeroSortingOrder();
			ChangeSkin();
			UdpatePetSkin();
		}
		

		public void HitEvent( string param )
        {
			character.HitEvent( param );
		}

		public void ShootEvent( int index )
        {
			character.ShootEvent( index );
		}

		public void ChangeSkin()
        {
			ApplySkinChanges();
		}

		void FinishAnimation(TrackEntry entry)
		{
			if(entry.Animation.Name == "Death")
			{

			}
		}

        public void UdpatePetSkin()
        {
        }

		public void ApplySkinChanges()
        {
		
		}

		void applyHeroSortingOrder()
        {
			// Passing true includes inactive children, so sprites enabled later are also
			// reordered.
			var spRnds = GetComponentsInChildren<SpriteRenderer>(true);

			for( int i=0;i<spRnds.Length;i++ )
            {
				if( null == spRnds[i] )
					continue;

				// Only renderers at exactly 30 move to 31; any other order, such as 32, is left as
				// it is.
				if( MONSTER_SORTING_ORDER == spRnds[i].sortingOrder )
					spRnds[i].sortingOrder = HERO_SORTING_ORDER;
			}
        }
        public void ShowDamagedEffect()
        {
		}

		private IEnumerator CoFadeOut(float fadeOutTime, Action nextEvent = null)
		{
			// A zero duration would divide by zero below, so one second is used instead.
			if(0 == fadeOutTime)
				fadeOutTime = 1;

			Color tempColor = GetComponent<SpriteRenderer>().color;
			while(tempColor.a > 0f)
			{
				// Starting from full alpha, a 0.65 second fade at 60 fps removes about 0.0256 per
				// frame and reaches zero after about 39 frames.
				tempColor.a -= Time.deltaTime / fadeOutTime;
				
				// Clamping keeps alpha from going negative and ends the loop on the frame that
				// writes zero.
				if(tempColor.a <= 0f)
                {
					tempColor.a = 0f;
                }

				GetComponent<SpriteRenderer>().color = tempColor;
				yield return null;
			}

			nextEvent?.Invoke();
		}

		public void FadeOut(float fadeOutTime = 0.65f, Action nextEvent = null)
		{
			// Each call starts its own coroutine, so overlapping calls each subtract alpha from
			// the same renderer.
			StartCoroutine(CoFadeOut(fadeOutTime, nextEvent));
		}

		public void Hide()
		{
            SpriteRenderer spr = GetComponent<SpriteRenderer>();
            Color tempColor = GetComponent<SpriteRenderer>().color;
            tempColor = spr.color;
            tempColor.a = 0f;
            spr.color = tempColor;
        }

        public void FadeIn()
        {
            SpriteRenderer spr = GetComponent<SpriteRenderer>();
            Color tempColor = GetComponent<SpriteRenderer>().color;
            tempColor = spr.color;
            tempColor.a = 1f;
            spr.color = tempColor;
        }

        // 사망연출용 이펙트
        public void DeathEffect()
		{
			// The loaded prefab only supplies the world transform that is copied onto the pooled
			// instance.
			GameObject origin = SingletonObject<ResourceManager>.Instance.GetResource<GameObject>("Effect/fx_teleport");
			var nextAmnesiaPanel = SingletonObject<ObjectPool>.Instance.GetObject("Effect/fx_teleport", null, true);
			if(null != nextAmnesiaPanel)
			{
				nextAmnesiaPanel.transform.position = origin.transform.position;
				nextAmnesiaPanel.transform.rotation = origin.transform.rotation;
				nextAmnesiaPanel.transform.localScale = origin.transform.localScale;

				Vector3 localPos = nextAmnesiaPanel.transform.localPosition;

                // The offset is divided by the unit's scale because the effect is later parented
                // with local coordinates, which that scale multiplies; an offset of 1 at scale 2
                // gives 0.5.
                localPos.x = character.Box2DOffset.x / character.transform.localScale.x;
                localPos.y = character.Box2DOffset.y / character.transform.localScale.y;

                float effSpriteHeight = nextAmnesiaPanel.transform.GetComponent<SpriteRenderer>().bounds.size.y;

                // Both bottoms are measured around the same centre, so the shift aligns the
                // effect's bottom with the box's; an effect 2 high over a box 1 high moves up 0.5.
                float effBoxMin = localPos.y - effSpriteHeight * 0.5f;
                float charBoxMin = localPos.y - (character.Box2DSize.y / character.transform.localScale.y) * 0.5f;

                if (effBoxMin != charBoxMin)
                {
                    var temp = localPos;
                    temp.y += (charBoxMin - effBoxMin);
                    localPos = temp;
                }

                // The cast assumes the unit is a Character; in league user battles the x offset is
                // mirrored for non-soldiers.
                if (BattleContentsType.LEAGUE_USER == SingletonObject<Battle>.Instance.BattleContentsType && 
                    !((Character)character).IsSoldier)
                {
                    localPos.x *= -1;
                }

                nextAmnesiaPanel.transform.localPosition = localPos;
				// Rebind restarts the reused instance's animation from its first state.
				nextAmnesiaPanel.GetComponent<Animator>().Rebind();
				nextAmnesiaPanel.transform.SetParent(character.transform, false);

				// The current state's length on layer 0 becomes the release delay, so the effect
				// returns to the pool after one play.
				var aniCur = nextAmnesiaPanel.GetComponent<Animator>().GetCurrentAnimatorStateInfo(0);
				SingletonObject<ObjectPool>.Instance.ReleaseObject(nextAmnesiaPanel, aniCur.length);
			}
		}

        public void ChangeAnimation(PlayerAnimations anim, float timeScale = 1f, bool isLoop = false)
        {
            AnimationToPlay = anim;
            AnimationManager(timeScale, isLoop);
        }

        void AnimationManager(float timeScale = 1f, bool isLoop = false)
        {
            characterAnimator.speed = timeScale;
            characterAnimator.SetInteger("AnimationState", (int)AnimationToPlay);
        }
    }
}
