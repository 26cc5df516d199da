/*
 * Fetches the website's events feed in the chosen language and turns it into WebsiteEvent records.
 * LoadAsync sends a GET request and caps the body at 65536 bytes, both by the declared length and
 * while reading. It then passes the bytes to Parse, which drops the whole feed if the locale does
 * not match. Network, IO and timeout failures give null, while a cancellation the caller asked for
 * is rethrown. WebsiteEvent supplies the progress percentage, a one-time completion key and
 * Prague-time date labels.
 */
using System.Buffers;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using CalreTra.App.Localization;

namespace CalreTra.App.Services;

/// <summary>An event rendered by the website countdown service.</summary>
internal sealed record WebsiteEvent(
    int Id,
    string Title,
    DateTimeOffset StartsAt,
    DateTimeOffset EndsAt,
    string Description = "",
    string Accent = "factions",
    Uri? DetailsUri = null)
{
    public override string ToString() => Title;

    /// <summary>
    /// Event 7 ending at Unix time 1700000000 gives "7:1700000000"; if the end time moves, the key
    /// changes and the completion can be announced again.
    /// </summary>
    internal string CompletionKey => $"{Id}:{EndsAt.ToUnixTimeSeconds()}";

    internal double Elapsed(DateTimeOffset now)
    {
        // Exactly 100 is returned only once the event has ended. A running event is capped at
        // 99.999, so it never shows as complete. With a start at 10:00, an end at 12:00 and now at
        // 11:00, the result is 3600 / 7200 * 100 = 50. Before the start the value is negative and
        // clamps to 0.
        if (now >= EndsAt) return 100;
        return Math.Clamp((now - StartsAt).TotalSeconds / (EndsAt - StartsAt).TotalSeconds * 100,
            0, 99.999);
    }

    /// <summary>
    /// Announces only on the foreground home view, within ten minutes after the end, for a key not
    /// yet seen; the caller must record the key to stop repeats.
    /// </summary>
    internal bool ShouldAnnounce(DateTimeOffset now, bool foregroundHome, IEnumerable<string> seen)
        => foregroundHome && now >= EndsAt && now < EndsAt.AddMinutes(10)
           && !seen.Contains(CompletionKey);

    internal static string DateLabel(DateTimeOffset value)
    {
        // The zone suffix follows daylight saving at the converted instant: a July time gets CEST
        // (SELČ in Czech), a January time gets CET (SEČ).
        var tz = TimeZoneInfo.FindSystemTimeZoneById("Europe/Prague");
        var local = TimeZoneInfo.ConvertTime(value, tz);
        bool dst = tz.IsDaylightSavingTime(local);
        var zone = Loc.Language is AppLanguage.Czech
            ? dst ? "SELČ" : "SEČ"
            : dst ? "CEST" : "CET";
        // The invariant culture keeps the date format fixed whatever the UI culture is.
        return local.ToString("dd.MM.yyyy - HH:mm", CultureInfo.InvariantCulture) + " (" + zone + ")";
    }
}

internal sealed record CountdownFeed(
    DateTimeOffset ServerTime,
    IReadOnlyList<WebsiteEvent> Events);

/// <summary>
/// Reads only the aggregate events endpoint.
/// </summary>
internal sealed class CountdownService
{
    /// <summary>
    /// A single client is reused by every instance that gets none injected; its 10-second timeout
    /// surfaces as TaskCanceledException.
    /// </summary>
    private static readonly HttpClient Shared = new() { Timeout = TimeSpan.FromSeconds(10) };
    private readonly HttpClient _client;

    internal CountdownService(HttpClient? client = null) => _client = client ?? Shared;

    internal async Task<CountdownFeed?> LoadAsync(AppLanguage language, CancellationToken cancellation)
    {
        // Any language other than Czech maps to "en". The same locale goes into the query, the
        // header and the locale check in Parse.
        string locale = language == AppLanguage.Czech ? "cs" : "en";
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get,
                new Uri($"{BralalorServer.EventsFeedUri}?lang={locale}&language_choice=1"));
            request.Headers.AcceptLanguage.ParseAdd(locale);
            // Reading headers only lets the declared length be checked before the body is
            // downloaded.
            using var response = await _client.SendAsync(request,
                HttpCompletionOption.ResponseHeadersRead, cancellation);
            // A missing Content-Length passes this check, so the read loop enforces the limit
            // itself.
            if (!response.IsSuccessStatusCode ||
                response.Content.Headers.ContentLength is > 65536) return null;
            await using var stream = await response.Content.ReadAsStreamAsync(cancellation);
            using var buffer = new MemoryStream();
            var block = new byte[4096];
            int read;
            while ((read = await stream.ReadAsync(block, cancellation)) > 0)
            {
                // With 65000 bytes buffered and another 4096 read, the total is 69096, which
                // exceeds 65536, so the result is null.
                if (buffer.Length + read > 65536) return null;
                buffer.Write(block, 0, read);
            }
            return Parse(buffer.ToArray(), locale);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // Only a cancellation the caller requested is rethrown; an HttpClient timeout falls
            // through to the next handler and gives null.
            throw;
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or TaskCanceledException)
        {
            return null;
        }
    }

    /// <summary>
    /// Reads the events feed: its locale, which must be the one asked for, the server time and the
    /// events. An event without an id, title, start or end, or one that ends before it starts, is
    /// left out; JSON that is not the feed gives null.
    /// </summary>
    internal static CountdownFeed? Parse(byte[] json, string locale)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            // A feed that reports a different locale, has no valid server time or has no events
            // array is rejected as a whole.
            if (root.ValueKind != JsonValueKind.Object || Text(root, "locale") != locale
                || !TryTime(root, "server_time", out var serverTime)
                || !root.TryGetProperty("events", out var items) || items.ValueKind != JsonValueKind.Array)
                return null;
            var events = new List<WebsiteEvent>();
            foreach (var item in items.EnumerateArray())
            {
                // Bad entries are skipped one by one. An id must be a JSON number that fits Int32,
                // so 1.5 or 3000000000 is skipped; an end equal to the start is kept.
                if (item.ValueKind != JsonValueKind.Object
                    || !item.TryGetProperty("id", out var id) || id.ValueKind != JsonValueKind.Number
                    || !id.TryGetInt32(out int number) || Text(item, "title") is not { } title
                    || !TryTime(item, "starts_at", out var starts) || !TryTime(item, "ends_at", out var ends)
                    || ends < starts) continue;
                // A missing description becomes empty and a missing accent becomes "factions".
                events.Add(new WebsiteEvent(number, title, starts, ends, Text(item, "description") ?? "",
                    Text(item, "accent") ?? "factions", ReadDetailsUri(item)));
            }
            return new CountdownFeed(serverTime, events);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// A non-string value, such as a number, counts as missing.
    /// </summary>
    private static string? Text(JsonElement item, string key) =>
        item.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    /// <summary>Reads an ISO 8601 time such as "2026-05-01T18:00:00Z".</summary>
    private static bool TryTime(JsonElement item, string key, out DateTimeOffset time)
    {
        time = default;
        // A non-string value or a string that does not parse as a date-time gives false.
        return item.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String
            && value.TryGetDateTimeOffset(out time);
    }

    private static Uri? ReadDetailsUri(JsonElement item)
    {
        if (!item.TryGetProperty("details_url", out var value) ||
            value.ValueKind != JsonValueKind.String) return null;
        string? raw = value.GetString();
        // An empty string or one longer than 2048 characters gives null before any parsing; an
        // explicit non-default port is rejected later.
        if (raw is not { Length: > 0 and <= 2048 }) return null;
        // Accept only the public website URI; remote text never names a local
        // file, script, or an arbitrary external destination.
        return Uri.TryCreate(raw, UriKind.Absolute, out var parsed)
               && parsed.IsWellFormedOriginalString() && parsed.Scheme == Uri.UriSchemeHttps
               && parsed.IsDefaultPort && parsed.UserInfo.Length == 0
               && parsed.Host is "gameportal.example" or "www.gameportal.example" ? parsed : null;
    }
}
