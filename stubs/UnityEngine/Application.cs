// Stand-in for Unity's UnityEngine.Application and SystemInfo with their enums (not Unity's code).
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        WindowsPlayer,
        Android,
        OSXPlayer,
        LinuxPlayer
    }

    public enum SystemLanguage
    {
        Chinese,
        English,
        French,
        German,
        Indonesian,
        Japanese,
        Korean,
        Portuguese,
        Russian,
        Spanish,
        Thai,
        Turkish,
        Vietnamese,
        ChineseSimplified,
        ChineseTraditional
    }

    public enum NetworkReachability
    {
        NotReachable,
        ReachableViaCarrierDataNetwork,
        ReachableViaLocalAreaNetwork
    }

    public static class Application
    {
        private static string s_PersistentDataPath;
        private static string s_DataPath;
        private static string s_Version = "1.0";
        private static string s_BuildGuid;
        private static int s_TargetFrameRate = -1;

        /// <summary>Raised by Quit; when any handler returns false the quit is cancelled.</summary>
        public static event Func<bool> wantsToQuit;

        public static event Action quitting;

        public static bool isEditor => false;

        /// <summary>The player of the machine this runs on.</summary>
        public static RuntimePlatform platform =>
            RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? RuntimePlatform.WindowsPlayer
            : RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;

        /// <summary>
        /// Always English here; Unity reports the language of the device.
        /// </summary>
        public static SystemLanguage systemLanguage => SystemLanguage.English;

        /// <summary>
        /// Fixed here; Unity reports the device's actual connection state.
        /// </summary>
        public static NetworkReachability internetReachability => NetworkReachability.ReachableViaLocalAreaNetwork;

        public static string unityVersion => "6000.0-standin";

        // No log file is written (the log goes to stdout), so no path is reported.
        public static string consoleLogPath => "";

        public static string version => s_Version;

        public static string buildGUID
        {
            get
            {
                if (s_BuildGuid == null)
                {
                    Assembly entry = Assembly.GetEntryAssembly() ?? typeof(Application).Assembly;
                    // The entry assembly's module version id as 32 hex digits without dashes; with
                    // no entry assembly, this stub's own assembly is used.
                    s_BuildGuid = entry.ManifestModule.ModuleVersionId.ToString("N");
                }
                return s_BuildGuid;
            }
        }

        public static int targetFrameRate
        {
            get { return s_TargetFrameRate; }
            set { s_TargetFrameRate = value; }
        }

        /// <summary>A writable folder: set by SetPersistentDataPath, else UNITY_PERSISTENT_DATA_PATH, else under the temp folder.</summary>
        public static string persistentDataPath
        {
            get
            {
                if (s_PersistentDataPath == null)
                {
                    string fromEnv = Environment.GetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH");
                    s_PersistentDataPath = Path.GetFullPath(string.IsNullOrEmpty(fromEnv)
                        ? Path.Combine(Path.GetTempPath(), "unity-standin", "persistent")
                        : fromEnv);
                    Directory.CreateDirectory(s_PersistentDataPath);
                }
                return s_PersistentDataPath;
            }
        }

        /// <summary>The game's Assets folder: UNITY_ASSETS_PATH, else the nearest "Assets" folder above the program.</summary>
        public static string dataPath
        {
            get
            {
                if (s_DataPath == null)
                {
                    string fromEnv = Environment.GetEnvironmentVariable("UNITY_ASSETS_PATH");
                    s_DataPath = string.IsNullOrEmpty(fromEnv) ? FindAssetsFolder() : fromEnv;
                }
                return s_DataPath;
            }
        }

        /// <summary>Stand-in addition: sets persistentDataPath (PlayerPrefs reload from the new folder).</summary>
        public static void SetPersistentDataPath(string path)
        {
            s_PersistentDataPath = string.IsNullOrEmpty(path) ? null : Path.GetFullPath(path);
            if (s_PersistentDataPath != null)
            {
                Directory.CreateDirectory(s_PersistentDataPath);
            }
        }

        /// <summary>Stand-in addition: sets version.</summary>
        public static void SetVersion(string value)
        {
            s_Version = value ?? "";
        }

        /// <summary>
        /// Only logs the address; Unity opens it with the system's handler.
        /// </summary>
        public static void OpenURL(string url)
        {
            Debug.Log("[OpenURL] " + url);
        }

        public static void Quit()
        {
            if (EngineHost.QuitRequested)
            {
                return;
            }
            Func<bool> handlers = wantsToQuit;
            bool allowed = true;
            if (handlers != null)
            {
                foreach (Func<bool> handler in handlers.GetInvocationList())
                {
                    try
                    {
                        allowed &= handler();
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                    }
                }
            }
            if (allowed)
            {
                EngineHost.RequestQuit();
            }
        }

        internal static void RaiseQuitting()
        {
            try
            {
                quitting?.Invoke();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        internal static void ResetState()
        {
            wantsToQuit = null;
            quitting = null;
            s_TargetFrameRate = -1;
        }

        private static string FindAssetsFolder()
        {
            // The program folder and its parents are searched before the working folder and its
            // parents; the first hit wins, else a path under the program folder that may not
            // exist.
            foreach (string start in new[] { AppContext.BaseDirectory, Directory.GetCurrentDirectory() })
            {
                for (DirectoryInfo dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
                {
                    string candidate = Path.Combine(dir.FullName, "Assets");
                    if (Directory.Exists(candidate))
                    {
                        return candidate;
                    }
                }
            }
            return Path.Combine(AppContext.BaseDirectory, "Assets");
        }
    }

    public static class SystemInfo
    {
        private static string s_DeviceId;

        /// <summary>
        /// The machine's network name here, not a hardware model as Unity reports.
        /// </summary>
        public static string deviceModel => Environment.MachineName;

        public static string operatingSystem => RuntimeInformation.OSDescription;

        /// <summary>A stable id for this machine: a hash of its machine id (or name) and user.</summary>
        public static string deviceUniqueIdentifier
        {
            get
            {
                if (s_DeviceId == null)
                {
                    string seed = Environment.MachineName + "|" + Environment.UserName;
                    try
                    {
                        if (File.Exists("/etc/machine-id"))
                        {
                            seed = File.ReadAllText("/etc/machine-id").Trim() + "|" + seed;
                        }
                    }
                    catch (IOException)
                    {
                    }
                    catch (UnauthorizedAccessException)
                    {
                    }
                    // Forty lowercase hex digits from SHA-1 of the seed, e.g. machine-id|name|user
                    // when /etc/machine-id is readable; the value is cached for the process.
                    byte[] hash = SHA1.HashData(Encoding.UTF8.GetBytes(seed));
                    s_DeviceId = Convert.ToHexString(hash).ToLowerInvariant();
                }
                return s_DeviceId;
            }
        }
    }
}
