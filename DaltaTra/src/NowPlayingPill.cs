/*
 * Shows the current song in a bar pill and keeps it in step with either the app's own bar music or
 * the platform's media session, chosen by ShowingMusic. Refresh is the single redraw path: the
 * Loaded handler wires it to the player-moved, media and music change events, and it sets
 * visibility, text, cover, glyph and tooltip. In lyrics mode Refresh starts FetchLyrics, which
 * calls Refresh again when it finishes, and ShowLyricLine runs a 60 ms timer so DrawLyric can
 * estimate the song position and slide a two-stop gradient across the title. A short press plays
 * or pauses, a drag off the bar calls PullPlayer, and the wheel sets volume.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace DaltaTra;

/// <summary>What the bar shows of whatever is playing, with media keys a hover away.</summary>
internal sealed class NowPlayingPill : Border
{
    /// <summary>
    /// The change callback applies the new width to both text blocks at once; it does not run for
    /// the default of 150, so the constructor sets the starting width itself.
    /// </summary>
    public static readonly DependencyProperty TextWidthProperty = DependencyProperty.Register(
        nameof(TextWidth), typeof(double), typeof(NowPlayingPill), new PropertyMetadata(150.0,
            (d, e) => ((NowPlayingPill)d).title.MaxWidth = ((NowPlayingPill)d).artist.MaxWidth = (double)e.NewValue));

    /// <summary>How much of the pill's width the song names may fill.</summary>
    public double TextWidth { get => (double)GetValue(TextWidthProperty); set => SetValue(TextWidthProperty, value); }

    private readonly Image art;
    /// <summary>
    /// playGlyph is passed into the middle button instead of being built there, so Refresh can
    /// change its text between the playing and paused glyphs.
    /// </summary>
    private readonly TextBlock title, artist, playGlyph;
    private readonly StackPanel controls;
    /// <summary>
    /// Both sources are null until Loaded and again after Unloaded, which is why the button actions
    /// reach them through ? and Refresh returns early without them.
    /// </summary>
    private NowPlaying? media;
    private MusicBox? music;

    /// <summary>The soundtrack is on, so the pill follows it rather than the platform's.</summary>
    private bool ShowingMusic => ((App)Application.Current).Soundtrack;

    /// <summary>
    /// The icon font and colour are looked up in the app's resources, so those resources must exist
    /// before any pill is built.
    /// </summary>
    private static TextBlock Glyph(string g) => new()
    {
        Text = g, FontFamily = (FontFamily)Application.Current.FindResource("Glyphs"), FontSize = 13,
        Foreground = (Brush)Application.Current.FindResource("Blush"),
        VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center
    };

    public NowPlayingPill()
    {
        art = new Image { Width = 28, Height = 28, Stretch = Stretch.UniformToFill };
        title = new TextBlock { FontSize = 13, TextTrimming = TextTrimming.CharacterEllipsis };
        artist = new TextBlock { FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis };
        playGlyph = Glyph("\uE768");

        controls = new StackPanel { Orientation = Orientation.Horizontal, Visibility = Visibility.Collapsed, VerticalAlignment = VerticalAlignment.Center };

        Visibility = Visibility.Collapsed;
        TextElement.SetFontFamily(this, (FontFamily)Application.Current.FindResource("Cond"));
        CornerRadius = new CornerRadius(8);
        Padding = new Thickness(4, 3, 8, 3);
        Margin = new Thickness(4, 0, 4, 0);
        Background = Brushes.Transparent;
        Cursor = Cursors.Hand;
        VerticalAlignment = VerticalAlignment.Center;

        title.Foreground = (Brush)Application.Current.FindResource("Blush");
        artist.Foreground = (Brush)Application.Current.FindResource("Dim");
        title.MaxWidth = artist.MaxWidth = TextWidth;

        var cover = new Border { CornerRadius = new CornerRadius(5), ClipToBounds = true, Child = art, Margin = new Thickness(0, 0, 8, 0),
                                 Background = (Brush)Application.Current.FindResource("Plum") };
        // ClipToBounds alone would clip to a square; this rounded 28 by 28 clip matches the art
        // size and the border's corner radius of 5.
        cover.Clip = new RectangleGeometry(new Rect(0, 0, 28, 28), 5, 5);

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Children = { title, artist } };
        // The choice between bar music and the platform session is made at click time, so turning
        // the soundtrack on or off takes effect without rebuilding the buttons.
        controls.Children.Add(Btn("\uE892", "Back", () => { if (ShowingMusic) music?.Previous(); else media?.Previous(); }));
        controls.Children.Add(Btn(null, "Play or pause", PlayPause, content: playGlyph));
        controls.Children.Add(Btn("\uE893", "Next", () => { if (ShowingMusic) music?.Next(); else media?.Next(); }));

        Child = new StackPanel { Orientation = Orientation.Horizontal, Children = { cover, text, controls } };

        MouseRightButtonUp += (_, e) =>
        {
            if (Paths.Preview || Application.Current is not App app) return;
            e.Handled = true;
            app.Settings.PillLyrics = !app.Settings.PillLyrics;
            // LyricsMode needs both settings, so turning on the pill's lyrics also turns on the
            // general setting when it was off, and only in that case does the notice explain where
            // lyrics come from.
            if (app.Settings.PillLyrics && !app.Settings.LyricsEnabled)
            {
                app.Settings.LyricsEnabled = true;
                Toast.Show("Lyrics on the bar", "Lyrics come from lrclib.net, so the song's title and " +
                    "artist are sent there. Right-click the song again for its name.", "\uE8D6");
            }
            app.Settings.Save();
            Refresh();
        };

        // Every other couple of seconds would do for a music note on a bar, but the highlight
        // sweeps word by word and a stepping fill is exactly what a karaoke overlay must not do.
        lyricTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(60) };
        // Each tick redraws from the current position estimate; ShowLyricLine starts and stops
        // this timer, and Unloaded stops it too.
        lyricTimer.Tick += (_, _) => DrawLyric();

        MouseEnter += (_, _) =>
        {
            controls.Visibility = Visibility.Visible;
            controls.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(140)));
            Background = new SolidColorBrush(Color.FromArgb(48, 208, 120, 144));
        };
        // Leaving hides the controls at once, with no fade to match the one on entry.
        MouseLeave += (_, _) => { controls.Visibility = Visibility.Collapsed; Background = Brushes.Transparent; };

        // Dragging off the bar brings the player down. Capture makes the movement flow here
        // even once it leaves the pill.
        Point? press = null;
        MouseLeftButtonDown += (_, e) =>
        {
            // Not while the controls show: capture here would take the buttons' clicks from them.
            if (Paths.Preview || controls.IsMouseOver || !CaptureMouse()) return;
            // If capture fails, press stays null and the move and release handlers ignore the
            // gesture. The press point is kept in screen coordinates so it can be compared with
            // positions read after the pointer has left the pill.
            press = PointToScreen(e.GetPosition(this));
            e.Handled = true;
        };
        LostMouseCapture += (_, _) => press = null;
        MouseMove += (_, e) =>
        {
            if (press is null || e.LeftButton != MouseButtonState.Pressed) return;
            var at = PointToScreen(e.GetPosition(this));
            var app = (App)Application.Current;

            // Back over the strip is a retreat, not a pull.
            if (app.OverBar(at) || (at - press.Value).Length < SystemParameters.MinimumVerticalDragDistance) return;
            // Releasing capture raises LostMouseCapture, which clears press, so the button-up that
            // ends this drag is not also taken as a click.
            ReleaseMouseCapture();
            app.PullPlayer(at);
        };
        MouseLeftButtonUp += (_, e) =>
        {
            if (press is null) return;
            var drag = PointToScreen(e.GetPosition(this)) - press.Value;
            ReleaseMouseCapture();
            // A release closer to the press than the system's minimum drag distance counts as a
            // click; a longer release that never pulled the player does nothing.
            if (drag.Length < SystemParameters.MinimumHorizontalDragDistance) PlayPause();
            e.Handled = true;
        };

        PreviewMouseWheel += (_, e) =>
        {
            // A zero delta has no direction, so it is ignored without marking the event handled.
            if (Paths.Preview || Application.Current is not App app || e.Delta == 0) return;
            e.Handled = true;
            if (music?.Playing == true)
            {
                // The ear is closer than both the speaker and an unknown media client.
                var vol = VolumeWheel.Level(app.Settings.MusicVolume, e.Delta);
                music.SetVolume(vol);
                app.Settings.Save();
                // Bar music gets its own volume level, read from the saved setting and stepped by
                // the wheel delta, and the overlay shows it as a percentage under its own label.
                app.ShowVolume(VolumeWheel.Percent(vol), false, "Bar music");
                return;
            }
            // The system volume overlay appears only when Adjust reports a change, and it carries
            // the mute state.
            if (app.Audio.Adjust(e.Delta)) app.ShowVolume(app.Audio.Percent, app.Audio.Muted);
        };

        Loaded += (_, _) =>
        {
            // Loaded can fire more than once; the non-null media check stops the handlers being
            // subscribed twice, and Unloaded nulls the sources so a later Loaded subscribes again.
            // Its Refresh restarts the lyrics lookup and timer that Unloaded stopped.
            if (Application.Current is not App app || media is not null) return;
            app.PlayerMoved += Refresh;
            media = app.Media;
            media.Changed += Refresh;
            music = app.Music;
            music.Changed += Refresh;
            Refresh();
        };
        Unloaded += (_, _) =>
        {
            if (Application.Current is App app) app.PlayerMoved -= Refresh;
            if (media is not null) media.Changed -= Refresh;
            if (music is not null) music.Changed -= Refresh;
            media = null;
            music = null;
            // A detached pill keeps no timer ticking and no lookup pending; clearing the key lets
            // the next Loaded fetch this song's lyrics again.
            lyricTimer.Stop();
            lookup?.Cancel();
            lyricKey = "";
        };
    }

    private Border Btn(string? glyph, string tip, Action click, TextBlock? content = null)
    {
        // The glyph is used only when no content is given, which is why it can be asserted
        // non-null there.
        var b = new Border { Width = 26, Height = 26, CornerRadius = new CornerRadius(13), Background = Brushes.Transparent, ToolTip = tip, Child = content ?? Glyph(glyph!) };
        b.MouseEnter += (_, _) => b.Background = (Brush)Application.Current.FindResource("Plum");
        b.MouseLeave += (_, _) => b.Background = Brushes.Transparent;
        // The pill's own drag handling is on the pill, and eats this gesture if we let it bubble.
        b.MouseLeftButtonUp += (_, e) => { click(); e.Handled = true; };
        // The tooltip text doubles as the button's accessible name.
        AutomationProperties.SetName(b, tip);
        return b;
    }

    private void PlayPause()
    {
        if (ShowingMusic) { music?.PlayPause(); return; }
        media?.PlayPause();
    }

    /// <summary>Shows a made-up song, to present the bar as it ships.</summary>
    internal void Sample(ImageSource? cover)
    {
        art.Source = cover;
        title.Text = "Velvet Moon";
        artist.Text = "The Night Shift";
        // Sample uses the glyph Refresh shows while playing.
        playGlyph.Text = "\uE769";
        Visibility = Visibility.Visible;
    }

    /// <summary>Lyrics show only when both settings are on, and never in preview.</summary>
    private bool LyricsMode => Application.Current is App a && a.Settings.PillLyrics && a.Settings.LyricsEnabled && !Paths.Preview;

    private CancellationTokenSource? lookup;
    /// <summary>
    /// Title and artist joined by a newline; a matching key means the lyrics for this song are
    /// already fetched or on their way.
    /// </summary>
    private string lyricKey = "";
    private Lrc? lyric;
    /// <summary>
    /// The last timeline reading as position and length in seconds, and the tick count it was read
    /// at; a sampled value of 0 means no reading yet.
    /// </summary>
    private (double secs, double length) clock;
    private long sampled;
    /// <summary>
    /// -2 differs from -1 and from every line index, so the next DrawLyric rewrites both text
    /// lines.
    /// </summary>
    private int shownLine = -2;

    private async void FetchLyrics(string songTitle, string songArtist)
    {
        var key = songTitle + "\n" + songArtist;
        // Refresh calls this on every redraw, and this early return is what keeps the closing
        // Refresh from starting another fetch.
        if (key == lyricKey) return;
        lyricKey = key;
        lyric = null;
        shownLine = -2;
        // A newer song cancels the older lookup, and the check after the await also drops a late
        // result if the key has moved on.
        lookup?.Cancel();
        var cts = lookup = new CancellationTokenSource();
        try
        {
            var raw = await LyricsClient.Find(songTitle, songArtist, cts.Token);
            if (cts.IsCancellationRequested || key != lyricKey) return;
            // Item2 of the timeline is the song length, handed to the parser; with no App it falls
            // back to 0.
            var length = Application.Current is App a ? (ShowingMusic ? a.Music.Timeline : a.Media.Timeline()).Item2 : 0;
            lyric = raw is null ? null : Lrc.Parse(raw, length);
            // A parse with no lines counts as no lyrics, so the pill stays on the song name.
            if (lyric?.Lines.Length == 0) lyric = null;
        }
        catch (Exception) { /* the pill stays quiet about its own plumbing */ }
        // Refresh runs even after a failure, so the tooltip can say no synced lyrics were found.
        Refresh();
    }

    /// <summary>Estimates the song's position from the player's timeline, sampled twice a second and
    /// carried forward on the monotonic tick clock in between.</summary>
    private void DrawLyric()
    {
        if (Application.Current is not App { } app || lyric is null) return;
        var now = Environment.TickCount64;
        var barMusic = ShowingMusic;
        // The platform timeline is read when there is no sample yet or the last one is at least
        // 500 ms old; bar music is read on every tick.
        if ((sampled == 0 || now - sampled >= 500) || barMusic)
        {
            // Bar music is read on every tick; the platform's timeline is sampled less often.
            clock = barMusic ? app.Music.Timeline : app.Media.Timeline();
            sampled = now;
        }
        var (secs, _) = clock;
        // Between samples the platform position is carried forward by the elapsed ticks, but only
        // while it is playing. Example: a reading of 30.0 s taken 260 ms ago gives an estimate of
        // 30.26 s.
        var est = secs + (barMusic || media?.Playing != true ? 0 : (now - sampled) / 1000.0);
        var line = lyric.At(est);
        if (line != shownLine)
        {
            shownLine = line;
            // Before the first timed line the title shows a note, and the artist line shows the
            // line coming next.
            title.Text = line >= 0 ? lyric.Lines[line].Text : "♪";
            artist.Text = line + 1 < lyric.Lines.Length ? lyric.Lines[line + 1].Text : "";
        }

        // Word by word, weighted by length, where the file times its words; otherwise unfilled.
        var words = line >= 0 ? lyric.Lines[line].Words : null;
        double fill = 0;
        if (words is { Length: > 0 })
        {
            var total = words.Sum(w => w.Text.Length);
            double sung = 0;
            foreach (var w in words) sung += w.Text.Length * w.Fill(est);
            // Each word counts by its length. Example: with words of 1 and 4 letters reporting
            // fills of 1 and 0.5, sung is 1 + 2 = 3 of 5, so the fill is 0.6.
            fill = total > 0 ? sung / total : 0;
        }
        // Both stops share one offset, which gives a hard edge: the title is the lit colour up to
        // the fill fraction of its width and the unlit colour after it.
        lit.Offset = unlit.Offset = fill;
    }

    /// <summary>
    /// The same two stops are reused for every brush so DrawLyric can move them without building a
    /// new brush each tick.
    /// </summary>
    private readonly GradientStop lit = new(Colors.White, 0), unlit = new(Colors.White, 0);
    private readonly DispatcherTimer lyricTimer;

    /// <summary>Switches the title between a plain song name and a karaoke fill.</summary>
    private void ShowLyricLine(bool on)
    {
        if (on)
        {
            // The colours are read again from resources each time karaoke turns on.
            lit.Color = ((SolidColorBrush)Application.Current.FindResource("Pink")).Color;
            unlit.Color = ((SolidColorBrush)Application.Current.FindResource("Blush")).Color;
            title.Foreground = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 0), GradientStops = { lit, unlit } };
            // Lyric lines get more room than a song name.
            title.MaxWidth = artist.MaxWidth = TextWidth * 1.6;
            if (!lyricTimer.IsEnabled) lyricTimer.Start();
        }
        else
        {
            lyricTimer.Stop();
            title.Foreground = (Brush)Application.Current.FindResource("Blush");
            title.MaxWidth = artist.MaxWidth = TextWidth;
            // Resetting shownLine makes the next karaoke session redraw its first line.
            shownLine = -2;
        }
    }

    private void Refresh()
    {
        // Unloaded nulls both sources; a lyrics lookup that ends after that has nothing to draw.
        if (media is null || music is null) return;
        // Hidden while the player is detached, or when nothing is playing.
        if (((App)Application.Current).Detached || (media?.HasMedia != true && !ShowingMusic))
        {
            Visibility = Visibility.Collapsed;
            return;
        }
        if (Visibility != Visibility.Visible)
        {
            Visibility = Visibility.Visible;
            BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(220)));
        }

        // The soundtrack source has no artist, so the artist line and tooltip carry only the
        // title.
        var songTitle = ShowingMusic ? music!.Title : media!.Title;
        var songArtist = ShowingMusic ? "" : media!.Artist;

        // Fetch as we learn the song, and draw nothing about lyrics until they're here — guessed
        // or stale lines would be worse than an ordinary pill.
        if (LyricsMode) FetchLyrics(songTitle, songArtist);
        // Karaoke also needs the source to be playing; while paused, the pill shows the plain song
        // name even when lyrics are loaded.
        var karaoke = LyricsMode && lyric is not null && (ShowingMusic ? music!.Playing : media!.Playing);
        ShowLyricLine(karaoke);
        if (!karaoke) { title.Text = songTitle; artist.Text = songArtist; }
        else DrawLyric();
        art.Source = ShowingMusic ? MusicBox.Cover : media!.Art;
        playGlyph.Text = (ShowingMusic ? music!.Playing : media!.Playing) ? "\uE769" : "\uE768";
        // The tooltip's last line describes what right-clicking will do next, and says when the
        // lookup found nothing.
        ToolTip = (songArtist.Length > 0 ? $"{songTitle} · {songArtist}" : songTitle)
            + "\nDrag off the bar to open the player"
            + (LyricsMode ? (lyric is null ? "\nNo synced lyrics for this song · right-click for its name" : "\nRight-click for the song's name") : "\nRight-click for synced lyrics");
    }
}
