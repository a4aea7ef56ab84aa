/*
 * Draws a start-button emblem as two stacked images, a ring and a spiral, whose visibility follows
 * the Kind property and whose sizes follow the emblem's own bounds. Changing Kind calls Build,
 * which stops rotation, picks the layers and calls Layout. SizeChanged also calls Layout. SetHover
 * and Whirl animate one shared rotation through Turn, and Whirl can also swing the ring.
 * Animations are cleared whenever the emblem is hidden or rebuilt, and SetGlow adds or removes a
 * coloured drop-shadow glow.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;

namespace DaltaTra;

/// <summary>
/// The Windows-logo replacement: the ring and/or the spiral.
///
/// Hovering the start button turns the emblem; an app launch whirls it
/// once. Both layers rotate about their own centres
/// (<c>RenderTransformOrigin</c> 0.5,0.5).
/// </summary>
public sealed class StartEmblem : Grid
{
    /// <summary>
    /// The bitmaps come from static fields declared lower down, which is fine because static
    /// initializers run before any instance is constructed.
    /// </summary>
    private readonly Image ring = new() { Source = ringImg };
    private readonly Image spiral = new() { Source = spiralImg };
    private readonly RotateTransform ringRot = new();
    private readonly RotateTransform spiralRot = new();

    /// <summary>
    /// The default is "ringspiral". Every change to Kind, including one made from XAML, calls
    /// Build, which also resets any rotation in progress.
    /// </summary>
    public static readonly DependencyProperty KindProperty =
        DependencyProperty.Register(
            nameof(Kind),
            typeof(string),
            typeof(StartEmblem),
            new PropertyMetadata("ringspiral", (d, _) => ((StartEmblem)d).Build()));

    /// <summary>
    /// off / ring / spiral / ringspiral — see <see cref="Build"/>.
    /// </summary>
    public string Kind
    {
        get => (string)GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }

    // The artworks are immutable and freezable, so decode once, share
    // everywhere.
    private static readonly BitmapSource ringImg = Load("start_ring.png");
    private static readonly BitmapSource spiralImg = Load("start_spiral.png");

    /// <summary>
    /// OnLoad decodes the whole image during EndInit, so the bitmap can be frozen at once and
    /// shared by every emblem.
    /// </summary>
    private static BitmapSource Load(string name)
    {
        BitmapImage b = new();
        b.BeginInit();
        b.UriSource = new Uri("pack://application:,,,/Assets/img/" + name);
        b.CacheOption = BitmapCacheOption.OnLoad;
        b.EndInit();
        b.Freeze();
        return b;
    }

    public StartEmblem()
    {
        // Both layers are centred in the grid and turn about their own centres, so a rotation
        // never shifts them off-centre.
        foreach (Image layer in new[] { ring, spiral })
        {
            RenderOptions.SetBitmapScalingMode(layer, BitmapScalingMode.HighQuality);
            layer.RenderTransformOrigin = new Point(0.5, 0.5);
            layer.HorizontalAlignment = HorizontalAlignment.Center;
            layer.VerticalAlignment = VerticalAlignment.Center;
        }
        ring.RenderTransform = ringRot;
        spiral.RenderTransform = spiralRot;
        // Spiral under, ring on top.
        Children.Add(spiral);
        Children.Add(ring);
        SizeChanged += (_, _) => Layout();
        // Stop any running rotation once the emblem is hidden.
        IsVisibleChanged += (_, _) =>
        {
            if (!IsVisible)
            {
                // Clearing the animation lets Angle fall back to its base value, which Turn
                // already set to the end angle, so a hidden emblem rests where its turn would have
                // ended.
                ringRot.BeginAnimation(RotateTransform.AngleProperty, null);
                spiralRot.BeginAnimation(RotateTransform.AngleProperty, null);
            }
        };
        Build();
    }

    /// <summary>
    /// Stop any rotation, reset both layers upright, show the artwork
    /// per <see cref="Kind"/> and size it off the emblem's own bounds.
    /// </summary>
    private void Build()
    {
        // Animations are cleared first, because a running animation would mask the reset to 0.
        ringRot.BeginAnimation(RotateTransform.AngleProperty, null);
        spiralRot.BeginAnimation(RotateTransform.AngleProperty, null);
        ringRot.Angle = spiralRot.Angle = 0;

        // Any other Kind, such as "off", collapses both layers.
        ring.Visibility = Kind is "ring" or "ringspiral" ? Visibility.Visible : Visibility.Collapsed;
        spiral.Visibility = Kind is "spiral" or "ringspiral" ? Visibility.Visible : Visibility.Collapsed;
        Layout();
    }

    /// <summary>
    /// Layer size in proportion to the emblem: the ring fills it, the
    /// spiral sits inside it when both are shown.
    /// </summary>
    private void Layout()
    {
        // Before the first layout pass, ActualWidth and ActualHeight are 0, so the explicit Width
        // and Height are tried next. If those are unset, Math.Min gives NaN and the method
        // returns; SizeChanged calls it again once the emblem is laid out.
        double s = Math.Min(ActualWidth, ActualHeight);
        if (s <= 0)
        {
            s = Math.Min(Width, Height);
        }

        if (double.IsNaN(s) || s <= 0)
        {
            return;
        }

        ring.Width = ring.Height = s;
        // For a 40×48 emblem, s is 40 and the ring is 40. The spiral is 24.8 when both layers
        // show, otherwise 36.8.
        spiral.Width = spiral.Height = Kind == "ringspiral" ? s * 0.62 : s * 0.92;
    }

    /// <summary>
    /// The rotation the hover turn and the launch whirl act on: the
    /// ring when the ring alone is the emblem, else the spiral.
    /// </summary>
    private RotateTransform Spinner => Kind == "ring" ? ringRot : spiralRot;

    /// <summary>
    /// The emblem's glow color — the user's startButton.glow pick,
    /// or none.
    /// </summary>
    internal void SetGlow(string name)
    {
        Color c = name switch
        {
            "Peach" => Color.FromRgb(0xFF, 0x9B, 0x4D),
            "Frost" => Color.FromRgb(0x4C, 0xDA, 0xFF),
            "Orchid" => Color.FromRgb(0xAD, 0x56, 0xFF),
            "Neon" => Color.FromRgb(0xFF, 0x1C, 0x67),
            _ => Colors.Transparent,
        };

        // Only the default arm yields alpha 0. ShadowDepth 0 centres the shadow, so it reads as a
        // glow all around the emblem.
        Effect = c.A == 0 ? null : new DropShadowEffect
        {
            Color = c,
            ShadowDepth = 0,
            BlurRadius = 12,
            Opacity = 1,
        };
    }

    /// <summary>
    /// Mouse-over turns the emblem: a larger turn on enter, a small
    /// one on leave.
    /// </summary>
    public void SetHover(bool on)
    {
        if (IsVisible)
        {
            // Entering turns 120° over 550 ms, and leaving turns 22° over 250 ms.
            Turn(on ? 120 : 22, on ? 550 : 250);
        }
    }

    private void Turn(double degrees, int ms)
    {
        RotateTransform r = Spinner;
        // Example: from 100 and degrees 120 set the base angle to 220 and animate from 100 to 220.
        // FillBehavior.Stop then hands back to that same base value, so the turn ends without a
        // jump.
        double from = r.Angle % 360.0;
        r.Angle = (from + degrees) % 360;
        r.BeginAnimation(RotateTransform.AngleProperty, new DoubleAnimation(
            from, from + degrees, TimeSpan.FromMilliseconds(ms))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
            FillBehavior = FillBehavior.Stop,
        });
    }

    /// <summary>
    /// Whirl-spin while an application launches; with both layers
    /// shown, the ring also swings back and returns.
    /// </summary>
    public void Whirl()
    {
        if (!IsVisible)
        {
            return;
        }
        // Two full turns leave the base angle where it started.
        Turn(720, 650);
        if (Kind == "ringspiral")
        {
            // In ringspiral mode Spinner is the spiral, so the ring is free to swing to -30° and
            // back over 400 ms, holding 0 at the end.
            DoubleAnimation swing = new(0, -30, TimeSpan.FromMilliseconds(200))
            {
                AutoReverse = true,
                EasingFunction = new QuadraticEase(),
            };
            ringRot.BeginAnimation(RotateTransform.AngleProperty, swing);
        }
    }
}
