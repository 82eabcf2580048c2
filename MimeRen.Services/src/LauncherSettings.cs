/*
 * Reads and writes the launcher settings as settings.json under ClientConfiguration.Root, passing
 * values through Validate on both load and save so out-of-range input is corrected.
 */
using System;
using System.IO;
using System.Text.Json;

namespace MimeRen.Services;

/// <summary>Launcher settings: JVM memory, window resolution and UI preferences. Persisted as JSON.</summary>
public sealed record LauncherSettings(
    int MemoryMb = 4096, int Width = 1280, int Height = 720, bool Fullscreen = false,
    bool HideOnLaunch = false,
    bool ReducedMotion = false,
    string FriendLayout = "cards",
    bool AutoConnect = true)
{
    static string PathName => Path.Combine(ClientConfiguration.Root, "settings.json");

    public static LauncherSettings Load()
    {
        try
        {
            // Files over 16 KiB are not read and give defaults; a missing file throws
            // FileNotFoundException, an IOException, which is caught below.
            if (new FileInfo(PathName).Length > 16 * 1024)
                return new LauncherSettings();
            // JSON "null" deserializes to null and falls back to defaults.
            return Validate(JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(PathName)) ?? new LauncherSettings());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or ArgumentException)
        {
            return new LauncherSettings();
        }
    }

    /// <summary>
    /// Clamps to ranges, e.g. MemoryMb 1024 becomes 2048; any FriendLayout except "list", null
    /// included, becomes "cards".
    /// </summary>
    public static LauncherSettings Validate(LauncherSettings s) => s with
    {
        MemoryMb = Math.Clamp(s.MemoryMb, 2048, 16384),
        Width = Math.Clamp(s.Width, 640, 7680),
        Height = Math.Clamp(s.Height, 480, 4320),
        FriendLayout = s.FriendLayout == "list" ? "list" : "cards"
    };
    public void Save() => PrivateFiles.Write(PathName, JsonSerializer.Serialize(Validate(this)));
}
