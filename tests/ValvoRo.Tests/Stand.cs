using MimeRen.Services;

// ClientConfiguration.Root and the session tokens are process-wide, so test classes run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValvoRo.Tests;

/// <summary>What the tests share: a fresh configuration root, and a sign-in at the stand-in servers that tests/run.sh started.</summary>
static class Stand
{
    public static string NewRoot()
    {
        var root = Path.Combine(Path.GetTempPath(), "valvoro-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        ClientConfiguration.Root = root;
        return root;
    }

    public static async Task<SocialSession> SignIn(string user = "Steve", string password = "steve-pass")
    {
        var reply = await new AuthService().Login(user, password);
        Assert.True(reply is { Success: true }, reply?.Message);
        return SocialSession.Separate(reply!);
    }
}
