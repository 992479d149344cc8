/*
 * Holds a navigation entry's key, display title and glyph.
 */
namespace RennoDex.Windows.Domain;

public sealed class NavigationItem
{
    public required string Key { get; init; }

    public required string Title { get; init; }

    public required string Glyph { get; init; }
}
