/*
 * Builds the settings window entirely in code as one reusable instance: a fixed navigation column
 * on the left and a scrolling page on the right that is rebuilt from scratch each time a section
 * is chosen. Navigation goes through Go, which clears any live subscription, highlights the chosen
 * nav button and calls one Build method to fill a fresh StackPanel. The Build methods share small
 * helpers (Toggle, Choice, Volume, Action, Note) that write straight into app.Settings and save at
 * once, then call into the app so the running shell picks up the change. Pages that watch live
 * state either store their handler in updateView or hook Loaded and Unloaded, so a discarded page
 * stops receiving events. Several static entry points build a throwaway window only to lift one
 * page or section out as a standalone element.
 */
using Midnight;
using ManagedShell.Common.Helpers;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.IO;
using System.Media;
using System.Runtime.InteropServices;
using System.Windows.Media;
using MColor = System.Windows.Media.Color;
using Brushes = System.Windows.Media.Brushes;
using Orientation = System.Windows.Controls.Orientation;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;

namespace DaltaTra;

sealed class SettingsWindow : Window
{
    /// <summary>
    /// The single live window, shared by every ShowFor call; the Closed handler set in ShowFor
    /// clears it so the next call builds a new one.
    /// </summary>
    static SettingsWindow? open;

    readonly App app;
    readonly StackPanel nav = new() { Margin =new(0, 8, 0, 0) };
    /// <summary>
    /// Every page is placed here as a new StackPanel, replacing the previous one; the scroll bar
    /// style is overridden in the constructor.
    /// </summary>
    readonly ScrollViewer page = new() { VerticalScrollBarVisibility =ScrollBarVisibility.Auto,
        Padding =new(28, 18, 28, 24) };
    /// <summary>
    /// Key of the page shown now, kept so Refresh can rebuild that same page after a change that
    /// alters its layout.
    /// </summary>
    string current = "";
    /// <summary>
    /// Holds the Refresh handler the Updates page attached to app.Updates.Changed, so the handler
    /// can be detached with the same delegate instance.
    /// </summary>
    Action? updateView;

    /// <summary>
    /// Detaches the Updates page handler. Go calls it before building any page and the window calls
    /// it on Closed, so a discarded page never gets update events; running it when nothing is
    /// attached is harmless.
    /// </summary>
    void StopWatchingUpdates()
    {
        if (this.app.Updates is { } updates)
            updates.Changed -= this.updateView;
        this.updateView = null;
    }

    SettingsWindow(App app)
    {
        this.app = app;
        Title = "Seltabex Settings";
        Width = 760; Height = 600; MinWidth = 620; MinHeight = 440;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = R<System.Windows.Media.Brush>("Ink");
        FontFamily = R<System.Windows.Media.FontFamily>("Cond");
        FontSize = 15;
        Foreground = R<System.Windows.Media.Brush>("Blush");
        // Any failure to load the icon is ignored and the window keeps the default icon; a missing
        // file must not stop the settings window from opening.
        try
        {
            Icon = System.Windows.Media.Imaging.BitmapFrame.Create(new Uri(Path.Combine(AppContext.BaseDirectory, "seltabex.ico")));
        }
        catch
        {
        }

        // Merges the Preferences dictionary into this window's resources; the R lookups below go
        // through Application.Current, not through these merged resources.
        this.Resources.MergedDictionaries.Add(new Preferences().Resources);
        // An implicit ScrollBar style keyed by type, scoped to the page, so only the content area
        // uses the slim scroll look.
        page.Resources.Add(typeof(System.Windows.Controls.Primitives.ScrollBar),
            new System.Windows.Style(typeof(System.Windows.Controls.Primitives.ScrollBar), R<System.Windows.Style>("SlimScroll")));
        var left = new DockPanel { Width = 190,
            Background = R<System.Windows.Media.Brush>("Panel") };
        var name = new TextBlock { Text = "Seltabex Bell",
            FontFamily = R<System.Windows.Media.FontFamily>("Serif"), FontSize = 24,
            Foreground = R<System.Windows.Media.Brush>("Pink"), Margin = new Thickness(20, 22, 0, 2) };
        // The build line under the title comes from Updater.CurrentText, the same text used on the
        // About and Updates pages.
        var build = new TextBlock { Text = "Midnight " + Updater.CurrentText,
            Foreground = R<System.Windows.Media.Brush>("Dim"), FontSize = 12, Margin = new Thickness(21, 0, 0, 10) };
        DockPanel.SetDock(name, Dock.Top); DockPanel.SetDock(build, Dock.Top);
        left.Children.Add(name); left.Children.Add(build);
        left.Children.Add(this.nav);
        // The Guide entry is added only in preview or when an updater object exists; since Go
        // loops over every nav child, the button list and the highlighted key stay aligned either
        // way.
        if (Paths.Preview || app.Updates is not null) this.nav.Children.Add(NavButton("Guide", "\uE736"));
        // Each nav button stores its key in Tag; Go compares Tag with the chosen key to colour the
        // active entry.
        foreach (var (key, glyph) in new[] {
            ("Bar", "\uE75B"), ("Widgets", "\uECA5"), ("Her", "\uEB51"), ("Music", "\uE8D6"),
            ("Sounds", "\uE767"), ("Updates", "\uE895"), ("About", "\uE946") })
            this.nav.Children.Add(NavButton(key, glyph));
        var root = new DockPanel();
        DockPanel.SetDock(left, Dock.Left);
        root.Children.Add(left);
        root.Children.Add(page);
        Content = root;
        // PreviewKeyDown runs in the tunnelling phase, so Escape closes the window even when a
        // child control has focus and would otherwise handle the key.
        PreviewKeyDown += (_, e) => { if(e.Key == Key.Escape) Close(); };
        TitleBar.Midnight(this);
        Closed += (_, _) => StopWatchingUpdates();
    }

    /// <summary>
    /// Resolves a resource by key through the application and casts it. FindResource throws when
    /// the key is missing and the cast throws on a type mismatch, so every key used here must exist
    /// in the application resources with the expected type.
    /// </summary>
    static T R<T>(string key) => (T)Application.Current.FindResource(key);

    /// <summary>
    /// Shorthand for the shared settings object; every helper writes into it and calls Save.
    /// </summary>
    SeltabexSettings S => app.Settings;

    /// <summary>
    /// Builds one nav entry: a glyph cell 30 wide followed by the label. The key "Her" is shown
    /// under a different label while Tag keeps the key itself.
    /// </summary>
    Button NavButton(string key, string glyph)
    {
        var b = new Button { Style = R<System.Windows.Style>("Flat"), Height = 42,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(20, 0, 0, 0), Tag = key,
            Content = new StackPanel { Orientation = Orientation.Horizontal, Children = {
                new TextBlock { Text = glyph, FontFamily = R<System.Windows.Media.FontFamily>("Glyphs"),
                    FontSize = 15, Width = 30, VerticalAlignment = VerticalAlignment.Center },
                new TextBlock { Text = key == "Her" ? "Femme Seltabex" : key,
                    VerticalAlignment = VerticalAlignment.Center }
            }}
        };
        b.Click += (_, _) => Go(key);
        return b;
    }

    /// <summary>
    /// Normal navigation path; the sample form of Go is reached only through ShotContent.
    /// </summary>
    void Go(string key) => Go(key, false);

    /// <summary>
    /// Rebuilds the right-hand page for key. sampleUpdate only matters for the Updates page, where
    /// it shows a fake ready version. Any key not listed, including "Bar", falls to the default
    /// case and builds the taskbar page.
    /// </summary>
    void Go(string key, bool sampleUpdate)
    {
        // Must come first: the old Updates page's Refresh is still attached to app.Updates.Changed
        // and would keep updating controls that are about to be dropped.
        StopWatchingUpdates();
        this.current = key;
        // The cast to Button holds because the constructor adds nothing but NavButton results to
        // nav.
        foreach (Button b in this.nav.Children)
            b.Foreground = (string)b.Tag == key ? R<System.Windows.Media.Brush>("Pink") : R<System.Windows.Media.Brush>("Blush");
        var stack = new StackPanel();
        switch (key)
        {
            case "Guide":
                stack.Children.Add(new Welcome(this.S.ShowSeltabexSprite, Go));
                // The first visit to the guide is recorded once and saved; preview sessions never
                // write this flag.
                if (!Paths.Preview && !this.S.GuideOpened)
                {
                    this.S.GuideOpened = true;
                    this.S.Save();
                }
                break;
            case "Her": BuildHer(stack); break;
            case "Widgets": this.BuildWidgets(stack); break;
            case "Music": this.BuildMusic(stack); break;
            case "Sounds": this.BuildSounds(stack); break;
            case "Updates": BuildUpdates(stack, sampleUpdate); break;
            case "About": BuildAbout(stack); break;
            default: BuildBar(stack); break;
        }
        // Replaces the whole page. Controls from the previous page are released unless an event
        // source still holds their handlers, which is why subscriptions are removed on navigation
        // or on Unloaded.
        this.page.Content = stack;
        // A rebuilt page always starts at the top, including rebuilds done by Refresh after a
        // toggle.
        this.page.ScrollToTop();
    }

    /// <summary>
    /// Adds the minimize animation picker: a row of radio buttons, one per MinimizeStyle value, a
    /// hint line and a clickable preview on the right that replays the chosen effect.
    /// </summary>
    void BuildMinimize(Panel page)
    {
        page.Children.Add(Section("Minimize animation"));
        var row = new DockPanel { Margin = new Thickness(2, 4, 0, 0) };
        // selected is a local captured by ShowSample and by each radio handler, so the preview and
        // hint always follow the last checked style without rereading settings.
        MinimizeStyle selected = MinimizePolicy.Parse(this.S.MinimizeAnimation);
        var sample = new Viewbox { Width = 112, Height = 72 };
        var replay = new Button
        {
            Content = sample,
            Style = R<System.Windows.Style>("Flat"),
            Padding = new Thickness(2),
            Margin = new Thickness(8, 0, 0, 0),
            ToolTip = "Replay minimize and restore"
        };
        AutomationName(replay, "Replay minimize and restore");
        DockPanel.SetDock(replay, Dock.Right);
        row.Children.Add(replay);
        var options = new UniformGrid { Rows = 1, Height = 36 };
        var hint = new TextBlock { FontSize = 13, Foreground = R<Brush>("Dim"),
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(3, 5, 0, 0) };
        // Builds a fresh FlightPreview for the current style each time, so a replay starts from
        // its first frame. play is false only for the first call, so opening the page shows the
        // sample without animating it.
        void ShowSample(bool play)
        {
            var preview = new FlightPreview(selected);
            sample.Child = preview;
            // The discard arm covers every style not listed, which the hint describes as following
            // the Windows animation settings.
            hint.Text = selected switch
            {
                MinimizeStyle.Genie => "The bottom of the window flows into its button.",
                MinimizeStyle.Velvet => "A soft fade with a slight shrink.",
                MinimizeStyle.Drift => "A short glide toward the taskbar.",
                MinimizeStyle.None => "Minimize and restore instantly.",
                _ => "Use the Windows animation settings."
            };
            if(play)
                preview.Play();
        }
        // One radio per enum value in declaration order; adding a value to MinimizeStyle adds a
        // button here, and its hint falls to the discard arm unless a case is added.
        foreach (MinimizeStyle style in Enum.GetValues<MinimizeStyle>())
        {
            // A Viewbox that only shrinks keeps long style names inside a narrow grid cell without
            // ever enlarging short ones.
            var content = new Viewbox { StretchDirection = StretchDirection.DownOnly,
                Child = new TextBlock { Text = style.ToString(),
                    Margin = new Thickness(3, 0, 3, 0) } };
            var choice = new RadioButton { Content = content, IsChecked = style == selected,
                GroupName = "Minimize animation" };
            AutomationName(choice, style.ToString());
            // The saved value is the enum name; the initial selection reads it back through
            // MinimizePolicy.Parse. IsChecked is set before this handler is attached, so building
            // the page saves nothing.
            choice.Checked += (_,_) =>
            {
                selected = style;
                S.MinimizeAnimation = style.ToString();
                S.Save();
                app.ApplyMinimizeAnimation();
                ShowSample(true);
            };
            options.Children.Add(choice);
        }
        replay.Click += (_, _) => ShowSample(true);
        ShowSample(false);
        row.Children.Add(new StackPanel { VerticalAlignment = VerticalAlignment.Center,
            Children = { options, hint }});
        page.Children.Add(row);
    }

    /// <summary>
    /// Adds the "one last song" card and keeps it and the given playback checkbox in step with the
    /// music player's state.
    /// </summary>
    void LastSongCard(Panel p, CheckBox play)
    {
        var music = this.app.Music;
        TextBlock title = new() { FontFamily = R<System.Windows.Media.FontFamily>("Serif"), FontSize = 20,
            Foreground = R<System.Windows.Media.Brush>("Petal") };
        TextBlock hint = new() { FontSize = 14, TextWrapping = TextWrapping.Wrap };
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center,
            Children = { title, hint } };
        System.Windows.Controls.Image portrait = new() { Width = 64, Height = 64,
            Margin = new Thickness(0, 0, 14, 0),
            Source = new System.Windows.Media.Imaging.BitmapImage(
                new Uri("pack://application:,,,/Assets/img/start_ring.png")) };
        var inner = new DockPanel { Children = { portrait, text } };
        Button action = new()
        {
            Content = inner, Style = R<System.Windows.Style>("Flat"),
            HorizontalContentAlignment = HorizontalAlignment.Stretch, Padding = new Thickness(12),
            BorderThickness = new Thickness(1), BorderBrush = R<System.Windows.Media.Brush>("Rim"),
            Margin = new Thickness(4, 12, 4, 0)
        };
        // Recomputes the card from two flags: playing enables the card and ticks the playback box;
        // ready, meaning a last song is already requested, switches the colours and wording to
        // offer Cancel. In preview both are forced true, so the card always shows the requested
        // state.
        void Refresh()
        {
            bool playing = Paths.Preview || music.Playing;
            bool ready = Paths.Preview || music.LastSong;
            // Setting IsChecked in code does not raise Click, so this does not trigger the
            // playback toggle's handler and cannot start a toggle loop.
            play.IsChecked = action.IsEnabled = playing;
            action.Background = R<System.Windows.Media.Brush>(ready ? "Stage" : "Wine");
            title.Text = ready ? "One last song   /   Cancel"
                : "One last song";
            hint.Text = ready ? "She’ll stop at the end of this pass. Your repeat setting stays."
                : playing ? "Stop at the end of this pass, even on repeat. She’ll bow if she’s free."
                : "Start the soundtrack to ask her for one last song.";
            AutomationName(action, title.Text + ". " + hint.Text);
        }
        // The button only flips the request; the card changes when the player raises Changed and
        // Refresh runs.
        action.Click += (_, _) => music.ToggleLastSong();
        Refresh();
        // The player handler is attached only while the card is in the visual tree and removed on
        // Unloaded, so the replaced page stops reacting. Refresh runs again on Loaded to catch
        // changes made between building the card and showing it.
        action.Loaded += (_, _) => { Refresh(); music.Changed += Refresh; };
        action.Unloaded += (_, _) => music.Changed -= Refresh;
        p.Children.Add(action);
    }

    /// <summary>
    /// A heading for a group of settings, styled by the "Section" resource.
    /// </summary>
    static ContentControl Section(string text) => new()
    {
        Style = R<System.Windows.Style>("Section"), Content = text, Margin = new Thickness(0, 8, 0, 4)
    };

    /// <summary>
    /// Builds the version text plus a button that opens the release notes for that build; in
    /// preview the button does nothing.
    /// </summary>
    static StackPanel VersionLine(string build)
    {
        var line = new StackPanel { Orientation = Orientation.Horizontal };
        line.Children.Add(new TextBlock
        {
            Text = build + "    /    Windows x64",
            Foreground = R<System.Windows.Media.Brush>("Petal"),
            VerticalAlignment = VerticalAlignment.Center
        });
        Button whatsNew = new()
        {
            Content = "What's new",
            Style = R<System.Windows.Style>("Flat"),
            Padding = new Thickness(10, 2, 10, 2),
            Margin = new Thickness(12, 0, 0, 0),
            FontSize = 13,
            Background = R<System.Windows.Media.Brush>("HoverFill"),
            BorderBrush = R<System.Windows.Media.Brush>("Rose"),
            BorderThickness = new Thickness(1),
            VerticalAlignment = VerticalAlignment.Center
        };
        whatsNew.Click += (_, _) =>
        {
            if (!Paths.Preview) WhatsNew.Show(build, null);
        };
        line.Children.Add(whatsNew);
        return line;
    }

    /// <summary>
    /// Builds the About page: an identity card, copy and update buttons, credits, and a restore
    /// section whose installer button appears only when the setup program sits next to the running
    /// app.
    /// </summary>
    void BuildAbout(Panel p)
    {
        string build = Updater.CurrentText;
        var card = new DockPanel { Margin = new Thickness(16, 10, 16, 10) };
        Image seal = new() { Width = 80, Height = 80, Margin = new Thickness(0, 0, 16, 0),
            Source = new System.Windows.Media.Imaging.BitmapImage(
                new Uri("pack://application:,,,/Assets/img/seal.png")) };
        System.Windows.Media.RenderOptions.SetBitmapScalingMode(seal, System.Windows.Media.BitmapScalingMode.HighQuality);
        card.Children.Add(seal);
        card.Children.Add(new StackPanel { VerticalAlignment = VerticalAlignment.Center, Children = {
            new TextBlock { Text = "Seltabex Bell", FontFamily = R<System.Windows.Media.FontFamily>("Serif"),
                FontSize = 23, TextWrapping = TextWrapping.Wrap },
            VersionLine(build),
            new TextBlock { Text = "Made by dorteto, for friends.",
                Foreground = R<System.Windows.Media.Brush>("Dim"), FontSize = 14 }
        }});
        p.Children.Add(new Border { Background = R<System.Windows.Media.Brush>("Stage"), BorderBrush = R<System.Windows.Media.Brush>("Rim"),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(9), Child = card });
        var copyLine = new WrapPanel();
        Action(copyLine, "Copy version",
            (sender, _) =>
            {
                // In preview the copy button does nothing and keeps its label.
                if (Paths.Preview) return;
                var button = (Button)sender;
                try
                {
                    // Setting the clipboard can fail with ExternalException when another process
                    // holds the clipboard; the label then turns into "Retry copy" and the next
                    // click tries again.
                    System.Windows.Clipboard.SetText("Seltabex Bell · " + build + " · x64");
                    button.Content = "Version copied";
                }
                catch (ExternalException)
                {
                    button.Content = "Retry copy";
                }
            });
        Action(copyLine, "View updates",
            (_, _) => Go("Updates"));
        p.Children.Add(copyLine);
        p.Children.Add(Section("Credits"));
        // Local helper adding a row with a fixed 88-wide role column and a wrapping value column.
        void Credit(string role, string name)
        {
            var line = new DockPanel { Margin = new Thickness(6, 3, 0, 3) };
            line.Children.Add(new TextBlock { Text = role, Width = 88,
                Foreground = R<System.Windows.Media.Brush>("Petal") });
            line.Children.Add(new TextBlock { Text = name, TextWrapping = TextWrapping.Wrap });
            p.Children.Add(line);
        }

        Credit("Art & voice", "Femme Seltabex from PUKEY GODDESS SHOT TRICK");
        Credit("Desktop", "ManagedShell  /  .NET 8  /  WPF");
        Credit("Type", "Amarante  /  Oswald Medium");
        // Opens the outside page through the app's pin launcher; the returned button is used only
        // to attach a tooltip.
        Action(p, "Marlowe’s cursor pack on Ko-fi ↗",
            (_, _) => AppEntry.FromPin("https://cursors.example/marlowe").Launch())
            .ToolTip = "Opens the artist’s page in your browser. This pack is separate from the kit.";
        p.Children.Add(Section("Restore your desktop"));
        Note(p, "Exit Seltabex Bell from the bar and close Night Watch. In Seltabex Bell Settings, choose Restore & remove. This also replaces later edits to the settings in your receipt.");
            string setup = Path.Combine(AppContext.BaseDirectory, "ZalsaVex.exe");
            // Outside the installed layout, or when the setup program is not beside the app, the
            // page ends with a note and no installer button.
            if (!Paths.Midnight || !File.Exists(setup))
            {
                Note(p, "Open ZalsaVex.exe from the original extracted kit to review or resume a restore.");
                return;
            }
            var restoreResult = new TextBlock { TextWrapping = TextWrapping.Wrap,
                Foreground = R<System.Windows.Media.Brush>("Petal"), Margin = new Thickness(5) };
            var openSetup = Action(p, "Open installer", (_, _) =>
            {
                if (Paths.Preview) return;
                try
                {
                    // UseShellExecute false starts the setup executable directly from its full
                    // path rather than going through the shell.
                    System.Diagnostics.Process.Start(
                        new System.Diagnostics.ProcessStartInfo(setup) { UseShellExecute = false });
                }
                catch (Exception ex)
                {
                    Paths.Log("opening setup: " + ex.Message);
                    restoreResult.Text = "Open ZalsaVex.exe from the original extracted kit to review or resume a restore.";
                }
            }, brush: true);
            openSetup.ToolTip = "Review installed pieces. Opening the installer makes no changes.";
            p.Children.Add(restoreResult);
    }

    /// <summary>
    /// Builds the Updates page around app.Updates. With sample true it shows the current version as
    /// ready and the rollback as available, without touching the updater.
    /// </summary>
    void BuildUpdates(Panel p, bool sample)
    {
        p.Children.Add(Section("Updates from dorteto.pet"));
        var up = this.app.Updates;
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 5, 0, 0) };
        // A polite live region, so screen readers announce status changes without interrupting.
        AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Polite);
        // These controls are created only after the early return below; Refresh uses all of them
        // and is called or attached only after they exist.
        Button? install;
        Button? check;
        Button? restore;
        WrapPanel? actions;
        TextBlock? ready;
        TextBlock? schedule;
        TextBlock? previous;
        // Redraws the page from updater state. Example: with no ready version and an empty status,
        // status reads "Ready to check for updates." and the install button and ready line
        // collapse; with a ready version and an empty status, status is empty and collapses, and
        // install shows.
        void Refresh()
        {
            string? version = sample ? Updater.CurrentText : up?.ReadyVersion;
            bool canRollBack = sample || Updater.CanRollBack;
            // A missing updater counts as idle.
            bool busy = up?.Busy ?? false;
            status.Text = up?.Status is { Length: > 0 } message ? message
                : version is null ? "Ready to check for updates." : "";
            status.Visibility = status.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
            ready.Text = "Version " + version + " is ready to install.";
            ready.Visibility = install.Visibility = version is null ? Visibility.Collapsed : Visibility.Visible;
            // "Check now" takes the emphasised brush style only while there is nothing to install,
            // so one main action stands out at a time.
            check.Style = R<Style>(version is null ? "BrushButton" : "Flat");
            schedule.Text = UpdateNotice.Schedule(sample || this.S.AutoUpdate);
            // All three actions are disabled while the updater is busy, so a check, install or
            // rollback cannot start on top of another.
            install.IsEnabled = restore.IsEnabled = check.IsEnabled = !busy;
            actions.Opacity = restore.Opacity = busy ? .5 : 1;
            restore.Visibility = canRollBack ? Visibility.Visible : Visibility.Collapsed;
            previous.Text = canRollBack
                ? "Restarts Seltabex and skips this release on future checks. Your preferences stay in place."
                : "No previous version saved. After an update, you can return to the last version here.";
        }
        // Asks for confirmation in a modal prompt, then installs the ready version or rolls back.
        // undo picks the target: the current version for rollback, the ready version for install.
        void Restart(bool undo)
        {
            // Confirming blocks a second prompt while one is open, for example from a double
            // click; Busy blocks a prompt during other work.
            if (up is null || up.Busy || up.Confirming) return;
            up.Confirming = true;
            try
            {
                string? target = undo ? Updater.CurrentText : up.ReadyVersion;
                // With nothing ready to install there is nothing to confirm; the finally block
                // still clears Confirming on this early return.
                if (target is null) return;
                var panel = new RestartPanel(undo, target, R<System.Windows.Media.FontFamily>("Serif"),
                    R<System.Windows.Media.FontFamily>("Cond"));
                // The prompt is owned by this window, centred on it and sized to its content; the
                // DownOnly Viewbox shrinks the panel only when it would not fit the work area,
                // keeping small margins.
                Window prompt = new()
                {
                    Title = "Seltabex Settings", Owner = this, ShowInTaskbar = false,
                    ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    SizeToContent = SizeToContent.WidthAndHeight, Content = new Viewbox
                    {
                        Child = panel,
                        StretchDirection = StretchDirection.DownOnly,
                        MaxWidth = SystemParameters.WorkArea.Width - 24,
                        MaxHeight = SystemParameters.WorkArea.Height - 48
                    }
                };
                TitleBar.Midnight(prompt);
                // Focus starts on Cancel once the prompt is drawn, so pressing Enter or Space
                // without moving focus dismisses rather than restarts.
                prompt.ContentRendered += (_, _) => panel.Cancel.Focus();
                // Setting DialogResult closes the modal window and makes ShowDialog return true;
                // any other close returns false or null and changes nothing.
                panel.Restart.Click += (_,_) => { prompt.DialogResult = true; };
                if (prompt.ShowDialog() != true) return;
                if (undo) up.RollBack();
                else up.Apply(manual: true);
            }
            finally
            {
                // Always reset, whether the user cancelled, confirmed or the call threw, so the
                // next click can prompt again.
                up.Confirming = false;
            }
        }
        var head = new TextBlock { Text = "Seltabex Bell " + Updater.CurrentText,
            FontFamily = R<System.Windows.Media.FontFamily>("Serif"), FontSize = 23,
            Foreground = R<System.Windows.Media.Brush>("Petal") };
        var rows = new StackPanel { Children = { head, status } };
        var card = new Border { Background = R<System.Windows.Media.Brush>("Wine"), BorderBrush = R<System.Windows.Media.Brush>("Rim"),
            BorderThickness = new Thickness(1), Margin = new Thickness(4, 8, 4, 10),
            Padding = new Thickness(16, 12, 16, 12), CornerRadius = new CornerRadius(9), Child = rows };
        p.Children.Add(card);

        // Without an enabled updater the page shows only an explanation; sample mode skips this so
        // the full page can be built without one.
        if (!sample && (!Updater.Enabled || up is null))
        {
            status.Text = "Updates run in the installed desktop shell. This session won’t check or download anything.";
            Note(p, "Open Seltabex Bell Settings from Windows Start and launch the installed shell to check for updates.");
            return;
        }

        ready = new TextBlock { Foreground = R<System.Windows.Media.Brush>("Petal"), Margin = new Thickness(0, 5, 0, 0) };
        rows.Children.Add(ready);
        // The toggle shows on in sample mode; the update call is skipped when there is no updater,
        // while Toggle still saves the settings.
        Toggle(p, "Update automatically", "Check at startup and every six hours", sample || this.S.AutoUpdate, on => up?.SetAuto(on));
        schedule = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(5, 8, 5, 4),
            FontSize = 14 };
        p.Children.Add(schedule);
        actions = new WrapPanel();
        check = Action(actions, "Check now",
            async (_, _) => { if (up is not null) await up.CheckAsync(manual: true); });
        install = Action(actions, "Install now", (_, _) => Restart(undo: false), brush: true);
        // Both buttons get the same width so the pair stays aligned whichever one is emphasised.
        check.Width = install.Width = 168;
        p.Children.Add(actions);
        Note(p, "Check now downloads and verifies a newer release if one is available.");
        p.Children.Add(Section("Previous version"));
        restore = Action(p, "Roll back last update", (_, _) => Restart(undo: true));
        previous = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(5, 3, 0, 0),
            FontSize = 14, Foreground = R<Brush>("Dim") };
        p.Children.Add(previous);
        Refresh();
        if (up is not null)
            up.Changed += updateView = Refresh;
    }

    /// <summary>
    /// Lists every bar widget in the app's current order with an enable toggle, left and right move
    /// buttons and any extra controls the widget adds through Configure.
    /// </summary>
    void BuildWidgets(Panel page)
    {
        page.Children.Add(Section("Bar & dock widgets"));
        // A local copy of the order; moves edit it, save it as widget ids and then rebuild the
        // page.
        var order = this.app.OrderedWidgets.ToList();
        // Ensures the enabled list exists before Contains and RemoveAll run on it.
        this.S.EnabledWidgets ??= [];
        foreach (IBarWidget w in order)
        {
            var row = new DockPanel();
            var moves = new StackPanel { Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(moves, Dock.Right);
            row.Children.Add(moves);
            foreach (int direction in new[] { -1, 1 })
            {
                // target is fixed when the page is built. Example: order A, B, C; moving B right
                // gives target 2; removing B leaves A, C and inserting at 2 gives A, C, B. Refresh
                // then rebuilds the page, so every target is recomputed from the new order.
                int target = order.IndexOf(w) + direction;
                Button move = WidgetUI.Chip(direction < 0 ? "\uE70E" : "\uE70D",
                    "Move " + w.Name + " " + (direction < 0 ? "left" : "right"));
                move.FontFamily = R<System.Windows.Media.FontFamily>("Glyphs");
                // Moves past either end are disabled and dimmed, so target always falls inside the
                // list when clicked.
                move.IsEnabled = target >= 0 && target < order.Count;
                if (!move.IsEnabled) move.Opacity = .3;
                move.Click += (_, _) =>
                {
                    order.Remove(w);
                    order.Insert(target, w);
                    this.S.WidgetOrder = order.Select(widget => widget.Id).ToList();
                    this.S.Save();
                    this.app.ApplyWidgets();
                    Refresh();
                };
                moves.Children.Add(move);
            }
            var choices = new StackPanel { Margin =new Thickness(0, 0, 10, 0) };
            Toggle(choices, w.Name, w.Hint, S.EnabledWidgets.Contains(w.Id), enabled =>
            {
                // Removes every copy of the id before adding one back, so repeated toggles or
                // duplicate ids in saved settings leave at most one entry.
                this.S.EnabledWidgets.RemoveAll(id => id == w.Id);
                if (enabled) this.S.EnabledWidgets.Add(w.Id);
                this.app.ApplyWidgets();
            });
            row.Children.Add(choices);
            page.Children.Add(row);
            // Widget-specific settings are added straight under that widget's row, on the same
            // page.
            w.Configure(page, this.app);
        }
    }

    /// <summary>
    /// Builds the taskbar page: layout and alignment choices, the Start emblem, Start-related
    /// toggles and the minimize animation picker.
    /// </summary>
    void BuildBar(Panel p)
    {
        p.Children.Add(Section("Taskbar"));
        Choice(p, "Layout", (new[] { ("bar","Full bar"),("dock","Floating dock") }), S.Mode, v => app.SetMode(v));
        Choice(p, "Apps", (new[] { ("left", "Left"), ("center", "Center") }),
            this.S.BarAlign, v => this.app.SetAlign(v));
        Note(p, "The dock hides itself and slides up when your pointer touches the bottom of the screen.");
        p.Children.Add(Section("Start"));
        // The saved style passes through Deck.Style before it is matched against the three keys.
        Choice(p, "Emblem", new[] { ("ringspiral","Ring + spiral"),("ring","Ring"),("spiral","Spiral") }, Deck.Style(S.StartStyle), v => app.SetStartStyle(v));
        Toggle(p, "Windows key opens Seltabex Start", "A lone tap of the Windows key opens Seltabex Start", S.WinKeyOpensStart, v => S.WinKeyOpensStart = v);
        // Turning the hostess on or off reapplies preferences for the current layout mode, so the
        // change shows at once.
        Toggle(p, "Show hostess", "Portraits and reactions in Start and on the taskbar", S.ShowSeltabexSprite, v => { S.ShowSeltabexSprite = v; app.ApplyPreferences(S.Mode); });
        BuildMinimize(p);
    }

    /// <summary>
    /// Builds the desktop pet page: presence and behaviour toggles, voice and subtitle settings,
    /// then the coding-activity and quick wheel sections.
    /// </summary>
    void BuildHer(Panel p)
    {
        p.Children.Add(Section("On your desktop"));
        // Refresh rebuilds the page after the pet is turned on or off, so all the rows below are
        // recreated from current settings.
        Toggle(p, "Femme Seltabex on the counter", "She lives on top of your taskbar", S.PetEnabled, v => { app.SetPet(v, save: true); Refresh(); });
        // Pet calls use the null-conditional operator because no pet may exist; the setting is
        // still stored and saved.
        Choice(p, "Size", new[] { ("s","Small"),("m","Medium"),("l","Large") }, S.PetSize, v => { S.PetSize = v; app.Pet?.Resize(); });
        Choice(p, "Chatter", new[] { ("off","Off"),("sometimes","Sometimes"),("often","Often") }, S.PetChatter, v => { S.PetChatter = v; app.Pet?.Rechatter(); });
        Toggle(p, "Hide during games", "Steps away while a fullscreen app is open", S.PetHideInGames, v => { S.PetHideInGames = v; app.Pet?.Rechecks(); });
        Toggle(p, "Reacts to your PC", "Downloads, USB drives, low battery, screenshots, the Recycle Bin, crashes", S.PetReacts, v => { S.PetReacts = v; app.UpdateEvents(); });
        Toggle(p, "Goodnight at shutdown", "She bows and says goodbye when you shut down, restart or sign out", S.PetGoodnight, v => S.PetGoodnight = v);
        Toggle(p, "Pukey mode", "The full drinking routine, consequences included", S.PukeyMode, v => S.PukeyMode = v);
        Toggle(p, "Dance to the music", "The bar music, or anything you play (Spotify, YouTube…), on the beat", S.PetDance, v => { S.PetDance = v; app.UpdateListener(); });
        p.Children.Add(Section("Voice"));
        Toggle(p, "Her voice", "Japanese voice lines from the game", S.PetVoice,
            v => { S.PetVoice = v; });
        Volume(p, "Voice volume", S.PetVolume, v => { S.PetVolume = v; app.Pet?.Voice.ApplyVolume(); });
        Toggle(p, "English subtitles", null, S.PetSubtitles, v => S.PetSubtitles = v);
        Toggle(p, "Japanese text under English", null, S.PetSubtitlesJa, v => S.PetSubtitlesJa = v);
        this.BuildAiCompanion(p);
        this.BuildQuickWheel(p);
    }

    /// <summary>
    /// Builds the music page. The lights toggle is added first so it stays available even when the
    /// soundtrack is missing.
    /// </summary>
    void BuildMusic(Panel p)
    {
        p.Children.Add(Section("House lights"));
        Toggle(p, "Follow the music", "Tint the rim with cover art and glow on the beat",
            this.S.MusicLights, v =>
        {
            this.S.MusicLights = v;
            this.app.RefreshLights();
        });
        p.Children.Add(Section("Bar music"));
        // Without the soundtrack the page ends after a note; in preview the full controls are
        // always shown.
        if (!Paths.Preview && !this.app.Music.Available)
        {
            Note(p, "The soundtrack is missing. Check the music folder in your original kit.");
            return;
        }

        var playback = Toggle(p, "Play the soundtrack", "The game's music, from her menu or the bar",
            this.app.Music.Playing, on =>
            {
                // The player exposes only a flip, so it is called only when the box and the player
                // disagree; a second flip would undo the change.
                if (on != this.app.Music.Playing) this.app.Music.Toggle(save: true);
            });
        Toggle(p, "Play when the shell starts", "Off: music only plays when you put it on",
            this.S.MusicAtStartup, v => this.S.MusicAtStartup = v);
        // The slider starts from the saved volume, but changes go through the player, which is
        // passed the new value.
        Volume(p, "Volume", S.MusicVolume, v => this.app.Music.SetVolume(v));
        Choice(p, "Repeat", [("all","All"),("one","One song"),("off","Off")], S.MusicRepeat,
            v => this.app.Music.SetRepeat(v));
        Toggle(p, "Shuffle", null, S.MusicShuffle, v => this.app.Music.SetShuffle(v));
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        Action(buttons, "Previous", (_, _) => this.app.Music.Previous());
        Action(buttons, "Next song", (_, _) => this.app.Music.Next());
        p.Children.Add(buttons);
        // The playback box is handed to the card so it stays ticked or cleared as the player
        // starts and stops from elsewhere.
        this.LastSongCard(p, playback);
    }

    /// <summary>
    /// Builds the sounds page: the interface sound toggle and a button opening the Windows sound
    /// settings.
    /// </summary>
    void BuildSounds(Panel p)
    {
        p.Children.Add(Section("Sounds"));
        Toggle(p, "Interface sounds", "Quiet cues for Start, panels, pins and tricks", S.UiSounds,
            v => S.UiSounds = v);
        Note(p, "The Windows sound scheme (27 game sounds) is set by the installer. Change or remove it in Windows Sound settings.");
        // The ms-settings URI scheme opens the sound page of the Windows Settings app.
        Action(p, "Windows sound settings", (_,_) => AppEntry.FromPin("ms-settings:sound").Launch());
    }

    /// <summary>
    /// Adds the coding-activity section: an enable toggle and buttons that add or remove hooks,
    /// each writing the text returned by AiPetHooks.Edit into the status line.
    /// </summary>
    void BuildAiCompanion(Panel p)
    {
        p.Children.Add(Section("Claude Code / Codex"));
        Toggle(p, "React to coding activity", "Local events from Claude Code and Codex", S.AiCompanionEnabled,
            v => { S.AiCompanionEnabled = v; app.UpdateAiCompanion(); });
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        var status = CompanionCard.Text("", 13, "Dim");
        var install = CompanionCard.Button("Install hooks");
        var remove = CompanionCard.Button("Remove hooks");
        install.Click += (_,_) => status.Text = AiPetHooks.Edit(install: true);
        remove.Click += (_,_) => status.Text = AiPetHooks.Edit(install: false);
        row.Margin = new Thickness(5, 8, 0, 6);
        row.Children.Add(install);
        row.Children.Add(remove);
        p.Children.Add(row);
        p.Children.Add(status);
    }
    /// <summary>
    /// Returns that section as a standalone framed element. A hidden window is created only as the
    /// instance the method needs; the panel gets the merged resources and foreground itself because
    /// it is not placed inside that window.
    /// </summary>
    internal static FrameworkElement AiCompanionShot(App app)
    {
        var host = new SettingsWindow(app);
        StackPanel panel = new();
        panel.Resources.MergedDictionaries.Add(new Preferences().Resources);
        TextElement.SetForeground(panel, R<Brush>("Blush"));
        host.BuildAiCompanion(panel);
        return CompanionCard.Frame(panel, 470);
    }

    /// <summary>
    /// Adds the quick wheel section: a shortcut box, a set button, a status line and the Quiet
    /// toggle.
    /// </summary>
    void BuildQuickWheel(Panel p)
    {
        p.Children.Add(Section("Quick wheel"));
        Note(p, "Hold the shortcut, move or scroll to choose an action, then release. Esc cancels.");
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(5, 4, 0, 5) };
        var shortcut = CompanionCard.Input(S.QuickWheelHotkey, 45);
        shortcut.Width = 140;
        shortcut.Margin = new Thickness(0, 0, 8, 0);
        AutomationName(shortcut, "Quick wheel shortcut");
        Button set = CompanionCard.Button("Set shortcut");
        var status = CompanionCard.Text("", 13, "Dim");
        // Passes the typed text to the app and shows the message it returns. When the text parses
        // to a chord whose label matches the saved hotkey, the box is rewritten with the saved
        // label, so an accepted shortcut always shows the saved form.
        void Apply()
        {
            status.Text = app.ChangeWheelShortcut(shortcut.Text);
            if (WheelChord.Parse(shortcut.Text)?.Label == S.QuickWheelHotkey)
                shortcut.Text = S.QuickWheelHotkey;
        }
        set.Click += (_,_) => Apply();
        shortcut.KeyDown += (_,e) =>
        {
            if (e.Key == Key.Enter)
            {
                // Marks Enter as handled so the key does not also reach other handlers after the
                // shortcut is applied.
                e.Handled = true;
                Apply();
            }
        };
        row.Children.Add(shortcut);
        row.Children.Add(set);
        p.Children.Add(row);
        p.Children.Add(status);
        Toggle(p, "Quiet", "Silence her voice and pause random chatter", S.PetQuiet, v =>
        {
            this.S.PetQuiet = v;
            // Only a visible pet that is not tucked is told about the change; otherwise the saved
            // setting is read later.
            if (this.app.Pet is { IsVisible: true, IsTucked: false } pet) pet.QuietChanged();
        });
    }

    /// <summary>
    /// Same pattern as AiCompanionShot, returning the quick wheel section as a standalone framed
    /// element.
    /// </summary>
    internal static FrameworkElement QuickWheelShot(App app)
    {
        var host = new SettingsWindow(app);
        var panel = new StackPanel();
        panel.Resources.MergedDictionaries.Add(new Preferences().Resources);
        TextElement.SetForeground(panel, R<Brush>("Blush"));
        host.BuildQuickWheel(panel);
        return CompanionCard.Frame(panel, 470);
    }

    /// <summary>
    /// Rebuilds the current page from settings. Callers use it when a change adds or removes rows
    /// or alters move targets.
    /// </summary>
    void Refresh() => Go(this.current);

    /// <summary>
    /// A title with an optional dimmed, wrapping hint below it; a null hint adds no second line.
    /// </summary>
    static StackPanel Label(string title, string? hint)
    {
        var s = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        s.Children.Add(new TextBlock { Text = title });
        if (hint is not null)
            s.Children.Add(new TextBlock { Text = hint, Foreground = R<System.Windows.Media.Brush>("Dim"), FontSize = 13, TextWrapping = TextWrapping.Wrap });
        return s;
    }

    /// <summary>
    /// Adds a checkbox row and a thin divider. Click fires only on user action, never when
    /// IsChecked is set in code, so the setter runs and settings save only for real clicks. The box
    /// is returned so callers can keep it in sync.
    /// </summary>
    CheckBox Toggle(Panel p, string title, string? hint, bool on, Action<bool> set)
    {
        var box = new CheckBox { IsChecked = on, Content = Label(title, hint) };
        AutomationName(box, title);
        box.Click += (_,_) => { set(box.IsChecked == true); S.Save(); };
        p.Children.Add(box);
        p.Children.Add(new Border { Height =1,
            Background = new SolidColorBrush(MColor.FromArgb(0x33, 0xD0, 0x78, 0x90)) });
        return box;
    }

    /// <summary>
    /// Adds a labelled row of radio buttons, one per key and label pair. The button whose key
    /// equals value starts checked; with no match, none is checked.
    /// </summary>
    void Choice(Panel p, string title, (string key,string label)[] options, string value, Action<string> set)
    {
        var row = new DockPanel { Margin = new Thickness(5, 8, 0, 8) };
        var label = new TextBlock { Text = title, Width = 150, VerticalAlignment = VerticalAlignment.Center };
        var opts = new UniformGrid { Rows = 1, Height = 40 };
        foreach (var (key, label2) in options)
        {
            // GroupName is the row title, so rows with different titles on one page never uncheck
            // each other. IsChecked is set before Checked is attached, so building the row saves
            // nothing.
            var r = new RadioButton { IsChecked = key == value, GroupName = title, Content = label2 };
            r.Checked += (_,_) => { set(key); S.Save(); };
            opts.Children.Add(r);
        }
        row.Children.Add(label); row.Children.Add(opts); p.Children.Add(row);
    }

    /// <summary>
    /// Adds a 0 to 1 slider with a percentage readout; P0 shows 0.35 as a whole percentage such as
    /// 35%. set runs on every change, while Save waits for the mouse button or key to be released.
    /// </summary>
    static void Volume(Panel p, string title, double value, Action<double> set)
    {
        var row = new DockPanel { Margin = new Thickness(5, 10, 0, 10) };
        row.Children.Add(new TextBlock { Text = title, Width = 150, VerticalAlignment = VerticalAlignment.Center });
        var pct = new TextBlock { Width = 46, TextAlignment = TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center, Text = $"{value:P0}" };
        DockPanel.SetDock(pct, Dock.Right);
        row.Children.Add(pct);
        var s = new Slider { Minimum = 0, Maximum =1, Value = value,
            VerticalAlignment = VerticalAlignment.Center, IsMoveToPointEnabled =true };
        s.ValueChanged += (_,a) => { pct.Text = $"{a.NewValue:P0}"; set(a.NewValue); };
        s.PreviewMouseUp += (_, _) => ((App)Application.Current).Settings.Save();
        s.PreviewKeyUp += (_, _) => ((App)Application.Current).Settings.Save();
        row.Children.Add(s);
        p.Children.Add(row);
    }

    /// <summary>
    /// Adds a left-aligned command button and returns it so callers can set width, tooltip or
    /// state. brush picks the emphasised style.
    /// </summary>
    static Button Action(Panel p, string text, RoutedEventHandler click, bool brush = false)
    {
        var b = new Button { Content = text, Style = R<System.Windows.Style>(brush ? "BrushButton" : "Flat"),
            Height = 36, MinWidth = 150,
            Padding = new Thickness(14, 0, 14, 0), HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(5, 8, 0, 4) };
        b.Click += click;
        p.Children.Add(b);
        return b;
    }

    /// <summary>
    /// A dimmed, wrapping explanation line under a control.
    /// </summary>
    static void Note(Panel p, string text) => p.Children.Add(new TextBlock
    {
        Text = text, Foreground = R<Brush>("Dim"), FontSize = 13, TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(5, 2, 0, 8)
    });

    static void AutomationName(DependencyObject element, string name)
        => AutomationProperties.SetName(element, name);

    /// <summary>
    /// Opens the settings window on a section, reusing the open instance. A minimized window is
    /// restored before Activate brings it to the front.
    /// </summary>
    public static void ShowFor(App app, string section = "Bar")
    {
        if (open is null)
        {
            open = new SettingsWindow(app);
            open.Closed += (_, _) => open = null;
        }
        open.Go(section);
        open.Show();
        if (open.WindowState == WindowState.Minimized) open.WindowState = WindowState.Normal;
        open.Activate();
    }

    /// <summary>
    /// Builds a page in a hidden window and returns its content as a standalone element. The key
    /// "UpdatesReady" opens the Updates page in sample mode. The window is closed once its content
    /// is detached, which also detaches the Updates page from app.Updates.Changed.
    /// </summary>
    internal static FrameworkElement ShotContent(App app, string section)
    {
        var shotSettings = new SettingsWindow(app);
        shotSettings.Go(section == "UpdatesReady" ? "Updates" : section,
            section == "UpdatesReady");
        Panel root = (Panel)shotSettings.Content;
        // The root is detached from the window first, because an element can have only one logical
        // parent and the caller places it elsewhere.
        shotSettings.Content = null;
        shotSettings.Close();
        // Background, font and foreground are copied onto the root because, once detached, it no
        // longer inherits them from the window.
        root.Background = shotSettings.Background;
        TextElement.SetFontFamily(root, shotSettings.FontFamily);
        TextElement.SetFontSize(root, 15);
        TextElement.SetForeground(root, shotSettings.Foreground);
        root.Resources.MergedDictionaries.Add(new Preferences().Resources);
        return root;
    }
}
