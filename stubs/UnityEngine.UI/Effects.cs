// Stand-in for Unity's UnityEngine.UI GraphicRaycaster, RectMask2D, Shadow and Outline (not Unity's code).
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    // Takes part in no raycast here; only its enabled state is held.
    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : UIBehaviour
    {
    }

    [RequireComponent(typeof(RectTransform))]
    public class RectMask2D : UIBehaviour
    {
    }

    public class Shadow : UIBehaviour
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
    }

    public class Outline : Shadow
    {
    }
}
