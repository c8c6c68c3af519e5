namespace PellaDex.Forms.Controls;

/// <summary>A panel that places each child at its own Canvas.Left/Top. Sizes to what it
/// holds, so it rarely needs an explicit Width/Height.</summary>
public sealed class CanvasPanel : Panel
{
    protected override Layout.Size MeasureOverride(Layout.Size available)
    {
        var extent = new Layout.Size(0, 0);
        foreach (var child in Shown)
        {
            // Children get near-unbounded room. A quarter of int.MaxValue leaves headroom for
            // adding the offset.
            var size = child.Measure(new Layout.Size(Layout.Size.Infinite, Layout.Size.Infinite));
            // The extent is the furthest right and bottom edge. An empty panel is 0x0.
            extent = new Layout.Size(Math.Max(extent.Width, child.CanvasLeft + size.Width), Math.Max(extent.Height, child.CanvasTop + size.Height));
        }
        return extent;
    }

    protected override void ArrangeOverride(Layout.Rect bounds)
    {
        foreach (var child in Shown)
            child.Arrange(new Layout.Rect(bounds.X + child.CanvasLeft, bounds.Y + child.CanvasTop, child.DesiredSize.Width, child.DesiredSize.Height));
    }
}
