/*
 * Shows a volume or brightness level in a small passive window centred above the taskbar. Listen
 * wires it to the app's audio bus and a brightness watcher; both end in Display, which paints,
 * places, shows and restarts a hide timer, and Closed undoes that wiring. Nothing shows before
 * Listen, since Display returns while no app is held.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace DaltaTra;

// The overlay that appears when volume or brightness changes. The window
// passes every click through and never takes the keyboard, so it can sit
// under a fullscreen game without annoying it.
public partial class Osd : Window
{
    PanelBrightness? brightness;
    App? shell;

    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(1550) };

    public Osd()
    {
        InitializeComponent();
        // The handle only exists from SourceInitialized on, so the passive styles are applied here
        // rather than in the constructor.
        SourceInitialized += (_, _) => Overlay.Passive(this);
        timer.Tick += (_, _) => { timer.Stop(); Hide(); };
        Closed += (_, _) =>
        {
            timer.Stop();
            brightness?.Dispose();
            // Off the audio bus, so a closed window is no longer listening.
            if (shell != null) shell.Audio.Changed -= Volume;
            shell = null;
        };
    }

    internal void Listen(App app)
    {
        shell = app;
        app.Audio.Changed += Volume;
        app.Audio.Start();

        // Brightness readings are posted to this window's dispatcher before any element is
        // touched, and always painted as light and unmuted.
        brightness = new PanelBrightness(value => Dispatcher.BeginInvoke(() => Display(value, false, true)));
        brightness.Start();
    }

    // Any volume change reports the new level on the bus; the popup is one
    // subscriber and shows only when asked to.
    private void Volume(bool popup)
    {
        // Reports with popup false still change the level but leave the window as it is.
        if (!popup || shell == null) return;
        Display(shell.Audio.Percent, shell.Audio.Muted, false);
    }

    // The glyph for the speaker's state.
    internal static string Speaker(int value, bool mute)
        => mute ? "\uE74F" : value == 0 ? "\uE992" : value < 34 ? "\uE993" : value < 67 ? "\uE994" : "\uE995";

    // Paints the overlay for an exact level, without touching where it sits or
    // showing it, so a screenshot can have something real in it.
    internal void Paint(int percent, bool mute, bool light, string? name = null)
    {
        LevelIcon.Text  = light ? "\uE706" /*Brightness*/ : Speaker(percent, mute);
        Caption.Text    = !string.IsNullOrWhiteSpace(name) ? name! : light ? "Brightness" : mute ? "Muted" : "Volume";
        Reading.Text    = percent.ToString() + "%";
        // With the window's 360 width, 50 percent gives a 129 wide bar and puts the mark at 123.
        Level.Width     = (Width - 102) * percent / 100;        // 51 for each border + margin
        Level.Opacity   = mute ? 0.3 : 1;
        Tip.X           = Level.Width - 6;                       // the mark's own radius
        Star.Visibility = mute ? Visibility.Collapsed : Visibility.Visible;
    }

    internal void Display(int percent, bool mute, bool light, string? name = null)
    {
        if (shell == null || Dispatcher.HasShutdownStarted) return;
        Paint(percent, mute, light, name);
        Left = (SystemParameters.PrimaryScreenWidth - Width) / 2;
        Top  = Overlay.Bottom(shell) - Height;
        if (!IsVisible)
        {
            Show();
            // Shown in place: the opacity does the settling.
            if (SystemParameters.ClientAreaAnimation)
                BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(110)));
        }
        // Restarting on each call keeps the window up until 1550 ms pass with no new change.
        timer.Stop();
        timer.Start();
    }
}
