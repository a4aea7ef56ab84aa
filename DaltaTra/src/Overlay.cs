/*
 * Helpers for windows that sit over other apps. One adds extended styles so a window never
 * activates, stays off the taskbar and lets clicks through. The other gives the height a
 * bottom-anchored window should end above.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace DaltaTra;

/// <summary>
/// Passive windows: on screen, click-through and off the taskbar, and
/// never take the keyboard from whatever the pilot is using.
/// </summary>
static class Overlay
{
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")] private static extern nint GetWindowLongPtr(nint hwnd, int index);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")] private static extern nint SetWindowLongPtr(nint hwnd, int index, nint style);

    public static void Passive(Window window)
    {
        nint hwnd = new WindowInteropHelper(window).Handle;
        // Needs a real handle, so call it once the window's source exists; ORing keeps the styles
        // already set.
        SetWindowLongPtr(hwnd, -20 /*GWL_EXSTYLE*/, GetWindowLongPtr(hwnd, -20 /*GWL_EXSTYLE*/) | 0x08000000 /*WS_EX_NOACTIVATE*/ | 0x80 /*WS_EX_TOOLWINDOW*/ | 0x20 /*WS_EX_TRANSPARENT*/);
    }

    /// <summary>Top of the taskbar, for a window sitting at the bottom of the screen.</summary>
    public static double Bottom(App app)
        => SystemParameters.PrimaryScreenHeight - (app.Settings.Mode == "dock" ? 84 : 52) - 14;
}
