/*
 * Builds the discover and friends pages of the main window. Discovery rebuilds its page from the
 * contentKind, contentPage and contentQuery fields. It then shows one of three things: the files
 * in the installation folders, a fixed preview card, or a catalog search whose hits become cards
 * in a two-column grid. Each card loads its versions and icon in the background and ties its
 * install and remove buttons to the catalog, while a shared generation counter lets late results
 * from an older search be dropped. The friends code renders the friends page, sends friend actions
 * through the chat connection one at a time, and opens small modal dialogs for adding and removing
 * friends.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using MimeRen.Services;

namespace ValvoRo.CrossPlatform;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Every call rebuilds the whole page and replaces the previous one through Page, so tabs and
    /// paging take effect by changing the fields and calling Discovery or Load again.
    /// </summary>
    private void Discovery()
    {
        var root = new Grid { ColumnDefinitions = new("*,*"), ColumnSpacing = 12, RowSpacing = 12 };
        // Declared before Load so the local function can capture them; they are assigned further
        // down, before the first Load call runs.
        Button? previous = null, next = null;
        var controls = new Grid { RowDefinitions = new("Auto,Auto,*,Auto"), RowSpacing = 12 };
        var tabs = Row();
        // A tab switch resets the page to 0 and clears the query, then rebuilds the page for the
        // new kind.
        foreach (var kind in new[] { ("mod", "Modlar"), ("shader", "Shader’lar"), ("resourcepack", "Kaynak paketleri"), ("installed", "Yüklü içerikler") })
            tabs.Children.Add(Button(kind.Item2, () => { contentKind = kind.Item1; contentPage = 0; contentQuery = ""; Discovery(); }));
        controls.Children.Add(tabs);
        var line = Row();
        var query = new TextBox { PlaceholderText = "İçerik ara…", Width = 320, Text = contentQuery };
        line.Children.Add(query);
        // The sort choice is not kept in a field, so every rebuild starts again at the first
        // entry; Load reads the current selection only when it runs.
        var sort = new ComboBox { ItemsSource = new[] { "En çok indirilen", "En yeni", "Son güncellenen" }, SelectedIndex = 0, Width = 175 };
        line.Children.Add(sort);
        line.Children.Add(Button("Ara", () => { contentPage = 0; _ = Load(); }));
        Grid.SetRow(line, 1); controls.Children.Add(line);
        var scroll = new ScrollViewer { Content = root };
        Grid.SetRow(scroll, 2); controls.Children.Add(scroll);
        var pages = Row();
        // Math.Max keeps the page from going below 0; Load recomputes both buttons' enabled state
        // after each search.
        previous = Button("← Önceki", () => { contentPage = Math.Max(0, contentPage - 1); Load(); }); previous.IsEnabled = contentPage > 0; pages.Children.Add(previous);
        // No upper bound here; Load disables this button when a page comes back with fewer than 20
        // hits.
        next = Button("Sonraki →", () => { contentPage++; Load(); }); pages.Children.Add(next);
        Grid.SetRow(pages, 3); controls.Children.Add(pages);
        Page("Keşfet", "discover", controls);

        // The installed tab has no search or paging: one column, one card per file, with mods
        // matched as *.jar and shaders and resource packs as *.zip.
        if (contentKind == "installed")
        {
            line.IsVisible = false; pages.IsVisible = false;
            root.ColumnDefinitions = new("*"); int row = 0;
            foreach (var kind in new[] { "mod", "shader", "resourcepack" })
            {
                var folder = catalog.Installations.Folder(kind);
                // A missing folder is skipped rather than treated as an error.
                if (!Directory.Exists(folder)) continue;
                foreach (var item in Directory.EnumerateFiles(folder, kind == "mod" ? "*.jar" : "*.zip"))
                {
                    var fileRow = Row();
                    fileRow.Children.Add(Text(Path.GetFileName(item), 13, "#E4ECEE")); fileRow.Children.Add(Text(kind, 11, "#98AFB7"));
                    fileRow.Children.Add(Button("Klasörü aç", OpenGameFolder));
                    var card = Card(fileRow);
                    // row both counts the cards and gives each card its own Auto-height row.
                    Grid.SetRow(card, row++);
                    root.RowDefinitions.Add(new(GridLength.Auto)); root.Children.Add(card);
                }
            }
            // row is still 0 when no folder exists or none holds a matching file, so the empty
            // message is shown.
            if (row == 0)
                root.Children.Add(Text("Henüz içerik yüklenmedi.", 13, "#98AFB7"));
            return;
        }

        // Preview mode shows only a fixed version picker and never searches. Its 35 entries run
        // from i = 1, giving "0.161.0+26.2", down to i = 35, giving "0.127.0+26.2".
        if (Program.Preview)
        {
            var previewVersion = Stack(); previewVersion.Children.Add(Text("Mod sürümü", 17, "#EDF4F4"));
            previewVersion.Children.Add(Text("Minecraft 26.2 · Fabric", 12, "#98AFB7"));
            var picker = new ComboBox { Name = "PreviewVersionPicker", ItemsSource = Enumerable.Range(1, 35).Select(i => $"0.{162 - i}.0+26.2 · Kararlı").ToArray(), SelectedIndex = 0, HorizontalAlignment = HorizontalAlignment.Stretch };
            previewVersion.Children.Add(picker);
            // Children[0] is the card just added, so it spans both columns.
            root.Children.Add(Card(previewVersion)); Grid.SetColumnSpan(root.Children[0], 2);
            return;
        }

        // The first search starts without being awaited; its results arrive through the
        // dispatcher.
        _ = Load();
        async Task Load()
        {
            // Each load takes its own new generation, so a slower earlier load cannot replace a newer one.
            var current = ++generation;
            // The typed text is stored so that a rebuild that keeps contentQuery refills the box.
            contentQuery = query.Text ?? "";
            // The selected label is mapped to the API sort key, e.g. index 1 "En yeni" becomes
            // "newest". Math.Max turns an empty selection (-1) into index 0, which is "downloads".
            // The page number and a fixed list of game versions go along with it.
            var request = new ContentSearchRequest(contentKind, contentQuery,
                new[] { "En çok indirilen", "En yeni", "Son güncellenen" }[Math.Max(0, sort.SelectedIndex)].Replace("En çok indirilen", "downloads").Replace("En yeni", "newest").Replace("Son güncellenen", "updated"),
                contentPage, ["1.21.3", "1.21.4", "1.21.5", "26.2"]);
            // Results are applied on the UI thread only if no newer load has started. Rows and
            // children are cleared together so that old row definitions do not linger. A failure
            // raises a notice only while this load is still the newest.
            try { var results = await catalog.SearchAsync(request, lifetime.Token);
                await Dispatcher.UIThread.InvokeAsync(() => { if (current != generation) return; root.Children.Clear(); root.RowDefinitions.Clear();
                    // A full page of 20 hits counts as "more may follow": 20 hits enable Next, 13
                    // disable it.
                    next.IsEnabled = results.RootElement.GetProperty("hits").GetArrayLength() == 20; previous.IsEnabled = contentPage > 0;
                    if (results.RootElement.GetProperty("hits").GetArrayLength() == 0) root.Children.Add(Text("Bu sürüm için uygun sonuç bulunamadı.", 13, "#98AFB7"));
                    else foreach (var hit in results.RootElement.GetProperty("hits").EnumerateArray()) { var card = DiscoveryCard(hit, contentKind, current);
                        // Two cards a row: without a cell every card would cover the one before it.
                        if (root.Children.Count % 2 == 0) root.RowDefinitions.Add(new(GridLength.Auto)); Grid.SetRow(card, root.Children.Count / 2); Grid.SetColumn(card, root.Children.Count % 2); root.Children.Add(card); } }); }
            catch (Exception error) when (current == generation) { await Dispatcher.UIThread.InvokeAsync(() => Notice("İçerik kataloğu şu anda kullanılamıyor.\n" + error.Message)); } }
    }

    /// <summary>
    /// Marks an action button busy with its running text. The other action is locked meanwhile, so
    /// install and remove never overlap on one card.
    /// </summary>
    private static Task Busy(Button button, string text, Button other)
    {
        // Returns a completed task so callers can await it. The install click handler restores the
        // text and enabled states once its work ends.
        button.IsEnabled = false; button.Content = text;
        other.IsEnabled = false;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Builds one card for a search hit. current is the generation of the search that produced it,
    /// and the background version and icon loads stop applying results once a newer search has
    /// begun.
    /// </summary>
    private Border DiscoveryCard(JsonElement hit, string kind, int current)
    {
        var id = hit.GetProperty("project_id").GetString(); var slug = hit.GetProperty("slug").GetString();
        var layout = Stack(); layout.Spacing = 10;
        var header = Row(); var logo = new Border { Width = 42, Height = 42, Background = Brush("#2C3B40"), CornerRadius = new(8) }; header.Children.Add(logo);
        // The title falls back to the slug when it is null.
        header.Children.Add(Text(hit.GetProperty("title").GetString() ?? slug!, 17, "#EDF4F4")); layout.Children.Add(header);
        layout.Children.Add(Clamped(hit.GetProperty("description").GetString() ?? "", 12, 3, "#91A6AD"));
        // The download count is formatted with N0, adding group separators in the current culture.
        layout.Children.Add(Text($"{hit.GetProperty("author").GetString()} · {hit.GetProperty("downloads").GetInt64():N0} indirme", 11, "#73CDA8"));
        var versions = new ComboBox { IsEnabled = false, HorizontalAlignment = HorizontalAlignment.Stretch }; layout.Children.Add(versions);
        var hint = Text("Uyumlu sürümler kontrol ediliyor…", 11, "#98AFB7"); layout.Children.Add(hint);
        var dependencies = new Expander { Header = "Bağımlılıklar", IsVisible = kind == "mod" }; layout.Children.Add(dependencies);
        // The version list and install button stay disabled until ShowInstallation has filled in
        // the versions.
        var actions = Row(); var install = Button("Hazırlanıyor…", () => { }); install.IsEnabled = false; actions.Children.Add(install);
        var remove = Button("Kaldır", () => { }); remove.IsVisible = false; actions.Children.Add(remove); layout.Children.Add(actions);
        // Shared by every handler on this card. Both start empty and are filled by the background
        // load further down.
        JsonElement[] available = []; JsonElement? installed = null;
        // Reads a version's "loaders" array and drops null or empty names. A version without the
        // property yields no loaders.
        string[] Loaders(int index) => available[index].TryGetProperty("loaders", out var list) ? list.EnumerateArray().Select(v => v.GetString() ?? "").Where(v => v.Length > 0).ToArray() : [];
        // With nothing selected, install is disabled and the hint is left alone. Otherwise the
        // loader count is compared with the profile's RequiredModLoaders: 2 loaders against a
        // requirement of 1 shows the amber warning.
        versions.SelectionChanged += (_, _) => { install.IsEnabled = versions.SelectedIndex >= 0; if (versions.SelectedIndex < 0) return;
            var selectedLoaders = Loaders(versions.SelectedIndex); int needs = catalog.Settings.Profile().RequiredModLoaders;
            hint.Text = selectedLoaders.Length <= needs ? "Önerilen dosya seçildi." : "Bu sürüm daha fazla mod yükleyicisi gerektiriyor. Kurmak için Ayarlar > Mod yükleyiciler bölümünü aç."; hint.Foreground = Brush(selectedLoaders.Length <= needs ? "#98AFB7" : "#F0B35F"); };
        // Both buttons are locked while the install runs. On success the installed version is
        // recorded and the card refreshed. If the install returns false or there is nothing to
        // choose from, the hint asks for a file.
        install.Click += async (_, _) => {
            await Busy(install, "İndiriliyor…", remove);
            await Safe(async () => {
                // If versions exist but none is selected, the first one is picked; this also fires
                // SelectionChanged, which updates the hint.
                if (versions.SelectedIndex < 0 && available.Length > 0) versions.SelectedIndex = 0;
                if (versions.SelectedIndex >= 0) await catalog.EnsureLoaderAsync(kind, Loaders(versions.SelectedIndex), lifetime.Token);
                if (versions.SelectedIndex >= 0 && await catalog.InstallAsync(kind, id!, available[versions.SelectedIndex], lifetime.Token)) { installed = available[versions.SelectedIndex]; await Dispatcher.UIThread.InvokeAsync(ShowInstallation); hint.Text = "Kurulum tamamlandı."; } else hint.Text = "Önce dosyayı seç.";
            }, "Kurulamadı.");
            // Runs after Safe returns whatever the outcome, restoring both buttons from the
            // current state and resetting the remove label that Busy may have changed.
            install.IsEnabled = versions.SelectedIndex >= 0; remove.IsEnabled = installed is not null; install.Content = installed is null ? "Kur" : "Yeniden kur"; remove.Content = "Kaldır"; };
        // Does nothing when no version is recorded as installed; on success the card refreshes and
        // the remove button is hidden again.
        remove.Click += async (_, _) => { if (installed is null) return;
            await Safe(async () => { await catalog.RemoveAsync(kind, id!, lifetime.Token); installed = null; await Dispatcher.UIThread.InvokeAsync(ShowInstallation); }); };
        // Rebinds the version list and keeps the earlier pick where possible. A previous index of
        // 4 with 3 versions becomes 2, and -1 becomes 0 through Math.Max. The remove button shows
        // only for an installed item whose kind is not "world".
        void ShowInstallation()
        {
            int previousPick = Math.Max(0, versions.SelectedIndex);
            versions.ItemsSource = available.Select(result => catalog.FormatVersionName(result, id!)).ToArray();
            versions.SelectedIndex = available.Length == 0 ? -1 : Math.Min(previousPick, available.Length - 1);
            versions.IsEnabled = available.Length > 0;
            if (available.Length == 0) hint.Text = "Bu sürüm için uygun sonuç bulunamadı.";
            install.Content = installed is null ? "Kur" : "Yeniden kur"; remove.IsVisible = installed is not null && kind != "world";
            install.IsEnabled = versions.SelectedIndex >= 0; remove.IsEnabled = installed is not null; }
        // The dependency rows are built on the first expand only; a non-null Content means they
        // already exist.
        dependencies.Expanding += (_, _) => { if (dependencies.Content is not null) return; var panel = Stack(); panel.Spacing = 8;
            foreach (var dependency in hit.GetProperty("dependencies").EnumerateArray()) {
                // required is the inverse of the "optional" flag, and it sets both the label
                // prefix and the button text.
                var row = Row(); string dependencyId = dependency.GetProperty("id").GetString()!; var required = !dependency.GetProperty("optional").GetBoolean();
                row.Children.Add(Text((required ? "Zorunlu · " : "İsteğe bağlı · ") + dependencyId, 12));
                var installDependency = Button(required ? "Yükle" : "Ekle", async () => {
                    await catalog.InstallRequiredDependencyAsync(dependencyId, lifetime.Token);
                }); row.Children.Add(installDependency); panel.Children.Add(row); }
            dependencies.Content = panel; };
        // Loads the versions and the installed state without being awaited. The generation is
        // checked after each await, so a card from a superseded search never updates.
        Safe(async () => {
            var result = await catalog.VersionsAsync(kind, id!, lifetime.Token);
            if (current != generation) return;
            available = result.RootElement.EnumerateArray().ToArray();
            var installation = await catalog.Installations.LoadAsync(kind);
            installed = catalog.InstalledProjectVersion(installation, id!);
            if (current != generation) return;
            await Dispatcher.UIThread.InvokeAsync(ShowInstallation);
        });
        // Only a string icon_url is fetched. The bytes must pass ValidateImage and the search must
        // still be current before a bitmap is decoded and set as the logo background on the UI
        // thread.
        if (hit.TryGetProperty("icon_url", out var icon) && icon.ValueKind == JsonValueKind.String) Safe(async () => { var url = icon.GetString(); var client = catalog.Installations.Client();
            var (response, data) = await client.GetResult(url!, lifetime.Token); var bytes = client.ValidateImage(response, data); if (bytes is null || current != generation) return;
            using var stream = new MemoryStream(bytes); var image = new Bitmap(stream); await Dispatcher.UIThread.InvokeAsync(() => logo.Background = new ImageBrush(image) { Stretch = Stretch.Uniform }); });
        return Card(layout);
    }


    /// <summary>
    /// The friends page's layout is the saved setting: setting it saves it.
    /// </summary>
    private string friendMode
    {
        // Read and written straight through the settings object, so the layout choice survives
        // restarts.
        get => settings.FriendLayout;
        // The with expression puts a copy with the new layout in place of settings and saves it at
        // once.
        set { settings = settings with { FriendLayout = value }; settings.Save(); }
    }
    /// <summary>
    /// The refresh button clears this before re-rendering.
    /// </summary>
    private bool friendResultsViewed;
    /// <summary>
    /// Builds the header, filter and layout controls, then hands the scroll area to FillFriends.
    /// Typing refills only the area, so the text box being typed in is not replaced.
    /// </summary>
    private void RenderFriends()
    {
        var area = new ScrollViewer();
        var layout = new Grid { RowDefinitions = new("Auto,Auto,*"), RowSpacing = 14 };
        var startLine = new Grid { ColumnDefinitions = new("*,Auto,Auto"), ColumnSpacing = 12 };
        startLine.Children.Add(Text("Arkadaşlarını bul", 12, "#98AFB7"));
        var search = new TextBox { Text = friendSearch, PlaceholderText = "Arkadaş ara…", Width = 220, Height = 38 };
        Grid.SetColumn(search, 1); startLine.Children.Add(search);
        search.TextChanged += (_, _) => { friendSearch = search.Text ?? ""; FillFriends(area); };
        var refresh = Button("↻", () => { friendResultsViewed = false; RenderFriends(); }); refresh.Width = 38; refresh.Padding = new Thickness(0); Grid.SetColumn(refresh, 2); startLine.Children.Add(refresh);
        layout.Children.Add(startLine);
        var filterLine = new Grid { ColumnDefinitions = new("*,Auto") };
        // Each filter button stores its key in friendFilter and rebuilds the page.
        var filters = Row(); foreach (var item in new[] { ("all", "Tümü"), ("online", "Çevrim içi"), ("requests", "İstekler"), ("unread", "Okunmamış") }) { var filter=item.Item1; var b = Button(item.Item2, () => { friendFilter = filter; RenderFriends(); }); b.Classes.Add("quiet"); filters.Children.Add(b); }
        filterLine.Children.Add(filters);
        // Setting friendMode saves the setting before the page is rebuilt in the new layout.
        var modes = Row(); var cardsButton = Button("Kartlar", () => { friendMode="cards"; RenderFriends(); }); var listButton=Button("Liste", () => { friendMode="list"; RenderFriends(); }); modes.Children.Add(cardsButton); modes.Children.Add(listButton); Grid.SetColumn(modes,1); filterLine.Children.Add(modes);
        Grid.SetRow(filterLine, 1); layout.Children.Add(filterLine);
        Grid.SetRow(area, 2); layout.Children.Add(area);
        Page("Arkadaşlar", "friends", layout);
        FillFriends(area);
    }

    /// <summary>
    /// timestamp is milliseconds since the Unix epoch, and null or non-positive values mean
    /// offline. 90 minutes ago gives TotalHours 1.5, which is under one day, so the result is "1
    /// saat önce". A future time gives a negative span and shows "az önce".
    /// </summary>
    private static string LastSeen(long? timestamp)
    {
        // A value outside the range DateTimeOffset accepts throws and is also shown as offline.
        if (timestamp is not > 0) return "Çevrim dışı";
        try
        {
            var elapsed = DateTimeOffset.UtcNow - DateTimeOffset.FromUnixTimeMilliseconds(timestamp.Value);
            return elapsed.TotalMinutes < 1 ? "Son görülme: az önce" :
                elapsed.TotalHours < 1 ? $"Son görülme: {(int)elapsed.TotalMinutes} dk önce" :
                elapsed.TotalDays < 1 ? $"Son görülme: {(int)elapsed.TotalHours} saat önce" :
                $"Son görülme: {(int)elapsed.TotalDays} gün önce";
        }
        catch (ArgumentOutOfRangeException) { return "Çevrim dışı"; }
    }

    /// <summary>
    /// Returns quietly while another action is running or when there is no chat connection. The
    /// busy flag is cleared in finally, so a throw cannot leave later actions blocked.
    /// </summary>
    private async Task PerformFriend(string action, string name, string? setting = null, bool? enabled = null)
    {
        if (friendActionBusy || chat is null) return;
        if (chat.Friends?.ManagementSupported != true)
        {
            Notice("Sunucu arkadaş işlemlerini henüz kullanıma açmadı.");
            return;
        }
        friendActionBusy = true;
        try
        {
        await Safe(async () =>
        {
            Notice("İşlem sunucuya iletiliyor…");
            var result = await chat.FriendAction(action, name, lifetime.Token, setting, enabled);
            // A reply without "status" leaves it null, which falls to the default message.
            var status = result.TryGetProperty("status", out var value) ? value.GetString() : null;
            var message = status switch { "done" => "İşlem tamamlandı.", "pending" or "dispatched" => "İşlem henüz sunucuda tamamlanmadı. Listeyi kontrol et.", "already_friends" => "Zaten arkadaşsınız.", "requests_disabled" => "Bu oyuncu arkadaşlık isteği almıyor.", "not_found" => "Oyuncu bulunamadı.", "game_required" => "Önce oyunu açıp sunucuya bağlan.", "already_there" => "Zaten aynı sunucudasınız.", "join_denied" => "Bu sunucuya katılma iznin yok.", _ => $"İşlem tamamlanamadı: {status}" };
            Notice(message);
        });
        }
        finally { friendActionBusy = false; }
    }

    /// <summary>
    /// A fixed-size, non-resizable window centred on its owner, shared by the friend dialogs.
    /// </summary>
    private Window Dialog(string title, Control content) => new()
    {
        Title = title,
        Width = 420,
        Height = 480,
        MinWidth = 360,
        CanResize = false,
        WindowStartupLocation = WindowStartupLocation.CenterOwner,
        Background = Brush("#141E22"),
        Content = new Border { Padding = new Thickness(22), Child = content }
    };

    /// <summary>
    /// The name is read before the window closes, and an empty box is sent as "". The method
    /// returns once the dialog has closed.
    /// </summary>
    private async void FriendDialog()
    {
        var stack = Stack();
        stack.Children.Add(Heading("Arkadaş ekle"));
        var target = new TextBox { PlaceholderText = "Minecraft kullanıcı adı" };
        stack.Children.Add(target);
        stack.Children.Add(Text("ValvoRo’a daha önce katılmış bir oyuncunun adını yaz.", 13, "#98AFB7"));
        var window = Dialog("Arkadaş ekle", stack);
        stack.Children.Add(Button("İstek gönder", async () => { var name = target.Text ?? ""; window.Close(); await PerformFriend("send", name); }));
        stack.Children.Add(Button("Vazgeç", () => window.Close()));
        await window.ShowDialog(this);
    }

    /// <summary>
    /// Only the confirm button sends the "remove" action; cancel just closes the window.
    /// </summary>
    private async void ConfirmRemove(string name)
    {
        var stack = Stack();
        stack.Children.Add(Heading("Arkadaşlıktan çıkar"));
        stack.Children.Add(Text($"{name} arkadaş listenden çıkarılsın mı?", 13, "#98AFB7"));
        var window = Dialog("Arkadaşlıktan çıkar", stack);
        stack.Children.Add(Button("Evet, çıkar", async () => { window.Close(); await PerformFriend("remove", name); }));
        stack.Children.Add(Button("Vazgeç", () => window.Close()));
        await window.ShowDialog(this);
    }

    /// <summary>
    /// Clears the overlay, re-enables the page body and drops the refresh callback. The friends
    /// page is rebuilt only when asked for and still selected.
    /// </summary>
    private void CloseFriendSettings(bool refresh)
    {
        friendSettingsOpen = false;
        refreshFriendSettings = null;
        pageOverlays.Children.Clear();
        body.IsEnabled = true;
        if (refresh && selected == "friends") RenderFriends();
    }
}
