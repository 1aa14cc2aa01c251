/*
 * Publishes this test build of the launcher with the Cdn stub and serves it over local HTTPS.
 * LauncherUpdate is then checked on several points: reading the signed latest.txt, downloading
 * with exact size limits, and refusing plain HTTP and changed bytes. The tests also check that a
 * release that isn't newer is refused before any download, that start arguments report only an
 * update restart, and that BetaAccess without a code stays open and stores nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Stubs;
using Xunit;

namespace JalnoVan.Tests
{
    public class LauncherUpdateTests
    {
        // Records each report as it is made, in order.
        sealed class Reports : IProgress<int>
        {
            internal readonly List<int> Values = new List<int>();
            public void Report(int value) { Values.Add(value); }
        }

        /// <summary>
        /// One published release plus a server over the folder above it, so request paths begin
        /// with launcher/.
        /// </summary>
        sealed class Release : IDisposable
        {
            internal readonly CdnServer Server;
            internal readonly string Site;
            internal readonly string Package;
            internal readonly byte[] Manifest;

            internal Release(Stage stage)
            {
                ModCdn.Trust();
                Site = stage.Folder("site", "launcher");
                Cdn.PublishLauncher(typeof(LauncherUpdate).Assembly.Location, Site);
                // Serving the parent of Site is what puts launcher/ in front of every path.
                Server = new CdnServer(Path.GetDirectoryName(Site));
                Package = Directory.GetFiles(Path.Combine(Site, "releases"), "JalnoVan.exe", SearchOption.AllDirectories).Single();
                Manifest = Fetch(Server.Address("launcher/latest.txt"), 4096, false, null);
            }

            public void Dispose() { Server.Dispose(); }
        }

        /// <summary>
        /// Collects the download into a byte array. With exact true, a size that differs from limit
        /// by one byte in either direction is refused, as the download test shows.
        /// </summary>
        static byte[] Fetch(Uri url, long limit, bool exact, IProgress<int> progress)
        {
            using (var content = new MemoryStream())
            {
                LauncherUpdate.Fetch(url, content, limit, exact, progress, false, CancellationToken.None);
                return content.ToArray();
            }
        }

        static UpdateRelease Read(byte[] manifest) { return LauncherUpdate.ReadRelease(manifest, LauncherUpdate.Embedded("UpdatePublicKey.xml")); }

        [Fact]
        public void CheckReadsTheSignedReleaseAndRefusesAChangedByte()
        {
            using (var stage = new Stage())
            using (var published = new Release(stage))
            {
                UpdateRelease release = Read(published.Manifest);
                // This is the same build that is running, so IsNewer is false.
                Assert.Equal(typeof(LauncherUpdate).Assembly.GetName().Version, release.Version);
                Assert.Equal(new FileInfo(published.Package).Length, release.Size);
                // SHA-256 is 32 bytes, written as 64 hexadecimal characters.
                Assert.Equal(64, release.Hash.Length);
                Assert.False(release.IsNewer);

                byte[] changed = (byte[])published.Manifest.Clone();
                // The manifest starts with "version=", 8 bytes, so byte 10 lies inside the version
                // number. Replacing it with a different digit breaks the signature, which covers
                // every byte before the signature line.
                changed[10] = (byte)(changed[10] == (byte)'1' ? '2' : '1');
                Assert.Throws<InvalidDataException>(() => Read(changed));
            }
        }

        [Fact]
        public void DownloadIsExactVerifiedAndOnlyOverHttps()
        {
            using (var stage = new Stage())
            using (var published = new Release(stage))
            {
                UpdateRelease release = Read(published.Manifest);
                Uri package = published.Server.Address("launcher/releases/" + release.Version.ToString(4) + "/JalnoVan.exe");
                var reports = new Reports();
                // The last progress report is 100 once the whole file has arrived.
                Assert.Equal(File.ReadAllBytes(published.Package), Fetch(package, release.Size, true, reports));
                Assert.Equal(100, reports.Values.Last());
                Assert.Throws<InvalidDataException>(() => Fetch(package, release.Size - 1, true, null));
                Assert.Throws<InvalidDataException>(() => Fetch(package, release.Size + 1, true, null));
                // A 404 comes back as a WebException, which ErrorText turns into the general
                // message about not reaching the server.
                var missing = Assert.Throws<WebException>(() => Fetch(published.Server.Address("launcher/missing.txt"), 4096, false, null));
                Assert.Equal("Не удалось связаться с сервером обновлений. Попробуйте ещё раз позже.", LauncherUpdate.ErrorText(missing));
                // With secure false the server answers over plain HTTP, and Fetch refuses it.
                using (var plain = new CdnServer(Path.GetDirectoryName(published.Site), 0, false))
                    Assert.Throws<InvalidDataException>(() => Fetch(plain.Address("launcher/latest.txt"), 4096, false, null));

                LauncherUpdate.VerifyPackage(published.Package, release);
                string changed = Path.Combine(stage.Root, "JalnoVan.exe");
                byte[] bytes = File.ReadAllBytes(published.Package);
                // Flipping one bit keeps the size, so only the hash can tell the package was
                // changed.
                bytes[bytes.Length - 1] ^= 1;
                File.WriteAllBytes(changed, bytes);
                Assert.Throws<InvalidDataException>(() => LauncherUpdate.VerifyPackage(changed, release));
            }
        }

        [Fact]
        public async Task PrepareRefusesAReleaseThatIsNotNewerBeforeDownloading()
        {
            using (var stage = new Stage())
            using (var published = new Release(stage))
            {
                UpdateRelease release = Read(published.Manifest);
                await Assert.ThrowsAsync<InvalidOperationException>(() => LauncherUpdate.PrepareAsync(release));
                // The server's request log holds no /releases/ request, so the refusal happens
                // before any download starts.
                Assert.DoesNotContain(published.Server.Requests, line => line.Contains("/releases/"));
            }
        }

        [Fact]
        public void OnlyAnUpdateRestartIsReported()
        {
            string mode;
            Assert.False(LauncherUpdate.NotifyStarted(new string[0], out mode));
            Assert.False(LauncherUpdate.NotifyStarted(new[] { "--synodex-updated", "not-a-guid" }, out mode));
            // Only an update restart counts; a start that applies an update gives false even with
            // a valid GUID.
            Assert.False(LauncherUpdate.NotifyStarted(new[] { "--synodex-apply", Guid.NewGuid().ToString("N") }, out mode));
            Assert.Equal("", mode);
        }

        [Fact]
        public async Task AccessIsOpenWithoutACode()
        {
            using (var stage = new Stage())
            {
                // Nothing listens at this origin: a request would fail.
                string storage = Path.Combine(stage.Root, "Access", "2026-11.dat");
                var access = new BetaAccess(new Uri("http://127.0.0.1:9/beta/v1/"), storage);
                Assert.True(access.IsOpen);
                Assert.Null(await access.GetPasswordAsync());
                // While access is open, activating a code records no activation and writes no
                // file.
                await access.ActivateAsync("0000");
                Assert.False(access.HasActivation);
                Assert.False(File.Exists(storage));
            }
        }
    }
}
