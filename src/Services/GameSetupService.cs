/*
 * Downloads a fixed disc image and an ordered chain of patch files, builds a client from them
 * inside a hidden work folder, verifies the result and removes the helper files, reporting one
 * overall progress value as it goes. RunAsync drives the stages. If a work folder and build marker
 * already exist, it first checks that build and jumps to cleanup when the check passes. Otherwise
 * ChunkedDownloader fetches the sources, ClientBuilder unpacks and patches them, and
 * ClientVerifyService checks the output. One Meter, guarded by its own lock, receives callbacks
 * from every stage, including thread-pool work. Cancellation and listed I/O or network errors come
 * back as GameSetupResult values.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using CalreTra.App.ClientBuild;

namespace CalreTra.App.Services;

/// <summary>
/// All of the client-file setup the player used to do by hand:
/// download the retail EU disc image and every cumulative patch, verify each
/// hash, unpack the disc, apply the patches, verify the result is exactly the
/// build we certify, then drop the helper files.
///
/// Progress is a percentage over the whole job, in this order:
/// verify existing → download disc → download patches → unpack → apply patches
/// → verify the built client → clean up.
/// </summary>
internal sealed class GameSetupService
{
    /// <summary>
    /// Created under the chosen game folder by WorkPath; HasUnfinishedSetup treats the mere
    /// presence of this folder as an interrupted setup.
    /// </summary>
    internal const string WorkFolder = ".CalreTra-program-setup";
    internal const string DefaultFolderName = "World of Warcraft 3.3.5a";

    internal static readonly Uri SourceUri = new("https://archive.org/download/wow-3.x-retail/");
    /// <summary>
    /// The relative path is resolved against the source URI for downloading, but only its file name
    /// is kept locally by Local.
    /// </summary>
    internal static readonly ClientFile Disc = new("Clients/WoW-3.0.1.8874-EU-combo.iso", Models.GameSetupPlan.DiscBytes,
        "C5043AEBB5456CF2B00B232190A39DC4AAB915D102A453DA1A37CB0D4332200D", null, null);

    /// <summary>
    /// Order is kept when the list is handed to ClientBuilder; after the first entry, each file
    /// name gives the build it starts from and the build it ends at, so the entries form a chain.
    /// </summary>
    internal static readonly ClientFile[] Updates = [
        Update("WoW-3.2.0-enGB-patch.exe", 1739944445L, "625ECDD89286EC90D3A2FA24406697B0A1A742A4681DC873488A221D156B81FC"),
        Update("WoW-3.2.0.10192-to-3.2.0.10314-enGB-patch.exe", 8542544L, "5BD295DCCDA1844FF80B9D14F7C038AF748D8F0FB95241E79867471F0D154160"),
        Update("WoW-3.2.0.10314-to-3.2.2.10482-enGB-patch.exe", 66492944L, "D1176313C49ADDF7651562C9D113557E1B51DB3E2F2794B80473D23910EF0AD9"),
        Update("WoW-3.2.2.10482-to-3.2.2.10505-enGB-patch.exe", 8521688L, "3504DBEBC75B08A85A3698687943F06FE51E0FC4DB8AD6A4D5DE063E9FA54FB7"),
        Update("WoW-3.2.2.10505-to-3.3.0.10958-enGB-patch.exe", 675924116L, "189A0347B2BA9EF153D73ACE6E2EF1528AB525735C50E66C2F5B9AA5C05FA11A"),
        Update("WoW-3.3.0.10958-to-3.3.0.11159-enGB-patch.exe", 5638072L, "64546ECE8C83680D30E5C044665DE7689A2C4AA7759C852DC39D0668C52E300B"),
        Update("WoW-3.3.0.11159-to-3.3.2.11403-enGB-patch.exe", 189420602L, "8409AA0FF3179AE166BC0C8D0146C9E9F80DA7BCA1D5DC0786BB2FD1AE2F26F2"),
        Update("WoW-3.3.2.11403-to-3.3.3.11685-enGB-patch.exe", 161447517L, "69F2F2EB85B378C5026799B9541C3EB6A8258056DFB9FF991D4ADC0457A77C21"),
        Update("WoW-3.3.3.11685-to-3.3.3.11723-enGB-patch.exe", 5221312L, "734B61DB9992751E4BE4622FBAFE7B4E78E79DBB33E73C9057BECECC7CA605E1"),
        Update("WoW-3.3.3.11723-to-3.3.5.12213-enGB-patch.exe", 21023784L, "45FDBAE31943E6C3C517D16CBD4A0EDDECA67E5C4FE6282D82376A80D473FC1A"),
        Update("WoW-3.3.5.12213-to-3.3.5.12340-enGB-patch.exe", 13210512L, "74C927849ADEDAD4DCA287A11A45871EC5A4F1C3953CD44E4CB66B5105140365")];

    internal static readonly long RequiredSpace = 33259763957L;

    private readonly HttpClient _http;

    private readonly Uri _source;

    /// <summary>
    /// Passed straight to ChunkedDownloader; the public constructor uses 6.
    /// </summary>
    private readonly int _parallel;

    private readonly ClientFile _disc;

    private readonly IReadOnlyList<ClientFile> _updates;

    /// <summary>
    /// Null from the public constructor, in which case each build check falls back to
    /// ClientVerifyService.Reference.
    /// </summary>
    private readonly ClientManifest _reference;

    private static string WorkPath(string folder)
    {
        return Path.Combine(folder, WorkFolder);
    }

    /// <summary>
    /// Every patch sits under the same remote folder; Local later drops that folder, so all patches
    /// land side by side in the downloads folder.
    /// </summary>
    private static ClientFile Update(string name, long size, string sha256)
    {
        return new ClientFile("Patches (Win)/enGB/" + name, size, sha256, null, null);
    }

    public GameSetupService(HttpClient http)
        : this(http, SourceUri, 6, Disc, Updates, null) { }

    /// <summary>
    /// Lets the source, parallelism, file list and reference manifest be swapped; RunAsync and Item
    /// read only these fields, not the static defaults.
    /// </summary>
    internal GameSetupService(HttpClient http, Uri source, int parallel, ClientFile disc,
        IReadOnlyList<ClientFile> updates, ClientManifest reference)
    {
        _http = http;
        _source = source;
        _parallel = parallel;
        _disc = disc;
        _updates = updates;
        _reference = reference;
    }

    public async Task<GameSetupResult> RunAsync(
        string folder,
        IProgress<Models.GameSetupProgress> progress,
        CancellationToken cancellation,
        Func<CancellationToken, Task<Uri?>> resolveMirror = null)
    {
        // Every work, download and build path below is derived from this absolute path, so the
        // item paths compared with error.FileName in the recovery handler are absolute too.
        string target = Path.GetFullPath(folder);
        string work = WorkPath(target);
        string downloads = Path.Combine(work, "downloads");
        Meter meter = new Meter(progress);
        // Updated before each phase so the catch blocks can log where the run stopped, and a
        // cancel can be recorded as "paused-" plus this name.
        string stage = "start";
        SetupDiagnostics.Record(stage, target);
        try
        {
            string build = Path.Combine(target, ".CalreTra-program-build.json");
            // An earlier run is trusted only when both the work folder and the build marker are
            // present.
            if (Directory.Exists(work) && File.Exists(build))
            {
                stage = "verify-existing";
                SetupDiagnostics.Record(stage, target);
                // Marks download, unpack and patch steps complete, each with a forced publish, so
                // the bar starts at the verify range.
                for (int i = 0; i < 4; i++)
                    meter.Step(i, 1.0);
                ClientBuildCheck check = await Task.Run(() =>
                    ClientVerifyService.CheckBuild(target, _reference ?? ClientVerifyService.Reference,
                        new Progress(delegate(double fraction) { meter.Step(4, fraction); }),
                        cancellation), cancellation);
                if (check.Succeeded)
                    return await FinishSetup();
                // A fresh Meter discards the completed marks set above, along with the byte
                // counters, speed samples and clock, before the full setup starts over.
                meter = new Meter(progress);
            }

            Directory.CreateDirectory(downloads);
            // ORs in Hidden so existing attributes on the work folder are kept.
            File.SetAttributes(work, File.GetAttributes(work) | FileAttributes.Hidden);
            stage = "downloads";
            SetupDiagnostics.Record(stage, downloads);
            // All patches share one progress bucket, step 1, measured against their combined size;
            // with patches of 100 and 50 bytes the total is 150, and a 30-byte delta from either
            // moves step 1 by 0.2.
            long updateBytes = _updates.Sum(delegate(ClientFile update) { return update.Size; });
            List<ChunkedDownloader.Item> items = new List<ChunkedDownloader.Item>(1 + _updates.Count);
            // The disc goes first and reports into bucket 0 against its own size.
            items.Add(Item(_disc, downloads, delegate(long delta) { meter.Downloaded(0, delta, _disc.Size); }));
            items.AddRange(_updates.Select(delegate(ClientFile update)
            {
                return Item(update, downloads, delegate(long delta) { meter.Downloaded(1, delta, updateBytes); });
            }));
            using ChunkedDownloader.Fallback fallback = resolveMirror == null
                ? null : new ChunkedDownloader.Fallback(_source, delegate { return resolveMirror(cancellation); });
            ChunkedDownloader downloader = new ChunkedDownloader(_http, _parallel);
            await downloader.DownloadAsync(items, cancellation, fallback);
            // Both download steps are set complete once the downloader returns, whatever byte
            // counts the callbacks reported, and each call forces a publish.
            meter.Step(0, 1.0);
            meter.Step(1, 1.0);

            string image = Local(_disc, downloads);
            string[] patches = _updates.Select(delegate(ClientFile update) { return Local(update, downloads); }).ToArray();
            // Counts source re-downloads; a second missing source ends the run with a failure
            // result instead of looping.
            int recovery = 0;
            while (true)
                try
                {
                    stage = "open-sources";
                    SetupDiagnostics.Record(stage, downloads);
                    // The builder is disposed at the end of this lambda even when Unpack or Update
                    // throws, so a retry after recovery opens the sources afresh.
                    await Task.Run(() =>
                    {
                        using ClientBuilder builder = new ClientBuilder(image, patches, target,
                            Path.Combine(work, "build"), "enGB");
                        stage = "unpack";
                        SetupDiagnostics.Record(stage, target);
                        builder.Unpack(new Progress(delegate(double fraction) { meter.Step(2, fraction); }),
                            cancellation);
                        meter.Step(2, 1.0);
                        stage = "apply-patches";
                        SetupDiagnostics.Record(stage, target);
                        builder.Update(new Progress(delegate(double fraction) { meter.Step(3, fraction); }),
                            cancellation);
                        meter.Step(3, 1.0);
                    }, cancellation);
                    break;
                }
                catch (FileNotFoundException error)
                {
                    // Only files that are download items are recoverable; any other missing file
                    // is rethrown, and as an IOException it reaches the outer handler as a stopped
                    // setup.
                    ChunkedDownloader.Item missing = items.FirstOrDefault(delegate(ChunkedDownloader.Item item)
                    {
                        return string.Equals(item.Path, error.FileName, StringComparison.OrdinalIgnoreCase);
                    });
                    if (missing == null)
                        throw;
                    bool logged = SetupDiagnostics.Record("source-missing", missing.Path, error);
                    if (recovery > 0)
                        return new GameSetupResult(false, false,
                            WithLogLocation(Localization.Loc.FormatText("SetupSourceMissing", missing.Path, error.Message), logged), 0L);
                    cancellation.ThrowIfCancellationRequested();
                    // Ordinal path equality picks the disc bucket, 0, or the shared patch bucket,
                    // 1.
                    int step = missing.Path == image ? 0 : 1;
                    // Unpack and patching start over on the next loop, so their bars are reset to
                    // zero.
                    meter.Step(2, 0.0);
                    meter.Step(3, 0.0);
                    // Removes the file's bytes from its bucket, clamped at zero; with a full
                    // 150-byte patch bucket, losing a 50-byte patch drops step 1 from 1.0 to
                    // 100/150, about 0.67.
                    meter.Downloaded(step, -missing.Size, step == 1 ? updateBytes : _disc.Size);
                    stage = "restore-source";
                    SetupDiagnostics.Record(stage, missing.Path);
                    // Only the missing item is fetched again, through the same fallback; the loop
                    // then reruns the whole unpack and patch sequence.
                    await downloader.DownloadAsync([missing], cancellation, fallback);
                    SetupDiagnostics.Record("source-restored", missing.Path);
                    meter.Step(step, 1.0);
                    recovery++;
                }
            stage = "verify-game";
            SetupDiagnostics.Record(stage, target);
            ClientBuildCheck verified = await Task.Run(() =>
                ClientVerifyService.CheckBuild(target, _reference ?? ClientVerifyService.Reference,
                    new Progress(delegate(double fraction) { meter.Step(4, fraction); }),
                    cancellation), cancellation);
            if (!verified.Succeeded)
            {
                // The verifier's own message becomes the failure text, with the log location
                // appended only if the diagnostics record was written.
                bool logged = SetupDiagnostics.Record("verification-failed", target, null, verified.Message);
                return new GameSetupResult(false, false, WithLogLocation(verified.Message, logged), 0L);
            }
            meter.Step(4, 1.0);
            return await FinishSetup();
        }
        catch (OperationCanceledException)
        {
            // The stage name at the moment of cancellation goes into the log entry; the result
            // sets the second flag, which the error paths leave false.
            SetupDiagnostics.Record("paused-" + stage, target);
            return new GameSetupResult(false, true, Localization.Loc.Translate("SetupPaused"), 0L);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException
            or NotSupportedException or HttpRequestException)
        {
            // Only the exception types listed in the filter are turned into a result; any other
            // exception propagates to the caller.
            bool logged = SetupDiagnostics.Record(stage, target, error);
            return new GameSetupResult(false, false, WithLogLocation(Localization.Loc.FormatText("SetupStopped", error.Message), logged), 0L);
        }

        // Shared by the quick path and the full path; it captures target, work, stage and the
        // token. Setup reports success even when cleanup is incomplete, passing on the cleanup
        // path, reason and freed bytes.
        async Task<GameSetupResult> FinishSetup()
        {
            cancellation.ThrowIfCancellationRequested();
            stage = "cleanup";
            SetupDiagnostics.Record(stage, work);
            var cleanup = await Task.Run(() => SetupWorkspaceCleanup.Run(target, cancellation));
            bool logged = SetupDiagnostics.Record(cleanup.Completed ? "game-files-finished" : "finished-cleanup-pending", cleanup.Path ?? target, cleanup.Error);
            return new GameSetupResult(true, false, Localization.Loc.Translate("SetupFinished"), cleanup.FreedBytes,
                cleanup.Path, cleanup.Reason, logged ? SetupDiagnostics.FilePath : null);
        }
    }

    /// <summary>
    /// Whether a setup was started in this folder and its helper files are still there.
    /// </summary>
    internal static bool HasUnfinishedSetup(string folder)
    {
        return Directory.Exists(WorkPath(folder));
    }

    /// <summary>
    /// Uses the static Disc and Updates lists, not an instance's files, so it can be called without
    /// a service; each file contributes whatever ChunkedDownloader.DoneBytes reports for its local
    /// path.
    /// </summary>
    internal static long DownloadedBytes(string folder)
    {
        string downloads = Path.Combine(WorkPath(folder), "downloads");
        return Updates.Prepend(Disc).Sum(delegate(ClientFile file)
        {
            return ChunkedDownloader.DoneBytes(Local(file, downloads), file.Size);
        });
    }

    private ChunkedDownloader.Item Item(ClientFile file, string downloads, Action<long> progress)
    {
        // Each segment is escaped on its own so the slashes stay separators while characters such
        // as the space in "Patches (Win)" become %20; the base URI ends in a slash, so the result
        // is resolved beneath it.
        string[] parts = file.Path.Split('/');
        string relative = string.Join('/', parts.Select(Uri.EscapeDataString));
        return new ChunkedDownloader.Item(
            new Uri(_source, relative), Local(file, downloads), file.Size, file.Sha256, progress);
    }

    private static string Local(ClientFile file, string downloads)
    {
        return Path.Combine(downloads, Path.GetFileName(file.Path));
    }

    internal static string WithLogLocation(string message, bool logged)
    {
        // The log hint is appended after a blank line and only when the diagnostics record was
        // actually written.
        return message + (logged ? "\n\n" + Localization.Loc.FormatText("SetupLogLocation", SetupDiagnostics.FilePath) : "");
    }

    /// <summary>
    /// Hands each reported fraction to a delegate.
    /// </summary>
    private sealed class Progress : IProgress<double>
    {
        private Action<double> report;

        public Progress(Action<double> report)
        {
            this.report = report;
        }

        public void Report(double value)
        {
            report(value);
        }
    }

    /// <summary>
    /// Folds the five stages into one overall percentage, each stage weighted
    /// by its range in the setup plan, with download speed and time left.
    /// </summary>
    private sealed class Meter
    {
        private readonly IProgress<Models.GameSetupProgress> _output;

        private readonly object _gate = new object();

        /// <summary>
        /// One fraction from 0 to 1 per stage, indexed in plan order.
        /// </summary>
        private readonly double[] _steps = new double[Models.GameSetupPlan.StepCount];

        /// <summary>
        /// Downloaded byte counters: index 0 for the disc, index 1 for all patches together.
        /// </summary>
        private readonly long[] _bytes = new long[2];

        private readonly System.Diagnostics.Stopwatch _clock = System.Diagnostics.Stopwatch.StartNew();

        /// <summary>
        /// Recent (time, total bytes) pairs that give a windowed download speed.
        /// </summary>
        private readonly Queue<(double Seconds, long Downloaded)> _samples = new Queue<(double Seconds, long Downloaded)>();

        /// <summary>
        /// Starting at -1 lets the very first publish pass the 0.25-second throttle.
        /// </summary>
        private double _lastReport = -1.0;

        /// <summary>
        /// Captured on the first publish after downloads finish, to time the build stages from that
        /// point.
        /// </summary>
        private (double Seconds, double Percent)? _buildStart;

        public Meter(IProgress<Models.GameSetupProgress> output)
        {
            _output = output;
        }

        public void Downloaded(int step, long delta, long total)
        {
            lock (_gate)
            {
                // A total of zero counts as finished rather than dividing by zero.
                _bytes[step] = Math.Clamp(_bytes[step] + delta, 0L, total);
                _steps[step] = total == 0L ? 1.0 : (double)_bytes[step] / total;
                Publish(force: false);
            }
        }

        public void Step(int step, double fraction)
        {
            lock (_gate)
            {
                _steps[step] = Math.Clamp(fraction, 0.0, 1.0);
                // A completion value always publishes, so the throttle can never swallow the
                // moment a stage finishes.
                Publish(force: fraction >= 1.0);
            }
        }

        private void Publish(bool force)
        {
            double now = _clock.Elapsed.TotalSeconds;
            if (!force && (now - _lastReport) < 0.25)
            {
                return;
            }
            _lastReport = now;
            long total = _bytes[0] + _bytes[1];
            _samples.Enqueue((now, total));
            // Smooth the speed over the last few seconds, but never let one network
            // slowdown stamp "stalled" on the number forever.
            while (_samples.Count > 2 && (now - _samples.Peek().Seconds) > 8.0)
                _samples.Dequeue();
            // Trimming keeps at least two samples, so the oldest can be up to eight seconds back,
            // or older when updates are sparse.
            var oldest = _samples.Peek();
            bool stillDownloading = _steps[0] < 1.0 || _steps[1] < 1.0;
            double seconds = now - oldest.Seconds;
            // Speed is null once both downloads are done or when the window is under half a
            // second; 40 MB over 4 s gives 10 MB/s.
            double? speed = stillDownloading && seconds > 0.5 ? (total - oldest.Downloaded) / seconds : null;
            double overall = 0.0;
            var steps = new List<(Models.SetupStepState, double)>();
            for (int i = 0; i < Models.GameSetupPlan.StepCount; i++)
            {
                var (start, end) = Models.GameSetupPlan.StepRanges[i];
                // Each step adds its range width times its fraction; a step spanning 10 to 60 that
                // is half done adds 25.
                overall += (end - start) * _steps[i];
                // A step counts as started when it has progress or every earlier step is done;
                // with an empty prefix this makes step 0 Active from the start.
                bool started = _steps[i] > 0.0
                    || new ArraySegment<double>(_steps, 0, i).All(delegate(double value) { return value >= 1.0; });
                steps.Add((
                    _steps[i] >= 1.0 ? Models.SetupStepState.Done
                        : started ? Models.SetupStepState.Active : Models.SetupStepState.Waiting,
                    _steps[i] * 100.0));
            }
            TimeSpan? remaining = null;
            if (stillDownloading && speed is { } rate && rate > 1.0)
            {
                // The time left while downloading is the remaining bytes over the current rate
                // plus a fixed 360 seconds for the build stages.
                double remainingBytes = Math.Max(0.0, Models.GameSetupPlan.DownloadBytes - total);
                // For example, 500 MB left at 10 MB/s gives 50 s plus 360 s, so 410 s.
                remaining = TimeSpan.FromSeconds(remainingBytes / rate + 360.0);
            }
            else if (!stillDownloading)
            {
                // Progress is measured from the start of the unpack range, so download percent
                // does not inflate the build rate.
                double buildDone = overall - Models.GameSetupPlan.StepRanges[2].Low;
                _buildStart ??= (now, buildDone);
                // Percent per second since the build start, with the divisor floored at one
                // second; 20 points over 40 s is 0.5 per second, so 30 points left shows 60 s. No
                // estimate appears before 10 s have passed.
                double buildRate = (buildDone - _buildStart.Value.Percent)
                    / Math.Max(1.0, now - _buildStart.Value.Seconds);
                if (buildRate > 0.0 && (now - _buildStart.Value.Seconds) > 10.0)
                    remaining = TimeSpan.FromSeconds((100.0 - overall) / buildRate);
            }
            _output.Report(new Models.GameSetupProgress(overall, steps, total, speed, remaining, false));
        }
    }
}

/// <summary>
/// One bulletin.
/// </summary>
/// <param name="Title">The headline.</param>
/// <param name="Summary">An excerpt of the body.</param>
/// <param name="Published">When it was published, when known.</param>
/// <param name="Link">Where the bulletin lives.</param>
/// <param name="Thumbnail">Its image, when it has one.</param>
public sealed record NewsItem(string Title, string Summary, DateTimeOffset? Published, Uri Link, Uri Thumbnail = null);
