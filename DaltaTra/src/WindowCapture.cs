/*
 * Decides whether a window may be copied, and copies its pixels into a frozen WPF bitmap for the
 * minimize flight. Take switches the thread to per-monitor DPI and checks that the window still
 * belongs to the expected process and passes CanCapture. It then reads the visible frame and the
 * full window rectangle and hands a crop to Capture. Capture renders into an offscreen 32-bit DIB
 * with PrintWindow, rejects flat results through HasPixels, checks ownership and capturability
 * again, then crops and downscales. The other helpers answer questions asked before a flight: the
 * animation setting, desktop availability, monitor bounds, and whether a window fills its monitor.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media.Imaging;

namespace DaltaTra;

/// <summary>
/// Copies one trusted window's own surface for the minimize flight.
/// These native calls are read-only captures, same class as screenshots.
/// </summary>
internal static class WindowCapture
{
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint hwnd, out uint pid);
    [DllImport("shell32.dll")] private static extern int SHQueryUserNotificationState(out int state);
    [DllImport("user32.dll")] private static extern bool GetWindowDisplayAffinity(nint hwnd, out uint affinity);
    [DllImport("user32.dll")] internal static extern bool IsIconic(nint hwnd);
    [DllImport("user32.dll")] private static extern bool IsZoomed(nint hwnd);
    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")] private static extern int GetWindowLong(nint hwnd, int index);
    [DllImport("user32.dll")] private static extern nint MonitorFromWindow(nint hwnd, uint flags);
    [DllImport("user32.dll")] private static extern nint MonitorFromPoint(PixelPoint point, uint flags);
    [DllImport("user32.dll", EntryPoint = "GetMonitorInfoW")] private static extern bool GetMonitorInfo(nint monitor, ref MonitorInfo info);
    [DllImport("user32.dll")] private static extern bool GetWindowRect(nint hwnd, out Native.RECT rect);
    [DllImport("user32.dll")] private static extern bool PrintWindow(nint hwnd, nint dc, uint flags);
    /// <summary>Switches this thread to per-monitor DPI for the native pixels.</summary>
    [DllImport("user32.dll")] internal static extern nint SetThreadDpiAwarenessContext(nint context);
    [DllImport("dwmapi.dll")] private static extern int DwmGetWindowAttribute(nint hwnd, int attr, out int value, int size);
    [DllImport("dwmapi.dll")] private static extern int DwmGetWindowAttribute(nint hwnd, int attr, out Native.RECT value, int size);
    [DllImport("gdi32.dll")] private static extern nint CreateCompatibleDC(nint dc);
    [DllImport("gdi32.dll")] private static extern nint CreateDIBSection(nint dc, in BitmapInfo info, uint usage, out nint bits, nint section, uint offset);
    [DllImport("gdi32.dll")] private static extern nint SelectObject(nint dc, nint obj);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(nint obj);
    [DllImport("gdi32.dll")] private static extern bool DeleteDC(nint dc);
    [DllImport("gdi32.dll")] private static extern bool GdiFlush();

    /// <summary>
    /// Take and Capture compare this with the pid the caller expects, so a handle that now belongs
    /// to a different process yields no snapshot.
    /// </summary>
    internal static uint Process(nint hwnd)
    {
        GetWindowThreadProcessId(hwnd, out uint pid);
        return pid;
    }

    internal static bool AnimationsEnabled()
    {
        // A Win32Exception while reading the setting counts as animations being off, so callers
        // skip the flight instead of failing.
        try { return WindowAnimationSystem.ReadEffects(); }
        catch (System.ComponentModel.Win32Exception) { return false; }
    }

    /// <summary>True unless the desktop is locked, taken over by a fullscreen
    /// application, or in presentation mode.</summary>
    internal static bool DesktopAvailable()
    {
        // A result of 0 means the query succeeded. A failed query reports the desktop as
        // available, and only states 1 through 4 make it unavailable.
        return SHQueryUserNotificationState(out int s) != 0
            || s is not (>= 1 and <= 4);
    }

    /// <summary>A surface we may copy: visible, not cloaked, and not excluded
    /// from copying by its owner (passwords, banking, DRM).</summary>
    internal static bool CanCapture(nint hwnd)
    {
        // All three tests must pass. A nonzero cloaked value or a nonzero display affinity rejects
        // the window.
        return Native.IsWindowVisible(hwnd)
            && (DwmGetWindowAttribute(hwnd, 14, out int cloaked, 4) != 0 || cloaked == 0)
            && (!GetWindowDisplayAffinity(hwnd, out uint affinity) || affinity == 0);
    }
    /// <summary>
    /// Minimized windows and empty or inverted rectangles give null, so every non-null result has a
    /// positive size. For example, a rect of (100,50)-(900,650) gives X 100, Y 50, Width 800,
    /// Height 600.
    /// </summary>
    internal static FlightRect? Bounds(nint hwnd)
    {
        if (IsIconic(hwnd) || DwmGetWindowAttribute(hwnd, 9, out Native.RECT rect,
                Marshal.SizeOf<Native.RECT>()) != 0 || rect.Right <= rect.Left || rect.Bottom <= rect.Top)
            return null;
        return new FlightRect(rect.Left, rect.Top, rect.Right - rect.Left, rect.Bottom - rect.Top);
    }

    /// <summary>True when an application window has taken its monitor over.</summary>
    internal static bool CoversMonitor(nint hwnd)
    {
        // A zero handle, or a window that FullscreenGuard.Shellish accepts, never counts as
        // covering.
        if (hwnd == 0 || FullscreenGuard.Shellish(hwnd)) return false;
        // A zoomed window with both 0xC00000 style bits set is excluded even when it fills the
        // monitor.
        if (IsZoomed(hwnd) && (GetWindowLong(hwnd, -16) & 0xC00000) == 0xC00000) return false;
        var frame = Bounds(hwnd);
        var area = MonitorBounds(MonitorFromWindow(hwnd, 2));
        // Each edge has 2 pixels of slack against the whole monitor rectangle, not the work area.
        // On a 1920x1080 monitor at the origin, a frame from (2,2) to (1918,1078) still counts.
        return frame is { } f && area is { } m
            && f.X <= m.X + 2 && f.Y <= m.Y + 2 && f.Right >= m.Right - 2 && f.Bottom >= m.Bottom - 2;
    }

    /// <summary>The monitor holding a screen point, or null with no display.</summary>
    internal static FlightRect? MonitorAt(Point screenPoint)
        => MonitorBounds(MonitorFromPoint(new((int)screenPoint.X, (int)screenPoint.Y), 2));

    /// <summary>
    /// Size must hold the struct's byte size before GetMonitorInfo is called. A zero handle or a
    /// failed call gives null, and success returns the full monitor rectangle rather than Work.
    /// </summary>
    private static FlightRect? MonitorBounds(nint monitor)
    {
        var info = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>() };
        if (monitor == 0 || !GetMonitorInfo(monitor, ref info)) return null;
        var r = info.Monitor;
        return new(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top);
    }

    /// <summary>
    /// Bounds is the frame in native pixels. Image is frozen and at most 960x600.
    /// </summary>
    internal sealed record Snapshot(FlightRect Bounds, BitmapSource Image);

    private readonly record struct PixelPoint(int X, int Y);

    /// <summary>
    /// BITMAPINFOHEADER layout followed by one colour entry. Capture fills only Size, Width,
    /// Height, Planes and Bits.
    /// </summary>
    internal struct BitmapInfo
    {
        public uint Size;
        public int Width, Height;
        public ushort Planes, Bits;
        public uint Compression, SizeImage;
        public int XPelsPerMeter, YPelsPerMeter;
        public uint ColorsUsed, ColorsImportant, Color;
    }

    private struct MonitorInfo
    {
        public int Size;
        public Native.RECT Monitor, Work;
        public uint Flags;
    }

    /// <summary>
    /// Returns null when the window is gone, belongs to a process other than pid, may not be
    /// captured, or is too large.
    /// </summary>
    internal static Snapshot? Take(nint hwnd, uint pid)
    {
        // Coordinates and surface stay in native pixels on fractional displays.
        nint dpi = SetThreadDpiAwarenessContext(-4);
        // The finally block restores the previous DPI context on every path, including early
        // returns, so the thread's mode is unchanged afterwards.
        try
        {
            if (Process(hwnd) != pid || !CanCapture(hwnd) || Bounds(hwnd) is not { } visual
                || !GetWindowRect(hwnd, out var full)) return null;
            int width = full.Right - full.Left, height = full.Bottom - full.Top;
            // The long product avoids int overflow. The limit is 16,777,216 pixels, so a 4096x4096
            // window passes and a 4097x4096 one does not.
            if (width <= 0 || height <= 0 || (long)width * height > 16L << 20) return null;
            // Copy the full surface, crop to the visible shadowless silhouette.
            var crop = new Int32Rect((int)visual.X - full.Left, (int)visual.Y - full.Top,
                (int)visual.Width, (int)visual.Height);
            // If the frame reaches outside the window rectangle, the whole surface is used. For
            // example, full (90,40)-(910,660) with the frame at (100,50) and size 800x600 gives
            // crop (10,10,800,600), which lies inside 820x620.
            if (crop.X < 0 || crop.Y < 0 || crop.X + crop.Width > width || crop.Y + crop.Height > height)
                crop = new(0, 0, width, height);
            return Capture(hwnd, pid, visual, crop, width, height);
        }
        finally { if (dpi != 0) SetThreadDpiAwarenessContext(dpi); }
    }

    private static Snapshot? Capture(nint hwnd, uint pid, FlightRect frame,
        Int32Rect crop, int width, int height)
    {
        // The finally block releases this DC on every return path.
        nint dc = CreateCompatibleDC(0);
        if (dc == 0) return null;
        nint bitmap = 0, old = 0;
        try
        {
            // A negative height makes the DIB top-down, so row y starts at y*stride. HasPixels and
            // BitmapSource.Create both rely on that layout.
            var info = new BitmapInfo
            {
                Size = 40,
                Width = width, Height = -height, Planes = 1, Bits = 32
            };
            // pixels points into memory owned by bitmap, so every read of it happens before the
            // finally block deletes the bitmap.
            bitmap = CreateDIBSection(dc, in info, 0, out nint pixels, 0, 0);
            if (bitmap == 0 || pixels == 0) return null;
            // The previous object returned here is selected back in finally before the bitmap is
            // deleted.
            old = SelectObject(dc, bitmap);
            if (old == 0) return null;
            // Full-content render first, then a plain one; a uniformly
            // coloured result counts as a failed render.
            int stride = width * 4;
            bool Render(uint flags)
            {
                if (!PrintWindow(hwnd, dc, flags)) return false;
                // GdiFlush makes pending drawing reach the DIB memory before HasPixels reads it.
                GdiFlush();
                return HasPixels(pixels, stride, crop);
            }
            // Flag 2 is tried first. The plain render runs only when that one fails or comes back
            // flat.
            if (!Render(2) && !Render(0)) return null;
            // A composition resource can vanish between checks.
            if (Process(hwnd) != pid || !CanCapture(hwnd)) return null;
            // Bgr32 ignores the top byte of each pixel, and the buffer is stride*height bytes of
            // the top-down DIB.
            var image = BitmapSource.Create(width, height, 96, 96,
                System.Windows.Media.PixelFormats.Bgr32, null, pixels, stride * height, stride);
            image = new CroppedBitmap(image, crop);
            // The flight animates a scaled copy; the window itself is never resized.
            double scale = Math.Min(1, Math.Min(960.0 / crop.Width, 600.0 / crop.Height));
            // The scale fits the crop within 960x600 without enlarging it. A 1920x1080 crop gives
            // min(0.5, 0.556) = 0.5, so the image becomes 960x540.
            if (scale < 1)
            {
                var resized = new TransformedBitmap(image, new System.Windows.Media.ScaleTransform(scale, scale));
                // The scaled pixels are read into a new array and rebuilt as a plain BitmapSource,
                // so the snapshot does not hold the cropped and transformed chain.
                int resizedStride = resized.PixelWidth * 4;
                var data = new byte[resizedStride * resized.PixelHeight];
                resized.CopyPixels(data, resizedStride, 0);
                image = BitmapSource.Create(resized.PixelWidth, resized.PixelHeight, 96, 96,
                    System.Windows.Media.PixelFormats.Bgr32, null, data, resizedStride);
            }
            // Freezing lets the image be used on a thread other than the one that made it.
            image.Freeze();
            return new(frame, image);
        }
        finally
        {
            // Order matters: the old object is restored, then the bitmap is deleted while it is no
            // longer selected, then the DC is deleted.
            if (old != 0) SelectObject(dc, old);
            if (bitmap != 0) DeleteObject(bitmap);
            DeleteDC(dc);
        }
    }

    /// <summary>
    /// Compares a 9x9 grid at tenths of the crop with its centre pixel, ignoring the top byte. Any
    /// difference means real content. A crop of 800x600 checks x at 80 through 720 and y at 60
    /// through 540.
    /// </summary>
    private static bool HasPixels(nint pixels, int stride, Int32Rect crop)
    {
        int Get(int x, int y) => Marshal.ReadInt32(pixels, (crop.Y + y) * stride + (crop.X + x) * 4) & 0xFFFFFF;
        int flat = Get(crop.Width / 2, crop.Height / 2);
        for (int y = 1; y < 10; y++)
            for (int x = 1; x < 10; x++)
                if (Get(x * crop.Width / 10, y * crop.Height / 10) != flat) return true;
        return false;
    }
}
