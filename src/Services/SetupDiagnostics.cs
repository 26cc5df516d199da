using System.IO;
using System.Text;
using System.Text.Json;

namespace CalreTra.App.Services;

/// <summary>
/// The setup log beside the settings file: one JSON line per step of a game setup, tagged with the
/// time and the program version, for the player to send with a report.
/// </summary>
internal static class SetupDiagnostics
{
    /// <summary>
    /// The size the log may reach before it is moved to setup.previous.log: as much as the
    /// diagnostics window reads.
    /// </summary>
    private const int MaxBytes = ProgramDiagnostics.ReadBytes;
    private static readonly object Gate = new();
    private static readonly JsonSerializerOptions Json = new()
    {
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    internal static string FilePath => Path.Combine(Path.GetDirectoryName(AppSettings.FilePath)!, "Logs", "setup.log");

    /// <summary>
    /// Appends one line with the stage, the folder or file it concerns, and the error's HRESULT,
    /// type and message or the detail given. Returns false, and never throws, when the line
    /// cannot be written.
    /// </summary>
    internal static bool Record(string stage, string path, Exception? error = null, string? detail = null)
    {
        try
        {
            var line = JsonSerializer.Serialize(new
            {
                utc = DateTime.UtcNow.ToString("O"),
                version = typeof(SetupDiagnostics).Assembly.GetName().Version!.ToString(3),
                stage,
                path,
                // ProgramDiagnostics shows the hresult only when it is "0x" and eight upper-case
                // hex digits.
                hresult = error is null ? null : "0x" + error.HResult.ToString("X8"),
                error = error?.GetType().Name,
                message = error?.Message,
                detail
            }, Json) + "\n";
            lock (Gate)
            {
                var file = FilePath;
                Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                // A line that would take the log past 512 KiB starts a new one; the old log
                // replaces setup.previous.log, so the reader always sees whole files.
                if (File.Exists(file) && new FileInfo(file).Length + Encoding.UTF8.GetByteCount(line) > MaxBytes)
                    File.Move(file, Path.Combine(Path.GetDirectoryName(file)!, "setup.previous.log"), true);
                File.AppendAllText(file, line);
            }
            return true;
        }
        catch (Exception)
        {
            // Diagnostics never break setup; a line that cannot be written is dropped.
            return false;
        }
    }
}
