// Stand-in for DOTween's shortcut extensions and its UI, Sprite and TextMeshPro modules (not DOTween's code):
// each makes a tween whose target is the component it was called on (snapping to whole numbers is not done).
// See Tween.cs for how tweens behave.
using System;
using DG.Tweening.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DG.Tweening
{
    public static class ShortcutExtensions
    {
        public static Tweener DOScale(this Transform target, float endValue, float duration)
        {
            return DOScale(target, new Vector3(endValue, endValue, endValue), duration);
        }

        public static Tweener DOScale(this Transform target, Vector3 endValue, float duration)
        {
            // The start scale is read here, when the tween is made. DOTween reads start values
            // when the tween starts, after any delay, so a scale changed in between gives a
            // different start in each.
            Vector3 start = target.localScale;
            return new Tweener(target, duration, p => target.localScale = Vector3.Lerp(start, endValue, p));
        }

        public static Tweener DOScaleX(this Transform target, float endValue, float duration)
        {
            float start = target.localScale.x;
            return new Tweener(target, duration, p =>
            {
                Vector3 s = target.localScale;
                s.x = Mathf.Lerp(start, endValue, p);
                target.localScale = s;
            });
        }

        public static Tweener DOLocalMove(this Transform target, Vector3 endValue, float duration, bool snapping = false)
        {
            Vector3 start = target.localPosition;
            return new Tweener(target, duration, p => target.localPosition = Vector3.Lerp(start, endValue, p));
        }

        public static Tweener DOLocalMoveX(this Transform target, float endValue, float duration, bool snapping = false)
        {
            return LocalMoveAxis(target, 0, endValue, duration);
        }

        public static Tweener DOLocalMoveY(this Transform target, float endValue, float duration, bool snapping = false)
        {
            return LocalMoveAxis(target, 1, endValue, duration);
        }

        /// <summary>A shake ends where it started, so it leaves the rotation as it is.</summary>
        public static Tweener DOShakeRotation(this Transform target, float duration, Vector3 strength, int vibrato = 10, float randomness = 90f, bool fadeOut = true)
        {
            Quaternion start = target.localRotation;
            // Vibrato, randomness and fadeOut are ignored and the rotation never moves, whereas
            // DOTween shakes it over the duration.
            return new Tweener(target, duration, p => target.localRotation = start);
        }

        /// <summary>A punch ends where it started, so it leaves the scale as it is.</summary>
        public static Tweener DOPunchScale(this Transform target, Vector3 punch, float duration, int vibrato = 10, float elasticity = 1f)
        {
            Vector3 start = target.localScale;
            // Vibrato and elasticity are ignored and the scale never moves, whereas DOTween
            // bounces it over the duration before it returns.
            return new Tweener(target, duration, p => target.localScale = start);
        }

        /// <summary>Kills the tweens whose target is this component; returns how many.</summary>
        public static int DOKill(this Component target, bool complete = false)
        {
            int count = 0;
            foreach (Tween t in DOTweenComponent.Live())
            {
                if (ReferenceEquals(t.m_Target, target) && t.m_Active)
                {
                    t.KillNow(complete);
                    count++;
                }
            }
            return count;
        }

        /// <summary>Sends the tweens whose target is this component to a time; returns how many.</summary>
        public static int DOGoto(this Component target, float to, bool andPlay = false)
        {
            int count = 0;
            foreach (Tween t in DOTweenComponent.Live())
            {
                if (ReferenceEquals(t.m_Target, target) && t.m_Active)
                {
                    t.GotoTime(to, andPlay);
                    count++;
                }
            }
            return count;
        }

        // axis 0 moves x, 1 moves y.
        private static Tweener LocalMoveAxis(Transform target, int axis, float endValue, float duration)
        {
            float start = axis == 0 ? target.localPosition.x : target.localPosition.y;
            return new Tweener(target, duration, p =>
            {
                Vector3 v = target.localPosition;
                float value = Mathf.Lerp(start, endValue, p);
                if (axis == 0)
                {
                    v.x = value;
                }
                else
                {
                    v.y = value;
                }
                target.localPosition = v;
            });
        }
    }

    public static class DOTweenModuleUI
    {
        public static Tweener DOAnchorPosY(this RectTransform target, float endValue, float duration, bool snapping = false)
        {
            float start = target.anchoredPosition.y;
            return new Tweener(target, duration, p =>
            {
                Vector2 v = target.anchoredPosition;
                v.y = Mathf.Lerp(start, endValue, p);
                target.anchoredPosition = v;
            });
        }

        public static Tweener DOAnchorPos3DY(this RectTransform target, float endValue, float duration, bool snapping = false)
        {
            float start = target.anchoredPosition3D.y;
            return new Tweener(target, duration, p =>
            {
                Vector3 v = target.anchoredPosition3D;
                v.y = Mathf.Lerp(start, endValue, p);
                target.anchoredPosition3D = v;
            });
        }

        public static Tweener DOFade(this CanvasGroup target, float endValue, float duration)
        {
            float start = target.alpha;
            return new Tweener(target, duration, p => target.alpha = Mathf.Lerp(start, endValue, p));
        }

        public static Tweener DOFade(this Image target, float endValue, float duration)
        {
            return FadeColor(target, () => target.color, c => target.color = c, endValue, duration);
        }

        public static Tweener DOColor(this Image target, Color endValue, float duration)
        {
            Color start = target.color;
            return new Tweener(target, duration, p => target.color = Color.Lerp(start, endValue, p));
        }

        internal static Tweener FadeColor(object target, Func<Color> get, Action<Color> set, float endValue, float duration)
        {
            float start = get().a;
            return new Tweener(target, duration, p =>
            {
                Color c = get();
                c.a = Mathf.Lerp(start, endValue, p);
                set(c);
            });
        }
    }

    public static class DOTweenModuleSprite
    {
        public static Tweener DOFade(this SpriteRenderer target, float endValue, float duration)
        {
            return DOTweenModuleUI.FadeColor(target, () => target.color, c => target.color = c, endValue, duration);
        }
    }

    public static class ShortcutExtensionsTMPText
    {
        public static Tweener DOFade(this TMP_Text target, float endValue, float duration)
        {
            return DOTweenModuleUI.FadeColor(target, () => target.color, c => target.color = c, endValue, duration);
        }

        public static Tweener DOFontSize(this TMP_Text target, float endValue, float duration)
        {
            float start = target.fontSize;
            return new Tweener(target, duration, p => target.fontSize = Mathf.Lerp(start, endValue, p));
        }
    }
}
