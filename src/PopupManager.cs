using System.Collections.Generic;
using UnityEngine;

namespace TordeTec
{
    /// <summary>
    /// Stack of open popups, newest on top. ClosePopup and DelPopup always act on the top entry.
    /// </summary>
    public class PopupManager : SingletonObject<PopupManager>
    {
        private Stack<PopupBase> popups = new Stack<PopupBase>();

        protected override void Init()
        {
            // Deferred one frame so buttons created during the same Awake pass are wired too.
            StartCoroutine(WireAllButtonsNextFrame());
            // Set before the deferred wiring runs, so buttons are not yet wired when the manager
            // already reports ready.
            IsInitialized = true;
        }
        protected override void PreInit()
        {

        }
        protected override void Release()
        {

        }
        /// <summary>
        /// Pushes the popup, plays the open sound and wires its buttons now. It wires them again a
        /// frame later to catch buttons created in between.
        /// </summary>
        public void AddPopup(PopupBase popup)
        {
            // While the league battle locks the UI, no popup may open.
            if (IsLeagueUiLocked)
            {
                // A blocked popup is hidden and never pushed, so the stack does not count it.
                if (popup != null)
                    popup.gameObject.SetActive(false);
                return;
            }
            popups.Push(popup);
            UISoundFeedback.NotifyPopupOpened(popup != null ? popup.transform : null);
            if (popup != null) { StartCoroutine(WirePopupButtonsNextFrame(popup)); }
        }

        System.Collections.IEnumerator WireAllButtonsNextFrame()
        {
            yield return null;
            UISoundFeedback.WireAllButtons();
        }

        // Buttons added after the popup was pushed are wired one frame later.
        System.Collections.IEnumerator WirePopupButtonsNextFrame(PopupBase popup)
        {
            yield return null;
            if (popup != null) { UISoundFeedback.WireButtons(popup.transform); }
        }
        /// <summary>
        /// Removes the top entry without hiding it, for popups that hide themselves. Does nothing
        /// on an empty stack.
        /// </summary>
        public void DelPopup()
        {
            if (popups.Count == 0)
                return;
            popups.Pop();
        }
        public void ClosePopup()
        {
            if (popups.Count == 0)
                return;
            var popup = popups.Pop();
            if (null != popup)
                popup.Hide(true);
        }

        public int GetPopupCount()
        {
            return popups.Count;
        }

        // The global UI lock is the league battle's screen lock.
        public static bool IsLeagueUiLocked
            => SingletonObject<Battle>.Instance != null
               && SingletonObject<Battle>.Instance.LeagueUiLocked;

        public void CloseAllPopups()
        {
            // Stack.ToArray returns entries in pop order, so popups hide newest first.
            var released = popups.ToArray();
            popups.Clear();
            foreach (PopupBase popup in released)   // drained first so Hide callbacks see an empty stack
            {
                if (popup != null)
                    popup.Hide(true);
            }
        }
    }
}
