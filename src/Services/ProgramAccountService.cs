/*
 * Manages a program account session against one fixed HTTPS endpoint. It covers a device-code
 * sign-in (BeginAsync, BrowserAddress, PollAsync, ConnectAsync), heartbeats that refresh a cached
 * account snapshot and game-access check, diagnostics upload and a support workspace. State lives
 * in one immutable Document holding the bearer token, its expiry, the last snapshot and a queue of
 * tokens still to be revoked. The Document is persisted encrypted for the current Windows user and
 * replaced in memory only after Save succeeds. Methods that read or change it serialize on a
 * single-slot semaphore, every request goes through PostAsync, and callers learn of updates
 * through Changed.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Net.Http.Headers;

namespace CalreTra.App.Services;

internal sealed class ProgramAccountService {
    private static readonly Uri Endpoint = new("https://www.launcher-account.example/program/");
    /// <summary>
    /// Redirects are not followed, so a 3xx answer reaches PostAsync's non-success branch and
    /// becomes "unavailable"; the 15-second timeout applies to each request on this shared client.
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler{AllowAutoRedirect=false, UseCookies=false}) {Timeout=TimeSpan.FromSeconds(15)};
    private readonly HttpClient http;
    /// <summary>
    /// The encrypted session file sits in the same directory as the settings file.
    /// </summary>
    private readonly string path = Path.Combine(Path.GetDirectoryName(AppSettings.FilePath)!, "account.bin");
    private readonly SemaphoreSlim gate = new(1, 1);
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private Document document;
    public event Action? Changed;
    /// <summary>
    /// Connected only means a token is stored, not that the server accepted it; Offline stays true
    /// until a heartbeat succeeds.
    /// </summary>
    public bool Connected => document.Token != null;
    public bool Offline { get; private set; } = true;
    public ProgramAccountSnapshot? Snapshot => document.Snapshot;
    public ProgramGameAccessCheck? GameAccess { get; private set; }
    public bool GameAccessOffline { get; private set; } = true;

    public ProgramAccountService() : this(Http) { }
    /// <summary>
    /// The stored session is read synchronously here, so a new instance starts with whatever
    /// account.bin held, or signed out.
    /// </summary>
    internal ProgramAccountService(HttpClient client) { http=client; document = Load(); }

    public Task<ProgramConnection> BeginAsync(CancellationToken cancellation) => PostAsync<ProgramConnection>("begin", new { version = Version }, null, cancellation);
    public async Task<ProgramGrant> PollAsync(string deviceCode, CancellationToken cancellation) {
        JsonElement body = await PostAsync<JsonElement>("poll", new { version = Version, deviceCode }, null, cancellation);
        // An object with a string error field is returned as a grant carrying only that error,
        // with no token and zero expiry, rather than thrown.
        if (body.ValueKind == JsonValueKind.Object && body.TryGetProperty("error", out JsonElement error) && error.ValueKind == JsonValueKind.String) return new ProgramGrant(null, 0, error.GetString());
        // Otherwise accessToken must be a string and expiresAt a number that fits in Int64.
        if (body.ValueKind != JsonValueKind.Object || !body.TryGetProperty("accessToken", out JsonElement token) || token.ValueKind != JsonValueKind.String || !body.TryGetProperty("expiresAt", out JsonElement seconds) || seconds.ValueKind != JsonValueKind.Number || !seconds.TryGetInt64(out long expires)) throw new ProgramAccountException("invalid_response", false);
        return new ProgramGrant(token.GetString(), expires, null);
    }
    private static string Version => typeof(ProgramAccountService).Assembly.GetName().Version!.ToString(3);
    public static Uri BrowserAddress(ProgramConnection connection, bool czech) {
        // Every server-supplied field is checked before a browser is opened: https, the endpoint's
        // host on port 443, path /program/connect, no user info or fragment, a query of exactly
        // "?request=" plus 32 lowercase hex RequestId, a 64-hex DeviceCode and a DisplayCode like
        // "AB12-CD34". Any mismatch throws invalid_response.
        if (!Uri.TryCreate(connection.VerificationUri, UriKind.Absolute, out Uri? uri) || uri.Scheme != "https" || uri.Host != Endpoint.Host || uri.Port != 443 || uri.AbsolutePath != "/program/connect" || uri.UserInfo.Length != 0 || uri.Fragment.Length != 0 || !Regex.IsMatch(connection.RequestId, "^[a-f0-9]{32}$") || uri.Query != "?request=" + connection.RequestId || connection.DeviceCode?.Length != 64 || !connection.DeviceCode.All(Uri.IsHexDigit) || !Regex.IsMatch(connection.DisplayCode, "^[A-F0-9]{4}-[A-F0-9]{4}$")) throw new ProgramAccountException("invalid_response", false);
        // Because the query was proven to be only "?request=…", appending "&lang=cs" or "&lang=en"
        // yields a well-formed second parameter.
        return new Uri(uri.AbsoluteUri + (czech ? "&lang=cs" : "&lang=en"));
    }
    public async Task ConnectAsync(ProgramGrant grant, CancellationToken cancellation) {
        string? token = grant.AccessToken;
        // The token is checked before the gate is taken: exactly 64 hex characters and a positive
        // expiry.
        if (token is not {Length:64} || !token.All(Uri.IsHexDigit) || grant.ExpiresAt <= 0) throw new ProgramAccountException("invalid_response", false);
        await gate.WaitAsync(cancellation);
        try {
            // A cancellation that arrived while waiting for the gate stops here, before anything
            // is saved.
            cancellation.ThrowIfCancellationRequested();
            string[] revocations = document.Revocations ?? Array.Empty<string>();
            if (document.Token is { } previous) revocations = [.. revocations, previous];
            // The previous token joins the revocation queue; Distinct drops repeats and
            // TakeLast(20) keeps the newest, so 20 queued plus one previous drops the oldest. The
            // snapshot is reset because it belonged to the old session.
            Document next = new(token, grant.ExpiresAt, null, revocations.Distinct().TakeLast(20).ToArray());
            try { Save(next); }
            catch (Exception) {
                // If saving fails, the new token would be lost, so it is revoked on the server
                // with CancellationToken.None so the caller's cancellation cannot skip it. Revoke
                // errors are ignored, the save error is rethrown and the in-memory document stays
                // unchanged.
                try { await PostAsync<JsonElement>("revoke", new { version = Version }, token, CancellationToken.None); } catch { }
                throw;
            }
            // Game access and online state are reset until RefreshAsync fetches data for the new
            // token.
            document = next; Offline = true; GameAccess = null; GameAccessOffline = true; Changed?.Invoke();
        } finally { gate.Release(); }
        // Called after the gate is released because SemaphoreSlim is not reentrant; it drains the
        // queue, including the old token, and sends the first heartbeat.
        await RefreshAsync(cancellation);
    }
    public async Task DisconnectAsync(CancellationToken cancellation) {
        await gate.WaitAsync(cancellation);
        try {
            string[] revocations = document.Revocations ?? Array.Empty<string>();
            if (document.Token is { } previous) revocations = [.. revocations, previous];
            Document next = new(null, 0, null, revocations.Distinct().TakeLast(20).ToArray());
            // Saving comes first, so if Save throws, the session in memory is untouched and the
            // exception reaches the caller.
            Save(next); document = next; Offline = true; GameAccess = null; GameAccessOffline = true; Changed?.Invoke();
        } finally { gate.Release(); }
        await RefreshAsync(cancellation);
    }
    public async Task RefreshAsync(CancellationToken cancellation) {
        await gate.WaitAsync(cancellation);
        try {
            // The revocation queue is drained in order, and each token is removed and saved only
            // after its revoke succeeds or the server answers that the token is no longer valid.
            // On any other failure the loop stops and the remaining tokens are kept for the next
            // refresh.
            foreach (string token in document.Revocations ?? Array.Empty<string>()) {
                try { try { await PostAsync<JsonElement>("revoke", new { version = Version }, token, cancellation); }
                    catch (ProgramAccountException ex) when (ex.Code == "invalid_token") { }
                    // foreach walks the array captured at loop start, while document is replaced
                    // each round; the non-null assertion holds because the loop only runs over a
                    // non-null queue.
                    Document next = document with { Revocations = document.Revocations!.Where(value => value != token).ToArray() };
                    Save(next); document = next;
                } catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { throw; } catch { break; }
            }
            // With no token the method returns here, inside the try, so the gate is still released
            // but Changed is not raised.
            string? active = document.Token; if (active is null) return;
            try {
                ProgramAccountSnapshot snapshot = await PostAsync<ProgramAccountSnapshot>("heartbeat", new { version = Version }, active, cancellation);
                // A snapshot is accepted only with an account and both reward parts present, id at
                // least 1, credit points not negative, and a display name of at most 128
                // characters.
                if (snapshot.Account is null || snapshot.Rewards?.First is null || snapshot.Rewards.Daily is null || snapshot.Account.Id < 1 || snapshot.Account.CreditPoints < 0 || snapshot.Account.DisplayName is null || snapshot.Account.DisplayName.Length > 128) throw new ProgramAccountException("invalid_response", false);
                // Offline turns false only after the snapshot is persisted. Game access is checked
                // with the same token and account id, and its non-token failures are absorbed
                // inside, so they never mark the heartbeat offline.
                Document next = document with { Snapshot = snapshot }; Save(next); document = next; Offline = false;
                await CheckGameAccessCoreAsync(active, snapshot.Account.Id, cancellation);
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { throw; }
            catch (ProgramAccountException ex) when (ex.Code == "invalid_token") {
                // A 401 from the heartbeat or from game_access lands here. Token and snapshot are
                // dropped, but the queue is kept; the rejected token itself is not queued.
                Document cleared = new(null, 0, null, document.Revocations); Save(cleared); document = cleared; Offline = true; GameAccess = null; GameAccessOffline = true;
            }
            catch { Offline = true; GameAccessOffline = true; }
            Changed?.Invoke();
        } finally { gate.Release(); }
    }
    public async Task CheckGameAccessAsync(CancellationToken cancellation) {
        await gate.WaitAsync(cancellation);
        try {
            string? token = document.Token;
            // Without a token or a cached account there is nothing to check, and Changed is not
            // raised.
            if (token is null || document.Snapshot?.Account is not { } account) return;
            try { await CheckGameAccessCoreAsync(token, account.Id, cancellation); }
            catch (ProgramAccountException ex) when (ex.Code == "invalid_token") {
                Document cleared = new(null, 0, null, document.Revocations); Save(cleared); document = cleared; Offline = true; GameAccess = null; GameAccessOffline = true;
            }
            // Reached after success, after an absorbed failure or after a cleared token; a
            // caller's cancellation propagates instead and skips Changed.
            Changed?.Invoke();
        } finally { gate.Release(); }
    }
    private async Task CheckGameAccessCoreAsync(string token, long accountId, CancellationToken cancellation) {
        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        // The linked source adds a 4-second cap. When the cap fires, PostAsync rethrows the
        // cancellation because the linked token is cancelled, but the filter below tests the
        // caller's token, so a timeout falls to the silent catch.
        timeout.CancelAfter(TimeSpan.FromSeconds(4));
        // Set first, so any early return or swallowed failure leaves it true while GameAccess
        // keeps its previous value.
        GameAccessOffline = true;
        try {
            ProgramGameAccessCheck access = await PostAsync<ProgramGameAccessCheck>("game_access", new { version = Version }, token, timeout.Token);
            // The result must pass IsValidFor for this account at the current Unix time; otherwise
            // the invalid_response is absorbed by the catch-all.
            if (!access.IsValidFor(accountId, DateTimeOffset.UtcNow.ToUnixTimeSeconds())) throw new ProgramAccountException("invalid_response", false);
            // An "unavailable" status is not stored, and the flag stays true.
            if (access.Status == "unavailable") return;
            GameAccess = access;
            GameAccessOffline = false;
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { throw; }
        catch (ProgramAccountException ex) when (ex.Code == "invalid_token") { throw; }
        catch { }
    }
    internal async Task SendDiagnosticsAsync(long accountId, uint reportId, string body, string requestKey, bool czech, CancellationToken cancellation) {
        // reportId is unsigned, so "<= 0" rejects only 0; the body must be non-blank and fit
        // ProgramDiagnostics.SendBytes in UTF-8.
        if (reportId <= 0 || string.IsNullOrWhiteSpace(body) || Encoding.UTF8.GetByteCount(body) > ProgramDiagnostics.SendBytes) throw new ProgramAccountException("diagnostic_invalid", false);
        await gate.WaitAsync(cancellation);
        try {
            string? token = document.Token;
            // Reports are sent only for the account in the cached snapshot; a mismatch or missing
            // token throws invalid_token locally, and the finally still releases the gate.
            if (token is null || document.Snapshot?.Account.Id != accountId) throw new ProgramAccountException("invalid_token", false);
            JsonElement response = await PostAsync<JsonElement>("diagnostics", new { version = Version, accountId, reportId, body, requestKey, locale = czech ? "cs" : "en" }, token, cancellation);
            // The server must answer sent: true and echo the same reportId. These failures carry
            // true as the second argument, unlike the local checks.
            if (response.ValueKind != JsonValueKind.Object || !response.TryGetProperty("sent", out JsonElement sent) || sent.ValueKind != JsonValueKind.True || !response.TryGetProperty("reportId", out JsonElement returned) || returned.ValueKind != JsonValueKind.Number || !returned.TryGetUInt32(out uint value) || value != reportId) throw new ProgramAccountException("invalid_response", true);
        } finally { gate.Release(); }
    }

    internal Task<ProgramConnection> BeginSupportAsync(CancellationToken cancellation) => PostAsync<ProgramConnection>("support_begin", new { version = Version }, null, cancellation);

    /// <summary>
    /// The caller's token is used instead of the stored one, and the gate is not taken; only the
    /// three listed states are accepted.
    /// </summary>
    internal async Task<string> CheckSupportAsync(string token, CancellationToken cancellation) {
        JsonElement response = await PostAsync<JsonElement>("support_state", new { version = Version }, token, cancellation);
        if (response.ValueKind == JsonValueKind.Object && response.TryGetProperty("state", out JsonElement state) && state.ValueKind == JsonValueKind.String && state.GetString() is "verified" or "expired" or "pending")
            return state.GetString()!;
        throw new ProgramAccountException("invalid_response", false);
    }

    internal static Uri SupportBrowserAddress(ProgramConnection connection, bool czech) {
        string source = connection.VerificationUri ?? throw new ProgramAccountException("invalid_response", false);
        if (!source.StartsWith("https://www.launcher-account.example/program/support?", StringComparison.Ordinal))
            throw new ProgramAccountException("invalid_response", false);
        // The support path is rewritten to /program/connect so BrowserAddress applies its full
        // checks and adds the lang parameter; the path is then set back while the query stays. For
        // example, /program/support?request=… is checked as /program/connect?request=… and
        // returned as /program/support?request=…&lang=en.
        UriBuilder connect = new(BrowserAddress(connection with { VerificationUri = source.Replace("/program/support?", "/program/connect?", StringComparison.Ordinal) }, czech));
        connect.Path = "/program/support";
        return connect.Uri;
    }

    internal async Task<ProgramSupportWorkspace> ReadSupportAsync(long? accountId, string? guestToken, bool czech, CancellationToken cancellation) {
        ProgramSupportWorkspace workspace = await SupportPostAsync<ProgramSupportWorkspace>("support_tickets", accountId, guestToken, new { version = Version, accountId, guest = guestToken != null, locale = czech ? "cs" : "en" }, cancellation);
        // The ticket list may be empty, but there must be at least one category. Each ticket needs
        // a non-zero id and a title, and each category needs a key and a label.
        if (workspace.Tickets is null || workspace.Categories is not { Length: > 0 } || workspace.Tickets.Any(ticket => ticket is null || ticket.Id == 0 || string.IsNullOrWhiteSpace(ticket.Title)) || workspace.Categories.Any(category => category is null || string.IsNullOrWhiteSpace(category.Key) || string.IsNullOrWhiteSpace(category.Label)))
            throw new ProgramAccountException("invalid_response", false);
        return workspace;
    }

    internal async Task<uint> SubmitSupportAsync(long? accountId, string? guestToken, uint reportId, ProgramSupportDraft? draft, string diagnostic, string requestKey, bool czech, CancellationToken cancellation) {
        // Without a draft, the call attaches a diagnostic to an existing report, so it needs a
        // non-zero reportId and a non-blank diagnostic; the size cap applies in both cases.
        if ((draft is null && (reportId == 0 || string.IsNullOrWhiteSpace(diagnostic))) || Encoding.UTF8.GetByteCount(diagnostic) > ProgramDiagnostics.SendBytes) throw new ProgramAccountException("diagnostic_invalid", false);
        JsonElement response = await SupportPostAsync<JsonElement>("support_submit", accountId, guestToken, new { version = Version, accountId, guest = guestToken != null, locale = czech ? "cs" : "en", reportId, isDraft = draft is not null, category = draft?.Category, title = draft?.Title, description = draft?.Description, diagnostic, requestKey }, cancellation);
        // A non-zero reportId is required. Without a draft it must equal the one sent; with a
        // draft the server's new id is returned.
        if (response.ValueKind != JsonValueKind.Object || !response.TryGetProperty("sent", out JsonElement sent) || sent.ValueKind != JsonValueKind.True || !response.TryGetProperty("reportId", out JsonElement returned) || returned.ValueKind != JsonValueKind.Number || !returned.TryGetUInt32(out uint value) || value == 0 || (draft is null && value != reportId)) throw new ProgramAccountException("invalid_response", true);
        return value;
    }

    private async Task<T> SupportPostAsync<T>(string action, long? accountId, string? guestToken, object body, CancellationToken cancellation) {
        // A guest token skips the gate and the stored session entirely.
        if (guestToken != null) return await PostAsync<T>(action, body, guestToken, cancellation);
        await gate.WaitAsync(cancellation);
        try {
            string? token = document.Token;
            // A signed-in request needs an accountId that matches the cached snapshot. The gate is
            // held for the whole request, so it cannot overlap a refresh or token change.
            if (!accountId.HasValue || token is null || document.Snapshot?.Account.Id != accountId) throw new ProgramAccountException("invalid_token", false);
            return await PostAsync<T>(action, body, token, cancellation);
        } finally { gate.Release(); }
    }

    private async Task<T> PostAsync<T>(string action, object body, string? token, CancellationToken cancellation) {
        try {
            using HttpRequestMessage request = new(HttpMethod.Post, new Uri(Endpoint, action));
            request.Content = JsonContent.Create(body);
            request.Headers.Add("X-CalreTra-Client", "windows");
            request.Headers.UserAgent.ParseAdd("CalreTra-program/" + Version);
            if (token is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using HttpResponseMessage response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellation);
            if (response.StatusCode == HttpStatusCode.Unauthorized) throw new ProgramAccountException("invalid_token", false);
            // Responses are buffered with a size cap before reading: 1 MiB for the ticket list and
            // 128 KiB for every other action. A larger body makes the load fail instead of being
            // read whole.
            await response.Content.LoadIntoBufferAsync((action == "support_tickets" ? 1_024 : 128) * 1_024, cancellation);
            string raw = await response.Content.ReadAsStringAsync(cancellation);
            if (!response.IsSuccessStatusCode) {
                ProgramAccountDiagnostics.Record(action, "HTTP", (int)response.StatusCode);
                // The first matching arm wins. A 429 on support_submit whose body contains
                // "ticket_limit" becomes ticket_limit, any other 429 becomes slow_down, a 404 on
                // diagnostics becomes diagnostic_unavailable, and a 400 on any action but
                // diagnostics falls to unavailable.
                string code = response.StatusCode switch {
                    HttpStatusCode.NotFound when action == "support_submit" => "diagnostic_unavailable",
                    HttpStatusCode.UnprocessableEntity when action == "support_submit" => "diagnostic_invalid",
                    HttpStatusCode.TooManyRequests when action == "support_submit" && raw.Contains("\"ticket_limit\"", StringComparison.Ordinal) => "ticket_limit",
                    HttpStatusCode.TooManyRequests => "slow_down",
                    HttpStatusCode.Forbidden or HttpStatusCode.NotFound when action == "diagnostics" => "diagnostic_unavailable",
                    HttpStatusCode.BadRequest or HttpStatusCode.UnprocessableEntity when action == "diagnostics" => "diagnostic_invalid",
                    HttpStatusCode.UpgradeRequired => "update_required",
                    _ => "unavailable" };
                // The second argument is true only for 408 and 5xx answers.
                throw new ProgramAccountException(code, response.StatusCode == HttpStatusCode.RequestTimeout || (int)response.StatusCode >= 500);
            }
            // Web defaults read camelCase names case-insensitively. A literal null body becomes
            // invalid_response, and malformed JSON throws JsonException, which is caught below.
            return JsonSerializer.Deserialize<T>(raw, Json) ?? throw new ProgramAccountException("invalid_response", false);
        } catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { throw; }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or JsonException) { ProgramAccountDiagnostics.Record(action, ex.GetType().Name, 0); throw new ProgramAccountException(ex is JsonException ? "invalid_response" : "network", ex is not JsonException); }
    }
    private Document Load() {
        try {
            // No file means a signed-out, empty session.
            if (!File.Exists(path)) return new Document();
            byte[] protectedBytes = File.ReadAllBytes(path);
            // Decryption uses the current user's scope, so a file from another user or machine
            // fails here and is treated like a missing file.
            byte[] raw = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser);
            // The decrypted JSON holds the token, so it is zeroed once parsing ends, whether or
            // not parsing succeeds.
            try { return JsonSerializer.Deserialize<Document>(raw, Json) ?? new Document(); }
            finally { CryptographicOperations.ZeroMemory(raw); }
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException or JsonException) { return new Document(); }
    }
    private void Save(Document next) {
        // The plaintext is zeroed in finally, even when encryption or writing throws.
        byte[] raw = JsonSerializer.SerializeToUtf8Bytes(next, Json);
        try {
            byte[] protectedBytes = ProtectedData.Protect(raw, null, DataProtectionScope.CurrentUser);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            string temp = path + ".tmp";
            File.WriteAllBytes(temp, protectedBytes);
            // Writing to a .tmp file and then moving it with overwrite means a failed write leaves
            // the previous account.bin whole. Exceptions propagate, so callers keep their old
            // document.
            File.Move(temp, path, true);
        } finally { CryptographicOperations.ZeroMemory(raw); }
    }
    /// <summary>
    /// The defaults make new Document() a signed-out session with an empty queue, and with
    /// expressions copy it while changing a single member.
    /// </summary>
    private sealed record Document(string? Token = null, long ExpiresAt = 0, ProgramAccountSnapshot? Snapshot = null, string[]? Revocations = null);
}
