namespace PellaDex.Render;

/// <summary>
/// How a coloured letter is set off from what it is drawn on.
/// </summary>
public enum TextOutline
{
    /// <summary>No outline: the letter is drawn in its own colour, and nothing changes.</summary>
    None,

    /// <summary>
    /// The letter keeps its colour and is drawn over an outline around it.
    /// </summary>
    KeepColors,

    /// <summary>
    /// Every letter drawn white.
    /// </summary>
    White,

    /// <summary>
    /// The letter keeps its colour over a black copy one pixel down and to the right.
    /// </summary>
    Shadow,
}
