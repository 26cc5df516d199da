using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Media.Imaging;
using System.Xml;
using System.Xml.Linq;
using CalreTra.App.Localization;

namespace CalreTra.App.Services;

/// <summary>
/// Fetches the news headlines. The feed is already a sanitised,
/// bilingual summary, so the client re-sanitises nothing: it only strips tags
/// and HTML-decodes entities for plain-text display.
/// </summary>
public sealed partial class NewsService
{
    /// <summary>No news image may exceed 2 MiB, whether its length is advertised
    /// or it only grows this large while being read.</summary>
    private const int MaxThumbnailBytes = 2 * 1024 * 1024;
    /// <summary>Reject huge decoded surfaces (decompression bombs) before a full decode.</summary>
    private const int MaxSourceDimension = 4096;
    /// <summary>Decode thumbnails at most this large so resident bitmaps stay small.</summary>
    private const int DisplayDimension = 480;

    private static readonly HttpClient SharedClient = new()
    {
        Timeout = TimeSpan.FromSeconds(10),
    };

    /// <summary>Images are first-party assets; a redirect is refused.</summary>
    private static readonly HttpClient ThumbnailClient = new(new HttpClientHandler
    {
        AllowAutoRedirect = false,
        UseCookies = false,
    });

    private static readonly XNamespace MediaRss = "http://search.yahoo.com/mrss/";

    private readonly HttpClient _client;
    private readonly HttpClient _thumbnails;

    public NewsService() : this(SharedClient, ThumbnailClient)
    {
    }

    internal NewsService(HttpClient client, HttpClient? thumbnails = null)
    {
        _client = client;
        // Tests may inject the news client alone, and thumbnails then fall back to the shared
        // no-redirect client.
        _thumbnails = thumbnails ?? ThumbnailClient;
    }

    public async Task<IReadOnlyList<NewsItem>> LoadAsync(AppLanguage language, CancellationToken cancellation)
    {
        try
        {
            // Every language except Czech asks for the English feed.
            string locale = language == AppLanguage.Czech ? "cs" : "en";
            using var request = new HttpRequestMessage(
                HttpMethod.Get,
                new Uri($"{BralalorServer.NewsFeedUri}?lang={locale}&language_choice=1"));
            request.Headers.AcceptLanguage.ParseAdd(locale);
            using HttpResponseMessage response = await _client.SendAsync(request, cancellation);
            if (!response.IsSuccessStatusCode)
            {
                return Array.Empty<NewsItem>();
            }

            return Parse(
                await response.Content.ReadAsStringAsync(cancellation),
                language: language);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            return Array.Empty<NewsItem>();
        }
    }

    /// <summary>Internal for tests. Parses an RSS document into at most <paramref name="limit"/> items.</summary>
    internal static IReadOnlyList<NewsItem> Parse(string xml, int limit = 3, AppLanguage? language = null)
    {
        try
        {
            var document = XDocument.Parse(xml, LoadOptions.None);
            string? locale = language switch
            {
                null => null,
                AppLanguage.Czech => "cs",
                _ => "en",
            };
            // A feed that declares its channel language is shown only when that
            // language is the requested one.
            string? rootLanguage = document.Root?.Element("channel")
                ?.Element("language")?.Value.Trim();
            // A channel language of "cs-CZ" matches "cs", but "csx" does not, because a prefix
            // match needs the hyphen.
            if (locale is not null && !string.IsNullOrEmpty(rootLanguage)
                && !rootLanguage.Equals(locale, StringComparison.OrdinalIgnoreCase)
                && !rootLanguage.StartsWith(locale + "-", StringComparison.OrdinalIgnoreCase))
            {
                return Array.Empty<NewsItem>();
            }
            // Take runs after the title filter, so up to the limit of titled items are returned
            // even when earlier items were dropped.
            return [.. document
                .Descendants("item")
                .Select(item =>
                {
                    string title = Clean(item.Element("title")?.Value);
                    string description = item.Element("description")?.Value ?? "";
                    // A bilingual item may open with a <section lang> marker: an
                    // item in the other language is dropped, and a leading
                    // language heading is removed.
                    Match section = LanguageSectionPattern().Match(description);
                    if (section.Success)
                    {
                        if (locale is not null
                            && !section.Groups["language"].Value.Equals(locale, StringComparison.OrdinalIgnoreCase))
                        {
                            // An item for the other language gets an empty title, which the title
                            // filter below removes before Take counts it.
                            return new NewsItem("", "", null, null, null);
                        }
                        // Only the first heading after the section tag is removed, and only when
                        // it sits at the very start of the remaining text.
                        description = LanguageHeadingPattern()
                            .Replace(description[section.Length..], "", count: 1);
                    }
                    // A conforming HTML fragment may begin with leading whitespace.
                    Match paragraph = IntroParagraphPattern().Match(description);
                    // The first paragraph is preferred as the summary; if it is missing or cleans
                    // to nothing, the whole description is used instead.
                    string summary = paragraph.Success
                        ? Clean(paragraph.Groups["text"].Value)
                        : "";
                    if (summary.Length == 0)
                    {
                        summary = Clean(description);
                    }
                    if (summary.Length > 220)
                    {
                        // The cut looks for a space at or before index 217, so the kept text plus
                        // the ellipsis never exceeds 218 characters; with no space after index 0
                        // the text is cut hard at 217.
                        int cut = summary.LastIndexOf(' ', 217);
                        summary = summary[..(cut > 0 ? cut : 217)] + "…";
                    }

                    return new NewsItem(
                        title,
                        summary,
                        DateTimeOffset.TryParse(
                            item.Element("pubDate")?.Value,
                            CultureInfo.InvariantCulture,
                            DateTimeStyles.AllowWhiteSpaces,
                            out DateTimeOffset parsed)
                            ? parsed
                            : null,
                        Uri.TryCreate(item.Element("link")?.Value, UriKind.Absolute, out var link)
                            && link.Scheme == Uri.UriSchemeHttps
                            ? link
                            : null,
                        item.Elements(MediaRss + "thumbnail")
                            .Select(element => WebsiteThumbnail((string?)element.Attribute("url")))
                            .FirstOrDefault(uri => uri is not null));
                })
                .Where(item => item.Title.Length > 0)
                .Take(limit)];
        }
        catch (XmlException)
        {
            return Array.Empty<NewsItem>();
        }
    }

    /// <summary>Only the operator's HTTPS image host enters network/decode work.</summary>
    private static Uri? WebsiteThumbnail(string? value) =>
        Uri.TryCreate(value, UriKind.Absolute, out var uri)
        && uri.Scheme == Uri.UriSchemeHttps
        && uri.IsDefaultPort
        && uri.UserInfo.Length == 0
        && uri.Host is "portal.example" or "www.portal.example"
            ? uri
            : null;

    /// <summary>
    /// Fetches an operator-published thumbnail off the UI thread, refusing
    /// anything that is not a bounded supported image.
    /// </summary>
    internal async Task<BitmapSource?> LoadThumbnailAsync(Uri uri, CancellationToken cancellation)
    {
        if (!uri.IsAbsoluteUri || WebsiteThumbnail(uri.AbsoluteUri) is null)
        {
            return null;
        }

        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        // The five-second limit covers headers, body and decode together, and is separate from the
        // shared client's ten-second timeout.
        deadline.CancelAfter(TimeSpan.FromSeconds(5));
        try
        {
            using HttpResponseMessage response = await _thumbnails.GetAsync(
                uri, HttpCompletionOption.ResponseHeadersRead, deadline.Token).ConfigureAwait(false);
            // A missing Content-Length compares as false, so such a response goes on and is
            // bounded only by the read loop.
            if (!response.IsSuccessStatusCode
                || response.Content.Headers.ContentLength > MaxThumbnailBytes)
            {
                return null;
            }

            using Stream source = await response.Content.ReadAsStreamAsync(
                deadline.Token).ConfigureAwait(false);
            using var data = new MemoryStream();
            var buffer = new byte[8192];
            int read;
            while ((read = await source.ReadAsync(buffer, deadline.Token).ConfigureAwait(false)) != 0)
            {
                // The running total is checked before each write, so a body with no advertised
                // length still stops once it would pass 2 MiB.
                if (data.Length + read > MaxThumbnailBytes)
                {
                    return null;
                }
                data.Write(buffer, 0, read);
            }

            // The decode runs on the thread pool so a large image never blocks the caller's
            // context.
            return await Task.Run(() => DecodeThumbnail(data), deadline.Token)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException
            or IOException or FileFormatException or NotSupportedException
            or ArgumentException or InvalidOperationException or COMException)
        {
            return null;
        }
    }

    private static BitmapSource? DecodeThumbnail(MemoryStream data)
    {
        // Only WebP, JPEG and PNG signatures are accepted before the decoder
        // gets a byte, since BitmapDecoder.Create would otherwise pick any
        // installed codec. The buffer spans everything written to the stream.
        ReadOnlySpan<byte> header = data.GetBuffer().AsSpan(0, (int)data.Length);
        // WebP needs at least 12 bytes because "WEBP" sits at offsets 8 to 11; shorter data fails
        // StartsWith for the other formats too.
        bool isWebp = header.Length >= 12 && header.StartsWith("RIFF"u8)
            && header.Slice(8, 4).SequenceEqual("WEBP"u8);
        if (!isWebp && !header.StartsWith<byte>([0xFF, 0xD8, 0xFF])
            && !header.StartsWith<byte>([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]))
        {
            return null;
        }
        // The first decode only reads the dimensions, and the stream is rewound again before
        // BitmapImage reads it.
        data.Position = 0;
        BitmapFrame frame = BitmapDecoder.Create(
            data,
            BitmapCreateOptions.IgnoreColorProfile,
            BitmapCacheOption.Default).Frames[0];
        // Every supported codec reports its dimensions from the header no
        // matter how the frame decodes, so this holds independently of
        // whatever downscaling DecodePixelWidth really applies.
        if (frame.PixelWidth > MaxSourceDimension || frame.PixelHeight > MaxSourceDimension
            || frame.PixelWidth <= 0 || frame.PixelHeight <= 0)
        {
            return null;
        }

        data.Position = 0;
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
        image.StreamSource = data;
        // Only the longer side is bounded, so the aspect ratio is kept.
        if (frame.PixelWidth >= frame.PixelHeight && frame.PixelWidth > DisplayDimension)
        {
            image.DecodePixelWidth = DisplayDimension;
        }
        if (frame.PixelHeight > frame.PixelWidth && frame.PixelHeight > DisplayDimension)
        {
            image.DecodePixelHeight = DisplayDimension;
        }
        image.EndInit();
        // Freezing lets the bitmap built on a worker thread be used on the UI thread.
        image.Freeze();
        return image;
    }

    /// <summary>
    /// The feed payload is HTML, so a headline must never reach the panel's
    /// plain-text label with its markup or entities intact. Block
    /// boundaries become spaces first so words on separate lines do not merge.
    /// </summary>
    private static string Clean(string? html)
    {
        if (string.IsNullOrWhiteSpace(html))
        {
            return "";
        }
        // Break tags become spaces before all tags are stripped, so "a<br>b" becomes "a b" and not
        // "ab".
        string spaced = BreakPattern().Replace(html, " ");
        string untagged = TagPattern().Replace(spaced, "");
        // Entities are decoded after the tags are stripped, so an encoded "&lt;b&gt;" shows as
        // literal text and is never treated as a tag.
        return SpacePattern().Replace(WebUtility.HtmlDecode(untagged), " ").Trim();
    }

    [GeneratedRegex(@"^\s*<p(?:\s[^>]*)?>(?<text>.*?)</p\s*>",
        RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex IntroParagraphPattern();

    [GeneratedRegex(@"<\s*(br|/div|/p|/li)\b[^>]*>", RegexOptions.IgnoreCase)]
    private static partial Regex BreakPattern();

    [GeneratedRegex("<[^>]*>")]
    private static partial Regex TagPattern();

    [GeneratedRegex(@"\s+")]
    private static partial Regex SpacePattern();

    /// <summary>A bilingual item's opening language section.</summary>
    [GeneratedRegex(@"^\s*<section\b[^>]*\blang\s*=\s*['""](?<language>en|cs)['""][^>]*>",
        RegexOptions.IgnoreCase)]
    private static partial Regex LanguageSectionPattern();

    /// <summary>The opening heading of a bilingual item's language section.</summary>
    [GeneratedRegex(@"^\s*<h2\b[^>]*>\s*(?:English|Česky|Čeština)\s*</h2>",
        RegexOptions.IgnoreCase)]
    private static partial Regex LanguageHeadingPattern();
}
