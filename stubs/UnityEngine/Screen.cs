// Stand-in for Unity's UnityEngine.Screen, FullScreenMode and SleepTimeout (not Unity's code): a display that is never shown.
namespace UnityEngine
{
    public enum FullScreenMode
    {
        ExclusiveFullScreen = 0,
        FullScreenWindow = 1,
        MaximizedWindow = 2,
        Windowed = 3,
    }

    public static class SleepTimeout
    {
        public const int NeverSleep = -1;
    }

    public static class Screen
    {
        static FullScreenMode _mode = FullScreenMode.Windowed;

        /// <summary>Window width in pixels, 1920 by default. The setter is the stand-in's (Unity's is read-only).</summary>
        public static int width { get; set; } = 1920;

        /// <summary>Window height in pixels, 1080 by default. The setter is the stand-in's (Unity's is read-only).</summary>
        public static int height { get; set; } = 1080;

        // -2: follow the system setting.
        public static int sleepTimeout { get; set; } = -2;

        /// <summary>Any mode but Windowed counts as full screen.</summary>
        public static FullScreenMode fullScreenMode
        {
            get => _mode;
            set => _mode = value;
        }

        public static bool fullScreen
        {
            get => _mode != FullScreenMode.Windowed;
            set
            {
                if (!value)
                {
                    _mode = FullScreenMode.Windowed;
                }
                else if (_mode == FullScreenMode.Windowed)
                {
                    _mode = FullScreenMode.FullScreenWindow;
                }
            }
        }

        public static void SetResolution(int width, int height, bool fullscreen)
        {
            Screen.width = width;
            Screen.height = height;
            fullScreen = fullscreen;
        }
    }
}
