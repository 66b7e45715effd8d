/*
 * Shows a single modal popup, parented under a chosen canvas, while the server can't be used, and
 * lets the player open an invite link, quit, or open a text guide in a second popup. Show creates
 * the popup and sets Instance, and SetTroubleshootingAvailable and Dismiss act on that instance.
 * The chosen guide is kept in a static field so that Awake can read it while the popup is created.
 * Hide destroys the popup, and OnDestroy clears Instance so a later Show can build a new one.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TordeTec
{
    /// <summary>
    /// Non-skippable modal shown while the server cannot be used.
    /// Safe actions only: open Discord, quit, or read a troubleshooting guide when one is available.
    /// </summary>
    public class ServerStatePopup : PopupBase
    {
        /// <summary>
        /// Set only by Show and cleared in OnDestroy. While it is non-null, Show does nothing.
        /// </summary>
        public static ServerStatePopup Instance { get; private set; }

        /// <summary>
        /// Static, so it outlives each popup object. Awake reads it, SetTroubleshootingAvailable
        /// writes it, and Dismiss resets it to None.
        /// </summary>
        private static TroubleshootingGuide _availableGuide = TroubleshootingGuide.None;

        private Button _troubleshootButton;
        private GameObject _troubleshootingPopup;
        /// <summary>
        /// Decides which body text key the guide window loads.
        /// </summary>
        private TroubleshootingGuide _activeGuide = TroubleshootingGuide.None;

        public enum TroubleshootingGuide
        {
            None,
            GeneralNetwork,
            DnsTls
        }

        public static void Show()
        {
            // Only one popup at a time; repeated calls while one exists are ignored.
            if (Instance != null)
                return;

            try
            {
                var prefab = SingletonObject<ResourceManager>.Instance.GetResource<GameObject>("ServerStatePopup");
                if (prefab == null)
                {
                    Debug.LogError("[ServerStatePopup] prefab not found (Addressables address 'ServerStatePopup')");
                    return;
                }

                var canvas = findParentCanvas();
                if (canvas == null)
                {
                    Debug.LogError("[ServerStatePopup] no canvas to attach");
                    return;
                }

                var newObj = UnityEngine.Object.Instantiate(prefab, canvas);
                // Reparents with worldPositionStays false, so the prefab's local position,
                // rotation and scale are kept relative to the canvas.
                newObj.transform.SetParent(canvas, false);
                // Awake has already run inside Instantiate by now, so it can't use Instance and
                // reads the static guide instead.
                Instance = newObj.GetComponent<ServerStatePopup>();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        public static void Dismiss()
        {
            // Reset before hiding, so a later popup starts with the troubleshoot button hidden.
            _availableGuide = TroubleshootingGuide.None;
            if (Instance != null)
                Instance.dismissWithGuide();
        }

        public static void SetTroubleshootingAvailable(TroubleshootingGuide guide, string diagnostic)
        {
            // With no popup open, the call is dropped and the guide is not stored.
            if (Instance == null)
                return;

            _availableGuide = guide;
            Instance.setTroubleshootingGuide(guide);
            Debug.LogWarning("[ServerStatePopup] troubleshooting=" + guide +
                             " diagnostic=" + (string.IsNullOrEmpty(diagnostic) ? "-" : diagnostic));
        }

        private static Transform findParentCanvas()
        {
            // Tries "Canvas Top", then "TempCanvas", then falls back to Popup.canvasNearest.
            var titleCanvas = GameObject.Find("Canvas Top");
            if (titleCanvas == null)
                titleCanvas = GameObject.Find("TempCanvas");
            if (titleCanvas != null)
                return titleCanvas.transform;
            return Popup.canvasNearest;
        }

        void Awake()
        {
            wireButton("BG/Button_Discord", onClickDiscord);
            wireButton("BG/Button_Quit", onClickQuit);
            // Optional, so a prefab without this node logs no error and the field stays null.
            _troubleshootButton = wireButton("BG/Button_Troubleshoot", onClickTroubleshoot, true);
            // Applies any guide recorded by an earlier call that Dismiss has not reset.
            setTroubleshootingGuide(_availableGuide);
        }

        private Button wireButton(string path, UnityAction action, bool optional = false)
        {
            var t = transform.Find(path);
            if (t == null)
            {
                if (!optional)
                {
                    Debug.LogError("[ServerStatePopup] missing node: " + path);
                }
                return null;
            }

            var btn = t.GetComponent<Button>();
            // A node with no Button component gets no listener and returns null.
            if (btn != null)
                btn.onClick.AddListener(action);
            return btn;
        }

        private void setTroubleshootingGuide(TroubleshootingGuide guide)
        {
            // When the guide changes, an open guide window is closed so it doesn't keep showing
            // the old text. If the guide stays the same, the window stays open.
            if (_activeGuide != guide && _troubleshootingPopup != null)
            {
                dismissGuideOnly();
            }

            _activeGuide = guide;
            if (_troubleshootButton != null)
                _troubleshootButton.gameObject.SetActive(guide != TroubleshootingGuide.None);
        }

        private void onClickDiscord()
        {
            SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON");
            Application.OpenURL("https://chat.example/invite");
        }

        private void onClickQuit()
        {
            SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON");
            Application.Quit();
        }

        private void onClickTroubleshoot()
        {
            SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON");
            // A guide window is already open, so no second one is created.
            if (_troubleshootingPopup != null)
                return;

            try
            {
                var title = SingletonObject<DataText>.Instance != null
                    ? SingletonObject<DataText>.Instance.GetText("TEXT_CONNECTION_TROUBLESHOOT_TITLE")
                    : null;
                // DnsTls gets its own body text. GeneralNetwork and any other value get the
                // general text.
                var bodyKey = _activeGuide == TroubleshootingGuide.DnsTls
                    ? "TEXT_CONNECTION_TROUBLESHOOT_BODY"
                    : "TEXT_CONNECTION_TROUBLESHOOT_BODY_GENERAL";
                var body = SingletonObject<DataText>.Instance != null
                    ? SingletonObject<DataText>.Instance.GetText(bodyKey)
                    : null;

                // A lookup that returns its own key is treated as missing text, so the built-in
                // English text is used.
                if (string.IsNullOrEmpty(title) || title == "TEXT_CONNECTION_TROUBLESHOOT_TITLE")
                {
                    title = "Connection Troubleshooting";
                }
                if (string.IsNullOrEmpty(body) || body == bodyKey)
                {
                    body = _activeGuide == TroubleshootingGuide.DnsTls
                        ? "The secure connection failed. On Windows, enable system DNS over HTTPS with plaintext fallback disabled, then restart the game. On macOS, try a secure DNS profile/app, VPN, another network, or USB tethering. If the issue continues, send Player.log to us on Discord."
                        : "The game could not reach the server. The server may be temporarily unstable, or your current network path may have a problem. Check the Steam/Discord notice; the game will keep retrying automatically. If the issue continues, try a VPN, another network, or USB tethering, then send Player.log to us on Discord.";
                }

                // The first callback clears the field, so the button can open the window again
                // after it closes.
                _troubleshootingPopup = Popup.ShowOKCancel(
                    Popup.ExpandedSize,
                    title,
                    body,
                    TextAlignmentOptions.Left,
                    () => { _troubleshootingPopup = null; },
                    null,
                    "TEXT_OK",
                    "TEXT_CANCEL",
                    false);
            }
            catch (Exception ex)
            {
                Debug.LogError("[ServerStatePopup] troubleshooting guide creation failed: " + ex);
                // Cleared so that the next click tries again.
                _troubleshootingPopup = null;
            }
        }

        private void dismissWithGuide()
        {
            dismissGuideOnly();
            Hide();
        }

        private void dismissGuideOnly()
        {
            if (_troubleshootingPopup == null)
                return;

            // The popup's own Hide is preferred. Destroy is used only when the object has no
            // UICommonPopup.
            var popup = _troubleshootingPopup.GetComponent<UICommonPopup>();
            if (popup != null)
                popup.Hide();
            else
                UnityEngine.Object.Destroy(_troubleshootingPopup);
            _troubleshootingPopup = null;
        }

        public override void Hide(bool force = false)
        {
            // After the base hide runs the object is destroyed, which triggers OnDestroy and
            // clears Instance.
            base.Hide(force);
            UnityEngine.Object.Destroy(this.gameObject);
        }

        void OnDestroy()
        {
            // Clears Instance only when it is this object, so destroying any other copy leaves the
            // current Instance alone.
            if (Instance == this)
                Instance = null;
        }
    }
}
