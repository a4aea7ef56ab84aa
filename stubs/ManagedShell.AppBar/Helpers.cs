namespace ManagedShell.Common.Helpers;
public static class WindowHelper {}
