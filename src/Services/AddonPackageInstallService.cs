using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using CalreTra.App.Localization;
using CalreTra.App.Models;

namespace CalreTra.App.Services;

/// <summary>
/// Installs, removes and recovers add-on packages. Every folder move is written to a journal
/// before it is made, so an operation that stops half way is undone, then or before the next
/// operation. All paths kept on disk are relative to the game folder and use '/'.
/// </summary>
internal sealed class AddonPackageInstallService(WowClientService clients, Func<string, bool> isGameRunning, Action<string, string>? move = null)
{
    private const string AddOns = "Interface/AddOns";
    /// <summary>Original player folders, one dated folder per install that replaced any.</summary>
    private const string Backups = "Interface/CalreTra-program-backup/backups";
    /// <summary>One install record per add-on, named by its ID.</summary>
    private const string Records = "Interface/CalreTra-program-backup/addons";
    /// <summary>The journal of an operation under way, beside its scratch folder of the same ID.</summary>
    private const string Pending = Records + "/pending";

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        RespectRequiredConstructorParameters = true,
        RespectNullableAnnotations = true
    };

    private readonly Action<string, string> _move = move ?? Directory.Move;

    public AddonPackageInstallService(WowClientService clients)
        : this(clients, CacheCleanupService.IsGameRunning)
    {
    }

    /// <summary>
    /// Null when the add-on has no record. A record that cannot be trusted throws JsonException or
    /// ArgumentException, which Detect reports as unreadable content.
    /// </summary>
    internal static AddonInstallRecord? ReadExistingRecord(string root, string addonId)
    {
        string path = Full(root, Records + "/" + addonId + ".json");
        if (!File.Exists(path))
        {
            return null;
        }
        AddonInstallRecord? record;
        try
        {
            record = JsonSerializer.Deserialize<AddonInstallRecord>(File.ReadAllText(path), Json);
        }
        catch (JsonException exception)
        {
            throw new JsonException(Loc.FormatText("InstallRecordInvalid", addonId), exception);
        }
        if (record is not { SchemaVersion: 1 } || record.AddonId != addonId)
        {
            throw new JsonException(Loc.FormatText("InstallRecordInvalid", addonId));
        }
        foreach (string folder in record.OwnedFolders) AddonPackageManifestService.ValidatePath(folder, directory: true);
        foreach (AddonPackageFile file in record.Files) AddonPackageManifestService.ValidatePath(file.Path);
        foreach (AddonPreservedFolder kept in record.PreservedFolders)
        {
            AddonPackageManifestService.ValidatePath(kept.Folder, directory: true);
            AddonPackageManifestService.ValidatePath(kept.BackupPath);
        }
        return record;
    }

    /// <summary>The readable install records of the client; never throws.</summary>
    internal IReadOnlyList<AddonInstallRecord> ListRecords(WowClientDetection? client)
    {
        if (client is not { IsDetected: true, Directory: { } root })
        {
            return [];
        }
        try
        {
            string folder = Full(root, Records);
            return !Directory.Exists(folder) ? [] : Directory.EnumerateFiles(folder, "*.json").Select(path =>
            {
                try { return ReadExistingRecord(root, Path.GetFileNameWithoutExtension(path)); }
                catch (Exception exception) when (Expected(exception)) { return null; }
            }).OfType<AddonInstallRecord>().ToArray();
        }
        catch (Exception exception) when (Expected(exception))
        {
            return [];
        }
    }

    /// <summary>
    /// Replacement is refused for managed files changed since their install and for content that
    /// cannot be read. The review dialog shows these as skipped and the batch skips them.
    /// </summary>
    internal static bool IsBlocked(AddonDetection review) => review.State is AddonState.ModifiedFiles or AddonState.ContentUnavailable;

    /// <summary>
    /// Installs the chosen add-ons from one payload: an add-on without an approved package is
    /// unavailable, one the review blocked or that changed since the review is skipped, and every
    /// other one is installed. Each add-on's Weight is its share of the progress bar.
    /// </summary>
    internal AddonBatchResult InstallBatch(
        WowClientDetection? client,
        IReadOnlyList<(AddonDefinition Addon, double Weight)> addons,
        Func<AddonPayloadSource?> openPayload,
        IReadOnlyDictionary<string, AddonDetection>? reviews,
        Action<AddonBatchProgress>? progress)
    {
        if (client is not { IsDetected: true, Directory: { } root })
        {
            return new(addons.Count, [], Loc.Translate("ChooseVerifiedFirst"));
        }
        using AddonPayloadSource? payload = openPayload();
        if (payload is null)
        {
            return new(addons.Count, [], Loc.Translate("InstallPayloadMissing"));
        }
        double total = Math.Max(double.Epsilon, addons.Sum(static item => item.Weight)), done = 0;
        List<AddonOutcomeRow> rows = [];
        foreach ((AddonDefinition addon, double weight) in addons)
        {
            void Report(AddonInstallPhase phase, double fraction) => AddonInstallProgress.Notify(progress,
                new AddonBatchProgress(addon.Name, phase, rows.Count, addons.Count, 100 * (done + weight * fraction) / total));
            Report(AddonInstallPhase.Preparing, 0);
            AddonPackageManifest? package = AddonPackageRepository.ApprovedFor(addon.Id);
            AddonOutcomeRow Row(AddonOutcome outcome, string message)
                => new(addon.Name, addon.Version, package?.LegacyRevision is { } edition ? $"DL{edition}" : "", outcome, message);
            if (package is null)
            {
                rows.Add(Row(AddonOutcome.Unavailable, Loc.FormatText("InstallNotApproved", addon.Name)));
            }
            else
            {
                AddonDetection current = AddonContentInspection.Detect(root, addon);
                AddonDetection review = reviews?.GetValueOrDefault(addon.Id) ?? current;
                if (IsBlocked(review))
                {
                    rows.Add(Row(AddonOutcome.Skipped, SkipReason(addon, review)));
                }
                else if (current.Snapshot != review.Snapshot)
                {
                    rows.Add(Row(AddonOutcome.Skipped, Loc.Translate("AddonChangedSinceReview")));
                }
                else
                {
                    AddonInstallResult result = Install(client, addon, payload, review,
                        stage => Report(stage.Phase, AddonInstallProgress.Fraction(stage)));
                    rows.Add(Row(result.Succeeded ? AddonOutcome.Installed : AddonOutcome.Failed, result.Message));
                }
            }
            done += weight;
        }
        AddonInstallProgress.Notify(progress, new AddonBatchProgress("", AddonInstallPhase.Finishing, rows.Count, addons.Count, 100, true,
            rows.Count(static row => row.Outcome != AddonOutcome.Installed)));
        return new(addons.Count, rows);
    }

    /// <summary>
    /// Installs the approved package of <paramref name="addon"/>, provided its folders still read as
    /// they did in <paramref name="review"/>. Folders the program does not own are kept under the
    /// backup folder and recorded; a managed revision it replaces is discarded once the new record
    /// is written, which is the moment the install takes effect.
    /// </summary>
    internal AddonInstallResult Install(WowClientDetection? client, AddonDefinition addon, AddonPayloadSource payload,
        AddonDetection review, Action<AddonStageProgress>? progress)
    {
        AddonPackageManifest? package = AddonPackageRepository.ApprovedFor(addon.Id);
        if (package is null)
        {
            return new(false, Loc.FormatText("InstallNotApproved", addon.Name));
        }
        string root = "";
        string? source = null;
        AddonInstallJournal? journal = null;
        try
        {
            if (Refuse(client, "DialogCloseGame", out root) is { } refusal) return refusal;
            source = payload.Prepare(package, progress);
            AddonPackageManifestService.VerifyContent(package, source,
                AddonInstallProgress.Files(AddonInstallPhase.VerifyingPackage, package.Files, progress));

            Report(progress, AddonInstallPhase.CheckingExisting, 0);
            AddonDetection current = AddonContentInspection.Detect(root, addon);
            if (current.Snapshot != review.Snapshot) return new(false, Loc.Translate("AddonChangedSinceReview"));
            if (IsBlocked(current)) return new(false, SkipReason(addon, current));
            // Past the block above, a record exists only when the files on disk still match it.
            AddonInstallRecord? previous = ReadExistingRecord(root, addon.Id);

            string id = Guid.NewGuid().ToString("N"), scratch = Pending + "/" + id;
            journal = new(1, id, "install", addon.Id, scratch, [], []);
            ProgramUpdateApplier.WriteJson(Full(root, Pending + "/" + id + ".json"), journal, Json);
            Action<long> copied = AddonInstallProgress.Files(AddonInstallPhase.Copying, package.Files, progress);
            foreach (AddonPackageFile file in package.Files)
            {
                string target = Full(root, scratch + "/staged/" + file.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Copy(Full(source, file.Path), target);
                copied(file.Size);
            }
            AddonPackageManifestService.VerifyContent(package, Full(root, scratch + "/staged"),
                AddonInstallProgress.Files(AddonInstallPhase.VerifyingStaging, package.Files, progress));

            Report(progress, AddonInstallPhase.BackingUp, 0);
            bool Managed(string folder) => previous?.OwnedFolders.Contains(folder, StringComparer.OrdinalIgnoreCase) == true;
            string[] present = package.OwnedFolders.Union(previous?.OwnedFolders ?? [], StringComparer.OrdinalIgnoreCase)
                .Where(folder => Exists(Full(root, AddOns + "/" + folder))).ToArray();
            string backup = Backups + "/CalreTra-program-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "-" + id[..8];
            journal = journal with { DiscardOnCommit = present.Where(Managed).Select(folder => scratch + "/replaced/" + folder).ToArray() };
            List<AddonPreservedFolder> preserved = [.. previous?.PreservedFolders ?? []];
            foreach (string folder in present)
            {
                string to = Managed(folder) ? scratch + "/replaced/" + folder : backup + "/" + folder;
                Step(root, journal, AddOns + "/" + folder, to);
                if (!Managed(folder)) preserved.Add(new(folder, to));
            }

            Report(progress, AddonInstallPhase.Activating, 0);
            foreach (string folder in package.OwnedFolders) Step(root, journal, scratch + "/staged/" + folder, AddOns + "/" + folder);
            // The record keeps the files exactly as Detect reads them back, or it would never be admitted.
            IReadOnlyList<AddonPackageFile> files = AddonPackageManifestService.VerifyContent(package, Full(root, AddOns),
                AddonInstallProgress.Files(AddonInstallPhase.VerifyingInstalled, package.Files, progress));

            Report(progress, AddonInstallPhase.Finishing, 0);
            ProgramUpdateApplier.WriteJson(Full(root, Records + "/" + addon.Id + ".json"), new AddonInstallRecord(1, addon.Id, package.AddonVersion,
                package.PackageRevision, package.ContentSha256, id, DateTimeOffset.Now, package.OwnedFolders, files, preserved)
            { LegacyRevision = package.LegacyRevision }, Json);
        }
        catch (Exception exception) when (Expected(exception))
        {
            return Undo(root, journal, exception.Message);
        }
        finally
        {
            if (source is not null) payload.Release(source);
        }
        CleanUp(root, journal);
        Report(progress, AddonInstallPhase.Finishing, 1);
        return new(true, Loc.FormatText("InstallDone", addon.Name, package.AddonVersion, package.PackageRevision));
    }

    /// <summary>
    /// Removes a record-backed add-on that still reads as <paramref name="snapshot"/>: its owned
    /// folders go, the originals it preserved come back where their backups remain, and the
    /// record goes, which is the moment the removal takes effect.
    /// </summary>
    internal AddonInstallResult Remove(WowClientDetection? client, AddonDefinition addon, string? snapshot)
    {
        string root = "";
        AddonInstallJournal? journal = null;
        int restored = 0;
        try
        {
            if (Refuse(client, "AddonRemoveGameRunning", out root) is { } refusal) return refusal;
            AddonDetection current = AddonContentInspection.Detect(root, addon);
            if (current.Snapshot != snapshot) return new(false, Loc.Translate("AddonRemoveChanged"));
            if (!current.Managed || current.State is not (AddonState.Installed or AddonState.UpdateAvailable))
            {
                return new(false, Loc.Translate("AddonRemoveNotManaged"));
            }
            AddonInstallRecord record = ReadExistingRecord(root, addon.Id)!;
            string id = Guid.NewGuid().ToString("N"), scratch = Pending + "/" + id;
            string[] owned = record.OwnedFolders.Where(folder => Exists(Full(root, AddOns + "/" + folder))).ToArray();
            journal = new(1, id, "remove", addon.Id, scratch, owned.Select(folder => scratch + "/" + folder).ToArray(), []);
            foreach (string folder in owned) Step(root, journal, AddOns + "/" + folder, scratch + "/" + folder);
            foreach (AddonPreservedFolder kept in record.PreservedFolders.Where(kept => Directory.Exists(Full(root, kept.BackupPath))))
            {
                Step(root, journal, kept.BackupPath, AddOns + "/" + kept.Folder);
                restored++;
            }
            File.Delete(Full(root, Records + "/" + addon.Id + ".json"));
        }
        catch (Exception exception) when (Expected(exception))
        {
            return Undo(root, journal, exception.Message);
        }
        CleanUp(root, journal);
        return new(true, restored > 0 ? Loc.FormatText("RemoveDoneRestored", addon.Name, restored) : Loc.FormatText("RemoveDone", addon.Name));
    }

    /// <summary>
    /// Finishes every journal an interrupted operation left: one whose record shows that it took
    /// effect is cleaned up, any other is undone. A journal that cannot be trusted is left alone.
    /// </summary>
    internal AddonInstallResult Recover(string root)
    {
        string folder = Full(root, Pending);
        string[] journals = Directory.Exists(folder) ? Directory.GetFiles(folder, "*.json") : [];
        foreach (string path in journals)
        {
            AddonInstallJournal journal;
            bool committed;
            try
            {
                journal = JsonSerializer.Deserialize<AddonInstallJournal>(File.ReadAllText(path), Json) ?? throw new JsonException();
                if (journal.SchemaVersion != 1 || journal.Operation is not ("install" or "remove")
                    || Path.GetFileNameWithoutExtension(path) != journal.TransactionId)
                {
                    throw new JsonException();
                }
                AddonPackageManifestService.ValidatePath(journal.AddonId, directory: true);
                foreach (string relativePath in journal.Moves.SelectMany(static step => new[] { step.From, step.To })
                    .Concat(journal.DiscardOnCommit).Append(journal.Scratch))
                {
                    AddonPackageManifestService.ValidatePath(relativePath);
                }
                AddonInstallRecord? record = ReadExistingRecord(root, journal.AddonId);
                committed = journal.Operation == "remove" ? record is null : record?.TransactionId == journal.TransactionId;
            }
            catch (Exception exception) when (Expected(exception))
            {
                return new(false, Loc.Translate("RecoveryRecordInvalid"));
            }
            try
            {
                Finish(root, journal, committed);
            }
            catch (Exception exception) when (Expected(exception))
            {
                return new(false, Loc.Translate("RecoveryCleanupFailed"));
            }
        }
        return new(true, journals.Length == 0 ? Loc.Translate("RecoveryNothing") : Loc.FormatText("RecoveryDone", journals.Length));
    }

    /// <summary>
    /// Recovers what an interrupted operation left before the add-ons are scanned. Nothing is
    /// tried while the client does not validate or the game runs; only a failed recovery is
    /// returned.
    /// </summary>
    internal AddonInstallResult? RecoverPending(WowClientDetection? client)
        => Check(client, "DialogCloseGame", out string root) is null && Recover(root) is { Succeeded: false } failure ? failure : null;

    /// <summary>
    /// The checks every operation makes first: the client still validates, the game is not
    /// running, and no interrupted operation is left to recover.
    /// </summary>
    private AddonInstallResult? Refuse(WowClientDetection? client, string runningKey, out string root)
        => Check(client, runningKey, out root) ?? (Recover(root) is { Succeeded: false } failure ? failure : null);

    /// <summary>The client still validates and the game is not running.</summary>
    private AddonInstallResult? Check(WowClientDetection? client, string runningKey, out string root)
    {
        root = clients.Revalidate(client) ?? "";
        if (root.Length == 0)
        {
            return new(false, Loc.Translate("ChooseVerifiedFirst"));
        }
        return isGameRunning(Path.Combine(root, "Wow.exe")) ? new(false, Loc.Translate(runningKey)) : null;
    }

    /// <summary>
    /// Writes the move into the journal before making it. A destination that exists is refused
    /// first, so a journalled destination that exists always came from this move.
    /// </summary>
    private void Step(string root, AddonInstallJournal journal, string from, string to)
    {
        if (Exists(Full(root, to)))
        {
            throw new IOException(Loc.FormatText("InstallDestinationExists", Full(root, to)));
        }
        journal.Moves.Add(new(from, to));
        ProgramUpdateApplier.WriteJson(Full(root, Pending + "/" + journal.TransactionId + ".json"), journal, Json);
        Directory.CreateDirectory(Path.GetDirectoryName(Full(root, to))!);
        _move(Full(root, from), Full(root, to));
    }

    /// <summary>
    /// Takes a failed operation back. If that fails too, the journal stays for the recovery
    /// before the next operation.
    /// </summary>
    private AddonInstallResult Undo(string root, AddonInstallJournal? journal, string message)
    {
        try
        {
            if (journal is not null) Finish(root, journal, committed: false);
        }
        catch (Exception exception) when (Expected(exception))
        {
            return new(false, Loc.FormatText("InstallRecoveryPending", message, exception.Message));
        }
        return new(false, Loc.FormatText("InstallNothingChanged", message));
    }

    /// <summary>
    /// Cleans up after an operation took effect. A failure here only leaves the journal, which the
    /// next recovery finishes the same way.
    /// </summary>
    private void CleanUp(string root, AddonInstallJournal? journal)
    {
        try
        {
            if (journal is not null) Finish(root, journal, committed: true);
        }
        catch (Exception exception) when (Expected(exception))
        {
        }
    }

    /// <summary>
    /// Either discards what a committed operation replaced, or undoes its moves newest first,
    /// skipping a move that was journalled but never made. A dated backup folder left empty is
    /// removed. The scratch folder and then the journal go last.
    /// </summary>
    private void Finish(string root, AddonInstallJournal journal, bool committed)
    {
        if (committed)
        {
            foreach (string path in journal.DiscardOnCommit) Delete(Full(root, path));
        }
        foreach (AddonJournalMove step in Enumerable.Reverse(journal.Moves))
        {
            if (!committed && Exists(Full(root, step.To)))
            {
                if (Exists(Full(root, step.From)))
                {
                    throw new IOException(Loc.FormatText("InstallDestinationExists", Full(root, step.From)));
                }
                Directory.CreateDirectory(Path.GetDirectoryName(Full(root, step.From))!);
                _move(Full(root, step.To), Full(root, step.From));
            }
            // The dated folder a move emptied: a restored backup after a commit, or one that is
            // undone.
            string emptied = committed ? step.From : step.To;
            string dated = emptied[..emptied.LastIndexOf('/')];
            if (dated.StartsWith(Backups + "/", StringComparison.Ordinal) && dated.LastIndexOf('/') == Backups.Length
                && Directory.Exists(Full(root, dated)) && !Directory.EnumerateFileSystemEntries(Full(root, dated)).Any())
            {
                Directory.Delete(Full(root, dated));
            }
        }
        Delete(Full(root, journal.Scratch));
        File.Delete(Full(root, Pending + "/" + journal.TransactionId + ".json"));
    }

    private static string SkipReason(AddonDefinition addon, AddonDetection review) => review.State == AddonState.ModifiedFiles
        ? Loc.FormatText("InstallChangedOutside", addon.Name, Loc.FormatText("AddonDifferences", review.ChangedFiles, review.MissingFiles, review.AddedFiles))
        : review.Detail ?? review.Status;

    private static void Report(Action<AddonStageProgress>? progress, AddonInstallPhase phase, double fraction)
        => AddonInstallProgress.Notify(progress, new AddonStageProgress(phase, fraction));

    private static string Full(string root, string relative) => Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar));

    private static bool Exists(string path) => Directory.Exists(path) || File.Exists(path);

    private static void Delete(string path)
    {
        if (Directory.Exists(path)) Directory.Delete(path, recursive: true);
    }

    private static bool Expected(Exception exception) => exception is IOException or UnauthorizedAccessException or InvalidDataException
        or JsonException or ArgumentException or System.Security.SecurityException;
}
