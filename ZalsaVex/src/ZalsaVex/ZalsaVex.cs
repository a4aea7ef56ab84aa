/*
 * Builds fixed-size WPF canvases from small drawing helpers, renders them to PNG files, and runs a
 * borderless always-updating watch window. The Design extension methods place every element at
 * absolute canvas coordinates and return it, so callers can tweak it further. Terminal, Collection
 * and NightWatch.Card compose those helpers into complete scenes. NightWatch rebuilds its whole
 * content from Card once a minute, first with system load figures and then, if a media session
 * reports a title, with that track.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Windows.Media.Control;

namespace ZalsaVex;

internal static class Design
{
    /// <summary>
    /// Hex colour strings shared by the scenes; Studio.Ink turns each into a brush wherever one is
    /// needed.
    /// </summary>
    public const string Cream = "FFF1E6", Pink = "FF6098", Gold = "F4BE8A", Dim = "CAB2C4", Mint = "86E3D8", Line = "624054";

    public static Canvas Page(int w, int h, string bg = "170F1C") => new()
    {
        Width = w, Height = h, Background = Studio.Ink(bg), ClipToBounds = true
    };
    /// <summary>
    /// Positions through Canvas attached properties before adding, then returns the same element,
    /// so helpers like Box and Label can hand the element back to their caller.
    /// </summary>
    public static T At<T>(this Canvas p, T item, double x, double y) where T : FrameworkElement
    {
        Canvas.SetLeft(item, x); Canvas.SetTop(item, y);
        p.Children.Add(item);
        return item;
    }
    /// <summary>
    /// A null edge yields zero border thickness rather than a thickness with no brush.
    /// </summary>
    public static Border Box(this Canvas p, double x, double y, double w, double h,
        string fill, string? edge = null, int radius = 8) =>
        p.At(new Border
        {
            Width = w, Height = h,
            Background = Studio.Ink(fill),
            CornerRadius = new(radius),
            BorderBrush = edge is null ? null : Studio.Ink(edge),
            BorderThickness = new(edge is null ? 0 : 1)
        }, x, y);
    public static TextBlock Label(this Canvas p, string text, double x, double y,
        double size = 16, string color = Cream, string face = "", double width = double.NaN, bool center = false)
    {
        // A NaN width leaves the block auto-sized on one line; any real width turns wrapping on.
        // An empty or unknown face falls back to Studio.Tall, the same family as "tall".
        var item = new TextBlock
        {
            Text = text, FontSize = size, Foreground = Studio.Ink(color), Width = width,
            FontFamily = face switch { "title" => Studio.Title, "tall" => Studio.Tall,
                "mono" => new("Consolas"), _ => Studio.Tall },
            TextWrapping = double.IsNaN(width) ? TextWrapping.NoWrap : TextWrapping.Wrap,
            TextAlignment = center ? TextAlignment.Center : TextAlignment.Left
        };
        return p.At(item, x, y);
    }
    public static Image Art(this Canvas p, ImageSource image, double x, double y, double w, double h,
        double opacity = 1)
    {
        // Uniform stretch keeps the source aspect ratio inside the w by h box, so art may not fill
        // it completely.
        var item = new Image
        {
            Source = image, Width = w, Height = h, Opacity = opacity,
            Stretch = Stretch.Uniform
        };
        RenderOptions.SetBitmapScalingMode(item, BitmapScalingMode.HighQuality);
        return p.At(item, x, y);
    }
    public static Button Click(this Canvas p, string label, double x, double y, double w,
        double h, Action action, bool primary = false, bool invisible = false)
    {
        var surface = primary ? "FF6498" : "362034";
        var focus = Mint; var hover = Cream; var outline = primary ? "FF98B3" : Line;
        // Recomputes the button's brushes from its current state. Keyboard focus outranks hover,
        // which outranks the resting outline. An invisible button keeps a transparent fill until
        // hovered.
        void Paint(Button b) {
            b.BorderBrush = Studio.Ink(b.IsKeyboardFocused ? focus : b.IsMouseOver ? hover :
                invisible ? "00000000" : outline);
            b.BorderThickness = new(b.IsKeyboardFocused ? 3 : 1);
            b.Background = Studio.Ink(invisible ? b.IsMouseOver ? "10FFD8E4" : "00000000" : primary ?
                b.IsMouseOver ? "FF91B6" : Pink :
                b.IsMouseOver ? "512A43" : "362034");
        }
        // The template binds the Border's background, brush and thickness to the button's own
        // properties, so what Paint assigns appears on screen without a new template.
        var template = new ControlTemplate(typeof(Button));
        var chrome = new FrameworkElementFactory(typeof(Border));
        chrome.SetValue(Border.CornerRadiusProperty, new CornerRadius(7));
        chrome.SetBinding(Border.BorderThicknessProperty, new System.Windows.Data.Binding("BorderThickness")
            { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        chrome.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background")
            { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        chrome.SetBinding(Border.BorderBrushProperty, new System.Windows.Data.Binding("BorderBrush")
            { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        chrome.AppendChild(content);
        template.VisualTree = chrome;
        var b = new Button
        {
            Width = w, Height = h, Content = invisible ? "" : label, Foreground = Studio.Ink(primary ? "220E1B" : Cream),
            FontFamily = Studio.Tall, FontSize = h >= 40 ? 17 : 14, TabIndex = 0,
            Cursor = Cursors.Hand, Template = template,
            Background = Studio.Ink(invisible ? "00000000" : surface)
        };
        // Paint runs once so the first frame matches the resting state; the four handlers after it
        // repaint on every focus or hover change.
        Paint(b);
        b.GotKeyboardFocus += (_, _) => Paint(b);
        b.LostKeyboardFocus += (_, _) => Paint(b);
        b.MouseEnter += (_, _) => Paint(b);
        b.MouseLeave += (_, _) => Paint(b);
        b.Click += (_, _) => action();
        // The accessible name uses the label even for invisible buttons, whose visible content is
        // empty.
        AutomationProperties.SetName(b, label);
        p.Children.Add(b);
        Canvas.SetLeft(b, x);
        Canvas.SetTop(b, y);
        return b;
    }

    public static void Save(FrameworkElement visual, string file)
    {
        // The visual's explicit Width and Height set the output size, so a canvas made by Page
        // renders at exactly its page size.
        var size = new Size(visual.Width, visual.Height);
        // An element that sets no size, such as the restart panel, renders at the size it asks for.
        if (double.IsNaN(size.Width) || double.IsNaN(size.Height)) { visual.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity)); size = visual.DesiredSize; }
        // Measure, Arrange and UpdateLayout lay out an element that was never shown in a window;
        // without them RenderTargetBitmap would capture an unarranged tree.
        visual.Measure(size);
        visual.Arrange(new Rect(size));
        visual.UpdateLayout();
        // At 96 DPI one device-independent unit is one pixel, so a 900 by 500 page becomes a 900
        // by 500 image.
        var bitmap = new RenderTargetBitmap((int)size.Width, (int)size.Height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        File.WriteAllBytes(file, Studio.Png(bitmap));
    }

    /// <summary>A sample terminal window scene.</summary>
    public static Canvas Terminal()
    {
        var p = Page(900, 500, "130E1B");
        // Each prompt spans two lines: the time, glyph and path, then the command 27 units lower.
        // The scene's calls space prompts 74 units apart.
        void Prompt(int y, string path, string command) {
            p.Label("10:14 pm", 36, y, 19, "99859C", "mono");
            p.Label("♦", 141, y, 19, Mint, "mono");
            p.Label(path, 171, y, 19, "F8D8A0", "mono");
            p.Label("seltabex> " + command, 36, y + 27, 19, "F8E0E8", "mono");
        }
        p.Box(0, 0, 900, 44, "251B2B", radius: 0);
        p.Box(10, 7, 240, 42, "130E1B", radius: 8);
        p.Art(Studio.Image("seal"), 22, 14, 22, 22);
        p.Label("Femme Seltabex - Midnight     ×", 56, 14, 14);
        p.Label("+    ˅", 270, 9, 19);
        p.Label("–       □       ×", 786, 10, 16);
        p.Art(Studio.Image("look"), 452, 20, 448, 480, .22);
        p.Label("Welcome back, Darling.", 36, 76, 19, "F0A0C0", "mono");
        Prompt(122, "~", "Set-Location .\\Music");
        Prompt(196, @"~\Music", "Get-ChildItem -Name");
        p.Label("01   Moonlit Sonata.wav\n02   House of Cards.wav\n03   Dawn.mp3", 36, 257, 19, Dim, "mono");
        Prompt(354, @"~\Music", "");
        // A filled block on the command line of the last, empty prompt.
        p.Box(113, 384, 11, 20, "FF5593", radius: 0);
        return p;
    }

    /// <summary>A scene showing the cursor set and the folder icons.</summary>
    public static Canvas Collection()
    {
        var p = Page(1040, 640);
        p.Label("III    /    MIDNIGHT ATELIER", 48, 30, 15, Gold, "tall");
        p.Label("Pins & keepsakes", 46, 56, 42, Cream, "title");
        p.Label("CUR    32  ·  48  ·  64 px", 795, 74, 16, Dim, "mono");
        // Six cards per row with a 159-unit pitch and 133-unit row step; index 7 lands in column
        // 1, row 1, at x 207, y 269.
        for (var i = 0; i < Recipe.Cursors.Length; i++)
        {
            var x = 48 + (i % 6) * 159;
            var y = 136 + (i / 6) * 133;
            var name = Recipe.Cursors[i];
            p.Box(x, y, 148, 121, "27182B", "513048");
            p.Art(Studio.Symbol(name, 64), x + 42, y + 12, 64, 64);
            p.Label(name, x, y + 85, 16, Cream, "tall", 148, true);
        }
        p.Label("GALLERY     /     ICO    16 – 256 px", 48, 422, 16, Pink, "tall");
        // Only the first three entries of Recipe.Folders are drawn, in 318-unit columns.
        for (var i = 0; i < 3; i++)
        {
            var x = 48 + i * 318;
            var name = Recipe.Folders[i];
            p.Box(x, 468, 306, 126, "27182B", Line);
            p.Art(Studio.Symbol(name, 128), x + 12, 479, 104, 104);
            p.Label(name, x + 130, 511, 25, Cream, "title");
        }
        return p;
    }
}

/// <summary>A small watch face showing the time, memory and disk load
/// and whatever media Windows says is playing.</summary>
internal sealed class NightWatch : Window
{
    /// <summary>
    /// Drives the redraw on each minute boundary; it starts on Loaded and stops on Closed.
    /// </summary>
    private readonly DispatcherTimer minute = new();
    /// <summary>
    /// Blocks overlapping runs of the async Update, for example a timer tick arriving while a media
    /// query is still awaiting.
    /// </summary>
    private bool refreshing;
    /// <summary>
    /// Fetched lazily on the first Update and reused after that.
    /// </summary>
    private GlobalSystemMediaTransportControlsSessionManager? sessions;

    /// <summary>
    /// Sequential layout keeps the fields in the order of the native memory-status structure the
    /// kernel32 call fills.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Memory
    {
        public uint Length, Load;
        public ulong Total, Available, PageTotal, PageFree, VirtualTotal, VirtualFree, Extended;
    }
    [DllImport("kernel32.dll")]
    private static extern bool GlobalMemoryStatusEx(ref Memory memory);

    public NightWatch()
    {
        Title = "Night watch";
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        // WPF only allows transparency on a window with no style chrome, which is why WindowStyle
        // is set to None above.
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        Width = 300; Height = 312;
        // 326 is the 300-unit width plus a 26-unit margin from the right edge of the work area.
        Left = SystemParameters.WorkArea.Right - 326;
        Top = SystemParameters.WorkArea.Top + 28;
        MouseLeftButtonDown += (_, _) => DragMove();
        MouseRightButtonUp += (_, _) => Close();
        ToolTip = "Drag to move    /    Right-click to close";
        // Each start and tick sets the next tick for the coming minute boundary, so the clock turns
        // with the real one.
        void Next() => minute.Interval = TimeSpan.FromSeconds(60 - DateTime.Now.TimeOfDay.TotalSeconds % 60);
        Loaded += (_, _) => { Update(); Next(); minute.Start(); };
        minute.Tick += (_, _) => { Next(); Update(); };
        Closed += (_, _) => minute.Stop();
    }

    /// <summary>
    /// Errors are swallowed by the outer catch, and refreshing is always reset in finally, so one
    /// failed pass does not stop later ticks.
    /// </summary>
    private async void Update()
    {
        if (refreshing) return;
        refreshing = true;
        try
        {
            // The Length field must hold the structure size before the call; Load then reports the
            // percentage of memory in use.
            var memory = new Memory { Length = (uint)Marshal.SizeOf<Memory>() };
            var ram = GlobalMemoryStatusEx(ref memory) ? (int)memory.Load : -1;
            int disk;
            try
            {
                var drive = new DriveInfo(Path.GetPathRoot(Environment.SystemDirectory)!);
                // Percent of the system drive in use, in integer arithmetic: 32 GB free of 100 GB
                // gives 100 - 32 = 68. An IOException turns into -1, which the meters show as a
                // dash.
                disk = (int)(100 - drive.AvailableFreeSpace * 100 / drive.TotalSize);
            }
            catch (IOException) { disk = -1; }
            // The card is shown with the fallback text before any await, so the time and meters
            // update even if the media query stalls or fails.
            Content = Card(DateTime.Now, ram, disk, "No active player", "Now playing");
            sessions ??= await GlobalSystemMediaTransportControlsSessionManager.RequestAsync();
            var session = sessions.GetCurrentSession();
            // Without a current session the fallback card stays. With one, the card is replaced
            // only if the session reports a non-blank title.
            if (session is not null)
            {
                var media = await session.TryGetMediaPropertiesAsync();
                var state = session.GetPlaybackInfo()?.PlaybackStatus.ToString() ?? "Media";
                if (media is not null && !string.IsNullOrWhiteSpace(media.Title))
                    Content = Card(DateTime.Now, ram, disk, media.Title, $"{state}   /   {media.Artist}");
            }
        }
        catch (Exception) { /* a glanceable widget should never die loudly */ }
        finally { refreshing = false; }
    }
    
    /// <summary>The watch card: time, the playing media and two load meters.</summary>
    public static Canvas Card(DateTime time, int ram, int disk, string title, string artist)
    {
        // The page background is fully transparent, so the rounded boxes alone give the window its
        // outline.
        var p = Design.Page(300, 312, "00000000");
        p.Box(0, 0, 300, 312, "F2170E1C", "995472", 16);
        p.Box(6, 6, 288, 300, "00000000", "563448", 12);
        p.Art(Studio.Image("seal"), 24, 23, 28, 28);
        p.Label(time.ToString("ddd   /   MMM dd").ToUpperInvariant(), 65, 24, 16, Design.Gold, "tall");
        p.Label("NIGHT WATCH", 195, 27, 12, Design.Dim, "tall");
        var clock = time.ToString("h':'mm");
        // The "h:mm" format yields four characters before ten o'clock and five after. The smaller
        // start offset keeps the longer row near the same centre: 60 to 221 for "9:05", 37 to 244
        // for "10:14".
        var x = clock.Length == 4 ? 60 : 37;
        foreach (var digit in clock)
            if (digit == ':') { p.Label(":", x, 52, 50, Design.Pink, "title"); x += 23; }
            else { p.Art(Studio.Image("pink" + digit), x, 58, 46, 61); x += 46; }
        // The am/pm label sits four units past wherever the digit loop stopped, so it follows the
        // clock's width.
        p.Label(time.Hour < 12 ? "am" : "pm", x + 4, 96, 15, Design.Pink, "tall");
        p.Box(24, 135, 252, 1, Design.Line);
        p.Art(Studio.Image("start_spiral"), 22, 154, 42, 42);
        var song = p.Label(title, 76, 146, 19, Design.Cream, "title", 200);
        var by = p.Label(artist, 76, 175, 13, Design.Dim, width: 200);
        // Passing a width made Label turn on wrapping; this switches back to a single line with an
        // ellipsis so long titles cannot push into the meters below.
        foreach (var item in new[] { song, by }) { item.TextWrapping = TextWrapping.NoWrap; item.TextTrimming = TextTrimming.CharacterEllipsis; }
        p.Box(24, 211, 252, 1, Design.Line);
        // Each row starts at y. Twenty segments each
        // stand for 5 percent: a load of 43 lights segments 0 through 8, nine in all. A negative
        // load lights none and shows a dash.
        void Meter(int y, string label, int load, string tint)
        {
            p.Label(label, 24, y, 14, Design.Dim, "tall");
            for (var i = 0; i < 20; i++) p.Box(69 + i * 8, y + 5, 6, 12, i * 5 < load ? tint : "493448", radius: 1);
            p.Label(load < 0 ? "—" : load + "%", 237, y, 14, tint, "tall");
        }
        Meter(228, "RAM", ram, Design.Pink);
        Meter(263, "DISK", disk, Design.Mint);
        return p;
    }

    /// <summary>
    /// Fixed time, load and track values, so the card can be rendered without live system data.
    /// </summary>
    public static Canvas Sample() => Card(new(2026, 12, 12, 22, 14, 0), 43, 68,
        "Moonlit Sonata", "Playing   /   The Midnight Deck");
}
