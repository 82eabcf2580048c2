// Stands in for the news portal (https://portal.example): the /blog list page with article cards in the
// markup the launcher's news reader parses, each article's page, and the cover images (PNG, drawn from
// the article's slug) under /assets/core/images/blog/posts/.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;

namespace ValvoRo.Stubs;

public static class NewsPortal
{
    public sealed record Article(string Slug, string Title, string Summary, string Category, DateTimeOffset Published, string Body);

    public static void Map(WebApplication app, StubState state)
    {
        var articles = state.ReadData<Article[]>("news.json").OrderByDescending(a => a.Published).ToArray();
        var covers = new ConcurrentDictionary<string, byte[]>();
        var portal = app.MapGroup("").RequireHost(Hosts.Portal);
        portal.MapGet("/blog", () => Page("Haberler", string.Concat(articles.Select(Card))));
        portal.MapGet("/blog/posts/{slug}", (string slug) => articles.FirstOrDefault(a => a.Slug == slug) is { } a
            ? Page(a.Title, $"<article><span class=\"py-1 px-2\">{E(a.Category)}</span><h1>{E(a.Title)}</h1><time>{a.Published:yyyy-MM-dd}</time><p>{E(a.Body)}</p></article>")
            : Results.NotFound());
        portal.MapGet("/assets/core/images/blog/posts/{slug}.png", (string slug) => articles.Any(a => a.Slug == slug)
            ? Results.File(covers.GetOrAdd(slug, Cover), "image/png")
            : Results.NotFound());
    }

    static string E(string text) => text.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");

    static IResult Page(string title, string body) => Results.Content(
        $"<!DOCTYPE html>\n<html lang=\"tr\"><head><meta charset=\"utf-8\"><title>{E(title)}</title></head><body>\n{body}\n</body></html>\n",
        "text/html; charset=utf-8");

    // One card, in the markup BlogNews.Parse splits on and reads: link, h3 title, summary div, category span, cover style.
    static string Card(Article a) => $"""
        <div class="flex flex-col lg:flex-row group">
          <a href="/blog/posts/{a.Slug}">
            <div class="h-48 lg:w-80 bg-cover bg-center" style="background-image: url('/assets/core/images/blog/posts/{a.Slug}.png')"></div>
          </a>
          <div class="p-4">
            <span class="py-1 px-2 rounded bg-indigo-600 text-xs">{E(a.Category)}</span>
            <h3 class="text-xl font-bold">{E(a.Title)}</h3>
            <div class="text-indigo-50/75 text-sm">{E(a.Summary)}</div>
            <time>{a.Published:yyyy-MM-dd}</time>
          </div>
        </div>

        """;

    // A 960x540 cover: a diagonal gradient between two colours taken from the slug's SHA-256, with stripes.
    static byte[] Cover(string slug)
    {
        const int width = 960, height = 540;
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(slug));
        var pixels = new byte[width * height * 4];
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
            {
                var t = (x + y) / (double)(width + height);
                var stripe = (x - y + 10000) / 40 % 2 == 0 ? 1.0 : 0.85;
                var i = (y * width + x) * 4;
                for (var c = 0; c < 3; c++) pixels[i + c] = (byte)((hash[c] * (1 - t) + hash[c + 3] * t) * stripe);
                pixels[i + 3] = 255;
            }
        return Png.Encode(width, height, pixels);
    }
}
