/*
 * Holds an install transaction's journal of path moves, plus an outcome flag and message.
 */
namespace CalreTra.App.Models;

internal sealed record AddonInstallJournal(
    int SchemaVersion,
    string TransactionId,
    string Operation,
    string AddonId,
    string Scratch,
    IReadOnlyList<string> DiscardOnCommit,
    List<AddonJournalMove> Moves);

/// <summary>
/// One recorded move, from a source path to a destination path.
/// </summary>
internal sealed record AddonJournalMove(string From, string To);

internal sealed record AddonInstallResult(bool Succeeded, string Message);
