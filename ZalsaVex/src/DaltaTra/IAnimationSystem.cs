/*
 * Declares an animation control that reports effect state, keeps or forgets an original setting
 * and switches effects, and lists the minimize styles.
 */
namespace DaltaTra;

internal interface IAnimationSystem
{
    bool EffectsEnabled { get; }
    bool NativeEnabled { get; }
    bool? Original { get; }
    void Save(bool original);
    void Set(bool enabled);
    void Forget();
}

internal enum MinimizeStyle { Windows, None, Genie, Velvet, Drift }
