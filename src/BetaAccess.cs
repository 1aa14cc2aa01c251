/*
 * Gates the launcher behind a closed beta: a 32-byte random secret, encrypted with DPAPI for the
 * current Windows user, is sent with an invitation code to a JSON service, and each closed launch
 * sends it again to receive a session password. A cutoff held as a Stopwatch timestamp decides
 * whether access is open, and once it has passed, activation and password requests return without
 * contacting the service. RefreshClock sets that cutoff from the service's status answer, or from
 * an HTTP Date header as a fallback, and GetPasswordAsync runs it before deciding anything. Every
 * service call goes through Request, a single size-limited, non-redirecting JSON path that turns
 * transport and format failures into one offline message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace JalnoVan
{
    // Closed beta access: a random per-profile device identity redeems an invitation code,
    // and each closed launch asks the central service for the session password.
    internal sealed class BetaAccess
    {
        /// <summary>
        /// Fixed UTC instant that server time is compared against; both the status check and the
        /// public marker depend on it.
        /// </summary>
        private static readonly DateTime Opening = new DateTime(2026, 11, 29, 13, 0, 0, DateTimeKind.Utc);
        private readonly Uri origin;
        private readonly string file;
        /// <summary>
        /// Stopwatch timestamp at which access opens: long.MaxValue means no cutoff is known yet,
        /// and 0 means open. It is read and changed only through Interlocked because the tasks
        /// below run on pool threads.
        /// </summary>
        private long openingTick = long.MaxValue;
        /// <summary>
        /// Compares against the monotonic stopwatch, so changing the local wall clock cannot move
        /// the cutoff.
        /// </summary>
        internal bool IsOpen { get { return System.Diagnostics.Stopwatch.GetTimestamp() >= Interlocked.Read(ref openingTick); } }
        /// <summary>
        /// Volatile because pool tasks write it and other threads read HasActivation.
        /// </summary>
        private volatile bool activated;
        internal bool HasActivation { get { return activated; } }
        internal const string ClosedMessage = "Доступ к серверу откроется 29 ноября в 16:00 МСК.";
        private const string Origin = "https://service.example/beta/v1/";
        private const string Offline = "Сервис приглашений недоступен. Проверьте подключение и попробуйте ещё раз.";

        /// <summary>
        /// The secret file lives under the user's LocalApplicationData folder, and the ".active"
        /// and ".opened" flag files reuse its full path as a prefix.
        /// </summary>
        internal BetaAccess() : this(new Uri(Origin), Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "Synodex", "Launcher", "Access", "2026-11.dat")) { }

        internal BetaAccess(Uri origin, string storagePath)
        {
            // Accepts HTTPS, or plain HTTP only when the host is loopback; any other scheme or
            // host combination is rejected.
            if (origin.Scheme != Uri.UriSchemeHttps &&
                (!origin.IsLoopback || origin.Scheme != Uri.UriSchemeHttp))
                throw new ArgumentException("HTTPS required.", "origin");
            this.origin = origin;
            // Made absolute so that the sibling flag file names are all derived from the same
            // path.
            file = Path.GetFullPath(storagePath);
            // Counts as activated only when both the secret and the ".active" flag exist; the flag
            // alone is not enough.
            activated = File.Exists(file) && File.Exists(file + ".active");
            openingTick = 0;
        }

        // The public marker is bound to this origin and the opening date.
        private byte[] PublicMarker { get { return Encoding.UTF8.GetBytes(origin.AbsoluteUri +
            "|" + Opening.ToString("yyyy-MM-dd-'public'", CultureInfo.InvariantCulture)); } }

        /// <summary>
        /// Returns true only when the ".opened" file exists, is at most 4096 bytes, decrypts for
        /// this Windows user and equals PublicMarker byte for byte. Any read or decrypt failure
        /// gives false rather than an exception.
        /// </summary>
        private bool WasPublic()
        {
            string opened = file + ".opened";
            try
            {
                if (!File.Exists(opened) || new FileInfo(opened).Length > 4096) return false;
                byte[] marker = ProtectedData.Unprotect(File.ReadAllBytes(opened), null,
                    DataProtectionScope.CurrentUser);
                return Convert.ToBase64String(marker) == Convert.ToBase64String(PublicMarker);
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
            catch (CryptographicException) { return false; }
        }

        // Opens access for this launcher session and records the protected public marker.
        private void MarkPublic()
        {
            // Exchange sets the cutoff to open and returns the previous value; if that value was
            // already 0, an earlier call has done the work, so the marker file is written at most
            // once per opening.
            if (Interlocked.Exchange(ref openingTick, 0) == 0) return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                // CurrentUser scope means only this Windows user can decrypt the marker.
                File.WriteAllBytes(file + ".opened",
                    ProtectedData.Protect(PublicMarker, null, DataProtectionScope.CurrentUser));
            }
            catch (IOException) { /* still open for this launcher session */ }
            catch (UnauthorizedAccessException) { /* still open for this launcher session */ }
            catch (CryptographicException) { /* still open for this launcher session */ }
        }

        /// <summary>
        /// Returns the secret as unpadded base64url. For example, 32 bytes encode to 44 Base64
        /// characters ending in one '=', which leaves 43 characters. When the file is missing and
        /// create is false, it returns null instead of creating one.
        /// </summary>
        private string Identity(bool create)
        {
            try
            {
                if (!File.Exists(file))
                {
                    if (!create) return null;
                    Directory.CreateDirectory(Path.GetDirectoryName(file));
                    var raw = new byte[32];
                    using (var r = RandomNumberGenerator.Create()) r.GetBytes(raw);
                    // The write goes to a uniquely named temporary file and is then moved into
                    // place. File.Move fails if the target already exists, so only one concurrent
                    // first run can commit its secret.
                    var created = file + "." + Guid.NewGuid().ToString("N");
                    try
                    {
                        File.WriteAllBytes(created,
                            ProtectedData.Protect(raw, null, DataProtectionScope.CurrentUser));
                        try { File.Move(created, file); }
                        catch (IOException)
                        {
                            // Another launcher won a simultaneous first-run race. Always use
                            // its committed secret; never replace it and split this device.
                            if (!File.Exists(file)) throw;
                        }
                    }
                    finally { Array.Clear(raw, 0, raw.Length); if (File.Exists(created)) File.Delete(created); }
                }
                // The size is capped before the whole file is read into memory.
                if (new FileInfo(file).Length > 4096) throw new InvalidDataException();
                var bytes = ProtectedData.Unprotect(File.ReadAllBytes(file), null,
                    DataProtectionScope.CurrentUser);
                try
                {
                    // A file that decrypts to any length other than 32 bytes is treated as
                    // corrupt.
                    if (bytes.Length != 32) throw new InvalidDataException();
                    return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
                }
                finally { Array.Clear(bytes, 0, bytes.Length); }
            }
            catch (Exception) // Any bad/tampered/unreadable per-profile secret is closed-access failure
            {
                // Every failure, whether creating, reading, decrypting or checking the length,
                // reaches the caller as this one message.
                throw new InvalidOperationException(
                    "Не удалось прочитать доступ для этого профиля Windows. Проверьте папку лаунчера в LocalAppData.");
            }
        }

        private Dictionary<string, object> Request(string action, Dictionary<string, string> body)
        {
            // A value of 0 (SystemDefault) is left for the OS to choose; otherwise TLS 1.2 is
            // added without removing the protocols already enabled.
            if (ServicePointManager.SecurityProtocol != 0 && (ServicePointManager.SecurityProtocol &
                SecurityProtocolType.Tls12) == 0)
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            var request = (HttpWebRequest)WebRequest.Create(new Uri(origin, action));
            request.Method = body == null ? "GET" : "POST";
            // With redirects disabled, a 3xx answer reaches the status check below and ends as the
            // offline error.
            request.AllowAutoRedirect = false;
            request.Timeout = request.ReadWriteTimeout = 7000;
            request.CachePolicy = new System.Net.Cache.RequestCachePolicy(
                System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
            request.Accept = "application/json";
            // These limits bound both the request body and the parsed response.
            var serializer = new JavaScriptSerializer { MaxJsonLength = 8192, RecursionLimit = 8 };
            try
            {
                if (body != null)
                {
                    byte[] data = Encoding.UTF8.GetBytes(serializer.Serialize(body));
                    request.ContentType = "application/json; charset=utf-8";
                    request.ContentLength = data.Length;
                    using (var stream = request.GetRequestStream()) stream.Write(data, 0, data.Length);
                }
                HttpWebResponse response;
                // Error statuses arrive as a WebException that carries the response, which is
                // unwrapped so 403, 429 and 410 can be handled. With no response, as after a
                // timeout or DNS failure, the exception is rethrown and becomes the offline
                // message.
                try { response = (HttpWebResponse)request.GetResponse(); }
                catch (WebException ex)
                {
                    response = ex.Response as HttpWebResponse;
                    if (response == null) throw;
                }
                using (response)
                {
                    int status = (int)response.StatusCode;
                    if (status == 403)
                    {
                        // On redeem, 403 means the code was refused. On any other action it
                        // revokes local activation, deletes the flag file and reports access as
                        // closed.
                        if (action == "redeem")
                            throw new InvalidOperationException(
                                "Код неверен или уже активирован другим игроком.");
                        // The server is authoritative: revoked authorization closes access
                        // even with a stale local marker file.
                        activated = false;
                        try { File.Delete(file + ".active"); }
                        catch (IOException) { }
                        catch (UnauthorizedAccessException) { }
                        throw new InvalidOperationException(ClosedMessage);
                    }
                    if (status == 429)
                        throw new InvalidOperationException(
                            "Слишком много запросов. Повторите через минуту.");
                    // 410 is accepted alongside 200 because the service uses it for the public
                    // answer handled below.
                    if (status != 200 && status != 410) throw new IOException();
                    // A ContentLength of -1 (unknown) passes this check; the read loop still
                    // enforces the same 8192-byte limit.
                    if (!response.ContentType.StartsWith("application/json",
                            StringComparison.OrdinalIgnoreCase) || response.ContentLength > 8192)
                        throw new InvalidDataException();
                    using (var resp_stream = response.GetResponseStream())
                    using (var output = new MemoryStream())
                    {
                        var buffer = new byte[1024];
                        int read;
                        while ((read = resp_stream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            // For example, eight full 1024-byte reads reach exactly 8192 and pass,
                            // but one more byte throws.
                            if (read + output.Length > 8192) throw new InvalidDataException();
                            output.Write(buffer, 0, read);
                        }
                        Dictionary<string, object> data;
                        try
                        {
                            data = serializer.Deserialize<Dictionary<string, object>>(
                                Encoding.UTF8.GetString(output.ToArray()));
                        }
                        catch (InvalidOperationException) { throw new InvalidDataException(); }
                        if (data == null) throw new InvalidDataException();
                        // A 410 must carry the exact string "public" in its error field, and only
                        // then does it open access.
                        if (status == 410)
                        {
                            // Only the exact public answer may record the public marker.
                            if (!object.Equals(Field(data, "error"), "public")) throw new InvalidDataException();
                            MarkPublic();
                        }
                        return data;
                    }
                }
            }
            catch (WebException) { throw new InvalidOperationException(Offline); }
            catch (InvalidDataException) { throw new InvalidOperationException(Offline); }
            catch (IOException) { throw new InvalidOperationException(Offline); }
            catch (ArgumentException) { throw new InvalidOperationException(Offline); }
        }

        /// <summary>
        /// Returns null both for a missing key and for an explicit JSON null.
        /// </summary>
        private static object Field(Dictionary<string, object> data, string key)
        {
            object value;
            return data.TryGetValue(key, out value) ? value : null;
        }

        // Learns the server clock from the invitation service; when it is unreachable and no
        // cutoff is known yet, the update server's Date header is the fallback.
        private void RefreshClock()
        {
            // Once open, no further network check is made.
            if (IsOpen) { MarkPublic(); return; }
            Dictionary<string, object> status;
            DateTime now;
            try { status = Request("status", null); }
            catch (InvalidOperationException)
            {
                // If a cutoff is already known, a failed status call keeps it and returns quietly.
                if (Interlocked.Read(ref openingTick) != long.MaxValue) return;
                // The Date-header fallback is used only with the built-in origin, so a custom
                // origin never contacts the update host.
                if (origin.AbsoluteUri == Origin && TryDownloadServerClock(out now)) { SetClock(now); return; }
                throw;
            }
            // Every field must agree with this exact cutoff and phase.
            DateTime serverUtc, opensUtc;
            // Both timestamps must parse in the exact "Z" format, opensUtc must equal Opening, and
            // phase must match serverUtc. For example, a serverUtc one hour before opensUtc
            // requires "beta"; anything else is rejected as offline.
            if (!DateTime.TryParseExact(Field(status, "serverUtc") as string,
                    "yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out serverUtc) ||
                !DateTime.TryParseExact(Field(status, "opensUtc") as string,
                    "yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out opensUtc) ||
                opensUtc != Opening ||
                !object.Equals(Field(status, "phase"), serverUtc < opensUtc ? "beta" : "public"))
                throw new InvalidOperationException(Offline);
            SetClock(serverUtc);
        }

        // Reads the Date header of the update server as a fallback clock.
        private static bool TryDownloadServerClock(out DateTime utc)
        {
            utc = DateTime.MinValue;
            // A HEAD request with a 3.5-second timeout. The Date header is parsed with the "r"
            // pattern, which is the RFC 1123 format.
            var request = (HttpWebRequest)WebRequest.Create("https://203.0.113.22/launcher/latest.txt");
            request.Method = "HEAD";
            request.AllowAutoRedirect = false;
            request.Timeout = 3500;
            request.CachePolicy = new System.Net.Cache.RequestCachePolicy(
                System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
            try
            {
                using (var response = (HttpWebResponse)request.GetResponse())
                    return response.StatusCode == HttpStatusCode.OK && DateTime.TryParseExact(response.Headers["Date"],
                        "r", CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out utc);
            }
            catch (WebException) { return false; }
        }

        // Never replaces a cutoff the process already has.
        private void SetClock(DateTime now)
        {
            // A server time at or past the cutoff opens access at once.
            if (now >= Opening) { MarkPublic(); return; }
            // The remaining time is measured with the monotonic stopwatch, not the local clock.
            long remaining = (long)((Opening - now).TotalSeconds *
                System.Diagnostics.Stopwatch.Frequency);
            // The remaining time is converted to stopwatch ticks: with a Frequency of 10,000,000,
            // two hours add 7.2e10 ticks to the current timestamp. CompareExchange installs the
            // result only while the cutoff is still unknown, so an existing cutoff or an open
            // state is never overwritten.
            Interlocked.CompareExchange(ref openingTick,
                System.Diagnostics.Stopwatch.GetTimestamp() + remaining, long.MaxValue);
        }

        // Only a server-confirmed redemption or launch marks a device as invited.
        private void ConfirmLocal()
        {
            // Set before the file write, so this session counts as activated even if the write
            // fails.
            activated = true;
            // Creates an empty file; only its existence matters.
            try { using (File.Open(file + ".active", FileMode.OpenOrCreate, FileAccess.Write,
                FileShare.ReadWrite)) { } }
            catch (IOException) { /* in-session UI state still allows immediate launch */ }
            catch (UnauthorizedAccessException) { /* in-session UI state still allows immediate launch */ }
        }

        internal Task RefreshAsync() { return Task.Run(new Action(RefreshClock)); }

        internal Task ActivateAsync(string entered)
        {
            return Task.Run(new Action(delegate
            {
                // When open, no code check, secret or request happens.
                if (IsOpen) return; // open server: no network/state
            string value = (entered ?? "").Trim().ToUpperInvariant();
            // After trimming and uppercasing, lowercase input is accepted. The code must be four
            // hyphen-separated groups of eight hex digits, 35 characters in all.
            if (!Regex.IsMatch(value, @"\A[0-9A-F]{8}(-[0-9A-F]{8}){3}\z"))
                throw new InvalidOperationException("Вставьте полный код приглашения из четырёх групп символов.");
            // Identity(true) creates the secret on the first redemption and reuses it afterwards.
            var result = Request("redeem", new Dictionary<string, string> {
                {"code", value}, {"secret", Identity(true)}});
            // Rechecked after the round trip: once open, no active marker is saved.
            if (IsOpen) return;
            // The field must be the JSON boolean true; a string "true" fails.
            if (!object.Equals(Field(result, "authorized"), true)) throw new InvalidOperationException(Offline);
            ConfirmLocal();
            }));
        }

        internal Task<string> GetPasswordAsync()
        {
            return Task.Run(delegate
            {
            // Errors from the clock refresh propagate, so the launch fails before any secret is
            // read.
            RefreshClock();
            if (IsOpen) return null;
            string secret = Identity(false);
            // A profile with no secret has never redeemed a code, so the closed message is shown
            // without a request.
            if (secret == null) throw new InvalidOperationException(ClosedMessage);
            var result = Request("launch", new Dictionary<string, string> { {"secret", secret} });
            // Rechecked after the round trip, before confirming and returning the password.
            if (IsOpen) return null;
            // A missing or multi-line value is never forwarded as a launch argument.
            string password = Field(result, "password") as string;
            // The password is rejected if it contains CR, LF or NUL.
            if (!object.Equals(Field(result, "authorized"), true) || password == null ||
                password.IndexOfAny(new[] { '\r', '\n', '\0' }) >= 0)
                throw new InvalidOperationException(Offline);
            ConfirmLocal();
            // Returned only after the local activation flag is set.
            return password;
            });
        }
    }
}
