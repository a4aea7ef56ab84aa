/*
 * Shows a hover popup with one live DWM thumbnail per window of a task, up to six, and lets each
 * be peeked, closed or activated. ShowFor builds a cell for each window and shows the popup
 * off-screen so the handle exists. It then registers the thumbnails, measures itself and moves
 * above the anchor. Place then sizes each thumbnail in physical pixels on every layout pass. The
 * peek timer, the recall delay and the close timer share the peekTarget, peeking and item state,
 * and HidePreview tears all of it down.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ManagedShell.Common.Helpers;
using ManagedShell.WindowsTasks;

namespace DaltaTra;

// hover preview: a thumbnail of each window of a task. A borderless topmost window,
// hidden from the task list, shows one live DWM thumbnail per window. Dwell on a
// thumbnail and the real window peeks; click it to bring that window fully forward.
internal sealed class TaskPreview : Window
{
    [StructLayout(LayoutKind.Sequential)]
    private struct RECT { public int L, T, R, B; }
    [StructLayout(LayoutKind.Sequential)]
    private struct SIZE { public int X, Y; }
    [StructLayout(LayoutKind.Sequential)]
    private struct DWM_THUMBNAIL_PROPERTIES
    {
        public int dwFlags;
        public RECT rcDestination, rcSource;
        public byte opacity;
        public bool fVisible, fSourceClientAreaOnly;
    }
    private const int DWM_TNP_RECTDESTINATION = 0x1, DWM_TNP_OPACITY = 0x4,
        DWM_TNP_VISIBLE = 0x8, DWM_TNP_SOURCECLIENTAREAONLY = 0x10;

    [DllImport("dwmapi.dll")]
    private static extern int DwmRegisterThumbnail(nint dest, nint src, out nint thumb);
    [DllImport("dwmapi.dll")]
    private static extern int DwmUnregisterThumbnail(nint thumb);
    [DllImport("dwmapi.dll")]
    private static extern int DwmUpdateThumbnailProperties(nint thumb, ref DWM_THUMBNAIL_PROPERTIES props);
    [DllImport("dwmapi.dll")]
    private static extern int DwmQueryThumbnailSourceSize(nint thumb, out SIZE size);
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int value, int size);

    private const double ThumbW = 208, ThumbH = 128;

    private readonly StackPanel row = new()
    {
        Orientation = Orientation.Horizontal,
        Margin = new Thickness(6)
    };
    /// <summary>
    /// The first tuple item is the inner thumbnail Border, not the outer cell; Place positions DWM
    /// thumbnails against it. A thumb of IntPtr.Zero marks a failed registration.
    /// </summary>
    private readonly List<(Border cell, ApplicationWindow window, nint thumb)> slots = new();
    // hide a few hundred ms after the cursor leaves, so it can be crossed
    private readonly DispatcherTimer closer = new() { Interval = TimeSpan.FromMilliseconds(300) };
    // dwell before peeking, so sweeping across the thumbnails doesn't flash one per cell
    private readonly DispatcherTimer peekTimer = new() { Interval = TimeSpan.FromMilliseconds(400) };
    /// <summary>
    /// Set in SourceInitialized, so it stays zero until the first Show.
    /// </summary>
    private nint hwnd;
    private nint owner;
    private TaskItem? item;
    /// <summary>
    /// Window a pending or active hover wants to peek; zero means the cursor is over no cell.
    /// </summary>
    private nint peekTarget;
    /// <summary>
    /// Window currently being peeked; zero when no peek is showing.
    /// </summary>
    private nint peeking;

    /// <summary>
    /// Both report nothing while hidden, so callers can't act on a stale task.
    /// </summary>
    public bool Hovered => IsVisible && IsMouseOver;
    public TaskItem? Item => IsVisible ? item : null;

    public TaskPreview()
    {
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        ShowActivated = false;  // hovering must not steal focus from the thing you're typing in
        Topmost = true;
        SizeToContent = SizeToContent.WidthAndHeight;
        Background = (Brush)Application.Current.FindResource("Ink");
        BorderBrush = (Brush)Application.Current.FindResource("Rose");
        BorderThickness = new Thickness(1);
        Content = row;

        // Rechecks IsMouseOver on tick, so re-entering just before the deadline keeps the popup
        // open.
        closer.Tick += (_, _) => { closer.Stop(); if (!IsMouseOver) HidePreview(); };
        MouseLeave += (_, _) => closer.Start();
        MouseEnter += (_, _) => closer.Stop();
        SourceInitialized += (_, _) =>
        {
            hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            WindowHelper.HideWindowFromTasks(hwnd);
            WindowHelper.ExcludeWindowFromPeek(hwnd);
            int preference = 2;  // DWMWCP_ROUND
            DwmSetWindowAttribute(hwnd, 33, ref preference, 4);  // DWMWA_WINDOW_CORNER_PREFERENCE
        };
        // Place runs on every layout pass, keeping DWM regions aligned when the content resizes.
        LayoutUpdated += (_, _) => Place();
    }

    public void ShowFor(TaskItem it, FrameworkElement anchor)
    {
        closer.Stop();
        // The owning window is excluded from peek once each time it changes, and it becomes the
        // PeekOwner for later peeks.
        if (Window.GetWindow(anchor) is { } owning)
        {
            nint h = new System.Windows.Interop.WindowInteropHelper(owning).Handle;
            if (h != owner)
            {
                owner = h;
                WindowHelper.ExcludeWindowFromPeek(h);
            }
        }
        // Same task, still visible, same window count: keep the existing cells and thumbnails
        // rather than rebuild.
        if (IsVisible && item == it && slots.Count == it.Windows.Count) return;
        Clear();
        item = it;

        foreach (var w in it.Windows.Take(6))
        {
            var title = new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(w.Title) ? it.Name : w.Title,
                Foreground = (Brush)Application.Current.FindResource("Blush"),
                FontSize = 12,
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxWidth = ThumbW - 26,
                Margin = new Thickness(2, 0, 0, 4)
            };
            var close = new Button
            {
                Content = "\uE711",
                FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                FontSize = 10,
                Width = 22,
                Height = 20,
                Padding = new Thickness(0),
                ToolTip = "Close window",
                Style = (Style)Application.Current.FindResource("Flat")
            };
            // Marks the click handled so it stops bubbling, then hides the popup, because the
            // closed window's cell would otherwise linger.
            close.Click += (_, e) => { e.Handled = true; w.Close(); HidePreview(); };
            var header = new DockPanel();
            DockPanel.SetDock(close, Dock.Right);
            header.Children.Add(close);
            header.Children.Add(title);

            var thumb = new Border { Width = ThumbW, Height = ThumbH, Background = Brushes.Transparent };
            var cell = new Border
            {
                Padding = new Thickness(6),
                Margin = new Thickness(2),
                CornerRadius = new CornerRadius(8),
                Background = Brushes.Transparent,
                Child = new StackPanel { Children = { header, thumb } },
                Cursor = Cursors.Hand
            };
            cell.MouseEnter += (_, _) =>
            {
                cell.Background = (Brush)Application.Current.FindResource("Plum");
                PeekSoon(w.Handle);
            };
            cell.MouseLeave += (_, _) =>
            {
                cell.Background = Brushes.Transparent;
                EndPeek();
            };
            cell.MouseLeftButtonUp += (_, _) =>
            {
                // Recalls the peek immediately instead of after the delay, so nothing is left
                // peeked over the window being activated.
                EndPeek(true);
                HidePreview();
                TaskItem.Activate(w);
            };
            row.Children.Add(cell);
            slots.Add((thumb, w, IntPtr.Zero));
        }

        // measure and place: centered over the taskbar button, kept on screen
        Left = -32000;
        Top = -32000;
        Show();
        for (int i = 0; i < slots.Count; i++)
        {
            if (DwmRegisterThumbnail(hwnd, slots[i].window.Handle, out nint thumb) == 0)
                slots[i] = (slots[i].cell, slots[i].window, thumb);
        }
        UpdateLayout();

        var source = PresentationSource.FromVisual(anchor);
        // PointToScreen gives device pixels, and these factors convert them to DIPs; at 150%
        // scaling M11 is 1/1.5, so an origin of 600 becomes 400, and a 48-wide anchor gives x =
        // 424.
        double scaleX = source?.CompositionTarget.TransformFromDevice.M11 ?? 1;
        double scaleY = source?.CompositionTarget.TransformFromDevice.M22 ?? 1;
        var origin = anchor.PointToScreen(new Point(0, 0));
        double x = origin.X * scaleX + anchor.ActualWidth / 2;
        double y = origin.Y * scaleY;
        // An anchor at the very bottom edge is treated as if it sat 84 DIPs up, so the popup still
        // clears it.
        if (y > SystemParameters.PrimaryScreenHeight - 8)
            y = SystemParameters.PrimaryScreenHeight - 84;
        Left = Math.Clamp(x - ActualWidth / 2, 0, Math.Max(0, SystemParameters.PrimaryScreenWidth - ActualWidth));
        // Sits 8 DIPs above the anchor, never above the screen top.
        Top = Math.Max(0, y - ActualHeight - 8);
        Place();
    }

    // each thumbnail sits centred in its cell, its region recomputed from the source size
    private void Place()
    {
        if (!IsVisible || hwnd == IntPtr.Zero) return;
        var source = PresentationSource.FromVisual(this);
        if (source == null) return;
        var dpi = source.CompositionTarget.TransformToDevice;  // DWM coords are physical px
        foreach (var (cell, _, thumb) in slots)
        {
            if (thumb == IntPtr.Zero) continue;
            DwmQueryThumbnailSourceSize(thumb, out var src);
            var tl = cell.TransformToAncestor(this).Transform(new Point(0, 0));
            double w = ThumbW, h = ThumbH;
            // Fits the source inside 208 by 128, keeping its aspect: a 1920 by 1080 source gives
            // scale min(0.1083, 0.1185) = 0.1083, so 208 by about 117, inset about 5.5 vertically.
            // A failed size query leaves the full box.
            if (src.X > 0 && src.Y > 0)
            {
                double scale = Math.Min(ThumbW / src.X, ThumbH / src.Y);
                w = src.X * scale;
                h = src.Y * scale;
            }
            // The DIP corners are converted by TransformToDevice and then truncated to ints for
            // the RECT.
            var p1 = dpi.Transform(new Point(tl.X + (ThumbW - w) / 2, tl.Y + (ThumbH - h) / 2));
            var p2 = dpi.Transform(new Point(tl.X + (ThumbW + w) / 2, tl.Y + (ThumbH + h) / 2));
            var props = new DWM_THUMBNAIL_PROPERTIES
            {
                dwFlags = DWM_TNP_RECTDESTINATION | DWM_TNP_OPACITY | DWM_TNP_VISIBLE | DWM_TNP_SOURCECLIENTAREAONLY,
                rcDestination = new RECT { L = (int)p1.X, T = (int)p1.Y, R = (int)p2.X, B = (int)p2.Y },
                opacity = 255,
                fVisible = true,
                fSourceClientAreaOnly = false  // the whole window, frame included
            };
            DwmUpdateThumbnailProperties(thumb, ref props);
        }
    }

    // the window the preview belongs to, or the preview itself before it has one
    private nint PeekOwner => owner == 0 ? hwnd : owner;

    private void PeekSoon(nint target)
    {
        peekTarget = target;
        peekTimer.Stop();
        // Removing before adding keeps exactly one Tick subscription however often hovering
        // happens.
        peekTimer.Tick -= PeekTick;
        peekTimer.Tick += PeekTick;
        if (peeking != IntPtr.Zero) { PeekTick(null, EventArgs.Empty); return; }  // already peeking: slide straight over
        peekTimer.Start();
    }

    private void PeekTick(object? s, EventArgs e)
    {
        peekTimer.Stop();
        // The hover may have ended, or the popup hidden, before the dwell ran out.
        if (!IsVisible || peekTarget == IntPtr.Zero) return;
        try
        {
            WindowHelper.PeekWindow(true, peekTarget, PeekOwner);
            // Recorded only after PeekWindow returns; a throw leaves peeking unchanged and is only
            // logged.
            peeking = peekTarget;
        }
        catch (Exception ex) { Paths.Log("peek: " + ex.Message); }
    }

    // recall is delayed a beat, so moving on to the next thumbnail can take the peek over
    private void EndPeek(bool now = false)
    {
        peekTimer.Stop();
        // Cleared first, so RecallPeek can tell whether a newer hover has arrived.
        peekTarget = IntPtr.Zero;
        if (peeking == IntPtr.Zero) return;
        if (now) { RecallPeek(); return; }
        // Each call starts its own 120 ms timer. Leaving cell A and entering B sets peekTarget to
        // B and peeks B at once, so A's timer later finds peekTarget nonzero and does nothing.
        var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(120) };
        t.Tick += (_, _) => { t.Stop(); RecallPeek(); };
        t.Start();
    }

    // recall the peek only if nothing has been hovered since, otherwise it would snap
    // a peek that has already moved to the next thumbnail back
    private void RecallPeek()
    {
        if (peekTarget != IntPtr.Zero || peeking == IntPtr.Zero) return;
        // Exceptions are dropped, and peeking is cleared either way, so a failed recall isn't
        // retried.
        try { WindowHelper.PeekWindow(false, peeking, PeekOwner); } catch { }
        peeking = IntPtr.Zero;
    }

    /// <summary>
    /// Let outside code, such as the taskbar button, drive the same close timer as the popup's own
    /// mouse events.
    /// </summary>
    public void LeaveSoon() => closer.Start();
    public void Stay() => closer.Stop();

    public void HidePreview()
    {
        closer.Stop();
        EndPeek(true);
        Clear();
        item = null;
        Hide();
    }

    private void Clear()
    {
        // Only slots that registered hold a thumbnail handle; each is unregistered before the list
        // is dropped.
        foreach (var (_, _, thumb) in slots)
            if (thumb != IntPtr.Zero) DwmUnregisterThumbnail(thumb);
        slots.Clear();
        row.Children.Clear();
    }
}
