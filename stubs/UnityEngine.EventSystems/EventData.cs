// Stand-in for Unity's UnityEngine.EventSystems BaseEventData, PointerEventData and RaycastResult (not Unity's code).
namespace UnityEngine.EventSystems
{
    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem)
        {
        }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton
        {
            Left,
            Right,
        }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem)
        {
        }

        public Vector2 position { get; set; }
        public Vector2 delta { get; set; }
        public Vector2 scrollDelta { get; set; }
        public InputButton button { get; set; }
        public bool fullyExited { get; set; }

        // The camera of the raycaster that hit on press; no raycaster hits here.
        public Camera pressEventCamera
        {
            get { return null; }
        }
    }

    public struct RaycastResult
    {
        public GameObject gameObject { get; set; }
    }
}
