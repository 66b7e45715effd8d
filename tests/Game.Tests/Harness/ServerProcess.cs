/*
 * Runs GameServer.dll under dotnet as a child process on a loopback port that FreePort picks. The
 * fixed arguments (port and the checkout's Assets/Data folder) come first, then the caller's
 * options. The constructor blocks until a stdout line contains "listening on", or gives up after
 * 30 seconds. Dispose ends the whole process tree.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Game.Tests
{
    /// <summary>The game server stand-in, run as its own process on a free loopback port.</summary>
    public sealed class ServerProcess : IDisposable
    {
        readonly Process _process;

        public int Port { get; }

        public ServerProcess(params string[] options)
        {
            // Port 0 lets the OS pick an unused port; FreePort reads it and releases the listener,
            // and the server then binds that number.
            Port = FreePort();
            string dll = Path.Combine(AppContext.BaseDirectory, "GameServer.dll");
            var info = new ProcessStartInfo("dotnet")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            // ArgumentList passes each entry as one argument, so paths with spaces stay whole;
            // options such as "--token-ttl-seconds", "7200" follow these.
            foreach (string a in new[] { dll, "--port", Port.ToString(), "--data", Path.Combine(Repo.Assets, "Data") })
                info.ArgumentList.Add(a);
            foreach (string a in options)
                info.ArgumentList.Add(a);
            _process = Process.Start(info);
            var ready = new ManualResetEventSlim();
            // Attached before BeginOutputReadLine so no early line is missed; a null Data marks
            // the end of the stream.
            _process.OutputDataReceived += (s, e) => { if (e.Data != null && e.Data.Contains("listening on")) ready.Set(); };
            _process.BeginOutputReadLine();
            // Stderr lines are dropped, but reading them keeps that pipe drained so the child
            // cannot stall on a full buffer.
            _process.BeginErrorReadLine();
            if (!ready.Wait(TimeSpan.FromSeconds(30)))
            {
                // The child is killed before the throw, so a server that never became ready does
                // not outlive the failed constructor.
                Dispose();
                throw new InvalidOperationException("the server stand-in did not start");
            }
        }

        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public void Dispose()
        {
            // Kill(true) ends child processes too; the catch covers a process that exits between
            // the HasExited check and the Kill.
            try { if (!_process.HasExited) _process.Kill(true); } catch (InvalidOperationException) { }
            _process.Dispose();
        }
    }
}
