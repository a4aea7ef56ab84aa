/*
 * Shows a picture of a window flying between its own bounds and a taskbar anchor, on one reusable
 * offscreen surface owned by a dedicated STA dispatcher thread (the "lane"). Show, Cover, Uncover
 * and Prepare only post work to that lane, so the static state is read and written there, except
 * for covering, which is volatile. Prepare and Cover build a Staged plan ahead of time: the view
 * is laid out and rendered offscreen, and Cover also places it on screen. Show then adopts that
 * plan when the snapshot, anchor and style match. Run drives the frames in a nested dispatcher
 * frame and always parks the surface offscreen again when it finishes.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace DaltaTra;

static class WindowGhost
{
    static readonly object laneLock = new();
    static HwndSource? surface;
    static Dispatcher? lane;
    static long queued;
    /// <summary>
    /// EventTick and Dispatched are tick counts set outside this class. Run only reads them to log
    /// minimize lag, then resets EventTick to 0.
    /// </summary>
    internal static uint EventTick, Dispatched;

    [DllImport("user32.dll")]
    static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int cx, int cy, uint flags);

    [DllImport("dwmapi.dll")]
    static extern int DwmExtendFrameIntoClientArea(nint hwnd, ref Margins margins);
    [StructLayout(LayoutKind.Sequential)] struct Margins { public int Left, Right, Top, Bottom; }

    internal static Task Show(WindowCapture.Snapshot snapshot, FlightRect anchor,
        MinimizeStyle style, bool restoring, CancellationToken stop = default, nint target = 0)
    {
        // Continuations run asynchronously, so awaiting callers never resume inline on the lane.
        // The finally block completes the task even if Run throws or returns early. TrySetResult
        // tolerates Run having completed it already at a restore hand-off.
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Read back by the flight log to report how long the posted work waited in the queue.
        queued = Stopwatch.GetTimestamp();
        Warm().BeginInvoke(DispatcherPriority.Send, () =>
        {
            try { Run(snapshot, anchor, style, restoring, stop, done, target); }
            catch (Exception ex) { Paths.Log("Window animation: " + ex.Message); }
            finally { done.TrySetResult(); }
        });
        return done.Task;
    }

    /// <summary>
    /// Must run on the lane. It creates the surface once and creates it again only after disposal.
    /// The surface is born offscreen, gets a transparent composition background and has its DWM
    /// frame extended across the whole client area, so only the view's pixels show.
    /// </summary>
    static HwndSource Surface()
    {
        if (surface is { IsDisposed: false }) return surface;
        WindowCapture.SetThreadDpiAwarenessContext(-4);
        surface = new HwndSource(new HwndSourceParameters("Seltabex Bell window animation", 1, 1)
        {
            PositionX = -32000, PositionY = -32000,
            WindowStyle = unchecked((int)0x80000000),
            ExtendedWindowStyle = 0x080000A8,
            UsesPerPixelOpacity = false,
        });
        var target = surface.CompositionTarget;
        if (target != null) target.BackgroundColor = Colors.Transparent;
        var margins = new Margins { Left = -1, Right = -1, Top = -1, Bottom = -1 };
        DwmExtendFrameIntoClientArea(surface.Handle, ref margins);
        surface.AddHook(HitTest);
        Native.ShowWindow(surface.Handle, 4);
        return surface;
    }

    /// <summary>
    /// The lock makes sure only one lane thread starts. The caller blocks on ready until the new
    /// thread has assigned lane and tried to build the surface. A failure to build the surface is
    /// logged and does not hang the caller. WPF needs the STA apartment, and the background flag
    /// keeps the thread from holding the process open.
    /// </summary>
    internal static Dispatcher Warm()
    {
        lock (laneLock)
        {
            if (lane is { HasShutdownStarted: false }) return lane;
            using var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                lane = Dispatcher.CurrentDispatcher;
                try { Surface(); } catch (Exception ex) { Paths.Log("Window animation: " + ex.Message); }
                ready.Set();
                Dispatcher.Run();
            })
            { IsBackground = true, Name = "Window animation" };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.Wait();
            return lane;
        }
    }

    static void Run(WindowCapture.Snapshot snapshot, FlightRect anchor, MinimizeStyle style,
        bool restoring, CancellationToken stop, TaskCompletionSource done, nint target)
    {
        // Stops a pending automatic Uncover from pulling the cover away mid-flight.
        coverTimer?.Dispose();
        var held = covering;
        // A cover counts only when minimizing with the identical snapshot, anchor and style. It is
        // then already on screen and can continue as the flight's first frame. A non-matching
        // cover is parked offscreen instead.
        var covered = held != null && !restoring && held.Shot == snapshot &&
            held.Anchor == anchor && held.Style == style;
        if (!covered && covering != null)
            SetWindowPos(Surface().Handle, -1, -32000, -32000, 1, 1, 0x0210);
        covering = null;
        if (Environment.GetEnvironmentVariable("SELTABEX_FLIGHT_LOG") != null && !restoring)
            Paths.Log($"flight covered={covered}");
        // A cancelled flight parks a cover that it would have carried on.
        if (stop.IsCancellationRequested) { if (covered) SetWindowPos(Surface().Handle, -1, -32000, -32000, 1, 1, 0x0210); return; }
        var clock = Stopwatch.StartNew();
        // The order of preference is the held cover, then a matching staged plan, then a fresh
        // Stage. A restore always stages fresh, because Stage seeks the view to the restore start
        // pose.
        var plan = (covered ? held : null) ??
            (staged is { } f && !restoring && f.Shot == snapshot && f.Anchor == anchor && f.Style == style ? f
                : Stage(snapshot, anchor, style, restoring));
        if (covered && plan != null && Surface().RootVisual != plan.View) Surface().RootVisual = plan.View;
        staged = null;
        if (plan == null) return;
        var (_, _, _, view, left, top, width, height) = plan;
        var surface = Surface();
        var clockMs = clock.ElapsedMilliseconds;
        var duration = WindowFlight.DurationMs(style, restoring);
        var loop = new DispatcherFrame();
        var frameClock = new Stopwatch();
        var handedOff = false;
        var settled = 0;
        // A minimize ends at duration. A restore completes done at duration, so the caller can go
        // on, and keeps the final frame up; from then on cancellation is ignored. Example: with
        // duration 200 and no target, done completes on the first frame at 200 ms or later. The
        // frame loop ends after three frames at 245 ms or later, or at 550 ms at the latest. With
        // a target, it needs three frames in which the target is not iconic and is visible.
        EventHandler rendering = (_, _) =>
        {
            var elapsed = frameClock.Elapsed.TotalMilliseconds;
            if ((stop.IsCancellationRequested && !handedOff) || !WindowAnimationSystem.CanAnimate() ||
                !WindowCapture.DesktopAvailable() ||
                (!restoring && WindowCapture.CoversMonitor(Native.GetForegroundWindow())) ||
                (!restoring && elapsed >= duration))
            { loop.Continue = false; return; }
            view.Seek(restoring, elapsed);
            if (!restoring || elapsed < duration) return;
            if (!handedOff) { handedOff = true; done.TrySetResult(); return; }
            var settledNow = (target == 0
                ? elapsed >= duration + 45
                : !WindowCapture.IsIconic(target) && Native.IsWindowVisible(target)) && ++settled >= 3;
            if (settledNow || elapsed >= duration + 350) loop.Continue = false;
        };
        // Same abort checks as a frame, except elapsed, so nothing is shown when the flight would
        // stop at once.
        if ((stop.IsCancellationRequested && !handedOff) || !WindowAnimationSystem.CanAnimate() ||
            !WindowCapture.DesktopAvailable() ||
            (!restoring && WindowCapture.CoversMonitor(Native.GetForegroundWindow())))
        {
            surface.RootVisual = null;
            return;
        }
        var hwnd = surface.Handle;
        // Caps the nested frame at 900 ms whatever the duration. The callback runs on a pool
        // thread and only clears loop.Continue.
        using var settle = new Timer(_ => loop.Continue = false, null, 900, Timeout.Infinite);
        using var cancel = stop.Register(() => { if (!handedOff) loop.Continue = false; });
        try
        {
            if (stop.IsCancellationRequested) return;
            var surfaceMs = clock.ElapsedMilliseconds;
            // A covered flight is already at these bounds.
            if (!covered)
                SetWindowPos(hwnd, -1, left, top, width, height, 0x0250);
            var now = (uint)Environment.TickCount;
            // Unsigned subtraction keeps the lag right across a tick-count wrap.
            var reaction = EventTick == 0 ? 0u : now - EventTick;
            if (!restoring && EventTick != 0 && (reaction > 40 || Environment.GetEnvironmentVariable("SELTABEX_FLIGHT_LOG") != null))
                Paths.Log($"minimize lag {reaction} ms: waiting for the bar {Dispatched - EventTick} ms, picture and checks {now - Dispatched - clock.ElapsedMilliseconds} ms, overlay {clock.ElapsedMilliseconds} ms");
            EventTick = 0;
            if (Environment.GetEnvironmentVariable("SELTABEX_FLIGHT_LOG") != null)
                Paths.Log($"flight lag: queue {Stopwatch.GetElapsedTime(queued).TotalMilliseconds - clock.ElapsedMilliseconds:0} ms, surface {clockMs} ms, first frame {surfaceMs} ms");
            // frameClock starts just before the first Rendering event, so frame timing counts from
            // zero there, not from staging.
            frameClock.Start();
            flying = true;
            CompositionTarget.Rendering += rendering;
            // Pushes a nested frame that keeps the lane pumping until loop.Continue is false.
            // Calls posted during the flight still run, and they see flying set.
            Dispatcher.PushFrame(loop);
        }
        finally
        {
            flying = false;
            CompositionTarget.Rendering -= rendering;
            surface.RootVisual = null;
            SetWindowPos(surface.Handle, -1, -32000, -32000, 1, 1, 0x0210);
        }
    }

    /// <summary>
    /// A prepared flight: the view plus its screen rectangle in device pixels.
    /// </summary>
    private sealed record Staged(WindowCapture.Snapshot Shot, FlightRect Anchor, MinimizeStyle Style, FlightView View,
        int Left, int Top, int Width, int Height)
    { }
    static bool flying;
    /// <summary>
    /// Volatile because CoveringShot may be read off the lane.
    /// </summary>
    static volatile Staged? covering;
    static Timer? coverTimer;
    static Staged? staged;
    internal static WindowCapture.Snapshot? CoveringShot => covering?.Shot;

    /// <summary>
    /// Builds or reuses a plan and shows its first frame at once. A timer removes it after 900 ms
    /// unless Run claims it first by disposing the timer.
    /// </summary>
    internal static void Cover(WindowCapture.Snapshot snapshot, FlightRect anchor, MinimizeStyle style)
    {
        if (!MinimizePolicy.Custom(style)) return;
        Warm().BeginInvoke(DispatcherPriority.Send, () =>
        {
            var log = Environment.GetEnvironmentVariable("SELTABEX_FLIGHT_LOG") != null;
            if (flying) { if (log) Paths.Log("cover: skipped, flying"); return; }
            try
            {
                if (log) Paths.Log($"cover: staged={staged != null} same={staged?.Shot == snapshot}");
                if (staged is not { } held || held.Shot != snapshot || held.Anchor != anchor || held.Style != style)
                    staged = Stage(snapshot, anchor, style, false);
                if (staged is not { } f) return;
                SetWindowPos(Surface().Handle, -1, f.Left, f.Top, f.Width, f.Height, 0x0250);
                covering = f;
                if (log) Paths.Log("cover: shown");
                coverTimer?.Dispose();
                coverTimer = new Timer(_ => lane?.BeginInvoke(Uncover), null, 900, Timeout.Infinite);
            }
            catch (Exception ex) { Paths.Log("Window animation: " + ex.Message); }
        });
    }

    /// <summary>
    /// Does nothing while flying or when no cover is up. Otherwise it parks the surface and drops
    /// the staged plan as well.
    /// </summary>
    internal static void Uncover()
    {
        lane?.BeginInvoke(DispatcherPriority.Send, () =>
        {
            if (flying || covering == null) return;
            if (Environment.GetEnvironmentVariable("SELTABEX_FLIGHT_LOG") != null) Paths.Log("uncover");
            covering = null;
            coverTimer?.Dispose();
            SetWindowPos(Surface().Handle, -1, -32000, -32000, 1, 1, 0x0210);
            staged = null;
            if (surface != null) surface.RootVisual = null;
        });
    }


    static Staged? Stage(WindowCapture.Snapshot snapshot, FlightRect anchor, MinimizeStyle style, bool restoring)
    {
        WindowCapture.SetThreadDpiAwarenessContext(-4);
        var b = snapshot.Bounds;
        // The surface spans the union of the window bounds and the anchor, rounded outward to
        // whole pixels. Example: bounds 100.5 to 900.2 and anchor 40 to 80 give left 40 and width
        // 901 − 40 = 861.
        var left = (int)Math.Floor(Math.Min(b.X, anchor.X));
        var top = (int)Math.Floor(Math.Min(b.Y, anchor.Y));
        var width = (int)Math.Ceiling(Math.Max(b.Right, anchor.Right)) - left;
        var height = (int)Math.Ceiling(Math.Max(b.Bottom, anchor.Bottom)) - top;
        // Empty rectangles and rectangles whose pixel area exceeds the fixed cap produce no plan.
        if (width <= 0 || height <= 0 || (long)width * height > 33_554_432L) return null;
        var surface = Surface();
        // The surface is resized while offscreen before its transform is read.
        SetWindowPos(surface.Handle, -1, -32000, -32000, width, height, 0x0210);
        var target = surface.CompositionTarget;
        if (target == null) return null;
        var transform = target.TransformFromDevice;
        // Turns screen pixels into surface-local units. Example: with a left of 100 and an M11 of
        // 2/3, an X of 130 becomes 20.
        FlightRect Local(FlightRect r) => new((r.X - left) * transform.M11, (r.Y - top) * transform.M22,
            r.Width * transform.M11, r.Height * transform.M22);
        var view = new FlightView(snapshot.Image, style, Local(b), Local(anchor));
        // Seeking to 0 makes the first frame shown the correct start pose.
        view.Seek(restoring, 0);
        surface.RootVisual = view;
        view.UpdateLayout();
        // Lets the lane work through its queue down to Render priority, so the view is rendered
        // before anything moves on screen.
        Dispatcher.CurrentDispatcher.Invoke(() => { }, DispatcherPriority.Render);
        return new Staged(snapshot, anchor, style, view, left, top, width, height);
    }

    internal static void Prepare(WindowCapture.Snapshot snapshot, FlightRect anchor, MinimizeStyle style)
    {
        if (!MinimizePolicy.Custom(style)) return;
        // Background priority keeps this behind flights and covers. It skips work when busy or
        // when an identical plan already exists.
        Warm().BeginInvoke(DispatcherPriority.Background, () =>
        {
            if (flying || covering != null || staged is { } f && f.Shot == snapshot && f.Anchor == anchor && f.Style == style) return;
            try { staged = Stage(snapshot, anchor, style, false); }
            catch (Exception ex) { staged = null; Paths.Log("Window animation: " + ex.Message); }
        });
    }

    /// <summary>
    /// Answers only message 0x0084, marking it handled and returning -1. Every other message passes
    /// through unhandled.
    /// </summary>
    static nint HitTest(nint hwnd, int message, nint wp, nint lp, ref bool handled)
    {
        if (message != 0x0084) return 0;
        handled = true;
        return -1;
    }

}
