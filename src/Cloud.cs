/*
 * Drifts a cloud in an endless loop: from its starting x to 4, a snap to −4, then back to the
 * starting x, over a random total of 45 to 60 s. For starting x within ±4 the two leg fractions
 * sum to 1: at x = 0 each leg takes half.
 */
using UnityEngine;
using DG.Tweening;

namespace TordeTec
{
    public class Cloud : MonoBehaviour
    {
        Sequence _seq = null;
        // Start is called before the first frame update
        void Start()
        {
            float time = Random.Range(45f, 60f);
            float per1 = 1;
            // When x is exactly 4, per1 stays 1, so the first leg spends the full time with no
            // distance to cover.
            if (0 != (4f - transform.localPosition.x))
            {
                per1 = (4f - transform.localPosition.x) / 8f;
            }
            float per2 = 1;
            float d = Mathf.Abs(-4f - transform.localPosition.x);
            if (0 != d)
            {
                per2 = d / 8f;
            }

            float posValue = transform.localPosition.x;

            _seq = DOTween.Sequence();
            _seq.Append(transform.DOLocalMoveX(4f, time * per1).SetEase(Ease.Linear));
            // A zero-duration move snaps the cloud to −4 without drifting there.
            _seq.Append(transform.DOLocalMoveX(-4f, 0f));
            _seq.Append(transform.DOLocalMoveX(posValue, time * per2).SetEase(Ease.Linear));
            _seq.SetLoops(-1, LoopType.Restart);
        }

        private void OnDisable()
        {
            if (DOTween.instance != null)
            {
                _seq?.Kill();
            }
        }

    }
}
