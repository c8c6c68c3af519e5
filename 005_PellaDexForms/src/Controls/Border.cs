namespace PellaDex.Forms.Controls;

using PellaDex.Forms.Drawing;
using PellaDex.Render.TrueColor;

/// <summary>A frame and the one element inside it.
/// <c>Look</c> picks the frame: "Panel" a raised bezel with the face between,
/// "Well" a sunken well, "Strip" an inset strip. A child, a background and a
/// <c>BorderBrush</c> can still ride along.</summary>
public sealed class Border : Element
{
    private Element? _child;

    public string Look { get; set; } = "None";
    public Element? Child { get => _child; set => _child = value is null ? null : Adopt(value); }
    public Color? Background { get; set; }
    public Color? BorderBrush { get; set; }
    public Layout.Thickness Padding { get; set; }
    public override IEnumerable<Element> Children => _child is null ? [] : [_child];

    /// <summary>
    /// With no child the size is the padding alone.
    /// </summary>
    protected override Layout.Size MeasureOverride(Layout.Size available) =>
        (_child?.Measure(available.Deflate(Padding)) ?? default).Inflate(Padding);

    protected override void ArrangeOverride(Layout.Rect bounds) => _child?.Arrange(bounds.Deflate(Padding));

    protected override void OnRender(DrawContext dc)
    {
        switch (Look)
        {
            // A Look of "None" or any other string draws no frame.
            case "Panel":
                dc.Panel(Bounds); dc.Bevel(Bounds, false);
                break;
            case "Well":
                dc.SkinOr(Theme.ListWell, Bounds, Theme.Well, true);
                break;
            case "Strip":
                dc.Strip(Bounds); break;
        }
        // Background and BorderBrush are drawn after the frame, so they paint over it.
        if (Background is { } background) dc.Fill(Bounds, background);
        if (BorderBrush is { } border) dc.Outline(Bounds, border);
    }
}
