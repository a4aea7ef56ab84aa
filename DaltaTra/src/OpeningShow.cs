/*
 * Plays the opening as a separate run of this same program with a saver flag, first downloading
 * the video if it is not on disk yet and posting progress toasts. Music that was playing is
 * stopped for the run and restarted when that process exits. The optional callback runs once on
 * every path, whether the fetch fails, the start fails or the video ends.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace DaltaTra;

/// <summary>
/// The warm-up. It fetches the opening the first time it plays.
/// </summary>
static class OpeningShow
{
    public static async void Play(App app, Action? after = null)
    {
        if (!File.Exists(Saver.VideoPath))
        {
            Toast.Show("Opening night", "Fetching the opening (84 MB), one time only…", "\uE896");
            int shown = 0;
            var fetched = await OpeningFetch.EnsureAsync(p =>
            {
                // Reports only in steps of 20: with shown at 20, a report of 47 passes and rounds
                // shown down to 40, so 55 is then skipped.
                if (p < shown + 20) return;
                shown = p - p % 20;
                app.Dispatcher.BeginInvoke(() => Toast.Show("Opening night", $"Fetching the opening… {shown}%", "\uE896"));
            });
            if (!fetched)
            {
                Toast.Show("Opening night", "Couldn't fetch the opening. Check your connection and try again.", "\uE7BA");
                after?.Invoke();
                return;
            }
        }

        // The music pauses while the opening plays.
        bool resume = app.Music.Playing;
        if (resume) app.Music.Stop();

        try
        {
            var screen = Process.Start(new ProcessStartInfo(Environment.ProcessPath!, "--saver") { UseShellExecute = false });
            if (screen == null)
            {
                if (resume) app.Music.Start();
                after?.Invoke();
                return;
            }
            screen.EnableRaisingEvents = true;
            screen.Exited += (_, _) => app.Dispatcher.BeginInvoke(() =>
            {
                if (resume) app.Music.Start();
                after?.Invoke();
            });
        }
        catch (Exception e)
        {
            Paths.Log("opening: " + e.Message);
            if (resume) app.Music.Start();
            after?.Invoke();
        }
    }
}
