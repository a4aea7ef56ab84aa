/*
 * Maps a cue and a frame number to the picture of the pet to show and the lip picture to lay over
 * it. Load reads the three tables through the caller's path resolver and fills Mouths and Lines.
 * At counts frames from the end of the greeting, and Overlay turns the pose it returns into a lip
 * placement. Assets needs Load to have run first, because it reads Mouths.
 */
namespace ZalsaVex;

using System.IO;
using System.Text.Json;

sealed record MouthPair(MouthShape Small, MouthShape Large);

sealed record Lip(string Texture, double X, double Y, double Width, double Height);

/// One frame of one gesture.
readonly record struct Pose(string Clip, int Frame) {
    /// <summary>
    /// The frame is padded to three digits, so Frame 7 gives "007.png".
    /// </summary>
    public string Path => $"pet/{Clip}/{Frame:000}.png";
}

/// The Seltabex picture and the lips, lifted straight from the game's own files.  Nothing is
/// re-timed: pet.json is the game's animation table (which gestures exist and how many
/// pictures each is), mouth.json its mouthframe.json, and voice.json its VoiceSet ranges.
sealed record Performance(
    int Fps, int Width, int Height, Dictionary<string, int> Anims
) {
    /// Every idle clip in name order, each played three times over; this loops forever
    /// once the hold after the intro is over.
    readonly Pose[] idles = [.. Anims.Keys
        .Where(k => k.StartsWith("idle", StringComparison.Ordinal))
        .Order(StringComparer.Ordinal)
        .SelectMany(k => Enumerable.Range(0, 3 * Anims[k]).Select(i => new Pose(k, i % Anims[k])))];

    public Dictionary<string, MouthPair> Mouths { get; private set; } = [];
    public Dictionary<string, VoiceLine> Lines { get; private set; } = [];

    /// The dance clip: dance2 first, then dance, and only those canonical names.
    public string? Dance
        => Anims.ContainsKey("dance2") ? "dance2" : Anims.ContainsKey("dance") ? "dance" : null;

    /// All three files sit in pet/ and voice/ of the game's package.
    public static Performance Load(Func<string, string> asset) {
        // Case-insensitive matching lets the JSON keys match the property names whatever their
        // casing.
        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        T Json<T>(string path) => JsonSerializer.Deserialize<T>(
            File.ReadAllBytes(asset(path)), options)!;
        var pet = Json<Performance>("pet/pet.json");
        // Mouths and Lines come from separate files, so they are filled in after the main table
        // has been deserialized.
        pet.Mouths = Json<Dictionary<string, MouthPair>>("pet/mouth.json");
        pet.Lines = Json<Voices>("voice/voice.json").Lines;
        return pet;
    }

    /// The greeting is the cue's gesture plus its hold; the sentence is spoken at `SayAt`,
    /// or once the greeting is over.
    public int Intro(Cue cue) => cue.Gesture is { } g ? Anims[g] + cue.Hold : 0;
    /// <summary>
    /// A null SayAt falls back to the end of the greeting.
    /// </summary>
    public int Speech(Cue cue) => cue.SayAt ?? Intro(cue);

    /// After the intro the pet plays the cue's idle three times over, then loops through
    /// the idles.
    public Pose At(Cue cue, int frame, bool musicOn = false) {
        var t = frame - Intro(cue);
        // During the hold the frame is clamped to the last picture. With a 10-picture gesture and
        // a hold of 5, frames 10 to 14 all show picture 9.
        if (t < 0) return new(cue.Gesture!, Math.Min(frame, Anims[cue.Gesture!] - 1));
        // With the music on, cheers2 is followed by the dance, looped for about two seconds.
        if (musicOn && cue.Gesture == "cheers2" && Dance is { } d) {
            var n = Anims[d];
            // The dance length is a whole number of loops of about 2·Fps frames. With Fps 30 and
            // 12 pictures, 60/12 gives 5 loops, which is 60 frames. A clip longer than 2·Fps still
            // plays once.
            var danceLen = Math.Max(1, 2 * Fps / n) * n;
            if (t < danceLen) return new(d, t % n);
            t -= danceLen;
        }
        var holdLen = 3 * Anims[cue.Idle];
        // With a 4-picture idle, t values 0 to 11 cycle pictures 0 to 3, and from t = 12 on the
        // shared idle loop is indexed modulo its length.
        return t < holdLen ? new(cue.Idle, t % Anims[cue.Idle]) : idles[(t - holdLen) % idles.Length];
    }

    /// 0 = shut (or the clip has no mouth system), 1 = slight, 2 = open.
    public Lip? Overlay(Pose pose, int level) {
        if (level == 0 || !Mouths.TryGetValue(pose.Clip, out var m)) return null;
        var shape = level == 1 ? m.Small : m.Large;
        // The frame is clamped to the Y table, and frames past the end of V fall back to lip
        // picture 0.
        var f = Math.Clamp(pose.Frame, 0, shape.Y.Length - 1);
        var v = f < shape.V.Length ? shape.V[f] : 0;             // "V": which lip picture to show
        return new(shape.Tex[Math.Clamp(v, 0, shape.Tex.Length - 1)], shape.X, shape.Y[f], shape.W, shape.H);
    }

    /// Every file the piece needs: the music, the tables, the voices, the lip pictures and
    /// every picture of every clip it can reach.
    public IEnumerable<string> Assets() {
        yield return "music/" + Cue.Music;
        yield return "voice/voice.json";
        yield return "pet/pet.json";
        yield return "pet/mouth.json";
        // Builds one cue per Scene value. Distinct keeps a voice file that is shared between cues
        // from being listed twice.
        var cues = Enum.GetValues<Scene>().Select(Cue.For).ToArray();
        foreach (var key in cues.Select(c => c.Key).Distinct()) yield return $"voice/{key}.mp3";
        foreach (var m in Mouths.Values)
            foreach (var t in m.Small.Tex.Concat(m.Large.Tex)) yield return $"pet/mouth/{t}";
        var states = cues.Select(c => c.Gesture).OfType<string>().Concat(Cue.Reactions);
        if (Dance is { } d) states = states.Append(d);
        // Every clip named here must be a key in Anims, or the indexer throws once enumeration
        // reaches it.
        foreach (var clip in idles.Select(p => p.Clip).Concat(states).Distinct())
            for (var i = 0; i < Anims[clip]; i++) yield return new Pose(clip, i).Path;
    }

    sealed record Voices(Dictionary<string, VoiceLine> Lines);
}
