/*
 * Checks a game client folder against an embedded SHA-256 manifest and replaces missing or
 * differing files from another folder. Check hashes each manifest file and sorts it as missing or
 * different. A file whose hash differs from the manifest still passes when a hidden build record
 * accepts it. Repair runs Check, copies each failing file into a hidden staging folder, verifies
 * its hash, moves the old file into a backup folder and moves the staged copy into place.
 * CheckBuild validates a freshly built client and writes the build record that ReadBuildRecord
 * reads back. Most paths go through Resolve, which rejects paths that leave the root or pass
 * through a reparse point.
 */
using System.Buffers;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using CalreTra.App.ClientBuild;
using CalreTra.App.Localization;

namespace CalreTra.App.Services;

internal sealed class ClientVerifyService
{
    /// <summary>
    /// Folder under the client root. Repair puts staged copies in its incoming subfolder and
    /// displaced originals in its replaced subfolder, one timestamped subfolder per run.
    /// </summary>
    internal const string RepairFolder = ".CalreTra-program-repair";
    /// <summary>
    /// Hidden JSON file written by CheckBuild and read by ReadBuildRecord, listing files whose
    /// accepted hash differs from the manifest.
    /// </summary>
    internal const string BuildRecord = ".CalreTra-program-build.json";
    /// <summary>
    /// The embedded manifest is parsed once, on the first read of Reference.
    /// </summary>
    private static readonly Lazy<ClientManifest> ReferenceManifest = new(LoadReference);
    /// <summary>
    /// Null members are omitted, so the null Content and Built values that CheckBuild stores for
    /// rebuilt files are not written to the record.
    /// </summary>
    private static readonly JsonSerializerOptions RecordOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };
    private readonly WowClientService _clients;
    private readonly Func<string, bool> _isGameRunning;
    /// <summary>
    /// Used only for the final move from staging to the destination. Backups are moved with
    /// File.Move directly.
    /// </summary>
    private readonly Action<string, string> _move;

    public ClientVerifyService(WowClientService clients)
        : this(clients, CacheCleanupService.IsGameRunning, null)
    {
    }

    /// <summary>
    /// The game-running probe and the final move can be replaced, for example to simulate a failed
    /// move.
    /// </summary>
    internal ClientVerifyService(WowClientService clients, Func<string, bool> isGameRunning, Action<string, string>? move = null)
    {
        _clients = clients;
        _isGameRunning = isGameRunning;
        _move = move ?? File.Move;
    }

    internal static ClientManifest Reference => ReferenceManifest.Value;

    /// <summary>
    /// How many game files are the right size right now. This never opens a file and never reports an error:
    /// a file that cannot be read simply does not count.
    /// A file counts when its length is the manifest's or the one recorded for the last build of this client.
    /// </summary>
    internal static int CountMatchingSizes(string directory, ClientManifest manifest)
    {
        int matching = 0;
        Dictionary<string, ClientFile> built = ReadBuildRecord(directory, manifest);
        foreach (ClientFile file in manifest.Files)
        {
            try
            {
                // The manifest path is joined directly rather than through Resolve, so this count
                // skips the reparse-point checks.
                FileInfo info = new(Path.Combine(directory, file.Path.Replace('/', Path.DirectorySeparatorChar)));
                // && binds tighter than ||, so a file counts when it exists and its length equals
                // either the manifest size or the recorded build size.
                if (info.Exists && (info.Length == file.Size || built.TryGetValue(file.Path, out ClientFile? recorded) && recorded.Size == info.Length))
                {
                    matching++;
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or System.Security.SecurityException)
            {
            }
        }
        return matching;
    }

    public ClientCheckResult Check(WowClientDetection client, ClientManifest manifest, IProgress<ClientDownloadProgress>? progress, CancellationToken cancellation)
    {
        try
        {
            string root = Root(client);
            // Require throws InvalidDataException. Expected lets the catch below turn it into a
            // failed result that carries this message.
            Require(!_isGameRunning(Path.Combine(root, "Wow.exe")), Loc.Translate("FilesGameRunning"));
            List<string> missing = [];
            List<string> different = [];
            long size = 0;
            int reported = 0;
            Dictionary<string, ClientFile> built = ReadBuildRecord(root, manifest);
            foreach (ClientFile file in manifest.Files)
            {
                cancellation.ThrowIfCancellationRequested();
                string fullFile = Resolve(root, file.Path);
                if (!File.Exists(fullFile))
                {
                    missing.Add(file.Path);
                }
                else
                {
                    string localHash = Hash(fullFile, cancellation);
                    // Convert.ToHexString yields uppercase hex and both comparisons are ordinal. A
                    // file passes on a manifest match, or on a match with the build record's hash
                    // for the same path.
                    if (!string.Equals(localHash, file.Sha256, StringComparison.Ordinal) &&
                        !(built.TryGetValue(file.Path, out ClientFile? recorded) && recorded.Sha256 == localHash))
                    {
                        different.Add(file.Path);
                    }
                }

                // Missing files still add their manifest size, so progress reaches TotalSize after
                // the last file.
                size += file.Size;
                progress?.Report(new ClientDownloadProgress(size, manifest.TotalSize, ++reported, manifest.Files.Count));
            }
            // For example, 100 manifest files with 3 missing and 2 different gives 95.
            int matching = manifest.Files.Count - missing.Count - different.Count;
            string message = missing.Count + different.Count == 0
                ? Loc.FormatText("FilesMatch", matching)
                : Loc.FormatText("FilesSummary", matching, missing.Count, different.Count);
            return new ClientCheckResult(true, matching, missing, different, message);
        }
        catch (OperationCanceledException)
        {
            // A cancelled check fails with zero counts and empty lists, and partial results are
            // dropped.
            return new ClientCheckResult(false, 0, [], [], Loc.Translate("FilesStoppedTitle"));
        }
        catch (Exception exception) when (Expected(exception))
        {
            return new ClientCheckResult(false, 0, [], [], exception.Message);
        }
    }

    public ClientRepairResult Repair(
        WowClientDetection client,
        ClientManifest manifest,
        string sourceDirectory,
        IProgress<ClientDownloadProgress>? progress,
        CancellationToken cancellation)
    {
        // Check validates the client and the game-running state again and supplies the lists of
        // files to repair. Its progress is not reported.
        ClientCheckResult check = Check(client, manifest, null, cancellation);
        if (!check.Succeeded)
        {
            return new ClientRepairResult(false, 0, [], check.Message);
        }
        if (check.IsComplete)
        {
            // Nothing needs repair, so success is returned with zero repaired and the check's
            // message.
            return new ClientRepairResult(true, 0, [], check.Message);
        }

        string? staging = null;
        try
        {
            string root = Root(client);
            string source = Path.GetFullPath(sourceDirectory);
            // Copying the client onto itself is refused. The comparison ignores case and a
            // trailing separator.
            Require(!string.Equals(Path.TrimEndingDirectorySeparator(source), Path.TrimEndingDirectorySeparator(root), StringComparison.OrdinalIgnoreCase), Loc.Translate("FilesSameSource"));
            // The source folder and each of its ancestors must not be a reparse point.
            // GetAttributes throws an IOException for a folder that does not exist, and that
            // becomes a failed result.
            for (DirectoryInfo? directory = new(source); directory is not null; directory = directory.Parent)
            {
                RejectPath(directory.FullName);
            }
            // Every manifest path is resolved in both trees before anything is written, so one
            // unsafe entry aborts the repair while nothing has changed.
            foreach (ClientFile file in manifest.Files)
            {
                _ = Resolve(source, file.Path);
                _ = Resolve(root, file.Path);
            }

            // The UTC timestamp plus a GUID makes the name unique per run. The same name is used
            // for both the staging folder and the backup folder.
            string backupName = $"CalreTra-program-{DateTime.UtcNow.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture)}-{Guid.NewGuid():N}";
            staging = Resolve(root, $"{RepairFolder}/incoming/{backupName}");
            string replacedRoot = Resolve(root, $"{RepairFolder}/replaced/{backupName}");
            Directory.CreateDirectory(staging);
            // CreateDirectory has just created the repair folder, so reading its attributes
            // succeeds.
            File.SetAttributes(Path.Combine(root, RepairFolder), File.GetAttributes(Path.Combine(root, RepairFolder)) | FileAttributes.Hidden);
            // Duplicate manifest paths make ToDictionary throw ArgumentException, which ends in a
            // failed result.
            Dictionary<string, ClientFile> byPath = manifest.Files.ToDictionary(file => file.Path, StringComparer.Ordinal);
            // Missing files come first, then different ones. Every path came from the manifest, so
            // each lookup succeeds.
            List<ClientFile> work = [.. check.Missing.Concat(check.Different).Select(path => byPath[path])];
            List<string> stillMissing = [];
            // Progress for the repair is measured against the bytes and file count of the work
            // list only.
            long expected = work.Sum(file => file.Size);
            long done = 0;
            int repaired = 0;
            int handled = 0;
            foreach (ClientFile file in work)
            {
                cancellation.ThrowIfCancellationRequested();
                string sourceFile = Resolve(source, file.Path);
                string destination = Resolve(root, file.Path);
                // A source file that is absent or the wrong size is listed as still missing
                // without being copied. Its bytes count as done so progress keeps moving.
                if (!File.Exists(sourceFile) || new FileInfo(sourceFile).Length != file.Size)
                {
                    stillMissing.Add(file.Path);
                    done += file.Size;
                    progress?.Report(new ClientDownloadProgress(done, expected, ++handled, work.Count));
                    continue;
                }

                RejectPath(sourceFile);
                // Staged copies are named by hash. Each one is moved out or deleted before the
                // next file is copied, so copying without overwrite does not clash.
                string staged = Resolve(staging, $"{file.Sha256}.part");
                File.Copy(sourceFile, staged, false);
                // The staged copy is hashed, not the source, so the verified bytes are the ones
                // moved into place.
                if (!string.Equals(Hash(staged, cancellation), file.Sha256, StringComparison.Ordinal))
                {
                    File.Delete(staged);
                    stillMissing.Add(file.Path);
                    done += file.Size;
                    progress?.Report(new ClientDownloadProgress(done, expected, ++handled, work.Count));
                    continue;
                }

                cancellation.ThrowIfCancellationRequested();
                // The game is checked again right before the first change to the client folder.
                Require(!_isGameRunning(Path.Combine(root, "Wow.exe")), Loc.Translate("FilesGameRunning"));
                string? backup = null;
                if (File.Exists(destination))
                {
                    // The backup keeps the file's relative path under this run's replaced folder.
                    backup = Resolve(replacedRoot, file.Path);
                    Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
                    File.Move(destination, backup);
                }
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                try
                {
                    // The destination was moved away first, so a move that does not overwrite can
                    // succeed.
                    _move(staged, destination);
                }
                catch
                {
                    // When the move failed and nothing landed, the original is put back before the
                    // error is rethrown to the catches below.
                    if (backup is not null && !File.Exists(destination))
                    {
                        File.Move(backup, destination);
                    }
                    throw;
                }
                repaired++;
                done += file.Size;
                progress?.Report(new ClientDownloadProgress(done, expected, ++handled, work.Count));
            }
            if (Directory.Exists(staging) && !Directory.EnumerateFileSystemEntries(staging).Any())
            {
                Directory.Delete(staging);
            }
            // The message names the repair folder so the user can find the replaced originals.
            return new ClientRepairResult(true, repaired, stillMissing,
                Loc.FormatText("FilesRepaired", repaired, stillMissing.Count, RepairFolder));
        }
        catch (OperationCanceledException)
        {
            // Zero is reported here even when earlier files were already replaced. Their originals
            // stay in the backup folder.
            return new ClientRepairResult(false, 0, [], Loc.Translate("FilesStopped"));
        }
        catch (Exception exception) when (Expected(exception))
        {
            return new ClientRepairResult(false, 0, [], exception.Message);
        }
        finally
        {
            if (staging is not null)
            {
                try
                {
                    // The staging path is resolved again against the client directory to recheck
                    // reparse points before anything is deleted. An unsafe path throws and
                    // deletion is skipped.
                    _ = Resolve(client.Directory!, Path.GetRelativePath(client.Directory!, staging));
                    if (Directory.Exists(staging))
                    {
                        // Staged files sit directly in the staging folder, so only its top-level
                        // files are deleted, after each one's reparse-point check.
                        foreach (string stray in Directory.EnumerateFiles(staging))
                        {
                            RejectPath(stray);
                            File.Delete(stray);
                        }
                        // A non-recursive delete, and any expected failure is ignored so cleanup
                        // never replaces the result.
                        Directory.Delete(staging);
                    }
                }
                catch (Exception exception) when (Expected(exception))
                {
                }
            }
        }
    }

    /// <summary>
    /// Checks a built client against the reference manifest, file by file, and records the files that
    /// were rebuilt so that later checks accept them.
    /// </summary>
    internal static ClientBuildCheck CheckBuild(string directory, ClientManifest manifest, IProgress<double>? progress, CancellationToken cancellation)
    {
        string root = Path.GetFullPath(directory);
        List<ClientFile> products = [];
        List<string> mismatched = [];
        // Files with archive content are read twice, once for the fingerprint and once for the
        // hash, so they weigh double.
        long total = manifest.Files.Sum(file => file.Content is null ? file.Size : 2 * file.Size);
        long done = 0;
        // Interlocked keeps the running total consistent if the relay reports from several
        // threads. Math.Max avoids dividing by zero for an empty manifest, and the fraction is
        // capped at 1.
        void Report(long bytes)
        {
            progress?.Report(Math.Min(1d, (double)Interlocked.Add(ref done, bytes) / Math.Max(1, total)));
        }

        // Only archive-content files present on disk are fingerprinted. Absent ones become
        // mismatches in the loop below.
        List<ClientFile> archives = manifest.Files.Where(file => file.Content is not null && File.Exists(Resolve(root, file.Path))).ToList();
        List<string> referenced = [];
        referenced.AddRange(archives.Select(file => file.Path));
        IReadOnlyDictionary<string, (int Files, string Fingerprint)> extracted = ArchiveFingerprint.ForClient(
            root,
            referenced,
            cancellation,
            new Relay(bytes => Report(bytes)));
        foreach (ClientFile file in manifest.Files)
        {
            cancellation.ThrowIfCancellationRequested();
            string fullPath = Resolve(root, file.Path);
            if (!File.Exists(fullPath))
            {
                mismatched.Add(file.Path);
                continue;
            }
            string localHash = Hash(fullPath, cancellation);
            // A file that exactly matches the manifest hash is neither recorded nor counted as a
            // mismatch.
            if (!string.Equals(localHash, file.Sha256, StringComparison.Ordinal))
            {
                // A rebuilt archive is accepted when its extracted file count and fingerprint
                // equal the manifest's, and its actual length and hash are recorded.
                if (file.Content is { } content)
                {
                    (int files, string fingerprint) = extracted[file.Path];
                    if (files == content.Files && fingerprint == content.Fingerprint)
                    {
                        products.Add(new ClientFile(file.Path, new FileInfo(fullPath).Length, localHash, null, null));
                    }
                    else
                    {
                        mismatched.Add(file.Path);
                    }
                }
                else if (file.Built is { } claimed && claimed.Sha256 == localHash && claimed.Size == new FileInfo(fullPath).Length)
                {
                    products.Add(new ClientFile(file.Path, claimed.Size, localHash, null, null));
                }
                else
                {
                    mismatched.Add(file.Path);
                }
            }
            // This adds the hashing share. An archive's fingerprint share came through the relay.
            // Missing files skip this, but the check then fails anyway.
            Report(file.Size);
        }
        if (mismatched.Count > 0)
        {
            // At most the first five mismatched paths are named in the message.
            return new ClientBuildCheck(false, Loc.FormatText("SetupCheckFailed", mismatched.Count, string.Join(", ", mismatched.Take(5))));
        }

        string record = Path.Combine(root, BuildRecord);
        if (File.Exists(record))
        {
            // On Windows, overwriting a hidden file with WriteAllBytes is refused, so the
            // attributes are cleared first.
            File.SetAttributes(record, FileAttributes.Normal);
        }
        // The record is written only when every file passed, and it holds just the rebuilt files,
        // with schema version 1.
        File.WriteAllBytes(record, JsonSerializer.SerializeToUtf8Bytes(new BuildRecordDocument(1, products), RecordOptions));
        File.SetAttributes(record, FileAttributes.Hidden);
        return new ClientBuildCheck(true, Loc.FormatText("SetupCheckPassed", manifest.Files.Count));
    }

    /// <summary>
    /// Passes fingerprint byte counts straight to the local Report function, without posting them
    /// to a synchronization context.
    /// </summary>
    private sealed class Relay : IProgress<long>
    {
        private readonly Action<long> _report;
        public Relay(Action<long> report) { _report = report; }
        public void Report(long value) => _report(value);
    }

    /// <summary>
    /// Keeps a record entry only when its path is in the manifest and either the manifest file has
    /// archive content or the entry equals the manifest's Built claim. An absent or unreadable
    /// record gives an empty result, and a repeated path keeps its last entry.
    /// </summary>
    private static Dictionary<string, ClientFile> ReadBuildRecord(string root, ClientManifest manifest)
    {
        Dictionary<string, ClientFile> result = new(StringComparer.Ordinal);
        try
        {
            string path = Resolve(root, BuildRecord);
            if (!File.Exists(path))
            {
                return result;
            }
            BuildRecordDocument? record = JsonSerializer.Deserialize<BuildRecordDocument>(File.ReadAllBytes(path), RecordOptions);
            Dictionary<string, ClientFile> expected = manifest.Files.ToDictionary(file => file.Path, StringComparer.Ordinal);
            foreach (ClientFile item in record?.Files ?? [])
            {
                if (item is not null && expected.TryGetValue(item.Path, out ClientFile? file))
                {
                    if (file.Content is null && !(file.Built is not null && file.Built.Sha256 == item.Sha256 && file.Built.Size == item.Size))
                    {
                        continue;
                    }
                    result[item.Path] = item;
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or NotSupportedException)
        {
        }
        return result;
    }

    private string Root(WowClientDetection client)
    {
        // A client must have been detected before it can be checked, and its directory is then
        // validated again.
        Require(client is not null && client.IsDetected && client.Directory is not null && !string.IsNullOrWhiteSpace(client.Directory), Loc.Translate("ChooseVerifiedFirst"));
        WowClientDetection validated = _clients.Validate(client!.Directory!);
        Require(validated is not null && validated.IsDetected && validated.Directory is not null, Loc.Translate("ClientReverifyFailedNothingChanged"));
        string root = validated!.Directory!;
        // The validated directory and each of its ancestors must not be a reparse point.
        for (DirectoryInfo? directory = new(root); directory is not null; directory = directory.Parent)
        {
            RejectPath(directory.FullName);
        }
        return root;
    }

    private static ClientManifest LoadReference()
    {
        using Stream stream = typeof(ClientVerifyService).Assembly.GetManifestResourceStream("CalreTra.ClientManifest")
            ?? throw new InvalidDataException("The reference client checksums are missing from this build.");
        // A missing resource throws when Reference is first read.
        return ClientDownloadService.ReadManifest(stream);
    }

    /// <summary>
    /// Reads in 1 MiB chunks and checks cancellation after each chunk, so large files can be
    /// stopped mid-hash. The result is uppercase hex.
    /// </summary>
    private static string Hash(string path, CancellationToken cancellation)
    {
        using FileStream input = new(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024);
        using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        byte[] buffer = new byte[1024 * 1024];
        int count;
        while ((count = input.Read(buffer)) > 0)
        {
            cancellation.ThrowIfCancellationRequested();
            hash.AppendData(buffer, 0, count);
        }
        cancellation.ThrowIfCancellationRequested();
        return Convert.ToHexString(hash.GetHashAndReset());
    }

    private static string Resolve(string root, string relative)
    {
        // For example, root C:\Games\WoW with relative path Data/../../x resolves to C:\Games\x
        // and fails the prefix test. Requiring the trailing separator also rejects the root itself
        // and a sibling such as C:\Games\WoW2.
        string fullPath = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
        Require(fullPath.StartsWith(Path.TrimEndingDirectorySeparator(root) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase), Loc.Translate("FilesUnsafePath"));
        // Walks from the target up to the root and rejects any existing reparse point along the
        // way. Parts that do not exist yet are skipped.
        for (string? item = fullPath; item is not null; item = Path.GetDirectoryName(item))
        {
            if (File.Exists(item) || Directory.Exists(item))
            {
                RejectPath(item);
            }
            if (string.Equals(Path.TrimEndingDirectorySeparator(item), Path.TrimEndingDirectorySeparator(root), StringComparison.OrdinalIgnoreCase))
            {
                break;
            }
        }
        return fullPath;
    }

    private static void RejectPath(string path)
    {
        // GetAttributes throws for a path that does not exist, so callers pass only paths known to
        // exist.
        Require((File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0, Loc.Translate("FilesUnsafePath"));
    }

    private static bool Expected(Exception exception)
    {
        // InvalidDataException is included, so Require failures also become failed results. Other
        // exception types propagate.
        return exception is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException or NotSupportedException or System.Security.SecurityException;
    }

    /// <summary>
    /// DoesNotReturnIf(false) tells nullable analysis that the condition holds after the call,
    /// which lets Root dereference the client safely.
    /// </summary>
    private static void Require([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)] bool condition, string message)
    {
        if (!condition)
        {
            throw new InvalidDataException(message);
        }
    }

    private sealed record BuildRecordDocument(int SchemaVersion, IReadOnlyList<ClientFile> Files);
}
