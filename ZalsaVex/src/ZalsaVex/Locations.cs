/*
 * Derives every install path from two roots. Local holds the home folder, the receipt and the
 * terminal fragment, and Programs holds the shortcuts.
 */
using System.IO;

namespace ZalsaVex;

/// <summary>Where the pieces live. Profile roots are the defaults.</summary>
internal record Locations(string Local, string Programs, string? Roaming = null, string? Documents = null, bool Pwsh = false)
{
    /// <summary>
    /// This is null unless Documents is known and Pwsh is set, and in that case Plan skips the
    /// profile edit.
    /// </summary>
    public string? PwshProfile => Documents is not null && Pwsh
        ? Path.Combine(Documents, "PowerShell", "Microsoft.PowerShell_profile.ps1") : null;

    public string Home => Path.Combine(Local, "SeltabexMidnight");
    public string Journal => Path.Combine(Local, "SeltabexMidnight.receipt.json");
    public string Fragment => Path.Combine(Local, @"Microsoft\Windows Terminal\Fragments\SeltabexMidnight\midnight.json");
    public string Link => Path.Combine(Programs, "Seltabex Bell Settings.lnk");
    public string ShellLink => Path.Combine(Programs, "Seltabex Bell.lnk");
    public string File(string relative) => Path.Combine(Home, relative);
}
