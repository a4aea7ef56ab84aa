/*
 * Picks one postcard per calendar date, so the same day always shows the same card. 29 February,
 * 31 December and 1 January have their own notes, and every other date indexes Notes. Art is a
 * short key stored alongside the line.
 */
namespace DaltaTra;

/// <summary>A note for each day, chosen by the date.</summary>
internal sealed record Postcard(string Art, string Line) {
    /// <summary>
    /// The order matters, because reordering changes which note every ordinary date gets.
    /// </summary>
    static readonly Postcard[] Notes = [
        new("peek", "Your cursor’s been pacing. What’s on your mind?"),
        new("reach", "Hand me that song. I want to hear the bridge again."),
        new("look", "You left a window open. I let the moon in."),
        new("surprise", "That tiny bell? I thought I was the only one who heard it."),
        new("peek", "I hid a star behind your clock. Don’t move it."),
        new("look", "Name the file before you fall in love with ‘Untitled’."),
        new("reach", "Pick a song. I’ll take the high part."),
        new("surprise", "You came back for the postcard? I owe the clock an apology."),
        new("look", "It’s quiet here when you’re away. Even the dots stop dancing."),
        new("peek", "I can see your wallpaper from here. Good choice."),
        new("reach", "Save a copy of that first draft. I liked the crooked bits."),
        new("surprise", "There’s a whole other desktop in here. Does she have my face?"),
        new("look", "I’m borrowing the last five minutes of today. For a nap."),
        new("peek", "Look up for a second. What color is the sky where you are?"),
        new("reach", "Put your favorite song on. I’ve been practicing."),
        new("look", "The clock’s a terrible gossip. It told me exactly when you arrived."),
        new("surprise", "You found me. I was doing a very convincing impression of an icon.")];

    /// <summary>
    /// The special dates are checked first. DayNumber counts days from 1 January 0001 and is never
    /// negative, so consecutive days step through Notes and wrap after 17; for example, 738000 % 17
    /// = 13 selects "Look up for a second…".
    /// </summary>
    public static Postcard For(DateOnly date) =>
        date.Month == 2 && date.Day == 29 ? new("surprise", "A spare day! Quick, put it in your pocket before March sees.")
        : date.Month == 12 && date.Day == 31 ? new("look", "I’ll hold the door for the new year. You count down.")
        : date.Month == 1 && date.Day == 1 ? new("reach", "First postcard of the year. The ink’s still wet.")
        : Notes[date.DayNumber % Notes.Length];
}
