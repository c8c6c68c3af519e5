using PellaDex.Render.TrueColor;

namespace PellaDex.Forms.Drawing;

/// <summary>A 9-slice skin: a raster with its border widths (0,0,0,0 stretches whole).</summary>
public sealed record Skin(RgbaImage Image, int Left, int Top, int Right, int Bottom)
{
    /// <summary>No borders: the whole image stretches.</summary>
    public static Skin Whole(RgbaImage image) => new(image, 0, 0, 0, 0);
}
