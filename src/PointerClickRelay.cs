/*
 * Routes UI clicks by button to onLeftClick or onRightClick; a middle click or null event data
 * invokes nothing.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace TordeTec
{
    /// <summary>
    /// UI 部品へクリック判定だけ後付けするリレー。
    /// 右クリックと左クリックをそれぞれのコールバックへ中継する。
    /// </summary>
    public class PointerClickRelay : MonoBehaviour, IPointerClickHandler
    {
        public System.Action onRightClick;
        public System.Action onLeftClick;

        public void OnPointerClick(PointerEventData eventData)
        {
            if (eventData == null)
                return;
            // Each click invokes at most one callback.
            if (eventData.button == PointerEventData.InputButton.Right)
                onRightClick?.Invoke();
            else if (eventData.button == PointerEventData.InputButton.Left)
                onLeftClick?.Invoke();
        }
    }
}
