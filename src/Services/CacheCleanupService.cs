using System.ComponentModel;
using System.Diagnostics;
using System.Security;
using CalreTra.App.Localization;

namespace CalreTra.App.Services;

internal sealed record CacheCleanupResult(bool Succeeded, string Message);

/// <summary>Clears the game's Cache folder.</summary>
internal sealed class CacheCleanupService(WowClientService clients)
{
    /// <summary>
    /// Deletes what the client's Cache folder holds, after checking the client again. Nothing is
    /// removed while the game runs or when the folder holds a link to somewhere else.
    /// </summary>
    public CacheCleanupResult Clear(WowClientDetection client)
    {
        if (clients.Revalidate(client) is not { } root)
            return new(false, Loc.Translate("ChooseVerifiedFirst"));
        if (IsGameRunning(Path.Combine(root, "Wow.exe"))) return new(false, Loc.Translate("CacheGameRunning"));
        try
        {
            var cache = new DirectoryInfo(Path.Combine(root, "Cache"));
            var entries = Entries(cache);
            if (entries.Count == 0) return new(true, Loc.Translate("CacheAlreadyEmpty"));
            if (IsLink(cache) || entries.Any(IsLink)) return new(false, Loc.Translate("CacheContainsLink"));
            foreach (var entry in cache.EnumerateFileSystemInfos())
            {
                if (entry is DirectoryInfo folder) folder.Delete(true);
                else entry.Delete();
            }
            return new(true, Loc.FormatText("CacheRemoved", entries.OfType<FileInfo>().Count()));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or SecurityException)
        {
            return new(false, error.Message);
        }
    }

    /// <summary>How many files the client's Cache folder holds and their size; null when it can't be read.</summary>
    public static (int Files, long Bytes)? Measure(string clientDirectory)
    {
        try
        {
            var files = Entries(new DirectoryInfo(Path.Combine(clientDirectory, "Cache"))).OfType<FileInfo>().ToList();
            return (files.Count, files.Sum(file => file.Length));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or SecurityException)
        {
            return null;
        }
    }

    /// <summary>
    /// Whether a running process's image is that Wow.exe. A process that can't be read (it has
    /// ended, or belongs to another user) is not counted.
    /// </summary>
    public static bool IsGameRunning(string wowExePath)
    {
        var target = Path.GetFullPath(wowExePath);
        var processes = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(target));
        try
        {
            return processes.Any(process =>
            {
                try { return string.Equals(process.MainModule?.FileName, target, StringComparison.OrdinalIgnoreCase); }
                catch (Exception error) when (error is Win32Exception or InvalidOperationException or NotSupportedException or UnauthorizedAccessException) { return false; }
            });
        }
        finally
        {
            foreach (var process in processes) process.Dispose();
        }
    }

    /// <summary>Every file and folder below the Cache folder; links are listed but not entered.</summary>
    private static List<FileSystemInfo> Entries(DirectoryInfo cache)
    {
        var entries = new List<FileSystemInfo>();
        if (!cache.Exists) return entries;
        var folders = new Stack<DirectoryInfo>([cache]);
        while (folders.TryPop(out var folder))
        {
            foreach (var entry in folder.EnumerateFileSystemInfos())
            {
                entries.Add(entry);
                if (entry is DirectoryInfo inner && !IsLink(inner)) folders.Push(inner);
            }
        }
        return entries;
    }

    private static bool IsLink(FileSystemInfo entry) => (entry.Attributes & FileAttributes.ReparsePoint) != 0;
}
