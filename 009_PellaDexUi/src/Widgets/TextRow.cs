using PellaDex.Data.Views;
using PellaDex.Render;

namespace PellaDex.Ui.Widgets;

/// <summary>
/// A simple single-line list row: the shared font in colour 9, switching to the
/// selected colour while selected. Rows whose backdrop draws the same every
/// time — pick lists, leaders, techs, messages — share it.
/// </summary>
public abstract class TextRow : ListRow
{
    /// <summary>The caption to draw.</summary>
    public abstract string Text(UiAssets assets);

    protected virtual int Indent => 0;
    protected virtual byte Color => 9;
    protected virtual byte SelectedColor => 255;

    public override void Draw(Framebuffer target, UiAssets assets, int x, int y, int width, bool selected)
    {
        BitmapText font = assets.Fonts.ForIndex(1);
        // This is the same result as TextPlacement.Baseline(font, 0, y + Height).
        int baseline = y + Height - (font.LineHeight - font.AscentFor(0));
        // Indent only shifts x. Subclasses override Indent and the two colours.
        font.Draw(target, Text(assets), x + Indent, baseline, 0, 0, selected ? SelectedColor : Color, 0);
    }

    /// <summary>Simple rows never take mouse sorts.</summary>
    public override int Compare(ListRow other, int sortCode) => 0;
}
