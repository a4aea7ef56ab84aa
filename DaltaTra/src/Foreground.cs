/*
 * Track installs one hook for foreground changes and seeds Last from the current foreground
 * window. Note filters each handle so that Last points at the most recent window owned by another
 * process, and this app's own windows never replace it.
 */
using System.Runtime.InteropServices;

namespace DaltaTra;

// Remembers the last foreground window that belongs to another process,
// learned from the system's foreground-change event.
internal static class Foreground
{
    public static nint Last { get; private set; }

    private delegate void WinEventProc(nint hook, uint ev, nint hwnd, int obj, int child, uint thread, uint time);
    [DllImport("user32.dll")]
    private static extern nint SetWinEventHook(uint min, uint max, nint mod, WinEventProc proc, uint pid, uint tid, uint flags);
    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint h, out uint pid);

    public static void Track()
    {
        // A second call returns early, so only one hook is ever installed.
        if (keep is not null) return;
        keep = (_, _, hwnd, _, _, _, _) => Note(hwnd);
        SetWinEventHook(0x0003, 0x0003, nint.Zero, keep, 0, 0, 0);
        Note(Native.GetForegroundWindow());
    }

    // The field keeps the hook's delegate reachable.
    private static WinEventProc? keep;

    private static void Note(nint hwnd)
    {
        if (hwnd == nint.Zero) return;
        GetWindowThreadProcessId(hwnd, out var pid);
        if (pid != (uint)Environment.ProcessId) Last = hwnd;
    }
}
