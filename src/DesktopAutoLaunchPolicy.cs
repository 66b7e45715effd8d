/*
 * Turns starting the game at login on and off. On the Windows player it writes a Run registry
 * value, and on every other platform it writes a LaunchAgent plist; either one opens the game
 * through a Steam run URI. DesktopAutoLaunch does the registry and file I/O and keeps the saved
 * flag in step. DesktopAutoLaunchPolicy builds and recognises the registration text without
 * touching the system. IsEnabled trusts the live registration and falls back to the saved flag
 * when reading fails. SetEnabled writes the registration before saving the flag and rolls back the
 * write if saving throws. MigrateSavedRegistration rewrites an entry that ran the executable
 * directly into the Steam form.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Win32;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace TordeTec {
	public static class DesktopAutoLaunch {
		const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

		public static bool IsSupported => true;
		/// <summary>
		/// Chooses which Steam app id goes into the URI, and is false while DataGame is not set up.
		/// </summary>
		static bool UseTestServer => DataGame.Instance != null && DataGame.Instance.UseTestServer;
		/// <summary>
		/// True only for the Windows standalone player; the editor and every other platform take
		/// the plist path.
		/// </summary>
		static bool Windows => Application.platform == RuntimePlatform.WindowsPlayer;

		public static bool IsEnabled() {
			var data = DataGame.Instance; var saved = data != null && data.clientStoredData != null && data.clientStoredData.AutoLaunch;
			if (!IsSupported) return saved;
			// A Steam-form entry counts as enabled on its own, while a direct-launch entry counts
			// only while the saved flag is also on. Any exception while reading reports the saved
			// flag instead.
			try { var value = ReadRegistration(); return DesktopAutoLaunchPolicy.IsSteamRegistration(value, Windows, UseTestServer) ||
				(saved && DesktopAutoLaunchPolicy.IsLegacyRegistration(value, Windows, ExecutablePath())); }
			catch (Exception e) { Warn(e); return saved; }
		}

		public static bool SetEnabled(bool enabled) {
			var data = DataGame.Instance;
			if (data == null || data.clientStoredData == null) return false;
			// The current saved flag is passed as the value to restore if the save step fails
			// after the registration was written.
			return DesktopAutoLaunchPolicy.TrySetEnabled(data.clientStoredData.AutoLaunch, enabled,
				ApplyRegistration, value => { data.clientStoredData.AutoLaunch = value; data.SaveClientStoredData(); }, Warn);
		}

		/// <summary>
		/// Only rewrites when the saved flag is on and the registration launches this running executable
		/// directly.
		/// </summary>
		public static void MigrateSavedRegistration() {
			// A null DataGame or null stored data makes the comparison false, so nothing is read
			// or written.
			if (!IsSupported || DataGame.Instance?.clientStoredData?.AutoLaunch != true) return;
			try {
				if (!DesktopAutoLaunchPolicy.IsLegacyRegistration(ReadRegistration(), Windows, ExecutablePath())) return;
				// The undo returned by ApplyRegistration is dropped here, so a failed log after
				// the write leaves the new entry in place.
				ApplyRegistration(true); Debug.Log($"[DesktopAutoLaunch] Migrated direct launch to Steam AppID {DesktopAutoLaunchPolicy.AppId(UseTestServer)}.");
			} catch (Exception e) { Warn(e); }
		}

		static void Warn(Exception error) => Debug.LogWarning($"[DesktopAutoLaunch] Registration/save failed: {error.Message}");
		/// <summary>
		/// Reading MainModule can throw; the null returned then makes IsLegacyRegistration report
		/// false.
		/// </summary>
		static string ExecutablePath() { try { return Process.GetCurrentProcess().MainModule?.FileName; } catch { return null; } }

		static string ReadRegistration() {
			// A missing Run key or a value that is not a string both come back as null.
			if (Windows) { using (var key = Registry.CurrentUser.OpenSubKey(RunKey)) return key?.GetValue(DesktopAutoLaunchPolicy.WindowsValueName) as string; }
			var path = PlistPath(); return File.Exists(path) ? File.ReadAllText(path) : null;
		}

		/// <summary>
		/// Returns an undo that puts back the earlier file content or Run value, or deletes it if
		/// there was none. On Windows the Run value starts the Steam client that Steam registered.
		/// </summary>
		static Action ApplyRegistration(bool enabled) {
			if (Windows) {
				var before = ReadRegistration();
				// The Steam client path comes from Steam's own registry value. If that value is
				// missing or holds a quote, WindowsCommand throws before anything is written, so
				// TrySetEnabled gets no undo and leaves both the registry and the flag unchanged.
				WriteRunValue(enabled ? DesktopAutoLaunchPolicy.WindowsCommand(Registry.GetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamExe", null) as string, UseTestServer) : null);
				return () => WriteRunValue(before);
			}
			var path = PlistPath(); var previous = File.Exists(path) ? File.ReadAllText(path) : null;
			WritePlist(path, enabled ? DesktopAutoLaunchPolicy.MacPlist(UseTestServer) : null);
			return () => WritePlist(path, previous);
		}

		static string PlistPath() { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "LaunchAgents", "com.deskheroes.autolaunch.plist"); }

		static void WriteRunValue(string command) {
			using (var key = Registry.CurrentUser.CreateSubKey(RunKey)) {
				// Passing false to DeleteValue means a value that is already absent is not an
				// error.
				if (command == null) key.DeleteValue(DesktopAutoLaunchPolicy.WindowsValueName, false); else key.SetValue(DesktopAutoLaunchPolicy.WindowsValueName, command);
			}
		}

		static void WritePlist(string path, string content) {
            if (content == null) { if (File.Exists(path)) File.Delete(path); return; }
            // The content is first written to a uniquely named sibling temp file, so the real
            // plist is never left half-written.
            Directory.CreateDirectory(Path.GetDirectoryName(path)); var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            // File.Replace needs an existing destination, so the first write moves the temp file
            // into place instead. The finally block removes the temp file if either step failed.
            try { File.WriteAllText(temp, content); if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path); }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
	}

	public static partial class DesktopAutoLaunchPolicy {
		public const uint LiveAppId = 0, PlaytestAppId = 0;
		public const string LaunchId = "com.deskheroes.autolaunch", WindowsValueName = "DeskHeroes";
		public static uint AppId(bool useTestServer) => useTestServer ? PlaytestAppId : LiveAppId;
		/// <summary>
		/// The id is formatted with the invariant culture so the URI never picks up locale digit
		/// grouping.
		/// </summary>
		public static string SteamUri(bool useTestServer) => "steam://run/" + AppId(useTestServer).ToString(CultureInfo.InvariantCulture);
		/// <summary>
		/// The Windows Run value: the quoted launcher path, then the Steam URI. A path that is empty
		/// or holds a quote can't be quoted and is refused.
		/// </summary>
		public static string WindowsCommand(string launcher, bool useTestServer) {
			// A quote inside the path would end the quoted form early, which would break the
			// round-trip that IsSteamRegistration relies on.
			if (string.IsNullOrEmpty(launcher) || launcher.IndexOf('"') >= 0) throw new ArgumentException("Invalid launcher path.");
			return "\"" + launcher + "\" " + SteamUri(useTestServer);
		}

		/// <summary>
		/// Builds a plist with Label, ProgramArguments and RunAtLoad. ProgramArguments calls
		/// /usr/bin/open with -g, which opens the Steam URI without bringing the app to the front.
		/// </summary>
		public static string MacPlist(bool useTestServer) => new XDocument(
			new XDeclaration("1.0", "utf-8", null), new XElement("plist", new XAttribute("version", "1.0"), new XElement("dict",
			new XElement("key", "Label"), new XElement("string", LaunchId),
			new XElement("key", "ProgramArguments"), new XElement("array",
				new XElement("string", "/usr/bin/open"), new XElement("string", "-g"), new XElement("string", SteamUri(useTestServer))),
			new XElement("key", "RunAtLoad"), new XElement("true")))).ToString();

		static string[] MacArguments(string registration) {
			// Finds the key element whose text is ProgramArguments, takes the element right after
			// it and collects its string children. A parse error or any missing piece yields an
			// empty array.
			try { return XDocument.Parse(registration).Root?.Element("dict")?.Elements("key").FirstOrDefault(x => x.Value == "ProgramArguments")?.ElementsAfterSelf().FirstOrDefault()?.Elements("string").Select(x => x.Value).ToArray() ?? Array.Empty<string>(); }
			catch { return Array.Empty<string>(); }
		}

		public static bool IsSteamRegistration(string registration, bool windows, bool useTestServer) {
			if (string.IsNullOrEmpty(registration)) return false; if (!windows) return MacArguments(registration).SequenceEqual(new[] { "/usr/bin/open", "-g", SteamUri(useTestServer) });
			// The search starts at index 1 so it finds the closing quote. A value that does not
			// begin with a quote, or has no second quote, is rejected.
			var quote = registration.IndexOf('"', 1); if (registration[0] != '"' || quote < 1) return false;
			// Rebuilds the command from the extracted path and requires an exact match, so extra
			// arguments or a different app id fail. An empty quoted path makes WindowsCommand
			// throw, which is caught here as false.
			try { return registration == WindowsCommand(registration.Substring(1, quote - 1), useTestServer); } catch (ArgumentException) { return false; }
		}

		public static bool IsLegacyRegistration(string registration, bool windows, string executable) {
			if (string.IsNullOrEmpty(registration) || string.IsNullOrEmpty(executable)) return false;
			// Strips surrounding spaces and quotes, normalises slashes, and compares without case,
			// so "C:/Game/x.exe" matches C:\game\X.EXE. A value with arguments after the path does
			// not match.
			if (windows) return string.Equals(registration.Trim().Trim('"').Replace('/', '\\'), executable.Replace('/', '\\'), StringComparison.OrdinalIgnoreCase);
			// On the Mac this matches only when ProgramArguments holds exactly one string equal to
			// the executable path.
			return MacArguments(registration).SequenceEqual(new[] { executable });
		}

		public static bool TrySetEnabled(bool previous, bool requested, Func<bool, Action> apply, Action<bool> save, Action<Exception> report) {
			Action revert = null;
			// Returns true only when both apply and save succeed. If apply throws, revert is still
			// null, so nothing is undone and the flag is left alone. If save throws, the
			// registration is undone and the previous flag is saved, and each further failure is
			// reported separately.
			try { revert = apply(requested); save(requested); return true; }
			catch (Exception e) { report(e); if (revert != null) { try { revert(); } catch (Exception revertError) { report(revertError); } try { save(previous); } catch (Exception saveError) { report(saveError); } } return false; }
		}
	}
}
