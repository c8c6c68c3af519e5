namespace PellaDex.Render;

/// <summary>
/// Where a drawn line stands against its x: the same numbers the views' text records carry, so a
/// record's alignment passes straight through.
/// </summary>
public static class TextAlign
{
    /// <summary>The line starts at x.</summary>
    public const int Left = 0;

    /// <summary>The line is centred on x.</summary>
    public const int Center = 1;

    /// <summary>The line ends at x.</summary>
    public const int Right = 2;
}
