/*
 * Builds a topmost, non-activating, click-through bubble window in code and drives it through a
 * show, type and fade cycle. Show resets state, measures and places the window, then a
 * render-priority timer reveals the line one character per tick and starts the bobbing wait marker
 * once done. FadeOut finishes any unfinished typing, then runs a delayed opacity animation that
 * hides the window; the shared fading flag lets a later Show cancel that pending hide. SetFrame
 * swaps the bitmap background for a coloured, rounded border on box and tape alike, and
 * CaptionPreview reuses the same construction to hand out only the visual tree.
 */
using Sys = System;
using W = System.Windows;
using C = System.Windows.Controls;
using M = System.Windows.Media;
using A = System.Windows.Media.Animation;
using T = System.Windows.Threading;
using E = System.Windows.Media.Effects;

namespace DaltaTra;

/// <summary>
/// Femme Seltabex's speech bubble: a Win95 dialog with the pixel-cat tape on top.
/// Appears beside her whenever the Studio says something.
/// For Restore: styles rose/mint/twilight/gold tint the bubble and the tape;
/// the default stays as drawn.
/// </summary>
public sealed class SpeechWindow : W.Window
{
    private readonly C.TextBlock text = new(), sub = new();
    private readonly C.Image wait = new();
    private readonly C.Grid root;
    private readonly C.Border box, tapeTint;
    /// <summary>
    /// Kept so SetFrame can put the bitmap background back when the default style is chosen after a
    /// tinted one.
    /// </summary>
    private readonly M.Brush classic;
    private readonly T.DispatcherTimer typer = new(T.DispatcherPriority.Render);
    /// <summary>
    /// full is the whole trimmed line, shown how many of its characters are on screen; the timer
    /// and FadeOut both read them.
    /// </summary>
    private string full = "";
    private int shown;
    /// <summary>
    /// True only between FadeOut starting and its animation completing; Show clears it, which turns
    /// a pending Completed handler into a no-op.
    /// </summary>
    private bool fading;

    [Sys.Runtime.InteropServices.DllImport("user32.dll")] private static extern int GetWindowLong(Sys.IntPtr h, int i);
    [Sys.Runtime.InteropServices.DllImport("user32.dll")] private static extern int SetWindowLong(Sys.IntPtr h, int i, int v);

    private static M.ImageSource Img(string name) =>
        new M.Imaging.BitmapImage(new Sys.Uri("pack://application:,,,/Assets/img/" + name));

    public SpeechWindow()
    {
        WindowStyle = W.WindowStyle.None;
        AllowsTransparency = true;
        Background = M.Brushes.Transparent;
        ShowInTaskbar = false;
        Topmost = true;
        ShowActivated = false;
        ResizeMode = W.ResizeMode.NoResize;
        // Only the height follows content, so the width stays 430 and Place can use Width before
        // layout.
        SizeToContent = W.SizeToContent.Height;
        Width = 430;
        Title = "Femme Seltabex says";
        var serif = W.Application.Current.TryFindResource("Serif") as M.FontFamily ?? new M.FontFamily("Georgia");
        var cond = W.Application.Current.TryFindResource("Cond") as M.FontFamily ?? new M.FontFamily("Segoe UI");

        // The bubble art — Win95 window bitmap, lifted whole, no recolor.
        classic = new M.ImageBrush(Img("speech_box.png")) { Stretch = M.Stretch.Fill };
        box = new C.Border
        {
            Margin = new W.Thickness(0, 16, 0, 0),
            Padding = new W.Thickness(30, 26, 30, 22),
            MinHeight = 104,
            Background = classic
        };
        text.FontFamily = cond;
        text.FontSize = 17;
        text.Foreground = M.Brushes.White;
        text.TextWrapping = W.TextWrapping.Wrap;
        // Tall enough for the parentheses on Phrygian lines ((), …) to breathe.
        text.LineHeight = 23;
        sub.FontSize = 12;
        sub.Foreground = new M.SolidColorBrush(M.Color.FromRgb(0xC9, 0xA9, 0xB9));
        sub.TextWrapping = W.TextWrapping.Wrap;
        sub.Margin = new W.Thickness(0, 6, 0, 0);
        sub.FontFamily = new M.FontFamily("Yu Gothic UI, Meiryo UI, Segoe UI");
        var words = new C.StackPanel();
        words.Children.Add(text);
        words.Children.Add(sub);
        box.Child = words;

        // The tape, clipped to her drawn name-slot; the script name sits on it.
        var tape = new C.Grid
        {
            HorizontalAlignment = W.HorizontalAlignment.Left,
            VerticalAlignment = W.VerticalAlignment.Top,
            Margin = new W.Thickness(14, 0, 0, 0),
            Width = 190,
            Height = 32
        };
        tape.Children.Add(new C.Image { Source = Img("speech_tape.png"), Stretch = M.Stretch.Fill });
        // The tape tints WITH the frame — one unit, light to dark.
        tapeTint = new C.Border { IsHitTestVisible = false };
        tape.Children.Add(tapeTint);
        tape.Children.Add(new C.TextBlock
        {
            Text = "Femme Seltabex",
            FontFamily = serif,
            FontSize = 17,
            Foreground = M.Brushes.White,
            HorizontalAlignment = W.HorizontalAlignment.Center,
            VerticalAlignment = W.VerticalAlignment.Center,
            Margin = new W.Thickness(0, 0, 0, 2),
            Effect = new E.DropShadowEffect { BlurRadius = 3, ShadowDepth = 1, Opacity = 0.6,
                Color = M.Color.FromRgb(0x5A, 0x00, 0x2A) }
        });

        // The blinking triangle: shown once the line is fully typed.
        wait.Source = Img("speech_wait.png");
        wait.Width = 19;
        wait.HorizontalAlignment = W.HorizontalAlignment.Right;
        wait.VerticalAlignment = W.VerticalAlignment.Bottom;
        wait.Margin = new W.Thickness(0, 0, 22, 12);
        wait.Opacity = 0;
        wait.RenderTransform = new M.TranslateTransform();

        root = new C.Grid
        {
            Effect = new E.DropShadowEffect { BlurRadius = 14, ShadowDepth = 3, Opacity = 0.55 }
        };
        root.Children.Add(box);
        root.Children.Add(tape);
        root.Children.Add(wait);
        Content = root;

        typer.Tick += (_, _) =>
        {
            // Advances one character per tick; Min keeps shown within bounds, so a zero-length
            // line just stops on the first tick with an empty text.
            shown = Sys.Math.Min(full.Length, shown + 1);
            text.Text = full[..shown];
            if (shown >= full.Length) { typer.Stop(); ShowWait(); }
        };
        // Stops ticks from touching controls after the window is closed.
        Closed += (_, _) => typer.Stop();

        // Pointer clicks pass through — we are a bubble, not a window.
        SourceInitialized += (_, _) =>
        {
            var h = new Sys.Windows.Interop.WindowInteropHelper(this).Handle;
            var ex = GetWindowLong(h, -20);
            // ORs three flags into the extended style read from the same index, keeping the
            // existing bits; this needs the handle, so it waits for SourceInitialized.
            SetWindowLong(h, -20, ex | 0x00000080 | 0x08000000 | 0x00000020);
        };
    }

    /// <summary>Recolor and re-shape the bubble + tape for a Restore frame
    /// (same tape, tinted with the frame so the family reads as one thing).</summary>
    internal void SetFrame(string style)
    {
        (M.Color border, M.Color fill, int round) = style switch
        {
            "Rose"     => (System.Windows.Media.Color.FromRgb(0xEF, 0x77, 0xB1), System.Windows.Media.Color.FromRgb(0x2B, 0x10, 0x22), 13),
            "Gold"     => (System.Windows.Media.Color.FromRgb(0xDB, 0xB0, 0x6E), System.Windows.Media.Color.FromRgb(0x26, 0x18, 0x12), 2),
            "Mint"     => (System.Windows.Media.Color.FromRgb(0x7F, 0xF1, 0xCE), System.Windows.Media.Color.FromRgb(0x0B, 0x27, 0x29), 18),
            "Twilight" => (System.Windows.Media.Color.FromRgb(0xB8, 0x9D, 0xFF), System.Windows.Media.Color.FromRgb(0x1D, 0x13, 0x39), 8),
            _          => (System.Windows.Media.Colors.Transparent, System.Windows.Media.Colors.Transparent, 0)
        };
        // round is 0 only for the default arm, which also catches unknown style names, so every
        // check on round means classic versus tinted.
        tapeTint.Background = round == 0 ? null : new M.SolidColorBrush(fill);
        // Tinted styles fill the box with the same colour as the tape; the default falls back to
        // the bitmap brush.
        box.Background = tapeTint.Background ?? classic;
        box.BorderBrush = round == 0 ? null : new M.SolidColorBrush(border);
        box.BorderThickness = new W.Thickness(round == 0 ? 0 : 2);
        box.CornerRadius = new W.CornerRadius(round);
        // The fill is opaque, so in tinted styles this border covers the tape bitmap with the same
        // colour, border and corners as the box.
        tapeTint.BorderBrush = box.BorderBrush;
        tapeTint.BorderThickness = box.BorderThickness;
        tapeTint.CornerRadius = box.CornerRadius;
    }

    /// <summary>Static bubble preview for the Restore editor — no window, no animation.</summary>
    internal static W.FrameworkElement CaptionPreview(string style)
    {
        var b = new SpeechWindow();
        b.SetFrame(style);
        b.text.Text = "Glad you stopped by.";
        // Detaching root from the window lets the caller place it in another tree, since an
        // element can have only one parent; the window itself is never shown, and is closed so it
        // does not stay registered with the application.
        b.Content = null;
        b.Close();
        return b.root;
    }

    /// <summary>
    /// en must not be null because it is trimmed directly; ja may be null, which hides the
    /// subtitle.
    /// </summary>
    public void Show(string en, string ja, double seconds, W.Rect? pet)
    {
        fading = false;
        // Removing the opacity clock first lets the local value of 1 take effect and cancels any
        // fade still in progress.
        BeginAnimation(OpacityProperty, null);
        Opacity = 1;
        full = en.Trim();
        shown = 0;
        text.Text = "";
        sub.Text = ja?.Trim() ?? "";
        sub.Visibility = string.IsNullOrEmpty(ja) ? W.Visibility.Collapsed : W.Visibility.Visible;
        wait.BeginAnimation(OpacityProperty, null);
        wait.Opacity = 0;
        // Spreads typing over three quarters of seconds, clamped to 12 to 60 ms per character: 4
        // seconds over 50 characters gives 0.06, over 200 gives 0.015.
        typer.Interval = Sys.TimeSpan.FromSeconds(
            Sys.Math.Clamp(seconds * 0.75 / Sys.Math.Max(1, full.Length), 0.012, 0.060));
        typer.Start();
        if (!IsVisible) Show();
        // Forces a measure so ActualHeight is real before Place and the scale origin use it.
        UpdateLayout();
        Place(pet);
        // Soft hatch: ease out of a slightly squashed puff.
        var sc = new M.ScaleTransform(0.96, 0.96, Width / 2, ActualHeight);
        root.RenderTransform = sc;
        var ease = new A.BackEase { Amplitude = 0.4, EasingMode = A.EasingMode.EaseOut };
        sc.BeginAnimation(M.ScaleTransform.ScaleXProperty,
            new A.DoubleAnimation(1, Sys.TimeSpan.FromMilliseconds(220)) { EasingFunction = ease });
        sc.BeginAnimation(M.ScaleTransform.ScaleYProperty,
            new A.DoubleAnimation(1, Sys.TimeSpan.FromMilliseconds(220)) { EasingFunction = ease });
    }

    private void Place(W.Rect? pet)
    {
        var wa = W.SystemParameters.WorkArea;
        // Falls back to 140 when the window has not been laid out yet.
        var h = ActualHeight > 0 ? ActualHeight : 140;
        if (pet is { } r)
        {
            // Above her head, tape anchored near it; clamp inside the screen.
            Left = Sys.Math.Clamp(r.Left + r.Width / 2 - Width / 2, wa.Left + 8, wa.Right - Width - 8);
            // The bubble's bottom edge sits 2% down into the pet rect, but its top never rises
            // above the work area's top plus 8.
            Top = Sys.Math.Max(wa.Top + 8, r.Top + r.Height * 0.02 - h);
        }
        else
        {
            // Without a pet rect the bubble goes to the bottom-right corner of the work area with
            // a 24 px gap.
            Left = wa.Right - Width - 24;
            Top = wa.Bottom - h - 24;
        }
    }

    private void ShowWait()
    {
        wait.Opacity = 1;
        // Moves 4 px down and back each 420 ms; with AutoReverse one repeat is a full bob, so six
        // bobs last about five seconds.
        var bob = new A.DoubleAnimation(0, 4, Sys.TimeSpan.FromMilliseconds(420))
        {
            AutoReverse = true, RepeatBehavior = new A.RepeatBehavior(6),
            EasingFunction = new A.SineEase()
        };
        ((M.TranslateTransform)wait.RenderTransform).BeginAnimation(M.TranslateTransform.YProperty, bob);
    }

    /// <summary>Fade out after a grace beat. A new line shown before it fires cancels
    /// (one AnimationClock drives Opacity, so the animation is detached first).</summary>
    public void FadeOut(double afterSeconds)
    {
        // Repeated calls while a fade is pending return here, so they never restart the grace
        // period.
        if (!IsVisible || fading) return;
        fading = true;
        // Cuts typing short so the whole line is on screen during the grace period.
        if (typer.IsEnabled) { typer.Stop(); text.Text = full; ShowWait(); }  // skipped: show the line whole
        // BeginTime delays the fade; until then the opacity stays at its local value of 1.
        var a = new A.DoubleAnimation(1, 0, Sys.TimeSpan.FromMilliseconds(380))
        {
            BeginTime = Sys.TimeSpan.FromSeconds(afterSeconds)
        };
        a.Completed += (_, _) =>
        {
            if (!fading) return;    // a new line arrived during the beat
            fading = false;
            Hide();
            // Detached after hiding so the next Show starts fully opaque without a visible flash.
            BeginAnimation(OpacityProperty, null);
            Opacity = 1;
        };
        BeginAnimation(OpacityProperty, a);
    }
}
