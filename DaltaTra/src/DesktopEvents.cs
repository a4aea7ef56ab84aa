/*
 * Watches the desktop for the things the pet reacts to, as the settings hint lists them: a
 * download finishing (a browser's temporary file renamed to its final name in the Downloads
 * folder), a USB drive arriving, the battery running low, a new screenshot in the Screenshots
 * folder, the Recycle Bin being emptied, and an application crash in the Application event log.
 * Device and power broadcasts reach only top-level windows, so Attach hooks the pet's window for
 * them. Everything else arrives on worker threads; Raise hands each event on as it is, raising
 * Seen on the pet's dispatcher, and nothing is raised before Attach or after Dispose.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;

namespace DaltaTra;

/// <summary>
/// Desktop happenings for the pet to notice: Seen(kind, detail) with kind one of download, usb,
/// battery, screenshot, recycle and crash.
/// </summary>
internal sealed class DesktopEvents : IDisposable
{
    private const int WM_DEVICECHANGE = 0x0219, DBT_DEVICEARRIVAL = 0x8000, DBT_DEVTYP_VOLUME = 2, DBTF_NET = 2;
    private const int WM_POWERBROADCAST = 0x0218, PBT_APMPOWERSTATUSCHANGE = 0x000A;
    /// <summary>At or below this charge, running on battery, she mentions it once.</summary>
    internal const int LowPercent = 15;

    private readonly List<FileSystemWatcher> folders = new();
    private readonly EventLog? log;
    private readonly Timer recycle;
    private long binItems = -1;
    private bool batteryWarned, disposed;
    private HwndSource? source;
    private Dispatcher? dispatcher;

    internal event Action<string, string>? Seen;

    internal DesktopEvents()
    {
        Watch(KnownFolder(Downloads, Environment.SpecialFolder.UserProfile, "Downloads"), "*", download: true);
        Watch(KnownFolder(Screenshots, Environment.SpecialFolder.MyPictures, "Screenshots"), "*.png", download: false);
        try
        {
            log = new EventLog("Application");
            log.EntryWritten += (_, e) => Crashed(e.Entry);
            log.EnableRaisingEvents = true;
        }
        catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception or System.Security.SecurityException)
        {
            Paths.Log("desktop events, event log: " + e.Message);
            log?.Dispose();
            log = null;
        }
        // The Recycle Bin raises nothing by itself, so its item count is sampled.
        recycle = new Timer(_ => CheckBin(), null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(10));
    }

    /// <summary>
    /// Hooks the pet's window for device and power broadcasts, and raises Seen on its thread from
    /// now on.
    /// </summary>
    internal void Attach(Window pet)
    {
        if (disposed) return;
        dispatcher = pet.Dispatcher;
        source = HwndSource.FromHwnd(new WindowInteropHelper(pet).EnsureHandle());
        source?.AddHook(Message);
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        source?.RemoveHook(Message);
        source = null;
        recycle.Dispose();
        foreach (var w in folders) w.Dispose();
        folders.Clear();
        log?.Dispose();
    }

    private void Watch(string? folder, string filter, bool download)
    {
        if (folder == null || !Directory.Exists(folder)) return;
        try
        {
            var w = new FileSystemWatcher(folder, filter) { NotifyFilter = NotifyFilters.FileName };
            if (download)
                w.Renamed += (_, e) => { if (DownloadDone(e.OldName, e.Name)) Raise("download", e.Name!); };
            else
                w.Created += (_, e) => Raise("screenshot", e.Name ?? "");
            w.Error += (_, e) => Paths.Log("desktop events, " + folder + ": " + e.GetException().Message);
            w.EnableRaisingEvents = true;
            folders.Add(w);
        }
        catch (Exception e) when (e is IOException or ArgumentException or UnauthorizedAccessException)
        {
            Paths.Log("desktop events, " + folder + ": " + e.Message);
        }
    }

    /// <summary>File endings browsers give a download until it is complete.</summary>
    private static readonly string[] Partial = { ".crdownload", ".part", ".partial", ".download", ".opdownload", ".tmp" };

    private static bool IsPartial(string? name) =>
        string.IsNullOrEmpty(name) || Partial.Any(p => name.EndsWith(p, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A download is done when a browser renames its partial file to the final name; renaming one
    /// finished file to another is only tidying up.
    /// </summary>
    internal static bool DownloadDone(string? oldName, string? newName) => IsPartial(oldName) && !IsPartial(newName);

    private void Crashed(EventLogEntry entry)
    {
        // Event 1000 from "Application Error" is Windows recording an application crash; its first
        // insertion string names the program.
        if (entry.Source != "Application Error" || (entry.InstanceId & 0xFFFF) != 1000) return;
        var app = entry.ReplacementStrings is { Length: > 0 } s ? s[0] : "An app";
        Raise("crash", app);
    }

    private void CheckBin()
    {
        var info = new SHQUERYRBINFO { cbSize = Marshal.SizeOf<SHQUERYRBINFO>() };
        if (SHQueryRecycleBinW(null, ref info) != 0) return;
        var before = Interlocked.Exchange(ref binItems, info.i64NumItems);
        if (before > 0 && info.i64NumItems == 0) Raise("recycle", "emptied");
    }

    private IntPtr Message(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WM_DEVICECHANGE && wParam.ToInt64() == DBT_DEVICEARRIVAL && lParam != IntPtr.Zero
            && Marshal.ReadInt32(lParam, 4) == DBT_DEVTYP_VOLUME)
        {
            var volume = Marshal.PtrToStructure<DEV_BROADCAST_VOLUME>(lParam);
            // Network drives mapped in the session come this way too; only local drives count.
            if ((volume.dbcv_flags & DBTF_NET) == 0 && Drives(volume.dbcv_unitmask) is { Length: > 0 } drives)
                Raise("usb", drives);
        }
        else if (msg == WM_POWERBROADCAST && wParam.ToInt64() == PBT_APMPOWERSTATUSCHANGE && GetSystemPowerStatus(out var power))
        {
            bool low = LowBattery(power.ACLineStatus, power.BatteryLifePercent);
            // Once per discharge: the warning comes back only after charging or climbing above the mark.
            if (low && !batteryWarned) Raise("battery", power.BatteryLifePercent + "%");
            batteryWarned = low;
        }
        return IntPtr.Zero;
    }

    /// <summary>The drive letters a volume mask names, bit 0 being A: "E:" or "E: F:".</summary>
    internal static string Drives(uint mask) =>
        string.Join(" ", Enumerable.Range(0, 26).Where(i => (mask & (1u << i)) != 0).Select(i => (char)('A' + i) + ":"));

    /// <summary>
    /// Running on battery (AC status 0) with a known charge at or below LowPercent; 255 means the
    /// charge is unknown.
    /// </summary>
    internal static bool LowBattery(byte acLine, byte percent) => acLine == 0 && percent != 255 && percent <= LowPercent;

    /// <summary>Posts the event to the pet's thread; before Attach and after Dispose it is dropped.</summary>
    private void Raise(string kind, string detail) =>
        dispatcher?.BeginInvoke(() =>
        {
            if (!disposed) Seen?.Invoke(kind, detail);
        });

    private static readonly Guid Downloads = new("374DE290-123F-4565-9164-39C4925E467B");
    private static readonly Guid Screenshots = new("B7BEDE81-DF94-4682-A7D8-57A52620B86F");

    /// <summary>The shell's known folder, or the usual place under the fallback folder.</summary>
    private static string? KnownFolder(Guid id, Environment.SpecialFolder fallback, string name)
    {
        if (SHGetKnownFolderPath(id, 0, IntPtr.Zero, out var path) == 0)
            try { return Marshal.PtrToStringUni(path); } finally { Marshal.FreeCoTaskMem(path); }
        var parent = Environment.GetFolderPath(fallback);
        return parent.Length == 0 ? null : Path.Combine(parent, name);
    }

    [DllImport("shell32.dll")]
    private static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid id, uint flags, IntPtr token, out IntPtr path);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHQueryRecycleBinW(string? root, ref SHQUERYRBINFO info);

    [DllImport("kernel32.dll")]
    private static extern bool GetSystemPowerStatus(out SYSTEM_POWER_STATUS status);

    /// <summary>Laid out with natural alignment, as shellapi.h has it for a 64-bit process.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SHQUERYRBINFO
    {
        public int cbSize;
        public long i64Size;
        public long i64NumItems;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SYSTEM_POWER_STATUS
    {
        public byte ACLineStatus;
        public byte BatteryFlag;
        public byte BatteryLifePercent;
        public byte SystemStatusFlag;
        public int BatteryLifeTime;
        public int BatteryFullLifeTime;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct DEV_BROADCAST_VOLUME
    {
        public int dbcv_size;
        public int dbcv_devicetype;
        public int dbcv_reserved;
        public uint dbcv_unitmask;
        public ushort dbcv_flags;
    }
}
