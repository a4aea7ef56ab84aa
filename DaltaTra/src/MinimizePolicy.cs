/*
 * Maps the setting string to a MinimizeStyle and, through IAnimationSystem, keeps the system's
 * minimize animation off while a style is active, restoring the saved value when Windows is chosen.
 */
namespace DaltaTra;

// Reads the minimize animation setting and manages the system's own animation around it.
internal static class MinimizePolicy
{
    /// <summary>
    /// Null, unknown and differently cased values all fall back to Windows.
    /// </summary>
    internal static MinimizeStyle Parse(string? value) => value switch
    {
        "None" => MinimizeStyle.None,
        "Genie" => MinimizeStyle.Genie,
        "Velvet" => MinimizeStyle.Velvet,
        "Drift" => MinimizeStyle.Drift,
        _ => MinimizeStyle.Windows,
    };

    // Styles this shell animates itself.
    internal static bool Custom(this MinimizeStyle style) =>
        style is MinimizeStyle.Genie or MinimizeStyle.Velvet or MinimizeStyle.Drift;

    // Any style but Windows switches the system's own animation off, remembering
    // its first value; Windows gives that value back.
    internal static MinimizeStyle Apply(IAnimationSystem system, MinimizeStyle style)
    {
        if (style == MinimizeStyle.Windows) { Restore(system); return style; }
        // With effects off system-wide, the result is None and nothing is saved or changed.
        if (!system.EffectsEnabled) return MinimizeStyle.None;
        bool native = system.NativeEnabled;
        // Saving only when nothing is stored keeps the user's first value, so Apply(Genie) then
        // Apply(Velvet) still restores it.
        if (system.Original == null) system.Save(native);            // first, once
        if (native) system.Set(false);                               // no double animation
        return style;
    }

    // Puts the remembered value back while effects are on, then forgets it.
    internal static void Restore(IAnimationSystem system)
    {
        if (system.Original is not { } original) return;
        // With effects off the value is not written back, yet it is still forgotten.
        if (system.EffectsEnabled && system.NativeEnabled != original) system.Set(original);
        system.Forget();
    }
}
