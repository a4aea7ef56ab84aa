/*
 * Parses LRC lyric text into lines sorted by time, each split into timed words, and joins the
 * untimed lines into plain notes. Parse reads an optional offset tag, turns every line tag into
 * its own row, sorts the rows, and ends each line where the next one starts. Word tags inside a
 * line cut it into spans, and AddSpan spreads each span's time over its words by letter count. At
 * then finds the current line by binary search over the sorted start times.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace DaltaTra;

// A lyric, in small pieces: Start begins the line, Words split it up, and Text
// is those pieces back together.
internal sealed record LyricLine(double Start, string Text, LyricWord[] Words);

// One timed word of a line, sung from Start to End (seconds), spacing included in Text.
internal sealed record LyricWord(string Text, double Start, double End)
{
    /// <summary>
    /// How much of the word is sung at the given time: 0 before Start, rising evenly to 1 at End.
    /// A word with no length is all or nothing.
    /// </summary>
    public double Fill(double seconds) =>
        End <= Start ? (seconds >= Start ? 1 : 0) : Math.Clamp((seconds - Start) / (End - Start), 0, 1);
}

// One parse done once per song, with the lines and the plain notes alike.
internal sealed record Lrc(LyricLine[] Lines, string Plain)
{
    // [mm:ss.ff] turns into seconds; ":" counts too, for lrc that styles it that way.
    const string Stamp = @"(?<min>\d{1,4}):(?<sec>[0-5]?\d(?:[.:]\d{1,3})?)";
    static readonly Regex LineTag = new(@"\[" + Stamp + @"\]");
    static readonly Regex WordTag = new("<" + Stamp + ">");
    // Tag lines such as [ar:...] are metadata, neither lyrics nor notes.
    static readonly Regex Metadata = new(@"^\s*\[[a-zA-Z]+:.*?\]\s*$");

    /// <summary>
    /// "01:02.50" gives 60 + 2.5 = 62.5 seconds, and "01:02:5" reads its seconds as "02.5".
    /// </summary>
    static double Seconds(Match tag) =>
        60 * int.Parse(tag.Groups["min"].Value, CultureInfo.InvariantCulture) +
        double.Parse(tag.Groups["sec"].Value.Replace(':', '.'), CultureInfo.InvariantCulture);

    // The last line that has started by the given time, or -1 before the first.
    internal int At(double seconds)
    {
        // Upper-bound search: with starts 0, 5 and 10, a time of 7 ends with low at 2 and returns
        // 1, and a time of exactly 5 already counts as started.
        int low = 0, high = Lines.Length;
        while (low < high)
        {
            int middle = (low + high) / 2;
            if (Lines[middle].Start <= seconds) low = middle + 1;
            else high = middle;
        }
        return low - 1;
    }

    internal static Lrc Parse(string source, double duration = 0)
    {
        // The offset is in milliseconds; without the tag the group is empty, TryParse fails and
        // skew stays 0, and a positive offset moves every line earlier.
        int.TryParse(Regex.Match(source, @"(?i)\[offset:\s*([+-]?\d+)\]").Groups[1].Value, out int skew);
        var rows = new List<(double Start, double WordOffset, string Body)>();
        var notes = new List<string>();
        foreach (string raw in source.Replace("\r", "").Split('\n'))
        {
            string body = raw.TrimStart('\uFEFF');
            if (Metadata.IsMatch(body)) continue;
            MatchCollection tags = LineTag.Matches(body);
            if (tags.Count == 0) { notes.Add(body); continue; }
            string text = LineTag.Replace(body, "").Trim();
            foreach (Match tag in tags)
            {
                double start = Seconds(tag) - skew / 1000.0;
                // "[00:10][00:40]Chorus" becomes two rows, and WordOffset (30 for the second,
                // minus the offset for both) moves word tags written against the first stamp onto
                // each repeat.
                rows.Add((start, start - Seconds(tags[0]), text));
            }
        }
        (double Start, double WordOffset, string Body)[] sorted = rows.OrderBy(row => row.Start).ToArray();
        var lines = new List<LyricLine>();
        for (int i = 0; i < sorted.Length; i++)
        {
            (double start, double wordOffset, string body) = sorted[i];
            // The last line runs to the song's duration when that lies after its start, and
            // otherwise lasts five seconds.
            double end = i + 1 < sorted.Length ? sorted[i + 1].Start :
                duration > start ? duration : start + 5;
            // Rows with equal starts give the earlier one zero length, so only the last of them in
            // source order is kept, because OrderBy is stable.
            if (end <= start) continue;
            // Tags use the line's base time, then this line's own shift.
            var words = new List<LyricWord>();
            double from = start; int at = 0;
            foreach (Match tag in WordTag.Matches(body))
            {
                // Clamping keeps word times rising inside the line; a tag earlier than the
                // previous one or past the end gets a zero-length span.
                double to = Math.Clamp(Seconds(tag) + wordOffset, from, end);
                AddSpan(words, body[at..tag.Index], from, to);
                from = to; at = tag.Index + tag.Length;
            }
            AddSpan(words, body[at..], from, end);
            lines.Add(new LyricLine(start, WordTag.Replace(body, "").Trim(), words.ToArray()));
        }
        return new Lrc(lines.ToArray(), string.Join("\n", notes).Trim());
    }

    // A word without its own time shares the span out along the span's letters.
    static void AddSpan(List<LyricWord> words, string span, double start, double end)
    {
        // \G makes each match begin where the previous one ended, so "Hi  there" gives "Hi  " and
        // "there" with their spacing kept; a span that is empty or only spaces gives no words.
        MatchCollection whole = Regex.Matches(span, @"\G\s*\S+\s*");
        int total = span.Count(c => !char.IsWhiteSpace(c));
        int seen = 0; double at = start;
        foreach (Match word in whole)
        {
            seen += word.Value.Trim().Length;
            // For "ab cd" between 2 and 4 seconds, total is 4, so "ab " runs from 2 to 3 and "cd"
            // from 3 to 4.
            double to = start + (end - start) * seen / total;
            words.Add(new LyricWord(word.Value, at, to));
            at = to;
        }
    }
}
