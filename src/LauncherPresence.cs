/*
 * Sends a small plain-text heartbeat every 30 seconds while started, carrying a random id for this
 * process, the current Phase string and, when available, a per-user installation id kept in the
 * registry. The DispatcherTimer raises ticks, and Report moves the blocking HTTP POST onto the
 * thread pool, while the sending flag skips reports while one is still in flight. Start reports
 * once immediately, and Stop only halts the timer.
 */
using System;
using System.IO;
using System.Net;
using System.Security;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace JalnoVan
{
    // Anonymous presence sender. A random GUID lives only for this launcher process; another
    // random GUID names this installation. Failures are silent — never block UI.
    internal sealed class LauncherPresence
    {
        private readonly DispatcherTimer timer = new DispatcherTimer();
        private readonly string session = Guid.NewGuid().ToString("N");
        private readonly string installation = ReadInstallation();
        /// <summary>
        /// Set for the duration of each post so that overlapping ticks are skipped rather than
        /// queued.
        /// </summary>
        private bool sending;
        /// <summary>
        /// Sent as ASCII, so any non-ASCII character goes out as '?'.
        /// </summary>
        internal string Phase = "idle";

        // Best-effort: reads or creates the installation id in the registry, serialized by a
        // named mutex. Registry-denied hosts get no installation id.
        private static string ReadInstallation()
        {
            try
            {
                using (var mutex = new System.Threading.Mutex(false, @"Local\SynodexPresenceId"))
                {
                    // Waits up to 500 ms for the mutex; a timeout means no installation id for
                    // this process. An abandoned mutex is still acquired, which keeps the
                    // ReleaseMutex in finally valid.
                    try { if (!mutex.WaitOne(500)) return null; }
                    catch (System.Threading.AbandonedMutexException) { /* mutex is now owned */ }
                    try
                    {
                        using (var key = Microsoft.Win32.Registry.CurrentUser
                            .CreateSubKey(@"Software\Synodex\Launcher"))
                        {
                            Guid existing;
                            // Only a 32-hex-digit "N" value is reused; a missing or malformed
                            // value is replaced with a new id.
                            if (Guid.TryParseExact(key.GetValue("InstallationId") as string, "N",
                                out existing)) return existing.ToString("N");
                            var created = Guid.NewGuid().ToString("N");
                            key.SetValue("InstallationId", created);
                            return created;
                        }
                    }
                    finally { mutex.ReleaseMutex(); }
                }
            }
            catch (UnauthorizedAccessException) { return null; }
            catch (SecurityException) { return null; }
            catch (IOException) { return null; }
        }

        internal LauncherPresence()
        {
            timer.Interval = TimeSpan.FromSeconds(30);
            timer.Tick += delegate { Report(); };
        }

        internal void Start()
        {
            // Prevents a second Start from sending an extra immediate report.
            if (timer.IsEnabled) return;
            timer.Start();
            Report();
        }

        internal void Stop() { timer.Stop(); }

        private async void Report()
        {
            if (sending) return;
            sending = true;
            try
            {
                // The body is space-separated: session, phase and, if present, installation.
                var body = Encoding.ASCII.GetBytes(session + " " + Phase +
                    (installation == null ? "" : " " + installation));
                try
                {
                    await Task.Run(delegate
                    {
                        var request = (HttpWebRequest)WebRequest.Create("https://service.example/launcher-pulse");
                        request.Method = "POST";
                        request.AllowAutoRedirect = false;
                        request.Timeout = request.ReadWriteTimeout = 5000;
                        request.ContentType = "text/plain";
                        request.ContentLength = body.Length;
                        using (var requestStream = request.GetRequestStream()) requestStream.Write(body, 0, body.Length);
                        // The response is disposed at once without reading its content.
                        using (request.GetResponse()) { }
                    });
                }
                catch (WebException) { /* silent by design — never block UI or retry */ }
                catch (IOException) { /* silent by design — never block UI or retry */ }
            }
            finally { sending = false; }
        }
    }
}
