/*
 * Renders the kit's artwork in code with WPF. Paper builds a wallpaper from a print image,
 * gradients, dials and seeded stars. Symbol draws folder icons and cursors on a 32-unit grid, and
 * Icon packs Symbol renders at several sizes into icon or cursor file bytes. All drawing goes
 * through Paint, which turns a drawing callback into a frozen bitmap, while Star, Dial and
 * Inscription are shared strokes reused across pictures. Asset files (prints, images and fonts)
 * are resolved through Library, which is rooted at the Assets folder under the program's base
 * directory.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ZalsaVex;

/// <summary>
/// Resolves asset names by joining them to the folder it was built with. It does not check that the
/// file exists. Names written with backslashes resolve on any system.
/// </summary>
internal sealed class FolderLibrary(string folder) : ILibrary
{
    public string PathOf(string asset) => Path.Combine(folder, asset.Replace('\\', Path.DirectorySeparatorChar));
}

internal static class Studio
{
    public static ILibrary Library { get; } = new FolderLibrary(Path.Combine(AppContext.BaseDirectory, "Assets"));
    public static string Asset(string path) => Library.PathOf(path);
    /// <summary>
    /// Names containing a slash are taken as paths under the asset folder. Plain names become
    /// img/&lt;name&gt;.png, so "seal" loads img/seal.png.
    /// </summary>
    public static BitmapImage Image(string name)
    {
        var i = new BitmapImage();
        i.BeginInit(); i.UriSource = new Uri(Asset(name.Contains('/') ? name : "img/" + name + ".png"));
        // OnLoad reads the whole file during EndInit, so the file is not held open. Freeze makes
        // the image read-only and usable from any thread.
        i.CacheOption = BitmapCacheOption.OnLoad; i.EndInit(); i.Freeze(); return i;
    }
    /// <summary>
    /// Hex digits come without the leading #. Six digits give an opaque color, and eight put alpha
    /// first, as in the "30" + tint washes below.
    /// </summary>
    public static Color ColorOf(string hex) => (Color)ColorConverter.ConvertFromString("#" + hex);
    public static SolidColorBrush Ink(string hex) => new(ColorOf(hex));
    /// <summary>
    /// The trailing separator makes the fonts folder the base location, so "./#family" picks the
    /// named family from font files inside it. Each call builds a new FontFamily.
    /// </summary>
    public static FontFamily Font(string family) => new(new Uri(Asset("fonts") + Path.DirectorySeparatorChar), "./#" + family);
    public static FontFamily Title => Font("Amarante");
    public static FontFamily Tall => Font("Oswald Medium");
    /// <summary>
    /// Drawing uses device-independent units at 96 DPI, so one unit is one pixel. The bitmap is
    /// frozen so other threads can use it.
    /// </summary>
    public static BitmapSource Paint(int w, int h, Action<DrawingContext> draw)
    {
        var v = new DrawingVisual();
        using (var dc = v.RenderOpen()) draw(dc);
        var b = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
        b.Render(v); b.Freeze(); return b;
    }
    public static byte[] Png(BitmapSource frame)
    {
        var enc = new PngBitmapEncoder(); enc.Frames.Add(BitmapFrame.Create(frame));
        using var ms = new MemoryStream(); enc.Save(ms); return ms.ToArray();
    }
    /// <summary>
    /// Centers the text on (x, y) using its measured width and height. The title font is used only
    /// when title is set.
    /// </summary>
    static void Inscription(DrawingContext dc, string line, double x, double y, double size, string color, bool title = false)
    {
        var text = new FormattedText(line, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface(title ? Title : Tall, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal), size, Ink(color), 1);
        dc.DrawText(text, new Point(x - text.Width / 2, y - text.Height / 2));
    }
    /// <summary>
    /// Draws a four-point star centered at (x, y). The vertical points reach r from the center and
    /// the side points reach 0.7 r.
    /// </summary>
    public static void Star(DrawingContext dc, double x, double y, double r, string tint)
    {
        // Pushed in this order, the scale applies to the unit shape first and the translation then
        // moves it. The two pops restore the caller's transform.
        dc.PushTransform(new TranslateTransform(x, y));
        dc.PushTransform(new ScaleTransform(r, r));
        dc.DrawGeometry(Ink(tint), null, Geometry.Parse("M0,-1 Q.08,-.1 .7,0 Q.08,.1 0,1 Q-.08,.1 -.7,0 Q-.08,-.1 0,-1Z"));
        dc.Pop(); dc.Pop();
    }
    /// <summary>
    /// Draws concentric rings at 82, 91, 98 and 100 percent of the radius, plus 120 marks at
    /// 3-degree steps.
    /// </summary>
    public static void Dial(DrawingContext dc, Point center, double radius, string tint)
    {
        // The "88" prefix gives the tint partial alpha. The line width grows with the radius, e.g.
        // about 2.1 for radius 810.
        var pen = new Pen(Ink("88" + tint), radius / 380);
        foreach (var scale in new[] { 0.82, 0.91, 0.98, 1.0 })
            dc.DrawEllipse(null, pen, center, radius * scale, radius * scale);
        for (var k = 0; k < 120; k++)
        {
            var theta = k * Math.PI / 60;
            Point P(double scale) => center + new Vector(Math.Cos(theta), Math.Sin(theta)) * radius * scale;
            // Every tenth mark (every 30 degrees) is a star. Of the rest, every fifth is a longer
            // tick that starts at 0.925 instead of 0.95.
            if (k % 10 == 0) { var p = P(0.95); Star(dc, p.X, p.Y, radius * 0.04, tint); }
            else dc.DrawLine(pen, P(k % 5 == 0 ? 0.925 : 0.95), P(0.97));
        }
    }
    /// <summary>
    /// Height is kept at 16:9, e.g. width 1920 gives 1080. All coordinates below are in a 2560 by
    /// 1440 design space.
    /// </summary>
    public static BitmapSource Paper(string print, int width = 2560) => Paint(width, width * 9 / 16, dc =>
        {
            // This scale lets one layout serve any output width. The matching Pop is the last step
            // of the callback.
            dc.PushTransform(new ScaleTransform(width / 2560.0, width / 2560.0));
            // Any print name other than Frost or Vigil, including Rose, gets the third tint.
            var tint = print == "Frost" ? "71EFEC" : print == "Vigil" ? "FFC386" : "FF6094";
            var page = new Rect(0, 0, 2560, 1440);
            dc.DrawRectangle(Ink("110C18"), null, page);
            // The print is shifted 434 units right, so its right part falls outside the page and
            // is cut off.
            dc.DrawImage(Image("prints/" + print + ".png"), new Rect(434, 0, 2560, 1440));
            // Layers go back to front: base fill, print, tint wash, left-to-right fade,
            // top-to-bottom fade, faint dial, stars, then the title block.
            dc.DrawRectangle(Ink("30" + tint), null, page);
            var fade = new LinearGradientBrush { EndPoint = new Point(1, 0) };
            foreach (var (color, stop) in new[] { ("110C18", 0.0), ("180F20", 0.23), ("EF190F22", 0.35),
                ("18110C18", 0.68), ("4C110C18", 1.0) })
                fade.GradientStops.Add(new GradientStop(ColorOf(color), stop));
            dc.DrawRectangle(fade, null, page);
            var toe = new LinearGradientBrush { EndPoint = new Point(0, 1) };
            foreach (var (color, stop) in new[] { ("99110C18", 0.0), ("00110C18", 0.30), ("00110C18", 0.60), ("110C18", 0.965) })
                toe.GradientStops.Add(new GradientStop(ColorOf(color), stop));
            dc.DrawRectangle(toe, null, page);
            dc.PushOpacity(0.38);
            Dial(dc, new Point(1710, 680), 810, tint);
            dc.Pop();
            // The fixed seed places the stars the same way on every render. Every 17th star is
            // large (radius 12), and the others get radius 2 to 5.
            var rng = new Random(35);
            for (var i = 0; i < 195; i++)
                Star(dc, 320 + rng.Next(2170), 50 + rng.Next(1260), i % 17 == 0 ? 12 : rng.Next(2, 6), "98" + tint);
            Dial(dc, new Point(680, 535), 132, tint);
            dc.DrawImage(Image("seal"), new Rect(590, 445, 180, 180));
            Inscription(dc, "Femme Seltabex", 680, 760, 103, "FFF0E6", title: true);
            // The caption falls through like the tint does, so an unknown print is labelled as the
            // third one.
            var line = print == "Rose" ? "I    /    R O S E"
                : print == "Frost" ? "II    /    F R O S T" : "III    /    V I G I L";
            Inscription(dc, line, 680, 864, 29, tint);
            // A short rule and a star flank the caption on each side, mirrored through side.
            foreach (var side in new[] { -1, 1 })
            {
                dc.DrawLine(new Pen(Ink(tint), 1), new Point(680 + side * 120, 864), new Point(680 + side * 222, 864));
                Star(dc, 680 + side * 236, 864, 13, tint);
            }
            dc.Pop();
        });
    /// <summary>
    /// Hotspots are in the 32-unit design grid, and Icon scales them for each size. Names not
    /// listed get the center (16, 16).
    /// </summary>
    public static (int X, int Y) Hotspot(string name) => name switch { "Arrow" or "AppStarting" => (3, 2), "Hand" => (11, 3), _ => (16, 16) };
    /// <summary>
    /// Draws on a 32 by 32 unit grid scaled to the requested pixel size. Names matching no earlier
    /// branch are drawn as the two-arm or four-arm sizing mark.
    /// </summary>
    public static BitmapSource Symbol(string name, int pixels) => Paint(pixels, pixels, dc =>
        {
            dc.PushTransform(new ScaleTransform(pixels / 32.0, pixels / 32.0));
            var ink = Ink("1C0D20"); var cream = Ink("FFEEDC"); var tint = Ink("FF3C82");
            // Folder names share one outline and differ only in fill color and center image.
            if (Recipe.Folders.Contains(name))
            {
                var color = name == "Records" ? "7ADAD9" : name == "Letters" ? "F3BB7A" : "FF5594";
                var fill = Ink(color);
                Mark("M2,26 V6 Q2,4 4,4 H12 L15,7 H28 Q30,7 30,9 V26Z", fill, ink);
                Mark("M4,21 V10 L25,7 V21Z", cream, ink, 0.7);
                Mark("M1,12 Q1,11 3,11 H29 Q31,11 31,13 L29,27 Q29,28 27,28 H5 Q3,28 3,26Z", ink, fill, 1);
                Mark("M3,13 H29 L27.4,26 H5Z", Ink("3C2038"), fill, 0.4);
                dc.DrawImage(Image(name == "Records" ? "start_spiral" : name == "Letters" ? "start_ring" : "seal"), new Rect(10, 13.5, 12, 12));
                Star(dc, 25, 16, 2.5, "FFF2DD");
            }
            else if (name is "Arrow" or "AppStarting")
            {
                Mark("M3,2 L24,18 L15,19 L20,28 L14,30 L10,21 L4,27Z", ink, cream, 1.6);
                Mark("M5,6 L18,16 L11,16 L6,21Z", tint, tint, 0.4);
                Star(dc, 9, 13, 3, "FFF2EA");
                if (name == "AppStarting") dc.DrawImage(Image("start_spiral"), new Rect(16, 0, 16, 16));
            }
            else if (name == "Hand")
            {
                Mark("M8,16 V5 C8,1 13,1 13,5 V11 Q16,8 18,12 Q21,10 23,14 Q28,11 28,17 L25,25 V29 H10 V25 L3,16 Q2,11 8,16Z", ink, cream);
                Mark("M10,26 H25 V29 H10Z", tint, ink, 0.5);
                Star(dc, 17, 19, 5, "FF599A");
            }
            else if (name is "Wait" or "No")
            {
                dc.DrawEllipse(ink, new Pen(cream, 1.5), new Point(16, 16), 13, 13);
                dc.DrawImage(Image(name == "Wait" ? "start_spiral" : "seal"), new Rect(4, 4, 24, 24));
                if (name == "No") dc.DrawLine(new Pen(tint, 3), new Point(6, 26), new Point(26, 6));
            }
            else if (name == "IBeam")
            {
                Mark("M9,2 H23 V5 H18 V27 H23 V30 H9 V27 H14 V5 H9Z", ink, cream);
                Star(dc, 16, 16, 5, "FF3C82");
            }
            else
            {
                // Arms point up at angle 0. Odd k adds a 180-degree flip and k of 2 or more adds
                // 90, so SizeAll and Crosshair get arms at 0, 180, 90 and 270 degrees, and SizeWE
                // gets 90 and 270.
                var angle = name switch { "SizeWE" => 90, "SizeNWSE" => -45, "SizeNESW" => 45, _ => 0 };
                for (var k = 0; k < (name is "SizeAll" or "Crosshair" ? 4 : 2); k++)
                {
                    dc.PushTransform(new RotateTransform(angle + k % 2 * 180 + k / 2 * 90, 16, 16));
                    Mark(name == "Crosshair" ? "M14,2 H18 V12 H14Z" : "M16,1 L22,9 H18 V15 H14 V9 H10Z", ink, cream);
                    dc.Pop();
                }
                Star(dc, 16, 16, 6, "FF3C82");
            }
            dc.Pop();

            // Parses the path data and draws it with the given fill and border, using rounded
            // joins.
            void Mark(string data, Brush fill, Brush border, double line = 1.4) =>
                dc.DrawGeometry(fill, new Pen(border, line) { LineJoin = PenLineJoin.Round }, Geometry.Parse(data));
        });
    /// <summary>
    /// Builds an icon file, or a cursor file when cursor is set, holding one 32-bit image per size
    /// together with its transparency mask.
    /// </summary>
    public static byte[] Icon(string name, bool cursor)
    {
        var sizes = cursor ? new[] { 32, 48, 64 } : new[] { 16, 24, 32, 48, 64, 128, 256 };
        using var file = new MemoryStream(); using var writer = new BinaryWriter(file);
        // The header holds a reserved zero, then type 1 for an icon or 2 for a cursor, then the
        // image count.
        writer.Write((ushort)0); writer.Write((ushort)(cursor ? 2 : 1)); writer.Write((ushort)sizes.Length);
        // Image data starts after the 6-byte header and one 16-byte directory entry per size, e.g.
        // 6 + 3 * 16 = 54 for a cursor.
        var offset = 6 + sizes.Length * 16;
        foreach (var size in sizes)
        {
            // Mask rows use one bit per pixel, padded to a multiple of 4 bytes: 32 px gives 4
            // bytes and 48 px gives 8.
            var mask = (size + 31) / 32 * 4;
            // The length covers the header, the color rows and the mask: 32 px gives 40 + 32 *
            // (128 + 4) = 4264 bytes.
            var length = 40 + size * (4 * size + mask);
            var (hotX, hotY) = Hotspot(name);
            // Size 256 cast to byte is stored as 0, which the format reads as 256.
            writer.Write((byte)size); writer.Write((byte)size); writer.Write((ushort)0);
            // Cursors store the hotspot scaled from the 32 grid, e.g. Hand (11, 3) at 64 px gives
            // (22, 6). Icons store 1 plane and 32 bits per pixel here instead.
            writer.Write((ushort)(cursor ? hotX * size / 32 : 1)); writer.Write((ushort)(cursor ? hotY * size / 32 : 32));
            writer.Write(length); writer.Write(offset);
            // Remembers where the next directory entry goes, jumps to this image's data, and
            // returns there after writing it.
            var at = file.Position; file.Position = offset;
            // The bitmap header gives a doubled height, which covers the color rows and the mask
            // together.
            writer.Write(40); writer.Write(size); writer.Write(size * 2); writer.Write((ushort)1); writer.Write((ushort)32);
            // Compression, image size, resolution and palette fields are left zero.
            writer.Write(new byte[24]);
            var pixels = new byte[4 * size * size];
            new FormatConvertedBitmap(Symbol(name, size), PixelFormats.Bgra32, null, 0).CopyPixels(pixels, 4 * size, 0);
            var transparent = new byte[mask * size];
            for (var y = 0; y < size; y++)
            {
                // Rows are written bottom-up, as the bitmap format expects.
                var row = (size - 1 - y) * size * 4;
                writer.Write(pixels, row, size * 4);
                // A set bit marks a fully transparent pixel, with the high bit leftmost. Mask rows
                // follow the same bottom-up order as the color rows.
                for (var x = 0; x < size; x++) if (pixels[row + 4 * x + 3] == 0) transparent[y * mask + x / 8] |= (byte)(128 >> x % 8);
            }
            writer.Write(transparent);
            // Moves the data offset past this image so the next entry points after it.
            offset += length; file.Position = at;
        }
        return file.ToArray();
    }
}
