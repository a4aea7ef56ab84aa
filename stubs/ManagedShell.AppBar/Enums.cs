/*
 * Stand-in for ManagedShell's Common.Enums: the icon size a shell asks the task service for, and
 * the system taskbar's app bar state as SHAppBarMessage(ABM_GETSTATE) reports it.
 */
namespace ManagedShell.Common.Enums;

/// <summary>Values are the icon's edge in pixels.</summary>
public enum IconSize { Small = 16, Large = 32, ExtraLarge = 48 }

[Flags]
public enum AppBarState { None = 0, AutoHide = 1, AlwaysOnTop = 2 }
