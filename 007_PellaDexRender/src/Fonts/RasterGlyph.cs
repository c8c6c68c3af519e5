namespace PellaDex.Render.Fonts;

/// <summary>One glyph, antialiased: coverage per pixel, in 0..255.</summary>
public sealed record RasterGlyph(byte[] Coverage, int Width, int Height, int Left, int Top, float Advance);
