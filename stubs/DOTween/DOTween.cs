// Stand-in for DOTween's DOTween class, DOTweenComponent and its tween settings and control extensions
// (not DOTween's code). See Tween.cs for how tweens behave.
using System.Collections.Generic;
using DG.Tweening.Core;
using UnityEngine;

namespace DG.Tweening.Core
{
    public delegate T DOGetter<out T>();

    public delegate void DOSetter<in T>(T pNewValue);

    /// <summary>The persistent "[DOTween]" object, made with the first tween; it runs tweens each frame.</summary>
    public class DOTweenComponent : MonoBehaviour
    {
        private static readonly List<Tween> s_Tweens = new List<Tween>();

        static DOTweenComponent()
        {
            EngineHost.Resetting += () =>
            {
                s_Tweens.Clear();
                DOTween.instance = null;
            };
        }

        internal static void Add(Tween t)
        {
            if (DOTween.instance == null)
            {
                var go = new GameObject("[DOTween]");
                DontDestroyOnLoad(go);
                DOTween.instance = go.AddComponent<DOTweenComponent>();
            }
            s_Tweens.Add(t);
        }

        /// <summary>The live tweens, nested ones included.</summary>
        internal static List<Tween> Live()
        {
            s_Tweens.RemoveAll(t => !t.m_Active);
            return new List<Tween>(s_Tweens);
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            foreach (Tween t in Live())
            {
                if (!t.m_Nested)
                {
                    t.Advance(dt);
                }
            }
        }
    }
}

namespace DG.Tweening.Plugins.Options
{
    // Imported by the game but unused; an assembly records a namespace only through a type in it.
    internal static class NamespaceMarker
    {
    }
}

namespace DG.Tweening
{
    public static class DOTween
    {
        /// <summary>Null until the first tween is made.</summary>
        public static DOTweenComponent instance;

        public static Sequence Sequence()
        {
            return new Sequence();
        }

        public static Tweener To(DOGetter<float> getter, DOSetter<float> setter, float endValue, float duration)
        {
            float start = getter();
            return new Tweener(null, duration, p => setter(Mathf.Lerp(start, endValue, p)));
        }
    }

    public static class TweenSettingsExtensions
    {
        /// <summary>Stored nowhere: values snap, so easing shows only in Goto, which is linear.</summary>
        public static T SetEase<T>(this T t, Ease ease) where T : Tween
        {
            return t;
        }

        public static T SetLoops<T>(this T t, int loops, LoopType loopType) where T : Tween
        {
            if (t != null)
            {
                t.m_Loops = loops == 0 ? 1 : loops;
                t.m_LoopType = loopType;
            }
            return t;
        }

        public static T SetTarget<T>(this T t, object target) where T : Tween
        {
            if (t != null)
            {
                t.m_Target = target;
            }
            return t;
        }

        public static T SetDelay<T>(this T t, float delay) where T : Tween
        {
            if (t != null)
            {
                t.m_Delay = Mathf.Max(0f, delay);
            }
            return t;
        }

        /// <summary>The tween is killed when the linked object is destroyed.</summary>
        public static T SetLink<T>(this T t, GameObject gameObject) where T : Tween
        {
            if (t != null)
            {
                t.m_Link = gameObject;
            }
            return t;
        }

        public static T OnComplete<T>(this T t, TweenCallback action) where T : Tween
        {
            if (t != null)
            {
                t.onComplete = action;
            }
            return t;
        }
    }

    public static class TweenExtensions
    {
        public static void Kill(this Tween t, bool complete = false)
        {
            t?.KillNow(complete);
        }

        public static bool IsActive(this Tween t)
        {
            return t != null && t.m_Active;
        }

        public static void Goto(this Tween t, float to, bool andPlay = false)
        {
            if (t != null && t.m_Active)
            {
                t.GotoTime(to, andPlay);
            }
        }
    }
}
