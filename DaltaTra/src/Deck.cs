/*
 * Picks a greeting from an hour, so 17 gives "Good afternoon.", and narrows any style value to
 * spiral, ring or ringspiral.
 */
namespace DaltaTra;

static class Deck
{
    // Hours before five count as a late night rather than morning.
    public static string Greeting(int hour) => hour switch
    {
        < 5 => "Still up?", < 12 => "Good morning.", < 18 => "Good afternoon.", _ => "Good evening.",
    };

    // Values other than "ring" or "spiral" fall back to the combined style.
    public static string Style(string value) => value is "spiral" or "ring" ? value : "ringspiral";
}
