using UnityEngine;
using UnityEngine.EventSystems;

namespace TordeTec
{
    /// <summary>
    /// Hovering this area drives the band stage tooltip, and the menu group is kept hidden.
    /// </summary>
    public class BattleHoverMainMenu : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        [SerializeField] CanvasGroup menuGroup;

        void Awake()
        {
            // Ensure the menu is hidden when the game starts
            HideImmediate();
        }

        void OnEnable()
        {
            // Also ensure it is hidden when the GameObject is enabled
            HideImmediate();
        }

        void OnDisable()
        {
            // Clear the tooltip in case the layout disappears while hovered.
            BandStageTooltip.NotifyHover(false);
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            BandStageTooltip.NotifyHover(true);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            BandStageTooltip.NotifyHover(false);
        }

        public void OnMenuPointerEnter()
        {
        }

        public void OnMenuPointerExit()
        {
        }

        public void HideImmediate()
        {
            // An unassigned group is ignored.
            if (null == menuGroup) return;
            
            menuGroup.alpha = 0f;
            // Alpha alone would leave the invisible menu clickable and blocking pointers to
            // objects behind it.
            menuGroup.interactable = false;
            menuGroup.blocksRaycasts = false;
        }
    }
}
