/*
 * Plays the popup-open and button-click sound effects by alias and adds a click-sound hook to
 * buttons. NotifyPopupOpened plays the open sound and then wires the buttons under the popup root,
 * while WireAllButtons wires every button in the scene. Each hook plays the generic click only for
 * left clicks or submits on an interactable button.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TordeTec
{
    // Popup entry sound and button click sound.
    internal static class UISoundFeedback
    {
        private const string alias_popup_open    = "SOUND_SFX_POPUP_OPEN";
        internal const string alias_click_generic = "SOUND_SFX_BUTTON";

        internal static void NotifyPopupOpened(Transform root)
        {
            Play(alias_popup_open);
            WireButtons(root);
        }

        // Silent when the sound manager or data is not ready, or the alias has no address.
        internal static void Play(string alias)
        {
            if (SingletonObject<SoundManager>.Instance == null
                || SingletonObject<DataGame>.Instance == null
                || string.IsNullOrEmpty(SingletonObject<DataGame>.Instance.GetSoundAddress(alias)))
                return;
            // The address lookup is only a check; PlaySFX receives the alias itself.
            SingletonObject<SoundManager>.Instance.PlaySFX(alias);
        }

        // Idempotent wire of every button in the scene, inactive ones included.
        internal static void WireAllButtons()
        {
            // Scans every Button in every loaded scene, so it suits one-off passes, not per-frame
            // use.
            foreach (Button button in Object.FindObjectsByType<Button>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                WireButton(button);
        }

        internal static void WireButtons(Transform root)
        {
            if (root == null) return;
            // includeInactive is true, so buttons under hidden children are wired before they
            // appear.
            foreach (Button button in root.GetComponentsInChildren<Button>(true))
                WireButton(button);
        }

        private static void WireButton(Button button)
        {
            if (button == null) return;
            if (button.GetComponent<UIButton>() != null) return;                      // plays its own sound
            if (button.GetComponent<UIButtonSfxHook>() != null) return;               // idempotent
            button.gameObject.AddComponent<UIButtonSfxHook>();
        }
    }

    /// <summary>
    /// Added only by WireButton, and only to objects that already carry a Button.
    /// </summary>
    internal sealed class UIButtonSfxHook : MonoBehaviour, IPointerClickHandler, ISubmitHandler
    {
        private Button button;

        private void Awake()
        {
            // Cached once; if the Button is removed later, the hook stays silent.
            button = GetComponent<Button>();
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            // Right and middle clicks make no sound.
            if (eventData.button == PointerEventData.InputButton.Left)
                PlayIfInteractable();
        }

        /// <summary>
        /// Keyboard or gamepad submit plays the same click as a pointer click.
        /// </summary>
        public void OnSubmit(BaseEventData eventData)
        {
            PlayIfInteractable();
        }

        private void PlayIfInteractable()
        {
            // Disabled buttons, or buttons that a parent CanvasGroup blocks, stay silent.
            if (button != null && button.IsInteractable())
                UISoundFeedback.Play(UISoundFeedback.alias_click_generic);
        }
    }
}
