namespace ManagedShell;
public class ShellManager { }
