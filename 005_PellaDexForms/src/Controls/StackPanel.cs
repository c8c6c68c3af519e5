using System;
using PellaDex.Forms.Layout;

namespace PellaDex.Forms.Controls;

/// <summary>Visible children placed end to end along an axis.</summary>
public sealed class StackPanel : Panel
{
    /// <summary>The axis the children run along.</summary>
    public Orientation Orientation { get; set; }

    /// <summary>Blank pixels between one child and the next.</summary>
    public int Spacing { get; set; }

    protected override Size MeasureOverride(Size available)
    {
        var vertical = Orientation == Orientation.Vertical;
        var extent = 0;
        var across = 0;
        var count = 0;
        foreach (var child in Shown)
        {
            var size = child.Measure(vertical
                ? available with { Height = Size.Infinite }     // unlimited along the stack, limited across
                : available with { Width = Size.Infinite });    // measure never trusts int.MaxValue
            extent += vertical ? size.Height : size.Width;
            across = Math.Max(across, vertical ? size.Width : size.Height);
            count++;
        }
        // Spacing goes only between children. Example: three children with spacing 4 add 8.
        extent += Math.Max(0, count - 1) * Spacing;
        return vertical ? new Size(across, extent) : new Size(extent, across);
    }

    protected override void ArrangeOverride(Rect bounds)
    {
        var vertical = Orientation == Orientation.Vertical;
        var cursor = vertical ? bounds.Y : bounds.X;
        foreach (var child in Shown)
        {
            var size = child.DesiredSize;
            // Children get their desired size along the axis and the full bounds across it. They
            // are not shrunk when the total exceeds the bounds.
            child.Arrange(vertical
                ? new Rect(bounds.X, cursor, bounds.Width, size.Height)
                : new Rect(cursor, bounds.Y, size.Width, bounds.Height));
            cursor += (vertical ? size.Height : size.Width) + Spacing;
        }
    }
}
