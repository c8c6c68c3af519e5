using PellaDex.Data.Text;
using PellaDex.Data.Views;
using PellaDex.Render;

namespace PellaDex.Ui.Widgets;

/// <summary>
/// Single-line text widget: the message log lines and other plain captions.
/// `text` records carry their own font, alignment and colour, and a highlighted
/// row draws in colour 16.
/// </summary>
public sealed class TextLinePane(ViewNode node, int left, int top, TextFieldDetails details) : Pane(node, left, top)
{
    /// <summary>Font, alignment and colour resolved from the source `text` record at build time.</summary>
    public TextFieldDetails Details { get; } = details;

    /// <summary>The line to show; reassigned as the log refills the labels.</summary>
    public string Text { get; set; } = "";

    /// <summary>Highlighted text draws in colour 16.</summary>
    public bool Highlighted { get; set; }

    /// <summary>An explicit draw colour overriding the record's colour byte.</summary>
    public byte? Color { get; set; }

    protected override void Draw(Framebuffer target)
    {
        TextStyle style = Details.Style;
        BitmapText font = Assets.Fonts.ForIndex(style.Font);
        // Highlight wins over the explicit Color, and Color wins over the record's colour byte.
        byte color = Highlighted ? (byte)16 : Color ?? (byte)style.Color;
        // The anchor x follows the alignment, and the baseline is set from the widget's bottom
        // edge.
        font.Draw(target, Text, TextPlacement.AnchorX(style.Align, Left, Width),
            TextPlacement.Baseline(font, style.Style, Top + Height), style.Style, style.Align, color, (byte)style.ShadowColor);
    }
}
