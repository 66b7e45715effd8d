// Stand-in for DOTween's Tween, Tweener and Sequence (not DOTween's code). Values snap: a tween sets its end
// value when it is created. Time still runs: the [DOTween] object counts each playing tween's delay, duration
// and loops in scaled time on the player loop, and a tween that reaches its end completes there (onComplete
// runs; a sequence runs each AppendCallback, and each nested tween's onComplete, when the sequence first passes
// its place). Infinite loops never complete. Goto sets the value at a time, linearly; easing is not applied.
using System;
using System.Collections.Generic;
using DG.Tweening.Core;
using UnityEngine;

namespace DG.Tweening
{
    public delegate void TweenCallback();

    public enum Ease
    {
        Unset = 0,
        Linear = 1,
        InSine = 2,
        InOutSine = 4,
        InQuad = 5,
        OutQuad = 6,
        OutCubic = 9,
        InFlash = 35,
    }

    public enum LoopType
    {
        Restart = 0,
        Yoyo = 1,
    }

    public abstract class Tween
    {
        public TweenCallback onComplete;

        internal object m_Target;
        internal GameObject m_Link;
        internal float m_Delay;
        internal int m_Loops = 1;
        internal LoopType m_LoopType;
        internal float m_Elapsed;
        internal bool m_Playing = true;
        internal bool m_Active = true;
        internal bool m_Nested;

        /// <summary>Length of one loop, in seconds.</summary>
        internal abstract float Duration { get; }

        /// <summary>Delay plus every loop; infinite for endless loops.</summary>
        internal float FullDuration => m_Loops < 0 ? float.PositiveInfinity : m_Delay + Duration * m_Loops;

        /// <summary>Sets the values for a time inside one loop.</summary>
        internal abstract void ApplyAt(float time);

        /// <summary>Fires what lies between the last time and this one (sequences).</summary>
        internal virtual void Pass(float from, float to)
        {
        }

        internal void GotoTime(float to, bool andPlay)
        {
            float duration = Duration;
            float local = to;
            if (duration > 0f && to > duration && m_Loops != 1)
            {
                int loop = (int)(to / duration);
                local = to - loop * duration;
                if (m_LoopType == LoopType.Yoyo && loop % 2 == 1)
                {
                    local = duration - local;
                }
            }
            ApplyAt(Mathf.Clamp(local, 0f, duration));
            m_Elapsed = m_Delay + to;
            m_Playing = andPlay;
        }

        /// <summary>Ends the tween: with complete, it jumps to its end and runs its callbacks first.</summary>
        internal void KillNow(bool complete)
        {
            if (!m_Active)
            {
                return;
            }
            if (complete)
            {
                Finish();
            }
            Deactivate();
        }

        internal virtual void Deactivate()
        {
            m_Active = false;
        }

        /// <summary>Advances a playing top-level tween; called by the [DOTween] object each frame.</summary>
        internal void Advance(float deltaTime)
        {
            if (!m_Active || !m_Playing)
            {
                return;
            }
            if (IsTargetGone())
            {
                Deactivate();
                return;
            }
            float from = m_Elapsed - m_Delay;
            m_Elapsed += deltaTime;
            Pass(from, m_Elapsed - m_Delay);
            if (m_Active && m_Elapsed >= FullDuration)
            {
                Finish();
                Deactivate();
            }
        }

        private void Finish()
        {
            ApplyAt(Duration);
            Pass(m_Elapsed - m_Delay, float.PositiveInfinity);
            m_Elapsed = FullDuration;
            onComplete?.Invoke();
        }

        // A tween whose target or linked object was destroyed is killed without completing.
        private bool IsTargetGone()
        {
            if (m_Link is not null && m_Link == null)
            {
                return true;
            }
            return m_Target is UnityEngine.Object o && o == null;
        }

        protected static bool IsAlive(UnityEngine.Object o)
        {
            return o != null;
        }
    }

    public class Tweener : Tween
    {
        private readonly float m_Duration;
        private readonly Action<float> m_Apply;

        /// <summary>apply sets the value for a fraction of the way (0 = start, 1 = end).</summary>
        internal Tweener(object target, float duration, Action<float> apply)
        {
            m_Target = target;
            m_Duration = Mathf.Max(0f, duration);
            m_Apply = apply;
            apply(1f);
            DOTweenComponent.Add(this);
        }

        internal override float Duration => m_Duration;

        internal override void ApplyAt(float time)
        {
            if (m_Target is UnityEngine.Object o && !IsAlive(o))
            {
                return;
            }
            m_Apply(m_Duration > 0f ? Mathf.Clamp01(time / m_Duration) : 1f);
        }
    }

    public sealed class Sequence : Tween
    {
        private struct Item
        {
            public float Start;
            public Tween Tween;
            public TweenCallback Callback;
        }

        private readonly List<Item> m_Items = new List<Item>();
        private float m_Duration;
        private float m_LastStart;

        internal Sequence()
        {
            DOTweenComponent.Add(this);
        }

        internal override float Duration => m_Duration;

        public Sequence Append(Tween t)
        {
            return Insert(m_Duration, t);
        }

        public Sequence Join(Tween t)
        {
            return Insert(m_LastStart, t);
        }

        public Sequence Insert(float atPosition, Tween t)
        {
            if (t == null || t.m_Nested)
            {
                return this;
            }
            t.m_Nested = true;
            m_Items.Add(new Item { Start = atPosition, Tween = t });
            m_LastStart = atPosition;
            float end = atPosition + (t.m_Loops < 0 ? t.m_Delay + t.Duration : t.FullDuration);
            m_Duration = Mathf.Max(m_Duration, end);
            return this;
        }

        public Sequence AppendInterval(float interval)
        {
            m_Duration += Mathf.Max(0f, interval);
            return this;
        }

        public Sequence AppendCallback(TweenCallback callback)
        {
            m_Items.Add(new Item { Start = m_Duration, Callback = callback });
            return this;
        }

        internal override void ApplyAt(float time)
        {
            foreach (Item item in m_Items)
            {
                if (item.Tween != null)
                {
                    float local = Mathf.Max(0f, time - item.Start);
                    item.Tween.ApplyAt(Mathf.Clamp(local - item.Tween.m_Delay, 0f, item.Tween.Duration));
                }
            }
        }

        internal override void Deactivate()
        {
            base.Deactivate();
            foreach (Item item in m_Items)
            {
                if (item.Tween != null)
                {
                    item.Tween.Deactivate();
                }
            }
        }

        // Only the first pass fires callbacks.
        internal override void Pass(float from, float to)
        {
            foreach (Item item in m_Items)
            {
                float at = item.Callback != null ? item.Start : item.Start + item.Tween.FullDuration;
                bool due = at >= from && (at < to || float.IsPositiveInfinity(to)) && !float.IsInfinity(at);
                if (!due || !m_Active)
                {
                    continue;
                }
                if (item.Callback != null)
                {
                    item.Callback();
                }
                else if (item.Tween.m_Active)
                {
                    item.Tween.m_Active = false;
                    item.Tween.onComplete?.Invoke();
                }
            }
        }
    }
}
