using System.IO;
using System.Linq;
using System.Reflection;

namespace CalreTra.App.Services;

/// <summary>
/// Appends short account diagnostics, each tagged with the program version,
/// to a bounded log beside the settings file.
/// </summary>
internal static class ProgramAccountDiagnostics
{
    /// <summary>
    /// Appends one line. Stage and reason are reduced to ASCII letters,
    /// digits, '-' and '_' before they are written.
    /// </summary>
    internal static void Record(string stage, string reason, int status = 0)
    {
        try
        {
            string directory = Path.Combine(Path.GetDirectoryName(AppSettings.FilePath)!, "Logs");
            Directory.CreateDirectory(directory);
            string file = Path.Combine(directory, "account.log");
            // Once the log passes 64 KiB it starts over instead of growing.
            if (File.Exists(file) && new FileInfo(file).Length > 64 * 1024)
            {
                // Truncating before appending means the new line becomes the first line of a fresh
                // log.
                File.WriteAllText(file, "");
            }
            // The timestamp is UTC in round-trip format, and fields are space-separated, which is
            // why Sanitize removes spaces.
            File.AppendAllText(file,
                $"{DateTime.UtcNow:O} {typeof(ProgramAccountDiagnostics).Assembly.GetName()
                    .Version!.ToString(3)} {Sanitize(stage)} {Sanitize(reason)} {status}\n");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Diagnostics never break the caller; a line that cannot be written is dropped.
        }
    }

    /// <summary>Keeps at most 64 ASCII letters, digits, '-' and '_'.</summary>
    internal static string Sanitize(string value) =>
        new(value.Where(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_').Take(64).ToArray());
}
