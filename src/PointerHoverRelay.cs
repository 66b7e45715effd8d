/*
 * Forwards pointer enter and exit to onEnter and onExit. With onlyFullExit, _inside drops exits
 * that are not full and the re-enters that follow them, so movement across children fires no extra
 * callbacks.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace TordeTec
{
    /// <summary>
    /// UI 部品へホバー通知だけ後付けするリレー。
    /// onlyFullExit のときは完全に離れた場合だけ退出として扱う。
    /// </summary>
    public class PointerHoverRelay : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        public Action onEnter;
        public Action onExit;
        public bool onlyFullExit;
        private bool _inside;

        public void OnPointerEnter(PointerEventData eventData)
        {
            if (onlyFullExit && _inside) return;
            _inside = true;
            onEnter?.Invoke();
        }
        public void OnPointerExit(PointerEventData eventData)
        {
            // A null eventData counts as a full exit.
            if (onlyFullExit && eventData != null && !eventData.fullyExited) return;
            _inside = false;
            onExit?.Invoke();
        }
    }
}
