/*
 * Hosts the bottom taskbar window in one of two layouts, a fixed bar or an auto-hiding dock,
 * chosen once in the constructor. Small selector properties (TaskList, Rim, Emblem, PinMarker,
 * StartAnchor) route the rest of the code to the visible half of the XAML. Task buttons get hover
 * previews, wheel volume, click and context menus, and a press-drag that moves the item in the
 * shared model while a layout hook glides every other button to its new slot. File drops pin
 * executables, shortcuts and folders at the drop point, or hand the files to a running program.
 * Tray cells turn raw mouse presses into clicks, pin toggles or strip reorders. Gesture flags and
 * open popups feed ShouldAllowAutoHide, so the dock stays up while any of them is active.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ManagedShell.AppBar;
using ManagedShell.Common.Helpers;
using ManagedShell.Interop;
using ManagedShell.WindowsTasks;
using ManagedShell.WindowsTray;

namespace DaltaTra;

public partial class TaskbarWindow : AppBarWindow
{
    /// <summary>
    /// Heights handed to the app bar base; the dock's extra height leaves room for its 64-high body
    /// and the margins around it.
    /// </summary>
    public const double BarHeight = 52, DockHeight = 84;
    /// <summary>
    /// Set once in the constructor and never changed here, so every Bar/Dock selector below always
    /// resolves to the same half of the layout.
    /// </summary>
    public bool IsDock { get; }
    readonly App app;
    /// <summary>
    /// Static, so all taskbar windows share one preview window, created on first use by the Preview
    /// property.
    /// </summary>
    static TaskPreview? preview;
    /// <summary>
    /// Null until the first beat, so the first LightBeat always records the setting and calls
    /// UpdateListener.
    /// </summary>
    private bool? animationEnabled;
    private Popup? quick;
    /// <summary>
    /// Drives LightBeat 25 times a second while the lights are live; RefreshLights starts and stops
    /// it.
    /// </summary>
    private readonly DispatcherTimer lightTimer = new() { Interval = TimeSpan.FromMilliseconds(40) };
    /// <summary>
    /// Tick count when the quick panel last closed; starting at -500 keeps the 200 ms reopen guard
    /// from firing before any close.
    /// </summary>
    private long quickClosed = -500;
    DispatcherTimer? hoverTimer;
    /// <summary>
    /// The task or bar menu opened last; while it is open the dock stays up and no hover preview
    /// appears.
    /// </summary>
    ContextMenu? openMenu;
    /// <summary>
    /// Rest X of each task item inside the list, from the previous layout pass; TrackMotion
    /// animates from this value to the new one.
    /// </summary>
    readonly Dictionary<object, double> lastX = new();
    /// <summary>
    /// Press point in window coordinates, used to measure how far the pointer has moved for the
    /// drag threshold.
    /// </summary>
    Point pressAt;
    /// <summary>
    /// The button pressed but not yet dragged; Task_Drag clears it once a drag starts, so that
    /// start happens only once per press.
    /// </summary>
    TaskItem? pressed;
    /// <summary>
    /// Set when a press became a drag, so Task_Click swallows the click that WPF still raises on
    /// release.
    /// </summary>
    bool dragged;
    /// <summary>
    /// The task item being reordered, or null; while set, auto-hide, pin drops and the hover
    /// preview are held off.
    /// </summary>
    TaskItem? dragItem;
    /// <summary>
    /// Distance from the held button's left edge to the pointer at the press, so the button keeps
    /// the same spot under the cursor.
    /// </summary>
    double grabOffset;
    /// <summary>
    /// Press point's X in the task list's own coordinates, taken at press time for computing
    /// grabOffset.
    /// </summary>
    double pressAtList;
    bool pinDragActive;
    /// <summary>
    /// Cache for PinTargets: the file list last seen in this drag and its pinnable, trimmed paths,
    /// so repeated DragOver events skip the file-system checks.
    /// </summary>
    string[] pinDragFiles = [], pinDragTargets = [];
    long calendarClosed = -500;
    /// <summary>
    /// Open tray presses keyed by mouse button; several buttons can be down at once, and each
    /// remembers the cell that captured the mouse.
    /// </summary>
    readonly Dictionary<MouseButton, TrayPress> presses = new();
    /// <summary>
    /// Badge label of each widget chip now in the strip; rebuilt by BuildWidgets and refreshed by
    /// UpdateBadges.
    /// </summary>
    readonly Dictionary<IBarWidget, TextBlock> badges = new();
    /// <summary>
    /// One popup shared by all widget chips; its child is swapped for a fresh card on each open and
    /// dropped on close.
    /// </summary>
    readonly Popup widgetPopup = new()
    {
        Placement = PlacementMode.Top, VerticalOffset = -6, StaysOpen = false, AllowsTransparency = true
    };

    /// <summary>
    /// One tray press: the captured cell, its icon at press time, whether the gesture toggles
    /// pinning, and whether it began in the overflow popup.
    /// </summary>
    private sealed record TrayPress(FrameworkElement Cell, NotifyIcon Icon, bool Pin, bool Overflow);

    /// <summary>
    /// The light rim of the visible layout, a top edge line on the bar or a full outline on the
    /// dock.
    /// </summary>
    private Border Rim => IsDock ? DockRim : BarRim;
    /// <summary>
    /// The base may hide the dock only while nothing interactive is in use: any popup or menu,
    /// Start, the preview, a reorder, a pin drag, or a capture held by the dock's media pill.
    /// </summary>
    protected override bool ShouldAllowAutoHide() =>
        base.ShouldAllowAutoHide() && !OverflowPopup.IsOpen && !CalendarPopup.IsOpen &&
        openMenu?.IsOpen != true && !app.StartOpen && !PreviewOpen && !widgetPopup.IsOpen &&
        quick?.IsOpen != true && dragItem == null && !pinDragActive && !DockPill.IsMouseCaptured;

    /// <summary>
    /// Does nothing in preview mode. Closed unhooks both media events, so those longer-lived
    /// sources stop calling into a closed window, and stops the timer.
    /// </summary>
    private void ConnectLights()
    {
        if (Paths.Preview) return;
        app.Media.Changed += RefreshLights;
        app.Music.Changed += RefreshLights;
        lightTimer.Tick += (_, _) => LightBeat();
        Closed += (_, _) => { lightTimer.Stop(); app.Media.Changed -= RefreshLights; app.Music.Changed -= RefreshLights; };
        RefreshLights();
    }

    /// <summary>
    /// Lights are live only with the setting on and either source playing. The timer is stopped
    /// first, so it never runs twice and is left stopped when the lights turn off. Cover art comes
    /// from app.Media while it plays, otherwise from MusicBox.Cover.
    /// </summary>
    internal void RefreshLights()
    {
        if (Paths.Preview) return;
        bool live = app.Settings.MusicLights && (app.Media.Playing || app.Music.Playing);
        app.UpdateListener();
        lightTimer.Stop();
        Rim.Visibility = live ? Visibility.Visible : Visibility.Collapsed;
        if (!live) return;
        PaintLights(app.Media.Playing ? app.Media.Art : MusicBox.Cover);
        LightBeat();
        lightTimer.Start();
    }

    private void LightBeat()
    {
        // Pulse stays 0 unless every check passes, so the rim rests at its base opacity of 0.52.
        double pulse = 0;
        bool animations = WindowCapture.AnimationsEnabled();
        // UpdateListener is called again only when the system animation setting flips, not on
        // every 40 ms tick.
        if (animationEnabled != animations)
        {
            animationEnabled = animations;
            app.UpdateListener();
        }
        // No pulse in fullscreen, with the rim hidden, with animations off, without a desktop, or
        // while the foreground window covers the monitor.
        if (!app.InFullscreen && Rim.IsVisible && animations && WindowCapture.DesktopAvailable() &&
            !WindowCapture.CoversMonitor(Native.GetForegroundWindow()) &&
            app.TryBeat(out double beat, out _)) pulse = RecordLight.Pulse(beat);
        // Opacity is 0.52 plus 0.40 times the pulse; a pulse of 0.5 gives 0.72, and a pulse of 1
        // gives 0.92.
        Rim.Opacity = 0.52 + 0.40 * pulse;
    }

    /// <summary>
    /// Picks a tint from the cover art, or keeps Pink without art or if reading it fails. It then
    /// paints the rim with a vertical glow and a solid border, and shows the rim.
    /// </summary>
    internal void PaintLights(ImageSource? art)
    {
        RecordLight tint = RecordLight.Pink;
        Color Light(byte alpha) => Color.FromArgb(alpha, tint.R, tint.G, tint.B);
        if (art is BitmapSource bitmap)
        {
            try
            {
                // Scaling by 32 over each side gives exactly 32 by 32 pixels whatever the aspect
                // ratio; 640 by 480 art uses factors 0.05 and about 0.067. Bgra32 fixes the byte
                // order that RecordLight.Pick reads.
                var cropped = new FormatConvertedBitmap(new TransformedBitmap(bitmap,
                        new ScaleTransform(32.0 / bitmap.PixelWidth, 32.0 / bitmap.PixelHeight)),
                    PixelFormats.Bgra32, null, 0);
                // Four bytes per Bgra32 pixel, so 32 by 32 art fills 4096 bytes; the stride is one
                // row's bytes.
                var pixels = new byte[cropped.PixelWidth * cropped.PixelHeight * 4];
                cropped.CopyPixels(pixels, cropped.PixelWidth * 4, 0);
                tint = RecordLight.Pick(pixels);
            }
            catch (Exception) { }
        }
        // Alpha falls from 108 at the top to 32 at 26 percent of the height, then to 0 at the
        // bottom, so the glow hugs the upper edge.
        var glow = new LinearGradientBrush { StartPoint = new(0, 0), EndPoint = new(0, 1) };
        glow.GradientStops.Add(new GradientStop(Light(108), 0.00));
        glow.GradientStops.Add(new GradientStop(Light(32), 0.26));
        glow.GradientStops.Add(new GradientStop(Light(0), 1.00));
        // The brush never changes after this, so it is frozen before it is assigned.
        glow.Freeze();
        Rim.Background = glow;
        Rim.BorderBrush = new SolidColorBrush(Light(255));
        Rim.Visibility = Visibility.Visible;
    }
    long widgetClosed = -500;

    /// <summary>
    /// The dock registers as an auto-hide app bar with DockHeight; the bar reserves BarHeight of
    /// screen space as a normal app bar.
    /// </summary>
    public TaskbarWindow(App app, ManagedShell.ShellManager shell, AppBarScreen screen, bool dock)
        : base(shell.AppBarManager, shell.ExplorerHelper, shell.FullScreenHelper, screen,
               AppBarEdge.Bottom, dock ? AppBarMode.AutoHide : AppBarMode.Normal, dock ? DockHeight : BarHeight)
    {
        this.app = app;
        IsDock = dock;
        InitializeComponent();
        BarRoot.Visibility = dock ? Visibility.Collapsed : Visibility.Visible;
        DockRoot.Visibility = dock ? Visibility.Visible : Visibility.Collapsed;
        if (dock)
        {
            // Only DockRoot slides away when hidden. The 2-high EdgeCatch strip, whose nearly
            // transparent background keeps it hit-testable, stays at the bottom edge to catch the
            // pointer and drags.
            AutoHideElement = DockRoot;
            EdgeCatch.Visibility = Visibility.Visible;
        }
        // Runs after IsDock and InitializeComponent, because TrackMotion hooks whichever list
        // TaskList picks.
        TrackMotion();
        // Reorder handlers sit on the window, since Task_Drag captures the mouse to the window
        // itself.
        PreviewMouseMove += Reorder_Move;
        PreviewMouseLeftButtonUp += (_, e) => { if (dragItem != null) { EndReorder(); e.Handled = true; } };
        // Ends a reorder only when the window itself lost capture and has not got it back;
        // LostMouseCapture events bubbling up from child elements are ignored.
        LostMouseCapture += (_, e) =>
        {
            if (dragItem != null && Equals(e.OriginalSource, this) && !Equals(Mouse.Captured, this)) EndReorder();
        };
        // The template binds each button's Width and Height to Tag.Cell, and FlightAnchor reads
        // Tag.Icon, so both lists carry their own Sizes.
        BarTasks.Tag = new Sizes { Cell = 44, Icon = 28 };
        DockTasks.Tag = new Sizes { Cell = 50, Icon = 36 };
        (dock ? DockTasks : BarTasks).ItemsSource = app.Model.Items;
        PinHint.Text = dock ? "Right-click to pin or unpin" : "Right-click to pin to bar";
        // CenterApps reads all three widths, so it runs again when any of them changes.
        BarTasks.SizeChanged += (_, _) => CenterApps();
        BarRight.SizeChanged += (_, _) => CenterApps();
        BarRoot.SizeChanged += (_, _) => CenterApps();

        // Without a notification area both trays stay empty.
        var icons = shell.NotificationArea;
        if (icons != null)
        {
            BarTray.ItemsSource = icons.PinnedIcons;
            // The dock has no pinned tray strip, so its popup lists every icon; the bar's popup
            // lists only unpinned ones, since pinned ones sit in BarTray.
            OverflowTray.ItemsSource = dock ? icons.AllIcons : icons.UnpinnedIcons;
        }

        ApplyAppearance();
        ConnectLights();
        ConnectWidgets();

        CalendarCard.Dismiss += () => CalendarPopup.IsOpen = false;
        CalendarPopup.Closed += (_, _) => calendarClosed = Environment.TickCount64;
        Closed += (_, _) => CalendarPopup.IsOpen = OverflowPopup.IsOpen = false;
    }

    internal void ApplyAppearance()
    {
        // Any value other than "left" centers the apps.
        BarCenter.HorizontalAlignment = app.Settings.BarAlign == "left"
            ? HorizontalAlignment.Left : HorizontalAlignment.Center;
        BarEmblem.Kind = DockEmblem.Kind = Deck.Style(app.Settings.StartStyle);
        Emblem.SetGlow(app.Affection.Glow);
        DockHost.Visibility = app.Settings.ShowSeltabexSprite && !app.Settings.PetEnabled
            ? Visibility.Visible : Visibility.Collapsed;
        CenterApps();
    }

    /// <summary>
    /// Worked case: BarRoot 1920 wide, tray side 300, tasks 440, start 48, divider 13 with its
    /// margins gives free = 1920 − 300 − 440 − 48 − 13 − 16 = 1103. That is clamped to at most 300,
    /// so the left margin becomes 308. With left alignment the offset is 0, which also hides the
    /// signature.
    /// </summary>
    void CenterApps()
    {
        double right = BarRight.DesiredSize.Width;
        double free = BarRoot.ActualWidth - right - BarTasks.ActualWidth
                      - BarStart.DesiredSize.Width - BarDivider.DesiredSize.Width - 16;
        // The clamp keeps the offset between 0 and the tray side's width; when the strip is too
        // wide, free goes negative and the offset is 0.
        double offset = app.Settings.BarAlign == "left" ? 0 : Math.Clamp(free, 0, right);
        BarCenter.Margin = new Thickness(8 + offset, 0, 8, 0);
        // Seltabex's name between the toolpanel's edges, only when the whole deck actually fits beside her.
        Signature.Visibility = app.Settings.ShowSeltabexSprite && !app.Settings.PetEnabled &&
                               offset > 0 && (free + offset) / 2 >= 235
            ? Visibility.Visible : Visibility.Collapsed;
    }

    // Wheel over a taskbar button: adjust that program's sound. Elsewhere over
    // the strip, scroll the strip itself.
    void Tasks_Wheel(object sender, MouseWheelEventArgs e)
    {
        // Only running tasks take the wheel for volume; over a pinned, closed program the strip
        // scrolls instead.
        if (TaskFromSource(e.OriginalSource) is TaskItem task && task.IsRunning)
        {
            e.Handled = true;
            // The event stays handled even when nothing changes, so a zero delta or preview mode
            // never scrolls the strip.
            if (e.Delta == 0 || Paths.Preview) return;
            // Process ids behind this task's windows; an id of 0 means none was found and is
            // dropped.
            var pids = task.Windows.Select(w => SessionVolume.WindowProcess(w.Handle))
                .Where(pid => pid != 0).ToHashSet();
            if (pids.Count == 0) return; // no process found behind the windows
            // Process ids behind every other task's windows, passed to SessionVolume.Adjust beside
            // this task's own set.
            var siblings = app.Model.Items.Where(t => t != task)
                .SelectMany(t => t.Windows).Select(w => SessionVolume.WindowProcess(w.Handle)).ToHashSet();
            // Adjust may return null, and then no volume display appears; otherwise the display
            // shows the new level, the mute state and the task's name.
            if (SessionVolume.Adjust(pids, siblings, e.Delta) is { } reading)
                app.ShowVolume(reading.Percent, reading.Muted, task.Name);
            return;
        }
        var viewer = (ScrollViewer)sender;
        if (viewer.ScrollableWidth == 0) return;
        // Math.Sign makes every notch move one step whatever the delta's size: 48 on the bar, 54
        // on the dock. A positive delta (wheel up) moves left.
        viewer.ScrollToHorizontalOffset(viewer.HorizontalOffset - Math.Sign(e.Delta) * (IsDock ? 54 : 48));
        e.Handled = true;
    }

    private StartEmblem Emblem => IsDock ? DockEmblem : BarEmblem;

    void Start_Enter(object sender, MouseEventArgs e) => Highlight(true);
    void Start_Leave(object sender, MouseEventArgs e) => Highlight(false);

    /// <summary>
    /// Called by the Start hover handlers and, being internal, from elsewhere; the emblem is told
    /// only while it is visible.
    /// </summary>
    internal void Highlight(bool on)
    {
        StartAnchor.Tag = on ? "lit" : null;
        if (Emblem.IsVisible) Emblem.SetHover(on);
    }

    // The host doubles as the entry to customization: one click opens the customization window.
    void Customize_Click(object sender, RoutedEventArgs e) => app.Customize();

    /// <summary>
    /// A 145 ms hop of 5 units up and back, used as feedback for launches, pins and drops.
    /// FillBehavior.Stop returns the button to rest, and a fresh transform each call replaces any
    /// hop still running.
    /// </summary>
    internal void React()
    {
        Button host = IsDock ? DockHost : BarHost;
        if (!host.IsVisible) return;
        var shift = new TranslateTransform();
        host.RenderTransform = shift;
        shift.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(0, -5,
            TimeSpan.FromMilliseconds(145)) { AutoReverse = true, EasingFunction = new QuadraticEase(),
            FillBehavior = FillBehavior.Stop });
    }

    public void WhirlStart() => Emblem.Whirl();

    public FrameworkElement StartAnchor => IsDock ? DockStart : BarStart;
    /// <summary>
    /// Created lazily, so no preview window exists until a running task is first hovered.
    /// </summary>
    static TaskPreview Preview => preview ??= new TaskPreview();
    /// <summary>
    /// Reads the field directly, so checking whether a preview is open never creates one.
    /// </summary>
    private bool PreviewOpen => preview?.IsVisible == true;

    void Task_Enter(object sender, MouseEventArgs e)
    {
        if (sender is not FrameworkElement btn || btn.DataContext is not TaskItem it) return;
        // Tooltips appear only for buttons with no windows; running ones get the preview instead.
        ToolTipService.SetIsEnabled(btn, !it.IsRunning);
        if (!it.IsRunning) { if (PreviewOpen) Preview.HidePreview(); return; }
        // Notifies the app of every window behind the hovered button.
        foreach (var w in it.Windows) App.HoverTask(w.Handle);
        hoverTimer?.Stop();
        // With a preview already open it moves straight to this button; otherwise a 400 ms delay
        // holds the preview back.
        if (PreviewOpen) { Preview.ShowFor(it, btn); return; }
        hoverTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
        hoverTimer.Tick += (_, _) => { hoverTimer?.Stop();
            // The timer checks again when it fires: still hovered, still running, and no context
            // menu open.
            if (btn.IsMouseOver && it.IsRunning && openMenu?.IsOpen != true) Preview.ShowFor(it, btn); };
        hoverTimer.Start();
    }

    void Task_Leave(object sender, MouseEventArgs e)
    {
        hoverTimer?.Stop();
        // The preview closes through its own delayed close rather than at once.
        if (PreviewOpen) Preview.LeaveSoon();
    }

    // Buttons glide into their new homes when the strip changes; new ones bloom into their place.
    bool motionSeeded;
    static readonly IEasingFunction Glide = new CubicEase { EasingMode = EasingMode.EaseOut };

    /// <summary>
    /// After every layout pass, each loaded container's rest X is its on-screen X minus its current
    /// translate. A change above half a unit starts a glide from the old spot: a button that rested
    /// at 100 and now rests at 144, with translate 0, animates from −44 to 0. Items first seen
    /// after the first pass fade and scale in, and items no longer present lose their entry.
    /// </summary>
    void TrackMotion()
    {
        var list = TaskList;
        list.LayoutUpdated += (_, _) =>
        {
            var seen = new HashSet<object>();
            foreach (var data in list.Items)
            {
                if (list.ItemContainerGenerator.ContainerFromItem(data) is not FrameworkElement container
                    || !container.IsLoaded) continue;
                seen.Add(data);
                // The held button is skipped for animation; Reorder_Move positions it directly.
                if (data == dragItem)
                {
                    // A held button already tracks the cursor; record its rest position without
                    // that offset so the first swap does not animate from the cursor.
                    if (container.RenderTransform is TranslateTransform held)
                        lastX[data] = container.TranslatePoint(new Point(0, 0), list).X - held.X;
                    continue;
                }

                // Each container gets its own translate and a centered origin, so a pop scale
                // grows about the middle.
                if (container.RenderTransform is not TranslateTransform t)
                {
                    container.RenderTransform = t = new TranslateTransform();
                    container.RenderTransformOrigin = new Point(0.5, 0.5);
                }
                double x = container.TranslatePoint(new Point(0, 0), list).X - t.X;
                // The glide starts where the button appears now (last − x + t.X), so a glide
                // interrupted mid-flight continues smoothly.
                if (lastX.TryGetValue(data, out double last))
                {
                    if (Math.Abs(last - x) > 0.5)
                        t.BeginAnimation(TranslateTransform.XProperty,
                            new DoubleAnimation(last - x + t.X, 0, TimeSpan.FromMilliseconds(220)) { EasingFunction = Glide });
                }
                else if (motionSeeded)
                {
                    container.BeginAnimation(OpacityProperty,
                        new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180)));
                    var scale = new ScaleTransform(0.6, 0.6);
                    var group = new TransformGroup { Children = { scale, t } };
                    container.RenderTransform = group;
                    var pop = new DoubleAnimation(0.6, 1, TimeSpan.FromMilliseconds(260))
                        { EasingFunction = new BackEase { Amplitude = 0.4, EasingMode = EasingMode.EaseOut } };
                    // After the pop only the plain translate remains, because the rest of the code
                    // looks for a TranslateTransform as the RenderTransform.
                    pop.Completed += (_, _) => container.RenderTransform = t;
                    scale.BeginAnimation(ScaleTransform.ScaleXProperty, pop);
                    scale.BeginAnimation(ScaleTransform.ScaleYProperty, pop);
                }
                lastX[data] = x;
            }
            // Keys are copied to a list first, because the dictionary cannot change while it is
            // being enumerated.
            foreach (var gone in lastX.Keys.Where(k => !seen.Contains(k)).ToList()) lastX.Remove(gone);
            motionSeeded = true;
        };
    }

    /// <summary>
    /// Records a possible drag or click. When a click would minimize a single window,
    /// app.CoverMinimize is prepared now; Task_Drag undoes it with UncoverMinimize if the press
    /// turns into a drag.
    /// </summary>
    void Task_Press(object sender, MouseButtonEventArgs e)
    {
        pressed = (sender as FrameworkElement)?.DataContext as TaskItem;
        if (pressed?.SingleWindowToMinimize is ApplicationWindow w) app.CoverMinimize(w.Handle);
        pressAt = e.GetPosition(this);
        pressAtList = e.GetPosition(TaskList).X;
        dragged = false;
    }

    void Task_Drag(object sender, MouseEventArgs e)
    {
        // Only a left-button move over a button, after a press that has not yet become a drag, can
        // start a reorder.
        if (pressed == null || e.LeftButton != MouseButtonState.Pressed || sender is not FrameworkElement) return;
        var delta = e.GetPosition(this) - pressAt;
        // The threshold is twice the system's minimum drag distance on either axis, so small
        // jitter during a click never lifts the button.
        if (Math.Abs(delta.X) < SystemParameters.MinimumHorizontalDragDistance * 2 &&
            Math.Abs(delta.Y) < SystemParameters.MinimumVerticalDragDistance * 2) return;
        var it = pressed; pressed = null; dragged = true;
        App.UncoverMinimize();
        hoverTimer?.Stop();
        if (PreviewOpen) Preview.HidePreview();
        dragItem = it;
        var container = (FrameworkElement)TaskList.ItemContainerGenerator.ContainerFromItem(it)!;
        // Pressing 130 units into the list on a button whose left edge is at 100 gives a
        // grabOffset of 30.
        grabOffset = pressAtList - container.TranslatePoint(new Point(0, 0), TaskList).X;
        container.BeginAnimation(OpacityProperty, new DoubleAnimation(0.85, TimeSpan.FromMilliseconds(120)));
        Panel.SetZIndex(container, 10);
        // Capture goes to the window, so Reorder_Move and the button-up handler keep receiving
        // input even outside the strip.
        CaptureMouse();
        // Runs one move at once, so the lifted button is placed in the same step.
        Reorder_Move(this, e);
    }

    /// <summary>
    /// The target index counts the other buttons whose rest center lies left of the held button's
    /// center (x − grabOffset + half a width). With A, B, C 44 wide at 0, 44, 88, dragging A with
    /// grabOffset 20 to x 90 gives a center of 92: B at 66 counts, C at 110 does not, so the target
    /// is 1.
    /// </summary>
    void Reorder_Move(object sender, MouseEventArgs e)
    {
        if (dragItem == null) return;
        var list = TaskList;
        double x = e.GetPosition(list).X;
        var items = app.Model.Items;
        int target = 0;
        foreach (var other in items)
        {
            if (other == dragItem) continue;
            if (list.ItemContainerGenerator.ContainerFromItem(other) is not FrameworkElement container) continue;
            double center = container.TranslatePoint(new Point(container.ActualWidth / 2, 0), list).X;
            // compare against the rest position, not where a running glide shows it
            if (container.RenderTransform is TranslateTransform shift) center -= shift.X;
            if (x - grabOffset + container.ActualWidth / 2 > center) target++;
        }
        int from = items.IndexOf(dragItem);
        if (from >= 0 && target != from)
            app.Model.Move(dragItem, target > from ? target + 1 : target);

        // Settle the strip after the rearranging at once, and hold the lifted button
        // under the cursor. Otherwise each swap would animate between rest positions.
        list.UpdateLayout();
        if (list.ItemContainerGenerator.ContainerFromItem(dragItem) is FrameworkElement held)
        {
            if (held.RenderTransform is not TranslateTransform t)
                held.RenderTransform = t = new TranslateTransform();
            // Let go of any left-over glide, or its frozen value keeps winning over the hold.
            t.BeginAnimation(TranslateTransform.XProperty, null);
            // Natural is where layout placed the held button; the translate covers the rest. With
            // natural 44 and x − grabOffset at 70, X becomes 26.
            double natural = held.TranslatePoint(new Point(0, 0), list).X - t.X;
            double width = list.ActualWidth - held.ActualWidth;
            // The held button may pass either end of the list by at most 8 units.
            t.X = Math.Clamp(x - grabOffset, -8, width + 8) - natural;
            held.Opacity = 0.85;
            Panel.SetZIndex(held, 10);
        }
    }

    /// <summary>
    /// dragItem is cleared before the capture is released, so the LostMouseCapture handler that
    /// release triggers does not run EndReorder a second time. The new order is saved even if
    /// nothing moved.
    /// </summary>
    void EndReorder()
    {
        var it = dragItem;
        dragItem = null;
        app.Settings.Save();
        if (IsMouseCaptured) ReleaseMouseCapture();
        if (it == null) return;
        if (TaskList.ItemContainerGenerator.ContainerFromItem(it) is FrameworkElement container)
        {
            Panel.SetZIndex(container, 0);
            container.BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(150)));
            if (container.RenderTransform is TranslateTransform shift)
                shift.BeginAnimation(TranslateTransform.XProperty,
                    new DoubleAnimation(0, TimeSpan.FromMilliseconds(200)) { EasingFunction = Glide });
        }
    }

    /// <summary>
    /// Any drag without a file list yields an empty array, which every drop handler treats as "not
    /// ours".
    /// </summary>
    static string[] DroppedFiles(DragEventArgs e) =>
        e.Data.GetDataPresent(DataFormats.FileDrop) ? e.Data.GetData(DataFormats.FileDrop) as string[] ?? [] : [];

    /// <summary>
    /// Extensions are compared in lower case, and a file must exist; any existing directory is also
    /// pinnable.
    /// </summary>
    static bool Pinnable(string f) =>
        Path.GetExtension(f).ToLowerInvariant() is ".exe" or ".lnk" or ".url" && File.Exists(f)
            || Directory.Exists(f);

    private ItemsControl TaskList => IsDock ? DockTasks : BarTasks;

    /// <summary>
    /// Returns a device-pixel rectangle the size of the task's icon, centered on the button that
    /// owns hwnd. It is null when no task owns the window, its button is not rendered or has no
    /// width, it is scrolled out of view, or the point falls outside the window's monitor.
    /// </summary>
    internal FlightRect? FlightAnchor(nint hwnd)
    {
        var item = app.Model.Items.FirstOrDefault(item => item.Windows.Any(window => window.Handle == hwnd));
        if (item == null
            || TaskList.ItemContainerGenerator.ContainerFromItem(item) is not FrameworkElement container
            || PresentationSource.FromVisual(container)?.CompositionTarget is not { } target
            || container.ActualWidth <= 0)
            return null;

        // The pin marker's Canvas is the bar's layout origin, without the live
        // offsets the task strip also carries.
        var canvas = (FrameworkElement)PinMarker.Parent;
        var dip = container.TranslatePoint(new Point(container.ActualWidth / 2, container.ActualHeight / 2), canvas);
        // A button outside the strip's visible span gives no anchor.
        if (dip.X < 0 || dip.X > canvas.ActualWidth) return null;
        var center = canvas.PointToScreen(dip);
        // The rectangle lives on the window's monitor, whether she sits on the bar or the dock.
        if (WindowCapture.MonitorAt(PointToScreen(new Point(ActualWidth / 2, ActualHeight / 2))) is not { } monitor)
            return null;

        var m = target.TransformToDevice;
        double icon = ((Sizes)TaskList.Tag).Icon;
        // TransformToDevice scales to pixels: a 28-unit icon at 150 percent scaling is 42 pixels
        // wide.
        double width = icon * m.M11, height = icon * m.M22;
        // A hidden dock sits below the monitor; aim at where its body shows.
        if (IsDock && center.Y + height / 2 > monitor.Bottom)
            center.Y = monitor.Bottom - (8 + DockBody.Height / 2) * m.M22;

        return center.X >= monitor.X && center.X < monitor.Right
               && center.Y >= monitor.Y && center.Y < monitor.Bottom
            ? new FlightRect(center.X - width / 2, center.Y - height / 2, width, height)
            : null;
    }

    // The task button an element belongs to, if any.
    TaskItem? TaskFromSource(object? source)
    {
        // ContainerFromElement walks up from the hit element to its item container; any element
        // outside the task list yields null.
        if (source is not DependencyObject dep ||
            ItemsControl.ContainerFromElement(TaskList, dep) is not FrameworkElement host) return null;
        return host.DataContext as TaskItem;
    }

    private Border PinMarker => IsDock ? DockPinMarker : BarPinMarker;

    /// <summary>
    /// Returns the first index whose slot center lies right of x, or Count to append. With 44-wide
    /// slots at 0, 44, 88, x = 50 gives 1, since 50 is not under 22 but is under 66.
    /// </summary>
    int DropIndex(double x)
    {
        var list = TaskList;
        for (int i = 0; i < list.Items.Count; i++)
            if (list.ItemContainerGenerator.ContainerFromIndex(i) is FrameworkElement container
                && x < SlotLeft(container) + container.ActualWidth / 2)
                return i;
        return list.Items.Count;
    }

    // Markers live in the untransformed coordinate space and point at where an item sits now, not
    // where its leftover animation offset has it on screen.
    double SlotLeft(FrameworkElement container)
    {
        // Measuring from the center then subtracting half the width gives the same left edge while
        // a pop scale about the center is running.
        var left = container.TranslatePoint(new Point(container.ActualWidth / 2, 0), TaskList).X - container.ActualWidth / 2;
        // The leftover translate is removed whether it is set alone or sits inside the pop's
        // group.
        return left - (container.RenderTransform switch
        {
            TranslateTransform t => t.X,
            TransformGroup g => g.Children.OfType<TranslateTransform>().FirstOrDefault()?.X ?? 0,
            _ => 0
        });
    }

    // A button's left edge, or, with no button at the end of the strip, just past its last one.
    internal void ShowPinMarker(int index)
    {
        var list = TaskList;
        double dip = 0;
        // With no containers at all, the marker sits at 0.
        if (index < list.Items.Count && list.ItemContainerGenerator.ContainerFromIndex(index) is FrameworkElement container)
            dip = SlotLeft(container);
        else if (index > 0 && list.ItemContainerGenerator.ContainerFromIndex(index - 1) is FrameworkElement last)
            dip = SlotLeft(last) + last.ActualWidth;

        var marker = PinMarker;
        var host = (FrameworkElement)marker.Parent;
        double x = list.TranslatePoint(new Point(dip, 0), host).X;
        // The marker is centered on the slot edge but kept inside its canvas, even for the first
        // and last slots.
        marker.RenderTransform = new TranslateTransform(
            Math.Clamp(x - marker.Width / 2, 0, Math.Max(0, host.ActualWidth - marker.Width)), 0);
        marker.Visibility = Visibility.Visible;
    }

    private void ClearPinDrag()
    {
        PinMarker.Visibility = Visibility.Collapsed;
        pinDragActive = false;
        pinDragFiles = pinDragTargets = [];
    }

    /// <summary>
    /// Link is preferred, then Copy; with neither allowed the result is None and the drop is
    /// refused.
    /// </summary>
    static DragDropEffects PinEffect(DragEventArgs e) =>
        e.AllowedEffects.HasFlag(DragDropEffects.Link) ? DragDropEffects.Link
        : e.AllowedEffects & DragDropEffects.Copy;

    string[] PinTargets(string[] files)
    {
        // The cache is refreshed only when the file list changes; names are compared without
        // regard to case.
        if (!files.SequenceEqual(pinDragFiles, StringComparer.OrdinalIgnoreCase))
        {
            pinDragFiles = files;
            // Trailing separators are trimmed, so a folder with or without a closing slash pins as
            // the same path.
            pinDragTargets = files.Where(Pinnable).Select(Path.TrimEndingDirectorySeparator).ToArray();
        }
        return pinDragTargets;
    }

    void Pin_DragOver(object sender, DragEventArgs e)
    {
        var files = DroppedFiles(e);
        if (files.Length == 0) return;
        e.Handled = true; // present it to this window, never the window behind it
        // Starts as None, so a file drag that qualifies for neither pinning nor opening shows the
        // no-drop cursor.
        e.Effects = DragDropEffects.None;
        if (dragItem != null) return; // reordering a pinned button with the mouse
        var targets = PinTargets(files);
        // Files are accepted when any of them can be pinned, or when the pointer is over a task
        // button that can open them.
        if (targets.Length > 0 || TaskFromSource(e.OriginalSource) != null)
            e.Effects = PinEffect(e);
        // The marker and the pin-drag state are only for drops that would pin; an open-with drop
        // on a button shows neither.
        if (targets.Length == 0 || e.Effects == DragDropEffects.None) return;
        pinDragActive = true;
        hoverTimer?.Stop();
        if (PreviewOpen) Preview.HidePreview();
        // A file dragged onto the edge strip of the hidden dock asks PeekDuringAutoHide to bring
        // the dock up for the drop.
        if (IsDock && Equals(e.OriginalSource, EdgeCatch)) PeekDuringAutoHide(700);
        ShowPinMarker(DropIndex(e.GetPosition(TaskList).X));
    }

    /// <summary>
    /// Also runs on each preview drag leave, so the marker is hidden until the next DragOver places
    /// it again.
    /// </summary>
    void Pin_DragLeave(object sender, DragEventArgs e) => ClearPinDrag();

    // Start is about to open: the window has to be visible and in front for it to parent the menu,
    // and AfterStart puts it back where it was.
    public void ShowForStart()
    {
        if (IsDock) PeekDuringAutoHide(400);
        if (!Topmost)
        {
            // Records that this call raised the window, so AfterStart undoes only what
            // ShowForStart did.
            raisedForStart = true;
            Topmost = true;
            WindowHelper.ShowWindowTopMost(Handle);
        }
    }

    bool raisedForStart;

    public void AfterStart()
    {
        if (IsDock) PeekDuringAutoHide(250);
        if (raisedForStart)
        {
            raisedForStart = false;
            // The window drops back under other windows only in fullscreen; otherwise it stays
            // topmost.
            if (app.InFullscreen)
            {
                Topmost = false; // back beneath the picture's own window
                WindowHelper.ShowWindowBottomMost(Handle);
            }
        }
    }

    /// <summary>
    /// ClearPinDrag runs before any early return, so the marker never outlives the drop.
    /// </summary>
    void Pin_Drop(object sender, DragEventArgs e)
    {
        var files = DroppedFiles(e);
        var targets = PinTargets(files);
        ClearPinDrag();
        if (files.Length == 0) return;
        e.Handled = true;
        e.Effects = DragDropEffects.None;
        // Drops during a reorder, or with no allowed link or copy effect, do nothing.
        if (dragItem != null || PinEffect(e) == DragDropEffects.None) return;
        if (targets.Length > 0)
        {
            // The targets pass Pinnable again at drop time, since they were filtered earlier in
            // the drag.
            var pins = targets.Where(Pinnable).ToArray();
            if (pins.Length == 0) return;
            app.Model.SetPinned(pins, DropIndex(e.GetPosition(TaskList).X));
        }
        else if (TaskFromSource(e.OriginalSource) is TaskItem it)
            it.OpenFiles(files);
        else return;
        // Success alone reports an effect to the source and gives the hop feedback.
        e.Effects = PinEffect(e);
        React();
    }

    void Task_Click(object sender, RoutedEventArgs e)
    {
        // The click that follows a drag is swallowed once, and the flag is reset.
        if (dragged) { dragged = false; return; }
        if (PreviewOpen) Preview.HidePreview();
        if (sender is not FrameworkElement { DataContext: TaskItem it }) return;
        // Clicking a program with no windows launches it, so the hop marks the launch.
        if (!it.IsRunning) React();
        it.Click();
    }

    void Task_MouseUp(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: TaskItem it }) return;
        // Middle-click opens a new instance. Marking the event handled keeps Root_RightClick,
        // which skips handled events, from adding the bar menu after a right-click.
        if (e.ChangedButton == MouseButton.Middle) { it.Launch(); e.Handled = true; }
        else if (e.ChangedButton == MouseButton.Right)
        {
            ShowTaskMenu((FrameworkElement)sender, it);
            e.Handled = true;
        }
    }

    void ShowTaskMenu(FrameworkElement anchor, TaskItem it)
    {
        // A new menu is built each time, so it always reflects the current windows and pin state.
        var menu = openMenu = new ContextMenu { PlacementTarget = anchor, Placement = PlacementMode.Top };
        foreach (var w in it.Windows)
        {
            // An untitled window falls back to the program name; titles over 48 characters become
            // 47 plus an ellipsis.
            var title = string.IsNullOrWhiteSpace(w.Title) ? it.Name : w.Title;
            if (title.Length > 48) title = title[..47] + "…";
            var item = new MenuItem { Header = title, Icon = MenuGlyph.Of("\uE7C4") };
            item.Click += (_, _) => TaskItem.Activate(w);
            menu.Items.Add(item);
        }
        if (it.Windows.Count > 0) menu.Items.Add(new Separator());
        Add(menu, it.Name.Length > 0 ? "Open new " + it.Name : "Open new window", it.Launch, "\uE8A7");
        Add(menu, it.Pin != null ? "Unpin from taskbar" : "Pin to taskbar",
            () => { app.Model.TogglePin(it); app.Play(Cue.Pin); React(); }, it.Pin != null ? "\uE77A" : "\uE718");
        if (it.Windows.Count > 0)
        {
            Add(menu, it.Windows.Count > 1 ? "Close all windows" : "Close window",
                () => { foreach (var w in it.Windows.ToList()) w.Close(); }, "\uE8BB");
            var targets = TaskTermination.FindTargets(it.Windows.Select(w => w.Handle));
            // "End task" appears only when TaskTermination finds something to end.
            if (targets.Length > 0)
                Add(menu, "End task", async () => await TaskTermination.EndAsync(targets), "\uEA39");
        }
        menu.IsOpen = true;
    }

    /// <summary>
    /// Shared by the task and bar menus; the glyph is optional.
    /// </summary>
    static void Add(ContextMenu m, string header, Action act, string? glyph = null)
    {
        var item = new MenuItem { Header = header, Icon = MenuGlyph.Of(glyph) };
        item.Click += (_, _) => act();
        m.Items.Add(item);
    }
    void Start_Click(object s, RoutedEventArgs e) => app.ToggleStart(false);

    void Clock_Click(object sender, RoutedEventArgs e)
    {
        // Popups close themselves on an outside click (StaysOpen is false), and that happens
        // before the button's Click. Without the 200 ms guard, a click meant to close the calendar
        // would reopen it.
        if (CalendarPopup.IsOpen || Environment.TickCount64 - calendarClosed < 200) { CalendarPopup.IsOpen = false; return; }
        // It always opens on today's date.
        CalendarCard.SelectDate(DateOnly.FromDateTime(DateTime.Today));
        CalendarPopup.PlacementTarget = (UIElement)sender;
        CalendarPopup.IsOpen = true;
        app.Play(Cue.Panel);
    }

    void Quick_Click(object sender, RoutedEventArgs e) => ToggleQuick((UIElement)sender);

    /// <summary>
    /// The quick panel is built on first use and then reused. Opening starts it with app.Audio and
    /// closing stops it, so it does not keep running while hidden.
    /// </summary>
    private void ToggleQuick(UIElement sender)
    {
        if (quick == null)
        {
            var panel = new QuickSettings();
            quick = new Popup { Child = panel, Placement = PlacementMode.Top, StaysOpen = false,
                AllowsTransparency = true, PopupAnimation = PopupAnimation.Fade, VerticalOffset = -6 };
            quick.Opened += (_, _) => panel.Start(app.Audio);
            quick.Closed += (_, _) => { panel.Stop(); quickClosed = Environment.TickCount64; };
            panel.Dismiss += () => quick.IsOpen = false;
            Closed += (_, _) => quick.IsOpen = false;
        }
        // The same 200 ms guard as the calendar keeps a closing click from reopening the panel.
        if (quick.IsOpen || Environment.TickCount64 - quickClosed < 200) { quick.IsOpen = false; return; }
        // The calendar and overflow popups close first, so only one panel is open at a time.
        CalendarPopup.IsOpen = OverflowPopup.IsOpen = false;
        quick.PlacementTarget = sender;
        quick.IsOpen = true;
        app.Play(Cue.Panel);
    }

    void Desktop_Click(object sender, RoutedEventArgs e) => Native.SendWinCombo(0x44);

    void Root_RightClick(object sender, MouseButtonEventArgs e)
    {
        // Skipped when a task button or tray cell already handled the right-click.
        if (e.Handled) return;
        var m = openMenu = new ContextMenu { Placement = PlacementMode.MousePoint };
        Add(m, "Seltabex Settings", () => SettingsWindow.ShowFor(app, "Bar"), "\uE713");
        // The installer and companion entries appear only when Paths.Midnight is set.
        if (Paths.Midnight)
        {
            Add(m, "Change or restore (installer)",
                () => AppEntry.FromPin(Path.Combine(AppContext.BaseDirectory, "ZalsaVex.exe")).Launch(), "\uE90F");
            Add(m, app.Settings.PetEnabled ? "Hide companion" : "Show companion",
                () => app.SetPet(!app.Settings.PetEnabled, true), "\uE77B");
        }
        if (app.Music.Available) Add(m, app.Music.Playing ? "Stop the music" : "Put on some music",
            () => app.Music.Toggle(true), "\uE8D6");
        m.Items.Add(new Separator());
        Add(m, IsDock ? "Switch to bar" : "Switch to dock", () => app.SetMode(IsDock ? "bar" : "dock"), "\uE8A9");
        if (!IsDock) Add(m, app.Settings.BarAlign == "left" ? "Center apps" : "Left-align apps",
            () => app.SetAlign(app.Settings.BarAlign == "left" ? "center" : "left"),
            app.Settings.BarAlign == "left" ? "\uE8E3" : "\uE8E4");
        // A check mark marks the current start style; the other entries are indented to line up.
        foreach (var (kind, name) in new[] { ("ringspiral", "Start button: spiral in ring"), ("ring", "Start button: ring"), ("spiral", "Start button: spiral") })
            Add(m, (app.Settings.StartStyle == kind ? "✓  " : "     ") + name, () => app.SetStartStyle(kind));
        m.Items.Add(new Separator());
        Add(m, "Task Manager", () => ShellHelper.StartTaskManager(), "\uE9D9");
        Add(m, "Taskbar settings", () => AppEntry.FromPin("ms-settings:taskbar").Launch(), "\uE771");
        m.Items.Add(new Separator());
        Add(m, "Exit Seltabex Bell (bring back Windows taskbar)", () => app.Quit(), "\uE7A7");
        m.IsOpen = true;
        e.Handled = true;
    }

    /// <summary>
    /// Toggles without a reopen guard, and plays the cue only when it opens.
    /// </summary>
    void Overflow_Click(object sender, RoutedEventArgs e)
    {
        OverflowPopup.PlacementTarget = (UIElement)sender;
        OverflowPopup.IsOpen = !OverflowPopup.IsOpen;
        if (OverflowPopup.IsOpen) app.Play(Cue.Panel);
    }

    static NotifyIcon? IconOf(object? sender) => (sender as FrameworkElement)?.DataContext as NotifyIcon;

    /// <summary>
    /// Gives the icon its screen rectangle. Strip cells get a bound tooltip with the unpin hint;
    /// overflow cells rely on PinHint instead.
    /// </summary>
    void Tray_Loaded(object sender, RoutedEventArgs e)
    {
        UpdatePlacement(sender);
        if (sender is FrameworkElement cell && !IsOverflow(cell))
        {
            var tip = new TextBlock();
            tip.SetBinding(TextBlock.TextProperty, new Binding("Title")
                { Source = cell.DataContext, StringFormat = "{0}\nShift + right-click to unpin" });
            cell.ToolTip = tip;
        }
    }

    bool IsOverflow(FrameworkElement cell) => OverflowTray.IsAncestorOf(cell);
    /// <summary>
    /// Placement is refreshed on every hover, so the icon knows its current screen rectangle even
    /// after the strip has shifted.
    /// </summary>
    void Tray_MouseEnter(object sender, MouseEventArgs e) { UpdatePlacement(sender); IconOf(sender)?.IconMouseEnter(MouseHelper.GetCursorPositionParam()); }
    void Tray_MouseLeave(object sender, MouseEventArgs e) => IconOf(sender)?.IconMouseLeave(MouseHelper.GetCursorPositionParam());
    void Tray_MouseMove(object sender, MouseEventArgs e)
    {
        Tray_DragMove(sender, e);
        // During a strip reorder, moves are not passed to the icon.
        if (trayDrag == null) IconOf(sender)?.IconMouseMove(MouseHelper.GetCursorPositionParam());
    }

    // Press+release on the same cell is a click; a left drag along pinned icons reorders.
    Point trayPressAt;
    /// <summary>
    /// The tray icon being dragged, or null; trayFrom and trayTo are its starting and current
    /// indexes in TrayCells.
    /// </summary>
    NotifyIcon? trayDrag;
    int trayFrom, trayTo;

    void Tray_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Handled in every case, so the bar menu and task handlers never see tray presses.
        e.Handled = true;
        if (sender is not FrameworkElement cell || IconOf(cell) is not { } icon
            || e.ChangedButton is not (MouseButton.Left or MouseButton.Right or MouseButton.Middle)) return;

        bool overflow = IsOverflow(cell);
        // TrayGesture.TogglePin decides from the button, the overflow flag and Shift whether this
        // press toggles pinning.
        bool pin = TrayGesture.TogglePin(e.ChangedButton == MouseButton.Right, overflow, (Keyboard.Modifiers & ModifierKeys.Shift) != 0);
        // Without capture nothing is recorded, so the release on another element is not tracked.
        if (!cell.CaptureMouse()) return;
        presses[e.ChangedButton] = new TrayPress(cell, icon, pin, overflow);

        // Only plain primary presses in the strip can begin a reorder.
        if (!pin && e.ChangedButton == MouseButton.Left && !overflow)
        {
            trayPressAt = e.GetPosition(BarTray);
            return;
        }
        // Pin presses send nothing to the icon; other presses reach it at once.
        if (!pin)
            icon.IconMouseDown(e.ChangedButton, MouseHelper.GetCursorPositionParam(),
                (int)Native.GetDoubleClickTime());
    }

    void Tray_DragMove(object sender, MouseEventArgs e)
    {
        // Only a plain left press in the strip can become a drag.
        if (e.LeftButton != MouseButtonState.Pressed || !presses.TryGetValue(MouseButton.Left, out var press) || press.Overflow || press.Pin) return;
        var pos = e.GetPosition(BarTray);
        var cells = TrayCells();
        if (trayDrag == null)
        {
            // A drag starts only once the cursor has moved past a small threshold.
            if (Math.Abs(pos.X - trayPressAt.X) < SystemParameters.MinimumHorizontalDragDistance * 2
                && Math.Abs(pos.Y - trayPressAt.Y) < 10) return;
            trayDrag = press.Icon;
            trayFrom = trayTo = cells.FindIndex(c => c.DataContext == press.Icon);
            Panel.SetZIndex(ContainerOf(press.Cell), 10);
            press.Cell.BeginAnimation(OpacityProperty, new DoubleAnimation(0.85, TimeSpan.FromMilliseconds(120)));
        }
        double step = press.Cell.ActualWidth;
        double dx = pos.X - trayPressAt.X;
        // Pulling more than 24 units above the strip's top dims the icon to 0.45; releasing there
        // unpins it.
        bool up = pos.Y < -24;
        press.Cell.BeginAnimation(OpacityProperty, new DoubleAnimation(up ? 0.45 : 0.85, TimeSpan.FromMilliseconds(120)));
        SetX(press.Cell, dx, false);

        // With 28-wide cells and 45 units of travel, Round(1.6) moves the target two slots right,
        // clamped to the existing cells.
        int target = Math.Clamp(trayFrom + (int)Math.Round(dx / step), 0, cells.Count - 1);
        if (target != trayTo)
        {
            trayTo = target;
            for (int i = 0; i < cells.Count; i++)
            {
                if (i == trayFrom) continue;
                // Moving right slides the cells after the start up to the target one step left;
                // moving left slides those from the target up to the start one step right. Every
                // other cell returns to 0.
                double slide = trayFrom < trayTo && i > trayFrom && i <= trayTo ? -step
                    : trayFrom > trayTo && i >= trayTo && i < trayFrom ? step : 0;
                SetX(cells[i], slide, true);
            }
        }
    }

    /// <summary>
    /// Each item's container hosts the template Border as its first visual child, which is the cell
    /// the handlers see as sender.
    /// </summary>
    List<FrameworkElement> TrayCells()
    {
        var cells = new List<FrameworkElement>();
        foreach (var data in BarTray.Items)
            if (BarTray.ItemContainerGenerator.ContainerFromItem(data) is FrameworkElement host && VisualTreeHelper.GetChildrenCount(host) > 0
                && VisualTreeHelper.GetChild(host, 0) is FrameworkElement cell)
                cells.Add(cell);
        return cells;
    }

    // The strip allots each icon its own host with its own clip. An animation on that host slides
    // the icon past the layout's allotment and clips it; the cell's own transform is the wrapper.
    static UIElement ContainerOf(FrameworkElement cell) => VisualTreeHelper.GetParent(cell) as UIElement ?? cell;

    /// <summary>
    /// Setting X directly first clears any animation, or the animated value would keep overriding
    /// it.
    /// </summary>
    static void SetX(FrameworkElement el, double x, bool animate)
    {
        if (el.RenderTransform is not TranslateTransform t) el.RenderTransform = t = new TranslateTransform();
        if (animate) t.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(x, TimeSpan.FromMilliseconds(180)) { EasingFunction = Glide });
        else { t.BeginAnimation(TranslateTransform.XProperty, null); t.X = x; }
    }

    /// <summary>
    /// Returns false when no drag took place, so the caller treats the release as a click; after
    /// any drag it returns true and no click follows.
    /// </summary>
    bool EndTrayDrag(TrayPress press, MouseButtonEventArgs e)
    {
        if (trayDrag == null) return false;
        var icon = trayDrag; trayDrag = null;
        var cells = TrayCells();
        bool up = e.GetPosition(BarTray).Y < -24;
        // Every cell is put back at once, before any pin change rebuilds the strip.
        foreach (var cell in cells) { SetX(cell, 0, false); Panel.SetZIndex(ContainerOf(cell), 0); }
        press.Cell.BeginAnimation(OpacityProperty, null);
        press.Cell.Opacity = 1;
        if (up) icon.Unpin();
        else if (trayTo != trayFrom && trayTo < cells.Count && cells[trayTo].DataContext is NotifyIcon target)
            icon.Pin(target.PinOrder);
        else return true;
        app.SaveTrayPins(); app.Play(Cue.Pin);
        return true;
    }

    void Tray_MouseUp(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        // A release with no recorded press, such as one after a cancel, is ignored.
        if (!presses.Remove(e.ChangedButton, out var press)) return;
        bool inside = new Rect(press.Cell.RenderSize).Contains(e.GetPosition(press.Cell));
        // Capture is kept while another button on the cell is still down.
        if (presses.Count == 0 && press.Cell.IsMouseCaptured) press.Cell.ReleaseMouseCapture();
        if (e.ChangedButton == MouseButton.Left && !press.Pin && !press.Overflow)
        {
            if (EndTrayDrag(press, e)) return;
            // The held-back down is sent now, and the code below sends the up, so the icon gets a
            // whole click. A release outside the cell sends nothing.
            if (inside) press.Icon.IconMouseDown(MouseButton.Left, MouseHelper.GetCursorPositionParam(), (int)Native.GetDoubleClickTime());
            else return;
        }

        if (press.Pin)
        {
            // The toggle applies only when released on the cell and the cell still shows the same
            // icon.
            if (!inside || press.Icon != IconOf(press.Cell)) return;
            if (press.Icon.IsPinned) press.Icon.Unpin(); else press.Icon.Pin();
            app.SaveTrayPins();
            app.Play(Cue.Pin);
            return;
        }
        press.Icon.IconMouseUp(e.ChangedButton, MouseHelper.GetCursorPositionParam(), (int)Native.GetDoubleClickTime());
        // A left click in the overflow popup closes it after the icon gets its up.
        if (press.Overflow && e.ChangedButton == MouseButton.Left) OverflowPopup.IsOpen = false;
    }

    void Tray_Unloaded(object sender, RoutedEventArgs e) => CancelPresses(sender);
    void Tray_LostCapture(object sender, MouseEventArgs e) => CancelPresses(sender);

    // A capture lost without a matching Up still ends the gesture: a lifted icon drops back,
    // and the icon hears its button go up unless it was a pending strip click.
    void CancelPresses(object sender)
    {
        // A lost capture or unloaded cell ends a strip drag: every cell slides back to rest, and
        // no pin change is made.
        if (trayDrag != null && presses.TryGetValue(MouseButton.Left, out var drag) && drag.Cell == sender)
        {
            trayDrag = null;
            foreach (var cell in TrayCells()) { SetX(cell, 0, false); Panel.SetZIndex(ContainerOf(cell), 0); }
            drag.Cell.BeginAnimation(OpacityProperty, null);
        }
        foreach (var (button, press) in presses.ToArray())
            if (press.Cell == sender && presses.Remove(button) && !press.Pin && (button != MouseButton.Left || press.Overflow))
                press.Icon.IconMouseUp(button, MouseHelper.GetCursorPositionParam(), (int)Native.GetDoubleClickTime());
    }

    static void UpdatePlacement(object sender)
    {
        // Only visible cells with an icon are measured.
        if (sender is not FrameworkElement { DataContext: NotifyIcon icon } cell || !cell.IsVisible) return;
        try
        {
            // Without a presentation source PointToScreen would throw; any other failure leaves
            // the old placement.
            if (PresentationSource.FromVisual(cell) == null) return;
            var topLeft = cell.PointToScreen(new Point(0, 0));
            var bottomRight = cell.PointToScreen(new Point(cell.ActualWidth, cell.ActualHeight));
            icon.Placement = new NativeMethods.Rect
            {
                Left = (int)topLeft.X, Top = (int)topLeft.Y, Right = (int)bottomRight.X, Bottom = (int)bottomRight.Y
            };
        }
        catch { }
    }

    /// <summary>
    /// A widget card is dropped when its popup closes, and its close time feeds the reopen guard;
    /// preview mode builds no chips.
    /// </summary>
    void ConnectWidgets()
    {
        widgetPopup.Closed += (_, _) => { widgetClosed = Environment.TickCount64; widgetPopup.Child = null; };
        Closed += (_, _) => widgetPopup.IsOpen = false;
        if (!Paths.Preview) BuildWidgets();
    }

    /// <summary>
    /// Rebuilds the chip strip from the ordered widgets whose ids are enabled; with no enabled
    /// list, none are shown. Any open card is closed first, since its chip is about to be replaced.
    /// </summary>
    internal void BuildWidgets()
    {
        widgetPopup.IsOpen = false;
        var strip = IsDock ? DockWidgets : BarWidgets;
        strip.Children.Clear();
        badges.Clear();
        foreach (var item in app.OrderedWidgets.Where(w => app.Settings.EnabledWidgets?.Contains(w.Id) ?? false))
        {
            var button = WidgetUI.Chip("", item.Name);
            var badge = badges[item] = WidgetUI.LabelText("", 13, "Blush");
            var glyph = WidgetUI.LabelText(item.Glyph, 16, "Petal");
            glyph.FontFamily = WidgetUI.Resource<FontFamily>("Glyphs");
            button.Content = new StackPanel { Orientation = Orientation.Horizontal, Children = { glyph, badge } };
            button.Click += (_, _) =>
            {
                // The 200 ms guard applies only to the chip whose card is open; a click on another
                // chip switches cards.
                if (ReferenceEquals(opened, item) && (widgetPopup.IsOpen || Environment.TickCount64 - widgetClosed < 200))
                { widgetPopup.IsOpen = false; return; }
                CalendarPopup.IsOpen = OverflowPopup.IsOpen = false;
                if (quick != null) quick.IsOpen = false;
                opened = item;
                widgetPopup.PlacementTarget = button;
                // Each open builds a fresh card, and its dismiss callback closes the shared popup.
                widgetPopup.Child = WidgetUI.Card(item, app, () => widgetPopup.IsOpen = false);
                widgetPopup.IsOpen = true;
            };
            strip.Children.Add(button);
        }
        UpdateBadges();
    }

    /// <summary>
    /// The widget whose card was last opened, used by the reopen guard.
    /// </summary>
    private IBarWidget? opened;

    internal void UpdateBadges()
    {
        foreach (var (item, label) in badges)
        {
            label.Text = item.Badge;
            // The gap before a badge appears only when it has text, so an empty badge takes no
            // room.
            label.Margin = new Thickness(label.Text.Length == 0 ? 0 : 5, 0, 0, 0);
        }
    }
}
