namespace MimeRen.Services;

/// <summary>An account the holder chose to stay signed in as.</summary>
public sealed record RememberedAccount(string Username, string RefreshToken);
