/*
 * Decides whether a folder holds a Wow.exe whose file version is exactly 3.3.5.12340, and starts
 * that executable. Validate is the single check: Detect runs it over CandidateDirectories and
 * returns the first hit, and Revalidate reruns it on an earlier detection. WowLaunchService.Launch
 * validates the chosen folder again just before starting the process, and the internal constructor
 * lets the process starter be swapped. For the caught error types, failures become localized
 * messages in result records instead of exceptions.
 */
using System.Diagnostics;
using System.IO;
using System.ComponentModel;
using System.Security;
using CalreTra.App.Localization;

namespace CalreTra.App.Services;

/// <summary>
/// On success Directory and DisplayPath both hold the full folder path; otherwise Directory is null
/// and DisplayPath carries a localized reason.
/// </summary>
public sealed record WowClientDetection(
    bool IsDetected,
    string? Directory,
    string DisplayPath,
    string BuildLabel);

public sealed class WowClientService
{
    /// <summary>
    /// The preferred folder is tried before the fixed list; if none validates, the result asks the
    /// user to choose a folder.
    /// </summary>
    public WowClientDetection Detect(string? preferredDirectory = null)
    {
        foreach (var candidate in CandidateDirectories(preferredDirectory))
        {
            var detection = Validate(candidate);
            if (detection.IsDetected) return detection;
        }
        return new WowClientDetection(false, null, Loc.Translate("ClientChooseFolder"), Loc.Translate("ClientBuildRequired"));
    }

    public WowClientDetection Validate(string directory)
    {
        string full;
        // Any exception from GetFullPath, not only the caught I/O types, yields the invalid-folder
        // result.
        try { full = Path.GetFullPath(directory); }
        catch { return new WowClientDetection(false, null, Loc.Translate("ClientFolderInvalid"), Loc.Translate("ClientBuildRequired")); }

        string wow = Path.Combine(full, "Wow.exe");
        if (!File.Exists(wow)) return new WowClientDetection(false, null, Loc.Translate("ClientWowMissing"), Loc.Translate("ClientBuildRequired"));

        try
        {
            var version = FileVersionInfo.GetVersionInfo(wow);
            // All four parts must match: 3.3.5.12340 passes, while 3.3.5.12339 returns the
            // unverified result.
            if (version.FileMajorPart != 3 || version.FileMinorPart != 3 ||
                version.FileBuildPart != 5 || version.FilePrivatePart != 12_340)
                return new WowClientDetection(false, null, Loc.Translate("ClientBuildUnverified"), Loc.Translate("ClientBuildUnknown"));
            return new WowClientDetection(true, full, full, "Build 12340");
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or Win32Exception or SecurityException)
        {
            return new WowClientDetection(false, null, Loc.Translate("ClientUnreadable"), Loc.Translate("ClientBuildRequired"));
        }
    }

    /// <summary>The folder of a detection that still validates now, or null when it is stale or not a client.</summary>
    internal string? Revalidate(WowClientDetection? client) =>
        client is { IsDetected: true, Directory: { } directory } && !string.IsNullOrWhiteSpace(directory)
            ? Validate(directory) is { IsDetected: true, Directory: { } root } ? root : null
            : null;

    /// <summary>
    /// Lazy iterator; a preferred folder comes first and is not deduplicated, while the known list
    /// is deduplicated ignoring case, so ProgramFiles and ProgramFilesX86 resolving to the same
    /// folder yield one entry.
    /// </summary>
    internal static IEnumerable<string> CandidateDirectories(string? preferredDirectory)
    {
        if (!string.IsNullOrWhiteSpace(preferredDirectory)) yield return preferredDirectory;

        var known = new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "World of Warcraft 3.3.5a"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "World of Warcraft 3.3.5a"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "World of Warcraft 3.3.5a"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "WOW"),
            Path.Combine("C:\\", "Games", "World of Warcraft 3.3.5a"),
            Path.Combine("C:\\", "World of Warcraft 3.3.5a")
        };
        foreach (string candidate in known.Distinct(StringComparer.OrdinalIgnoreCase))
            yield return candidate;
    }

}

public sealed record WowLaunchResult(bool Started, WowClientDetection Detection, string Message);

public sealed class WowLaunchService
{
    private readonly WowClientService _clientService;
    /// <summary>
    /// Returns true when a process was created; the default is StartProcess.
    /// </summary>
    private readonly Func<ProcessStartInfo, bool> _startProcess;

    public WowLaunchService(WowClientService clientService) : this(clientService, StartProcess) { }

    /// <summary>
    /// Lets callers substitute the starter, so Launch can run without creating a real process.
    /// </summary>
    internal WowLaunchService(WowClientService clientService, Func<ProcessStartInfo, bool> startProcess)
    {
        _clientService = clientService;
        _startProcess = startProcess;
    }

    public WowLaunchResult Launch(WowClientDetection selectedClient)
    {
        // A missing, undetected or directory-less selection is refused before any file access.
        if (selectedClient is null || !selectedClient.IsDetected ||
            selectedClient.Directory is null || string.IsNullOrWhiteSpace(selectedClient.Directory))
        {
            var missing = new WowClientDetection(false, null, Loc.Translate("ChooseVerifiedFirst"), Loc.Translate("ClientBuildRequired"));
            return new(false, missing, missing.DisplayPath);
        }

        // Never start a Wow.exe selected earlier if its folder has changed since.
        var current = _clientService.Validate(selectedClient.Directory);
        // The fresh detection goes back to the caller, so a folder that changed replaces the stale
        // selection.
        if (!current.IsDetected || current.Directory is null)
            return new(false, current, Loc.FormatText("LaunchUseChangeFolder", current.DisplayPath.TrimEnd('.')));

        try
        {
            // With UseShellExecute off, Wow.exe runs directly from the validated folder, which is
            // also its working directory.
            var start = new ProcessStartInfo
            {
                FileName = Path.Combine(current.Directory, "Wow.exe"),
                WorkingDirectory = current.Directory,
                UseShellExecute = false
            };
            return _startProcess(start)
                ? new(true, current, Loc.Translate("LaunchStarted"))
                : new(false, current, Loc.Translate("LaunchFailed"));
        }
        catch (Exception error) when (error is Win32Exception or IOException or UnauthorizedAccessException
            or InvalidOperationException or SecurityException)
        {
            // Validation runs again after the failure, so the returned detection reflects the
            // folder as it is now.
            var verified = _clientService.Validate(current.Directory);
            return new(false, verified, Loc.Translate("LaunchFailedAccess"));
        }
    }

    private static bool StartProcess(ProcessStartInfo startInfo)
    {
        // Disposing releases only the Process object, not the started game; a null return counts
        // as failure.
        using var process = Process.Start(startInfo);
        return process is not null;
    }
}
