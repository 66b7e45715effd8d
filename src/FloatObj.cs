/*
 * Jumps this transform's tweens to GetGotoValue, then bobs local Y by moveAmount forever, yoyo, at
 * a random duration.
 */
using DG.Tweening;
using UnityEngine;

namespace TordeTec
{
    public class FloatObj : MoveObj
    {
        public override void Play()
        {
            transform.DOGoto(GetGotoValue, false);
            transform.DOLocalMoveY(transform.localPosition.y + moveAmount, Random.Range(minDuration, maxDuration))
                .SetEase(ease)
                .SetLoops(-1, LoopType.Yoyo);
        }
    }
}
