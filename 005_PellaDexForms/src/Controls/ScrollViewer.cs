using System;
using System.Collections.Generic;
using PellaDex.Forms.Drawing;
using PellaDex.Forms.Layout;

namespace PellaDex.Forms.Controls;

/// <summary>A viewport over taller content: the content is measured without a
/// height limit and clipped to the viewport, scrolled through its visual offset
/// by the <see cref="ScrollBar"/> beside it.</summary>
public sealed class ScrollViewer : Element
{
    readonly ScrollBar _bar;
    Element? _content;

    public ScrollViewer()
    {
        _bar = Adopt(new ScrollBar());
    }

    public Element? Content { get => _content; set => _content = value is null ? null : Adopt(value); }
    public int Offset => _bar.Value;

    /// <summary>New content starts scrolled to its own top, not from wherever
    /// the bar had been.</summary>
    public void ScrollToTop() => _bar.Value = 0;

    public override IEnumerable<Element> Children => _content is null ? [_bar] : [_content, _bar];

    protected override Size MeasureOverride(Size available)
    {
        // Content gets the width left beside the bar and an effectively unlimited height. The
        // value int.MaxValue / 4 leaves headroom so sums inside measure cannot overflow.
        var content = _content?.Measure(new Size(Math.Max(0, available.Width - ScrollBar.Thickness), Size.Infinite)) ?? default;
        _bar.Measure(available);
        // The desired height is the content's, but never more than was offered.
        return new Size(content.Width + ScrollBar.Thickness, Math.Min(content.Height, available.Height));
    }

    protected override void ArrangeOverride(Rect bounds)
    {
        var view = bounds with { Width = Math.Max(0, bounds.Width - ScrollBar.Thickness) };
        var contentHeight = _content?.DesiredSize.Height ?? 0;
        // The range is how far the content overflows the view. Example: content 500 tall in a 200
        // view gives 300; shorter content gives 0.
        _bar.Maximum = Math.Max(0, contentHeight - bounds.Height);
        _bar.Viewport = bounds.Height;
        _bar.Value = _bar.Value;                          // re-clamp after the range may have shrunk
        // Content is shifted up by the offset and is never given less than the view's height.
        _content?.Arrange(new Rect(view.X, view.Y - _bar.Value, view.Width, Math.Max(contentHeight, bounds.Height)));
        _bar.Arrange(new Rect(bounds.Right - ScrollBar.Thickness, bounds.Y, ScrollBar.Thickness, bounds.Height));
    }

    protected override void RenderChildren(DrawContext dc)
    {
        // Only the content is clipped; the bar is drawn afterwards, outside the clip.
        dc.PushClip(Bounds);
        _content?.Render(dc);
        dc.PopClip();
        _bar.Render(dc);
    }

    public override Element? HitTest(int x, int y)
    {
        if (!Bounds.Contains(x, y)) return null;          // the content clip applies to input too
        return base.HitTest(x, y);
    }

    /// <summary>
    /// Wheel handling follows the bar, so it is unhandled when nothing overflows.
    /// </summary>
    protected internal override bool OnWheel(int delta) => _bar.OnWheel(delta);
}
