/*
 * Collects the Win32 calls the companion needs: window lookup and showing, hotkey registration
 * with a thread message loop, sleep and lock, AppBar state and synthetic keystrokes.
 * RestoreExplorerTaskbar and SendWinCombo are the only logic here. The rest are signatures and
 * structs whose field order must match the native layouts exactly.
 */
using System.Runtime.InteropServices;

namespace DaltaTra;

internal static class Native
{
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern nint FindWindow(string cls, string? title);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern nint FindWindowEx(nint parent, nint after, string cls, string? title);

    [DllImport("user32.dll")] public static extern bool ShowWindow(nint h, int cmd);
    [DllImport("user32.dll")] public static extern bool IsWindowVisible(nint h);
    [DllImport("user32.dll")] public static extern uint GetDoubleClickTime();
    [DllImport("user32.dll")] public static extern bool LockWorkStation();
    [DllImport("user32.dll")] public static extern bool SetForegroundWindow(nint h);
    [DllImport("user32.dll")] public static extern bool PostMessage(nint h, uint msg, nint w, nint l);
    [DllImport("user32.dll")] public static extern nint GetForegroundWindow();

    [DllImport("user32.dll")] public static extern bool RegisterHotKey(nint h, int id, uint mods, uint vk);
    [DllImport("user32.dll")] public static extern bool UnregisterHotKey(nint h, int id);
    [DllImport("user32.dll")] public static extern int GetMessage(out MSG msg, nint h, uint min, uint max);
    [DllImport("user32.dll")] public static extern bool PostThreadMessage(uint tid, uint msg, nint w, nint l);
    [DllImport("kernel32.dll")] public static extern uint GetCurrentThreadId();

    [DllImport("powrprof.dll")] public static extern bool SetSuspendState(bool hibernate, bool force, bool disableWake);

    [DllImport("shell32.dll")] public static extern nint SHAppBarMessage(uint msg, ref APPBARDATA data);

    [DllImport("user32.dll")]
    public static extern void keybd_event(byte vk, byte scan, uint flags, nuint extra);

    public const int SW_HIDE = 0, SW_SHOW = 5;
    public const uint MOD_ALT = 0x1, MOD_CONTROL = 0x2, MOD_SHIFT = 0x4, MOD_NOREPEAT = 0x4000;
    public const uint WM_HOTKEY = 0x0312, WM_QUIT = 0x0012;

    public const uint ABM_SETSTATE = 10;

    /// <summary>Virtual-key codes: case labels for the switcher's hooked keys and bytes for keybd_event.</summary>
    public const int Tab = 0x09, Shift = 0x10, Control = 0x11, Alt = 0x12, Escape = 0x1B,
        LeftWin = 0x5B, RightWin = 0x5C, LeftAlt = 0xA4, RightAlt = 0xA5;
    public const uint KEYEVENTF_KEYUP = 0x0002;

    public delegate nint WndProc(nint h, uint msg, nint w, nint l);

    // Keystrokes we send must not fire our own hotkeys, or Win+D toggles itself
    // to nothing. A marked key is one that wasn't typed.
    public static readonly nuint Ours = new(0x534F554C); // "SOUL"

    // Hand the taskbar back: restore its saved AppBar state, if any, and show
    // the primary and secondary taskbars. Returns whether it ended up visible.
    public static bool RestoreExplorerTaskbar(int? savedState)
    {
        bool ok = true;
        // Only a saved AppBar state is written back. With null, ok stays true and the result rests
        // on the tray window alone.
        if (savedState is { } saved)
        {
            // cbSize must carry the struct's marshalled size, which differs between 32- and 64-bit
            // processes because hWnd and lParam are pointer-sized.
            var d = new APPBARDATA
            {
                cbSize = Marshal.SizeOf<APPBARDATA>(),
                hWnd = FindWindow("Shell_TrayWnd", null),
                lParam = saved,
            };
            ok = SHAppBarMessage(ABM_SETSTATE, ref d) != nint.Zero;
        }
        var tray = FindWindow("Shell_TrayWnd", null);
        if (tray != nint.Zero) ShowWindow(tray, SW_SHOW);
        // Each FindWindowEx call starts searching after the previous hit among top-level windows,
        // so the loop reaches every secondary taskbar and stops when none is left.
        for (var h = FindWindowEx(nint.Zero, nint.Zero, "Shell_SecondaryTrayWnd", null);
             h != nint.Zero;
             h = FindWindowEx(nint.Zero, h, "Shell_SecondaryTrayWnd", null))
            ShowWindow(h, SW_SHOW);
        // Returns false if the state could not be set, if the tray was not found, or if it still
        // isn't visible after ShowWindow.
        return ok && tray != nint.Zero && IsWindowVisible(tray);
    }

    /// <summary>
    /// Sends Win plus vk as four synthetic events in this order: left Windows key (0x5B) down, vk
    /// down, vk up, Windows key up. Holding the Windows key around vk makes the system see a chord,
    /// and each event carries Ours in its extra-info field.
    /// </summary>
    public static void SendWinCombo(byte vk)
    {
        keybd_event(LeftWin, 0, 0, Ours);
        keybd_event(vk, 0, 0, Ours);
        keybd_event(vk, 0, KEYEVENTF_KEYUP, Ours);
        keybd_event(LeftWin, 0, KEYEVENTF_KEYUP, Ours);
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct MSG { public nint hwnd; public uint message; public nint wParam, lParam; public uint time; public int x, y; }

    /// <summary>
    /// The layout must match the shell's struct field for field, and lParam holds the AppBar state
    /// used with ABM_SETSTATE.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct APPBARDATA
    {
        public int cbSize;
        public nint hWnd;
        public uint uCallbackMessage;
        public uint uEdge;
        public RECT rc;
        public nint lParam;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct RECT { public int Left, Top, Right, Bottom; }

}
