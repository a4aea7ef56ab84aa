/*
 * Runs the in-place upgrade and its undo as a helper process. Run waits for running copies under
 * the install folder to exit. It moves each changed installed file into Rollback before copying
 * the new one in, and writes the touched names to Rollback\replaced.txt. It then extends the
 * receipt with the package's file names and any new steps. Restore reads the same list, either
 * passed in memory after a failure or read from replaced.txt when Rollback calls it: a plain name
 * means copy back from Rollback, and a leading plus means delete. Both entry points relaunch the
 * Shell only for a pid above zero.
 */
namespace ZalsaVex;

using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

/// <summary>
/// Upgrades the installed kit in place. The helper waits for Shell and the previous ZalsaVex to
/// exit, replaces changed package files, saves displaced files, updates the receipt, and starts the
/// new Shell. Any failure restores the recorded files; rollback puts the displaced files back.
/// </summary>
static class Update
{
    /// <summary>Replaces every changed file (backing up what it displaces) and relaunches.</summary>
    public static int Run(string home, int pid)
    {
        // Normalizing home matters because the containment check and the receipt comparisons below
        // compare full paths against it.
        home = Path.GetFullPath(home);
        var log = Path.Combine(home, "State\\update.log");
        // Logging swallows its own errors, so a log that cannot be written never triggers a
        // rollback.
        void note(string m)
        {
            try { File.AppendAllText(log, $"{DateTime.Now:yyyy-MM-dd h:mm:ss tt} {m}\n"); }
            catch { }
        }
        var rollback = Path.Combine(home, "Rollback");
        // What must be restored if this fails: the exact install-folder files it changed
        var replaced = new List<string>();
        try
        {
            // Waiting comes first so that no running copy holds a file open while it is moved or
            // overwritten.
            WaitForShell(home, pid);
            var file = Path.Combine(home, "midnight.json");
            var kit = new Package(JsonSerializer.Deserialize<Choices>(File.ReadAllText(file))
                ?? throw new InvalidDataException(file), Package.Paths);
            // Any earlier backup is discarded, so Rollback only ever undoes the most recent
            // update.
            if (Directory.Exists(rollback))
            {
                Directory.Delete(rollback, recursive: true);
            }
            Directory.CreateDirectory(rollback);
            var changed = 0;
            foreach (var source in kit.Sources)
            {
                var from = Path.Combine(Package.Base, source);
                // InstalledName strips a leading Shell\ prefix: Shell\DaltaTra.exe is
                // installed as DaltaTra.exe.
                var name = InstalledName(source);
                var to = Path.GetFullPath(Path.Combine(home, name));
                // Skips names that resolve outside home, such as ones climbing out with ..\. The
                // appended separator keeps a sibling folder like home2 from passing the prefix
                // test.
                if (!to.StartsWith(home + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Skip identical files: only changed files are backed up and replaced.
                if (File.Exists(to) && Same(from, to))
                {
                    continue;
                }
                // Creates the target's folder first, so files in new subfolders can be copied.
                Directory.CreateDirectory(Path.GetDirectoryName(to)!);
                if (File.Exists(to))
                {
                    // The backup keeps the installed relative name, which is what Restore later
                    // combines with the Rollback folder.
                    var keep = Path.Combine(rollback, name);
                    Directory.CreateDirectory(Path.GetDirectoryName(keep)!);
                    File.Move(to, keep); // the displaced file is kept for rollback
                    replaced.Add(name);
                }
                else
                {
                    replaced.Add("+" + name); // new file: rollback deletes it
                }
                // Copy without overwrite succeeds here because the target was either moved away or
                // never existed.
                File.Copy(from, to);
                ++changed;
            }
            // The list is written only after every copy succeeds. If the loop throws, the catch
            // uses the in-memory list instead.
            File.WriteAllLines(Path.Combine(rollback, "replaced.txt"), replaced);
            // Every package file is recorded, changed or not, and RecordFiles drops names the
            // receipt already holds.
            RecordFiles(home, kit.Sources.Select(InstalledName));
            AddNewSteps(home, kit, note);
            note($"updated to {Version()} ({changed} files)");
        }
        catch (Exception exception)
        {
            note("update failed, rolling back: " + exception.Message);
            // Restore undoes only the file changes listed in replaced.
            Restore(home, replaced);
        }
        // Control reaches here after success or rollback alike, so the helper always returns 0.
        if (pid > 0)
        {
            Relaunch(home);
        }
        return 0;
    }

    /// <summary>
    /// The installed name of a payload file: files from the package's Shell subfolder land directly
    /// in the install folder; everything else keeps its relative path.
    /// </summary>
    static string InstalledName(string relative) =>
        relative.StartsWith("Shell\\", StringComparison.OrdinalIgnoreCase) ? relative[6..] : relative;

    /// <summary>The running build's version (major.minor.patch).</summary>
    static string Version() => typeof(Update).Assembly.GetName().Version?.ToString(3) ?? "?";

    /// <summary>Content identity: a file is unchanged only when its bytes match, not its stamps.</summary>
    static bool Same(string a, string b)
    {
        var first = new FileInfo(a);
        var second = new FileInfo(b);
        // Different lengths settle the question without reading either file. Equal lengths fall
        // back to comparing SHA-256 digests of the full contents.
        if (first.Length != second.Length)
        {
            return false;
        }
        using var one = first.OpenRead();
        using var two = second.OpenRead();
        return SHA256.HashData(one).SequenceEqual(SHA256.HashData(two));
    }

    /// <summary>
    /// Puts back the files the update displaced and deletes the ones it added, so a failed or undone
    /// update leaves the previous version in place. Returns whether every entry went back.
    /// </summary>
    public static bool Restore(string home, List<string>? replaced = null)
    {
        var whole = true;
        var rollback = Path.Combine(home, "Rollback");
        // After a failed update the caller's list is used. From Rollback the list comes from
        // replaced.txt, and when that file is absent nothing is restored.
        replaced ??= File.Exists(Path.Combine(rollback, "replaced.txt"))
            ? File.ReadAllLines(Path.Combine(rollback, "replaced.txt")).ToList()
            : [];
        foreach (var entry in replaced)
        {
            // For example, +Themes\x.json means the update added home\Themes\x.json, so it is
            // deleted.
            var added = entry.StartsWith('+');
            var name = added ? entry[1..] : entry;
            var to = Path.Combine(home, name);
            try
            {
                if (added)
                {
                    if (File.Exists(to))
                    {
                        File.Delete(to);
                    }
                    continue;
                }
                var keep = Path.Combine(rollback, name);
                if (File.Exists(keep))
                {
                    // Copying rather than moving leaves the backup intact, so repeating a restore
                    // gives the same result. Per-entry errors are swallowed so one locked file
                    // does not stop the rest.
                    File.Copy(keep, to, overwrite: true);
                }
            }
            catch { whole = false; }
        }
        return whole;
    }

    /// <summary>
    /// Undoes the last update by putting back every file it replaced, in the same wait-then-act
    /// shape as Update, then removes the backup once all of it is back and relaunches the Shell.
    /// </summary>
    public static int Rollback(string home, int pid)
    {
        home = Path.GetFullPath(home);
        WaitForShell(home, pid);
        var restored = Restore(home);
        try
        {
            // The backup is removed once every file is back, so a later rollback finds no
            // replaced.txt and changes nothing; a file that stayed locked keeps it for another try.
            if (restored) Directory.Delete(Path.Combine(home, "Rollback"), recursive: true);
        }
        catch { }
        if (pid > 0)
        {
            Relaunch(home);
        }
        return 0;
    }

    /// <summary>
    /// Waits for the Shell to exit, then for every Shell or Setup process running from inside home,
    /// ending those still running after the deadline.
    /// </summary>
    static void WaitForShell(string home, int pid)
    {
        if (pid > 0)
        {
            try
            {
                using var process = Process.GetProcessById(pid);
                // Waits up to 30 seconds. A pid that no longer exists throws, and that error is
                // ignored.
                process.WaitForExit(milliseconds: 30000);
            }
            catch { }
        }
        // One 20-second deadline covers all matching processes, so later ones get only whatever
        // time is left.
        var end = DateTime.Now.AddSeconds(20);
        var folder = Path.TrimEndingDirectorySeparator(home) + Path.DirectorySeparatorChar;
        foreach (var name in new[] { "DaltaTra", "ZalsaVex" })
        {
            foreach (var process in Process.GetProcessesByName(name))
            {
                // Skips this helper itself, which may be running as ZalsaVex from the same folder.
                if (process.Id == Environment.ProcessId)
                {
                    continue;
                }
                string? path = null;
                // Reading MainModule can throw for processes that cannot be inspected; those are
                // treated as outside home and left alone.
                try { path = process.MainModule?.FileName; } catch { }
                if (path == null || !path.StartsWith(folder, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                try
                {
                    var remaining = end - DateTime.Now;
                    if (remaining <= TimeSpan.Zero || !process.WaitForExit(remaining))
                    {
                        // Past the deadline the process is killed and given 3 seconds to exit.
                        process.Kill();
                        process.WaitForExit(3000);
                    }
                }
                catch { }
            }
        }
    }

    /// <summary>Adds the upgraded package's files to the receipt so uninstall removes them too.</summary>
    static void RecordFiles(string home, IEnumerable<string> names)
    {
        var journal = new Journal(Package.Paths.Journal);
        var receipt = journal.Load();
        if (receipt == null)
        {
            return;
        }
        // Only the Package step targeting home changes. Its Value is a newline-separated list, and
        // the new names are appended with case-insensitive duplicates removed, e.g. a\nb plus b
        // and c gives a\nb\nc.
        var steps = receipt.Steps.Select(s => s.Change.Kind == Kind.Package &&
            Path.GetFullPath(s.Change.Target).Equals(home, StringComparison.OrdinalIgnoreCase)
            ? s with { Change = s.Change with { Value = string.Join(
                '\n', s.Change.Value.Split('\n').Concat(names).Distinct(StringComparer.OrdinalIgnoreCase)) } }
            : s).ToArray();
        journal.Commit(receipt with { Steps = steps });
    }

    /// <summary>
    /// Brings a complete install's receipt up to the new package: renames the old shortcuts, refreshes
    /// a recorded Terminal fragment, and records the package's registry, shortcut and Terminal steps the
    /// receipt lacks. The PowerShell profile is added only when the earlier run chose the Terminal.
    /// </summary>
    static void AddNewSteps(string home, Package kit, Action<string> log)
    {
        var journal = new Journal(Package.Paths.Journal);
        var receipt = journal.Load();
        // Returns without changes unless the receipt is complete and records a Package step for
        // this install folder.
        if (receipt == null || !receipt.Complete ||
            !receipt.Steps.Any(s => s.Change.Kind == Kind.Package &&
                Path.GetFullPath(s.Change.Target).Equals(home, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }
        var store = new WindowsStore(kit);
        var steps = receipt.Steps.ToList();
        // A change counts as recorded when some step has the same kind, target and name, ignoring
        // case.
        bool recorded(Change c) => steps.Any(s => s.Change.Kind == c.Kind &&
            s.Change.Target.Equals(c.Target, StringComparison.OrdinalIgnoreCase) &&
            s.Change.Name.Equals(c.Name, StringComparison.OrdinalIgnoreCase));
        foreach (var (oldName, newPath) in new[] { ("Femme Seltabex Settings.lnk", Package.Paths.Link),
            ("Femme Seltabex.lnk", Package.Paths.ShellLink) })
        {
            // An old shortcut file is moved only when the new path is free. The step's target is
            // repointed even when the old file was already gone, and only a failed move keeps the
            // old record.
            for (var i = 0; i < steps.Count; ++i)
            {
                var change = steps[i].Change;
                if (change.Kind != Kind.Shortcut ||
                    !Path.GetFileName(change.Target).Equals(oldName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                try
                {
                    if (File.Exists(change.Target) && !File.Exists(newPath))
                    {
                        File.Move(change.Target, newPath);
                    }
                }
                catch
                {
                    continue; // the link keeps its old name and its record
                }
                steps[i] = steps[i] with { Change = change with { Target = newPath } };
            }
        }

        // The renamed targets are committed before any new steps are added.
        receipt = receipt with { Steps = steps.ToArray() };
        journal.Commit(receipt);
        var transaction = new Transaction(store, journal);
        // An upgrade may ship a new theme: a fragment the receipt already holds is rewritten
        var fragment = kit.Plan.FirstOrDefault(c => c.Kind == Kind.File &&
            c.Target.Equals(Package.Paths.Fragment, StringComparison.OrdinalIgnoreCase));
        if (fragment != null && recorded(fragment))
        {
            try
            {
                // Rewritten only when the earlier install recorded the fragment and its contents
                // differ from the package's.
                if (!File.Exists(fragment.Target) || File.ReadAllText(fragment.Target) != fragment.Value)
                {
                    File.WriteAllText(fragment.Target, fragment.Value);
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                log("Terminal profile not refreshed: " + exception.Message);
            }
        }
        // A recorded Terminal fragment is taken as the earlier run's Terminal choice, and it gates
        // the PowerShell profile below.
        var terminalChosen = steps.Any(s => s.Change.Kind == Kind.File &&
            s.Change.Target.Equals(Package.Paths.Fragment, StringComparison.OrdinalIgnoreCase));
        // Picks the registry and shortcut steps, the fragment, and the PowerShell profile when the
        // Terminal was chosen. It keeps only those not yet recorded and skips shortcuts whose file
        // already exists. Each entry pairs the change with store.Read of it.
        var additions = kit.Plan.Where(c => c.Kind == Kind.Registry || c.Kind == Kind.Shortcut ||
                (c.Kind == Kind.File && c.Target.Equals(Package.Paths.Fragment,
                    StringComparison.OrdinalIgnoreCase)) ||
                (terminalChosen && c.Kind == Kind.File && c.Target.Equals(
                    Package.Paths.PwshProfile, StringComparison.OrdinalIgnoreCase)))
            .Where(c => !recorded(c) && (c.Kind != Kind.Shortcut || !File.Exists(c.Target)))
            .Select(c => new Entry(c, store.Read(c))).ToArray();
        transaction.Extend(receipt, additions);

        // Terminal settings the receipt lacks are added one by one; on a complete receipt a failure is skipped.
        foreach (var change in kit.Plan.Where(c => c.Kind == Kind.TerminalSettings && !recorded(c)))
        {
            try
            {
                // Reloads the journal each time, so every Extend builds on the receipt left by the
                // one before.
                transaction.Extend(journal.Load(), [new Entry(change, store.Read(change))]);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                or InvalidDataException)
            {
                var current = journal.Load();
                // The error is rethrown unless the reloaded receipt is still complete. A rethrow
                // reaches Run's catch, which restores the files.
                if (current is not { Complete: true })
                {
                    throw;
                }
                log("skipped Terminal settings: " + exception.Message);
            }
        }
    }

    /// <summary>Starts the installed Shell again when it and the package metadata are present.</summary>
    static void Relaunch(string home)
    {
        var shell = Path.Combine(home, "DaltaTra.exe");
        var facts = Path.Combine(home, "midnight.json");
        // Both the Shell executable and midnight.json, the file Run reads, must exist before the
        // Shell is started.
        if (!File.Exists(shell) || !File.Exists(facts))
        {
            return;
        }
        try
        {
            // UseShellExecute starts the Shell as a separate process with home as its working
            // folder; start errors are ignored.
            Process.Start(new ProcessStartInfo(shell) { UseShellExecute = true, WorkingDirectory = home });
        }
        catch { }
    }
}
