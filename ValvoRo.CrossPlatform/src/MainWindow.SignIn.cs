/*
 * Builds and runs the sign-in side of the main window: the login page, credential sign-in,
 * restoring a saved macOS session, game launch and logout. SignIn and RestoreAccount both end in
 * AttachAccount, which makes the session, wires its refresh and expiry callbacks, starts chat and
 * opens Home. The shared busy flag makes SignIn, RestoreAccount and Launch return early while any
 * of them has it set. rememberedGate serializes Keychain writes and deletes. Logout and session
 * expiry both dispose chat, clear the game identity and rebuild the login page.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using MimeRen.Services;
using Avalonia.Animation;
using System.Formats.Tar;
using System.IO.Compression;
using System.Net.Http;
using System.Net;
using System.Runtime;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.IO.Pipes;

namespace ValvoRo.CrossPlatform;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Glass design gets a translucent surface, a shadow and 18 px corners; otherwise corners are
    /// 10 px on Mac design and 12 px elsewhere.
    /// </summary>
    private static Border Card(Control child) => new()
    {
        Background = GlassDesign ? GlassSurface(false) : Brush("#1B292E"), BoxShadow = GlassDesign ? BoxShadows.Parse("0 8 24 0 #30101518") : default, CornerRadius = new CornerRadius(GlassDesign ? 18 : MacDesign ? 10 : 12), Padding = new Thickness(MacDesign ? 16 : 20),
        BorderBrush = Brush("#2B383B"), BorderThickness = new Thickness(1), Child = child
    };
    /// <summary>
    /// Posting to the UI thread lets background work such as game.Launch pass Status as its
    /// progress callback. While busy and no game is running, the play button is hidden and the
    /// progress row is shown.
    /// </summary>
    private void Status(string value) => Dispatcher.UIThread.Post(() => { feedback.Text = value; if (homeProgressDetail is not null) homeProgressDetail.Text = value; if (homeProgress is not null) homeProgress.IsVisible = busy && !game.Running; if (homePlay is not null) { homePlay.Content = game.Running ? "OYUN AÇIK" : busy ? "HAZIRLANIYOR" : "▷  OYNA"; homePlay.IsEnabled = !busy && !game.Running; homePlay.IsVisible = !busy || game.Running; } });
    private void Display(Control control)
    {
        // Overlays are closed without animation first, so none of them is left over the new page.
        if (chatOverlayOpen) CloseChat(false);
        if (friendSettingsOpen) CloseFriendSettings(false);
        body.Children.Clear(); body.Children.Add(control);
        if (!settings.ReducedMotion && !Program.Preview)
        {
            // Opacity starts at 0, and the change to 1 is posted for later, so the transition sees
            // a real change and fades the page in over 180 ms.
            control.Transitions = new Transitions { new DoubleTransition { Property = OpacityProperty, Duration = TimeSpan.FromMilliseconds(180) } };
            control.Opacity = 0; Dispatcher.UIThread.Post(() => control.Opacity = 1);
        }
    }
    private void ReleaseFields()
    {
        // These input controls are reused across pages. An Avalonia control can have only one
        // parent, so each one is detached before a page adds it again.
        foreach (var child in new Control[] { username, password, ram, feedback })
            if (child.Parent is Panel panel) panel.Children.Remove(child);
    }
    private void Login()
    {
        ReleaseFields();
        // The sidebar logout button is shown on the login page only in preview mode.
        var logoutControl = this.GetLogicalDescendants().OfType<Button>().FirstOrDefault(b => b.Name == "SidebarLogout"); if (logoutControl is not null) logoutControl.IsVisible = Program.Preview;
        selected = "login";
        workspaceTitle.Text = "ValvoRo hesabı";
        // The home page references are cleared so Status and Launch skip controls that are no
        // longer on screen.
        pageNotice = null; homePlay = null; homeProgress = null; homeProgressDetail = null;
        foreach (var button in navigation.Values) button.Classes.Set("active", false);
        if (remember.Parent is Panel oldRemember) oldRemember.Children.Remove(remember);
        var layout = new Grid { ColumnDefinitions = new ColumnDefinitions("*,420"), ColumnSpacing = 32, Margin = new Thickness(0, MacDesign ? 12 : 24, 0, 0), Name = "LoginLayout" };
        var hero = new Grid { ClipToBounds = true }; hero.Children.Add(Asset("background.png"));
        hero.Children.Add(new Border { Background = new LinearGradientBrush { StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative), EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative), GradientStops = { new GradientStop(Color.Parse("#3010191C"), 0), new GradientStop(Color.Parse("#EF10191C"), 1) } } });
        var promise = Stack(); promise.VerticalAlignment = VerticalAlignment.Bottom; promise.Margin = new Thickness(28);
        promise.Children.Add(Text("VALVORO CLIENT", 11, "#83CBAA")); promise.Children.Add(Heading("Dünyana geri dön.")); promise.Children.Add(Text("Arkadaşların ve bir sonraki maceran burada.", 14, "#B7C9C8"));
        hero.Children.Add(promise);
        layout.Children.Add(new Border { Child = hero, CornerRadius = new CornerRadius(16), ClipToBounds = true });
        var sign = Stack(); sign.Spacing = 14; sign.VerticalAlignment = VerticalAlignment.Center;
        sign.Children.Add(Heading("Giriş yap")); sign.Children.Add(Text("ValvoRo hesabınla devam et.", 13, "#98AFB7"));
        sign.Children.Add(Text("Kullanıcı adı", 12, "#CEDBD9")); username.Name = "LoginUsername"; sign.Children.Add(username); sign.Children.Add(Text("Parola", 12, "#CEDBD9")); password.Name = "LoginPassword"; sign.Children.Add(password);
        // Saving a session uses the macOS Keychain, so the remember box can only be used on macOS
        // or in preview.
        remember.IsEnabled = OperatingSystem.IsMacOS() || Program.Preview; sign.Children.Add(remember);
        signInButton = Button("Giriş yap", async () => await SignIn()); signInButton.Name = "SignInButton"; signInButton.Classes.Add("primary"); signInButton.Height = 44; signInButton.HorizontalContentAlignment = HorizontalAlignment.Center; sign.Children.Add(signInButton);
        var options = Row(); options.Children.Add(Button("Hesap yardımı ↗", () => OpenUrl("https://account.example/login"))); options.Children.Add(Button("Hesap oluştur ↗", () => OpenUrl("https://account.example/register")));
        foreach (var button in options.Children.OfType<Button>()) { button.Classes.Add("quiet"); button.FontSize = 11; button.Padding = new Thickness(0, 8); }
        sign.Children.Add(options);
        feedback.FontSize = 12; feedback.Foreground = Brush("#B9CCC7"); sign.Children.Add(feedback);
        var card = Card(sign); card.Padding = new Thickness(28); card.VerticalAlignment = VerticalAlignment.Center; Grid.SetColumn(card, 1); layout.Children.Add(card);
        // Narrow layout: at 600 px width the columns become "0,*", the image is hidden and the
        // card is 420 px wide. At 380 px the card is 380 px wide.
        layout.SizeChanged += (_, _) =>
        {
            // Before the first layout pass the width is still 0, so nothing is changed yet.
            if (layout.Bounds.Width <= 0) return;
            bool narrow = layout.Bounds.Width < 760;
            layout.ColumnDefinitions = new ColumnDefinitions(narrow ? "0,*" : "*,420"); layout.ColumnSpacing = narrow ? 0 : 32;
            layout.Children[0].IsVisible = !narrow;
            card.HorizontalAlignment = narrow ? HorizontalAlignment.Center : HorizontalAlignment.Stretch;
            card.Width = narrow ? Math.Min(420, layout.Bounds.Width) : double.NaN;
        };
        Display(layout);
    }
    private void SetLoginBusy(bool value)
    {
        // This is the same busy flag that Status and Launch read, so a pending login also hides
        // the play button.
        busy = value;
        if (signInButton is not null) { signInButton.IsEnabled = !value; signInButton.Content = value ? "Hesap doğrulanıyor…" : "Giriş yap"; }
        username.IsEnabled = password.IsEnabled = !value; remember.IsEnabled = !value && (OperatingSystem.IsMacOS() || Program.Preview);
    }
    private async Task AttachAccount(MimeRen.Models.LoginResponse reply, bool persist)
    {
        // The session captured here lets the callbacks below ignore events from a session that a
        // later login or logout has replaced.
        session = SocialSession.Separate(reply); rememberSession = persist;
        if (this.GetLogicalDescendants().OfType<Button>().FirstOrDefault(b => b.Name == "SidebarLogout") is Button logoutControl) logoutControl.IsVisible = true;
        var attached = session;
        session.Refreshed = (name, token) =>
        {
            // A refreshed token is saved only while remembering is still on for this same session.
            // The save is not awaited.
            if (rememberSession && ReferenceEquals(session, attached)) _ = PersistAccount(attached, name, token);
        };
        session.Expired += () => Dispatcher.UIThread.Post(async () =>
        {
            // Expiry of an old, replaced session is ignored. Otherwise the saved entry and chat
            // are cleared and the login page is shown again.
            if (!ReferenceEquals(session, attached)) return;
            rememberSession = false; await ClearRemembered();
            if (chat is not null) { await chat.DisposeAsync(); chat = null; }
            session = null; GameTransport.SetIdentity(null); identity.Text = "ValvoRo hesabı"; feedback.Text = "Oturumun sona erdi. Yeniden giriş yap."; Login();
        });
        GameTransport.SetIdentity(session);
        Directory.CreateDirectory(ClientConfiguration.GameDirectory);
        // On a chat change, the friends page redraws its settings panel or its list. On the chat
        // or home page, refreshChat runs if one is set.
        chat = new ChatClient(session); chat.Changed += () => Dispatcher.UIThread.Post(() => { if (selected == "friends") { if (friendSettingsOpen) refreshFriendSettings?.Invoke(); else RenderFriends(); } else if ((selected == "chat" || selected == "home") && refreshChat is not null) _ = refreshChat(); }); chat.Start();
        identity.Text = session.Username; feedback.Text = "Oyuna hazırsın."; Home(); RefreshAccountAvatar();
        // A session can be saved only if the server returned a refresh token. If it did not, the
        // user is told they will need to sign in again.
        if (persist && !string.IsNullOrWhiteSpace(reply.RefreshToken)) await PersistAccount(attached, reply.Username, reply.RefreshToken);
        else if (persist) Status("Giriş yapıldı; sunucu kalıcı oturum sağlamadığı için yeniden giriş gerekecek.");
    }
    private async Task PersistAccount(SocialSession owner, string name, string token)
    {
        await rememberedGate.WaitAsync();
        // The checks are repeated inside the gate because a logout or a new login may have
        // happened while this call was waiting.
        try { if (rememberSession && ReferenceEquals(session, owner) && owner.Username == name) await Task.Run(() => new MacRememberedAccount("network.valvoro.client.remembered-session").Write(new RememberedAccount(name, token))); }
        catch { Status("Giriş yapıldı; oturum Anahtar Zinciri’ne kaydedilemedi. Bir sonraki açılışta yeniden giriş yap."); }
        finally { rememberedGate.Release(); }
    }
    private async Task ClearRemembered()
    {
        // Off macOS nothing is ever saved, so there is nothing to delete.
        if (!OperatingSystem.IsMacOS()) return;
        await rememberedGate.WaitAsync();
        try { await Task.Run(() => new MacRememberedAccount("network.valvoro.client.remembered-session").Delete()); }
        catch { Status("Anahtar Zinciri kaydı silinemedi. Oturum kaydını Anahtar Zinciri Erişimi uygulamasından kaldırabilirsin."); }
        finally { rememberedGate.Release(); }
    }
    private async Task RestoreAccount()
    {
        // Restoring runs only once per idle, signed-out state. It is skipped while a manual login
        // is in progress.
        if (!OperatingSystem.IsMacOS() || busy || session is not null) return;
        SetLoginBusy(true);
        try
        {
            Status("Kayıtlı oturum kontrol ediliyor…");
            // Restore gets a Keychain reader and a token-refresh call as delegates, and the window
            // lifetime token so that closing the window stops it.
            var result = await RememberedLogin.Restore(() => Task.Run(() => new MacRememberedAccount("network.valvoro.client.remembered-session").Read(false)), token => new AuthService(true).Refresh(token), lifetime.Token);
            // If the window is closing, this stops before any UI is touched.
            lifetime.Token.ThrowIfCancellationRequested();
            { if (result.Account is { } saved) { username.Text = saved.Username; remember.IsChecked = true; } if (result.Expired) _ = ClearRemembered(); }
            if (result.Response is { } account) { await AttachAccount(account, true); return; }
            Status(result.Notice ?? "Hesabınla giriş yapıp oyunu başlat.");
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { return; }
        catch { Status("Kayıtlı oturum açılamadı. Kullanıcı adı ve parolanla giriş yapabilirsin."); }
        finally { SetLoginBusy(false); }
    }
    private async Task SignIn()
    {
        if (busy) return;
        SetLoginBusy(true);
        try
        {
            var user = (username.Text ?? "").Trim();
            // The username must be 1 to 16 letters, digits or underscores: "Ali_42" passes,
            // "ali.42" fails. Each thrown message becomes the status text in the catch below.
            if (!Regex.IsMatch(user, "^[A-Za-z0-9_]{1,16}$")) throw new InvalidOperationException("Kullanıcı adını kontrol et.");
            if (string.IsNullOrWhiteSpace(password.Text)) throw new InvalidOperationException("Parolanı gir.");
            Status("Hesap doğrulanıyor…");
            // The password box is cleared before the network call, so the text is gone even if the
            // login fails.
            var secret = password.Text; password.Text = "";
            var reply = await new AuthService(true).Login(user, secret);
            if (reply is null || !reply.Success) throw new InvalidOperationException(reply?.Message ?? "Giriş tamamlanamadı.");
            bool persist = remember.IsChecked == true && OperatingSystem.IsMacOS();
            // Signing in without remember deletes any session saved earlier, so it cannot come
            // back on the next start.
            if (!persist) await ClearRemembered();
            await AttachAccount(reply, persist);
        }
        catch (Exception exception) { Status(exception.Message); }
        finally { SetLoginBusy(false); }
    }
    private async Task Launch()
    {
        // An update being applied, preview mode, a pending operation or no session each stop the
        // launch. Content installation gets its own message.
        if (applyingUpdate) return;
        if (Program.Preview) { Status("Tasarım önizlemesi · Gerçek oyun için ValvoRo hesabınla giriş yap."); return; }
        if (busy || session is null) return;
        if (contentBusy) { Status("İçerik kurulumunun bitmesini bekle."); return; }
        busy = true;
        try
        {
            // "4096" parses to 4096 MB; "4 GB" fails and shows the RAM message.
            if (!int.TryParse(ram.Text, out var ramMb)) throw new InvalidOperationException("RAM değerini sayı olarak gir.");
            await game.Launch(session, ramMb, Status, lifetime.Token);
            if (settings.HideOnLaunch) WindowState = WindowState.Minimized;
        }
        catch (Exception exception) { Status(exception.Message); }
        finally
        {
            busy = false;
            // busy is now false, so the play button is shown again. It stays disabled only while
            // the game is running.
            if (homePlay is not null) { homePlay.Content = game.Running ? "OYUN AÇIK" : "▷  OYNA"; homePlay.IsEnabled = !game.Running; homePlay.IsVisible = true; if (homeProgress is not null) homeProgress.IsVisible = false; }
        }
    }
    private void Friends()
    {
        // Clearing refreshChat keeps chat changes from redrawing a chat view that is no longer
        // shown.
        refreshChat = null;
        selected = "friends";
        if (session is null && !Program.Preview) { Login(); return; }
        RenderFriends();
    }
    private async Task Logout()
    {
        // Logout is refused while the game runs, because the game uses this session's identity.
        if (game.Running) { Status("Önce oyundan çık."); return; }
        // remember is switched off first, so a token refresh that arrives during logout does not
        // save the session again.
        rememberSession = false; await ClearRemembered();
        if (chat is not null) { await chat.DisposeAsync(); chat = null; }
        if (session is not null) await session.Logout();
        // The stored access and refresh tokens are cleared along with the session, so nothing from
        // the old account is left for the next login.
        session = null; DeviceEnrollment.ValvoRoAccessToken = null; DeviceEnrollment.ValvoRoRefreshToken = null; GameTransport.SetIdentity(null); identity.Text = "ValvoRo hesabı"; remember.IsChecked = false; password.Text = ""; Login();
    }
}
