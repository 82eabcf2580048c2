namespace MimeRen.Services;

/// <summary>Account-facing presentation helpers free of Avalonia controls, so the rank secondary-line formatting is directly
/// testable without an application instance. The honest fourth state ("Süre bilgisi bulunmuyor") comes from a known cause only: the
/// server couldn't read the rank's durations (it ships a null expiry with <c>DurationKnown=false</c>) — never invented from a missing
/// or zero expiry.</summary>
public static class ProfilePresentation
{
    /// <param name="known">true when duration data was readable; false for the explicit "Süre bilgisi bulunmuyor" state.</param>
    /// <param name="expiry">server expiry in UNIX milliseconds, null for a permanent rank.</param>
    /// <param name="now">"now"; passed in on each call, so tests can set the time.</param>
    public static string Remaining(bool known, long? expiry, DateTimeOffset now)
    {
        // Checked first, so an unknown duration with a null expiry is never shown as permanent.
        if (!known) return "Süre bilgisi bulunmuyor";
        if (expiry is null) return "Süresiz";
        var left = DateTimeOffset.FromUnixTimeMilliseconds(expiry.Value) - now;
        if (left <= TimeSpan.Zero) return "Süresi doldu";
        // Each unit rounds up: 25 hours left gives 2 gün, 90 minutes gives 2 saat; under one
        // minute falls to the last message.
        if (left.TotalDays >= 1) return $"{(int)Math.Ceiling(left.TotalDays)} gün kaldı";
        if (left.TotalHours >= 1) return $"{(int)Math.Ceiling(left.TotalHours)} saat kaldı";
        return left.TotalMinutes >= 1 ? $"{(int)Math.Ceiling(left.TotalMinutes)} dakika kaldı" : "1 dakikadan az kaldı";
    }
}
