namespace DaltaTra;

// One beat of a timeline: a clip, how often, and what they say.
public sealed record PetStep(string Clip, int Loops = 1, double Hold = 0, bool PingPong = false, string? Talk = null, int TalkAt = 0, int From = 0);
