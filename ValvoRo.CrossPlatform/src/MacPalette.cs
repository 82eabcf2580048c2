using System;
using Avalonia.Media;

namespace ValvoRo.CrossPlatform;

/// <summary>Keeps the fixed black/mint palette on Linux/Windows, but uses a monochrome scheme on macOS.</summary>
internal static class MacPalette
{
    public static Color Parse(string hex)
    {
        // Invalid input throws here on every system, not only on macOS.
        var color = Color.Parse(hex);
        if (!OperatingSystem.IsMacOS()) return color;
        // The lookup ignores case, but the alpha prefix must match exactly, as in the eight-digit
        // key.
        var key = hex.ToUpperInvariant();
        // Known accent and background values map to fixed grays; every other colour is converted to gray by its luminance.
        var mapped = key is "#59C697" or "#58C69D" ? "#D9DCE2" : key is "#6ACEA1" ? "#EEF0F4" : key is "#081E14" or "#0C2219" ? "#17181B" : key is "#2E725A" ? "#55585F" : key is "#263831" or "#88406152" ? "#70494C53" : key is "#79D3AA" ? "#F0F1F4" : null;
        if (mapped != null) return Color.Parse(mapped);
        // Preserve the semantic red used for delete and error states; make every mint/background/chrome colour monochrome.
        if (color.R > color.G * 1.2 && color.R > color.B * 1.2) return color;
        // For example, (100, 200, 150) gives 175, so the result is (175, 175, 177). Alpha is kept
        // and blue is capped at 255.
        var luminance = (byte)Math.Clamp(Math.Round(color.R * .2126 + color.G * .7152 + color.B * .0722), 0, 255);
        return Color.FromArgb(color.A, luminance, luminance, (byte)Math.Min(255, luminance + 2));
    }
}
