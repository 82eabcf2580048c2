/*
 * UI handlers for several window pieces. A chat overlay loads a conversation's history in pages
 * and sends messages. A sign-in layout switches between two columns and one column based on its
 * width. A discovery page searches a catalog with a query, kind, sort and page number, and lays
 * out the hits two per row. Content cards show install state for a chosen version, install it and
 * list its dependencies. Query, kind, page, request counter and generation all live on the window.
 * Async results are dropped when the counter or generation changed during the await, and chat
 * flags stop overlapping loads and sends.
 */
using System.Linq;

namespace ValvoRo.CrossPlatform;

public sealed partial class MainWindow
{
    private sealed partial class ChatOverlay
    {
        /// <summary>
        /// With before null this loads the latest messages; with a value it fetches an older page.
        /// Both are merged into loaded, which stays sorted by Id and keeps at most the 500 highest
        /// ids.
        /// </summary>
        internal async global::System.Threading.Tasks.Task LoadHistory(global::System.Nullable<long> before = null)
        {
            // A call made while another load is running returns at once and is not queued, so a
            // refresh requested during a load is skipped.
            if (loading || !IsActive())
            {
                return;
            }

            loading = true;
            try
            {
                // Scroll state is captured before the list is rebuilt. bottom is true on the first
                // load or within 40 px of the end: extent 1000, viewport 600 and offset 370 leave
                // 30, so the view sticks to the bottom.
                global::Avalonia.Vector offset = scroll.Offset;
                double extent = scroll.Extent.Height;
                bool bottom = firstLoad || extent - scroll.Viewport.Height - offset.Y < 40.0;
                global::MimeRen.Services.ChatClient.Message[] messages;
                // Without a chat client, six canned lines alternate sender and recipient between
                // the peer and a fixed name, with ids 1 to 6 and one minute apart, so the overlay
                // still renders.
                if (owner.chat == null)
                {
                    messages = new[]
                    {
                        "Birlikte SMP’ye girelim mi?",
                        "Olur, oyunu hazırlıyorum.",
                        "Lobide bekliyorum.",
                        "Hazırım, birazdan geliyorum.",
                        "Sonra Practice’a geçeriz.",
                        "Tamam, önce SMP’de buluşalım."
                    }.Select((string text, int i) => new global::MimeRen.Services.ChatClient.Message(i + 1, (i % 2 == 1) ? "Atlas" : peer, (i % 2 == 1) ? peer : "Atlas", text, new global::System.DateTime(2026, 10, 10, 14, 0, 0).AddMinutes(i + 1), "preview-" + (i + 1)))
                        .ToArray();
                }
                else
                {
                    messages = await owner.chat.History(peer, before, owner.lifetime.Token);
                }

                // The overlay may have closed during the await, so stop before touching any
                // controls.
                if (!IsActive())
                {
                    return;
                }

                // DistinctBy keeps the first occurrence, so an already loaded message wins over a
                // refetched copy with the same Id. TakeLast(500) drops the lowest ids once the
                // total passes 500.
                loaded = loaded.Concat(messages).DistinctBy((global::MimeRen.Services.ChatClient.Message m) => m.Id)
                    .OrderBy((global::MimeRen.Services.ChatClient.Message m) => m.Id)
                    .TakeLast(500)
                    .ToList();
                // Only for paged requests: fewer than 50 older messages hides the older button. A
                // refresh of the latest messages never hides it.
                if (before.HasValue && messages.Length < 50)
                {
                    older.IsVisible = false;
                }

                global::ValvoRo.CrossPlatform.MainWindow.RenderChatMessages(history, loaded, owner.session?.Username ?? "Atlas");
                // The older button is put back at the top after rendering, but only when there are
                // messages and more history may exist.
                if (loaded.Count > 0 && older.IsVisible)
                {
                    history.Children.Insert(0, older);
                }

                // When there are no messages, a placeholder prompt naming the peer takes the place
                // of the list.
                if (loaded.Count == 0)
                {
                    global::Avalonia.Controls.StackPanel stackPanel = global::ValvoRo.CrossPlatform.MainWindow.Stack();
                    stackPanel.Margin = new global::Avalonia.Thickness(24.0);
                    stackPanel.Children.Add(global::ValvoRo.CrossPlatform.MainWindow.Text("Bir merhaba ile başla", 21, "#E7F0ED"));
                    stackPanel.Children.Add(global::ValvoRo.CrossPlatform.MainWindow.Text(peer + " ile mesajların burada görünecek.", 13, "#98AFB7"));
                    history.Children.Add(stackPanel);
                }

                // This is posted at Loaded priority so the new extent is measured first. For an
                // older page the offset moves by the growth in height, keeping the same message in
                // view: extent 1000 at offset 0 growing to 1600 gives offset 600.
                global::Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    if (!IsActive())
                    {
                        return;
                    }

                    if (before.HasValue)
                    {
                        scroll.Offset = new global::Avalonia.Vector(0.0, offset.Y + global::System.Math.Max(0.0, scroll.Extent.Height - extent));
                    }
                    else if (bottom)
                    {
                        scroll.ScrollToEnd();
                    }
                }, global::Avalonia.Threading.DispatcherPriority.Loaded);
                // After the first load, later refreshes only scroll to the end when the user was
                // already near the bottom.
                firstLoad = false;
                // The conversation is matched by name, ignoring case. With no chat client it is
                // null and nothing is marked.
                global::MimeRen.Services.ChatClient.Conversation conversation = owner.chat?.Conversations.FirstOrDefault((global::MimeRen.Services.ChatClient.Conversation c) => c.Name.Equals(peer, global::System.StringComparison.OrdinalIgnoreCase));
                if (conversation == null || loaded.Count <= 0 || conversation.Unread <= 0 || !owner.IsActive)
                {
                    return;
                }

                // Marks everything read up to the highest loaded Id. This happens only when the
                // conversation has unread messages and the window is active.
                await owner.chat.MarkRead(conversation.Peer, loaded.Max((global::MimeRen.Services.ChatClient.Message m) => m.Id), owner.lifetime.Token);
            }
            finally
            {
                // Cleared in finally, so an exception or early return never leaves later loads
                // blocked.
                loading = false;
            }
        }

        internal async global::System.Threading.Tasks.Task SendMessage()
        {
            if (sending || owner.chat == null || !IsActive())
            {
                return;
            }

            string text = draft.Text ?? "";
            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }

            // lastSentText survives a failed send. Retrying the same text sends the same requestId
            // again, while edited text gets a new one.
            if (text != lastSentText)
            {
                requestId = global::System.Guid.NewGuid().ToString("N");
            }

            lastSentText = text;
            // The flag and button state are set before the await so a second click cannot start a
            // parallel send.
            sending = true;
            UpdateSendEnabled();
            error.IsVisible = false;
            try
            {
                await owner.chat.Send(peer, text, requestId, owner.lifetime.Token);
                if (!IsActive())
                {
                    return;
                }

                // On success the draft, the saved draft and lastSentText are cleared, so sending
                // the same text later gets a fresh request id.
                draft.Text = "";
                owner.chat.SaveDraft(peer, "");
                lastSentText = null;
                // Reloads the latest page. If a load is already running, this call returns at
                // once.
                await LoadHistory();
                global::Avalonia.Threading.Dispatcher.UIThread.Post(scroll.ScrollToEnd);
            }
            catch (global::System.Exception ex)
            {
                // The exception message is shown only while the overlay is still open. In every
                // case the finally block re-enables sending.
                if (IsActive())
                {
                    error.Text = ex.Message;
                    error.IsVisible = true;
                }
            }
            finally
            {
                sending = false;
                UpdateSendEnabled();
            }
        }
    }

    /// <summary>
    /// Holds the button and window so a click handler can open the account menu anchored to that
    /// button. Both fields must be set before Open runs.
    /// </summary>
    private sealed class AccountMenuOpener
    {
        public global::Avalonia.Controls.Button profileButton;

        public global::ValvoRo.CrossPlatform.MainWindow window;

        internal void Open()
        {
            window.AccountMenu(profileButton);
        }
    }

    private sealed class SignInLayout
    {
        public global::ValvoRo.CrossPlatform.MainWindow window;

        public global::Avalonia.Controls.Grid layout;

        public global::Avalonia.Controls.Border card;

        internal async global::System.Threading.Tasks.Task SignInAsync()
        {
            await window.SignIn();
        }

        internal void OnLayoutSizeChanged(object sender, global::Avalonia.Controls.SizeChangedEventArgs e)
        {
            // Width is 0 before the first measure, and that case is skipped.
            if (!(layout.Bounds.Width <= 0.0))
            {
                // Below 760 px the first column collapses and hides, and the card is centred with
                // a cap of 420: width 500 gives 420, width 380 gives 380. Wider layouts use
                // columns "*,420" with 32 spacing and an auto-width card.
                bool narrow = layout.Bounds.Width < 760.0;
                layout.ColumnDefinitions = new global::Avalonia.Controls.ColumnDefinitions(narrow ? "0,*" : "*,420");
                layout.ColumnSpacing = ((!narrow) ? 32 : 0);
                layout.Children[0].IsVisible = !narrow;
                card.HorizontalAlignment = (narrow ? global::Avalonia.Layout.HorizontalAlignment.Center : global::Avalonia.Layout.HorizontalAlignment.Stretch);
                card.Width = (narrow ? global::System.Math.Min(420.0, layout.Bounds.Width) : double.NaN);
            }
        }
    }

    private sealed class DiscoveryPage
    {
        public global::ValvoRo.CrossPlatform.MainWindow window;

        public global::Avalonia.Controls.TextBox query;

        public global::Avalonia.Controls.ComboBox sort;

        public int current;

        public global::Avalonia.Controls.Grid grid;

        public global::Avalonia.Controls.Button previous;

        public global::Avalonia.Controls.Button next;

        /// <summary>
        /// A new search always restarts at the first page.
        /// </summary>
        internal void Search()
        {
            window.contentQuery = query.Text ?? "";
            window.contentPage = 0;
            Reload();
        }

        internal void PreviousPage()
        {
            if (window.contentPage > 0)
            {
                window.contentPage--;
                Reload();
            }
        }

        /// <summary>
        /// There is no upper bound here; LoadPage disables the next button on the last page.
        /// </summary>
        internal void NextPage()
        {
            window.contentPage++;
            Reload();
        }

        internal async global::System.Threading.Tasks.Task Reload()
        {
            await window.Safe(LoadPage);
        }

        internal async global::System.Threading.Tasks.Task LoadPage()
        {
            window.Notice("İçerikler yükleniyor…");
            // Each call takes a new number. After the await, the results are used only if no newer
            // call started and the generation captured when the page was built still matches.
            int request = ++window.discoveryRequest;
            string sortValue;
            // Index 1 maps to newest and 2 to updated. Anything else, including -1 for no
            // selection, sorts by downloads.
            switch (sort.SelectedIndex)
            {
                case 1:
                    sortValue = "newest";
                    break;
                case 2:
                    sortValue = "updated";
                    break;
                default:
                    sortValue = "downloads";
                    break;
            }

            global::System.Text.Json.JsonElement results = await window.catalog.Search(window.contentQuery, window.contentKind, window.contentPage, sortValue);
            if (current != window.generation || request != window.discoveryRequest)
            {
                return;
            }

            // The grid is cleared only after the staleness check, so an outdated response never
            // wipes newer cards.
            grid.Children.Clear();
            grid.RowDefinitions.Clear();
            int index = 0;
            foreach (global::System.Text.Json.JsonElement item in results.GetProperty("hits").EnumerateArray())
            {
                // Clone gives each card a JsonElement independent of the search result's document.
                // Cards fill two columns: item 5 lands in column 1, row 2.
                global::Avalonia.Controls.Border border = window.DiscoveryCard(item.Clone(), window.contentKind, current);
                global::Avalonia.Controls.Grid.SetColumn(border, index % 2);
                global::Avalonia.Controls.Grid.SetRow(border, index / 2);
                grid.RowDefinitions.Add(new global::Avalonia.Controls.RowDefinition(global::Avalonia.Controls.GridLength.Auto));
                grid.Children.Add(border);
                index++;
            }

            previous.IsEnabled = window.contentPage > 0;
            // Assumes 10 hits per page. On page 0 with 25 hits, 10 < 25 enables next; on page 2,
            // 30 < 25 disables it.
            next.IsEnabled = (window.contentPage + 1) * 10 < results.GetProperty("total_hits").GetInt64();
            window.Notice($"Sayfa {window.contentPage + 1} · {results.GetProperty("total_hits").GetInt64():N0} sonuç");
        }
    }

    private sealed class DiscoveryKindOption
    {
        public string kind;

        public global::ValvoRo.CrossPlatform.MainWindow.DiscoveryPage page;

        /// <summary>
        /// Switching kind resets to the first page and rebuilds the whole discovery view.
        /// </summary>
        internal void Select()
        {
            page.window.contentKind = kind;
            page.window.contentPage = 0;
            page.window.Discovery();
        }
    }

    private sealed partial class ContentCard
    {
        public global::Avalonia.Controls.ComboBox versions;

        public global::System.Text.Json.JsonElement[] available;

        public string kind;

        public global::MimeRen.Services.InstalledContent installed;

        public global::ValvoRo.CrossPlatform.MainWindow window;

        public string id;

        public string slug;

        public int current;

        public global::Avalonia.Controls.Button install;

        public global::Avalonia.Controls.Button remove;

        public global::Avalonia.Controls.TextBlock hint;

        public global::System.Text.Json.JsonElement hit;

        public global::Avalonia.Controls.Expander dependencies;

        public global::System.Text.Json.JsonElement icon;

        public global::Avalonia.Controls.Border logo;

        /// <summary>
        /// Looks for an installation matching the id, kind, slug and file name of the selected
        /// version. If none is found, it falls back to FindExistingAsync with a fresh HTTP client.
        /// </summary>
        internal async global::System.Threading.Tasks.Task RefreshInstallState()
        {
            if (versions.SelectedIndex < 0)
            {
                return;
            }

            global::System.Text.Json.JsonElement selectedVersion = available[versions.SelectedIndex];
            global::System.Text.Json.JsonElement file = global::MimeRen.Services.ContentCatalog.FileOf(selectedVersion, kind);
            installed = window.catalog.Installations.Find(id, kind, slug, file.GetProperty("filename").GetString());
            if (installed == null)
            {
                using global::System.Net.Http.HttpClient http = global::MimeRen.Services.SignedUpdates.CreateClient();
                installed = await window.catalog.Installations.FindExistingAsync(http, id, kind);
            }

            // The page may have been rebuilt during the await, so results for an old generation
            // are dropped.
            if (current != window.generation)
            {
                return;
            }

            string selectedVersionId = selectedVersion.GetProperty("id").GetString();
            // The same version shows the installed label and disables the button. No install
            // offers install, and another installed version offers to install this one. Remove
            // appears for any installation.
            install.Content = ((installed?.VersionId == selectedVersionId) ? "✓ Yüklü" : ((installed == null) ? "Yükle" : "Bu sürümü yükle"));
            install.IsEnabled = installed?.VersionId != selectedVersionId;
            remove.IsVisible = installed != null;
            hint.Text = "Minecraft 26.2 · " + ((kind == "mod") ? "Fabric" : ((kind == "shader") ? "Iris" : "Kaynak paketi"));
        }

        internal async global::System.Threading.Tasks.Task InstallSelected()
        {
            // Notice receives progress messages. Afterwards the buttons are refreshed from the new
            // install state.
            await window.catalog.Install(id, kind, available[versions.SelectedIndex], window.Notice, window.lifetime.Token);
            await RefreshInstallState();
        }

        internal async global::System.Threading.Tasks.Task<global::System.Collections.Generic.IReadOnlyList<global::MimeRen.Services.ModDependency>> ResolveDependencies()
        {
            using global::System.Net.Http.HttpClient http = global::MimeRen.Services.SignedUpdates.CreateClient();
            // Dependencies are resolved for the selected version against the fixed game-version
            // string, with a client disposed after the call.
            return await global::MimeRen.Services.ModDependencies.ResolveAsync(http, available[versions.SelectedIndex], "26.2", null);
        }

        internal async global::System.Threading.Tasks.Task LoadDependencies()
        {
            if (versions.SelectedIndex < 0)
            {
                return;
            }

            // Each dependency becomes one small line of kind, name and detail. The list then
            // replaces the expander's content.
            global::Avalonia.Controls.StackPanel list = global::ValvoRo.CrossPlatform.MainWindow.Stack();
            foreach (global::MimeRen.Services.ModDependency item in await ResolveDependencies())
            {
                list.Children.Add(global::ValvoRo.CrossPlatform.MainWindow.Text(item.Kind + " · " + item.Name + "\n" + item.Detail, 11, "#98AFB7"));
            }

            dependencies.Content = list;
        }
    }
}
