/*
 * Tests GameInstallation against folders and registry values set up inside a Stage: the search
 * through Steam's path, the refusal of a relative game path, and the arguments a launch passes to
 * a copy of the game program, which writes them to a .args file beside itself for Stage.Recorded
 * to read. Quote is checked on its own against the Windows rules for splitting a command line.
 */
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace JalnoVan.Tests
{
    public class GameInstallationTests
    {
        /// <summary>
        /// Must equal GameInstallation's private PreferenceKey, so the tests write and read the
        /// same values the class remembers.
        /// </summary>
        const string Preferences = @"HKEY_CURRENT_USER\Software\Synodex\Launcher";

        /// <summary>
        /// Gives the game folder an addons folder with two .pbo files, which is enough for ModReady
        /// to be true in the launch test.
        /// </summary>
        static string ModFolder(string game)
        {
            string mod = Path.Combine(game, LocalMod.FolderName);
            Directory.CreateDirectory(Path.Combine(mod, "addons"));
            File.WriteAllText(Path.Combine(mod, "addons", "synodex_agent.pbo"), "agent");
            File.WriteAllText(Path.Combine(mod, "addons", "RRp_Map.pbo"), "map");
            return mod;
        }

        [Fact]
        public void DetectFindsTheGameUnderSteamAndRemembersIt()
        {
            using (var stage = new Stage())
            {
                string steam = stage.Folder("Steam");
                string game = stage.Folder("Steam", "steamapps", "common", "Arma 3");
                Stage.Stub("arma3_x64.exe", game, "arma3_x64.exe");
                // An empty remembered path makes GameReady false, so Detect has to search.
                Registry.SetValue(Preferences, "GamePath", "");
                // Detect reaches the Steam folder only after the two Bohemia Interactive keys
                // under HKEY_LOCAL_MACHINE give no folder that holds the game.
                Registry.SetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath", steam);

                var installation = new GameInstallation();
                Assert.False(installation.GameReady);
                installation.Detect();

                Assert.Equal(game, installation.GamePath);
                Assert.True(installation.GameReady);
                Assert.False(installation.ModReady);
                Assert.Equal("Мод не установлен", installation.ModStatus);
                // A fresh instance reads the path back from the registry, which shows Detect
                // remembered it.
                Assert.Equal(game, new GameInstallation().GamePath);
            }
        }

        [Fact]
        public void SetGamePathRefusesARelativePathAndKeepsTheOld()
        {
            using (var stage = new Stage())
            {
                string game = stage.Game();
                var installation = new GameInstallation();
                installation.SetGamePath(game);

                // SetGamePath calls LocalMod.PathForGame before writing the registry, so the
                // refusal leaves both the property and the stored value unchanged.
                IOException refused = Assert.Throws<IOException>(() => installation.SetGamePath(@"Games\Arma 3"));
                Assert.Equal("Для Arma 3 требуется полный путь.", refused.Message);
                Assert.Equal(game, installation.GamePath);
                Assert.Equal(game, new GameInstallation().GamePath);
            }
        }

        [Fact]
        public void LaunchStartsTheGameWithTheServerModAndPassword()
        {
            using (var stage = new Stage())
            {
                string game = stage.Game();
                string mod = ModFolder(game);
                var installation = new GameInstallation();
                installation.SetGamePath(game);
                Assert.True(installation.ModReady);

                // Background audio stored while sound is off is not in effect, so it adds no -noPause.
                installation.Launch("pass word", new GameOptions { Windowed = true, BackgroundAudio = true, NoSound = true });

                string[] arguments = Stage.Recorded(Path.Combine(game, "arma3_x64.exe"));
                Assert.Contains("-connect=play.synodex.example", arguments);
                Assert.Contains("-port=2402", arguments);
                Assert.Contains("-mod=" + mod, arguments);
                // The space in the password still arrives inside one argument after the command
                // line is split.
                Assert.Contains("-password=pass word", arguments);
                Assert.Contains("-window", arguments);
                Assert.DoesNotContain("-noPause", arguments);
            }
        }

        [Fact]
        public void MenuOnlyIn32BitStartsArma3Exe()
        {
            using (var stage = new Stage())
            {
                string game = stage.Game();
                // Launch picks arma3.exe only when MenuOnly and Use32Bit are both set; this copy
                // writes its arguments to arma3.args.
                string program = Stage.Stub("arma3_x64.exe", game, "arma3.exe");
                ModFolder(game);
                var installation = new GameInstallation();
                installation.SetGamePath(game);

                installation.Launch(null, new GameOptions { MenuOnly = true, Use32Bit = true });

                string[] arguments = Stage.Recorded(program);
                Assert.Contains("-win32", arguments);
                Assert.DoesNotContain("-port=2402", arguments);
                // No arma3_x64.args beside the game means the 64-bit program did not run.
                Assert.False(File.Exists(Path.Combine(game, "arma3_x64.args")));
            }
        }

        [Fact]
        public void QuoteSplitsBackAsOneArgument()
        {
            Assert.Equal("\"C:\\Arma 3\\@Mod\"", GameInstallation.Quote(@"C:\Arma 3\@Mod"));
            // A quote with no backslash before it gets 0 * 2 + 1 = 1 backslash.
            Assert.Equal("\"say \\\"hi\\\"\"", GameInstallation.Quote("say \"hi\""));
            // The input is a\"b: one backslash before a quote becomes 1 * 2 + 1 = 3 backslashes,
            // then the escaped quote.
            Assert.Equal("\"a\\\\\\\"b\"", GameInstallation.Quote("a\\\"b"));
            // A trailing backslash is doubled, so it can't escape the closing quote.
            Assert.Equal("\"C:\\Arma 3\\\\\"", GameInstallation.Quote(@"C:\Arma 3\"));
        }
    }
}
