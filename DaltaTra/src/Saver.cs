/*
 * The screensaver run of the shell: TryRun claims the saver's argument forms before anything else
 * starts, plays the opening video full screen on a black window, and ends the process when the
 * video ends or fails, on any key, on a click, or once the mouse moves. VideoPath is the copy the
 * setup installs beside DaltaTra.exe (Assets\video\opening_en.mp4) when it exists, else the file
 * OpeningFetch downloads, so a clip fetched once plays every time after.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace DaltaTra;

static class Saver
{
    static readonly string Installed = Path.Combine(AppContext.BaseDirectory, "Assets", "video", "opening_en.mp4");
    internal static string VideoPath => File.Exists(Installed) ? Installed : OpeningFetch.Target;

    /// <summary>
    /// Claims "--saver" (OpeningShow and the start menu's lock) and Windows' screensaver forms:
    /// "/s" plays, while "/p" (preview) and "/c" (settings) have nothing to show and exit. Anything
    /// else returns false. Runs before App.Settings exists, so it reads no settings.
    /// </summary>
    internal static bool TryRun(App app, string[] args)
    {
        var form = args.Length == 0 ? "" : args[0].ToLowerInvariant();
        if (form is not ("--saver" or "/s") && !form.StartsWith("/p") && !form.StartsWith("/c")) return false;
        if (form is not ("--saver" or "/s") || !File.Exists(VideoPath)) { app.Shutdown(); return true; }
        var video = new MediaElement { Source = new Uri(VideoPath), Stretch = Stretch.Uniform,
            LoadedBehavior = MediaState.Play, UnloadedBehavior = MediaState.Close };
        var window = new Window
        {
            Title = "Seltabex Bell", Content = video, Background = Brushes.Black, WindowStyle = WindowStyle.None,
            ResizeMode = ResizeMode.NoResize, WindowState = WindowState.Maximized, Topmost = true,
            ShowInTaskbar = false, Cursor = Cursors.None,
        };
        window.Closed += (_, _) => app.Shutdown();
        video.MediaEnded += (_, _) => window.Close();
        video.MediaFailed += (_, e) => { Paths.Log("saver: " + e.ErrorException?.Message); window.Close(); };
        window.KeyDown += (_, _) => window.Close();
        window.MouseDown += (_, _) => window.Close();
        // The first move only records where the pointer rests; a shift of more than 8 units ends.
        Point? rest = null;
        window.MouseMove += (_, e) =>
        {
            var at = e.GetPosition(window);
            rest ??= at;
            if ((at - rest.Value).Length > 8) window.Close();
        };
        window.Show();
        window.Activate();
        return true;
    }
}
