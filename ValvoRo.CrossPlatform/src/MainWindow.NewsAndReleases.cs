/*
 * Fills the home screen's news grid and the changelog list with controls built from fetched data.
 * LoadHomeNews takes blog cards from BlogNews and lays out up to six through AddHomeNews.
 * LoadChangelog downloads release notes as JSON from the configured origin, sorts them newest
 * first and wraps each in an expandable card from ReleaseCard. Both loaders save the generation
 * field before awaiting and return without touching the UI if it has changed, so a load that was
 * superseded adds nothing.
 */
namespace ValvoRo.CrossPlatform;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using MimeRen.Services;

public sealed partial class MainWindow : Window
{
    private async Task LoadHomeNews(Grid newsGrid)
    {
        var current = generation;
        var cards = await BlogNews.Load(false, lifetime.Token);
        // If generation moved on during the await, the grid belongs to an older view and must not
        // receive these items.
        if (current != generation) return;
        var count = 0;
        // count++ hands AddHomeNews the indices 0 to 5 in order and ends as the number of items
        // added, which the fallback below relies on.
        foreach (var card in cards.Take(6)) AddHomeNews(newsGrid, card.Title, card.Summary, card.Cover, card.Url, count++);
        if (count == 0) newsGrid.Children.Add(Text("Haberler şu anda alınamadı.", 12, "#98AFB7"));
    }
    private void AddHomeNews(Grid newsGrid, string title, string summary, Bitmap? cover, string? url, int i)
    {
        // This layout is a single column with one full-width row per item, and the early return
        // keeps the two-column code below from running.
        if (MacDesign)
        {
            // Each call appends one Auto row and places the item at row i, so calls must arrive in
            // order of i starting at 0 for that row to exist.
            newsGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var row = new Grid { ColumnDefinitions = new("96,*"), ColumnSpacing = 16, Height = 84 };
            // A missing cover falls back to the bundled background asset.
            Control picture = (cover is null ? Asset("background.png") : new Image { Source = cover, Stretch = Stretch.UniformToFill });
            row.Children.Add(new Border { Child = picture, CornerRadius = new(8), ClipToBounds = true, Height = 64, VerticalAlignment = VerticalAlignment.Center });
            var text = Stack();
            text.Spacing = 7;
            text.VerticalAlignment = VerticalAlignment.Center;
            var caption = Clamped(title, 14, 2, "#E6EFEB");
            caption.FontWeight = FontWeight.SemiBold;
            text.Children.Add(caption);
            var teaser = Clamped(summary, 12, 2, "#9FB3BC");
            teaser.LineHeight = 18;
            text.Children.Add(teaser);
            Grid.SetColumn(text, 1);
            row.Children.Add(text);
            // Without a URL the row still renders as a button, but clicking it does nothing.
            var rowButton = Button("", () => { if (url is not null) OpenUrl(url); });
            rowButton.Content = row;
            rowButton.Padding = new(0, 10);
            rowButton.CornerRadius = new(0);
            rowButton.Background = Brushes.Transparent;
            rowButton.BorderBrush = Brush("#24FFFFFF");
            // Only a bottom border is drawn, which forms a divider between stacked rows.
            rowButton.BorderThickness = new Thickness(0, 0, 0, 1);
            Grid.SetRow(rowButton, i);
            newsGrid.Children.Add(rowButton);
            return;
        }
        // Two items share a row, so a row is added only on even indices. For example, i = 3 goes
        // to column 3 % 2 = 1 and row 3 / 2 = 1, a row that was added when i was 2.
        if (i % 2 == 0) newsGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        var cell = new Grid
        {
            RowDefinitions = new(MacDesign ? "112,Auto,*" : "140,Auto,*"),
            RowSpacing = 8,
            Height = MacDesign ? 220 : 256
        };
        Control image = (cover is null ? Asset("background.png") : new Image { Source = cover, Stretch = Stretch.UniformToFill });
        cell.Children.Add(new Border { Child = image, ClipToBounds = true, CornerRadius = new(11, 11, 0, 0) });
        var headline = Clamped(title, 14, 2, "#E6EFEB");
        headline.FontWeight = FontWeight.SemiBold;
        headline.Margin = new(15, 7, 15, 0);
        Grid.SetRow(headline, 1);
        cell.Children.Add(headline);
        var paragraph = Clamped(summary, 12, 2, "#9FB3BC");
        paragraph.LineHeight = 19;
        paragraph.MaxHeight = 38;
        paragraph.Margin = new(15, 0, 15, 15);
        Grid.SetRow(paragraph, 2);
        cell.Children.Add(paragraph);
        var btn = Button("", () => { if (url is not null) OpenUrl(url); });
        btn.Content = cell;
        btn.Padding = new(0);
        btn.BorderBrush = Brush("#2B383B");
        btn.BorderThickness = new Thickness(1);
        btn.CornerRadius = new(GlassDesign ? 18 : 12);
        if (GlassDesign) btn.Background = GlassSurface(false);
        Grid.SetColumn(btn, i % 2);
        Grid.SetRow(btn, i / 2);
        newsGrid.Children.Add(btn);
    }

    private async Task LoadChangelog(StackPanel list, TextBlock count, TextBlock latest)
    {
        var current = generation;
        using var http=SignedUpdates.CreateClient();
        using var response=await http.GetAsync(new Uri(ClientConfiguration.Origin,"/api/updates/notes"),lifetime.Token);
        // A non-success status throws here, before anything is added to the list, so the caller
        // has to handle the failure.
        response.EnsureSuccessStatusCode();
        using var stream=await response.Content.ReadAsStreamAsync(lifetime.Token);
        // The body is read through ReadLimitedAsync with a cap of 2,000,000 before parsing.
        using var document=JsonDocument.Parse(await SignedUpdates.ReadLimitedAsync(stream,2_000_000,lifetime.Token));
        // This check comes after every await, so a stale response never reaches the list.
        if (current != generation) return;
        // Entries whose created_at is missing or cannot be parsed sort as DateTimeOffset.MinValue,
        // which places them last.
        var entries = document.RootElement.EnumerateArray().OrderByDescending(n => DateTimeOffset.TryParse(n.GetProperty("created_at").GetString(), out var d) ? d : DateTimeOffset.MinValue).ToArray();
        var index = 0;
        foreach(var n in entries)
        {
            var version = n.GetProperty("version").GetString() ?? "";
            // The running index lets ReleaseCard tell the newest entry apart from the others.
            list.Children.Add(ReleaseCard(version, n.GetProperty("title").GetString() ?? "", n.GetProperty("content").GetString()??"", index));
            index++;
        }
        // After sorting, entries[0] is the newest note, so its version becomes the latest label;
        // with no entries the label is cleared.
        count.Text = entries.Length + " sürüm notu"; latest.Text = entries.Length == 0 ? "" : entries[0].GetProperty("version").GetString();
        if(entries.Length==0)list.Children.Add(Text("Henüz güncelleme notu yok.",13,"#98AFB7"));
    }
    /// <summary>
    /// One release note card: version and title as the header, the note below.
    /// </summary>
    private Border ReleaseCard(string version, string title, string text, int index)
    {
        var content = Stack();
        content.Spacing = 12;
        content.Children.Add(Text(version, 16, "#F0F5F3"));
        content.Children.Add(Text(title, 17, "#D4E2E1"));
        var body=Stack();
        body.Children.Add(new Border{Height=1,Background=Brush("#2B383B"),Margin=new Thickness(0,22,0,6)});
        var note=Text(text,13,"#B7C7CE");note.LineHeight=23;body.Children.Add(note);
        body.Children.Add(Text(version,11,"#98AFB7"));
        // Only the card at index 0, the newest note, starts expanded.
        var expanded=new Expander{Header=content,Content=body,IsExpanded=index==0,HorizontalContentAlignment=HorizontalAlignment.Stretch};
        return Card(expanded);
    }
}
