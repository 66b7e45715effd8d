/*
 * Abstract base for DOTween movement components. Subclasses implement Play using the serialized
 * settings, Start calls Play when autoStartPlay is set, and OnDestroy kills this transform's
 * tweens without completing them.
 */
using UnityEngine;
using DG.Tweening;

namespace TordeTec
{
    public abstract class MoveObj : MonoBehaviour
    {
        [SerializeField] protected bool autoStartPlay;
        [SerializeField, Range(-1f, 1f)] protected float moveAmount = 10f;
        [SerializeField] protected Ease ease;
        [SerializeField, Range(0f, 60f)] protected float minDuration = 0.3f;
        [SerializeField, Range(0f, 60f)] protected float maxDuration = 0.7f;
        [SerializeField, Range(0f, 100f)] protected float randGotoValue;

        public abstract void Play();
        /// <summary>
        /// Each read draws a new value between 0 and randGotoValue.
        /// </summary>
        protected float GetGotoValue => Random.Range(0f, randGotoValue);

        private void Start()
        {
            if (autoStartPlay) Play();
        }

        private void OnDestroy()
        {
            transform.DOKill(false);
        }
    }
}
