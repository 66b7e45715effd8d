// Stand-in for Unity's UnityEngine.EventSystems.EventSystem (not Unity's code).
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public class EventSystem : UIBehaviour
    {
        private static readonly List<EventSystem> enabledSystems = new List<EventSystem>();

        private GameObject selected;

        // The most recently enabled event system that is still enabled, or null.
        public static EventSystem current
        {
            get { return enabledSystems.Count > 0 ? enabledSystems[enabledSystems.Count - 1] : null; }
        }

        public GameObject currentSelectedGameObject
        {
            get { return selected; }
        }

        public void SetSelectedGameObject(GameObject selected)
        {
            this.selected = selected;
        }

        // No raycaster takes part here, so nothing is hit.
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            enabledSystems.Remove(this);
            enabledSystems.Add(this);
        }

        protected override void OnDisable()
        {
            enabledSystems.Remove(this);
            base.OnDisable();
        }
    }
}
