/*
 * Wraps a glyph string in a centred 14-point TextBlock drawn in the icon fonts for use as a menu
 * icon; a null glyph gives null, so the item shows no icon.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DaltaTra;

// Menu glyphs come from the Segoe icon fonts, not from the text font.
internal static class MenuGlyph
{
    /// <summary>
    /// WPF falls back along this list, so Segoe MDL2 Assets is used where Segoe Fluent Icons is
    /// missing.
    /// </summary>
    static readonly FontFamily Icons = new("Segoe Fluent Icons, Segoe MDL2 Assets");

    public static object? Of(string? glyph) => glyph == null ? null : new TextBlock
    {
        Text = glyph, FontFamily = Icons, FontSize = 14,
        TextAlignment = TextAlignment.Center,
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
    };
}
