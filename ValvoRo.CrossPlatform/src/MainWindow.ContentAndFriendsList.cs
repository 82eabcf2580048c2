/*
 * Builds two parts of the main window: the version picker and install/remove actions for catalog
 * content, and the friends page with its filterable list. Content methods check the shared
 * `generation` counter after each await and drop results when it has moved on, so a slow reply
 * cannot write into a newer page. Install and remove share the `contentBusy` flag and refuse to
 * run while the game is running. The friends page builds fixed controls once, then `FillFriends`
 * rebuilds the list inside the scroller from chat data already held, refreshing from the chat
 * service only on demand.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using MimeRen.Services;
using Path = System.IO.Path;

namespace ValvoRo.CrossPlatform;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Fetches the versions for `id` and `kind` from the catalog and shows each as "number · type
    /// label" in the combo box, then redraws the discovery page.
    /// </summary>
    private async Task ShowVersions(string id, ComboBox versions, JsonElement[] available, int current,
        TextBlock hint, JsonElement icon, Border logo, string kind)
    {
        available = await catalog.Versions(id, kind);
        // A newer page render started during the await, so these versions belong to a stale view
        // and are dropped.
        if (current != generation) return;
        if (available.Length == 0)
        {
            // On an empty list the combo box is left untouched and discovery is not redrawn.
            hint.Text = "Minecraft 26.2 için uyumlu sürüm bulunamadı.";
            return;
        }
        versions.ItemsSource = available.Select(v =>
        {
            string name = v.GetProperty("version_number").GetString()!;
            // Any `version_type` other than "release" or "beta", including a JSON null, gets the
            // alpha label.
            string type = v.GetProperty("version_type").GetString() switch
            { "release" => "Kararlı", "beta" => "Beta", _ => "Alfa" };
            return $"{name} · {type}";
        }).ToArray();
        versions.IsEnabled = true;
        // Selecting the first entry lets `InstallVersion` pass its `SelectedIndex` check without
        // further user input.
        versions.SelectedIndex = 0;
        await RenderContent();
    }

    /// <summary>
    /// Re-shows the discovery page, so it reflects what is installed now.
    /// </summary>
    private Task RenderContent()
    {
        Discovery();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Downloads an icon only from HTTPS on cdn.modrinth.com and returns silently for any other
    /// URL. A malformed or relative string throws from the `Uri` constructor before that check.
    /// </summary>
    private async Task LoadContentIcon(JsonElement icon, Border logo, int current)
    {
        var uri = new Uri(icon.GetString()!);
        if (uri.Scheme != "https" || uri.Host != "cdn.modrinth.com") return;
        using var http = SignedUpdates.CreateClient();
        http.Timeout = TimeSpan.FromSeconds(8);
        // Reading only the headers first streams the body, so the 4,000,000-byte cap below limits
        // what is read. The 8-second timeout and `lifetime.Token` both cancel the request.
        using var response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, lifetime.Token);
        response.EnsureSuccessStatusCode();
        await using var stream = await response.Content.ReadAsStreamAsync(lifetime.Token);
        using var memory = new MemoryStream(await SignedUpdates.ReadLimitedAsync(stream, 4_000_000, lifetime.Token));
        // The image is set only if no newer render began while it downloaded.
        if (current == generation)
            logo.Child = new Image { Source = new Bitmap(memory), Stretch = Stretch.Uniform };
    }

    /// <summary>
    /// Installs the selected version, with `contentBusy` blocking a second install or a remove
    /// until this one ends.
    /// </summary>
    private async void InstallVersion(ComboBox versions, Button install, JsonElement[] available, string kind)
    {
        if (contentBusy || game.Running)
        { Notice(game.Running ? "İçerik değiştirmeden önce oyundan çık." : "Diğer kurulumun bitmesini bekle."); return; }
        if (versions.SelectedIndex < 0) return;
        contentBusy = true;
        install.IsEnabled = false; versions.IsEnabled = false;
        Exception? error = null;
        // Any exception is held so the flag reset, the re-enabled picker and the redraw still
        // happen before it surfaces.
        try { await Safe(async () => await catalog.Install(available[versions.SelectedIndex], kind)); }
        catch (Exception exception) { error = exception; }
        contentBusy = false;
        versions.IsEnabled = true;
        await Safe(RenderContent);
        // Rethrowing through `ExceptionDispatchInfo` keeps the original stack trace of the install
        // failure.
        if (error is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
    }
    /// <summary>
    /// Asks for confirmation before removing installed content. A null `installed` means nothing of
    /// this item is installed, so no dialog opens.
    /// </summary>
    private async void RemoveSelected(JsonElement item, InstalledContent? installed)
    {
        if (contentBusy || game.Running) { Notice(game.Running ? "İçerik değiştirmeden önce oyundan çık." : "Diğer kurulumun bitmesini bekle."); return; }
        if (installed is null) return;
        var panel = Stack();
        panel.Children.Add(Text($"{item.GetProperty("title").GetString()} kaldırılsın mı?", 18, "#EFF4F4"));
        var dialog = Dialog("İçerik kaldır", panel);
        // The dialog is created before this button so the lambda can close it. Children added to
        // `panel` afterwards still show because the dialog holds the same panel.
        panel.Children.Add(Button("Evet, kaldır", () => { catalog.Installations.Remove(installed); dialog.Close(); _ = Safe(RenderContent); }));
        panel.Children.Add(Button("Vazgeç", dialog.Close));
        await dialog.ShowDialog(this);
    }

    /// <summary>
    /// Lays out the friends page in `root`: filter tabs in columns 0–3, the layout switcher, the
    /// search box in row 1 and the list scroller in row 2. It then starts one chat refresh in the
    /// background.
    /// </summary>
    private void RenderFriends(Grid root, System.Threading.Tasks.Task? poll)
    {
        var scroll = new ScrollViewer { [Grid.RowProperty] = 2 };
        var search = Input("Arkadaş ara...", "WaterTheme");
        search.Text = friendSearch;
        // Redraw promptly while typing, but without entering the network polling path.
        search.TextChanged += (_, _) => { friendSearch = search.Text ?? ""; Redraw(); };
        Grid.SetRow(search, 1);
        // Refreshes from the chat service when a client exists; without one it only redraws from
        // held data.
        async Task Refresh()
        {
            if (chat is not null) await chat.Refresh();
            Redraw();
        }

        void Redraw() => FillFriends(scroll);

        for (int i = 0; i < 4; i++)
        {
            // `id` is declared inside the loop, so each tab's lambda captures its own filter name
            // rather than the loop index.
            string id = new[] { "all", "online", "requests", "unread" }[i];
            var tab = Button(new[] { "Tümü", "Çevrimiçi", "İstekler", "Okunmamış" }[i],
                () => { friendFilter = id; Redraw(); });
            tab.Background = Brush(friendFilter == id ? "#1B806C" : "#16262B");
            Grid.SetColumn(tab, i);
            root.Children.Add(tab);
        }
        var layoutBar = new Grid { [Grid.RowProperty] = 0, ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 8 };
        // `settings` is replaced through `with`, saved, and only the list is redrawn in the new
        // layout.
        var list = Button("Liste", () => { settings = settings with { FriendLayout = "list" }; settings.Save(); Redraw(); });
        list.Background = Brush(settings.FriendLayout == "list" ? "#1B806C" : "#16262B");
        var cards = Button("Kartlar", () => { settings = settings with { FriendLayout = "cards" }; settings.Save(); Redraw(); });
        cards.Background = Brush(settings.FriendLayout == "cards" ? "#1B806C" : "#16262B");
        var layout = Stack(); layout.Spacing = 6;
        layout.Children.Add(Hint("Görünüm"));
        var modes = Row();
        modes.Children.Add(list);
        modes.Children.Add(cards);
        layout.Children.Add(modes);
        Grid.SetColumnSpan(layout, 2);
        layoutBar.Children.Add(layout);
        root.Children.Add(layoutBar);
        root.Children.Add(search);
        root.Children.Add(scroll);
        // The page appears at once from held data and refills when the refresh completes. `Safe`
        // wraps the fire-and-forget task.
        _ = Safe(Refresh);
    }


    /// <summary>
    /// The friends list both friends pages draw into the scroller they give. It only rebuilds from
    /// data already held; Refresh reaches the chat service first.
    /// </summary>
    private static ChatClient.FriendPresence[] PreviewFriends =>
        [new ChatClient.FriendPresence("Luna", true, "smp", null, null, false),
         new ChatClient.FriendPresence("Ada", false, null, null, null, true),
         new ChatClient.FriendPresence("Ekin", false, null, null, null, false)];
    /// <summary>
    /// Picks pending requests or friends, applies the search and tab filters, orders the result
    /// through the chat client, and draws one card per friend in a one- or three-column grid. It
    /// shows a status message when none are left.
    /// </summary>
    private void FillFriends(ScrollViewer scroll)
    {
        async Task Refresh()
        {
            // Used after accepting or rejecting a request so the same scroller is refilled with
            // fresh data.
            if (chat is not null) await chat.Refresh();
            FillFriends(scroll);
        }

        bool requests = friendFilter == "requests";
        var source = requests
            ? chat?.Friends?.Requests
            : chat?.Friends?.Friends;
        // Preview friends appear only when the chat data yields no list and the program runs in
        // preview mode; otherwise the list is empty.
        source ??= Program.Preview
            ? PreviewFriends
            : Array.Empty<ChatClient.FriendPresence>();
        // An empty `friendSearch` matches every name, since `Contains` with an empty string is
        // true.
        var visibleSource = source.Where(f => f.Name.Contains(friendSearch, StringComparison.OrdinalIgnoreCase)
            && (friendFilter != "online" || f.Online || f.InClient)
            && (friendFilter != "unread" || chat?.Conversations.Any(c => c.Name.Equals(f.Name, StringComparison.OrdinalIgnoreCase) && c.Unread > 0) == true));
        // Without a chat client the filtered order is kept as is.
        var visible = chat?.OrderFriends(visibleSource, f => f.Name, f => f.Online, f => f.InClient)
            ?? visibleSource;
        bool cards = settings.FriendLayout == "cards";
        var list = new Grid { ColumnDefinitions = new ColumnDefinitions(cards ? "*,*,*" : "*"),
            ColumnSpacing = 12, RowSpacing = 12 };
        int count = 0;
        foreach (var f in visible)
        {
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 10 };
            var head = Head(f.SkinTexture);
            head.Width = 44; head.Height = 44;
            row.Children.Add(head);
            var person = Stack();
            person.Spacing = 4;
            person.Children.Add(Text(f.Name, 14, "#EDF5F5"));
            // Status reads "in game · server" when online, the client label when only in the
            // client, and the last-seen text otherwise.
            person.Children.Add(Text(f.Online ? $"Oyunda · {f.Server}"
                : f.InClient ? "Client" : LastSeen(f.LastSeen), 11,
                f.Online || f.InClient ? "#73D9AE" : "#91A5AC"));
            var conversation = chat?.Conversations.FirstOrDefault(c => c.Name.Equals(f.Name, StringComparison.OrdinalIgnoreCase));
            if (conversation?.Unread > 0) person.Children.Add(Text($"{conversation.Unread} okunmamış · {conversation.LastText}", 11, "#83DBB7"));
            Grid.SetColumn(person, 1);
            row.Children.Add(person);
            var actions = Row();
            Control identityBlock;
            if (requests)
            {
                actions.Children.Add(Button("Kabul et", async () =>
                {
                    // The list is refreshed only when the service reports that the answer
                    // succeeded.
                    if (chat is not null && await chat.AnswerRequest(f.Name, true)) await Refresh();
                }));
                actions.Children.Add(Button("Reddet", async () =>
                {
                    if (chat is not null && await chat.AnswerRequest(f.Name, false)) await Refresh();
                }));
            }
            else
            {
                actions.Children.Add(Button("Sohbeti aç →", async () =>
                {
                    if (chat is not null) await chat.Open(f.Name);
                    await Chat(f.Name);
                }));
                // The button gets an empty action, and its real click handler below opens the
                // context menu.
                var more = Button("⋯", () => { });
                var pin = new MenuItem { Header = chat?.Preferences.Pinned(f.Name) == true ? "Sabitlemeyi kaldır" : "Sabitle" };
                pin.Click += (_, _) => chat?.TogglePreference(f.Name, true);
                var mute = new MenuItem { Header = chat?.Preferences.Muted(f.Name) == true ? "Sesi aç" : "Sessize al" };
                mute.Click += (_, _) => chat?.TogglePreference(f.Name, false);
                var remove = new MenuItem { Header = "Arkadaşlıktan çıkar" };
                remove.Click += (_, _) => ConfirmRemove(f.Name);
                // Joining is offered only when the friend is online, the game is running and the
                // service supports management.
                var join = new MenuItem { Header = "Sunucuya katıl", IsEnabled = f.Online && game.Running && chat?.Friends?.ManagementSupported == true };
                join.Click += async (_, _) =>
                {
                    if (chat is not null) Notice(await chat.RequestJoin(f.Name)
                        ? "Sunucu daveti gönderildi." : "Davet gönderilemedi; sunucu API'si uyumsuz.");
                };
                more.ContextMenu = new ContextMenu { ItemsSource = new[] { pin, mute, join, remove } };
                more.Click += (_, _) => more.ContextMenu.Open(more);
                // In card mode "⋯" takes the row's third column; in list mode it joins the action
                // buttons, which take that column later.
                if (cards)
                {
                    Grid.SetColumn(more, 2);
                    row.Children.Add(more);
                }
                else
                {
                    actions.Children.Add(more);
                }
                if (f.Online)
                {
                    var joinButton = Button("Sunucuya katıl", async () =>
                    {
                        if (chat is not null) Notice(await chat.RequestJoin(f.Name)
                            ? "Sunucu daveti gönderildi." : "Davet gönderilemedi; sunucu API'si uyumsuz.");
                    });
                    joinButton.IsEnabled = game.Running && chat?.Friends?.ManagementSupported == true;
                    actions.Children.Add(joinButton);
                }
            }
            // Cards stack the identity row above the actions, while list rows keep everything on
            // one line.
            if (cards)
            {
                var column = Stack();
                column.Children.Add(row);
                column.Children.Add(actions);
                identityBlock = column;
            }
            else
            {
                Grid.SetColumn(actions, 2);
                row.Children.Add(actions);
                identityBlock = row;
            }
            var card = Card(identityBlock);
            card.Background = Brush("#1F2D32"); card.Padding = new(18); if (cards) card.MinHeight = 140;
            card.CornerRadius = new(12);
            // Cards fill three columns row by row: the fifth friend, with count 4, goes to column
            // 1, row 1. In list mode it goes to row 4.
            Grid.SetColumn(card, cards ? count % 3 : 0);
            Grid.SetRow(card, cards ? count / 3 : count);
            list.RowDefinitions.Add(new(GridLength.Auto));
            list.Children.Add(card); count++;
        }
        // Before friend data has arrived, the chat status or a loading text is shown instead of
        // the empty-filter message.
        if (count == 0) list.Children.Add(Text(chat?.Friends is null ? chat?.Status ?? "Arkadaşlar yükleniyor…" : "Bu filtrede arkadaş yok.", 13, "#98AFB7"));
        scroll.Content = list;
    }
}
