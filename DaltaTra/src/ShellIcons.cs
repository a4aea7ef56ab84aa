/*
 * Gives the shell's pictures of files, folders, shortcuts and shell:AppsFolder ids, and reads
 * shortcuts. Get asks the shell item's image factory for an icon of the asked size and falls back
 * to SHGetFileInfo's large icon; each result, null included, is frozen and cached by path and size,
 * so any thread may use it and a path is looked up once. ReadLink loads a .lnk through IShellLink.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DaltaTra;

static class ShellIcons
{
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    static extern int SHCreateItemFromParsingName(string path, nint bindContext, in Guid riid,
        [MarshalAs(UnmanagedType.Interface)] out IShellItemImageFactory factory);
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    static extern nint SHGetFileInfoW(string path, uint attributes, ref ShellFileInfo info, uint size, uint flags);
    [DllImport("user32.dll")] static extern bool DestroyIcon(nint icon);
    [DllImport("gdi32.dll")] static extern int GetObjectW(nint obj, int size, out BitmapHeader bitmap);
    [DllImport("gdi32.dll")] static extern int GetDIBits(nint dc, nint bitmap, uint start, uint lines, byte[] bits, ref WindowCapture.BitmapInfo info, uint usage);
    [DllImport("gdi32.dll")] static extern nint CreateCompatibleDC(nint dc);
    [DllImport("gdi32.dll")] static extern bool DeleteDC(nint dc);
    [DllImport("gdi32.dll")] static extern bool DeleteObject(nint obj);

    /// <summary>
    /// Keyed by size and path, ignoring case as Windows paths do. A null value means the lookup
    /// found no picture and is not tried again.
    /// </summary>
    static readonly ConcurrentDictionary<string, ImageSource?> cache = new(StringComparer.OrdinalIgnoreCase);

    static string Key(string path, int size) => size + "|" + path;

    internal static bool TryCached(string path, int size, out ImageSource? icon) => cache.TryGetValue(Key(path, size), out icon);

    /// <summary>
    /// Null for an empty path or when neither the image factory nor SHGetFileInfo gives a picture.
    /// Failures are logged, never thrown.
    /// </summary>
    internal static ImageSource? Get(string path, int size)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        if (TryCached(path, size, out var known)) return known;
        ImageSource? icon = null;
        try { icon = FromFactory(path, size) ?? FromFileInfo(path); }
        catch (Exception e) { Paths.Log($"icon {path}: {e.Message}"); }
        return cache[Key(path, size)] = icon;
    }

    /// <summary>
    /// Runs Get on the thread pool; the task never faults, since Get logs instead of throwing.
    /// </summary>
    internal static Task<ImageSource?> GetAsync(string path, int size) =>
        TryCached(path, size, out var icon) ? Task.FromResult(icon) : Task.Run(() => Get(path, size));

    /// <summary>
    /// The shortcut's target, or "" when it cannot be read or points at no file system path.
    /// </summary>
    internal static string ResolveLink(string lnk) => ReadLink(lnk).Target ?? "";

    /// <summary>
    /// Target path (null when unreadable or not a path, such as a link to an app package) and
    /// arguments ("" when none).
    /// </summary>
    internal static (string? Target, string Arguments) ReadLink(string lnk)
    {
        object? link = null;
        try
        {
            link = new ShellLink();
            // Mode 0 opens the file for reading only.
            ((IPersistFile)link).Load(lnk, 0);
            var shell = (IShellLinkW)link;
            var target = new StringBuilder(1024);
            var arguments = new StringBuilder(1024);
            shell.GetPath(target, target.Capacity, 0, 0);
            shell.GetArguments(arguments, arguments.Capacity);
            return (target.Length == 0 ? null : target.ToString(), arguments.ToString());
        }
        catch (Exception e)
        {
            Paths.Log($"shortcut {lnk}: {e.Message}");
            return (null, "");
        }
        finally { if (link != null) Marshal.ReleaseComObject(link); }
    }

    /// <summary>
    /// SIIGBF_ICONONLY (4) keeps thumbnails out, so a photo shows its file type icon like Explorer's
    /// icon views; the returned bitmap is a premultiplied 32-bit DIB that this method deletes.
    /// </summary>
    static BitmapSource? FromFactory(string path, int size)
    {
        if (SHCreateItemFromParsingName(path, 0, typeof(IShellItemImageFactory).GUID, out var factory) != 0) return null;
        try
        {
            if (factory.GetImage(new Extent { Width = size, Height = size }, 4, out var bitmap) != 0 || bitmap == 0) return null;
            try { return Pixels(bitmap); }
            finally { DeleteObject(bitmap); }
        }
        finally { Marshal.ReleaseComObject(factory); }
    }

    /// <summary>
    /// Copies a bitmap top-down into managed memory (a negative height asks GetDIBits for that
    /// order) and wraps it as a frozen Pbgra32 image.
    /// </summary>
    static BitmapSource? Pixels(nint bitmap)
    {
        if (GetObjectW(bitmap, Marshal.SizeOf<BitmapHeader>(), out var header) == 0 || header.Width <= 0 || header.Height <= 0) return null;
        var info = new WindowCapture.BitmapInfo { Size = 40, Width = header.Width, Height = -header.Height, Planes = 1, Bits = 32 };
        var bits = new byte[header.Width * header.Height * 4];
        nint dc = CreateCompatibleDC(0);
        try { if (GetDIBits(dc, bitmap, 0, (uint)header.Height, bits, ref info, 0) != header.Height) return null; }
        finally { DeleteDC(dc); }
        var image = BitmapSource.Create(header.Width, header.Height, 96, 96, PixelFormats.Pbgra32, null, bits, header.Width * 4);
        image.Freeze();
        return image;
    }

    /// <summary>
    /// SHGFI_ICON (0x100) with the large size (0) hands back an icon handle that is destroyed here
    /// once copied.
    /// </summary>
    static BitmapSource? FromFileInfo(string path)
    {
        var info = new ShellFileInfo();
        if (SHGetFileInfoW(path, 0, ref info, (uint)Marshal.SizeOf<ShellFileInfo>(), 0x100) == 0 || info.Icon == 0) return null;
        try
        {
            var image = Imaging.CreateBitmapSourceFromHIcon(info.Icon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            image.Freeze();
            return image;
        }
        finally { DestroyIcon(info.Icon); }
    }

    struct Extent { public int Width, Height; }

    /// <summary>
    /// BITMAP: only the size fields are read.
    /// </summary>
    struct BitmapHeader
    {
        public int Type, Width, Height, WidthBytes;
        public ushort Planes, BitsPixel;
        public nint Bits;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct ShellFileInfo
    {
        public nint Icon;
        public int IconIndex;
        public uint Attributes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string DisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)] public string TypeName;
    }

    [ComImport, Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IShellItemImageFactory
    {
        [PreserveSig] int GetImage(Extent size, int flags, out nint bitmap);
    }

    [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
    class ShellLink { }

    /// <summary>
    /// Declared up to GetArguments, the last method used: the slot order must match the native
    /// table, and the methods after it need no declaration.
    /// </summary>
    [ComImport, Guid("000214F9-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IShellLinkW
    {
        void GetPath([MarshalAs(UnmanagedType.LPWStr)] StringBuilder file, int length, nint findData, uint flags);
        void GetIDList(out nint list);
        void SetIDList(nint list);
        void GetDescription([MarshalAs(UnmanagedType.LPWStr)] StringBuilder name, int length);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
        void GetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] StringBuilder directory, int length);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string directory);
        void GetArguments([MarshalAs(UnmanagedType.LPWStr)] StringBuilder arguments, int length);
    }
}
