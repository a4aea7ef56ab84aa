/*
 * Tracks the operating system's media sessions and exposes one session's title, artist, source app
 * id, cover art and play state to the UI. Start gets the session manager and listens for session
 * changes. Hook re-attaches playback listeners to every session, and SelectSession picks one and
 * triggers Read. Read gathers metadata away from the UI thread, builds the bitmap on the
 * dispatcher, and publishes everything with one Changed only if no newer read has started. All
 * WinRT events are marshalled onto the dispatcher captured at construction, so the object belongs
 * to the thread that created it.
 */
using System.IO;
using System.Windows.Media;
using Windows.Media.Control;

namespace DaltaTra;

/// <summary>
/// Whatever is playing on the system, read from Windows' media session.
///
/// SMTC is the standard, so this works with Spotify, browsers, VLC, anything that reports
/// to it — and sees nothing else, reads no audio. No API, no key, nothing to configure.
/// Metadata and album covers both come from WinRT; nothing is fetched from the network.
/// </summary>
internal sealed class NowPlaying
{
    public string Title { get; private set; } = "";
    public string Artist { get; private set; } = "";
    public string App { get; private set; } = "";
    public ImageSource? Art { get; private set; }
    public bool Playing { get; private set; }
    /// <summary>
    /// A selected session that reports an empty title still counts as no media.
    /// </summary>
    public bool HasMedia => session != null && Title.Length > 0;

    public event Action? Changed;

    /// <summary>
    /// Captured from the constructing thread; session, watched and the public properties are only
    /// assigned from callbacks posted here.
    /// </summary>
    private readonly System.Windows.Threading.Dispatcher ui =
        System.Windows.Threading.Dispatcher.CurrentDispatcher;

    private GlobalSystemMediaTransportControlsSessionManager? manager;
    private GlobalSystemMediaTransportControlsSession? session;
    /// <summary>
    /// Exactly the sessions carrying our OnPlayback handler, kept so Hook can detach these before
    /// attaching to the new list.
    /// </summary>
    private GlobalSystemMediaTransportControlsSession[] watched = [];

    /// <summary>
    /// Bumped by every Read; a finished read publishes only if its number is still the latest.
    /// </summary>
    private int revision;

    /// <summary>
    /// Nothing can await an async void, so failures are caught and logged here rather than
    /// escaping.
    /// </summary>
    public async void Start()
    {
        try
        {
            manager = await GlobalSystemMediaTransportControlsSessionManager.RequestAsync();

            // The manager re-points at the most recent session; we listen on every
            // session and always show the one that says it's playing, since a page
            // can leave a paused media element behind and steal the slot.
            manager.CurrentSessionChanged += (_, _) => ui.BeginInvoke(Hook);
            manager.SessionsChanged += (_, _) => ui.BeginInvoke(Hook);
            Hook();
        }
        catch (Exception ex) { Paths.Log("now playing: " + ex.Message); }
    }

    private static bool IsPlaying(GlobalSystemMediaTransportControlsSession s)
        => s.GetPlaybackInfo()?.PlaybackStatus
           == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing;

    private void Hook()
    {
        if (manager == null) return;
        try
        {
            // Detaching first keeps a session that survives into the new list from holding two
            // handlers and reselecting twice per change.
            foreach (var old in watched) old.PlaybackInfoChanged -= OnPlayback;
            watched = [.. manager.GetSessions()];
            foreach (var fresh in watched) fresh.PlaybackInfoChanged += OnPlayback;
            SelectSession();
        }
        catch (Exception ex) { Paths.Log("media sessions: " + ex.Message); }
    }

    // Playing wins; among the paused, the one the manager last named.
    private void SelectSession()
    {
        GlobalSystemMediaTransportControlsSession? best;
        try
        {
            best = manager?.GetCurrentSession();
            // Example: the manager names a paused tab while another session plays, so the playing
            // one wins; if none plays, the manager's choice stays, possibly null.
            if (best == null || !IsPlaying(best))
                best = watched.FirstOrDefault(IsPlaying) ?? best;
        }
        catch { return; }

        // OnProps moves only when the choice changes, so reselecting the same session never stacks
        // handlers, yet Read still runs to refresh play state.
        if (session != null && session != best) session.MediaPropertiesChanged -= OnProps;
        if (best != null && session != best) best.MediaPropertiesChanged += OnProps;
        session = best;
        _ = Read();
    }

    private void OnProps(GlobalSystemMediaTransportControlsSession s,
                         MediaPropertiesChangedEventArgs e)
        => ui.BeginInvoke(() => _ = Read());

    private void OnPlayback(GlobalSystemMediaTransportControlsSession s,
                            PlaybackInfoChangedEventArgs e)
        => ui.BeginInvoke(SelectSession);

    private async Task Read()
    {
        // Session and revision are captured up front because SelectSession may swap the session
        // during the awaits below.
        int request = ++revision;
        var s = session;

        string title = "", artist = "", app = "";
        bool playing = false;
        ImageSource? art = null;

        try
        {
            if (s != null)
            {
                app = s.SourceAppUserModelId ?? "";
                playing = IsPlaying(s);
                var p = await s.TryGetMediaPropertiesAsync();
                title = p?.Title ?? "";
                artist = p?.Artist ?? "";

                if (p?.Thumbnail != null)
                {
                    // The thumbnail is copied whole into memory so decoding doesn't depend on the
                    // WinRT stream, which closes when the using block ends.
                    var ms = new MemoryStream();
                    using (var stream = await p.Thumbnail.OpenReadAsync())
                    {
                        await stream.AsStreamForRead().CopyToAsync(ms);
                        ms.Position = 0;
                        // ImageSource is UI's to make; off WinRT, as everything else here is.
                        art = await ui.InvokeAsync(() =>
                        {
                            var img = new System.Windows.Media.Imaging.BitmapImage();
                            img.BeginInit();
                            img.StreamSource = ms;
                            // OnLoad decodes during EndInit, and Freeze then lets the finished
                            // image cross threads.
                            img.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                            img.DecodePixelWidth = 256;   // tile-sized is plenty, and cheaper
                            img.EndInit(); img.Freeze();
                            return (ImageSource)img;
                        });
                    }
                }
            }
        }
        catch (Exception ex) { Paths.Log("now playing read: " + ex.Message); }

        // Runs after a failure too, publishing whatever was gathered before it, or the empty
        // defaults.
        await ui.InvokeAsync(() =>
        {
            if (request != revision) return;      // a newer read has overtaken this one
            Title = title; Artist = artist; App = app; Playing = playing; Art = art;
            Changed?.Invoke();
        });
    }

    /// <summary>
    /// How far through the song we are, and how long the song is, in seconds.
    /// Derives position from when it was last reported, so the bar advances
    /// between polls instead of stepping.
    /// </summary>
    public (double pos, double length) Timeline()
    {
        try
        {
            if (session != null)
            {
                var t = session.GetTimelineProperties();
                // Both values are measured from StartTime, so a timeline starting above zero still
                // gives a bar from zero.
                double length = (t.EndTime - t.StartTime).TotalSeconds;
                double pos = (t.Position - t.StartTime).TotalSeconds;

                // A timestamp at or before the epoch means none was reported, so no extrapolation.
                // Example: 30 s reported 2 s ago at rate 1 gives 32 s.
                if (Playing && t.LastUpdatedTime > DateTimeOffset.UnixEpoch)
                {
                    double rate = session.GetPlaybackInfo()?.PlaybackRate ?? 1.0;
                    pos += Math.Max(0, (DateTimeOffset.UtcNow - t.LastUpdatedTime).TotalSeconds) * rate;
                }
                // A zero or negative length, as with no timeline, falls through to (0, 0).
                if (length > 0) return (Math.Clamp(pos, 0, length), length);
            }
        }
        catch { }
        return (0, 0);
    }

    /// <summary>
    /// The Try result is ignored; a changed play state comes back through OnPlayback and Read.
    /// </summary>
    public async void PlayPause()
    { try { if (session != null) await session.TryTogglePlayPauseAsync(); } catch { } }

    public async void Next()
    { try { if (session != null) await session.TrySkipNextAsync(); } catch { } }

    public async void Previous()
    { try { if (session != null) await session.TrySkipPreviousAsync(); } catch { } }
}
