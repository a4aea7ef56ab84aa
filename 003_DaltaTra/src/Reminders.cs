/*
 * Tries a trimmed sentence against a relative-delay pattern, then against a clock-time pattern,
 * and returns null whenever a count, hour or text length is out of range; the record later works
 * out its due instant in a time zone and formats times for display.
 */
using System.Text.RegularExpressions;

namespace DaltaTra;

// The grammar is intentionally narrow: only these imperative sentences are claimed. An immutable
// local-time plan keeps the deterministic parser separate from UI/timer policy. The two regexes
// stay static so shell startup does not allocate patterns, and IgnoreCase gives uppercase input one path.
sealed record ReminderRequest(string Text, TimeSpan? Delay, TimeOnly? At, bool IsTimer) {
    /// <summary>
    /// Both alternatives share the count and unit groups, and only the remind form captures text,
    /// which is how Make tells a bare timer apart.
    /// </summary>
    const string Duration = @"(?<count>[0-9]{1,5})\s*(?<unit>minutes?|mins?|m|hours?|hrs?|h)"; static readonly Regex relative = new($"^(?:timer\\s+{Duration}|remind\\s+me\\s+in\\s+{Duration}\\s+to\\s+(?<text>.+))$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    static readonly Regex absolute = new(@"^remind\s+me\s+at\s+(?<hour>[0-9]{1,2})(?::(?<minute>[0-9]{2}))?\s*(?<period>am|pm)\s+to\s+(?<text>.+)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    internal static ReminderRequest? Parse(string input) {
        input = input.Trim(); if (input.Length is 0 or > 400) return null;
        Match match = relative.Match(input);
        if (match.Success) {
            int count = int.Parse(match.Groups["count"].Value, System.Globalization.CultureInfo.InvariantCulture);
            bool hours = char.ToLowerInvariant(match.Groups["unit"].Value[0]) == 'h';
            // Zero is refused, and both caps equal seven days.
            if (count == 0 || count > (hours ? 168 : 10_080)) return null;
            return Make(match, hours ? TimeSpan.FromHours(count) : TimeSpan.FromMinutes(count), null);
        }
        match = absolute.Match(input); if (!match.Success) return null;
        int hour = int.Parse(match.Groups["hour"].Value, System.Globalization.CultureInfo.InvariantCulture), minute = match.Groups["minute"].Success ? int.Parse(match.Groups["minute"].Value, System.Globalization.CultureInfo.InvariantCulture) : 0;
        // The minute group accepts any two digits, so a value like 75 is refused here.
        if (hour is < 1 or > 12 || minute > 59) return null;
        int offset = match.Groups["period"].Value.Equals("pm", StringComparison.OrdinalIgnoreCase) ? 12 : 0;
        // 12 am maps to hour 0, 12 pm to 12, and 3 pm to 15.
        return Make(match, null, new TimeOnly(hour % 12 + offset, minute));
    }

    /// <summary>
    /// With no text group the label defaults and IsTimer is true; trimmed text that is empty or
    /// longer than 240 characters rejects the request.
    /// </summary>
    static ReminderRequest? Make(Match match, TimeSpan? delay, TimeOnly? at) { string text = match.Groups["text"].Success ? match.Groups["text"].Value.Trim() : "Timer finished"; return text.Length is <= 0 or > 240 ? null : new(text, delay, at, !match.Groups["text"].Success); }

    // Relative delays are added to the current instant; absolute times use wall-clock zone
    // semantics. A spring-forward hole is moved to the first existing minute after it,
    // while the fall-back repeat chooses the first occurrence that is still in the future.
    internal DateTimeOffset Due(DateTimeOffset now, TimeZoneInfo zone) {
        if (Delay is { } wait) return now + wait;
        DateTimeOffset local = TimeZoneInfo.ConvertTime(now, zone);
        DateTime d = local.Date + At!.Value.ToTimeSpan();
        // Offsets are tried from largest down because a larger offset is the earlier instant; if
        // no occurrence is after now, for example 9:00 when it is already 10:00, the next day is
        // tried.
        while (true) { DateTime t = d; for (; zone.IsInvalidTime(t); t = t.AddMinutes(1)) { } var offsets = zone.IsAmbiguousTime(t) ? zone.GetAmbiguousTimeOffsets(t) : [zone.GetUtcOffset(t)]; Array.Sort(offsets); for (int i = offsets.Length - 1; i >= 0; i--) { DateTimeOffset candidate = new(t, offsets[i]); if (candidate > now) return candidate; } d = d.AddDays(1); }
    }
    /// <summary>
    /// The fixed en-US culture keeps output such as 3:05 PM independent of user settings.
    /// </summary>
    internal static string Clock(DateTimeOffset time) => time.ToString("h:mm tt", System.Globalization.CultureInfo.GetCultureInfo("en-US"));
}

/// <summary>
/// Value equality would merge identical reminders, so the Id keeps them distinct.
/// </summary>
sealed record Reminder(Guid Id, string Text, DateTimeOffset Due);
