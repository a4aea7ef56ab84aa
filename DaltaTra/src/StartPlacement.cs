/*
 * Centres a span of width on cx, clamped inside left..right, pinned to left when too wide.
 */
namespace DaltaTra;

internal static class StartPlacement
{
    public static double Left(double cx, double width, double left, double right) =>
        Math.Clamp(cx - width / 2, left, Math.Max(left, right - width));
}
