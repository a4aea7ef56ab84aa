/*
 * Each entry prefers an explicit glyph; otherwise its icon is fetched once, from a cache or in the
 * background, and change notifications are raised on the thread that first read it. The name-based
 * fallback glyph shows only while no icon is present. FromPin builds an entry from a pin string,
 * taking the name from AppIndex, a package id or the file or folder path.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Media;
using System.Windows.Threading;

namespace DaltaTra;

public sealed class AppEntry : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    internal ReminderRequest? Reminder { get; init; }
    string? glyph;
    ImageSource? icon;
    bool iconLoaded;

    public string Name { get; init; } = "";
    public string Target { get; init; } = "";
    public string Kind { get; init; } = "App";
    public string? Glyph
    {
        // Reading Glyph also reads Icon, so displaying the glyph is enough to start the icon load.
        get => glyph ?? (Icon is null ? Name switch
        {
            "Terminal" or "Windows Terminal" => "\uE756",
            "Notepad" => "\uE70F",
            "Calculator" => "\uE8EF",
            "Paint" => "\uE790",
            "Photos" => "\uEB9F",
            _ => "\uE71D"
        } : null);
        init => glyph = value;
    }
    public ImageSource? Icon
    {
        get
        {
            // An explicit glyph stops any icon lookup; iconLoaded makes the lookup happen once,
            // even when it finds nothing.
            if (iconLoaded || glyph is not null)
                return icon;
            iconLoaded = true;
            if (ShellIcons.TryCached(Target, 48, out icon))
                return icon;
            // The continuation runs off this thread, so results are posted back here before icon
            // changes; Glyph is re-raised so the fallback symbol gives way.
            var ui = Dispatcher.CurrentDispatcher;
            ShellIcons.GetAsync(Target, 48).ContinueWith(t =>
            {
                // With no icon found, icon stays null and the fallback glyph remains.
                if (t.Result is null) return;
                ui.BeginInvoke(() =>
                {
                    icon = t.Result;
                    PropertyChanged?.Invoke(this, new(nameof(Icon)));
                    PropertyChanged?.Invoke(this, new(nameof(Glyph)));
                });
            });
            return null;
        }
    }
    public string Initial => Name.Length > 0 && char.IsLetter(Name[0])
        ? char.ToUpperInvariant(Name[0]).ToString() : "#";

    public void Launch()
    {
        try
        {
            // Store app ids go to explorer.exe as an argument; other targets open with their
            // default handler, and failures are only logged.
            if (Target.StartsWith("shell:AppsFolder\\", StringComparison.OrdinalIgnoreCase))
                Process.Start(new ProcessStartInfo("explorer.exe", Target) { UseShellExecute = true });
            else
                Process.Start(new ProcessStartInfo(Target) { UseShellExecute = true });
        }
        catch (Exception ex) { Paths.Log("launch " + Target + ": " + ex.Message); }
    }

    /// <summary>
    /// For example, "Contoso.WindowsNotes_abc!App" becomes "WindowsNotes" and then "Notes"; an
    /// empty result falls back to the whole id.
    /// </summary>
    static string PackageName(string id) =>
        id.Split('!')[0].Split('_')[0].Split('.').Last() is var n &&
        n.StartsWith("Windows", StringComparison.OrdinalIgnoreCase) && n.Length > 7 ? n[7..] is var m && m.Length > 0 ? m : id : n is { Length: > 0 } ? n : id;

    public static AppEntry FromPin(string pin)
    {
        bool isApp = pin.StartsWith("shell:AppsFolder\\", StringComparison.OrdinalIgnoreCase);
        bool isFolder = !isApp && Directory.Exists(pin);
        string name = isApp
            ? AppIndex.All.FirstOrDefault(a =>
                a.Target.Equals(pin, StringComparison.OrdinalIgnoreCase))?.Name
              ?? PackageName(pin["shell:AppsFolder\\".Length..])
            : isFolder ? Path.GetFileName(Path.TrimEndingDirectorySeparator(pin))
                       : Path.GetFileNameWithoutExtension(pin);
        // A drive root such as "C:\" has no file name, so the pin itself is used.
        if (name.Length == 0) name = pin;
        if (!isFolder && name.Equals("explorer", StringComparison.OrdinalIgnoreCase)) name = "File Explorer";
        return new AppEntry { Name = name, Target = pin };
    }
}
