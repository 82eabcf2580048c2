/*
 * Builds and shows the frame around each page of the main window. Page clears refreshChat, bumps
 * generation, and stacks a heading, a notice line and the content in a three-row grid, then passes
 * it to Display and marks the matching navigation button. Notice and Safe send messages to that
 * page's notice and the status line, and Safe turns failed async work into readable Turkish text.
 * Small helpers open https links, the game folder and bundled images.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MimeRen.Services;
namespace ValvoRo.CrossPlatform;
public sealed partial class MainWindow : Window
{
    void Page(string name, string key, Control content)
    {
        refreshChat = null;
        selected = key;
        // An empty name shows the home title and skips the heading, which leaves row 0 empty.
        workspaceTitle.Text = name is "" ? "Ana sayfa" : name;
        generation++;
        // Each page gets a new hidden notice, so a message from the previous page does not carry
        // over.
        pageNotice = Text("", 13, "#79D9AE");
        pageNotice.IsVisible = false;
        var shell = new Grid
        { RowDefinitions = new("Auto,Auto,*"), Margin = new(0, 24, 0, 0) };
        if (name is not "")
        {
            // Bottom margin: friends 16, settings 18 with MacDesign or 30 without, any other page
            // 18 or 24.
            var heading = Stack(); heading.Spacing = 7; heading.Margin = new(0, 0, 0, key is "friends" ? 16 : key is "settings" ? (MacDesign ? 18 : 30) : (MacDesign ? 18 : 24));
            var title = Text(name, MacDesign ? 26 : 30, "#FFFFFF"); title.FontWeight = FontWeight.SemiBold; heading.Children.Add(title);
            var subtitle = key switch { "settings" => "Oyununu ve istemcini kendine göre düzenle.", "friends" => "Bir sonraki maceranı birlikte paylaş.", "profile" => "ValvoRo’taki kimliğin.", "discover" => "Modlar, shader’lar ve kaynak paketleri · Minecraft 26.2", _ => "Son yenilikler ve güncelleme notları." };
            heading.Children.Add(Text(subtitle, 13, "#91A6AE"));
            if (key is "friends")
            {
                var friends = chat?.Friends;
                // Only preview mode without friend data shows fixed sample counts. Otherwise a
                // friend counts as online when Online or InClient is set, and a missing chat or
                // list gives 0.
                heading.Children.Add(Text(!Program.Preview || friends is not null ? $"{friends?.Friends.Count(f => f.Online || f.InClient) ?? 0} çevrim içi · {friends?.Friends.Length ?? 0} arkadaş · {friends?.Requests?.Length ?? 0} istek" : "2 çevrim içi · 3 arkadaş · 0 istek", 12, "#69C794"));
                var header = new Grid
                { ColumnDefinitions = new("*, Auto") }; header.Children.Add(heading);
                var actions = Row(); actions.VerticalAlignment = VerticalAlignment.Center;
                var add = Button("+ Arkadaş ekle", () => FriendDialog()); add.Classes.Add("primary"); add.Height = 40; actions.Children.Add(add);
                var settingsButton = Button("", () => FriendSettings());
                settingsButton.Content = NavigationIcon("settings");
                settingsButton.Width = 40; settingsButton.Height = 40; actions.Children.Add(settingsButton);
                // The actions sit in the Auto column, so the buttons stay at the right while the
                // heading fills the star column.
                Grid.SetColumn(actions, 1); header.Children.Add(actions); shell.Children.Add(header);
            }
            else if (key is "updates")
            {
                var header = new Grid
                { ColumnDefinitions = new("*, Auto") }; header.Children.Add(heading);
                var refresh = Button("↻ Yenile", Updates); refresh.VerticalAlignment = VerticalAlignment.Center; Grid.SetColumn(refresh, 1); header.Children.Add(refresh);
                shell.Children.Add(header);
            }
            else shell.Children.Add(heading);
        }
        Grid.SetRow(pageNotice, 1);
        shell.Children.Add(pageNotice);
        Grid.SetRow(content, 2);
        shell.Children.Add(content);
        Display(shell);
        // Each navigation button gets the "active" class only when its key equals this page's key.
        foreach (var (itemKey, button) in navigation) button.Classes.Set("active", itemKey == key);
    }
    void Notice(string value)
    {
        // Before the first Page call pageNotice is null, and the text reaches only the status
        // line.
        if (pageNotice is not null)
        {
            pageNotice.SetCurrentValue(TextBlock.TextProperty, value);
            // An empty value hides the notice line again.
            pageNotice.IsVisible = !string.IsNullOrEmpty(value);
        }
        Status(value);
    }
    async Task Safe(Func<Task> action, string? failure = null, bool remember = true)
    {
        try { await action(); }
        catch (OperationCanceledException)
        {
            // A cancellation from lifetime stays silent. Any other cancellation is reported as a
            // timeout.
            if (!lifetime.IsCancellationRequested)
                Tell("İşlem zaman aşımına uğradı. Tekrar dene.");
        }
        catch (Exception error) { Tell(error is System.Net.Http.HttpRequestException ? "Bağlantı kurulamadı. Tekrar dene." : error.Message); }
        // A failure text leads the message. A notice not to be remembered reaches only the status
        // line, so it does not stay on the page.
        void Tell(string text)
        {
            if (failure is not null) text = failure + " " + text;
            if (remember) Notice(text); else Status(text);
        }
    }
    /// <summary>
    /// Links with any scheme other than https are ignored. The Uri constructor throws on a relative
    /// or malformed string.
    /// </summary>
    static void OpenUrl(string url) { var uri = new Uri(url); if (uri.Scheme != "https") return; Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }); }
    void OpenGameFolder()
    {
        // The folder is created first, so the shell always has a directory to open.
        Directory.CreateDirectory(ClientConfiguration.GameDirectory);
        Process.Start(new ProcessStartInfo(ClientConfiguration.GameDirectory) { UseShellExecute = true });
    }
    static Image Asset(string name)
    {
        // The name is resolved under this assembly's Assets folder.
        using var stream = Avalonia.Platform.AssetLoader.Open(new Uri("avares://ValvoRo.CrossPlatform/Assets/" + name));
        return new() { Source = new Avalonia.Media.Imaging.Bitmap(stream), Stretch = Stretch.UniformToFill };
    }
}
