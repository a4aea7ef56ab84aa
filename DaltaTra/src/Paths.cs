/*
 * Chooses the shell's data folder once and builds each file path from it. Log appends timestamped
 * lines there, or writes to standard error in preview mode.
 */
using System.IO;

namespace DaltaTra;

internal static class Paths {
    public static bool Preview { get; set; }

    /// <summary>Data folder. When midnight.json sits beside the executable, everything is kept in the
    /// State subfolder there; otherwise it goes to FemmeSeltabex under %LocalAppData%.</summary>
    public static readonly bool Midnight = File.Exists(Path.Combine(AppContext.BaseDirectory, "midnight.json"));

    /// <summary>
    /// Static initializers run in textual order, so Midnight is already set when this is evaluated.
    /// </summary>
    public static readonly string Data = Midnight
        ? Path.Combine(AppContext.BaseDirectory, "State")
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FemmeSeltabex");
    public static string Settings => Path.Combine(Data, "settings.json");
    public static string TaskbarStateFile => Path.Combine(Data, "taskbar-state.txt");
    public static string CleanExitMarker => Path.Combine(Data, "clean-exit");

    public static string LogFile => Path.Combine(Data, "shell.log");
    private static readonly object logLock = new();

    public static void Log(string msg) {
        if (Preview) {
            Console.Error.WriteLine(msg);
            return;
        }
        // Every failure is swallowed, so logging never throws into its caller.
        try {
            // Serialises writers in this process so the size check and the append do not
            // interleave.
            lock (logLock) {
                Directory.CreateDirectory(Data);
                var file = new FileInfo(LogFile);
                // Once the log passes 1,000,000 bytes, the whole file is removed and logging
                // starts afresh.
                if (file.Exists && file.Length > 1_000_000) file.Delete(); // crude size cap
                File.AppendAllText(LogFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{Environment.ProcessId}] {msg}\r\n");
            }
        } catch { }
    }
}
