/*
 * Sets up the Avalonia app: Initialize forces the dark variant, adds a Fluent theme with a custom
 * dark accent and then layers extra styles, and a desktop lifetime gets a new MainWindow once the
 * framework finishes.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;

namespace ValvoRo.CrossPlatform;

public sealed class App : Application
{
    public override void Initialize()
    {
        Name = "ValvoRo Client";
        RequestedThemeVariant = ThemeVariant.Dark;
        var fluentTheme = new FluentTheme
        {
            Palettes =
            {
                [ThemeVariant.Dark] = new ColorPaletteResources { Accent = MacPalette.Parse("#58C69D") }
            }
        };
        Styles.Add(fluentTheme);
        // Added after the Fluent theme so these styles can override it.
        ValvoRoControlTheme.Apply(this);
        MainWindow.ApplyStyles(Styles);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Other lifetimes get no window here.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = new MainWindow();
        }

        base.OnFrameworkInitializationCompleted();
    }
}
