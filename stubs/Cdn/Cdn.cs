// Stand-in for the mod CDN and the launcher update server, which can't be had here.
// It publishes a folder of files the way the launcher reads the mod (a signed list, latest.txt,
// and each file gzip-compressed as objects/<sha256>.gz), or a launcher build the way it reads a
// release (a signed latest.txt and releases/<version>/JalnoVan.exe), and serves a folder over
// HTTPS on 127.0.0.1: GET and HEAD, byte ranges (206, or 416 past the end), 404 otherwise.
// It signs with signing-key.xml, the private half of src/Resources/UpdatePublicKey.xml, and
// serves with the self-signed certificate stand-in.pfx (for 127.0.0.1 only).
//   Cdn publish <files> <site> <version>     the mod, into <site>
//   Cdn publish-launcher <JalnoVan.exe> <site>
//   Cdn serve <site> [port]
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace Stubs
{
    public static class Cdn
    {
        public static readonly X509Certificate2 Certificate = new X509Certificate2(Embedded("stand-in.pfx"), "stand-in");

        static int Main(string[] args)
        {
            if (args.Length == 4 && args[0] == "publish")
                PublishMod(args[1], args[2], args[3]);
            else if (args.Length == 3 && args[0] == "publish-launcher")
                PublishLauncher(args[1], args[2]);
            else if ((args.Length == 2 || args.Length == 3) && args[0] == "serve")
                using (var server = new CdnServer(args[1], args.Length == 3 ? int.Parse(args[2], CultureInfo.InvariantCulture) : 0))
                {
                    Console.WriteLine("https://127.0.0.1:" + server.Port + "/  (Enter stops)");
                    Console.ReadLine();
                }
            else
            {
                Console.Error.WriteLine("Cdn publish <files> <site> <version> | publish-launcher <JalnoVan.exe> <site> | serve <site> [port]");
                return 2;
            }
            return 0;
        }

        /// <summary>
        /// Every file under the folder, in ordinal order of its path, becomes one line of the list.
        /// </summary>
        public static void PublishMod(string files, string site, string version)
        {
            string root = Path.GetFullPath(files);
            var list = new StringBuilder("SYNODEX-MOD/1\nrelease=" + version + "\n");
            Directory.CreateDirectory(Path.Combine(site, "objects"));
            foreach (string path in Directory.GetFiles(root, "*", SearchOption.AllDirectories)
                .Select(file => file.Substring(root.Length + 1).Replace('\\', '/')).OrderBy(file => file, StringComparer.Ordinal))
            {
                byte[] data = File.ReadAllBytes(Path.Combine(root, path));
                string hash = Hash(data);
                list.Append(hash + "\t" + data.Length.ToString(CultureInfo.InvariantCulture) + "\t" + path + "\n");
                using (var gzip = new GZipStream(File.Create(Path.Combine(site, "objects", hash + ".gz")), CompressionMode.Compress))
                    gzip.Write(data, 0, data.Length);
            }
            File.WriteAllBytes(Path.Combine(site, "latest.txt"), Signed(list.ToString()));
        }

        public static void PublishLauncher(string package, string site)
        {
            byte[] data = File.ReadAllBytes(package);
            string version = AssemblyName.GetAssemblyName(package).Version.ToString(4);
            string folder = Path.Combine(site, "releases", version);
            Directory.CreateDirectory(folder);
            File.WriteAllBytes(Path.Combine(folder, "JalnoVan.exe"), data);
            File.WriteAllBytes(Path.Combine(site, "latest.txt"), Signed("version=" + version + "\nsize=" +
                data.Length.ToString(CultureInfo.InvariantCulture) + "\nsha256=" + Hash(data) + "\n"));
        }

        static string Hash(byte[] data)
        {
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }

        // The signature line covers every byte before it.
        static byte[] Signed(string text)
        {
            byte[] signed = Encoding.UTF8.GetBytes(text);
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.PersistKeyInCsp = false;
                rsa.FromXmlString(Encoding.UTF8.GetString(Embedded("signing-key.xml")));
                return Encoding.UTF8.GetBytes(text + "signature=" + Convert.ToBase64String(rsa.SignData(signed, "SHA256")) + "\n");
            }
        }

        static byte[] Embedded(string name)
        {
            using (Stream stream = typeof(Cdn).Assembly.GetManifestResourceStream(name))
            using (var copy = new MemoryStream())
            {
                stream.CopyTo(copy);
                return copy.ToArray();
            }
        }
    }

    /// <summary>
    /// A small HTTPS file server, one request a connection. Requests holds each request line
    /// with its range and status ("GET /mod/latest.txt - 200") for the tests to read.
    /// </summary>
    public sealed class CdnServer : IDisposable
    {
        readonly TcpListener listener;
        readonly string site;
        readonly bool secure;
        readonly ManualResetEventSlim release = new ManualResetEventSlim();
        public readonly ConcurrentQueue<string> Requests = new ConcurrentQueue<string>();
        public readonly ManualResetEventSlim Stalled = new ManualResetEventSlim();
        public int Port { get; private set; }
        /// <summary>
        /// When set, a download of a whole file stops after this many bytes, as a slow link
        /// would, until Release.
        /// </summary>
        public long StallAfter = -1;

        /// <summary>
        /// secure false serves plain HTTP, which the launcher must refuse.
        /// </summary>
        public CdnServer(string site, int port = 0, bool secure = true)
        {
            this.site = Path.GetFullPath(site);
            this.secure = secure;
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public Uri Address(string path) { return new Uri((secure ? "https" : "http") + "://127.0.0.1:" + Port + "/" + path); }

        public void Release() { StallAfter = -1; release.Set(); }

        void Accept()
        {
            while (true)
            {
                TcpClient client;
                try { client = listener.AcceptTcpClient(); }
                catch (SocketException) { return; }
                catch (ObjectDisposedException) { return; }
                ThreadPool.QueueUserWorkItem(delegate { Answer(client); });
            }
        }

        void Answer(TcpClient client)
        {
            try
            {
                using (client)
                using (var tls = new SslStream(client.GetStream()))
                {
                    Stream stream = client.GetStream();
                    if (secure)
                    {
                        tls.AuthenticateAsServer(Cdn.Certificate, false, SslProtocols.Tls12, false);
                        stream = tls;
                    }
                    string[] request = ReadHead(stream);
                    string[] line = request[0].Split(' ');
                    string range = request.Skip(1).Where(header => header.StartsWith("Range:", StringComparison.OrdinalIgnoreCase))
                        .Select(header => header.Substring(6).Trim()).FirstOrDefault();
                    string file = Path.GetFullPath(Path.Combine(site, Uri.UnescapeDataString(line[1].TrimStart('/'))));
                    // A method other than GET or HEAD gets 404 here, whereas HTTP gives 405 or 501
                    // for that.
                    if ((line[0] != "GET" && line[0] != "HEAD") || !file.StartsWith(site + Path.DirectorySeparatorChar) || !File.Exists(file))
                    {
                        Send(stream, line, range, 404, "Not Found", null, 0, 0, 0);
                        return;
                    }
                    using (FileStream content = File.OpenRead(file))
                    {
                        long total = content.Length, first = 0, last = total - 1;
                        if (range == null)
                            Send(stream, line, null, 200, "OK", content, first, last, total);
                        else if (!ParseRange(range, total, ref first, ref last))
                            Send(stream, line, range, 416, "Range Not Satisfiable", null, 0, 0, total);
                        else
                            Send(stream, line, range, 206, "Partial Content", content, first, last, total);
                    }
                }
            }
            catch (IOException) { }
            catch (AuthenticationException) { }
            catch (ObjectDisposedException) { }
            // Mono's SslStream wraps a client's broken-off connection in an AggregateException.
            catch (AggregateException ex) when (ex.InnerException is IOException) { }
        }

        // Accepts "bytes=first-" and "bytes=first-last"; a range that starts past the end can't
        // be satisfied.
        static bool ParseRange(string range, long total, ref long first, ref long last)
        {
            // Suffix ranges such as "bytes=-500" and lists of ranges, both part of HTTP, are
            // answered here with 416.
            string[] bounds = range.StartsWith("bytes=", StringComparison.Ordinal) ? range.Substring(6).Split('-') : new string[0];
            if (bounds.Length != 2 || !long.TryParse(bounds[0], NumberStyles.None, CultureInfo.InvariantCulture, out first) || first >= total)
                return false;
            long end;
            if (bounds[1].Length != 0 && long.TryParse(bounds[1], NumberStyles.None, CultureInfo.InvariantCulture, out end))
                last = Math.Min(end, total - 1);
            return first <= last;
        }

        void Send(Stream stream, string[] line, string range, int status, string reason, FileStream content, long first, long last, long total)
        {
            Requests.Enqueue(line[0] + " " + line[1] + " " + (range ?? "-") + " " + status);
            long length = content == null ? 0 : last - first + 1;
            var head = new StringBuilder("HTTP/1.1 " + status + " " + reason + "\r\n");
            head.Append("Date: " + DateTime.UtcNow.ToString("r", CultureInfo.InvariantCulture) + "\r\n");
            head.Append("Content-Type: application/octet-stream\r\nConnection: close\r\n");
            head.Append("Content-Length: " + length + "\r\n");
            if (status == 206)
                head.Append("Content-Range: bytes " + first + "-" + last + "/" + total + "\r\n");
            if (status == 416)
                head.Append("Content-Range: bytes */" + total + "\r\n");
            byte[] bytes = Encoding.ASCII.GetBytes(head.Append("\r\n").ToString());
            stream.Write(bytes, 0, bytes.Length);
            if (content == null || line[0] == "HEAD")
                return;
            content.Position = first;
            var buffer = new byte[16384];
            for (long sent = 0; sent < length; )
            {
                if (range == null && StallAfter >= 0 && sent >= StallAfter)
                {
                    Stalled.Set();
                    release.Wait();
                }
                int read = content.Read(buffer, 0, (int)Math.Min(buffer.Length, length - sent));
                stream.Write(buffer, 0, read);
                sent += read;
            }
            stream.Flush();
        }

        static string[] ReadHead(Stream stream)
        {
            var head = new StringBuilder();
            while (!head.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal))
            {
                int next = stream.ReadByte();
                if (next < 0 || head.Length > 16384)
                    throw new IOException("Incomplete request.");
                head.Append((char)next);
            }
            return head.ToString().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
        }

        public void Dispose()
        {
            listener.Stop();
            release.Set();
        }
    }
}
