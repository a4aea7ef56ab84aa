/*
 * Computes the rectangle and opacity drawn at each moment of a minimize or restore flight between
 * a window's frame and its taskbar button, using only its arguments. DurationMs gives each style's
 * length, and Sample picks the style's path, handing the Windows style to At. Restoring replays
 * the minimize curve backwards by mirroring progress, so both directions share one path.
 */
namespace DaltaTra;

/// <summary>A rectangle in screen pixels for a window's flight between its
/// frame and the taskbar.</summary>
internal readonly record struct FlightRect(double X, double Y, double Width, double Height)
{
    internal double Right => X + Width;
    internal double Bottom => Y + Height;
}

/// <summary>The shared flight path. Every value is explicit: no randomness,
/// clock, or globals.</summary>
internal static class WindowFlight
{
    /// <summary>
    /// Genie draws the window as this many horizontal bands. Each band's height is 1/Strips of the
    /// current span, and row selects the band.
    /// </summary>
    internal const int Strips = 64;
    /// <summary>
    /// Length in milliseconds of At's flight, shared with the Windows style.
    /// </summary>
    internal const int Duration = 220;

    /// <summary>Each visible outcome's duration.</summary>
    internal static int DurationMs(MinimizeStyle style, bool restoring) => style switch
    {
        MinimizeStyle.Genie => restoring ? 300 : 350,
        MinimizeStyle.Velvet => restoring ? 145 : 165,
        MinimizeStyle.Drift => restoring ? 165 : 190,
        MinimizeStyle.Windows => Duration,
        _ => 0
    };

    /// <summary>
    /// Smoothstep with clamped input, so values before the start give 0 and values past the end
    /// give 1. Ease(0.25) is 0.15625 and Ease(0.5) is 0.5.
    /// </summary>
    private static double Ease(double t)
    {
        t = Math.Clamp(t, 0, 1);
        return t * t * (3 - 2 * t);
    }

    /// <summary>The frame and opacity one outcome draws at a moment. The
    /// Windows style uses <see cref="At"/>; styles without a custom flight
    /// jump straight to their endpoint.</summary>
    internal static (FlightRect Frame, double Opacity) Sample(MinimizeStyle style,
        FlightRect window, FlightRect button, bool restoring, double elapsed, int row = 0)
    {
        if (style == MinimizeStyle.Windows) return At(window, button, restoring, elapsed);
        // Styles without a custom path show the window at full opacity when restoring and at zero
        // when minimizing.
        if (!MinimizePolicy.Custom(style)) return (window, restoring ? 1 : 0);
        double linear = Math.Clamp(elapsed / DurationMs(style, restoring), 0, 1);
        // Mirroring progress makes a restore start at the minimized end of the same curve.
        if (restoring) linear = 1 - linear;
        double t = Ease(linear);
        // dx and dy run from the window's centre to the button's centre. In Drift, a window 500
        // tall caps the move at min(36, 70) = 36 pixels, so a 600-pixel distance gives lift 0.06t.
        double dx = button.X + button.Width / 2 - window.X - window.Width / 2;
        double dy = button.Y + button.Height / 2 - window.Y - window.Height / 2;
        double e, f;
        return style switch
        {
            // Shrink toward the button: top edge and bottom edge measured separately.
            MinimizeStyle.Genie => Pour(),
            // Slide toward the button by at most 36 pixels or 14% of the height.
            MinimizeStyle.Drift => Suck(t * Math.Min(1, Math.Min(36, window.Height * .14) / Math.Max(1, Math.Sqrt(dx * dx + dy * dy)))),
            _ => Suck(0)
        };

        (FlightRect, double) Suck(double lift)
        {
            // In Velvet, each side moves in by up to 2.7%, shrinking the window to 94.6% about its
            // centre while opacity falls to 0.
            double inset = style == MinimizeStyle.Velvet ? .027 * t : 0;
            return (new(window.X + window.Width * inset + dx * lift,
                window.Y + window.Height * inset + dy * lift,
                window.Width * (1 - 2 * inset), window.Height * (1 - 2 * inset)), 1 - t);
        }

        (FlightRect, double) Pour()
        {
            // e moves from linear 0 to 0.73, and f from 0.27 to 1. With the button below (dy >=
            // 0), the bottom edge uses e and leads toward the button.
            e = Ease(linear / .73); f = Ease((linear - 0.27) / .73);
            double top = window.Y + (button.Y - window.Y) * (dy >= 0 ? f : e);
            double bottom = window.Bottom + (button.Bottom - window.Bottom) * (dy >= 0 ? e : f);
            // Bands nearest the button get reveal 0 and narrow from linear 0 to 0.58. The farthest
            // get reveal 1 and narrow from 0.42 to 1.
            double amount = row / (double)Strips, reveal = dy >= 0 ? 1 - amount : amount;
            double p = Ease((linear - .42 * reveal) / .58), height = (bottom - top) / Strips;
            // Opacity stays at 1 until linear 0.9, then fades to 0 by the end.
            return (new(window.X + (button.X - window.X) * p, top + row * height,
                window.Width + (button.Width - window.Width) * p, height), 1 - Ease((linear - .9) / .1));
        }
    }

    /// <summary>Frame and opacity at moment <paramref name="elapsed"/>.
    /// Restoring plays the minimize backward.</summary>
    internal static (FlightRect Frame, double Opacity) At(
        FlightRect window, FlightRect button, bool restoring, double elapsed)
    {
        // The minimized target keeps the window's aspect ratio, fitted inside the button and
        // centred. A window of 800x600 with a 48x40 button gives scale 0.06 and a 48x36 target,
        // offset 2 pixels down.
        double scale = Math.Min(button.Width / window.Width, button.Height / window.Height);
        double width = window.Width * scale, height = window.Height * scale;
        var minimized = new FlightRect(button.X + (button.Width - width) / 2,
            button.Y + (button.Height - height) / 2, width, height);
        double p = Math.Clamp(elapsed / Duration, 0, 1);
        if (restoring) p = 1 - p;
        // Quadratic ease-in, so at half time the blend is 0.25. Opacity runs from 0.86 to 0.25 and
        // never reaches fully opaque or fully transparent.
        double w = p * p;
        double Blend(double from, double to) => from + (to - from) * w;
        return (new(Blend(window.X, minimized.X), Blend(window.Y, minimized.Y),
            Blend(window.Width, minimized.Width), Blend(window.Height, minimized.Height)),
            Blend(0.86, 0.25));
    }
}
