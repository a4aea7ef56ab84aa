/*
 * Samples processor and memory load on a two-second dispatcher timer and exposes the processor
 * figure as the bar badge. Each sample notifies the bar through the callback given to Start and
 * repaints any open panel through the private redraw event, which a panel joins only while it is
 * loaded. Stop clears the processor baseline, so a restart begins with a fresh reading.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace DaltaTra;

internal sealed class StatsWidget : IBarWidget
{
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(2) };
    private Action? changed;
    private ulong idle, kernel, user;
    /// <summary>
    /// A value of -1 for cpu or ram means no reading yet; it shows as an ellipsis and as an empty
    /// bar.
    /// </summary>
    private double cpu = -1, ram = -1, gb;

    public StatsWidget() => timer.Tick += (_, _) => Sample();

    public string Id => "stats";
    public string Name => "System stats";
    public string Hint => "CPU and memory usage";
    public string Glyph => "\uE9D9";
    public string Badge => cpu < 0 ? "…" : $"{cpu * 100:0}%";

    public void Start(App app, Action changed)
    {
        this.changed = changed;
        // With Paths.Preview set, fixed figures are shown and no timer runs, so no system calls
        // are made.
        if (Paths.Preview) { cpu = .24; ram = .61; gb = 32; return; }
        Sample();
        timer.Start();
    }

    public void Stop()
    {
        timer.Stop();
        // Zeroing kernel marks the previous counters as missing, so the first sample after a
        // restart only sets the baseline.
        kernel = 0;
        cpu = ram = -1;
        changed = null;
    }

    private void Sample()
    {
        if (GetSystemTimes(out ulong i, out ulong k, out ulong u))
        {
            // Processor load needs two readings: the first call records the counters, and each
            // later call hands the deltas since the previous tick to WidgetRules.Busy.
            if (kernel > 0)
                cpu = WidgetRules.Busy(i - idle, k - kernel, u - user);
            idle = i; kernel = k; user = u;
        }

        Memory memory = new() { Length = (uint)Marshal.SizeOf<Memory>() };
        if (GlobalMemoryStatusEx(ref memory) && memory.Total > 0)
        {
            // Used share of physical memory: with 8 of 32 GB available, ram is 1 - 8/32 = 0.75,
            // and gb is the total in 2^30-byte units.
            ram = 1 - (double)memory.Available / memory.Total;
            gb = memory.Total / 1073741824.0;
        }
        changed?.Invoke();
        redraw?.Invoke();
    }

    public void Open(Panel body, App app, Action close)
    {
        void Row(string name, double value)
        {
            DockPanel row = new();
            TextBlock amount = WidgetUI.LabelText(value < 0 ? "…" : $"{100 * value:0}%", 18, "Petal");
            DockPanel.SetDock(amount, Dock.Right);
            row.Children.Add(amount);
            row.Children.Add(WidgetUI.LabelText(name, 16, "Blush"));
            body.Children.Add(row);
            // The fill is scaled horizontally by the fraction, so 0.75 paints three quarters of
            // the track; Math.Max turns the -1 placeholder into an empty bar.
            ScaleTransform mark = new(Math.Max(0, value), 1);
            Border fill = new() { CornerRadius = new CornerRadius(3), Background = WidgetUI.Resource<Brush>("Pink"), RenderTransform = mark };
            Border track = new()
            {
                Background = WidgetUI.Resource<Brush>("Plum"),
                Height = 7,
                CornerRadius = new CornerRadius(3),
                Child = fill,
                Margin = new Thickness(0, 6, 0, 12)
            };
            body.Children.Add(track);
        }
        void Paint()
        {
            body.Children.Clear();
            Row("CPU", cpu);
            Row(ram < 0 ? "RAM" : $"RAM   ·   {ram * gb:0.0} of {gb:0.0} GB", ram);
        }
        Paint();
        // Paint joins redraw only while the panel is in the visual tree, so a closed panel stops
        // being repainted by the timer.
        body.Loaded += (_, _) => redraw += Paint;
        body.Unloaded += (_, _) => redraw -= Paint;
    }

    private event Action? redraw;

    [DllImport("kernel32.dll")] private static extern bool GetSystemTimes(out ulong idle, out ulong kernel, out ulong user);
    [DllImport("kernel32.dll")] private static extern bool GlobalMemoryStatusEx(ref Memory state);

    private struct Memory { public uint Length, Load; public ulong Total, Available, Page, FreePage, Virtual, FreeVirtual, Extended; }
}
