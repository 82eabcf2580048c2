// Stands in for the ValvoRo API's social service (https://api.valvoro.example/api/client/social/...):
// friendships and friend requests between the accounts in StubState, presence (an account is "in the
// client" while it polls the state, "in the game" while the game server's stand-in reports it through
// Playing), each account's friend settings, private messages stored per pair with ids, read marks,
// typing notices and opened conversations. Kept in memory; every answer follows from what was sent.
namespace ValvoRo.Stubs;

public static class ChatApi
{
    public sealed record PeerBody(string? Peer);
    public sealed record SendBody(string? Peer, string? Text, string? RequestId);
    public sealed record ReadBody(string? Peer, long Id);
    public sealed record ActionBody(string? Action, string? Name, string? Setting, bool? Enabled);
    sealed record Stored(long Id, string Sender, string Recipient, string Text, DateTime CreatedAt, string Key);

    /// <summary>The keys of the friend settings page, plus joins (saved together with notifications).</summary>
    static readonly string[] SettingKeys = ["requests", "online", "messages", "jump", "notifications", "joins"];
    /// <summary>The client polls every few seconds; one missed poll more and it counts as gone.</summary>
    static readonly TimeSpan ClientWindow = TimeSpan.FromSeconds(10), TypingWindow = TimeSpan.FromSeconds(5);
    static readonly Lock gate = new();
    static readonly HashSet<(Account, Account)> friendships = [];
    static readonly List<(Account From, Account To)> requests = [];
    static readonly Dictionary<(Account, string), bool> settings = [];
    static readonly Dictionary<Account, DateTime> polled = [];
    static readonly Dictionary<Account, string> playing = [];
    static readonly Dictionary<(Account Reader, Account Peer), long> readMarks = [];
    static readonly Dictionary<(Account From, Account To), DateTime> typing = [];
    static readonly HashSet<(Account Owner, Account Peer)> opened = [];
    static readonly Dictionary<(Account, Account), List<Stored>> threads = [];
    static long lastId;

    /// <summary>For the game server's stand-in: the account joined that server (or left the game with null).</summary>
    public static void Playing(Account account, string? server)
    {
        lock (gate) if (server is null) playing.Remove(account); else playing[account] = server;
    }

    public static void Map(WebApplication app, StubState state)
    {
        var api = app.MapGroup("/api/client/social").RequireHost(Hosts.Api);
        // By sign-in name or game name, as the add-friend dialog asks for the game name.
        Account? Find(string? name) => state.FindAccount(name) ?? state.Accounts.FirstOrDefault(a => string.Equals(a.GameUsername, name, StringComparison.OrdinalIgnoreCase));
        IResult Missing() => Results.Json(new { status = "not_found", message = "Oyuncu bulunamadı." }, statusCode: 404);

        api.MapGet("/state", (HttpRequest request) =>
        {
            if (state.Account(request) is not { } me) return Results.Unauthorized();
            lock (gate)
            {
                var now = DateTime.UtcNow;
                polled[me] = now;
                var others = state.Accounts.Where(a => a != me).ToArray();
                return Results.Json(new
                {
                    friends = others.Where(a => friendships.Contains(Pair(me, a))).Select(a => Presence(me, a, now)),
                    requests = requests.Where(r => r.To == me).Select(r => new { name = r.From.Username, online = false, server = (string?)null, skinTexture = r.From.SkinTexture, lastSeen = (long?)null, inClient = false }),
                    settings = SettingKeys.Select(key => new { key, enabled = Setting(me, key), editable = true }),
                    managementSupported = true,
                    conversations = others.Where(a => opened.Contains((me, a)) || Thread(me, a).Count > 0)
                        .OrderByDescending(a => Thread(me, a).LastOrDefault()?.Id ?? 0)
                        .Select(a => new
                        {
                            name = a.Username, peer = a.Username,
                            unread = Thread(me, a).Count(m => m.Sender == a.Username && m.Id > readMarks.GetValueOrDefault((me, a))),
                            lastText = Thread(me, a).LastOrDefault()?.Text,
                            typing = typing.TryGetValue((a, me), out var at) && now - at < TypingWindow
                        })
                });
            }
        });

        // Oldest first: the newest 50, or the 50 before the given id.
        api.MapGet("/messages", (HttpRequest request, string? peer, long? before) =>
        {
            if (state.Account(request) is not { } me) return Results.Unauthorized();
            if (Find(peer) is not { } other) return Missing();
            lock (gate) return Results.Json(new { messages = Thread(me, other).Where(m => before is null || m.Id < before).TakeLast(50).ToArray() });
        });

        api.MapPost("/messages", (HttpRequest request, SendBody body) =>
        {
            if (state.Account(request) is not { } me) return Results.Unauthorized();
            if (Find(body.Peer) is not { } other) return Missing();
            if (string.IsNullOrWhiteSpace(body.Text) || body.Text.Length > 1000) return Results.Json(new { message = "Mesaj 1-1000 karakter olmalı." }, statusCode: 400);
            lock (gate)
            {
                var thread = Thread(me, other);
                // A resend with the same request id gets the message stored the first time.
                if (body.RequestId is { Length: > 0 } key && thread.FirstOrDefault(m => m.Sender == me.Username && m.Key == key) is { } known) return Results.Json(known);
                if (!friendships.Contains(Pair(me, other))) return Results.Json(new { message = "Yalnızca arkadaşlarına mesaj gönderebilirsin." }, statusCode: 409);
                if (!Setting(other, "messages")) return Results.Json(new { message = "Bu oyuncu özel mesaj almıyor." }, statusCode: 409);
                var message = new Stored(++lastId, me.Username, other.Username, body.Text, DateTime.UtcNow, body.RequestId is { Length: > 0 } id ? id : Guid.NewGuid().ToString("N"));
                thread.Add(message);
                typing.Remove((me, other));
                return Results.Json(message);
            }
        });

        api.MapPost("/read", (HttpRequest request, ReadBody body) =>
        {
            if (state.Account(request) is not { } me) return Results.Unauthorized();
            if (Find(body.Peer) is not { } other) return Missing();
            lock (gate) readMarks[(me, other)] = Math.Max(readMarks.GetValueOrDefault((me, other)), body.Id);
            return Results.Json(new { status = "done" });
        });

        api.MapPost("/typing", (HttpRequest request, PeerBody body) =>
        {
            if (state.Account(request) is not { } me) return Results.Unauthorized();
            if (Find(body.Peer) is not { } other) return Missing();
            lock (gate) if (friendships.Contains(Pair(me, other))) typing[(me, other)] = DateTime.UtcNow;
            return Results.Json(new { status = "done" });
        });

        api.MapPost("/conversations", (HttpRequest request, PeerBody body) =>
        {
            if (state.Account(request) is not { } me) return Results.Unauthorized();
            if (Find(body.Peer) is not { } other || other == me) return Missing();
            lock (gate) opened.Add((me, other));
            return Results.Json(new { status = "done" });
        });

        api.MapPost("/friends/actions", (HttpRequest request, ActionBody body) =>
        {
            if (state.Account(request) is not { } me) return Results.Unauthorized();
            var other = Find(body.Name);
            lock (gate)
            {
                var status = body.Action switch
                {
                    _ when other is null => "not_found",
                    "setting" when other != me || !SettingKeys.Contains(body.Setting) => "not_found",
                    "setting" => Save(me, body.Setting!, body.Enabled == true),
                    _ when other == me => "not_found",
                    "send" => SendRequest(me, other),
                    "accept" or "decline" => Answer(other, me, body.Action == "accept"),
                    "remove" => friendships.Remove(Pair(me, other)) | requests.Remove((me, other)) ? "done" : "not_found",
                    "join" => Join(me, other),
                    _ => null
                };
                return status is null ? Results.Json(new { message = "Bilinmeyen arkadaş işlemi." }, statusCode: 400) : Results.Json(new { status });
            }
        });
    }

    // The helpers below run under gate.
    static (Account, Account) Pair(Account a, Account b) => string.CompareOrdinal(a.Username, b.Username) < 0 ? (a, b) : (b, a);
    static List<Stored> Thread(Account a, Account b) => threads.TryGetValue(Pair(a, b), out var list) ? list : threads[Pair(a, b)] = [];
    static bool Setting(Account account, string key) => settings.GetValueOrDefault((account, key), true);
    static string Save(Account account, string key, bool enabled) { settings[(account, key)] = enabled; return "done"; }

    static object Presence(Account me, Account friend, DateTime now)
    {
        // A friend who turned "online" off shows as offline, with no last-seen time.
        var visible = Setting(friend, "online");
        var server = visible ? playing.GetValueOrDefault(friend) : null;
        var seen = polled.TryGetValue(friend, out var at) ? at : (DateTime?)null;
        var inClient = visible && now - seen < ClientWindow;
        return new
        {
            name = friend.Username, online = server is not null, server, skinTexture = friend.SkinTexture,
            lastSeen = visible && server is null && !inClient ? seen is { } last ? new DateTimeOffset(last).ToUnixTimeMilliseconds() : (long?)null : null,
            inClient, inSmp = server is not null && server == playing.GetValueOrDefault(me)
        };
    }

    static string SendRequest(Account me, Account other)
    {
        if (friendships.Contains(Pair(me, other))) return "already_friends";
        // Asking someone who already asked you is accepting.
        if (requests.Contains((other, me))) return Answer(other, me, true);
        if (requests.Contains((me, other))) return "pending";
        if (!Setting(other, "requests")) return "requests_disabled";
        requests.Add((me, other));
        return "done";
    }

    static string Answer(Account from, Account to, bool accept)
    {
        if (!requests.Remove((from, to))) return "not_found";
        if (accept) friendships.Add(Pair(from, to));
        return "done";
    }

    /// <summary>The game server moves the player once it has the request: until then it is dispatched.</summary>
    static string Join(Account me, Account friend)
    {
        if (!friendships.Contains(Pair(me, friend))) return "not_found";
        if (!playing.TryGetValue(me, out var mine)) return "game_required";
        if (!playing.TryGetValue(friend, out var theirs) || !Setting(friend, "online")) return "not_found";
        if (mine == theirs) return "already_there";
        return Setting(friend, "jump") ? "dispatched" : "join_denied";
    }
}
