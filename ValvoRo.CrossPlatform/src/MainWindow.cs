/*
 * Builds the launcher's main window: a sidebar of page links, a header with the account button and
 * version or update controls, a body grid that pages fill, and an overlay layer for modal panels
 * such as the chat. The constructor lays out this frame, then hands off to preview, login or
 * account restore, and wires window lifetime events. The chat overlay disables the body while
 * open, and CloseChat re-enables it. The refreshChat delegate and the chat client tie sending,
 * history loading and rendering together. Colors pass through Brush, which swaps palettes for the
 * macOS and glass looks.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using SkiaSharp;
using MimeRen.Services;
using System.Collections;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace ValvoRo.CrossPlatform;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// On macOS this title goes into the header's first column; on other systems it is created but
    /// never added to the layout.
    /// </summary>
    private readonly TextBlock workspaceTitle = new() { Text = "Ana sayfa", FontSize = 14, FontWeight = FontWeight.SemiBold };
    /// <summary>
    /// Sits above the body column (ZIndex 100) below the 65-pixel header, so modal panels cover the
    /// page but not the header.
    /// </summary>
    private readonly Grid pageOverlays = new();
    /// <summary>
    /// True only between OpenChat's layout being installed and CloseChat.
    /// </summary>
    private bool chatOverlayOpen;
    /// <summary>
    /// Attached in the Opened handler when the glass look is active and disposed when the window
    /// closes.
    /// </summary>
    private MacGlass? nativeGlass;
    private bool friendSettingsOpen;
    private Action? refreshFriendSettings;
    /// <summary>
    /// Resets chat state, drops every overlay child rather than only the chat, and re-enables the
    /// page underneath; passing true also navigates back to the friends page.
    /// </summary>
    private void CloseChat(bool returnToFriends)
    {
        chatOverlayOpen = false;
        // Clearing the delegate ties it to the lifetime of the overlay that created it.
        refreshChat = null;
        pageOverlays.Children.Clear();
        body.IsEnabled = true;
        if (returnToFriends) Friends();
    }
    private async Task OpenChat(string peer)
    {
        // Returns early if the overlay layer already holds a Grid child, so no second panel is
        // built.
        if (pageOverlays.Children.OfType<Grid>().Any()) return;
        // The same avatar image is shown for every peer.
        const string peerAvatar = "sandbox.minecraft.client/main/images/ErrorY.png";
        var history = new StackPanel { Spacing = MacDesign ? 10 : 16 };
        var scroll = new ScrollViewer { Content = history, Classes = { "chat" }, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(MacDesign ? 22 : 30, MacDesign ? 27 : 42, MacDesign ? 12 : 16, MacDesign ? 8 : 14) };
        var draft = Input("Mesaj yaz…");
        draft.Watermark = "Mesaj yaz…";
        draft.Height = MacDesign ? 36 : 48;
        // Lifts any width cap so the message box stretches across the whole input row.
        draft.MaxWidth = double.PositiveInfinity;
        draft.Padding = new Thickness(MacDesign ? 14 : 18, MacDesign ? 8 : 14);
        draft.VerticalContentAlignment = VerticalAlignment.Center;
        // Shared by the send closure and reset only through the dispatcher post below, so pressing
        // Enter again while a send is awaiting is ignored.
        bool sending = false;
        Func<Task> send = async () =>
        {
            // A second invocation while the first is still awaiting returns here.
            if (sending) return;
            sending = true;
            await Safe(async () =>
            {
                var value = draft.Text?.Trim() ?? "";
                // Whitespace-only drafts are trimmed to empty and nothing is sent.
                if (value.Length == 0) return;
                // Without a connected chat client this throws inside the Safe call instead of
                // dereferencing null.
                await (chat ?? throw new InvalidOperationException("ValvoRo sohbet bağlantısı hazır değil.")).Send(peer, value);
                // The draft is cleared only after Send completes, so a failed send keeps the typed
                // text.
                draft.Text = "";
                await refreshChat!();
            }, remember: false);
            // Posted to the UI thread so the flag clears and focus returns after the send and
            // refresh have finished.
            Dispatcher.UIThread.Post(() => { sending = false; draft.Focus(); });
        };
        // Reloads the peer's full history and redraws every bubble, then scrolls to the newest
        // message; failures become a notice instead of propagating to the caller.
        refreshChat = async () =>
        {
            try
            {
                var messages = await chat!.History(peer);
                RenderChatMessages(history, messages, session!.Account.Username);
                // The short pause lets the freshly added rows be measured, so ScrollToEnd uses the
                // updated extent.
                await Task.Delay(16);
                scroll.ScrollToEnd();
            }
            catch (Exception ex) { Notice(ex.Message); }
        };
        var close = new Button { Content = "‹ Geri", Classes = { "quiet" }, Width = MacDesign ? 64 : 72, Height = MacDesign ? 29 : 32, CornerRadius = new CornerRadius(MacDesign ? 7 : 8), HorizontalContentAlignment = HorizontalAlignment.Center, Background = Brush(MacDesign ? "#101719" : "#17242B"), Foreground = Brush(MacDesign ? "#DDE7E3" : "#ECF4F1"), BorderBrush = Brush("#394049"), FontSize = MacDesign ? 11 : 13 };
        close.Click += (_, _) => CloseChat(true);
        // Column 2 is the star column of the header grid, so the peer name takes the space between
        // the avatar and the right-hand label.
        var peerInfo = new StackPanel{[Grid.ColumnProperty]=2,Spacing=1,VerticalAlignment=VerticalAlignment.Center,Children={Text(peer,MacDesign?13:16,MacDesign?"#E4EAE7":"#F3F6F8"),Text(MacDesign?"♡  çevrimiçi  ·  şifreli":"✓ oyun içinde",10,MacDesign?"#849D90":"#2E7D4F")}};
        var secured = Text(MacDesign ? "Şifreli" : "⌄",MacDesign?10:12,MacDesign?"#6E817C":"#DDE5E2");
        secured.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(secured, 3);
        // Header grid columns are: back button (Auto), avatar (40), name and status (*), and the
        // right-hand label (Auto).
        var header = new Border
        {
            Background = MacDesign ? Brush("#0E1315") : GlassSurface(),
            BorderBrush = MacDesign ? Brush("#2A2F32") : Brush("#5C6A73"),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(MacDesign ? 12 : 16, 0),
            Height = MacDesign ? 40 : 64,
            Child = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,40,*,Auto"), VerticalAlignment = VerticalAlignment.Center, Children =
            {
                close,
                new Border { [Grid.ColumnProperty] = 1, Width = MacDesign ? 26 : 30, Height = MacDesign ? 26 : 30, CornerRadius = new CornerRadius(999), Background = Brush("#31353B"), ClipToBounds = true, Child = new Rectangle { Width = MacDesign ? 26 : 30, Height = MacDesign ? 26 : 30, Fill = new ImageBrush(ModAssets.Image(peerAvatar)) { Stretch = Stretch.UniformToFill, AlignmentX = AlignmentX.Left, AlignmentY = AlignmentY.Top}, ClipToBounds = true } },
                peerInfo,
                secured
            } }
        };
        // On macOS the panel is a fixed 460×500 card; elsewhere Width and Height are NaN, so it
        // stretches to fill the overlay minus its margin.
        var shell = new Border
        {
            Name = "ChatWindow2",
            MinWidth = MacDesign ? 390 : 560,
            MinHeight = MacDesign ? 460 : 560,
            Width = MacDesign ? 460 : double.NaN,
            Height = MacDesign ? 500 : double.NaN,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            Margin = MacDesign ? new Thickness(38) : new Thickness(34, 28, 34, 34),
            Background = MacDesign ? Brush("#151617") : Brush("#101719"),
            BorderBrush = MacDesign ? Brush("#2D3032") : Brush("#7784DA"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(MacDesign ? 8 : 24),
            ClipToBounds = true,
            Child = new Grid
            {
                RowDefinitions = new RowDefinitions("42,*,Auto"),
                Children =
                {
                    header,
                    new Border
                    {
                        [Grid.RowProperty]=1,
                        ClipToBounds=true,
                        Background = MacDesign ? Brush("#151617") : Brush("#040A0C"),
                        Child = new Grid
                        {
                            Children =
                            {
                                new Image{Source=ModAssets.Image(MacDesign?"sandbox-v1/state/chat-modern.png":"sandbox-v1/state/chat-classic.png"),Stretch=Stretch.Fill,VerticalAlignment=VerticalAlignment.Bottom,ClipToBounds=true},
                                new Border{Child=scroll,CornerRadius=new CornerRadius(MacDesign?10:16),Margin=MacDesign?new Thickness(16,14,16,14):new Thickness(18,48,30,24)}
                            }
                        }
                    },
                    new Border
                    {
                        [Grid.RowProperty]=2,
                        ClipToBounds=true,
                        Padding=MacDesign?new Thickness(16,12,16,12):new Thickness(24,20,24,20),
                        Background = MacDesign ? Brush("#101214") : GlassSurface(),
                        BorderBrush = MacDesign ? Brush("#2A2F32") : Brush("#5C6A73"),
                        BorderThickness = new Thickness(0,1,0,0),
                        Child = new Grid
                        {
                            Children =
                            {
                                new Image{Source=ModAssets.Image(MacDesign?"valvoro-native-chat-mac-input.png":"sandbox-v1/state/chat-input-edited.png"),Stretch=Stretch.Fill},
                                draft
                            }
                        }
                    }
                }
            }
        };
        // Enter handling is attached before the overlay is shown, so the first keypress already
        // sends.
        BindChatKeyboard(draft, send);
        // Disabling the body blocks clicks on the page behind the dimmed backdrop.
        body.IsEnabled = false;
        // Clears any other overlay first, so only the chat is shown.
        pageOverlays.Children.Clear();
        pageOverlays.Children.Add(new Border { Background = new SolidColorBrush(Colors.Black, 0.35), Child = shell });
        chatOverlayOpen = true;
        // Focus moves to the draft only after the first history load has finished.
        await refreshChat();
        draft.Focus();
    }
    /// <summary>
    /// Uses the Tunnel routing strategy so this handler sees Enter before the text box does; plain
    /// Enter sends and is marked handled, while Shift+Enter passes through untouched.
    /// </summary>
    private static void BindChatKeyboard(TextBox draft, Func<Task> send)
    {
        draft.AddHandler(InputElement.KeyDownEvent, async (_, e) =>
        {
            if (e.Key != Key.Return || e.KeyModifiers.HasFlag(KeyModifiers.Shift)) return;
            e.Handled = true;
            await send();
        }, RoutingStrategies.Tunnel, handledEventsToo: false);
    }
    /// <summary>
    /// Rebuilds the history panel from scratch in the order the messages arrive, inserting a
    /// centered date line whenever the local calendar day changes.
    /// </summary>
    private static void RenderChatMessages(StackPanel history, IEnumerable<ChatClient.Message> messages, string self)
    {
        history.Children.Clear();
        DateTime? day = null;
        foreach (var m in messages)
        {
            var local = m.CreatedAt.ToLocalTime();
            // Compares with the previous message's day, so messages at 23:50 and 00:10 local time
            // get two separate date lines; unsorted input would repeat dates.
            if (day != local.Date)
            {
                day = local.Date;
                var date = Text(local.ToString("dd.MM.yyyy"), 10, "#8298A2");
                date.HorizontalAlignment = HorizontalAlignment.Center;
                history.Children.Add(date);
            }
            // Own messages are detected by a case-insensitive username match and are aligned right
            // in a green-tinted bubble; all others are aligned left.
            var mine = m.Sender.Equals(self, StringComparison.OrdinalIgnoreCase);
            var meta = Stack();
            meta.Spacing = MacDesign ? 3 : 6;
            var content = Text(m.Text, MacDesign ? 13 : 14, "#E2EEE8");
            // Text width plus the bubble's horizontal padding fits the bubble's MaxWidth.
            // Elsewhere this is 400 + 12 + 12 = 424; on macOS it is 340 + 10 + 10 = 360, under the
            // 364 cap.
            content.MaxWidth = MacDesign ? 340 : 400;
            meta.Children.Add(content);
            var time = Text(local.ToString("HH:mm"), 10, "#91A7AC");
            time.HorizontalAlignment = HorizontalAlignment.Right;
            meta.Children.Add(time);
            var bubble = new Border { Name = mine ? "OutgoingBubble" : "IncomingBubble", Child = meta, Background = Brush(mine ? "#234C3B" : "#233137"), CornerRadius = new CornerRadius(MacDesign ? 10 : 12), Padding = MacDesign ? new Thickness(10, 7) : new Thickness(12, 9), MaxWidth = MacDesign ? 364 : 424, HorizontalAlignment = mine ? HorizontalAlignment.Right : HorizontalAlignment.Left };
            // Wrapping each bubble in its own grid lets its horizontal alignment take effect
            // inside the vertical stack.
            var row = new Grid { Name = "ChatMessageRow", Children = { bubble } };
            history.Children.Add(row);
        }
    }
    private readonly Grid body = new();
    private readonly TextBlock identity = new() { Text = "ValvoRo hesabı", FontSize = 15 };
    private readonly TextBlock feedback = new() { Text = "Hesabınla giriş yapıp oyunu başlat.", TextWrapping = TextWrapping.Wrap };
    private readonly TextBox username = new() { PlaceholderText = "Kullanıcı adı", MinWidth = 300 };
    private readonly TextBox password = new() { PlaceholderText = "Parola", PasswordChar = '●' };
    private readonly CheckBox remember = new() { Content = "Beni hatırla", Name = "RememberAccount" };
    private Button? signInButton;
    private bool busy, rememberSession;
    /// <summary>
    /// Initial count 1 and maximum 1 let only one holder in at a time.
    /// </summary>
    private readonly SemaphoreSlim rememberedGate = new(1, 1);
    /// <summary>
    /// The 4096 default is replaced in the constructor by the memory value from the loaded
    /// settings.
    /// </summary>
    private readonly TextBox ram = new() { Text = "4096", PlaceholderText = "RAM (MB)" };
    private readonly GameLauncher game = new();
    /// <summary>
    /// Cancelled when the window closes.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private SocialSession? session;
    private ChatClient? chat;
    private string? selected;
    private Func<Task>? refreshChat;
    private string contentKind = "mod", contentQuery = "";
    private int contentPage, discoveryRequest;
    private bool contentBusy;
    /// <summary>
    /// Loaded once when the window is constructed.
    /// </summary>
    private LauncherSettings settings = LauncherSettings.Load();
    private readonly Dictionary<string, Button> navigation = new();
    private readonly ContentCatalog catalog = new(null);
    private Button? homePlay;
    private Border? homeProgress;
    private TextBlock? homeProgressDetail;
    private string friendFilter = "all", friendSearch = "";
    private bool friendActionBusy;
    private int generation;
    private TextBlock? pageNotice;
    private Border? accountHead;
    private Button? macUpdateButton;
    private MacUpdateCandidate? macUpdate;
    private bool checkingUpdate, applyingUpdate;
    /// <summary>
    /// Every 30-minute tick runs CheckMacUpdate; the timer starts only when updates are supported
    /// and preview mode is off.
    /// </summary>
    private readonly DispatcherTimer updateTimer = new() { Interval = TimeSpan.FromMinutes(30) };
    private int updateCheckGeneration;

    public MainWindow()
    {
        Title = "ValvoRo Client";
        Width = 1280;
        Height = 800;
        MinWidth = 900;
        MinHeight = 680;
        Background = Brush("#151A1D");
        // Segoe UI is dropped from the font list on macOS.
        FontFamily = new FontFamily(MacDesign ? "Helvetica Neue, Arial" : "Segoe UI, Helvetica Neue, Arial");
        // Asks for a transparent window so the glass sidebar can show what lies behind it.
        if (GlassDesign) TransparencyLevelHint = [WindowTransparencyLevel.Transparent];
        var root = new Grid { ColumnDefinitions = new ColumnDefinitions(MacDesign ? "208,*" : "194,*") };
        Content = root;
        // With a transparent window, only the content column gets its own backing surface; the
        // sidebar receives GlassSurface further down.
        if (GlassDesign)
        {
            Background = Brushes.Transparent;
            var contentSurface = new Border { Background = Brush("#111719") };
            Grid.SetColumn(contentSurface, 1);
            root.Children.Add(contentSurface);
        }
        // Sidebar rows hold the brand (65), the page links (*) and the logout footer (Auto).
        var sidebar = new Grid { RowDefinitions = new RowDefinitions("65,*,Auto") };
        var top = Row();
        top.Spacing = 8;
        top.Margin = new Thickness(18, 0);
        var mark = Asset("valvoro-brand.png");
        mark.Width = 52;
        mark.Height = 52;
        mark.Stretch = Stretch.Uniform;
        top.Children.Add(new Border { Width = 40, Height = 36, ClipToBounds = true, Child = mark });
        var brand = Stack();
        brand.Spacing = 1;
        var brandName = Text("ValvoRo", 16, "#F3F6F8");
        brandName.FontWeight = FontWeight.SemiBold;
        brand.Children.Add(brandName);
        brand.Children.Add(Text("Client", 10, "#A7B5BF"));
        top.Children.Add(brand);
        sidebar.Children.Add(top);
        var nav = new StackPanel { Spacing = MacDesign ? 4 : 5, Margin = new Thickness(10, 23, 10, 0) };
        nav.Children.Add(Nav("Ana sayfa", "home", Home));
        nav.Children.Add(Nav("Arkadaşlar", "friends", Friends));
        nav.Children.Add(Nav("Keşfet", "discover", Discovery));
        nav.Children.Add(Nav("Mağaza ↗", "store", () => OpenUrl("https://launcher-store.example/store")));
        nav.Children.Add(Nav("Güncellemeler", "updates", Updates));
        nav.Children.Add(Nav("Ayarlar", "settings", Settings));
        Grid.SetRow(nav, 1);
        sidebar.Children.Add(nav);
        var footer = Stack();
        footer.Spacing = 14;
        footer.Margin = new Thickness(10, 0, 10, 28);
        footer.Children.Add(new Border { Height = 1, Background = Brush("#252A30"), Margin = new Thickness(10, 0) });
        var logout = Button("Hesaptan çık", async () => await Logout());
        logout.Name = "SidebarLogout";
        logout.Classes.Add("quiet");
        logout.HorizontalContentAlignment = HorizontalAlignment.Left;
        footer.Children.Add(logout);
        Grid.SetRow(footer, 2);
        sidebar.Children.Add(footer);
        root.Children.Add(new Border { Background = GlassDesign ? GlassSurface(sidebar: true) : Brush("#101619"), BorderBrush = GlassDesign ? Brush("#30FFFFFF") : Brush("#252A30"), BorderThickness = new Thickness(0, 0, MacDesign ? 1 : 0, 0), Child = sidebar });
        ram.Text = settings.MemoryMb.ToString();
        // Its 65-pixel header row matches the top margin of pageOverlays, so overlays start just
        // under the header.
        var column = new Grid { RowDefinitions = new RowDefinitions("65,*"), Margin = new Thickness(MacDesign ? 24 : 28, 0, MacDesign ? 24 : 28, 24) };
        Grid.SetColumn(column, 1);
        root.Children.Add(column);
        var workspaceHeader = new Grid { ColumnDefinitions = new ColumnDefinitions(MacDesign ? "*,Auto,Auto" : "*,Auto"), VerticalAlignment = VerticalAlignment.Center };
        var profile = Row();
        accountHead = Head(null);
        profile.Children.Add(accountHead);
        var identityStack = Stack();
        identityStack.Spacing = 3;
        identity.FontSize = 13;
        identity.FontWeight = FontWeight.SemiBold;
        identityStack.Children.Add(identity);
        if (!MacDesign) identityStack.Children.Add(Text("ValvoRo hesabı", 10, "#98AFB7"));
        profile.Children.Add(identityStack);
        // Declared before assignment so the click lambda can capture the button and pass it to
        // AccountMenu as the menu anchor.
        Button? profileButton = null;
        profileButton = Button("", () => AccountMenu(profileButton!));
        profile.Children.Add(Text("⌄", 11, "#879D91"));
        profileButton.Name = "AccountMenuButton";
        profileButton.Content = profile;
        profileButton.Classes.Add("quiet");
        profileButton.Padding = new Thickness(0, 6);
        profileButton.HorizontalAlignment = HorizontalAlignment.Left;
        // The macOS header uses columns for title, account and version; elsewhere the account
        // button takes column 0 and the version takes column 1.
        if (MacDesign)
        {
            workspaceTitle.Foreground = Brush("#E9F0EC");
            workspaceHeader.Children.Add(workspaceTitle);
            Grid.SetColumn(profileButton, 1);
            profileButton.Margin = new Thickness(0, 0, 20, 0);
            accountHead.Width = accountHead.Height = 28;
        }
        workspaceHeader.Children.Add(profileButton);
        var version = Text(MacLauncherUpdates.Version, 11, "#71878D");
        version.VerticalAlignment = VerticalAlignment.Center;
        var versionRow = Row();
        versionRow.Children.Add(version);
        macUpdateButton = Button("", async () => await ApplyMacUpdate());
        macUpdateButton.Name = "MacUpdateButton";
        macUpdateButton.FontSize = 11;
        // Stays hidden until an update check finds a candidate.
        macUpdateButton.IsVisible = false;
        macUpdateButton.Classes.Add("quiet");
        versionRow.Children.Add(macUpdateButton);
        Grid.SetColumn(versionRow, MacDesign ? 2 : 1);
        workspaceHeader.Children.Add(versionRow);
        column.Children.Add(workspaceHeader);
        Grid.SetRow(body, 1);
        column.Children.Add(body);
        Grid.SetColumn(pageOverlays, 1);
        pageOverlays.Margin = new Thickness(0, 65, 0, 0);
        pageOverlays.ZIndex = 100;
        root.Children.Add(pageOverlays);
        // Preview mode shows a sample identity and the home page without signing in.
        if (Program.Preview)
        {
            identity.Text = MacDesign ? "Atlas" : "Atlas · Tasarım önizlemesi";
            Home();
        }
        else Login();
        // Refuses to close while the game is running and explains why in the status line.
        Closing += (_, e) =>
        {
            if (!game.Running) return;
            e.Cancel = true;
            Status("Oyun açıkken launcher’ı açık tut. Oyundan çıktıktan sonra kapatabilirsin.");
        };
        // Cancels the shared lifetime token, disposes the chat connection if one exists and stops
        // the game transport.
        Closed += async (_, _) =>
        {
            lifetime.Cancel();
            if (chat is not null) await chat.DisposeAsync();
            GameTransport.Stop();
        };
        Opened += (_, _) =>
        {
            if (GlassDesign) nativeGlass = MacGlass.Attach(this);
            // Account restore is started without being awaited, so the window finishes opening
            // first.
            if (!Program.Preview) _ = RestoreAccount();
            // A failure passed in through Program is reported in the status line; if formatting
            // the report itself throws, the raw exception message is shown instead.
            if (Program.UpdateFailure is { } failure)
            {
                try { Status(MacLauncherUpdates.Failure(failure)); }
                catch (Exception ex) { Status(ex.Message); }
            }
            if (Program.UpdateAcknowledgment is { } job)
            {
                // Posted at Loaded priority so the acknowledgement runs after the window's content
                // has loaded.
                Dispatcher.UIThread.Post(() =>
                {
                    try { MacLauncherUpdates.Acknowledge(job); }
                    catch (Exception ex) { Status(ex.Message); }
                }, DispatcherPriority.Loaded);
            }
            if (MacLauncherUpdates.Supported && !Program.Preview)
            {
                _ = CheckMacUpdate();
                updateTimer.Start();
            }
        };
        // Enter in either credential field signs in only while the login page is selected.
        username.KeyDown += async (_, e) => { if (e.Key == Key.Enter && selected == "login") { e.Handled = true; await SignIn(); } };
        password.KeyDown += async (_, e) => { if (e.Key == Key.Enter && selected == "login") { e.Handled = true; await SignIn(); } };
        updateTimer.Tick += async (_, _) => await CheckMacUpdate();
        // A second Closed handler: it stops the update timer and releases the native glass.
        Closed += (_, _) =>
        {
            updateTimer.Stop();
            nativeGlass?.Dispose();
        };
    }

    private static bool MacDesign => OperatingSystem.IsMacOS();
    /// <summary>
    /// Glass is used only on macOS and only when the system's reduce-transparency setting is off.
    /// </summary>
    private static bool GlassDesign => MacDesign && !MacGlass.ReduceTransparency;
    /// <summary>
    /// Diagonal gradient from the top-left to the bottom-right corner with stops at 0, 0.55 and 1;
    /// the sidebar variant uses its own three colors.
    /// </summary>
    private static IBrush GlassSurface(bool sidebar = false)
    {
        var brush = new LinearGradientBrush { StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative), EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative) };
        brush.GradientStops.Add(new GradientStop(MacPalette.Parse(sidebar ? "#C0192425" : "#D5253032"), 0d));
        brush.GradientStops.Add(new GradientStop(MacPalette.Parse(sidebar ? "#B8151B1E" : "#DF182225"), 0.55d));
        brush.GradientStops.Add(new GradientStop(MacPalette.Parse(sidebar ? "#C0202D2F" : "#D5212C2D"), 1d));
        return brush;
    }

    /// <summary>
    /// Applies the glass table first, then the macOS table. Because glass implies macOS, a color
    /// replaced by the glass table has no key in the second table and keeps its glass value. For
    /// example, with glass "#151A1D" becomes "#90101518"; on macOS without glass it becomes
    /// "#151617"; elsewhere it is unchanged.
    /// </summary>
    private static IBrush Brush(string value)
    {
        if (GlassDesign) value = value switch
        {
            "#151A1D" => "#90101518",
            "#1B292E" => "#B5222E30",
            "#1C262B" => "#70364547",
            "#263831" => "#88406152",
            "#2B383B" => "#35FFFFFF",
            "#2B3B3D" => "#504A5C5C",
            "#192125" => "#AA223035",
            "#263236" => "#35FFFFFF",
            _ => value
        };
        if (MacDesign) value = value switch
        {
            "#151A1D" => "#151617",
            "#101619" => "#1B1C1E",
            "#1B292E" => "#202224",
            "#1C262B" => "#26282A",
            "#172225" => "#202224",
            "#252A30" => "#303234",
            "#2B383B" => "#343638",
            "#263831" => "#2A3B32",
            "#2B3B3D" => "#2E3032",
            "#98AFB7" => "#A9ADB2",
            "#91A6AE" => "#A0A4A9",
            _ => value
        };
        return new SolidColorBrush(MacPalette.Parse(value));
    }
    /// <summary>
    /// Catches exceptions thrown by the synchronous action and shows their message as a notice
    /// instead of letting them escape the click handler.
    /// </summary>
    private Button Button(string text, Action action)
    {
        var result = new Button { Content = text };
        result.Padding = new Thickness(12, 9);
        result.CornerRadius = new CornerRadius(9);
        result.HorizontalAlignment = HorizontalAlignment.Stretch;
        result.Click += (_, _) => { try { action(); } catch (Exception ex) { Notice(ex.Message); } };
        return result;
    }
    private Button Button(string text, Func<Task> action)
    {
        // Starts from a button with an empty synchronous action, then adds a second click handler
        // that runs the asynchronous action through Safe.
        var result = Button(text, () => { });
        result.Click += async (_, _) => await Safe(action);
        return result;
    }
    private static TextBlock Heading(string text) => new() { Text = text, FontSize = MacDesign ? 28 : 32, FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 4, 0, 12) };
}
