/*
 * Maintains the ordered collection of taskbar buttons by merging the saved pins with
 * ManagedShell's grouped windows on the UI dispatcher. Rebuild creates one TaskItem per identity
 * key, pins first, and attaches each visible window to its key's item. It then sorts by the saved
 * task order and patches Items in place with removes, inserts and moves, so existing bindings
 * survive. Window property changes either trigger a full rebuild or refresh one button, and pin
 * edits update the settings, save them and rebuild.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows.Threading;
using ManagedShell.WindowsTasks;

namespace DaltaTra
{
    public sealed class TaskbarModel : IDisposable
    {
        public ObservableCollection<TaskItem> Items { get; } = new();

        private readonly Tasks tasks;
        private readonly SeltabexSettings settings;
        /// <summary>
        /// Windows whose PropertyChanged is subscribed, compared by reference so each instance is
        /// hooked once and unhooked when it leaves the list or on Dispose.
        /// </summary>
        private readonly HashSet<ApplicationWindow> hooked = new(ReferenceEqualityComparer.Instance);
        /// <summary>
        /// Caches each pin's identity key, since resolving a shortcut reads the link. Entries for
        /// pins no longer in settings are pruned on each rebuild.
        /// </summary>
        private readonly Dictionary<string, string> pinKeys = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
        private bool disposed;

        public TaskbarModel(Tasks tasks, SeltabexSettings settings)
        {
            this.tasks = tasks;
            this.settings = settings;
            tasks.GroupedWindows.CollectionChanged += WindowsChanged;
            Rebuild();
        }

        private void WindowsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) => Rebuild();

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            tasks.GroupedWindows.CollectionChanged -= WindowsChanged;
            foreach (var window in hooked) window.PropertyChanged -= Window_PropertyChanged;
            hooked.Clear();
        }

        private string PinKey(string pin)
        {
            if (!pinKeys.TryGetValue(pin, out var key))
                pinKeys[pin] = key = TaskIdentity.Pin(pin, ShellIcons.ReadLink, pin.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase) && Directory.Exists(pin));
            return key;
        }

        public void Rebuild()
        {
            // Calls from other threads are queued to the dispatcher, because Items is bound to the
            // UI.
            if (!dispatcher.CheckAccess()) { dispatcher.BeginInvoke(Rebuild); return; }
            if (disposed) return;
            var current = tasks.GroupedWindows.Cast<ApplicationWindow>().Where(w => w.ShowInTaskbar).ToList();
            var currentSet = new HashSet<ApplicationWindow>(current, ReferenceEqualityComparer.Instance);
            foreach (var window in hooked.Where(w => !currentSet.Contains(w)).ToArray())
            {
                window.PropertyChanged -= Window_PropertyChanged;
                hooked.Remove(window);
            }
            var next = new List<TaskItem>();
            var byKey = new Dictionary<string, TaskItem>(StringComparer.OrdinalIgnoreCase);
            var pins = (settings.Pins ?? new()).Where(p => !string.IsNullOrWhiteSpace(p)).ToList();
            foreach (var stale in pinKeys.Keys.Except(pins, StringComparer.OrdinalIgnoreCase).ToArray()) pinKeys.Remove(stale);
            foreach (var pin in pins)
            {
                var key = PinKey(pin);
                // Two pins that resolve to the same key collapse into the first one.
                if (byKey.ContainsKey(key)) continue;
                // An existing item is reused only when both pin and key still agree, which keeps
                // its loaded icon and cycle position.
                var item = Items.FirstOrDefault(i => i.Pin == pin && i.MatchKey == key) ?? new TaskItem { Pin = pin, MatchKey = key, Name = AppEntry.FromPin(pin).Name };
                item.Windows.Clear();
                byKey[key] = item;
                next.Add(item);
            }
            foreach (var window in current)
            {
                if (hooked.Add(window)) window.PropertyChanged += Window_PropertyChanged;
                var key = TaskIdentity.Window(window.WinFileName, window.AppUserModelID, window.IsUWP, window.Handle);
                var packaged = TaskIdentity.AppsFolder + window.AppUserModelID;
                // A window whose app id matches a pinned packaged app joins that pin, even when
                // its path-based key would differ.
                if (!string.IsNullOrWhiteSpace(window.AppUserModelID) && byKey.ContainsKey(packaged)) key = packaged;
                if (!byKey.TryGetValue(key, out var item))
                {
                    // Unpinned items are matched by key only, so a running app keeps its button
                    // across rebuilds.
                    item = Items.FirstOrDefault(i => i.Pin == null && i.MatchKey.Equals(key, StringComparison.OrdinalIgnoreCase)) ?? new TaskItem { MatchKey = key };
                    item.Windows.Clear();
                    item.Name = !string.IsNullOrWhiteSpace(window.WinFileDescription) ? window.WinFileDescription
                        : !string.IsNullOrWhiteSpace(window.WinFileName) ? Path.GetFileNameWithoutExtension(window.WinFileName) : window.Title;
                    byKey[key] = item;
                    next.Add(item);
                }
                item.Windows.Add(window);
            }
            var saved = settings.TaskOrder;
            if (saved != null && saved.Count > 0)
            {
                // Keys missing from the saved order rank last. ThenBy on the build index keeps
                // ties in build order, which puts pins before unpinned apps.
                int rank(TaskItem i) { var n = saved.FindIndex(k => k.Equals(i.MatchKey, StringComparison.OrdinalIgnoreCase)); return n >= 0 ? n : int.MaxValue; }
                next = next.Select((it, n) => (it, n)).OrderBy(x => rank(x.it)).ThenBy(x => x.n).Select(x => x.it).ToList();
            }
            // Removing from the end keeps earlier indices valid. The next loop then inserts or
            // moves each item into its target slot, so afterwards Items matches next.
            for (int i = Items.Count - 1; i >= 0; i--)
                if (!next.Contains(Items[i])) Items.RemoveAt(i);
            for (int i = 0; i < next.Count; i++)
            {
                var old = Items.IndexOf(next[i]);
                if (old < 0) Items.Insert(i, next[i]);
                else if (old != i) Items.Move(old, i);
            }
            // Every item is refreshed, because window lists were cleared and refilled even on
            // reused items.
            foreach (var item in Items) item.Refresh();
        }

        private void Window_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Re-posted to the dispatcher like Rebuild, and windows unhooked in the meantime are
            // ignored.
            if (!dispatcher.CheckAccess()) { dispatcher.BeginInvoke(() => Window_PropertyChanged(sender, e)); return; }
            if (disposed || sender is not ApplicationWindow window || !hooked.Contains(window)) return;
            switch (e.PropertyName)
            {
                // A null or empty property name means anything may have changed, so it is handled
                // as an identity change.
                case null:
                case "":
                case nameof(ApplicationWindow.ShowInTaskbar):
                case nameof(ApplicationWindow.WinFileName):
                case nameof(ApplicationWindow.IsUWP):
                case nameof(ApplicationWindow.AppUserModelID):
                    // These change which identity the window resolves to, so the taskbar has to
                    // re-evaluate grouping. Everything else is just a state update for one button.
                    Rebuild();
                    break;
                case nameof(ApplicationWindow.State):
                case nameof(ApplicationWindow.Icon):
                case nameof(ApplicationWindow.Title):
                    // Only the button that holds this window refreshes its bound state.
                    Items.FirstOrDefault(it => it.Windows.Any(w => w == window))?.Refresh();
                    break;
            }
        }

        public bool IsPinned(string target)
            => Items.Any(i => i.Pin != null && i.MatchKey.Equals(PinKey(target), StringComparison.OrdinalIgnoreCase));

        public void SetPinned(string target, bool pinned)
        {
            var key = PinKey(target);
            SetPin(target, key, pinned);
            SavePins();
        }

        /// <summary>
        /// Pins each target, then places all their keys together at index before a single save and
        /// rebuild. Nothing is saved when targets is empty.
        /// </summary>
        internal void SetPinned(IEnumerable<string> targets, int index)
        {
            var placed = new List<string>();
            foreach (var t in targets)
            {
                var key = PinKey(t);
                SetPin(t, key, true);
                placed.Add(key);
            }
            if (placed.Count == 0) return;
            Place(placed, index);
            SavePins();
        }

        private void SetPin(string target, string key, bool pinned)
        {
            var pins = settings.Pins ??= new List<string>();
            // Matching is by key rather than by string. Unpinning therefore removes every pin that
            // resolves to the same app, and pinning skips a target whose app is already pinned.
            if (!pinned) { pins.RemoveAll(p => !string.IsNullOrWhiteSpace(p) && PinKey(p).Equals(key, StringComparison.OrdinalIgnoreCase)); return; }
            if (!pins.Any(p => !string.IsNullOrWhiteSpace(p) && PinKey(p).Equals(key, StringComparison.OrdinalIgnoreCase))) pins.Add(target);
        }

        private void SavePins()
        {
            settings.Save();
            Rebuild();
        }

        private void Place(IEnumerable<string> keys, int index)
        {
            // The order is computed from the current button keys, so items not yet in the saved
            // order gain a position.
            settings.TaskOrder = TaskOrder.Place(Items.Select(i => i.MatchKey), keys, index, settings.TaskOrder ?? new());
        }

        public void Move(TaskItem item, int index)
        {
            if (!Items.Contains(item)) return;
            Place(new[] { item.MatchKey }, index);
            Rebuild();
        }

        public void TogglePin(TaskItem item)
        {
            // Pins the item when it has no pin and unpins it otherwise, using the same target
            // Launch would use.
            if (item.LaunchTarget is { } target && !string.IsNullOrWhiteSpace(target)) SetPinned(target, item.Pin == null);
        }
    }
}
