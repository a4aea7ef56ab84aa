/*
 * Records, applies and undoes single theme changes for the current Windows user, choosing the
 * action by each change's Kind. Read captures the prior state as a Backup: the old value encoded
 * as text, its registry type, and the parents the change would have to create. Read throws instead
 * when that state could not be put back. Apply makes the change, Restore uses the same Backup to
 * undo it and removes recorded parents that are left empty, and Refresh makes the desktop reload
 * the chosen pieces afterwards.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

// Refresh passes a null buffer to SystemParametersInfo.
#pragma warning disable CS8625

namespace ZalsaVex;

internal sealed class WindowsStore : IStore
{
    /// <summary>
    /// Used only by Apply, to install the private folder.
    /// </summary>
    Package package;

    public WindowsStore(Package package)
        => this.package = package;

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool SystemParametersInfo(uint action, uint count, StringBuilder value, uint flags);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern nint SendMessageTimeout(
        nint window,
        uint message,
        nint param,
        string topic,
        uint flags,
        uint timeout,
        out nint result);

    [DllImport("user32.dll")]
    static extern int GetSystemMetrics(int index);

    /// <summary>
    /// Used only by Picture; the query call in Read passes 0 instead.
    /// </summary>
    const uint PersistAndNotify = 0x3;

    /// <summary>
    /// Used by both Apply and Restore for wallpaper; a false return becomes a Win32Exception
    /// carrying the last error, which SetLastError on the import keeps.
    /// </summary>
    static void Picture(string value)
    {
        if (!SystemParametersInfo(0x14, 0, new(value), PersistAndNotify))
            throw new Win32Exception();
    }

    /// <summary>
    /// Walks up from the target's directory and collects each ancestor that does not exist yet,
    /// nearest first, stopping at the first one that exists. Example: for C:\A\B\x.lnk with only
    /// C:\A present, it returns [C:\A\B]. Restore deletes these in the same order, so a child is
    /// gone before its parent is checked.
    /// </summary>
    static string[] MissingParents(string target)
    {
        var missing = new List<string>();
        for (var parent = Path.GetDirectoryName(target); parent != null && !Directory.Exists(parent); parent = Path.GetDirectoryName(parent))
            missing.Add(parent);
        return missing.ToArray();
    }

    public Backup Read(Change c)
    {
        switch (c.Kind)
        {
            // The folder must not exist yet, so the Backup records nothing to write back.
            case Kind.Package:
                if (Path.Exists(c.Target))
                    throw new IOException("The private folder already exists. Nothing was replaced.");
                return new(null, null);
            // An existing shortcut is refused rather than backed up, because Restore's default
            // branch deletes the target when Value is null.
            case Kind.Shortcut:
                if (Path.Exists(c.Target))
                    throw new IOException("A shortcut already exists at " + c.Target);
                return new(null, null, MissingParents(c.Target));
            case Kind.File:
                // Existing bytes are kept as Base64 so Restore can write them back exactly; a
                // missing file gives a null Value, which makes Restore delete it.
                return new(File.Exists(c.Target) ? Convert.ToBase64String(File.ReadAllBytes(c.Target)) : null, null, MissingParents(c.Target));
            case Kind.TerminalSettings:
            {
                // A missing file counts as empty input; any other read error propagates and stops
                // the change.
                byte[]? original = null;
                try { original = File.ReadAllBytes(c.Target); }
                catch (FileNotFoundException) { }
                // Parse before adopting, so malformed input cannot become unrecorded state.
                EditTerminal(c, original ?? []);
                // These bytes become the expected content that Apply checks before replacing the
                // file.
                return new(original is null ? null : Convert.ToBase64String(original), null);
            }
            case Kind.Wallpaper:
            {
                using (var current = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Wallpapers"))
                {
                    // Refuses when the metric read here is above one or the Wallpapers key holds a
                    // nonzero integer BackgroundType; a missing key or value passes.
                    if (GetSystemMetrics(80) > 1 || current?.GetValue("BackgroundType") is int type and not 0)
                        throw new IOException("Turn Wallpaper off in Choose pieces. This desktop needs more than a single static picture to restore.");
                }
                // A 32,768-character buffer leaves room for a long path, and its capacity is
                // passed as the count.
                var value = new StringBuilder(32_768);
                if (!SystemParametersInfo(0x73, (uint)value.Capacity, value, 0))
                    throw new Win32Exception();
                var path = value.ToString();
                // The path must name an existing file whose name does not start with Transcoded
                // (case-insensitive); otherwise Restore would have no picture to set again.
                if (!File.Exists(path) || Path.GetFileName(path).StartsWith("Transcoded", StringComparison.OrdinalIgnoreCase))
                    throw new IOException("Windows did not supply a stable original picture. Turn Wallpaper off in Choose pieces.");
                return new(path, null);
            }
            case Kind.Registry:
            {
                var missing = new List<string>();
                // Walks from the target key up through its parents, recording each key that does
                // not open, until one does. Example: for Software\A\B with only Software present,
                // missing is [Software\A\B, Software\A].
                for (string? path = c.Target; path != null; path = Path.GetDirectoryName(path))
                {
                    using var key = Registry.CurrentUser.OpenSubKey(path);
                    if (key != null)
                        break;
                    missing.Add(path);
                }
                using var parent = Registry.CurrentUser.OpenSubKey(c.Target);
                // DoNotExpandEnvironmentNames keeps expandable strings in their stored form, so
                // they are written back unchanged.
                var original = parent?.GetValue(c.Name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                // With no prior value, only the missing keys are kept, and Restore deletes the
                // value and then any of those keys that are left empty.
                if (original is null)
                    return new(null, null, [.. missing]);
                var kind = parent!.GetValueKind(c.Name);
                // Encodes the value as text that Set reverses using the stored kind name. DWord
                // becomes 8 hex digits and QWord 16, binary becomes Base64 and multi-strings a
                // JSON array. Example: -1 becomes FFFFFFFF and parses back to -1.
                return new(
                    original switch
                    {
                        int i => i.ToString("X8"),
                        string s => s,
                        byte[] b => Convert.ToBase64String(b),
                        long l => l.ToString("X16"),
                        string[] a => JsonSerializer.Serialize(a),
                        _ => throw new InvalidDataException(c.Target)
                    },
                    kind.ToString());
            }
            default:
                throw new ArgumentOutOfRangeException();
        }
    }

    /// <summary>
    /// Creates the key if needed, then turns the text back into a typed value. Binary and None
    /// decode Base64, MultiString parses JSON, DWord and QWord parse hex, and every other kind is
    /// written as the text itself.
    /// </summary>
    static void Set(Change c, string value, string type)
    {
        using var key = Registry.CurrentUser.CreateSubKey(c.Target)!;
        var kind = Enum.Parse<RegistryValueKind>(type);
        var data = kind switch
        {
            RegistryValueKind.Binary or RegistryValueKind.None => (object)Convert.FromBase64String(value),
            RegistryValueKind.MultiString => JsonSerializer.Deserialize<string[]>(value)!,
            RegistryValueKind.DWord => int.Parse(value, System.Globalization.NumberStyles.HexNumber),
            RegistryValueKind.QWord => long.Parse(value, System.Globalization.NumberStyles.HexNumber),
            _ => value
        };
        key.SetValue(c.Name, data!, kind);
    }

    /// <summary>
    /// Read calls this only to validate the settings, while Apply uses the returned bytes. JSON
    /// errors are rethrown as InvalidDataException naming the file.
    /// </summary>
    static byte[] EditTerminal(Change c, byte[] original)
    {
        var target = JsonSerializer.Deserialize<TerminalDefaults>(c.Value)!;
        try { return TerminalSettings.Edit(original, target); }
        catch (JsonException exception) { throw new InvalidDataException("Could not read Windows Terminal JSONC settings: " + c.Target, exception); }
    }

    /// <summary>
    /// Writes data to a temporary file and flushes it to disk, then swaps it into place. In restore
    /// mode it overwrites whatever is there. Otherwise it raises TerminalWriteConflict when the
    /// file has appeared, changed or is busy. The finally removes the temporary file whenever it
    /// was not moved.
    /// </summary>
    static void WriteTerminal(Change c, byte[] data, byte[]? expected, bool restore)
    {
        var directory = Path.GetDirectoryName(c.Target)!;
        // Keeping the temporary file beside the target lets File.Replace and File.Move work within
        // one volume.
        var temporary = Path.Combine(directory, ".seltabex-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(data);
                stream.Flush(flushToDisk: true);
            }
            if (restore)
            {
                if (File.Exists(c.Target))
                    File.Replace(temporary, c.Target, null);
                else
                    File.Move(temporary, c.Target);
                return;
            }
            if (expected is null)
            {
                // With no prior file, Move fails if one has appeared in the meantime, and that is
                // reported as a conflict rather than overwritten.
                try { File.Move(temporary, c.Target); }
                catch (IOException) when (File.Exists(c.Target)) { throw new TerminalWriteConflict(c.Target); }
                return;
            }
            FileStream shared;
            try
            {
                // Read and Delete sharing lets File.Replace swap the file while this handle stays
                // open, and it keeps other writers out during the comparison.
                shared = new FileStream(c.Target, FileMode.Open, FileAccess.Read,
                    FileShare.Read | FileShare.Delete);
            }
            catch (IOException) { throw new TerminalWriteConflict(c.Target); }
            using (shared)
            {
                // Differing sizes end the check without reading; for example, 120 recorded bytes
                // against 121 now means the file was edited.
                if (shared.Length != expected.Length)
                    throw new TerminalWriteConflict(c.Target);
                var current = new byte[expected.Length];
                shared.ReadExactly(current);
                if (!expected.AsSpan().SequenceEqual(current))
                    throw new TerminalWriteConflict(c.Target);
                // Replace failures with the listed low-word error codes count as conflicts; all
                // other errors propagate.
                try { File.Replace(temporary, c.Target, null); }
                catch (IOException exception) when ((exception.HResult & 0xFFFF) is 2 or 32 or 33)
                { throw new TerminalWriteConflict(c.Target); }
            }
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    /// <summary>
    /// Only the terminal case uses the Backup, as the content the file is expected to still have.
    /// </summary>
    public void Apply(Change c, Backup before)
    {
        switch (c.Kind)
        {
            case Kind.Package:
                package.Install(c.Target);
                break;
            case Kind.Registry:
                Set(c, c.Value, c.Type);
                break;
            case Kind.Wallpaper:
                Picture(c.Value);
                break;
            case Kind.TerminalSettings:
            {
                var original = before.Value is null ? null : Convert.FromBase64String(before.Value);
                // Recomputes the edit from the recorded bytes rather than reading the file again,
                // so the write goes through only if the file still equals what was backed up.
                WriteTerminal(c, EditTerminal(c, original ?? []), original, false);
                break;
            }
            case Kind.File:
                Directory.CreateDirectory(Path.GetDirectoryName(c.Target)!);
                // Overwrites any existing file; Read has already kept its old bytes.
                File.WriteAllText(c.Target, c.Value);
                break;
            case Kind.Shortcut:
            {
                Directory.CreateDirectory(Path.GetDirectoryName(c.Target)!);
                // Builds the shortcut by late binding to the WScript.Shell COM object; the working
                // directory is the folder of the target program.
                dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", true)!)!;
                dynamic link = shell.CreateShortcut(c.Target);
                link.TargetPath = c.Value;
                link.WorkingDirectory = Path.GetDirectoryName(c.Value);
                link.Description = c.Value.EndsWith("DaltaTra.exe", StringComparison.OrdinalIgnoreCase)
                    ? "Seltabex Bell taskbar, Start and Femme Seltabex"
                    : "Change or restore your Seltabex Bell desktop";
                link.Save();
                break;
            }
        }
    }

    /// <summary>
    /// Undoes Apply from the Backup. File and Shortcut changes both fall to the default branch.
    /// </summary>
    public void Restore(Change c, Backup b)
    {
        switch (c.Kind)
        {
            case Kind.Package:
                Package.Remove(c);
                break;
            case Kind.Wallpaper:
                // The recorded picture must still exist; otherwise the current picture is left as
                // it is and the user is asked to put the original back.
                if (!File.Exists(b.Value))
                    throw new IOException("Put the original wallpaper back at " + b.Value + " and retry.");
                Picture(b.Value);
                break;
            case Kind.Registry:
                if (b.Value != null)
                {
                    Set(c, b.Value, b.Type!);
                    break;
                }
                // The value did not exist before, so it is deleted, ignoring its absence. Keys
                // that Read found missing are then removed nearest first, and only while they are
                // empty.
                using (var key = Registry.CurrentUser.OpenSubKey(c.Target, true))
                    key?.DeleteValue(c.Name, false);
                foreach (var path in b.Missing ?? [])
                {
                    using var empty = Registry.CurrentUser.OpenSubKey(path);
                    if (empty is { ValueCount: 0, SubKeyCount: 0 })
                        Registry.CurrentUser.DeleteSubKey(path, false);
                }
                break;
            case Kind.TerminalSettings:
                // A null Value means no file existed before, so the created one is deleted;
                // otherwise the recorded bytes are written back whatever the file now holds.
                if (b.Value is null) File.Delete(c.Target);
                else WriteTerminal(c, Convert.FromBase64String(b.Value), null, true);
                break;
            default:
                // Shortcuts always have a null Value here, so they are deleted.
                if (b.Value != null)
                    File.WriteAllBytes(c.Target, Convert.FromBase64String(b.Value));
                else
                    File.Delete(c.Target);
                // Nearest-first order lets a directory emptied by removing its child be deleted in
                // the same pass.
                foreach (var parent in b.Missing ?? [])
                    if (Directory.Exists(parent) && !Directory.EnumerateFileSystemEntries(parent).Any())
                        Directory.Delete(parent);
                break;
        }
    }

    /// <summary>
    /// Pointers reload through SystemParametersInfo, and a failure throws. Accent or sounds send
    /// ImmersiveColorSet through SendMessageTimeout with a 1000 ms timeout; its result is ignored,
    /// so a slow notification never throws.
    /// </summary>
    public void Refresh(Choices c)
    {
        if (c.Pointers && !SystemParametersInfo(0x57, 0, null, 0))
            throw new Win32Exception();
        if (c.Accent || c.Sounds)
            SendMessageTimeout(0xffff, 0x001a, 0, "ImmersiveColorSet", 0x0002, 1000, out _);
    }
}
