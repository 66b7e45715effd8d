// Stand-in for Unity's UnityEngine.Object (not Unity's code): identity, "fake null", Destroy, Instantiate, Find*.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;

namespace UnityEngine
{
    /// <summary>
    /// Stands in for UnityEngine.Object: each object takes the next number from a shared counter as
    /// its instance id and hash, and once m_Destroyed is set it compares equal to null and converts
    /// to false. Destroy only forwards to EngineHost.ScheduleDestroy, and the Find methods ask
    /// EngineHost.FindAll. Instantiate of a GameObject or component goes through ObjectCloner,
    /// which builds the whole copied tree first, maps each original to its copy, and copies fields
    /// with references redirected through that map. Only after that is the tree registered with
    /// EngineHost and activated.
    /// </summary>
    public enum FindObjectsInactive
    {
        Exclude,
        Include
    }

    public enum FindObjectsSortMode
    {
        None,
        InstanceID
    }

    public class Object
    {
        private static int s_NextInstanceId;

        [NonSerialized] private int m_InstanceID;
        [NonSerialized] private string m_Name = "";
        [NonSerialized] private HideFlags m_HideFlags;
        // Set once the object is destroyed; from then on it compares equal to null.
        [NonSerialized] internal bool m_Destroyed;
        // Set while its OnDisable/OnDestroy messages run.
        [NonSerialized] internal bool m_Destroying;

        public Object()
        {
            m_InstanceID = Interlocked.Increment(ref s_NextInstanceId);
            if (!(this is GameObject) && !(this is Component))
            {
                EngineHost.RegisterLooseObject(this);
            }
        }

        public string name
        {
            get
            {
                if (this is Component component && (object)component.m_GameObject != null)
                {
                    return component.m_GameObject.m_Name;
                }
                return m_Name;
            }
            set
            {
                if (this is Component component && (object)component.m_GameObject != null)
                {
                    component.m_GameObject.m_Name = value;
                    return;
                }
                m_Name = value;
            }
        }

        public HideFlags hideFlags
        {
            get { return m_HideFlags; }
            set { m_HideFlags = value; }
        }

        public override string ToString()
        {
            if (m_Destroyed)
            {
                return "null";
            }
            return name + " (" + GetType().FullName + ")";
        }

        public override bool Equals(object other)
        {
            if (other != null && !(other is Object))
            {
                return false;
            }
            return Same(this, other as Object);
        }

        public override int GetHashCode()
        {
            return m_InstanceID;
        }

        private static bool IsNullOrDestroyed(Object o)
        {
            return (object)o == null || o.m_Destroyed;
        }

        private static bool Same(Object x, Object y)
        {
            bool xNull = IsNullOrDestroyed(x);
            bool yNull = IsNullOrDestroyed(y);
            if (xNull || yNull)
            {
                return xNull && yNull;
            }
            return ReferenceEquals(x, y);
        }

        public static bool operator ==(Object x, Object y)
        {
            return Same(x, y);
        }

        public static bool operator !=(Object x, Object y)
        {
            return !Same(x, y);
        }

        public static implicit operator bool(Object exists)
        {
            return !IsNullOrDestroyed(exists);
        }

        // ---------------------------------------------------------------- destruction

        public static void Destroy(Object obj, float t = 0.0F)
        {
            if (IsNullOrDestroyed(obj))
            {
                return;
            }
            EngineHost.ScheduleDestroy(obj, t);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject;
            if ((object)go == null && target is Component component)
            {
                go = component.m_GameObject;
            }
            if (IsNullOrDestroyed(go))
            {
                return;
            }
            if ((object)go.m_Transform.m_Parent != null)
            {
                Debug.LogWarning("DontDestroyOnLoad only works for root GameObjects or components on root GameObjects.");
                return;
            }
            go.m_DontDestroyOnLoad = true;
            go.m_SceneHandle = GameObject.DontDestroyOnLoadSceneHandle;
        }

        // ---------------------------------------------------------------- instantiation

        public static T Instantiate<T>(T original) where T : Object
        {
            return (T)Clone(original, null, false, false, default(Vector3), default(Quaternion));
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return (T)Clone(original, parent, false, false, default(Vector3), default(Quaternion));
        }

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            return (T)Clone(original, parent, worldPositionStays, false, default(Vector3), default(Quaternion));
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return (T)Clone(original, null, false, true, position, rotation);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            return (T)Clone(original, parent, false, true, position, rotation);
        }

        private static Object Clone(Object original, Transform parent, bool worldPositionStays, bool setPose, Vector3 position, Quaternion rotation)
        {
            if (IsNullOrDestroyed(original))
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            GameObject sourceGo = original as GameObject;
            if ((object)sourceGo == null && original is Component sourceComponent)
            {
                sourceGo = sourceComponent.m_GameObject;
            }
            if ((object)sourceGo == null)
            {
                // A loose object (ScriptableObject, asset stand-in): a copy of its fields.
                Object copy = (Object)original.MemberwiseClone();
                // MemberwiseClone copies every field, [NonSerialized] ones too, and leaves lists,
                // arrays and plain objects shared with the original. Unity's Instantiate gives the
                // copy only serialized fields, each as its own copy.
                copy.m_InstanceID = Interlocked.Increment(ref s_NextInstanceId);
                copy.m_Destroyed = false;
                copy.m_Name = original.name + "(Clone)";
                EngineHost.RegisterLooseObject(copy);
                return copy;
            }
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            GameObject clone = ObjectCloner.CloneTree(sourceGo, map);
            clone.m_Name = sourceGo.m_Name + "(Clone)";
            Transform t = clone.m_Transform;
            if (setPose)
            {
                t.AttachRaw(parent, false, null);
                t.position = position;
                t.rotation = rotation;
            }
            else
            {
                // With no parent, or when asked, the clone keeps the original's world pose;
                // otherwise it keeps the original's local values under the new parent.
                t.AttachRaw(parent, (object)parent == null || worldPositionStays, sourceGo.m_Transform);
            }
            ObjectCloner.Register(clone);
            if (clone.activeInHierarchy)
            {
                EngineHost.ActivateTree(clone);
            }
            if (original is GameObject)
            {
                return clone;
            }
            return map[original];
        }

        // ---------------------------------------------------------------- finding

        public static T FindObjectOfType<T>() where T : Object
        {
            return FindFirst<T>(false);
        }

        public static T FindObjectOfType<T>(bool includeInactive) where T : Object
        {
            return FindFirst<T>(includeInactive);
        }

        public static T FindFirstObjectByType<T>() where T : Object
        {
            return FindFirst<T>(false);
        }

        public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
        {
            return FindFirst<T>(findObjectsInactive == FindObjectsInactive.Include);
        }

        public static T FindAnyObjectByType<T>() where T : Object
        {
            return FindFirst<T>(false);
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return EngineHost.FindAll<T>(false).ToArray();
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            return Sorted(EngineHost.FindAll<T>(false), sortMode);
        }

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
        {
            return EngineHost.FindAll<T>(findObjectsInactive == FindObjectsInactive.Include).ToArray();
        }

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            return Sorted(EngineHost.FindAll<T>(findObjectsInactive == FindObjectsInactive.Include), sortMode);
        }

        private static T[] Sorted<T>(List<T> found, FindObjectsSortMode sortMode) where T : Object
        {
            if (sortMode == FindObjectsSortMode.InstanceID)
            {
                found.Sort((a, b) => a.m_InstanceID.CompareTo(b.m_InstanceID));
            }
            return found.ToArray();
        }

        private static T FindFirst<T>(bool includeInactive) where T : Object
        {
            List<T> all = EngineHost.FindAll<T>(includeInactive, 1);
            return all.Count > 0 ? all[0] : null;
        }

    }

    /// <summary>
    /// Copies a GameObject tree for Instantiate: new objects and components, then the fields Unity
    /// would serialize (every field not [NonSerialized] for stand-in types), with references into the
    /// copied tree pointed at the copies; other fields keep the values a new instance starts with.
    /// </summary>
    internal static class ObjectCloner
    {
        private const int MaxDepth = 10;
        private static readonly Assembly s_StandIns = typeof(Object).Assembly;

        internal static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            var objects = new List<KeyValuePair<GameObject, GameObject>>();
            GameObject root = CloneShell(source, map, objects);
            var components = new List<KeyValuePair<Component, Component>>();
            foreach (KeyValuePair<GameObject, GameObject> pair in objects)
            {
                foreach (Component original in pair.Key.m_Components)
                {
                    if (original.m_Destroyed || original is Transform)
                    {
                        continue;
                    }
                    Component copy = NewComponent(original.GetType(), pair.Value);
                    if ((object)copy != null)
                    {
                        map[original] = copy;
                        components.Add(new KeyValuePair<Component, Component>(original, copy));
                    }
                }
            }
            foreach (KeyValuePair<Component, Component> pair in components)
            {
                CopyFields(pair.Key, pair.Value, map, 0);
                pair.Value.hideFlags = pair.Key.hideFlags;
                if (pair.Key is Behaviour behaviour)
                {
                    ((Behaviour)pair.Value).m_Enabled = behaviour.m_Enabled;
                }
            }
            return root;
        }

        private static GameObject CloneShell(GameObject source, Dictionary<Object, Object> map, List<KeyValuePair<GameObject, GameObject>> objects)
        {
            Transform sourceTransform = source.m_Transform;
            Transform t = sourceTransform is RectTransform ? new RectTransform() : new Transform();
            var go = new GameObject(source.name, t);
            go.m_ActiveSelf = source.m_ActiveSelf;
            go.tag = source.tag;
            go.layer = source.layer;
            go.hideFlags = source.hideFlags;
            t.CopyLocalFrom(sourceTransform);
            map[source] = go;
            map[sourceTransform] = t;
            objects.Add(new KeyValuePair<GameObject, GameObject>(source, go));
            foreach (Transform child in sourceTransform.m_Children)
            {
                if (child.m_Destroyed || child.m_GameObject.m_Destroyed)
                {
                    continue;
                }
                GameObject childCopy = CloneShell(child.m_GameObject, map, objects);
                childCopy.m_Transform.m_Parent = t;
                t.m_Children.Add(childCopy.m_Transform);
            }
            return go;
        }

        private static Component NewComponent(Type type, GameObject owner)
        {
            GameObject outer = Component.s_Constructing;
            Component.s_Constructing = owner;
            try
            {
                var component = (Component)Activator.CreateInstance(type, true);
                component.m_GameObject = owner;
                owner.m_Components.Add(component);
                return component;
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
        }

        internal static void Register(GameObject go)
        {
            EngineHost.RegisterGameObject(go);
            foreach (Component c in go.m_Components)
            {
                if (c is MonoBehaviour mb)
                {
                    EngineHost.RegisterBehaviour(mb);
                }
            }
            foreach (Transform child in go.m_Transform.m_Children)
            {
                Register(child.m_GameObject);
            }
        }

        private static void CopyFields(object source, object target, Dictionary<Object, Object> map, int depth)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = source.GetType(); t != null && t != typeof(object) && !IsEngineCore(t); t = t.BaseType)
            {
                bool standIn = t.Assembly == s_StandIns;
                foreach (FieldInfo f in t.GetFields(flags))
                {
                    if ((f.Attributes & FieldAttributes.NotSerialized) != 0 || (!standIn && !IsUnitySerialized(f)))
                    {
                        continue;
                    }
                    f.SetValue(target, CopyValue(f.GetValue(source), map, depth));
                }
            }
        }

        private static bool IsEngineCore(Type t)
        {
            return t == typeof(Object) || t == typeof(Component) || t == typeof(Behaviour) || t == typeof(MonoBehaviour)
                || t == typeof(Transform) || t == typeof(RectTransform) || t == typeof(ScriptableObject);
        }

        private static bool IsUnitySerialized(FieldInfo f)
        {
            if (f.IsInitOnly || (!f.IsPublic && !f.IsDefined(typeof(SerializeField), true)))
            {
                return false;
            }
            return IsSerializableType(f.FieldType, 0);
        }

        private static bool IsSerializableType(Type t, int depth)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t))
            {
                return true;
            }
            if (depth > 0 && (t.IsArray || t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)))
            {
                return false;
            }
            if (t.IsArray)
            {
                return t.GetArrayRank() == 1 && IsSerializableType(t.GetElementType(), depth + 1);
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                return IsSerializableType(t.GetGenericArguments()[0], depth + 1);
            }
            if (typeof(Delegate).IsAssignableFrom(t) || t.IsInterface || t.IsAbstract || t == typeof(object))
            {
                return false;
            }
            return IsCopiedClass(t);
        }

        // Stand-in types and the game's [Serializable] types; .NET's own types (collections, ...) are not copied.
        private static bool IsCopiedClass(Type t)
        {
            if (t.Assembly == s_StandIns)
            {
                return true;
            }
            string ns = t.Namespace ?? "";
            return t.IsDefined(typeof(SerializableAttribute), false) && ns != "System" && !ns.StartsWith("System.", StringComparison.Ordinal);
        }

        private static object CopyValue(object value, Dictionary<Object, Object> map, int depth)
        {
            if (value == null)
            {
                return null;
            }
            if (value is Object obj)
            {
                return map.TryGetValue(obj, out Object mapped) ? mapped : obj;
            }
            Type t = value.GetType();
            // Past MaxDepth levels, the copy shares the original's plain object. Unity's
            // serializer never shares such instances between two objects.
            if (t.IsPrimitive || t.IsEnum || t.IsValueType || value is string || value is Delegate || depth >= MaxDepth)
            {
                return value;
            }
            if (value is Array array)
            {
                if (array.Rank != 1)
                {
                    return value;
                }
                Array arrayCopy = Array.CreateInstance(t.GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++)
                {
                    arrayCopy.SetValue(CopyValue(array.GetValue(i), map, depth + 1), i);
                }
                return arrayCopy;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)value;
                var listCopy = (IList)Activator.CreateInstance(t);
                foreach (object item in list)
                {
                    listCopy.Add(CopyValue(item, map, depth + 1));
                }
                return listCopy;
            }
            if (!IsCopiedClass(t))
            {
                return value;
            }
            object copy = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(t, true)
                : RuntimeHelpers.GetUninitializedObject(t);
            CopyFields(value, copy, map, depth + 1);
            return copy;
        }
    }
}
