// Stand-in for Unity's UnityEngine.EventSystems.UIBehaviour (not Unity's code).
namespace UnityEngine.EventSystems
{
    // Base of the UI components. The engine calls these by name like any MonoBehaviour message.
    public abstract class UIBehaviour : MonoBehaviour
    {
        protected virtual void Awake()
        {
        }

        protected virtual void OnEnable()
        {
        }

        protected virtual void OnDisable()
        {
        }
    }
}
