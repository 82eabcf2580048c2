/*
 * Drives the real MainWindow on Avalonia's headless platform with Skia rendering, against the
 * running test servers, the way a user and Program's capture drive it. Every test body goes
 * through Run, which dispatches it onto the headless session's UI thread; Open sets a fresh
 * configuration root and Program.Preview before creating the window. Pages are reached by calling
 * MainWindow's non-public methods by name through reflection, private fields are read the same
 * way, and controls are found by name, label or text among the window's logical descendants. Most
 * page work completes asynchronously, so Until polls a condition while pumping the dispatcher and
 * then asserts it.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Reflection;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Skia;
using Avalonia.Threading;
using MimeRen.Services;
using SkiaSharp;
using ValvoRo.CrossPlatform;

namespace ValvoRo.Tests;

/// <summary>The real MainWindow, headless, driven as its user and Program's capture drive it.</summary>
public class WindowTests
{
    /// <summary>
    /// Rendering goes through Skia instead of headless drawing, so the window's images and layout
    /// are really drawn.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
    /// <summary>
    /// HeadlessUnitTestSession.StartNew looks for BuildAvaloniaApp on the given type; this single
    /// static session serves every test in the class.
    /// </summary>
    static readonly HeadlessUnitTestSession ui = HeadlessUnitTestSession.StartNew(typeof(WindowTests));

    /// <summary>
    /// Dispatch takes a function returning a value, so the body returns 0, which is discarded;
    /// exceptions from the test still surface through the awaited task.
    /// </summary>
    static Task Run(Func<Task> test) => ui.Dispatch(async () => { await test(); return 0; }, CancellationToken.None);
    static MainWindow Open(bool preview)
    {
        Stand.NewRoot();
        // Program.Preview is static and set before construction, so each window starts in the mode
        // the test asks for and not the one the previous test left.
        Program.Preview = preview;
        var window = new MainWindow();
        window.Show();
        // RunJobs drains queued dispatcher work so the first layout and any posted startup work
        // have run before the test inspects the window.
        Dispatcher.UIThread.RunJobs();
        return window;
    }
    // Program calls the pages by name too; a renamed page fails here as it would there.
    static async Task Call(MainWindow window, string method, params object[] values)
    {
        // Only non-public instance methods are searched, so a missing or renamed page throws here.
        // A method returning a Task is awaited; for any other return value only the queued jobs
        // are run.
        if (typeof(MainWindow).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(window, values) is Task task) await task;
        Dispatcher.UIThread.RunJobs();
    }
    static IEnumerable<T> All<T>(Window window) => window.GetLogicalDescendants().OfType<T>();
    static T Named<T>(Window window, string name) where T : Control => All<T>(window).Single(c => c.Name == name);
    /// <summary>
    /// First, not Single: several buttons may carry the same label. Only buttons whose content is a
    /// plain string can match.
    /// </summary>
    static Button Labelled(Window window, string label) => All<Button>(window).First(b => b.Content as string == label);
    /// <summary>
    /// Raises the routed click on the button itself instead of simulating pointer input, then runs
    /// jobs so the handler's synchronous follow-up work has happened.
    /// </summary>
    static void Click(Button button) { button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); Dispatcher.UIThread.RunJobs(); }
    static bool Shows(Window window, string text) => All<TextBlock>(window).Any(t => t.Text == text);
    static async Task Until(Func<bool> done, int seconds = 10)
    {
        // Twenty polls a second: the default of 10 seconds is 200 tries of 50 ms, each followed by
        // a dispatcher drain.
        for (var i = 0; i < seconds * 20 && !done(); i++) { await Task.Delay(50); Dispatcher.UIThread.RunJobs(); }
        // The closing assertion turns a timeout into a test failure instead of letting the test
        // carry on.
        Assert.True(done());
    }
    static async Task<string?> SignIn(MainWindow window, string user, string password)
    {
        Named<TextBox>(window, "LoginUsername").Text = user;
        Named<TextBox>(window, "LoginPassword").Text = password;
        await Call(window, "SignIn");
        // The result is the text of MainWindow's private feedback block after the sign-in call.
        return Field<TextBlock>(window, "feedback").Text;
    }
    /// <summary>
    /// The ! turns a missing field into an exception, so renaming a field the tests read fails
    /// here.
    /// </summary>
    static T Field<T>(MainWindow window, string name) => (T)typeof(MainWindow).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(window)!;

    [Fact]
    public Task StartsOnSignInThenSignsInAndOut() => Run(async () =>
    {
        var window = Open(false);
        Assert.True(Named<Grid>(window, "LoginLayout").IsVisible);
        // A name with a character outside the allowed set, a blank password and a wrong password
        // each get their own message, in that order.
        Assert.Equal("Kullanıcı adını kontrol et.", await SignIn(window, "Steve!", "steve-pass"));
        Assert.Equal("Parolanı gir.", await SignIn(window, "Steve", " "));
        Assert.Equal("Kullanıcı adı veya parola hatalı.", await SignIn(window, "Steve", "nope"));
        // Surrounding spaces and lower case still sign in, and the header shows the account as
        // "Steve".
        await SignIn(window, " steve ", "steve-pass");
        // Home: the account's name in the header and the portal's news cards.
        await Until(() => Shows(window, "Steve") && All<ScrollViewer>(window).Any(s => s.Name == "HomeNews"));
        // The news grid fills in after the page shows, and its first child must be a button, a
        // clickable card.
        await Until(() => Named<ScrollViewer>(window, "HomeNews").Content is Grid { Children.Count: > 0 } news && news.Children[0] is Button);

        Click(Named<Button>(window, "SidebarLogout"));
        await Until(() => All<Grid>(window).Any(g => g.Name == "LoginLayout"));
        // Signing out must clear both the access token and the refresh token.
        Assert.Null(DeviceEnrollment.ValvoRoAccessToken);
        Assert.Null(DeviceEnrollment.ValvoRoRefreshToken);
        window.Close();
    });

    [Fact]
    public Task ChatOpensFromTheFriendsListSendsAndReceives() => Run(async () =>
    {
        var window = Open(false);
        await SignIn(window, "Alex", "alex-pass");
        await Until(() => Shows(window, "Alex"));
        // A second client signed in as Steve acts as the friend on the other side of the chat.
        await using var steve = new ChatClient(await Stand.SignIn());
        Assert.Equal("done", (await steve.FriendAction("send", "Alex", default)).GetProperty("status").GetString());
        try
        {
            // The request shows under its filter and is accepted from the list.
            await Call(window, "Friends");
            await Until(() => All<Button>(window).Any(b => b.Content as string == "İstekler"));
            Click(Labelled(window, "İstekler"));
            await Until(() => All<Button>(window).Any(b => b.Content as string == "Kabul et"));
            Click(Labelled(window, "Kabul et"));
            Click(Labelled(window, "Tümü"));
            // After accepting, the "all" filter must offer the new friend's open-chat button.
            await Until(() => All<Button>(window).Any(b => b.Content as string == "Sohbeti aç →"));
            Click(Labelled(window, "Sohbeti aç →"));
            await Until(() => All<TextBox>(window).Any(t => t.Name == "ChatDraft"));

            var draft = Named<TextBox>(window, "ChatDraft");
            // Send stays off while the draft is empty.
            Assert.False(Named<Button>(window, "ChatSend").IsEnabled);
            draft.Text = "Merhaba Steve";
            Click(Named<Button>(window, "ChatSend"));
            // A sent message shows in the list and clears the draft.
            await Until(() => Shows(window, "Merhaba Steve") && draft.Text == "");
            // Steve's history confirms that the message reached the server, not just the window.
            Assert.Contains((await steve.History("Alex")), m => m is { Sender: "Alex", Text: "Merhaba Steve" });
            // The other side's answer arrives through the chat connection's changes.
            await steve.Send("Alex", "Selam Alex");
            await Until(() => Shows(window, "Selam Alex"));

            // A draft left unsent is there again when the chat is opened again.
            draft.Text = "yarın?";
            Click(Named<Button>(window, "ChatBack"));
            // The chat is reopened by name through the page method, not through the friends list.
            await Call(window, "Chat", "Steve");
            Assert.Equal("yarın?", Named<TextBox>(window, "ChatDraft").Text);
        }
        finally { await steve.FriendAction("remove", "Alex", default); }
        window.Close();
    });

    [Fact]
    public Task DiscoverySearchesInstallsAndRemoves() => Run(async () =>
    {
        var window = Open(false);
        await Call(window, "Discovery");
        // A full first page pages on; "Önceki" comes on there and leads back.
        await Until(() => Shows(window, "Fabric API"));
        Click(Labelled(window, "Sonraki →"));
        // On the second page "Sonraki →" turns off, so the opening list is exactly two pages long.
        await Until(() => Labelled(window, "← Önceki").IsEnabled && !Labelled(window, "Sonraki →").IsEnabled);
        Click(Labelled(window, "← Önceki"));
        await Until(() => !Labelled(window, "← Önceki").IsEnabled && Labelled(window, "Sonraki →").IsEnabled);
        All<TextBox>(window).Single(t => t.PlaceholderText == "İçerik ara…").Text = "flashback";
        Click(Labelled(window, "Ara"));
        // The search's page, not the opening one it replaces.
        await Until(() => Shows(window, "Flashback") && !Shows(window, "Fabric API") && All<Button>(window).Any(b => b.Content as string == "Kur" && b.IsEnabled));
        Click(Labelled(window, "Kur"));
        var mods = Path.Combine(ClientConfiguration.GameDirectory, "mods");
        await Until(() => Shows(window, "Kurulum tamamlandı."));
        // The install adds exactly one jar to the mods folder.
        Assert.Single(Directory.GetFiles(mods, "*.jar"));
        // Only one visible "Kaldır" button is expected; hidden ones with the same label are
        // skipped.
        Click(All<Button>(window).Single(b => b.Content as string == "Kaldır" && b.IsVisible));
        await Until(() => Directory.GetFiles(mods, "*.jar").Length == 0);
        window.Close();
    });

    [Fact]
    public Task UpdatesPageListsTheServersNotesNewestFirst() => Run(async () =>
    {
        var window = Open(false);
        await Call(window, "Updates");
        // The count line shows once all three notes have arrived.
        await Until(() => Shows(window, "3 sürüm notu"));
        // Each Expander's header is a StackPanel whose first TextBlock holds the version; reading
        // them in tree order gives the display order, newest first.
        var versions = All<Expander>(window).Select(e => ((StackPanel)e.Header!).Children.OfType<TextBlock>().First().Text ?? "").ToArray();
        Assert.Equal(["1.2.0", "1.1.0", "1.0.0"], versions);
        Assert.True(Shows(window, "ValvoRo Core · Henüz hazırlanmadı"));
        window.Close();
    });

    [Fact]
    public Task PreviewPagesAsTheCaptureWalksThem() => Run(async () =>
    {
        var window = Open(true);
        await Call(window, "Friends");
        // In preview mode the friends page lists three friends, each with an open-chat button.
        Assert.Equal(3, All<Button>(window).Count(b => b.Content as string == "Sohbeti aç →"));
        // The list layout is the saved setting.
        Click(Labelled(window, "Liste"));
        Assert.Equal("list", LauncherSettings.Load().FriendLayout);

        await Call(window, "Chat", "Luna");
        Assert.True(Named<Grid>(window, "ChatOverlay").IsVisible);
        // The preview chat with Luna fills in six message rows.
        await Until(() => All<Grid>(window).Count(g => g.Name == "ChatMessageRow") == 6);
        // An empty draft sends nothing and Send stays off.
        Assert.False(Named<Button>(window, "ChatSend").IsEnabled);
        Click(Named<Button>(window, "ChatBack"));
        // Going back removes the overlay from the tree, not just hides it.
        Assert.DoesNotContain(All<Grid>(window), g => g.Name == "ChatOverlay");

        await Call(window, "Updates");
        Assert.True(Shows(window, "Preview 0.3.1"));
        await Call(window, "Discovery");
        // In preview mode the version picker holds 35 entries.
        Assert.Equal(35, Named<ComboBox>(window, "PreviewVersionPicker").ItemCount);
        await Call(window, "Login");
        Assert.True(Named<Grid>(window, "LoginLayout").IsVisible);
        window.Close();
    });

    [Fact]
    public Task SettingsSectionsSaveWhatTheyShow() => Run(async () =>
    {
        var window = Open(true);
        await Call(window, "Settings");
        // The launch section's choices save as they are picked.
        All<RadioButton>(window).Single(r => r.GroupName == "Oyun Başladığında Launcher Görünürlüğü" && r.IsChecked != true).IsChecked = true;
        Dispatcher.UIThread.RunJobs();
        Assert.True(LauncherSettings.Load().HideOnLaunch);

        Click(Labelled(window, "Performans ve görüntü"));
        // The first NumericUpDown in this section is taken to be the memory setting.
        All<NumericUpDown>(window).First().Value = 6144;
        All<CheckBox>(window).Single(c => c.Content as string == "Tam ekran").IsChecked = true;
        Click(Labelled(window, "Değişiklikleri kaydet"));
        var saved = LauncherSettings.Load();
        // HideOnLaunch is still true after the section's save, so saving this section keeps what
        // the launch section saved.
        Assert.Equal((6144, true, true), (saved.MemoryMb, saved.Fullscreen, saved.HideOnLaunch));
        window.Close();
    });

    [Fact]
    public Task ProfileShowsTheRankAndHeadsAndHomeKeepsTheNews() => Run(async () =>
    {
        var window = Open(false);
        await SignIn(window, "Steve", "steve-pass");
        // The account head border holds an Image once the skin head has loaded.
        await Until(() => Shows(window, "Steve") && Field<Border>(window, "accountHead").Child is Image);
        // News read within ten minutes come from the cache, not the portal.
        await Until(() => File.Exists(Path.Combine(ClientConfiguration.Root, "news", "feed.json")));
        var feed = JsonNode.Parse(File.ReadAllText(Path.Combine(ClientConfiguration.Root, "news", "feed.json")))!;
        // Only the cached copy's first title is changed, so seeing that title on Home proves the
        // page read the cache and not the portal.
        feed["Articles"]![0]!["Title"] = "Önbellekten";
        File.WriteAllText(Path.Combine(ClientConfiguration.Root, "news", "feed.json"), feed.ToJsonString());
        await Call(window, "Home");
        await Until(() => Shows(window, "Önbellekten"));

        await Call(window, "Profile");
        // The expected remaining-time text is built from a fixed expiry and the current time, the
        // way the profile page is expected to show it.
        var left = ProfilePresentation.Remaining(true, DateTimeOffset.Parse("2030-06-30T00:00:00Z").ToUnixTimeMilliseconds(), DateTimeOffset.UtcNow);
        await Until(() => Shows(window, left) && !Shows(window, "Karakterin yükleniyor…"));
        // §a§l: light green, bold.
        var rank = All<TextBlock>(window).SelectMany(t => t.Inlines?.OfType<Run>() ?? []).Single(r => r.Text == "VIP");
        Assert.Equal((Color.Parse("#55FF55"), FontWeight.Bold), (((ISolidColorBrush)rank.Foreground!).Color, rank.FontWeight));
        Click(Labelled(window, "Çıkış yap"));
        await Until(() => All<Grid>(window).Any(g => g.Name == "LoginLayout"));
        window.Close();
    });

    [Fact]
    public Task PlayHoldsTheWindowAndAccountWhileTheGameRuns() => Run(async () =>
    {
        var window = Open(false);
        // The runtime is set up on this test's root before signing in, so Launch finds Java ready.
        PlayTests.SetupRuntime(ClientConfiguration.Root);
        await SignIn(window, "Steve", "steve-pass");
        await Until(() => Shows(window, "Steve"));
        await Call(window, "Launch");
        // While the game runs, the play button reads "OYUN AÇIK" and stays disabled.
        Assert.False(Labelled(window, "OYUN AÇIK").IsEnabled);
        // Close is refused while the game runs: the window keeps working, and feedback explains
        // why.
        window.Close();
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("Oyun açıkken launcher’ı açık tut. Oyundan çıktıktan sonra kapatabilirsin.", Field<TextBlock>(window, "feedback").Text);
        Click(Named<Button>(window, "SidebarLogout"));
        // Signing out is held back the same way while the game runs.
        Assert.Equal("Önce oyundan çık.", Field<TextBlock>(window, "feedback").Text);
        // Up to 30 seconds for the game to exit on its own, after which the play button comes back
        // enabled.
        await Until(() => All<Button>(window).Any(b => b.Content as string == "▷  OYNA" && b.IsEnabled), 30);
        window.Close();
    });

    [Fact]
    public Task FriendsPageAddsDeclinesFiltersPinsRemovesAndSavesSettings() => Run(async () =>
    {
        var window = Open(false);
        await SignIn(window, "Alex", "alex-pass");
        await Until(() => Shows(window, "Alex"));
        await using var steve = new ChatClient(await Stand.SignIn());
        await using var luna = new ChatClient(await Stand.SignIn("Luna", "luna-pass"));
        await using var alex = new ChatClient(await Stand.SignIn("Alex", "alex-pass"));
        // Luna sends Alex a request to decline later, and Alex's "online" setting is switched off
        // first, so the settings page must load it as off.
        await luna.FriendAction("send", "Alex", default);
        await alex.SaveFriendSettings(new Dictionary<string, bool> { ["online"] = false });
        try
        {
            // The add dialog asks by game name; the other side accepts.
            await Call(window, "Friends");
            Click(Labelled(window, "+ Arkadaş ekle"));
            // The add dialog is the window's only owned window while it is open.
            var dialog = window.OwnedWindows.Single();
            All<TextBox>(dialog).Single().Text = "Steve";
            Click(Labelled(dialog, "İstek gönder"));
            await Until(() => Field<TextBlock>(window, "feedback").Text == "İşlem tamamlandı.");
            // Steve accepts from his own client; AnswerRequest reports success as true.
            Assert.True(await steve.AnswerRequest("Alex", true));
            Click(Labelled(window, "İstekler"));
            await Until(() => All<Button>(window).Any(b => b.Content as string == "Reddet"));
            // Declining Luna's request leaves the requests filter empty.
            Click(Labelled(window, "Reddet"));
            await Until(() => Shows(window, "Bu filtrede arkadaş yok."));

            // Steve polls, so he is in the client: the counts, the online filter, search and unread.
            await steve.Refresh();
            Click(Labelled(window, "Çevrim içi"));
            // The counts line reads: one online, one friend, no requests.
            await Until(() => Shows(window, "Steve") && Shows(window, "1 çevrim içi · 1 arkadaş · 0 istek"));
            // A search text that matches no friend empties the filter; clearing it brings the list
            // back.
            All<TextBox>(window).Single(t => t.PlaceholderText == "Arkadaş ara…").Text = "zz";
            await Until(() => Shows(window, "Bu filtrede arkadaş yok."));
            All<TextBox>(window).Single(t => t.PlaceholderText == "Arkadaş ara…").Text = "";
            await steve.Send("Alex", "selam");
            Click(Labelled(window, "Okunmamış"));
            await Until(() => Shows(window, "1 okunmamış · selam"));

            // Home's friends card lists him too.
            await steve.Refresh();
            await Call(window, "Home");
            await Until(() => Shows(window, "Steve") && Shows(window, "1 çevrim içi"));
            await Call(window, "Friends");
            Click(Labelled(window, "Tümü"));
            // The context menu's items are read again on every call, since the menu changes once a
            // friend is pinned.
            MenuItem[] Menu() => (MenuItem[])Labelled(window, "⋯").ContextMenu!.ItemsSource!;
            Menu()[0].RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            // The first item pins the friend; once pinned, the same slot offers to unpin.
            await Until(() => Menu()[0].Header as string == "Sabitlemeyi kaldır");

            // The settings load from the server and save the switched key there.
            await Call(window, "FriendSettings");
            // The second switch is taken to be the "online" key, off because of the setup above.
            var online = All<ToggleSwitch>(window).ElementAt(1);
            Assert.Equal((false, true), (online.IsChecked, online.IsEnabled));
            online.IsChecked = true;
            // Setting IsChecked alone does not run the click handler, so the click is raised too
            // to save the change.
            online.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await Until(() => All<ToggleSwitch>(window).ElementAt(1) is { IsChecked: true, IsEnabled: true });
            await alex.Refresh();
            // The saved value is read back through Alex's own client from the server.
            Assert.True(alex.Friends!.Settings.Single(s => s.Key == "online").Enabled);
            Click(Labelled(window, "×"));
            Assert.Empty(All<ToggleSwitch>(window));

            Menu().Single(m => m.Header as string == "Arkadaşlıktan çıkar").RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            // The confirmation dialog is the window's only owned window.
            Click(Labelled(window.OwnedWindows.Single(), "Evet, çıkar"));
            await Until(() => Shows(window, "Bu filtrede arkadaş yok."));
            await steve.Refresh();
            Assert.DoesNotContain(steve.Friends!.Friends, f => f.Name == "Alex");
        }
        finally
        {
            // The friendship, Luna's request and Alex's setting are all put back on the servers
            // for the tests that follow.
            await steve.FriendAction("remove", "Alex", default);
            await alex.FriendAction("decline", "Luna", default);
            await alex.SaveFriendSettings(new Dictionary<string, bool> { ["online"] = true });
        }
        window.Close();
    });

    [Fact]
    public Task UpdateButtonAppliesThePreparedUpdate() => Run(async () =>
    {
        var window = Open(false);
        using var http = SignedUpdates.CreateClient();
        // A candidate update is prepared from the server with the release key the server
        // publishes, then placed in the window's private fields.
        var candidate = await MacLauncherUpdates.Prepare(http, await http.GetStringAsync(new Uri(ClientConfiguration.Origin, "/stub/mac-release-key")), null, default, null);
        typeof(MainWindow).GetField("macUpdate", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(window, candidate);
        // contentBusy marks an install as still running, which must hold back the restart.
        typeof(MainWindow).GetField("contentBusy", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(window, true);
        // Ready, it is applied, not checked again: an install still running holds it back.
        await Call(window, "MacUpdateClick", window, EventArgs.Empty);
        // The feedback says the update is ready and can be restarted after the game and downloads
        // end.
        await Until(() => Field<TextBlock>(window, "feedback").Text == "Güncelleme hazır. Oyun ve indirmeler bittikten sonra yeniden başlatabilirsin.");
        window.Close();
    });

    [Fact]
    public Task SkinsRetryAFailedDownloadAndDrawLegacySkinsWhole() => Run(async () =>
    {
        // SkinImages keeps a private static cache of download tasks keyed by texture.
        var cache = (ConcurrentDictionary<string, Task<byte[]>>)typeof(SkinImages).GetField("cache", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        var texture = (await PlayerProfile.Read(await Stand.SignIn(), default))!.Profile!.SkinTexture!;
        // Dropping the entry makes the next call download again instead of reusing a finished
        // task.
        cache.TryRemove(texture, out _);
        var proxy = HttpClient.DefaultProxy;
        // Every HttpClient that uses the default proxy now goes through loopback port 9, so the
        // download is expected to fail.
        HttpClient.DefaultProxy = new WebProxy("http://127.0.0.1:9");
        try { await Assert.ThrowsAsync<HttpRequestException>(() => SkinImages.Head(texture, default)); }
        finally { HttpClient.DefaultProxy = proxy; }
        // With the proxy restored, the same texture loads, so the failed download was not kept in
        // the cache.
        Assert.NotNull(await SkinImages.Head(texture, default));

        // A legacy 64x32 skin: classic four-pixel arms, and its left arm and leg repeat the right ones.
        using var legacy = new SKBitmap(64, 32);
        legacy.Erase(SKColors.SaddleBrown);
        // Seeding the cache under the key "legacy" lets Body draw this image without any download.
        cache["legacy"] = Task.FromResult(legacy.Encode(SKEncodedImageFormat.Png, 100).ToArray());
        using var png = new MemoryStream();
        (await SkinImages.Body("legacy", default)).Save(png);
        using var body = SKBitmap.Decode(png.ToArray());
        // Each of the three sampled points in the drawn body must be fully opaque.
        Assert.All(new[] { (32, 60), (95, 60), (70, 100) }, p => Assert.Equal(255, body.GetPixel(p.Item1, p.Item2).Alpha));
    });

    [Fact]
    public Task LinksOpenInTheBrowserOnlyOverHttps() => Run(async () =>
    {
        // A stand-in for the desktop's opener records what the shell would open.
        var bin = Directory.CreateTempSubdirectory("valvoro-open").FullName;
        var opener = Path.Combine(bin, "xdg-open");
        // The script appends its first argument to a log file named after itself plus ".log".
        File.WriteAllText(opener, "#!/bin/sh\necho \"$1\" >> \"$0.log\"\n");
        File.SetUnixFileMode(opener, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        // Putting the folder first in PATH makes this script the xdg-open that gets run.
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        try
        {
            var window = Open(false);
            // An http link is passed first; the log ends up with only the https link below, so the
            // http one was never opened.
            typeof(MainWindow).GetMethod("OpenUrl", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, ["http://account.example/register"]);
            Click(Labelled(window, "Hesap oluştur ↗"));
            await Until(() => File.Exists(opener + ".log"));
            Assert.Equal(["https://account.example/register"], File.ReadAllLines(opener + ".log"));
            window.Close();
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); Directory.Delete(bin, true); }
    });
}
