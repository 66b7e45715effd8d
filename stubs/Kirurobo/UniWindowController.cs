// Stand-in for Kirurobo's UniWindowController and UniWindowMoveHandle (not its code): they hold the window
// settings they are given; there is one monitor, 1920x1080 at the origin.
using UnityEngine;

namespace Kirurobo
{
    public class UniWindowController : MonoBehaviour
    {
        public enum TransparentType
        {
            None = 0,
            Alpha = 1,
            ColorKey = 2,
        }

        private static readonly Rect s_Monitor = new Rect(0f, 0f, 1920f, 1080f);

        public bool isTransparent { get; set; }
        public TransparentType transparentType { get; set; } = TransparentType.Alpha;
        public bool isHitTestEnabled { get; set; } = true;
        public bool isTopmost { get; set; }
        public bool isFreePositioningEnabled { get; set; }
        public bool forceWindowed { get; set; }
        public Vector2 windowPosition { get; set; }

        /// <summary>The window's client size; it is the stand-in screen's size.</summary>
        public Vector2 windowSize
        {
            get { return new Vector2(Screen.width, Screen.height); }
            set
            {
                Screen.width = Mathf.RoundToInt(value.x);
                Screen.height = Mathf.RoundToInt(value.y);
            }
        }

        public static int GetMonitorCount()
        {
            return 1;
        }

        /// <summary>The rectangle of monitor <paramref name="index"/>; any index gives the one monitor.</summary>
        public static Rect GetMonitorRect(int index)
        {
            return s_Monitor;
        }
    }

    public class UniWindowMoveHandle : MonoBehaviour
    {
        public bool disableOnZoomed = true;
    }
}
