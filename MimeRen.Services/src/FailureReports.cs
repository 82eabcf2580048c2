namespace MimeRen.Services;

/// <summary>Writes a failure report under Root; its code is what the user gives support.</summary>
public static class FailureReports
{
    public static string Record(string area, Exception exception)
    {
        var code = DateTime.UtcNow.ToString("yyyyMMdd") + "-" + Guid.NewGuid().ToString("N")[..8].ToUpperInvariant();
        try { PrivateFiles.Write(Path.Combine(ClientConfiguration.Root, "reports", code + ".txt"), $"{DateTimeOffset.UtcNow:O}\n{area}\n{exception}\n"); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        return code;
    }
}
