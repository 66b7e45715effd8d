/*
 * Runs Start.dll under dotnet with a frame limit, a data folder and extra options, and points it
 * at an Assets folder through UNITY_ASSETS_PATH. Stdout and stderr lines go into one log in the
 * order they arrive. A run longer than three minutes is killed with its child processes, and a
 * TimeoutException carries the log gathered so far.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Game.Tests
{
    /// <summary>Runs the start program as the README does, in its own process, and keeps its log.</summary>
    public static class StartProcess
    {
        /// <summary>Runs until the game quits or the frame limit; returns stdout and stderr.</summary>
        public static string Run(string assetsDir, string dataDir, int frames, params string[] options)
        {
            var info = new ProcessStartInfo("dotnet")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Start.dll"));
            info.ArgumentList.Add("--frames");
            info.ArgumentList.Add(frames.ToString());
            info.ArgumentList.Add("--data");
            info.ArgumentList.Add(dataDir);
            foreach (string a in options)
                info.ArgumentList.Add(a);
            // Environment starts as a copy of this process's variables, so only the child sees the
            // overridden assets path.
            info.Environment["UNITY_ASSETS_PATH"] = assetsDir;
            var log = new StringBuilder();
            using (var p = Process.Start(info))
            {
                // The two handlers run on pool threads and can fire at the same time, so each
                // append takes the lock on the shared builder.
                p.OutputDataReceived += (s, e) => { if (e.Data != null) lock (log) log.AppendLine(e.Data); };
                p.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (log) log.AppendLine(e.Data); };
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                // 180000 ms is three minutes.
                if (!p.WaitForExit(180000))
                {
                    p.Kill(true);
                    throw new TimeoutException("the start did not end:\n" + log);
                }
                // After the timed wait succeeds, the wait without a timeout also lets the
                // asynchronous readers reach end of stream, so the last lines are in the log.
                p.WaitForExit();
            }
            // Read under the same lock the handlers use.
            lock (log) return log.ToString();
        }
    }
}
