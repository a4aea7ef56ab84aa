/*
 * Turns pins and live windows into comparable string keys, so that a pinned shortcut and the
 * window it launches fall into the same taskbar group, and decides whether a process may be ended.
 * Keys carry a prefix: exe: for program paths, the AppsFolder prefix for packaged app ids, link:
 * for shortcuts whose target can't be read, and hwnd: as a last resort. Pin and Window both send
 * paths through Executable, so version directories are dropped the same way on both sides.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace DaltaTra
{
    internal static class TaskIdentity
    {
        public const string AppsFolder = @"shell:AppsFolder\";

        private static readonly HashSet<string> ProtectedImages = new(StringComparer.OrdinalIgnoreCase)
        {
            "explorer.exe", "DaltaTra.exe", "ZalsaVex.exe", "sihost.exe", "dwm.exe",
            "ApplicationFrameHost.exe", "ShellExperienceHost.exe", "StartMenuExperienceHost.exe",
            "SearchHost.exe", "SearchApp.exe", "TextInputHost.exe", "RuntimeBroker.exe", "dllhost.exe",
        };

        /// <summary>
        /// Refuses process 0, the shell's own process, a blank image, any image whose file name is
        /// in ProtectedImages whatever its folder, critical or elevated processes, and processes of
        /// another user.
        /// </summary>
        internal static bool CanEnd(uint pid, uint shellPid, string image, bool critical, bool elevated, bool sameUser)
            => pid != 0 && pid != shellPid && !string.IsNullOrWhiteSpace(image)
            && !ProtectedImages.Contains(Path.GetFileName(image)) && !critical && !elevated && sameUser;

        // A shortcut pinned from an app's Start menu entry starts its installer, which launches the
        // app under a new version directory, as "<Install>\Update.exe --processStart App.exe". The
        // live window never reports the Update.exe path, so the pin key couldn't match it.
        private static readonly Regex ProcessStart = new(@"(?:^|\s)--processStart(?:\s+|=)(?:""([^""]+)""|(\S+))", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// Matches folder names such as 1.2.3, app-1.2.3 or 1.2.3-beta, and also 1.2; a bare 1 does
        /// not match.
        /// </summary>
        private static readonly Regex VersionDir = new(@"^(?:[A-Za-z]+-)?\d+(?:\.\d+){1,3}(?:-[\w.]+)?$", RegexOptions.CultureInvariant);

        public static string Pin(string pin, Func<string, (string? Target, string Arguments)> readLink, bool folder = false)
        {
            if (pin.StartsWith(AppsFolder, StringComparison.OrdinalIgnoreCase)) return pin;
            // Folders and plain files skip link resolution, so readLink is only called for .lnk
            // files.
            if (folder || !pin.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase)) return Executable(pin);

            var (target, arguments) = readLink(pin);
            if (string.IsNullOrWhiteSpace(target))
            {
                // A File Explorer shortcut whose target can't be read still maps to explorer.exe
                // in the Windows folder, so it groups with Explorer windows.
                if (Path.GetFileNameWithoutExtension(pin).Equals("File Explorer", StringComparison.OrdinalIgnoreCase))
                    return Executable(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"));
                return "link:" + pin;
            }

            if (Path.GetFileName(target).Equals("Update.exe", StringComparison.OrdinalIgnoreCase))
            {
                var start = ProcessStart.Match(arguments);
                if (start.Success)
                {
                    var app = start.Groups[1].Success ? start.Groups[1].Value : start.Groups[2].Value;
                    // Example: target C:\X\Update.exe with --processStart "App.exe" gives
                    // exe:C:\X\App.exe. That matches a window at C:\X\app-1.2.3\App.exe once
                    // Executable drops the version folder.
                    return Executable(Path.Combine(Path.GetDirectoryName(target) ?? "", app));
                }
            }
            return Executable(target);
        }

        public static string Window(string? path, string? id, bool packaged, nint handle)
        {
            // A packaged window is keyed by its app id, while an unpackaged one uses its id only
            // when no path is known.
            if ((packaged || string.IsNullOrWhiteSpace(path)) && !string.IsNullOrWhiteSpace(id)) return AppsFolder + id;
            if (!string.IsNullOrWhiteSpace(path)) return Executable(path);
            // The handle is written in hex and is distinct per window, so windows keyed this way
            // never group together.
            return $"hwnd:{handle:X}";
        }

        private static string Executable(string path)
        {
            var folder = Path.GetDirectoryName(path);
            if (folder != null && VersionDir.IsMatch(Path.GetFileName(folder)))
                path = Path.Combine(Path.GetDirectoryName(folder) ?? "", Path.GetFileName(path));
            return "exe:" + path;
        }
    }
}
