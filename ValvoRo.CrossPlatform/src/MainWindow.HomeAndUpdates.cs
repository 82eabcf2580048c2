/*
 * Builds the main window's home and updates pages in code. Home assembles a hero area with the
 * play button and a hidden progress panel, a news column and a friends card, and lays them out one
 * way for the Mac design and another otherwise. It then registers its friends redraw as
 * refreshChat and starts loading news. Updates shows a changelog list beside a card of component
 * versions, reading the core version from the game's mods folder before passing the list and
 * labels to LoadChangelog. In preview mode both pages draw sample content instead of loading
 * anything.
 */
namespace ValvoRo.CrossPlatform;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using MimeRen.Models;
using MimeRen.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

public sealed partial class MainWindow : Window
{
    void Home() {
    // Without a session the login page is shown instead; preview mode skips this check so the
    // layout can be viewed without signing in.
    if (session is null && !Program.Preview) { Login(); return; }
    if (Program.Preview) feedback.Text = "Tasarım önizlemesi";
    // The content column takes the remaining width and the friends card gets a fixed 236 (Mac) or
    // 260. The Mac design adds a 140-high first row for the launch strip, which later spans both
    // columns.
    Grid page = new Grid { ColumnDefinitions = new(MacDesign ? "*,236" : "*,260"), ColumnSpacing = MacDesign ? 20 : 24 };
    if (MacDesign) { page.RowDefinitions = new("140,*"); page.RowSpacing = 26; }
    // Non-Mac rows are hero (352), news header and news. The Mac layout has only header and news,
    // because its hero moves out of this grid.
    Grid left = new Grid { RowDefinitions = new(MacDesign ? "Auto,*" : "352,Auto,*"), RowSpacing = 14 };
    Grid hero = new() { ClipToBounds = true };
    hero.Children.Add(Asset("background.png"));
    // The overlay is heaviest at the left, where the hero text sits, and fades toward the right
    // edge.
    hero.Children.Add(new Border { Background = new LinearGradientBrush { StartPoint = new(0, 0, RelativeUnit.Relative), EndPoint = new(1, 0, RelativeUnit.Relative), GradientStops = { new(MacPalette.Parse("#EF172124"), .0), new(MacPalette.Parse("#BC172124"), .48), new(MacPalette.Parse("#30142020"), 1) } } });
    StackPanel heroText = Stack(); heroText.Spacing = 0; heroText.Margin = new(MacDesign ? 24 : 30, MacDesign ? 24 : 32, 26, 24);
    heroText.Children.Add(Text("VALVORO CLIENT", 10, "#8BBFA9"));
    TextBlock title = Text(MacDesign ? "Dünyan seni bekliyor." : "Dünyana geri dön.", MacDesign ? 30 : 34, "#F0F5F3"); title.FontWeight = FontWeight.Bold; title.Margin = new(0, MacDesign ? 12 : 18, 0, MacDesign ? 10 : 14);
    heroText.Children.Add(title); TextBlock sub = Text("Arkadaşların, modların ve bir sonraki maceran.", 13, "#ACB8BA"); sub.Margin = new(0, 0, 0, MacDesign ? 18 : 24); heroText.Children.Add(sub);
    // The button is kept in the homePlay field so it can be reached after this method returns. Its
    // label is chosen once, from game.Running at build time.
    Button play = Button(game.Running ? "OYUN AÇIK" : "▷  OYNA", Launch); homePlay = play; play.Classes.Add("primary"); play.Width = MacDesign ? 192 : 250; play.Height = MacDesign ? 44 : 60;
        play.FontSize = MacDesign ? 14 : 17; play.FontWeight = FontWeight.Bold;
        if (GlassDesign) { play.CornerRadius = new(22); play.BorderThickness = new(1); play.BorderBrush = Brush("#50FFFFFF"); }
        play.HorizontalContentAlignment = HorizontalAlignment.Center; play.HorizontalAlignment = HorizontalAlignment.Left;
    // Button and progress panel share one cell of the same width, so showing homeProgress, added
    // later, covers the button in place.
    Grid playHolder = new() { Width = MacDesign ? 192 : 250, HorizontalAlignment = HorizontalAlignment.Left };
    playHolder.Children.Add(play);
        StackPanel loadPanel = Stack(); loadPanel.Spacing = 10;
        loadPanel.Children.Add(Text("Oyun hazırlanıyor", 12, "#EDF9F5"));
        loadPanel.Children.Add(new ProgressBar { IsIndeterminate = true, Height = 4, Foreground = Brush("#59C697"), Background = Brush("#344C49") });
        homeProgressDetail = Text("", 11, "#ADCEC0"); loadPanel.Children.Add(homeProgressDetail);
        // Starts hidden. homeProgress and homeProgressDetail are fields, so they can be shown and
        // updated after Home returns.
        homeProgress = new Border { Child = loadPanel, Background = Brush("#1C302B"), CornerRadius = new(9), Padding = new(14), MinHeight = 90, IsVisible = false };
        playHolder.Children.Add(homeProgress);
        // In the Mac design the holder goes into the strip's third column below instead.
        if (!MacDesign) heroText.Children.Add(playHolder);
    TextBlock verText = Text("Minecraft 26.2 · Fabric · ValvoRo Core", 11, "#96A8A9"); verText.Margin = new(0, 14, 0, 0);
    heroText.Children.Add(verText); ReleaseFields();
        // feedback is a shared field, restyled for the current design on every Home call.
        feedback.FontSize = MacDesign ? 11 : 12; feedback.FontWeight = FontWeight.Normal;
        feedback.Foreground = Brush(MacDesign ? "#92969F" : "#98AFB7");
        heroText.Children.Add(feedback); hero.Children.Add(heroText);
    Border heroBox = new Border { Child = hero, CornerRadius = new(18), BorderBrush = Brush("#2B383B"), BorderThickness = new(1), ClipToBounds = true };
        if (MacDesign) {
            // Both panels are emptied so verText and feedback can be re-parented, since an
            // Avalonia control may have only one parent. Clearing hero also drops the background
            // image, gradient and heroText.
            heroText.Children.Clear(); hero.Children.Clear();
            // The columns hold the 104-square icon, the info text, and 192 for the play holder's
            // width.
            hero.ColumnDefinitions = new("116,*,192"); hero.ColumnSpacing = 18;
            heroBox.Name = "MacLaunchStrip"; heroBox.Padding = new(16); heroBox.CornerRadius = new(14); heroBox.Background = Brush("#1B292E");
            Border icon = new Border { Child = Asset("background.png"), Width = 104, Height = 104, CornerRadius = new(10), ClipToBounds = true, HorizontalAlignment = HorizontalAlignment.Left };
            hero.Children.Add(icon);
            StackPanel info = Stack(); info.Spacing = 6; info.VerticalAlignment = VerticalAlignment.Center;
            TextBlock build = Text("Minecraft 26.2", 22, "#F0F1F4"); build.FontWeight = FontWeight.SemiBold; info.Children.Add(build);
            verText.Text = "Fabric · ValvoRo Core"; verText.Margin = new(0); info.Children.Add(verText);
            feedback.MaxLines = 2; feedback.TextTrimming = TextTrimming.CharacterEllipsis; info.Children.Add(feedback);
            Grid.SetColumn(info, 1); hero.Children.Add(info);
            playHolder.VerticalAlignment = VerticalAlignment.Center;
            homeProgressDetail.MaxLines = 2; homeProgressDetail.TextTrimming = TextTrimming.CharacterEllipsis;
            Grid.SetColumn(playHolder, 2); hero.Children.Add(playHolder);
            // The strip spans both page columns in row 0, and the content column moves to row 1.
            Grid.SetColumnSpan(heroBox, 2); page.Children.Add(heroBox);
            Grid.SetRow(left, 1);
        } else left.Children.Add(heroBox);
		Grid newsHead = new() { ColumnDefinitions = new("*,Auto") };
		newsHead.Children.Add(Text("ValvoRo’tan haberler", 16, "#E4EDEC"));
		Button newsLink = Button("Tüm haberler", () => OpenUrl("https://client-news.example/blog"));
		newsLink.Classes.Add("quiet"); newsLink.FontSize = 11; newsLink.Padding = new(4);
		Grid.SetColumn(newsLink, 1); newsHead.Children.Add(newsLink);
		Grid.SetRow(newsHead, MacDesign ? 0 : 1); left.Children.Add(newsHead);
        Grid newsGrid = new Grid { ColumnDefinitions = new(MacDesign ? "*" : "*,*"), ColumnSpacing = 12, RowSpacing = MacDesign ? 0 : 12 };
        // A NaN height lets the Mac news viewer take its star row's size; otherwise it is fixed at
        // 260.
        ScrollViewer news = new() { Name = "HomeNews", Content = newsGrid, Height = MacDesign ? double.NaN : 260 };
        // Every wheel event reaching the news viewer is marked handled, so it does not bubble on
        // to ancestors such as the outer page ScrollViewer.
        news.PointerWheelChanged += (_, e) => e.Handled = true;
        Grid.SetRow(news, MacDesign ? 1 : 2); left.Children.Add(news);
	Grid right = new Grid { RowDefinitions = new("Auto,Auto,Auto"), RowSpacing = 17 };
	Grid friendHead = new() { ColumnDefinitions = new("*,Auto") };
		friendHead.Children.Add(Text("Arkadaşlar", 13, "#E0E8E8"));
		TextBlock count = Text("", 10, "#98AFB7"); Grid.SetColumn(count, 1); friendHead.Children.Add(count); right.Children.Add(friendHead);
        StackPanel friends = new StackPanel { Spacing = 2 };
        // MaxHeight caps the list, so longer friend lists scroll inside the card.
        ScrollViewer friendScroll = new ScrollViewer { Content = friends, MaxHeight = 440 };
        Grid.SetRow(friendScroll, 1); right.Children.Add(friendScroll);
        Button all = Button(MacDesign ? "Tüm arkadaşlar →" : "Arkadaşlar ve mesajlar →", Friends); all.FontSize = 11;
        if (MacDesign) { all.Classes.Add("quiet"); all.Padding = new(0, 8); all.HorizontalContentAlignment = HorizontalAlignment.Left; }
        Grid.SetRow(all, 2); right.Children.Add(all);
    // Initial draw, using whatever chat state exists at build time.
    RenderFriends();
    page.Children.Add(left);
    Border card = Card(right); card.Padding = new(16); card.Background = GlassDesign ? GlassSurface(false) : Brush("#192125"); card.BorderBrush = Brush("#263236"); card.CornerRadius = new(GlassDesign ? 20 : 14); card.VerticalAlignment = VerticalAlignment.Top;
    card.MinHeight = MacDesign ? 0 : 350;
    if (MacDesign) {
        Grid.SetRow(card, 1);
        // Once the page is at least 440 high, the card height is page height minus 170, clamped to
        // 380–500. For example, 600 gives 430, 500 gives the 380 floor and 800 gives the 500 cap.
        // Below 440 the last height is kept.
        page.SizeChanged += (_, e) => {
            if (page.Bounds.Height >= 440 || page.Height >= 440)
                card.Height = Math.Min(Math.Max(380, page.Bounds.Height - 170), 500);
        };
    }
    // The Mac friends column drops the card chrome, overriding the padding, background and corner
    // values set above.
    if (MacDesign) { card.Name = "MacHomeFriends"; card.Padding = new(0); card.Background = Brushes.Transparent; card.BorderThickness = new(0); card.CornerRadius = new(0); }
	Grid.SetColumn(card, 1); page.Children.Add(card);
    // Non-Mac content is wrapped in a ScrollViewer so the fixed-height hero and news can overflow.
    // The Mac page is passed unwrapped, with its star rows sizing to the space given.
    Page("", "home", MacDesign ? page : new ScrollViewer { Content = page });
        // Each Home call replaces the previous callback with one bound to this page's friends
        // panel.
        refreshChat = RefreshFriendsCard;
        // Six sample cards with alternating titles (even indexes get one, odd the other) and no
        // cover or link; otherwise news is loaded through Safe.
        if (Program.Preview) for (int i = 0; i < 6; i++) AddNews(i % 2 == 0 ? "ValvoRo Client yayında!" : "ValvoRo Lobi Güncellemesi", "Oyunun, arkadaşların ve bir sonraki maceran. Bu temsili uzun metin, gerçek haberlerde olduğu gibi üç satırla sınırlanır; haber kartlarının boyutları eşit kalır.", null, null, i);
        else Safe(LoadNews);

        // The news cards and their loader are AddHomeNews and LoadHomeNews, drawn into this page's grid.
        void AddNews(string title, string summary, Avalonia.Media.Imaging.Bitmap? cover, string? url, int i) => AddHomeNews(newsGrid, title, summary, cover, url, i);
        Task LoadNews() => LoadHomeNews(newsGrid);
        // Fills the friends card: online and in-client friends first, the sample friends in
        // preview. Chat changes redraw it through refreshChat while Home is on screen.
        void RenderFriends()
        {
            // If chat is null or has no list yet, preview uses PreviewFriends and otherwise an
            // empty array, which leads to the placeholder below.
            var source = chat?.Friends?.Friends ?? (Program.Preview ? PreviewFriends : []);
            // Without chat, the fallback puts online or in-client friends first. OrderByDescending
            // on a bool sorts true before false and keeps the original order within each group.
            var ordered = chat?.OrderFriends(source, f => f.Name, f => f.Online, f => f.InClient) ?? source.OrderByDescending(f => f.Online || f.InClient);
            // Clearing first makes each redraw replace the rows rather than append to them.
            friends.Children.Clear();
            // Counts from source, with each friend counted once whether online, in client or both.
            count.Text = $"{source.Count(f => f.Online || f.InClient)} çevrim içi";
            foreach (var f in ordered)
            {
                var row = new Grid { ColumnDefinitions = new("Auto,*"), ColumnSpacing = 10, Margin = new(0, 5) };
                var head = Head(f.SkinTexture); head.Width = head.Height = 30; row.Children.Add(head);
                var person = Stack(); person.Spacing = 2;
                person.Children.Add(Text(f.Name, 12, "#E0E8E8"));
                // Status precedence is in game with the server name, then in client, then last
                // seen. Green marks both active states.
                person.Children.Add(Text(f.Online ? $"Oyunda · {f.Server}" : f.InClient ? "Client" : LastSeen(f.LastSeen), 10, f.Online || f.InClient ? "#73D9AE" : "#91A5AC"));
                Grid.SetColumn(person, 1); row.Children.Add(person);
                friends.Children.Add(row);
            }
            // With no friends, a null chat or a list not yet loaded shows chat's status, or a
            // loading text; a loaded but empty list says there are no friends yet.
            if (source.Length == 0) friends.Children.Add(Text(chat?.Friends is null ? chat?.Status ?? "Arkadaşlar yükleniyor…" : "Henüz arkadaş yok.", 11, "#98AFB7"));
        }
        // Wraps RenderFriends as an already completed Task to fit refreshChat.
        Task RefreshFriendsCard() { RenderFriends(); return Task.CompletedTask; }
    }

    void Updates() {
        // The columns hold the changelog list, a 24 gap and the 230-wide version card.
        Grid grid = new() { ColumnDefinitions = new("*,24,230") };
        StackPanel list = Stack(); grid.Children.Add(new ScrollViewer { Content = list });
        StackPanel right = Stack(); right.Spacing = 14;
        right.Children.Add(Text("İstemci sürümlerin", 14, "#E0EAE5"));
        right.Children.Add(Text("Launcher · 0.3.1", 13, "#98AFB7"));
        // Shown when the core jar cannot be read.
        string coreVersion = "Henüz hazırlanmadı";
        try {
            string path = Path.Combine(ClientConfiguration.GameDirectory, "mods", "ValvoRoCore.jar");
            coreVersion = SignedUpdates.JarIdentity(path).Version;
        } catch (Exception error) when (error is IOException or InvalidDataException) { }
        right.Children.Add(Text("ValvoRo Core · " + coreVersion, 13, "#98AFB7"));
        right.Children.Add(Text("Minecraft · 26.2", 13, "#98AFB7"));
        // Both start empty and are filled by LoadChangelog.
        TextBlock latest = Text("", 15, "#9CDBBD"); TextBlock count = Text("", 11, "#98AFB7");
        right.Children.Add(latest); right.Children.Add(count);
        Border card = Card(right); card.VerticalAlignment = VerticalAlignment.Top;
        Grid.SetColumn(card, 2); grid.Children.Add(card);
        Page("Güncellemeler", "updates", grid);
		// Preview draws one sample note and returns before any loading starts.
		if (Program.Preview) {
			release("Preview 0.3.1", "Tasarım karşılaştırması", "Bu not yalnızca tasarım önizlemesi içindir. Gerçek sürüm notları sunucudan alınır.", 0); count!.Text = "Önizleme";
			return;
		}
        Safe(LoadUpdates);

        // The release cards are ReleaseCard's: preview draws one, LoadChangelog the server's.
        void release(string version, string title, string content, int index) => list.Children.Add(ReleaseCard(version, title, content, index));
        Task LoadUpdates() => LoadChangelog(list, count, latest);
    }
}
