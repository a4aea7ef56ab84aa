/*
 * Starts ZalsaVex.exe in the mode its arguments name: the setup window with none, the restore window
 * of a handed-off setup with --uninstall, the Night Watch widget with --widget, the shell's update
 * and rollback helpers with --update or --rollback <home> <pid>, and the scene shots with
 * --shot <dir>. Any other arguments exit with code 2, as the shell does.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;

namespace ZalsaVex;

internal static class Program
{
    [STAThread]
    internal static int Main(string[] args)
    {
        switch (args)
        {
            case []:
                return Wizard(restore: false);
            case ["--uninstall"]:
                // Started with no working directory, this copy has the installed setup's: the install
                // folder its shortcut names. Windows cannot remove a process's current folder, so the
                // restore, and the cleanup script that inherits it, work from the temporary folder.
                Environment.CurrentDirectory = Path.GetTempPath();
                // The setup that handed off may still be running from the folder being removed, so
                // its exit is awaited, for 30 seconds at most.
                if (int.TryParse(Environment.GetEnvironmentVariable("SELTABEX_PREVIOUS_UI"), out var previous))
                    try { using var ui = Process.GetProcessById(previous); ui.WaitForExit(30000); }
                    catch (ArgumentException) { }
                var code = Wizard(restore: true);
                FinishRestore();
                return code;
            case ["--widget"]:
                return Widget();
            // The update helper runs from the downloaded kit, whose Assets Update.Run reads through
            // Package; the rollback helper runs from a copy without Assets and never touches them.
            case ["--update", var home, var pid] when int.TryParse(pid, out var id):
                return Update.Run(home, id);
            case ["--rollback", var home, var pid] when int.TryParse(pid, out var id):
                return Update.Rollback(home, id);
            case ["--shot", var directory] when !string.IsNullOrWhiteSpace(directory):
                return Shoot(directory);
            default:
                return 2;
        }
    }

    private static int Widget()
    {
        // Salon refuses a restore while this mutex exists; a second widget leaves quietly.
        using var widget = new Mutex(false, @"Local\SeltabexMidnightWidget", out var created);
        return created ? new Application().Run(new NightWatch()) : 0;
    }

    /// <summary>Renders every scene to PNG files in the directory, with no window.</summary>
    private static int Shoot(string directory)
    {
        new Salon(null!).Shoot(directory);
        return 0;
    }

    /// <summary>
    /// One window sized to the wizard's 1060×680 page and centred, run until it closes. It stays
    /// within the work area, where Salon scales the page down to 0.85 and scrolls past that.
    /// </summary>
    private static int Wizard(bool restore)
    {
        var app = new Application();
        var window = new Window
        {
            Title = "Seltabex Bell Setup", SizeToContent = SizeToContent.WidthAndHeight,
            MaxWidth = SystemParameters.WorkArea.Width, MaxHeight = SystemParameters.WorkArea.Height,
            WindowStartupLocation = WindowStartupLocation.CenterScreen, Background = Studio.Ink("170F1C"),
        };
        _ = new Salon(window, restore);
        return app.Run(window);
    }

    /// <summary>
    /// A handed-off restore runs from a temporary copy that lists its files in copies.txt. The kit's
    /// finish-restore.ps1 deletes that copy once this process has exited.
    /// </summary>
    private static void FinishRestore()
    {
        var folder = AppContext.BaseDirectory;
        var script = Path.Combine(folder, "finish-restore.ps1");
        if (!File.Exists(Path.Combine(folder, "copies.txt")) || !File.Exists(script)) return;
        try
        {
            Process.Start(new ProcessStartInfo("powershell.exe")
            {
                UseShellExecute = false, CreateNoWindow = true,
                ArgumentList = { "-NoProfile", "-ExecutionPolicy", "Bypass", "-File", script, Environment.ProcessId.ToString() },
            });
        }
        catch (Win32Exception) { /* the copy stays in the temporary folder */ }
    }
}
