/*
 * Plays a four-page prologue. Start loads four atlas sprites, shows the first page, fades the mask
 * out over four seconds and starts an endless blink on the touch prompt. Update waits three
 * seconds per page, then shows the prompt, or the finish image on the last page, and a left click
 * advances the page. A click while the finish image shows sets finished, which stops Update from
 * doing anything. OnDisable kills the blink tween.
 */
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;
using TMPro;

namespace TordeTec
{
    public class CanvasPrologue : MonoBehaviour
    {
        Sprite[] prologueSprites;

        [SerializeField]
        private Image prologueImg;
        [SerializeField]
        private TextMeshProUGUI touchText;
        [SerializeField]
        private GameObject finishImg;
        [SerializeField]
        private GameObject maskImg;

        private int page;
        private bool finished;
        private float touchDelayInterval;
        private Tween _tween;

        void Start()
        {
            prologueSprites = new Sprite[4];

            for (int i = 0; i < 4; i++)
            {
                prologueSprites[i] = SingletonObject<ResourceManager>.Instance.GetSpriteFromAtlas("Prologue_Cartoon", "duelsword_prologue_" + (i + 1));
            }
            page = 0;
            touchDelayInterval = 0;
            finished = false;
            touchText.gameObject.SetActive(false);
            _tween = touchText.DOFade(0, 1).SetEase(Ease.InFlash).SetLoops(-1, LoopType.Yoyo);
            finishImg.SetActive(false);

            updatePage();
            maskImg.GetComponent<Image>().DOFade(0, 4f);
        }

        private void updatePage()
        {
            // The post-increment makes page count the pages shown: after sprite index 3 it becomes
            // 4, equal to Length, which marks the last page.
            prologueImg.overrideSprite = prologueSprites[page++];
            finished = false;
        }

        private void Update()
        {
            if (finished)
                return;

            touchDelayInterval += Time.deltaTime;

            // Every three seconds the timer resets and re-shows the prompt, or on the last page
            // the finish image.
            if (3 <= touchDelayInterval)
            {
                touchDelayInterval = 0f;
                if (prologueSprites.Length <= page)
                {
                    finishImg.SetActive(true);
                }
                else
                {
                    touchText.gameObject.SetActive(true);
                }
            }
            // Clicks are ignored until the prompt or the finish image is visible.
            if (!touchText.gameObject.activeSelf && !finishImg.gameObject.activeSelf)
                return;

            if (Input.GetMouseButtonDown(0))
            {
                if (prologueSprites.Length <= page)
                {
                    finished = true;
                    finishImg.SetActive(false);
                    return;
                }

                touchText.gameObject.SetActive(false);
                updatePage();
            }
        }

        private void OnDisable()
        {
            if(DOTween.instance != null)
                _tween?.Kill();
        }
    }
}
