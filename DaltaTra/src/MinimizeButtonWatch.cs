/*
 * A low-level mouse hook runs on its own background thread, and its callback only copies the
 * cursor point and queues Down or Up on the dispatcher of the thread that built the watch. Down
 * resolves the root window under the cursor and asks it for a hit-test code; on the minimize
 * button it records that window and calls pressed. The next Up calls released for that same window
 * and clears it, so each press gets at most one release. Dispose ends the hook thread's message
 * loop, which removes the hook.
 */
using System.Runtime.InteropServices;
using System.Windows.Threading;

namespace DaltaTra;

// Watches left clicks system-wide and reports presses and releases on other
// windows' minimize buttons, found by asking the window under the cursor
// for its hit-test code.
internal sealed class MinimizeButtonWatch : IDisposable
{
    const int WH_MOUSE_LL = 14, WM_LBUTTONDOWN = 0x0201, WM_LBUTTONUP = 0x0202,
        WM_NCHITTEST = 0x0084, HTMINBUTTON = 8;

    [StructLayout(LayoutKind.Sequential)] struct POINT { public int X, Y; }
    /// <summary>
    /// Matches the low-level mouse hook's data; only pt is read.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] struct MSLLHOOKSTRUCT { public POINT pt; public uint data, flags, time; public nint extra; }
    [StructLayout(LayoutKind.Sequential)] struct MSG { public nint hwnd; public uint message; public nint w, l; public uint time; public int x, y; }

    delegate nint Proc(int code, nint w, nint l);
    [DllImport("user32.dll")] static extern nint SetWindowsHookEx(int id, Proc fn, nint mod, uint tid);
    [DllImport("user32.dll")] static extern bool UnhookWindowsHookEx(nint h);
    [DllImport("user32.dll")] static extern nint CallNextHookEx(nint h, int code, nint w, nint l);
    [DllImport("user32.dll")] static extern int GetMessage(out MSG m, nint h, uint min, uint max);
    [DllImport("user32.dll")] static extern bool PostThreadMessage(uint tid, uint msg, nint w, nint l);
    [DllImport("kernel32.dll")] static extern uint GetCurrentThreadId();
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] static extern nint GetModuleHandle(string? name);
    [DllImport("user32.dll")] static extern nint WindowFromPoint(POINT p);
    [DllImport("user32.dll")] static extern nint GetAncestor(nint hwnd, uint flags);
    [DllImport("user32.dll")] static extern nint SendMessageTimeout(nint hwnd, int msg, nint w, nint l, uint flags, uint timeout, out nint result);

    /// <summary>
    /// The delegate is kept in a field so it is not collected while native code still holds it.
    /// </summary>
    readonly Proc proc; readonly Dispatcher ui;
    readonly Action<nint> pressed, released;
    nint hook, lastPressed;
    uint threadId;

    internal MinimizeButtonWatch(Action<nint> pressed, Action<nint> released)
    {
        this.pressed = pressed; this.released = released;
        // Captured on the constructing thread, so pressed, released and all probing run there.
        ui = Dispatcher.CurrentDispatcher;
        proc = Callback;
        using var started = new ManualResetEventSlim();
        new Thread(() =>
        {
            // The hook needs a message loop on the installing thread; the
            // WM_QUIT that Dispose posts ends it and removes the hook.
            threadId = GetCurrentThreadId();
            hook = SetWindowsHookEx(WH_MOUSE_LL, proc, GetModuleHandle(null), 0);
            started.Set();
            // GetMessage returns 0 on WM_QUIT and -1 on error; both end the loop.
            while (GetMessage(out _, 0, 0, 0) > 0) { }
            if (hook != 0) UnhookWindowsHookEx(hook);
        }) { IsBackground = true, Priority = ThreadPriority.Highest, Name = "Minimize button watch" }.Start();
        // Waits at most two seconds; the log reflects whether the hook was installed by then.
        started.Wait(2000);
        if (hook == 0) Paths.Log("minimize button watch unavailable");
    }

    nint Callback(int code, nint w, nint l)
    {
        // Negative codes must be passed on untouched, and the work is queued so the hook returns
        // quickly and does not hold up system input.
        if (code >= 0 && ((int)w == WM_LBUTTONDOWN || (int)w == WM_LBUTTONUP))
        {
            POINT at = Marshal.PtrToStructure<MSLLHOOKSTRUCT>(l).pt;
            bool down = (int)w == WM_LBUTTONDOWN;
            ui.BeginInvoke(DispatcherPriority.Send, new Action(() =>
                (down ? (Action<POINT>)Down : Up).Invoke(at)));
        }
        return CallNextHookEx(hook, code, w, l);
    }

    void Down(POINT at)
    {
        // Clearing first means a press anywhere else drops any earlier recorded press.
        lastPressed = 0;
        // Flag 2 (GA_ROOT) climbs from the clicked child to its top-level window.
        nint window = GetAncestor(WindowFromPoint(at), 2);
        if (window == 0) return;
        // A short probe that gives up on hung windows.
        nint lparam = (at.Y << 16) | (at.X & 0xFFFF);
        // Flags 2|32 abort on hung or exiting windows, with a 30 ms limit; a zero return means no
        // answer and no press.
        if (SendMessageTimeout(window, WM_NCHITTEST, 0, lparam, 2 | 32, 30, out nint hit) != 0
            && hit == HTMINBUTTON)
        {
            lastPressed = window;
            pressed(window);
        }
    }

    void Up(POINT _)
    {
        // A release without a recorded press is ignored, and the release point is not checked.
        if (lastPressed == 0) return;
        nint window = lastPressed; lastPressed = 0;
        released(window);
    }

    public void Dispose()
    {
        // If the thread never recorded its id, nothing is posted.
        if (threadId != 0) PostThreadMessage(threadId, Native.WM_QUIT, 0, 0);
    }
}
