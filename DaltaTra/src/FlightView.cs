/*
 * Draws a window's flight between its frame and its taskbar button. FlightView paints one picture
 * at the frame and opacity WindowFlight.Sample gives for the style and moment, or in place at full
 * opacity once a restore has ended; Genie paints it as WindowFlight.Strips horizontal bands, each
 * band its own slice of the picture at its own frame.
 * Seek only stores the moment and asks for a repaint. FlightPreview is the settings page's small
 * sample: a drawn window over a strip with one button, replayed by Play as a minimize, a pause and
 * a restore.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DaltaTra;

/// <summary>
/// Window and button are in this element's own units; WindowGhost sizes its surface so both fit.
/// </summary>
sealed class FlightView : FrameworkElement
{
    readonly ImageSource image;
    readonly MinimizeStyle style;
    readonly FlightRect window, button;
    bool restoring;
    double elapsed;

    internal FlightView(ImageSource image, MinimizeStyle style, FlightRect window, FlightRect button)
    {
        this.image = image;
        this.style = style;
        this.window = window;
        this.button = button;
        // Aliased clip edges keep the Genie bands from showing seams where two of them meet.
        RenderOptions.SetEdgeMode(this, EdgeMode.Aliased);
        IsHitTestVisible = false;
    }

    internal void Seek(bool restoring, double elapsedMs)
    {
        this.restoring = restoring;
        elapsed = elapsedMs;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        if (style != MinimizeStyle.Genie)
        {
            // At rest after a restore the picture sits in place at full opacity, which the Windows
            // style's flight never reaches.
            var (frame, opacity) = restoring && elapsed >= WindowFlight.DurationMs(style, true) ? (window, 1.0)
                : WindowFlight.Sample(style, window, button, restoring, elapsed);
            if (opacity <= 0 || frame.Width <= 0 || frame.Height <= 0) return;
            dc.PushOpacity(opacity);
            dc.DrawImage(image, new Rect(frame.X, frame.Y, frame.Width, frame.Height));
            dc.Pop();
            return;
        }
        for (int row = 0; row < WindowFlight.Strips; row++)
        {
            var (band, opacity) = WindowFlight.Sample(style, window, button, restoring, elapsed, row);
            if (opacity <= 0 || band.Width <= 0 || band.Height <= 0) continue;
            // The whole picture is stretched so that this band's slice of it lands on the band, and
            // clipped to the band: band 3 of 64 shows the picture's rows from 3/64 to 4/64.
            dc.PushClip(new RectangleGeometry(new Rect(band.X, band.Y, band.Width, band.Height)));
            dc.PushOpacity(opacity);
            dc.DrawImage(image, new Rect(band.X, band.Y - row * band.Height, band.Width, band.Height * WindowFlight.Strips));
            dc.Pop();
            dc.Pop();
        }
    }
}

/// <summary>
/// 224 by 144 units, the size FlightShots lays seven of in a 1596-wide strip and the settings
/// page's 112 by 72 Viewbox halves. It opens at rest, restored.
/// </summary>
sealed class FlightPreview : Grid
{
    static readonly FlightRect Resting = new(32, 12, 160, 100), Anchor = new(101, 127, 22, 14);
    /// <summary>
    /// How long Play holds the minimized end before restoring.
    /// </summary>
    const double Hold = 400;
    readonly MinimizeStyle style;
    readonly FlightView view;

    internal FlightPreview(MinimizeStyle style)
    {
        this.style = style;
        Width = 224;
        Height = 144;
        ClipToBounds = true;
        SetResourceReference(BackgroundProperty, "Ink");
        var bar = new Border { Height = 18, VerticalAlignment = VerticalAlignment.Bottom };
        bar.SetResourceReference(Border.BackgroundProperty, "Wine");
        var slot = new Border
        {
            Width = Anchor.Width, Height = Anchor.Height, CornerRadius = new CornerRadius(3),
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(Anchor.X, Anchor.Y, 0, 0),
        };
        slot.SetResourceReference(Border.BackgroundProperty, "Rose");
        view = new FlightView(Picture(), style, Resting, Anchor);
        Children.Add(bar);
        Children.Add(slot);
        Children.Add(view);
        Seek(true, WindowFlight.DurationMs(style, true));
    }

    internal void Seek(bool restoring, double elapsedMs) => view.Seek(restoring, elapsedMs);

    /// <summary>
    /// Minimizes, holds, then restores, timed by a stopwatch on each rendered frame; the handler
    /// removes itself once the restore has ended.
    /// </summary>
    internal void Play()
    {
        double minimize = WindowFlight.DurationMs(style, false), restore = WindowFlight.DurationMs(style, true);
        var clock = Stopwatch.StartNew();
        EventHandler? frame = null;
        frame = (_, _) =>
        {
            double t = clock.Elapsed.TotalMilliseconds;
            if (t < minimize + Hold) { Seek(false, t); return; }
            Seek(true, t - minimize - Hold);
            if (t >= minimize + Hold + restore) CompositionTarget.Rendering -= frame;
        };
        CompositionTarget.Rendering += frame;
    }

    /// <summary>
    /// A plain window: a body, a title bar and three lines of text, in the app's brushes.
    /// </summary>
    static DrawingImage Picture()
    {
        var group = new DrawingGroup();
        using (var dc = group.Open())
        {
            dc.DrawRoundedRectangle(CompanionCard.Brush("Wine"), new Pen(CompanionCard.Brush("Rim"), 1), new Rect(0, 0, 160, 100), 5, 5);
            dc.DrawRoundedRectangle(CompanionCard.Brush("Rose"), null, new Rect(0, 0, 160, 16), 5, 5);
            foreach (var (top, width) in new[] { (30.0, 112.0), (44.0, 96.0), (58.0, 124.0) })
                dc.DrawRoundedRectangle(CompanionCard.Brush("Petal"), null, new Rect(14, top, width, 6), 3, 3);
        }
        var picture = new DrawingImage(group);
        picture.Freeze();
        return picture;
    }
}
