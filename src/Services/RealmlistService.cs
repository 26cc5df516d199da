using System.Globalization;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using CalreTra.App.Localization;

namespace CalreTra.App.Services;

/// <summary>
/// Reads, points and restores the client's realmlist.wtf. The original file and the record of the
/// change are kept in Interface/CalreTra-program-backup/realmlist inside the client.
/// </summary>
internal sealed class RealmlistService(WowClientService clients)
{
    private const string RecordName = "record.json";
    private const string BackupName = "realmlist.wtf";
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private static readonly Regex LocaleName = new("^[a-z]{2}[A-Z]{2}$");
    private static readonly Regex LocaleLine = new("""^\s*set\s+locale\s+"?([a-z]{4})"?\s*$""", RegexOptions.IgnoreCase);
    private static readonly Regex RealmlistLine = new("""^\s*set\s+realmlist\s+"?([^"\s]+)"?""", RegexOptions.IgnoreCase);
    private static readonly Regex HostLabel = new("^[a-z0-9]([a-z0-9-]{0,61}[a-z0-9])?$", RegexOptions.IgnoreCase);

    public RealmlistDetection Detect(WowClientDetection client) =>
        clients.Revalidate(client) is { } root ? Detect(root) : NoClient();

    /// <summary>
    /// Points the realmlist at the address. The first change saves the original file and a record of
    /// both hashes; the file is replaced in one move, so an error leaves it as it was.
    /// </summary>
    public RealmlistResult Configure(WowClientDetection client, string address)
    {
        if (string.IsNullOrWhiteSpace(address)) return new(false, Loc.Translate("ToolsAddressNotSet"));
        if (!IsValidAddress(address)) return new(false, Loc.Translate("RealmlistInvalidAddress"));
        if (clients.Revalidate(client) is not { } root) return new(false, NoClient().Message);
        var found = Detect(root);
        if (found.State is not (RealmlistState.Found or RealmlistState.FileMissing)) return new(false, found.Message);

        var folder = RecordFolder(root);
        var previous = ReadRecord(folder);
        try
        {
            byte[]? original = File.Exists(found.FilePath) ? File.ReadAllBytes(found.FilePath) : null;
            byte[] managed = Encoding.Latin1.GetBytes(WithAddress(Encoding.Latin1.GetString(original ?? []), address));
            var record = previous is null
                ? new RealmlistRecord(1, found.Locale, original is not null, original is null ? null : Sha256(original), Sha256(managed), address, DateTimeOffset.UtcNow)
                : previous with { ManagedSha256 = Sha256(managed), Address = address, ConfiguredAt = DateTimeOffset.UtcNow };
            try
            {
                Directory.CreateDirectory(folder);
                if (previous is null && original is not null) WriteAtomically(Path.Combine(folder, BackupName), original);
                WriteAtomically(Path.Combine(folder, RecordName), JsonSerializer.SerializeToUtf8Bytes(record, Json));
                WriteAtomically(found.FilePath, managed);
            }
            catch (Exception error) when (Expected(error))
            {
                // The record goes back to what it was, so a failed write never reads as a change.
                try
                {
                    if (previous is null) Directory.Delete(folder, true);
                    else WriteAtomically(Path.Combine(folder, RecordName), JsonSerializer.SerializeToUtf8Bytes(previous, Json));
                }
                catch (Exception cleanup) when (Expected(cleanup)) { }
                throw;
            }
            return new(true, Loc.FormatText("RealmlistConfigured", address));
        }
        catch (Exception error) when (Expected(error))
        {
            return new(false, Loc.FormatText("RealmlistWriteFailed", error.Message));
        }
    }

    /// <summary>
    /// Puts back the original the program saved, or removes the file when the client had none; the
    /// record and backup then go. A backup whose hash no longer matches changes nothing.
    /// </summary>
    public RealmlistResult Restore(WowClientDetection client)
    {
        if (clients.Revalidate(client) is not { } root) return new(false, NoClient().Message);
        var folder = RecordFolder(root);
        if (ReadRecord(folder) is not { } record) return new(false, Loc.Translate("RealmlistNotManaged"));
        var path = Path.Combine(root, "Data", record.Locale, "realmlist.wtf");
        try
        {
            if (record.OriginalExisted)
            {
                var backup = Path.Combine(folder, BackupName);
                byte[]? original = File.Exists(backup) ? File.ReadAllBytes(backup) : null;
                if (original is null || Sha256(original) != record.OriginalSha256)
                    return new(false, Loc.Translate("RealmlistBackupDamaged"));
                WriteAtomically(path, original);
            }
            else
            {
                File.Delete(path);
            }
            Directory.Delete(folder, true);
            return new(true, Loc.Translate(record.OriginalExisted ? "RealmlistRestored" : "RealmlistRemoved"));
        }
        catch (Exception error) when (Expected(error))
        {
            return new(false, Loc.FormatText("RealmlistWriteFailed", error.Message));
        }
    }

    /// <summary>A host name or IPv4 address, optionally with :port; no scheme, path or spaces.</summary>
    public static bool IsValidAddress(string? address)
    {
        if (string.IsNullOrWhiteSpace(address)) return false;
        var parts = address.Split(':');
        if (parts.Length > 2 || parts[0].Length > 253) return false;
        if (parts.Length == 2 && !(parts[1].All(char.IsAsciiDigit) && int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var port) && port is > 0 and <= 65535))
            return false;
        var labels = parts[0].Split('.');
        // Only digits and dots make an IPv4 address, which needs four parts of 0 to 255.
        return parts[0].All(c => char.IsAsciiDigit(c) || c == '.')
            ? labels.Length == 4 && labels.All(label => label.Length is > 0 and <= 3 && byte.TryParse(label, NumberStyles.None, CultureInfo.InvariantCulture, out _))
            : labels.All(HostLabel.IsMatch);
    }

    /// <summary>
    /// The locale folder (the one Config.wtf names when there are several), its realmlist.wtf and
    /// the last realmlist line in it, which is the one the game uses.
    /// </summary>
    private static RealmlistDetection Detect(string root)
    {
        var managed = ReadRecord(RecordFolder(root))?.Address;
        try
        {
            var data = Path.Combine(root, "Data");
            var locales = Directory.Exists(data)
                ? Directory.EnumerateDirectories(data).Select(folder => Path.GetFileName(folder)).Where(name => LocaleName.IsMatch(name)).Order(StringComparer.Ordinal).ToArray()
                : [];
            if (locales.Length == 0) return new(RealmlistState.NoLocaleFolder, "", "", null, managed, Loc.Translate("RealmlistNoLocale"));
            var locale = locales.Length == 1 ? locales[0] : ConfiguredLocale(root, locales);
            if (locale is null)
                return new(RealmlistState.SeveralLocales, "", "", null, managed, Loc.FormatText("RealmlistSeveralLocales", string.Join(", ", locales)));

            var path = Path.Combine(data, locale, "realmlist.wtf");
            if (!File.Exists(path)) return new(RealmlistState.FileMissing, locale, path, null, managed, Loc.FormatText("RealmlistMissing", locale));
            var address = Encoding.Latin1.GetString(File.ReadAllBytes(path)).Split('\n')
                .Select(line => RealmlistLine.Match(line)).LastOrDefault(match => match.Success)?.Groups[1].Value;
            return new(RealmlistState.Found, locale, path, address, managed, address is null
                ? Loc.FormatText("RealmlistNoEntry", locale)
                : Loc.FormatText("RealmlistPointsTo", locale, address));
        }
        catch (Exception error) when (Expected(error))
        {
            return new(RealmlistState.Unreadable, "", "", null, managed, Loc.FormatText("RealmlistUnreadable", error.Message));
        }
    }

    /// <summary>The locale that WTF/Config.wtf sets, when it is one of the client's folders.</summary>
    private static string? ConfiguredLocale(string root, string[] locales)
    {
        var config = Path.Combine(root, "WTF", "Config.wtf");
        if (!File.Exists(config)) return null;
        var named = File.ReadLines(config).Select(line => LocaleLine.Match(line)).LastOrDefault(match => match.Success)?.Groups[1].Value;
        return locales.FirstOrDefault(locale => string.Equals(locale, named, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Sets the first realmlist line to the address and drops later ones; a file without one gets it
    /// on top. Every other line stays as it was, line endings included.
    /// </summary>
    private static string WithAddress(string text, string address)
    {
        var line = "set realmlist " + address;
        var written = false;
        var lines = new List<string>();
        foreach (var old in text.Split('\n'))
        {
            if (!RealmlistLine.IsMatch(old))
            {
                lines.Add(old);
                continue;
            }
            if (!written) lines.Add(line + (old.EndsWith('\r') ? "\r" : ""));
            written = true;
        }
        var newline = text.Contains('\n') && !text.Contains("\r\n") ? "\n" : "\r\n";
        return written ? string.Join('\n', lines) : line + newline + text;
    }

    private static RealmlistDetection NoClient() =>
        new(RealmlistState.NoClient, "", "", null, null, Loc.Translate("ChooseVerifiedFirst"));

    private static string RecordFolder(string root) => Path.Combine(root, "Interface", "CalreTra-program-backup", "realmlist");

    /// <summary>The saved record; a missing or unreadable one, or one naming no plain locale, is none.</summary>
    private static RealmlistRecord? ReadRecord(string folder)
    {
        try
        {
            var path = Path.Combine(folder, RecordName);
            var record = File.Exists(path) ? JsonSerializer.Deserialize<RealmlistRecord>(File.ReadAllBytes(path), Json) : null;
            return record is { SchemaVersion: 1, Locale: { } locale, Address: not null } && LocaleName.IsMatch(locale) ? record : null;
        }
        catch (Exception error) when (Expected(error) || error is JsonException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>Writes beside the target first, then moves the copy into place.</summary>
    private static void WriteAtomically(string path, byte[] content)
    {
        var temp = path + ".tmp";
        try
        {
            File.WriteAllBytes(temp, content);
            File.Move(temp, path, true);
        }
        catch (Exception error) when (Expected(error))
        {
            try { File.Delete(temp); } catch (Exception cleanup) when (Expected(cleanup)) { }
            throw;
        }
    }

    private static string Sha256(byte[] content) => Convert.ToHexString(SHA256.HashData(content));

    private static bool Expected(Exception error) => error is IOException or UnauthorizedAccessException or SecurityException;
}
