/*
 * Scores the opaque, bright, colourful pixels of a BGRA buffer into coarse colour cells and maps
 * the heaviest cell to an accent, returning Pink when no pixel qualifies; Pulse separately turns a
 * beat position into a decaying level.
 */
namespace DaltaTra;

// One small value type deliberately has one job: choose Seltabex's accent from the protocol avatar.
// Averaging the avatar would turn its black shell into useless gray, so candidates must ask for
// emotional chroma by earning points for saturation and brightness while ignoring dark pixels.
// Quantizing to coarse cells prevents one tiny antialiased highlight from winning by noise alone.
// A bad sticker, a tiny decode/network copy, or a grayscale buffer might still contain no chroma,
// so Pink is the deterministic sentinel rather than an error-prone null.
readonly record struct RecordLight(byte R, byte G, byte B) {
    internal static readonly RecordLight Pink = new(255, 45, 120);

    // Weight = chroma seen only by opaque bright pixels. Cells assign hue and a small bonus to
    // strong saturation; shifting the cell into normalized channels keeps ranking a pure formula.
    internal static RecordLight Pick(ReadOnlySpan<byte> bgra) {
        // The 512 cells form the 8×8×8 grid given by the top three bits of red, green and blue.
        Span<int> sums = stackalloc int[512];
        sums.Clear();
        int best = 0, bestCell = 0;
        // Pixels are read four bytes at a time in B, G, R, A order, and a trailing partial pixel
        // is never read.
        for (int q = 0; q + 3 < bgra.Length; q += 4) {
            int b = bgra[q], g = bgra[q + 1], r = bgra[q + 2], hi = Math.Max(r, Math.Max(g, b)), chroma = hi - Math.Min(r, Math.Min(g, b));
            if (bgra[q + 3] < 160 || hi < 54 || chroma < 30) continue;
            int cell = (r >> 5) * 64 + (g >> 5) * 8 + (b >> 5), weight = sums[cell] += chroma;
            // The winner is the first cell to reach the largest running total, so on a tie the
            // earlier cell keeps it.
            if (weight > best) (best, bestCell) = (weight, cell);
        }
        if (best == 0) return Pink;
        int red = bestCell / 64, green = (bestCell / 8) % 8, blue = bestCell % 8, vivid = Math.Max(0, Math.Max(blue, green) - red);
        // A pure blue cell 7 gives vivid 7 and the accent (171, 80, 250) after the clamp, while a
        // pure red cell 448 gives vivid 0 and (255, 52, 100).
        return new((byte)(255 - 12 * vivid), (byte)(52 + 9 * green + 4 * vivid), (byte)Math.Clamp(98 + 18 * blue + 7 * vivid, 100, 250));
    }

    // One exponential pop per integer beat is the smallest lighting grammar that still feels alive.
    // Negative beats (before the first beat) stay dark instead of reviving an old beat.
    internal static double Pulse(double beat) => beat >= 0 ? Math.Exp(-5 * (beat - Math.Floor(beat))) : 0;
}
