/*
 * Represents one taskbar button: an optional pin plus the live windows grouped under it, with
 * bindable state derived from those windows. TaskbarModel fills Windows and calls Refresh after
 * each rebuild. A click launches the app when nothing runs, toggles a lone window between
 * minimized and active, or cycles through several windows. Launching and opening dropped files use
 * the pin first, then a packaged app key, then the first window's program path.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows.Media;
using ManagedShell.WindowsTasks;

namespace DaltaTra
{
    public sealed class TaskItem : INotifyPropertyChanged
    {
        // Granular notifications let bindings update the icon, dots, and tooltip separately instead of
        // rebuilding every item on every window state change.
        private static readonly PropertyChangedEventArgs[] StateChanges = new[]
        {
            new PropertyChangedEventArgs(nameof(Icon)), new PropertyChangedEventArgs(nameof(IsRunning)),
            new PropertyChangedEventArgs(nameof(IsMulti)), new PropertyChangedEventArgs(nameof(IsActive)),
            new PropertyChangedEventArgs(nameof(IsFlashing)), new PropertyChangedEventArgs(nameof(Tooltip)),
        };

        public string MatchKey { get; set; } = "";
        public string Name { get; set; } = "";
        public string? Pin { get; set; }
        public List<ApplicationWindow> Windows { get; } = new();

        private ImageSource? pinIcon;
        /// <summary>
        /// Makes the pin icon lookup happen once, even when it returns null, after which window
        /// icons are used instead.
        /// </summary>
        private bool pinIconLoaded;
        /// <summary>
        /// Remembers the index of the last window activated, for clicks when no window is
        /// recognised as active.
        /// </summary>
        private int cycle;

        public ImageSource? Icon
        {
            get
            {
                if (Pin != null && !pinIconLoaded) { pinIconLoaded = true; pinIcon = ShellIcons.Get(Pin, 48); }
                return pinIcon ?? Windows.FirstOrDefault(w => w.Icon != null)?.Icon;
            }
        }
        public bool IsRunning => Windows.Count > 0;
        public bool IsMulti => Windows.Count > 1;
        public bool IsActive => Windows.Any(w => w.State == ApplicationWindow.WindowState.Active);
        public bool IsFlashing => Windows.Any(w => w.State == ApplicationWindow.WindowState.Flashing);
        public string Tooltip => Windows.Count switch
        {
            0 => Name,
            1 => string.IsNullOrWhiteSpace(Windows[0].Title) ? Name : Windows[0].Title,
            _ => $"{Name} ({Windows.Count} windows)",
        };

        public event PropertyChangedEventHandler? PropertyChanged;
        public void Refresh() { foreach (var args in StateChanges) PropertyChanged?.Invoke(this, args); }

        /// <summary>
        /// Returns the only window when it is active or was the last foreground window and isn't
        /// already minimized. Otherwise it returns null, so a click activates the window instead of
        /// minimizing it.
        /// </summary>
        internal ApplicationWindow? SingleWindowToMinimize => Windows.Count == 1
            && (Windows[0].State == ApplicationWindow.WindowState.Active || Windows[0].Handle == Foreground.Last)
            && !Windows[0].IsMinimized ? Windows[0] : null;

        public void Click()
        {
            if (Windows.Count == 0) { Launch(); return; }
            if (Windows.Count == 1)
            {
                if (SingleWindowToMinimize is { } sole) sole.Minimize();
                else Activate(Windows[0]);
                return;
            }
            var active = Windows.FindIndex(w => w.State == ApplicationWindow.WindowState.Active || w.Handle == Foreground.Last);
            // Example: with three windows and index 1 active, cycle becomes 2. With none active,
            // the stored cycle is reduced modulo the count in case windows have closed since.
            cycle = active >= 0 ? (active + 1) % Windows.Count : cycle % Windows.Count;
            Activate(Windows[cycle]);
        }

        internal static void Activate(ApplicationWindow window)
            => App.ActivateTask(window.Handle, window.BringToFront);

        internal string? LaunchTarget
        {
            get
            {
                // A pin wins, then a packaged app key taken from MatchKey, then the first window's
                // program path. MatchKey values with the exe: or other prefixes are never launched
                // directly.
                var target = Pin ?? (MatchKey.StartsWith(TaskIdentity.AppsFolder, StringComparison.OrdinalIgnoreCase) ? MatchKey : null);
                return target ?? Windows.FirstOrDefault()?.WinFileName;
            }
        }

        public void Launch()
        {
            var target = LaunchTarget;
            if (string.IsNullOrEmpty(target)) return;
            AppEntry.FromPin(target).Launch();
        }

        public void OpenFiles(IEnumerable<string> files)
        {
            var target = LaunchTarget;
            var items = files.ToList();
            try
            {
                // With no target, or a packaged app, each file is opened with its own default
                // handler instead.
                if (string.IsNullOrEmpty(target) || target.StartsWith(TaskIdentity.AppsFolder, StringComparison.OrdinalIgnoreCase))
                {
                    foreach (var file in items) Process.Start(new ProcessStartInfo(file) { UseShellExecute = true });
                    return;
                }
                string quoted(string f) => "\"" + f + "\"";
                // Each path is wrapped in double quotes so a path with spaces stays one argument.
                var args = string.Join(" ", items.Select(quoted));
                Process.Start(new ProcessStartInfo(target, args) { UseShellExecute = true });
            }
            catch (Exception ex) { Paths.Log($"open with {target}: {ex.Message}"); }
        }
    }
}
