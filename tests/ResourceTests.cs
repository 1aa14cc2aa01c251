/*
 * Checks that each resource the launcher loads is embedded under the assembly's name prefix and is
 * not empty. It also checks that the update base address begins with https and that the icon opens
 * at 32x32.
 */
using System.IO;
using Xunit;

namespace JalnoVan.Tests
{
    public class ResourceTests
    {
        [Fact]
        public void EveryResourceTheCodeLoadsIsEmbedded()
        {
            foreach (string name in new[] { "MainWindow.xaml", "SettingsPage.xaml", "ConnectWindow.xaml", "launcher.ico", "mark.png",
                "altis.jpg", "PLAYER_GUIDE.ru.html", "UpdateBase.txt", "UpdatePublicKey.xml" })
                using (Stream stream = typeof(LauncherUpdate).Assembly.GetManifestResourceStream("Synodex." + name))
                {
                    // The name is passed as the message, so a failure shows which resource is
                    // missing.
                    Assert.True(stream != null && stream.Length > 0, name);
                }
            Assert.StartsWith("https://", LauncherUpdate.Embedded("UpdateBase.txt"));
            // The tray icon reads the window icon at 32x32.
            using (Stream stream = typeof(LauncherUpdate).Assembly.GetManifestResourceStream("Synodex.launcher.ico"))
            using (var icon = new System.Drawing.Icon(stream, 32, 32))
                Assert.Equal(32, icon.Width);
        }
    }
}
