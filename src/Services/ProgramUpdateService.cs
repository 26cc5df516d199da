using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using CalreTra.App.Localization;

namespace CalreTra.App.Services;

/// <summary>
/// Checks for, downloads and starts program updates. One update root holds the plan
/// (<c>current.json</c>), the state (<c>state.json</c>), each staged version in a folder of its
/// own, the backup of the replaced program and the copy of the old program that applies the update.
/// </summary>
internal sealed class ProgramUpdateService
{
    private const string StagedName = "CalreTra.exe";
    private const int Connections = 4;

    /// <summary>
    /// The program maker's public key for the feed signature. None ships with the program, so every
    /// feed is refused as unsigned.
    /// </summary>
    private static readonly byte[]? MakerKey = null;

    private readonly HttpClient _http;
    private readonly Uri _feed;
    private readonly string _root;
    private readonly byte[]? _makerKey;

    internal ProgramUpdateService(HttpClient http)
        : this(http, FeedUri(null), DefaultRoot, MakerKey)
    {
    }

    /// <summary>Reads the feed at this address, works in this root and trusts this key (SubjectPublicKeyInfo).</summary>
    internal ProgramUpdateService(HttpClient http, Uri feed, string root, byte[]? makerKey)
    {
        _http = http;
        _feed = feed;
        _root = root;
        _makerKey = makerKey;
    }

    internal static string DefaultRoot { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalreTra-program", "Updates");

    /// <summary>A single-file build has no assembly location; only such a build replaces itself.</summary>
    internal static bool IsSingleFile => string.IsNullOrEmpty(typeof(ProgramUpdateService).Assembly.Location);

    /// <summary>The program's version as x.y.z, comparable with feed versions.</summary>
    internal static Version CurrentVersion { get; } = typeof(ProgramUpdateService).Assembly.GetName().Version is { } version
        ? new Version(version.Major, version.Minor, Math.Max(0, version.Build))
        : new Version(0, 0, 0);

    internal Version Current => CurrentVersion;

    /// <summary>
    /// The configured address, else <c>CALRETRA_UPDATE_FEED</c>, when it is a loopback http(s)
    /// address; otherwise the server's feed.
    /// </summary>
    internal static Uri FeedUri(string? configured) =>
        new[] { configured, Environment.GetEnvironmentVariable("CALRETRA_UPDATE_FEED") }
            .Select(value => Uri.TryCreate(value, UriKind.Absolute, out var uri) ? uri : null)
            .FirstOrDefault(uri => uri is { IsLoopback: true } && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
        ?? BralalorServer.ProgramUpdateFeedUri;

    /// <summary>Why this program cannot replace itself, or null when it can.</summary>
    internal static string? ReplaceProblem(string? target, bool singleFile)
    {
        if (!singleFile || string.IsNullOrEmpty(target)) return Loc.Translate("UpdateNotPortable");
        var folder = Path.GetDirectoryName(Path.GetFullPath(target))!;
        var probe = Path.Combine(folder, ".CalreTra-write-" + Guid.NewGuid().ToString("N"));
        try
        {
            File.WriteAllBytes(probe, []);
            File.Delete(probe);
            return null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return Loc.FormatText("UpdateFolderReadOnly", folder);
        }
    }

    /// <summary>
    /// On a plain start: starts the applier for a staged, verified plan of this executable, after
    /// which the program exits. False with the problem when it cannot, false alone when there is
    /// nothing to apply.
    /// </summary>
    internal bool TryStartPreparedUpdate(string? processPath, int processId, SystemUpdateHost host, out string? error)
    {
        error = null;
        var planPath = ProgramUpdateApplier.PlanPath(_root);
        if (ProgramUpdateApplier.ReadPlan(planPath) is not { } plan || !SamePath(plan.Target, processPath)) return false;
        if (!(ProgramUpdateFeed.ParseVersion(plan.NewVersion) > Current))
        {
            // This version or a newer one is already in place.
            ProgramUpdateApplier.DeleteFile(planPath);
            return false;
        }

        error = StartApplier(plan, processPath, processId, host);
        return error is null;
    }

    /// <summary>RESTART TO UPDATE: starts the applier for the staged feed; the problem, or null once it runs.</summary>
    internal string? StartReplacement(ProgramUpdateFeed feed, string? target, int processId, SystemUpdateHost host) =>
        ProgramUpdateApplier.ReadPlan(ProgramUpdateApplier.PlanPath(_root)) is { } plan && plan.NewVersion == feed.Version
            ? StartApplier(plan, target, processId, host)
            : Loc.Translate("UpdateHelperFailed");

    private string? StartApplier(UpdatePlan plan, string? target, int processId, SystemUpdateHost host)
    {
        if (ReplaceProblem(target, IsSingleFile) is { } problem) return problem;
        var planPath = ProgramUpdateApplier.PlanPath(_root);
        if (!ProgramUpdateApplier.HashMatches(plan.Staged, plan.StagedSha256))
        {
            ProgramUpdateApplier.DeleteFile(plan.Staged);
            ProgramUpdateApplier.DeleteFile(planPath);
            return Loc.Translate("UpdateDownloadDamaged");
        }

        // The applier runs from a copy of this program, so the target is free to be replaced.
        var name = Path.GetFileName(target!);
        var helper = Path.Combine(_root, "helper", name);
        try
        {
            ProgramUpdateApplier.WriteJson(planPath, plan with
            {
                Target = Path.GetFullPath(target!),
                ProcessId = processId,
                Backup = Path.Combine(_root, "backup", name),
            });
            Directory.CreateDirectory(Path.GetDirectoryName(helper)!);
            File.Copy(target!, helper, true);
            host.Start(helper, "--apply-update", planPath);
            return null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or Win32Exception or InvalidOperationException)
        {
            return Loc.Translate("UpdateHelperFailed");
        }
    }

    /// <summary>
    /// Reads the feed and, when it offers a newer version, downloads it into the update root
    /// (resumable, SHA-256 checked), checks that the file is that version and writes the plan.
    /// Only HttpRequestException, InvalidDataException, and OperationCanceledException on
    /// cancellation escape. A version whose install failed is offered without a download once; the
    /// check after that fetches it again.
    /// </summary>
    internal async Task<UpdateCheck> CheckAndDownloadAsync(IProgress<UpdateDownloadProgress>? progress, CancellationToken cancellation)
    {
        try
        {
            if (await ReadFeedAsync(cancellation) is not { } feed) return new UpdateCheck(UpdateCheckStatus.NotPublished, null);
            if (feed.ParsedVersion <= Current) return new UpdateCheck(UpdateCheckStatus.UpToDate, feed);
            if (feed.MinimumWindowsBuild > 0 && OperatingSystem.IsWindows()
                && !OperatingSystem.IsWindowsVersionAtLeast(10, 0, feed.MinimumWindowsBuild))
            {
                return new UpdateCheck(UpdateCheckStatus.Failed, feed, Error: Loc.FormatText("UpdateWindowsTooOld", feed.Version));
            }

            var state = ProgramUpdateState.Read(_root);
            if (state.FailedVersion == feed.Version)
            {
                ProgramUpdateState.Write(_root, state with { FailedVersion = null, FailureReason = null });
                return new UpdateCheck(UpdateCheckStatus.Available, feed, PreviouslyFailed: true);
            }

            var staged = Path.Combine(_root, feed.Version, StagedName);
            long received = 0;
            var item = new ChunkedDownloader.Item(feed.Download, staged, feed.Size, feed.Sha256,
                delta => progress?.Report(new UpdateDownloadProgress(Interlocked.Add(ref received, delta), feed.Size)));
            await new ChunkedDownloader(_http, Connections).DownloadAsync([item], cancellation);
            var version = FileVersionInfo.GetVersionInfo(staged);
            if (new Version(version.FileMajorPart, version.FileMinorPart, version.FileBuildPart) != feed.ParsedVersion)
            {
                File.Delete(staged);
                throw new InvalidDataException(Loc.FormatText("UpdateWrongVersion", feed.Version));
            }

            var target = Environment.ProcessPath ?? StagedName;
            ProgramUpdateApplier.WriteJson(ProgramUpdateApplier.PlanPath(_root), new UpdatePlan(
                1, Guid.NewGuid().ToString("N"), target, staged, feed.Sha256, feed.Version, Current.ToString(3),
                Environment.ProcessId, Path.Combine(_root, "backup", Path.GetFileName(target))));
            return new UpdateCheck(UpdateCheckStatus.Available, feed, staged);
        }
        catch (OperationCanceledException exception) when (!cancellation.IsCancellationRequested)
        {
            // A timed-out request is a network failure, not a cancellation.
            throw new HttpRequestException(exception.Message, exception);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return new UpdateCheck(UpdateCheckStatus.Failed, null, Error: Loc.Translate("UpdateDownloadInterrupted"));
        }
    }

    /// <summary>
    /// At each start: confirms an <c>--updated</c> start of this executable to the waiting applier
    /// and records the success, then returns the state, marking its outcome reported so that an
    /// earlier failure is reported once.
    /// </summary>
    internal ProgramUpdateState Startup(string? processPath, string? updatedToken)
    {
        var plan = ProgramUpdateApplier.ReadPlan(ProgramUpdateApplier.PlanPath(_root));
        if (plan is null)
        {
            // No applier runs without a plan, so its copy of the old program can go.
            ProgramUpdateApplier.DeleteFolder(Path.Combine(_root, "helper"));
        }
        else if (updatedToken is not null && plan.Token == updatedToken && SamePath(plan.Target, processPath))
        {
            ProgramUpdateState.RecordSuccess(_root, plan.OldVersion, plan.NewVersion);
            try
            {
                File.WriteAllBytes(ProgramUpdateApplier.ConfirmationPath(_root, plan.Token), []);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
            }
        }

        var state = ProgramUpdateState.Read(_root);
        if (!state.Reported && (state.FailedVersion ?? state.UpdatedTo) is not null)
        {
            ProgramUpdateState.Write(_root, state with { Reported = true });
        }

        return state;
    }

    /// <summary>The game-setup mirror root the feed names, or null when there is none or no feed can be read.</summary>
    internal async Task<Uri?> ResolveGameSetupMirrorAsync(CancellationToken cancellation)
    {
        try
        {
            return (await ReadFeedAsync(cancellation))?.GameSetupMirror;
        }
        catch (Exception exception) when (exception is HttpRequestException or InvalidDataException
                                          || exception is OperationCanceledException && !cancellation.IsCancellationRequested)
        {
            return null;
        }
    }

    /// <summary>The signed feed, or null when none is published.</summary>
    private async Task<ProgramUpdateFeed?> ReadFeedAsync(CancellationToken cancellation)
    {
        using var response = await _http.GetAsync(_feed, cancellation);
        if (response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.Gone) return null;
        response.EnsureSuccessStatusCode();
        return ProgramUpdateFeed.Read(await response.Content.ReadAsByteArrayAsync(cancellation), _feed, _makerKey);
    }

    private static bool SamePath(string? a, string? b) =>
        !string.IsNullOrEmpty(a) && !string.IsNullOrEmpty(b)
        && string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);
}
