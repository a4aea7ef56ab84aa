/*
 * Turns a style name into a minimize style and switches the native minimize animation off for it,
 * saving the prior value once so Restore can bring it back.
 */
namespace DaltaTra;

internal static class MinimizePolicy
{
    internal static MinimizeStyle Parse(string value) =>
        value switch
        {
            "None" => MinimizeStyle.None,
            "Genie" => MinimizeStyle.Genie,
            "Velvet" => MinimizeStyle.Velvet,
            "Drift" => MinimizeStyle.Drift,
            _ => MinimizeStyle.Windows,
        };

    internal static bool Custom(this MinimizeStyle style) =>
        style is MinimizeStyle.Genie or MinimizeStyle.Velvet or MinimizeStyle.Drift;

    internal static MinimizeStyle Apply(IAnimationSystem system, MinimizeStyle style)
    {
        if (style == MinimizeStyle.Windows) { Restore(system); return style; }
        // With client-area effects off, no custom animation can show, so None is reported and
        // nothing is saved or changed.
        if (!system.EffectsEnabled) return MinimizeStyle.None;
        var native = system.NativeEnabled;
        // Saves only when this logon has no backup yet, so repeated calls keep the first value and
        // not the already-disabled one.
        if (system.Original is null) system.Save(native);
        if (native) system.Set(false);
        return style;
    }

    internal static void Restore(IAnimationSystem system)
    {
        if (system.Original is not { } original) return;
        // Writes the saved value back only when effects are on and it differs, then always drops
        // the backup.
        if (system.EffectsEnabled && system.NativeEnabled != original) system.Set(original);
        system.Forget();
    }
}
