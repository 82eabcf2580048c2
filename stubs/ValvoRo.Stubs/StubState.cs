// Shared state of all stand-in servers (no real server of its own): the accounts from accounts.json,
// the sign-in tokens the ValvoRo API hands out, device enrollments, the data folder and the local CA.
// Every area gets the same instance through Map(app, state).
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ValvoRo.Stubs;

/// <summary>Host names the areas answer on (the names the product code already uses).</summary>
public static class Hosts
{
    public const string Api = "api.valvoro.example";
    public const string Portal = "portal.example";
    public const string Textures = "textures.minecraft.net";
}

public sealed record Rank(string Name, string? FormattedName, DateTimeOffset? ExpiresAt);
public sealed record SkinColours(string Skin, string Hair, string Eyes, string Shirt, string Pants);

public sealed class Account
{
    public required string Username { get; init; }
    public required string Password { get; init; }
    public required string GameUsername { get; init; }
    public Rank? Rank { get; init; }
    public required SkinColours Skin { get; init; }
    byte[]? skinPng;
    /// <summary>The account's 64x64 skin, drawn from its colours.</summary>
    public byte[] SkinPng => skinPng ??= SkinTextures.Draw(Skin);
    /// <summary>Texture id: SHA-256 of the skin PNG, as the texture host names files by content.</summary>
    public string SkinTexture => Convert.ToHexStringLower(SHA256.HashData(SkinPng));
    /// <summary>The game's offline-mode UUID of the game name (MD5 of "OfflinePlayer:name", version 3).</summary>
    public Guid Uuid
    {
        get
        {
            var hash = MD5.HashData(Encoding.UTF8.GetBytes("OfflinePlayer:" + GameUsername));
            hash[6] = (byte)(hash[6] & 0x0f | 0x30); hash[8] = (byte)(hash[8] & 0x3f | 0x80);
            return new Guid(hash, bigEndian: true);
        }
    }
}

/// <summary>A sign-in: the tokens handed to the client and the account they belong to.</summary>
public sealed record Session(Account Account, string AccessToken, string RefreshToken, int ExpiresIn);
public sealed record Device(string Provider, Guid InstallationId, string KeyHash);

public sealed class StubState
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    sealed record Grant(Account Account, DateTimeOffset Expires);
    readonly Lock gate = new();
    readonly Dictionary<string, Grant> access = [];
    readonly Dictionary<string, Account> refresh = [];
    readonly Dictionary<Account, List<Device>> devices = [];

    public string DataDirectory { get; }
    public IReadOnlyList<Account> Accounts { get; }
    public CertificateAuthority Certificates { get; }
    /// <summary>Access-token lifetime: VALVORO_STUB_TOKEN_SECONDS, default 900.</summary>
    public int TokenSeconds { get; } = int.TryParse(Environment.GetEnvironmentVariable("VALVORO_STUB_TOKEN_SECONDS"), out var s) && s > 0 ? s : 900;

    public StubState(string dataDirectory)
    {
        DataDirectory = dataDirectory;
        Accounts = ReadData<Account[]>("accounts.json");
        Certificates = new CertificateAuthority(dataDirectory);
    }

    /// <summary>Reads a seed file: the data folder's copy if there is one, else the one shipped beside the program.</summary>
    public T ReadData<T>(string name)
    {
        var path = Path.Combine(DataDirectory, name);
        if (!File.Exists(path)) path = Path.Combine(AppContext.BaseDirectory, name);
        return JsonSerializer.Deserialize<T>(File.ReadAllText(path), Json) ?? throw new InvalidDataException(name);
    }

    /// <summary>The account of that sign-in name (case-insensitive), or null.</summary>
    public Account? FindAccount(string? username) =>
        Accounts.FirstOrDefault(a => string.Equals(a.Username, username, StringComparison.OrdinalIgnoreCase));

    /// <summary>The token of an "Authorization: Bearer ..." header, or null.</summary>
    public static string? Bearer(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : null;
    }

    /// <summary>The account a live (issued, unexpired, unrevoked) access token belongs to, or null.</summary>
    public Account? Account(string? bearer)
    {
        if (bearer is null) return null;
        lock (gate)
        {
            if (!access.TryGetValue(bearer, out var grant)) return null;
            if (grant.Expires > DateTimeOffset.UtcNow) return grant.Account;
            access.Remove(bearer);
            return null;
        }
    }

    public Account? Account(HttpRequest request) => Account(Bearer(request));

    /// <summary>New access and refresh tokens for the account.</summary>
    public Session Issue(Account account)
    {
        var session = new Session(account, NewToken(), NewToken(), TokenSeconds);
        lock (gate)
        {
            access[session.AccessToken] = new(account, DateTimeOffset.UtcNow.AddSeconds(TokenSeconds));
            refresh[session.RefreshToken] = account;
        }
        return session;
    }

    /// <summary>Spends a refresh token and issues a new pair; null if the token is unknown or already used.</summary>
    public Session? Rotate(string? refreshToken)
    {
        Account? account;
        lock (gate) if (refreshToken is null || !refresh.Remove(refreshToken, out account)) return null;
        return Issue(account);
    }

    /// <summary>Revokes the live access token and, if it is the same account's, the refresh token. False if the bearer is not live.</summary>
    public bool Revoke(string? bearer, string? refreshToken)
    {
        var account = Account(bearer);
        if (account is null) return false;
        lock (gate)
        {
            access.Remove(bearer!);
            if (refreshToken is not null && refresh.TryGetValue(refreshToken, out var owner) && owner == account) refresh.Remove(refreshToken);
        }
        return true;
    }

    /// <summary>Records a device key for the account. False when the installation is already enrolled with another key.</summary>
    public bool Enroll(Account account, Device device)
    {
        lock (gate)
        {
            if (!devices.TryGetValue(account, out var list)) devices[account] = list = [];
            var known = list.FirstOrDefault(d => d.InstallationId == device.InstallationId);
            if (known is not null) return known.KeyHash == device.KeyHash;
            list.Add(device);
            return true;
        }
    }

    /// <summary>The devices enrolled for the account so far.</summary>
    public Device[] Devices(Account account)
    {
        lock (gate) return devices.TryGetValue(account, out var list) ? [.. list] : [];
    }

    static string NewToken() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
}
