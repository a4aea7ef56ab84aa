/*
 * Parses the feed JSON, which should be a root object with a notes array. Due returns the first
 * entry in array order that has a non-empty id and non-empty cleaned text, is not in the seen set,
 * and whose after/until window contains now.
 */
using System.Text;
using System.Text.Json;

namespace DaltaTra;

// Reads the site's notes file and picks the note to show.
internal static class NoteFeed
{
    public const int MaxLength = 240;

    // What is due to be said now: the oldest unseen note whose window holds.
    // Out of date is skipped, not queued — a note said three weeks late is a
    // different note.
    public static Note? Due(string json, ISet<string> seen, DateTimeOffset now)
    {
        using var doc = JsonDocument.Parse(json);
        // A missing or non-array notes property yields no note instead of an error, but malformed
        // JSON still throws from Parse.
        if (!doc.RootElement.TryGetProperty("notes", out var notes) || notes.ValueKind != JsonValueKind.Array)
            return null;
        foreach (var n in notes.EnumerateArray())
        {
            if (n.ValueKind != JsonValueKind.Object) continue;
            var id = Str(n, "id");
            var text = Clean(Str(n, "text"));
            if (id.Length == 0 || text.Length == 0 || seen.Contains(id)) continue;
            // A missing or unparsable after or until gives null, which leaves that side of the
            // window open.
            if (Time(n, "after") is { } after && now < after) continue;
            if (Time(n, "until") is { } until && now > until) continue;
            return new Note(id, text);
        }
        return null;
    }

    // Drops control characters other than line breaks and caps the length.
    public static string Clean(string text)
    {
        var line = new string(text.Where(c => !char.IsControl(c) || c == '\n').ToArray()).Trim();
        // The cut keeps MaxLength-1 characters plus the ellipsis. For example, a 300-character
        // text becomes its first 239 characters, trailing spaces trimmed, then "…", at most 240 in
        // all.
        return line.Length > MaxLength ? line[..(MaxLength - 1)].TrimEnd() + "…" : line;
    }

    private static string Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    private static DateTimeOffset? Time(JsonElement e, string name) =>
        DateTimeOffset.TryParse(Str(e, name), out var t) ? t : null;

    public sealed record Note(string Id, string Text);
}
