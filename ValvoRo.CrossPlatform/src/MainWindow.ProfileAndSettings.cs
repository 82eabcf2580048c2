/*
 * Builds the account profile page, the account menu and the settings page of the main window, runs
 * the macOS self-update flow, and handles window lifecycle events. The profile and avatar code
 * lays out controls at once and fills them later from PlayerProfile.Read and SkinImages, dropping
 * late results when the generation counter or the session has changed. Updates run CheckMacUpdate,
 * which reports through ShowMacProgress and ShowMacUpdateReady, and then ApplyMacUpdate. The
 * fields checkingUpdate, applyingUpdate and updateCheckGeneration keep these steps from
 * overlapping. Loaded starts the first check and the update timer, and WindowClosed cancels
 * lifetime, whose token every awaited load receives.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using MimeRen.Models;
using MimeRen.Services;
using System.Net.Http;

namespace ValvoRo.CrossPlatform;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Builds the whole layout and calls Page before any network work, so the page appears with
    /// placeholder texts. The async block afterwards only changes the placeholder, rank, duration
    /// and skinPanel controls captured here.
    /// </summary>
    void Profile()
    {
        // Preview mode renders without a session, so every session value below falls back to
        // "ValvoRo" or "—".
        if (session is null && !Program.Preview) { Login(); return; }

        var root = Stack(); root.Spacing = 16;
        // Star widths split the row 0.95 : 1.2, so the skin column gets about 44% of the width
        // (0.95 / 2.15) and the info column about 56%.
        var grid = new Grid { ColumnDefinitions = new("0.95*,1.2*"), MinHeight = 388 };
        var skinPanel = new Grid { Height = 350, Margin = new(14, 24, 0, 16) };
        var placeholder = Text("Karakterin yükleniyor…", 12, "#98AFB7");
        placeholder.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center;
        placeholder.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        skinPanel.Children.Add(placeholder);
        grid.Children.Add(skinPanel);

        var info = Stack(); info.Spacing = 0; info.Margin = new(32); info.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        info.Children.Add(Text("ValvoRo hesabı", 12, "#99B2A5"));
        var name = Text(session?.Username ?? "ValvoRo", 34, "#F5F8F6"); name.FontWeight = Avalonia.Media.FontWeight.SemiBold; name.Margin = new(0, 8, 0, 15);
        info.Children.Add(name);
        info.Children.Add(new Border { Height = 1, Background = Brush("#2A3933"), Margin = new(0, 26, 0, 22) });
        info.Children.Add(Text("RÜTBEN", 10, "#8C9E93"));
        var rank = Text("Rütben yükleniyor…", 29, "#FFFFFF"); rank.Margin = new(0, 9, 0, 12); info.Children.Add(rank);
        var duration = Text("", 13, "#BCCDC2"); info.Children.Add(duration);
        Grid.SetColumn(info, 1); grid.Children.Add(info);
        root.Children.Add(new Border { Child = grid, Background = Brush("#172225"), CornerRadius = new(24), BorderBrush = Brush("#293935"), BorderThickness = new(1) });

        var details = new Grid { ColumnDefinitions = new("*,*,*"), ColumnSpacing = 32 };
        (string Title, string Value)[] values = [("ValvoRo hesabı", session?.Username ?? "—"), ("Oyun hesabı", session?.GameUsername ?? session?.Username ?? "—"), ("Giriş yöntemi", "ValvoRo")];
        // The fixed count of 3 matches the three tuples. The game account falls back to the
        // ValvoRo username and then to "—".
        for (var i = 0; i < 3; i++) { var cell = Stack(); cell.Spacing = 7; cell.Children.Add(Text(values[i].Title, 11, "#98AFB7")); cell.Children.Add(Text(values[i].Value, 14, "#E3ECE7")); Grid.SetColumn(cell, i); details.Children.Add(cell); }
        root.Children.Add(Card(details));
        // "Hesap değiştir" and "Çıkış yap" both call Logout, so switching accounts means signing
        // out and then signing in again.
        var actions = Row(); actions.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right; actions.Children.Add(Button("Hesap ayarları", () => OpenUrl("https://accounts.example/profile"))); actions.Children.Add(Button("Hesap değiştir", async () => await Logout())); actions.Children.Add(Button("Çıkış yap", async () => await Logout()));
        root.Children.Add(actions);
        var versions = new Expander { Header = "Sürüm bilgileri", Content = Text("ValvoRo Client 0.3.1 · Minecraft 26.2 · Fabric 0.19.5", 11, "#98AFB7") };
        root.Children.Add(versions);
        Page("Profilim", "profile", new ScrollViewer { Content = root });
        // Preview returns before any fetch, leaving explanatory texts in place of the skin and
        // rank.
        if (Program.Preview) { placeholder.Text = "Skin gerçek hesaptan alınır."; rank.Text = "—"; return; }
        if (session is not null)
        {
            Safe(async () =>
            {
                // The generation value is captured before each await. If it no longer matches
                // afterwards, the method returns without touching controls, so a reply that
                // arrives late cannot overwrite newer content.
                var current = generation;
                // ConfigureAwait(true) resumes on the captured context, which the continuation
                // needs because it assigns control properties.
                ProfileReply reply = await PlayerProfile.Read(session, lifetime.Token).ConfigureAwait(true);
                if (current != generation) return;
                var profile = reply.Profile;
                if (profile is null) { rank.Text = "Profil bilgisi henüz alınamadı."; return; }
                // The formatted rank name is preferred, and the plain Name is used when it is
                // null.
                MinecraftRankText.Apply(rank, profile.Rank.FormattedName ?? profile.Rank.Name);
                // The remaining time is computed once, against UtcNow at the moment the reply
                // arrives. Nothing here refreshes it later.
                duration.Text = ProfilePresentation.Remaining(profile.Rank.DurationKnown, profile.Rank.ExpiresAt, DateTimeOffset.UtcNow);
                if (profile.SkinTexture is not null)
                {
                    // This second await can also outlast the page, so the generation is checked
                    // again right after it.
                    var skin = await SkinImages.Body(profile.SkinTexture, lifetime.Token).ConfigureAwait(true);
                    if (current != generation) return;
                    // The placeholder is removed only when a bitmap arrives. The 144×288 image
                    // keeps a 1:2 ratio and fits inside the 350-high panel.
                    if (skin is not null) { skinPanel.Children.Clear(); skinPanel.Children.Add(new Image { Source = skin, Width = 144, Height = 288, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center }); }
                    else placeholder.Text = "Skin görüntüsü şu anda alınamadı.";
                }
                else placeholder.Text = "Bu hesap için skin bulunamadı.";
            });
        }
    }

    /// <summary>
    /// Guards on the session reference instead of the generation counter. If the session object is
    /// replaced during either await, the head is not applied. The listed exception types are
    /// swallowed, which leaves the avatar unchanged, while any other exception reaches the caller.
    /// </summary>
    async Task RefreshAccountAvatar()
    {
        if (session is null || accountHead is null) return;
        var current = session;
        try
        {
            var reply = await PlayerProfile.Read(current, lifetime.Token).ConfigureAwait(true);
            if (!ReferenceEquals(session, current)) return;
            var texture = reply.Profile?.SkinTexture;
            if (texture is null) return;
            var head = await SkinImages.Head(texture, lifetime.Token).ConfigureAwait(true);
            if (head is not null && ReferenceEquals(session, current))
                accountHead.Child = new Image { Source = head, Stretch = Avalonia.Media.Stretch.Uniform };
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or OperationCanceledException or UnauthorizedAccessException or InvalidOperationException)
        {
        }
    }

    /// <summary>
    /// Returns a 36×36 tile at once with the "M" fallback. When a texture is given, the head bitmap
    /// loads in the background and replaces the letter, and a null bitmap leaves the letter in
    /// place.
    /// </summary>
    Border Head(string? texture)
    {
        var image = new Border { Width = 36, Height = 36, CornerRadius = new(6), Background = Brush("#2C3D42") };
        image.Child = new TextBlock { Text = "M", FontSize = 20, Foreground = Brush("#D9E9E6"), HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        if (texture is not null)
            Safe(async () =>
            {
                var bitmap = await SkinImages.Head(texture, lifetime.Token).ConfigureAwait(true);
                if (bitmap is not null) image.Child = new Image { Source = bitmap, Stretch = Avalonia.Media.Stretch.Uniform };
            });
        return image;
    }

    /// <summary>
    /// Progress is ignored unless a check is running, no update is being applied and the attempt
    /// matches the latest check, so callbacks from an older check cannot overwrite the button.
    /// </summary>
    void ShowMacProgress(int attempt, double value)
    {
        if (!checkingUpdate || applyingUpdate || attempt != updateCheckGeneration) return;
        macUpdateButton!.IsVisible = true;
        macUpdateButton.IsEnabled = false;
        // The value is a fraction. For example, 0.4237 becomes (int)42.37 = 42 and shows "%42".
        // The clamp caps the shown figure at 99, and a value of 1 or more switches to the
        // verifying text.
        macUpdateButton.Content = value >= 1
            ? "Güncelleme doğrulanıyor…"
            : $"↓ Güncelleme indiriliyor · %{Math.Clamp((int)(value * 100), 0, 99)}";
    }
    /// <summary>
    /// A null candidate hides the button. The tooltip with the version is set only when a candidate
    /// exists.
    /// </summary>
    void ShowMacUpdateReady(MacUpdateCandidate? candidate)
    {
        checkingUpdate = false;
        macUpdate = candidate;
        macUpdateButton!.IsVisible = candidate is not null;
        macUpdateButton.IsEnabled = true;
        macUpdateButton.Content = "↑ Güncelleme hazır";
        if (candidate is not null) Avalonia.Controls.ToolTip.SetTip(macUpdateButton, $"ValvoRo Client {candidate.Release.Version} · Güncelle ve yeniden başlat");
    }

    /// <summary>
    /// Returns early while a check or apply is in progress or when updates are unsupported. The
    /// generation is incremented before any work, so each check's progress callbacks carry their
    /// own attempt number.
    /// </summary>
    async Task CheckMacUpdate()
    {
        if (checkingUpdate || applyingUpdate || !MacLauncherUpdates.Supported) return;
        checkingUpdate = true;
        var attempt = ++updateCheckGeneration;
        try
        {
            // The HTTP client is disposed when the try block ends, after Prepare has completed.
            using var http = SignedUpdates.CreateClient();
            // Progress<T> posts each callback to the context captured when it is created here, so
            // ShowMacProgress runs on that context.
            var progress = new Progress<double>(value => ShowMacProgress(attempt, value));
            // The existing macUpdate is passed to Prepare along with the public key used for
            // verification.
            ShowMacUpdateReady(await MacLauncherUpdates.Prepare(http, ClientConfiguration.PublicKey, progress, lifetime.Token, macUpdate));
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        catch (Exception ex)
        {
            // Any failure other than shutdown cancellation drops the candidate and turns the
            // button into a retry, with the error message as its tooltip.
            checkingUpdate = false;
            macUpdate = null;
            if (macUpdateButton is not null)
            {
                macUpdateButton.IsVisible = true;
                macUpdateButton.IsEnabled = true;
                macUpdateButton.Content = "↻ Güncellemeyi kontrol et";
                Avalonia.Controls.ToolTip.SetTip(macUpdateButton, ex.Message);
            }
        }
        finally { checkingUpdate = false; }
    }

    /// <summary>
    /// With no candidate, a click runs a check instead of applying anything. While the game, a task
    /// or a content job is active, the update is postponed with a notice.
    /// </summary>
    async Task ApplyMacUpdate()
    {
        if (applyingUpdate) return;
        if (macUpdate is null) { await CheckMacUpdate(); return; }
        if (game.Running || busy || contentBusy)
        {
            Notice("Güncelleme hazır. Oyun ve indirmeler bittikten sonra yeniden başlatabilirsin.");
            return;
        }
        // The flag is set before the await, so repeated clicks return at the first guard and
        // ShowMacProgress ignores late progress.
        applyingUpdate = true;
        macUpdateButton!.IsEnabled = false;
        macUpdateButton.Content = "Güncelleme uygulanıyor…";
        try
        {
            await MacLauncherUpdates.StartHelper(macUpdate, lifetime.Token);
            // The window closes only after StartHelper returns without throwing.
            Close();
        }
        catch (Exception ex)
        {
            Notice(ex.Message);
            // Clearing the candidate makes the next click run a fresh check.
            macUpdate = null;
            macUpdateButton.IsEnabled = true;
            macUpdateButton.Content = "↻ Güncellemeyi kontrol et";
            applyingUpdate = false;
        }
    }

    /// <summary>
    /// Builds a new ContextMenu on each call, assigns it to the owner and opens it anchored there.
    /// The first row is a disabled card that only shows the username.
    /// </summary>
    void AccountMenu(Button owner)
    {
        var menu = new ContextMenu { Width = 224, Placement = PlacementMode.Bottom, CornerRadius = new(12), Background = Brush("#E618252B"), BorderBrush = Brush("#526A706D"), BorderThickness = new(1) };
        var rows = new List<Control>();
        var card = Stack(); card.Spacing = 4; card.Children.Add(Text(session?.Username ?? "ValvoRo", 14, "#EDF5EF")); card.Children.Add(Text("ValvoRo hesabı", 11, "#9CAFAD"));
        rows.Add(new MenuItem { Header = card, IsEnabled = false });
        rows.Add(new Separator());
        item("Profilimi görüntüle", Profile);
        item("Hesap ayarları", () => OpenUrl("https://accounts.example/profile"));
        item("Hesap değiştir", async () => await Logout());
        rows.Add(new Separator());
        item("Çıkış yap", async () => await Logout());
        menu.ItemsSource = rows; owner.ContextMenu = menu; menu.Open(owner);

        // Appends a menu item whose Click runs the given action. Async lambdas passed here run as
        // fire-and-forget.
        void item(string title, Action action)
        {
            var entry = new MenuItem { Header = title };
            entry.Click += (_, _) => action();
            rows.Add(entry);
        }
    }

    /// <summary>
    /// Lays out a 195-pixel section list next to a scrolling content column. The input controls
    /// start from the current settings values and are handed to SettingsPage.
    /// </summary>
    void Settings()
    {
        var root = new Grid { ColumnDefinitions = new("195,*") };
        var sectionList = Stack(); sectionList.Spacing = 6; sectionList.Margin = new(0, 0, 22, 0);
        root.Children.Add(sectionList);
        var content = Stack(); var scroll = new ScrollViewer { Content = content }; Grid.SetColumn(scroll, 1); root.Children.Add(scroll);

        // Memory is entered in MB, from 2048 to 16384 in steps of 512.
        var memory = new NumericUpDown { Minimum = 2048, Maximum = 16384, Increment = 512, Value = settings.MemoryMb };
        var width = new NumericUpDown { Minimum = 640, Maximum = 7680, Value = settings.Width };
        var height = new NumericUpDown { Minimum = 480, Maximum = 4320, Value = settings.Height };
        var full = new CheckBox { Content = "Tam ekran", IsChecked = settings.Fullscreen };
        var motion = new CheckBox { Content = "Hareketleri azalt", IsChecked = settings.ReducedMotion };
        var sectionButtons = new Dictionary<string, Button>();
        var activeSection = "Oyun açılışı";
        void showSection(string label)
        {
            activeSection = label;
            foreach (var item in sectionButtons)
                if (item.Key == label) item.Value.Classes.Add("active");
                else item.Value.Classes.Remove("active");
            content.Children.Clear();
            void group(string title, params Control[] controls)
            {
                content.Children.Add(Text(title, 18, "#F5F8F6")); var body = Stack(); foreach (var control in controls) body.Children.Add(control); content.Children.Add(Card(body));
            }
            switch (label)
            {
                case "Oyun açılışı": group("Oyun açılışı", Field("Bellek", memory), Field("Genişlik", width), Field("Yükseklik", height), Field("Görüntü", full, motion)); break;
                case "Performans ve görüntü": group("Performans ve görüntü", Text("Kalite ayarları, uygun ValvoRo müzik paketi yüklendiğinde sunucunun uzak görüntü hareketiyle birlikte uygulanır.", 12, "#9EB0A7")); break;
                case "Dosyalar ve onarım": group("Dosyalar ve onarım", Text("Yerine bakılıyor", 12, "#9EB0A7")); break;
            }
        }
        // The section buttons show the fuller SettingsPage, which saves what it shows.
        var page = new SettingsPage { owner = this, memory = memory, width = width, height = height, full = full, motion = motion, activeSection = activeSection, content = content, buttons = sectionButtons, scroll = scroll };
        foreach (var label in new[] { "Oyun açılışı", "Performans ve görüntü", "Dosyalar ve onarım" })
        {
            // Each button gets its own SectionButton holding its label and the shared page, and
            // that object's Show method is the click handler.
            var button = Button(label, new SectionButton { label = label, page = page }.Show);
            button.HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Left;
            button.Height = 42;
            button.Classes.Add("quiet");
            sectionList.Children.Add(button);
            // The same dictionary instance was given to SettingsPage above, so buttons added here
            // are visible to the page.
            sectionButtons[label] = button;
        }
        Page("Ayarlar", "settings", root);
        // The first section is shown only after Page has placed the root.
        page.ShowSection(activeSection);
    }

    /// <summary>
    /// Cancels closing while the game runs. In every other case the window closes normally.
    /// </summary>
    void HandleCloseRequested(object? sender, WindowClosingEventArgs e)
    {
        if (game.Running)
        {
            e.Cancel = true;
            Status("Oyun açıkken launcher’ı açık tut. Oyundan çıktıktan sonra kapatabilirsin.");
        }
    }
    /// <summary>
    /// lifetime is cancelled first, so pending loads and checks observe cancellation before chat
    /// and the transport are shut down.
    /// </summary>
    async void WindowClosed(object? s, EventArgs e) { lifetime.Cancel(); if (chat is not null) await chat.DisposeAsync(); GameTransport.Stop(); }
    void Loaded(object? s, EventArgs e)
    {
        // The glass attachment is kept so MacUpdateStop can dispose it.
        if (GlassDesign) nativeGlass = MacGlass.Attach(this);

        if (!Program.Preview) RestoreAccount();
        // A failure reported at startup is shown. If formatting it throws, the exception message
        // is shown instead.
        if (Program.UpdateFailure is { } failure)
            try { Status(MacLauncherUpdates.Failure(failure)); } catch (Exception ex) { Status(ex.Message); }
        // The acknowledgment is posted to the dispatcher at Loaded priority instead of running
        // inline, and its errors go to the status line.
        if (Program.UpdateAcknowledgment is { } job)
            Dispatcher.UIThread.Post(() =>
            {
                try { MacLauncherUpdates.Acknowledge(job); } catch (Exception ex) { Status(ex.Message); }
            }, DispatcherPriority.Loaded);
        if (MacLauncherUpdates.Supported && !Program.Preview)
        {
            // The check is fire-and-forget, and CheckMacUpdate catches its own exceptions.
            _ = CheckMacUpdate();
            updateTimer.Start();
        }
    }
    /// <summary>
    /// Acts only on Enter while the login page is selected, and marks the key as handled before
    /// signing in.
    /// </summary>
    async void EnterPressed(object? s, Avalonia.Input.KeyEventArgs e) { if (e.Key == Avalonia.Input.Key.Enter && selected == "login") { e.Handled = true; await SignIn(); } }
    async void LoginEnter(object? s, Avalonia.Input.KeyEventArgs e) { if (e.Key == Avalonia.Input.Key.Enter && selected == "login") { e.Handled = true; await SignIn(); } }

    async Task SwitchAccount() => await Logout();
    async Task UpdateNow() => await ApplyMacUpdate();
    async void MacUpdateClick(object? s, EventArgs e) => await ApplyMacUpdate();
    /// <summary>
    /// Stops the periodic update checks and releases the glass attachment.
    /// </summary>
    void MacUpdateStop(object? s, EventArgs e)
    {
        updateTimer.Stop();
        nativeGlass?.Dispose();
    }

    void ChatEdit() => FriendDialog();
    void ChatSettings() => FriendSettings();
}
