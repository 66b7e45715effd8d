// Stand-in for Unity's UnityEngine.GameObject (not Unity's code).
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        // Scene handles kept for the SceneManagement stand-in: the handle new root objects join
        // (it moves this when the active scene changes), and the handle DontDestroyOnLoad gives.
        internal const int DontDestroyOnLoadSceneHandle = -1;
        internal static int NewObjectSceneHandle;

        private static readonly Dictionary<Type, bool> s_NeedsRect = new Dictionary<Type, bool>();

        internal readonly List<Component> m_Components = new List<Component>();
        internal Transform m_Transform;
        internal bool m_ActiveSelf = true;
        // False while a clone is being assembled; such objects get no messages yet.
        internal bool m_Registered;
        internal bool m_DontDestroyOnLoad;
        internal int m_SceneHandle;
        private string m_Tag = "Untagged";
        private int m_Layer;

        public GameObject() : this("New Game Object", Type.EmptyTypes)
        {
        }

        public GameObject(string name) : this(name, Type.EmptyTypes)
        {
        }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = false;
            if (components != null)
            {
                foreach (Type t in components)
                {
                    rect |= t != null && NeedsRectTransform(t);
                }
            }
            AttachTransform(rect ? new RectTransform() : new Transform());
            m_SceneHandle = NewObjectSceneHandle;
            EngineHost.RegisterGameObject(this);
            if (components != null)
            {
                foreach (Type t in components)
                {
                    if (t == null || t == typeof(Transform) || t == typeof(RectTransform))
                    {
                        continue;
                    }
                    AddComponent(t);
                }
            }
        }

        // A bare object for Instantiate: not registered, no messages until the clone is complete.
        internal GameObject(string name, Transform transformInstance)
        {
            this.name = name;
            AttachTransform(transformInstance);
        }

        private void AttachTransform(Transform t)
        {
            t.m_GameObject = this;
            m_Transform = t;
            m_Components.Add(t);
        }

        public Transform transform => m_Transform;

        public GameObject gameObject => this;

        public bool activeSelf => m_ActiveSelf;

        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = m_Transform; (object)t != null; t = t.m_Parent)
                {
                    GameObject go = t.m_GameObject;
                    if (go.m_Destroyed || !go.m_ActiveSelf)
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        public string tag
        {
            get { return m_Tag; }
            // Any string is stored, and null becomes "Untagged", in this stub; Unity instead
            // throws when the assigned tag is not defined in the project's tag list.
            set { m_Tag = value ?? "Untagged"; }
        }

        public int layer
        {
            get { return m_Layer; }
            // Any int is stored here; Unity accepts only layers 0 to 31 and logs an error for any
            // other value.
            set { m_Layer = value; }
        }

        public Scene scene => SceneManager.GetSceneOf(this);

        public bool CompareTag(string tag)
        {
            return m_Tag == tag;
        }

        public void SetActive(bool value)
        {
            if (m_Destroyed || m_ActiveSelf == value)
            {
                return;
            }
            bool was = activeInHierarchy;
            m_ActiveSelf = value;
            bool now = activeInHierarchy;
            if (!m_Registered || was == now)
            {
                return;
            }
            if (now)
            {
                EngineHost.ActivateTree(this);
            }
            else
            {
                EngineHost.DeactivateTree(this);
            }
        }

        // ---------------------------------------------------------------- components

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type componentType)
        {
            if (m_Destroyed)
            {
                return null;
            }
            if (componentType == null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
            {
                Debug.LogError("AddComponent asking for invalid type " + componentType);
                return null;
            }
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType == typeof(RectTransform))
                {
                    EnsureRectTransform();
                    return m_Transform;
                }
                return null;
            }
            if (componentType.IsDefined(typeof(DisallowMultipleComponent), true) && (object)FindComponent(componentType) != null)
            {
                Debug.LogWarning("The component " + componentType.Name + " can't be added to '" + name + "' because it is already present.");
                return null;
            }
            foreach (RequireComponent require in componentType.GetCustomAttributes<RequireComponent>(true))
            {
                AddRequired(require.m_Type0);
                AddRequired(require.m_Type1);
                AddRequired(require.m_Type2);
            }
            if (NeedsRectTransform(componentType))
            {
                EnsureRectTransform();
            }
            Component component;
            GameObject outer = Component.s_Constructing;
            Component.s_Constructing = this;
            try
            {
                component = (Component)Activator.CreateInstance(componentType, true);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
                return null;
            }
            finally
            {
                Component.s_Constructing = outer;
            }
            component.m_GameObject = this;
            m_Components.Add(component);
            if (m_Registered)
            {
                EngineHost.ComponentAdded(component);
            }
            return component;
        }

        private void AddRequired(Type type)
        {
            if (type == null || type.IsAbstract || !typeof(Component).IsAssignableFrom(type))
            {
                return;
            }
            if (type == typeof(RectTransform))
            {
                EnsureRectTransform();
                return;
            }
            if ((object)FindComponent(type) == null)
            {
                AddComponent(type);
            }
        }

        // Swaps a plain Transform for a RectTransform in place, as adding a UI component does.
        internal void EnsureRectTransform()
        {
            if (m_Transform is RectTransform)
            {
                return;
            }
            Transform old = m_Transform;
            var rect = new RectTransform();
            rect.m_GameObject = this;
            rect.TakeOver(old);
            m_Transform = rect;
            m_Components[0] = rect;
            old.m_Destroyed = true;
        }

        internal static bool NeedsRectTransform(Type type)
        {
            lock (s_NeedsRect)
            {
                return NeedsRect(type, new HashSet<Type>());
            }
        }

        private static bool NeedsRect(Type type, HashSet<Type> visiting)
        {
            if (type == typeof(RectTransform))
            {
                return true;
            }
            if (s_NeedsRect.TryGetValue(type, out bool known))
            {
                return known;
            }
            if (!visiting.Add(type))
            {
                return false;
            }
            bool result = false;
            foreach (RequireComponent require in type.GetCustomAttributes<RequireComponent>(true))
            {
                foreach (Type required in new[] { require.m_Type0, require.m_Type1, require.m_Type2 })
                {
                    if (required != null && required != type && NeedsRect(required, visiting))
                    {
                        result = true;
                    }
                }
            }
            s_NeedsRect[type] = result;
            return result;
        }

        internal Component FindComponent(Type type)
        {
            foreach (Component c in m_Components)
            {
                if (!c.m_Destroyed && type.IsInstanceOfType(c))
                {
                    return c;
                }
            }
            return null;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_Components)
            {
                if (!c.m_Destroyed && c is T found)
                {
                    return found;
                }
            }
            return default(T);
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T[] GetComponents<T>()
        {
            var found = new List<T>();
            CollectComponents(found);
            return found.ToArray();
        }

        private void CollectComponents<T>(List<T> found)
        {
            foreach (Component c in m_Components)
            {
                if (!c.m_Destroyed && c is T item)
                {
                    found.Add(item);
                }
            }
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            return FindInChildren<T>(m_Transform, includeInactive);
        }

        private static T FindInChildren<T>(Transform t, bool includeInactive)
        {
            GameObject go = t.m_GameObject;
            if (!includeInactive && !go.activeInHierarchy)
            {
                return default(T);
            }
            T found = go.GetComponent<T>();
            if (found != null)
            {
                return found;
            }
            foreach (Transform child in t.m_Children)
            {
                found = FindInChildren<T>(child, includeInactive);
                if (found != null)
                {
                    return found;
                }
            }
            return default(T);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            CollectInChildren(m_Transform, includeInactive, found);
            return found.ToArray();
        }

        private static void CollectInChildren<T>(Transform t, bool includeInactive, List<T> found)
        {
            GameObject go = t.m_GameObject;
            if (!includeInactive && !go.activeInHierarchy)
            {
                return;
            }
            go.CollectComponents(found);
            foreach (Transform child in t.m_Children)
            {
                CollectInChildren(child, includeInactive, found);
            }
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = m_Transform; (object)t != null; t = t.m_Parent)
            {
                GameObject go = t.m_GameObject;
                if (!includeInactive && !go.activeInHierarchy)
                {
                    continue;
                }
                T found = go.GetComponent<T>();
                if (found != null)
                {
                    return found;
                }
            }
            return default(T);
        }

        // ---------------------------------------------------------------- finding

        /// <summary>Finds an active object by name, or by a path of names separated by '/'.</summary>
        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            bool rooted = name[0] == '/';
            string[] parts = name.Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
            {
                return null;
            }
            List<GameObject> all = EngineHost.s_GameObjects;
            for (int i = 0; i < all.Count; i++)
            {
                GameObject go = all[i];
                if (go.m_Destroyed || go.name != parts[0] || (rooted && (object)go.m_Transform.m_Parent != null))
                {
                    continue;
                }
                Transform t = go.m_Transform.FindPath(parts, 1);
                if ((object)t != null && t.m_GameObject.activeInHierarchy)
                {
                    return t.m_GameObject;
                }
            }
            return null;
        }
    }
}
