using System.Security.Cryptography;
using System.Text;
using MimeRen.Services;

namespace ValvoRo.Tests;

/// <summary>Sign-in, the session, the profile and device enrollment against the stand-in ValvoRo API.</summary>
public class AccountTests
{
    [Fact]
    public async Task SignInRefreshAndExpiry()
    {
        Stand.NewRoot();
        var wrong = await new AuthService(true).Login("Steve", "nope");
        Assert.Equal((false, 401, "Kullanıcı adı veya parola hatalı."), (wrong!.Success, wrong.StatusCode, wrong.Message));

        // Signing in as lowercase "steve" yields "Steve", so the username comes from the server's
        // reply and not from what was typed.
        var session = await Stand.SignIn("steve");
        Assert.Equal("Steve", session.Username);
        Assert.Equal(DeviceEnrollment.ValvoRoAccessToken, await session.Get(default));
        string? rotated = null; var expired = 0;
        session.Refreshed = (_, token) => rotated = token;
        session.Expired += () => expired++;
        var first = await session.Get(default);
        session.Invalidate();
        Assert.NotEqual(first, await session.Get(default));
        Assert.Equal(DeviceEnrollment.ValvoRoRefreshToken, rotated);

        // A refresh token revoked on the server ends the session at the next refresh.
        await AuthService.Logout(await session.Get(default), rotated);
        // After Revoke, the forced refresh finds no session, gets 401, and Get throws; Expired
        // must fire exactly once and Available turns false.
        session.Invalidate();
        await Assert.ThrowsAsync<InvalidOperationException>(() => session.Get(default));
        Assert.Equal((1, false), (expired, session.Available));
    }

    [Fact]
    public async Task ProfileOfTheSignedInAccount()
    {
        Stand.NewRoot();
        var profile = await PlayerProfile.Read(await Stand.SignIn("Alex", "alex-pass"), default);
        Assert.Equal(("ready", "Alex"), (profile!.Status, profile.Profile!.Username));
        Assert.False(string.IsNullOrWhiteSpace(profile.Profile.Rank!.Name));
    }

    [Fact]
    public async Task EnrollmentRefreshesOnceAndKeepsItsKey()
    {
        Stand.NewRoot();
        await Stand.SignIn("Luna", "luna-pass");
        // A stale access token gets one refresh-and-retry with the stored refresh token.
        var refresh = DeviceEnrollment.ValvoRoRefreshToken;
        DeviceEnrollment.ValvoRoAccessToken = "stale";
        await DeviceEnrollment.EnsureAsync("Luna", null);
        Assert.NotEqual(refresh, DeviceEnrollment.ValvoRoRefreshToken);
        var key = File.ReadAllText(ClientConfiguration.DeviceKeyFile);
        Assert.Matches("^[a-f0-9]{64}$", key);
        // A second call with "luna" in lowercase must reuse the enrollment and leave the key file
        // unchanged.
        await DeviceEnrollment.EnsureAsync("luna", null);
        Assert.Equal(key, File.ReadAllText(ClientConfiguration.DeviceKeyFile));

        // The same installation id with another key is refused by the server.
        var record = Path.Combine(ClientConfiguration.PrivateDirectory, "devices", Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes("valvoro:luna"))) + ".json");
        var stored = PrivateFiles.Unprotect(File.ReadAllText(record));
        PrivateFiles.Write(record, PrivateFiles.Protect(stored.Replace(key, new string('0', 64))));
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => DeviceEnrollment.EnsureAsync("Luna", null));
        Assert.StartsWith("Cihaz kaydı eşleşmedi", error.Message);

        // With both tokens unusable, the retry's refresh fails too, and the error names the failed
        // refresh rather than the enrollment.
        DeviceEnrollment.ValvoRoAccessToken = "stale"; DeviceEnrollment.ValvoRoRefreshToken = "revoked";
        error = await Assert.ThrowsAsync<InvalidOperationException>(() => DeviceEnrollment.EnsureAsync("Luna", null));
        Assert.StartsWith("Oturumunuz yenilenemedi", error.Message);
    }
}
