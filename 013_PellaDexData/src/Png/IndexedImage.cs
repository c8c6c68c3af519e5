using PellaDex.Data.Art;

namespace PellaDex.Data.Png;

/// <summary>A paletted picture as a PNG holds it: a palette index per pixel, row after row, the
/// palette, and the transparency table (tRNS), whose entry i is index i's alpha; indices past its
/// end are opaque.</summary>
public sealed record IndexedImage(
    int Width,
    int Height,
    byte[] Pixels,
    IReadOnlyList<Rgb> Palette,
    IReadOnlyList<byte> Alpha);
