/*
 * Pointer events only record whether the pointer is inside; LateUpdate recomputes visibility every
 * frame from that flag, overflow and mouse state, and enabling or disabling resets both.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TordeTec
{
    // 가방/보관함에 마우스를 올리면 세로 스크롤바를 표시하고(숨김 상태에서는
    // CanvasGroup이 레이캐스트를 막지 않는다), 콘텐츠가 넘치는 동안
    // 포인터가 안에 있거나 스크롤바를 잡고 있으면 유지한다.
    public sealed class InventoryHoverScrollbar : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        public ScrollRect scroll;
        public CanvasGroup bar;

        bool _inside;

        void OnEnable()
        {
            _inside = false;
            SetVisible(false);
        }

        void OnDisable()
        {
            _inside = false;
            SetVisible(false);
        }

        public void OnPointerEnter(PointerEventData data)
        {
            _inside = true;
        }

        public void OnPointerExit(PointerEventData data)
        {
            // fullyExited stays false when the pointer just moves onto a child, so the bar is not
            // hidden inside the panel.
            if (data.fullyExited)
            {
                _inside = false;
            }
        }

        void LateUpdate()
        {
            if (scroll == null || scroll.content == null || scroll.viewport == null || bar == null)
            {
                return;
            }

            // The 1-unit margin absorbs rounding: content 500.5 tall in a 500 viewport does not
            // count as overflow.
            bool overflow = scroll.content.rect.height > scroll.viewport.rect.height + 1.0f;
            // Counts as dragging whenever the bar is shown and the left button is held, even if
            // the press began elsewhere.
            bool dragging = bar.alpha > 0.0f && Input.GetMouseButton(0);
            SetVisible(overflow && (_inside || dragging));
        }

        void SetVisible(bool visible)
        {
            if (bar == null)
            {
                return;
            }

            bar.alpha = visible ? 1.0f : 0.0f;
            bar.interactable = bar.blocksRaycasts = visible;
        }
    }
}
