/*
 * Defines the bar widget contract and the shared visuals every widget panel uses. A widget
 * supplies its name, glyph and hint and fills a panel in Open. WidgetUI.Card wraps that panel in a
 * common card with a header scene, while LabelText and Chip give matching text and buttons. All
 * styling is looked up from application resources by key.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DaltaTra;

/// <summary>Something shown on the bar; its button opens a panel.</summary>
internal interface IBarWidget
{
    string Id { get; }
    string Name { get; }
    string Hint { get; }
    /// <summary>
    /// Badge, Start, Stop and Configure have empty defaults, so a widget only has to implement the
    /// identity members and Open.
    /// </summary>
    string Badge => "";
    string Glyph { get; }
    void Start(App app, Action changed) { }
    void Stop() { }
    /// <summary>Fill a panel that opens from the bar button. <paramref name="close"/> shuts the panel.</summary>
    void Open(Panel body, App app, Action close);
    void Configure(Panel settings, App app) { }
}

/// <summary>Shared chrome for what Seltabex shows, so they all read as one family</summary>
internal static class WidgetUI
{
    /// <summary>
    /// FindResource throws when the key is missing, and the cast throws when the resource has
    /// another type.
    /// </summary>
    internal static T Resource<T>(string key) => (T)Application.Current.FindResource(key);

    /// <summary>A small label: the panel voice</summary>
    internal static TextBlock LabelText(string text, double size = 14, string color = "Dim") => new()
    {
        Text = text, FontSize = size, FontFamily = Resource<FontFamily>("Cond"),
        Foreground = Resource<Brush>(color), VerticalAlignment = VerticalAlignment.Center,
        TextWrapping = TextWrapping.Wrap,
    };

    /// <summary>The glyph button a widget offers something with</summary>
    internal static Button Chip(string text, string tip)
    {
        var chip = new Button
        {
            Content = text, ToolTip = tip, Style = Resource<Style>("Flat"), FontSize = 14,
            Padding = new Thickness(8, 0, 8, 0), Height = 34,
            Margin = new Thickness(1, 0, 1, 0),
            Background = new SolidColorBrush(Color.FromArgb(0x5F, 0x55, 0x1C, 0x3A)),
        };
        // The tooltip doubles as the automation name, since the visible content may be only a
        // glyph.
        AutomationProperties.SetName(chip, tip);
        return chip;
    }

    /// <summary>The card everything opens in, so every widget's panel looks one family</summary>
    internal static Border Card(IBarWidget widget, App app, Action close)
    {
        var stack = new StackPanel {Margin = new Thickness(16, 12, 16, 16)};

        // a header scene: dotted stage, ring picture, glyph and title
        var scene = new Grid {Height = 62, ClipToBounds = true, Background = Resource<Brush>("Stage")};
        scene.Children.Add(new Border {Background = Resource<Brush>("Dots"), Opacity = 0.22});
        scene.Children.Add(new Image
        {
            Source = new BitmapImage(new Uri("pack://application:,,,/Assets/img/start_ring.png")),
            Width = 120, Height = 120, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, -29, 0, -29), Opacity = 0.65,
        });
        var glyph = LabelText(widget.Glyph, 22, "Blush");
        glyph.FontFamily = Resource<FontFamily>("Glyphs");
        glyph.HorizontalAlignment = HorizontalAlignment.Right;
        glyph.Margin = new Thickness(0, 0, 49, 0);
        scene.Children.Add(glyph);
        var title = LabelText(widget.Name, 25, "Blush");
        title.FontFamily = Resource<FontFamily>("Serif");
        title.Margin = new Thickness(16, 0, 0, 0);
        scene.Children.Add(title);
        scene.Children.Add(new Border
        {
            Height = 1, VerticalAlignment = VerticalAlignment.Bottom,
            Background = Resource<Brush>("PinkEdge")
        });

        // A 340-wide card with a 1-pixel border leaves an inner width of 338. That is why the
        // stage clip is 338 wide, with a radius of 12 against the card's 13.
        var card = new Border
        {
            Width = 340, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(13),
            Background = Resource<Brush>("Wine"), BorderBrush = Resource<Brush>("Rim"),
            Child = new StackPanel {Children = { scene, stack }},
        };
        // inner radii bend the stage corners into the card's
        scene.Clip = new System.Windows.Media.RectangleGeometry(new Rect(0, 0, 338, 77), 12, 12);
        // Font and foreground are set as inherited text properties on the card, so text the widget
        // adds picks them up unless it sets its own.
        TextElement.SetFontFamily(card, Resource<FontFamily>("Cond"));
        TextElement.SetForeground(card, Resource<Brush>("Blush"));
        card.Resources.Add(typeof(System.Windows.Controls.Primitives.ScrollBar),
                      new Style(typeof(System.Windows.Controls.Primitives.ScrollBar), Resource<Style>("SlimScroll")));
        // Open runs last, once the card and its resources exist, and fills the stack below the
        // header; close is passed straight through.
        widget.Open(stack, app, close);
        return card;
    }
}
