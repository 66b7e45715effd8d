// Stand-in for Unity's UnityEngine.EventSystems.EventTrigger and EventTriggerType (not Unity's code).
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.EventSystems
{
    /// <summary>
    /// Six types, numbered from PointerExit as 0; Unity's enum has more, starting with PointerEnter
    /// as 0, so PointerExit is 1 and BeginDrag 13 there, and this trigger handles only these six.
    /// </summary>
    public enum EventTriggerType
    {
        PointerExit,
        PointerDown,
        PointerUp,
        Drag,
        BeginDrag,
        EndDrag,
    }

    // Passes each event it receives to the entries registered for that event type.
    public class EventTrigger : MonoBehaviour, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler,
        IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        public class TriggerEvent : UnityEvent<BaseEventData>
        {
        }

        public class Entry
        {
            public EventTriggerType eventID;
            public TriggerEvent callback = new TriggerEvent();
        }

        private List<Entry> delegates;

        public List<Entry> triggers
        {
            get
            {
                if (delegates == null)
                    delegates = new List<Entry>();
                return delegates;
            }
            set { delegates = value; }
        }

        private void Execute(EventTriggerType id, BaseEventData eventData)
        {
            if (delegates == null)
                return;
            for (int i = 0; i < delegates.Count; i++)
            {
                Entry entry = delegates[i];
                if (entry.eventID == id && entry.callback != null)
                    entry.callback.Invoke(eventData);
            }
        }

        public virtual void OnPointerExit(PointerEventData eventData) { Execute(EventTriggerType.PointerExit, eventData); }
        public virtual void OnPointerDown(PointerEventData eventData) { Execute(EventTriggerType.PointerDown, eventData); }
        public virtual void OnPointerUp(PointerEventData eventData) { Execute(EventTriggerType.PointerUp, eventData); }
        public virtual void OnBeginDrag(PointerEventData eventData) { Execute(EventTriggerType.BeginDrag, eventData); }
        public virtual void OnDrag(PointerEventData eventData) { Execute(EventTriggerType.Drag, eventData); }
        public virtual void OnEndDrag(PointerEventData eventData) { Execute(EventTriggerType.EndDrag, eventData); }
    }
}
