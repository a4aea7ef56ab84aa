/*
 * Turns a set of choices plus install locations into an ordered array of Change records, one per
 * file, registry value, shortcut or wallpaper to apply, without applying any of them. Plan
 * validates the normalized choices, always adds the package first, then adds each selected piece
 * in turn. Registry writes go through a local Set helper. The terminal piece parses the template
 * twice, once in Fragment to rewrite paths and once to pull out the first profile's defaults and
 * colour scheme.
 */
using System.IO;
using System.Text.Json.Nodes;

namespace ZalsaVex;

/// <summary>Pure decisions: given what you chose and where things live, what Windows gets told to do.</summary>
internal static class Recipe
{
    /// <summary>
    /// WithMidnight looks for this text to tell whether the profile already carries the block.
    /// </summary>
    public const string MidnightMark = "# Seltabex Bell: Midnight prompt";

    /// <summary>Ships inside the PowerShell profile. The kit's own profile dot-sources it from a checkout, which installed users do not have.</summary>
    public static string WithMidnight(string profile, Locations paths)
    {
        // Returning early keeps repeated applies from stacking duplicate blocks.
        if (profile.Contains(MidnightMark)) return profile;
        // Each quote is doubled because the path lands in a PowerShell single-quoted literal, so
        // C:\a'b becomes C:\a''b.
        var source = Path.Combine(paths.Home, "Assets\\terminal\\midnight.ps1").Replace("'", "''");
        var block = $"{MidnightMark} in every PowerShell 7 window (restoring Seltabex Bell removes it)\r\n"
            + $"$seltabexMidnight = '{source}'\r\n"
            + "if (Test-Path -LiteralPath $seltabexMidnight) { . ([scriptblock]::Create([IO.File]::ReadAllText($seltabexMidnight))) }\r\n";
        // An empty profile becomes just the block. Otherwise trailing whitespace is trimmed and
        // one blank line separates the old text from the block.
        return profile.Length == 0 ? block : profile.TrimEnd() + "\r\n\r\n" + block;
    }

    /// <summary>The fragment as shipped, with the placeholder path and shell filled in.</summary>
    public static string Fragment(string template, Locations paths)
    {
        // Parse throws on malformed JSON, and the indexer below throws if "profiles" is missing.
        var fragment = JsonNode.Parse(template)!;
        foreach (var profile in fragment["profiles"]!.AsArray())
            foreach (var key in new[] { "backgroundImage", "icon", "commandline" })
            {
                var node = profile![key];
                // A profile without one of these keys is left alone for that key.
                if (node is null) continue;
                var value = node.GetValue<string>().Replace("%MIDNIGHT%", paths.Home);
                // With Pwsh set, "powershell.exe -NoLogo" becomes "pwsh.exe -NoLogo". Only the
                // exact prefix with a trailing space matches.
                if (key == "commandline" && paths.Pwsh && value.StartsWith("powershell.exe "))
                    value = "pwsh.exe " + value["powershell.exe ".Length..];
                profile[key] = value;
            }
        return fragment.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>The system sounds, keyed by app then event name.</summary>
    public static readonly System.Collections.Generic.Dictionary<string, string> Sounds = new()
    {
        [@".Default\.Default"] = "ClickButton_Important",
        [@".Default\SystemAsterisk"] = "OpenInfoPanel",
        [@".Default\SystemExclamation"] = "TrickCardError",
        [@".Default\SystemHand"] = "Error",
        [@".Default\SystemQuestion"] = "Opendialog",
        [@".Default\SystemNotification"] = "Memo_Open",
        [@".Default\Notification.Default"] = "DoorBell",
        [@".Default\Notification.IM"] = "SelectGlass",
        [@".Default\Notification.Mail"] = "Memo_Open",
        [@".Default\Notification.Reminder"] = "Trick_Bell",
        [@".Default\Notification.SMS"] = "SelectGlass",
        [@".Default\MailBeep"] = "Memo_Open",
        [@".Default\DeviceConnect"] = "BottleChange",
        [@".Default\DeviceDisconnect"] = "PutGlass",
        [@".Default\DeviceFail"] = "TrickCardError",
        [@".Default\WindowsUAC"] = "Opendialog",
        [@".Default\WindowsLogon"] = "OpenBarDoor_Entrance",
        [@".Default\WindowsLogoff"] = "CloseBarDoor",
        [@".Default\SystemExit"] = "CloseBarDoor",
        [@".Default\WindowsUnlock"] = "UnlockBarDoor",
        [@".Default\LowBatteryAlarm"] = "Playerlimit",
        [@".Default\CriticalBatteryAlarm"] = "Blackout",
        [@".Default\MessageNudge"] = "Kiss",
        [@".Default\ChangeTheme"] = "SealFemme",
        [@"Explorer\EmptyRecycleBin"] = "PlayerVomit_Toilet",
        [@"Explorer\BlockedPopup"] = "DoorIsLocked",
        [@"Explorer\SecurityBand"] = "JustLocked",
    };

    public static readonly string[] Folders = { "Sketchbook", "Records", "Letters" };

    public static readonly string[] Cursors =
        { "Arrow", "Hand", "IBeam", "Crosshair", "Wait", "AppStarting", "No", "SizeAll", "SizeNS", "SizeWE", "SizeNWSE", "SizeNESW" };

    /// <summary>The Spicetify theme files laid down for Spotify.</summary>
    public static readonly string[] ThemeFiles = { "color.ini", "user.css" };

    public static readonly string[] Papers = { "Rose", "Frost", "Vigil" };

    public static Change[] Plan(Choices requested, Locations paths, string template, string manifest, Func<string, string> readTheme, Func<string, bool>? directoryExists = null)
    {
        // The choices are normalized before validation, so a layout of "off" also drops the pet
        // and opening before anything is planned.
        var selected = requested.Normalize();
        // This rejects an empty selection, an unknown layout, or a paper not listed in Papers,
        // where the match is case-sensitive.
        if (!selected.Any || (selected.Layout is not ("bar" or "dock" or "off"))
            || (selected.Paper != "off" && Array.IndexOf(Papers, selected.Paper) < 0))
            throw new ArgumentException("Choose at least one available piece.");

        // The package is always the first change in the list.
        var changes = new List<Change>
        {
            new(Kind.Package, paths.Home, manifest),
        };

        if (selected.Terminal)
        {
            changes.Add(new(Kind.File, paths.Fragment, Fragment(template, paths)));
            if (paths.PwshProfile is { } profile)
            {
                // The current profile text is read at plan time, so the planned content is the
                // whole file with the block appended.
                var existing = File.Exists(profile) ? File.ReadAllText(profile) : "";
                changes.Add(new(Kind.File, profile, WithMidnight(existing, paths)));
            }

            using var fragment = System.Text.Json.JsonDocument.Parse(template);
            // Only the first profile supplies the defaults. GetProperty throws if any of these
            // fields is absent.
            var element = fragment.RootElement.GetProperty("profiles")[0];
            var font = element.GetProperty("font");
            var theme = new TerminalDefaults(
                element.GetProperty("guid").GetString()!,
                element.GetProperty("colorScheme").GetString()!,
                font.GetProperty("face").GetString()!,
                font.GetProperty("size").GetDouble());
            // Single throws unless exactly one scheme carries the profile's colorScheme name.
            var scheme = fragment.RootElement.GetProperty("schemes").EnumerateArray()
                .Single(candidate => candidate.GetProperty("name").GetString() == theme.Scheme);
            // The check is injectable and falls back to the real filesystem.
            directoryExists ??= Directory.Exists;
            var json = System.Text.Json.JsonSerializer.Serialize(theme);
            // Only install locations whose folder already exists get a settings change, and every
            // one of them gets the same JSON.
            foreach (var settings in TerminalSettings.Paths(paths.Local))
                if (directoryExists(Path.GetDirectoryName(settings)!))
                    changes.Add(new(Kind.TerminalSettings, settings, json));

            // The legacy console reads HKCU\Console at every launch.
            for (var index = 0; index < TerminalSettings.ColorNames.Length; index++)
            {
                // The D2 format pads the index, so index 3 becomes ColorTable03.
                var palette = $"ColorTable{index:D2}";
                var color = TerminalSettings.ConsoleColor(scheme.GetProperty(TerminalSettings.ColorNames[index]).GetString()!);
                Set("Console", palette, color, "DWord");
            }
            Set(@"Console", "ScreenColors", "00000007", "DWord");
            Set(@"Console", "PopupColors", "00000007", "DWord");
        }

        if (selected.Spotify)
            foreach (var file in ThemeFiles)
                changes.Add(new(Kind.File,
                    Path.Combine(paths.Roaming ?? Path.GetFullPath(Path.Combine(paths.Local, @"..\Roaming")), "spicetify", "Themes", "FemmeSeltabex", file),
                    readTheme(file)));

        if (selected.Sounds)
        {
            // This registers the display name under the scheme key.
            Set(@"AppEvents\Schemes\Names\SeltabexMidnight", "", "Seltabex Bell");
            // Each of the 27 events is written under both the scheme's own key and .Current,
            // giving 54 values, so the scheme is listed and also active.
            foreach (var (path, wav) in Sounds)
                foreach (var leaf in new[] { "SeltabexMidnight", ".Current" })
                    Set($@"AppEvents\Schemes\Apps\{path}\{leaf}", "", paths.File(@"Assets\sounds\" + wav + ".wav"), "ExpandString");
            // Naming the active scheme comes after its event values are planned.
            Set(@"AppEvents\Schemes", "", "SeltabexMidnight");
        }

        if (selected.Pointers)
            foreach (var name in Cursors)
                Set(@"Control Panel\Cursors", name, paths.File(@"Studio\" + name + ".cur"), "ExpandString");

        if (selected.Accent)
        {
            Set(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize", "AppsUseLightTheme", "0", "DWord");
            Set(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize", "SystemUsesLightTheme", "0", "DWord");
            Set(@"Software\Microsoft\Windows\DWM", "AccentColor", "FF782DFF", "DWord");
            Set(@"Software\Microsoft\Windows\DWM", "ColorPrevalence", "1", "DWord");
        }

        if (selected.Paper != "off")
            changes.Add(new(Kind.Wallpaper, "Desktop", paths.File(@"Studio\" + selected.Paper + ".png")));

        // The settings shortcut is planned even when the layout is off, unlike the shell shortcut
        // below.
        changes.Add(new(Kind.Shortcut, paths.Link, paths.File("ZalsaVex.exe")));
        if (selected.Layout != "off")
        {
            changes.Add(new(Kind.Shortcut, paths.ShellLink, paths.File("DaltaTra.exe")));
            // The path is quoted so a home folder with spaces still launches as one executable.
            Set(@"Software\Microsoft\Windows\CurrentVersion\Run", "FemmeSeltabex", $"\"{paths.File("DaltaTra.exe")}\"");
        }

        // Callers receive the changes in the order they were added.
        return changes.ToArray();

        // Registry changes carry the key in the path position, then the value, name and type, with
        // "String" as the default type.
        void Set(string key, string name, string value, string type = "String") =>
            changes.Add(new(Kind.Registry, key, value, name, type));
    }
}
