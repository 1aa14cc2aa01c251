/*
 * Tests detecting, inspecting, connecting and installing a plugin for the voice client, using a
 * copied executable that records its arguments. Detection writes to the current user's registry.
 * Those values persist between tests, so each test sets the keys it relies on first. Stage runs
 * tests one at a time.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Win32;
using Xunit;

namespace JalnoVan.Tests
{
    public class VoiceTests
    {
        /// <summary>
        /// Copies the built executable into a folder named after the client and returns its full
        /// path. A different name gives a second, separate copy.
        /// </summary>
        static string Client(Stage stage, string name = "TeamSpeak 3 Client")
        {
            return Stage.Stub("ts3client_win64.exe", stage.Folder(name), "ts3client_win64.exe");
        }

        [Fact]
        public void DetectVoiceFindsTheInstalledClientAndKeepsAChosenOne()
        {
            using (var stage = new Stage())
            {
                string installed = Client(stage);
                // Clears the launcher's saved voice path so detection has to find the client from
                // the client's own registry key.
                Registry.SetValue(@"HKEY_CURRENT_USER\Software\Synodex\Launcher", "VoicePath", "");
                // The default value of the client's key holds its install folder. Detection is
                // expected to find the executable there.
                Registry.SetValue(@"HKEY_CURRENT_USER\Software\TeamSpeak 3 Client", "", Path.GetDirectoryName(installed));

                var installation = new GameInstallation();
                installation.DetectVoice();
                Assert.Equal(installed, installation.VoicePath);
                // A new GameInstallation reports the same path, so DetectVoice must have saved it.
                Assert.Equal(installed, new GameInstallation().VoicePath);

                string chosen = Client(stage, "Portable");
                // A path set by hand must survive a later DetectVoice, not be replaced by the
                // registry's client.
                installation.SetVoicePath(chosen);
                installation.DetectVoice();
                Assert.Equal(chosen, installation.VoicePath);
            }
        }

        [Fact]
        public void InspectTellsAMissingRadioFromAnotherBuild()
        {
            using (var stage = new Stage())
            {
                string client = Client(stage);
                string plugins = stage.Folder("config", "plugins");

                // With an empty plugins folder, the client passes but the plugin is missing, so
                // Ready is false.
                VoiceInstallation empty = VoiceInstallation.Inspect(client, plugins);
                Assert.True(empty.ClientCompatible);
                Assert.Equal("Установлен TeamSpeak 3.6.2 x64.", empty.ClientSummary);
                Assert.Equal("Плагин TFAR 1.0.341 x64 не найден.", empty.PluginSummary);
                Assert.False(empty.Ready);

                // Any x64 image named like the radio that isn't the pinned build.
                File.Copy(client, Path.Combine(plugins, "task_force_radio_win64.dll"));
                // A file with the plugin's name but different content is reported as another build
                // and marked incompatible.
                VoiceInstallation other = VoiceInstallation.Inspect(client, plugins);
                Assert.Equal("Установлена другая сборка TFAR. Нужен TFAR 1.0.341 x64.", other.PluginSummary);
                Assert.False(other.PluginCompatible);
            }
        }

        [Fact]
        public void ConnectStartsTheClientWithTheVoiceServer()
        {
            using (var stage = new Stage())
            {
                string client = Client(stage);
                VoiceActions.Connect(client);
                // Recorded polls up to 30 s for the .args file written beside the client; the
                // single argument must be the voice server link.
                Assert.Equal(new[] { "ts3server://voice.example" }, Stage.Recorded(client));
                // No executable exists at this path, so Connect must refuse.
                Assert.Throws<InvalidOperationException>(() => VoiceActions.Connect(Path.Combine(stage.Root, "ts3client_win64.exe")));
            }
        }

        [Fact]
        public async Task WithoutThePinnedPackageTheRadioIsNotInstalled()
        {
            using (var stage = new Stage())
            {
                // Without the bundled package, preparation must fail with the update-the-launcher
                // message.
                Assert.Equal("В этой копии лаунчера отсутствует пакет TFAR. Обновите лаунчер.",
                    Assert.Throws<InvalidOperationException>(() => VoiceActions.PrepareOfficialPackage(stage.Folder("TFAR"))).Message);

                string client = Client(stage);
                // Places a file named package_inst.exe beside the client. The refusal below must
                // still come from the package not matching the expected build.
                File.WriteAllText(Path.Combine(Path.GetDirectoryName(client), "package_inst.exe"), "installer");
                string package = Path.Combine(stage.Root, "task_force_radio.ts3_plugin");
                File.WriteAllText(package, "not the pinned build");
                var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => VoiceActions.InstallPluginAsync(client, package, stage.Folder("config", "plugins")));
                Assert.Equal("Выбранный файл отличается от TFAR 1.0.341. Используйте встроенный пакет лаунчера.", refused.Message);
            }
        }
    }
}
