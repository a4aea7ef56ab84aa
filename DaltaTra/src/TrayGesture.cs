/*
 * Decides whether a press on a tray icon toggles its pin instead of reaching the icon's program,
 * as the bar's hints say: in the overflow popup a right-click pins (or, in the dock, unpins), and
 * on the bar's strip it takes Shift with the right-click to unpin, so a plain right-click still
 * opens the program's own menu.
 */
namespace DaltaTra;

internal static class TrayGesture
{
    internal static bool TogglePin(bool right, bool overflow, bool shift) => right && (overflow || shift);
}
