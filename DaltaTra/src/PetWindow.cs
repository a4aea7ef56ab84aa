/*
 * The desktop pet's window: a transparent, topmost, non-activating window that stands on the work
 * area's bottom at Settings.PetX, sized by Settings.PetSize. The constructor reads Assets/pet/
 * pet.json (the table the setup's Performance reads: Fps, Width, Height and the frame count of each
 * clip) and is Ready only when that table names at least one idle clip. A frame timer at the
 * table's Fps plays PetStep scripts from Assets/pet/<clip>/NNN.png: a take started by Play, or,
 * between takes, her own idles, dances to the beat and chatter from PetRoutines. A click is a pat,
 * a drag and release a toss that falls back onto the bar under gravity, and the right-click menu
 * offers a drink, a tuck at the edge, the affection card, the bar's music entry (worded afresh each
 * time the menu opens, and only while the soundtrack is there) and hiding. She steps away from
 * fullscreen apps, takes the stage for the shot trick, bows at the end, and speaks and shows
 * subtitles through PetVoice; while she speaks, the lip picture for PetVoice.MouthLevel is laid over
 * her frame where Assets/pet/mouth.json places it for that clip and frame. PetPlayback holds the
 * rules that touch no WPF type.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Rectangle = System.Windows.Shapes.Rectangle;
using Polyline = System.Windows.Shapes.Polyline;

namespace DaltaTra;

/// <summary>
/// Femme Seltabex on your desktop.
/// </summary>
internal sealed class PetWindow : Window
{
    /// <summary>
    /// Her height at stage scale 1; the shot trick's scale is worked out against it.
    /// </summary>
    internal const double BaseHeight = 300;
    /// <summary>The same small overlap Companion uses to sit her on the bar's top edge.</summary>
    private const double BarOverlap = 3;
    /// <summary>How much of her stays in view while she is tucked at the edge.</summary>
    private const double PeekShown = 0.4;

    private static readonly string Root = Path.Combine(AppContext.BaseDirectory, "Assets", "pet");

    private readonly App app;
    private readonly Table? table;
    /// <summary>Idle clips from PetRoutines.Idles that the art holds.</summary>
    private readonly string[] idles = [];
    private readonly Image picture = new() { Stretch = Stretch.Uniform };
    /// <summary>Her lips per clip from Assets/pet/mouth.json; a clip it does not name shows none.</summary>
    private readonly Dictionary<string, PetPlayback.MouthPair> mouths;
    private readonly Image lip = new() { Stretch = Stretch.Fill, Visibility = Visibility.Collapsed };
    private readonly Dictionary<string, BitmapSource?> lipPictures = new();
    private readonly Rectangle tint;
    private readonly DispatcherTimer frames = new(DispatcherPriority.Render);
    private readonly DispatcherTimer chatter = new();
    private readonly Random rng = new();

    /// <summary>The running script, the step within it, and that step's frames in playing order.</summary>
    private List<PetStep> script = [];
    private int step;
    private PetStep? current;
    private int[] order = [];
    private int at;
    /// <summary>True while the script came from Play; her own idles and chatter are not takes.</summary>
    private bool take;
    private bool dancing;
    /// <summary>The clip whose frames are cached; only one clip is kept decoded at a time.</summary>
    private string cachedClip = "";
    private readonly Dictionary<int, BitmapSource?> cache = new();
    private string? tinted;
    /// <summary>Drinks so far, moved on by PetRoutines.DrinksAfter.</summary>
    private int drinks;
    private bool fullscreen, hiddenForGame, closed;

    /// <summary>A press, and whether it has become a drag; Release tells a pat from a toss.</summary>
    private bool pressed, held;
    private Point grab;
    private Vector velocity;
    private long moved;
    private bool flying;
    private PetPlayback.Fall fall;
    private long lastFrame;
    /// <summary>A slide along a path (tuck and peek), driven once per rendered frame.</summary>
    private Func<double, Point>? glide;
    private Action? glided;
    private long glideStart;
    private double glideSeconds;

    [DllImport("user32.dll")] private static extern int GetWindowLong(IntPtr h, int i);
    [DllImport("user32.dll")] private static extern int SetWindowLong(IntPtr h, int i, int v);
    private const int GWL_EXSTYLE = -20, WS_EX_TOOLWINDOW = 0x80, WS_EX_NOACTIVATE = 0x08000000;

    public PetWindow(App app)
    {
        this.app = app;
        table = Load<Table>("pet.json");
        mouths = Load<Dictionary<string, PetPlayback.MouthPair>>("mouth.json") ?? new();
        if (table is { Fps: > 0, Width: > 0, Height: > 0, Anims: not null })
            idles = PetRoutines.Idles.Where(table.Anims.ContainsKey).ToArray();
        Ready = idles.Length > 0;
        Voice = new PetVoice(app);
        // The bubble stands over her head wherever she is when a line starts.
        Voice.AttachTo(() => new Rect(Left, Top, Width, Height));

        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        Title = "Femme Seltabex";
        RenderOptions.SetBitmapScalingMode(picture, BitmapScalingMode.HighQuality);
        tint = TintLayer(picture);
        // The lip is placed in the table's pixels on a canvas scaled to her frame as the picture is.
        var lips = new Viewbox { Child = new Canvas { Width = table?.Width ?? 0, Height = table?.Height ?? 0, Children = { lip } } };
        Content = new Grid { Children = { picture, lips, tint } };
        ContextMenu = Menu();

        SourceInitialized += (_, _) =>
        {
            // A tool window stays out of Alt+Tab, and a non-activating one never takes the focus
            // from the window you are working in.
            var h = new WindowInteropHelper(this).Handle;
            SetWindowLong(h, GWL_EXSTYLE, GetWindowLong(h, GWL_EXSTYLE) | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE);
        };
        // A fullscreen app that was already open when she appeared counts too.
        Loaded += (_, _) => { fullscreen = app.InFullscreen; Dispatcher.BeginInvoke(Rechecks); };
        IsVisibleChanged += (_, _) => VisibleChanged();
        MouseLeftButtonDown += Press;
        MouseMove += Drag;
        MouseLeftButtonUp += Release;
        frames.Tick += (_, _) => Advance();
        chatter.Tick += (_, _) => Chatter();
        Closed += (_, _) =>
        {
            closed = true;
            SystemParameters.StaticPropertyChanged -= WorkAreaChanged;
            frames.Stop();
            chatter.Stop();
            StopFlight();
            StopGlide();
            Voice.Hide();
        };
        if (!Ready) return;
        // Subscribed only for a pet that will be shown, since the static event would keep a
        // discarded window alive.
        SystemParameters.StaticPropertyChanged += WorkAreaChanged;
        frames.Interval = TimeSpan.FromSeconds(1.0 / table!.Fps);
        Resize();
        Idle();
    }

    /// <summary>False when Assets/pet/pet.json is missing, unreadable or names no idle clip.</summary>
    internal bool Ready { get; }
    /// <summary>Tucked at the screen's edge, peeking out.</summary>
    internal bool IsTucked { get; private set; }
    /// <summary>Standing on another window's stage (the shot trick) rather than on the bar.</summary>
    internal bool OnStage { get; private set; }
    /// <summary>True from the moment Play accepts a script until its last frame has played.</summary>
    internal bool Busy => take;
    /// <summary>Her voice and the speech bubble over her head.</summary>
    internal PetVoice Voice { get; }

    /// <summary>The animation table, read the way the setup's Performance.Load reads it.</summary>
    private sealed record Table(int Fps, int Width, int Height, Dictionary<string, int> Anims);

    /// <summary>A table under Assets/pet, read the way the setup's Performance.Load reads it.</summary>
    private static T? Load<T>(string name) where T : class
    {
        var file = Path.Combine(Root, name);
        if (!File.Exists(file)) return null;
        try
        {
            return JsonSerializer.Deserialize<T>(File.ReadAllText(file),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            Paths.Log("pet: " + e.Message);
            return null;
        }
    }

    private bool Has(string clip) => table != null && table.Anims.TryGetValue(clip, out var n) && n > 0;

    /// <summary>Steps whose clip the art lacks are left out rather than played blank.</summary>
    private List<PetStep> Known(IEnumerable<PetStep> steps) => steps.Where(s => Has(s.Clip)).ToList();

    /// <summary>
    /// Plays a script. A priority script replaces whatever is running; any other starts only when
    /// she is free (PetPlayback.MayStart). Returns whether it started.
    /// </summary>
    internal bool Play(IEnumerable<PetStep> steps, bool priority = false)
    {
        if (!Ready || !IsVisible || held || flying) return false;
        var list = Known(steps);
        if (list.Count == 0 || !PetPlayback.MayStart(priority, take, current?.Clip)) return false;
        Run(list, true);
        return true;
    }

    private void Run(List<PetStep> steps, bool asTake)
    {
        script = steps;
        step = -1;
        take = asTake;
        dancing = false;
        Next();
    }

    /// <summary>Moves to the next step of the script; after the last one she goes back to idling.</summary>
    private void Next()
    {
        while (++step < script.Count)
        {
            var s = script[step];
            current = s;
            order = PetPlayback.Order(s, table!.Anims[s.Clip], table.Fps);
            at = 0;
            if (order.Length > 0) return;
        }
        Idle();
    }

    /// <summary>
    /// Between takes: the lurk while tucked, a dance while music plays and PetDance is on, and
    /// otherwise one of her idles.
    /// </summary>
    private void Idle()
    {
        PetStep next;
        bool dance = false;
        if (IsTucked && Has("lurk")) next = new PetStep("lurk", 4);
        else if (!OnStage && app.Settings.PetDance && app.MusicForDancing
            && PetRoutines.Dance(rng, current?.Clip) is var move && Has(move.Clip)) { next = move; dance = true; }
        else next = new PetStep(idles[rng.Next(idles.Length)], 1 + rng.Next(3));
        Run([next], false);
        dancing = dance;
    }

    /// <summary>One frame tick.</summary>
    private void Advance()
    {
        // Held in the hand or in the air, she keeps the frame she had.
        if (held || flying || current == null) return;
        if (at >= order.Length) Next();
        var s = current;
        int frame = order[at];
        // Dancing to a beat, the fist-pump clip follows the song instead of the clock; a beat
        // count below zero (before the track's first beat) plays on the clock.
        if (dancing && table!.Anims[s.Clip] == PetRoutines.PumpFrames
            && app.TryBeat(out var beats, out var bpm) && beats >= 0 && bpm > 0)
            frame = PetRoutines.FistPumpFrame(beats, bpm);
        if (s.Talk != null && at == Math.Min(Math.Max(0, s.TalkAt), order.Length - 1))
            // A take's line cuts in; her own chatter waits for a line already in hand.
            Voice.Say(s.Talk, polite: !take);
        ShowFrame(s.Clip, frame);
        ShowLip(s.Clip, frame);
        at++;
        var wanted = app.Affection.Tint;
        if (wanted != tinted) { Tint(tint, wanted); tinted = wanted; }
    }

    private void ShowFrame(string clip, int frame)
    {
        if (clip != cachedClip) { cache.Clear(); cachedClip = clip; }
        if (!cache.TryGetValue(frame, out var source)) cache[frame] = source = Picture(clip, frame);
        if (source != null) picture.Source = source;
    }

    /// <summary>
    /// While she speaks, the lip for this frame at her mouth level (PetPlayback.Overlay), from
    /// Assets/pet/mouth/; shut, or in a clip without lips, none.
    /// </summary>
    private void ShowLip(string clip, int frame)
    {
        var placed = PetPlayback.Overlay(mouths, clip, frame, Voice.MouthLevel);
        lip.Visibility = placed == null ? Visibility.Collapsed : Visibility.Visible;
        if (placed is not { } l) return;
        if (!lipPictures.TryGetValue(l.Texture, out var source))
            lipPictures[l.Texture] = source = Picture(Path.Combine(Root, "mouth", l.Texture));
        lip.Source = source;
        lip.Width = l.Width;
        lip.Height = l.Height;
        Canvas.SetLeft(lip, l.X);
        Canvas.SetTop(lip, l.Y);
    }

    /// <summary>Assets/pet/&lt;clip&gt;/NNN.png, or null when the art is not there.</summary>
    private static BitmapSource? Picture(string clip, int frame) => Picture(Path.Combine(Root, clip, $"{frame:000}.png"));

    private static BitmapSource? Picture(string path)
    {
        if (!File.Exists(path)) return null;
        var image = new BitmapImage();
        image.BeginInit();
        image.UriSource = new Uri(path);
        // OnLoad reads the file at once, so it is not held open, and the frozen image is shareable.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.EndInit();
        image.Freeze();
        return image;
    }

    private void VisibleChanged()
    {
        if (!Ready) return;
        if (IsVisible) { frames.Start(); Rechatter(); return; }
        // Hidden, nothing plays: a take ends at once, so no one waits on it.
        frames.Stop();
        chatter.Stop();
        if (take) Run([], false);
        Voice.Hide();
    }

    /// <summary>Restarts the chatter timer from PetChatter; its ticks pass while PetQuiet is on.</summary>
    internal void Rechatter()
    {
        chatter.Stop();
        if (!Ready || !IsVisible) return;
        if (PetPlayback.ChatterDelay(app.Settings.PetChatter, rng) is not { } delay) return;
        chatter.Interval = delay;
        chatter.Start();
    }

    private void Chatter()
    {
        if (PetPlayback.ChatterDelay(app.Settings.PetChatter, rng) is { } delay) chatter.Interval = delay;
        // Chatter is not a take, and like any other it waits while she is down on the floor.
        if (!PetPlayback.MayStart(false, take, current?.Clip) || dancing || held || flying || OnStage || IsTucked
            || app.Settings.PetQuiet) return;
        // After enough drinks she may keel over instead; being knocked out or sick passes it
        // straight off (PetRoutines.DrinksAfter).
        var after = drinks > 0 ? PetRoutines.AfterDrink(drinks, app.Settings.PukeyMode, rng) : [];
        if (after.Length > 0) { drinks = 0; Run(Known(after), false); return; }
        Run(Known(PetRoutines.Fidget(rng)), false);
    }

    /// <summary>A line in her bubble, with no voice behind it.</summary>
    internal void Note(string text, double seconds)
    {
        if (IsVisible) Voice.Note(text, seconds);
    }

    /// <summary>What DesktopEvents saw: a pose and a line for each kind.</summary>
    internal void Notice(string kind, string detail)
    {
        if (!Ready || !IsVisible || IsTucked || OnStage) return;
        if (PetPlayback.Answer(kind, detail) is not { } answer) return;
        Play([new PetStep(answer.Clip, 1, 0.8)]);
        Note(answer.Line, 6);
    }

    /// <summary>Small reactions to the shell: "start" is the start menu opening.</summary>
    internal void React(string what)
    {
        if (!Ready || !IsVisible || IsTucked || OnStage) return;
        if (what == "start") Play([new PetStep("suggest1", 1, 0.3)]);
    }

    /// <summary>The soundtrack has ended on its last song: she takes a bow.</summary>
    internal void CurtainCall()
    {
        if (IsVisible && !IsTucked && !OnStage) Play(PetRoutines.Bow(), true);
    }

    /// <summary>She bows before the session ends; returns the seconds the bow takes, or 0.</summary>
    internal double Goodnight()
    {
        if (!Ready || !IsVisible || IsTucked) return 0;
        var bow = Known(PetRoutines.Bow());
        if (!Play(bow, true)) return 0;
        // A short beat after the last frame, so the bow is seen to finish.
        return PetPlayback.Seconds(bow, table!.Anims, table.Fps) + 0.5;
    }

    /// <summary>
    /// PetQuiet has just changed: going quiet stops the line in hand, and she says which way it went.
    /// The chatter timer reads the setting at each tick.
    /// </summary>
    internal void QuietChanged()
    {
        bool quiet = app.Settings.PetQuiet;
        if (quiet) Voice.Stop();
        Play([new PetStep(quiet ? "suggest2" : "yes1", 1, 0.5)]);
        Note(quiet ? "Voice muted." : "Voice restored.", 4);
    }

    internal void RecordDrink(PetRoutines.DrinkResult result) => drinks = PetRoutines.DrinksAfter(drinks, result);

    private void Drink()
    {
        var (steps, result) = PetRoutines.Drink(rng, drinks, app.Settings.PukeyMode);
        RecordDrink(result);
        Play(steps, true);
    }

    /// <summary>Her size from PetSize, then her place on the bar.</summary>
    internal void Resize()
    {
        if (!Ready || OnStage) return;
        Scale(PetPlayback.SizeScale(app.Settings.PetSize));
        Place();
    }

    private void Scale(double scale)
    {
        Height = BaseHeight * scale;
        Width = Height * table!.Width / table.Height;
    }

    /// <summary>
    /// On the work area's bottom with her centre at PetX across the screen, as Companion stands; or,
    /// while tucked, at the tucked end of the peek path.
    /// </summary>
    private void Place()
    {
        if (OnStage || flying || held || glide != null) return;
        if (IsTucked)
        {
            var p = PeekShotPosition(PeekArea(), Width, Height, 0);
            Left = p.X;
            Top = p.Y;
            return;
        }
        var screen = SystemParameters.PrimaryScreenWidth;
        Left = Math.Clamp(app.Settings.PetX * screen - Width / 2, 0, Math.Max(0, screen - Width));
        Top = SystemParameters.WorkArea.Bottom - Height + BarOverlap;
    }

    private void WorkAreaChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(SystemParameters.WorkArea)) Dispatcher.BeginInvoke(Place);
    }

    /// <summary>Wherever she now stands becomes her spot on the bar.</summary>
    private void Settle()
    {
        app.Settings.PetX = (Left + Width / 2) / SystemParameters.PrimaryScreenWidth;
        // Staged tosses (--pet --toss) leave the saved spot alone.
        if (!App.Quiet) app.Settings.Save();
    }

    /// <summary>The work area, reaching down by the bar overlap so she stands where Place puts her.</summary>
    private static Rect PeekArea()
    {
        var wa = SystemParameters.WorkArea;
        return new Rect(wa.Left, wa.Top, wa.Width, wa.Height + BarOverlap);
    }

    /// <summary>
    /// Where a picture of this size stands on the peek path at the area's right edge: progress 0 is
    /// tucked, with PeekShown of her still in view, and 1 is fully out, on the area's bottom.
    /// </summary>
    internal static Point PeekShotPosition(Rect area, double width, double height, double progress)
    {
        var t = Math.Clamp(progress, 0, 1);
        // Smoothstep: she eases out of the edge and eases to a stop.
        var eased = t * t * (3 - 2 * t);
        var tucked = area.Right - width * PeekShown;
        var shown = area.Right - width;
        return new Point(tucked + (shown - tucked) * eased, area.Bottom - height);
    }

    internal void TuckAtEdge()
    {
        if (!Ready || IsTucked || OnStage || flying || held) return;
        IsTucked = true;
        var from = new Point(Left, Top);
        var area = PeekArea();
        double w = Width, h = Height;
        var start = PeekShotPosition(area, w, h, 1);
        // She slides to the edge, then back along the peek path into hiding.
        Glide(t => t < 0.5
            ? from + (start - from) * (t * 2)
            : PeekShotPosition(area, w, h, 1 - (t - 0.5) * 2), 1.1, null);
        Run([], false);
    }

    internal void ShowFromEdge()
    {
        if (!IsTucked) return;
        IsTucked = false;
        var area = PeekArea();
        double w = Width, h = Height;
        Glide(t => PeekShotPosition(area, w, h, t), 0.7, Settle);
        Run(Known([new PetStep("rise", 1, 0.4)]), false);
    }

    private void Glide(Func<double, Point> path, double seconds, Action? done)
    {
        StopGlide();
        glide = path;
        glided = done;
        glideSeconds = seconds;
        glideStart = Stopwatch.GetTimestamp();
        CompositionTarget.Rendering += Gliding;
    }

    private void Gliding(object? sender, EventArgs e)
    {
        if (glide == null) return;
        var t = Math.Min(1, Stopwatch.GetElapsedTime(glideStart).TotalSeconds / glideSeconds);
        var p = glide(t);
        Left = p.X;
        Top = p.Y;
        if (t < 1) return;
        var done = glided;
        StopGlide();
        done?.Invoke();
    }

    private void StopGlide()
    {
        CompositionTarget.Rendering -= Gliding;
        glide = null;
        glided = null;
    }

    private void Press(object sender, MouseButtonEventArgs e)
    {
        if (!Ready || flying) return;
        pressed = true;
        grab = e.GetPosition(this);
        velocity = default;
        moved = Stopwatch.GetTimestamp();
        CaptureMouse();
    }

    private void Drag(object sender, MouseEventArgs e)
    {
        if (!pressed || !IsMouseCaptured) return;
        var p = e.GetPosition(this);
        // A few units of wobble are still a click; on stage or tucked she cannot be picked up.
        if (!held && ((p - grab).Length < 4 || OnStage || IsTucked)) return;
        if (!held) { held = true; StopGlide(); }
        var now = Stopwatch.GetTimestamp();
        var dt = (now - moved) / (double)Stopwatch.Frequency;
        var delta = p - grab;
        // The grabbed point stays under the pointer, as with Companion.
        Left += delta.X;
        Top += delta.Y;
        // Smoothed over the last moves, so one jittery sample does not decide the throw.
        if (dt > 0) velocity = velocity * 0.5 + delta / dt * 0.5;
        moved = now;
    }

    private void Release(object sender, MouseButtonEventArgs e)
    {
        if (!pressed) return;
        pressed = false;
        ReleaseMouseCapture();
        if (held)
        {
            held = false;
            // Held still before letting go, she simply drops.
            if (Stopwatch.GetElapsedTime(moved).TotalSeconds > 0.1) velocity = default;
            Launch(velocity.X, velocity.Y);
            app.Affection.Record(AffectionAction.Toss);
            return;
        }
        if (IsTucked) { ShowFromEdge(); return; }
        Play(PetRoutines.Poke(rng));
        app.Affection.Record(AffectionAction.Pat);
    }

    /// <summary>The quick wheel's toss: up and away to one side or the other.</summary>
    internal void TossFromWheel()
    {
        if (!Ready || !IsVisible || OnStage) return;
        var side = rng.Next(2) == 0 ? -1 : 1;
        Launch(side * (900 + rng.Next(1300)), -(1500 + rng.Next(1100)));
        app.Affection.Record(AffectionAction.Toss);
    }

    /// <summary>A scripted toss for the --pet --toss staging: horizontal and vertical speed, in units a second.</summary>
    internal void DemoToss(double vx, double vy) => Launch(vx, vy);

    private void Launch(double vx, double vy)
    {
        if (!Ready || OnStage || closed) return;
        StopGlide();
        IsTucked = false;
        if (take) Run([], false);
        fall = new PetPlayback.Fall(Left, Top, vx, vy, false);
        if (flying) return;
        flying = true;
        lastFrame = Stopwatch.GetTimestamp();
        CompositionTarget.Rendering += Fly;
    }

    private void Fly(object? sender, EventArgs e)
    {
        var now = Stopwatch.GetTimestamp();
        // A stalled frame is not allowed to teleport her through the bar.
        var dt = Math.Min(0.05, (now - lastFrame) / (double)Stopwatch.Frequency);
        lastFrame = now;
        var wa = SystemParameters.WorkArea;
        fall = PetPlayback.Fly(fall, dt, 0, Math.Max(0, SystemParameters.PrimaryScreenWidth - Width),
            wa.Top, wa.Bottom - Height + BarOverlap);
        Left = fall.X;
        Top = fall.Y;
        if (!fall.Landed) return;
        StopFlight();
        Settle();
        // Every landing on the floor ends getting back up.
        Play(PetRoutines.Rise, true);
    }

    private void StopFlight()
    {
        CompositionTarget.Rendering -= Fly;
        flying = false;
    }

    /// <summary>
    /// Hidden while a fullscreen app is open and PetHideInGames is on, unless she is on stage.
    /// </summary>
    internal void OnFullscreen(bool on)
    {
        if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(() => OnFullscreen(on)); return; }
        fullscreen = on;
        Rechecks();
    }

    internal void Rechecks()
    {
        if (closed) return;
        bool hide = app.Settings.PetHideInGames && fullscreen && !OnStage;
        if (hide && IsVisible) { hiddenForGame = true; Hide(); }
        else if (!hide && hiddenForGame) { hiddenForGame = false; Show(); }
    }

    /// <summary>
    /// Stands her on another window's stage: scale against BaseHeight, her feet centred on
    /// anchor (in the stage's coordinates), and owned by the stage so she stays in front of it.
    /// </summary>
    internal void TakeStage(double scale, Point anchor, Window stage)
    {
        if (!Ready || closed) return;
        StopFlight();
        StopGlide();
        IsTucked = false;
        OnStage = true;
        Rechecks();
        Owner = stage;
        Scale(scale);
        Left = stage.Left + anchor.X - Width / 2;
        Top = stage.Top + anchor.Y - Height;
        Run([], false);
    }

    /// <summary>Back to her spot on the bar; a second call does nothing.</summary>
    internal void LeaveStage()
    {
        if (!OnStage) return;
        OnStage = false;
        Owner = null;
        // The fullscreen window in front while she was on stage is the stage itself, still up as
        // she leaves it; whatever is in front once it has gone is reported through OnFullscreen.
        fullscreen = false;
        Resize();
        Rechecks();
    }

    private ContextMenu Menu()
    {
        var menu = new ContextMenu();
        void add(string header, Action act)
        {
            var item = new MenuItem { Header = header };
            item.Click += (_, _) => act();
            menu.Items.Add(item);
        }
        add("Pour her a drink", Drink);
        add("Tuck her away", TuckAtEdge);
        add("Affection", () => app.Affection.Open());
        // The bar's music entry: in --pet mode her menu is the only control the music has.
        var music = new MenuItem();
        music.Click += (_, _) => app.Music.Toggle(true);
        menu.Items.Add(music);
        menu.Opened += (_, _) =>
        {
            music.Visibility = app.Music.Available ? Visibility.Visible : Visibility.Collapsed;
            music.Header = app.Music.Playing ? "Stop the music" : "Put on some music";
        };
        add("Hide", () => app.SetPet(false));
        return menu;
    }

    /// <summary>
    /// A layer laid over <paramref name="image"/> that colours only her pixels: its fill is masked
    /// by the image's own picture, which it follows as the frames change.
    /// </summary>
    internal static Rectangle TintLayer(Image image)
    {
        var mask = new ImageBrush { Stretch = image.Stretch };
        BindingOperations.SetBinding(mask, ImageBrush.ImageSourceProperty, new Binding(nameof(Image.Source)) { Source = image });
        return new Rectangle { OpacityMask = mask, IsHitTestVisible = false };
    }

    /// <summary>Fills the layer with the named tint; Original, or any unknown name, leaves her as drawn.</summary>
    internal static void Tint(Rectangle layer, string name)
    {
        layer.Fill = name switch
        {
            "Violet" => new SolidColorBrush(Color.FromArgb(0x70, 0x8A, 0x5C, 0xFF)),
            "Amber" => new SolidColorBrush(Color.FromArgb(0x70, 0xFF, 0xB3, 0x47)),
            "Berry" => new SolidColorBrush(Color.FromArgb(0x70, 0xC2, 0x18, 0x5B)),
            "Lagoon" => new SolidColorBrush(Color.FromArgb(0x70, 0x1F, 0xB5, 0xB0)),
            _ => null,
        };
    }

    /// <summary>One 160 × 125 cell for each tint reward: her idle pose in that tint, named.</summary>
    internal static FrameworkElement TintPreview()
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var reward in AffectionProgress.Rewards[Perk.Tint])
        {
            var image = new Image { Source = Picture("idle", 0), Margin = new Thickness(4, 4, 4, 24) };
            RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
            var layer = TintLayer(image);
            layer.Margin = image.Margin;
            Tint(layer, reward.Name);
            var label = CompanionCard.Text(reward.Name, 14, "Blush");
            label.HorizontalAlignment = HorizontalAlignment.Center;
            label.VerticalAlignment = VerticalAlignment.Bottom;
            label.Margin = new Thickness(0, 0, 0, 3);
            row.Children.Add(new Grid { Width = 160, Height = 125, Children = { image, layer, label } });
        }
        return row;
    }

    /// <summary>
    /// The toss, drawn: her path across a 680 × 355 stage under the same gravity and bounces as a
    /// real throw, with her picture at every few steps until she lands on the bar.
    /// </summary>
    internal static FrameworkElement ChaosPreview()
    {
        const double width = 680, height = 355, bar = 36, size = 90;
        var stage = new Canvas { Width = width, Height = height, ClipToBounds = true, Background = CompanionCard.Brush("Wine") };
        var floor = new Rectangle { Width = width, Height = bar, Fill = CompanionCard.Brush("Ink") };
        Canvas.SetTop(floor, height - bar);
        stage.Children.Add(floor);
        var path = new Polyline { Stroke = CompanionCard.Brush("Pink"), StrokeThickness = 2, StrokeDashArray = new DoubleCollection { 2, 3 }, Points = new PointCollection() };
        stage.Children.Add(path);
        var frame = Picture("idle", 0);
        double rest = height - bar - size + BarOverlap;
        var f = new PetPlayback.Fall(30, rest, 1300, -1500, false);
        for (int i = 0; i < 600; i++)
        {
            path.Points.Add(new Point(f.X + size / 2, f.Y + size));
            if (i % 7 == 0 || f.Landed)
            {
                var ghost = new Image { Source = frame, Width = size, Height = size, Opacity = f.Landed ? 1 : 0.45 };
                Canvas.SetLeft(ghost, f.X);
                Canvas.SetTop(ghost, f.Y);
                stage.Children.Add(ghost);
            }
            if (f.Landed) break;
            f = PetPlayback.Fly(f, 1 / 60d, 0, width - size, 0, rest);
        }
        return stage;
    }
}

/// <summary>
/// The pet's rules that need no window: the frame order of a step, who may interrupt whom, how
/// often she chatters, how big she stands, what she says about the desktop, where her lips go,
/// and how a toss flies.
/// </summary>
internal static class PetPlayback
{
    /// <summary>Units a second squared; a toss at 1500 up rises about 215 before falling.</summary>
    internal const double Gravity = 5200;
    /// <summary>Speed kept off a wall or the top of the screen, and off the bar.</summary>
    internal const double WallBounce = 0.55, FloorBounce = 0.35;
    /// <summary>Landing slower than this she stays down; faster, she bounces.</summary>
    internal const double Settle = 700;

    /// <summary>
    /// The frames of one step in playing order. Each loop runs from From to the clip's last frame;
    /// a ping-pong loop comes back without repeating its turning frames and the step ends where it
    /// began. Hold repeats the last frame for that many seconds. Example: From 0, a 4-frame clip,
    /// two ping-pong loops and Hold 0.1 at 20 fps gives 0 1 2 3 2 1 0 1 2 3 2 1 0 0 0.
    /// </summary>
    internal static int[] Order(PetStep step, int count, int fps)
    {
        if (count <= 0) return [];
        int from = Math.Clamp(step.From, 0, count - 1);
        var frames = new List<int>();
        for (int loop = 0; loop < Math.Max(1, step.Loops); loop++)
        {
            for (int f = from; f < count; f++) frames.Add(f);
            if (step.PingPong) for (int f = count - 2; f > from; f--) frames.Add(f);
        }
        if (step.PingPong && count - from > 1) frames.Add(from);
        int hold = (int)Math.Round(Math.Max(0, step.Hold) * fps);
        for (int i = 0; i < hold; i++) frames.Add(frames[^1]);
        return frames.ToArray();
    }

    /// <summary>How long a script plays, in seconds; steps whose clip is unknown take none.</summary>
    internal static double Seconds(IEnumerable<PetStep> steps, IReadOnlyDictionary<string, int> anims, int fps) =>
        steps.Sum(s => anims.TryGetValue(s.Clip, out var n) ? Order(s, n, fps).Length : 0) / (double)Math.Max(1, fps);

    /// <summary>
    /// A priority script always replaces the running one. Any other starts only between takes, and
    /// even then not while her own idling has her on the floor (PetRoutines.IsDown, the lurk), so
    /// it never plays on top of another take.
    /// </summary>
    internal static bool MayStart(bool priority, bool take, string? showing) =>
        priority || (!take && (showing == null || !PetRoutines.IsDown(showing)));

    /// <summary>The wait before her next chatter: often 15–40 s, sometimes 45–120 s, off never.</summary>
    internal static TimeSpan? ChatterDelay(string? chatter, Random r) => chatter switch
    {
        "often" => TimeSpan.FromSeconds(15 + r.Next(26)),
        "sometimes" => TimeSpan.FromSeconds(45 + r.Next(76)),
        _ => null,
    };

    /// <summary>Her height on the bar as a share of BaseHeight: small 0.6, large 1, medium otherwise 0.8.</summary>
    internal static double SizeScale(string? size) => size switch { "s" => 0.6, "l" => 1.0, _ => 0.8 };

    /// <summary>The pose and line for each kind DesktopEvents raises; null for any other kind.</summary>
    internal static (string Clip, string Line)? Answer(string kind, string detail) => kind switch
    {
        "download" => ("yes1", "Your download is done: " + detail),
        "usb" => ("suggest1", "A drive just arrived: " + detail),
        "battery" => ("suggest2", "Battery's at " + detail + ". Time to plug me in?"),
        "screenshot" => ("win", "Say cheese! Screenshot saved."),
        "recycle" => ("resultb", "The Recycle Bin is empty. Squeaky clean!"),
        "crash" => ("resulta", detail + " just crashed. Ouch."),
        _ => null,
    };

    /// <summary>One clip's lips in Assets/pet/mouth.json, as the setup's MouthPair reads them.</summary>
    internal sealed record MouthPair(MouthShape Small, MouthShape Large);

    /// <summary>Lip pictures, the lip's left, width and height, and per frame its top (Y) and picture (V).</summary>
    internal sealed record MouthShape(string[] Tex, double X, double W, double H, double[] Y, int[] V);

    /// <summary>A lip picture under Assets/pet/mouth/ and where it lies on her frame, in the table's pixels.</summary>
    internal readonly record struct Lip(string Texture, double X, double Y, double Width, double Height);

    /// <summary>
    /// The lip for a frame at a mouth level, as the setup's Performance.Overlay places it: none at
    /// level 0 or for a clip without lips, the small shape at level 1 and the large above it. The
    /// frame is clamped to the Y table, and frames past the end of V show lip picture 0.
    /// </summary>
    internal static Lip? Overlay(IReadOnlyDictionary<string, MouthPair> mouths, string clip, int frame, int level)
    {
        if (level == 0 || !mouths.TryGetValue(clip, out var m)) return null;
        var shape = level == 1 ? m.Small : m.Large;
        var f = Math.Clamp(frame, 0, shape.Y.Length - 1);
        var v = f < shape.V.Length ? shape.V[f] : 0;
        return new Lip(shape.Tex[Math.Clamp(v, 0, shape.Tex.Length - 1)], shape.X, shape.Y[f], shape.W, shape.H);
    }

    /// <summary>Where a toss has her: position, speed, and whether she has come to rest.</summary>
    internal readonly record struct Fall(double X, double Y, double Vx, double Vy, bool Landed);

    /// <summary>
    /// Moves a toss on by dt seconds under gravity. She bounces off the sides and the top, losing
    /// speed each time; on the floor a hard landing bounces her up again and a soft one ends the
    /// toss.
    /// </summary>
    internal static Fall Fly(Fall f, double dt, double left, double right, double top, double floor)
    {
        if (f.Landed) return f;
        double vx = f.Vx, vy = f.Vy + Gravity * dt;
        double x = f.X + vx * dt, y = f.Y + vy * dt;
        if (x < left) { x = left; vx = -vx * WallBounce; }
        else if (x > right) { x = right; vx = -vx * WallBounce; }
        if (y < top) { y = top; vy = -vy * WallBounce; }
        if (y < floor) return new Fall(x, y, vx, vy, false);
        if (vy > Settle) return new Fall(x, floor, vx * 0.8, -vy * FloorBounce, false);
        return new Fall(x, floor, 0, 0, true);
    }
}
