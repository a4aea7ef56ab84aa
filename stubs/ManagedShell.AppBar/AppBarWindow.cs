/*
 * Stand-in for ManagedShell's AppBarWindow and its app bar plumbing. An AppBarWindow is a
 * borderless, transparent, topmost window on the bottom edge of a screen, the only edge the shell
 * sets. In Normal mode it registers as a Windows app bar through SHAppBarMessage, so the work area
 * shrinks by its height, and it re-places itself when Windows says the bars moved or the display
 * changed. In AutoHide mode it reserves nothing: AutoHideElement slides out of sight once the
 * pointer has left and ShouldAllowAutoHide agrees, and slides back when the pointer comes over the
 * window or a caller asks for a peek. While an app runs fullscreen on its monitor the window stops
 * being topmost. It closes only once AllowClose is set.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using ManagedShell.Interop;

namespace ManagedShell.AppBar;

/// <summary>Values are the ABE_ edges of SHAppBarMessage.</summary>
public enum AppBarEdge { Left = 0, Top = 1, Right = 2, Bottom = 3 }

public enum AppBarMode { Normal, AutoHide }

/// <summary>A screen an app bar sits on, with its bounds in device pixels.</summary>
public sealed class AppBarScreen
{
    [DllImport("user32.dll")] static extern int GetSystemMetrics(int index);

    public NativeMethods.Rect Bounds { get; init; }

    /// <summary>The primary screen, whose top left corner is the origin of the desktop.</summary>
    public static AppBarScreen FromPrimaryScreen() =>
        new() { Bounds = new NativeMethods.Rect { Right = GetSystemMetrics(0), Bottom = GetSystemMetrics(1) } };	// SM_CXSCREEN, SM_CYSCREEN
}

/// <summary>Registers, places and removes app bars through SHAppBarMessage.</summary>
public sealed class AppBarManager
{
    [DllImport("shell32.dll")] static extern nint SHAppBarMessage(uint message, ref AppBarData data);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern uint RegisterWindowMessage(string name);

    internal const uint ABM_NEW = 0, ABM_REMOVE = 1, ABM_QUERYPOS = 2, ABM_SETPOS = 3, ABM_GETSTATE = 4,
        ABM_ACTIVATE = 6, ABM_WINDOWPOSCHANGED = 9, ABM_SETSTATE = 10;
    internal const int ABN_POSCHANGED = 1;
    /// <summary>The message Windows sends registered bars their notifications with.</summary>
    internal static readonly uint CallbackMessage = RegisterWindowMessage("ManagedShell.AppBarNotify");

    [StructLayout(LayoutKind.Sequential)]
    internal struct AppBarData
    {
        public int cbSize;
        public nint hWnd;
        public uint uCallbackMessage;
        public uint uEdge;
        public NativeMethods.Rect rc;
        public nint lParam;
    }

    internal static AppBarData Data(nint hwnd) => new() { cbSize = Marshal.SizeOf<AppBarData>(), hWnd = hwnd };
    internal static nint Message(uint message, ref AppBarData data) => SHAppBarMessage(message, ref data);

    internal void Register(nint hwnd)
    {
        var data = Data(hwnd);
        data.uCallbackMessage = CallbackMessage;
        Message(ABM_NEW, ref data);
    }

    internal void Unregister(nint hwnd)
    {
        var data = Data(hwnd);
        Message(ABM_REMOVE, ref data);
    }

    /// <summary>
    /// Asks for a strip of the given thickness on the edge, takes what Windows grants after the
    /// other bars and returns it; the work area shrinks by it.
    /// </summary>
    internal NativeMethods.Rect Reserve(nint hwnd, AppBarEdge edge, NativeMethods.Rect screen, int size)
    {
        var data = Data(hwnd);
        data.uEdge = (uint)edge;
        data.rc = Strip(screen, size);
        Message(ABM_QUERYPOS, ref data);
        data.rc = Strip(data.rc, size);
        Message(ABM_SETPOS, ref data);
        return data.rc;
    }

    /// <summary>The strip of the given thickness along the bottom edge of the area.</summary>
    internal static NativeMethods.Rect Strip(NativeMethods.Rect r, int size) => r with { Top = r.Bottom - size };
}

public class AppBarWindow : Window
{
    [DllImport("user32.dll")] static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int cx, int cy, uint flags);
    [DllImport("user32.dll")] static extern nint MonitorFromWindow(nint hwnd, uint flags);

    const int WM_ACTIVATE = 0x0006, WM_WINDOWPOSCHANGED = 0x0047, WM_DISPLAYCHANGE = 0x007E;

    readonly AppBarManager manager;
    readonly FullScreenHelper fullScreen;
    AppBarScreen screen;
    readonly AppBarEdge edge;
    readonly AppBarMode mode;
    readonly double desiredHeight;
    readonly DispatcherTimer hideTimer = new() { Interval = TimeSpan.FromMilliseconds(400) };
    bool registered, placing, hiddenAway;
    long peekUntil;

    public AppBarWindow(AppBarManager appBarManager, ExplorerHelper explorerHelper, FullScreenHelper fullScreenHelper,
        AppBarScreen screen, AppBarEdge edge, AppBarMode mode, double desiredHeight)
    {
        manager = appBarManager;
        fullScreen = fullScreenHelper;
        this.screen = screen;
        this.edge = edge;
        this.mode = mode;
        this.desiredHeight = desiredHeight;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        // A layered window lets clicks through where it is wholly transparent: a bar keeps its
        // reserved strip with an all but invisible fill, while a dock lets them through around its body.
        Background = mode == AppBarMode.Normal ? new SolidColorBrush(Color.FromArgb(1, 0, 0, 0)) : Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Topmost = true;
        // Placed in device-independent units now; OnSourceInitialized corrects it in pixels.
        var dip = SystemParameters.PrimaryScreenHeight / Math.Max(1, screen.Bounds.Bottom - screen.Bounds.Top);
        Left = screen.Bounds.Left * dip;
        Width = (screen.Bounds.Right - screen.Bounds.Left) * dip;
        Height = desiredHeight;
        Top = screen.Bounds.Bottom * dip - desiredHeight;
        fullScreen.FullScreenApps.CollectionChanged += FullScreenChanged;
        hideTimer.Tick += (_, _) => TryHide();
        MouseEnter += (_, _) => Reveal();
        if (mode == AppBarMode.AutoHide) MouseLeave += (_, _) => hideTimer.Start();
    }

    /// <summary>The window's native handle, zero until it has one.</summary>
    public nint Handle { get; private set; }

    /// <summary>Closing is cancelled until this is set, so the bar cannot be closed by accident (Alt+F4).</summary>
    public bool AllowClose { get; set; }

    /// <summary>The part that slides away in AutoHide mode; the rest of the window stays to catch the pointer.</summary>
    public FrameworkElement? AutoHideElement { get; set; }

    /// <summary>Whether the hidden part may slide away now: not while the pointer is over the window or a peek lasts.</summary>
    protected virtual bool ShouldAllowAutoHide() => !IsMouseOver && Environment.TickCount64 >= peekUntil;

    /// <summary>Brings the hidden part up and keeps it there for at least the given time.</summary>
    public void PeekDuringAutoHide(int milliseconds = 1000)
    {
        if (mode != AppBarMode.AutoHide) return;
        peekUntil = Environment.TickCount64 + milliseconds;
        Reveal();
        hideTimer.Start();
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        Handle = new WindowInteropHelper(this).Handle;
        HwndSource.FromHwnd(Handle)?.AddHook(WndProc);
        if (mode == AppBarMode.Normal) { manager.Register(Handle); registered = true; }
        Place();
        if (mode == AppBarMode.AutoHide) hideTimer.Start();
        FullScreenChanged(null, null);
    }

    /// <summary>Reserves the edge (Normal mode) and moves the window onto it, in pixels.</summary>
    void Place()
    {
        if (Handle == 0 || placing) return;
        placing = true;
        try
        {
            var size = (int)Math.Round(desiredHeight * VisualTreeHelper.GetDpi(this).DpiScaleY);
            var rect = registered ? manager.Reserve(Handle, edge, screen.Bounds, size) : AppBarManager.Strip(screen.Bounds, size);
            SetWindowPos(Handle, 0, rect.Left, rect.Top, rect.Right - rect.Left, rect.Bottom - rect.Top, 0x0014);	// SWP_NOZORDER | SWP_NOACTIVATE
        }
        finally { placing = false; }
    }

    nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (registered)
        {
            var data = AppBarManager.Data(hwnd);
            if (msg == WM_ACTIVATE) AppBarManager.Message(AppBarManager.ABM_ACTIVATE, ref data);
            else if (msg == WM_WINDOWPOSCHANGED) AppBarManager.Message(AppBarManager.ABM_WINDOWPOSCHANGED, ref data);
            else if (msg == AppBarManager.CallbackMessage && (int)wParam == AppBarManager.ABN_POSCHANGED) Place();
        }
        // The screen's bounds are read again: they are those of the display mode that just ended.
        if (msg == WM_DISPLAYCHANGE) Dispatcher.BeginInvoke(() => { screen = AppBarScreen.FromPrimaryScreen(); Place(); });
        return 0;
    }

    /// <summary>Topmost unless a fullscreen window is on this window's own monitor; one on another monitor leaves it up.</summary>
    void FullScreenChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs? e) =>
        Topmost = !fullScreen.FullScreenApps.Any(a => MonitorFromWindow(a.Handle, 2) == MonitorFromWindow(Handle, 2));	// MONITOR_DEFAULTTONEAREST

    void TryHide()
    {
        if (!ShouldAllowAutoHide()) return;
        hideTimer.Stop();
        Slide(true);
    }

    void Reveal()
    {
        if (mode == AppBarMode.AutoHide) Slide(false);
    }

    void Slide(bool away)
    {
        if (AutoHideElement is not { } element || away == hiddenAway) return;
        hiddenAway = away;
        if (element.RenderTransform is not TranslateTransform shift) element.RenderTransform = shift = new TranslateTransform();
        shift.BeginAnimation(TranslateTransform.YProperty,
            new DoubleAnimation(away ? element.ActualHeight : 0, TimeSpan.FromMilliseconds(away ? 220 : 160)) { EasingFunction = new QuadraticEase() });
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        if (!AllowClose) e.Cancel = true;
        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        hideTimer.Stop();
        fullScreen.FullScreenApps.CollectionChanged -= FullScreenChanged;
        if (registered) { manager.Unregister(Handle); registered = false; }
        base.OnClosed(e);
    }
}
