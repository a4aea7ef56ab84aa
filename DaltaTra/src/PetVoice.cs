/*
 * Speaks the pet's recorded lines from a JSON manifest under Assets/voice. Say picks one line
 * sequence from a category while holding back recent picks, then queues its keys, and Advance
 * plays them one at a time. Each line moves on when the player reports it ended or failed, or when
 * the next timer fires as a backstop. Subtitles go to a lazily created bubble that fades after the
 * last line, and MouthLevel samples the current line's mouth track while Speaking.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace DaltaTra;

/// <summary>
/// The pet's voice, played with the engine's own MediaPlayer so it shares
/// the speaker with her music.
/// </summary>
public sealed class PetVoice
{
    private readonly App app;

    public PetVoice(App app, bool silent = false)
    {
        this.app = app;
        string manifest = Path.Combine(Root, "voice.json");
        // When silent is set or there is no manifest, data stays empty, so Ready is false and Say
        // always returns false.
        if (!silent && File.Exists(manifest))
            data = JsonSerializer.Deserialize<Data>(File.ReadAllText(manifest)) ?? new Data();

        player.MediaEnded += (_, _) => Advance();
        player.MediaFailed += (_, _) => Advance();
        next.Tick += (_, _) => { next.Stop(); Advance(); };
        // The tick checks Speaking again, so a speech that began after the note keeps its bubble.
        noteFade.Tick += (_, _) => { noteFade.Stop(); if (!Speaking) bubble?.FadeOut(2.2); };
    }

    public bool Ready => data.lines.Count > 0;
    public bool Speaking { get; private set; }

    /// <summary>How open her mouth is right now, from the line's mouth track; 0 is closed.</summary>
    public int MouthLevel
    {
        get
        {
            if (!Speaking || current == null || current.mouth.Length == 0) return 0;
            // The mouth track holds one digit per 1/24 s, so 0.5 s in gives index 12. Unvoiced
            // lines are timed by clock, which Advance restarts for each line.
            int i = (int)((VoiceEnabled ? player.Position.TotalSeconds : clock.Elapsed.TotalSeconds) * 24);
            if (i >= current.mouth.Length) return 0;
            return current.mouth[i] - '0';
        }
    }

    private bool VoiceEnabled => app.Settings.PetVoice && !app.Settings.PetQuiet && !App.Quiet;

    /// <summary>One in-flight speech: its lines, queued. A new line stops the old one.</summary>
    public bool Say(string cat, bool polite = false)
    {
        // With voice off but subtitles on, a line still runs, timed by the next timer alone.
        if (!Ready || (!VoiceEnabled && !app.Settings.PetSubtitles)) return false;
        if (polite && Speaking) return false; // a polite line never interrupts one already in hand
        if (!data.cats.TryGetValue(cat, out var lines) || lines.Count == 0) return false;

        // A category should not keep repeating itself. Hold back a rotation of
        // recent picks; once they cover the whole category, start over.
        if (!recent.TryGetValue(cat, out var held)) held = recent[cat] = new();
        var all = Enumerable.Range(0, lines.Count).Where(i => !held.Contains(i)).ToList();
        if (all.Count == 0)
        {
            held.Clear();
            all = Enumerable.Range(0, lines.Count).ToList();
        }
        int pick = all[rng.Next(all.Count)];
        // At most min(8, count / 2) picks are held back. A category of 5 lines holds back its last
        // 2 picks, and a one-line category holds back none, so its only line always repeats.
        held.Enqueue(pick);
        while (held.Count > Math.Min(8, lines.Count / 2)) held.Dequeue();

        // Stop clears any queued keys and timers first, so the new speech replaces the old one
        // rather than joining it.
        Stop();
        foreach (string key in lines[pick]) pending.Enqueue(key);
        // Set before Advance, which clears it again if the chosen sequence is empty.
        Speaking = true;
        Advance();
        return true;
    }

    /// <summary>Apply the latest setting to a line that is already playing.</summary>
    public void ApplyVolume() => player.Volume = Math.Clamp(app.Settings.PetVolume, 0, 1);

    public void Stop()
    {
        pending.Clear();
        next.Stop();
        noteFade.Stop();
        player.Stop();
        Speaking = false;
    }

    private void Advance()
    {
        // Whatever called Advance, the pending timer is stopped so the queue cannot advance twice.
        next.Stop();
        if (pending.Count == 0)
        {
            Speaking = false;
            bubble?.FadeOut(2.2);
            return;
        }

        string key = pending.Dequeue();
        var line = data.lines[key];
        current = line;
        clock.Restart();

        // A line shorter than 1.2 s is held for 1.2 s in the bubble and the timers.
        double seconds = Math.Max(1.2, line.dur);
        if (app.Settings.PetSubtitles)
            ShowBubble(line.en, app.Settings.PetSubtitlesJa ? line.ja : null, seconds);

        if (VoiceEnabled)
        {
            player.Open(new Uri(Path.Combine(Root, key + ".mp3")));
            player.Volume = Math.Clamp(app.Settings.PetVolume, 0, 1);
            player.Play();
            // MediaEnded is the real signal; the timer is the backstop for a
            // file the player refuses to say is finished.
            next.Interval = TimeSpan.FromSeconds(seconds + 2.5);
        }
        else
        {
            // Without audio the timer stands in for playback: dur 2 with 40 characters of English
            // waits 2 + 0.6 + 1.2 = 3.8 s.
            next.Interval = TimeSpan.FromSeconds(seconds + 0.6 + line.en.Length * 0.03);
        }
        next.Start();
    }

    /// <summary>A line in the bubble with no voice behind it, for small moments.</summary>
    public void Note(string en, double seconds = 6)
    {
        // A note never displaces the bubble of a spoken line.
        if (Speaking) return;
        ShowBubble(en, null, seconds);
        noteFade.Stop();
        noteFade.Interval = TimeSpan.FromSeconds(seconds + 1.5);
        noteFade.Start();
    }

    private void ShowBubble(string en, string? ja, double dur)
    {
        // The window is reused until Hide closes it and nulls the field.
        bubble ??= new SpeechWindow();
        bubble.SetFrame(app.Affection.Caption);
        bubble.Show(en, ja, dur, anchor?.Invoke());
    }

    private readonly Data data = new();
    private readonly MediaPlayer player = new();
    private readonly Queue<string> pending = new();
    /// <summary>
    /// For each category, the indices of recent picks in the order they were made.
    /// </summary>
    private readonly Dictionary<string, Queue<int>> recent = new();
    private readonly DispatcherTimer next = new();
    private readonly DispatcherTimer noteFade = new();
    private readonly Stopwatch clock = new();
    private SpeechWindow? bubble;
    private Func<Rect>? anchor;

    public void AttachTo(Func<Rect> petRect) => anchor = petRect;

    public void Hide()
    {
        Stop();
        bubble?.Close();
        bubble = null;
    }

    private Line? current;

    private static readonly string Root = Path.Combine(AppContext.BaseDirectory, "Assets", "voice");
    private static readonly Random rng = new();

    private sealed class Data
    {
        /// <summary>
        /// The property names must match the manifest's keys exactly, because System.Text.Json
        /// matches names case-sensitively by default. cats maps a category to its alternatives, and
        /// each alternative is a list of line keys played in order.
        /// </summary>
        public Dictionary<string, List<List<string>>> cats { get; set; } = new();
        /// <summary>
        /// A line's key also names its mp3 file under Root.
        /// </summary>
        public Dictionary<string, Line> lines { get; set; } = new();
    }

    private sealed class Line
    {
        public string en { get; set; } = "";
        public string ja { get; set; } = "";
        public string mouth { get; set; } = "";
        public double dur { get; set; }
    }
}
