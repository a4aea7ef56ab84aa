/*
 * Shows a single reusable notice window at the bottom-right of the primary screen. Show queues
 * work onto the app dispatcher, which fills and positions the shared instance and restarts a
 * four-second timer that closes it.
 */
namespace DaltaTra;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;

/// Servant toast above the taskbar. One shared window, reused to replace. Click-through —
/// Seltabex reports, never blocks. Takes the message explicitly; never scrapes the page.
public partial class Toast : Window
{
    /// <summary>
    /// The shared instance, cleared in the Closed handler so the next Show builds a fresh window.
    /// </summary>
    private static Toast? current;
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(4) };

    internal Toast()
    {
        InitializeComponent();
        SourceInitialized += (_, _) => Overlay.Passive(this);
        timer.Tick += (_, _) => Close();
        Closed += (_, _) =>
        {
            timer.Stop();
            // Cleared only when this window is still the shared one, so closing an older window
            // can't drop a newer toast.
            if (ReferenceEquals(current, this)) current = null;
        };
    }

    public static void Show(string title, string body, string icon = "\uEA8F")
    {
        if (Application.Current is not App app || Paths.Preview || app.Dispatcher.HasShutdownStarted) return;
        app.Dispatcher.BeginInvoke(() =>
        {
            // Checked again because shutdown can begin between queuing and running.
            if (app.Dispatcher.HasShutdownStarted) return;
            var toast = current ??= new Toast();
            toast.SetMessage(title, body, icon);
            toast.Left = SystemParameters.PrimaryScreenWidth - toast.Width - 16;
            toast.Top = Overlay.Bottom(app) - toast.Height;
            if (!toast.IsVisible) toast.Show();
            if (SystemParameters.ClientAreaAnimation)
                toast.BeginAnimation(OpacityProperty, new DoubleAnimation(0.2, 1, TimeSpan.FromMilliseconds(140)));
            // Restarting resets the countdown, so each message stays four seconds after the latest
            // call.
            toast.timer.Stop();
            toast.timer.Start();
        });
    }

    internal void SetMessage(string title, string body, string icon)
    {
        Heading.Text = title;
        Message.Text = body;
        Symbol.Text = icon;
    }
}
