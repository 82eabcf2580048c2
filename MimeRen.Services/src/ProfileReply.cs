namespace MimeRen.Services;

/// <summary>The profile endpoint's reply; Profile is checked by PlayerProfile only when Status is "ready".</summary>
public sealed record ProfileReply(string Status, ProfileReply.Account? Profile)
{
    public sealed record Account(string Username, string? SkinTexture, Rank? Rank);
    /// <summary>ExpiresAt is in UNIX milliseconds, null for a permanent rank.</summary>
    public sealed record Rank(string Name, string? FormattedName, long? ExpiresAt, bool DurationKnown);
}
