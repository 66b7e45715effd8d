/*
 * Shows a delayed tooltip while the pointer rests on this UI element, or only while it is over one
 * TextMeshPro link with a given ID. Pointer enter, move and exit events record the pointer
 * position and whether it is over the graphic, and refreshRequiredLinkHover turns that into
 * starting or ending a hover. Update waits until the hover has lasted delay seconds of unscaled
 * time. It then asks TooltipManager to show the text once, resolved through DataText when the text
 * is a key. Exit and disable hide the tooltip again.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using TMPro;

namespace TordeTec
{
    public class DeskTooltipTrigger : MonoBehaviour,
        IPointerEnterHandler, IPointerMoveHandler, IPointerExitHandler
    {
        [TextArea][SerializeField] private string text;
        /// <summary>ObveliaLocalizeText 와 동일한 방식으로 text를 해석. TextRef 키면 로컬라이즈된 문자열로 변환해서 전달</summary>
        [SerializeField] private bool useTextRefKey;
        /// <summary>
        /// When not empty, the tooltip appears only while the pointer is over the TMP link whose ID
        /// equals this value.
        /// </summary>
        [SerializeField] private string hoverLinkId;
        [SerializeField] private float delay = 0.4f;

        private bool _pointerOverGraphic;
        private bool _pointerInside;
        private bool _shown;
        private float _enterTime;
        private Vector2 _lastPointerPosition;

        /// <summary>
        /// Changes only the content: a tooltip already on screen keeps its old text until the hover
        /// ends and starts again.
        /// </summary>
        public void SetText(string value, bool isRefKey = false, string requiredLinkId = null)
        {
            text = value;
            useTextRefKey = isRefKey;
            hoverLinkId = requiredLinkId;
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            _pointerOverGraphic = true;
            _lastPointerPosition = eventData.position;
            refreshRequiredLinkHover();
        }

        public void OnPointerMove(PointerEventData eventData)
        {
            _lastPointerPosition = eventData.position;
            refreshRequiredLinkHover();
        }

        private void beginHover()
        {
            // Repeated calls while already hovering return here, so pointer moves do not restart
            // the delay timer.
            if (_pointerInside)
                return;

            _pointerInside = true;
            _shown = false;
            _enterTime = Time.unscaledTime;
        }

        private void endHover()
        {
            _pointerInside = false;
            _shown = false;
            if (null != TooltipManager.Instance)
                TooltipManager.Instance.Hide();
        }

        private void refreshRequiredLinkHover()
        {
            if (_pointerOverGraphic
                && (string.IsNullOrEmpty(hoverLinkId) || isPointerOverRequiredLink(_lastPointerPosition)))
            {
                beginHover();
                return;
            }

            if (_pointerInside)
                endHover();
        }

        private bool isPointerOverRequiredLink(Vector2 screenPosition)
        {
            TMP_Text tmp = GetComponent<TMP_Text>();
            if (tmp == null)
                return false;

            // Rebuilds the text layout so that textInfo and its link data match the current text
            // before hit testing.
            tmp.ForceMeshUpdate();
            Canvas canvas = tmp.canvas;
            // Screen-space overlay canvases are hit-tested with a null camera; other render modes
            // use the canvas camera.
            Camera eventCamera = null != canvas && RenderMode.ScreenSpaceOverlay != canvas.renderMode ? canvas.worldCamera : null;
            int linkIndex = TMP_TextUtilities.FindIntersectingLink(tmp, screenPosition, eventCamera);
            return 0 <= linkIndex
                && linkIndex < tmp.textInfo.linkCount
                && tmp.textInfo.linkInfo[linkIndex].GetLinkID() == hoverLinkId;
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            // Exits reported while the pointer is still inside, such as moving onto a child
            // element, are ignored so the hover is not cut short.
            if (!eventData.fullyExited)
                return;

            _pointerOverGraphic = false;
            endHover();
        }

        private void Update()
        {
            // Rechecked every frame because the link under a still pointer can change without any
            // move event arriving.
            if (_pointerOverGraphic && !string.IsNullOrEmpty(hoverLinkId))
                refreshRequiredLinkHover();

            if (!_pointerInside || _shown) return;
            if (Time.unscaledTime - _enterTime < delay) return;

            if (null == TooltipManager.Instance) return;

            string resolved = useTextRefKey && null != SingletonObject<DataText>.Instance ? SingletonObject<DataText>.Instance.GetText(text) : text;
            TooltipManager.Instance.Show(resolved, transform as RectTransform);
            _shown = true;
        }

        private void OnDisable()
        {
            _pointerOverGraphic = false;
            _pointerInside = false;
            _shown = false;
            if (null != TooltipManager.Instance)
                TooltipManager.Instance.Hide();
        }
    }
}
