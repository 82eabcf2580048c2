/*
 * Builds the friend-settings side panel as an overlay that opens and closes through the same call,
 * plus the navigation buttons and their icons. FriendSettings relies on the friendSettingsOpen
 * flag: the ×, Escape and backdrop handlers all call it again to close. Each toggle saves through
 * chat.SaveFriendSettings and then rebuilds the panel. refreshFriendSettings copies
 * chat.Friends.Settings onto the open panel's switches on the UI thread. Nav chooses a PNG asset
 * or a vector icon from the design flags and records each button in navigation by key.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Transformation;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using MimeRen.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace ValvoRo.CrossPlatform;

public sealed partial class MainWindow : Window
{
    private void FriendSettings()
    {
        // Only one panel may exist at a time, and the page body stays disabled while it is shown;
        // called again (×, Escape, the backdrop) it closes the panel.
        if (friendSettingsOpen) { CloseFriendSettings(true); return; }
        friendSettingsOpen = true;
        body.IsEnabled = false;

        // A translucent backdrop over the whole page, hosted in pageOverlays, holds the panel.
        var overlay = new Grid { Background = Brush("#66070D10") };
        pageOverlays.Children.Add(overlay);
        overlay.PointerPressed += (_, e) =>
        {
            // Presses that bubble up from inside the panel have another Source, so only a click on
            // the bare backdrop closes it.
            if (e.Source == overlay) FriendSettings();
        };

        var panel = new Border
        {
            Width = 400,
            HorizontalAlignment = HorizontalAlignment.Right,
            Background = Brush("#111B20"),
            BorderBrush = Brush("#2E4346"),
            BorderThickness = new(1),
            CornerRadius = new(18),
            Padding = new(26)
        };
        overlay.Children.Add(panel);

        // The three rows are the header, the scrolling list of switches, and the footer note.
        var content = new Grid { RowDefinitions = new("Auto,*,Auto"), RowSpacing = 16 };
        panel.Child = content;
        var header = Stack();
        header.Spacing = 10;
        var title = new Grid { ColumnDefinitions = new("*,Auto") };
        title.Children.Add(Text("Arkadaşlık ayarları", 22, "#FFFFFF"));
        var close = Button("×", FriendSettings);
        close.Width = 30;
        close.Height = 30;
        close.Padding = new(0);
        close.FontSize = 22;
        close.Classes.Add("quiet");
        Grid.SetColumn(close, 1);
        title.Children.Add(close);
        header.Children.Add(title);
        header.Children.Add(Text("Kimlerle, nasıl bağlantıda kalacağını seç.", 12, "#98AFB7"));
        // Starts empty and is reused for loading and save status.
        var message = Text("", 12, "#7ADCB2");
        header.Children.Add(message);
        content.Children.Add(header);

        // Keyed by setting key so refreshFriendSettings can find each toggle later.
        var switches = new Dictionary<string, ToggleSwitch>();
        var rows = Stack();
        rows.Spacing = 20;
        // When chat, Friends or Settings is null, every toggle gets IsChecked null and stays
        // disabled.
        var values = chat?.Friends?.Settings;
        if (values is null) message.Text = "Ayarlar sunucudan bekleniyor.";
        foreach (var (key, label, detail) in new[]
        {
            ("requests", "Arkadaşlık istekleri", "Diğer oyuncular sana arkadaşlık isteği gönderebilsin."),
            ("online", "Çevrim içi durum", "Arkadaşların çevrim içi olduğunu görebilsin."),
            ("messages", "Özel mesajlar", "Arkadaşların sana özel mesaj gönderebilsin."),
            ("jump", "Yanıma gelme", "Arkadaşların bulunduğun sunucuya yanına gelebilsin."),
            ("notifications", "Giriş ve çıkış bildirimleri", "Oyun içindeyken arkadaşlarının giriş ve çıkış bildirimlerini gör.")
        })
        {
            // Section headings go before the first row of each group: "requests" opens privacy,
            // "notifications" opens notifications.
            if (key == "requests" || key == "notifications") rows.Children.Add(Text(key == "requests" ? "GİZLİLİK" : "BİLDİRİMLER", 10, "#81999E"));
            // A key missing from the server list yields null, giving an indeterminate, disabled
            // toggle. With duplicate keys the first one wins.
            var setting = values?.FirstOrDefault(value => value.Key == key);
            var row = new Grid { ColumnDefinitions = new("*,Auto"), ColumnSpacing = 12 };
            var copy = Stack();
            copy.Spacing = 8;
            copy.Children.Add(Text(label, 13, "#FFFFFF"));
            copy.Children.Add(Text(detail, 12, "#98AFB7"));
            row.Children.Add(copy);
            // Editable must be exactly true, so null counts as not editable.
            var toggle = new ToggleSwitch { IsChecked = setting?.Enabled, IsEnabled = setting?.Editable == true, VerticalAlignment = VerticalAlignment.Top };
            Grid.SetColumn(toggle, 1);
            row.Children.Add(toggle);
            switches[key] = toggle;
            toggle.Click += async (_, _) =>
            {
                if (chat is null) return;
                // Disabled while the save is awaited, so a second click cannot send another
                // request.
                toggle.IsEnabled = false;
                message.Text = "Ayar kaydediliyor…";
                try
                {
                    var changes = new Dictionary<string, bool> { [key] = toggle.IsChecked == true };
                    // Notifications also sets "joins" to the same value; turning it off sends
                    // notifications=false and joins=false.
                    if (key == "notifications") changes["joins"] = toggle.IsChecked == true;
                    await chat.SaveFriendSettings(changes);
                    message.Text = "Ayar kaydedildi.";
                    refreshFriendSettings?.Invoke();
                    // These two toggle calls close the panel and build a new one from the current
                    // settings.
                    FriendSettings();
                    FriendSettings();
                }
                catch
                {
                    message.Text = "Ayar şu an kaydedilemiyor.";
                    // The toggle keeps the state the user flipped it to, even though the save
                    // failed.
                    toggle.IsEnabled = true;
                }
            };
            rows.Children.Add(row);
            rows.Children.Add(new Border { Height = 1, Background = Brush("#293A40") });
        }
        // Replaced each time the panel opens, so it updates only this panel's switches. Post lets
        // callers on any thread use it. Settings without a matching switch are skipped.
        refreshFriendSettings = () => Dispatcher.UIThread.Post(() =>
        {
            var values = chat?.Friends?.Settings;
            if (values is null) return;
            foreach (var setting in values)
                if (switches.TryGetValue(setting.Key, out var toggle))
                {
                    toggle.IsChecked = setting.Enabled;
                    toggle.IsEnabled = setting.Editable;
                }
        });
        var scroll = new ScrollViewer { Content = rows };
        Grid.SetRow(scroll, 1);
        content.Children.Add(scroll);
        var note = Text("Değişiklikler ValvoRo sunucusundaki arkadaşlık hesabına kaydedilir.", 11, "#98AFB7");
        Grid.SetRow(note, 2);
        content.Children.Add(note);
        // Escape works only while focus is inside the overlay, which close.Focus() below sets up.
        overlay.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) FriendSettings();
        };
        close.Focus();
    }

    private Button Nav(string label, string key, Action action)
    {
        var button = Button(label, action);
        button.Classes.Add("nav");
        // In the Mac design every key gets a vector icon. Otherwise the five listed keys use PNG
        // assets and any other key, such as "friends", falls back to a vector icon.
        var icon = MacDesign ? null : key switch
        {
            "home" => "ev.png",
            "discover" => "modlar.png",
            "store" => "magaza.png",
            "updates" => "guncelleme-notları.png",
            "settings" => "ayarlar.png",
            _ => null
        };
        var content = Row();
        content.Spacing = 12;
        if (MacDesign)
            content.Children.Add(NavigationIcon(key));
        else if (icon is not null)
        {
            var logo = Asset(icon);
            logo.Width = 19;
            logo.Height = 19;
            logo.Stretch = Stretch.Uniform;
            content.Children.Add(logo);
        }
        else content.Children.Add(NavigationIcon(key));
        // The label text drops the " ↗" suffix.
        content.Children.Add(new TextBlock
        {
            Text = label.Replace(" ↗", ""),
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center
        });
        button.Content = content;
        if (GlassDesign) button.CornerRadius = new(14);
        // Mac design buttons are 38 high; all others are 48.
        button.Height = MacDesign ? 38 : 48;
        button.Padding = new(12, 0);
        // A later button with the same key replaces the earlier entry.
        navigation[key] = button;
        return button;
    }

    private static Control NavigationIcon(string key)
    {
        // Path data drawn on a 24-unit grid; keys not listed get the last shape.
        var data = key switch
        {
            "home" => "M3 10 L12 3 L21 10 M5 9 L5 21 L10 21 L10 14 L14 14 L14 21 L19 21 L19 9",
            "friends" => "M16 21 L16 18 C16 14 4 14 4 18 L4 21 M10 11 A4 4 0 1 0 10 3 A4 4 0 1 0 10 11 M18 4 A3 3 0 0 1 18 10 M20 14 C23 15 23 17 23 20",
            "discover" => "M5 4 L19 4 L19 20 L5 20 Z M9 8 L15 8 M9 12 L15 12 M9 16 L13 16",
            "updates" => "M5 3 L16 3 L20 7 L20 21 L5 21 Z M9 10 L16 10 M9 14 L16 14 M9 18 L13 18",
            "settings" => "M3 6 L21 6 M3 12 L21 12 M3 18 L21 18 M8 3 L8 9 M16 9 L16 15 M10 15 L10 21",
            _ => "M3 4 L6 4 L9 17 L19 17 L22 8 L7 8 M10 21 L10 22 M18 21 L18 22"
        };
        // Stretch.Uniform scales the 24-unit path into the 17×17 box without distortion.
        return new Avalonia.Controls.Shapes.Path { Data = Geometry.Parse(data), Stroke = Brush("#91ABA9"), StrokeThickness = 1.6, Width = 17, Height = 17, Stretch = Stretch.Uniform };
    }
    /// <summary>
    /// Limits text to the given number of lines and ends cut text with an ellipsis at a character
    /// boundary.
    /// </summary>
    private static TextBlock Clamped(string value, int size, int lines, string color = "#91A6AD")
    {
        var text = Text(value, size, color);
        text.MaxLines = lines;
        text.TextTrimming = TextTrimming.CharacterEllipsis;
        return text;
    }
}
