/*
 * Stores the desktop window settings in PlayerPrefs and pushes them into Unity and the window
 * controller. Each getter supplies a default for a missing key, and each setter saves straight
 * away. The Apply methods read the stored values back, so call a setter before the matching Apply.
 * Reset deletes the setting keys and re-applies them, leaving the one-time hint flags as they
 * were.
 */
using Kirurobo;
using UnityEngine;

namespace TordeTec
{
    public static class DesktopPrefs
    {
        private const string KeyAlwaysOnTop = "DH_AlwaysOnTop";
        private const string KeyMaxFps = "DH_MaxFps";
        private const string KeyMasterVolume = "DH_MasterVolume";
        private const string KeyLayoutAuto = "DH_LayoutAuto";
        private const string KeyMuted = "DH_Muted";
        private const string KeyWindowPosLocked = "DH_WindowPosLocked";
        private const string KeyScaleHintShown = "DH_ScaleHintShown";
        private const string KeyShortcutHintShownV1 = "DH_ShortcutHintShown_v1";
        private const string KeyWindowScalePercent = "DH_WindowScalePercent";

        public static bool GetAlwaysOnTop()
        {
            // A missing key means enabled, so always-on-top defaults to on.
            return 1 == PlayerPrefs.GetInt(KeyAlwaysOnTop, 1);
        }

        public static void SetAlwaysOnTop(bool v)
        {
            PlayerPrefs.SetInt(KeyAlwaysOnTop, v ? 1 : 0);
            PlayerPrefs.Save();
        }

        public static bool GetScaleHintShown()
        {
            return 1 == PlayerPrefs.GetInt(KeyScaleHintShown, 0);
        }

        public static void SetScaleHintShown()
        {
            PlayerPrefs.SetInt(KeyScaleHintShown, 1);
            PlayerPrefs.Save();
        }

        public static bool GetShortcutHintShown()
        {
            return 1 == PlayerPrefs.GetInt(KeyShortcutHintShownV1, 0);
        }

        public static void SetShortcutHintShown()
        {
            PlayerPrefs.SetInt(KeyShortcutHintShownV1, 1);
            PlayerPrefs.Save();
        }

        public static int GetWindowScalePercent()
        {
            // Stored values outside 100 to 300 are clamped on read as well as on write, so a
            // hand-edited 50 reads as 100.
            return Mathf.Clamp(PlayerPrefs.GetInt(KeyWindowScalePercent, 100), 100, 300);
        }

        public static void SetWindowScalePercent(int percent)
        {
            PlayerPrefs.SetInt(KeyWindowScalePercent, Mathf.Clamp(percent, 100, 300));
            PlayerPrefs.Save();
        }

        /// <returns>0 = 제한 없음</returns>
        public static int GetMaxFps()
        {
            return PlayerPrefs.GetInt(KeyMaxFps, 60);
        }

        public static void SetMaxFps(int v)
        {
            // Negative input is stored as 0, which means no frame limit.
            PlayerPrefs.SetInt(KeyMaxFps, Mathf.Max(0, v));
            PlayerPrefs.Save();
        }

        public static void ApplyMaxFps()
        {
            int fps = GetMaxFps();
            // Zero maps to -1, Unity's value for the platform default frame rate; a stored 60 caps
            // the rate at 60.
            Application.targetFrameRate = 0 >= fps ? -1 : fps;
        }

        public static float GetMasterVolume()
        {
            return Mathf.Clamp01(PlayerPrefs.GetFloat(KeyMasterVolume, 0.5f));
        }

        public static void SetMasterVolume(float v)
        {
            PlayerPrefs.SetFloat(KeyMasterVolume, Mathf.Clamp01(v));
            PlayerPrefs.Save();
        }

        public static void ApplyMasterVolume()
        {
            // Mute wins over the stored volume without overwriting it, so unmuting restores the
            // previous level.
            AudioListener.volume = GetMuted() ? 0f : GetMasterVolume();
        }

        /// <summary>첫 씬 로드 전에 저장된 볼륨을 적용한다</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void BootApplyAudio()
        {
            // Runs once after the first scene has loaded and applies the saved mute and volume to
            // AudioListener.
            ApplyMasterVolume();
        }

        public static bool GetLayoutAuto()
        {
            return 1 == PlayerPrefs.GetInt(KeyLayoutAuto, 1);
        }

        public static void SetLayoutAuto(bool v)
        {
            PlayerPrefs.SetInt(KeyLayoutAuto, v ? 1 : 0);
            PlayerPrefs.Save();
        }

        public static bool GetMuted()
        {
            return 1 == PlayerPrefs.GetInt(KeyMuted, 0);
        }

        public static void SetMuted(bool v)
        {
            PlayerPrefs.SetInt(KeyMuted, v ? 1 : 0);
            PlayerPrefs.Save();
        }

        public static void ToggleMuted()
        {
            SetMuted(!GetMuted());
            ApplyMasterVolume();
        }

        public static void ToggleAlwaysOnTop()
        {
            SetAlwaysOnTop(!GetAlwaysOnTop());
            ApplyAlwaysOnTop();
        }

        public static void ApplyAlwaysOnTop()
        {
            // Only the first controller found is updated. With none in the scene, nothing is
            // changed until the next apply.
            UniWindowController uwc = Object.FindFirstObjectByType<UniWindowController>();
            if (null != uwc)
                uwc.isTopmost = GetAlwaysOnTop();
        }

        public static bool GetWindowPosLocked()
        {
            return 1 == PlayerPrefs.GetInt(KeyWindowPosLocked, 0);
        }

        public static void SetWindowPosLocked(bool v)
        {
            PlayerPrefs.SetInt(KeyWindowPosLocked, v ? 1 : 0);
            PlayerPrefs.Save();
        }

        public static void ResetSettingsToDefaults()
        {
            // The scale and shortcut hint flags are not deleted, so hints already shown stay
            // dismissed after a reset.
            PlayerPrefs.DeleteKey(KeyAlwaysOnTop);
            PlayerPrefs.DeleteKey(KeyMaxFps);
            PlayerPrefs.DeleteKey(KeyMasterVolume);
            PlayerPrefs.DeleteKey(KeyMuted);
            PlayerPrefs.DeleteKey(KeyLayoutAuto);
            PlayerPrefs.DeleteKey(KeyWindowPosLocked);
            PlayerPrefs.DeleteKey(KeyWindowScalePercent);
            PlayerPrefs.Save();

            // Re-applying reads the now missing keys, so each setting takes its default: volume
            // 0.5, 60 fps, topmost on and window unlocked.
            ApplyMasterVolume();
            ApplyMaxFps();
            ApplyAlwaysOnTop();
            ApplyWindowPosLock();
        }

        public static void ApplyWindowPosLock()
        {
            bool locked = GetWindowPosLocked();
            UniWindowMoveHandle[] handles = Object.FindObjectsByType<UniWindowMoveHandle>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            for (int i = 0; i < handles.Length; ++i)
            {
                // Move handles, inactive ones included, keep working while the window is zoomed
                // and are switched off entirely while the position is locked.
                handles[i].disableOnZoomed = false;
                handles[i].enabled = !locked;
            }
        }
    }
}
