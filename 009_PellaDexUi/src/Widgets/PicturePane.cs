using PellaDex.Data.Views;
using PellaDex.Render;

namespace PellaDex.Ui.Widgets;

/// <summary>A static picture: its art from the view's detail record.</summary>
public sealed class PicturePane(ViewNode node, int left, int top, PictureDetails details)
    : Pane(node, left, top)
{
    /// <summary>The picture's id in the set's image page, or 0 for none.</summary>
    public int Picture { get; set; } = details.Picture;
    /// <summary>Which of the windows sets holds the figures.</summary>
    public ImageSet Set { get; set; }

    /// <summary>Keeps the figure's natural shape, centered in a larger node.</summary>
    public bool KeepShape { get; set; }

    /// <inheritdoc/>
    protected override void Draw(Framebuffer target)
    {
        // Nothing is drawn for picture 0 or an id missing from the chosen set.
        if (Picture == 0 || Assets.Pictures(Set).Get(Picture) is not { } sprite) return;
        // Offsets are half the growth past the native size: a node grown from 100 to 140 wide puts
        // the figure 20 pixels in. Without a native size this falls back to fitted drawing.
        if (KeepShape && Original is { } original)
            target.Draw(sprite, Left + (Width - original.Width) / 2, Top + (Height - original.Height) / 2);
        else DrawFitted(target, sprite);
    }
}
