/*
 * Sets the app-wide look of text inputs and drop-down lists. It writes brushes and corner radii
 * into the application resources and registers code-built control themes for ComboBox and
 * ComboBoxItem under their type keys. The ComboBox template builds a bordered selection field with
 * a chevron and a light-dismiss popup holding the items presenter, and registers the required
 * named parts in the template scope. Item templates repaint their own background from selection
 * and hover events and also carry pseudo-class styles with the same colours.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;

namespace ValvoRo.CrossPlatform;

public static class ValvoRoControlTheme
{
    /// <summary>
    /// Each call makes a new brush from the colour parsed by MacPalette.Parse.
    /// </summary>
    private static IBrush Brush(string hex) => new SolidColorBrush(MacPalette.Parse(hex));

    public static void Apply(Avalonia.Application app)
    {
        // Gives text controls one background for normal, hover and focused states by overriding
        // the shared resource keys.
        foreach (var key in new[] { "TextControlBackground", "TextControlBackgroundPointerOver", "TextControlBackgroundFocused" })
            app.Resources[key] = Brush("#182328");
        foreach (var key in new[] { "TextControlBorderBrush", "TextControlBorderBrushPointerOver" })
            app.Resources[key] = Brush("#304047");
        // Only the focused state gets a distinct border brush, with its thickness fixed at 1.
        app.Resources["TextControlBorderBrushFocused"] = Brush("#58A88D");
        app.Resources["TextControlBorderThemeThicknessFocused"] = new Thickness(1);
        app.Resources["ControlCornerRadius"] = new CornerRadius(9);
        app.Resources["OverlayCornerRadius"] = new CornerRadius(12);

        var comboBox = new ControlTheme(typeof(ComboBox));
        comboBox.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, Brush("#1C272D")));
        comboBox.Setters.Add(new Setter(TemplatedControl.ForegroundProperty, Brush("#DCE7E7")));
        comboBox.Setters.Add(new Setter(TemplatedControl.FontSizeProperty, 13.0));
        comboBox.Setters.Add(new Setter(Layoutable.MinHeightProperty, 40.0));
        comboBox.Setters.Add(new Setter(ComboBox.MaxDropDownHeightProperty, 260.0));
        comboBox.Setters.Add(new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate<ComboBox>((control, scope) =>
        {
            var root = new Grid();
            var field = new Border
            {
                Name = "SelectionField",
                Background = Brush("#1C272D"),
                BorderBrush = Brush("#304047"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(9)
            };
            root.Children.Add(field);
            // Two columns: the selected content fills the remaining width and the chevron gets a
            // fixed 24 units.
            var content = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,24"),
                Margin = new Thickness(12, 8)
            };
            field.Child = content;
            // Binds to SelectionBoxItem on the templated ComboBox, so the field shows the
            // currently selected item.
            var selected = new ContentPresenter { [!ContentPresenter.ContentProperty] = new global::Avalonia.Data.Binding("SelectionBoxItem") { Source = control }, VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center };
            content.Children.Add(selected);
            var chevron = new global::Avalonia.Controls.Shapes.Path
            {
                // An open three-point stroke forming a downward chevron, scaled uniformly into 11
                // by 7.
                Data = Geometry.Parse("M 2,3 L 7,8 L 12,3"),
                Stroke = Brush("#94ADB4"),
                StrokeThickness = 1.4,
                Width = 11,
                Height = 7,
                Stretch = Stretch.Uniform,
                VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
                HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Right
            };
            Grid.SetColumn(chevron, 1);
            content.Children.Add(chevron);

            // ComboBox looks up PART_ItemsPresenter and PART_Popup in its template, so both are
            // registered in the name scope; the ItemsPanel binding keeps the control's chosen
            // panel.
            var presenter = new ItemsPresenter { Name = "PART_ItemsPresenter", [!ItemsPresenter.ItemsPanelProperty] = new global::Avalonia.Data.Binding("ItemsPanel") { Source = control } };
            scope.Register("PART_ItemsPresenter", presenter);
            // MaxHeight 248 plus 5 padding on each side and a 1-unit border on each side gives
            // 260, matching the popup's MaxHeight.
            var scroll = new ScrollViewer
            {
                Name = "SelectionScroll",
                Content = presenter,
                MaxHeight = 248,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            };
            // With chaining off, scrolling past the end of the list does not scroll what lies
            // behind the popup.
            ScrollViewer.SetIsScrollChainingEnabled(scroll, false);
            var surface = new Border
            {
                Name = "SelectionSurface",
                Background = Brush("#E618252B"),
                BorderBrush = Brush("#526A706D"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(5),
                Child = scroll
            };
            // IsOpen is bound two-way to IsDropDownOpen, so a light dismiss also clears the
            // control's open state; Width follows the ComboBox's Bounds.Width so the list matches
            // the field.
            var popup = new Popup
            {
                Name = "PART_Popup",
                Child = surface,
                PlacementTarget = field,
                Placement = PlacementMode.BottomEdgeAlignedLeft,
                VerticalOffset = 5,
                ShouldUseOverlayLayer = true,
                IsLightDismissEnabled = true,
                MaxHeight = 260,
                WindowManagerAddShadowHint = false,
                [!Popup.IsOpenProperty] = new global::Avalonia.Data.Binding("IsDropDownOpen") { Source = control, Mode = global::Avalonia.Data.BindingMode.TwoWay },
                [!Layoutable.WidthProperty] = new global::Avalonia.Data.Binding("Bounds.Width") { Source = control }
            };
            scope.Register("PART_Popup", popup);
            root.Children.Add(popup);
            return root;
        })));
        // When the ComboBox has :pointerover, this targets the template's Border named
        // SelectionField.
        comboBox.Children.Add(new Style(static x => x.Nesting().Class(":pointerover").Template().OfType<Border>().Name("SelectionField"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Brush("#243237")),
                new Setter(Border.BorderBrushProperty, Brush("#466057"))
            }
        });
        // A disabled ComboBox is drawn at half opacity.
        comboBox.Children.Add(new Style(static x => x.Nesting().Class(":disabled"))
        {
            Setters = { new Setter(Visual.OpacityProperty, 0.5) }
        });
        // Stored under the ComboBox type key, so it works as the default theme for ComboBoxes that
        // resolve these resources.
        app.Resources[typeof(ComboBox)] = comboBox;

        var item = new ControlTheme(typeof(ComboBoxItem));
        item.Setters.Add(new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate<ComboBoxItem>((control, _) =>
        {
            var content = new ContentPresenter { [!ContentPresenter.ContentProperty] = new global::Avalonia.Data.Binding("Content") { Source = control }, Margin = new Thickness(10, 8) };
            // Declared before Refresh so the local function can capture it; it is assigned before
            // Refresh first runs.
            Border surface = null!;
            bool hover = false;
            void Refresh()
            {
                // Selection wins over hover, so a selected item under the pointer keeps the
                // selected brush; with neither state the background is transparent.
                surface.Background = control.IsSelected
                    ? Brush("#A62B5443")
                    : hover ? Brush("#663F5B56") : Brushes.Transparent;
            }
            surface = new Border
            {
                Name = "ItemSurface",
                Child = content,
                CornerRadius = new CornerRadius(7),
                Background = Brushes.Transparent
            };
            // These handlers are attached each time the template is built, and the property is
            // matched by name.
            control.PropertyChanged += (_, e) => { if (e.Property.Name == nameof(ComboBoxItem.IsSelected)) Refresh(); };
            control.PointerEntered += (_, _) => { hover = true; Refresh(); };
            control.PointerExited += (_, _) => { hover = false; Refresh(); };
            // Paints the initial state before the template is returned.
            Refresh();
            return surface;
        })));
        item.Setters.Add(new Setter(TemplatedControl.FontSizeProperty, 13.0));
        item.Setters.Add(new Setter(TemplatedControl.ForegroundProperty, Brush("#CEDDDF")));
        // Pseudo-class styles target ItemSurface by name with the same brushes that Refresh uses.
        item.Children.Add(new Style(static x => x.Nesting().Class(":pointerover").Template().OfType<Border>().Name("ItemSurface"))
        {
            Setters = { new Setter(Border.BackgroundProperty, Brush("#663F5B56")) }
        });
        item.Children.Add(new Style(static x => x.Nesting().Class(":selected").Template().OfType<Border>().Name("ItemSurface"))
        {
            Setters = { new Setter(Border.BackgroundProperty, Brush("#A62B5443")) }
        });
        // Stored under the ComboBoxItem type key, alongside the ComboBox theme.
        app.Resources[typeof(ComboBoxItem)] = item;
    }
}
