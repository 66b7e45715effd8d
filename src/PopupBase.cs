/*
 * Base class for popups: enabling one registers it with PopupManager and attaches a window-drag
 * handle, which is switched off while the desktop window position is locked. Hide removes the
 * popup from the manager unless force is set, then deactivates it.
 */
using UnityEngine;
using UnityEngine.UI;

namespace TordeTec
{
    public class PopupBase : MonoBehaviour
    {
        public virtual void OnEnable()
        {
            if (null != SingletonObject<PopupManager>.Instance)
                SingletonObject<PopupManager>.Instance.AddPopup(this);

            //창 이동
            var move = GetComponent<Kirurobo.UniWindowMoveHandle>();
            if (move == null) move = gameObject.AddComponent<Kirurobo.UniWindowMoveHandle>();

            move.disableOnZoomed = false;   // 確大時ウィンドウ移動
            move.enabled = !DesktopPrefs.GetWindowPosLocked();
        }

        public virtual void Hide(bool force = false)
        {
            // force = true skips DelPopup and only deactivates the popup.
            if (null != SingletonObject<PopupManager>.Instance && false == force)
                SingletonObject<PopupManager>.Instance.DelPopup();

            if (gameObject.activeSelf == true)
                gameObject.SetActive(false);
        }
    }
}
