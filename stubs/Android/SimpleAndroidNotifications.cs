// Stand-in for Simple Android Notifications' PermissionManager (not its code): not Android, so nothing is asked.
namespace Assets.SimpleAndroidNotifications.Helpers
{
    public static class PermissionManager
    {
        public static void RequestPostNotifications()
        {
        }
    }
}
