/*
 * Searches for game folders whose Wow.exe passes WowClientService.Validate and reports each one
 * through the found callback. It checks remembered folders and the fixed candidate list first,
 * then two common folders on each ready fixed or removable drive, and then walks those drives
 * depth-first with an explicit stack. Two case-insensitive sets keep any folder from being checked
 * twice, and the setup folder and everything under it are skipped. Cancellation is polled
 * throughout and surfaces as OperationCanceledException, while unreadable paths are silently
 * passed over.
 */
using System.IO;
using System.Security;

namespace CalreTra.App.Services;

/// <summary>
/// Finds a verified game folder using the operating system's cancelable storage APIs.
/// It never shell-searches the machine, so a slow drive can be stopped responsively.
/// </summary>
internal sealed class WowClientDiscoveryService
{
    /// <summary>
    /// An attribute bit with no named member in FileAttributes; a Wow.exe carrying it is skipped
    /// together with Offline files.
    /// </summary>
    private const FileAttributes RecallOnDataAccess = (FileAttributes)0x00400000;
    private readonly WowClientService _clients = new();
    /// <summary>
    /// Compared against a directory's last name segment only, at any depth, ignoring case.
    /// </summary>
    private static readonly HashSet<string> ExcludedNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "Windows", "$Recycle.Bin", "System Volume Information", "$WINDOWS.~BT", "$WinREAgent",
        "ProgramData", "AppData", "node_modules", ".git", ".svn", "CalreTra-program-backup"
    };

    /// <summary>
    /// found can be called several times, once per distinct verified folder, on the calling thread.
    /// </summary>
    internal void Discover(IEnumerable<string> remembered, string? setupFolder, Action<string> found, CancellationToken cancellation)
    {
        var checkedGames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var checkedDirectories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        string? setup = Normalize(setupFolder);

        void Check(string folder)
        {
            cancellation.ThrowIfCancellationRequested();
            var game = Normalize(folder);
            // Add returns false for a repeat, so a folder listed both as remembered and as a
            // candidate is validated once.
            if (game is null || InsideSetup(game) || !checkedGames.Add(game)) return;
            string wow = Path.Combine(game, "Wow.exe");
            if (!File.Exists(wow)) return;
            try
            {
                var file = new FileInfo(wow);
                // Offline files and symbolic links are not opened, so version reading never
                // follows a link or triggers a data fetch.
                if ((file.Attributes & (FileAttributes.Offline | RecallOnDataAccess)) != 0 ||
                    file.LinkTarget is not null) return;
                if (_clients.Validate(game).IsDetected) found(game);
            }
            catch (Exception error) when (Unreadable(error)) { }
        }

        // Appending the separator keeps a sibling like "...setupX" from matching, while
        // "...setup\sub" does match.
        bool InsideSetup(string folder) => setup is not null &&
            (folder.Equals(setup, StringComparison.OrdinalIgnoreCase) ||
             folder.StartsWith(setup + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));

        // Passing null yields only the fixed candidate list.
        foreach (string candidate in remembered.Concat(WowClientService.CandidateDirectories(null)))
            Check(candidate);

        var pending = new Stack<string>();

        // Check common roots on every verified drive before paying the cost of a broad walk.
        foreach (var drive in DriveInfo.GetDrives())
        {
            cancellation.ThrowIfCancellationRequested();
            try
            {
                if (drive.IsReady && drive.DriveType is DriveType.Fixed or DriveType.Removable)
                {
                    string root = drive.RootDirectory.FullName;
                    Check(Path.Combine(root, "Games", "World of Warcraft 3.3.5a"));
                    Check(Path.Combine(root, "World of Warcraft 3.3.5a"));
                    pending.Push(root);
                }
            }
            catch (Exception error) when (Unreadable(error)) { }
        }

        int visited = 0;
        while (pending.TryPop(out string? directory))
        {
            cancellation.ThrowIfCancellationRequested();
            string? normalized = Normalize(directory);
            // checkedDirectories prevents revisiting a directory reached twice, such as a drive
            // root also present as a child path.
            if (normalized is null || InsideSetup(normalized) || !checkedDirectories.Add(normalized)) continue;
            try
            {
                var info = new DirectoryInfo(normalized);
                // Offline or linked directories, excluded names, the program's own folders and git
                // working copies are neither checked nor descended into.
                if ((info.Attributes & FileAttributes.Offline) != 0 ||
                    info.LinkTarget is not null ||
                    ExcludedNames.Contains(info.Name) ||
                    info.Name.StartsWith("CalreTra-program", StringComparison.OrdinalIgnoreCase) ||
                    Directory.Exists(Path.Combine(normalized, ".git"))) continue;
                Check(normalized);
                foreach (string child in Directory.EnumerateDirectories(normalized))
                {
                    cancellation.ThrowIfCancellationRequested();
                    // Children are popped last-in-first-out, so the walk goes deep before wide.
                    pending.Push(child);
                }
            }
            catch (Exception error) when (Unreadable(error)) { }
            // Every 32 directories, WaitOne(1) pauses up to 1 ms and returns true only once
            // cancellation is signaled.
            if (++visited % 32 == 0 && cancellation.WaitHandle.WaitOne(1))
                cancellation.ThrowIfCancellationRequested();
        }
    }

    /// <summary>
    /// Returns a full path without a trailing separator, or null for a blank or malformed path.
    /// </summary>
    private static string? Normalize(string? path)
    {
        try
        {
            return string.IsNullOrWhiteSpace(path) ? null :
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        }
        catch (Exception error) when (Unreadable(error)) { return null; }
    }

    /// <summary>
    /// ArgumentException and NotSupportedException are included because GetFullPath throws them for
    /// malformed paths.
    /// </summary>
    private static bool Unreadable(Exception e) => e is IOException or UnauthorizedAccessException or
        SecurityException or ArgumentException or NotSupportedException;
}
