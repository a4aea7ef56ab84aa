/*
 * Stand-in for ManagedShell's WindowsTray. It does not take Explorer's notification area over
 * (that would mean hosting Shell_TrayWnd and receiving every program's Shell_NotifyIcon calls), so
 * TrayIcons starts empty and stays so unless something adds icons to it. What it does keep for
 * real is the pin state: the ordered PinnedNotifyIcons identifiers, IsPinned and PinOrder on each
 * icon, and the PinnedIcons and UnpinnedIcons collections that follow them. An icon hands the
 * pointer's moves and clicks to its program the way the notification area does, by posting the
 * program's callback message to its window.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows.Input;
using System.Windows.Media;
using ManagedShell.Interop;

namespace ManagedShell.WindowsTray;

public sealed class NotificationArea
{
    string[] pinned;

    internal NotificationArea(string[]? pinnedNotifyIcons)
    {
        pinned = pinnedNotifyIcons ?? [];
        TrayIcons.CollectionChanged += (_, e) =>
        {
            foreach (var icon in e.NewItems?.OfType<NotifyIcon>() ?? []) icon.Area = this;
            Sort();
        };
    }

    public ObservableCollection<NotifyIcon> TrayIcons { get; } = new();
    /// <summary>Every icon, pinned or not.</summary>
    public ObservableCollection<NotifyIcon> AllIcons => TrayIcons;
    /// <summary>Pinned icons in pin order.</summary>
    public ObservableCollection<NotifyIcon> PinnedIcons { get; } = new();
    public ObservableCollection<NotifyIcon> UnpinnedIcons { get; } = new();

    /// <summary>Identifiers (GUID, else executable path) of the pinned icons, in order.</summary>
    public string[]? PinnedNotifyIcons => pinned;

    internal int IndexOf(NotifyIcon icon) => Array.FindIndex(pinned, id => id.Equals(icon.Identifier, StringComparison.OrdinalIgnoreCase));

    /// <summary>Takes the icon's identifier out of the pin list and, unless position is null, puts it back there (clamped).</summary>
    internal void Place(NotifyIcon icon, int? position)
    {
        var list = pinned.Where(id => !id.Equals(icon.Identifier, StringComparison.OrdinalIgnoreCase)).ToList();
        if (position is { } at) list.Insert(Math.Clamp(at, 0, list.Count), icon.Identifier);
        pinned = list.ToArray();
        Sort();
    }

    /// <summary>Refills PinnedIcons and UnpinnedIcons from the pin list and tells each icon.</summary>
    void Sort()
    {
        PinnedIcons.Clear();
        UnpinnedIcons.Clear();
        foreach (var icon in TrayIcons.Where(i => IndexOf(i) >= 0).OrderBy(IndexOf)) PinnedIcons.Add(icon);
        foreach (var icon in TrayIcons.Where(i => IndexOf(i) < 0)) UnpinnedIcons.Add(icon);
        foreach (var icon in TrayIcons) icon.PinChanged();
    }
}

public sealed class NotifyIcon : INotifyPropertyChanged
{
    [DllImport("user32.dll")] static extern bool PostMessage(nint hwnd, uint msg, nint wParam, nint lParam);
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(nint hwnd, out uint pid);
    [DllImport("user32.dll")] static extern bool AllowSetForegroundWindow(uint pid);

    const uint WM_MOUSEMOVE = 0x0200, WM_CONTEXTMENU = 0x007B, NIN_SELECT = 0x0400, NIN_POPUPOPEN = 0x0406, NIN_POPUPCLOSE = 0x0407;

    internal NotificationArea? Area;
    MouseButton? lastButton;
    long lastDown;

    public string Title { get; set; } = "";
    public ImageSource? Icon { get; set; }
    /// <summary>The program that owns the icon.</summary>
    public string Path { get; set; } = "";
    public Guid GUID { get; set; }
    /// <summary>The icon's window, its id and the message its clicks arrive with, as the program registered them.</summary>
    public nint HWnd { get; set; }
    public uint UID { get; set; }
    public uint CallbackMessage { get; set; }
    /// <summary>The NOTIFYICON_VERSION the program asked for; 4 changes how messages are packed.</summary>
    public uint Version { get; set; }
    /// <summary>The icon's cell on screen, in pixels, for programs that place their menus by it.</summary>
    public NativeMethods.Rect Placement { get; set; }

    internal string Identifier => GUID != Guid.Empty ? GUID.ToString() : Path;
    public bool IsPinned => Area?.IndexOf(this) >= 0;
    /// <summary>The icon's place among the pinned ones, -1 when unpinned.</summary>
    public int PinOrder => Area?.IndexOf(this) ?? -1;

    /// <summary>Pins the icon at the end of the strip, or at position.</summary>
    public void Pin() => Area?.Place(this, int.MaxValue);
    public void Pin(int position) => Area?.Place(this, position);
    public void Unpin() => Area?.Place(this, null);

    public event PropertyChangedEventHandler? PropertyChanged;
    internal void PinChanged()
    {
        PropertyChanged?.Invoke(this, new(nameof(IsPinned)));
        PropertyChanged?.Invoke(this, new(nameof(PinOrder)));
    }

    public void IconMouseEnter(uint mouse) => Send(NIN_POPUPOPEN, mouse, true);
    public void IconMouseLeave(uint mouse) => Send(NIN_POPUPCLOSE, mouse, true);
    public void IconMouseMove(uint mouse) => Send(WM_MOUSEMOVE, mouse);

    /// <summary>Sends the button's down message, or its double-click one when the same button went down within doubleClickTime.</summary>
    public void IconMouseDown(MouseButton button, uint mouse, int doubleClickTime)
    {
        var now = Environment.TickCount64;
        var twice = lastButton == button && now - lastDown <= doubleClickTime;
        lastButton = twice ? null : button;
        lastDown = now;
        // The program may take the foreground to show its menu or window.
        GetWindowThreadProcessId(HWnd, out var pid);
        AllowSetForegroundWindow(pid);
        Send(Message(button) + (twice ? 2u : 0u), mouse);
    }

    /// <summary>Sends the button's up message; version 4 programs then also hear a select or a context menu request.</summary>
    public void IconMouseUp(MouseButton button, uint mouse, int doubleClickTime)
    {
        Send(Message(button) + 1, mouse);
        if (button == MouseButton.Left) Send(NIN_SELECT, mouse, true);
        else if (button == MouseButton.Right) Send(WM_CONTEXTMENU, mouse, true);
    }

    /// <summary>WM_LBUTTONDOWN, WM_RBUTTONDOWN or WM_MBUTTONDOWN; up and double-click follow each.</summary>
    static uint Message(MouseButton button) => button switch
    {
        MouseButton.Right => 0x0204,
        MouseButton.Middle => 0x0207,
        _ => 0x0201,
    };

    /// <summary>
    /// Posts the callback message: version 4 packs the cursor into wParam and the id beside the
    /// message in lParam; older versions get the id and the message alone.
    /// </summary>
    void Send(uint message, uint mouse, bool onlyVersion4 = false)
    {
        if (HWnd == 0 || (onlyVersion4 && Version < 4)) return;
        if (Version >= 4) PostMessage(HWnd, CallbackMessage, (nint)mouse, (nint)(message | UID << 16));
        else PostMessage(HWnd, CallbackMessage, (nint)UID, (nint)message);
    }
}
