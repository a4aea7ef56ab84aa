/*
 * Keeps an in-memory clipboard history and draws a clock for the bar. ClipboardWidget has a hidden
 * window registered as a clipboard listener. Each update starts a delayed, retried capture that
 * checks the privacy formats and then stores text, a bitmap or PNG data through WidgetRules.Push.
 * Opening the panel renders the list, and clicking a clip puts it back on the clipboard and sends
 * key events to the window that had focus before. A shared generation counter cancels captures
 * that a newer update, Clear or Stop has overtaken. Clock rebuilds its image-digit row and date
 * line once per minute, and only while it is shown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.Json;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using ManagedShell;

namespace DaltaTra;

internal sealed class ClipboardWidget : IBarWidget
{
    [DllImport("user32.dll")] static extern bool AddClipboardFormatListener(nint hwnd);
    [DllImport("user32.dll")] static extern bool RemoveClipboardFormatListener(nint hwnd);
    [DllImport("user32.dll")] static extern uint GetClipboardSequenceNumber();
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern uint RegisterClipboardFormat(string name);
    [DllImport("user32.dll")] static extern bool IsClipboardFormatAvailable(uint format);
    [DllImport("user32.dll")] static extern bool OpenClipboard(nint hwnd);
    [DllImport("user32.dll")] static extern bool CloseClipboard();
    [DllImport("user32.dll")] static extern nint GetClipboardData(uint format);
    [DllImport("kernel32.dll")] static extern nuint GlobalSize(nint handle);
    [DllImport("kernel32.dll")] static extern nint GlobalLock(nint handle);
    [DllImport("kernel32.dll")] static extern bool GlobalUnlock(nint handle);
    private sealed record Clip(string? Text, BitmapSource? Image = null);
    private readonly List<Clip> clips = [];
    private HwndSource? source;
    /// <summary>
    /// exclude and include hold the registered ids of the two privacy formats. own holds the
    /// clipboard sequence number of the widget's own last write, so that write is never captured
    /// back.
    /// </summary>
    private uint exclude, include, own;
    /// <summary>
    /// Bumped by each capture start, Clear and Stop; a capture whose ticket no longer matches gives
    /// up.
    /// </summary>
    private int generation;
    private Action? changed;
    public string Id => "clipboard"; public string Name => "Clipboard"; public string Hint => "Last 25 text and image clips · Memory only";
    public string Glyph => "\uE77F"; public string Badge => clips.Count == 0 ? "" : clips.Count.ToString();
    /// <summary>
    /// In preview mode this only seeds sample clips and registers no listener. If either format
    /// registration returns 0, or the listener cannot be added, source stays null and the panel
    /// reports the listener as unavailable.
    /// </summary>
    public void Start(App app, Action changed)
    {
        this.changed = changed;
        if (Paths.Preview)
        {
            clips.Add(new("Meet me under velvet skies"));
            clips.Add(new(null, (BitmapSource)MusicBox.Cover));
            clips.Add(new("Rose    #D07890"));
            return;
        }
        exclude = RegisterClipboardFormat("ExcludeClipboardContentFromMonitorProcessing");
        include = RegisterClipboardFormat("CanIncludeInClipboardHistory");
        if (exclude == 0 || include == 0) return;
        source = new HwndSource(new HwndSourceParameters("Seltabex Bell clipboard")
        { ParentWindow = new nint(-3), WindowStyle = 0 });
        source.AddHook(OnMessage);
        if (!AddClipboardFormatListener(source.Handle)) { source.Dispose(); source = null; }
    }
    public void Stop()
    {
        // Bumping generation first makes any capture still waiting on Task.Delay return on its
        // next check.
        generation++;
        if (source is not null)
        {
            RemoveClipboardFormatListener(source.Handle); source.Dispose(); source = null;
        }
        clips.Clear(); changed = null;
    }
    private nint OnMessage(nint window, int message, nint w, nint l, ref bool handled)
    {
        if (message == 0x031D && source is not null)
        {
            uint seq = GetClipboardSequenceNumber();
            // Updates caused by Paste are skipped because own holds their sequence number.
            if (seq != own) Capture(seq, ++generation);
        }
        return 0;
    }
    /// <summary>
    /// Returns null when the clipboard cannot be opened, so the caller retries. Otherwise it
    /// returns WidgetRules' verdict from the two formats' presence and, when only include is
    /// present, the 32-bit value stored in it; a missing or shorter-than-4-byte payload counts as
    /// refused.
    /// </summary>
    private bool? Allowed()
    {
        if (source is null || !OpenClipboard(source.Handle)) return null;
        try
        {
            bool skip = IsClipboardFormatAvailable(exclude), hasFlag = IsClipboardFormatAvailable(include);
            if (skip || !hasFlag) return WidgetRules.CanKeep(skip, hasFlag, null);
            nint handle = GetClipboardData(include);
            if (handle == 0 || GlobalSize(handle) < 4) return false;
            nint memory = GlobalLock(handle);
            if (memory == 0) return false;
            try { return WidgetRules.CanKeep(false, true, Marshal.ReadInt32(memory)); }
            finally { GlobalUnlock(handle); }
        }
        finally { CloseClipboard(); }
    }
    /// <summary>
    /// Tries up to 5 times, 25 ms apart, so the clipboard owner can finish writing. Before reading
    /// and again before storing, it checks that no newer update, Clear or Stop has happened. A
    /// COMException leads to another try; any other exception ends the capture.
    /// </summary>
    private async void Capture(uint seq, int ticket)
    {
        for (int retry = 0; retry < 5; retry++)
        {
            await Task.Delay(25);
            if (source is null || ticket != generation || seq == own || GetClipboardSequenceNumber() != seq) return;
            try
            {
                bool? allowed = Allowed();
                if (allowed is null) continue;
                if (!allowed.Value || GetClipboardSequenceNumber() != seq) return;
                Clip? clip = null;
                // Text takes priority over an image, and a "PNG" stream is the last fallback.
                // Images are frozen before they are stored.
                if (System.Windows.Clipboard.ContainsText()) clip = new(System.Windows.Clipboard.GetText());
                else if (System.Windows.Clipboard.ContainsImage() && System.Windows.Clipboard.GetImage() is { } image)
                { image.Freeze(); clip = new(null, image); }
                else if (System.Windows.Clipboard.GetData("PNG") is MemoryStream png)
                {
                    var frame = BitmapFrame.Create(png, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                    frame.Freeze(); clip = new(null, frame);
                }
                // An empty string is not stored, and nothing is stored if the clipboard changed
                // during the read.
                if (clip is null || clip.Text == "" || ticket != generation || GetClipboardSequenceNumber() != seq) break;
                WidgetRules.Push(clips, clip); changed?.Invoke(); redraw?.Invoke(); break;
            }
            catch (COMException) { continue; }
            catch (Exception) { break; }
        }
    }
    /// <summary>
    /// Refuses a target that is 0, hidden or owned by this process, since keys sent there would
    /// land in the shell itself.
    /// </summary>
    private async void Paste(Clip clip, nint target, Action close, TextBlock status)
    {
        if (Paths.Preview || source is null) return;
        if (target == 0 || !Native.IsWindowVisible(target) || WindowCapture.Process(target) == Environment.ProcessId)
        { status.Text = "Focus a destination app first."; return; }
        try
        {
            var output = new DataObject();
            if (clip.Text is not null) output.SetText(clip.Text); else output.SetImage(clip.Image!);
            // Puts the exclusion format on the widget's own write, so Allowed refuses it as well.
            output.SetData("ExcludeClipboardContentFromMonitorProcessing", new MemoryStream(new byte[4]));
            // Passing true asks the clipboard to keep the data after this process exits.
            System.Windows.Clipboard.SetDataObject(output, true);
            own = GetClipboardSequenceNumber();
        }
        catch (Exception) { status.Text = "Clipboard busy. Try again."; return; }
        close(); uint sequence = own;
        Native.SetForegroundWindow(target);
        // The 90 ms wait lets the focus change settle. Pasting is dropped if focus moved, the
        // clipboard changed again or a modifier key is still held, since a held modifier would mix
        // with the sent keys.
        await Task.Delay(90);
        if (source is null || Native.GetForegroundWindow() != target || GetClipboardSequenceNumber() != sequence || System.Windows.Input.Keyboard.Modifiers != ModifierKeys.None)
            return;
        // The same two keys are pressed with flag 0 and then released with KEYEVENTF_KEYUP in reverse
        // order.
        Native.keybd_event(Native.Control, 0, 0, Native.Ours);
        Native.keybd_event(0x56, 0, 0, Native.Ours);
        Native.keybd_event(0x56, 0, Native.KEYEVENTF_KEYUP, Native.Ours);
        Native.keybd_event(Native.Control, 0, Native.KEYEVENTF_KEYUP, Native.Ours);
    }
    /* New clips visually refresh while this page remains open. */
    private event Action? redraw;
    public void Open(Panel body, App app, Action close)
    {
        // The paste target is read once, when the panel opens, before the panel itself takes
        // focus.
        nint target = Paths.Preview ? 0 : Foreground.Last;
        var status = WidgetUI.LabelText("Click a clip to paste", 14, "Dim");
        var clear = WidgetUI.Chip("Clear", "Clear Seltabex’s clipboard history");
        var top = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        DockPanel.SetDock(clear, Dock.Right);
        top.Children.Add(clear); top.Children.Add(status); body.Children.Add(top);
        var list = new StackPanel(); void Render()
        {
            clear.IsEnabled = clips.Count > 0; list.Children.Clear();
            if (clips.Count == 0) list.Children.Add(WidgetUI.LabelText(source is null
                ? "Clipboard listener unavailable." : "New text and images will appear here.", 16, "Blush"));
            foreach (var clip in clips)
            {
                var button = WidgetUI.Chip("", "Paste clip"); button.Margin = new(0, 2, 0, 2);
                button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
                if (clip.Text is not null)
                {
                    // Shows at most 250 characters, with line breaks turned into spaces; the
                    // stored clip stays whole.
                    var label = WidgetUI.LabelText(clip.Text[..Math.Min(250, clip.Text.Length)].ReplaceLineEndings(" "), 15, "Blush");
                    label.TextWrapping = TextWrapping.Wrap; label.TextTrimming = TextTrimming.CharacterEllipsis;
                    button.Content = label;
                }
                else if (clip.Image is { } image)
                {
                    button.Height = 70;
                    var row = new StackPanel { Orientation = Orientation.Horizontal };
                    row.Children.Add(new System.Windows.Controls.Image { Source = image, Width = 72, Height = 60, Margin = new(0,0,10,0) });
                    row.Children.Add(WidgetUI.LabelText($"Image   ·   {image.PixelWidth} × {image.PixelHeight}", 14, "Dim"));
                    button.Content = row;
                }
                button.Click += (_, _) => Paste(clip, target, close, status); list.Children.Add(button);
            }
        }
        // Bumping generation also drops a capture that is still in progress, so a cleared history
        // is not refilled at once.
        clear.Click += (_, _) => { generation++; clips.Clear(); changed?.Invoke(); Render(); };
        body.Children.Add(new ScrollViewer { Content = list, MaxHeight = 295, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        // Render is attached to redraw only while the panel is loaded, so a closed panel is not
        // rebuilt when a capture lands.
        Render(); body.Loaded += (_, _) => redraw += Render; body.Unloaded += (_, _) => redraw -= Render;
    }
}

/// <summary>
/// A StackPanel holding the hour and minute digit images with a two-dot separator and an am/pm
/// label, plus an optional date line; changing either property rebuilds it at once.
/// </summary>
public sealed class Clock : StackPanel
{
    public static readonly DependencyProperty DigitHeightProperty = DependencyProperty.Register(
        nameof(DigitHeight), typeof(double), typeof(Clock), new(24d, (d, _) => ((Clock)d).Render(true)));
    public static readonly DependencyProperty ShowDateProperty = DependencyProperty.Register(
        nameof(ShowDate), typeof(bool), typeof(Clock), new(true, (d, _) => ((Clock)d).Render(true)));
    public double DigitHeight { get => (double)GetValue(DigitHeightProperty); set => SetValue(DigitHeightProperty, value); }
    public bool ShowDate { get => (bool)GetValue(ShowDateProperty); set => SetValue(ShowDateProperty, value); }
    /// <summary>
    /// Loaded and frozen once for all clocks; the array index is the digit value.
    /// </summary>
    private static readonly BitmapSource[] digits = new BitmapSource[10];
    static Clock()
    {
        for (int index = 0; index < 10; index++)
        {
            var source = new BitmapImage(new Uri($"pack://application:,,,/Assets/img/pink{index}.png"));
            source.Freeze(); digits[index] = source;
        }
    }
    /// <summary>
    /// Only '0' to '9' are valid, because c - '0' indexes the ten bitmaps. The negative side
    /// margins, 6% of the height each, pull neighbouring digits closer together.
    /// </summary>
    internal static Image Digit(char c, double h)
    {
        var image = new Image
        {
            Source = digits[c - '0'], Height = h,
            Margin = new Thickness(-h * 0.06, 0, -h * 0.06, 0)
        };
        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
        return image;
    }
    /* Time advances only while this element is actually shown, re-anchored
     * to just past each minute. */
    private readonly DispatcherTimer timer = new();
    private string last = "";
    public Clock()
    {
        Orientation = Orientation.Vertical; VerticalAlignment = VerticalAlignment.Center;
        timer.Tick += (_, _) => UpdateTimer();
        IsVisibleChanged += (_, _) => UpdateTimer();
        Unloaded += (_, _) => timer.Stop();
        Loaded += (_, _) => UpdateTimer();
        Render(true);
    }
    private void UpdateTimer()
    {
        timer.Stop();
        if (!IsVisible || !IsLoaded) return;
        DateTime now = DateTime.Now;
        Render(false);
        // Aims at 20 ms past the next minute. At 37.500 s the interval is 60020 - 37000 - 500 =
        // 22520 ms, so the next tick lands at 0.020 s of the next minute.
        timer.Interval = TimeSpan.FromMilliseconds(60020 - now.Second * 1000 - now.Millisecond);
        timer.Start();
    }
    /// <summary>
    /// When force is false, the rebuild is skipped if the formatted minute string equals the last
    /// one, so repeated visibility or load events cost nothing.
    /// </summary>
    private void Render(bool force)
    {
        var now = Paths.Preview ? new DateTime(2026, 12, 12, 22, 14, 0) : DateTime.Now;
        string full = now.ToString("h:mm tt ddd MMM d");
        if (!force && full == last) return;
        last = full; Children.Clear();
        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
        double d = DigitHeight;
        // "%h" gives the 12-hour value without a leading zero, so one or two digit images.
        foreach (char c in now.ToString("%h")) row.Children.Add(Digit(c, d));
        var pulse = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(d * .08, 0, d * .08, 0)
        };
        // The "Pink", "Blush" and "Cond" resources must be reachable from this element, or
        // FindResource throws.
        var pinkDot = (Brush)FindResource("Pink");
        pulse.Children.Add(new Ellipse
        {
            Width = d * .16, Height = d * .16, Fill = pinkDot,
            Margin = new Thickness(0, 0, 0, d * .18)
        });
        pulse.Children.Add(new Ellipse { Width = d * .16, Height = d * .16, Fill = pinkDot });
        row.Children.Add(pulse);
        foreach (char c in now.ToString("mm")) row.Children.Add(Digit(c, d));
        row.Children.Add(new TextBlock
        {
            Text = now.ToString("tt").ToLowerInvariant(), Foreground = (Brush)FindResource("Pink"),
            FontFamily = (FontFamily)FindResource("Cond"), FontSize = Math.Max(11, d * .46),
            VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(3, 0, 0, d * .05)
        });
        Children.Add(row);
        if (ShowDate)
            Children.Add(new TextBlock
            {
                Text = now.ToString("ddd, MMM d").ToUpperInvariant(), Foreground = (Brush)FindResource("Blush"),
                FontFamily = (FontFamily)FindResource("Cond"), FontSize = 12,
                HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, -1, 0, 0), Opacity = .85
            });
        ToolTip = now.ToString("dddd, MMMM d, yyyy  h:mm tt");
    }
}
