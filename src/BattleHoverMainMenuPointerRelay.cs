/*
 * Forwards pointer enter and exit on this object to the assigned BattleHoverMainMenu's menu hover
 * handlers, and does nothing while no target is assigned.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace TordeTec
{
    public class BattleHoverMainMenuPointerRelay : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        [SerializeField] BattleHoverMainMenu target;

        public void OnPointerEnter(PointerEventData eventData)
        {
            if (null != target)
            {
                target.OnMenuPointerEnter();
            }
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            if (null != target)
            {
                target.OnMenuPointerExit();
            }
        }
    }
}
