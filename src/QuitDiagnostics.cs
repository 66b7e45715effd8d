/*
 * Logs the build, version, engine and platform as the runtime starts, then logs every quit request
 * together with the stack trace that led to it, followed by the final quitting event.
 */
using System;
using System.Diagnostics;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace TordeTec {
	public static class QuitDiagnostics {
		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
		static void Hook() {
			Debug.Log($"[BootTrace] buildGUID={Application.buildGUID} version={Application.version} unity={Application.unityVersion} platform={Application.platform}");
			Application.wantsToQuit += () => {
				Debug.Log("[QuitTrace] wantsToQuit\n" + Environment.StackTrace);
				// Returning true means this hook never blocks the quit; it only records it.
				return true;
			};
			Application.quitting += () => Debug.Log("[QuitTrace] quitting");
		}
	}
}
