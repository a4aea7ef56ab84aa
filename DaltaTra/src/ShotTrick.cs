/*
 * Runs the bar mini-game as a borderless, transparent, topmost window that covers the primary
 * screen. Start keeps a single instance and needs a ready pet; the constructor builds the shade,
 * the counter, the glass row, the caption plate and the buttons, and Loaded calls Enter, which
 * slides the counter in, hands the pet the stage and deals the first round. NewRound shuffles the
 * three results and builds the glasses. A click calls Pick, which scripts the pet's reaction and
 * starts the wait timer, and the timer polls pet.Busy until she is done before calling Reveal.
 * Leave silences sounds, stops the timer, returns the stage and fades the window out before
 * closing it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using MediaColor = System.Windows.Media.Color;
using MediaBrushes = System.Windows.Media.Brushes;

namespace DaltaTra;

/// <summary>
/// The drink round: the screen dims, a shot counter slides up over the
/// bottom of the screen, and three glasses wait in front of the pet. One is
/// picked, she drinks it, and her reaction plays out on stage before the
/// contents of every glass are revealed.
/// </summary>
sealed class ShotTrick : Window
{
    /// <summary>
    /// The one live round; Start reuses it, and the Closed handler clears it so the next Start
    /// builds a fresh window.
    /// </summary>
    private static ShotTrick? open;

    private readonly App app;
    private readonly PetWindow pet;
    private readonly Grid root = new();
    private readonly Border shade;
    private readonly Border counter;
    private readonly StackPanel glassRow;
    private readonly TextBlock caption;
    private readonly StackPanel buttons;
    private readonly Random rng = new();
    /// <summary>
    /// Polls every 150 ms after a pick; its Tick handler stops the timer before calling Reveal, so
    /// Reveal runs once per pick.
    /// </summary>
    private readonly DispatcherTimer wait = new() { Interval = TimeSpan.FromMilliseconds(150) };
    /// <summary>
    /// The result for each glass position, reshuffled by NewRound; Pick and Reveal index it by
    /// glass position, so it must stay parallel to glasses.
    /// </summary>
    private PetRoutines.DrinkResult[] shots = [];
    private readonly List<FrameworkElement> glasses = [];
    /// <summary>
    /// picked blocks hover effects and further clicks until the next round; leaving makes Leave run
    /// once and mutes sounds that fire late.
    /// </summary>
    private bool picked, leaving;
    /// <summary>
    /// Screen y of the counter's top edge once it has slid in, also used to place the pet.
    /// </summary>
    private double counterTop;

    private static readonly IEasingFunction Out = new QuinticEase { EasingMode = EasingMode.EaseOut };
    private static readonly string Stage = Path.Combine(AppContext.BaseDirectory, "Assets", "stage");

    /// <summary>
    /// Sounds still playing; each removes itself on MediaEnded, and Leave closes whatever remains.
    /// </summary>
    private readonly List<MediaPlayer> playing = [];

    public static void Start(App app)
    {
        // A second Start only brings the existing window forward.
        if (open != null) { open.Activate(); return; }
        // If there is no pet, one is requested; if it is still missing or not ready, no window
        // opens.
        if (app.Pet == null) app.SetPet(true);
        var p = app.Pet;
        if (p == null || !p.Ready) return;
        open = new ShotTrick(app, p);
        open.Show();
    }

    private ShotTrick(App app, PetWindow pet)
    {
        this.app = app;
        this.pet = pet;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = MediaBrushes.Transparent;
        ShowInTaskbar = false;
        Topmost = true;
        ResizeMode = ResizeMode.NoResize;
        Left = 0;
        Top = 0;
        Width = SystemParameters.PrimaryScreenWidth;
        Height = SystemParameters.PrimaryScreenHeight;
        // Merging the app resources lets the FindResource calls below resolve the shared brushes,
        // fonts and button style.
        Resources.MergedDictionaries.Add(Application.Current.Resources);

        shade = new Border
        {
            Background = new SolidColorBrush(MediaColor.FromArgb(208, 12, 6, 12)),
            Opacity = 0,
        };
        // The counter fills the bottom third: a 1080 px high screen gives counterTop 713 and a
        // counter 367 px high.
        counterTop = Math.Round(Height * 0.66);
        // Its translate starts at the counter's own height, so it begins fully below the screen
        // edge and Enter slides it up to 0.
        counter = new Border
        {
            Height = Height - counterTop,
            VerticalAlignment = VerticalAlignment.Bottom,
            Background = new LinearGradientBrush(
                MediaColor.FromRgb(0x2A, 0x14, 0x22), MediaColor.FromRgb(0x0E, 0x07, 0x0C), 90),
            BorderBrush = (Brush)FindResource("PinkEdge"),
            BorderThickness = new Thickness(0, 3, 0, 0),
            RenderTransform = new TranslateTransform(0, Height - counterTop),
        };

        glassRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 26, 0, 0),
        };
        caption = new TextBlock
        {
            FontFamily = (FontFamily)FindResource("Serif"),
            FontSize = 30,
            Foreground = (Brush)FindResource("Blush"),
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0),
        };
        buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, 34),
            Opacity = 0,
            IsHitTestVisible = false,
        };
        // Both buttons stay invisible and inert until Reveal fades them in and enables hit
        // testing.
        buttons.Children.Add(Pill("Another round", NewRound));
        buttons.Children.Add(Pill("Leave the bar", Leave));

        // Inside the counter the glass row sits at the top, the dialogue plate holding the caption
        // sits 80 px above the bottom, and the buttons sit at the bottom.
        var plate = new Grid();
        plate.Children.Add(glassRow);
        plate.Children.Add(new Border
        {
            Width = 620, Height = 92,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, 80),
            Background = new ImageBrush(Art("ui", "dialogue")) { Stretch = Stretch.Fill },
            Child = caption,
        });
        plate.Children.Add(buttons);
        counter.Child = plate;

        root.Children.Add(shade);
        root.Children.Add(counter);
        Content = root;

        // Escape leaves at any point in the round, even mid-reaction.
        KeyDown += (_, e) => { if (e.Key == Key.Escape) Leave(); };
        Closed += (_, _) =>
        {
            open = null;
            // Glass frame cycles run on their own timers, so they are stopped with the window.
            foreach (var g in glasses) if (g.Tag is (Image img, _, _, _)) Flip(img, [], false);
        };
        // The stage is handed back on every close, including closes that do not go through Leave.
        Closing += (_, _) => pet.LeaveStage();
        Loaded += (_, _) => Enter();
        wait.Tick += (_, _) =>
        {
            // Keeps polling while the pet is still playing her reaction.
            if (pet.Busy) return;
            wait.Stop();
            Reveal();
        };
    }

    /// The shared button look, with a blip to go with it.
    private Button Pill(string text, Action click)
    {
        var b = new Button
        {
            Content = text,
            Style = (Style)FindResource("BrushButton"),
            Width = 170,
            Height = 36,
            Margin = new Thickness(10, 0, 10, 0),
            FontSize = 15,
        };
        // The click sound plays before the action; Sfx still lets ClickButton through while
        // leaving, so the Leave button is heard.
        b.Click += (_, _) => { Sfx("ClickButton"); click(); };
        return b;
    }

    /// <summary>
    /// Shared by every instance and never emptied, so each image is decoded at most once per run.
    /// </summary>
    private static readonly Dictionary<string, BitmapSource> art = new();

    /// Stage art is decoded once, frozen and cached by folder and name.
    private static BitmapSource Art(string folder, string name)
    {
        var key = folder + '/' + name;
        if (art.TryGetValue(key, out var cached)) return cached;
        var img = new BitmapImage();
        img.BeginInit();
        img.UriSource = new Uri(Path.Combine(Stage, folder, name + ".png"));
        // OnLoad reads the whole file during EndInit, so the file is not held open and Freeze can
        // make the image shareable.
        img.CacheOption = BitmapCacheOption.OnLoad;
        img.EndInit();
        img.Freeze();
        return art[key] = img;
    }

    /// <summary>
    /// Frames are gathered from the glass folder by prefix and sorted by path, so playback order
    /// follows the file names; no match gives an empty array.
    /// </summary>
    private static BitmapSource[] Frames(string prefix) =>
        Directory.GetFiles(Path.Combine(Stage, "glass"), prefix + "_*.png")
            .OrderBy(f => f)
            .Select(f => Art("glass", Path.GetFileNameWithoutExtension(f)))
            .ToArray();

    /// Plays a stage sound, now or after a delay, unless UI sounds are off
    /// or the app is quiet.
    private void Sfx(string name, int delayMs = 0)
    {
        // These settings are checked when Sfx is called, not when a delayed sound fires.
        if (!app.Settings.UiSounds || App.Quiet) return;
        void play()
        {
            // Delayed sounds check leaving when they fire, so any queued before Leave stay silent;
            // clicks are exempt.
            if (leaving && name != "ClickButton") return; // the curtain has fallen
            var m = new MediaPlayer { Volume = 0.7 };
            m.MediaEnded += (_, _) => { m.Close(); playing.Remove(m); };
            m.Open(new Uri(Path.Combine(Stage, "sfx", name + ".wav")));
            m.Play();
            playing.Add(m);
        }
        if (delayMs <= 0) { play(); return; }
        // A one-shot timer per delayed sound, stopped on its first tick.
        var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(delayMs) };
        t.Tick += (_, _) => { t.Stop(); play(); };
        t.Start();
    }

    /// A frame cycle: play once and then call back, or loop.
    private static void Flip(Image img, BitmapSource[] frames, bool loop,
        Action? done = null, int fps = 12)
    {
        // The image's running cycle timer is kept in its Tag, so a new cycle stops the old one
        // instead of letting two timers fight over Source.
        if (img.Tag is DispatcherTimer old) old.Stop();
        // With no frames the old cycle is still stopped, but done is never called.
        if (frames.Length == 0) return;
        int i = 0;
        img.Source = frames[0];
        // At 12 fps each frame lasts about 83 ms; frame 0 shows at once, so a non-looping cycle of
        // n frames calls done after n ticks.
        var t = new DispatcherTimer(DispatcherPriority.Render)
        {
            Interval = TimeSpan.FromMilliseconds(1000.0 / fps)
        };
        t.Tick += (_, _) =>
        {
            if (++i >= frames.Length)
            {
                if (!loop) { t.Stop(); done?.Invoke(); return; }
                i = 0;
            }
            img.Source = frames[i];
        };
        img.Tag = t;
        t.Start();
    }

    private void Enter()
    {
        app.Play(Cue.Panel);
        shade.BeginAnimation(OpacityProperty,
            new DoubleAnimation(1, TimeSpan.FromMilliseconds(320)));
        counter.RenderTransform.BeginAnimation(TranslateTransform.YProperty,
            new DoubleAnimation(0, TimeSpan.FromMilliseconds(420)) { EasingFunction = Out });
        // Pet scale is half the screen height over 300, capped at 2: a 1080 px high screen gives
        // 1.8 and a 1440 px one gives 2.
        double scale = Math.Min(2, Height * 0.50 / PetWindow.BaseHeight);
        // She stands centred, just below where the counter's top edge comes to rest.
        pet.TakeStage(scale, new Point(Width / 2, counterTop + 8), this);
        NewRound();
    }

    private void NewRound()
    {
        // Reset before the glasses are rebuilt so hovering and clicking work again; the buttons
        // hide until the next reveal.
        picked = false;
        Fade(buttons, 0);
        buttons.IsHitTestVisible = false;
        // One good, one dud and one too strong, in shuffled order.
        shots = new[] { PetRoutines.DrinkResult.Good, PetRoutines.DrinkResult.Dud, PetRoutines.DrinkResult.TooStrong }
            .OrderBy(_ => rng.Next()).ToArray();

        // The old glasses' frame cycles are stopped before they are dropped.
        foreach (var old in glasses) if (old.Tag is (Image img, _, _, _)) Flip(img, [], false);
        glassRow.Children.Clear();
        glasses.Clear();
        for (int i = 0; i < 3; i++)
        {
            var g = Glass(i);
            glasses.Add(g);
            glassRow.Children.Add(g);

            // Glasses set themselves down one after the other.
            g.Opacity = 0;
            var slide = new TranslateTransform(0, 40);
            g.RenderTransform = slide;
            // The glasses start at 260, 350 and 440 ms, each fading in over 220 ms and settling
            // with a slight overshoot.
            var delay = TimeSpan.FromMilliseconds(260 + i * 90);
            g.BeginAnimation(OpacityProperty,
                new DoubleAnimation(1, TimeSpan.FromMilliseconds(220)) { BeginTime = delay });
            slide.BeginAnimation(TranslateTransform.YProperty,
                new DoubleAnimation(0, TimeSpan.FromMilliseconds(380))
                { BeginTime = delay, EasingFunction = new BackEase { Amplitude = 0.4, EasingMode = EasingMode.EaseOut } });
        }
        Sfx("RoundStart");
        // The sounds fire at 300, 390 and 480 ms, each 40 ms after its glass starts to move.
        for (int i = 0; i < 3; i++) Sfx("PutGlass", 300 + i * 90); // handed over one by one

        caption.Text = "Pick her shot";
        pet.Play(new[]
        {
            new PetStep("suggest2", 1, 0.6, false, "start"),
            new PetStep("shuffle", 1, 0, false, "shuffle"),
        }, true);
    }

    /// One glass: its animated image, with the bottle and the name of the
    /// drink beneath it, hidden until the reveal.
    private FrameworkElement Glass(int i)
    {
        var img = new Image
        {
            Width = 112, Height = 154, Stretch = Stretch.Uniform,
        };
        RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
        var frames = Frames("loop");
        // Each glass plays its start frames once and then loops at 6 fps, unless a pick has
        // already happened.
        Flip(img, Frames("start"), false, () => { if (!picked) Flip(img, frames, true, fps: 6); });
        var name = new TextBlock
        {
            FontFamily = (FontFamily)FindResource("Cond"),
            FontSize = 15,
            Foreground = (Brush)FindResource("Blush"),
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 4, 0, 0),
        };
        var bottle = new Image
        {
            Height = 64,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 6, 0, 0),
        };
        var contents = new StackPanel { Opacity = 0 };
        contents.Children.Add(bottle);
        contents.Children.Add(name);

        // The tuple in Tag lets Pick and Reveal reach a glass's parts by position; the transparent
        // background makes the whole column clickable, gaps included.
        var stack = new StackPanel { Margin = new Thickness(30, 0, 30, 0), Cursor = Cursors.Hand, Background = MediaBrushes.Transparent, Tag = (img, bottle, name, contents), Children = { img, contents } };
        // Scaling about (56, 154), the bottom centre of the 112 by 154 image, makes the glass grow
        // upward from its base.
        var lift = new ScaleTransform(1, 1, 56, 154);
        img.RenderTransform = lift;

        stack.MouseEnter += (_, _) =>
        {
            if (picked) return;
            Grow(lift, 1.08);
            Sfx("FocusGlass");
            // Hovering plays the select frames once at 18 fps, then goes back to the loop if
            // nothing has been picked.
            Flip(img, Frames("select"), false, () => { if (!picked) Flip(img, frames, true, fps: 6); }, fps: 18);
        };
        stack.MouseLeave += (_, _) => Grow(lift, 1);
        // Each handler captures its own i; after the first pick, Pick ignores further clicks.
        stack.MouseLeftButtonUp += (_, _) => Pick(i);
        return stack;
    }

    private static void Grow(ScaleTransform s, double to)
    {
        var a = new DoubleAnimation(to, TimeSpan.FromMilliseconds(140)) { EasingFunction = Out };
        s.BeginAnimation(ScaleTransform.ScaleXProperty, a);
        s.BeginAnimation(ScaleTransform.ScaleYProperty, a);
    }

    private void Pick(int i)
    {
        if (picked) return;
        picked = true;
        Sfx("SelectGlass");
        caption.Text = "";

        // The picked glass plays its typeb frames once with no callback, so it stays on the last
        // frame while it rises and fades.
        for (int k = 0; k < glasses.Count; k++)
        {
            if (k == i)
            {
                // The picked glass lifts away and fades; the others dim.
                if (glasses[k].Tag is (Image img, _, _, _)) Flip(img, Frames("typeb"), false, fps: 16);
                // This is the TranslateTransform set in NewRound, so the glass rises 90 px from
                // its resting place.
                glasses[k].RenderTransform.BeginAnimation(TranslateTransform.YProperty,
                    new DoubleAnimation(-90, TimeSpan.FromMilliseconds(360)) { EasingFunction = Out });
                glasses[k].BeginAnimation(OpacityProperty,
                    new DoubleAnimation(0, TimeSpan.FromMilliseconds(300))
                    { BeginTime = TimeSpan.FromMilliseconds(220) });
            }
            else
                Fade(glasses[k], 0.35);
        }

        // With pukey mode on, a too-strong shot makes her sick half the time.
        var result = shots[i];
        // Sick is only chosen here, while shots keeps TooStrong, so the reveal still labels that
        // glass as the strong one.
        if (result == PetRoutines.DrinkResult.TooStrong && app.Settings.PukeyMode && rng.Next(2) == 0)
            result = PetRoutines.DrinkResult.Sick;

        // The recorded result is the one after the possible switch to Sick.
        pet.RecordDrink(result);

        var (steps, cap) = PetRoutines.React(result, rng);
        // A cheers step always comes before the reaction steps returned by React.
        var script = new List<PetStep> { new("cheers2", 1, 0.3, false, "cheers") };
        script.AddRange(steps);
        pet.Play(script, true);
        // Kept for Reveal, which runs later from the wait timer.
        shownResult = result;
        shownCaption = cap;
        // The clink, her drink, and the reaction that fits the shot.
        Sfx("CheersReaction", 500);
        Sfx("Drinking", 2000);
        // The clink comes at 0.5 s and the drink at 2 s, then a reaction at 3.3 s for a good shot
        // or a fall at 2.7 s for a too-strong one; a dud or sick gets neither.
        if (result == PetRoutines.DrinkResult.Good) Sfx("DrinkingReaction", 3300);
        else if (result == PetRoutines.DrinkResult.TooStrong) Sfx("Bodyfall", 2700);

        // Queued at Background priority, so the timer starts only after the dispatcher's pending
        // higher-priority work has run.
        Dispatcher.BeginInvoke(new Action(() => wait.Start()),
            DispatcherPriority.Background);
    }

    private PetRoutines.DrinkResult shownResult = PetRoutines.DrinkResult.Good;
    private string shownCaption = "";

    /// Her glass is empty; fill the rest in.
    private void Reveal()
    {
        // Counted once per round, at the reveal.
        app.Affection.Record(AffectionAction.ShotRound);
        caption.Text = shownCaption;

        // Each glass shows its bottle and what it is; the good pour is one
        // of two liquors, drawn anew each round.
        var liquor = rng.Next(2) == 0 ? "satavodka" : "beelzebourbon";
        for (int i = 0; i < glasses.Count; i++)
        {
            // A glass whose Tag lacks the expected parts is skipped.
            if (glasses[i].Tag is not (Image img, Image bottle, TextBlock name, StackPanel contents)) continue;
            // Anything other than TooStrong or Good, which here means Dud, shows as water.
            var (file, label) = shots[i] switch
            {
                PetRoutines.DrinkResult.TooStrong => ("hellquila", "Hellquila (demon proof)"),
                PetRoutines.DrinkResult.Good => (liquor, liquor == "satavodka" ? "Satavodka" : "Beelzebourbon"),
                _ => ("water", "Water"),
            };
            bottle.Source = Art("bottle", file);
            name.Text = label;
            Fade(contents, 1);
        }
        // Enabled before the fade so the buttons work while they appear.
        buttons.IsHitTestVisible = true;
        Fade(buttons, 1);
    }

    private static void Fade(UIElement e, double to) =>
        e.BeginAnimation(OpacityProperty,
            new DoubleAnimation(to, TimeSpan.FromMilliseconds(220)));

    private void Leave()
    {
        if (leaving) return;
        leaving = true;
        // A copy is iterated so the list can change while players close.
        foreach (var p in playing.ToArray()) { p.Close(); }
        wait.Stop();
        pet.LeaveStage();
        // She bows as the window goes.
        pet.Play(PetRoutines.Bow(), true);
        var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(260));
        fade.Completed += (_, _) => Close();
        // The counter slides down by its own height, back below the screen edge, while the window
        // fades over the same 260 ms; Close runs only once the fade completes.
        counter.RenderTransform.BeginAnimation(TranslateTransform.YProperty,
            new DoubleAnimation(counter.Height, TimeSpan.FromMilliseconds(260))
            { EasingFunction = new QuinticEase { EasingMode = EasingMode.EaseIn } });
        BeginAnimation(OpacityProperty, fade);
    }
}
