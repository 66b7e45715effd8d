// Stand-in for Unity's UnityEngine.Resources, TextAsset and ScriptableObject (not Unity's code).
using System;
using System.IO;
using System.Text;

namespace UnityEngine
{
    public static class Resources
    {
        private static readonly string[] s_TextExtensions = { ".txt", ".json", ".xml", ".bytes", ".csv", ".html", ".htm", ".yaml", ".fnt" };

        /// <summary>Loads a TextAsset from Assets/Resources/&lt;path&gt;.&lt;text extension&gt;; other asset kinds are not stored.</summary>
        public static T Load<T>(string path) where T : Object
        {
            if (string.IsNullOrEmpty(path) || !typeof(T).IsAssignableFrom(typeof(TextAsset)))
            {
                return null;
            }
            // Each call reads the file again and returns a new TextAsset; Unity returns the asset
            // it has already loaded when the same path is asked for again.
            string basePath = Path.Combine(Application.dataPath, "Resources", path.Replace('\\', '/'));
            foreach (string extension in s_TextExtensions)
            {
                string file = basePath + extension;
                if (File.Exists(file))
                {
                    var asset = new TextAsset(File.ReadAllBytes(file));
                    asset.name = Path.GetFileName(path);
                    return asset as T;
                }
            }
            return null;
        }

        /// <summary>All live objects of the type, inactive ones and assets included.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            return EngineHost.FindAll<T>(true).ToArray();
        }
    }

    public class TextAsset : Object
    {
        private readonly byte[] m_Bytes;
        private string m_Text;

        internal TextAsset(byte[] bytes)
        {
            m_Bytes = bytes;
        }

        public string text
        {
            get
            {
                if (m_Text == null)
                {
                    // Decoded as UTF-8, a byte order mark dropped.
                    using (var reader = new StreamReader(new MemoryStream(m_Bytes), Encoding.UTF8, true))
                    {
                        m_Text = reader.ReadToEnd();
                    }
                }
                return m_Text;
            }
        }

        public override string ToString()
        {
            return text;
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            var instance = (T)Activator.CreateInstance(typeof(T), true);
            EngineHost.ScriptableObjectCreated(instance);
            return instance;
        }
    }
}
