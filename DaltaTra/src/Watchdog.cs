/*
 * Runs the watchdog for one shell process ID. It returns at once unless the shell's mutex and
 * ready event can both be opened, and otherwise blocks until the shell exits. A background thread
 * owns the recovery hotkey and its message loop, and shares the shell process handle and its own
 * thread ID with the main thread. After the exit, window effects are recovered every time, but the
 * taskbar is restored only when the clean-exit marker is absent. The main thread then posts a quit
 * to the hotkey thread and waits briefly for it to finish.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace DaltaTra;

/// <summary>
/// The recovery watchdog, running as a separate process. It opens the shell's
/// global mutex and ready event by name and waits for the shell to exit. Then
/// it undoes the shell's window effects and, after an unclean exit, restores
/// Explorer's taskbar.
/// </summary>
internal static class Watchdog
{
    internal const string InstanceName = "FemmeSeltabex.Shell";

    private const int HotkeyRecoveryId = 1;
    private const uint ModAlt = 0x0001;
    private const uint ModControl = 0x0002;
    private const uint ModShift = 0x0004;
    private const uint ModNoRepeat = 0x4000;
    private const uint VkEnd = 0x23;

    /// <summary>The ready event's name for a given shell instance.</summary>
    internal static string ReadyName(int pid) => $"{InstanceName}.Ready.{pid}";

    public static void Run(int pid)
    {
        // The shell owns this mutex for its whole stretch, so a failed open
        // means there's nothing left to watch.
        if (!Mutex.TryOpenExisting(InstanceName, out Mutex? shellMutex)) return;
        using (shellMutex)
        {
            // The shell creates this event just before spawning us; if it's
            // missing there's nothing to rendezvous with.
            if (!EventWaitHandle.TryOpenExisting(ReadyName(pid), out EventWaitHandle? ready)) return;
            using (ready)
            {
                Process shell;
                try { shell = Process.GetProcessById(pid); }
                catch (ArgumentException)
                {
                    // The shell already exited; normally its own recovery
                    // ran first, but if it died mid-change (kill -9) its
                    // timing log still names the effects to undo.
                    WindowAnimationSystem.Recover(Paths.Data, Paths.Log);
                    Restore();
                    return;
                }
                using (shell)
                {
                    // The hotkey thread writes this and the main thread reads it. It stays 0 if
                    // the hotkey thread has not run yet, and in that case no quit message is
                    // posted.
                    uint hotkeyThreadId = 0;

                    // The recovery hotkey: while the shell hangs,
                    // Ctrl+Alt+Shift+End from this independent thread kills it.
                    var hotkeyThread = new Thread(() =>
                    {
                        hotkeyThreadId = Native.GetCurrentThreadId();
                        if (!Native.RegisterHotKey(
                                IntPtr.Zero, HotkeyRecoveryId,
                                ModControl | ModAlt | ModShift | ModNoRepeat, VkEnd))
                        {
                            Paths.Log("watchdog: recovery hotkey unavailable");
                            return;
                        }
                        // This is set only after registration succeeds, so if the hotkey is
                        // unavailable this process never signals the event.
                        ready.Set(); // tell the shell WM_HOTKEY is a real delivery channel
                        // GetMessage returns 0 for WM_QUIT and -1 on error, so the loop ends in
                        // either case.
                        while (Native.GetMessage(out Native.MSG msg, IntPtr.Zero, 0, 0) > 0)
                        {
                            if (msg.message == Native.WM_HOTKEY)
                            {
                                Paths.Log("watchdog: recovery hotkey, killing shell");
                                // Kill failures, such as the shell having already exited, are
                                // ignored, and the loop keeps listening.
                                try { shell.Kill(); }
                                catch { }
                            }
                        }
                        Native.UnregisterHotKey(IntPtr.Zero, HotkeyRecoveryId);
                    }) { IsBackground = true };
                    hotkeyThread.Start();

                    shell.WaitForExit();
                    // This runs after every exit, clean or not, and before the marker check.
                    WindowAnimationSystem.Recover(Paths.Data, Paths.Log);
                    bool clean = File.Exists(Paths.CleanExitMarker);
                    Paths.Log($"watchdog: shell exited (clean={clean})");
                    if (!clean) Restore();

                    // Wake the hotkey thread's blocking GetMessage so it can
                    // unregister and exit before this process ends.
                    if (hotkeyThreadId != 0)
                        Native.PostThreadMessage(hotkeyThreadId, Native.WM_QUIT, IntPtr.Zero, IntPtr.Zero);
                    // The wait is capped at one second. The thread is a background thread, so it
                    // cannot keep the process alive if it is still blocked.
                    hotkeyThread.Join(1000);
                }
            }
        }
    }

    private static void Restore()
    {
        // This stays null when the state file is missing, unreadable or not an integer, for
        // example "abc".
        int? saved = null;
        try
        {
            if (int.TryParse(File.ReadAllText(Paths.TaskbarStateFile), out int v)) saved = v;
        }
        catch { }

        bool ok = false;
        // Three attempts with a 500 ms pause after each take about 1.5 seconds, and ok reflects
        // only the last attempt.
        for (int i = 0; i < 3; i++)
        {
            // Explorer's shell UI (taskbar plus attached explorer windows)
            // appears a beat after the shell goes away; restore a few times.
            ok = Native.RestoreExplorerTaskbar(saved);
            Thread.Sleep(500);
        }
        Paths.Log(ok ? "watchdog: restored Explorer taskbar" : "watchdog: Explorer taskbar still unavailable");
    }
}
