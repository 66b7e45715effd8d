// Stand-in for Unity's UnityEngine.AddressableAssets.Addressables (not Unity's code). Keys map to files under
// Application.dataPath (the game's Assets folder): a label is a folder (Assets/<Label>/, its files being the
// label's locations) and an address is a file's path there without its extension ("Data/creature" =
// Assets/Data/creature.xml), except in the label folders the game reads by short name (UI, Atlas, Effect),
// where the folder is left out ("CommonPopup" = Assets/UI/CommonPopup.prefab). Text assets are read from their
// files; a prefab is read from its .prefab file by PrefabLoader (see PrefabFile). Art is not shipped, so a
// sprite, clip, font, material, texture or atlas is a blank placeholder of the type asked for.
// Loads finish at once; an asset stays cached while any handle to it is held.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceLocations;
using UnityEngine.ResourceManagement.ResourceProviders;
using UnityEngine.SceneManagement;
using UnityEngine.U2D;

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        /// <summary>
        /// Stand-in hook: makes the prefab for an address. The default reads its prefab file (PrefabFile), or
        /// gives an empty GameObject named like the address when there is none, made as an asset: outside the
        /// scene and the player loop. Whatever is returned is kept out of every scene as a loaded asset.
        /// </summary>
        public static Func<string, GameObject> PrefabLoader = PrefabFile.Load;

        // Label folders whose assets the game asks for by their path inside the folder ("CommonPopup", "UI_Item",
        // "UIEffect/Firework_01"); elsewhere the address keeps the folder ("Data/creature", "SFX/Blank").
        private static readonly string[] s_ShortAddressLabels = { "UI", "Atlas", "Effect" };

        private sealed class Location : IResourceLocation
        {
            public string InternalId { get; set; }
            public string PrimaryKey { get; set; }
            public Type ResourceType { get; set; }
        }

        private sealed class CachedAsset
        {
            public Object Asset;
            public int References;
        }

        private static readonly Dictionary<string, CachedAsset> s_Cache = new Dictionary<string, CachedAsset>();
        private static readonly ConditionalWeakTable<GameObject, object> s_Instances = new ConditionalWeakTable<GameObject, object>();

        private static readonly Dictionary<string, Type> s_TypeByExtension = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase)
        {
            { ".xml", typeof(TextAsset) }, { ".json", typeof(TextAsset) }, { ".txt", typeof(TextAsset) },
            { ".bytes", typeof(TextAsset) }, { ".csv", typeof(TextAsset) },
            { ".prefab", typeof(GameObject) },
            { ".spriteatlas", typeof(SpriteAtlas) }, { ".spriteatlasv2", typeof(SpriteAtlas) },
            { ".mat", typeof(Material) },
            { ".png", typeof(Texture2D) }, { ".jpg", typeof(Texture2D) },
            { ".wav", typeof(AudioClip) }, { ".ogg", typeof(AudioClip) }, { ".mp3", typeof(AudioClip) },
            // The .asset files the game loads by label are TextMesh Pro font assets.
            { ".asset", typeof(TMP_FontAsset) },
        };

        static Addressables()
        {
            EngineHost.Resetting += () => s_Cache.Clear();
        }

        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key)
        {
            var op = new AsyncOp();
            string address = key?.ToString();
            try
            {
                Object asset = Acquire(address, typeof(TObject), out string cacheKey);
                op.OnRelease = () => Drop(cacheKey);
                op.Finish(asset, null);
            }
            catch (Exception e)
            {
                op.Finish(null, e);
            }
            return new AsyncOperationHandle<TObject>(op);
        }

        /// <summary>Instantiates the prefab at the key (an address, or the first file of a label) under parent.</summary>
        public static AsyncOperationHandle<GameObject> InstantiateAsync(object key, Transform parent = null, bool instantiateInWorldSpace = false, bool trackHandle = true)
        {
            var op = new AsyncOp();
            string address = key?.ToString();
            try
            {
                if (Directory.Exists(FolderPath(address)))
                {
                    List<IResourceLocation> inLabel = Locations(address);
                    address = inLabel.Count > 0 ? inLabel[0].PrimaryKey : address;
                }
                var prefab = (GameObject)Acquire(address, typeof(GameObject), out string cacheKey);
                GameObject instance = Object.Instantiate(prefab, parent, instantiateInWorldSpace);
                s_Instances.AddOrUpdate(instance, cacheKey);
                op.OnRelease = () => Drop(cacheKey);
                op.Finish(instance, null);
            }
            catch (Exception e)
            {
                op.Finish(null, e);
            }
            return new AsyncOperationHandle<GameObject>(op);
        }

        /// <summary>The files of a label folder, or the one file at an address; empty when there is none.</summary>
        public static AsyncOperationHandle<IList<IResourceLocation>> LoadResourceLocationsAsync(object key, Type type = null)
        {
            var op = new AsyncOp();
            IList<IResourceLocation> found = Locations(key?.ToString()).FindAll(l => type == null || type.IsAssignableFrom(l.ResourceType));
            op.Finish(found, null);
            return new AsyncOperationHandle<IList<IResourceLocation>>(op);
        }

        /// <summary>Loads an empty scene named after the key; with activateOnLoad false it waits for ActivateAsync.</summary>
        public static AsyncOperationHandle<SceneInstance> LoadSceneAsync(object key, LoadSceneMode loadMode = LoadSceneMode.Single, bool activateOnLoad = true, int priority = 100)
        {
            // Engine scenes are not written: the scene comes up empty. The line tells a reader of the log.
            UnityEngine.Debug.Log("[Scene] load " + key + " (" + loadMode + ")");
            var op = new AsyncOp();
            Scene scene = SceneManager.Create(key?.ToString());
            var instance = new SceneInstance(scene, loadMode);
            if (activateOnLoad)
            {
                instance.ActivateAsync();
            }
            op.Finish(instance, null);
            return new AsyncOperationHandle<SceneInstance>(op);
        }

        public static AsyncOperationHandle<SceneInstance> UnloadSceneAsync(AsyncOperationHandle<SceneInstance> handle, bool autoReleaseHandle = true)
        {
            var op = new AsyncOp();
            SceneInstance instance = handle.Result;
            bool unloaded = handle.IsValid() && SceneManager.Unload(instance.Scene);
            if (autoReleaseHandle)
            {
                Release(handle);
            }
            op.Finish(instance, unloaded ? null : new InvalidOperationException("The scene is not loaded."));
            return new AsyncOperationHandle<SceneInstance>(op);
        }

        public static void Release<TObject>(AsyncOperationHandle<TObject> handle)
        {
            AsyncOp op = handle.m_Op;
            if (op == null || op.Released)
            {
                return;
            }
            op.Released = true;
            op.OnRelease?.Invoke();
        }

        /// <summary>Drops one reference to a loaded asset.</summary>
        public static void Release<TObject>(TObject obj)
        {
            foreach (KeyValuePair<string, CachedAsset> entry in s_Cache)
            {
                if (ReferenceEquals(entry.Value.Asset, obj))
                {
                    Drop(entry.Key);
                    return;
                }
            }
        }

        /// <summary>Destroys an instance made by InstantiateAsync; false for any other object.</summary>
        public static bool ReleaseInstance(GameObject instance)
        {
            if ((object)instance == null || !s_Instances.TryGetValue(instance, out object cacheKey))
            {
                return false;
            }
            s_Instances.Remove(instance);
            Object.Destroy(instance);
            Drop((string)cacheKey);
            return true;
        }

        // ------------------------------------------------------------------ assets

        // Loads (or finds cached) the asset at an address; cacheKey names the cache entry to drop on release.
        private static Object Acquire(string address, Type requested, out string cacheKey)
        {
            if (string.IsNullOrEmpty(address))
            {
                throw new ArgumentException("The key is empty.");
            }
            string file = FindFile(address);
            Type type = requested == typeof(Object) || requested == typeof(object) ? TypeOf(file) : requested;
            if (type == null)
            {
                throw new InvalidKeyException("No asset is stored at \"" + address + "\".");
            }
            cacheKey = type.FullName + "|" + address;
            if (!s_Cache.TryGetValue(cacheKey, out CachedAsset cached) || cached.Asset == null)
            {
                cached = new CachedAsset { Asset = Make(address, file, type) };
                s_Cache[cacheKey] = cached;
            }
            cached.References++;
            return cached.Asset;
        }

        private static void Drop(string cacheKey)
        {
            if (s_Cache.TryGetValue(cacheKey, out CachedAsset cached) && --cached.References <= 0)
            {
                s_Cache.Remove(cacheKey);
            }
        }

        private static Object Make(string address, string file, Type type)
        {
            Object asset;
            if (type == typeof(TextAsset))
            {
                if (file == null)
                {
                    throw new InvalidKeyException("No text asset is stored at \"" + address + "\".");
                }
                asset = new TextAsset(File.ReadAllBytes(file));
            }
            else if (type == typeof(GameObject))
            {
                GameObject prefab = PrefabLoader(address);
                // A loaded prefab is an asset: it belongs to no scene.
                prefab.m_SceneHandle = SceneManager.NoSceneHandle;
                asset = prefab;
            }
            else if (type == typeof(Sprite))
            {
                asset = Sprite.Create(Texture2D.whiteTexture, new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f));
            }
            else if (type == typeof(AudioClip))
            {
                asset = new AudioClip(address, 0f);
            }
            else if (type == typeof(Material))
            {
                asset = new Material(Shader.Find("Sprites/Default"));
            }
            else if (type == typeof(Texture2D))
            {
                asset = new Texture2D(4, 4, TextureFormat.RGBA32, false);
            }
            else if (typeof(ScriptableObject).IsAssignableFrom(type))
            {
                asset = (Object)typeof(ScriptableObject).GetMethod(nameof(ScriptableObject.CreateInstance), Type.EmptyTypes)
                    .MakeGenericMethod(type).Invoke(null, null);
            }
            else if (typeof(Object).IsAssignableFrom(type) && !type.IsAbstract)
            {
                asset = (Object)Activator.CreateInstance(type, true);
            }
            else
            {
                throw new InvalidKeyException("No asset of type " + type.Name + " can be made for \"" + address + "\".");
            }
            if (!(asset is GameObject))
            {
                asset.name = Path.GetFileName(address);
            }
            return asset;
        }

        // ------------------------------------------------------------------ files

        private static string FolderPath(string key)
        {
            string root = Application.dataPath;
            return string.IsNullOrEmpty(root) || string.IsNullOrEmpty(key) ? "" : Path.Combine(root, key);
        }

        private static Type TypeOf(string file)
        {
            return file != null && s_TypeByExtension.TryGetValue(Path.GetExtension(file), out Type type) ? type : null;
        }

        internal static string FileOf(string address)
        {
            return FindFile(address);
        }

        // The file whose address this is: Assets/<address>.<known extension>, or Assets/<Label>/<address>.<...>
        // in a short-address label folder.
        private static string FindFile(string address)
        {
            string basePath = FolderPath(address);
            if (basePath.Length == 0)
            {
                return null;
            }
            foreach (string label in s_ShortAddressLabels)
            {
                string file = FileAt(Path.Combine(Application.dataPath, label, address), address);
                if (file != null)
                {
                    return file;
                }
            }
            return FileAt(basePath, address);
        }

        private static string FileAt(string basePath, string address)
        {
            foreach (string extension in s_TypeByExtension.Keys)
            {
                if (File.Exists(basePath + extension) && AddressOf(basePath + extension) == address)
                {
                    return basePath + extension;
                }
            }
            return null;
        }

        // A file's address: its path under Assets without extension, less a short-address label folder.
        private static string AddressOf(string file)
        {
            string relative = Path.GetRelativePath(Path.GetFullPath(Application.dataPath), Path.GetFullPath(file)).Replace('\\', '/');
            relative = relative.Substring(0, relative.Length - Path.GetExtension(relative).Length);
            int slash = relative.IndexOf('/');
            if (slash > 0 && Array.IndexOf(s_ShortAddressLabels, relative.Substring(0, slash)) >= 0)
            {
                return relative.Substring(slash + 1);
            }
            return relative;
        }

        private static List<IResourceLocation> Locations(string key)
        {
            var found = new List<IResourceLocation>();
            string folder = FolderPath(key);
            if (folder.Length == 0)
            {
                return found;
            }
            IEnumerable<string> files = Directory.Exists(folder)
                ? SortedFiles(folder)
                : new[] { FindFile(key) };
            foreach (string file in files)
            {
                Type type = TypeOf(file);
                if (type == null)
                {
                    continue;
                }
                found.Add(new Location
                {
                    InternalId = file,
                    PrimaryKey = AddressOf(file),
                    ResourceType = type,
                });
            }
            return found;
        }

        private static string[] SortedFiles(string folder)
        {
            string[] files = Directory.GetFiles(folder, "*", SearchOption.AllDirectories);
            Array.Sort(files, StringComparer.Ordinal);
            return files;
        }
    }

    /// <summary>Thrown (as OperationException) when no asset exists for a key.</summary>
    public class InvalidKeyException : Exception
    {
        public InvalidKeyException(string message) : base(message)
        {
        }
    }
}
