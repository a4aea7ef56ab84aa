/*
 * Holds the user's picks as an immutable record with default values, and derives everything else
 * from them. Normalize clears the pet and the opening when Layout is "off". Any compares the
 * normalized picks against Empty. SignInHint chooses the sign-in message by layout, and Pieces
 * lists only the items that are switched on for the confirm dialog.
 */
namespace ZalsaVex;

/// <summary>What you chose, as a checklist instead of file paths.</summary>
internal record Choices(string Layout = "dock", bool Pet = true,
    string Paper = "Rose", bool Widget = true, bool Terminal = true,
    bool Sounds = false, bool Pointers = false, bool Folders = false,
    bool Accent = false, bool Opening = false, bool Spotify = false)
{
    /// <summary>Rejected selections stay out of the receipt. Companions depend on the shell.</summary>
    public Choices Normalize() => Layout != "off"
        ? this
        : this with { Pet = false, Opening = false };

    /// <summary>What applying will make Windows do when you sign in. Never leave the taskbar's fate implicit.</summary>
    public string SignInHint() => Layout switch
    {
        "bar" => "The full bar replaces your Windows taskbar at sign-in. Automatic updates are on by default.",
        "dock" => "The floating dock replaces your Windows taskbar at sign-in. Automatic updates are on by default.",
        _ => "Your Windows taskbar stays. No Seltabex Bell app starts at sign-in.",
    };

    /// <summary>
    /// Everything is switched off here, with both string pieces set to "off"; Any compares against
    /// this value.
    /// </summary>
    public static readonly Choices Empty = new("off", false, "off", false, false, false, false, false, false, false, false);
    public static readonly Choices All = new("bar", true, "Frost", true, true, true, true, true, true, true, true);

    /// <summary>
    /// Record equality compares every field, so a single flag set, or a paper other than "off",
    /// makes this true. JsonIgnore keeps this derived value out of serialized output.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool Any => Normalize() != Empty;

    /// <summary>One line per thing the receipt will remember, for the confirm dialog.</summary>
    public string[] Pieces()
        => new[]
        {
            Layout == "off" ? "" : Layout == "dock" ? "Floating dock" : "Full bar",
            Pet ? "Femme Seltabex (desktop pet)" : "",
            Paper == "off" ? "" : Paper + " print",
            Widget ? "Night watch" : "",
            Terminal ? "Terminal" : "",
            Sounds ? "Sound scheme" : "",
            Pointers ? "Cursors" : "",
            Folders ? "Folders" : "",
            Accent ? "Dark + rose" : "",
            Opening ? "Opening" : "",
            Spotify ? "Spotify theme" : "",
        }.Where(s => s.Length > 0).ToArray();
}
