// Stand-in for Unity's UnityEngine.Transform and RectTransform (not Unity's code): hierarchy, local/world pose, UI rect.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        [NonSerialized] internal Transform m_Parent;
        [NonSerialized] internal readonly List<Transform> m_Children = new List<Transform>();
        [NonSerialized] internal Vector3 m_LocalPosition;
        [NonSerialized] internal Quaternion m_LocalRotation = Quaternion.identity;
        [NonSerialized] internal Vector3 m_LocalScale = Vector3.one;

        internal Transform()
        {
        }

        public virtual Vector3 localPosition
        {
            get { return m_LocalPosition; }
            set { m_LocalPosition = value; }
        }

        public Quaternion localRotation
        {
            get { return m_LocalRotation; }
            set { m_LocalRotation = value; }
        }

        public Vector3 localScale
        {
            get { return m_LocalScale; }
            set { m_LocalScale = value; }
        }

        public Vector3 localEulerAngles
        {
            get { return m_LocalRotation.eulerAngles; }
            set { m_LocalRotation = Quaternion.Euler(value.x, value.y, value.z); }
        }

        public Vector3 position
        {
            get { return (object)m_Parent == null ? localPosition : m_Parent.TransformPoint(localPosition); }
            set { localPosition = (object)m_Parent == null ? value : m_Parent.InverseTransformPoint(value); }
        }

        public Quaternion rotation
        {
            get { return (object)m_Parent == null ? m_LocalRotation : Mul(m_Parent.rotation, m_LocalRotation); }
            set { m_LocalRotation = (object)m_Parent == null ? value : Mul(Inverse(m_Parent.rotation), value); }
        }

        /// <summary>
        /// Scales are multiplied axis by axis with rotations ignored; Unity derives lossyScale from
        /// the world matrix, so under rotated parents with uneven scale the two differ.
        /// </summary>
        public Vector3 lossyScale => (object)m_Parent == null ? m_LocalScale : Scale(m_Parent.lossyScale, m_LocalScale);

        public Transform parent
        {
            get { return m_Parent; }
            set { SetParent(value, true); }
        }

        public Transform root
        {
            get
            {
                Transform t = this;
                while ((object)t.m_Parent != null)
                {
                    t = t.m_Parent;
                }
                return t;
            }
        }

        public int childCount => m_Children.Count;

        public Transform GetChild(int index)
        {
            if (index < 0 || index >= m_Children.Count)
            {
                // Unity throws UnityException with this message; a caller that catches only that
                // type will not catch this ArgumentOutOfRangeException.
                throw new ArgumentOutOfRangeException(nameof(index), "Transform child out of bounds");
            }
            return m_Children[index];
        }

        public IEnumerator GetEnumerator()
        {
            for (int i = 0; i < m_Children.Count; i++)
            {
                yield return m_Children[i];
            }
        }

        /// <summary>Finds a child by name, or a descendant by a path of names separated by '/'.</summary>
        public Transform Find(string n)
        {
            if (n == null)
            {
                return null;
            }
            return FindPath(n.Split('/', StringSplitOptions.RemoveEmptyEntries), 0);
        }

        internal Transform FindPath(string[] parts, int start)
        {
            Transform current = this;
            for (int i = start; i < parts.Length && (object)current != null; i++)
            {
                Transform next = null;
                foreach (Transform child in current.m_Children)
                {
                    if (!child.m_Destroyed && child.m_GameObject.name == parts[i])
                    {
                        next = child;
                        break;
                    }
                }
                current = next;
            }
            return current;
        }

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; (object)t != null; t = t.m_Parent)
            {
                if (ReferenceEquals(t, parent))
                {
                    return true;
                }
            }
            return false;
        }

        // ---------------------------------------------------------------- parenting and order

        public void SetParent(Transform p)
        {
            SetParent(p, true);
        }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if ((object)parent != null && (parent.m_Destroyed || parent.IsChildOf(this)))
            {
                Debug.LogError("SetParent: cannot parent '" + name + "' under '" + parent.name + "'.");
                return;
            }
            if (ReferenceEquals(parent, m_Parent))
            {
                return;
            }
            GameObject go = m_GameObject;
            bool wasActive = go.m_Registered && go.activeInHierarchy;
            Vector3 worldPosition = default(Vector3);
            Quaternion worldRotation = default(Quaternion);
            Vector3 worldScale = default(Vector3);
            if (worldPositionStays)
            {
                worldPosition = position;
                worldRotation = rotation;
                worldScale = lossyScale;
            }
            GameObject oldRoot = root.m_GameObject;
            if ((object)m_Parent != null)
            {
                m_Parent.m_Children.Remove(this);
            }
            m_Parent = parent;
            if ((object)parent != null)
            {
                parent.m_Children.Add(this);
            }
            else
            {
                // A child that becomes a root stays in the scene its old root was in.
                go.m_SceneHandle = oldRoot.m_SceneHandle;
                go.m_DontDestroyOnLoad = oldRoot.m_DontDestroyOnLoad;
            }
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
                m_LocalScale = (object)parent == null ? worldScale : Divide(worldScale, parent.lossyScale);
            }
            // This stub sends no OnTransformParentChanged or OnTransformChildrenChanged message,
            // unlike Unity; the only follow-up here is activation or deactivation through
            // EngineHost when activeInHierarchy changes.
            if (go.m_Registered)
            {
                bool nowActive = go.activeInHierarchy;
                if (nowActive && !wasActive)
                {
                    EngineHost.ActivateTree(go);
                }
                else if (!nowActive && wasActive)
                {
                    EngineHost.DeactivateTree(go);
                }
            }
        }

        // Links a freshly cloned transform under its parent, without messages.
        internal void AttachRaw(Transform parent, bool worldPositionStays, Transform source)
        {
            m_Parent = parent;
            if ((object)parent != null)
            {
                parent.m_Children.Add(this);
            }
            else
            {
                m_GameObject.m_SceneHandle = GameObject.NewObjectSceneHandle;
            }
            if ((object)source != null && worldPositionStays)
            {
                position = source.position;
                rotation = source.rotation;
                m_LocalScale = (object)parent == null ? source.lossyScale : Divide(source.lossyScale, parent.lossyScale);
            }
        }

        internal virtual void CopyLocalFrom(Transform source)
        {
            m_LocalPosition = source.m_LocalPosition;
            m_LocalRotation = source.m_LocalRotation;
            m_LocalScale = source.m_LocalScale;
            hideFlags = source.hideFlags;
        }

        public int GetSiblingIndex()
        {
            if ((object)m_Parent != null)
            {
                return m_Parent.m_Children.IndexOf(this);
            }
            int index = 0;
            foreach (GameObject go in EngineHost.s_GameObjects)
            {
                if (ReferenceEquals(go, m_GameObject))
                {
                    return index;
                }
                if (!go.m_Destroyed && go.m_Registered && (object)go.m_Transform.m_Parent == null)
                {
                    index++;
                }
            }
            return index;
        }

        public void SetSiblingIndex(int index)
        {
            // A root transform is left where it is in this stub; Unity reorders root objects
            // within their scene, which GetSiblingIndex would then report.
            if ((object)m_Parent == null)
            {
                return;
            }
            List<Transform> siblings = m_Parent.m_Children;
            siblings.Remove(this);
            siblings.Insert(Math.Clamp(index, 0, siblings.Count), this);
        }

        public void SetAsFirstSibling()
        {
            SetSiblingIndex(0);
        }

        public void SetAsLastSibling()
        {
            SetSiblingIndex(int.MaxValue);
        }

        // ---------------------------------------------------------------- space conversion

        public Vector3 TransformPoint(Vector3 position)
        {
            Vector3 inParent = Add(localPosition, Rotate(m_LocalRotation, Scale(m_LocalScale, position)));
            return (object)m_Parent == null ? inParent : m_Parent.TransformPoint(inParent);
        }

        public Vector3 InverseTransformPoint(Vector3 position)
        {
            Vector3 inParent = (object)m_Parent == null ? position : m_Parent.InverseTransformPoint(position);
            return Divide(Rotate(Inverse(m_LocalRotation), Sub(inParent, localPosition)), m_LocalScale);
        }

        public Vector3 TransformVector(Vector3 vector)
        {
            Vector3 inParent = Rotate(m_LocalRotation, Scale(m_LocalScale, vector));
            return (object)m_Parent == null ? inParent : m_Parent.TransformVector(inParent);
        }

        public void Rotate(Vector3 eulers)
        {
            Rotate(eulers.x, eulers.y, eulers.z);
        }

        public void Rotate(float xAngle, float yAngle, float zAngle)
        {
            m_LocalRotation = Mul(m_LocalRotation, Quaternion.Euler(xAngle, yAngle, zAngle));
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        // ---------------------------------------------------------------- math helpers

        internal static Vector3 Add(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);

        internal static Vector3 Sub(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);

        internal static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);

        internal static Vector3 Divide(Vector3 a, Vector3 b)
        {
            return new Vector3(b.x == 0f ? 0f : a.x / b.x, b.y == 0f ? 0f : a.y / b.y, b.z == 0f ? 0f : a.z / b.z);
        }

        internal static Quaternion Mul(Quaternion a, Quaternion b)
        {
            return new Quaternion(
                a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
                a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
                a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
                a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        }

        internal static Quaternion Inverse(Quaternion q)
        {
            float n = q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w;
            if (n <= 0f)
            {
                return new Quaternion(0f, 0f, 0f, 1f);
            }
            return new Quaternion(-q.x / n, -q.y / n, -q.z / n, q.w / n);
        }

        internal static Vector3 Rotate(Quaternion q, Vector3 v)
        {
            if (q.x == 0f && q.y == 0f && q.z == 0f)
            {
                return v;
            }
            // v' = v + 2w(u x v) + 2 u x (u x v), u = (x, y, z)
            float tx = 2f * (q.y * v.z - q.z * v.y);
            float ty = 2f * (q.z * v.x - q.x * v.z);
            float tz = 2f * (q.x * v.y - q.y * v.x);
            return new Vector3(
                v.x + q.w * tx + (q.y * tz - q.z * ty),
                v.y + q.w * ty + (q.z * tx - q.x * tz),
                v.z + q.w * tz + (q.x * ty - q.y * tx));
        }
    }

    public sealed class RectTransform : Transform
    {
        public enum Axis
        {
            Horizontal = 0,
            Vertical = 1
        }

        [NonSerialized] private Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f);
        [NonSerialized] private Vector2 m_AnchorMax = new Vector2(0.5f, 0.5f);
        [NonSerialized] private Vector2 m_AnchoredPosition;
        [NonSerialized] private Vector2 m_SizeDelta = new Vector2(100f, 100f);
        [NonSerialized] private Vector2 m_Pivot = new Vector2(0.5f, 0.5f);

        public RectTransform()
        {
        }

        public Vector2 anchorMin
        {
            get { return m_AnchorMin; }
            set { m_AnchorMin = value; }
        }

        public Vector2 anchorMax
        {
            get { return m_AnchorMax; }
            set { m_AnchorMax = value; }
        }

        public Vector2 anchoredPosition
        {
            get { return m_AnchoredPosition; }
            set { m_AnchoredPosition = value; }
        }

        public Vector3 anchoredPosition3D
        {
            get { return new Vector3(m_AnchoredPosition.x, m_AnchoredPosition.y, m_LocalPosition.z); }
            set
            {
                m_AnchoredPosition = new Vector2(value.x, value.y);
                m_LocalPosition = new Vector3(0f, 0f, value.z);
            }
        }

        public Vector2 sizeDelta
        {
            get { return DrivenSize(out Vector2 size) ? size : m_SizeDelta; }
            set { m_SizeDelta = value; }
        }

        public Vector2 pivot
        {
            get { return m_Pivot; }
            set { m_Pivot = value; }
        }

        public Vector2 offsetMin
        {
            get { return new Vector2(m_AnchoredPosition.x - m_SizeDelta.x * m_Pivot.x, m_AnchoredPosition.y - m_SizeDelta.y * m_Pivot.y); }
            set
            {
                Vector2 max = offsetMax;
                m_SizeDelta = new Vector2(max.x - value.x, max.y - value.y);
                m_AnchoredPosition = new Vector2(value.x + m_SizeDelta.x * m_Pivot.x, value.y + m_SizeDelta.y * m_Pivot.y);
            }
        }

        public Vector2 offsetMax
        {
            get { return new Vector2(m_AnchoredPosition.x + m_SizeDelta.x * (1f - m_Pivot.x), m_AnchoredPosition.y + m_SizeDelta.y * (1f - m_Pivot.y)); }
            set
            {
                Vector2 min = offsetMin;
                m_SizeDelta = new Vector2(value.x - min.x, value.y - min.y);
                m_AnchoredPosition = new Vector2(min.x + m_SizeDelta.x * m_Pivot.x, min.y + m_SizeDelta.y * m_Pivot.y);
            }
        }

        /// <summary>The rectangle in local space: the parent's size between the anchors plus sizeDelta, placed by the pivot.</summary>
        public Rect rect
        {
            get
            {
                float w, h;
                if (DrivenSize(out Vector2 driven))
                {
                    w = driven.x;
                    h = driven.y;
                }
                else
                {
                    Vector2 parentSize = ParentSize();
                    w = parentSize.x * (m_AnchorMax.x - m_AnchorMin.x) + m_SizeDelta.x;
                    h = parentSize.y * (m_AnchorMax.y - m_AnchorMin.y) + m_SizeDelta.y;
                }
                return new Rect(-m_Pivot.x * w, -m_Pivot.y * h, w, h);
            }
        }

        // The local position follows from anchoredPosition and the parent's rect, as in Unity; a root
        // overlay Canvas sits at the screen's centre (world units are screen pixels there).
        public override Vector3 localPosition
        {
            get
            {
                if (IsOverlayRoot())
                {
                    // localScale is not driven here; Unity sets a root screen-space canvas's scale
                    // to its scaleFactor, so with a scaleFactor other than 1 the world sizes here
                    // differ from Unity's.
                    return new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, m_LocalPosition.z);
                }
                // A root ScreenSpaceCamera canvas that has a worldCamera reaches this point and
                // gets its stored anchoredPosition; Unity instead places such a canvas in front of
                // its camera at the canvas's plane distance.
                Vector2 reference = AnchorReference();
                return new Vector3(reference.x + m_AnchoredPosition.x, reference.y + m_AnchoredPosition.y, m_LocalPosition.z);
            }
            set
            {
                Vector2 reference = AnchorReference();
                m_AnchoredPosition = new Vector2(value.x - reference.x, value.y - reference.y);
                m_LocalPosition = new Vector3(0f, 0f, value.z);
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            Vector2 parentSize = ParentSize();
            if (axis == Axis.Horizontal)
            {
                m_SizeDelta = new Vector2(size - parentSize.x * (m_AnchorMax.x - m_AnchorMin.x), m_SizeDelta.y);
            }
            else
            {
                m_SizeDelta = new Vector2(m_SizeDelta.x, size - parentSize.y * (m_AnchorMax.y - m_AnchorMin.y));
            }
        }

        /// <summary>Fills the array with the world corners: bottom-left, top-left, top-right, bottom-right.</summary>
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            if (fourCornersArray == null || fourCornersArray.Length < 4)
            {
                Debug.LogError("Calling GetWorldCorners with an array that is null or has less than 4 elements.");
                return;
            }
            Rect r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }

        // A root screen-space Canvas sizes its RectTransform to the screen, as Unity's Canvas does.
        private bool DrivenSize(out Vector2 size)
        {
            size = default(Vector2);
            if (m_Parent is RectTransform || (object)m_GameObject == null)
            {
                return false;
            }
            Canvas canvas = m_GameObject.GetComponent<Canvas>();
            if ((object)canvas == null || canvas.renderMode == RenderMode.WorldSpace)
            {
                return false;
            }
            float scale = canvas.scaleFactor > 0f ? canvas.scaleFactor : 1f;
            size = new Vector2(Screen.width / scale, Screen.height / scale);
            return true;
        }

        private bool IsOverlayRoot()
        {
            if (m_Parent is RectTransform || (object)m_GameObject == null)
            {
                return false;
            }
            Canvas canvas = m_GameObject.GetComponent<Canvas>();
            return (object)canvas != null && (canvas.renderMode == RenderMode.ScreenSpaceOverlay
                || canvas.renderMode == RenderMode.ScreenSpaceCamera && canvas.worldCamera == null);
        }

        private Vector2 ParentSize()
        {
            if (m_Parent is RectTransform parentRect)
            {
                Rect r = parentRect.rect;
                return new Vector2(r.width, r.height);
            }
            return new Vector2(0f, 0f);
        }

        private Vector2 AnchorReference()
        {
            if (!(m_Parent is RectTransform parentRect))
            {
                return new Vector2(0f, 0f);
            }
            Rect r = parentRect.rect;
            float ax = m_AnchorMin.x + (m_AnchorMax.x - m_AnchorMin.x) * m_Pivot.x;
            float ay = m_AnchorMin.y + (m_AnchorMax.y - m_AnchorMin.y) * m_Pivot.y;
            return new Vector2(r.xMin + r.width * ax, r.yMin + r.height * ay);
        }

        internal override void CopyLocalFrom(Transform source)
        {
            base.CopyLocalFrom(source);
            if (source is RectTransform other)
            {
                m_AnchorMin = other.m_AnchorMin;
                m_AnchorMax = other.m_AnchorMax;
                m_AnchoredPosition = other.m_AnchoredPosition;
                m_SizeDelta = other.m_SizeDelta;
                m_Pivot = other.m_Pivot;
            }
        }

        // Takes the place of a plain Transform in its hierarchy (a UI component was added).
        internal void TakeOver(Transform old)
        {
            m_Parent = old.m_Parent;
            if ((object)m_Parent != null)
            {
                int index = m_Parent.m_Children.IndexOf(old);
                m_Parent.m_Children[index] = this;
            }
            foreach (Transform child in old.m_Children)
            {
                child.m_Parent = this;
                m_Children.Add(child);
            }
            old.m_Children.Clear();
            m_LocalRotation = old.m_LocalRotation;
            m_LocalScale = old.m_LocalScale;
            hideFlags = old.hideFlags;
            localPosition = old.localPosition;
        }
    }
}
