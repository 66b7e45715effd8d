/*
 * Finds the checkout the tests run in and builds scratch folders for them. Root is found by
 * climbing parent folders, first from the test binary's folder and then from GAME_REPO_ROOT (or
 * "/"), to the first folder holding stubs/GameServer. AssetsFor then makes a per-port Assets
 * folder that links every real subfolder except Resources, which it writes fresh so the API
 * settings point at a loopback port.
 */
using System;
using System.IO;

namespace Game.Tests
{
    /// <summary>Paths of the checkout the tests run in.</summary>
    public static class Repo
    {
        /// <summary>
        /// Computed once, when Repo is first used; if no checkout is found the throw happens in the
        /// type initializer, so every later use of Repo fails as well.
        /// </summary>
        public static readonly string Root = FindRoot();

        public static string Assets => Path.Combine(Root, "Assets");

        static string FindRoot()
        {
            // Each start is climbed until Parent is null at the filesystem root; with
            // GAME_REPO_ROOT unset the second search starts at "/" and so checks only that folder.
            foreach (string start in new[] { AppContext.BaseDirectory, Environment.GetEnvironmentVariable("GAME_REPO_ROOT") ?? "/" })
                for (var dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
                    if (Directory.Exists(Path.Combine(dir.FullName, "stubs", "GameServer")))
                        return dir.FullName;
            throw new InvalidOperationException("checkout not found above " + AppContext.BaseDirectory);
        }

        public static string NewTempDir(string name)
        {
            // For example, NewTempDir("data") gives <temp>/game-tests/data- plus the first eight
            // hex digits of a new GUID, so each call gets its own folder; CreateDirectory also
            // makes game-tests when it is missing.
            string dir = Path.Combine(Path.GetTempPath(), "game-tests", name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// An Assets folder like the shipped one whose settings file points the test environment at
        /// the given port: the data folders are linked, Resources/ApiEnvironment.json is written.
        /// </summary>
        public static string AssetsFor(int port)
        {
            string dir = NewTempDir("assets");
            // Only subfolders are linked, not files lying directly in Assets; Resources is skipped
            // so the settings file below is written into the new folder and not through a link
            // into the real one.
            foreach (string sub in Directory.GetDirectories(Assets))
            {
                string name = Path.GetFileName(sub);
                if (name != "Resources")
                    Directory.CreateSymbolicLink(Path.Combine(dir, name), sub);
            }
            Directory.CreateDirectory(Path.Combine(dir, "Resources"));
            // The development and test entries both get this loopback address.
            string url = "http://127.0.0.1:" + port;
            File.WriteAllText(Path.Combine(dir, "Resources", "ApiEnvironment.json"),
                "{\"developmentBaseUrl\":\"" + url + "\",\"testBaseUrl\":\"" + url + "\",\"releaseBaseUrl\":\"\"}");
            return dir;
        }
    }
}
