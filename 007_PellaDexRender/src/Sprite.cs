namespace PellaDex.Render;

/// <summary>A composed image the size of a mobile object (person or monster). Indexed pixels.</summary>
public sealed record Sprite(int Width, int Height, byte[] Pixels)
{
    /// <summary>Colour-table index that is see-through (the bright cyan key).</summary>
    public const byte TransparentIndex = 1;

    /// <summary>Detail-enhanced counterpart of this sprite, when the box has one (monster sets 500-599).</summary>
    public Sprite? Hd { get; init; }
}
