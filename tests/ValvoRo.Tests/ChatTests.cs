using System.Text.Json;
using MimeRen.Services;

namespace ValvoRo.Tests;

/// <summary>Friends, friend settings and chat through ChatClient against the stand-in social API. Each test
/// uses its own pair of accounts and ends the friendship it made, so the stand-in stays as it was.</summary>
public class ChatTests
{
    /// <summary>
    /// Reads the reply's "status" string; a reply without it throws KeyNotFoundException from
    /// GetProperty.
    /// </summary>
    static string? Word(JsonElement reply) => reply.GetProperty("status").GetString();

    /// <summary>
    /// Makes a and b friends in two steps, a's request and then b's acceptance, asserting each
    /// succeeded.
    /// </summary>
    static async Task Befriend(ChatClient a, string aName, ChatClient b, string bName)
    {
        Assert.Equal("done", Word(await a.FriendAction("send", bName, default)));
        Assert.True(await b.AnswerRequest(aName, true));
    }

    [Fact]
    public async Task FriendRequestAcceptedListedAndRemoved()
    {
        Stand.NewRoot();
        await using var steve = new ChatClient(await Stand.SignIn());
        await using var alex = new ChatClient(await Stand.SignIn("Alex", "alex-pass"));
        try
        {
            // The add dialog asks for the game name; asking twice finds the request waiting.
            Assert.Equal("done", Word(await steve.FriendAction("send", "AlexOyun", default)));
            // The second send, by account name, reaches the same person and finds the earlier
            // request still open.
            Assert.Equal("pending", Word(await steve.FriendAction("send", "Alex", default)));
            await alex.Refresh();
            // Alex's refresh lists exactly one incoming request, from Steve.
            Assert.Equal("Steve", Assert.Single(alex.Friends!.Requests).Name);
            Assert.True(await alex.AnswerRequest("Steve", true));
            await steve.Refresh();
            var friend = Assert.Single(steve.Friends!.Friends);
            // A fresh friend shows as in the client but not online, and the list reports that
            // friend management is available.
            Assert.Equal(("Alex", true, false, true), (friend.Name, friend.InClient, friend.Online, steve.Friends.ManagementSupported));
            // The lowercase "alex" still matches the friend, so name lookup ignores case.
            Assert.Equal("already_friends", Word(await steve.FriendAction("send", "alex", default)));
            Assert.Equal("not_found", Word(await steve.FriendAction("send", "Nobody", default)));
            // Joining a friend's server needs this account in the game first.
            Assert.Equal("game_required", Word(await steve.FriendAction("join", "Alex", default)));
            // RequestJoin reports the same refusal as false instead of throwing.
            Assert.False(await steve.RequestJoin("Alex"));

            // Pinned first, then in the game, then in the client, then by name; pins are kept on this machine.
            steve.TogglePreference("luna", true);
            (string, bool, bool)[] people = [("Cem", false, false), ("Ada", false, true), ("Ekin", true, false), ("Luna", false, false), ("Bora", false, false)];
            // The two flag selectors are in-game and then in-client, as Ekin (true, false) ranking
            // above Ada (false, true) shows.
            Assert.Equal(["Luna", "Ekin", "Ada", "Bora", "Cem"], steve.OrderFriends(people, p => p.Item1, p => p.Item2, p => p.Item3).Select(p => p.Item1));
            await using (var again = new ChatClient(await Stand.SignIn())) Assert.True(again.Preferences.Pinned("Luna"));

            // Removal by either side ends the friendship for both, so Steve's refreshed list is
            // empty.
            Assert.Equal("done", Word(await alex.FriendAction("remove", "Steve", default)));
            await steve.Refresh();
            Assert.Empty(steve.Friends.Friends);
        }
        finally { await steve.FriendAction("remove", "Alex", default); }
    }

    [Fact]
    public async Task FriendSettingsSavedAndReadBack()
    {
        Stand.NewRoot();
        await using var luna = new ChatClient(await Stand.SignIn("Luna", "luna-pass"));
        await using var steve = new ChatClient(await Stand.SignIn());
        try
        {
            // Only three keys are sent, yet the read-back lists all six settings in the server's
            // order, with the unsent ones still true.
            await luna.SaveFriendSettings(new Dictionary<string, bool> { ["requests"] = false, ["notifications"] = false, ["joins"] = false });
            Assert.Equal(["requests:False", "online:True", "messages:True", "jump:True", "notifications:False", "joins:False"],
                luna.Friends!.Settings.Select(s => $"{s.Key}:{s.Enabled}"));
            // With requests turned off, Steve's request is refused with a status of its own
            // instead of "done".
            Assert.Equal("requests_disabled", Word(await steve.FriendAction("send", "Luna", default)));
            // A key the server does not know is not saved.
            await Assert.ThrowsAsync<InvalidOperationException>(() => luna.SaveFriendSettings(new Dictionary<string, bool> { ["colour"] = true }));
        }
        finally { await luna.SaveFriendSettings(new Dictionary<string, bool> { ["requests"] = true, ["notifications"] = true, ["joins"] = true }); }
    }

    [Fact]
    public async Task MessageSentAndReadOnTheOtherSide()
    {
        Stand.NewRoot();
        await using var steve = new ChatClient(await Stand.SignIn());
        await using var luna = new ChatClient(await Stand.SignIn("Luna", "luna-pass"));
        await Befriend(steve, "Steve", luna, "Luna");
        try
        {
            await steve.Open("Luna");
            // The sender's own side of a conversation never counts as unread.
            Assert.Equal(0, steve.Conversations.Single(c => c.Name == "Luna").Unread);
            // Luna's own polling brings the message in and raises Changed.
            var arrived = new TaskCompletionSource();
            // Changed may fire many times while polling, so TrySetResult ignores every call after
            // the first unread message arrives.
            luna.Changed += () => { if (luna.Conversations.Any(c => c.Name == "Steve" && c.Unread == 1)) arrived.TrySetResult(); };
            // Start begins Luna's polling; without it Changed would never fire and the wait would
            // time out.
            luna.Start();
            await steve.SendTyping("Luna");
            var sent = await steve.Send("Luna", "SMP'de buluşalım mı?");
            // WaitAsync makes a lost message fail the test after 15 seconds instead of hanging it.
            await arrived.Task.WaitAsync(TimeSpan.FromSeconds(15));
            var conversation = luna.Conversations.Single(c => c.Name == "Steve");
            Assert.Equal("SMP'de buluşalım mı?", conversation.LastText);
            var history = await luna.History("Steve");
            // The returned message and the newest history entry must be equal values, so the
            // server kept what Send reported.
            Assert.Equal(sent, history[^1]);
            Assert.Equal(("Steve", "Luna"), (sent.Sender, sent.Recipient));
            // Marking up to the highest id clears the unread count.
            await luna.MarkRead(conversation.Peer, history.Max(m => m.Id), default);
            Assert.Equal(0, luna.Conversations.Single(c => c.Name == "Steve").Unread);

            // The draft stays with the friend on this machine.
            steve.SaveDraft("Luna", "yarın da gel");
            await using var again = new ChatClient(await Stand.SignIn());
            // A new client for the same account finds the draft under "luna" despite the case, and
            // null for a friend without one.
            Assert.Equal(("yarın da gel", null), (again.Draft("luna"), again.Draft("Alex")));
        }
        finally { await steve.FriendAction("remove", "Luna", default); }
    }

    [Fact]
    public async Task ResendStoresOnceAndPagingStopsAtTheFirstMessage()
    {
        Stand.NewRoot();
        await using var alex = new ChatClient(await Stand.SignIn("Alex", "alex-pass"));
        await using var luna = new ChatClient(await Stand.SignIn("Luna", "luna-pass"));
        await Befriend(alex, "Alex", luna, "Luna");
        try
        {
            var first = await alex.Send("Luna", "1", "same-request");
            // Resending with the same request id returns the same stored message instead of a
            // second copy.
            Assert.Equal(first, await alex.Send("Luna", "1", "same-request"));
            for (var i = 2; i <= 51; i++) await alex.Send("Luna", i.ToString());
            // Traced: 51 messages, "1" to "51"; a page holds the newest 50, so it runs from "2" to
            // "51" and leaves "1" for the page before.
            var page = await luna.History("Alex");
            Assert.Equal((50, "2", "51"), (page.Length, page[0].Text, page[^1].Text));
            // Other tests may have talked in this pair before: the page before holds the first message last.
            var older = await luna.History("Alex", page[0].Id);
            Assert.Equal(first, older[^1]);
            // Before the very first message nothing remains, so paging stops with an empty array.
            Assert.Empty(await luna.History("Alex", older[0].Id));

            // Once the friendship ends, messages are refused.
            Assert.Equal("done", Word(await luna.FriendAction("remove", "Alex", default)));
            // The server's refusal text arrives as the HttpRequestException message.
            var refused = await Assert.ThrowsAsync<HttpRequestException>(() => alex.Send("Luna", "hâlâ orada mısın?"));
            Assert.Equal("Yalnızca arkadaşlarına mesaj gönderebilirsin.", refused.Message);
        }
        finally { await alex.FriendAction("remove", "Luna", default); }
    }

    [Fact]
    public async Task RefusedSessionRaisesExpired()
    {
        Stand.NewRoot();
        var reply = await new AuthService().Login("Alex", "alex-pass");
        // A session is built directly from the login reply, without the sign-in helper, so its
        // Expired and Refreshed hooks are watched alone.
        var session = SocialSession.Separate(reply!);
        var (expired, refresh) = (0, reply!.RefreshToken);
        session.Expired += () => expired++;
        session.Refreshed = (_, token) => refresh = token;
        await using var chat = new ChatClient(session);
        await chat.Refresh();
        Assert.NotNull(chat.Friends);
        // Signed out on the server: the access token is refused, and so is its refresh.
        await AuthService.Logout(await session.Get(default), refresh);
        await chat.Refresh();
        Assert.Equal((1, false, "Oturumun sona erdi."), (expired, session.Available, chat.Status));
    }
}
