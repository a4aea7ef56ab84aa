namespace ManagedShell.WindowsTray;
public class NotifyIcon {}
