/*
 * Pure decision helpers for widgets: keeping an item, clip history, USB device ids, CPU load and
 * weather labels.
 */
using System;

namespace DaltaTra;

// The decisions behind the widgets, free of Windows objects
internal static class WidgetRules
{
    /// <summary>
    /// True only when the item is not excluded and either no flag is present or the flag is exactly
    /// 1. A flag that is present but null fails.
    /// </summary>
    internal static bool CanKeep(bool excluded, bool hasFlag, int? flag) => !excluded && (!hasFlag || flag == 1);

    /// <summary>
    /// Every known id exactly once: those in the saved order first, in that order, then the rest in
    /// their given order. Unknown and repeated saved ids are dropped; null keeps the given order.
    /// </summary>
    internal static string[] Order(IEnumerable<string>? saved, string[] ids) =>
        (saved ?? []).Intersect(ids).Union(ids).ToArray();

    // Newest first, capped at the history size
    internal static void Push<T>(System.Collections.Generic.List<T> history, T clip)
    {
        history.Insert(0, clip);
        // With 25 entries, a push makes 26, and the entry at index 25, which is the oldest, is
        // removed.
        if (history.Count > 25) history.RemoveRange(25, history.Count - 25);
    }

    // USB drive interfaces announcing PnP safe-removal: the only thing worth arriving for
    internal static bool UsbTarget(string id, uint caps) =>
        id.StartsWith(@"USB\VID_", StringComparison.OrdinalIgnoreCase) &&
        !id.Contains("&MI_", StringComparison.OrdinalIgnoreCase) &&
        (caps & 0x4) != 0;

    /// <summary>
    /// Gives the share of non-idle time within kernel plus user time. Idle 30 out of a total of 100
    /// gives 0.7, a zero total gives 0, and the result is clamped to the range 0 to 1.
    /// </summary>
    internal static double Busy(ulong idle, ulong kernel, ulong user) =>
        kernel + user == 0 ? 0 : Math.Clamp(1 - (double)idle / (kernel + user), 0, 1);

    // WMO weather interpretation code (Open-Meteo)
    internal static string Sky(int code) => code switch
    {
        0 => "Clear",
        1 => "Mostly clear",
        2 => "Partly cloudy",
        3 => "Overcast",
        45 or 48 => "Fog",
        >= 51 and <= 57 => "Drizzle",
        >= 61 and <= 67 => "Rain",
        >= 71 and <= 77 or 85 or 86 => "Snow",
        >= 80 and <= 82 => "Showers",
        95 or 96 or 99 => "Thunderstorms",
        _ => "Current conditions",
    };
}
