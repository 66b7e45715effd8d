// Stand-in for Unity's prefab assets (not Unity's code): reads a prefab file into a GameObject template that
// belongs to no scene and gets no messages (Instantiate makes the live copies). A prefab file is JSON:
//   { "name": "CommonPopup", "active": true, "components": ["RectTransform", "UICommonPopup"],
//     "fields": { "UICommonPopup": { "someField": "BG/OK", "count": 3 } },
//     "children": [ { "name": "BG", "components": ["Image"], "children": [ ... ] } ] }
// Component types are named by simple or full name and looked up in the loaded assemblies (game types too).
// A field value is a path from the prefab's root ("" is the root) when the member holds a GameObject or a
// component (the component of the member's type on that object), a plain JSON value otherwise, and a JSON
// array for an array or List<> member. Every object under a RectTransform gets a RectTransform.
// An empty file is a blank object named after the address.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;

namespace UnityEngine.AddressableAssets
{
    internal static class PrefabFile
    {
        private const BindingFlags MemberFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        private static readonly Assembly s_StandIns = typeof(Object).Assembly;
        private static readonly Dictionary<string, Type> s_Types = new Dictionary<string, Type>();

        /// <summary>The template for an address: its prefab file read, or a blank object when there is none.</summary>
        internal static GameObject Load(string address)
        {
            string file = Addressables.FileOf(address);
            string json = file == null ? "" : File.ReadAllText(file);
            if (string.IsNullOrWhiteSpace(json))
            {
                return new GameObject(Path.GetFileName(address), new Transform());
            }
            try
            {
                return Read(JObject.Parse(json));
            }
            catch (Exception e)
            {
                throw new InvalidDataException("Prefab file " + file + ": " + e.Message, e);
            }
        }

        private static GameObject Read(JObject rootNode)
        {
            var built = new List<KeyValuePair<JObject, GameObject>>();
            GameObject root = Build(rootNode, null, built);
            // Fields are bound once the whole tree exists, so a path may point anywhere in it.
            foreach (KeyValuePair<JObject, GameObject> pair in built)
            {
                if (pair.Key["fields"] is JObject fields)
                {
                    foreach (KeyValuePair<string, JToken> entry in fields)
                    {
                        Bind(pair.Value, entry.Key, (JObject)entry.Value, root);
                    }
                }
            }
            return root;
        }

        private static GameObject Build(JObject node, Transform parent, List<KeyValuePair<JObject, GameObject>> built)
        {
            var components = node["components"] as JArray ?? new JArray();
            bool rect = parent is RectTransform || components.Any(c => (string)c == "RectTransform");
            var go = new GameObject((string)node["name"] ?? "GameObject", rect ? new RectTransform() : new Transform());
            go.m_ActiveSelf = (bool?)node["active"] ?? true;
            if ((object)parent != null)
            {
                go.m_Transform.m_Parent = parent;
                parent.m_Children.Add(go.m_Transform);
            }
            built.Add(new KeyValuePair<JObject, GameObject>(node, go));
            foreach (JToken component in components)
            {
                Type type = ComponentType((string)component);
                if (type != typeof(Transform) && (object)go.AddComponent(type) == null)
                {
                    throw new InvalidDataException("'" + go.name + "': " + type.Name + " could not be added.");
                }
            }
            if (node["children"] is JArray children)
            {
                foreach (JToken child in children)
                {
                    Build((JObject)child, go.m_Transform, built);
                }
            }
            return go;
        }

        private static void Bind(GameObject go, string componentName, JObject values, GameObject root)
        {
            Component component = go.FindComponent(ComponentType(componentName));
            if ((object)component == null)
            {
                throw new InvalidDataException("'" + go.name + "' has no " + componentName + " to bind.");
            }
            foreach (KeyValuePair<string, JToken> entry in values)
            {
                string where = componentName + "." + entry.Key;
                FieldInfo field = FindField(component.GetType(), entry.Key);
                if (field != null)
                {
                    // Instantiate copies only what Unity serializes (public or [SerializeField]) of a game type.
                    if (!field.IsPublic && !field.IsDefined(typeof(SerializeField), true) && field.DeclaringType.Assembly != s_StandIns)
                    {
                        throw new InvalidDataException(where + " is neither public nor [SerializeField].");
                    }
                    field.SetValue(component, Value(entry.Value, field.FieldType, root, where));
                    continue;
                }
                PropertyInfo property = component.GetType().GetProperty(entry.Key, BindingFlags.Instance | BindingFlags.Public);
                if (property == null || !property.CanWrite)
                {
                    throw new InvalidDataException(where + " is not a field or settable property.");
                }
                property.SetValue(component, Value(entry.Value, property.PropertyType, root, where));
            }
        }

        private static FieldInfo FindField(Type type, string name)
        {
            for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
            {
                FieldInfo field = t.GetField(name, MemberFlags);
                if (field != null)
                {
                    return field;
                }
            }
            return null;
        }

        private static object Value(JToken value, Type type, GameObject root, string where)
        {
            if (type.IsArray || type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                Type item = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                var items = (JArray)value;
                IList list = type.IsArray ? Array.CreateInstance(item, items.Count) : (IList)Activator.CreateInstance(type);
                for (int i = 0; i < items.Count; i++)
                {
                    object element = Value(items[i], item, root, where + "[" + i + "]");
                    if (type.IsArray)
                    {
                        list[i] = element;
                    }
                    else
                    {
                        list.Add(element);
                    }
                }
                return list;
            }
            if (!typeof(Object).IsAssignableFrom(type))
            {
                return value.ToObject(type);
            }
            if (value.Type == JTokenType.Null)
            {
                return null;
            }
            string path = (string)value;
            Transform target = path.Length == 0 ? root.m_Transform : root.m_Transform.Find(path);
            if ((object)target == null)
            {
                throw new InvalidDataException(where + ": no object at '" + path + "'.");
            }
            if (type.IsAssignableFrom(typeof(GameObject)))
            {
                return target.m_GameObject;
            }
            Component found = typeof(Component).IsAssignableFrom(type) ? target.m_GameObject.FindComponent(type) : null;
            if ((object)found == null)
            {
                throw new InvalidDataException(where + ": no " + type.Name + " on '" + path + "'.");
            }
            return found;
        }

        // A component type by full or simple name, from the stand-ins and the assemblies that use them.
        private static Type ComponentType(string name)
        {
            lock (s_Types)
            {
                if (!s_Types.TryGetValue(name ?? "", out Type type))
                {
                    type = Search(name);
                    if (type == null)
                    {
                        // The game's assembly may not be loaded yet: load what the program references.
                        foreach (AssemblyName reference in (Assembly.GetEntryAssembly() ?? s_StandIns).GetReferencedAssemblies())
                        {
                            try
                            {
                                Assembly.Load(reference);
                            }
                            catch (Exception)
                            {
                            }
                        }
                        type = Search(name);
                    }
                    if (type == null)
                    {
                        throw new InvalidDataException("No component type named '" + name + "'.");
                    }
                    s_Types[name] = type;
                }
                return type;
            }
        }

        private static Type Search(string name)
        {
            Type found = null;
            string standIns = s_StandIns.GetName().Name;
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (assembly != s_StandIns && !Array.Exists(assembly.GetReferencedAssemblies(), r => r.Name == standIns))
                {
                    continue;
                }
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    types = e.Types;
                }
                foreach (Type t in types)
                {
                    if (t == null || !typeof(Component).IsAssignableFrom(t) || (t.FullName != name && t.Name != name))
                    {
                        continue;
                    }
                    if (t.FullName == name)
                    {
                        return t;
                    }
                    if (found != null && found != t)
                    {
                        throw new InvalidDataException("The component name '" + name + "' is ambiguous (" + found.FullName + ", " + t.FullName + "): give the full name.");
                    }
                    found = t;
                }
            }
            return found;
        }
    }
}
