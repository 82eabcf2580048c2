/*
 * Scrapes up to six article cards from the portal's blog page with time-limited regular
 * expressions and turns them into home-screen cards with downscaled cover bitmaps. Load reads the
 * JSON feed cache first. It downloads and parses the page only when cacheOnly is false and the
 * cache is missing or older than ten minutes. Every URL, whether scraped or read back from disk,
 * must pass ValidUrl. Covers load concurrently and are cached as PNG files, and failures yield
 * older articles or null covers.
 */
using Avalonia.Media.Imaging;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
namespace MimeRen.Services;
public sealed record BlogArticle(string Title, string Summary, string Category, string Url, string CoverUrl);
public sealed record HomeNewsCard(string Title, string Summary, string Category, string Url, Bitmap? Cover);
public static class BlogNews
{
    /// <summary>
    /// Base for resolving relative links, and the only host ValidUrl accepts.
    /// </summary>
    private static readonly Uri Origin = new("https://portal.example");
    private static readonly TimeSpan RegexTimeout = TimeSpan.FromSeconds(1);
    private static string CacheDirectory => Path.Combine(ClientConfiguration.Root, "news");
    private static string CachePath => Path.Combine(CacheDirectory, "feed.json");
    private sealed record Cache(DateTimeOffset Fetched, BlogArticle[] Articles);
    /// <summary>
    /// Returns capture group 1 of the first match, or an empty string when nothing matches, so
    /// callers test for "" rather than null.
    /// </summary>
    private static string Match(string text, string pattern)
    {
        return Regex.Match(text, pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline, RegexTimeout).Groups[1].Value;
    }
    /// <summary>
    /// Tags become spaces before entities are decoded, then whitespace collapses:
    /// "&lt;p&gt;Hi&amp;amp;\n there&lt;/p&gt;" gives "Hi&amp; there".
    /// </summary>
    private static string Clean(string value, int limit)
    {
        value = WebUtility.HtmlDecode(Regex.Replace(value, "<[^>]*>", " ", RegexOptions.None, RegexTimeout));
        value = Regex.Replace(value, @"\s+", " ", RegexOptions.None, RegexTimeout).Trim();
        // Truncation appends an ellipsis, so a result can be limit + 1 characters long, which is
        // why Validate allows 141, 241 and 33.
        return value.Length <= limit ? value : value[..limit] + "…";
    }
    /// <summary>
    /// Requires https, the Origin host, the default port, no user info and no fragment, and a path
    /// that starts with prefix under an ordinal comparison; a query string is allowed.
    /// </summary>
    public static bool ValidUrl(string value, string prefix)
    {
        return Uri.TryCreate(value, UriKind.Absolute, out var uri)
            && uri.Scheme == "https" && uri.Host == Origin.Host && uri.IsDefaultPort && uri.UserInfo == ""
            && uri.Fragment == "" && uri.AbsolutePath.StartsWith(prefix, StringComparison.Ordinal);
    }
    /// <summary>
    /// An empty href resolves to the bare origin, whose path "/" fails the prefix check, so it
    /// yields "".
    /// </summary>
    private static string Absolute(string value, string prefix)
    {
        // Relative links resolve against Origin, and entities such as &amp; are decoded first.
        return Uri.TryCreate(Origin, WebUtility.HtmlDecode(value), out var uri) && ValidUrl(uri.AbsoluteUri, prefix)
            ? uri.AbsoluteUri : "";
    }
    public static BlogArticle[] Parse(string html)
    {
        if (html.Length > 1_000_000) return [];
        var articles = new List<BlogArticle>();
        var urls = new HashSet<string>();
        // Splits the page at each card's opening tag, and Skip(1) drops the text before the first
        // card.
        foreach (var block in Regex.Split(html, "<div\\s+class=\"flex flex-col lg:flex-row group\">", RegexOptions.IgnoreCase, RegexTimeout).Skip(1))
        {
            var url = Absolute(Match(block, "<a\\s+href=\"([^\"]+)\""), "/blog/posts/");
            var title = Clean(Match(block, "<h3[^>]*>(.*?)</h3>"), 140);
            // Cards without a usable link or title, or repeating an earlier link, are skipped and
            // do not count toward the six.
            if (url == "" || title == "" || !urls.Add(url)) continue;
            var summary = Clean(Match(block, "<div\\s+class=\"text-indigo-50/75[^\"]*\"[^>]*>(.*?)</div>"), 240);
            var category = Clean(Match(block, "<span\\s+class=\"py-1 px-2[^\"]*\"[^>]*>(.*?)</span>"), 32);
            var cover = Absolute(Match(block, "background-image:\\s*url\\(['\"]([^'\"]+)['\"]\\)"), "/assets/core/images/blog/posts/");
            articles.Add(new BlogArticle(title, summary, category == "" ? "Haber" : category, url, cover));
            if (articles.Count == 6) break;
        }
        return [.. articles];
    }
    /// <summary>
    /// Re-applies Parse's URL checks and length bounds to cached data read from disk, and requires
    /// a non-empty title.
    /// </summary>
    private static BlogArticle[] Validate(BlogArticle[] articles)
    {
        return articles.Where(a => a is not null && ValidUrl(a.Url, "/blog/posts/") && a.Title.Length is > 0 and <= 141
            && a.Summary.Length <= 241 && a.Category.Length <= 33 && (a.CoverUrl == "" || ValidUrl(a.CoverUrl, "/assets/core/images/blog/posts/"))).Take(6).ToArray();
    }
    private static Cache? ReadCache()
    {
        try
        {
            // A missing file, or one over 32 KiB, counts as no cache.
            if (!File.Exists(CachePath) || new FileInfo(CachePath).Length > 32 * 1024) return null;
            var cache = JsonSerializer.Deserialize<Cache>(File.ReadAllText(CachePath));
            return cache is null ? null : cache with { Articles = Validate(cache.Articles) };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NullReferenceException) { return null; }
    }
    private static void SaveCache(Cache cache)
    {
        try
        {
            Directory.CreateDirectory(CacheDirectory);
            // A unique temp name per call keeps concurrent saves apart, and the overwriting Move
            // replaces the feed only once the file is fully written.
            var temp = CachePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(temp, JsonSerializer.Serialize(cache));
                File.Move(temp, CachePath, true);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
    /// <summary>
    /// Reads headers first and throws on a non-success status, then reads the body through
    /// SignedUpdates.ReadLimitedAsync with the caller's byte limit.
    /// </summary>
    private static async Task<byte[]> Download(HttpClient http, string url, int limit, CancellationToken token)
    {
        using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token);
        response.EnsureSuccessStatusCode();
        await using var stream = await response.Content.ReadAsStreamAsync(token);
        return await SignedUpdates.ReadLimitedAsync(stream, limit, token);
    }
    public static async Task<HomeNewsCard[]> Load(bool cacheOnly, CancellationToken token)
    {
        var cache = ReadCache();
        var articles = cache?.Articles ?? Array.Empty<BlogArticle>();
        using var http = SignedUpdates.CreateClient();
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        // One 20-second budget, linked to the caller's token, covers the page download and every
        // cover download.
        timeout.CancelAfter(TimeSpan.FromSeconds(20));
        // A cache fetched 12 minutes ago is refetched, while one fetched 5 minutes ago is used as
        // is.
        if (!cacheOnly && (cache is null || cache.Fetched < DateTimeOffset.UtcNow.AddMinutes(-10)))
        {
            try
            {
                var fresh = Parse(Encoding.UTF8.GetString(await Download(http, new Uri(Origin, "/blog").AbsoluteUri, 1_000_000, timeout.Token)));
                // An empty parse keeps the cached articles and leaves the file untouched.
                if (fresh.Length > 0) { articles = fresh; SaveCache(new(DateTimeOffset.UtcNow, articles)); }
            }
            catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidDataException or OperationCanceledException or RegexMatchTimeoutException) { }
        }
        // Task.WhenAll keeps card order matching article order, and a failed cover only leaves
        // that card's Cover null.
        return await Task.WhenAll(articles.Select(async article =>
            new HomeNewsCard(article.Title, article.Summary, article.Category, article.Url, await LoadCover(http, article.CoverUrl, cacheOnly, timeout.Token))));
    }
    private static async Task<Bitmap?> LoadCover(HttpClient http, string url, bool cacheOnly, CancellationToken token)
    {
        if (!ValidUrl(url, "/assets/core/images/blog/posts/")) return null;
        try
        {
            // The file name is the 64-character lowercase hex SHA-256 of the URL.
            var path = Path.Combine(CacheDirectory, Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(url))) + ".png");
            byte[] png;
            // Cached files over 4,000,000 bytes are skipped and, unless cacheOnly, replaced by a
            // new download.
            if (File.Exists(path) && new FileInfo(path).Length <= 4_000_000) png = await File.ReadAllBytesAsync(path, token);
            else
            {
                if (cacheOnly) return null;
                var data = await Download(http, url, 8_000_000, token);
                using var source = SKData.CreateCopy(data); using var codec = SKCodec.Create(source);
                // Size is checked before decoding: 4000 by 4000 passes the 16 million pixel cap,
                // while 4001 by 4000 does not.
                if (codec is null || codec.Info.Width < 1 || codec.Info.Height < 1 ||
                    (long)codec.Info.Width * codec.Info.Height > 16_000_000) return null;
                // Images only shrink, so 1920 by 1080 scales by 640/1920 to 640 by 360.
                float scale = Math.Min(1, 640f / Math.Max(codec.Info.Width, codec.Info.Height));
                using var decoded = SKBitmap.Decode(codec); if (decoded is null) return null;
                // Math.Max keeps thin images valid: 6400 by 5 scales by 0.1 to a height of 0.5,
                // which truncates to 0 and is raised to 1.
                var width = Math.Max(1, (int)(codec.Info.Width * scale));
                var height = Math.Max(1, (int)(codec.Info.Height * scale));
                using var resized = new SKBitmap(width, height); using var original = SKImage.FromBitmap(decoded);
                using (var canvas = new SKCanvas(resized)) canvas.DrawImage(original, new SKRect(0, 0, resized.Width, resized.Height),
                    new SKSamplingOptions(SKFilterMode.Linear));
                using var image = SKImage.FromBitmap(resized); using var encoded = image.Encode(SKEncodedImageFormat.Png, 100);
                png = encoded.ToArray();
                // A failed cache write still returns the encoded image.
                try { Directory.CreateDirectory(CacheDirectory); await File.WriteAllBytesAsync(path, png, token); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
            using var stream = new MemoryStream(png);
            return new Bitmap(stream);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidDataException or UnauthorizedAccessException or OperationCanceledException or NotSupportedException or ArgumentException) { return null; }
    }
}
