// Stand-in for Easy Save 3's static ES3 API (not its code): keys saved as JSON in one file under
// Application.persistentDataPath ("SaveFile.es3").
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

public static class ES3
{
    private const string DefaultFile = "SaveFile.es3";
    private static readonly object s_Lock = new object();

    private static string FilePath => Path.Combine(Application.persistentDataPath, DefaultFile);

    public static void Save<T>(string key, T value)
    {
        lock (s_Lock)
        {
            JObject root = Read();
            // Each key holds the value's plain JSON here, whereas Easy Save 3 stores a type field
            // beside each value.
            root[key] = value == null ? JValue.CreateNull() : JToken.FromObject(value);
            Write(root);
        }
    }

    public static T Load<T>(string key)
    {
        JToken token = Find(key);
        // A missing save file also ends up here as KeyNotFoundException, because Read gives an
        // empty object, whereas Easy Save 3 throws FileNotFoundException when the file does not
        // exist.
        if (token == null)
        {
            throw new KeyNotFoundException("Key \"" + key + "\" was not found in file \"" + DefaultFile + "\".");
        }
        return token.ToObject<T>();
    }

    public static T Load<T>(string key, T defaultValue)
    {
        JToken token = Find(key);
        return token == null ? defaultValue : token.ToObject<T>();
    }

    /// <summary>Copies the saved values onto an existing object.</summary>
    public static void LoadInto<T>(string key, T obj) where T : class
    {
        JToken token = Find(key);
        if (token == null)
        {
            throw new KeyNotFoundException("Key \"" + key + "\" was not found in file \"" + DefaultFile + "\".");
        }
        var settings = new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace };
        JsonConvert.PopulateObject(token.ToString(Formatting.None), obj, settings);
    }

    public static bool KeyExists(string key)
    {
        return Find(key) != null;
    }

    public static void DeleteKey(string key)
    {
        lock (s_Lock)
        {
            JObject root = Read();
            if (root.Remove(key))
            {
                Write(root);
            }
        }
    }

    public static void DeleteFile()
    {
        lock (s_Lock)
        {
            if (File.Exists(FilePath))
            {
                File.Delete(FilePath);
            }
        }
    }

    private static JToken Find(string key)
    {
        lock (s_Lock)
        {
            return Read().TryGetValue(key, out JToken token) ? token : null;
        }
    }

    private static JObject Read()
    {
        string path = FilePath;
        if (!File.Exists(path))
        {
            return new JObject();
        }
        string text = File.ReadAllText(path);
        return string.IsNullOrWhiteSpace(text) ? new JObject() : JObject.Parse(text);
    }

    private static void Write(JObject root)
    {
        string path = FilePath;
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        string temp = path + ".tmp";
        File.WriteAllText(temp, root.ToString(Formatting.Indented));
        File.Move(temp, path, true);
    }
}
