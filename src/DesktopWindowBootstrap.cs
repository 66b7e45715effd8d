/*
 * Runs once after the first scene loads to set up the transparent desktop window. It forces
 * windowed mode, finds or creates a UniWindowController on a persistent GameObject, and applies
 * the saved topmost, frame rate and volume. It then adds the scale and popup-flip controllers to
 * that object if they are missing.
 */
using Kirurobo;
using UnityEngine;

namespace TordeTec
{
    public static class DesktopWindowBootstrap
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Init()
        {
            BrateBex.ModMenu.Install();

            if (FullScreenMode.Windowed != Screen.fullScreenMode || Screen.fullScreen)
            {
                Screen.fullScreenMode = FullScreenMode.Windowed;
                Screen.fullScreen = false;
            }

            UniWindowController uwc = Object.FindFirstObjectByType<UniWindowController>();
            GameObject go;

            if (null == uwc)
            {
                // A created window object survives scene loads and is made transparent by alpha
                // with hit testing enabled.
                go = new GameObject("DesktopWindow");
                Object.DontDestroyOnLoad(go);
                uwc = go.AddComponent<UniWindowController>();
                uwc.transparentType = UniWindowController.TransparentType.Alpha;
                uwc.isHitTestEnabled = true;
                uwc.isTransparent = true;
            }
            else
            {
                go = uwc.gameObject;
            }

            uwc.forceWindowed = true;

            uwc.isTopmost = DesktopPrefs.GetAlwaysOnTop();
            DesktopPrefs.ApplyMaxFps();
            DesktopPrefs.ApplyMasterVolume();

            // The existence checks keep a pre-placed controller object from getting duplicate
            // components.
            if (null == go.GetComponent<DesktopWindowScaleController>())
                go.AddComponent<DesktopWindowScaleController>();

            if (null == go.GetComponent<DesktopPopupFlipController>())
                go.AddComponent<DesktopPopupFlipController>();
        }
    }
}
