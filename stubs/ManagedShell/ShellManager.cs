/*
 * Stand-in for ManagedShell's ShellManager and ShellConfig: builds the services a shell asks for
 * in its configuration (the Explorer and fullscreen helpers, the app bar manager, the task list and
 * the notification area's pin state) and disposes them together.
 */
using ManagedShell.AppBar;
using ManagedShell.Common.Enums;
using ManagedShell.WindowsTasks;
using ManagedShell.WindowsTray;

namespace ManagedShell;

public sealed class ShellConfig
{
    public bool EnableTasksService { get; set; }
    public bool AutoStartTasksService { get; set; }
    /// <summary>The shell asks for ExtraLarge; the task service reads each window's big icon whatever is set.</summary>
    public IconSize TaskIconSize { get; set; } = IconSize.Large;
    public bool EnableTrayService { get; set; }
    public bool AutoStartTrayService { get; set; }
    /// <summary>Identifiers (GUID, else executable path) of the tray icons pinned to the strip, in order.</summary>
    public string[]? PinnedNotifyIcons { get; set; }
}

public sealed class ShellManager : IDisposable
{
    /// <summary>A fresh configuration with every service on, for the caller to adjust.</summary>
    public static ShellConfig DefaultShellConfig => new()
    {
        EnableTasksService = true, AutoStartTasksService = true, EnableTrayService = true, AutoStartTrayService = true,
    };

    public ShellManager(ShellConfig config)
    {
        Tasks = new Tasks();
        if (config.EnableTasksService && config.AutoStartTasksService) Tasks.Initialize();
        if (config.EnableTrayService) NotificationArea = new NotificationArea(config.PinnedNotifyIcons);
    }

    public ExplorerHelper ExplorerHelper { get; } = new();
    public FullScreenHelper FullScreenHelper { get; } = new();
    public AppBarManager AppBarManager { get; } = new();
    public Tasks Tasks { get; }
    /// <summary>Null when the configuration leaves the tray service off.</summary>
    public NotificationArea? NotificationArea { get; }

    /// <summary>Stops the services; the caller shows a Windows taskbar it hid again itself.</summary>
    public void Dispose()
    {
        Tasks.Dispose();
        FullScreenHelper.Dispose();
    }
}
