/*
 * Builds the window's look in code. ApplyStyles appends selector-based styles for text boxes,
 * context menus, expanders and buttons to a given Styles collection. The static factories below it
 * create the text, rows, stacks, inputs and labelled fields that settings layouts are made from.
 * Styles reach controls through class names, such as the theme class an Input box may carry or the
 * expander-header class the expander template puts on its header. A later style overrides an
 * earlier one that sets the same property on the same control, so the order of the Add calls
 * matters. MacDesign swaps a few brushes and adds two button rules at the end.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using MimeRen.Services;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Text.Json;

namespace ValvoRo.CrossPlatform;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Only appends to target, so calling it twice on one collection adds every style a second
    /// time.
    /// </summary>
    internal static void ApplyStyles(Styles target)
    {
        target.Add(new Style(s => s.OfType<TextBox>())
        {
            Setters =
            {
                new Setter(TextBox.FontSizeProperty, 13.0),
                new Setter(TextBox.CornerRadiusProperty, new CornerRadius(9)),
                new Setter(TextBox.ForegroundProperty, Brush("#DCE7E7")),
                new Setter(TextBox.PaddingProperty, new Thickness(12, 9))
            }
        });
        target.Add(new Style(s => s.OfType<ContextMenu>())
        {
            Setters =
            {
                new Setter(ContextMenu.BackgroundProperty, Brush("#E618252B")),
                new Setter(ContextMenu.CornerRadiusProperty, new CornerRadius(12)),
                new Setter(ContextMenu.BorderBrushProperty, Brush("#526A706D")),
                new Setter(ContextMenu.BorderThicknessProperty, new Thickness(1))
            }
        });
        // Reaches into the TextBox template and styles its Border for chat-draft boxes. Under
        // MacDesign the border is transparent; otherwise it gets a solid fill.
        target.Add(new Style(s => s.OfType<TextBox>().Class("chat-draft").Template().OfType<Border>())
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, MacDesign ? Brushes.Transparent : Brush("#17242B")),
                new Setter(Border.BorderThicknessProperty, new Thickness(0))
            }
        });
        // Repeats the same setters under :focus, so a chat draft looks the same with or without
        // focus.
        target.Add(new Style(s => s.OfType<TextBox>().Class("chat-draft").Class(":focus").Template().OfType<Border>())
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, MacDesign ? Brushes.Transparent : Brush("#17242B")),
                new Setter(Border.BorderThicknessProperty, new Thickness(0))
            }
        });
        target.Add(new Style(s => s.OfType<Expander>())
        {
            Setters =
            {
                // Keep keyboard/screen-reader expansion, but avoid Avalonia's default focus border/fill.
                new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate<Expander>((control, scope) =>
                {
                    // The replacement template is a vertical stack holding a clickable header
                    // button and then the content.
                    var panel = new StackPanel();
                    // The star column gives the header all spare width; the fixed 24-unit column
                    // holds the chevron.
                    var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,24") };
                    // The binding's Source is the templated Expander, so the Expander's Header
                    // shows here.
                    grid.Children.Add(new ContentPresenter { [!ContentPresenter.ContentProperty] = new Avalonia.Data.Binding("Header") { Source = control } });
                    // The chevron text is fixed and does not change when the expander opens or
                    // closes.
                    var chevron = new TextBlock { Text = "⌄", Foreground = Brush("#91A7AE"), VerticalAlignment = VerticalAlignment.Center };
                    Grid.SetColumn(chevron, 1);
                    grid.Children.Add(chevron);
                    var header = new Button
                    {
                        Content = grid,
                        Padding = new Thickness(0),
                        Background = Brushes.Transparent,
                        BorderThickness = new Thickness(0),
                        HorizontalAlignment = HorizontalAlignment.Stretch,
                        HorizontalContentAlignment = HorizontalAlignment.Stretch
                    };
                    // This class lets the later expander-header hover rule keep the header
                    // unfilled.
                    header.Classes.Add("expander-header");
                    // Let the styled host own the expanded state. Avalonia's re-entrant
                    // Expander toggle path can access null named-template children.
                    header.Click += (_, _) => control.IsExpanded = !control.IsExpanded;
                    panel.Children.Add(header);
                    // Visibility is bound to IsExpanded, so collapsing hides the content but keeps
                    // it in the panel.
                    var content = new ContentPresenter
                    {
                        [!ContentPresenter.ContentProperty] = new Avalonia.Data.Binding("Content") { Source = control },
                        [!Visual.IsVisibleProperty] = new Avalonia.Data.Binding("IsExpanded") { Source = control }
                    };
                    panel.Children.Add(content);
                    return panel;
                }))
            }
        });
        // Base look for every Button. The class rules added after it override these values on the
        // buttons that carry those classes.
        target.Add(new Style(s => s.OfType<Button>())
        {
            Setters =
            {
                new Setter(Avalonia.Controls.Button.BackgroundProperty, Brush("#1C262B")),
                new Setter(Avalonia.Controls.Button.ForegroundProperty, Brush("#D8E4E7")),
                new Setter(Avalonia.Controls.Button.BorderThicknessProperty, new Thickness(0)),
                new Setter(Avalonia.Controls.Button.FontSizeProperty, 13.0),
                new Setter(Avalonia.Controls.Button.PaddingProperty, new Thickness(12, 9))
            }
        });
        target.Add(new Style(s => s.OfType<Button>().Class("quiet"))
        {
            Setters = { new Setter(Avalonia.Controls.Button.BackgroundProperty, Brushes.Transparent) }
        });
        // Sets the template's ContentPresenter directly and gives a disabled primary button a
        // darker green with light text.
        target.Add(new Style(s => s.OfType<Button>().Class("primary").Class(":disabled").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, Brush("#2E725A")),
                new Setter(ContentPresenter.ForegroundProperty, Brush("#D5EFE3"))
            }
        });
        target.Add(new Style(s => s.OfType<Button>().Class("nav"))
        {
            Setters =
            {
                new Setter(Avalonia.Controls.Button.BackgroundProperty, Brushes.Transparent),
                new Setter(Avalonia.Controls.Button.HorizontalContentAlignmentProperty, HorizontalAlignment.Left),
                new Setter(Avalonia.Controls.Button.ForegroundProperty, Brush("#B7BEC8"))
            }
        });
        // This is added before the primary rule. A button with both active and primary gets the
        // primary colours, because the primary rule comes later and sets the same two properties.
        target.Add(new Style(s => s.OfType<Button>().Class("active"))
        {
            Setters =
            {
                new Setter(Avalonia.Controls.Button.BackgroundProperty, Brush("#263831")),
                new Setter(Avalonia.Controls.Button.ForegroundProperty, Brush("#79D3AA"))
            }
        });
        target.Add(new Style(s => s.OfType<Button>().Class("primary"))
        {
            Setters =
            {
                new Setter(Avalonia.Controls.Button.BackgroundProperty, Brush("#59C697")),
                new Setter(Avalonia.Controls.Button.ForegroundProperty, Brush("#081E14"))
            }
        });
        // The hover rule applies to every button, including nav, quiet and primary ones. Without
        // MacDesign, a hovered primary button therefore takes this grey fill.
        target.Add(new Style(s => s.OfType<Button>().Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters = { new Setter(ContentPresenter.BackgroundProperty, Brush("#2B3B3D")), new Setter(ContentPresenter.ForegroundProperty, Brush("#E7F2ED")) }
        });
        // This comes after the general hover rule, so a hovered expander header keeps no fill.
        target.Add(new Style(s => s.OfType<Button>().Class("expander-header").Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters = { new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent) }
        });
        // These rules are added last so they win over the general hover rule above.
        if (MacDesign)
        {
            // Puts the active fill on the template presenter of a nav button, matching the
            // Button-level active background.
            target.Add(new Style(s => s.OfType<Button>().Class("nav").Class("active").Template().OfType<ContentPresenter>())
            {
                Setters = { new Setter(ContentPresenter.BackgroundProperty, Brush("#263831")) }
            });
            // Overrides the general grey hover for primary buttons with a lighter green that keeps
            // the dark text.
            target.Add(new Style(s => s.OfType<Button>().Class("primary").Class(":pointerover").Template().OfType<ContentPresenter>())
            {
                Setters = { new Setter(ContentPresenter.BackgroundProperty, Brush("#6ACEA1")), new Setter(ContentPresenter.ForegroundProperty, Brush("#081E14")) }
            });
        }
    }

    /// <summary>
    /// Text always wraps. Size defaults to 13 and colour defaults to the same grey that Hint uses.
    /// </summary>
    private static TextBlock Text(string value, int size = 13, string color = "#98AFB7") => new() { Text = value, FontSize = size, Foreground = Brush(color), TextWrapping = TextWrapping.Wrap };
    private static StackPanel Row() => new() { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Stack's spacing of 14 suits sections; Field lowers it to 6 for a label and its row.
    /// </summary>
    private static StackPanel Stack() => new() { Spacing = 14 };
    /// <summary>
    /// The one text box helper. A theme, when given, is a style class the box carries.
    /// </summary>
    private static TextBox Input(string placeholder, string? theme = null)
    {
        var box = new TextBox { PlaceholderText = placeholder };
        // With a null theme the box keeps only the default TextBox style; otherwise the class lets
        // matching rules such as chat-draft apply.
        if (theme is not null) box.Classes.Add(theme);
        return box;
    }
    /// <summary>
    /// A small caption above a group of controls.
    /// </summary>
    private static TextBlock Hint(string text) => Text(text, 11, "#98AFB7");
    /// <summary>
    /// A labelled settings row; the controls sit side by side under the label.
    /// </summary>
    private static StackPanel Field(string label, params Control[] controls)
    {
        // Field builds a label-over-row pair: the Hint caption first, then a horizontal row with
        // 8-unit gaps.
        var field = Stack(); field.Spacing = 6;
        field.Children.Add(Hint(label));
        // Controls are added in argument order. With no controls, an empty row is still added
        // under the label.
        var row = Row(); foreach (var control in controls) row.Children.Add(control);
        field.Children.Add(row);
        return field;
    }
}
