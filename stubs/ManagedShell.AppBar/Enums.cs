namespace ManagedShell.Common.Enums;
public enum IconSize {}
