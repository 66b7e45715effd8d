/*
 * Shows a one-shot promotion banner with the reached rank, its boss portrait and its ability
 * bonus, then plays a short scripted animation and hides itself. SetData fills the texts and
 * restarts the animation through resetAnim. Update plays a FIFO list of timed steps that scale or
 * fade the object, and deactivates the object when the list runs empty.
 */
using System.Collections.Generic;
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;

namespace TordeTec
{
	public class PromotionCelebration : MonoBehaviour
    {
        public TextMeshProUGUI   title;
        public TextMeshProUGUI   rank;
        public TextMeshProUGUI   ability;
        public Image mark;

        /// <summary>
        /// Step kinds for the animation queue; values start at 1.
        /// </summary>
        public enum State
        {
            DEALY = 1,
            FADE_IN,
            FADE_OUT,
            BIGGER,
            SMALLER,
        }
        /// <summary>
        /// One queued step: BIGGER and SMALLER treat param1 and param2 as start and end scale, and
        /// the delay and fade steps ignore both params.
        /// </summary>
        public class AnimationInfo
        {
            public State    state;
            public float    duration;
            public float    param1;
            public float    param2;
        }

        /// <summary>
        /// The head of the list is the step currently playing; the list is created in Awake, so
        /// resetAnim relies on Awake having run.
        /// </summary>
        private List<AnimationInfo>   animInfoList;

        /// <summary>
        /// Seconds spent in the current step; it is reset to 0 on every step change.
        /// </summary>
        private float time;

        //---------------------------------------------------------------------
        public void Awake()
        {
            animInfoList = new List<AnimationInfo>();
        }
        //---------------------------------------------------------------------
        public void SetData()
        {
            resetAnim();

            int promotionId = SingletonObject<Player>.Instance.GetNextPromotionId();
            int nextPromotionId = 0;

            // The rank just reached is the one before the next promotion, so a next id of 4 shows
            // rank 3; an id of 1 or less means no promotion yet, and the banner hides.
            if (1 < promotionId)
            {
                nextPromotionId = promotionId - 1;

                var militaryRankData = SingletonObject<DataGame>.Instance.CommonData.GetMilitaryRank(nextPromotionId);

                var bossId = militaryRankData.BossList[0];
                var creatureData = SingletonObject<DataGame>.Instance.CommonData.GetCreature(bossId);

                title.text = SingletonObject<DataText>.Instance.GetText("TEXT_PROMOTION_CELEBRATION");
                rank.text = SingletonObject<DataText>.Instance.GetTextValue("TEXT_GAINED_INSIGHT", SingletonObject<DataText>.Instance.GetText(creatureData.NameAlias));
                // The same AbilityValue is shown for both the damage and the HP bonus, formatted
                // with no decimals.
                ability.text = string.Format("({0} {1:N0}% {2} {3:N0}%)", SingletonObject<DataText>.Instance.GetText("TEXT_ABILITY_DAMAGE"), militaryRankData.AbilityValue, SingletonObject<DataText>.Instance.GetText("TEXT_ABILITY_HP"), militaryRankData.AbilityValue);
                mark.sprite = SingletonObject<ResourceManager>.Instance.GetSpriteFromAtlas("UI_HeroStanding", creatureData.IconImg);
            }
            else
            {
                gameObject.SetActive(false);
            }
        }
        //---------------------------------------------------------------------
        public void resetAnim()
        {
            // Needs a CanvasGroup on this object; restoring alpha and scale undoes a previous
            // run's fade and shrink.
            GetComponent<CanvasGroup>().alpha = 1;
            transform.localScale = Vector3.one;

            gameObject.SetActive(true);

            animInfoList.Clear();

            // The timeline is a 1.0 s wait, a 0.12 s grow from 1.0 to 1.3, a 0.12 s shrink back, a
            // 1.0 s wait and a 0.3 s fade, about 2.54 s in total.
            animInfoList.Add(new AnimationInfo {state = State.DEALY, duration = 1.0f, param1 = 0, param2 = 0});
            animInfoList.Add(new AnimationInfo { state = State.BIGGER, duration = 0.12f, param1 = 1.0f, param2 = 1.3f });
            animInfoList.Add(new AnimationInfo { state = State.SMALLER, duration = 0.12f, param1 = 1.3f, param2 = 1.0f });
            animInfoList.Add(new AnimationInfo { state = State.DEALY, duration = 1.0f, param1 = 0, param2 = 0 });
            animInfoList.Add(new AnimationInfo { state = State.FADE_OUT, duration = 0.3f, param1 = 0, param2 = 0 });

            time = 0;
        }
        //---------------------------------------------------------------------
        private void Update()
        {
            // The queue is empty once the last step finishes, so the banner turns itself off.
            if (animInfoList.Count == 0)
            {
                gameObject.SetActive(false);
                return;
            }

            bool end = false;

            AnimationInfo animinfo = animInfoList[0];
            switch (animinfo.state)
            {
                case State.DEALY:
                    {
                        if (animinfo.duration <= time)
                        {
                            end = true;
                        }
                    }
                    break;

                case State.BIGGER:
                    {
                        if (time <= animinfo.duration)
                        {
                            // Halfway through the grow step (time 0.06), delta is 0.3 × 0.06 /
                            // 0.12 = 0.15, giving scale 1.15.
                            float delta = (animinfo.param2 - animinfo.param1) * time / animinfo.duration;
                            transform.localScale = Vector3.one * (1.0f + delta);
                        }
                        else
                        {
                            end = true;
                        }
                    }
                    break;

                case State.SMALLER:
                    {
                        if (time <= animinfo.duration)
                        {
                            // Mirrors the grow step: halfway through, the scale is 1.3 − 0.15 =
                            // 1.15.
                            float delta = (animinfo.param1 - animinfo.param2) * time / animinfo.duration;
                            transform.localScale = Vector3.one * (animinfo.param1 - delta);
                        }
                        else
                        {
                            end = true;
                        }
                    }
                    break;

                case State.FADE_OUT:
                    {
                        if (time <= animinfo.duration)
                        {
                            // Alpha falls linearly, e.g. 0.15 s into the 0.3 s fade it is 0.5.
                            GetComponent<CanvasGroup>().alpha = 1.0f - time / animinfo.duration;
                        }
                        else
                        {
                            end = true;
                        }
                    }
                    break;
            }

            if (end)
            {
                // Advancing drops the finished head and restarts the clock for the next step.
                animInfoList.RemoveAt(0);
                time = 0;
            }

            // Time is added after the step is evaluated, so each step ends on the first frame its
            // time passes the duration.
            time += Time.deltaTime;
        }
        //---------------------------------------------------------------------
    }
}
