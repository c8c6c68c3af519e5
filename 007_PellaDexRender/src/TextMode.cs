namespace PellaDex.Render;

/// <summary>
/// The typefaces text is set in.
/// </summary>
public enum TextMode
{
    /// <summary>The pixel font as the engine drew it. The default.</summary>
    Original,

    /// <summary>
    /// The pixel font, drawn larger.
    /// </summary>
    Upscaled,

    /// <summary>
    /// Titillium Web, antialiased, at whatever size the text needs.
    /// </summary>
    Modern,
}
