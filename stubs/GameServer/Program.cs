// Stand-in for the game's server (not the real server): a plain HTTP program on 127.0.0.1 for local runs and tests.
using System;
using System.Globalization;
using System.IO;

namespace GameServer
{
    /// <summary>Command-line settings. Test controls make the server answer the failure codes the client handles.</summary>
    public sealed class Options
    {
        public int Port = 5180;
        public string DataDir;
        public string FailLogin;
        public int ContractVersion = 4;
        public string DataFingerprint;
        public int TokenTtlSeconds = 86400;
        public int RevokeAfter;
        public long OfflineSeconds = -1;
        /// <summary>When a maintenance is announced to start (Unix ms); 0: none announced.</summary>
        public long MaintenanceAtUnixMs;

        public static Options Parse(string[] args)
        {
            var o = new Options();
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                string v = i + 1 < args.Length ? args[i + 1] : null;
                switch (a)
                {
                    case "--port": o.Port = Int(v); i++; break;
                    case "--data": o.DataDir = v; i++; break;
                    case "--fail-login": o.FailLogin = v; i++; break;
                    case "--capabilities-contract": o.ContractVersion = Int(v); i++; break;
                    case "--data-fingerprint": o.DataFingerprint = v; i++; break;
                    case "--token-ttl-seconds": o.TokenTtlSeconds = Int(v); i++; break;
                    case "--revoke-after": o.RevokeAfter = Int(v); i++; break;
                    case "--offline-seconds": o.OfflineSeconds = Int(v); i++; break;
                    case "--maintenance-in-seconds":
                        o.MaintenanceAtUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + Int(v) * 1000L; i++; break;
                    case "--help":
                        Console.WriteLine("GameServer [--port N] [--data DIR] [--fail-login CODE] [--capabilities-contract N]\n" +
                            "  [--data-fingerprint X] [--token-ttl-seconds N] [--revoke-after N] [--offline-seconds N]\n" +
                            "  [--maintenance-in-seconds N]");
                        Environment.Exit(0);
                        break;
                    default: throw new ArgumentException("unknown option " + a);
                }
            }
            return o;
        }

        static int Int(string v)
        {
            if (v == null || !int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n))
                throw new ArgumentException("a number is expected, got " + (v ?? "nothing"));
            return n;
        }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            Options options;
            try { options = Options.Parse(args); }
            catch (ArgumentException e) { Console.Error.WriteLine(e.Message); return 2; }
            string dir = options.DataDir ?? GameData.FindDataDir();
            if (dir == null || !Directory.Exists(dir))
            {
                Console.Error.WriteLine("data folder not found (give --data DIR, the repo's Assets/Data)");
                return 2;
            }
            var server = new Server(options, new GameData(dir));
            server.Run();
            return 0;
        }
    }
}
