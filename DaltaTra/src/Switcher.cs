/*
 * Intercepts the Alt+Tab chord for a custom switcher window. Handle feeds each key to SwitchCycle
 * under a lock, which decides whether to claim the key and calls back to step or to finish, with
 * the real work queued to the dispatcher. Move snapshots visible taskbar windows in z-order on the
 * first step, registers DWM thumbnails for the shown page and paints cards, while Finish activates
 * the chosen window. Any failure clears the window state and replays the chord with synthesized
 * key events so the native switcher opens instead. A generation counter lets queued paints notice
 * that a newer step or a reset has happened.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using ManagedShell.WindowsTasks;

namespace DaltaTra;

// Alt+Tab. A keyboard hook turns the native window switcher's quick chord into a bounded,
// cancellable preview. If the hook or desktop composition is unavailable, the key press passes
// through untouched, so keyboard control cannot disappear because of a hacky shortcut.
/// <summary>Decides and commits one repeated, cancellable switching chord.</summary>
internal sealed class SwitchCycle
{
    /// <summary>
    /// Set once a chord has gone to the native switcher, so later Tab presses in the same Alt hold
    /// pass through; cleared when Alt is released.
    /// </summary>
    private bool native;
    /// <summary>
    /// tabDown and escapeDown remember a claimed key-down so its matching key-up is claimed too and
    /// never reaches other programs on its own.
    /// </summary>
    private bool tabDown;
    private bool escapeDown;
    public bool Active { get; private set; }

    /// <summary>
    /// Returns true when the key is claimed. move(reverse) steps the preview and reports whether it
    /// could; finish(commit) ends an active preview, committing on Alt release and cancelling on
    /// Escape or fallback.
    /// </summary>
    public bool Key(int key, bool down, bool alt, bool reverse, bool blocked,
        Func<bool, bool> move, Action<bool> finish)
    {
        switch (key)
        {
            case Native.Alt or Native.LeftAlt or Native.RightAlt:
                // Alt presses always pass through; only the release matters, and it commits a
                // running preview.
                if (down) break;
                native = false;
                if (Active) { Active = false; finish(true); }
                return false;
            case Native.Escape when !down:
                bool releasedEscape = escapeDown;
                escapeDown = false;
                return releasedEscape;
            // Escape is claimed only while a preview runs, or while it stays held after cancelling
            // one; any other Escape passes through.
            case Native.Escape when Active || escapeDown:
                if (Active) { Active = false; finish(false); }
                return escapeDown = true;
            case Native.Tab when !down:
                bool releasedTab = tabDown;
                tabDown = false;
                return releasedTab;
            // When Ctrl or Win is held or a step fails, this and every later Tab of the Alt hold
            // go to the native switcher, and any preview already shown is cancelled.
            case Native.Tab when alt && !native:
                if (!blocked && move(reverse)) return (tabDown = Active = true);
                native = true;
                tabDown = false;
                if (Active) { Active = false; finish(false); }
                return false;
        }
        return false;
    }

    // Leaving a preview through another route must not leave the next native switcher chord blocked.
    public void Cancel()
    {
        Active = false;
        native = true;
    }

    /// <summary>
    /// -1 means no current item: forward starts at 0, reverse at the last one. Otherwise the step
    /// wraps; with count 4, 3 forward gives (3 + 1 + 4) % 4 = 0 and 0 reverse gives 3.
    /// </summary>
    public static int Next(int current, int count, bool reverse) =>
        current < 0 ? (reverse ? count - 1 : 0) : ((current + (reverse ? -1 : 1) + count) % count);
}

public partial class Switcher : Window
{
    /// <summary>
    /// Set by Prepare and read by Snapshot and the readiness check, so Prepare must run before keys
    /// are handled.
    /// </summary>
    private TaskbarModel? model;
    /// <summary>
    /// sources holds the chord's windows in z-order, windows one Card per source, and thumbnails
    /// the DWM handles of the shown page in slot order.
    /// </summary>
    private readonly List<ApplicationWindow> sources = [];
    private readonly List<Card> windows = [];
    private readonly List<nint> thumbnails = [];
    /// <summary>
    /// While a preview runs, polls Alt every 350 ms and commits through Handle once Alt is found
    /// up, even if no release key event arrived.
    /// </summary>
    private readonly DispatcherTimer guard = new() { Interval = TimeSpan.FromMilliseconds(350) };
    private readonly SwitchCycle cycle = new();
    private nint destination;
    /// <summary>
    /// first is the index of the shown page's first source, -1 when nothing is shown; index is the
    /// selection; generation grows on every step and reset.
    /// </summary>
    private int first = -1, index, capacity, generation;
    /// <summary>
    /// Set after a paint error and never cleared; from then on Handle claims nothing.
    /// </summary>
    private bool failed;
    /// <summary>
    /// Written by the readiness timer and read by Handle; volatile so the read sees the latest
    /// write without taking the lock.
    /// </summary>
    private volatile bool ready;
    private DispatcherTimer? readiness;
    /// <summary>
    /// Column count chosen by Snapshot, kept so the first paint can rebuild the grid as pageColumns
    /// by capacity / pageColumns.
    /// </summary>
    private int pageColumns;

    internal Switcher()
    {
        InitializeComponent();
        Closed += (_, _) => Reset();
        guard.Tick += (_, _) =>
        {
            if (!Held(Native.Alt)) Handle(Native.Alt, false, false);
        };
    }

    internal void Prepare(TaskbarModel tasks)
    {
        model = tasks;
        // EnsureHandle creates the native window without showing it; every DWM thumbnail is
        // registered against this handle.
        destination = new System.Windows.Interop.WindowInteropHelper(this).EnsureHandle();
        WatchReadiness();
        Layout(3, 1);
        // Lays out the default three-column grid once before the window is ever shown.
        Root.Measure(new Size(Width, Height));
        Root.Arrange(new Rect(0, 0, Width, Height));
    }

    /// <summary>
    /// GetAsyncKeyState sets the high bit, making the short negative, while the key is down.
    /// </summary>
    private static bool Held(int key) => GetAsyncKeyState(key) < 0;

    private void WatchReadiness()
    {
        readiness = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        readiness.Tick += (_, _) =>
        {
            try
            {
                // Offered only with composition on, at least two task windows and a work area at
                // least 560 units wide; 560 leaves (560 - 50) / 254 = 2 columns, the minimum
                // Snapshot accepts. Any exception counts as not ready.
                ready = !failed && DwmIsCompositionEnabled(out bool enabled) >= 0 && enabled &&
                        model!.Items.Sum(item => item.Windows.Count) >= 2 &&
                        SystemParameters.WorkArea.Width >= 560;
            }
            catch { ready = false; }
        };
        readiness.Start();
    }

    internal bool Handle(int key, bool down, bool alt)
    {
        // Only Tab, Escape and the Alt keys are considered, and after a failure every key passes
        // through.
        if (failed || key is not (Native.Tab or Native.Alt or Native.Escape
                                 or Native.LeftAlt or Native.RightAlt)) return false;
        try
        {
            // Shift and the blocking modifiers are read only for a Tab press with Alt held, the
            // one case SwitchCycle uses them.
            bool altTab = key == Native.Tab && down && alt;
            lock (cycle) return cycle.Key(key, down, alt, altTab && Held(Native.Shift),
                altTab && (Held(Native.Control) || Held(Native.LeftWin) || Held(Native.RightWin)),
                reverse => ready && Dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() =>
                {
                    if (!Move(reverse))
                    {
                        Reset();
                        lock (cycle) cycle.Cancel();
                        NativeTab();
                    }
                })) is not null,
                commit => Dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() => Finish(commit))));
        }
        catch { return false; }
    }

    private bool Snapshot()
    {
        // Thumbnails need desktop composition, so the snapshot fails without it.
        if (DwmIsCompositionEnabled(out bool composed) < 0 || !composed) return false;
        // DistinctBy drops a handle listed under two taskbar items, so ToDictionary cannot throw
        // on a duplicate key.
        Dictionary<nint, ApplicationWindow> tasks = model!.Items.SelectMany(item => item.Windows)
            .DistinctBy(window => window.Handle).ToDictionary(window => window.Handle);
        List<nint> order = [];
        // EnumWindows visits top-level windows front to back, so order lists the visible taskbar
        // windows in z-order.
        if (!EnumWindows((hwnd, _) =>
            {
                if (tasks.ContainsKey(hwnd) && Native.IsWindowVisible(hwnd)) order.Add(hwnd);
                return true;
            }, 0)) return false;
        if (order.Count < 2) return false;

        Rect work = SystemParameters.WorkArea;
        // Up to four 254-unit columns after a 50-unit allowance: a 1920-unit work area gives (1920
        // - 50) / 254 = 7, so four columns, or fewer with fewer windows.
        int columns = Math.Min(Math.Min(4, order.Count), (int)((work.Width - 50) / 254));
        if (columns < 2 || work.Height < 322) return false;
        // A second row is used only when the windows overflow one row and the work area is at
        // least 508 tall; four columns then give 8 cards per page.
        int rows = order.Count > columns && work.Height >= 508 ? 2 : 1;
        foreach (nint hwnd in order) sources.Add(tasks[hwnd]);
        // index is -1 when the foreground window is not listed, so the first step starts at either
        // end; when it is 0, the first forward step selects the window just behind it.
        index = order.IndexOf(Native.GetForegroundWindow());
        capacity = columns * rows;
        pageColumns = columns;
        return true;
    }

    private void Layout(int columns, int rows)
    {
        Cards.Columns = columns;
        Cards.Rows = rows;
        capacity = rows * columns;
        // Window size follows the grid: 3 columns by 1 row gives 3 × 254 + 26 = 788 by 186 + 117 =
        // 303.
        Width = columns * 254 + 26;
        Height = rows * 186 + 117;
    }

    private bool Move(bool reverse)
    {
        // The first step of a chord takes the snapshot; later steps reuse it until Reset clears
        // sources.
        if (sources.Count == 0 && !Snapshot()) return false;
        index = SwitchCycle.Next(index, sources.Count, reverse);
        // Page start: with capacity 8, index 9 lies on the page beginning at 8.
        int page = index / capacity * capacity;
        // Thumbnails exist only for the shown page, so they are registered again whenever the
        // selection crosses into another page.
        if (page != first)
        {
            ReleaseThumbnails();
            first = page;
            for (int i = page; i < Math.Min(page + capacity, sources.Count); i++)
            {
                if (DwmRegisterThumbnail(destination, sources[i].Handle, out nint thumbnail) < 0)
                {
                    Reset();
                    return false;
                }
                thumbnails.Add(thumbnail);
            }
        }

        // Paints are queued at Input priority, below the Send priority that steps run at, so a
        // burst of Tabs can queue several; each compares its token and only the newest one paints.
        int token = ++generation;
        Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
        {
            if (token != generation) return;
            try
            {
                // Cards are built, and the window sized and centred in the work area, only on the
                // first paint after a snapshot.
                if (windows.Count == 0)
                {
                    Layout(pageColumns, capacity / pageColumns);
                    Rect work = SystemParameters.WorkArea;
                    Left = work.Left + (work.Width - Width) / 2;
                    Top = work.Top + (work.Height - Height) / 2;
                    foreach (ApplicationWindow window in sources)
                        windows.Add(new Card(window.Handle, window.Title, window.Icon));
                }
                PaintCards();
                if (!IsVisible) Show();
                // UpdateLayout gives the preview frames their sizes before Place reads them.
                UpdateLayout();
                for (int i = 0; i < thumbnails.Count; i++) Place(i);
            }
            catch (Exception exception)
            {
                // A paint error disables the switcher for good, hands this chord to the native
                // switcher and logs the message.
                Reset();
                failed = true;
                NativeTab();
                Paths.Log("Native Alt+Tab: " + exception.Message);
            }
        }));
        // The Alt-release poll restarts on every step.
        guard.Start();
        return true;
    }

    private void PaintCards()
    {
        // One-based position and total, e.g. "03   /   12".
        Counter.Text = $"{index + 1:00}   /   {windows.Count:00}";
        // Slots on this page: with capacity 8, 12 windows and first 8, that is 4; surplus
        // presenters are removed, missing ones added and existing ones reused.
        int visible = Math.Min(capacity, windows.Count - first);
        while (Cards.Children.Count > visible) Cards.Children.RemoveAt(visible);
        for (int slot = 0; slot < visible; slot++)
        {
            if (slot == Cards.Children.Count)
                Cards.Children.Add(new System.Windows.Controls.ContentPresenter { ContentTemplate = (DataTemplate)FindResource("WindowCard") });
            System.Windows.Controls.ContentPresenter presenter = (System.Windows.Controls.ContentPresenter)Cards.Children[slot];
            Card card = windows[first + slot];
            // The selected card is a copy with Selected set, which the WindowCard template shows
            // as a highlighted border; the stored card stays unchanged.
            presenter.Content = first + slot == index ? card with { Selected = true } : card;
        }
    }

    private System.Windows.Controls.Border PreviewFrame(int slot)
    {
        System.Windows.Controls.ContentPresenter presenter = (System.Windows.Controls.ContentPresenter)Cards.Children[slot];
        // Finds the template's Preview border inside this slot's presenter; the slot's thumbnail
        // is placed over it.
        return (System.Windows.Controls.Border)presenter.ContentTemplate.FindName("Preview", presenter);
    }

    internal void VerifySample()
    {
        // Throws unless every card slot has a preview frame with nonzero size.
        for (int slot = 0; slot < Cards.Children.Count; slot++)
        {
            System.Windows.Controls.Border? frame = PreviewFrame(slot);
            if (frame is null || frame.ActualWidth <= 0 || frame.ActualHeight <= 0)
                throw new InvalidOperationException("Missing preview rectangle.");
        }
    }

    private void Place(int slot)
    {
        System.Windows.Controls.Border frame = PreviewFrame(slot);
        // DWM takes physical pixels relative to the destination window, so the frame's position
        // and size in device-independent units are scaled by the DPI.
        Point origin = frame.TranslatePoint(new Point(), this);
        DpiScale dpi = VisualTreeHelper.GetDpi(this);
        nint thumbnail = thumbnails[slot];
        Marshal.ThrowExceptionForHR(DwmQueryThumbnailSourceSize(thumbnail, out Dimensions source));
        if (source.Width <= 0 || source.Height <= 0 || frame.ActualWidth <= 0 || frame.ActualHeight <= 0)
            throw new InvalidOperationException("Thumbnail has no area.");
        double areaWidth = frame.ActualWidth * dpi.DpiScaleX;
        double areaHeight = frame.ActualHeight * dpi.DpiScaleY;
        // Fits the source inside the frame keeping its aspect and centres it: at scale 2, a 240 ×
        // 135 frame is 480 × 270 pixels, a 1600 × 1200 source gets min(0.3, 0.225) = 0.225,
        // becomes 360 × 270 and sits 60 pixels in from the left.
        double scale = Math.Min(areaWidth / source.Width, areaHeight / source.Height);
        int width = (int)Math.Round(source.Width * scale);
        int height = (int)Math.Round(source.Height * scale);
        int left = (int)Math.Round(origin.X * dpi.DpiScaleX + (areaWidth - width) / 2);
        int top = (int)Math.Round(origin.Y * dpi.DpiScaleY + (areaHeight - height) / 2);
        Properties properties = new()
        {
            Flags = 9, // DWM_TNP_RECTDESTINATION | DWM_TNP_VISIBLE
            Visible = 1,
            Destination = new Native.RECT { Left = left, Top = top, Right = left + width, Bottom = top + height },
        };
        // A failing result throws, which the paint in Move turns into the native fallback.
        Marshal.ThrowExceptionForHR(DwmUpdateThumbnailProperties(thumbnail, ref properties));
    }

    private void Finish(bool commit)
    {
        // Finishing without a valid selection only clears the window.
        if (sources.Count == 0 || index < 0 || index >= sources.Count) { Reset(); return; }
        // The target is read before Reset clears sources.
        nint target = commit ? sources[index].Handle : 0;
        Reset();
        if (!commit) return;
        Dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() =>
        {
            // If the target is no longer visible, the native switcher opens instead.
            if (!Native.IsWindowVisible(target)) { NativeTab(); return; }
            App.ActivateTask(target, () =>
            {
                if (IsIconic(target)) ShowWindowAsync(target, 9); // SW_RESTORE
                // When activation fails and the window is still not in front, the native switcher
                // is used as a fallback.
                if (!Native.SetForegroundWindow(target) && Native.GetForegroundWindow() != target) NativeTab();
            });
        }));
    }

    private static void NativeTab()
    {
        // With Ctrl or Win held nothing is sent, since the replayed keys would form a different
        // chord.
        if (Held(Native.Control) || Held(Native.LeftWin) || Held(Native.RightWin)) return;
        // Alt is pressed and released only when the user is not already holding it, so a held Alt
        // keeps the native switcher open. KEYEVENTF_KEYUP marks a key release, and every event carries
        // Native.Ours as its extra information.
        bool altHeld = Held(Native.Alt);
        if (!altHeld) Native.keybd_event(Native.Alt, 0, 0, Native.Ours);
        Native.keybd_event(Native.Tab, 0, 0, Native.Ours);
        Native.keybd_event(Native.Tab, 0, Native.KEYEVENTF_KEYUP, Native.Ours);
        if (!altHeld) Native.keybd_event(Native.Alt, 0, Native.KEYEVENTF_KEYUP, Native.Ours);
    }

    private void ReleaseThumbnails()
    {
        // Each handle is unregistered before the list is cleared, so no thumbnail outlives its
        // slot.
        foreach (nint thumbnail in thumbnails) DwmUnregisterThumbnail(thumbnail);
        thumbnails.Clear();
    }

    private void Reset()
    {
        // Bumping generation first makes any queued paint return without showing the window again.
        generation++;
        guard.Stop();
        if (IsVisible) Hide();
        ReleaseThumbnails();
        sources.Clear();
        windows.Clear();
        // first = -1 makes the next step register a fresh page.
        first = -1;
        Cards.Children.Clear();
    }

    /// <summary>
    /// Fills the grid with three fixed cards whose given images stand in for live thumbnails, the
    /// middle one selected; no window handles or DWM calls are involved.
    /// </summary>
    internal void Sample(ImageSource quick, ImageSource volume, ImageSource calendar)
    {
        System.Windows.Media.Imaging.BitmapImage Art(string name) =>
            new(new Uri($"pack://application:,,,/Assets/img/{name}.png"));

        Layout(3, 1);
        first = 0; index = 1;
        windows.Add(new Card(0, "Quick settings", Art("seal"), quick));
        windows.Add(new Card(0, "Volume", Art("start_spiral"), volume));
        windows.Add(new Card(0, "Calendar", Art("heart"), calendar));
        PaintCards();
    }

    /// <summary>
    /// Data bound by the WindowCard template; Sample is an image shown in place of a live
    /// thumbnail.
    /// </summary>
    private sealed record Card(nint Handle, string Title, ImageSource? Icon,
        ImageSource? Sample = null, bool Selected = false);

    /// <summary>
    /// EnumWindows callback; returning true continues the enumeration.
    /// </summary>
    private delegate bool Visit(nint hwnd, nint state);

    [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int key);
    [DllImport("user32.dll")] private static extern bool IsIconic(nint hwnd);
    [DllImport("user32.dll")] private static extern bool ShowWindowAsync(nint hwnd, int command);
    [DllImport("user32.dll")] private static extern bool EnumWindows(Visit visit, nint state);
    [DllImport("dwmapi.dll")] private static extern int DwmIsCompositionEnabled(out bool enabled);
    [DllImport("dwmapi.dll")] private static extern int DwmRegisterThumbnail(nint target, nint source, out nint thumbnail);
    [DllImport("dwmapi.dll")] private static extern int DwmUnregisterThumbnail(nint thumbnail);
    [DllImport("dwmapi.dll")] private static extern int DwmQueryThumbnailSourceSize(nint thumbnail, out Dimensions size);
    [DllImport("dwmapi.dll")] private static extern int DwmUpdateThumbnailProperties(nint thumbnail, ref Properties properties);

    private struct Dimensions { public int Width, Height; }
    /// <summary>
    /// Laid out as DWM_THUMBNAIL_PROPERTIES; Place sets only the destination rectangle and
    /// visibility.
    /// </summary>
    private struct Properties
    {
        public uint Flags;
        public Native.RECT Destination;
        public Native.RECT Source; // Ignored: DWM_TNP_RECTSOURCE is not requested
        public byte Opacity;
        public int Visible, ClientOnly;
    }
}
