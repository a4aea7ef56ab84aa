/*
 * Stand-in for ManagedShell's ExplorerHelper: reads the Windows taskbar's app bar state and hides
 * or shows the Windows taskbars (the primary Shell_TrayWnd and every Shell_SecondaryTrayWnd).
 * Hiding also sets the taskbar to auto-hide, so it stops reserving its strip of the work area;
 * the caller keeps the state GetTaskbarState returned and writes it back itself.
 */
using System.Runtime.InteropServices;
using ManagedShell.Common.Enums;

namespace ManagedShell.AppBar;

public sealed class ExplorerHelper
{
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern nint FindWindowEx(nint parent, nint after, string cls, string? title);
    [DllImport("user32.dll")] static extern bool ShowWindow(nint hwnd, int cmd);

    bool hidden;

    public AppBarState GetTaskbarState()
    {
        var data = AppBarManager.Data(Tray());
        return (AppBarState)(int)AppBarManager.Message(AppBarManager.ABM_GETSTATE, ref data);
    }

    public bool HideExplorerTaskbar
    {
        get => hidden;
        set
        {
            hidden = value;
            if (value)
            {
                var data = AppBarManager.Data(Tray());
                data.lParam = (int)AppBarState.AutoHide;
                AppBarManager.Message(AppBarManager.ABM_SETSTATE, ref data);
            }
            foreach (var bar in Taskbars()) ShowWindow(bar, value ? 0 : 5);	// SW_HIDE, SW_SHOW
        }
    }

    static nint Tray() => FindWindowEx(0, 0, "Shell_TrayWnd", null);

    static IEnumerable<nint> Taskbars()
    {
        if (Tray() is var tray and not 0) yield return tray;
        for (var h = FindWindowEx(0, 0, "Shell_SecondaryTrayWnd", null); h != 0; h = FindWindowEx(0, h, "Shell_SecondaryTrayWnd", null))
            yield return h;
    }
}
