/*
 * Picks the voice key, idle animation, optional gesture and timings for each installer scene, and
 * turns a voice line's mouth string into a per-frame level.
 */
using System.Text.Json;

namespace ZalsaVex;

/// <summary>
/// Hold defaults to zero and SayAt to null; among the cues below, only Finish sets SayAt.
/// </summary>
sealed record Cue(string Guide, string Key, string Idle, string? Gesture = null, int Hold = 0,
    int? SayAt = null) {
    public const string Music = "bgm010.mp3";
    public static readonly string[] Reactions = { "yes1", "yes2", "yes3" };
    /// <summary>
    /// Every listed Scene has a cue. Any other value throws ArgumentOutOfRangeException.
    /// </summary>
    public static Cue For(Scene scene) => scene switch {
        Scene.Welcome => new("Welcome", "SYS_STARTUP_010", "idle01"),
        Scene.Pieces => new("Choose", "BATTLE_B-CHOICE_PHASE000_020", "idle13", "suggest1", 5),
        Scene.Review => new("Review", "BAR_F_START010_PHASE000_010", "idle01", "shuffle"),
        Scene.Details => new("Receipt", "BATTLE_B-CHOICE_PHASE000_050", "idle09", "suggest2", 5),
        Scene.Installing => new("Install", "SYS_STARTUP_000", "idle05", "win", 5),
        Scene.Finish => new("Ready", "BATTLE_CHEERS_PHASE000_000", "idle13", "cheers2", 10, 12),
        Scene.Settings => new("Settings", "SYS_SETTINGS_020", "idle13"),
        Scene.Undo => new("Restore", "BATTLE_B-CANCEL_PHASE000_010", "idle06", "bow"),
        Scene.Restoring => new("Restore", "SYS_POSE_020", "idle08"),
        Scene.Restored => new("Restored", "SYS_EXIT_020", "idle05", "bow"),
        Scene.Error => new("Paused", "SYS_POSE_010", "idle10"),
        _ => throw new ArgumentOutOfRangeException(nameof(scene))
    };
}
sealed record VoiceLine(string En, double Dur, string Mouth) {
    /// <summary>
    /// Mouth holds one digit per frame, and Level reads that digit as a number, so with Mouth
    /// "0130" frame 2 gives 3. Frames before the start or past the end give 0.
    /// </summary>
    public int Level(int frame) => frame < 0 || frame >= Mouth.Length ? 0 : Mouth[frame] - '0';
}
sealed record MouthShape(string[] Tex, double X, double W, double H, double[] Y, int[] V);
