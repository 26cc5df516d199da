/*
 * Maps startup arguments to an update outcome: a success token, or a failed version and reason;
 * other argument shapes leave all fields null.
 */
namespace CalreTra.App;

internal sealed record ProgramStart(
    string? UpdatedToken = null,
    string? FailedVersion = null,
    string? FailureReason = null)
{
    internal static ProgramStart From(string[]? args) => args switch
    {
        ["--updated", var token] => new ProgramStart(UpdatedToken: token),
        ["--update-failed", var version, var reason] =>
            new ProgramStart(FailedVersion: version, FailureReason: reason),
        _ => new ProgramStart()
    };
}
