/*
 * Holds a cell size and an icon size, set only at initialization.
 */
namespace DaltaTra;

/// <summary>Named widget and cell sizes.</summary>
public sealed class Sizes
{
    public double Cell { get; init; }
    public double Icon { get; init; }
}
