// Stand-in for Unity's UnityEngine.SceneManagement (Scene, SceneManager, LoadSceneMode) (not Unity's code).
// Engine scenes are not written: a loaded scene starts empty. The program starts in one scene named "Init";
// objects join the active scene when made, and DontDestroyOnLoad moves them to the "DontDestroyOnLoad" scene.
// A Single load unloads every other scene, destroying its root objects, as Unity does.
using System;
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single = 0,
        Additive = 1,
    }

    internal sealed class SceneRecord
    {
        internal int Handle;
        internal string Name;
        internal bool Loaded;
    }

    public struct Scene : IEquatable<Scene>
    {
        internal readonly SceneRecord m_Record;

        internal Scene(SceneRecord record)
        {
            m_Record = record;
        }

        /// <summary>True while the scene is loaded (a default or unloaded scene is not valid).</summary>
        public bool IsValid()
        {
            return m_Record != null && m_Record.Loaded;
        }

        /// <summary>The scene's root objects, inactive ones included, in the order they were made.</summary>
        public GameObject[] GetRootGameObjects()
        {
            if (!IsValid())
            {
                return Array.Empty<GameObject>();
            }
            var roots = new List<GameObject>();
            int handle = m_Record.Handle;
            foreach (GameObject go in Object.FindObjectsByType<GameObject>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if ((object)go.transform.parent == null && go.m_SceneHandle == handle)
                {
                    roots.Add(go);
                }
            }
            return roots.ToArray();
        }

        public bool Equals(Scene other)
        {
            return ReferenceEquals(m_Record, other.m_Record);
        }

        public override bool Equals(object other)
        {
            return other is Scene s && Equals(s);
        }

        public override int GetHashCode()
        {
            return m_Record == null ? 0 : m_Record.Handle;
        }
    }

    public static class SceneManager
    {
        // Handle of the objects kept out of every scene (loaded assets such as prefabs).
        internal const int NoSceneHandle = int.MinValue;

        private static readonly List<SceneRecord> s_Scenes = new List<SceneRecord>();

        private static readonly SceneRecord s_DontDestroyOnLoad = new SceneRecord
        {
            Handle = GameObject.DontDestroyOnLoadSceneHandle,
            Name = "DontDestroyOnLoad",
            Loaded = true,
        };

        private static SceneRecord s_Active;
        private static int s_NextHandle;

        static SceneManager()
        {
            Restart();
            EngineHost.Resetting += Restart;
        }

        // Back to the one scene the program starts in; its handle (0) is the one new objects start with.
        private static void Restart()
        {
            s_Scenes.Clear();
            s_Scenes.Add(new SceneRecord { Handle = 0, Name = "Init", Loaded = true });
            s_NextHandle = 1;
            SetActive(s_Scenes[0]);
        }

        public static Scene GetActiveScene()
        {
            return new Scene(s_Active);
        }

        /// <summary>The first loaded scene with this name, or an invalid scene.</summary>
        public static Scene GetSceneByName(string name)
        {
            foreach (SceneRecord record in s_Scenes)
            {
                if (record.Loaded && record.Name == name)
                {
                    return new Scene(record);
                }
            }
            return default(Scene);
        }

        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            if (go == null)
            {
                throw new ArgumentException("The GameObject to move is null.");
            }
            if (!scene.IsValid())
            {
                throw new ArgumentException("The scene to move to is not valid.");
            }
            if ((object)go.transform.parent != null)
            {
                throw new ArgumentException("Only root GameObjects can be moved between scenes.");
            }
            go.m_SceneHandle = scene.m_Record.Handle;
            go.m_DontDestroyOnLoad = scene.m_Record == s_DontDestroyOnLoad;
        }

        /// <summary>The scene of the object's root (GameObject.scene); invalid for objects kept out of scenes.</summary>
        internal static Scene GetSceneOf(GameObject go)
        {
            int handle = go.transform.root.gameObject.m_SceneHandle;
            if (handle == s_DontDestroyOnLoad.Handle)
            {
                return new Scene(s_DontDestroyOnLoad);
            }
            foreach (SceneRecord record in s_Scenes)
            {
                if (record.Handle == handle && record.Loaded)
                {
                    return new Scene(record);
                }
            }
            return default(Scene);
        }

        /// <summary>A new, not yet loaded scene (Addressables loads it, then activates it).</summary>
        internal static Scene Create(string name)
        {
            var record = new SceneRecord { Handle = s_NextHandle++, Name = name };
            s_Scenes.Add(record);
            return new Scene(record);
        }

        /// <summary>Loads the (empty) scene; Single unloads every other scene and makes this one active.</summary>
        internal static void Activate(Scene scene, LoadSceneMode mode)
        {
            SceneRecord record = scene.m_Record;
            if (record == null || record.Loaded)
            {
                return;
            }
            if (mode == LoadSceneMode.Single)
            {
                foreach (SceneRecord other in s_Scenes.ToArray())
                {
                    if (other != record && other.Loaded)
                    {
                        Unload(new Scene(other));
                    }
                }
            }
            record.Loaded = true;
            if (mode == LoadSceneMode.Single)
            {
                SetActive(record);
            }
        }

        /// <summary>Destroys the scene's root objects and unloads it; false if it was not loaded.</summary>
        internal static bool Unload(Scene scene)
        {
            if (!scene.IsValid() || scene.m_Record == s_DontDestroyOnLoad)
            {
                return false;
            }
            foreach (GameObject root in scene.GetRootGameObjects())
            {
                Object.Destroy(root);
            }
            SceneRecord record = scene.m_Record;
            record.Loaded = false;
            s_Scenes.Remove(record);
            if (record == s_Active)
            {
                SceneRecord next = s_Scenes.Find(r => r.Loaded);
                SetActive(next ?? record);
            }
            return true;
        }

        private static void SetActive(SceneRecord record)
        {
            s_Active = record;
            GameObject.NewObjectSceneHandle = record.Handle;
        }
    }
}
