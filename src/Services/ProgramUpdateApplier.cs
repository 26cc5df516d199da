using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using CalreTra.App.Localization;

namespace CalreTra.App.Services;

/// <summary>
/// Applies a staged update in the <c>--apply-update</c> mode, run from a copy of the old program
/// in the update root so the target itself is free to be replaced.
/// </summary>
internal static class ProgramUpdateApplier
{
    private static readonly TimeSpan ExitWait = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan ConfirmWait = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan Poll = TimeSpan.FromMilliseconds(250);

    /// <summary>The options of every file of the update root and of the self-check report.</summary>
    internal static JsonSerializerOptions JsonOptions { get; } = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    internal static string PlanPath(string root) => Path.Combine(root, "current.json");

    /// <summary>
    /// The file the new program writes at its start to tell the waiting applier it runs; the token
    /// reaches it as <c>--updated &lt;token&gt;</c>.
    /// </summary>
    internal static string ConfirmationPath(string root, string token) => Path.Combine(root, token + ".confirmed");

    /// <summary>
    /// Replaces the plan's target with the staged file and starts it. On failure the failure is
    /// recorded and the old program, when it is back in place, starts with
    /// <c>--update-failed &lt;version&gt; &lt;reason&gt;</c>. The result is the exit code.
    /// </summary>
    internal static UpdateFailure Apply(string planPath, SystemUpdateHost host)
    {
        var root = Path.GetDirectoryName(Path.GetFullPath(planPath))!;
        // Without a plan nothing is known to replace or to start again.
        if (ReadPlan(planPath) is not { } plan) return UpdateFailure.DidNotStart;
        var failure = Replace(plan, root, host);
        DeleteFile(planPath);
        DeleteFile(ConfirmationPath(root, plan.Token));
        // After a failed restore the user puts the backup back by hand, as the shown message says.
        if (failure != UpdateFailure.RestoreFailed) DeleteFile(plan.Backup);
        if (failure == UpdateFailure.None)
        {
            DeleteFolder(Path.GetDirectoryName(plan.Staged)!);
            return failure;
        }

        ProgramUpdateState.RecordFailure(root, plan.NewVersion, failure);
        // A program that did not close still runs; nothing runnable is in place after a failed
        // restore.
        if (failure is not (UpdateFailure.StillRunning or UpdateFailure.RestoreFailed))
        {
            TryStart(host, plan.Target, "--update-failed", plan.NewVersion, failure.ToString());
        }

        return failure;
    }

    private static UpdateFailure Replace(UpdatePlan plan, string root, SystemUpdateHost host)
    {
        if (!host.WaitForExit(plan.ProcessId, ExitWait)) return UpdateFailure.StillRunning;
        if (!HashMatches(plan.Staged, plan.StagedSha256))
        {
            // Deleted so that the next check downloads it again.
            DeleteFile(plan.Staged);
            return UpdateFailure.DamagedDownload;
        }

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(plan.Backup)!);
            File.Copy(plan.Target, plan.Backup, true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return UpdateFailure.Backup;
        }

        // The new file is written beside the target first and then moved over it, so a failure
        // leaves the target as it was: writing fails on permission or a full disk, the move on a
        // target still in use.
        var incoming = plan.Target + ".new";
        try
        {
            File.Copy(plan.Staged, incoming, true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            DeleteFile(incoming);
            return UpdateFailure.NoPermission;
        }

        try
        {
            File.Move(incoming, plan.Target, true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            DeleteFile(incoming);
            return UpdateFailure.FileInUse;
        }

        var confirmation = ConfirmationPath(root, plan.Token);
        if (TryStart(host, plan.Target, "--updated", plan.Token) is { } started)
        {
            if (Confirmed(host, started, confirmation)) return UpdateFailure.None;
            host.End(started);
            host.WaitForExit(started, ExitWait);
        }

        try
        {
            File.Copy(plan.Backup, plan.Target, true);
            return UpdateFailure.DidNotStart;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            host.ShowRestoreError(Loc.FormatText("UpdateRestoreFailed", plan.Backup, plan.Target));
            return UpdateFailure.RestoreFailed;
        }
    }

    /// <summary>Waits for the confirmation while the new program runs, up to the time limit.</summary>
    private static bool Confirmed(SystemUpdateHost host, int processId, string confirmation)
    {
        var waited = Stopwatch.StartNew();
        while (!File.Exists(confirmation))
        {
            // A program that ended gets one last look, in case it confirmed just before.
            if (host.WaitForExit(processId, Poll)) return File.Exists(confirmation);
            if (waited.Elapsed > ConfirmWait) return false;
        }

        return true;
    }

    private static int? TryStart(SystemUpdateHost host, string path, params string[] arguments)
    {
        try
        {
            return host.Start(path, arguments);
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            return null;
        }
    }

    /// <summary>The plan in this file, or null when it is missing, unreadable or of another schema.</summary>
    internal static UpdatePlan? ReadPlan(string path)
    {
        try
        {
            return File.Exists(path)
                && JsonSerializer.Deserialize<UpdatePlan>(File.ReadAllBytes(path), JsonOptions) is { SchemaVersion: 1 } plan
                ? plan
                : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <summary>Whether the file exists and its SHA-256 is this hex value.</summary>
    internal static bool HashMatches(string path, string sha256)
    {
        try
        {
            using var stream = File.OpenRead(path);
            return Convert.ToHexString(SHA256.HashData(stream)).Equals(sha256, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Writes the value to a temporary file first and then moves it over the path, so a reader
    /// never sees half a file. Without <paramref name="options"/> the update files' own are used.
    /// </summary>
    internal static void WriteJson<T>(string path, T value, JsonSerializerOptions? options = null)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var temporary = path + ".tmp";
        File.WriteAllBytes(temporary, JsonSerializer.SerializeToUtf8Bytes(value, options ?? JsonOptions));
        File.Move(temporary, path, true);
    }

    /// <summary>Deletes the folder and everything in it, if it can; never throws.</summary>
    internal static void DeleteFolder(string path)
    {
        try
        {
            if (Directory.Exists(path)) Directory.Delete(path, true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
        }
    }

    internal static void DeleteFile(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
        }
    }
}
