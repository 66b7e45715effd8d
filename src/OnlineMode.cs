/*
 * Holds a process-wide, writable online-mode switch that starts on.
 */
namespace TordeTec
{
    public static class OnlineMode
    {
        public static bool Enabled = true;
    }
}
