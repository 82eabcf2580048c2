using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace ValvoRo.CrossPlatform;

/// <summary>
/// Pictures shipped with the program under Assets/, named by their path there.
/// </summary>
static class ModAssets
{
    public static Bitmap Image(string path)
    {
        using var stream = AssetLoader.Open(new Uri("avares://ValvoRo.CrossPlatform/Assets/" + path));
        return new Bitmap(stream);
    }
}
