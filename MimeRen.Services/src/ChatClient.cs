using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace MimeRen.Services;

/// <summary>
/// The signed-in account's friends and private messages at the ValvoRo social API. Start polls the
/// state every few seconds (the polling is also what shows this account "in the client" to its
/// friends) and raises Changed when it differs; the other members are the calls the friends page,
/// the friend settings and the chat make. Drafts, pins and mutes never leave this machine.
/// </summary>
public sealed class ChatClient(SocialSession session) : IAsyncDisposable
{
    public sealed record FriendPresence(string Name, bool Online, string? Server, string? SkinTexture, long? LastSeen, bool InClient)
    {
        public string Username => Name;
        /// <summary>The server's word that the friend already plays in the same session as this account.</summary>
        public bool InSmp { get; init; }
    }
    public sealed record FriendSetting(string Key, bool Enabled, bool Editable);
    public sealed record FriendList(FriendPresence[] Friends, FriendPresence[] Requests, FriendSetting[] Settings, bool ManagementSupported);
    public sealed record Conversation(string Name, string Peer, int Unread, string? LastText);
    /// <summary>Key is the sender's request id: the same key twice is one message.</summary>
    public sealed record Message(long Id, string Sender, string Recipient, string Text, DateTime CreatedAt, string? Key);

    static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);
    readonly HttpClient http = SignedUpdates.CreateClient();
    readonly SemaphoreSlim polling = new(1, 1);
    readonly CancellationTokenSource stop = new();
    Task? loop;
    string? state, opened;

    public event Action? Changed;
    public string Status { get; private set; } = "ValvoRo sosyal servisine bağlanılıyor…";
    /// <summary>Null until the first state arrives.</summary>
    public FriendList? Friends { get; private set; }
    public IReadOnlyList<Conversation> Conversations { get; private set; } = [];
    public LocalPreferences Preferences { get; } = new(session.Username);

    public void Start() => loop ??= Task.Run(async () =>
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(3));
        // An ended session stops the polling; signing in again makes a new client.
        do await Refresh().ConfigureAwait(false);
        while (session.Available && await timer.WaitForNextTickAsync(stop.Token).ConfigureAwait(false));
    });

    /// <summary>Reads friends, requests, settings and conversations once; a failure only changes Status.</summary>
    public async Task Refresh()
    {
        bool changed;
        await polling.WaitAsync().ConfigureAwait(false);
        try
        {
            var text = await Call(HttpMethod.Get, "state", null, stop.Token).ConfigureAwait(false);
            using var document = JsonDocument.Parse(text);
            Friends = document.RootElement.Deserialize<FriendList>(Web);
            Conversations = document.RootElement.GetProperty("conversations").Deserialize<Conversation[]>(Web) ?? [];
            changed = text != state || Status != "Arkadaşlar güncel.";
            state = text; Status = "Arkadaşlar güncel.";
        }
        catch (Exception error)
        {
            var status = error is HttpRequestException { StatusCode: null } or TaskCanceledException
                ? "ValvoRo sosyal servisine ulaşılamadı; yeniden deneniyor." : error is JsonException or KeyNotFoundException ? "Sosyal servisin yanıtı okunamadı." : error.Message;
            changed = status != Status;
            Status = status; state = null;
        }
        finally { polling.Release(); }
        // A disposed client's last failed call is no news for the window that let it go.
        if (changed && !stop.IsCancellationRequested) Changed?.Invoke();
    }

    /// <summary>The newest page of 50 messages with the peer, or the 50 before the given id, oldest first.</summary>
    public async Task<Message[]> History(string peer, long? before = null, CancellationToken token = default)
    {
        // The conversation whose history is read is the one on screen: JoinSmp joins its peer.
        opened = peer;
        var text = await Call(HttpMethod.Get, $"messages?peer={Uri.EscapeDataString(peer)}{(before is { } id ? $"&before={id}" : "")}", null, token).ConfigureAwait(false);
        using var document = JsonDocument.Parse(text);
        return document.RootElement.GetProperty("messages").Deserialize<Message[]>(Web) ?? [];
    }

    /// <summary>A retry with the same request id returns the message already stored instead of posting it twice.</summary>
    public async Task<Message> Send(string peer, string text, string? requestId = null, CancellationToken token = default)
    {
        var reply = await Call(HttpMethod.Post, "messages", new { peer, text, requestId = requestId ?? Guid.NewGuid().ToString("N") }, token).ConfigureAwait(false);
        return JsonSerializer.Deserialize<Message>(reply, Web) ?? throw new InvalidDataException("Mesaj yanıtı okunamadı.");
    }

    /// <summary>Everything from the peer up to id counts as read; the unread counts follow at once.</summary>
    public async Task MarkRead(string peer, long id, CancellationToken token)
    {
        await Call(HttpMethod.Post, "read", new { peer, id }, token).ConfigureAwait(false);
        await Refresh().ConfigureAwait(false);
    }

    public Task SendTyping(string peer, CancellationToken token = default) => Call(HttpMethod.Post, "typing", new { peer }, token);

    /// <summary>Opens (or reopens) the conversation with the peer on the server, so it is listed even before a message.</summary>
    public async Task Open(string peer)
    {
        opened = peer;
        await Call(HttpMethod.Post, "conversations", new { peer }, stop.Token).ConfigureAwait(false);
        await Refresh().ConfigureAwait(false);
    }

    public string? Draft(string peer) => Preferences.Draft(peer);
    public void SaveDraft(string peer, string text) => Preferences.SaveDraft(peer, text);

    public void TogglePreference(string peer, bool pin)
    {
        Preferences.Toggle(peer, pin);
        // Pins change the order of the list on screen.
        Changed?.Invoke();
    }

    /// <summary>Pinned first, then in the game, then in the client, then by name.</summary>
    public IEnumerable<T> OrderFriends<T>(IEnumerable<T> items, Func<T, string> name, Func<T, bool> online, Func<T, bool> inClient) =>
        items.OrderByDescending(item => Preferences.Pinned(name(item))).ThenByDescending(online).ThenByDescending(inClient).ThenBy(name, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// send, remove, accept, decline, join or setting (with setting and enabled). The reply's status is
    /// done, pending, dispatched, already_friends, requests_disabled, not_found, game_required,
    /// already_there or join_denied; the friends state is read again afterwards.
    /// </summary>
    public async Task<JsonElement> FriendAction(string action, string name, CancellationToken token, string? setting = null, bool? enabled = null)
    {
        var text = await Call(HttpMethod.Post, "friends/actions", new { action, name, setting, enabled }, token).ConfigureAwait(false);
        using var document = JsonDocument.Parse(text);
        var reply = document.RootElement.Clone();
        await Refresh().ConfigureAwait(false);
        return reply;
    }

    public async Task<bool> AnswerRequest(string name, bool accept) =>
        StatusOf(await FriendAction(accept ? "accept" : "decline", name, stop.Token).ConfigureAwait(false)) == "done";

    /// <summary>Asks the game server to move this account to the friend's server.</summary>
    public async Task<bool> RequestJoin(string name) =>
        StatusOf(await FriendAction("join", name, stop.Token).ConfigureAwait(false)) is "done" or "pending" or "dispatched";

    /// <summary>Joins the peer of the conversation on screen.</summary>
    public Task<bool> JoinSmp() => opened is { } peer ? RequestJoin(peer) : Task.FromResult(false);

    /// <summary>Saves each key; throws when the server keeps one unchanged.</summary>
    public async Task SaveFriendSettings(IReadOnlyDictionary<string, bool> values)
    {
        foreach (var (key, enabled) in values)
            if (StatusOf(await FriendAction("setting", session.Username, stop.Token, key, enabled).ConfigureAwait(false)) is var status and not "done")
                throw new InvalidOperationException($"Ayar kaydedilemedi: {status}");
    }

    public async ValueTask DisposeAsync()
    {
        stop.Cancel();
        if (loop is not null) try { await loop.ConfigureAwait(false); } catch (OperationCanceledException) { }
        http.Dispose();
    }

    static string? StatusOf(JsonElement reply) => reply.TryGetProperty("status", out var value) ? value.GetString() : null;

    async Task<string> Call(HttpMethod method, string path, object? body, CancellationToken token)
    {
        for (var attempt = 0; ; attempt++)
        {
            var bearer = await session.Get(token).ConfigureAwait(false);
            using var request = new HttpRequestMessage(method, new Uri(ClientConfiguration.Origin, "/api/client/social/" + path)) { Content = body is null ? null : JsonContent.Create(body) };
            request.Headers.Authorization = new("Bearer", bearer);
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
            // A refused access token is refreshed once; a refused refresh ends the session inside Get,
            // which raises Expired.
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            {
                session.Invalidate();
                if (attempt == 0) continue;
                throw new UnauthorizedAccessException("Oturum sunucu tarafından reddedildi. Yeniden giriş yap.");
            }
            await using var stream = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
            var text = Encoding.UTF8.GetString(await SignedUpdates.ReadLimitedAsync(stream, 1 << 20, token).ConfigureAwait(false));
            if (response.IsSuccessStatusCode) return text;
            string? message = null;
            try { using var error = JsonDocument.Parse(text); message = error.RootElement.TryGetProperty("message", out var value) ? value.GetString() : null; }
            catch (JsonException) { }
            throw new HttpRequestException(message ?? $"Sosyal servis isteği reddetti ({(int)response.StatusCode}).", null, response.StatusCode);
        }
    }

    /// <summary>Drafts, pins and mutes: the account's own, kept owner-only on this machine, peers matched without case.</summary>
    public sealed class LocalPreferences
    {
        sealed record Stored(Dictionary<string, string> Drafts, HashSet<string> Pinned, HashSet<string> Muted);
        readonly string file;
        readonly Lock gate = new();
        Stored? stored;

        internal LocalPreferences(string account) => file = Path.Combine(ClientConfiguration.PrivateDirectory, "chat-" + account.ToLowerInvariant() + ".json");

        public bool Pinned(string peer) { lock (gate) return Load().Pinned.Contains(peer.ToLowerInvariant()); }
        public bool Muted(string peer) { lock (gate) return Load().Muted.Contains(peer.ToLowerInvariant()); }

        internal string? Draft(string peer) { lock (gate) return Load().Drafts.GetValueOrDefault(peer.ToLowerInvariant()); }

        internal void SaveDraft(string peer, string text)
        {
            lock (gate)
            {
                var drafts = Load().Drafts;
                // Unchanged drafts are not written again on every keystroke's echo.
                if (drafts.GetValueOrDefault(peer.ToLowerInvariant(), "") == text) return;
                if (text.Length == 0) drafts.Remove(peer.ToLowerInvariant()); else drafts[peer.ToLowerInvariant()] = text;
                Save();
            }
        }

        internal void Toggle(string peer, bool pin)
        {
            lock (gate)
            {
                var set = pin ? Load().Pinned : Load().Muted;
                if (!set.Remove(peer.ToLowerInvariant())) set.Add(peer.ToLowerInvariant());
                Save();
            }
        }

        Stored Load()
        {
            if (stored is not null) return stored;
            // A missing or unreadable file starts empty; the next change writes it whole.
            try { stored = JsonSerializer.Deserialize<Stored>(File.ReadAllText(file)); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException) { }
            return stored ??= new([], [], []);
        }

        void Save() => PrivateFiles.Write(file, JsonSerializer.Serialize(stored));
    }
}
