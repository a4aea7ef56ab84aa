/*
 * Turns setup progress and user choices into the text shown during install and removal.
 * SetupStatus carries the percent, the action line and the step counter. Start gives the first
 * status, and Step maps a position and the next kind of work to the following status. The other
 * methods build advice strings from Choices or from a caught exception.
 */
using System;
using System.IO;

namespace ZalsaVex;

internal readonly record struct SetupStatus(int Percent, string Action, string Count)
{
    public static SetupStatus Start(bool remove) => new(0, remove ? "Reading your saved settings" : "Checking the kit and your desktop", "PREPARING");
    /// <summary>
    /// Removal counts positions down, so done is total - position. For example, an install with
    /// total 8 at position 3 gives 37 percent and STEP 4 / 8.
    /// </summary>
    public static SetupStatus Step(bool remove, int total, int position, Kind? next)
    {
        var done = remove ? total - position : position;
        // Once all steps are done, and also when total is 0, the status holds at 99 percent. This
        // keeps the division below from ever seeing a zero total.
        if (done >= total) return new(99, "Refreshing Windows settings", "FINISHING UP");
        // A null or unlisted kind falls through to the receipt label.
        var label = next switch
        {
            Kind.Package => remove ? "Removing installed files" : "Saving originals and copying your files",
            Kind.File => remove ? "Restoring previous files" : "Writing your theme files",
            Kind.TerminalSettings => remove ? "Restoring Terminal settings" : "Applying the Terminal theme",
            Kind.Registry => remove ? "Restoring Windows settings" : "Applying Windows settings",
            Kind.Wallpaper => remove ? "Bringing back your wallpaper" : "Setting your wallpaper",
            Kind.Shortcut => remove ? "Removing Start shortcuts" : "Adding Start shortcuts",
            _ => "Updating your receipt",
        };
        return new(done * 100 / total, label, $"STEP  {done + 1}  /  {total}");
    }
    public static string BeforeRestore(Choices c, bool recovery)
    {
        var prefix = recovery ? "An unfinished receipt was found. " : "";
        var card = c.Layout == "off" ? "" : "Choose Exit Seltabex Bell on the bar or dock. ";
        var widget = c.Widget ? "Right-click Night Watch to close it." : "";
        // Trim removes the space left after the card message when no widget message follows. When
        // both messages are empty, generic advice is shown instead.
        return (prefix + (card + widget == "" ? "Close any apps using installed files first." : card + widget)).Trim();
    }
    /// <summary>
    /// Picks one line for each of the four combinations of the accent and Terminal choices.
    /// </summary>
    public static string RefreshHint(Choices c) => c.Accent && c.Terminal
        ? "Reopen Terminal. If colors haven’t changed, sign out and back in."
        : c.Accent ? "If colors haven’t changed, sign out of Windows and back in."
        : c.Terminal ? "Close and reopen Windows Terminal to refresh its profiles." : "No Windows restart needed.";
    /// <summary>
    /// Missing files get the file name and a hint to extract the kit again. Access errors put the
    /// hint before the message. Anything else shows only its message.
    /// </summary>
    public static string Explain(Exception e) => e switch
    {
        FileNotFoundException missing => e.Message + "\n" + missing.FileName + "\nExtract the full kit again before retrying.",
        UnauthorizedAccessException => "Check that your account can write to this location.\n" + e.Message,
        _ => e.Message,
    };
}
