// Stand-in for Unity's UnityEngine.UI Selectable, ColorBlock and Button (not Unity's code).
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public struct ColorBlock
    {
        public Color disabledColor { get; set; }
    }

    [RequireComponent(typeof(RectTransform))]
    public class Selectable : UIBehaviour
    {
        public enum Transition
        {
            None,
            ColorTint,
        }

        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
        public Transition transition { get; set; } = Transition.ColorTint;
        public ColorBlock colors { get; set; }

        // Interactable when this is and no CanvasGroup above it blocks interaction.
        public virtual bool IsInteractable()
        {
            if (!interactable)
                return false;
            // Unity stops this walk at a CanvasGroup with ignoreParentGroups set; this walks to
            // the root.
            for (Transform t = transform; t != null; t = t.parent)
            {
                CanvasGroup group = t.GetComponent<CanvasGroup>();
                if (group != null && !group.interactable)
                    return false;
            }
            return true;
        }

        public virtual void Select()
        {
            EventSystem system = EventSystem.current;
            if (system != null)
                system.SetSelectedGameObject(gameObject);
        }
    }

    /// <summary>
    /// No click or submit invokes onClick here, unlike Unity.
    /// </summary>
    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }
}
