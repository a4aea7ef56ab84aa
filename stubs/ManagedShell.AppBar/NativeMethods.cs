/*
 * Stand-in for ManagedShell's Interop.NativeMethods: only the Rect the shell hands a tray icon as
 * its screen placement, in the layout of the Win32 RECT.
 */
using System.Runtime.InteropServices;

namespace ManagedShell.Interop;

public static class NativeMethods
{
    [StructLayout(LayoutKind.Sequential)]
    public struct Rect { public int Left, Top, Right, Bottom; }
}
