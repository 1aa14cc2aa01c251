/*
 * Publishes a two-file mod to a temporary site and serves it over HTTPS. The map is 300000 bytes
 * from a seeded Random, and the agent holds the text "agent". The constructor sets certificate
 * trust, writes the files, publishes them under site/mod, and only then starts CdnServer, so the
 * first request finds the list and objects in place. Tests tamper with served objects through
 * Object and read traffic through Server.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Stubs;

namespace JalnoVan.Tests
{
    /// <summary>
    /// The mod published on the CDN stand-in: a large first file and the small agent.
    /// </summary>
    internal sealed class ModCdn : IDisposable
    {
        internal readonly CdnServer Server;
        internal readonly string Files, Site;
        internal readonly Uri Origin;
        /// <summary>
        /// Seed 7 makes these bytes the same every run. Their 300000 length is well past the
        /// 65536-byte stall point used for resume tests.
        /// </summary>
        internal readonly byte[] Map = new byte[300000];

        /// <summary>
        /// Trusts the stand-in's own certificate and nothing else.
        /// </summary>
        internal static void Trust()
        {
            // ServicePointManager's callback applies process-wide, so it replaces any earlier one
            // and affects every HTTPS request in the test run.
            ServicePointManager.ServerCertificateValidationCallback = delegate(object sender, X509Certificate certificate, X509Chain chain, System.Net.Security.SslPolicyErrors errors)
            {
                // A null certificate is refused, and any other certificate must match the test
                // server's thumbprint exactly.
                return certificate != null && new X509Certificate2(certificate).Thumbprint == Cdn.Certificate.Thumbprint;
            };
        }

        internal ModCdn(Stage stage, string version = "2026-12-01")
        {
            Trust();
            new Random(7).NextBytes(Map);
            Files = stage.Folder("files");
            Directory.CreateDirectory(Path.Combine(Files, "addons"));
            File.WriteAllBytes(Path.Combine(Files, "addons", "RRp_Map.pbo"), Map);
            File.WriteAllText(Path.Combine(Files, "addons", "synodex_agent.pbo"), "agent");
            Site = stage.Folder("site");
            Cdn.PublishMod(Files, Path.Combine(Site, "mod"), version);
            Server = new CdnServer(Site);
            Origin = Server.Address("mod/");
        }

        /// <summary>
        /// What LocalMod.ReadManifest does with an origin.
        /// </summary>
        internal static ModManifest Read(Uri origin)
        {
            using (var content = new MemoryStream())
            {
                // Caps the list download at 2097152 bytes (2 MiB).
                LauncherUpdate.Fetch(new Uri(origin, "latest.txt"), content, 2097152, false, null, false, CancellationToken.None);
                return ModManifest.Parse(content.ToArray());
            }
        }

        /// <summary>
        /// Mirrors the server's objects/&lt;hash&gt;.gz layout, so a test can overwrite exactly
        /// what the server sends for one file.
        /// </summary>
        internal string Object(ModFile file) { return Path.Combine(Site, "mod", "objects", file.Hash + ".gz"); }

        public void Dispose() { Server.Dispose(); }
    }
}
