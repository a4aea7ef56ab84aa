/*
 * Runs the start flyout. ShowFrom sizes the window and places it above a taskbar anchor, or at a
 * saved position the user dragged it to. It then resets to the home view and fades in. HideMenu
 * fades the window out and hides it a few frames later; hideGen lets a newer opening cancel a hide
 * that is still pending. ShowView shows one view at a time (home, all apps, search, tricks or
 * options) and refreshes the header pose to match. Search merges the app index, a file list loaded
 * in the background, a parsed reminder and a web entry. Losing focus hides the menu unless this
 * process took the foreground soon after opening.
 */
namespace DaltaTra;

using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Collections.Generic;
using ManagedShell.Common.Helpers;

public partial class StartMenuWindow : Window
{
    readonly App app;
    /// <summary>
    /// MinValue keeps JustHidden false until the first hide.
    /// </summary>
    DateTime hiddenAt = DateTime.MinValue;
    /// <summary>
    /// searchFiles caches the finished file list and filesTask is the load in flight; HideMenu
    /// clears both so each outing reloads.
    /// </summary>
    List<AppEntry>? searchFiles;
    Task<List<AppEntry>>? filesTask;

    // Search files load off the UI thread so slow drives and folders
    // can't hold up a keystroke.
    List<AppEntry> SearchFiles()
    {
        if (searchFiles != null) return searchFiles;
        // ??= starts only one load per outing, however many keystrokes ask for files.
        filesTask ??= Task.Run(() => AppIndex.RecentFiles(40));
        // Once the load has finished, its result is cached and later calls skip the task.
        if (filesTask.IsCompletedSuccessfully) return searchFiles = filesTask.Result;
        var waiting = filesTask;
        waiting.ContinueWith(_ => Dispatcher.BeginInvoke(() =>
        {
            // The reference check stops a load that HideMenu already dropped from re-running the
            // search of a later outing. The rerun only happens while the menu shows a non-empty
            // query.
            if (ReferenceEquals(filesTask, waiting) && IsVisible && Query.Text.Trim().Length > 0)
                UpdateSearch();
        }));
        // Until the files arrive, search lists apps only; the continuation above fills them in.
        return new List<AppEntry>();
    }
    /// <summary>
    /// Keyed by asset name; filled by Art.
    /// </summary>
    readonly Dictionary<string, BitmapImage> portraits = new();

    /// <summary>
    /// Both imports serve only the logging and own-process check in Window_Deactivated.
    /// </summary>
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetClassName(IntPtr h, StringBuilder s, int n);

    public StartMenuWindow(App app)
    {
        this.app = app;
        InitializeComponent();
        // Preview mode shows a fixed name instead of the account name.
        UserName.Text = Paths.Preview ? "Seltabex" : Environment.UserName;
        HeaderSprite.Finished += RefreshPoster;
        Options.Applied += ApplyOptions;
        Options.Cancelled += ReturnHome;
        Options.HostChanged += RefreshPoster;
        AppIndex.Loaded += IndexLoaded;
        // Detaching on close keeps AppIndex.Loaded from calling into a closed window.
        Closed += (_, _) => AppIndex.Loaded -= IndexLoaded;
        // Keep the flyout out of alt‑tab and the taskbar preview.
        SourceInitialized += (_, _) => WindowHelper.HideWindowFromTasks(new System.Windows.Interop.WindowInteropHelper(this).Handle);
    }

    /// <summary>
    /// Reads true for 250 ms after a hide began: a hide at 0 ms reads true at 200 ms and false at
    /// 300 ms.
    /// </summary>
    public bool JustHidden => (DateTime.Now - hiddenAt).TotalMilliseconds < 250;

    // Cursor position in WPF's coordinates (device pixels on a scaled monitor,
    // logical pixels at 100%) so the drag can compare and move the window.
    double ScreenX(MouseEventArgs e)
    {
        var src = PresentationSource.FromVisual(this);
        // M11 is the device-to-WPF scale, e.g. 1/1.5 at 150%, so device x 1500 becomes 1000. With
        // no presentation source the scale falls back to 1.
        var scale = src == null ? 1 : src.CompositionTarget.TransformFromDevice.M11;
        return PointToScreen(e.GetPosition(this)).X * scale;
    }

    void Poster_Down(object sender, MouseButtonEventArgs e)
    {
        // A double-click clears the saved position and re-centres on the last anchor.
        if (e.ClickCount == 2)
        {
            // Forget the drag and settle back where the taskbar left it.
            app.Settings.StartX = null;
            app.Settings.Save();
            var wa = SystemParameters.WorkArea;
            // anchorX is set only by ShowFrom, so before the first opening Left is left unchanged.
            if (anchorX is double centre)
                Left = StartPlacement.Left(centre, Width, wa.Left, wa.Right);
            e.Handled = true;
            return;
        }
        // The start cursor and Left are recorded so Poster_Move can apply the cursor's offset to
        // the original position.
        dragFrom = ScreenX(e);
        dragLeft = Left;
        dragging = true;
        // Capture keeps move and up events arriving when the cursor leaves the header.
        Poster.CaptureMouse();
        e.Handled = true;
    }

    void Poster_Move(object sender, MouseEventArgs e)
    {
        if (!dragging) return;
        var wa = SystemParameters.WorkArea;
        // New centre = original left + cursor offset + half the width; e.g. 400 + 50 + 330 = 780.
        // StartPlacement.Left turns that centre back into a left edge for the work area.
        Left = StartPlacement.Left(dragLeft + ScreenX(e) - dragFrom + Width / 2, Width, wa.Left, wa.Right);
    }

    void Poster_Up(object sender, MouseButtonEventArgs? e)
    {
        if (!dragging) return;
        dragging = false;
        Poster.ReleaseMouseCapture();
        var wa = SystemParameters.WorkArea;
        // A move under 2 pixels counts as a click, so no position is saved.
        if (Math.Abs(Left - dragLeft) < 2) return;
        // Stored as a fraction of the work area: centre 780 on a 1920-wide area from 0 gives about
        // 0.406, clamped to 0..1.
        app.Settings.StartX = Math.Clamp((Left + Width / 2 - wa.Left) / wa.Width, 0, 1);
        app.Settings.Save();
    }

    void Poster_Lost(object sender, MouseEventArgs e)
    {
        // Capture taken away by something else ends the drag like a mouse-up; when Poster still
        // holds capture, nothing happens.
        if (dragging && Mouse.Captured != Poster) Poster_Up(sender, null);
    }

    double dragFrom, dragLeft;
    bool dragging;
    /// <summary>
    /// Horizontal centre of the last anchor in WPF units, used by the double-click reset.
    /// </summary>
    double? anchorX;

    // Opens above the anchor, centred on it or on the position the menu was dragged to.
    public void ShowFrom(FrameworkElement anchor, bool customize = false)
    {
        hiding = false;
        // Bumping hideGen makes a pending afterFrame from HideMenu skip its Hide, so reopening
        // mid-fade keeps the window.
        hideGen++;
        GuideButton.Content = app.Settings.GuideOpened ? "Seltabex Settings" : "Welcome guide";
        // Paired with ReleaseTyping, which OnActivated queues once the window is active.
        if (!Paths.Preview) KeyHook.HoldTyping();
        if (!hooked)
        {
            hooked = true;
            // Subscribed once; the static Showing flag then mirrors visibility.
            IsVisibleChanged += (_, _) => Showing = IsVisible;
        }
        PinScroll.ScrollToHome();
        AppIndex.RefreshIfStale();
        // Starts the background file load early so results are likely ready by the first
        // keystroke.
        SearchFiles();
        // Clearing the text runs UpdateSearch, which returns to home; the explicit ShowView below
        // also covers an already empty field.
        Query.Text = "";
        ShowView(HomeView);
        RefreshHome();
        if (customize) Preferences_Click(this, new RoutedEventArgs());

        var a = anchor.PointToScreen(new Point(0, 0));
        var b = anchor.PointToScreen(new Point(anchor.ActualWidth, anchor.ActualHeight));
        var src = PresentationSource.FromVisual(anchor);
        // Separate X and Y scales convert the anchor's device-pixel corners into WPF units.
        var dx = src == null ? 1 : src.CompositionTarget.TransformFromDevice.M11;
        var dy = src == null ? 1 : src.CompositionTarget.TransformFromDevice.M22;
        // cx is the anchor's horizontal centre and top its top edge.
        var cx = (a.X + b.X) / 2 * dx;
        var top = a.Y * dy;
        anchorX = cx;
        var wa = SystemParameters.WorkArea;
        // WPF's screen height lies on scaled monitors; its work area is truthful.
        if (top > SystemParameters.PrimaryScreenHeight - 8) top = SystemParameters.PrimaryScreenHeight - 84;
        // Height is capped at 720, at the work area, and at the room above the anchor: an anchor
        // at 1040 with the work area top at 0 gives 720.
        Height = Math.Min(720, Math.Min(wa.Height, top - wa.Top));
        Width = Math.Min(660, wa.Width);
        // A saved drag fraction overrides the anchor: 0.5 on a 1920-wide area from 0 puts the
        // centre at 960.
        if (app.Settings.StartX is double px) cx = wa.Left + px * wa.Width;
        Left = StartPlacement.Left(cx, Width, wa.Left, wa.Right);
        // The bottom edge overlaps the anchor by 4, and the window never rises above the work
        // area.
        Top = Math.Max(wa.Top, top - Height + 4);
        shownAt = DateTime.Now;
        // Clearing held animations with null lets the local start values below take effect;
        // otherwise the held final values would override them.
        BeginAnimation(OpacityProperty, null);
        Slide.BeginAnimation(TranslateTransform.YProperty, null);
        Opacity = 0;
        Slide.Y = 36;
        // Make sure the layout is current so the popup is the right size before
        // the sprite is measured (the poster depends on both dimensions).
        UpdateLayout();
        Show();
        Activate();
        // WPF only activates the new window once the foreground permission is
        // granted, which may not happen - leaving the popup open but unfocused,
        // so typing (and Escape) passes through to the window behind it.
        Native.SetForegroundWindow(new System.Windows.Interop.WindowInteropHelper(this).Handle);
        if (customize) Options.FocusFirst();
        else Query.Focus();
        // Only a plain opening is recorded, not one that goes straight to options.
        if (!customize) app.Affection.Record(AffectionAction.Start);
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        // Fades in over 140 ms while the card slides up 36 units over 220 ms.
        BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(140)));
        Slide.BeginAnimation(TranslateTransform.YProperty,
            new DoubleAnimation(36, 0, TimeSpan.FromMilliseconds(220)) { EasingFunction = ease });
    }

    // Stand the window up once off-screen and invisible, so its geometry is in
    // place before the first real opening.
    internal void Prewarm()
    {
        // An open menu is left alone.
        if (IsVisible) return;
        RefreshHome();
        var prevLeft = Left;
        Opacity = 0;
        // Placed far off-screen with zero opacity and no activation, so the warm-up is never seen
        // and takes no focus.
        Left = -32000;
        ShowActivated = false;
        Show();
        Hide();   // Hide, not Close: a closed window can't be shown again
        // The real placement and activation come back for the first ShowFrom.
        Left = prevLeft;
        ShowActivated = true;
    }

    internal void PrepareShot(string q)
    {
        // These special strings pick a view directly; any other text goes into the field, and
        // TextChanged then runs the search.
        if (q == "*cards") { ShowView(TricksView); return; }
        if (q == "*trick")
        {
            PlayTrick();
            HeaderSprite.PreviewFrame(16);
            return;
        }
        if (q == "*settings") { Preferences_Click(this, new RoutedEventArgs()); return; }
        if (q == "*all") { Query.Text = ""; BuildAllApps(); ShowView(AllView); return; }
        Query.Text = q;
        // An empty string also goes home explicitly, since setting an already empty field raises
        // no TextChanged.
        if (q.Length == 0) { ShowView(HomeView); RefreshHome(); }
    }

    public void HideMenu()
    {
        // The hiding flag makes repeat calls during the fade do nothing.
        if (!IsVisible || hiding) return;
        hiddenAt = DateTime.Now;
        HeaderSprite.Stop();
        // The running fade-in is removed so Opacity = 0 takes effect at once.
        BeginAnimation(OpacityProperty, null);
        Opacity = 0;
        hiding = true;
        // Let the last frame release the backdrop, or the next open samples it.
        int gen = ++hideGen, frames = 0;
        void afterFrame(object? s, EventArgs e)
        {
            // Hide waits for three rendered frames after the opacity change.
            if (++frames < 3) return;
            CompositionTarget.Rendering -= afterFrame;
            hiding = false;
            // The handler always detaches and clears hiding, but Hide runs only if no ShowFrom or
            // later HideMenu has bumped hideGen meanwhile.
            if (gen == hideGen) Hide();
        }
        CompositionTarget.Rendering += afterFrame;
        // Drop the file catalogue so the next outing reindexes it.
        searchFiles = null;
        filesTask = null;
        // Dropping the old results means a reopened menu never shows stale rows.
        Results.ItemsSource = null;
    }
    bool hiding;
    int hideGen;
    DateTime shownAt;
    /// <summary>
    /// Static and volatile, so any thread reads the latest visibility.
    /// </summary>
    internal static volatile bool Showing;
    bool hooked;
    /// <summary>
    /// A copy of the pins last drawn, compared by RefreshHome.
    /// </summary>
    List<string>? shownPins;
    /// <summary>
    /// Only the newest background recent-files load may update the strip.
    /// </summary>
    int recentGen;

    /// <summary>
    /// Milliseconds since the last ShowFrom.
    /// </summary>
    internal double OpenFor => (DateTime.Now - shownAt).TotalMilliseconds;

    protected override void OnActivated(EventArgs e)
    {
        base.OnActivated(e);
        // Queued at Input priority rather than called, so it runs after the activation has been
        // processed.
        Dispatcher.BeginInvoke(KeyHook.ReleaseTyping, System.Windows.Threading.DispatcherPriority.Input);
    }

    void Window_Deactivated(object sender, EventArgs e)
    {
        var fg = Native.GetForegroundWindow();
        GetWindowThreadProcessId(fg, out var pid);
        var cls = new StringBuilder(64);
        GetClassName(fg, cls, 64);
        var ms = (DateTime.Now - shownAt).TotalMilliseconds;
        // Logs the foreground window's class, whether it belongs to this process, and how long
        // after opening it took focus.
        Paths.Log($"start: deactivated by {cls} (ours={pid == Environment.ProcessId}) {ms:F0} ms after opening");
        // Keyboard focus slipping to our own taskbar right after the flyout
        // opens would dismiss it instantly, so take focus back instead.
        // A window of our own taking the foreground right after we opened means
        // focus lost its way - take it back rather than dismissing.
        if (pid == Environment.ProcessId && ms < 800) { Activate(); return; }
        HideMenu();
    }

    private void IndexLoaded()
    {
        // Rebuild lazily: the catalogue is heavy (icons), so it is only drawn
        // once the menu is open and someone asks for it.
        AllList.ItemsSource = null;
        if (!IsVisible) return;
        RefreshHome();
        if (AllView.IsVisible) BuildAllApps();
        if (SearchView.IsVisible) UpdateSearch();
    }

    private void RefreshHome()
    {
        // Rebuild the pinned tiles only when the pins change, so they aren't
        // recreated on every opening.
        var pins = app.Settings.StartPins ?? new List<string>();
        if (shownPins == null || !shownPins.SequenceEqual(pins))
        {
            // A copy is kept because the context menu edits StartPins in place; holding the same
            // list would make every comparison equal.
            shownPins = pins.ToList();
            Pinned.ItemsSource = pins.Select(AppEntry.FromPin).ToList();
        }
        EmptyPins.Visibility = Pinned.Items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Every row of six pins (rounded up) costs two recent rows, with a floor of 6: 0 pins
        // gives 12, 7 pins give 8, 25 pins give 6.
        var max = Math.Max(6, 12 - 2 * ((Pinned.Items.Count + 5) / 6));
        // The first fill, and preview mode, load synchronously so the strip is never blank.
        if (Paths.Preview || Recent.ItemsSource == null)
        {
            ShowRecent(AppIndex.RecentFiles(max));
        }
        else
        {
            // Walking the special folders can stall for a second or more on
            // some volumes, and this runs on the UI thread when the popup
            // opens - which locked the whole desktop. Catch up when ready.
            var gen = ++recentGen;
            Task.Run(() => AppIndex.RecentFiles(max))
                .ContinueWith(t => Dispatcher.BeginInvoke(() =>
                {
                    // A slower, older load finishing late is discarded by the generation check.
                    if (gen == recentGen && t.IsCompletedSuccessfully) ShowRecent(t.Result);
                }));
        }
    }

    // The strip is only replaced when its files change, so a reopen doesn't
    // rebuild the same tiles.
    private void ShowRecent(List<AppEntry> list)
    {
        // Matching targets in the same order skip the rebuild; the empty-state label then stays as
        // it was.
        if (Recent.ItemsSource is List<AppEntry> old &&
            old.Select(o => o.Target).SequenceEqual(list.Select(o => o.Target))) return;
        Recent.ItemsSource = list;
        EmptyRecent.Visibility = list.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void BuildAllApps()
    {
        // Entries filed under "#" go to the end; the rest keep the index's
        // order, grouped by their initial.
        var view = new CollectionViewSource { Source = AppIndex.All.OrderBy(a => a.Initial == "#")
            .ToList() };
        view.GroupDescriptions.Add(new PropertyGroupDescription("Initial"));
        // Binding the grouped view lets the ListBox draw a header for each initial.
        AllList.ItemsSource = view.View;
    }

    private void ShowView(FrameworkElement v)
    {
        // A fresh view slides up from the bottom edge like the poster.
        if (!ReferenceEquals(v, SearchView) && !v.IsVisible && IsVisible)
        {
            if (v.RenderTransform is not TranslateTransform t) v.RenderTransform = t = new TranslateTransform();
            v.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(140)));
            t.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(8, 0, TimeSpan.FromMilliseconds(200))
                { EasingFunction = new QuinticEase { EasingMode = EasingMode.EaseOut } });
        }
        Options.Visibility = ReferenceEquals(v, Options) ? Visibility.Visible : Visibility.Collapsed;
        // The tricks button is disabled while options are open, and the search rail and footer are
        // hidden too.
        FanButton.IsEnabled = !ReferenceEquals(v, Options);
        TricksView.Visibility = ReferenceEquals(v, TricksView) ? Visibility.Visible : Visibility.Collapsed;
        SearchRail.Visibility = Footer.Visibility = ReferenceEquals(v, Options)
            ? Visibility.Collapsed : Visibility.Visible;
        HomeView.Visibility = ReferenceEquals(v, HomeView) ? Visibility.Visible : Visibility.Collapsed;
        AllView.Visibility = ReferenceEquals(v, AllView) ? Visibility.Visible : Visibility.Collapsed;
        SearchView.Visibility = ReferenceEquals(v, SearchView) ? Visibility.Visible : Visibility.Collapsed;
        // Runs last so the header pose matches the view just shown.
        RefreshPoster();
    }

    private void AllApps_Click(object sender, RoutedEventArgs e)
    {
        // Built lazily and reused until IndexLoaded clears it.
        if (AllList.ItemsSource == null) BuildAllApps();
        ShowView(AllView);
    }

    private void Clear_Click(object sender, RoutedEventArgs e) { Query.Clear(); Query.Focus(); }
    private void Back_Click(object sender, RoutedEventArgs e) => ReturnHome();

    private void Fan_Click(object sender, RoutedEventArgs e)
    {
        // The button toggles: a second press returns home.
        if (TricksView.IsVisible) { ReturnHome(); return; }
        // Clearing first matters: a non-empty query's TextChanged switches to home, and
        // ShowView(TricksView) must come after it.
        Query.Clear();
        ShowView(TricksView);
        app.Play(Cue.Trick);
        ShotCard.Focus();
        for (var i = 0; i < Tricks.Children.Count; i++)
        {
            var t = new TranslateTransform();
            Tricks.Children[i].RenderTransform = t;
            // Staggered rises: card 0 takes 160 ms, card 1 220 ms, card 2 280 ms.
            // FillBehavior.Stop returns each card to its base position.
            t.BeginAnimation(TranslateTransform.YProperty,
                new DoubleAnimation(35, 0, TimeSpan.FromMilliseconds(160 + i * 60))
                {
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
                    FillBehavior = FillBehavior.Stop,
                });
        }
    }

    private void Trick_Click(object sender, RoutedEventArgs e)
    {
        if (Paths.Preview) return;
        // The menu hides before the trick starts.
        HideMenu();
        if (sender == ShotCard) Staged(() => ShotTrick.Start(app));
        else if (sender == AskCard) Staged(() => AskHer.Start(app));
        else if (sender == OpeningCard) PlayOpening();
    }

    // The tricks need the pet on screen: bring it up first and start once it has settled.
    private void Staged(Action go)
    {
        // With the pet already up the trick starts at once. Otherwise it is shown and the start
        // waits for ApplicationIdle, after pending work settles.
        if (app.Pet != null) { go(); return; }
        app.SetPet(true, true);
        Dispatcher.BeginInvoke(go, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    private void Query_TextChanged(object sender, TextChangedEventArgs e) => UpdateSearch();

    private void UpdateSearch()
    {
        var query = Query.Text.Trim();
        // The clear button follows the raw text, so whitespace alone still shows it, while the
        // trimmed query decides whether to go home.
        ClearQuery.Visibility = Query.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        Hint.Visibility = Query.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        if (query.Length == 0) { ShowView(HomeView); return; }
        // Up to 8 index matches, with files drawn from the catalogue SearchFiles has ready.
        var list = AppIndex.Search(query, 8, SearchFiles());
        // A phrase with a time or "in N minutes" says the timer itself outranks
        // whatever app it happens to spell.
        var ask = ReminderRequest.Parse(query);
        if (ask != null)
        {
            var due = ask.Due(DateTimeOffset.Now, TimeZoneInfo.Local);
            var label = ask.IsTimer ? "Start timer" : "Remind me to " + ask.Text;
            // The reminder row goes first so Enter schedules it.
            list.Insert(0, new AppEntry { Name = label, Kind = ReminderRequest.Clock(due),
                Glyph = "\uE823", Reminder = ask });
        }
        // The web row is always last; EscapeDataString makes the query safe inside the URL.
        list.Add(new AppEntry { Name = "Search the web for \"" + query + "\"",
            Target = "https://www.google.com/search?q=" + Uri.EscapeDataString(query),
            Kind = "Web", Glyph = "\uE774" });
        Results.ItemsSource = list;
        // A count of 1 means only the web row exists. A reminder row adds one, so a parsed
        // reminder never shows "no matches".
        NoMatches.Visibility = list.Count == 1 ? Visibility.Visible : Visibility.Collapsed;
        ShowView(SearchView);
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Escape walks backwards: clear the field, leave the sub‑page, close.
        if (e.Key == Key.Escape)
        {
            // Each press backs out one level: options, then text, then sub-page, then close.
            if (Options.IsVisible) ReturnHome();
            else if (Query.Text.Length > 0) Query.Text = "";
            else if (AllView.IsVisible || TricksView.IsVisible) ReturnHome();
            else HideMenu();
            e.Handled = true;
            return;
        }
        // Enter while typing launches the first hit when there is one.
        if (e.Key == Key.Return && Query.IsKeyboardFocused && Results.Items.Count > 0
            && SearchView.IsVisible)
        {
            // The first row may be the reminder or the web entry, which Run handles like any
            // other.
            Run((AppEntry)Results.Items[0]!);
            e.Handled = true;
            return;
        }
        // Down arrow drops into the opened page.
        if (e.Key == Key.Down && Query.IsKeyboardFocused)
        {
            if (TricksView.IsVisible) { ShotCard.Focus(); e.Handled = true; return; }
            // Pinned is the fallback page, which covers home.
            var page = SearchView.IsVisible ? Results : AllView.IsVisible ? AllList : (ItemsControl)Pinned;
            var first = page.ItemContainerGenerator.ContainerFromIndex(0);
            // ContainerFromIndex returns null while the first item has no generated container; the
            // key is still consumed.
            if (first != null) FindChild<Button>(first)?.Focus();
            e.Handled = true;
        }
    }

    private static T? FindChild<T>(DependencyObject d) where T : DependencyObject
    {
        // Depth-first search returning the first match; null when none exists.
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(d); i++)
        {
            var child = VisualTreeHelper.GetChild(d, i);
            if (child is T t) return t;
            if (FindChild<T>(child) is T found) return found;
        }
        return null;
    }

    private void Item_Click(object sender, RoutedEventArgs e)
    {
        if (((FrameworkElement)sender).DataContext is AppEntry a) Run(a);
    }

    private void Run(AppEntry a)
    {
        HideMenu();
        // A reminder row is handed to the reminder desk and never launched.
        if (a.Reminder is { } pending) { app.ReminderDesk.Add(pending); return; }
        app.React();
        a.Launch();
    }

    // Apps can be pinned to Start or the taskbar; anything that is a file on
    // disk gets its location revealed.
    private void Item_RightClick(object sender, MouseButtonEventArgs e)
    {
        // Reminder rows get no context menu.
        if (((FrameworkElement)sender).DataContext is not AppEntry a || a.Reminder != null) return;
        e.Handled = true;
        var menu = new ContextMenu { PlacementTarget = (UIElement)sender };
        // ??= stores a new list in settings, so a first pin persists.
        var startPins = app.Settings.StartPins ??= new List<string>();
        var onStart = startPins.Contains(a.Target, StringComparer.OrdinalIgnoreCase);
        // Only apps can be pinned to the taskbar; other kinds never query the model.
        var onBar = a.Kind == "App" && app.Model.IsPinned(a.Target);
        if (a.Kind == "App")
        {
            Add(menu, onStart ? "Unpin from Start" : "Pin to Start", () =>
            {
                // onStart was captured when the menu opened; each right-click builds a fresh menu,
                // so it matches the current state.
                if (onStart) startPins.RemoveAll(p => p.Equals(a.Target, StringComparison.OrdinalIgnoreCase));
                else startPins.Add(a.Target);
                app.Settings.Save();
                RefreshHome();
                PinReaction(!onStart);
            }, onStart ? "\uE77A" : "\uE718");
            Add(menu, onBar ? "Unpin from taskbar" : "Pin to taskbar",
                () => { app.Model.SetPinned(a.Target, !onBar); PinReaction(!onBar); },
                onBar ? "\uE77A" : "\uE718");
        }
        if (File.Exists(a.Target))
            Add(menu, "Open file location", () => { HideMenu(); Process.Start("explorer.exe", "/select,\"" + a.Target + "\""); }, "\uE838");
        // A non-app whose target is not a file on disk gets no items, so no menu opens.
        if (menu.Items.Count > 0) menu.IsOpen = true;
    }

    private static void Add(ContextMenu m, string header, Action act, string? glyph = null)
    {
        // MenuGlyph.Of receives the glyph, or null when none is given.
        var item = new MenuItem { Header = header, Icon = MenuGlyph.Of(glyph) };
        item.Click += (_, _) => act();
        m.Items.Add(item);
    }

    // Plays the opening clip through the screensaver mode and locks once it
    // ends; without the clip it is a plain lock.
    void LockWithOpening()
    {
        if (!File.Exists(Saver.VideoPath)) { Native.LockWorkStation(); return; }
        try
        {
            // The same executable is relaunched with --saver to play the clip.
            var p = Process.Start(new ProcessStartInfo(Environment.ProcessPath!, "--saver")
                { UseShellExecute = false });
            // A null process also falls back to a plain lock.
            if (p == null) { Native.LockWorkStation(); return; }
            p.EnableRaisingEvents = true;
            // The lock follows whenever the child exits, including after a Kill.
            p.Exited += (_, _) => Native.LockWorkStation();
            // A safety net for a child that never ends on its own: end it (and
            // so lock) after half an hour rather than holding the session hostage.
            Task.Delay(TimeSpan.FromMinutes(30)).ContinueWith(_ => { if (!p.HasExited) try { p.Kill(); } catch { } });
        }
        catch (Exception ex) { Paths.Log("lock: " + ex.Message); Native.LockWorkStation(); }
    }

    void PlayOpening() =>
        OpeningShow.Play(app, null);

    // The portraits are small and shown dozens of times, so they're cached.
    BitmapImage Art(string name)
    {
        // Freeze makes each image immutable so all users can share one instance.
        if (portraits.TryGetValue(name, out var img)) return img;
        img = new BitmapImage(new Uri($"pack://application:,,,/Assets/img/{name}.png"));
        img.Freeze();
        return portraits[name] = img;
    }

    void RefreshPoster()
    {
        // While options are open the draft toggle decides, so the preview follows unsaved choices.
        var host = Options.Visibility == Visibility.Visible ? Options.HostEnabled : app.Settings.ShowSeltabexSprite;
        Portrait.Visibility = host ? Visibility.Visible : Visibility.Collapsed;
        Seal.Visibility = host ? Visibility.Collapsed : Visibility.Visible;
        Avatar.ImageSource = Art(host ? "peek" : "seal");
        // 2:1 cell: the head sits in the top half, so show that crop only.
        Avatar.Viewbox = host ? new Rect(0.29, 0.0, 0.42, 0.43) : new Rect(0.0, 0.0, 1.0, 1.0);
        // Relative units make the crop fractions of the image.
        Avatar.ViewboxUnits = BrushMappingMode.RelativeToBoundingBox;
        // The pose follows the current view; in search, a single result means only the web row
        // remains.
        if (Options.Visibility == Visibility.Visible) SetPose("look", "Make it yours.");
        else if (SearchView.Visibility == Visibility.Visible)
            SetPose(Results.Items.Count == 1 ? "surprise" : "look",
                Results.Items.Count == 1 ? "Try the web?" : "Looking for this?");
        else if (TricksView.Visibility == Visibility.Visible) SetPose("reach", "Pick a card!");
        else if (AllView.Visibility == Visibility.Visible) SetPose("peek", "The whole deck.");
        else SetPose("lounge", Deck.Greeting(Paths.Preview ? 22 : DateTime.Now.Hour));
    }

    /// <summary>
    /// Starting empty means the first SetPose always loads an image.
    /// </summary>
    string currentPose = "";

    void SetPose(string art, string line)
    {
        // The animated sprite always gives way to the still pose and its line, even when the pose
        // is unchanged.
        HeaderSprite.Stop();
        HeaderSprite.Visibility = Visibility.Collapsed;
        Pose.Visibility = Visibility.Visible;
        Line.Text = line;
        // An unchanged pose skips the reload and the pop animation.
        if (art == currentPose) return;
        currentPose = art;
        Pose.Height = art == "reach" ? 196 : 245;
        Pose.Source = Art(art);
        // The pop runs only while the pose is shown; FillBehavior.Stop returns it to its base
        // offset.
        if (Pose.IsVisible) Pop.BeginAnimation(TranslateTransform.YProperty,
            new DoubleAnimation(15, 0, TimeSpan.FromMilliseconds(180))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
                FillBehavior = FillBehavior.Stop,
            });
    }

    internal void PinReaction(bool pinned)
    {
        app.Play(Cue.Pin);
        SetPose(pinned ? "reach" : "surprise", pinned ? "Pinned!" : "Unpinned.");
    }

    private void Sprite_Click(object sender, MouseButtonEventArgs e) => PlayTrick();

    private void PlayTrick()
    {
        // Hidden rather than Collapsed keeps the pose's layout space while the sprite plays.
        Pose.Visibility = Visibility.Hidden;
        HeaderSprite.Visibility = Visibility.Visible;
        Line.Text = "Pick a card!";
        app.Play(Cue.Trick);
        // When the sprite finishes, its Finished event runs RefreshPoster, which restores the
        // pose.
        HeaderSprite.Kick();
    }

    private void Preferences_Click(object sender, RoutedEventArgs e)
    {
        // The draft is reloaded from settings on every opening, so a cancelled edit is lost.
        Options.LoadDraft(app.Settings);
        ShowView(Options);
        Options.FocusFirst();
    }

    // ← Back from the panel: drop the search text that brought us here and
    // return to rest, ready to type straight away.
    void ReturnHome()
    {
        Query.Clear();
        ShowView(HomeView);
        Query.Focus();
    }

    void ApplyOptions()
    {
        // Hand over the mode from before the save, so a change of mode can be told apart.
        var mode = app.Settings.Mode;
        Options.SaveDraft(app.Settings);
        // The menu hides before preferences are applied.
        HideMenu();
        app.ApplyPreferences(mode);
        app.Play(Cue.Panel);
    }

    void Guide_Click(object sender, RoutedEventArgs e)
    {
        HideMenu();
        SettingsWindow.ShowFor(app, "Guide");
    }

    // The shortcuts close the menu first, then open, so the new window isn't
    // covered by the popup.
    private void Settings_Click(object sender, RoutedEventArgs e) { HideMenu(); AppEntry.FromPin("ms-settings:").Launch(); }
    /// <summary>
    /// Each shortcut hides the menu before launching.
    /// </summary>
    private void Explorer_Click(object sender, RoutedEventArgs e) { HideMenu(); Process.Start("explorer.exe"); }
    private void User_Click(object sender, RoutedEventArgs e) { HideMenu(); AppEntry.FromPin("ms-settings:yourinfo").Launch(); }

    void Power_Click(object sender, RoutedEventArgs e)
    {
        var m = new ContextMenu
        {
            PlacementTarget = PowerBtn,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Top,
        };
        // In midnight mode the lock is split into a plain lock and, when the
        // opening is on, one that plays it first.
        if (Paths.Midnight)
        {
            // A plain lock is always offered here; the second item appears only when the opening
            // is on and the clip exists.
            Add(m, "Lock now", () => { HideMenu(); Native.LockWorkStation(); }, "\uE72E");
            if (app.Settings.Opening && File.Exists(Saver.VideoPath))
                Add(m, "Play opening, then lock", () => { HideMenu(); LockWithOpening(); }, "\uE714");
        }
        else
        {
            // Outside midnight mode, Lock always goes through LockWithOpening, which falls back to
            // a plain lock without the clip.
            Add(m, "Lock", () => { HideMenu(); LockWithOpening(); }, "\uE72E");
        }
        Add(m, "Sleep", () => { HideMenu(); Native.SetSuspendState(false, false, false); }, "\uE708");
        // Sign out quits the shell before logging off, both after AfterGoodnight.
        Add(m, "Sign out", () => { HideMenu(); app.AfterGoodnight(() => { app.Quit(); ShellHelper.Logoff(); }); }, "\uE748");
        m.Items.Add(new Separator());
        // /t 0 restarts with no delay, and the console window is suppressed.
        Add(m, "Restart", () => { HideMenu(); app.AfterGoodnight(() => Process.Start(new ProcessStartInfo("shutdown.exe", "/r /t 0") { CreateNoWindow = true, UseShellExecute = false })); }, "\uE777");
        // Same as restart, but /s shuts down.
        Add(m, "Shut down", () => { HideMenu(); app.AfterGoodnight(() => Process.Start(new ProcessStartInfo("shutdown.exe", "/s /t 0") { CreateNoWindow = true, UseShellExecute = false })); }, "\uE7E8");
        m.IsOpen = true;
    }
}
