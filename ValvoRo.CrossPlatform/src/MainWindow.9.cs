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
        internal void SuppressWheel(object a, Avalonia.Input.PointerWheelEventArgs e)
        {
            ((Avalonia.Interactivity.RoutedEventArgs)e).Handled = true;
        }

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

    private sealed class AccountMenuRows
    {
        public MainWindow owner;
        public System.Collections.Generic.List<Avalonia.Controls.Control> rows;
        internal void AddRow(string label, System.Action action)
        {
            // Each row gets its own handler object that holds its action, so rows do not share
            // state.
            MainWindow.MenuRowHandler a = new MainWindow.MenuRowHandler();
            a.menu = this;
            a.action = action;
            Avalonia.Controls.MenuItem c = new Avalonia.Controls.MenuItem();
            ((Avalonia.Controls.Primitives.HeaderedSelectingItemsControl)c).Header = (object)label;
            ((Avalonia.Controls.Primitives.TemplatedControl)c).Padding = new Avalonia.Thickness(12d, 10d);
            Avalonia.Controls.MenuItem b = c;
            b.Click += new System.EventHandler<Avalonia.Interactivity.RoutedEventArgs>(a.OnClick);
            rows.Add((Avalonia.Controls.Control)b);
        }

        internal void OnLogout()
        {
            // Both menu entries run the same Logout through Safe.
            owner.Safe(new System.Func<System.Threading.Tasks.Task>(owner.Logout));
        }

        internal void OnSignOut()
        {
            owner.Safe(new System.Func<System.Threading.Tasks.Task>(owner.Logout));
        }
    }

    private sealed class MenuRowHandler
    {
        public System.Action action;
        public MainWindow.AccountMenuRows menu;
        internal void OnClick(object a, Avalonia.Interactivity.RoutedEventArgs b)
        {
            // A failing action is reported as a notice instead of propagating out of the click
            // handler.
            try
            {
                action.Invoke();
            }
            catch (System.Exception c)
            {
                menu.owner.Notice(c.Message);
            }
        }
    }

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
        internal void SaveDisplaySettings()
        {
            // Empty number boxes fall back to 4096 MB and 1280 × 720, and an indeterminate
            // checkbox counts as off. The decimal-to-int casts drop any fraction.
            owner.settings = owner.settings with { MemoryMb = (int)memory.Value.GetValueOrDefault(new decimal(4096)), Width = (int)width.Value.GetValueOrDefault(new decimal(1280)), Height = (int)height.Value.GetValueOrDefault(new decimal(720)), Fullscreen = ((Avalonia.Controls.Primitives.ToggleButton)full).IsChecked.GetValueOrDefault(), ReducedMotion = ((Avalonia.Controls.Primitives.ToggleButton)motion).IsChecked.GetValueOrDefault() };
            owner.settings.Save();
            // The memory field is refreshed from the saved record, so it shows the value that was
            // actually stored.
            owner.ram.Text = owner.settings.MemoryMb.ToString();
            // The settings are stored now, but the game reads them only at its next start.
            owner.Notice("Ayarlar kaydedildi. Oyun ayarları sonraki açılışta uygulanır.");
        }

        internal Avalonia.Controls.Border ChoiceCard(string title, string summary, System.ValueTuple<string, string, bool, System.Action>[] choices)
        {
            Avalonia.Controls.StackPanel a = MainWindow.Stack();
            a.Spacing = 9d;
            ((Avalonia.Collections.AvaloniaList<Avalonia.Controls.Control>)((Avalonia.Controls.Panel)a).Children).Add((Avalonia.Controls.Control)MainWindow.Text(title, 15, "#F0F4F5"));
            ((Avalonia.Collections.AvaloniaList<Avalonia.Controls.Control>)((Avalonia.Controls.Panel)a).Children).Add((Avalonia.Controls.Control)MainWindow.Text(summary, 12, "#98AFB7"));
            System.ValueTuple<string, string, bool, System.Action>[] b = choices;
            for (int c = 0; c < b.Length; c++)
            {
                MainWindow.ChoiceHandler e = new MainWindow.ChoiceHandler();
                e.page = this;
                e.choice = b[c];
                MainWindow.ChoiceHandler i = e;
                // The card title is the radio group name, so choices inside one card exclude each
                // other. Two cards with the same title would share one group.
                Avalonia.Controls.RadioButton m = new Avalonia.Controls.RadioButton() { GroupName = title };
                ((Avalonia.Controls.Primitives.ToggleButton)m).IsChecked = new System.Nullable<bool>(e.choice.Item3);
                i.row = m;
                Avalonia.Controls.StackPanel f = MainWindow.Stack();
                f.Spacing = 4d;
                ((Avalonia.Collections.AvaloniaList<Avalonia.Controls.Control>)((Avalonia.Controls.Panel)f).Children).Add((Avalonia.Controls.Control)MainWindow.Text(e.choice.Item1, 13, "#E6EEEB"));
                ((Avalonia.Collections.AvaloniaList<Avalonia.Controls.Control>)((Avalonia.Controls.Panel)f).Children).Add((Avalonia.Controls.Control)MainWindow.Text(e.choice.Item2, 11, "#98AFB7"));
                ((Avalonia.Controls.ContentControl)e.row).Content = (object)f;
                Avalonia.Controls.Border n = new Avalonia.Controls.Border();
                ((Avalonia.Controls.Decorator)n).Child = (Avalonia.Controls.Control)e.row;
                ((Avalonia.Controls.Decorator)n).Padding = new Avalonia.Thickness(14d);
                n.CornerRadius = new Avalonia.CornerRadius(10d);
                n.BorderThickness = new Avalonia.Thickness(1d);
                // The green highlight marks the choice that was current when the card was built.
                n.BorderBrush = MainWindow.Brush(e.choice.Item3 ? "#59C697" : "#304149");
                n.Background = MainWindow.Brush(e.choice.Item3 ? "#1B3029" : "#1C262B");
                Avalonia.Controls.Border h = n;
                ((Avalonia.Controls.Primitives.ToggleButton)e.row).IsCheckedChanged += new System.EventHandler<Avalonia.Interactivity.RoutedEventArgs>(e.OnCheckedChanged);
                ((Avalonia.Collections.AvaloniaList<Avalonia.Controls.Control>)((Avalonia.Controls.Panel)a).Children).Add((Avalonia.Controls.Control)h);
            }
            return MainWindow.Card(a);
        }

        internal void ShowSection(string section)
        {
            activeSection = section;
            Avalonia.Controls.TextBlock a;
            // These controls are created once and reused across section switches. Each is detached
            // from whatever panel holds it before the content is cleared, because Avalonia refuses
            // to add a control that still has a parent.
            foreach (Avalonia.Controls.Control e in new Avalonia.Controls.Control[] { memory, width, height, full, motion })
            {
                Avalonia.Controls.Panel f = ((object)((Avalonia.StyledElement)e).Parent) as Avalonia.Controls.Panel;
                if ((object)f != null)
                {
                    ((Avalonia.Collections.AvaloniaList<Avalonia.Controls.Control>)f.Children).Remove(e);
                }
            }

            ((Avalonia.Collections.AvaloniaList<Avalonia.Controls.Control>)((Avalonia.Controls.Panel)content).Children).Clear();
            foreach (System.Collections.Generic.KeyValuePair<string, Avalonia.Controls.Button> m in buttons)
            {
                string i;
                Avalonia.Controls.Button n;
                m.Deconstruct(out i, out n);
                ((Avalonia.StyledElement)n).Classes.Set("active", i == section);
            }

            // Any section name other than the two handled below gets the game-files card.
            a = MainWindow.Text(section.ToUpperInvariant(), 10, "#65D3A4");
            ((Avalonia.Collections.AvaloniaList<Avalonia.Controls.Control>)((Avalonia.Controls.Panel)content).Children).Add((Avalonia.Controls.Control)a);
            if (section == "Oyun açılışı")
            {
                ((Avalonia.Collections.AvaloniaList<Avalonia.Controls.Control>)((Avalonia.Controls.Panel)content).Children).Add((Avalonia.Controls.Control)ChoiceCard("Oyun Başladığında Launcher Görünürlüğü", "Oyun başladıktan sonra launcher’ın alacağı davranışı seç.", new System.ValueTuple<string, string, bool, System.Action>[] { new System.ValueTuple<string, string, bool, System.Action>("Açık Kalsın", "Launcher oyun sırasında arka planda açık kalır.", !owner.settings.HideOnLaunch, new System.Action(() => { owner.settings = owner.settings with { HideOnLaunch = false }; })), new System.ValueTuple<string, string, bool, System.Action>("Gizle", "Oyun başlayınca launcher küçültülür; Dock’tan yeniden açılabilir.", owner.settings.HideOnLaunch, new System.Action(() => { owner.settings = owner.settings with { HideOnLaunch = true }; })) }));
                ((Avalonia.Collections.AvaloniaList<Avalonia.Controls.Control>)((Avalonia.Controls.Panel)content).Children).Add((Avalonia.Controls.Control)ChoiceCard("ValvoRo Sunucu Bağlantısı", "Minecraft açıldığında nereye gideceğini seç.", new System.ValueTuple<string, string, bool, System.Action>[] { new System.ValueTuple<string, string, bool, System.Action>("ValvoRo’a Otomatik Bağlan", "ValvoRo Minecraft sunucusuna otomatik bağlan.", owner.settings.AutoConnect, new System.Action(() => { owner.settings = owner.settings with { AutoConnect = true }; })), new System.ValueTuple<string, string, bool, System.Action>("Ana Menüde Aç", "Sunucuya bağlanmadan Minecraft ana menüsünü göster.", !owner.settings.AutoConnect, new System.Action(() => { owner.settings = owner.settings with { AutoConnect = false }; })) }));
            }
            else if (section == "Performans ve görüntü")
            {
                Avalonia.Controls.StackPanel v = MainWindow.Stack();
                ((Avalonia.Collections.AvaloniaList<Avalonia.Controls.Control>)((Avalonia.Controls.Panel)v).Children).Add((Avalonia.Controls.Control)MainWindow.Text("Minecraft Belleği", 15, "#F0F4F5"));
                ((Avalonia.Collections.AvaloniaList<Avalonia.Controls.Control>)((Avalonia.Controls.Panel)v).Children).Add((Avalonia.Controls.Control)MainWindow.Text("Oyuna ayrılacak bellek miktarı · MB", 12, "#98AFB7"));
                ((Avalonia.Collections.AvaloniaList<Avalonia.Controls.Control>)((Avalonia.Controls.Panel)v).Children).Add((Avalonia.Controls.Control)memory);
                ((Avalonia.Collections.AvaloniaList<Avalonia.Controls.Control>)((Avalonia.Controls.Panel)content).Children).Add((Avalonia.Controls.Control)MainWindow.Card(v));
                Avalonia.Controls.StackPanel w = MainWindow.Stack();
                ((Avalonia.Collections.AvaloniaList<Avalonia.Controls.Control>)((Avalonia.Controls.Panel)w).Children).Add((Avalonia.Controls.Control)MainWindow.Text("Ekran ve Çözünürlük", 15, "#F0F4F5"));
                Avalonia.Controls.StackPanel x = MainWindow.Row();
                ((Avalonia.Collections.AvaloniaList<Avalonia.Controls.Control>)((Avalonia.Controls.Panel)x).Children).Add((Avalonia.Controls.Control)width);
                ((Avalonia.Collections.AvaloniaList<Avalonia.Controls.Control>)((Avalonia.Controls.Panel)x).Children).Add((Avalonia.Controls.Control)MainWindow.Text("×", 13, "#98AFB7"));
                ((Avalonia.Collections.AvaloniaList<Avalonia.Controls.Control>)((Avalonia.Controls.Panel)x).Children).Add((Avalonia.Controls.Control)height);
                ((Avalonia.Collections.AvaloniaList<Avalonia.Controls.Control>)((Avalonia.Controls.Panel)w).Children).Add((Avalonia.Controls.Control)x);
                ((Avalonia.Collections.AvaloniaList<Avalonia.Controls.Control>)((Avalonia.Controls.Panel)w).Children).Add((Avalonia.Controls.Control)full);
                ((Avalonia.Collections.AvaloniaList<Avalonia.Controls.Control>)((Avalonia.Controls.Panel)w).Children).Add((Avalonia.Controls.Control)motion);
                ((Avalonia.Collections.AvaloniaList<Avalonia.Controls.Control>)((Avalonia.Controls.Panel)w).Children).Add((Avalonia.Controls.Control)owner.Button("Değişiklikleri kaydet", new System.Action(SaveDisplaySettings)));
                ((Avalonia.Collections.AvaloniaList<Avalonia.Controls.Control>)((Avalonia.Controls.Panel)content).Children).Add((Avalonia.Controls.Control)MainWindow.Card(w));
            }
            else
            {
                Avalonia.Controls.StackPanel y = MainWindow.Stack();
                ((Avalonia.Collections.AvaloniaList<Avalonia.Controls.Control>)((Avalonia.Controls.Panel)y).Children).Add((Avalonia.Controls.Control)MainWindow.Text("Minecraft Dosyaları", 15, "#F0F4F5"));
                ((Avalonia.Collections.AvaloniaList<Avalonia.Controls.Control>)((Avalonia.Controls.Panel)y).Children).Add((Avalonia.Controls.Control)MainWindow.Text("Oyun dosyaları başlatma sırasında doğrulanır.", 13, "#98AFB7"));
                ((Avalonia.Collections.AvaloniaList<Avalonia.Controls.Control>)((Avalonia.Controls.Panel)y).Children).Add((Avalonia.Controls.Control)owner.Button("Oyun klasörünü aç", new System.Action(owner.OpenGameFolder)));
                ((Avalonia.Collections.AvaloniaList<Avalonia.Controls.Control>)((Avalonia.Controls.Panel)y).Children).Add((Avalonia.Controls.Control)owner.Button("RPC bağımlılığını doğrula", new System.Action(VerifyRpc)));
                ((Avalonia.Collections.AvaloniaList<Avalonia.Controls.Control>)((Avalonia.Controls.Panel)content).Children).Add((Avalonia.Controls.Control)MainWindow.Card(y));
            }

            // Each rebuilt section starts scrolled to the top instead of keeping the previous
            // section's offset.
            scroll.Offset = new Avalonia.Vector(0d, 0d);
        }

        internal void VerifyRpc()
        {
            MimeRen.Services.UnixRpcSupport.Ensure();
            // The confirmation appears only if Ensure returns without throwing.
            owner.Notice("RPC bağımlılığı doğrulandı.");
        }
    }

    private sealed class ChoiceHandler
    {
        public System.ValueTuple<string, string, bool, System.Action> choice;
        public Avalonia.Controls.RadioButton row;
        public MainWindow.SettingsPage page;
        internal void OnCheckedChanged(object a, Avalonia.Interactivity.RoutedEventArgs b)
        {
            // Checking one radio button also raises this event for the button it unchecks. Only
            // the newly checked row applies its action, so each change saves once.
            if (((Avalonia.Controls.Primitives.ToggleButton)row).IsChecked.GetValueOrDefault())
            {
                choice.Item4.Invoke();
                page.owner.settings.Save();
                // The section is rebuilt so that every card's border and background colours, which
                // are fixed only when the card is built, follow the new choice.
                page.ShowSection(page.activeSection);
            }
        }
    }

    private sealed class SectionButton
    {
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
        internal bool IsActive()
        {
            // The generation check makes work started for an earlier opening of the chat a no-op
            // once the overlay was closed, switched away from or reopened.
            return owner.chatOverlayOpen && owner.selected == "chat" && owner.generation == chatGeneration;
        }

        internal void OnOverlayPressed(object a, Avalonia.Input.PointerPressedEventArgs e)
        {
            // Only presses on the backdrop itself close the chat. Presses that bubble up from the
            // panel inside it have a different Source and are ignored.
            if ((object)((Avalonia.Interactivity.RoutedEventArgs)e).Source == (object)overlay)
            {
                owner.CloseChat(true);
            }
        }

        internal bool MatchesPeer(MimeRen.Services.ChatClient.FriendPresence f)
        {
            // Peer names compare ordinally and ignore case, so "Steve" and "steve" match the same
            // friend.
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

        internal void OnOptionsClick(object a, Avalonia.Interactivity.RoutedEventArgs b)
        {
            // The menu is rebuilt on every click so its headers show the current pin and mute
            // state. With no chat client the entries show the unpinned and unmuted wording and are
            // disabled.
            Avalonia.Controls.MenuItem i = new Avalonia.Controls.MenuItem();
            ((Avalonia.Controls.Primitives.HeaderedSelectingItemsControl)i).Header = (object)((owner.chat?.Preferences.Pinned(peer) ?? false) ? "Sabitlemeyi kaldır" : "Sohbeti sabitle");
            ((Avalonia.Input.InputElement)i).IsEnabled = (object)owner.chat != null;
            Avalonia.Controls.MenuItem c = i;
            Avalonia.Controls.MenuItem w = c;
            System.EventHandler<Avalonia.Interactivity.RoutedEventArgs> @as = pinHandler;
            Avalonia.Controls.MenuItem e;
            System.EventHandler<Avalonia.Interactivity.RoutedEventArgs> f;
            // The handlers are created once and cached, so every rebuilt menu item subscribes the
            // same delegate instance.
            if (@as == null)
            {
                pinHandler = f = new System.EventHandler<Avalonia.Interactivity.RoutedEventArgs>(TogglePin);
                @as = f;
            }

            w.Click += @as;
            Avalonia.Controls.MenuItem by = new Avalonia.Controls.MenuItem();
            ((Avalonia.Controls.Primitives.HeaderedSelectingItemsControl)by).Header = (object)((owner.chat?.Preferences.Muted(peer) ?? false) ? "Bildirimleri aç" : "Sohbeti sessize al");
            ((Avalonia.Input.InputElement)by).IsEnabled = (object)owner.chat != null;
            e = by;
            Avalonia.Controls.MenuItem @if = e;
            System.EventHandler<Avalonia.Interactivity.RoutedEventArgs> on = muteHandler;
            if (on == null)
            {
                muteHandler = f = new System.EventHandler<Avalonia.Interactivity.RoutedEventArgs>(ToggleMute);
                on = f;
            }

            @if.Click += on;
            Avalonia.Controls.Button @or = options;
            Avalonia.Controls.ContextMenu h = new Avalonia.Controls.ContextMenu();
            ((Avalonia.Controls.ItemsControl)h).ItemsSource = (System.Collections.IEnumerable)new Avalonia.Controls.MenuItem[] { c, e };
            ((Avalonia.Controls.Control)@or).ContextMenu = h;
            ((Avalonia.Controls.Control)options).ContextMenu.Open((Avalonia.Controls.Control)options);
        }

        internal void TogglePin(object a, Avalonia.Interactivity.RoutedEventArgs b)
        {
            // The flag picks the preference: true toggles pinning and false toggles muting.
            // Nothing happens when there is no chat client.
            owner.chat?.TogglePreference(peer, true);
        }

        internal void ToggleMute(object a, Avalonia.Interactivity.RoutedEventArgs b)
        {
            owner.chat?.TogglePreference(peer, false);
        }

        internal async System.Threading.Tasks.Task LoadOlderSafely()
        {
            // The LoadOlder delegate is created on first use and reused afterwards.
            System.Func<System.Threading.Tasks.Task> f = loadOlder;
            if (f == null)
            {
                loadOlder = f = new System.Func<System.Threading.Tasks.Task>(LoadOlder);
            }

            await owner.Safe(f);
        }

        internal System.Threading.Tasks.Task LoadOlder()
        {
            long? f;
            // With nothing loaded yet, the cursor is null. Otherwise it is the smallest loaded
            // message Id, for example 17 when the Ids 17, 20 and 25 are loaded.
            if (loaded.Count <= 0)
            {
                long? a;
                a = default(long?);
                f = a;
            }
            else
            {
                f = new long?(System.Linq.Enumerable.Min(loaded, (MimeRen.Services.ChatClient.Message m) => m.Id));
            }

            return LoadHistory(f);
        }

        internal void UpdateSendEnabled()
        {
            ((Avalonia.Input.InputElement)send).IsEnabled = (object)owner.chat != null && !sending && !string.IsNullOrWhiteSpace(draft.Text);
        }

        internal void OnDraftChanged(object a, Avalonia.Controls.TextChangedEventArgs b)
        {
            UpdateSendEnabled();
            // The draft is saved on every change, and a cleared draft is saved as an empty string
            // rather than null.
            owner.chat?.SaveDraft(peer, draft.Text ?? "");
            // Typing notices are throttled to one every 3 seconds and are never sent for a blank
            // draft. lastTyping starts at its default, the minimum date, so the first keystroke
            // sends a notice at once.
            if ((object)owner.chat != null && !string.IsNullOrWhiteSpace(draft.Text) && System.DateTimeOffset.UtcNow - lastTyping > System.TimeSpan.FromSeconds(3.0))
            {
                lastTyping = System.DateTimeOffset.UtcNow;
                owner.chat.SendTyping(peer, owner.lifetime.Token);
            }
        }

        internal async void OnSendClick(object a, Avalonia.Interactivity.RoutedEventArgs b)
        {
            await SendMessage();
        }

        internal void OnKeyDown(object a, Avalonia.Input.KeyEventArgs e)
        {
            if (e.Key == Avalonia.Input.Key.Escape)
            {
                ((Avalonia.Interactivity.RoutedEventArgs)e).Handled = true;
                owner.CloseChat(true);
            }
        }

        internal MimeRen.Services.ChatClient.Message PreviewMessage(string text, int i)
        {
            // The two name slots swap on odd indices and the Ids are 1-based. For example, i = 0
            // gives Id 1, one minute after the fixed base time, with the key "preview-1", and i =
            // 3 gives Id 4 with the names swapped.
            return new MimeRen.Services.ChatClient.Message(i + 1, (i % 2 == 1) ? "Atlas" : peer, (i % 2 == 1) ? peer : "Atlas", text, new System.DateTime(2026, 10, 10, 14, 0, 0).AddMinutes((double)(i + 1)), "preview-" + (i + 1).ToString());
        }

        internal bool MatchesConversation(MimeRen.Services.ChatClient.Conversation c)
        {
            // Conversations are matched to the peer with the same case-insensitive rule as
            // friends.
            return c.Name.Equals(peer, System.StringComparison.OrdinalIgnoreCase);
        }

        internal async System.Threading.Tasks.Task Refresh()
        {
            // No load is attempted while the overlay is closed, the chat page is not selected, or
            // the generation has changed.
            if (!IsActive())
            {
                return;
            }

            try
            {
                await LoadHistory();
            }
            catch (System.Exception c)
            {
                // The await may outlast the overlay, so activity is checked again before the error
                // text is written.
                if (IsActive())
                {
                    error.Text = c.Message;
                    ((Avalonia.Visual)error).IsVisible = true;
                }
            }
        }
    }
}
