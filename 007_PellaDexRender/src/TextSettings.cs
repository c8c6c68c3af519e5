using PellaDex.Render.Fonts;

namespace PellaDex.Render;

/// <summary>Modern-text state: mode, outline colour, fonts. The interface edits it from the pause menu.</summary>
public sealed class TextSettings
{
    /// <summary>
    /// Only DrawText reads this; it decides whether glyphs get an outline pass.
    /// </summary>
    public TextMode Mode { get; set; }

    public TextOutline Outline { get; set; }

    public ModernFont? Modern { get; init; }
}
