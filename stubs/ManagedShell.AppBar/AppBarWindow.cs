namespace ManagedShell.AppBar;
public class AppBarWindow : System.Windows.Window { protected virtual bool ShouldAllowAutoHide() => true; }
public class AppBarScreen { }
