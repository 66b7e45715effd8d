// Stand-in for Anti-Cheat Toolkit's ObscuredFile, SpeedHackDetector and KeepAliveBehaviour (not its code):
// ObscuredFile reads and writes the file's bytes as they are; the speed-hack detector starts and never reports.
using System;
using System.IO;
using UnityEngine;

namespace CodeStage.AntiCheat.Storage
{
    public enum OperationError
    {
        None,
        FileNotFound,
        IOError,
    }

    public struct WriteResult
    {
        public bool Success;
        public OperationError Error;
    }

    public struct ReadResult
    {
        public bool Success;
        public byte[] Data;
        public OperationError Error;
        // Stays false: the stand-in keeps no hash to compare against.
        public bool CheatingDetected;
    }

    public class ObscuredFile
    {
        private readonly string m_Path;

        public ObscuredFile(string filePath)
        {
            m_Path = filePath;
        }

        public WriteResult WriteAllBytes(byte[] data)
        {
            try
            {
                string dir = Path.GetDirectoryName(m_Path);
                if (!string.IsNullOrEmpty(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                File.WriteAllBytes(m_Path, data ?? Array.Empty<byte>());
                return new WriteResult { Success = true, Error = OperationError.None };
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException || e is NotSupportedException)
            {
                return new WriteResult { Success = false, Error = OperationError.IOError };
            }
        }

        public ReadResult ReadAllBytes()
        {
            if (!File.Exists(m_Path))
            {
                return new ReadResult { Success = false, Error = OperationError.FileNotFound };
            }
            try
            {
                return new ReadResult { Success = true, Data = File.ReadAllBytes(m_Path), Error = OperationError.None };
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return new ReadResult { Success = false, Error = OperationError.IOError };
            }
        }
    }
}

namespace CodeStage.AntiCheat.Common
{
    /// <summary>A single persistent instance per type, kept across scene loads.</summary>
    public abstract class KeepAliveBehaviour<T> : MonoBehaviour where T : KeepAliveBehaviour<T>
    {
        public static T Instance { get; private set; }

        public bool IsRunning { get; protected set; }

        protected static T GetOrCreateInstance()
        {
            if (Instance != null)
            {
                return Instance;
            }
            var go = new GameObject(typeof(T).Name);
            DontDestroyOnLoad(go);
            Instance = go.AddComponent<T>();
            return Instance;
        }

        protected virtual void OnDestroy()
        {
            if (ReferenceEquals(Instance, this))
            {
                Instance = null;
            }
        }
    }
}

namespace CodeStage.AntiCheat.Detectors
{
    using CodeStage.AntiCheat.Common;

    /// <summary>Starts and never reports: the stand-in has no clock to compare against.</summary>
    public class SpeedHackDetector : KeepAliveBehaviour<SpeedHackDetector>
    {
        public static SpeedHackDetector StartDetection(Action callback)
        {
            // The callback is never stored, so it can never be called. In Anti-Cheat Toolkit the
            // detector calls it when it finds a speed hack.
            SpeedHackDetector detector = GetOrCreateInstance();
            detector.IsRunning = true;
            return detector;
        }

        public static void StopDetection()
        {
            if (Instance != null)
            {
                Instance.IsRunning = false;
            }
        }
    }
}
