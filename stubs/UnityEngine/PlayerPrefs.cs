// Stand-in for Unity's UnityEngine.PlayerPrefs (not Unity's code): a JSON file under Application.persistentDataPath.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace UnityEngine
{
    /// <summary>
    /// Keeps one cached Store per persistentDataPath behind a single lock. Each Set or DeleteKey
    /// marks it dirty, and it reaches disk only through Save or FlushAndUnload, or when the path
    /// changes and Current writes the old store before loading the new file. Writes go to a .tmp
    /// file that then replaces the target. A failed read yields an empty store, and a failed write
    /// is only logged.
    /// </summary>
    public static class PlayerPrefs
    {
        private const string FileName = "PlayerPrefs.json";

        private sealed class Store
        {
            public Dictionary<string, int> ints = new Dictionary<string, int>();
            public Dictionary<string, float> floats = new Dictionary<string, float>();
            public Dictionary<string, string> strings = new Dictionary<string, string>();
        }

        private static readonly object s_Lock = new object();
        private static Store s_Store;
        private static string s_LoadedFrom;
        private static bool s_Dirty;

        public static void SetInt(string key, int value)
        {
            lock (s_Lock)
            {
                Store store = Current();
                Remove(store, key);
                store.ints[key] = value;
                s_Dirty = true;
            }
        }

        public static int GetInt(string key, int defaultValue = 0)
        {
            lock (s_Lock)
            {
                return Current().ints.TryGetValue(key, out int value) ? value : defaultValue;
            }
        }

        public static void SetFloat(string key, float value)
        {
            lock (s_Lock)
            {
                Store store = Current();
                Remove(store, key);
                store.floats[key] = value;
                s_Dirty = true;
            }
        }

        public static float GetFloat(string key, float defaultValue = 0f)
        {
            lock (s_Lock)
            {
                return Current().floats.TryGetValue(key, out float value) ? value : defaultValue;
            }
        }

        public static void SetString(string key, string value)
        {
            lock (s_Lock)
            {
                Store store = Current();
                Remove(store, key);
                store.strings[key] = value ?? "";
                s_Dirty = true;
            }
        }

        public static string GetString(string key, string defaultValue = "")
        {
            lock (s_Lock)
            {
                return Current().strings.TryGetValue(key, out string value) ? value : defaultValue;
            }
        }

        public static void DeleteKey(string key)
        {
            lock (s_Lock)
            {
                if (Remove(Current(), key))
                {
                    s_Dirty = true;
                }
            }
        }

        public static void Save()
        {
            lock (s_Lock)
            {
                Current();
                WriteFile();
            }
        }

        // Writes unsaved changes (as Unity does on quit) and forgets the cache, so the next use reads the file.
        internal static void FlushAndUnload()
        {
            lock (s_Lock)
            {
                if (s_Store != null && s_Dirty)
                {
                    WriteFile();
                }
                s_Store = null;
                s_LoadedFrom = null;
                s_Dirty = false;
            }
        }

        private static bool Remove(Store store, string key)
        {
            bool removed = store.ints.Remove(key);
            removed |= store.floats.Remove(key);
            removed |= store.strings.Remove(key);
            return removed;
        }

        private static string PrefsPath()
        {
            return Path.Combine(Application.persistentDataPath, FileName);
        }

        private static Store Current()
        {
            string path = PrefsPath();
            if (s_Store != null && s_LoadedFrom == path)
            {
                return s_Store;
            }
            if (s_Store != null && s_Dirty)
            {
                WriteFile();
            }
            s_Store = Load(path);
            s_LoadedFrom = path;
            s_Dirty = false;
            return s_Store;
        }

        private static Store Load(string path)
        {
            if (!File.Exists(path))
            {
                return new Store();
            }
            try
            {
                Store store = JsonConvert.DeserializeObject<Store>(File.ReadAllText(path)) ?? new Store();
                store.ints ??= new Dictionary<string, int>();
                store.floats ??= new Dictionary<string, float>();
                store.strings ??= new Dictionary<string, string>();
                return store;
            }
            catch (Exception e) when (e is IOException || e is JsonException || e is UnauthorizedAccessException)
            {
                Debug.LogWarning("PlayerPrefs: could not read " + path + ": " + e.Message);
                return new Store();
            }
        }

        private static void WriteFile()
        {
            string path = s_LoadedFrom ?? PrefsPath();
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                string temp = path + ".tmp";
                File.WriteAllText(temp, JsonConvert.SerializeObject(s_Store, Formatting.Indented));
                File.Move(temp, path, true);
                s_Dirty = false;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                Debug.LogError("PlayerPrefs: could not write " + path + ": " + e.Message);
            }
        }
    }
}
