/*
 * Builds the nested helpers that `MainWindow` uses for its settings page, its account menu and its
 * chat overlay. `SettingsPage` rebuilds its content panel on each `ShowSection` call, moving a
 * fixed set of long-lived input controls into the new cards. `ChoiceHandler` and `SectionButton`
 * call back into `ShowSection` and keep the nav buttons and radio cards in step with
 * `owner.settings`. `ChatOverlay` holds the state of one open conversation and uses `IsActive` to
 * check that it still belongs to the current window generation before async work touches its
 * controls. Menu and choice handlers are small objects that carry their action and owner, and they
 * send failures to `Notice`.
 */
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
    private sealed partial class Handlers
    {
        /// <summary>
        /// Marking the wheel event handled stops it from routing on to ancestors, so an enclosing
        /// scroll viewer doesn't scroll when the wheel turns over this control.
        /// </summary>
        internal void SuppressWheel(object? sender, Avalonia.Input.PointerWheelEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// True when either presence flag is set, so a friend who shows only as in-client still
        /// counts.
        /// </summary>
        internal bool IsOnlineOrInClient(MimeRen.Services.ChatClient.FriendPresence f)
        {
            return f.Online || f.InClient;
        }

        internal bool IsOnline(MimeRen.Services.ChatClient.FriendPresence f)
        {
            return f.Online;
        }

        internal bool IsInClient(MimeRen.Services.ChatClient.FriendPresence f)
        {
            return f.InClient;
        }

        internal string GetName(MimeRen.Services.ChatClient.FriendPresence f)
        {
            return f.Name;
        }
    }

    /// <summary>
    /// Collects menu rows for the account menu; `rows` must be assigned before `AddRow`, and
    /// `owner` before either logout handler runs.
    /// </summary>
    private sealed class AccountMenuRows
    {
        public MainWindow owner;
        public System.Collections.Generic.List<Avalonia.Controls.Control> rows;
        internal void AddRow(string label, System.Action action)
        {
            // Each row gets its own handler object that holds its action and a link back to this
            // menu, so a failing action can reach `owner.Notice`.
            MainWindow.MenuRowHandler handler = new MainWindow.MenuRowHandler();
            handler.menu = this;
            handler.action = action;
            Avalonia.Controls.MenuItem item = new Avalonia.Controls.MenuItem();
            item.Header = label;
            item.Padding = new Avalonia.Thickness(12d, 10d);
            item.Click += handler.OnClick;
            rows.Add(item);
        }

        internal void OnLogout()
        {
            // Runs the owner's logout through `owner.Safe`; `OnSignOut` below does the same.
            owner.Safe(owner.Logout);
        }

        internal void OnSignOut()
        {
            owner.Safe(owner.Logout);
        }
    }

    private sealed class MenuRowHandler
    {
        public System.Action action;
        public MainWindow.AccountMenuRows menu;
        /// <summary>
        /// Any exception from the row's action is caught here and shown as a notice with its
        /// message instead of escaping the click event.
        /// </summary>
        internal void OnClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            try
            {
                action.Invoke();
            }
            catch (System.Exception error)
            {
                menu.owner.Notice(error.Message);
            }
        }
    }

    /// <summary>
    /// `memory`, `width`, `height`, `full` and `motion` are created once and reused each time a
    /// section is rebuilt; `content` and `scroll` are the panel and viewer that `ShowSection`
    /// refills and resets.
    /// </summary>
    private sealed class SettingsPage
    {
        public MainWindow owner;
        public Avalonia.Controls.NumericUpDown memory;
        public Avalonia.Controls.NumericUpDown width;
        public Avalonia.Controls.NumericUpDown height;
        public Avalonia.Controls.CheckBox full;
        public Avalonia.Controls.CheckBox motion;
        public string activeSection;
        public Avalonia.Controls.StackPanel content;
        public System.Collections.Generic.Dictionary<string, Avalonia.Controls.Button> buttons;
        public Avalonia.Controls.ScrollViewer scroll;
        /// <summary>
        /// An empty numeric box falls back to 4096, 1280 or 720, and the cast truncates decimals,
        /// so 2048.9 is saved as 2048; the `ram` text is then set from the saved value.
        /// </summary>
        internal void SaveDisplaySettings()
        {
            owner.settings = owner.settings with { MemoryMb = (int)memory.Value.GetValueOrDefault(4096m), Width = (int)width.Value.GetValueOrDefault(1280m), Height = (int)height.Value.GetValueOrDefault(720m), Fullscreen = full.IsChecked.GetValueOrDefault(), ReducedMotion = motion.IsChecked.GetValueOrDefault() };
            owner.settings.Save();
            owner.ram.Text = owner.settings.MemoryMb.ToString();
            owner.Notice("Ayarlar kaydedildi. Oyun ayarları sonraki açılışta uygulanır.");
        }

        /// <summary>
        /// Builds one card of mutually exclusive options; picking one runs its `Apply`, saves and
        /// rebuilds the section through `ChoiceHandler`.
        /// </summary>
        internal Avalonia.Controls.Border ChoiceCard(string title, string summary, (string Title, string Summary, bool Selected, System.Action Apply)[] choices)
        {
            Avalonia.Controls.StackPanel panel = MainWindow.Stack();
            panel.Spacing = 9d;
            panel.Children.Add(MainWindow.Text(title, 15, "#F0F4F5"));
            panel.Children.Add(MainWindow.Text(summary, 12, "#98AFB7"));
            for (int index = 0; index < choices.Length; index++)
            {
                MainWindow.ChoiceHandler handler = new MainWindow.ChoiceHandler();
                handler.page = this;
                handler.choice = choices[index];
                // Using the card title as `GroupName` ties the radios of one card together; two
                // cards with the same title would share a group.
                Avalonia.Controls.RadioButton radio = new Avalonia.Controls.RadioButton() { GroupName = title };
                radio.IsChecked = handler.choice.Selected;
                handler.row = radio;
                Avalonia.Controls.StackPanel text = MainWindow.Stack();
                text.Spacing = 4d;
                text.Children.Add(MainWindow.Text(handler.choice.Title, 13, "#E6EEEB"));
                text.Children.Add(MainWindow.Text(handler.choice.Summary, 11, "#98AFB7"));
                handler.row.Content = text;
                Avalonia.Controls.Border border = new Avalonia.Controls.Border();
                border.Child = handler.row;
                border.Padding = new Avalonia.Thickness(14d);
                border.CornerRadius = new Avalonia.CornerRadius(10d);
                border.BorderThickness = new Avalonia.Thickness(1d);
                // Border and background colours are fixed at build time from `Selected`, so they
                // only update because a selection rebuilds the whole section.
                border.BorderBrush = MainWindow.Brush(handler.choice.Selected ? "#59C697" : "#304149");
                border.Background = MainWindow.Brush(handler.choice.Selected ? "#1B3029" : "#1C262B");
                // Subscribing after `IsChecked` is set keeps the initial selection from firing
                // `Apply` and a save.
                handler.row.IsCheckedChanged += handler.OnCheckedChanged;
                panel.Children.Add(border);
            }
            return MainWindow.Card(panel);
        }

        internal void ShowSection(string section)
        {
            activeSection = section;
            Avalonia.Controls.TextBlock heading;
            // An Avalonia control can have only one parent, so the reused inputs are detached from
            // their old panels before the cards are rebuilt around them.
            foreach (Avalonia.Controls.Control control in new Avalonia.Controls.Control[] { memory, width, height, full, motion })
            {
                Avalonia.Controls.Panel parent = control.Parent as Avalonia.Controls.Panel;
                if (parent != null)
                {
                    parent.Children.Remove(control);
                }
            }

            content.Children.Clear();
            foreach ((string name, Avalonia.Controls.Button button) in buttons)
            {
                // Marks only the nav button whose key equals the section as active; a name with no
                // button leaves none active.
                button.Classes.Set("active", name == section);
            }

            heading = MainWindow.Text(section.ToUpperInvariant(), 10, "#65D3A4");
            content.Children.Add(heading);
            // Sections are matched by exact label text; any other label, unknown ones included,
            // falls through to the files section.
            if (section == "Oyun açılışı")
            {
                // Each pair's `Selected` flags come from the current settings and are
                // complementary, so exactly one radio per card starts checked.
                content.Children.Add(ChoiceCard("Oyun Başladığında Launcher Görünürlüğü", "Oyun başladıktan sonra launcher’ın alacağı davranışı seç.", new (string, string, bool, System.Action)[] { ("Açık Kalsın", "Launcher oyun sırasında arka planda açık kalır.", !owner.settings.HideOnLaunch, () => { owner.settings = owner.settings with { HideOnLaunch = false }; }), ("Gizle", "Oyun başlayınca launcher küçültülür; Dock’tan yeniden açılabilir.", owner.settings.HideOnLaunch, () => { owner.settings = owner.settings with { HideOnLaunch = true }; }) }));
                content.Children.Add(ChoiceCard("ValvoRo Sunucu Bağlantısı", "Minecraft açıldığında nereye gideceğini seç.", new (string, string, bool, System.Action)[] { ("ValvoRo’a Otomatik Bağlan", "ValvoRo Minecraft sunucusuna otomatik bağlan.", owner.settings.AutoConnect, () => { owner.settings = owner.settings with { AutoConnect = true }; }), ("Ana Menüde Aç", "Sunucuya bağlanmadan Minecraft ana menüsünü göster.", !owner.settings.AutoConnect, () => { owner.settings = owner.settings with { AutoConnect = false }; }) }));
            }
            else if (section == "Performans ve görüntü")
            {
                Avalonia.Controls.StackPanel memoryPanel = MainWindow.Stack();
                memoryPanel.Children.Add(MainWindow.Text("Minecraft Belleği", 15, "#F0F4F5"));
                memoryPanel.Children.Add(MainWindow.Text("Oyuna ayrılacak bellek miktarı · MB", 12, "#98AFB7"));
                memoryPanel.Children.Add(memory);
                content.Children.Add(MainWindow.Card(memoryPanel));
                Avalonia.Controls.StackPanel displayPanel = MainWindow.Stack();
                displayPanel.Children.Add(MainWindow.Text("Ekran ve Çözünürlük", 15, "#F0F4F5"));
                Avalonia.Controls.StackPanel sizeRow = MainWindow.Row();
                sizeRow.Children.Add(width);
                sizeRow.Children.Add(MainWindow.Text("×", 13, "#98AFB7"));
                sizeRow.Children.Add(height);
                displayPanel.Children.Add(sizeRow);
                displayPanel.Children.Add(full);
                displayPanel.Children.Add(motion);
                // Only this section needs an explicit save; the choice sections save as soon as an
                // option is picked.
                displayPanel.Children.Add(owner.Button("Değişiklikleri kaydet", SaveDisplaySettings));
                content.Children.Add(MainWindow.Card(displayPanel));
            }
            else
            {
                Avalonia.Controls.StackPanel filesPanel = MainWindow.Stack();
                filesPanel.Children.Add(MainWindow.Text("Minecraft Dosyaları", 15, "#F0F4F5"));
                filesPanel.Children.Add(MainWindow.Text("Oyun dosyaları başlatma sırasında doğrulanır.", 13, "#98AFB7"));
                filesPanel.Children.Add(owner.Button("Oyun klasörünü aç", owner.OpenGameFolder));
                filesPanel.Children.Add(owner.Button("RPC bağımlılığını doğrula", VerifyRpc));
                content.Children.Add(MainWindow.Card(filesPanel));
            }

            // Every rebuild scrolls back to the top so the new section starts at its heading.
            scroll.Offset = new Avalonia.Vector(0d, 0d);
        }

        internal void VerifyRpc()
        {
            // If `Ensure` throws, the success notice is skipped and the exception goes to whoever
            // invoked the button action.
            MimeRen.Services.UnixRpcSupport.Ensure();
            owner.Notice("RPC bağımlılığı doğrulandı.");
        }
    }

    private sealed class ChoiceHandler
    {
        public (string Title, string Summary, bool Selected, System.Action Apply) choice;
        public Avalonia.Controls.RadioButton row;
        public MainWindow.SettingsPage page;
        internal void OnCheckedChanged(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            // `IsCheckedChanged` also fires when a radio is unchecked; only the radio that became
            // checked applies its choice, so one selection causes one save and one rebuild.
            if (row.IsChecked.GetValueOrDefault())
            {
                choice.Apply.Invoke();
                page.owner.settings.Save();
                // Rebuilding the active section recolours the cards to show the new selection.
                page.ShowSection(page.activeSection);
            }
        }
    }

    private sealed class SectionButton
    {
        /// <summary>
        /// The label is passed straight to `ShowSection`, so it must equal one of the section names
        /// matched there.
        /// </summary>
        public string label;
        public MainWindow.SettingsPage page;
        internal void Show()
        {
            page.ShowSection(label);
        }
    }

    private sealed partial class ChatOverlay
    {
        public MainWindow owner;
        public int chatGeneration;
        public Avalonia.Controls.Grid overlay;
        public string peer;
        public Avalonia.Controls.Button options;
        public System.Collections.Generic.List<MimeRen.Services.ChatClient.Message> loaded;
        public Avalonia.Controls.Button send;
        public bool sending;
        public Avalonia.Controls.TextBox draft;
        public System.DateTimeOffset lastTyping;
        public string lastSentText;
        public string requestId;
        public Avalonia.Controls.TextBlock error;
        public Avalonia.Controls.ScrollViewer scroll;
        public bool loading;
        public bool firstLoad;
        public Avalonia.Controls.Button older;
        public Avalonia.Controls.StackPanel history;
        public System.EventHandler<Avalonia.Interactivity.RoutedEventArgs> pinHandler;
        public System.EventHandler<Avalonia.Interactivity.RoutedEventArgs> muteHandler;
        public System.Func<System.Threading.Tasks.Task> loadOlder;
        /// <summary>
        /// `chatGeneration` is compared with the owner's current generation, so async work from a
        /// chat that was closed or replaced sees false and leaves the controls alone.
        /// </summary>
        internal bool IsActive()
        {
            return owner.chatOverlayOpen && owner.selected == "chat" && owner.generation == chatGeneration;
        }

        internal void OnOverlayPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
        {
            // Only presses whose source is the backdrop grid itself close the chat; presses inside
            // the chat panel have a child as source.
            if (e.Source == overlay)
            {
                owner.CloseChat(true);
            }
        }

        internal bool MatchesPeer(MimeRen.Services.ChatClient.FriendPresence f)
        {
            // Peers are matched case-insensitively, so "Alex" and "alex" are the same
            // conversation.
            return f.Name.Equals(peer, System.StringComparison.OrdinalIgnoreCase);
        }

        internal void OnBack()
        {
            owner.CloseChat(true);
        }

        internal async System.Threading.Tasks.Task JoinPeer()
        {
            await owner.PerformFriend("join", peer, null, default(bool?));
        }

        internal void OnClose()
        {
            owner.CloseChat(true);
        }

        internal void OnOptionsClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            // The menu is rebuilt on every click so the pin and mute labels reflect the current
            // preferences; with no chat client both items are disabled and show their not-pinned,
            // not-muted text.
            Avalonia.Controls.MenuItem pin = new Avalonia.Controls.MenuItem();
            pin.Header = ((owner.chat?.Preferences.Pinned(peer) ?? false) ? "Sabitlemeyi kaldır" : "Sohbeti sabitle");
            pin.IsEnabled = owner.chat != null;
            // The delegates are created once and cached, and each new menu item subscribes that
            // same instance.
            if (pinHandler == null)
            {
                pinHandler = TogglePin;
            }

            pin.Click += pinHandler;
            Avalonia.Controls.MenuItem mute = new Avalonia.Controls.MenuItem();
            mute.Header = ((owner.chat?.Preferences.Muted(peer) ?? false) ? "Bildirimleri aç" : "Sohbeti sessize al");
            mute.IsEnabled = owner.chat != null;
            if (muteHandler == null)
            {
                muteHandler = ToggleMute;
            }

            mute.Click += muteHandler;
            Avalonia.Controls.ContextMenu menu = new Avalonia.Controls.ContextMenu();
            menu.ItemsSource = new Avalonia.Controls.MenuItem[] { pin, mute };
            options.ContextMenu = menu;
            options.ContextMenu.Open(options);
        }

        internal void TogglePin(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            // The boolean passed here selects the pin preference; `ToggleMute` passes false for
            // mute.
            owner.chat?.TogglePreference(peer, true);
        }

        internal void ToggleMute(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            owner.chat?.TogglePreference(peer, false);
        }

        internal async System.Threading.Tasks.Task LoadOlderSafely()
        {
            // The cached delegate is run through `owner.Safe`, which takes the task factory rather
            // than a running task.
            if (loadOlder == null)
            {
                loadOlder = LoadOlder;
            }

            await owner.Safe(loadOlder);
        }

        internal System.Threading.Tasks.Task LoadOlder()
        {
            long? before;
            // With nothing loaded, `before` is null and the first page is requested; otherwise the
            // cursor is the smallest loaded `Id`, so for Ids 40, 41 and 57 the request asks for
            // messages before 40.
            if (loaded.Count <= 0)
            {
                before = null;
            }
            else
            {
                before = System.Linq.Enumerable.Min(loaded, (MimeRen.Services.ChatClient.Message m) => m.Id);
            }

            return LoadHistory(before);
        }

        internal void UpdateSendEnabled()
        {
            // Sending is allowed only with a chat client, no send in flight and a draft that isn't
            // blank.
            send.IsEnabled = owner.chat != null && !sending && !string.IsNullOrWhiteSpace(draft.Text);
        }

        internal void OnDraftChanged(object? sender, Avalonia.Controls.TextChangedEventArgs e)
        {
            UpdateSendEnabled();
            // The draft is saved on every change, including when it becomes empty.
            owner.chat?.SaveDraft(peer, draft.Text ?? "");
            // Typing notices are throttled to one per three seconds; `lastTyping` starts at its
            // default minimum value, so the first non-blank keystroke sends one at once.
            if (owner.chat != null && !string.IsNullOrWhiteSpace(draft.Text) && System.DateTimeOffset.UtcNow - lastTyping > System.TimeSpan.FromSeconds(3.0))
            {
                lastTyping = System.DateTimeOffset.UtcNow;
                owner.chat.SendTyping(peer, owner.lifetime.Token);
            }
        }

        internal async void OnSendClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            await SendMessage();
        }

        internal void OnKeyDown(object? sender, Avalonia.Input.KeyEventArgs e)
        {
            if (e.Key == Avalonia.Input.Key.Escape)
            {
                // Escape is marked handled before closing so it doesn't route on to other
                // handlers.
                e.Handled = true;
                owner.CloseChat(true);
            }
        }

        internal MimeRen.Services.ChatClient.Message PreviewMessage(string text, int i)
        {
            // Builds sample messages that alternate direction: even `i` comes from the peer and
            // odd `i` goes to it; for `i` = 0 the Id is 1, the time is the fixed base plus one
            // minute and the key is "preview-1".
            return new MimeRen.Services.ChatClient.Message(i + 1, (i % 2 == 1) ? "Atlas" : peer, (i % 2 == 1) ? peer : "Atlas", text, new System.DateTime(2026, 10, 10, 14, 0, 0).AddMinutes(i + 1), "preview-" + (i + 1).ToString());
        }

        internal bool MatchesConversation(MimeRen.Services.ChatClient.Conversation c)
        {
            return c.Name.Equals(peer, System.StringComparison.OrdinalIgnoreCase);
        }

        internal async System.Threading.Tasks.Task Refresh()
        {
            // The activity check runs both before loading and again after a failure, because the
            // chat may be closed or replaced while `LoadHistory` is awaited.
            if (!IsActive())
            {
                return;
            }

            try
            {
                await LoadHistory();
            }
            catch (System.Exception exception)
            {
                if (IsActive())
                {
                    // The error text is shown in the overlay's own label rather than as a window
                    // notice.
                    error.Text = exception.Message;
                    error.IsVisible = true;
                }
            }
        }
    }
}
