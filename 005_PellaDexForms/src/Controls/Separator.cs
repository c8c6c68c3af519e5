/*
 * A two-pixel raised bevel centred across the element, running along whichever side is longer.
 */
using PellaDex.Forms.Drawing;
using PellaDex.Forms.Layout;

namespace PellaDex.Forms.Controls;

/// <summary>A raised divider line along the longer axis.</summary>
public sealed class Separator : Element
{
    protected override Size MeasureOverride(Size available) => new(2, 2);

    protected override void OnRender(DrawContext dc)
    {
        // A square element counts as horizontal.
        var horizontal = Bounds.Width >= Bounds.Height;
        dc.Bevel(horizontal
            ? new Rect(Bounds.X, Bounds.Y + Bounds.Height / 2 - 1, Bounds.Width, 2)
            : new Rect(Bounds.X + Bounds.Width / 2 - 1, Bounds.Y, 2, Bounds.Height), sunken: false);
    }
}
