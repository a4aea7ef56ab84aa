/*
 * Keeps the app current through a check, download, verify and install cycle driven by three
 * dispatcher timers. CheckAsync reads the release feed, then downloads and verifies the zip. It
 * extracts the zip into a per-version folder under Updates and writes a .verified marker, and
 * readyKit then points at that folder. Apply starts that folder's setup with the install path and
 * process id and then quits. It leaves updated-from.txt behind so that the next Start can report
 * the new version or detect that nothing changed. Skip records a version in settings, so later
 * checks and pending kits ignore it.
 */
namespace DaltaTra;

using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows.Threading;

/// Updates. Nothing is forced and no verification is skipped to make detection work.
sealed class Updater
{
    public const string Feed = "https://updates.example/latest.json";

    private readonly App app;
    /// <summary>
    /// Runs a periodic check every six hours while auto-update is on.
    /// </summary>
    private readonly DispatcherTimer check = new() { Interval = TimeSpan.FromHours(6) };
    /// <summary>
    /// Polls each minute and installs only once a kit is ready, input has been idle for over ten
    /// minutes and no fullscreen app is running.
    /// </summary>
    private readonly DispatcherTimer idle = new() { Interval = TimeSpan.FromMinutes(1) };
    /// <summary>
    /// Runs the first check once, 90 seconds after start; it stops itself on tick, and CheckAsync
    /// also stops it.
    /// </summary>
    private readonly DispatcherTimer first = new() { Interval = TimeSpan.FromSeconds(90) };
    /// <summary>
    /// Holds the folder of a verified kit newer than the running version, or null; Ready and
    /// ReadyVersion derive from it.
    /// </summary>
    private string? readyKit;

    public Updater(App app)
    {
        this.app = app;
        check.Tick += async (_, _) => await CheckAsync();
        first.Tick += async (_, _) =>
        {
            first.Stop();
            await CheckAsync();
        };
        idle.Tick += (_, _) =>
        {
            if (Ready && IdleFor() > TimeSpan.FromMinutes(10) && !app.InFullscreen) AutoApply();
        };
    }

    public string Status { get; private set; } = "";
    public bool Busy { get; private set; }
    public bool Confirming { get; set; }

    public static bool Enabled => Paths.Midnight && !Paths.Preview;

    public event Action? Changed;

    public static Version Current => typeof(Updater).Assembly.GetName().Version ?? new Version(0, 0);
    public static string CurrentText => Current.ToString(3);
    public bool Ready => readyKit is not null;
    /// <summary>
    /// The folder name is the version text, so a kit folder named 2.1.0 gives "2.1.0".
    /// </summary>
    public string? ReadyVersion => readyKit is null ? null : Path.GetFileName(readyKit);
    public (string version, string notes, bool manual)? Announcement { get; private set; }

    private static string Root => Path.Combine(AppContext.BaseDirectory, "Updates");
    public static bool CanRollBack => File.Exists(Path.Combine(AppContext.BaseDirectory, "Rollback\\replaced.txt"));

    public void Start()
    {
        if (!Enabled) return;
        // Read before CleanOld, which deletes the current version's kit folder and with it the
        // NOTES.txt that this reads.
        Announcement = JustUpdated(out var failed);
        if (failed is not null)
        {
            // The marker named the version that setup tried to install, but the running version
            // never changed, so that release is skipped.
            Skip(failed);
            Say("The last update didn’t finish. Still on " + CurrentText + ". That release will be skipped.");
        }
        CleanOld();
        try { readyKit = PendingKit(); }
        catch (Exception error) { Say(UpdateNotice.Failure(error)); }
        if (!app.Settings.AutoUpdate) return;
        // A kit left from a previous session installs as soon as the dispatcher is idle; otherwise
        // the first check waits 90 seconds.
        if (Ready) app.Dispatcher.BeginInvoke(AutoApply, DispatcherPriority.ApplicationIdle); else first.Start();
        check.Start();
        idle.Start();
    }

    public void SetAuto(bool on)
    {
        app.Settings.AutoUpdate = on;
        app.Settings.Save();
        // Turning updates off also stops the pending first check; a check already under way still
        // finishes.
        if (on && Enabled) { check.Start(); idle.Start(); }
        else { first.Stop(); check.Stop(); idle.Stop(); }
        Changed?.Invoke();
    }

    private void AutoApply()
    {
        // Never interrupts a running check or an open confirmation.
        if (app.Settings.AutoUpdate && !Busy && !Confirming) Apply();
    }

    private bool Skipped(Version v) => UpdateNotice.Matches(app.Settings.SkipVersion, v);

    private void Skip(string version)
    {
        // Only parsable version text is stored and used as a folder name under Updates.
        if (!Version.TryParse(version, out _)) return;
        app.Settings.SkipVersion = version;
        app.Settings.Save();
        try
        {
            var dir = Path.Combine(Root, version);
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }
        catch { }
        // Clears readyKit even if it pointed at another version, so nothing installs until the
        // next check.
        readyKit = null;
        Paths.Log("update skipped: " + version);
    }

    private string? PendingKit()
    {
        if (!Directory.Exists(Root)) return null;
        // Picks the highest version above the current one that isn't skipped and has both setup
        // and the .verified marker. With folders 2.0.0 and 2.1.0 (no marker) and current 1.9.0, it
        // returns 2.0.0.
        return Directory.GetDirectories(Root)
            .Select(d => (dir: d, ver: Version.TryParse(Path.GetFileName(d), out var v) ? v : null))
            .Where(x => x.ver != null && x.ver > Current && !Skipped(x.ver)
                        && File.Exists(Path.Combine(x.dir, "ZalsaVex.exe"))
                        && File.Exists(Path.Combine(x.dir, ".verified")))
            .OrderByDescending(x => x.ver)
            .Select(x => x.dir)
            .FirstOrDefault();
    }

    private void CleanOld()
    {
        try
        {
            if (!Directory.Exists(Root)) return;
            foreach (var d in Directory.GetDirectories(Root))
                if (!Version.TryParse(Path.GetFileName(d), out var v) || v <= Current) Directory.Delete(d, true);
            foreach (var z in Directory.GetFiles(Root, "*.zip")) File.Delete(z);
        }
        catch (Exception error) { Paths.Log("update cleanup: " + error.Message); }
    }

    private void Say(string s)
    {
        Status = s;
        Changed?.Invoke();
    }

    /// Check, download, verify. Returns true once an update is ready to apply.
    public async Task<bool> CheckAsync(bool manual = false)
    {
        // Returns the current Ready state without checking when updates are disabled, a check is
        // running, a confirmation is open, or the call is automatic while auto-update is off; a
        // manual call bypasses only the last condition.
        if (!Enabled || Busy || Confirming || (!manual && !app.Settings.AutoUpdate)) return Ready;
        // Any check supersedes the delayed first one.
        first.Stop();
        Busy = true;
        try
        {
            Say("Checking…");
            // Redirects are refused, so the feed and the download must answer from the given URLs.
            using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
            {
                Timeout = TimeSpan.FromSeconds(20),
            };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("SeltabexMidnight/" + CurrentText);
            // The tick count makes each request URL unique.
            var json = await http.GetStringAsync(Feed + "?t=" + DateTime.UtcNow.Ticks);
            var rel = UpdateRelease.Parse(json);
            var v = rel.Version;
            // An equal or older feed version reports up to date and leaves readyKit unchanged.
            if (v <= Current) { Say("Up to date (" + CurrentText + ")"); return false; }
            if (Skipped(v)) { Say("Skipping " + v.ToString(3) + " after a rollback or failed update."); return false; }

            var dir = Path.Combine(Root, v.ToString(3));
            var marker = Path.Combine(dir, ".verified");
            // An existing kit is reused only if setup is present and the marker holds the feed's
            // sha256, compared case-insensitively.
            if (!File.Exists(marker) || !File.Exists(Path.Combine(dir, "ZalsaVex.exe"))
                || !File.ReadAllText(marker).Equals(rel.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                Say("Downloading " + v.ToString(3) + "…");
                Directory.CreateDirectory(Root);
                var zip = Path.Combine(Root, "SeltabexMidnight-" + v.ToString(3) + ".zip");
                await using (var net = await http.GetStreamAsync(rel.Url))
                await using (var file = File.Create(zip))
                    await net.CopyToAsync(file);
                bool verified;
                // The zip is reopened only after the write stream is disposed, so every written
                // byte is on disk before verification reads it.
                await using (var file = File.OpenRead(zip))
                    verified = await rel.VerifyAsync(file);
                if (!verified)
                {
                    File.Delete(zip);
                    throw new InvalidDataException("size or sha256 mismatch");
                }
                // Clears any partial or stale extraction before unpacking.
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
                await Task.Run(() => ZipFile.ExtractToDirectory(zip, dir));
                File.Delete(zip);
                if (!File.Exists(Path.Combine(dir, "ZalsaVex.exe"))) throw new InvalidDataException("missing setup");
                File.WriteAllText(Path.Combine(dir, "NOTES.txt"), rel.Notes ?? "");
                // Written last, so an interrupted extract or notes write leaves no marker and
                // PendingKit ignores the folder.
                File.WriteAllText(marker, rel.Sha256);
            }
            readyKit = dir;
            Say("");
            Paths.Log("update ready: " + v);
            return true;
        }
        catch (Exception error)
        {
            Paths.Log("update check: " + error.Message);
            Say(UpdateNotice.Failure(error));
            return false;
        }
        finally
        {
            // Always cleared, so a failed check never blocks the next one.
            Busy = false;
            Changed?.Invoke();
        }
    }

    public void Apply(bool manual = false)
    {
        if (readyKit is null) return;
        var exe = Path.Combine(readyKit, "ZalsaVex.exe");
        // The kit may have been deleted since it was found; clearing readyKit makes the next check
        // download it again.
        if (!File.Exists(exe))
        {
            readyKit = null;
            Say("The download is missing. Check again to download it.");
            return;
        }
        try
        {
            // The marker lines are the running version, the target version, and "manual" if the
            // user started the install, for example "1.4.2", "1.5.0", "manual"; JustUpdated reads
            // them on the next start.
            File.WriteAllText(Path.Combine(Paths.Data, "updated-from.txt"), CurrentText + "\n" + Path.GetFileName(readyKit) + (manual ? "\nmanual" : ""));
            // Setup receives the install folder without its trailing backslash, plus this process
            // id.
            Process.Start(new ProcessStartInfo(exe)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = readyKit,
                ArgumentList = { "--update", AppContext.BaseDirectory.TrimEnd('\\'), Environment.ProcessId.ToString() },
            });
            Paths.Log("applying update from " + readyKit);
            app.Quit();
        }
        catch (Exception error)
        {
            Paths.Log("update apply: " + error.Message);
            // Without this, the next start would read the marker as a failed update and skip the
            // release.
            try { File.Delete(Path.Combine(Paths.Data, "updated-from.txt")); }
            catch { }
            readyKit = null;
            Say("Couldn’t start setup. Seltabex is still running. Check again to retry.");
        }
    }

    public void RollBack()
    {
        if (!CanRollBack)
        {
            Say("The previous version is no longer available.");
            return;
        }
        try
        {
            // Setup and its DLLs run from a temp copy, so nothing it executes lives in the install
            // folder it is given.
            var temp = Directory.CreateTempSubdirectory("SeltabexRollback-").FullName;
            foreach (var file in Directory.GetFiles(AppContext.BaseDirectory))
                if (file.EndsWith(".dll") || Path.GetFileName(file).StartsWith("ZalsaVex.") || file.EndsWith("createdump.exe"))
                    File.Copy(file, Path.Combine(temp, Path.GetFileName(file)));
            var start = new ProcessStartInfo(Path.Combine(temp, "ZalsaVex.exe"))
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = temp,
                ArgumentList = { "--rollback", AppContext.BaseDirectory.TrimEnd('\\'), Environment.ProcessId.ToString() },
            };
            Process.Start(start);
            // Only a prepared, launched restore suppresses the bad release.
            Skip(CurrentText);
            app.Quit();
        }
        catch (Exception error)
        {
            Paths.Log("rollback: " + error.Message);
            Say("Couldn’t start rollback. Seltabex is still running. Try again later.");
        }
    }

    public static (string version, string notes, bool manual)? JustUpdated(out string? failed)
    {
        failed = null;
        var marker = Path.Combine(Paths.Data, "updated-from.txt");
        if (!File.Exists(marker)) return null;
        try
        {
            var lines = File.ReadAllLines(marker);
            // Deleted before use, so the marker is acted on only once even if the steps below
            // fail.
            File.Delete(marker);
            // A first line equal to the running version means the install didn't change it; the
            // second line names the release that failed.
            if (lines.Length != 0 && lines[0] == CurrentText)
            {
                failed = lines.Length > 1 ? lines[1] : null;
                return null;
            }
            var notesFile = Path.Combine(Root, CurrentText, "NOTES.txt");
            // Otherwise reports the now-running version with its saved notes, flagged manual when
            // the third line says so.
            return (CurrentText, File.Exists(notesFile) ? File.ReadAllText(notesFile).Trim() : "", lines.Length > 2 && lines[2] == "manual");
        }
        catch { return null; }
    }

    [DllImport("user32.dll")]
    private static extern bool GetLastInputInfo(ref LASTINPUTINFO info);

    private struct LASTINPUTINFO
    {
        public uint cbSize;
        public uint dwTime;
    }

    /// How long since the last keystroke or click anywhere in Windows.
    private static TimeSpan IdleFor()
    {
        var info = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf<LASTINPUTINFO>() };
        if (!GetLastInputInfo(ref info)) return TimeSpan.Zero;
        // The unsigned 32-bit difference stays correct across a tick-counter wrap: input at
        // 4294967000 and now at 300 gives 596 ms.
        return TimeSpan.FromMilliseconds((unchecked((uint)Environment.TickCount) - info.dwTime) & 0xFFFFFFFF);
    }
}
