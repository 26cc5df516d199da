using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace CalreTra.App.Services;

/// <summary>
/// Repaired counts files fixed; Unresolved lists the ones that could not be resolved.
/// </summary>
internal sealed record ClientRepairResult(bool Succeeded, int Repaired, IReadOnlyList<string> Unresolved, string Message);
/// <summary>
/// Reports whether the installed client build is valid, with a message for the user.
/// </summary>
internal sealed record ClientBuildCheck(bool Succeeded, string Message);
