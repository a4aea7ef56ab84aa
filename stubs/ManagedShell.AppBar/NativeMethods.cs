namespace ManagedShell.Interop;
public static class NativeMethods {}
