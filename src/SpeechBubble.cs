/*
 * Displays a speech bubble that follows the first battle unit with a tag chosen by battle type and
 * then removes itself. SetData picks the tag and offset scales, sets a one-second duration, queues
 * a fade-out at that mark and schedules destruction. Update moves the bubble over the target while
 * duration stays positive; battle changes shorten that time and a cleared boss ends it.
 */
using DG.Tweening;
using Spine.Unity;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using GameStruct;

namespace TordeTec
{
    public class SpeechBubble : MonoBehaviour
    {
        public TextMeshProUGUI speechText = null;
        float duration = 0f;
        BattleContentsType contentsType = BattleContentsType.NONE;
        float targetWidth = 0;
        float targetHeight = 0;
        /// <summary>
        /// Multipliers of the target's Box2D size added to its position; negative width values
        /// shift the bubble left.
        /// </summary>
        float widthScale = 0;
        float heightScale = 0;
        string targetTag = "";

        GameObject targetObj = null;

        Sequence _seq;

        private void Awake()
        {
            Battle.BattleChangedEvent += this.battleChanged;
            Battle.BattleVictoryEvent += this.battleWin;

            GetComponent<CanvasGroup>().alpha = 0.0f;
        }

        // Start is called before the first frame update
        void Start()
        {
            GetComponent<CanvasGroup>().DOFade(1f, 0.5f);
        }

        /// <summary>
        /// Takes 1.2 seconds off on each battle change, so a bubble at its initial one second stops
        /// following at once; the fade and destroy timers are unchanged.
        /// </summary>
        void battleChanged(BattleContentsType type)
        {
            //몬스터가 죽고 다른 몬스터가 나온 시점이면 말풍선을 끈다.
            duration -= 1.2f;
        }

        /// <summary>
        /// Stops following only after a cleared HUNTING_BOSS battle while time remains.
        /// </summary>
        void battleWin(BattleContentsType type, bool bossClear)
        {
            //보스전에서 보스를 물리친 경우에도 대사를 종료한다.
            if(BattleContentsType.HUNTING_BOSS == type && bossClear && 0f < duration)
            {
                duration = 0f;
            }
        }

        /// <summary>
        /// Until this runs duration stays 0, so Update never reads targetObj. HUNTING_NORMAL
        /// follows the Character unit at x - 0.3 width, y + 3 height; other types follow the
        /// Monster unit. With no target the bubble is destroyed at once.
        /// </summary>
        public void SetData(BattleContentsType type, string text)
        {
            contentsType = type;
            speechText.text = text;
            targetTag = "Character";

            if (BattleContentsType.HUNTING_NORMAL != contentsType)
            {
                targetTag = "Monster";
            }

            widthScale = 1;
            heightScale = 1;

            if (BattleContentsType.HUNTING_NORMAL == contentsType)
            {
                widthScale = -0.3f;
                heightScale = 3;
            }
            else if(BattleContentsType.HUNTING_BOSS == contentsType)
            {
                widthScale = -0.05f;
                heightScale = 0.6f;
            }
            else if (BattleContentsType.PROMOTION == contentsType)
            {
                widthScale = -0.04f;
                heightScale = 0.3f;
            }

            duration = 1f;

            var target = getTarget();

            if (null == target)
            {
                duration = 0f;
                Destroy(gameObject);
                return;
            }

            targetObj = target.gameObject;

            _seq = DOTween.Sequence();
            // The fade starts at 1 s and lasts 0.5 s; destruction at 1.8 s comes after it ends.
            _seq.Insert(duration, GetComponent<CanvasGroup>().DOFade(0, 0.5f));

            Destroy(gameObject, duration + 0.8f);
        }

        /// <summary>
        /// Returns the first unit with targetTag and caches its Box2D size for the offset, or null
        /// when there is none.
        /// </summary>
        BattleUnit getTarget()
        {
            var count = Battle.Instance.GetBattleUnitCount(targetTag);

            if (count == 0)
            {
                return null;
            }

            var target = Battle.Instance.GetBattleUnit(targetTag, 0);

            if (null != target)
            {
                targetWidth = target.Box2DSize.x;
                targetHeight = target.Box2DSize.y;
                return target;
            }

            return null;
        }

        // Update is called once per frame
        void Update()
        {
            if (0 < duration)
            {
                duration -= Time.deltaTime;

                var newPos = new Vector3(targetObj.transform.position.x + (targetWidth * widthScale),
                                            targetObj.transform.position.y + (targetHeight * heightScale), 0);
                // Maps the world point into the parent's rect space through the parent Canvas's
                // world camera, so the parent must carry a Canvas.
                GetComponent<RectTransform>().anchoredPosition3D = DataGame.Instance.WorldToUI(
                                                                            transform.parent.GetComponent<Canvas>().worldCamera,
                                                                            (RectTransform)this.transform.parent,
                                                                            newPos);
            }
        }

        /// <summary>
        /// Kills the fade without completing it, skipping the call when DOTween has no instance.
        /// </summary>
        private void OnDisable()
        {
            if (DOTween.instance != null)
            {
                _seq?.Kill(false);
            }
        }
    }
}
