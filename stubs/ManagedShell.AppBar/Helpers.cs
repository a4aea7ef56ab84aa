/*
 * Stand-in for ManagedShell's Common.Helpers: the window, mouse and shell helpers the shell calls,
 * each one plain Win32 call (or one DWM call) on the window it is given.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace ManagedShell.Common.Helpers;

public static class WindowHelper
{
    [DllImport("user32.dll")] static extern int GetWindowLong(nint hwnd, int index);
    [DllImport("user32.dll")] static extern int SetWindowLong(nint hwnd, int index, int value);
    [DllImport("user32.dll")] static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int cx, int cy, uint flags);
    [DllImport("dwmapi.dll")] static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);
    /// <summary>Aero Peek's live preview; exported by ordinal only.</summary>
    [DllImport("dwmapi.dll", EntryPoint = "#113")] static extern int DwmpActivateLivePreview(int peekOn, nint peekWindow, nint topmostWindow, uint peekType, nint reserved);

    const int GWL_EXSTYLE = -20, WS_EX_TOOLWINDOW = 0x80, WS_EX_APPWINDOW = 0x40000, DWMWA_EXCLUDED_FROM_PEEK = 12;
    const uint SWP_NOSIZE = 0x1, SWP_NOMOVE = 0x2, SWP_NOACTIVATE = 0x10, SWP_SHOWWINDOW = 0x40;

    /// <summary>Makes the window a tool window, which Alt+Tab and the taskbars leave out.</summary>
    public static void HideWindowFromTasks(nint hwnd) =>
        SetWindowLong(hwnd, GWL_EXSTYLE, (GetWindowLong(hwnd, GWL_EXSTYLE) | WS_EX_TOOLWINDOW) & ~WS_EX_APPWINDOW);

    /// <summary>Keeps the window visible while Aero Peek fades everything else.</summary>
    public static void ExcludeWindowFromPeek(nint hwnd)
    {
        int on = 1;
        DwmSetWindowAttribute(hwnd, DWMWA_EXCLUDED_FROM_PEEK, ref on, sizeof(int));
    }

    /// <summary>Shows only the target window (and the owner above it) while show is true; false ends the peek.</summary>
    public static void PeekWindow(bool show, nint target, nint owner) =>
        DwmpActivateLivePreview(show ? 1 : 0, target, owner, 3, 0);

    public static void ShowWindowTopMost(nint hwnd) =>
        SetWindowPos(hwnd, -1, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE | SWP_SHOWWINDOW);

    public static void ShowWindowBottomMost(nint hwnd) =>
        SetWindowPos(hwnd, 1, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE | SWP_SHOWWINDOW);
}

public static class MouseHelper
{
    [DllImport("user32.dll")] static extern bool GetCursorPos(out Point point);
    [StructLayout(LayoutKind.Sequential)] struct Point { public int X, Y; }

    /// <summary>The cursor's screen position packed as a mouse message parameter: x in the low word, y in the high word.</summary>
    public static uint GetCursorPositionParam()
    {
        GetCursorPos(out var p);
        return (uint)(p.X & 0xFFFF) | (uint)(p.Y & 0xFFFF) << 16;
    }
}

public static class ShellHelper
{
    [DllImport("user32.dll")] static extern bool ExitWindowsEx(uint flags, uint reason);

    public static void StartTaskManager() => Start("taskmgr.exe");
    public static void ShowNotificationCenter() => Start("ms-actioncenter:");
    /// <summary>EWX_LOGOFF: ends the session and signs the user out.</summary>
    public static void Logoff() => ExitWindowsEx(0, 0);

    static void Start(string target)
    {
        try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true })?.Dispose(); }
        catch (Exception ex) { Trace.WriteLine(target + ": " + ex.Message); }
    }
}
