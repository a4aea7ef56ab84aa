/*
 * Builds the 42 cells of a calendar page, steps the selection by months and formats dates as fixed
 * keys.
 */
using System.Globalization;

namespace DaltaTra;

// A six-week page around a date's month, starting on the given weekday.
static class MonthPage
{
    public static DateOnly?[] Days(DateOnly selection, DayOfWeek firstDay)
    {
        DateOnly first = selection.AddDays(1 - selection.Day);
        // A month starting on Wednesday with Monday first gives shift 2, so cells 0 and 1 hold the
        // previous Monday and Tuesday.
        int shift = ((int)first.DayOfWeek - (int)firstDay + 7) % 7;
        var days = new DateOnly?[42];
        for (int index = 0; index < days.Length; index++)
        {
            int number = first.DayNumber + index - shift;
            // Cells before the first or after the last representable date stay null.
            if (number >= 0 && number <= DateOnly.MaxValue.DayNumber)
                days[index] = DateOnly.FromDayNumber(number);
        }
        return days;
    }

    public static DateOnly Move(DateOnly selected, int delta)
    {
        // Only the sign of delta counts, and the first and last months stay put; AddMonths clamps
        // the day, so January 31 moves to the end of February.
        if (delta < 0 && selected.Month == 1 && selected.Year == 1 ||
            delta > 0 && selected.Month == 12 && selected.Year == 9999)
            return selected;
        return selected.AddMonths(Math.Sign(delta));
    }

    /// <summary>
    /// Invariant culture keeps the key the same whatever the user's calendar or digits.
    /// </summary>
    public static string Stamp(DateOnly date) => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
}
