/*
 * Midnight applies the dark attributes at once if the window already has a native handle, or
 * otherwise on SourceInitialized, when WPF creates that handle. Apply reads the handle again and
 * returns early if it is zero.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace DaltaTra;

// Gives a window a dark caption, text and border through DWM, once its
// handle exists.
internal static class TitleBar
{
    public static void Midnight(Window w)
    {
        if (new WindowInteropHelper(w).Handle != nint.Zero) Apply();
        else w.SourceInitialized += (_, _) => Apply();

        void Apply()
        {
            var h = new WindowInteropHelper(w).Handle;
            if (h == nint.Zero) return;
            // Each attribute is passed by reference as a 4-byte int, with the colours given as
            // COLORREF values. DwmSetWindowAttribute's result is never checked, so an attribute
            // that fails is simply left unset.
            int yes = 1, caption = 0x170F1C, border = 0x9078D0, text = 0x782DFF;
            const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
            const int DWMWA_BORDER_COLOR = 34, DWMWA_CAPTION_COLOR = 35, DWMWA_TEXT_COLOR = 36;
            const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;
            DwmSetWindowAttribute(h, DWMWA_USE_IMMERSIVE_DARK_MODE, ref yes, 4);
            DwmSetWindowAttribute(h, DWMWA_CAPTION_COLOR, ref caption, 4);
            DwmSetWindowAttribute(h, DWMWA_TEXT_COLOR, ref text, 4);
            DwmSetWindowAttribute(h, DWMWA_BORDER_COLOR, ref border, 4);
            int round = 2; // DWMWCP_ROUND
            DwmSetWindowAttribute(h, DWMWA_WINDOW_CORNER_PREFERENCE, ref round, 4);
        }
    }

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint h, int attr, ref int value, int size);
}
