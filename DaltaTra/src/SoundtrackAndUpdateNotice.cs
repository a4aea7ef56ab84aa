/*
 * Holds pure decision rules: which ending follows a song, and the wording and version matching
 * that the update prompt uses.
 */
namespace DaltaTra;

using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;

/// The music between songs. Pure so the rule can be proven.
internal static class Soundtrack
{
    /// <summary>
    /// Checks in order: the last song always bows; otherwise repeat "one" or fewer than two passes
    /// replays; then repeat "off" at the end stops; anything else advances. With repeat "all",
    /// passes 3 and atEnd true, the result is Advance.
    /// </summary>
    public static TrackEnding End(bool lastSong, string repeat, int passes, bool atEnd) =>
        lastSong ? TrackEnding.Bow
            : repeat == "one" || passes < 2 ? TrackEnding.Replay
            : repeat == "off" && atEnd ? TrackEnding.Stop
            : TrackEnding.Advance;
}

/// What the update prompt says about how updates happen. Pure so the promise can be proven.
internal static class UpdateNotice
{
    public static string Schedule(bool auto) => auto
        ? "Seltabex restarts to install updates after 10 minutes of inactivity or at the next launch. Full-screen apps pause idle installs."
        : "You choose when to check and install. A download already in progress can finish.";

    /// <summary>
    /// The first matching arm wins. IOException subclasses such as FileNotFoundException get the
    /// save message, and HttpClient timeouts arrive as OperationCanceledException.
    /// </summary>
    public static string Failure(Exception error) => error switch
    {
        InvalidDataException => "The release details or download didn’t pass verification. Check again later.",
        HttpRequestException or OperationCanceledException => "Couldn’t reach updates.example. Check your connection and try again.",
        UnauthorizedAccessException => "Seltabex can’t write to its update folder. Check folder permissions and try again.",
        IOException => "Couldn’t save the update. Check free space and try again.",
        _ => "Couldn’t prepare the update. Try again later.",
    };

    public static bool Matches(string? saved, Version version) =>
        Version.TryParse(saved, out var parsed) && parsed.Major == version.Major && parsed.Minor == version.Minor && parsed.Build == version.Build;
}
