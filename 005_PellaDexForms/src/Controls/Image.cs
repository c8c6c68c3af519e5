using PellaDex.Forms.Drawing;
using PellaDex.Forms.Layout;
namespace PellaDex.Forms.Controls;

/// <summary>
/// Picture-box-style image element — a named picture is drawn centered (naturally sized) or
/// stretched to the available area.
/// </summary>
public sealed class Image : Element
{
    public string Source { get; set; } = "";
    public bool Stretch { get; set; }

    protected override Size MeasureOverride(Size available)
    {
        var image = Theme.Art.Get(Source);
        // An unknown Source measures as zero, so it takes no layout room.
        return image is null ? default : new Size(image.Width, image.Height);
    }

    protected override void OnRender(DrawContext dc)
    {
        var image = Theme.Art.Get(Source);
        if (image is null) return;
        // Stretch scales the picture to Bounds. Otherwise it is drawn at its natural size and
        // centered.
        if (Stretch) dc.Skin(Skin.Whole(image), Bounds);
        else dc.ImageCentered(image, Bounds);
    }
}
