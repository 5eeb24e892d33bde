/// <summary>
/// Tile brush kinds, explicitly numbered 0 to 2 so values stay fixed if reordered.
/// </summary>
public enum TileBrushType
{
    Traversable = 0,
    Untraversable = 1,
    Marker = 2
}
