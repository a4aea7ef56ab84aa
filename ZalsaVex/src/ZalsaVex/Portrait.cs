/*
 * The guide's animated portrait, a canvas that Salon moves onto each new page. Every tick at the
 * performance's Fps shows the picture Performance.At picks for the cue and frame, with the lips
 * from Overlay laid over it at the voice line's mouth level. The cue's voice line starts on its
 * speech frame unless muted, and the music loops while it is on. Nothing plays until Play or Music
 * is called, so Shoot can pose single frames through Preview.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace ZalsaVex;

internal sealed class Portrait : Canvas
{
    private readonly Performance show;
    private readonly Image body = new() { Stretch = Stretch.Fill }, lips = new() { Stretch = Stretch.Fill };
    /// <summary>
    /// The pictures keep the table's Width:Height, scaled by this to fit the canvas, centred and
    /// standing on its bottom edge at (left, top).
    /// </summary>
    private readonly double scale, left, top;
    private DispatcherTimer? clock;
    /// <summary>
    /// Time since the cue started. Frames are read from it so the lips keep pace with the voice,
    /// which plays in real time while DispatcherTimer ticks come late on Windows' 15.6 ms timer.
    /// </summary>
    private readonly Stopwatch since = new();
    private MediaPlayer? voice, music;
    private Cue? cue;
    private int frame;
    private bool muted, musicOn;

    public Portrait(Performance show)
    {
        this.show = show;
        Width = 420; Height = 385;
        scale = Math.Min(Width / show.Width, Height / show.Height);
        body.Width = show.Width * scale; body.Height = show.Height * scale;
        left = (Width - body.Width) / 2; top = Height - body.Height;
        SetLeft(body, left); SetTop(body, top);
        lips.Visibility = Visibility.Hidden;
        Children.Add(body);
        Children.Add(lips);
    }

    /// <summary>Starts the cue from its first frame; its voice line plays unless muted.</summary>
    public void Play(Cue next, bool mute)
    {
        cue = next; muted = mute; frame = 0;
        since.Restart();
        voice?.Stop();
        if (!muted)
        {
            voice ??= new MediaPlayer();
            voice.Open(new Uri(Studio.Asset($"voice/{next.Key}.mp3")));
        }
        if (clock is null)
        {
            clock = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.0 / show.Fps) };
            clock.Tick += (_, _) => Tick();
        }
        clock.Start();
        Tick();
    }

    /// <summary>Stops the voice line; the picture keeps moving with the lips shut.</summary>
    public void Silence()
    {
        muted = true;
        voice?.Stop();
    }

    public void Music(bool on)
    {
        musicOn = on;
        if (!on) { music?.Stop(); return; }
        if (music is null)
        {
            music = new MediaPlayer();
            music.MediaEnded += (_, _) => { music.Position = TimeSpan.Zero; music.Play(); };
            music.Open(new Uri(Studio.Asset("music/" + Cue.Music)));
        }
        music.Play();
    }

    /// <summary>Replays the current cue with a random reaction as its gesture, without the voice.</summary>
    public void Approve()
    {
        if (cue is not null) Play(cue with { Gesture = Cue.Reactions[Random.Shared.Next(Cue.Reactions.Length)] }, true);
    }

    public void Close()
    {
        clock?.Stop();
        voice?.Close();
        music?.Close();
    }

    /// <summary>Poses one frame at once, with no timer or sound, for Shoot.</summary>
    public void Preview(Cue pose, int at, bool mute, bool withMusic)
    {
        cue = pose; muted = mute; musicOn = withMusic;
        Show(at);
    }

    /// <summary>Shows the frame the clock has reached; frame is the first one not yet passed.</summary>
    private void Tick()
    {
        var now = (int)(since.Elapsed.TotalSeconds * show.Fps);
        if (!muted && frame <= show.Speech(cue!) && now >= show.Speech(cue!)) voice?.Play();
        frame = now + 1;
        Show(now);
    }

    private void Show(int at)
    {
        var pose = show.At(cue!, at, musicOn);
        body.Source = Studio.Image(pose.Path);
        // The mouth string counts frames from the speech frame; a muted cue keeps the lips shut.
        var lip = muted ? null : show.Overlay(pose, show.Lines[cue!.Key].Level(at - show.Speech(cue)));
        lips.Visibility = lip is null ? Visibility.Hidden : Visibility.Visible;
        if (lip is null) return;
        lips.Source = Studio.Image("pet/mouth/" + lip.Texture);
        lips.Width = lip.Width * scale; lips.Height = lip.Height * scale;
        SetLeft(lips, left + lip.X * scale); SetTop(lips, top + lip.Y * scale);
    }
}
