// Stand-in for Unity's UnityEngine.Debug (not Unity's code): log lines go to stdout.
using System;

namespace UnityEngine
{
    public enum LogType
    {
        Error,
        Warning,
        Log,
        Exception
    }

    public static class Debug
    {
        /// <summary>
        /// Always false in this stub, while Unity gives true in the editor and in development
        /// builds.
        /// </summary>
        public static bool isDebugBuild => false;

        /// <summary>Stand-in addition: raised for every log line (text without prefix, kind).</summary>
        public static event Action<string, LogType> Logged;

        public static void Log(object message)
        {
            Write(LogType.Log, message);
        }

        public static void LogWarning(object message)
        {
            Write(LogType.Warning, message);
        }

        public static void LogError(object message)
        {
            Write(LogType.Error, message);
        }

        /// <summary>
        /// This stub ignores the context object, while Unity attaches it to the log entry so the
        /// Console can select it.
        /// </summary>
        public static void LogError(object message, Object context)
        {
            Write(LogType.Error, message);
        }

        public static void LogException(Exception exception)
        {
            Write(LogType.Exception, exception);
        }

        private static void Write(LogType type, object message)
        {
            string text = message == null ? "Null" : message.ToString();
            string prefix;
            switch (type)
            {
                case LogType.Warning:
                    prefix = "[Warning] ";
                    break;
                case LogType.Error:
                    prefix = "[Error] ";
                    break;
                case LogType.Exception:
                    prefix = "[Exception] ";
                    break;
                default:
                    prefix = "";
                    break;
            }
            Console.Out.WriteLine(prefix + text);
            Action<string, LogType> handler = Logged;
            if (handler == null)
            {
                return;
            }
            try
            {
                handler(text, type);
            }
            catch (Exception e)
            {
                Console.Out.WriteLine("[Exception] Debug.Logged handler failed: " + e);
            }
        }
    }
}
