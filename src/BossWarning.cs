/*
 * As soon as it wakes, the component starts an endlessly pulsing scale tween on the centre icon
 * and a sequence that slides the top and bottom texts 540 units apart over 1.5 s and then fades
 * the CanvasGroup out over 0.5 s. The object destroys itself on a timer, and both tweens are
 * killed when it is disabled.
 */
using UnityEngine;
using DG.Tweening;
using TordeTec;

namespace TordeTec
{
    /// <summary>
    /// 트레저 헌트/보스 도전 시작 시 1회 재생하는 경고 연출 애니메이션을 담당하는 컴포넌트입니다.
    /// </summary>
    public class BossWarning : MonoBehaviour
    {
        public GameObject WarningTextTop;
        public GameObject WarningTextBottom;
        public GameObject WarningIconCenter;

        private Sequence _seq;
        private Tween _tween;

        private void Awake()
        {
            _tween = WarningIconCenter.transform.DOScale(new Vector3(1.2f, 1.2f, 1f), 0.5f).SetEase(Ease.InOutSine).SetLoops(-1, LoopType.Yoyo);

            _seq = DOTween.Sequence();
            _seq.Append(WarningTextTop.transform.DOLocalMoveX(WarningTextTop.transform.localPosition.x - 540, 1.5f).SetEase(Ease.Linear));
            _seq.Join(WarningTextBottom.transform.DOLocalMoveX(WarningTextBottom.transform.localPosition.x + 540, 1.5f).SetEase(Ease.Linear));
            // The fade requires a CanvasGroup on this same GameObject and starts at 1.5 s, when
            // the slide ends.
            _seq.Insert(1.5f, GetComponent<CanvasGroup>().DOFade(0, 0.5f));

            // With auto boss challenge on, destruction comes at 0.7 s, partway through the slide
            // and before the fade. Otherwise it comes at 2 s, when the fade has just finished.
            if (SingletonObject<TordeTec.Battle>.Instance.AutoBossChallenge)
                Destroy(gameObject, 0.7f);
            else
                Destroy(gameObject, 2f);
        }

        private void OnDisable()
        {
            // Tweens are killed only while DOTween's instance still exists.
            if (DOTween.instance != null)
            {
                _seq?.Kill();
                _tween?.Kill();
            }
        }
    }
}
