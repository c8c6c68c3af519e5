using PellaDex.Render;

namespace PellaDex.Ui.Widgets;

/// <summary>
/// Common text geometry for widgets. Text rows are stored in top-down coordinates;
/// BitmapText asks for the baseline from its draw-space origin.
/// </summary>
internal static class TextPlacement
{
    /// <summary>
    /// Converts a widget's bottom edge to the font's baseline. Measure includes the
    /// trailing leading, so subtract the latter to recover the bottom-up ascent.
    /// </summary>
    public static int Baseline(BitmapText font, int style, int bottom) =>
        bottom - (font.LineHeight - font.AscentFor(style));

    /// <summary>Horizontal text anchor for a left, centre or right widget edge.</summary>
    public static int AnchorX(int align, int left, int width) => align switch
    {
        1 => (left + left + width) / 2,
        2 => left + width,
        _ => left
    };
}
