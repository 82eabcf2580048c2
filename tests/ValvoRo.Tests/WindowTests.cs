using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Skia;
using Avalonia.Threading;
using MimeRen.Services;
using ValvoRo.CrossPlatform;

namespace ValvoRo.Tests;

/// <summary>The real MainWindow, headless, driven as its user and Program's capture drive it.</summary>
public class WindowTests
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
    static readonly HeadlessUnitTestSession ui = HeadlessUnitTestSession.StartNew(typeof(WindowTests));

    static Task Run(Func<Task> test) => ui.Dispatch(async () => { await test(); return 0; }, CancellationToken.None);
    static MainWindow Open(bool preview)
    {
        Stand.NewRoot();
        Program.Preview = preview;
        var window = new MainWindow();
        window.Show();
        Dispatcher.UIThread.RunJobs();
        return window;
    }
    // Program calls the pages by name too; a renamed page fails here as it would there.
    static async Task Call(MainWindow window, string method, params object[] values)
    {
        if (typeof(MainWindow).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(window, values) is Task task) await task;
        Dispatcher.UIThread.RunJobs();
    }
    static IEnumerable<T> All<T>(Window window) => window.GetLogicalDescendants().OfType<T>();
    static T Named<T>(Window window, string name) where T : Control => All<T>(window).Single(c => c.Name == name);
    static Button Labelled(Window window, string label) => All<Button>(window).First(b => b.Content as string == label);
    static void Click(Button button) { button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); Dispatcher.UIThread.RunJobs(); }
    static bool Shows(Window window, string text) => All<TextBlock>(window).Any(t => t.Text == text);
    static async Task Until(Func<bool> done)
    {
        for (var i = 0; i < 200 && !done(); i++) { await Task.Delay(50); Dispatcher.UIThread.RunJobs(); }
        Assert.True(done());
    }
    static async Task<string?> SignIn(MainWindow window, string user, string password)
    {
        Named<TextBox>(window, "LoginUsername").Text = user;
        Named<TextBox>(window, "LoginPassword").Text = password;
        await Call(window, "SignIn");
        return ((TextBlock)typeof(MainWindow).GetField("feedback", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(window)!).Text;
    }

    [Fact]
    public Task StartsOnSignInThenSignsInAndOut() => Run(async () =>
    {
        var window = Open(false);
        Assert.True(Named<Grid>(window, "LoginLayout").IsVisible);
        Assert.Equal("Kullanıcı adını kontrol et.", await SignIn(window, "Steve!", "steve-pass"));
        Assert.Equal("Parolanı gir.", await SignIn(window, "Steve", " "));
        Assert.Equal("Kullanıcı adı veya parola hatalı.", await SignIn(window, "Steve", "nope"));
        await SignIn(window, " steve ", "steve-pass");
        // Home: the account's name in the header and the portal's news cards.
        await Until(() => Shows(window, "Steve") && All<ScrollViewer>(window).Any(s => s.Name == "HomeNews"));
        await Until(() => Named<ScrollViewer>(window, "HomeNews").Content is Grid { Children.Count: > 0 } news && news.Children[0] is Button);

        Click(Named<Button>(window, "SidebarLogout"));
        await Until(() => All<Grid>(window).Any(g => g.Name == "LoginLayout"));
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
        await using var luna = new ChatClient(await Stand.SignIn("Luna", "luna-pass"));
        Assert.Equal("done", (await luna.FriendAction("send", "Alex", default)).GetProperty("status").GetString());
        try
        {
            // The request shows under its filter and is accepted from the list.
            await Call(window, "Friends");
            await Until(() => All<Button>(window).Any(b => b.Content as string == "İstekler"));
            Click(Labelled(window, "İstekler"));
            await Until(() => All<Button>(window).Any(b => b.Content as string == "Kabul et"));
            Click(Labelled(window, "Kabul et"));
            Click(Labelled(window, "Tümü"));
            await Until(() => All<Button>(window).Any(b => b.Content as string == "Sohbeti aç →"));
            Click(Labelled(window, "Sohbeti aç →"));
            await Until(() => All<TextBox>(window).Any(t => t.Name == "ChatDraft"));

            var draft = Named<TextBox>(window, "ChatDraft");
            Assert.False(Named<Button>(window, "ChatSend").IsEnabled);
            draft.Text = "Merhaba Luna";
            Click(Named<Button>(window, "ChatSend"));
            await Until(() => Shows(window, "Merhaba Luna") && draft.Text == "");
            Assert.Contains((await luna.History("Alex")), m => m is { Sender: "Alex", Text: "Merhaba Luna" });
            // The other side's answer arrives through the chat connection's changes.
            await luna.Send("Alex", "Selam Alex");
            await Until(() => Shows(window, "Selam Alex"));

            // A draft left unsent is there again when the chat is opened again.
            draft.Text = "yarın?";
            Click(Named<Button>(window, "ChatBack"));
            await Call(window, "Chat", "Luna");
            Assert.Equal("yarın?", Named<TextBox>(window, "ChatDraft").Text);
        }
        finally { await luna.FriendAction("remove", "Alex", default); }
        window.Close();
    });

    [Fact]
    public Task DiscoverySearchesInstallsAndRemoves() => Run(async () =>
    {
        var window = Open(false);
        await Call(window, "Discovery");
        All<TextBox>(window).Single(t => t.PlaceholderText == "İçerik ara…").Text = "flashback";
        Click(Labelled(window, "Ara"));
        await Until(() => Shows(window, "Flashback") && All<Button>(window).Any(b => b.Content as string == "Kur" && b.IsEnabled));
        Click(Labelled(window, "Kur"));
        var mods = Path.Combine(ClientConfiguration.GameDirectory, "mods");
        await Until(() => Shows(window, "Kurulum tamamlandı."));
        Assert.Single(Directory.GetFiles(mods, "*.jar"));
        Click(All<Button>(window).Single(b => b.Content as string == "Kaldır" && b.IsVisible));
        await Until(() => Directory.GetFiles(mods, "*.jar").Length == 0);
        window.Close();
    });

    [Fact]
    public Task UpdatesPageListsTheServersNotesNewestFirst() => Run(async () =>
    {
        var window = Open(false);
        await Call(window, "Updates");
        await Until(() => Shows(window, "3 sürüm notu"));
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
        Assert.Equal(3, All<Button>(window).Count(b => b.Content as string == "Sohbeti aç →"));
        // The list layout is the saved setting.
        Click(Labelled(window, "Liste"));
        Assert.Equal("list", LauncherSettings.Load().FriendLayout);

        await Call(window, "Chat", "Luna");
        Assert.True(Named<Grid>(window, "ChatOverlay").IsVisible);
        await Until(() => All<Grid>(window).Count(g => g.Name == "ChatMessageRow") == 6);
        // An empty draft sends nothing and Send stays off.
        Assert.False(Named<Button>(window, "ChatSend").IsEnabled);
        Click(Named<Button>(window, "ChatBack"));
        Assert.DoesNotContain(All<Grid>(window), g => g.Name == "ChatOverlay");

        await Call(window, "Updates");
        Assert.True(Shows(window, "Preview 0.3.1"));
        await Call(window, "Discovery");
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
        All<NumericUpDown>(window).First().Value = 6144;
        All<CheckBox>(window).Single(c => c.Content as string == "Tam ekran").IsChecked = true;
        Click(Labelled(window, "Değişiklikleri kaydet"));
        var saved = LauncherSettings.Load();
        Assert.Equal((6144, true, true), (saved.MemoryMb, saved.Fullscreen, saved.HideOnLaunch));
        window.Close();
    });
}
