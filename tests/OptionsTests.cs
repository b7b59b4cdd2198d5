using Xunit;

namespace Tests
{
    public class OptionsTests
    {
        [Fact]
        public void StartWithWindowsToggleIsSavedToSettings()
        {
            using (var stub = new StubHost())
            using (var tray = new TrayHost(stub))
            {
                Assert.True(tray.SavedSettings().StartWithWindows);
                tray.Click("Options", "Start with Windows");
                Assert.False(tray.SavedSettings().StartWithWindows);
                Assert.False(((System.Windows.Forms.ToolStripMenuItem)tray.Item("Options", "Start with Windows")).Checked);
            }
        }

        [Fact]
        public void XboxModeToggleIsRemembered()
        {
            using (var stub = new StubHost())
            using (var tray = new TrayHost(stub))
            {
                try
                {
                    XboxModeAtSignIn.Apply(false);
                    tray.Click("Options", "Xbox mode at sign-in");
                    Assert.True(XboxModeAtSignIn.Remembered());
                    Assert.True(((System.Windows.Forms.ToolStripMenuItem)tray.Item("Options", "Xbox mode at sign-in")).Checked);
                }
                finally { XboxModeAtSignIn.Apply(false); }
            }
        }
    }
}
