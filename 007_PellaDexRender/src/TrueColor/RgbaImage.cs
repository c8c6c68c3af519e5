using PellaDex.Data.Art;
using PellaDex.Data.Png;

namespace PellaDex.Render.TrueColor;

/// <summary>A straight RGBA image, the unit the high-colour renderer blits with.</summary>
public sealed class RgbaImage
{
    public RgbaImage(int width, int height, uint[] pixels)
    {
        Width = width;
        Height = height;
        Pixels = pixels;
    }

    public int Width { get; }

    public int Height { get; }

    public uint[] Pixels { get; }

    /// <summary>Resolve an indexed picture through the palette it was read with. Index 1 is the
    /// classic see-through colour and is transparent whatever the palette says.</summary>
    public static RgbaImage From(Sprite sprite, Palette palette)
    {
        var colors = palette.Colors;
        var pixels = new uint[sprite.Width * sprite.Height];
        for (int i = 0; i < pixels.Length; i++)
        {
            byte index = sprite.Pixels[i];
            // Index 1 becomes all-zero, which is transparent black. Every other index is opaque,
            // whatever alpha the palette might carry.
            pixels[i] = index == Sprite.TransparentIndex ? 0 : Color.Of(colors[index]).Packed;
        }
        return new RgbaImage(sprite.Width, sprite.Height, pixels);
    }

    /// <summary>The colour of one pixel.</summary>
    public Color At(int x, int y) => new(Pixels[y * Width + x]);

    /// <summary>A copy of one rectangle - resources in a border packed several to a file.</summary>
    public RgbaImage Crop(int x, int y, int width, int height)
    {
        // The rectangle must lie inside the image; Array.Copy throws if a row runs past the
        // source.
        var pixels = new uint[width * height];
        for (int row = 0; row < height; row++)
            Array.Copy(Pixels, (y + row) * Width + x, pixels, row * width, width);
        return new RgbaImage(width, height, pixels);
    }

    /// <summary>Resolve a PNG through its own palette. Its alpha table punches the see-through index.</summary>
    public static RgbaImage From(IndexedImage png)
    {
        var pixels = new uint[png.Width * png.Height];
        for (int i = 0; i < pixels.Length; i++)
        {
            byte index = png.Pixels[i];
            // Indices beyond the alpha table are opaque, following PNG's tRNS rule.
            byte alpha = index < png.Alpha.Count ? png.Alpha[index] : (byte)255;
            pixels[i] = Color.Of(png.Palette[index], alpha).Packed;
        }
        return new RgbaImage(png.Width, png.Height, pixels);
    }
}
