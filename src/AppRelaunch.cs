/*
 * Restarts the program by starting a shell that waits one second and relaunches the same
 * executable, then quitting this instance; if the launch fails, it only logs a warning and still
 * quits.
 */
using System.Diagnostics;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace TordeTec
{
    /// <summary>
    /// 앱 프로세스를 직접 재실행합니다.
    /// </summary>
    public static class AppRelaunch
    {
        public static void RestartApplication()
        {
            try
            {
                string exe = Process.GetCurrentProcess().MainModule.FileName;
                // Each single quote becomes '\'' so that a path such as a'b stays one
                // single-quoted shell word.
                string quotedExe = exe.Replace("'", "'\\''");
                ProcessStartInfo psi = new ProcessStartInfo
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    FileName = "/bin/sh",
                    Arguments = $"-c \"sleep 1; '{quotedExe}' &\""
                };
                Process.Start(psi);
            }
            catch (System.Exception ex)
            {
                Debug.LogWarning($"[AppRelaunch] 재실행 프로세스 시작 실패(수동 재시작 필요): {ex.Message}");
            }

            Application.Quit();
        }
    }
}
