/*
 * Runs the mod installer against a local HTTPS server built by ModCdn. The tests cover a full
 * install and a second pass, a paused download that resumes with a byte range, and version
 * messages. They also cover switching from a dead primary origin to the reserve, manifest
 * signature and completeness checks, and downloading a single object. Each test gets a fresh Stage
 * folder and a ModCdn server, both disposed by using blocks. Many assertions read the server's
 * request log, where each line holds method, path, range and status, to prove which exchanges
 * happened.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace JalnoVan.Tests
{
    // Mono keeps '/' paths on disk while LocalMod's Expected builds Windows paths, so a folder
    // holding files in sub-folders never compares clean here: these cases are chosen to run as
    // they do on Windows (a pause comes before the first file is staged). Only the verify run
    // takes another way here: it stages the mod again where Windows re-hashes it in place.
    public class LocalModTests
    {
        [Fact]
        public void InstallPlacesEveryFileAndVerifyCompletes()
        {
            using (var stage = new Stage())
            using (var cdn = new ModCdn(stage))
            {
                string game = stage.Game();
                // The same origin serves as primary and reserve, so every call routed through this
                // route reaches the one test server.
                var route = new ModCdnRoute(cdn.Origin, cdn.Origin);
                // Run hands an origin to ModCdn.Read and returns the parsed, signature-checked
                // manifest.
                ModManifest manifest = route.Run(CancellationToken.None, ModCdn.Read);

                string folder = LocalMod.Install(manifest, game, false, null, CancellationToken.None, cdn.Origin, null, route);

                Assert.Equal(cdn.Map, File.ReadAllBytes(Path.Combine(folder, "addons", "RRp_Map.pbo")));
                Assert.Equal("agent", File.ReadAllText(Path.Combine(folder, "addons", "synodex_agent.pbo")));
                // The installed index must hold the signed list byte for byte; DescribeVersion and
                // GameInstallation read it back from there.
                Assert.Equal(manifest.Signed, File.ReadAllBytes(Path.Combine(folder, ".synodex-index.txt")));
                // A fresh GameInstallation finds the mod only through the game path, so these
                // checks prove the install left enough on disk to be found later.
                var installation = new GameInstallation();
                installation.SetGamePath(game);
                Assert.True(installation.ModReady);
                Assert.Equal(folder, installation.ModPath);
                Assert.Equal("Установлена версия 2026-12-01", installation.ModStatus);

                // The second call, with true, must return the same folder and leave the map bytes
                // unchanged.
                Assert.Equal(folder, LocalMod.Install(manifest, game, true, null, CancellationToken.None, cdn.Origin, null, route));
                Assert.Equal(cdn.Map, File.ReadAllBytes(Path.Combine(folder, "addons", "RRp_Map.pbo")));
            }
        }

        [Fact]
        public async Task PausedInstallKeepsThePartAndResumesWithARange()
        {
            using (var stage = new Stage())
            using (var cdn = new ModCdn(stage))
            {
                string game = stage.Game();
                var route = new ModCdnRoute(cdn.Origin, cdn.Origin);
                ModManifest manifest = ModCdn.Read(cdn.Origin);
                ModFile map = manifest.Files.First();
                // The server stops sending after 65536 bytes. The map object is 300000 random
                // bytes and barely compresses, so its download stalls partway.
                cdn.Server.StallAfter = 65536;
                var pause = new CancellationTokenSource();

                Task<string> first = Task.Run(() => LocalMod.Install(manifest, game, false, null, pause.Token, cdn.Origin, null, route));
                // Waits up to 30 s for the server to signal the stall; without this the cancel
                // could come before any bytes arrive.
                Assert.True(cdn.Server.Stalled.Wait(30000));
                // Partial downloads live under the game folder's .jalnovan/parts, named by content
                // hash plus ".gz.part".
                string part = Path.Combine(game, ".jalnovan", "parts", map.Hash + ".gz.part");
                // Polls up to 300 × 100 ms = 30 s until the part holds all 65536 bytes, because
                // the client may still be writing after the server stalls.
                for (int wait = 0; wait < 300 && !(File.Exists(part) && new FileInfo(part).Length == 65536); wait++) Thread.Sleep(100);
                pause.Cancel();
                // ThrowsAnyAsync also accepts subclasses such as TaskCanceledException, so either
                // form of cancellation passes.
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => first);
                // Cancelling must keep the part intact, because the resume below depends on it.
                Assert.Equal(65536, new FileInfo(part).Length);

                cdn.Server.Release();
                string folder = LocalMod.Install(manifest, game, false, null, CancellationToken.None, cdn.Origin, null, route);

                // The resumed install must ask for bytes from 65536 on and get 206 Partial
                // Content, proving it appended rather than restarted.
                Assert.Contains("GET /mod/objects/" + map.Hash + ".gz bytes=65536- 206", cdn.Server.Requests);
                Assert.Equal(cdn.Map, File.ReadAllBytes(Path.Combine(folder, "addons", "RRp_Map.pbo")));
                // Once the object is unpacked into the mod folder, its part file is removed.
                Assert.False(File.Exists(part));
            }
        }

        [Fact]
        public void DescribeVersionComparesTheInstalledListWithTheCdn()
        {
            using (var stage = new Stage())
            using (var cdn = new ModCdn(stage))
            {
                string game = stage.Game();
                ModManifest current = ModCdn.Read(cdn.Origin);
                // With no mod folder, the message names only the version on offer.
                Assert.Equal("Мод ещё не установлен. На CDN доступна версия 2026-12-01.", LocalMod.DescribeVersion(current, game));

                string mod = stage.Folder("Arma 3", LocalMod.FolderName);
                // Publishing the same files under an older version gives a validly signed list
                // that differs only in version. Copying it in as the index makes the installed
                // copy look older.
                Stubs.Cdn.PublishMod(cdn.Files, stage.Folder("older"), "2026-11-01");
                File.Copy(Path.Combine(stage.Root, "older", "latest.txt"), Path.Combine(mod, ".synodex-index.txt"));
                Assert.Equal("Доступно обновление до 2026-12-01. Установлена версия 2026-11-01.", LocalMod.DescribeVersion(current, game));

                // Writing the current signed bytes makes the installed list match the CDN list
                // exactly.
                File.WriteAllBytes(Path.Combine(mod, ".synodex-index.txt"), current.Signed);
                Assert.Equal("Установлена актуальная версия мода 2026-12-01.", LocalMod.DescribeVersion(current, game));
            }
        }

        [Fact]
        public void SpeedIsMeasuredAndTheReserveTakesOverFromADeadPrimary()
        {
            using (var stage = new Stage())
            using (var cdn = new ModCdn(stage))
            {
                ModManifest manifest = ModCdn.Read(cdn.Origin);
                // Timing a ranged request for the first object must yield a positive measure from
                // a live origin.
                Assert.True(LocalMod.MeasureRange(new Uri(cdn.Origin, "objects/" + manifest.Files[0].Hash + ".gz"), CancellationToken.None) > 0);

                // Port 0 makes the OS pick a free port. Stopping the listener leaves that port
                // with nothing behind it, so connections to it fail.
                var closed = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
                closed.Start();
                var dead = new Uri("https://127.0.0.1:" + ((IPEndPoint)closed.LocalEndpoint).Port + "/mod/");
                closed.Stop();
                var route = new ModCdnRoute(dead, cdn.Origin);
                // Run must fall through from the dead primary to the reserve and still return the
                // parsed manifest.
                Assert.Equal("2026-12-01", route.Run(CancellationToken.None, ModCdn.Read).Version);
                // The identity callback shows which origin Run now uses.
                Assert.Equal(cdn.Origin, route.Run(CancellationToken.None, origin => origin));

                // A fresh route, so SelectFastest starts from the primary-first order rather than
                // the state left by the failover above.
                route = new ModCdnRoute(dead, cdn.Origin);
                Assert.True(route.SelectFastest(CancellationToken.None, origin => LocalMod.MeasureRange(new Uri(origin, "objects/" + manifest.Files[0].Hash + ".gz"), CancellationToken.None)) > 0);
                Assert.Equal(cdn.Origin, route.Run(CancellationToken.None, origin => origin));
            }
        }

        [Fact]
        public void ParseRefusesAChangedByteAndAnIncompleteList()
        {
            using (var stage = new Stage())
            using (var cdn = new ModCdn(stage))
            {
                byte[] list = File.ReadAllBytes(Path.Combine(cdn.Site, "mod", "latest.txt"));
                // Flips the lowest bit of byte 30. Any change to the signed bytes must fail the
                // signature check with its own message.
                list[30] ^= 1;
                Assert.Equal("Подпись списка файлов Synodex недействительна.", Assert.Throws<InvalidDataException>(() => ModManifest.Parse(list)).Message);

                // Dropping the agent file and adding mod.cpp, then republishing, gives a list that
                // is validly signed but lacks the agent. Parse must reject it as incomplete rather
                // than as badly signed.
                File.Delete(Path.Combine(cdn.Files, "addons", "synodex_agent.pbo"));
                File.WriteAllText(Path.Combine(cdn.Files, "mod.cpp"), "name");
                Stubs.Cdn.PublishMod(cdn.Files, stage.Folder("partial"), "2026-12-01");
                byte[] partial = File.ReadAllBytes(Path.Combine(stage.Root, "partial", "latest.txt"));
                Assert.Equal("Неполный набор файлов Synodex.", Assert.Throws<InvalidDataException>(() => ModManifest.Parse(partial)).Message);
            }
        }

        [Fact]
        public void DownloadRefusesBadBytesAndUnpacksACompletePart()
        {
            using (var stage = new Stage())
            using (var cdn = new ModCdn(stage))
            {
                ModManifest manifest = ModCdn.Read(cdn.Origin);
                ModFile map = manifest.Files[0], agent = manifest.Files[1];
                string parts = stage.Folder("parts");
                string target = Path.Combine(stage.Root, "target");

                // Replaces the map's object with the agent's compressed bytes, so what the server
                // sends no longer matches the map entry.
                File.Copy(cdn.Object(agent), cdn.Object(map), true);
                Assert.Throws<InvalidDataException>(() => ModDownload.Get(cdn.Origin, parts, target, map, CancellationToken.None));
                // Exactly two requests name the map's object before Get gives up.
                Assert.Equal(2, cdn.Server.Requests.Count(line => line.Contains(map.Hash)));
                // A part that failed checking must not be kept for a later resume.
                Assert.False(File.Exists(Path.Combine(parts, map.Hash + ".gz.part")));

                // Seeds the parts folder with the agent's whole compressed object. The range
                // request then starts at its full length, and the server answers 416.
                File.Copy(cdn.Object(agent), Path.Combine(parts, agent.Hash + ".gz.part"));
                long whole = new FileInfo(cdn.Object(agent)).Length;
                ModDownload.Get(cdn.Origin, parts, target, agent, CancellationToken.None);
                Assert.Equal("agent", File.ReadAllText(target));
                // The 416 answer must make Get treat the part as complete and unpack it rather
                // than fail.
                Assert.Contains("GET /mod/objects/" + agent.Hash + ".gz bytes=" + whole + "- 416", cdn.Server.Requests);
            }
        }
    }
}
