/*
 * Downloads and unpacks mod objects with resumable HTTP range requests and reports throttled
 * progress to an IProgress<ModProgress> sink. ModDownload.Get fetches a gzip object into a ".part"
 * file, resuming from its current length, then decompresses it through LocalMod.Verify into the
 * target file. It feeds ModProgressTracker at each step: Stage, StartDownload, Received,
 * StartUnpacking, VerifyBytes. The tracker keeps per-file and overall byte counts and turns them
 * into percent, speed and status snapshots. ModCdnRoute holds two base URIs, ranks them by a
 * caller-supplied probe, and falls back to the other one when a read fails with a network-type
 * error.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace JalnoVan
{
    /// <summary>
    /// Immutable-by-convention snapshot that the tracker builds fresh for every report.
    /// </summary>
    internal sealed class ModProgress
    {
        /// <summary>
        /// Set by Publish to "downloading", "unpacking" or "checking"; every general stage reports
        /// as "checking".
        /// </summary>
        internal string Activity;
        internal string Status { get; set; }
        internal bool Indeterminate { get; set; }
        /// <summary>
        /// Kept at 0 while scanning and at most 99.9 until Completed sets it to exactly 100.
        /// </summary>
        internal double Percent { get; set; }
        internal long ReadyBytes { get; set; }
        internal long TotalBytes { get; set; }
        /// <summary>
        /// Running total of bytes received from the network, including bytes from retried attempts.
        /// </summary>
        internal long NetworkBytes { get; set; }
        internal double BytesPerSecond { get; set; }
        internal double VerificationBytesPerSecond { get; set; }
        /// <summary>
        /// Builds a snapshot with only a status and the indeterminate flag, leaving Percent and
        /// every byte count at zero.
        /// </summary>
        internal static ModProgress Preparing(string status)
        {
            return new ModProgress { Indeterminate = true, Status = status };
        }
    }

    /// <summary>
    /// State machine fed by the scan, download and unpack code; each event updates counters and
    /// then asks Publish to report, subject to its throttle.
    /// </summary>
    internal sealed class ModProgressTracker
    {
        private readonly IProgress<ModProgress> target;
        private readonly long total;
        private readonly Stopwatch clock = Stopwatch.StartNew();
        /// <summary>
        /// Each phase keeps its own rate, so switching phases does not mix download and
        /// verification speeds.
        /// </summary>
        private readonly Rate downloadRate = new Rate(), verificationRate = new Rate();
        private readonly Rate metadataRate = new Rate();
        private ModFile file;
        private Phase phase;
        private string caption;
        /// <summary>
        /// ready sums the sizes of finished files; position and size describe only the current
        /// phase of the current file.
        /// </summary>
        private long ready, network, position, size;
        /// <summary>
        /// Starts far in the past so the first Publish always passes the 160 ms throttle.
        /// </summary>
        private long lastDisplay = -1000L;
        /// <summary>
        /// Highest download fraction seen for the current file, so the overall percent never goes
        /// backwards when a download restarts.
        /// </summary>
        private double peakFraction;
        private bool scanning, metadataOnly, activated, processingBytes, displayingRate;

        private enum Phase
        {
            General,
            Checking,
            Downloading,
            Unpacking
        }

        /// <summary>
        /// A null target is allowed; Publish then returns at once and nothing is reported.
        /// </summary>
        internal ModProgressTracker(IProgress<ModProgress> target, long totalBytes)
        {
            this.target = target;
            total = totalBytes;
        }

        /// <summary>
        /// The scanning flag set here is not cleared by any member of this class, so later reports
        /// stay indeterminate with 0 percent until Completed.
        /// </summary>
        internal void BeginScan(bool metadataOnly = false)
        {
            scanning = true;
            this.metadataOnly = metadataOnly;
            if (metadataOnly)
                metadataRate.Begin();
            Stage(metadataOnly ? "Проверяем список файлов…" : "Проверяем установленный мод…");
        }

        internal void BeginFile(ModFile entry)
        {
            file = entry;
            phase = Phase.Checking;
            size = entry.Size;
            position = 0L;
            peakFraction = 0.0;
            processingBytes = false;
            verificationRate.Begin();
            // In a metadata-only scan every file is reported, because the files-per-second status
            // depends on it; otherwise a report goes out only if nothing has been shown yet.
            if (metadataOnly || lastDisplay < 0L)
                Publish(false);
        }

        internal void VerifyBytes(long bytes)
        {
            // A zero count acts as a restart signal: position and speed sampling start over
            // without publishing.
            if (bytes == 0L)
            {
                position = 0L;
                processingBytes = false;
                verificationRate.Begin();
                return;
            }
            processingBytes = true;
            verificationRate.Add(bytes);
            position += bytes;
            Publish(false);
        }

        internal void StartDownload(long offset, long compressedSize)
        {
            phase = Phase.Downloading;
            // Position starts at the resume offset so already saved bytes count; size can be -1
            // when the length is unknown, and Publish then skips the fraction update.
            position = offset;
            size = compressedSize;
            processingBytes = false;
            downloadRate.Begin();
            Publish(false);
        }

        internal void Received(int bytes)
        {
            network += bytes;
            position += bytes;
            processingBytes = true;
            downloadRate.Add(bytes);
            Publish(false);
        }

        internal void StartUnpacking()
        {
            phase = Phase.Unpacking;
            position = 0L;
            // Dereferences file, so it must follow BeginFile and precede FileReady.
            size = file.Size;
            processingBytes = false;
            verificationRate.Begin();
            // Forced when a speed was on screen, so the new status replaces it at once instead of
            // waiting out the throttle.
            Publish(displayingRate);
        }

        /// <summary>
        /// Must be called once per BeginFile; a second call finds file null and throws.
        /// </summary>
        internal void FileReady()
        {
            ready += file.Size;
            file = null;
            peakFraction = 0.0;
            if (metadataOnly)
            {
                metadataRate.Add(1L);
                Publish(false);
            }
        }

        internal void Stage(string status)
        {
            phase = Phase.General;
            caption = status;
            processingBytes = false;
            Publish(displayingRate);
        }

        /// <summary>
        /// Forces a final report with ready equal to the total, so Percent reads 100 whatever the
        /// earlier counts were.
        /// </summary>
        internal void Completed()
        {
            phase = Phase.General;
            caption = "Мод готов к запуску.";
            activated = true;
            file = null;
            ready = total;
            processingBytes = false;
            Publish(true);
        }

        /// <summary>
        /// A zero speed yields just the label with an ellipsis; tiny positive speeds show "&lt;
        /// 0,01" so a stalled transfer still shows a rate.
        /// </summary>
        private static string WithSpeed(string label, double speed, string unit)
        {
            if (speed <= 0.0)
                return label + "…";
            return label + " · " + (speed < 0.01 ? "< 0,01" : speed.ToString("0.##")) + " " + unit;
        }

        /// <summary>
        /// Sliding rate meter: units are accumulated until at least a quarter second of measured
        /// time exists, then converted to units per second.
        /// </summary>
        private sealed class Rate
        {
            private long lastTick, ticks, units;
            internal double Value { get; private set; }

            internal void Begin()
            {
                long now = Stopwatch.GetTimestamp();
                // After more than two seconds idle, old samples are dropped; a shorter pause keeps
                // the last Value, so the display does not fall to zero between files.
                if (now - lastTick > 2L * Stopwatch.Frequency)
                {
                    ticks = 0L;
                    units = 0L;
                    Value = 0.0;
                }
                lastTick = now;
            }

            internal void Add(long amount)
            {
                long now = Stopwatch.GetTimestamp();
                ticks += now - lastTick;
                lastTick = now;
                units += amount;
                // Example: 3 MiB added over 0.3 s exceeds the 0.25 s window, giving Value = 3 MiB
                // / 0.3 s = 10 MiB/s, and the counters restart.
                if (ticks < Stopwatch.Frequency / 4L)
                    return;
                Value = (double)units * Stopwatch.Frequency / ticks;
                ticks = 0L;
                units = 0L;
            }
        }

        private void Publish(bool force)
        {
            if (target == null)
                return;
            // Updated before the throttle check so no progress is lost from skipped reports.
            if (phase == Phase.Downloading && size > 0L)
                peakFraction = Math.Max(peakFraction, Math.Min(1.0, (double)position / size));
            long now = clock.ElapsedMilliseconds;
            // Reports are limited to one per 160 ms unless forced.
            if (!force && now - lastDisplay < 160L)
                return;
            lastDisplay = now;
            // Example: ready 40 MB, current file 10 MB at peak fraction 0.5, total 100 MB gives
            // overall 45 MB and Percent 45.
            double overall = ready + (file == null ? 0.0 : file.Size * peakFraction);
            double percent = activated ? 100.0 : scanning ? 0.0 :
                Math.Min(99.9, 100.0 * overall / Math.Max(1L, total));
            string status = caption;
            // Speeds are reported only while bytes are flowing in the matching phase; otherwise 0,
            // which makes WithSpeed show just the label.
            double download = phase == Phase.Downloading && processingBytes ? downloadRate.Value : 0.0;
            double verify = (phase == Phase.Checking || phase == Phase.Unpacking) && processingBytes ?
                verificationRate.Value : 0.0;
            if (phase == Phase.Downloading)
                status = WithSpeed("Загрузка", download * 8.0 / 1e6, "Мбит/с");
            else if (phase == Phase.Unpacking)
                status = WithSpeed("Распаковка и проверка", verify / (1024.0 * 1024.0), "МиБ/с");
            else if (phase == Phase.Checking && !metadataOnly)
                status = WithSpeed("Проверка", verify / (1024.0 * 1024.0), "МиБ/с");
            else if (phase == Phase.Checking)
                status = metadataRate.Value > 0.0 ?
                    "Проверка списка · " + metadataRate.Value.ToString("0.#") + " файлов/с" :
                    "Проверяем список файлов…";
            // Remembered so the next Stage or StartUnpacking can force a report over a visible
            // rate.
            displayingRate = download > 0.0 || verify > 0.0 ||
                (phase == Phase.Checking && metadataOnly && metadataRate.Value > 0.0);
            target.Report(new ModProgress {
                Activity = phase == Phase.Downloading ? "downloading" :
                    phase == Phase.Unpacking ? "unpacking" : "checking",
                Status = status,
                Percent = percent,
                Indeterminate = scanning && !activated,
                ReadyBytes = ready,
                TotalBytes = total,
                NetworkBytes = network,
                BytesPerSecond = download,
                VerificationBytesPerSecond = verify
            });
        }
    }

    internal static class ModDownload
    {
        /// <summary>
        /// Makes up to two attempts; only a verification failure (InvalidDataException during
        /// unpacking) leads to a second, fresh attempt, and other errors propagate.
        /// </summary>
        internal static void Get(Uri origin, string parts, string target, ModFile file,
            CancellationToken token, ModProgressTracker progress = null)
        {
            string part = Path.Combine(parts, file.Hash + ".gz.part");
            LocalMod.CheckPath(part);
            // Ceiling for the compressed object: size plus 1 % plus 1 MiB, e.g. 50,000,000 gives
            // 51,548,576 bytes.
            long limit = file.Size + file.Size / 100L + 1048576L;
            Uri uri = new Uri(origin, "objects/" + file.Hash + ".gz");
            for (int attempt = 0; attempt < 2; attempt++)
            {
                token.ThrowIfCancellationRequested();
                // The existing partial file length is the resume point; a partial file already
                // past the ceiling is discarded.
                long offset = File.Exists(part) ? new FileInfo(part).Length : 0L;
                if (offset > limit)
                {
                    File.Delete(part);
                    offset = 0L;
                }
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
                request.AllowAutoRedirect = false;
                request.AutomaticDecompression = DecompressionMethods.None; // Сохраняем gz-объект.
                request.Timeout = request.ReadWriteTimeout = 30000;
                request.UserAgent = "JalnoVan/" + typeof(LocalMod).Assembly.GetName().Version;
                if (offset > 0L)
                    request.AddRange(offset);
                if (progress != null)
                    progress.Stage("Подключаемся к CDN…");
                // Cancellation aborts the blocking request; the catch blocks then recheck the
                // token so cancellation surfaces as OperationCanceledException.
                using (token.Register(request.Abort))
                {
                try
                {
                    using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                    {
                        if (response.StatusCode == HttpStatusCode.OK)
                        {
                            // A full 200 response means the server ignored the range, so the
                            // partial file is overwritten from the start.
                            offset = 0L;
                        }
                        else if (response.StatusCode != HttpStatusCode.PartialContent ||
                            !GoodRange(response, offset, limit))
                        {
                            throw new InvalidDataException("Сервер вернул неожиданный диапазон загрузки.");
                        }
                        if (response.ContentLength > limit - offset)
                            throw new InvalidDataException("Превышен размер загрузки.");
                        // Total compressed length for progress, or -1 when the server sends no
                        // length.
                        long total = response.ContentLength < 0L ? -1L : offset + response.ContentLength;
                        if (progress != null)
                            progress.StartDownload(offset, total);
                        using (FileStream output = new FileStream(part,
                            offset == 0L ? FileMode.Create : FileMode.Append,
                            FileAccess.Write, FileShare.None))
                        using (Stream input = response.GetResponseStream())
                        {
                            byte[] buffer = new byte[131072];
                            long received = 0L;
                            int read;
                            while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                token.ThrowIfCancellationRequested();
                                received += read;
                                // Guards against a body larger than declared or missing a length.
                                if (received > limit - offset)
                                    throw new InvalidDataException("Превышен размер загрузки.");
                                output.Write(buffer, 0, read);
                                if (progress != null)
                                    progress.Received(read);
                            }
                            if (response.ContentLength >= 0L && response.ContentLength != received)
                                throw new EndOfStreamException("Загрузка прервалась. Её можно продолжить.");
                        }
                    }
                }
                catch (WebException caught)
                {
                    token.ThrowIfCancellationRequested();
                    using (HttpWebResponse response = caught.Response as HttpWebResponse)
                    {
                        // A 416 on a resumed request is swallowed and the existing partial file
                        // goes straight to unpacking; verification then decides if it was
                        // complete.
                        if (offset == 0L || response == null ||
                            response.StatusCode != HttpStatusCode.RequestedRangeNotSatisfiable)
                            throw;
                    }
                }
                catch (IOException)
                {
                    token.ThrowIfCancellationRequested();
                    throw;
                }
                }
                token.ThrowIfCancellationRequested();
                if (progress != null)
                    progress.StartUnpacking();
                try
                {
                    using (FileStream raw = File.OpenRead(part))
                    using (GZipStream gzip = new GZipStream(raw, CompressionMode.Decompress))
                    using (FileStream result = File.Create(target))
                    {
                        // Verification progress goes to VerifyBytes only when a tracker exists.
                        Action<long> onBytes = progress == null ? (Action<long>)null : progress.VerifyBytes;
                        if (!LocalMod.Verify(gzip, result, file, token, onBytes))
                            throw new InvalidDataException("Не удалось проверить скачанные данные. Повторите загрузку.");
                    }
                }
                catch (InvalidDataException)
                {
                    // A corrupt partial file is removed so the retry downloads from byte 0; on the
                    // second attempt the error is rethrown.
                    File.Delete(part);
                    if (attempt == 1)
                        throw;
                    continue;
                }
                File.Delete(part);
                return;
            }
        }

        /// <summary>
        /// Accepts only "bytes offset-last/complete" where the range starts exactly at the resume
        /// offset and ends at the last byte of an object within the ceiling.
        /// </summary>
        private static bool GoodRange(HttpWebResponse response, long offset, long limit)
        {
            string range = response.Headers[HttpResponseHeader.ContentRange] ?? "";
            string prefix = "bytes " + offset.ToString(CultureInfo.InvariantCulture) + "-";
            if (!range.StartsWith(prefix, StringComparison.Ordinal))
                return false;
            string[] value = range.Substring(prefix.Length).Split('/');
            long first;
            long complete;
            // Example: offset 1000, header "bytes 1000-4999/5000" parses to 4999 and 5000; 4999
            // equals 5000-1, and a known ContentLength must be 4000.
            return value.Length == 2 &&
                long.TryParse(value[0], NumberStyles.None, CultureInfo.InvariantCulture, out first) &&
                long.TryParse(value[1], NumberStyles.None, CultureInfo.InvariantCulture, out complete) &&
                complete <= limit && offset <= first && first == complete - 1L &&
                (response.ContentLength < 0L || response.ContentLength == complete - offset);
        }
    }

    /// <summary>
    /// Two base URIs where current is used first; the fields swap whenever the other one proves
    /// faster or is the one that works.
    /// </summary>
    internal sealed class ModCdnRoute
    {
        private Uri current, alternate;
        internal ModCdnRoute(Uri primary, Uri reserve)
        {
            current = primary;
            alternate = reserve;
        }

        /// <summary>
        /// A probe failure counts as 0; on a tie current stays put, and the better score is
        /// returned.
        /// </summary>
        internal double SelectFastest(CancellationToken token, Func<Uri, double> probe)
        {
            double first = Probe(current, token, probe), second = Probe(alternate, token, probe);
            if (second > first)
            {
                Uri swap = current;
                current = alternate;
                alternate = swap;
            }
            return Math.Max(first, second);
        }

        /// <summary>
        /// Only the listed network and data exceptions become 0; any other exception from the probe
        /// propagates.
        /// </summary>
        private static double Probe(Uri endpoint, CancellationToken token, Func<Uri, double> probe)
        {
            token.ThrowIfCancellationRequested();
            try
            {
                return probe(endpoint);
            }
            catch (WebException) { }
            catch (IOException) { }
            catch (InvalidDataException) { }
            catch (TimeoutException) { }
            token.ThrowIfCancellationRequested();
            return 0.0;
        }

        /// <summary>
        /// Tries current once; on a network-type failure it retries on alternate and, only if that
        /// succeeds, makes alternate the new current.
        /// </summary>
        internal T Run<T>(CancellationToken token, Func<Uri, T> read)
        {
            token.ThrowIfCancellationRequested();
            try
            {
                return read(current);
            }
            catch (WebException) { }
            catch (TimeoutException) { }
            catch (EndOfStreamException) { }
            catch (IOException caught)
            {
                // Other IOExceptions are rethrown unless their inner exception is a socket or web
                // error.
                if (!(caught.InnerException is SocketException) &&
                    !(caught.InnerException is WebException))
                    throw;
            }
            token.ThrowIfCancellationRequested();
            // Any failure here propagates and the order stays unchanged.
            T value = read(alternate);
            Uri swap = current;
            current = alternate;
            alternate = swap;
            return value;
        }
    }
}
