// Stand-in for Unity's UnityEngine.UI Graphic, MaskableGraphic and VertexHelper (not Unity's code).
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    // Holds the values a UI graphic has; nothing is drawn.
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public virtual bool raycastTarget { get; set; } = true;
        public Vector4 raycastPadding { get; set; }

        public RectTransform rectTransform
        {
            get { return transform as RectTransform; }
        }

        // The nearest Canvas on this object or above it.
        public Canvas canvas
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parent)
                {
                    Canvas found = t.GetComponent<Canvas>();
                    if (found != null)
                        return found;
                }
                return null;
            }
        }

        // Nothing is drawn, so there is no mesh or material to rebuild.
        public virtual void SetVerticesDirty()
        {
        }

        public virtual void SetMaterialDirty()
        {
        }

        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
        }
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    // Holds no vertices: no mesh is built here.
    public class VertexHelper
    {
        public void Clear()
        {
        }
    }
}
