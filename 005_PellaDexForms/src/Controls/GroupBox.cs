/*
 * Frames a single child under a centered caption strip. Measure and arrange both reserve a header
 * band at the top, one default-font line plus 8 pixels tall, and deflate the rest by Padding for
 * the child. The reported width is at least the caption width plus 24.
 */
using PellaDex.Forms.Drawing;
using PellaDex.Forms.Layout;
namespace PellaDex.Forms.Controls;

/// <summary>Caption above a border with one child snapped inside.</summary>
public sealed class GroupBox : Element
{
    private Element? _content;
    public string Header { get; set; } = "";
    public Thickness Padding { get; set; } = new(6);

    public Element? Content
    {
        get => _content;
        // Adopt is applied to each non-null value, and assigning null only clears the field.
        set => _content = value is null ? null : Adopt(value);
    }

    public override IEnumerable<Element> Children => _content is null ? [] : [_content];

    private int HeaderHeight => Theme.LineHeight(Theme.DefaultFont) + 8;

    protected override Size MeasureOverride(Size available)
    {
        var inner = _content?.Measure(new Size(available.Width, Math.Max(0, available.Height - HeaderHeight)).Deflate(Padding)) ?? default;
        return new Size(Math.Max(Theme.Measure(Theme.DefaultFont, Header, true) + 24, inner.Width + Padding.Horizontal),
            inner.Height + Padding.Vertical + HeaderHeight);
    }

    protected override void ArrangeOverride(Rect bounds)
    {
        _content?.Arrange(new Rect(bounds.X, bounds.Y + HeaderHeight, bounds.Width, Math.Max(0, bounds.Height - HeaderHeight)).Deflate(Padding));
    }

    protected override void OnRender(DrawContext dc)
    {
        // The panel starts 2 pixels above the bottom of the header band, so the strip drawn next
        // overlaps its upper edge.
        var panel = new Rect(Bounds.X, Bounds.Y + HeaderHeight - 2, Bounds.Width, Math.Max(0, Bounds.Height - HeaderHeight + 2));
        dc.Panel(panel);
        dc.Bevel(panel, false);
        var strip = Bounds with { Height = HeaderHeight };
        dc.Strip(strip);
        var width = dc.Measure(Header, Theme.DefaultFont, true);
        dc.Text(Header, strip.X + (strip.Width - width) / 2, strip.Y + 4, Theme.Heading, Theme.DefaultFont, shadow: true);
    }
}
