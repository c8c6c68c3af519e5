/*
 * Shows a ship design as its class name and design name in one of two colors. Because `Compare`
 * reports every pair as equal, sorting never reorders the rows.
 */
using PellaDex.Render;
using PellaDex.Sim.Players;

namespace PellaDex.Ui.Widgets;

/// <summary>One ship design in the refit window.</summary>
public sealed class RefitRow(Design design) : ListRow
{
    /// <summary>The design the row offers.</summary>
    public Design Design { get; } = design;

    /// <inheritdoc/>
    public override void Draw(Framebuffer target, UiAssets assets, int x, int y, int width, bool selected)
    {
        var font = assets.Fonts.ForIndex(1);
        // Places the baseline above the row's bottom by the font's line height less
        // `AscentFor(0)`.
        int baseline = y + Height - (font.LineHeight - font.AscentFor(0));
        font.Draw(target, Design.ClassName + ": " + Design.Name, x + 10, baseline,
            color: selected ? (byte)22 : (byte)25);
    }

    /// <inheritdoc/>
    public override int Compare(ListRow other, int sortCode) => 0;
}
