/*
 * Checks for, downloads, verifies and installs a new build of the running launcher executable.
 * ReadRelease checks a signed text manifest, and PrepareAsync downloads the package into a fresh
 * GUID-named folder under the per-user cache and checks it against the signed size, hash and
 * assembly version. StartInstall copies the running executable into that folder and starts the
 * copy in helper mode. RunHelper waits for the parent to exit and swaps the package in with
 * File.Replace, keeping a backup, and Relaunch restores that backup unless the new build signals a
 * named event through NotifyStarted within about a minute. Named events, a named mutex and an
 * attempt marker file, all keyed by the GUID or by a hash of the install path, tie these processes
 * together.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace JalnoVan
{
internal static class LauncherUpdate
{
    /// <summary>
    /// Byte limits: a manifest may not exceed 4096 bytes and a launcher package may not exceed 64
    /// MiB, which ReadRelease enforces on the signed size.
    /// </summary>
    const int MaxManifest = 4096, MaxPackage = 64 * 1024 * 1024;
    const string Package = "JalnoVan.exe";
    /// <summary>
    /// Seeded randomly per process, so about half of runs try the mirror host first for distributed
    /// downloads. OnCdn sets it to the host that succeeded after a fallback, so the next download
    /// starts there.
    /// </summary>
    static volatile bool preferMirror = ((Guid.NewGuid().ToByteArray()[0] & 1) != 0);
    /// <summary>
    /// Per-user download cache. Each download gets its own GUID folder here, and install-attempt
    /// marker files sit at its top level.
    /// </summary>
    static readonly string Cache = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Synodex", "Launcher", "Updates");
    /// <summary>
    /// Exact manifest layout: version, size, sha256 and signature lines, each ending in a single
    /// LF. \A and \z anchor the whole text, so CRLF endings or an extra line fail. The size has no
    /// leading zero and at most nine digits, and the hash is lowercase hex.
    /// </summary>
    static readonly Regex Format = new Regex(
        @"\Aversion=(\d{1,5}\.\d{1,5}\.\d{1,5}\.\d{1,5})\nsize=([1-9][0-9]{0,8})\n" +
        @"sha256=([0-9a-f]{64})\nsignature=([A-Za-z0-9+/=]+)\n\z",
        RegexOptions.CultureInvariant);
    /// <summary>
    /// Runs attempt against the given host and, after a network failure or a wrapped I/O failure,
    /// once more against a mirror URL that differs only in its host. URLs with any other scheme,
    /// port or host get a single attempt with no fallback. The delegate must reset whatever it
    /// writes, because the second call reuses the same output.
    /// </summary>
    internal static T OnCdn<T>(Uri primary, bool distribute, CancellationToken token, Func<Uri,T> attempt)
    {
        if (primary.Scheme != "https" || !primary.IsDefaultPort ||
            primary.Host != "203.0.113.10") return attempt(primary);
        var mirror = new UriBuilder(primary) { Host = "203.0.113.11" }.Uri;
        // Only distributed downloads honour preferMirror; the manifest check passes false, so it
        // starts at the primary host.
        var first = distribute && preferMirror;
        try { return attempt(first ? mirror : primary); }
        catch (WebException) { token.ThrowIfCancellationRequested(); }
        catch (IOException e) { token.ThrowIfCancellationRequested(); if (!(e is EndOfStreamException) && e.InnerException == null) throw; }
        // The second and last attempt; its exceptions propagate unchanged.
        var result = attempt(first ? primary : mirror);
        if (distribute) preferMirror = !first;
        return result;
    }
    /// <summary>
    /// Reads an embedded resource as UTF-8 text with surrounding whitespace trimmed. The resource
    /// name is the argument with a fixed prefix, and a missing resource raises InvalidDataException
    /// instead of returning null.
    /// </summary>
    internal static string Embedded(string name)
    {
        using (var stream = typeof(LauncherUpdate).Assembly.GetManifestResourceStream("Synodex." + name))
        {
            if (stream == null) throw new InvalidDataException("Не найдена конфигурация обновлений.");
            using (var reader = new StreamReader(stream, Encoding.UTF8)) return reader.ReadToEnd().Trim();
        }
    }
    static Uri Address(string relative)
    {
        var baseUri = new Uri(Embedded("UpdateBase.txt"), UriKind.Absolute);
        if (baseUri.Scheme != Uri.UriSchemeHttps || !baseUri.AbsolutePath.EndsWith("/", StringComparison.Ordinal) ||
            baseUri.UserInfo.Length != 0 || baseUri.Fragment.Length != 0 || baseUri.Query.Length != 0)
            throw new InvalidDataException("Некорректный адрес обновлений.");
        return new Uri(baseUri, relative);
    }
    /// <summary>
    /// Turns manifest bytes into an UpdateRelease in a fixed order: size and ASCII check, exact
    /// pattern match, RSA SHA-256 signature check, then value parsing. The original bytes are kept
    /// in the result so the helper can later re-verify the same manifest from disk.
    /// </summary>
    internal static UpdateRelease ReadRelease(byte[] bytes, string publicKey)
    {
        // Bytes above 127 are refused because ASCII decoding would turn them into '?', and the
        // matched text would then differ from the bytes.
        if (bytes == null || bytes.Length > MaxManifest || Array.Exists(bytes, b => b > 127))
            throw new InvalidDataException("Некорректный формат описания версии.");
        string text = Encoding.ASCII.GetString(bytes);
        Match match = Format.Match(text);
        if (!match.Success) throw new InvalidDataException("Некорректный формат описания версии.");
        byte[] signature;
        try { signature = Convert.FromBase64String(match.Groups[4].Value); }
        catch (FormatException) { throw new InvalidDataException("Некорректная подпись обновления."); }
        // The signed part is the text before the signature line, including the LF after the sha256
        // line. The pattern guarantees that "signature=" first occurs at the start of the fourth
        // line, since digits and hex can't contain it.
        byte[] signed = Encoding.ASCII.GetBytes(text.Substring(0, text.IndexOf("signature=", StringComparison.Ordinal)));
        // An ephemeral key container is used, so importing the public key persists nothing.
        using (var rsa = new RSACryptoServiceProvider(new CspParameters(24) { Flags = CspProviderFlags.CreateEphemeralKey }))
        {
            rsa.PersistKeyInCsp = false;
            rsa.FromXmlString(publicKey);
            // A signature whose length differs from the modulus length (256 bytes for a 2048-bit
            // key) is refused before verification.
            if (signature.Length != rsa.KeySize / 8 || !rsa.VerifyData(signed, "SHA256", signature))
                throw new InvalidDataException("Не удалось подтвердить подпись обновления Synodex.");
        }
        Version version; long size;
        if (!Version.TryParse(match.Groups[1].Value, out version) || version.ToString(4) != match.Groups[1].Value ||
            !long.TryParse(match.Groups[2].Value, NumberStyles.None, CultureInfo.InvariantCulture, out size) || size > MaxPackage)
            throw new InvalidDataException("Описание версии содержит недопустимое значение.");
        return new UpdateRelease(version, size, match.Groups[3].Value, bytes);
    }
    /// <summary>
    /// Copies the response body to output and refuses more than limit bytes. With exact set, the
    /// body must be exactly limit bytes long. Progress is an integer percent of limit, reported
    /// only when it changes. Caching and decompression are off, redirects are off unless requested,
    /// and the request is bounded by 15-second timeouts plus a three-minute total.
    /// </summary>
    internal static void Fetch(Uri url, Stream output, long limit, bool exact, IProgress<int> progress,
        bool allowRedirects = false, CancellationToken token = default(CancellationToken))
    {
        // A setting of 0 (system default) is left alone. Any other setting that lacks TLS 1.2 is
        // replaced process-wide by TLS 1.2 alone.
        if (ServicePointManager.SecurityProtocol != 0 &&
            (ServicePointManager.SecurityProtocol & SecurityProtocolType.Tls12) == 0)
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        var request = (HttpWebRequest)WebRequest.Create(url);
        // Decompression is off so that byte counts and the hash apply to the bytes as sent.
        request.AllowAutoRedirect = allowRedirects; request.AutomaticDecompression = DecompressionMethods.None;
        request.Timeout = request.ReadWriteTimeout = 15000;
        request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
        request.UserAgent = "JalnoVan/" + typeof(LauncherUpdate).Assembly.GetName().Version;
        var sw = Stopwatch.StartNew();
        token.ThrowIfCancellationRequested();
        try
        {
            // Cancelling the token aborts the request, which surfaces as a WebException or
            // IOException. The catch clauses below then turn it into an
            // OperationCanceledException.
            using (token.Register(request.Abort))
            using (var response = (HttpWebResponse)request.GetResponse())
            {
            // A non-https final address after a redirect, a non-200 status or a declared length
            // above limit is refused before any body is read. An unknown length (-1) passes and is
            // enforced while reading.
            if (response.ResponseUri.Scheme != Uri.UriSchemeHttps || response.StatusCode != HttpStatusCode.OK ||
                response.ContentLength > limit ||
                (exact && response.ContentLength >= 0 && response.ContentLength != limit))
                throw new InvalidDataException("Сервер вернул неожиданный ответ на запрос обновления.");
            using (var input = response.GetResponseStream())
            {
                byte[] buffer = new byte[32768];
                int read, previous = -1;
                long total = 0;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    token.ThrowIfCancellationRequested();
                    // Checked only after each read returns; a single stalled read is bounded by
                    // ReadWriteTimeout instead.
                    if (sw.Elapsed > TimeSpan.FromMinutes(3)) throw new TimeoutException();
                    total += read; if (total > limit) throw new InvalidDataException("Размер загрузки превышает ожидаемый.");
                    output.Write(buffer, 0, read);
                    // The percent is relative to limit: 16384000 of 32768000 bytes gives 50. The
                    // manifest fetch passes no progress, so its cap-only limit never produces a
                    // report.
                    int percent = (int)(total * 100 / limit);
                    if (progress != null && percent != previous) { progress.Report(percent); previous = percent; }
                }
                // Catches a body that ends short of limit, for example when no Content-Length was
                // declared.
                if (exact && total != limit) throw new InvalidDataException("Загрузка оборвалась до получения полного файла.");
            }
            }
        }
        catch (WebException) { token.ThrowIfCancellationRequested(); throw; }
        catch (IOException) { token.ThrowIfCancellationRequested(); throw; }
    }
    internal static Task<UpdateRelease> CheckAsync() { return CheckWithCancellationAsync(CancellationToken.None); }
    /// <summary>
    /// Prunes stale download folders, then fetches and verifies the remote manifest on a pool
    /// thread. The caller decides from the returned release whether anything is to be installed.
    /// </summary>
    internal static Task<UpdateRelease> CheckWithCancellationAsync(CancellationToken token)
    {
        return Task.Run(() =>
        {
            RemoveExpiredDownloads();
            using (var file = new MemoryStream())
            {
                OnCdn(Address("latest.txt"), false, token, url => {
                    // Cleared so that a fallback attempt does not append to a partial first
                    // response.
                    file.SetLength(0);
                    Fetch(url, file, MaxManifest, false, null, false, token);
                    return true;
                });
                return ReadRelease(file.ToArray(), Embedded("UpdatePublicKey.xml"));
            }
        }, token);
    }
    /// <summary>
    /// Returns a lowercase hex SHA-256, the same form the manifest pattern requires, so it can be
    /// compared with release.Hash by plain string equality.
    /// </summary>
    static string HashFile(string file)
    {
        using (var sha = SHA256.Create())
        using (var input = File.OpenRead(file))
            return BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "").ToLowerInvariant();
    }
    /// <summary>
    /// Refuses a staged manifest above the limit before loading it; ReadRelease would refuse it
    /// anyway.
    /// </summary>
    internal static byte[] ReadLocalManifest(string path)
    {
        using (var input = File.OpenRead(path))
        using (var reader = new BinaryReader(input))
        {
            if (input.Length > MaxManifest) throw new InvalidDataException("Слишком большой манифест.");
            return reader.ReadBytes((int)input.Length);
        }
    }
    /// <summary>
    /// Keeps a read handle open while the verify callback runs and the process starts.
    /// File.OpenRead shares read access only, so no writer can open the file between the check and
    /// the start.
    /// </summary>
    static Process StartChecked(ProcessStartInfo info, Action<string> verify)
    {
        Process child;
        using (File.OpenRead(info.FileName)) { verify(info.FileName); child = Process.Start(info); }
        return child;
    }
    /// <summary>
    /// Checks size, then hash, then assembly version. GetAssemblyName throws
    /// BadImageFormatException for a file that is not a managed assembly.
    /// </summary>
    internal static void VerifyPackage(string file, UpdateRelease release)
    {
        if (!File.Exists(file) || new FileInfo(file).Length != release.Size || HashFile(file) != release.Hash)
            throw new InvalidDataException("Файл обновления не совпадает с подписанной сборкой.");
        if (AssemblyName.GetAssemblyName(file).Version != release.Version)
            throw new InvalidDataException("Версия EXE отличается от подписанного описания.");
    }
    /// <summary>
    /// Downloads the release into a new GUID folder and returns the package path in the exact shape
    /// StartInstall demands. The signed manifest bytes are written beside the package so the helper
    /// can re-verify them itself.
    /// </summary>
    internal static Task<string> PrepareAsync(UpdateRelease release, IProgress<int> progress = null,
        CancellationToken token = default(CancellationToken))
    {
        return Task.Run(() =>
        {
            if (!release.IsNewer) throw new InvalidOperationException("Уже установлена эта или более новая версия.");
            // A fresh folder per call means FileMode.CreateNew below never meets a leftover file.
            string dir = Path.Combine(Cache, Guid.NewGuid().ToString("N")); Directory.CreateDirectory(dir);
            string package = Path.Combine(dir, Package);
            try
            {
                File.WriteAllBytes(Path.Combine(dir, "latest.txt"), release.Manifest);
                // The download is distributed, so package downloads alternate hosts through
                // preferMirror. The stream is truncated before each attempt.
                using (var target = new FileStream(package, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    OnCdn(Address("releases/" + release.Version.ToString(4) + "/" + Package), true,
                          token, url => { target.SetLength(0); Fetch(url, target, release.Size, true, progress, false, token); return true; });
                VerifyPackage(package, release); return package;
            }
            catch { Clean(dir); throw; }
        }, token);
    }
    /// <summary>
    /// Names are session-local, so only processes in the same session share them.
    /// </summary>
    static string EventName(string id, string purpose) { return "Local\\JalnoVan." + id + "." + purpose; }
    static string Executable { get { return typeof(LauncherUpdate).Assembly.Location; } }
    /// <summary>
    /// Keyed by a hash of the running executable's path, so launcher copies in different folders
    /// get different names.
    /// </summary>
    internal static string InstanceEventName { get { return EventName(TargetId(Executable), "show"); } }
    /// <summary>
    /// One marker per install destination at the cache top level. RunHelper writes the release hash
    /// here before the swap and deletes the marker only after a confirmed relaunch.
    /// </summary>
    static string AttemptFile(string destination) { return Path.Combine(Cache, "install-" + TargetId(destination) + ".txt"); }
    /// <summary>
    /// True when an install of this exact release over the running executable was started but never
    /// confirmed, for example because the new build never signalled its start.
    /// </summary>
    internal static bool HasUnconfirmedInstall(UpdateRelease release)
    {
        string file = AttemptFile(Executable);
        return File.Exists(file) && File.ReadAllText(file) == release.Hash;
    }
    /// <summary>
    /// Starts the helper that replaces the running executable, and returns once the helper signals
    /// readiness. The helper then waits up to 30 seconds for this process to exit, so the caller
    /// has to close promptly.
    /// </summary>
    internal static void StartInstall(UpdateRelease release, string stagedFile, string resume = "")
    {
        if (!release.IsNewer) throw new InvalidOperationException("Обновление уже установлено.");
        // Refuses while any other process is running from the same executable path.
        using (var self = Process.GetCurrentProcess()) CheckOtherCopies(Executable, self.Id);
        string dir = Path.GetDirectoryName(Path.GetFullPath(stagedFile));
        string id = Path.GetFileName(dir); Guid guid;
        // The staged file must be exactly Cache\<guid>\JalnoVan.exe; any other path is refused
        // before a helper is copied there.
        if (!Guid.TryParseExact(id, "N", out guid) || !string.Equals(Path.Combine(Cache, id, Package), stagedFile, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Неизвестная папка обновления.");
        // Only the two known values are recorded. NotifyStarted reads the value back in the new
        // build after the restart.
        if (resume == "install" || resume == "verify") File.WriteAllText(Path.Combine(dir, "resume-mod.txt"), resume);
        // The helper is a copy of this executable, so it can run from the cache folder while the
        // installed file is replaced. Overwriting is off, so a second call for the same folder
        // fails here.
        string helper = Path.Combine(dir, "apply.exe"); File.Copy(Executable, helper, false);
        // The ready event is created before the child starts so the helper's OpenExisting finds
        // it. The parent's id and its UTC start ticks let the helper tell this process apart from
        // a later one that reuses the id.
        using (var self = Process.GetCurrentProcess())
        using (var ready = new EventWaitHandle(false, EventResetMode.ManualReset, EventName(id, "ready")))
        using (var child = StartChecked(new ProcessStartInfo(helper, "--synodex-apply " + self.Id + " " +
            self.StartTime.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture)) { UseShellExecute = false, WorkingDirectory = dir },
            file => { if (HashFile(file) != HashFile(Executable)) throw new InvalidDataException("Изменён файл установщика."); }))
            if (!ready.WaitOne(TimeSpan.FromSeconds(15)))
                throw new InvalidOperationException("Не удалось подготовить замену лаунчера. Проверьте доступ к папке установки.");
    }
    /// <summary>
    /// Helper-mode entry point. It returns null when the arguments are not meant for it; 2 when the
    /// arguments, helper location, parent or manifest fail a check; 0 after an install; and 1 on
    /// any exception. Errors are shown only after ready is set, because until then StartInstall
    /// reports its own timeout.
    /// </summary>
    internal static int? RunHelper(string[] args)
    {
        if (args.Length == 0 || args[0] != "--synodex-apply") return null;
        int parent; long creation;
        if (args.Length != 3 || !int.TryParse(args[1], out parent) || !long.TryParse(args[2], out creation)) return 2;
        bool reportErrors = false;
        try
        {
            // The helper must be the apply.exe inside a GUID folder of the cache, the layout
            // StartInstall creates.
            string dir = Path.GetDirectoryName(Executable), id = Path.GetFileName(dir);
            Guid guid;
            if (!Guid.TryParseExact(id, "N", out guid) || !string.Equals(Executable,
                Path.Combine(Cache, id, "apply.exe"), StringComparison.OrdinalIgnoreCase)) return 2;
            using (var process = Process.GetProcessById(parent))
            using (var ready = EventWaitHandle.OpenExisting(EventName(id, "ready")))
            {
                // Different ticks mean the id now belongs to some other process.
                if (process.StartTime.ToUniversalTime().Ticks != creation) return 2;
                string current = process.MainModule.FileName;
                string helperHash = HashFile(Executable);
                // The parent must run the same build as the helper (the helper is its copy), from
                // a different path.
                if (HashFile(current) != helperHash || string.Equals(Executable, current, StringComparison.OrdinalIgnoreCase)) return 2;
                // The staged manifest is re-verified from disk with the embedded key instead of
                // being taken from the parent.
                UpdateRelease release = ReadRelease(ReadLocalManifest(Path.Combine(dir, "latest.txt")), Embedded("UpdatePublicKey.xml"));
                if (!release.IsNewer) return 2;
                string package = Path.Combine(dir, Package);
                VerifyPackage(package, release);
                // Temporary and backup files sit beside the installed executable, on the same
                // volume for File.Replace. The GUID suffix keeps concurrent attempts apart.
                string candidate = Path.Combine(Path.GetDirectoryName(current), ".synodex-update-" + id);
                string temp = candidate + ".tmp", backup = candidate + ".bak";
                // Copied and then verified again at the destination, so the file swapped in is the
                // one that was checked.
                File.Copy(package, temp, false);
                try
                {
                    VerifyPackage(temp, release);
                    using (var install = new Mutex(false, "Local\\JalnoVan.install." + TargetId(current)))
                    {
                        bool owned;
                        // An abandoned mutex counts as acquired, since its previous owner ended
                        // without releasing it.
                        try { owned = install.WaitOne(0); }
                        catch (AbandonedMutexException) { owned = true; }
                        if (!owned) throw new InvalidOperationException("Другая копия уже обновляет лаунчер.");
                        try
                        {
                            // Written before ready is set, so an interrupted install stays
                            // detectable through HasUnconfirmedInstall.
                            File.WriteAllText(AttemptFile(current), release.Hash);
                            ready.Set(); reportErrors = true;
                            // The parent gets 30 seconds to exit after ready is set.
                            if (!process.WaitForExit(30000)) throw new InvalidOperationException("Закройте все окна лаунчера и повторите обновление.");
                            CheckOtherCopies(current, parent);
                            // Refuses if the installed file changed after the helper started.
                            if (HashFile(current) != helperHash) throw new InvalidOperationException("Установленная версия уже изменилась.");
                            // Swaps in the new build and keeps the old one as the backup that
                            // Relaunch can restore.
                            File.Replace(temp, current, backup);
                            // The marker is removed only when the new build confirmed its start.
                            if (Relaunch(current, backup, id, release)) TryDelete(AttemptFile(current));
                        }
                        finally { install.ReleaseMutex(); }
                    }
                }
                finally { TryDelete(temp); }
            }
            // Package and manifest are removed. apply.exe is the running image, so it stays until
            // RemoveExpiredDownloads clears the folder after a day.
            TryDelete(Path.Combine(dir, Package)); TryDelete(Path.Combine(dir, "latest.txt")); return 0;
        }
        catch (Exception ex) { if (reportErrors) MessageBox.Show(ErrorText(ex), "Обновление JalnoVan",
            MessageBoxButton.OK, MessageBoxImage.Warning); return 1; }
    }
    /// <summary>
    /// Uppercasing first makes paths that differ only in case give the same id. The uppercase hex
    /// digest is valid in object names and file names.
    /// </summary>
    static string TargetId(string path)
    {
        using (var sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(path.ToUpperInvariant()))).Replace("-", "");
    }
    /// <summary>
    /// Throws when a process with the same image name, other than except, runs from exactly this
    /// path. Processes whose main module can't be read, because access is denied or they have
    /// exited, are skipped.
    /// </summary>
    static void CheckOtherCopies(string path, int except)
    {
        bool foreign = false;
        foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(path)))
            using (process)
            {
                if (process.Id == except) continue;
                try { foreign |= string.Equals(process.MainModule.FileName, path, StringComparison.OrdinalIgnoreCase); }
                catch (System.ComponentModel.Win32Exception) { } catch (InvalidOperationException) { }
            }
        if (foreign) throw new InvalidOperationException("Закройте остальные копии JalnoVan и повторите обновление.");
    }
    /// <summary>
    /// Starts the replaced executable and waits up to 120 × 500 ms (60 s) for its started signal.
    /// It returns true after a confirmed start and deletes the backup. It returns false, keeping
    /// the backup, if the child still runs unconfirmed. An early exit or any exception restores the
    /// backup over destination and rethrows.
    /// </summary>
    static bool Relaunch(string destination, string backup, string id, UpdateRelease release)
    {
        string dir = Path.GetDirectoryName(destination);
        try
        {
            // Created before the child starts so that NotifyStarted in the child can open it.
            using (var started = new EventWaitHandle(false, EventResetMode.ManualReset, EventName(id, "started")))
            using (var child = StartChecked(new ProcessStartInfo(destination, "--synodex-updated " + id) { UseShellExecute = false, WorkingDirectory = dir },
                file => VerifyPackage(file, release)))
            {
                for (int i = 0; i < 120; i++)
                {
                    if (started.WaitOne(500)) { TryDelete(backup); return true; }
                    if (child.HasExited) throw new InvalidOperationException("Новая версия завершилась при запуске. Восстановлена предыдущая версия.");
                }
                // A child that exited after the loop falls through to the throw, and from there to
                // the restore.
                if (!child.HasExited)
                {
                    MessageBox.Show("Запуск пока не подтверждён. Копия предыдущей версии сохранена в " + backup,
                        "Обновление JalnoVan", MessageBoxButton.OK, MessageBoxImage.Information);
                    return false;
                }
            }
            throw new InvalidOperationException("Не удалось открыть новую версию.");
        }
        catch { File.Replace(backup, destination, null); throw; }
    }
    /// <summary>
    /// Runs at startup of a relaunched build. It returns true after setting the helper's started
    /// event, then picks up a recorded resume request. It returns false for any other arguments or
    /// when no helper is waiting.
    /// </summary>
    internal static bool NotifyStarted(string[] args, out string resume)
    {
        resume = "";
        Guid guid;
        if (args.Length != 2 || args[0] != "--synodex-updated" || !Guid.TryParseExact(args[1], "N", out guid)) return false;
        try
        {
            using (var started = EventWaitHandle.OpenExisting(EventName(guid.ToString("N"), "started"))) started.Set();
        }
        catch (WaitHandleCannotBeOpenedException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
        string request = Path.Combine(Cache, guid.ToString("N"), "resume-mod.txt");
        // A request file of at most 16 bytes is read and deleted, so it applies only once. Read
        // errors leave resume empty.
        try { if (File.Exists(request) && new FileInfo(request).Length <= 16) { resume = File.ReadAllText(request); TryDelete(request); } }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
        return true;
    }
    /// <summary>
    /// Deletes a file and ignores I/O and access errors.
    /// </summary>
    static void TryDelete(string file) { try { File.Delete(file); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
    /// <summary>
    /// Deletes only the known file names, then the folder non-recursively, so a folder with any
    /// other content is left in place.
    /// </summary>
    static void Clean(string dir) { foreach (string name in new[] { Package, "latest.txt", "apply.exe", "resume-mod.txt" }) TryDelete(Path.Combine(dir, name));
        try { Directory.Delete(dir, false); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
    /// <summary>
    /// Deletes GUID-named download folders created more than a day ago. Reparse points, at the
    /// cache root or per folder, and non-GUID names are skipped, so nothing outside this layout is
    /// touched. I/O and access errors stop the sweep silently.
    /// </summary>
    static void RemoveExpiredDownloads()
    {
        try
        {
            if (!Directory.Exists(Cache) || (File.GetAttributes(Cache) & FileAttributes.ReparsePoint) != 0) return;
            foreach (DirectoryInfo dir in new DirectoryInfo(Cache).EnumerateDirectories())
            {
                Guid id;
                if (!Guid.TryParseExact(dir.Name, "N", out id) || (dir.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                if (dir.CreationTimeUtc < DateTime.UtcNow.AddDays(-1)) Clean(dir.FullName);
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
    /// <summary>
    /// Maps an exception to a user message. Data and state errors keep their own text; network,
    /// timeout, I/O, access and crypto or image errors get fixed texts; anything else gets a
    /// generic one.
    /// </summary>
    internal static string ErrorText(Exception ex)
    {
        if (ex is WebException || ex is TimeoutException) return "Не удалось связаться с сервером обновлений. Попробуйте ещё раз позже.";
        if (ex is InvalidDataException || ex is InvalidOperationException) return ex.Message;
        if (ex is UnauthorizedAccessException || ex is IOException) return "Не удалось записать обновление. Проверьте свободное место, права на папку и другие запущенные копии лаунчера.";
        if (ex is System.Security.Cryptography.CryptographicException || ex is BadImageFormatException)
            return "Не удалось подтвердить подлинность сборки Synodex.";
        return "Не удалось завершить обновление лаунчера.";
    }
}
}
