/*
 * Plays a portal sprite animation for a pooled object: an opening sequence, a looping idle, then a
 * fade-out and a return to the pool. A Lifecycle state guards each entry point, so opening runs
 * only once per enable and release happens at most once. OnEnable readies the portal hidden on its
 * first opening frame. OnDisable stops every coroutine and marks it Inactive, so each reuse from
 * the pool starts clean.
 */
using System.Collections;
using UnityEngine;

namespace TordeTec
{
    /// <summary>스폰 시점에 1회 재생되는 포탈 등장 연출.</summary>
    public class PortalEffect : MonoBehaviour
    {
        public Sprite[] openFrames;
        public Sprite[] idleFrames;
        public float frameInterval = 0.12f;

        private SpriteRenderer _sr;
        private Coroutine _idleLoop;
        private Coroutine _fadeOutLoop;
        private Lifecycle _lifecycle = Lifecycle.Inactive;

        /// <summary>
        /// The state is Inactive at first and after OnDisable. OnEnable sets Ready, PlayOpen sets
        /// Opening and then Idle, BeginFadeOutAndRelease sets FadingOut, and releaseToPool sets
        /// Releasing.
        /// </summary>
        enum Lifecycle { Inactive, Ready, Opening, Idle, FadingOut, Releasing }

        private void Awake()
        {
            _sr = GetComponent<SpriteRenderer>();
        }

        private void OnEnable()
        {
            if (null == _sr) _sr = GetComponent<SpriteRenderer>();
            StopAllCoroutines();
            _idleLoop = null;
            _fadeOutLoop = null;
            _lifecycle = Lifecycle.Ready;
            if (null != openFrames && 0 < openFrames.Length) _sr.sprite = openFrames[0];
            setAlpha(0f);
        }

        private void OnDisable()
        {
            StopAllCoroutines();
            _idleLoop = null;
            _fadeOutLoop = null;
            _lifecycle = Lifecycle.Inactive;
            setAlpha(0f);
        }

        /// <summary>‘열림’ 오프닝 애니 재생 후 ‘대기’로 전환한다.</summary>
        public IEnumerator PlayOpen()
        {
            // The body runs only when iterated as a coroutine, and only once per enable; later
            // calls end immediately.
            if (Lifecycle.Ready != _lifecycle)
                yield break;

            _lifecycle = Lifecycle.Opening;
            setAlpha(1f);
            if (null != openFrames)
            {
                // Each open frame is shown for frameInterval, so 6 frames at 0.12 seconds take
                // 0.72 seconds before the idle loop starts.
                for (int i = 0; i < openFrames.Length; i++)
                {
                    _sr.sprite = openFrames[i];
                    yield return new WaitForSeconds(frameInterval);
                }
            }
            stopIdle();
            _idleLoop = StartCoroutine(playIdleLoop());
            _lifecycle = Lifecycle.Idle;
        }

        private IEnumerator playIdleLoop()
        {
            int i = 0;
            while (true)
            {
                // Runs until stopped; with no idle frames it keeps waiting and leaves the last
                // open frame showing.
                if (null != idleFrames && 0 < idleFrames.Length)
                    _sr.sprite = idleFrames[i++ % idleFrames.Length];
                yield return new WaitForSeconds(frameInterval);
            }
        }

        /// <summary>페이드아웃 후 풀로 복귀.</summary>
        public void BeginFadeOutAndRelease(float duration = 0.35f)
        {
            // Accepted from Ready, Opening or Idle; a second call during a fade is ignored, so the
            // fade does not restart.
            if (Lifecycle.Inactive == _lifecycle || Lifecycle.Releasing == _lifecycle || Lifecycle.FadingOut == _lifecycle)
                return;
            stopIdle();
            _lifecycle = Lifecycle.FadingOut;
            _fadeOutLoop = StartCoroutine(fadeOutAndRelease(duration));
        }

        /// <summary>즉시 풀로 복귀.</summary>
        public void ReleaseImmediately()
        {
            if (Lifecycle.Inactive == _lifecycle || Lifecycle.Releasing == _lifecycle)
                return;
            // Also stops a running fade, so that coroutine cannot later call releaseToPool a
            // second time.
            StopAllCoroutines();
            _idleLoop = null;
            _fadeOutLoop = null;
            releaseToPool();
        }

        private IEnumerator fadeOutAndRelease(float duration)
        {
            if (0f >= duration)
            {
                _fadeOutLoop = null;
                releaseToPool();
                yield break;
            }

            float t = duration;
            while (0f < t)
            {
                t -= Time.deltaTime;
                // Alpha falls linearly to 0 as the duration runs out: with a duration of 0.35, it
                // is 0.5 after 0.175 seconds.
                setAlpha(Mathf.Clamp01(t / duration));
                yield return null;
            }
            _fadeOutLoop = null;
            releaseToPool();
        }

        private void releaseToPool()
        {
            if (Lifecycle.Inactive == _lifecycle || Lifecycle.Releasing == _lifecycle)
                return;
            _lifecycle = Lifecycle.Releasing;
            stopIdle();
            setAlpha(0f);
            // Without a pool the object is only deactivated, which runs OnDisable and returns the
            // state to Inactive.
            if (null != SingletonObject<ObjectPool>.Instance)
                SingletonObject<ObjectPool>.Instance.ReleaseObject(gameObject);
            else
                gameObject.SetActive(false);
        }

        private void stopIdle()
        {
            if (null != _idleLoop)
            {
                StopCoroutine(_idleLoop);
                _idleLoop = null;
            }
        }

        private void setAlpha(float a)
        {
            if (null == _sr) return;
            Color c = _sr.color;
            c.a = a;
            _sr.color = c;
        }
    }
}
