/*
 * Draws one design as a list row showing its class name and then its design name, and orders rows
 * by an ordinal comparison of either the name or the class.
 */
using PellaDex.Render;
using PellaDex.Sim.Players;

namespace PellaDex.Ui.Widgets;

/// <summary>One design of the design viewer's list — its class and name.</summary>
public sealed class DesignRow : ListRow
{
    public const int SortByType = 502;   // SORT_TYPE
    public const int SortByName = 503;   // SORT_NAME

    private const byte SelectedColor = 28;
    private const byte PlainColor = 159;

    public DesignRow(Design design) => Design = design;

    public Design Design { get; }

    public override void Draw(
        Framebuffer target, UiAssets assets, int x, int y, int width, bool selected)
    {
        var small = assets.Fonts.ForIndex(1);   // DESKTOP_SMALL_FONT
        // The text baseline sits the font's line height minus its ascent above the row's bottom
        // edge.
        int lineY = y + Height - (small.LineHeight - small.AscentFor(0));
        byte tone = selected ? SelectedColor : PlainColor;   // OVC_HILITE / OVC_FRGND
        small.Draw(target, Design.ClassName, x + 5, lineY, 0, TextAlign.Left, tone);
        small.Draw(target, Design.Name, x + 40, lineY, 0, TextAlign.Left, tone);
    }

    /// <summary>
    /// Sort code SortByName compares design names. Any other code, SortByType included, compares
    /// class names. A row that is not a DesignRow compares equal.
    /// </summary>
    public override int Compare(ListRow other, int sortCode) => other is DesignRow second
        ? sortCode == SortByName ? string.CompareOrdinal(Design.Name, second.Design.Name)
                         : string.CompareOrdinal(Design.ClassName, second.Design.ClassName)
        : 0;
}
