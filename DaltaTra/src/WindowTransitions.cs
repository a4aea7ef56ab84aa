/*
 * Watches system window events and animates windows flying into the companion when they minimize
 * and out of it when they restore, using pictures captured before the window changes. Foreground,
 * move and hover events keep a small per-window picture cache warm through a throttled capture
 * pipeline, so a picture is usually ready by the time a minimize begins. Minimize, Activate and
 * Cover check that picture and the window's current state again after each await. A shared
 * revision counter and a cancellation source let any newer event, the minimize-end event or a
 * switch to fullscreen abandon a flight that is in progress. All state is read and written on the
 * UI dispatcher that created the instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace DaltaTra
{
    // Animates application windows minimizing into the companion and
    // restoring from it, using pictures of the windows captured ahead of time.
    sealed class WindowTransitions : IDisposable
    {
        const uint ForegroundEvent = 0x0003;
        const uint MoveSizeEnd = 0x000B;
        /// <summary>
        /// MinimizeStart and MinimizeEnd are registered as one hook range, so both reach
        /// OnWinEvent, where MinimizeEnd falls through to the default branch and cancels.
        /// </summary>
        const uint MinimizeStart = 0x0016;
        const uint MinimizeEnd = 0x0017;

        [DllImport("user32.dll")]
        static extern IntPtr SetWinEventHook(uint min, uint max, IntPtr module, WinEventProc proc,
            uint pid, uint tid, uint flags);

        [DllImport("user32.dll")]
        static extern bool UnhookWinEvent(IntPtr hook);

        /// <summary>
        /// Its parameter list must match the native callback signature, because the hook calls it
        /// through a function pointer.
        /// </summary>
        delegate void WinEventProc(IntPtr hook, uint kind, IntPtr hwnd, int objectId, int childId,
            uint thread, uint time);

        /// <summary>
        /// Passes PrepareMinimize as the first callback and a no-op as the second; it is disposed
        /// together with this instance.
        /// </summary>
        readonly MinimizeButtonWatch buttons;
        readonly Func<IntPtr, FlightRect?> findAnchor;
        readonly Func<bool> inFullscreen;
        readonly MinimizeStyle style;
        readonly System.Collections.Specialized.INotifyCollectionChanged fullscreenEvents;
        /// <summary>
        /// Fires at the offsets in warmSteps. Each interval is the difference from the previous
        /// step, so 80, 600 and 1800 become waits of 80, 520 and 1200 ms.
        /// </summary>
        readonly DispatcherTimer warm = new(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(80) };
        /// <summary>
        /// Every 5 seconds it recaptures the warmed window, but only while that window is still in
        /// the foreground.
        /// </summary>
        readonly DispatcherTimer refresh = new(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(5) };
        static readonly int[] warmSteps = { 80, 600, 1800 };
        /// <summary>
        /// Holds the last good picture per window, with the owning process id and the TickCount64
        /// at capture. Readers compare the process id so that a picture is never used for a window
        /// that now belongs to another process. The cache holds at most 8 entries.
        /// </summary>
        readonly Dictionary<IntPtr, (uint pid, WindowCapture.Snapshot shot, long at)> cache = new();
        /// <summary>
        /// Holds captures that are still running, keyed by window and process, so repeated requests
        /// share one task. GetPicture refuses a new capture while two are running.
        /// </summary>
        readonly Dictionary<(IntPtr hwnd, uint pid), Task<WindowCapture.Snapshot>> capturing = new();
        readonly Dispatcher ui = Dispatcher.CurrentDispatcher;
        /// <summary>
        /// Kept in a field so the delegate stays reachable for as long as the native hooks hold a
        /// pointer to it; a local delegate could be collected while hooks are still live.
        /// </summary>
        readonly WinEventProc callback;
        readonly IntPtr minimizeHook, foregroundHook, moveHook;
        /// <summary>
        /// Belongs to the flight currently shown. Cancel cancels it, disposes it and clears it.
        /// </summary>
        CancellationTokenSource ghost;
        IntPtr warmWindow;
        /// <summary>
        /// Cancel increments this. Async methods record it before awaiting and give up when it has
        /// changed by the time they resume.
        /// </summary>
        long revision;
        bool disposed;
        int warmStep;
        /// <summary>
        /// Set by Cover. Minimize then prefers WindowGhost.CoveringShot for this window over the
        /// cache.
        /// </summary>
        IntPtr coveredWindow;
        /// <summary>
        /// Pictures of this window are also handed to WindowGhost.Prepare when it is not in the
        /// foreground.
        /// </summary>
        IntPtr watched;

        internal WindowTransitions(MinimizeStyle style, Func<IntPtr, FlightRect?> findAnchor,
            Func<bool> inFullscreen, System.Collections.Specialized.INotifyCollectionChanged fullscreenEvents)
        {
            this.style = style;
            this.findAnchor = findAnchor;
            this.inFullscreen = inFullscreen;
            this.fullscreenEvents = fullscreenEvents;
            if (fullscreenEvents != null)
            {
                fullscreenEvents.CollectionChanged += FullscreenChanged;
            }
            // Must be assigned before the Hook calls below, because Hook passes this field to the
            // native side.
            callback = OnWinEvent;
            minimizeHook = Hook(MinimizeStart, MinimizeEnd);
            foregroundHook = Hook(ForegroundEvent, ForegroundEvent);
            moveHook = Hook(MoveSizeEnd, MoveSizeEnd);
            // Only the minimize hook is reported, since without it no minimize animation can
            // start.
            if (minimizeHook == IntPtr.Zero)
            {
                Paths.Log("Window animation: Windows event hook unavailable");
            }

            warm.Tick += (_, _) => Warm();
            WindowGhost.Warm();

            buttons = new MinimizeButtonWatch(PrepareMinimize, _ => { });
            refresh.Tick += (_, _) =>
            {
                // The disposed check matters because a tick already queued can still run after
                // Dispose stops the timer.
                if (!disposed && warmWindow != IntPtr.Zero && warmWindow == Native.GetForegroundWindow())
                {
                    PrepareMinimize(warmWindow);
                }
            };
            refresh.Start();
            // Warms the window that is already in front, so the first minimize does not wait for a
            // foreground change.
            ScheduleWarm(Native.GetForegroundWindow());
        }

        IntPtr Hook(uint first, uint last)
        {
            return SetWinEventHook(first, last, IntPtr.Zero, callback, 0, 0, 0x0002);
        }

        bool Allowed(IntPtr hwnd)
        {
            // An animation is refused while fullscreen is active, when system animation is off,
            // when there is no desktop to capture from, or when either this window or the
            // foreground window covers a monitor.
            return !disposed && !inFullscreen() && WindowAnimationSystem.CanAnimate()
                && WindowCapture.DesktopAvailable()
                && !WindowCapture.CoversMonitor(hwnd)
                && !WindowCapture.CoversMonitor(Native.GetForegroundWindow());
        }

        void OnWinEvent(IntPtr hook, uint kind, IntPtr hwnd, int objectId, int childId,
            uint thread, uint time)
        {
            // An object id and child id of zero mean the event concerns the window itself rather
            // than a child object, so events for parts of a window are ignored.
            if (hwnd == IntPtr.Zero || objectId != 0 || childId != 0 || disposed)
            {
                return;
            }
            // The hook only queues the work here; all cache, timer and revision state is then
            // touched on the UI dispatcher.
            ui.BeginInvoke(DispatcherPriority.Normal, (Action)(() =>
            {
                // Stale events are dropped, and unchecked uint subtraction keeps this correct when
                // TickCount wraps. For example, TickCount 1000 and event time 700 give an age of
                // 300, which is over 250, so the event is skipped. An event time later than
                // TickCount wraps to a huge value and is also skipped.
                if (disposed || unchecked((uint)(Environment.TickCount - (int)time)) > 250)
                {
                    return;
                }
                switch (kind)
                {
                    case ForegroundEvent or MoveSizeEnd:
                        // A window that covers a monitor cancels any running flight instead of
                        // being warmed.
                        if (WindowCapture.CoversMonitor(hwnd))
                        {
                            Cancel();
                            break;
                        }
                        ScheduleWarm(hwnd);
                        break;
                    case MinimizeStart:
                        // Records the event's own timestamp and the time it reached the dispatcher
                        // on WindowGhost before the flight starts.
                        WindowGhost.EventTick = time;
                        WindowGhost.Dispatched = unchecked((uint)Environment.TickCount);
                        Minimize(hwnd);
                        break;
                    default:
                        // MinimizeEnd lands here and stops a flight that is still running once the
                        // real minimize has finished.
                        Cancel();
                        break;
                }
            }));
        }

        void FullscreenChanged(object sender,
            System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            ui.BeginInvoke((Action)(() =>
            {
                // Changes arrive as collection events, so inFullscreen is read again on the UI
                // thread before cancelling.
                if (!disposed && inFullscreen())
                {
                    Cancel();
                }
            }));
        }

        void ScheduleWarm(IntPtr hwnd)
        {
            // Restarts the schedule from the first step. A zero handle leaves the timer stopped,
            // which ends warming.
            warm.Stop();
            warmWindow = hwnd;
            warmStep = 0;
            warm.Interval = TimeSpan.FromMilliseconds(warmSteps[0]);
            if (hwnd != IntPtr.Zero)
            {
                warm.Start();
            }
        }

        // A button can be invoked without a trusted event stream, and some
        // clients repaint their title bar a beat after the foreground event.
        void Warm()
        {
            warm.Stop();
            PrepareMinimize(warmWindow);
            // Goes on to the next step only while the same window is still in the foreground.
            // After the third capture warmStep reaches 3 and the timer stays stopped.
            if (++warmStep < warmSteps.Length && warmWindow == Native.GetForegroundWindow())
            {
                warm.Interval = TimeSpan.FromMilliseconds(warmSteps[warmStep] - warmSteps[warmStep - 1]);
                warm.Start();
            }
        }

        internal async void Cover(IntPtr hwnd)
        {
            // The window must be visible, allowed and anchored before anything is captured.
            if (disposed || hwnd == IntPtr.Zero || WindowCapture.IsIconic(hwnd)
                || !Allowed(hwnd) || findAnchor(hwnd) is null)
            {
                return;
            }
            uint pid = WindowCapture.Process(hwnd);
            // A cached picture is reused only if it belongs to the same process and is younger
            // than 1500 ms; otherwise a capture is awaited.
            WindowCapture.Snapshot shot = cache.TryGetValue(hwnd, out var cached)
                && cached.pid == pid && Environment.TickCount64 - cached.at < 1500 ? cached.shot : null;
            shot ??= await GetPicture(hwnd, pid);

            // Diagnostic logging depends only on whether the variable exists, not on its value.
            bool logging = Environment.GetEnvironmentVariable("SELTABEX_FLIGHT_LOG") != null;
            // Checked again after the await, because the window may have minimized or lost its
            // anchor while the capture ran.
            if (shot is null || disposed || WindowCapture.IsIconic(hwnd) || findAnchor(hwnd) is not FlightRect at)
            {
                if (logging)
                {
                    Paths.Log($"cover: none (picture={shot != null}, minimized already={WindowCapture.IsIconic(hwnd)})");
                }
                return;
            }
            // Remembered so that a later Minimize of this window reuses the covering picture.
            coveredWindow = hwnd;
            WindowGhost.Cover(shot, at, style);
        }

        internal void Hovered(IntPtr hwnd)
        {
            // Only the foreground window is refreshed on hover, and only when it has no picture or
            // its picture is older than 700 ms, which limits how often hovering triggers captures.
            if (hwnd != IntPtr.Zero && hwnd == Native.GetForegroundWindow()
                && (!cache.TryGetValue(hwnd, out var cached) || Environment.TickCount64 - cached.at > 700))
            {
                PrepareMinimize(hwnd);
            }
        }

        // Keeps the picture of a given window ready even while it is not in
        // the foreground.
        internal void Watch(IntPtr hwnd)
        {
            watched = hwnd;
            // Captures at once. Afterwards CaptureAsync also prepares the ghost for this window.
            PrepareMinimize(hwnd);
        }

        internal void PrepareMinimize(IntPtr hwnd)
        {
            // Minimized windows are skipped, since a picture taken then would not show the
            // window's content.
            if (!Allowed(hwnd) || findAnchor(hwnd) is null || WindowCapture.IsIconic(hwnd))
            {
                return;
            }
            uint pid = WindowCapture.Process(hwnd);
            if (pid != 0)
            {
                // The capture is not awaited; the result reaches callers through the cache and the
                // in-flight map.
                _ = GetPicture(hwnd, pid);
            }
        }

        // Captures are deduplicated per window and bounded globally, so a
        // mouse passing over title bars cannot queue an unbounded pile of
        // full-size copies behind the capture thread.
        Task<WindowCapture.Snapshot> GetPicture(IntPtr hwnd, uint pid)
        {
            var key = (hwnd, pid);
            // A second request for the same window and process gets the task that is already
            // running.
            if (capturing.TryGetValue(key, out var running))
            {
                return running;
            }
            // With two captures running, the caller gets an already completed null result instead
            // of a queued capture.
            if (capturing.Count >= 2)
            {
                return Task.FromResult<WindowCapture.Snapshot>(null);
            }
            var work = CaptureAsync(hwnd, pid);
            capturing[key] = work;
            return work;
        }

        async Task<WindowCapture.Snapshot> CaptureAsync(IntPtr hwnd, uint pid)
        {
            // Yields first so that GetPicture stores the task in capturing before any of this body
            // runs. Without it, a capture that finished synchronously would run the finally
            // block's Remove before the entry was added, and the entry would be left behind.
            await Task.Yield();
            try
            {
                // The capture runs on the thread pool. The await resumes on the UI context, so the
                // dictionaries below are only changed on that thread.
                var shot = await Task.Run(() => WindowCapture.Take(hwnd, pid));
                // A picture is thrown away if the window changed process during the capture.
                if (disposed || shot is null || WindowCapture.Process(hwnd) != pid)
                {
                    return null;
                }
                cache[hwnd] = (pid, shot, Environment.TickCount64);
                // Only the foreground or watched window has its ghost prepared ahead of time;
                // other pictures only go into the cache.
                if ((hwnd == Native.GetForegroundWindow() || hwnd == watched)
                    && findAnchor(hwnd) is FlightRect at)
                {
                    WindowGhost.Prepare(shot, at, style);
                }
                if (cache.Count > 8)
                {
                    // Removes the entry with the oldest capture time, so the cache never grows
                    // past 8 entries.
                    cache.Remove(cache.MinBy(entry => entry.Value.at).Key);
                }
                return shot;
            }
            catch (Exception error)
            {
                Paths.Log("Window capture: " + error.Message);
                return null;
            }
            finally
            {
                // Runs after success, a discarded picture or an exception alike, which frees a
                // slot for the next capture.
                capturing.Remove((hwnd, pid));
            }
        }

        async void Minimize(IntPtr hwnd)
        {
            // Cancels any earlier flight and bumps the revision, so this request is the only one
            // allowed to show a ghost.
            Cancel();
            long request = revision;
            try
            {
                if (!Allowed(hwnd) || findAnchor(hwnd) is not FlightRect at || !WindowCapture.CanCapture(hwnd))
                {
                    if (Environment.GetEnvironmentVariable("SELTABEX_FLIGHT_LOG") != null)
                    {
                        Paths.Log($"minimize skipped: allowed={Allowed(hwnd)} "
                            + $"fullscreen={inFullscreen()} front covers={WindowCapture.CoversMonitor(Native.GetForegroundWindow())} "
                            + $"self covers={WindowCapture.CoversMonitor(hwnd)} desktop={WindowCapture.DesktopAvailable()} "
                            + $"capture={WindowCapture.CanCapture(hwnd)}");
                    }
                    return;
                }
                uint pid = WindowCapture.Process(hwnd);
                if (pid == 0)
                {
                    return;
                }

                // The cached picture is taken regardless of age here; the age test comes next.
                WindowCapture.Snapshot shot = cache.TryGetValue(hwnd, out var cached)
                    && cached.pid == pid ? cached.shot : null;
                if (hwnd == coveredWindow && WindowGhost.CoveringShot is { } kept)
                {
                    shot = kept;
                    // The age is reset so that the covering picture passes the 8000 ms test below.
                    cached = (pid, kept, Environment.TickCount64);
                }
                // A missing picture, or one older than 8 seconds, triggers a capture that is
                // waited on for at most 65 ms. For example, with a 9-second-old picture and a
                // capture that takes 100 ms, the old picture is used. If the capture finishes in
                // 40 ms, the new one is used instead, unless it was refused or came back empty.
                if (shot is null || Environment.TickCount64 - cached.at > 8000)
                {
                    var capture = GetPicture(hwnd, pid);
                    if (await Task.WhenAny(capture, Task.Delay(65)) == capture)
                    {
                        shot = await capture ?? shot;
                    }
                }

                if (shot is null && Environment.GetEnvironmentVariable("SELTABEX_FLIGHT_LOG") != null)
                {
                    Paths.Log("minimize skipped: no picture");
                }
                // Everything is checked again after the await. A changed revision means a newer
                // event, such as MinimizeEnd or fullscreen, has already cancelled this request.
                if (request != revision || shot is null || WindowCapture.Process(hwnd) != pid
                    || !Allowed(hwnd) || !WindowCapture.CanCapture(hwnd)
                    || findAnchor(hwnd) is not FlightRect end)
                {
                    return;
                }
                ghost = new CancellationTokenSource();
                // The fourth argument is false here and true in Activate, the only difference
                // between the two flights set up in this class.
                WindowGhost.Show(shot, end, style, false, ghost.Token);
            }
            catch (Exception error)
            {
                Paths.Log("Window minimize: " + error.Message);
            }
        }

        // A minimized window with a kept picture flies out of the companion
        // before it is activated; a flight that stalls is cancelled.
        internal async void Activate(IntPtr hwnd, Action activate)
        {
            Cancel();
            long request = revision;
            var foreground = Native.GetForegroundWindow();
            uint pid = WindowCapture.Process(hwnd);
            try
            {
                // A flight is only shown for a minimized window whose cached picture belongs to
                // the same process; any other window goes straight to activate.
                if (WindowCapture.IsIconic(hwnd) && cache.TryGetValue(hwnd, out var cached)
                    && cached.pid == pid && Allowed(hwnd) && WindowCapture.CanCapture(hwnd)
                    && findAnchor(hwnd) is FlightRect at)
                {
                    ghost = new CancellationTokenSource();
                    var flight = WindowGhost.Show(cached.shot, at, style, true, ghost.Token, hwnd);
                    // Waits for the flight for at most 550 ms. The stalled ghost is only cancelled
                    // if no newer request has taken over in the meantime.
                    if (await Task.WhenAny(flight, Task.Delay(550)) != flight && request == revision)
                    {
                        ghost.Cancel();
                    }
                    // The caller's activate is skipped when a newer request arrived, the process
                    // changed, another window came to the front, or the window is no longer
                    // minimized.
                    if (request != revision || WindowCapture.Process(hwnd) != pid
                        || Native.GetForegroundWindow() != foreground || !WindowCapture.IsIconic(hwnd))
                    {
                        return;
                    }
                }
            }
            catch (Exception error)
            {
                Paths.Log("Window restore: " + error.Message);
            }
            // Also reached after an exception has been logged, so a failed flight still restores
            // the window.
            activate();
        }

        internal void Cancel()
        {
            // The revision is bumped before cancelling, so any async method resuming after this
            // call sees the change.
            revision++;
            ghost?.Cancel();
            ghost?.Dispose();
            ghost = null;
        }

        public void Dispose()
        {
            // Set first, so that queued dispatcher callbacks, timer ticks and capture
            // continuations that run later all return early.
            disposed = true;
            Cancel();
            warm.Stop();
            refresh.Stop();
            buttons.Dispose();
            WindowGhost.Uncover();
            cache.Clear();
            if (fullscreenEvents != null)
            {
                fullscreenEvents.CollectionChanged -= FullscreenChanged;
            }
            if (minimizeHook != IntPtr.Zero) UnhookWinEvent(minimizeHook);
            if (foregroundHook != IntPtr.Zero) UnhookWinEvent(foregroundHook);
            if (moveHook != IntPtr.Zero) UnhookWinEvent(moveHook);
        }
    }
}
