/*
 * The app is launched in a fresh home, and the status panel is checked for its window, error
 * background image, four buttons and the "InitializeHost done" log line. A second launch in the
 * same home must report the same WorkstationID as the first. That shows the first run wrote its
 * settings file and the relaunch read it rather than making a new ID.
 */
using System.IO;
using MacPlatform;
using Proxy.Mono.Host.PhSettings;
using Xunit;

namespace Pha_Mac.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartShowsStatusPanelAndRelaunchReadsSavedSettings()
        {
            string home = AppFixture.NewHome(), workstation;
            using (var app = AppFixture.Launch(home))
            {
                string panel = Driver.Render(Driver.Windows[0]);
                Assert.Contains("MainWindow", panel);
                // The error background is expected at start, since no gateway is configured in the
                // fresh home.
                Assert.Contains("~BugPanelBackground~-Error.png", panel);
                foreach (var id in new[] { "btnSettings", "btnExit", "btnTerminate", "btnAlert" })
                    Assert.Contains(id, panel);
                Assert.Contains("InitializeHost done", app.LogText);
                workstation = Settings.Instance.WorkstationID;
            }
            Assert.True(File.Exists(Path.Combine(home, "Library/Preferences/com.brisarix/hostagent.settings.json")));
            using (var app = AppFixture.Launch(home))
                Assert.Equal(workstation, Settings.Instance.WorkstationID);
            Directory.Delete(home, true);
        }
    }
}
