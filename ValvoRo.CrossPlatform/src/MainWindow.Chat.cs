/*
 * Builds the chat overlay for one friend on top of the friends page and wires its controls to a
 * ChatOverlay object that holds that chat's state. Chat(peer) draws the friends page, stacks a
 * dimmed grid with a header, a scrolling history, an error line and a composer over it, stores a
 * new ChatOverlay in chatThread, and then awaits the first history load. The short forwarding
 * methods below act on whatever chatThread holds and do nothing when it is null. A generation
 * counter marks pending loads as stale. AsyncCommand runs menu actions and stops a second run of a
 * command with the same key while one is in flight.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using MimeRen.Services;
using SkiaSharp;

namespace ValvoRo.CrossPlatform;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// The order of steps matters: chatThread must be set before RenderChatHistory and refreshChat
    /// run, because both read it. The first refresh is awaited before the draft gets focus.
    /// </summary>
    private async Task Chat(string peer)
    {
        // The friends page is drawn first so that it sits under the overlay, and body is disabled
        // so it takes no input while the chat is open.
        Friends();
        chatOverlayOpen = true;
        selected = "chat";
        body.IsEnabled = false;
        // Captured once at open and passed to RefreshOpenChat on every refresh, while the generation field is
        // read again on each call, so the two can differ after a later BumpGeneration().
        var chatGeneration = generation;
        var overlay = new Grid { Name = "ChatOverlay", Background = Brush("#99070D10") };
        pageOverlays.Children.Add(overlay);
        // Only a press on the dimmed backdrop itself closes the chat, because a press inside the
        // frame reports a child control as its Source.
        overlay.PointerPressed += delegate(object? sender, Avalonia.Input.PointerPressedEventArgs e) { if (Equals(e.Source, overlay)) ChatBack(); };
        var window = new Grid { RowDefinitions = new("Auto,*,Auto,Auto") };
        Border frame = new() { Name = "ChatFrame", Child = window, MaxWidth = MacDesign ? 600 : 660, MaxHeight = MacDesign ? 520 : 560, Margin = new(24), HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch, Background = Brush("#192226"), BorderBrush = Brush("#26363C"), BorderThickness = new(1), CornerRadius = new(18) };
        overlay.Children.Add(frame);
        // The friend is found in the chat service's list by case-insensitive name. In preview mode
        // with no match, a presence is built from the peer name. Otherwise it is null, and the
        // header then shows the offline status.
        var friend = chat?.Friends?.Friends.FirstOrDefault(item => Same(item.Username, peer)) ?? (Program.Preview ? new ChatClient.FriendPresence(peer, peer == "Luna", peer == "Luna" ? "smp" : null, null, null, peer == "Ada") : null);
        // The Mac layout adds a sixth column to hold the close button, which goes in column 5.
        var head = new Grid { ColumnDefinitions = new(MacDesign ? "Auto,Auto,*,Auto,Auto,Auto" : "Auto,Auto,*,Auto,Auto"), ColumnSpacing = 10, Margin = MacDesign ? new(16, 12) : new(18) };
        var back = Button("‹", ChatBack);
        back.Name = "ChatBack";
        back.Width = 30;
        back.Height = 34;
        back.FontSize = 25;
        back.Padding = new(0);
        back.Classes.Add("quiet");
        ToolTip.SetTip(back, "Arkadaşlara dön");
        if (MacDesign)
        {
            // On Mac, the "‹" glyph is replaced by a drawn chevron path and the button is made
            // square.
            back.Content = new Avalonia.Controls.Shapes.Path { Data = Geometry.Parse("M7 1 L2 6 L7 11"), Stroke = Brush("#E2E4E8"), StrokeThickness = 1.7, Width = 7, Height = 11, Stretch = Stretch.Uniform };
            back.Width = back.Height = 28;
            back.HorizontalContentAlignment = HorizontalAlignment.Center;
            back.VerticalContentAlignment = VerticalAlignment.Center;
            back.VerticalAlignment = VerticalAlignment.Center;
            back.CornerRadius = new(8);
        }
        head.Children.Add(back);
        var pictureFrame = Head(friend?.SkinTexture);
        pictureFrame.Height = pictureFrame.Width = MacDesign ? 32 : 42; pictureFrame.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(pictureFrame, 1); head.Children.Add(pictureFrame);
        var infoStack = Stack(); infoStack.Spacing = MacDesign ? 3 : 5; infoStack.VerticalAlignment = VerticalAlignment.Center;
        var name = Text(peer, 16, "#FFFFFF"); name.FontWeight = FontWeight.SemiBold;
        infoStack.Children.Add(name);
        // Status has three cases: online shows the friend's server, in-client shows Client, and
        // anything else, including a null friend, shows offline. The green colour is used for
        // either of the first two.
        var status = Text(friend?.Online == true ? "●  Oyunda · " + friend.Server : friend?.InClient == true ? "●  Client" : "●  Çevrim dışı", 11, friend?.Online == true || friend?.InClient == true ? "#6BDDAD" : "#8B9BA4");
        infoStack.Children.Add(status);
        Grid.SetColumn(infoStack, 2);
        head.Children.Add(infoStack);
        // Joining returns silently with no chat service or a friend who is not online. If the
        // friend is in the SMP or in the client, it shows an error instead. Only a JoinSmp call
        // that returns true closes the chat, and that close runs on the UI thread. An exception's
        // message goes to the error line.
        var join = Button("Sunucuya katıl", async () =>
        {
            if (chat is null || friend?.Online != true)
                return;
            if (friend.InSmp || friend.InClient)
            {
                ChatError("Aynı World of Lands oturumu.");
                return;
            }
            joining = true;
            try
            {
                if (await chat.JoinSmp()) await Dispatcher.UIThread.InvokeAsync(ChatBack);
            }
            catch (Exception exception)
            {
                ChatError(exception.Message);
            }
            finally
            {
                joining = false;
            }
        });
        join.IsVisible = friend?.Online == true;
        // The button can be visible yet disabled: it is clickable only while the game runs and the
        // service reports that friend management is supported.
        join.IsEnabled = game.Running && chat?.Friends?.ManagementSupported == true;
        join.FontSize = 12;
        join.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(join, 3);
        head.Children.Add(join);
        // The empty action is a placeholder. The options menu is attached further down, after the
        // Mac close button is placed.
        var options = Button("⋯", () => { });
        options.Name = "ChatOptions";
        options.Width = 34;
        options.Height = 34;
        options.Padding = new(0);
        options.Classes.Add("quiet");
        options.HorizontalContentAlignment = HorizontalAlignment.Center;
        options.VerticalContentAlignment = VerticalAlignment.Center;
        options.VerticalAlignment = VerticalAlignment.Center;
        ToolTip.SetTip(options, "Sohbet seçenekleri");
        Grid.SetColumn(options, 4);
        head.Children.Add(options);
        if (MacDesign)
        {
            var close = Button("×", ChatBack);
            close.Name = "ChatClose";
            close.Width = close.Height = 28;
            close.FontSize = 18;
            close.Padding = new(0);
            close.HorizontalContentAlignment = HorizontalAlignment.Center;
            close.VerticalContentAlignment = VerticalAlignment.Center;
            close.VerticalAlignment = VerticalAlignment.Center;
            close.Classes.Add("quiet");
            ToolTip.SetTip(close, "Sohbeti kapat");
            Grid.SetColumn(close, 5);
            head.Children.Add(close);
        }
        options.Click += delegate(object? sender, RoutedEventArgs e)
        {
            var menu = new ContextMenu();
            // Refresh bumps the generation and then rebuilds the selected page. For a chat, that
            // opens a new Chat for the same peer, and loads from the old one stop matching the
            // generation.
            menu.Items.Add(new MenuItem { Header = "Mesajları yenile", Command = new AsyncCommand(() => { BumpGeneration(); return ShowSelectedPage(); }) });
            // The menu is built on every click, so it offers open or close according to closedFor
            // at that moment.
            if (closedFor.Contains(peer)) menu.Items.Add(new MenuItem { Header = "Sohbeti aç", Command = new AsyncCommand(() => Reopen(peer)) });
            else menu.Items.Add(new MenuItem { Header = "Sohbeti kapat", Command = new AsyncCommand(() => CloseConversation(peer), AsyncKey.Close) });
            menu.Open(options);
        };
        window.Children.Add(new Border { Child = head, BorderBrush = Brush("#24343B"), BorderThickness = new(0, 0, 0, 1) });
        var messages = Stack();
        messages.Name = "ChatMessages";
        messages.Spacing = MacDesign ? 6 : 12;
        messages.HorizontalAlignment = HorizontalAlignment.Stretch;
        if (MacDesign) messages.Margin = new(0, 0, 10, 0);
        var scroll = new ScrollViewer { Name = "ChatHistory", Content = messages, Margin = MacDesign ? new(16, 12, 16, 6) : new(22, 16, 22, 10), HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Grid.SetRow(scroll, 1); window.Children.Add(scroll);
        var error = Text("", 12, "#E9AE9D");
        error.IsVisible = false;
        error.Margin = new(22, 0, 22, 8);
        Grid.SetRow(error, 2); window.Children.Add(error);
        var composer = new Grid { ColumnDefinitions = new("*,Auto") };
        // The text box is pre-filled with the draft the chat service keeps for this peer. The
        // service's per-friend draft is capped at 1000 characters.
        var draft = new TextBox { Name = "ChatDraft", PlaceholderText = "Mesajını yaz…", Text = chat?.Draft(peer), MaxLength = 1000, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = MacDesign ? 40 : 48, MaxHeight = MacDesign ? 84 : 92, CornerRadius = new(0), Background = MacDesign ? Brushes.Transparent : Brush("#17242B"), BorderThickness = new(0), Padding = MacDesign ? new(12, 10) : new(14, 12), VerticalContentAlignment = VerticalAlignment.Top };
        draft.Classes.Add("chat-draft");
        composer.Children.Add(draft);
        // The empty action is a placeholder. The Click handler attached below calls Say.
        var send = Button("Gönder", () => { });
        send.Name = "ChatSend";
        send.Classes.Add("primary");
        send.Height = MacDesign ? 32 : 36;
        send.FontSize = 12;
        send.Margin = new(6);
        send.Padding = new(14, 8);
        send.VerticalAlignment = VerticalAlignment.Bottom;
        Grid.SetColumn(send, 1); composer.Children.Add(send);
        var composerFrame = new Border { Name = "ChatComposer", Child = composer, Margin = MacDesign ? new(16, 6, 16, 14) : new(20, 8, 20, 16), ClipToBounds = true, Background = Brush("#17242B"), BorderBrush = Brush("#30434B"), BorderThickness = new(1), CornerRadius = new(12) };
        Grid.SetRow(composerFrame, 3); window.Children.Add(composerFrame);
        var older = Button("Önceki mesajları yükle", Older);
        older.FontSize = 11;
        older.HorizontalAlignment = HorizontalAlignment.Center;
        older.Classes.Add("quiet");
        // Without a chat service there is nothing to page through, so the button starts disabled.
        older.IsEnabled = chat is not null;
        // The chat's state is one ChatOverlay, made from the controls above, with a request id made
        // once per opened chat; the names this method calls (Older, Say, ChatBack, RefreshOpenChat,
        // RenderChatHistory) forward to it.
        var thread = chatThread = new ChatOverlay { owner = this, chatGeneration = chatGeneration, overlay = overlay, peer = peer, options = options, send = send, draft = draft, error = error, scroll = scroll, history = messages, older = older, loaded = new(), firstLoad = true, requestId = Guid.NewGuid().ToString("N"), lastTyping = DateTimeOffset.MinValue };
        RenderChatHistory();
        draft.TextChanged += delegate(object? sender, Avalonia.Controls.TextChangedEventArgs e)
        {
            // No typing signal is sent without a chat service or for an empty draft.
            if (chat is null || draft.Text is not { Length: > 0 } text) return;
            // Typing is sent at most once every 3 seconds, and never while the text equals the
            // last sent message. For example, keystrokes at 0 s, 1 s and 3.5 s send signals at 0 s
            // and 3.5 s. The call is not awaited.
            if (!Equals(text, thread.lastSentText) && DateTimeOffset.UtcNow - thread.lastTyping >= TimeSpan.FromSeconds(3)) { thread.lastTyping = DateTimeOffset.UtcNow; _ = chat.SendTyping(peer); }
        };
        // The overlay keeps the draft per friend and enables Send only for a draft with text.
        draft.TextChanged += thread.OnDraftChanged;
        thread.UpdateSendEnabled();
        send.Click += delegate(object? sender, RoutedEventArgs e) { _ = Say(); };
        // The keyboard binding calls the same Say as the Send button.
        BindChatKeyboard(draft, Say);
        overlay.KeyDown += delegate(object? sender, Avalonia.Input.KeyEventArgs e) { if (e.Key == Avalonia.Input.Key.Escape) { e.Handled = true; ChatBack(); } };
        // The lambda reads the generation field each time it runs but passes the chatGeneration
        // captured at open, so it loads nothing once the generation has moved on.
        refreshChat = async () => await RefreshOpenChat(generation, peer, chatGeneration);
        await refreshChat();
        draft.Focus();
    }

    /// <summary>
    /// The chat on screen, built by Chat(peer).
    /// </summary>
    private ChatOverlay? chatThread;
    /// <summary>
    /// True only while the join button's JoinSmp call is in flight.
    /// </summary>
    private bool joining;
    /// <summary>
    /// Conversations closed here, by name in any case. Reopening asks the chat service to open the
    /// conversation again.
    /// </summary>
    private readonly HashSet<string> closedFor = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// With no chat open, Older and Say return an already completed task and do nothing.
    /// </summary>
    private Task Older() => chatThread?.LoadOlderSafely() ?? Task.CompletedTask;
    private Task Say() => chatThread?.SendMessage() ?? Task.CompletedTask;
    private void ChatBack() { if (chatThread is { } thread) thread.OnBack(); else CloseChat(true); }
    /// <summary>
    /// The history load behind every refresh. A refresh made for an earlier opening (the generation
    /// has moved on since) or for another friend loads nothing.
    /// </summary>
    private Task RefreshOpenChat(int now, string peer, int opened) => now == opened && chatThread is { } thread && Same(thread.peer, peer) ? thread.Refresh() : Task.CompletedTask;
    /// <summary>
    /// Draws the messages loaded so far.
    /// </summary>
    private void RenderChatHistory() { if (chatThread is { } thread) RenderChatMessages(thread.history, thread.loaded, session?.Username ?? "Atlas"); }
    /// <summary>
    /// Names match ordinally, ignoring case, as the chat overlay matches its peer.
    /// </summary>
    private static bool Same(string? a, string? b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// With no chat open, the message is dropped. Nothing here hides the error line again.
    /// </summary>
    private void ChatError(string text)
    {
        if (chatThread is not { } thread) return;
        thread.error.Text = text;
        thread.error.IsVisible = true;
    }
    /// <summary>
    /// Bumping the generation makes every pending load of the page on screen stale.
    /// </summary>
    private void BumpGeneration() => generation++;
    /// <summary>
    /// Shows the selected page again; a chat opens anew for the same friend.
    /// </summary>
    private async Task ShowSelectedPage()
    {
        switch (selected)
        {
            // With "chat" selected but no chat held, the when clause fails and the default case,
            // Login, runs.
            case "chat" when chatThread is { } thread: await Chat(thread.peer); break;
            case "friends": Friends(); break;
            case "home": Home(); break;
            case "discover": Discovery(); break;
            case "updates": Updates(); break;
            case "settings": Settings(); break;
            case "profile": Profile(); break;
            default: Login(); break;
        }
    }
    /// <summary>
    /// Closes the conversation here and goes back to the friends list.
    /// </summary>
    private Task CloseConversation(string peer)
    {
        // Only the local set changes here; the chat service is asked only when the chat is
        // reopened.
        closedFor.Add(peer);
        ChatBack();
        return Task.CompletedTask;
    }
    private async Task Reopen(string peer)
    {
        // The peer leaves closedFor after Safe returns, whatever the open did. Then the open chat
        // refreshes, if a refresh is set.
        await Safe(async () => { if (chat is not null) await chat.Open(peer); });
        closedFor.Remove(peer);
        if (refreshChat is not null) await refreshChat();
    }

    /// <summary>
    /// Which running command a second one must wait for.
    /// </summary>
    private enum AsyncKey { Close }
    /// <summary>
    /// A menu command running an async action. It does nothing while it already runs, or while
    /// another command with the same key runs.
    /// </summary>
    private sealed class AsyncCommand(Func<Task> action, AsyncKey? key = null) : System.Windows.Input.ICommand
    {
        /// <summary>
        /// This set is static and shared by every instance, so a Close command from a freshly built
        /// menu still waits for one started from an earlier menu. The busy flag covers only its own
        /// instance.
        /// </summary>
        private static readonly HashSet<AsyncKey> running = new();
        private bool busy;
        public event EventHandler? CanExecuteChanged;
        public bool CanExecute(object? parameter) => !busy && (key is not { } held || !running.Contains(held));
        /// <summary>
        /// Execute checks CanExecute again because it can be called directly while a run is still
        /// going. The finally block releases the busy flag and the key even when the action throws.
        /// </summary>
        public async void Execute(object? parameter)
        {
            if (!CanExecute(parameter)) return;
            busy = true;
            if (key is { } held) running.Add(held);
            // Raising the event lets items bound to this instance grey out during the run and come
            // back after it.
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
            try { await action(); }
            finally
            {
                busy = false;
                if (key is { } done) running.Remove(done);
                CanExecuteChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
