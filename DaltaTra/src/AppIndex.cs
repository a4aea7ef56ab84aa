/*
 * Builds the launchable-app list, lists settings pages and recent files, and ranks them all
 * against a search query. LoadAsync scans Start Menu shortcuts and then shell AppsFolder entries
 * on a worker thread, dropping noise names and duplicates, and publishes the sorted list to All on
 * the UI dispatcher before raising Loaded. Watch hooks both Start Menu folders so a burst of
 * shortcut changes triggers one rescan through the shared debounce timer. Search scores every
 * candidate with Score and offsets each source so apps outrank settings pages, which outrank
 * recent files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace DaltaTra;

/// <summary>Windows Start path, done properly: scan the Start Menu (uninstallers, readmes
/// and other noise filtered), watch for changes, rescan shortly after one.</summary>
internal static class AppIndex
{
    /// <summary>
    /// Replaced whole, never mutated, and only on the UI dispatcher, so UI-thread readers always
    /// see a complete, sorted list.
    /// </summary>
    public static List<AppEntry> All { get; private set; } = new();
    public static event Action? Loaded;

    /// <summary>
    /// Matches whole words only: "Uninstall Foo" is skipped, but "Helper Tool" is kept because no
    /// word boundary follows "help" there.
    /// </summary>
    private static readonly Regex Skip = new(@"\b(uninstall(er)?|readme|read me|help|release notes|licen[sc]e|documentation|manual|website|web site)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly List<FileSystemWatcher> watchers = new();
    /// <summary>
    /// Created lazily by Soon and shared by every watcher, so events from both folders feed one
    /// countdown.
    /// </summary>
    private static System.Threading.Timer? debounce;
    private static DateTime loadedAt;

    /// <summary>Installer churn arrives as a burst of events; rescan once, after 3s of quiet.</summary>
    public static void Watch()
    {
        // Makes repeat calls harmless; watchers are created once per process.
        if (watchers.Count > 0) return;
        foreach (var dir in new[] { Environment.GetFolderPath(Environment.SpecialFolder.Programs),
                                    Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms) })
        {
            if (!Directory.Exists(dir)) continue;
            try
            {
                var w = new FileSystemWatcher(dir, "*.lnk") { IncludeSubdirectories = true,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite };
                FileSystemEventHandler h = (_, _) => Soon();
                w.Created += h; w.Deleted += h; w.Changed += h;
                w.Renamed += (_, _) => Soon();
                w.EnableRaisingEvents = true;
                watchers.Add(w);
            }
            catch (Exception e) { Paths.Log($"app watch {dir}: {e.Message}"); }
        }
    }

    /// <summary>
    /// Each event restarts a one-shot 3000 ms countdown, so ten events a second apart cause one
    /// LoadAsync, 3s after the last one.
    /// </summary>
    private static void Soon() => (debounce ??= new System.Threading.Timer(_ => LoadAsync(), null, Timeout.Infinite, Timeout.Infinite)).Change(3000, Timeout.Infinite);

    public static void RefreshIfStale()
    {
        // loadedAt is stamped when a scan starts, so this fires only if more than three minutes
        // have passed since the last one began.
        if (DateTime.Now - loadedAt > TimeSpan.FromMinutes(3)) LoadAsync();
    }

    /// <summary>Programs + CommonPrograms shortcuts, then UWP apps; installer junk filtered,
    /// deduped by name and sorted alphabetically.</summary>
    public static void LoadAsync()
    {
        // Only one scan runs at a time; a call made while a scan is in progress is dropped rather
        // than queued.
        if (Interlocked.Exchange(ref loading, 1) == 1) return;
        loadedAt = DateTime.Now;
        Task.Run(() =>
        {
            var list = new List<AppEntry>();
            // Case-insensitive name set shared by both folders and the UWP pass; Programs is
            // scanned first, so a per-user shortcut wins over an all-users one with the same name.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var opts = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true };
            foreach (var dir in new[] { Environment.GetFolderPath(Environment.SpecialFolder.Programs),
                                        Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms) })
            {
                try
                {
                    if (!Directory.Exists(dir)) continue;
                    foreach (var f in Directory.EnumerateFiles(dir, "*.lnk", opts))
                    {
                        var name = Path.GetFileNameWithoutExtension(f);
                        if (Skip.IsMatch(name) || !seen.Add(name)) continue;
                        list.Add(new AppEntry { Name = name, Target = f });
                    }
                }
                catch (Exception e) { Paths.Log($"app scan {dir}: {e.Message}"); }
            }
            // UWP apps (Microsoft Store + preinstalled) aren't .lnks anywhere — they live in
            // Explorer's virtual AppsFolder, invokable as shell:AppsFolder\<AUMID>. Added after
            // the .lnk apps so desktop apps win when both answer to a name.
            foreach (var (name, aumid) in ScanUwp())
            {
                if (Skip.IsMatch(name) || !seen.Add(name)) continue;
                list.Add(new AppEntry { Name = name, Target = @"shell:AppsFolder\" + aumid });
            }
            list.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase));
            Paths.Log($"app index: {list.Count} apps");
            // The flag is cleared before publishing, so a new scan can start while the UI is still
            // applying this result.
            Interlocked.Exchange(ref loading, 0);
            // If there is no WPF Application, the list is built but never published.
            System.Windows.Application.Current?.Dispatcher.BeginInvoke(() => { All = list; Loaded?.Invoke(); });
        });
    }

    private static int loading;

    public static readonly (string Name, string Uri, string Glyph)[] SettingsPages =
    {
        ("Display", "ms-settings:display", "\uE7F4"),
        ("Sound", "ms-settings:sound", "\uE767"),
        ("Notifications", "ms-settings:notifications", "\uE7E7"),
        ("Power & battery", "ms-settings:powersleep", "\uE7E8"),
        ("Storage", "ms-settings:storagesense", "\uEDA2"),
        ("Multitasking", "ms-settings:multitasking", "\uE7C4"),
        ("Bluetooth & devices", "ms-settings:bluetooth", "\uE702"),
        ("Mouse", "ms-settings:mousetouchpad", "\uE962"),
        ("Printers & scanners", "ms-settings:printers", "\uE749"),
        ("Network & internet", "ms-settings:network", "\uE774"),
        ("Wi-Fi", "ms-settings:network-wifi", "\uE701"),
        ("VPN", "ms-settings:network-vpn", "\uE705"),
        ("Personalization", "ms-settings:personalization", "\uE771"),
        ("Background", "ms-settings:personalization-background", "\uE91B"),
        ("Colors", "ms-settings:colors", "\uE790"),
        ("Themes", "ms-settings:themes", "\uE771"),
        ("Lock screen", "ms-settings:lockscreen", "\uEE3F"),
        ("Fonts", "ms-settings:fonts", "\uE8D2"),
        ("Taskbar settings", "ms-settings:taskbar", "\uE90E"),
        ("Installed apps", "ms-settings:appsfeatures", "\uE71D"),
        ("Default apps", "ms-settings:defaultapps", "\uE7AC"),
        ("Startup apps", "ms-settings:startupapps", "\uE7B5"),
        ("Accounts", "ms-settings:yourinfo", "\uE77B"),
        ("Sign-in options", "ms-settings:signinoptions", "\uE8D7"),
        ("Date & time", "ms-settings:dateandtime", "\uEC92"),
        ("Language & region", "ms-settings:regionlanguage", "\uE775"),
        ("Gaming", "ms-settings:gaming-gamebar", "\uE7FC"),
        ("Game Mode", "ms-settings:gaming-gamemode", "\uE7FC"),
        ("Accessibility", "ms-settings:easeofaccess", "\uE776"),
        ("Privacy & security", "ms-settings:privacy", "\uE72E"),
        ("Windows Update", "ms-settings:windowsupdate", "\uE895"),
        ("About this PC", "ms-settings:about", "\uE7F8"),
        ("Graphics", "ms-settings:display-advancedgraphics", "\uE7F4"),
        ("Microphone privacy", "ms-settings:privacy-microphone", "\uE720"),
        ("Clipboard", "ms-settings:clipboard", "\uE77F"),
        ("Mouse pointer", "ms-settings:easeofaccess-mousepointer", "\uE8B0"),
        ("Control Panel", "control.exe", "\uE713"),
        ("Task Manager", "taskmgr.exe", "\uE9D9"),
    };

    /// <summary>
    /// Builds fresh entries on every enumeration; the last two targets are executables, not
    /// ms-settings URIs.
    /// </summary>
    public static IEnumerable<AppEntry> SettingsEntries =>
        from s in SettingsPages select new AppEntry { Name = s.Name, Target = s.Uri, Kind = "Setting", Glyph = s.Glyph };

    public static List<AppEntry> RecentFiles(int max)
    {
        // In preview mode the Recent folder is not read at all.
        if (Paths.Preview) return PreviewFiles().Take(max).ToList();
        var list = new List<AppEntry>();
        try
        {
            // Shortcuts are ordered newest first by the shortcut's own write time, which is also
            // the time shown to the user.
            foreach (var f in new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.Recent))
                .EnumerateFiles("*.lnk").OrderByDescending(f => f.LastWriteTime))
            {
                var target = ShellIcons.ResolveLink(f.FullName);
                // Unresolvable links, folders and files that no longer exist are skipped, so fewer
                // than max entries may come back.
                if (target.Length == 0 || Directory.Exists(target) || !File.Exists(target)) continue;
                list.Add(new AppEntry
                {
                    Name = Path.GetFileName(target),
                    Target = target,
                    Kind = f.LastWriteTime.ToString("MMM d, h:mm tt"),
                });
                if (list.Count >= max) break;
            }
        }
        catch (Exception e) { Paths.Log($"recent: {e.Message}"); }
        return list;
    }

    private static List<(string Name, string Aumid)> ScanUwp()
    {
        // Filled by the worker thread; it is returned only if that thread finishes.
        var result = new List<(string, string)>();
        // COM STA thread, bounded: a wedged shell extension must never stall the index thread for good.
        var t = new Thread(() =>
        {
            try
            {
                var shellType = Type.GetTypeFromProgID("Shell.Application");
                if (shellType == null) return;
                object shell = Activator.CreateInstance(shellType)!;
                dynamic apps = ((dynamic)shell).NameSpace("shell:AppsFolder");
                if (apps == null) return;
                dynamic items = apps.Items();
                int n = (int)items.Count;
                for (int i = 0; i < n; i++)
                {
                    try
                    {
                        dynamic item = items.Item(i);
                        string? name = item.Name;
                        string? aumid = item.Path;
                        // Only AppsFolder items whose path contains '!' are kept as launchable
                        // AUMIDs.
                        if (!string.IsNullOrWhiteSpace(name) && aumid != null && aumid.Contains('!'))
                            result.Add((name, aumid));
                    }
                    catch { /* one bad item (mid-install, odd extension) never sinks the rest */ }
                }
            }
            catch (Exception e) { Paths.Log($"uwp scan: {e.Message}"); }
        }) { IsBackground = true };
        // The shell COM object is created on an STA thread.
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        // After 25s the caller gets an empty list, so a stuck shell drops the UWP apps but the
        // index still completes; the background thread cannot keep the process alive.
        return t.Join(25000) ? result : [];
    }

    /// <summary>
    /// Fixed sample names; the first two are labelled Today and the rest Yesterday, with the icon
    /// chosen by extension.
    /// </summary>
    private static IEnumerable<AppEntry> PreviewFiles() =>
        new[] { "Design notes.txt", "Night sky.png", "Mixdown.wav", "Desktop icons.zip", "Display mockup.png", "Chapter outline.txt" }
            .Select((name, i) => new AppEntry
            {
                Name = name,
                Kind = i < 2 ? "Today" : "Yesterday",
                Glyph = Path.GetExtension(name) switch
                {
                    ".png" => "\uEB9F",
                    ".wav" => "\uE8D6",
                    ".zip" => "\uE8B7",
                    _ => "\uE8A5",
                },
            });

    /// <summary>Exact match, then prefix, word start, substring, and finally in-order letters;
    /// -1 when the query doesn't match at all.</summary>
    public static int Score(string name, string q)
    {
        // An empty query scores every name 0, so Search lists all apps first (alphabetically,
        // since the sort is stable), then settings, then recent files.
        if (q.Length == 0) return 0;
        var n = name.ToLowerInvariant();
        q = q.ToLowerInvariant();
        if (n == q) return 1000;
        // Shorter names rank higher: "notepad" for "note" scores 800-7=793.
        if (n.StartsWith(q)) return 800 - n.Length;
        int word = n.IndexOf(" " + q, StringComparison.Ordinal);
        // A match at the start of a later word scores 600 minus its position: "windows update" for
        // "up" finds " up" at 7, scoring 593.
        if (word >= 0) return 600 - word;
        int sub = n.IndexOf(q, StringComparison.Ordinal);
        // "calculator" for "cul" matches at index 2, scoring 398.
        if (sub >= 0) return 400 - sub;
        int matched = 0;
        foreach (var c in n)
            if (matched < q.Length && c == q[matched]) matched++;
        // The query letters must appear in order: "visual studio" for "vsd" matches v, s, d and
        // scores 100-13=87. A name longer than 100 characters gets a negative score here, which
        // Search treats as no match.
        return matched == q.Length ? 100 - n.Length : -1;
    }

    /// <summary>Apps rank above settings pages, recent files below both.</summary>
    public static List<AppEntry> Search(string q, int max, IEnumerable<AppEntry> recent)
    {
        var scored = new List<(int Score, AppEntry Entry)>();
        foreach (var e in All)
        {
            int s = Score(e.Name, q);
            // The +50 lifts an app above a settings page with the same raw score, so an app prefix
            // match at 793 ranks 843.
            if (s >= 0) scored.Add((s + 50, e));
        }
        foreach (var e in SettingsEntries)
        {
            int s = Score(e.Name, q);
            if (s >= 0) scored.Add((s, e));
        }
        foreach (var e in recent)
        {
            int s = Score(e.Name, q);
            // The -100 pushes recent files below apps and settings unless they match much better;
            // an exact file-name match still ranks 900.
            if (s >= 0) scored.Add((s - 100, e));
        }
        // OrderByDescending is stable, so entries with equal scores keep their order: apps, then
        // settings, then recent files.
        return scored.OrderByDescending(r => r.Score).Take(max).Select(r => r.Entry).ToList();
    }
}
