using System.Collections.Generic;
using TordeTec;
using Xunit;

namespace Game.Tests
{
    // Rules of the desktop window and launch-at-login jobs.
    public class DesktopRulesTests
    {
        [Fact]
        public void PopupRowIsShiftedIntoTheVisiblePartOfTheMonitor()
        {
            var entries = new List<PopupClampMath.Entry> { new PopupClampMath.Entry { baseX = 0f, half = 400f, slot = 0 } };
            // window centred at x=100 on a 0..1920 monitor, one canvas unit = 0.5 px: the panel
            // (400 units half width = 200 px) would reach x=-100, so it must move right.
            Assert.True(PopupClampMath.Solve(entries, 0.5f, 100f, 0f, 1920f, 0f, 1920f, out float dx, out float sqzL, out float sqzR));
            Assert.True(dx > 0f);
            // an empty visible range is refused
            Assert.False(PopupClampMath.Solve(entries, 0.5f, 100f, 500f, 400f, 0f, 1920f, out dx, out sqzL, out sqzR));
        }

        [Fact]
        public void SteamRunEntryIsRecognisedOnlyWhenItIsExactlyTheRebuiltCommand()
        {
            string command = DesktopAutoLaunchPolicy.WindowsCommand(@"C:\Steam\steam.exe", false);
            Assert.True(DesktopAutoLaunchPolicy.IsSteamRegistration(command, true, false));
            Assert.False(DesktopAutoLaunchPolicy.IsSteamRegistration(command + " -x", true, false));
            Assert.False(DesktopAutoLaunchPolicy.IsSteamRegistration(@"C:\Steam\steam.exe", true, false));
            Assert.True(DesktopAutoLaunchPolicy.IsLegacyRegistration("\"C:/Games/x.exe\" ", true, @"C:\Games\X.exe"));
        }
    }
}
