/*
 * Fetches a list of items over HTTP range requests. Each chunk is written at its offset in a
 * per-item .part file, finished chunks are recorded in a .chunks map, and each file is hashed
 * before it is moved into place. DownloadAsync skips items whose destination already hashes
 * correctly and queues every pending chunk. Worker tasks then call FetchAsync and
 * FileState.MarkDone, and a file is completed when its last chunk lands. FetchAsync retries each
 * chunk and, after repeated unavailability, asks the optional Fallback to switch to a mirror.
 * MonitorPrimaryAsync runs alongside and switches when the primary is slow and a probed mirror is
 * clearly faster.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;

namespace CalreTra.App.Services;

// Downloads one or more remote files in concurrently-fetched 8 MiB chunks.
//
// Every chunk of every item enters one shared work queue drained by a fixed
// pool of connections, so a directory of hundreds of small files keeps every
// connection busy until the last chunk instead of idling on a per-file wave
// barrier. Each file gets its own random-access .part file: concurrent chunks
// of different files can never touch the same handle or seek position.
//
// The download is resumable. Every finished chunk is recorded in a small bitmap
// file beside the partial download, so launching the app again continues where
// it left off instead of starting over. Bytes are written to a temporary file
// and only replace their destination once the whole file has been hashed
// against its expected checksum, so a killed process can never leave a
// truncated file that passes for complete.
internal sealed class ChunkedDownloader
{
    /// <summary>
    /// Chunk index times this gives the byte offset, so a 20 MiB file splits into chunks of 8, 8
    /// and 4 MiB. FileState.Open discards a map whose length no longer matches the chunk count this
    /// produces.
    /// </summary>
    internal const long ChunkSize = 8L * 1024 * 1024;

    /// <summary>
    /// Total tries per chunk, so there are up to seven backoff delays before the final error is
    /// rethrown.
    /// </summary>
    private const int Attempts = 8;
    /// <summary>
    /// Failover is requested exactly on the third failure of a chunk, not on later ones.
    /// </summary>
    private const int FailoverAfter = 3;
    /// <summary>
    /// Serves both as the probe download length and as the pending-byte threshold below which
    /// monitoring does not start or stops.
    /// </summary>
    private const int ProbeBytes = 512 * 1024;
    /// <summary>
    /// A speed window whose primary rate falls under this counts as slow.
    /// </summary>
    private const int MinimumBytesPerSecond = 1024 * 1024;
    /// <summary>
    /// A mirror must at least reach this rate, whatever the primary does.
    /// </summary>
    private const int MinimumMirrorBytesPerSecond = 256 * 1024;

    private readonly HttpClient _http;
    /// <summary>
    /// Worker count. DownloadAsync runs at least one worker, even if zero or a negative value is
    /// passed.
    /// </summary>
    private readonly int _connections;
    private readonly TimeSpan _stall;
    private readonly TimeSpan _slow;
    private readonly TimeSpan _speedWindow;

    // Bytes already downloaded and verified for an item, counted from its
    // completion map. Used when relaying progress so a resumed download does
    // not restart the progress bar from zero.
    internal static long DoneBytes(string path, long size)
    {
        // An existing destination counts as complete without being hashed.
        if (File.Exists(path))
        {
            return size;
        }

        string map = path + ".chunks";
        if (!File.Exists(map))
        {
            return 0;
        }

        try
        {
            // Byte i of the map is 1 when chunk i is done, and any other value counts as pending.
            // Example: size 20 MiB with map [1,0,1] gives 8 + 4 = 12 MiB.
            byte[] done = File.ReadAllBytes(map);
            long bytes = 0;
            for (int chunk = 0; chunk < done.Length; chunk++)
            {
                if (done[chunk] == 1)
                {
                    // The last chunk may be shorter.
                    bytes += Math.Min(ChunkSize, size - chunk * ChunkSize);
                }
            }

            // A map sized for another file length can give a negative or oversized sum, so the
            // result is kept within 0..size.
            return Math.Clamp(bytes, 0, size);
        }
        catch (IOException)
        {
            // A map that cannot be read counts as no progress.
            return 0;
        }
    }

    public ChunkedDownloader(
        HttpClient http,
        int connections,
        TimeSpan? stall = null,
        TimeSpan? slow = null,
        TimeSpan? speedWindow = null)
    {
        _http = http;
        _connections = connections;
        // The stall limit applies to each single read of a response body, not to the whole chunk.
        _stall = stall ?? TimeSpan.FromSeconds(20);
        _slow = slow ?? TimeSpan.FromMinutes(2);
        _speedWindow = speedWindow ?? TimeSpan.FromSeconds(5);
    }

    public async Task DownloadAsync(
        IReadOnlyList<Item> items, CancellationToken cancellation, Fallback? fallback = null)
    {
        // Every FileState opened here holds a .part handle, which the outer finally releases
        // whatever happens.
        var files = new List<FileState>();
        try
        {
            foreach (Item item in items)
            {
                cancellation.ThrowIfCancellationRequested();
                if (File.Exists(item.Path))
                {
                    if (new FileInfo(item.Path).Length == item.Size)
                    {
                        await using FileStream check = new(
                            item.Path, FileMode.Open, FileAccess.Read,
                            FileShare.Read, 1 << 20, true);
                        // Convert.ToHexString yields uppercase hex and string equality is ordinal,
                        // so Item.Sha256 must be uppercase to match.
                        if (Convert.ToHexString(
                            await SHA256.HashDataAsync(check, cancellation)) == item.Sha256)
                        {
                            // Progress takes byte increments, so a verified file reports its full
                            // size in one call.
                            item.Progress(item.Size);
                            continue;
                        }
                    }

                    // A destination of the wrong size or hash is discarded together with any
                    // partial state, and the item is then downloaded from scratch.
                    File.Delete(item.Path);
                    File.Delete(item.Path + ".part");
                    File.Delete(item.Path + ".chunks");
                }

                // Open reports the bytes already recorded in a reused map as starting progress.
                files.Add(FileState.Open(item));
            }

            // Chunks are queued file by file in index order, and each worker takes the next one
            // regardless of which file it belongs to.
            var queue = new Queue<(FileState File, int Chunk)>(
                files.SelectMany(
                    file => file.Pending().Select(chunk => (File: file, Chunk: chunk))));
            var gate = new object();
            // Pending bytes are computed only when a fallback is given. They decide whether
            // monitoring is worthwhile and when it can stop.
            long bytes = fallback == null ? 0 : queue.Sum(
                next => Math.Min(ChunkSize, next.File.Item.Size - (long)next.Chunk * ChunkSize));
            // Example: a single pending 300 KiB chunk is at or under the 512 KiB probe size, so
            // neither speed tracking nor the monitor runs.
            PrimarySpeed? speed = fallback != null && bytes > ProbeBytes
                ? new PrimarySpeed()
                : null;
            using CancellationTokenSource stopMonitor =
                CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            // The largest file with pending chunks is used as the probe sample. The queue cannot
            // be empty here, because bytes exceeded ProbeBytes.
            Task monitor = speed == null
                ? Task.CompletedTask
                : MonitorPrimaryAsync(
                    speed, fallback!, queue.MaxBy(next => next.File.Item.Size)!.File.Item,
                    bytes, stopMonitor.Token);

            try
            {
                // Each worker loops: it dequeues under gate, fetches the chunk, and records it. If
                // that was the file's last pending chunk, it also hashes and moves the file. A
                // chunk that exhausts its attempts throws out of its worker, and WhenAll rethrows
                // once every other worker has drained the queue or failed.
                await Task.WhenAll(
                    Enumerable.Range(0, Math.Max(1, _connections))
                        .Select(_ => Task.Run(async () =>
                        {
                            while (true)
                            {
                                (FileState File, int Chunk) next;
                                lock (gate)
                                {
                                    if (!queue.TryDequeue(out next))
                                    {
                                        return;
                                    }
                                }

                                await FetchAsync(
                                    next.File, next.Chunk, fallback, speed, cancellation);
                                // MarkDone returns true for exactly one chunk of a file: the one
                                // that brings its pending count to zero.
                                if (next.File.MarkDone(next.Chunk))
                                {
                                    await next.File.CompleteAsync(cancellation);
                                }
                            }
                        }, cancellation)));
            }
            finally
            {
                // The monitor is stopped whether the workers succeeded or threw. It is then
                // awaited so it does not outlive the download.
                stopMonitor.Cancel();
                await monitor;
            }

            // Files whose map was already fully done on open had no queued chunks, so MarkDone
            // never completed them; they are hashed and moved here.
            foreach (FileState file in files.Where(file => !file.Completed))
            {
                await file.CompleteAsync(cancellation);
            }
        }
        finally
        {
            foreach (FileState file in files)
            {
                // Files already completed get their handle disposed a second time, which
                // SafeFileHandle tolerates.
                file.Dispose();
            }
        }
    }

    private async Task FetchAsync(
        FileState file,
        int chunk,
        Fallback? fallback,
        PrimarySpeed? speed,
        CancellationToken cancellation)
    {
        // Example: chunk 2 of a 20 MiB file starts at 16 MiB and has length min(8, 20 - 16) = 4
        // MiB.
        long start = chunk * ChunkSize;
        long length = Math.Min(ChunkSize, file.Item.Size - start);
        Exception? last = null;
        int failures = 0;
        // A retry starts the chunk again from its beginning, so only bytes past the furthest point
        // already reported are reported again.
        long reported = start;
        for (int attempt = 0; attempt < Attempts; attempt++)
        {
            // The source is re-read on each attempt, so a mirror activated by this worker or any
            // other takes effect on the next try.
            Uri source = fallback?.ActiveFor(file.Item.Source) ?? file.Item.Source;
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, source);
                request.Headers.Add("Want-Digest", "SHA-256");
                // HTTP ranges are inclusive at both ends, hence the minus one.
                request.Headers.Range = new RangeHeaderValue(start, start + length - 1);

                using var response = await _http.SendAsync(
                    request, HttpCompletionOption.ResponseHeadersRead, cancellation);
                // A URL that differs from the item's own source is a mirror, and a mirror must
                // answer with a partial response.
                ValidateResponse(response, start, length, file.Item.Size, source != file.Item.Source);
                await using Stream stream = await response.Content.ReadAsStreamAsync(cancellation);
                byte[] buffer = new byte[1 << 20];
                long position = start;
                long remaining = length;
                while (remaining > 0)
                {
                    // A fresh timer is started for each read. A body that delivers nothing for the
                    // stall period is cancelled and retried, while a slow but steady one is left
                    // alone.
                    using var read = new CancellationTokenSource(_stall);
                    using var token = CancellationTokenSource.CreateLinkedTokenSource(
                        cancellation, read.Token);
                    int count = (int)Math.Min(buffer.Length, remaining);
                    int received = await stream.ReadAsync(
                        buffer.AsMemory(0, count), token.Token);
                    // A zero-byte read before the range is filled means the connection closed
                    // early.
                    if (received == 0)
                    {
                        throw new HttpRequestException(
                            "The download server ended the file range early.");
                    }

                    // Bytes go straight to their offset in the .part file, so chunks can finish in
                    // any order.
                    await file.WriteAsync(position, buffer.AsMemory(0, received), cancellation);
                    position += received;
                    remaining -= received;
                    // Example: a chunk starting at 8 MiB fails after 3 MiB, leaving reported at 11
                    // MiB. The retry rewrites those bytes but reports progress only beyond 11 MiB.
                    if (position > reported)
                    {
                        file.Item.Progress(position - reported);
                        reported = position;
                    }
                    // Every received byte counts toward the measured rate, including bytes fetched
                    // again on a retry.
                    speed?.Record(received);
                }

                return;
            }
            catch (Exception error) when (
                error is HttpRequestException or
                IOException or
                TaskCanceledException or
                OperationCanceledException &&
                !cancellation.IsCancellationRequested)
            {
                last = error;
                // Only an error that looks like unavailability can trigger failover. ActivateAsync
                // does nothing when the resolver yields null or the primary root itself.
                if (++failures == FailoverAfter &&
                    fallback != null &&
                    IsUnavailable(error))
                {
                    await fallback.ActivateAsync();
                }

                // The last attempt skips the delay and falls through to rethrow the final error.
                // Earlier attempts wait 1 to 2 seconds after attempt 0, 8 to 9 after attempt 3,
                // and 16 to 17 from attempt 4 on.
                if (attempt == Attempts - 1)
                {
                    break;
                }

                // Backoff is 2^attempt seconds with the exponent capped at 4, plus up to one
                // second of jitter.
                await Task.Delay(
                    TimeSpan.FromSeconds(Math.Min(
                        30,
                        (1 << Math.Min(attempt, 4)) +
                        Random.Shared.NextDouble())),
                    cancellation);
            }
        }

        // This is reached only after every attempt failed with a retryable error, so last is set.
        throw last!;
    }

    private static void ValidateResponse(
        HttpResponseMessage response,
        long start,
        long length,
        long total,
        bool mirror)
    {
        // Non-success statuses throw an HttpRequestException that carries the status code, which
        // IsUnavailable inspects.
        response.EnsureSuccessStatusCode();
        ContentRangeHeaderValue? range = response.Content.Headers.ContentRange;
        // A 206 must describe exactly the requested bytes of a file of the expected total. For
        // chunk 1 of a 20 MiB file that is bytes 8388608-16777215/20971520.
        if (response.StatusCode == HttpStatusCode.PartialContent)
        {
            if (range?.Unit != "bytes" ||
                range.From != start ||
                range.To != start + length - 1 ||
                range.Length != total)
            {
                throw new HttpRequestException(
                    "The download server returned an invalid file range.");
            }
        }
        else if (mirror ||
                 response.StatusCode != HttpStatusCode.OK ||
                 start != 0 ||
                 length != total)
        {
            // A full-body answer is accepted only as a 200 from the primary, and only when the
            // requested range is the whole file, as for a file that fits in one chunk. Otherwise
            // the whole body would be written at a chunk offset.
            throw new HttpRequestException(
                "The download server does not support continuing downloads.");
        }

        // When Content-Length is sent it must equal the chunk length. When it is absent, the read
        // loop's early-end check still applies.
        if (response.Content.Headers.ContentLength is { } received && received != length)
        {
            throw new HttpRequestException(
                "The download server returned an invalid response length.");
        }
    }

    private async Task MonitorPrimaryAsync(
        PrimarySpeed speed, Fallback fallback, Item sample, long pending, CancellationToken cancellation)
    {
        // The cutover token ends monitoring as soon as any mirror is activated, including through
        // FetchAsync's failover.
        using var monitoring = CancellationTokenSource.CreateLinkedTokenSource(
            cancellation, fallback.PrimaryCutover);
        CancellationToken token = monitoring.Token;
        long last = System.Diagnostics.Stopwatch.GetTimestamp();
        long lastBytes = 0;
        double slowRate = 0;
        int slowWindows = 0;
        try
        {
            while (true)
            {
                await Task.Delay(_speedWindow, token);
                long now = System.Diagnostics.Stopwatch.GetTimestamp();
                long recorded = speed.Bytes;
                // The rate is measured over the time that actually elapsed, which can be longer
                // than the speed window.
                double rate = (recorded - lastBytes) /
                              System.Diagnostics.Stopwatch.GetElapsedTime(last, now).TotalSeconds;
                last = now;
                lastBytes = recorded;
                // Monitoring ends once at most ProbeBytes remain unrecorded, so no switch is
                // attempted that late.
                if (pending - recorded <= ProbeBytes)
                {
                    return;
                }

                if (rate >= MinimumBytesPerSecond)
                {
                    slowWindows = 0;
                    slowRate = 0;
                    continue;
                }

                // Example: windows at 600 and then 400 KiB/s are two slow windows in a row, with
                // slowRate 600 KiB/s, and they trigger a probe.
                slowRate = Math.Max(slowRate, rate);
                if (++slowWindows < 2)
                {
                    continue;
                }

                // The resolver runs once per Fallback. Null, or the primary root itself, means
                // there is no mirror, and monitoring ends.
                Uri? root = await fallback.ResolveAsync(token);
                if (root == null)
                {
                    return;
                }

                // Primary progress during the probe is measured separately, so a primary that has
                // recovered is not abandoned.
                long probeStarted = System.Diagnostics.Stopwatch.GetTimestamp();
                long probeStartBytes = speed.Bytes;
                double mirrorRate;
                try
                {
                    mirrorRate = await ProbeMirrorAsync(
                        fallback.AtMirror(root, sample.Source), sample.Size, token);
                }
                catch (Exception error) when (
                    error is HttpRequestException or IOException or
                    OperationCanceledException && !token.IsCancellationRequested)
                {
                    // A mirror that fails its probe loses it; the primary download goes on.
                    mirrorRate = 0;
                }
                // Example: with slowRate 600 KiB/s and 700 KiB/s on the primary during the probe,
                // the mirror must reach 1.5 × 700 = 1050 KiB/s.
                double primaryRate = (speed.Bytes - probeStartBytes) /
                                     System.Diagnostics.Stopwatch.GetElapsedTime(probeStarted).TotalSeconds;
                // The mirror must reach at least 256 KiB/s and 1.5 times the better primary rate.
                if (mirrorRate >= Math.Max(
                    MinimumMirrorBytesPerSecond, 1.5 * Math.Max(slowRate, primaryRate)))
                {
                    // Cancellation or a cutover that arrives during the probe ends monitoring here
                    // without activating this root.
                    token.ThrowIfCancellationRequested();
                    fallback.Activate(root);
                    return;
                }

                // A mirror that loses the comparison resets the counters, so two more slow windows
                // are needed before probing again.
                slowWindows = 0;
                slowRate = 0;
                last = System.Diagnostics.Stopwatch.GetTimestamp();
                lastBytes = speed.Bytes;
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
    }

    private async Task<double> ProbeMirrorAsync(Uri mirror, long size, CancellationToken cancellation)
    {
        // The probe fetches min(512 KiB, size) bytes from the start of the sample file and
        // discards them.
        long length = Math.Min(ProbeBytes, size);
        using var request = new HttpRequestMessage(HttpMethod.Get, mirror);
        request.Headers.Range = new RangeHeaderValue(0, length - 1);
        using var response = await _http.SendAsync(
            request, HttpCompletionOption.ResponseHeadersRead, cancellation);
        // Passing mirror as true requires a 206, so a mirror that ignores Range fails the probe.
        ValidateResponse(response, 0, length, size, true);
        await using Stream stream = await response.Content.ReadAsStreamAsync(cancellation);
        byte[] buffer = new byte[1 << 20];
        long remaining = length;
        long received = 0;
        // Timing starts after the headers arrive, so connection setup and response latency are
        // excluded from the rate.
        long started = System.Diagnostics.Stopwatch.GetTimestamp();
        while (remaining > 0)
        {
            // This is the same per-read stall limit as for chunks. Because the monitor's token is
            // not cancelled, a stall counts as a failed probe.
            using var read = new CancellationTokenSource(_stall);
            using var token = CancellationTokenSource.CreateLinkedTokenSource(
                cancellation, read.Token);
            int count = (int)Math.Min(buffer.Length, remaining);
            int part = await stream.ReadAsync(buffer.AsMemory(0, count), token.Token);
            if (part == 0)
            {
                throw new HttpRequestException(
                    "The mirror ended its test file range early.");
            }

            remaining -= part;
            received += part;
        }

        return received / System.Diagnostics.Stopwatch.GetElapsedTime(started).TotalSeconds;
    }

    private static bool IsUnavailable(Exception error)
    {
        // Non-HTTP errors such as I/O failures and stalls count as unavailable, as do HTTP errors
        // without a status, 5xx, 404, 408, 410 and 429. Other statuses, such as 403, do not
        // trigger failover.
        return error is not HttpRequestException request ||
            !request.StatusCode.HasValue ||
            (int)request.StatusCode.Value >= 500 ||
            request.StatusCode.Value is
                HttpStatusCode.NotFound or HttpStatusCode.RequestTimeout or
                HttpStatusCode.Gone or HttpStatusCode.TooManyRequests;
    }

    /// <summary>
    /// Progress receives byte increments, not running totals, and may be called from several
    /// workers at once.
    /// </summary>
    internal sealed record Item(Uri Source, string Path, long Size, string Sha256, Action<long> Progress);

    /// <summary>
    /// Holds the primary root, a mirror resolver that runs lazily, and the mirror root that all
    /// workers switch to once one is activated; the cutover token signals that switch.
    /// </summary>
    internal sealed class Fallback : IDisposable
    {
        private Uri _primaryRoot;
        private readonly Lazy<Task<Uri?>> _resolve;
        private readonly CancellationTokenSource _primaryCutover;
        private Uri? _activeRoot;

        public Fallback(Uri primaryRoot, Func<Task<Uri?>> resolve)
        {
            _primaryRoot = primaryRoot;
            // Lazy with its default thread safety runs the resolver at most once, and every caller
            // awaits the same task, including any failure it ends with.
            _resolve = new(resolve);
            _primaryCutover = new();
        }

        public CancellationToken PrimaryCutover => _primaryCutover.Token;

        public Uri? ActiveFor(Uri primary)
        {
            // The volatile read pairs with the interlocked write in Activate, so workers observe
            // the switch.
            return Volatile.Read(ref _activeRoot) is { } root ? AtMirror(root, primary) : null;
        }

        public async Task<Uri?> ResolveAsync(CancellationToken cancellation)
        {
            Uri? root = await _resolve.Value.WaitAsync(cancellation).ConfigureAwait(false);
            // A resolver that returns the primary root itself counts as having no mirror.
            return root == _primaryRoot ? null : root;
        }

        public Uri AtMirror(Uri root, Uri primary)
        {
            // Rebases a primary URL onto another root, keeping its path relative to the primary
            // root.
            return new Uri(root, _primaryRoot.MakeRelativeUri(primary));
        }

        public async Task ActivateAsync()
        {
            // No cancellation is passed, so a resolver already in progress is awaited to
            // completion.
            Uri? root = await ResolveAsync(CancellationToken.None).ConfigureAwait(false);
            if (root != null)
            {
                Activate(root);
            }
        }

        public void Activate(Uri root)
        {
            // Only the first root passed in sticks, and the cutover is signalled once; later calls
            // change nothing.
            if (Interlocked.CompareExchange(ref _activeRoot, root, null) == null)
            {
                _primaryCutover.Cancel();
            }
        }

        public void Dispose()
        {
            _primaryCutover.Dispose();
        }
    }

    /// <summary>
    /// A byte counter written by every worker and read by the monitor, using interlocked operations
    /// so 64-bit updates stay atomic.
    /// </summary>
    private sealed class PrimarySpeed
    {
        private long _bytes;

        public long Bytes => Interlocked.Read(ref _bytes);

        public void Record(int bytes)
        {
            Interlocked.Add(ref _bytes, bytes);
        }
    }

    // One destination's partial file and completion map. The partial file is a
    // random-access handle so concurrently-arriving chunks can be written at
    // their offsets in any order.
    private sealed class FileState : IDisposable
    {
        private readonly Microsoft.Win32.SafeHandles.SafeFileHandle _handle;
        private readonly byte[] _done;
        private readonly object _gate = new();
        /// <summary>
        /// Count of chunks not yet done. It reaches zero in exactly one MarkDone call.
        /// </summary>
        private int _remaining;

        private FileState(Item item, Microsoft.Win32.SafeHandles.SafeFileHandle handle, byte[] done)
        {
            Item = item;
            _handle = handle;
            _done = done;
            _remaining = done.Count(value => value != 1);
        }

        public Item Item { get; }
        public bool Completed { get; private set; }
        private string Part => Item.Path + ".part";
        private string Map => Item.Path + ".chunks";

        public static FileState Open(Item item)
        {
            // The destination folder is created first, because the .part and .chunks files live
            // beside the destination.
            Directory.CreateDirectory(Path.GetDirectoryName(item.Path)!);
            // Ceiling division with a minimum of one, so an empty file still has one chunk; 20 MiB
            // gives 3 chunks.
            var chunks = (int)Math.Max(1, (item.Size + ChunkSize - 1) / ChunkSize);
            string part = item.Path + ".part";
            string map = item.Path + ".chunks";
            // A map is reused only when its .part also exists, since chunks marked done without
            // their bytes would be skipped.
            byte[] done = File.Exists(map) && File.Exists(part)
                ? File.ReadAllBytes(map)
                : new byte[chunks];
            // A map of the wrong length, such as after the expected size changed, starts over with
            // nothing done.
            if (done.Length != chunks)
            {
                done = new byte[chunks];
            }

            // FileShare.Read lets other readers open the file while this handle writes, and the
            // asynchronous option suits the RandomAccess writes.
            var handle = File.OpenHandle(
                part, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read,
                FileOptions.Asynchronous);
            try
            {
                // The file is presized to its final length, so every chunk offset is writable in
                // any order.
                if (RandomAccess.GetLength(handle) != item.Size)
                {
                    RandomAccess.SetLength(handle, item.Size);
                }
            }
            catch
            {
                // The handle is closed if sizing fails, since no FileState will own it.
                handle.Dispose();
                throw;
            }

            long bytes = 0;
            for (int chunk = 0; chunk < chunks; chunk++)
            {
                if (done[chunk] == 1)
                {
                    bytes += Math.Min(ChunkSize, item.Size - chunk * ChunkSize);
                }
            }

            item.Progress(bytes);
            return new FileState(item, handle, done);
        }

        public IEnumerable<int> Pending()
        {
            // Evaluated lazily; DownloadAsync enumerates it into the queue right after opening.
            return Enumerable.Range(0, _done.Length).Where(chunk => _done[chunk] != 1);
        }

        public ValueTask WriteAsync(long position, ReadOnlyMemory<byte> data, CancellationToken cancellation)
        {
            return RandomAccess.WriteAsync(_handle, data, position, cancellation);
        }

        public bool MarkDone(int chunk)
        {
            // The lock is needed because chunks of one file finish on several workers. The whole
            // map is rewritten each time, so the file on disk reflects every chunk marked so far.
            lock (_gate)
            {
                _done[chunk] = 1;
                File.WriteAllBytes(Map, _done);
                return --_remaining == 0;
            }
        }

        public async Task CompleteAsync(CancellationToken cancellation)
        {
            // Setting Completed under the lock means only the first caller hashes and moves; later
            // calls return at once.
            lock (_gate)
            {
                if (Completed)
                {
                    return;
                }

                Completed = true;
            }

            // The write handle is closed first, since the hash stream shares only reading and
            // would conflict with an open writer.
            _handle.Dispose();
            // The hash stream is closed before the .part file is deleted or moved.
            string hash;
            await using (FileStream check = new(
                Part, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, true))
            {
                hash = Convert.ToHexString(await SHA256.HashDataAsync(check, cancellation));
            }
            // On a mismatch both partial files are removed, so the next run starts that item from
            // zero.
            if (hash != Item.Sha256)
            {
                File.Delete(Part);
                File.Delete(Map);
                throw new InvalidDataException(
                    $"{Path.GetFileName(Item.Path)} did not match its checksum and will be downloaded again.");
            }

            // The destination is replaced only after the hash matched, and the map is removed
            // last. A process stopped in between leaves a complete destination, which DoneBytes
            // already counts as done.
            File.Move(Part, Item.Path, true);
            File.Delete(Map);
        }

        public void Dispose()
        {
            _handle.Dispose();
        }
    }
}
