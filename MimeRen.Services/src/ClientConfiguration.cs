namespace MimeRen.Services;

/// <summary>Where the launcher keeps its files and which servers it talks to.</summary>
public static class ClientConfiguration
{
    public static string Root { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValvoRo");
    public static Uri Origin { get; } = new("https://api.valvoro.example");
    public static string GameDirectory => Path.Combine(Root, "minecraft");
    public static string PrivateDirectory => Path.Combine(Root, "private");
    /// <summary>Read by the game's ValvoRo mod, so it sits in the game's config folder.</summary>
    public static string DeviceKeyFile => Path.Combine(GameDirectory, "config", "valvoro", "device.key");
    /// <summary>The game server's address; VALVORO_GAME_HOST points runs at another machine.</summary>
    public static string GameHost => Environment.GetEnvironmentVariable("VALVORO_GAME_HOST") is { Length: > 0 } host ? host : "203.0.113.10";
    /// <summary>The key Mac releases are signed with: ECDSA P-256, SubjectPublicKeyInfo in base64.</summary>
    public const string PublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEXu3eN0VeRz/MYDLecL3UE963nwZV60HqWv1VWe+BjC3Cyv71g02HcD7iUwlJucrCTfAgxWvh+xQrH42PehTLZg==";
}
