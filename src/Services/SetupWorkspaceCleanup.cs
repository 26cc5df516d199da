/*
 * Deletes the ".CalreTra-program-setup" folder under a game folder and reports how many file bytes
 * it removed. Run collects every file and directory with an explicit stack, deletes files first
 * and then directories deepest-path-first, and returns a SetupCleanupResult. RejectLinks checks
 * each path and its ancestors before it is walked or deleted, and a reparse point stops the run at
 * once with no retry. I/O, access and security errors are retried up to three times with growing
 * waits unless cancellation is requested.
 */
using System.IO;
using System.Security;

namespace CalreTra.App.Services;

/// <summary>
/// When Completed is false, Path holds the entry being handled at the failure, and Reason and Error
/// describe it.
/// </summary>
internal sealed record SetupCleanupResult(
    bool Completed,
    long FreedBytes,
    string? Path = null,
    string? Reason = null,
    Exception? Error = null);

/// <summary>
/// Reclaims only the owned setup workspace. Reparse points are rejected, contents are
/// accounted before deletion, and transient file locks get a short bounded retry.
/// </summary>
internal static class SetupWorkspaceCleanup
{
    internal static SetupCleanupResult Run(string game, CancellationToken cancellation = default)
    {
        // For example, "D:\Games\WoW\" becomes "D:\Games\WoW\.CalreTra-program-setup".
        var root = Path.Combine(Path.TrimEndingDirectorySeparator(Path.GetFullPath(game)), ".CalreTra-program-setup");
        // Declared outside the retry loop, so bytes freed by a failed attempt still count in the
        // final result.
        long freed = 0;
        string currentPath = root;
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                // A missing root passes RejectLinks, because not-found paths are ignored there,
                // and then returns Completed with zero bytes.
                RejectLinks(root);
                if (!Directory.Exists(root)) return new SetupCleanupResult(true, freed);

                var files = new List<string>();
                var directories = new List<string>();
                var pending = new Stack<string>(); pending.Push(root);
                while (pending.TryPop(out var directory))
                {
                    currentPath = directory; RejectLinks(directory); directories.Add(directory);
                    foreach (var entry in Directory.EnumerateFileSystemEntries(directory))
                    {
                        // The link check runs before Directory.Exists, so a linked directory is
                        // rejected rather than followed.
                        currentPath = entry; RejectLinks(entry);
                        if (Directory.Exists(entry)) pending.Push(entry);
                        else files.Add(entry);
                    }
                }

                foreach (var file in files)
                {
                    currentPath = file; RejectLinks(file);
                    // The size is read before deletion and added only after File.Delete succeeds;
                    // the read-only flag is cleared because deleting a read-only file throws
                    // UnauthorizedAccessException.
                    long size = new FileInfo(file).Length; ClearReadOnly(file); File.Delete(file); freed += size;
                }
                // A child path is always longer than its parent, so children are removed first;
                // the non-recursive delete throws IOException if anything is left, which leads to
                // a retry.
                foreach (var directory in directories.OrderByDescending(path => path.Length))
                {
                    currentPath = directory; RejectLinks(directory); ClearReadOnly(directory); Directory.Delete(directory, false);
                }
                return new SetupCleanupResult(true, freed);
            }
            catch (InvalidDataException error)
            {
                return new SetupCleanupResult(false, freed, currentPath, error.Message, error);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or SecurityException)
            {
                // Attempts 0, 1 and 2 wait 150, 300 and 450 ms; the fourth failure returns; the
                // wait ends early on cancellation.
                if (attempt >= 3 || cancellation.IsCancellationRequested)
                    return new SetupCleanupResult(false, freed, currentPath, error.Message, error);
                cancellation.WaitHandle.WaitOne(150 * (attempt + 1));
            }
        }
    }

    private static void ClearReadOnly(string path)
    {
        var attributes = File.GetAttributes(path);
        if ((attributes & FileAttributes.ReadOnly) != 0)
            File.SetAttributes(path, attributes & ~FileAttributes.ReadOnly);
    }

    /// <summary>
    /// Walks from the full path up through each parent until GetDirectoryName returns null at the
    /// root; absent entries are skipped.
    /// </summary>
    private static void RejectLinks(string path)
    {
        for (string? item = Path.GetFullPath(path); item is not null; item = Path.GetDirectoryName(item))
        {
            try
            {
                if ((File.GetAttributes(item) & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidDataException(Localization.Loc.FormatText("SetupCleanupRedirected", item));
            }
            catch (Exception error) when (error is FileNotFoundException or DirectoryNotFoundException) { }
        }
    }
}
