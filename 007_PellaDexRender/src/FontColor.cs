namespace PellaDex.Render;

/// <summary>
/// The interface palette's text colours that widgets pick by state rather than take from their
/// text record.
/// </summary>
public enum FontColor : byte
{
    /// <summary>Disabled text is greyed.</summary>
    DisabledText = 10,

    /// <summary>A highlighted row or label.</summary>
    HighlightedText = 16,

    /// <summary>A marked entry.</summary>
    Marked = 18,

    /// <summary>Plain text, and what Draw uses when no colour is given.</summary>
    Standard = 22,
}
