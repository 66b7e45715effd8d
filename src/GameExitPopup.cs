using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace TordeTec
{
    /// <summary>
    /// Exit confirmation popup: asks the user whether they really want to leave
    /// the game. Also exposes the desktop auto-launch checkbox.
    ///
    /// Every reference is resolved defensively (direct serialized ref first,
    /// then a name lookup) and the OK / Cancel listeners are hooked at runtime.
    ///
    /// Confirm runs the logout-then-quit flow while the Cancel / close (X)
    /// buttons simply hide the popup.
    /// </summary>
    public class GameExitPopup : PopupBase
    {
        [SerializeField] private TextMeshProUGUI textInfo;
        [SerializeField] private Toggle autoLaunchToggle;
        [SerializeField] private TextMeshProUGUI autoLaunchLabel;
        [SerializeField] private Button btnOk;
        [SerializeField] private Button btnCancel;

        // Guards against the logout/quit sequence firing more than once.
        private bool quitting = false;

        void Awake()
        {
            Resolve();
            HookListeners();
        }

        public override void OnEnable()
        {
            base.OnEnable();

            // Re-resolve and re-hook defensively in case OnEnable fires before
            // Awake on the very first activation.
            Resolve();
            HookListeners();

            // Reopening the popup clears the guard and re-enables the buttons that a previous
            // confirm disabled.
            quitting = false;
            if (btnOk != null) btnOk.interactable = true;
            if (btnCancel != null) btnCancel.interactable = true;

            // Localized copy.
            if (textInfo != null && SingletonObject<DataText>.Instance != null)
                textInfo.text = SingletonObject<DataText>.Instance.GetText("TEXT_APP_CLOSE_DESC");
            if (autoLaunchLabel != null && SingletonObject<DataText>.Instance != null)
                autoLaunchLabel.text = SingletonObject<DataText>.Instance.GetText("TEXT_DESKTOP_AUTO_LAUNCH");

            // Reflect the current auto-launch state. Where the feature is
            // unsupported, hide the row rather than show a toggle that silently
            // does nothing.
            if (autoLaunchToggle != null)
            {
                // Counting the editor as supported lets the row be tested there even where
                // DesktopAutoLaunch.IsSupported is false.
                bool supported = DesktopAutoLaunch.IsSupported || Application.isEditor;
                autoLaunchToggle.gameObject.SetActive(supported);
                // SetIsOnWithoutNotify shows the stored state without firing OnAutoLaunchChanged,
                // which would otherwise write the setting back on every open.
                if (supported)
                    autoLaunchToggle.SetIsOnWithoutNotify(DesktopAutoLaunch.IsEnabled());
            }
        }

        /// <summary>Show the exit confirmation popup.</summary>
        public void Show()
        {
            if (!gameObject.activeSelf)
                gameObject.SetActive(true);
        }

        /// <summary>
        /// Confirm: log the player out, then quit. If there is no authenticated
        /// session we quit at once.
        /// </summary>
        void OnClickOk()
        {
            if (quitting) return;
            PlayButtonSfx();

            // The guard and both buttons are set before the logout call, so no second click can
            // start another logout while its callback is pending.
            quitting = true;
            if (btnOk != null) btnOk.interactable = false;
            if (btnCancel != null) btnCancel.interactable = false;

            if (ApiClient.Instance.IsAuthenticated)
                ApiClient.Instance.LogoutThen(QuitNow);
            else
                QuitNow();
        }

        private static void QuitNow()
        {
            Application.Quit();
        }

        /// <summary>Dismiss the popup without quitting.</summary>
        void OnClickCancel()
        {
            PlayButtonSfx();
            Hide(false);
        }

        void OnAutoLaunchChanged(bool on)
        {
            // SetEnabled returning false means the change did not apply. The revert uses
            // SetIsOnWithoutNotify so it does not re-enter this handler.
            if (!DesktopAutoLaunch.SetEnabled(on) && autoLaunchToggle != null)
            {
                // Change failed: restore the real state and tell the user.
                autoLaunchToggle.SetIsOnWithoutNotify(DesktopAutoLaunch.IsEnabled());
                if (SingletonObject<DataText>.Instance != null)
                    Popup.Notification(SingletonObject<DataText>.Instance.GetText("TEXT_DESKTOP_AUTO_LAUNCH_FAILED"), 0, false);
            }
        }

        /// <summary>
        /// Fill in any reference that was not serialized. Looks up by object name
        /// anywhere in the hierarchy.
        /// </summary>
        private void Resolve()
        {
            if (textInfo == null)
            {
                Transform t = FindDeep("Text_Info");
                if (t != null) textInfo = t.GetComponent<TextMeshProUGUI>();
            }
            if (autoLaunchToggle == null)
            {
                // The fallback finds the auto-launch toggle by the object name "BossRepeat", so
                // renaming that object in the prefab breaks the fallback.
                Transform t = FindDeep("BossRepeat");
                if (t != null) autoLaunchToggle = t.GetComponent<Toggle>();
            }
            // This runs after the toggle lookup because the label is found as the toggle's child
            // named "Text".
            if (autoLaunchLabel == null && autoLaunchToggle != null)
            {
                Transform t = autoLaunchToggle.transform.Find("Text");
                if (t != null) autoLaunchLabel = t.GetComponent<TextMeshProUGUI>();
            }
            if (btnOk == null)
            {
                Transform t = FindDeep("Button_Ok");
                if (t != null) btnOk = t.GetComponent<Button>();
            }
            if (btnCancel == null)
            {
                Transform t = FindDeep("Button_Cancel");
                if (t != null) btnCancel = t.GetComponent<Button>();
            }
        }

        /// <summary>Finds a child (any depth) by exact name, including inactive ones.</summary>
        private Transform FindDeep(string childName)
        {
            // Inactive children are included. With duplicate names, the first match in hierarchy
            // order wins.
            Transform[] all = GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i].name == childName) return all[i];
            }
            return null;
        }

        /// <summary>Wires the buttons at runtime (idempotent: removes before adding).</summary>
        private void HookListeners()
        {
            // The close (X) button is not cached. It is looked up on every hook and shares the
            // Cancel handler.
            Transform close = FindDeep("Close");
            if (close != null)
            {
                Button b = close.GetComponent<Button>();
                if (b != null)
                {
                    // Awake and OnEnable both hook, so each listener is removed before it is added
                    // to keep exactly one.
                    b.onClick.RemoveListener(OnClickCancel);
                    b.onClick.AddListener(OnClickCancel);
                }
            }

            if (btnOk != null)
            {
                btnOk.onClick.RemoveListener(OnClickOk);
                btnOk.onClick.AddListener(OnClickOk);
            }
            if (btnCancel != null)
            {
                btnCancel.onClick.RemoveListener(OnClickCancel);
                btnCancel.onClick.AddListener(OnClickCancel);
            }
            if (autoLaunchToggle != null)
            {
                autoLaunchToggle.onValueChanged.RemoveListener(OnAutoLaunchChanged);
                autoLaunchToggle.onValueChanged.AddListener(OnAutoLaunchChanged);
            }
        }

        private void PlayButtonSfx()
        {
            if (SingletonObject<SoundManager>.Instance != null)
                SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON");
        }
    }
}
