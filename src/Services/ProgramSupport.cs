/*
 * Declares immutable records for support categories, workspaces, drafts and access grants, and an
 * exception for an unavailable account request.
 */
using System;

namespace CalreTra.App.Services;

internal sealed record ProgramSupportCategory(string Key, string Label);
internal sealed record ProgramSupportWorkspace(ProgramSupportTicket[] Tickets, ProgramSupportCategory[] Categories);
internal sealed record ProgramSupportDraft(string Category, string Title, string Description);

internal sealed record ProgramGrant(string AccessToken, long ExpiresAt, string? Error);

/// <summary>
/// The message is fixed, so callers tell failures apart by Code and Retryable, which defaults to
/// false.
/// </summary>
internal sealed class ProgramAccountException(string code, bool retryable = false) : Exception("Program account request unavailable.")
{
    public string Code { get; } = code;
    public bool Retryable { get; } = retryable;
}
