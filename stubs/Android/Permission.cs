// Stand-in for Unity's UnityEngine.Android.Permission and PermissionCallbacks (not Unity's code): this is not
// Android, so a request is never granted and, as on Unity's desktop players, no callback fires.
using System;

namespace UnityEngine.Android
{
    public class PermissionCallbacks
    {
        public event Action<string> PermissionGranted;
        public event Action<string> PermissionDenied;
        public event Action<string> PermissionDeniedAndDontAskAgain;
    }

    public struct Permission
    {
        public const string ExternalStorageWrite = "android.permission.WRITE_EXTERNAL_STORAGE";

        public static void RequestUserPermission(string permission, PermissionCallbacks callbacks)
        {
        }
    }
}
