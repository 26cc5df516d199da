using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalreTra.App.Services;

/// <summary>
/// GarteDex-owned update state — <c>state.json</c>. The applier's <c>current.json</c> schema is
/// unchanged; this file records the last failed update (its own failure reason — never the
/// applier's rollback-primitive result) and one-shot completion flag.
/// </summary>
/// <param name="Other">
/// Unrecognised JSON fields round-tripped untouched on every write: a future GarteDex
/// version's additions are not deleted by an older build.
/// </param>
internal sealed record ProgramUpdateState(
    string? FailedVersion = null,
    string? FailureReason = null,
    string? UpdatedFrom = null,
    string? UpdatedTo = null,
    bool Reported = false)
{
    /// <summary>
    /// Fields this record does not declare land here on read and are written back by Write, so a
    /// later build's additions survive an older build's update.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Other { get; init; }

    internal static string FilePath(string root) => Path.Combine(root, "state.json");

    internal static ProgramUpdateState Read(string root)
    {
        try
        {
            var path = FilePath(root);
            // A file holding JSON null deserializes to null, which is also treated as the empty
            // default state.
            return File.Exists(path)
                ? JsonSerializer.Deserialize<ProgramUpdateState>(File.ReadAllBytes(path), ProgramUpdateApplier.JsonOptions)
                      ?? new ProgramUpdateState()
                : new ProgramUpdateState();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // Any read failure, including malformed JSON, yields the empty default state rather
            // than surfacing an error.
            return new ProgramUpdateState();
        }
    }

    internal static void Write(string root, ProgramUpdateState state)
    {
        // Write failures are swallowed, so a lost record only means the next Read sees the earlier
        // or default state.
        try { ProgramUpdateApplier.WriteJson(FilePath(root), state); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Record a failed update, replacing any recorded success.</summary>
    internal static void RecordFailure(string root, string? version, UpdateFailure reason) =>
        Write(root, Read(root) with
        {
            FailedVersion = version,
            FailureReason = reason.ToString(),
            UpdatedFrom = null,
            UpdatedTo = null,
            Reported = false,
        });

    /// <summary>
    /// Recording a success clears any recorded failure and resets Reported, so the completion is
    /// reported once more.
    /// </summary>
    internal static void RecordSuccess(string root, string from, string to) =>
        Write(root, Read(root) with
        {
            FailedVersion = null,
            FailureReason = null,
            UpdatedFrom = from,
            UpdatedTo = to,
            Reported = false,
        });
}
