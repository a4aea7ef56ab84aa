/*
 * Drives the floating player. It reads the active source, either the soundtrack or system media as
 * chosen by app.Soundtrack, on every Changed event and on every 45 ms timer tick, then shows the
 * title, artist, cover and progress. Refresh resets the position sample and, only when the
 * title/artist pair changes, calls Cancel and starts LoadLyrics for the new pair. Tick estimates
 * the playback position between samples and passes it to Draw. Draw rebuilds the word row only
 * when the current lyric line changes and otherwise just moves gradient offsets. Cancel clears all
 * lyric state, so a late fetch for an old song has nothing to paint into.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Documents;
namespace DaltaTra;

public partial class PlayerWindow
{
    private readonly App app;
    private readonly System.Windows.Threading.DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(45) };
    /// <summary>
    /// Token source for the lyric fetch in flight; replaced for each new title/artist pair and null
    /// when none is running.
    /// </summary>
    private System.Threading.CancellationTokenSource? lookup;
    private Lrc? lyrics;
    /// <summary>
    /// One entry per word of the current line, pairing it with the two stops of its brush so Draw
    /// can move them every tick without rebuilding controls.
    /// </summary>
    private readonly List<(LyricWord Word, GradientStop Out, GradientStop In)> sweep = new();
    /// <summary>
    /// Pair last used to decide on a lookup; setting it to null makes the next Refresh fetch again.
    /// </summary>
    private (string Title, string Artist)? last;
    private (double Elapsed, double Length) clock;
    /// <summary>
    /// TickCount64 at which clock was read; 0 means the next Tick must read it.
    /// </summary>
    private long sampled;
    /// <summary>
    /// Cancel resets this to -2 so the next Draw rebuilds the line, unless At returns that same
    /// value.
    /// </summary>
    private int line = -2;

    internal PlayerWindow(App app) {
        this.app = app;
        InitializeComponent();
        // In preview mode the window never subscribes or ticks; Simulate fills it instead.
        if (Paths.Preview) return;
        app.Media.Changed += Refresh;
        app.Music.Changed += Refresh;
        timer.Tick += (_, _) => Tick();
        // Unsubscribing here stops the app's events from keeping a closed window alive and calling
        // Refresh on it.
        Closed += (_, _) => { timer.Stop(); Cancel(); app.Media.Changed -= Refresh; app.Music.Changed -= Refresh; };
        SetLyrics(app.Settings.LyricsEnabled);
        Refresh();
        timer.Start();
    }
    internal void MovePlayer() {
        if (Mouse.LeftButton != MouseButtonState.Pressed) return;
        DragMove();
        // DragMove returns once the button is released, so a drop with the pointer over the bar
        // closes the window.
        if (IsVisible && Mouse.LeftButton == MouseButtonState.Released && app.OverBar(PointToScreen(Mouse.GetPosition(this)))) Close();
    }

    internal void KeepInView() {
        if (!IsVisible) return;
        var a = SystemParameters.WorkArea;
        // Positions outside the primary screen's bounds are left as they are; otherwise the window
        // is clamped into the work area, e.g. Left 1700 with width 340 and right edge 1920 becomes
        // 1580.
        if (Left < 0 || Top < 0 || Left >= SystemParameters.PrimaryScreenWidth || Top >= SystemParameters.PrimaryScreenHeight) return;
        Left = Math.Max(a.Left, Math.Min(Left, a.Right - ActualWidth));
        Top = Math.Max(a.Top, Math.Min(Top, a.Bottom - ActualHeight));
    }
    private void Handle_Down(object sender, MouseButtonEventArgs e) { MovePlayer(); }
    private void Home_Click(object sender, RoutedEventArgs e) { Close(); }
    private void Back_Click(object sender, RoutedEventArgs e) {
        if (app.Soundtrack) app.Music.Previous(); else app.Media.Previous();
    }
    private void Next_Click(object sender, RoutedEventArgs e) {
        if (app.Soundtrack) app.Music.Next(); else app.Media.Next();
    }
    private void Play_Click(object sender, RoutedEventArgs e) {
        if (app.Soundtrack) app.Music.PlayPause(); else app.Media.PlayPause();
    }
    private void Lyrics_Click(object sender, RoutedEventArgs e) {
        app.Settings.LyricsEnabled = !app.Settings.LyricsEnabled;
        app.Settings.Save();
        SetLyrics(app.Settings.LyricsEnabled);
        Refresh();
        // Deferred so the clamp runs after layout has applied the new Height and ActualHeight is
        // current.
        Dispatcher.BeginInvoke(KeepInView);
    }
    private void SetLyrics(bool on) {
        Lyrics.Content = on ? "Lyrics  ·  On" : "Lyrics  ·  Off";
        Lyrics.Background = (System.Windows.Media.Brush)FindResource(on ? "ActiveFill" : "HoverFill");
        Verse.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        MinHeight = on ? 346 : 240;
        Height = on ? Math.Max(Height, 390) : 246;
        // Cleared so the Refresh that follows a toggle fetches lyrics again instead of returning
        // early.
        last = null;
    }

    private void Refresh() {
        bool soundtrack = app.Soundtrack;
        Song.Text = soundtrack ? app.Music.Title : app.Media.HasMedia ? app.Media.Title : "Nothing playing";
        Artist.Text = soundtrack ? "Seltabex Bell" : app.Media.Artist;
        Cover.Source = soundtrack ? MusicBox.Cover : app.Media.Art ?? MusicBox.Cover;
        Play.Content = (soundtrack ? app.Music.Playing : app.Media.Playing) ? "\uE769" : "\uE768";
        Play.IsEnabled = soundtrack || app.Media.HasMedia;
        // Forces Tick to read the timeline now rather than extrapolate from an old sample.
        sampled = 0;
        Tick();
        var key = (Song.Text, Artist.Text);
        // Same pair as before keeps the current lyrics, so play/pause changes do not refetch.
        if (last is { } a && a == key) return;
        last = key;
        Cancel();
        if (!app.Settings.LyricsEnabled) return;
        if (soundtrack || !app.Media.HasMedia || string.IsNullOrWhiteSpace(Artist.Text)) {
            Plain.Text = soundtrack ? "Instrumental soundtrack" : "Waiting for a title and artist.";
            return;
        }
        lookup = new();
        _ = LoadLyrics(Song.Text, Artist.Text, lookup.Token);
    }

    private void Cancel() {
        lookup?.Cancel();
        lookup?.Dispose();
        lookup = null;
        lyrics = null;
        line = -2;
        Current.Children.Clear();
        sweep.Clear();
        Plain.Text = Following.Text = "";
        Scroll.ScrollToTop();
    }

    private async Task LoadLyrics(string title, string artist, CancellationToken token) {
        Plain.Text = "Looking for lyrics…";
        try {
            var text = await LyricsClient.Find(title, artist, token);
            // A key change during the await has cancelled this token and cleared the view, so
            // writing now would show the previous song's lyrics.
            if (token.IsCancellationRequested) return;
            if (text is null) Plain.Text = "No lyrics found.";
            else { ShowLyrics(text); Tick(); }
        } catch (Exception) {
            if (!token.IsCancellationRequested) Plain.Text = "Lyrics unavailable. Toggle lyrics to retry.";
        }
    }

    private void ShowLyrics(string text) {
        // When the length is unknown (0 or less), Draw never sweeps, so timed lines are shown as
        // joined plain text instead.
        lyrics = Lrc.Parse(text, clock.Length);
        Plain.Text = lyrics.Lines.Length == 0 ? lyrics.Plain : "";
        if (lyrics.Lines.Length > 0 && clock.Length <= 0) Plain.Text = string.Join("\n", lyrics.Lines.Select(l => l.Text));
    }

    private void Tick() {
        long now = Environment.TickCount64;
        // Media is sampled at most every 500 ms and the soundtrack on every tick. In between,
        // playing media adds wall time, e.g. 81 s sampled 300 ms ago gives 81.3 s, capped at the
        // length.
        if (sampled == 0 || now - sampled >= 500 || app.Soundtrack) { clock = app.Soundtrack ? app.Music.Timeline : app.Media.Timeline(); sampled = now; }
        var time = clock.Elapsed + (app.Media.Playing && !app.Soundtrack ? (now - sampled) / 1000.0 : 0);
        Draw(Math.Min(time, clock.Length));
    }
    /// <summary>
    /// 81 gives "1:21" and 213 gives "3:33".
    /// </summary>
    private static string Stamp(double seconds) => $"{(int)(seconds / 60)}:{(int)seconds % 60:00}";

    private void Draw(double time) {
        Elapsed.Text = clock.Length > 0 ? Stamp(time) : "–:––";
        Length.Text = clock.Length > 0 ? Stamp(clock.Length) : "–:––";
        Progress.ScaleX = clock.Length > 0 ? time / clock.Length : 0;
        if (lyrics is null || lyrics.Lines.Length == 0 || clock.Length <= 0) return;
        int at = lyrics.At(time);
        if (line != at) {
            line = at;
            Plain.Text = "";
            Current.Children.Clear();
            sweep.Clear();
            Scroll.ScrollToTop();
            Following.Text = at + 1 < lyrics.Lines.Length ? lyrics.Lines[at + 1].Text : "";
            if (at < 0) return;
            foreach (var word in lyrics.Lines[at].Words) {
                var brush = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 0) };
                // Both stops sit at the same offset, so each word has a hard edge: Pink to its
                // left and Blush to its right.
                var old = new GradientStop(((SolidColorBrush)FindResource("Pink")).Color, 0);
                var live = new GradientStop(((SolidColorBrush)FindResource("Blush")).Color, 0);
                brush.GradientStops.Add(old);
                brush.GradientStops.Add(live);
                sweep.Add((word, old, live));
                Current.Children.Add(new TextBlock { Text = word.Text, Foreground = brush, FontFamily = (FontFamily)FindResource("Serif"), FontSize = 26 });
            }
        }
        // Moving both stops together keeps that edge hard as it sweeps across the word.
        foreach (var (word, old, live) in sweep) old.Offset = live.Offset = word.Fill(time);
    }

    /// <summary>
    /// Fills fixed sample data for previews: "player" hides lyrics, "karaoke" gives timed lines and
    /// "plain" gives untimed text. At 81 of 213 s, the time lies between the 79 s and 84 s line
    /// stamps.
    /// </summary>
    internal void Simulate(string type) {
        SetLyrics(type != "player");
        Cover.Source = MusicBox.Cover;
        Song.Text = "Velvet Moon";
        Artist.Text = "The Night Shift";
        Play.Content = "\uE769";
        clock = (81, 213);
        if (type == "karaoke") ShowLyrics("[01:19.00]Meet me <01:20.50>under <01:21.50>velvet skies\n[01:24.00]When the last train leaves the light");
        if (type == "plain") ShowLyrics("Meet me under velvet skies\nWhen the last train leaves the light\nI can hear your heels on cobblestones\nTwo streets away tonight\n\nLeave a ribbon on the gate\nI’ll be home before it rains");
        Draw(clock.Elapsed);
    }
}
