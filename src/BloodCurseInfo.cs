/*
 * Shows a description that appears at full opacity, holds 2.5 seconds and fades out over 0.5
 * seconds, next to a counter that restarts at 10 on each enable and drops by one per second,
 * stopping at 0.
 */
using UnityEngine;
using TMPro;
using DG.Tweening;

namespace TordeTec
{
    public class BloodCurseInfo : MonoBehaviour
    {
        public TextMeshProUGUI   descText;
        public TextMeshProUGUI   countText;

        private float timeInterval;
        private int count;

        private Sequence _seq;

        private void OnEnable()
        {
            timeInterval = 0f;
            count = 10;
            countText.text = count.ToString();

            _seq = DOTween.Sequence();
            _seq
                .Append(descText.DOFade(1f, 0f))
                .AppendInterval(2.5f)
                .Append(descText.DOFade(0f, 0.5f));
        }

        private void OnDisable()
        {
            if (null != DOTween.instance)
                _seq?.Kill();
        }

        private void Update()
        {
            timeInterval += Time.deltaTime;
            if (1 < timeInterval)
            {
                // Subtracting one second instead of zeroing keeps the overshoot, so a total of 1.3
                // s leaves 0.3 s toward the next tick.
                timeInterval -= 1;
                count = Mathf.Max(0, count - 1);
                countText.text = count.ToString();
            }
        }
    }
}
