/*
 * Keeps shell surfaces and this process's own windows out of ManagedShell's list of fullscreen
 * apps. The desktop, the taskbars, the system's Start and task view and the shell's own stage
 * windows cover their monitor as fully as any game, and the list would otherwise pause the pet,
 * the companion and the minimize animations for them. The guard takes such entries out as soon
 * as they are added. A collection may not change while its CollectionChanged handlers are still
 * running, so the removal is posted at the highest priority; WindowTransitions reads the list
 * again from a posted call of its own and so never sees the entry.
 * Shellish answers the same question for WindowCapture, and ShellClass holds its class check.
 */
using System.Collections.Specialized;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Threading;
using ManagedShell.AppBar;

namespace DaltaTra;

internal sealed class FullscreenGuard
{
    /// <summary>
    /// The desktop (Progman, WorkerW), the taskbars, the tray overflow, and the system's own
    /// immersive surfaces: Start, search and the action centre (CoreWindow) and task view and
    /// Alt+Tab (MultitaskingViewFrame, XamlExplorerHostIslandWindow, ForegroundStaging).
    /// </summary>
    static readonly HashSet<string> ShellClasses = new(StringComparer.OrdinalIgnoreCase)
    {
        "Progman", "WorkerW", "Shell_TrayWnd", "Shell_SecondaryTrayWnd", "NotifyIconOverflowWindow",
        "TopLevelWindowForOverflowXamlIsland", "Windows.UI.Core.CoreWindow", "MultitaskingViewFrame",
        "XamlExplorerHostIslandWindow", "ForegroundStaging",
    };

    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetClassName(nint hwnd, StringBuilder name, int size);

    readonly System.Collections.ObjectModel.ObservableCollection<FullScreenApp> apps;
    readonly Dispatcher ui;

    /// <summary>Built on the UI thread, which the removals are posted to.</summary>
    internal FullscreenGuard(FullScreenHelper helper)
    {
        apps = helper.FullScreenApps;
        ui = Dispatcher.CurrentDispatcher;
        apps.CollectionChanged += (_, e) =>
        {
            if (e.Action is NotifyCollectionChangedAction.Add or NotifyCollectionChangedAction.Replace
                or NotifyCollectionChangedAction.Reset)
                ui.BeginInvoke(DispatcherPriority.Send, Sweep);
        };
        Sweep();
    }

    void Sweep()
    {
        foreach (var app in apps.Where(app => Shellish(app.Handle)).ToList()) apps.Remove(app);
    }

    /// <summary>True for shell surfaces and for this process's own windows.</summary>
    internal static bool Shellish(nint hwnd)
    {
        if (hwnd == 0) return false;
        if (WindowCapture.Process(hwnd) == (uint)Environment.ProcessId) return true;
        var name = new StringBuilder(256);
        return GetClassName(hwnd, name, name.Capacity) > 0 && ShellClass(name.ToString());
    }

    /// <summary>Whether a window class is one of the shell's own surfaces (case does not matter,
    /// as for Windows' class names).</summary>
    internal static bool ShellClass(string name) => ShellClasses.Contains(name);
}
