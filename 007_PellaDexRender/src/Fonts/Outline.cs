namespace PellaDex.Render.Fonts;

/// <summary>
/// The outline drawn around a glyph: its coverage grown outward by a disc.
/// </summary>
public static class Outline
{
    /// <summary>
    /// A glyph's coverage grown by a disc of the given radius: each pixel takes the strongest
    /// coverage within the disc around it. The result is <paramref name="radius"/> pixels larger
    /// on every side.
    /// </summary>
    public static byte[] Grow(byte[] coverage, int width, int height, int radius)
    {
        // Source pixel (sx, sy) lands at (sx + radius, sy + radius).
        int w = width + radius * 2, h = height + radius * 2;
        var grown = new byte[w * h];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                int best = 0;
                // Once a pixel reaches 255 its remaining rows are skipped, since nothing can
                // exceed it.
                for (int dy = -radius; dy <= radius && best < 255; dy++)
                {
                    int sy = y - radius + dy;
                    if (sy < 0 || sy >= height) continue;
                    for (int dx = -radius; dx <= radius; dx++)
                    {
                        int sx = x - radius + dx;
                        if (sx < 0 || sx >= width) continue;
                        // The +1 rounds the disc out a little. At radius 2, offset (2,1) counts (5
                        // <= 5) but (2,2) does not.
                        if (dx * dx + dy * dy > radius * radius + 1) continue;
                        best = Math.Max(best, coverage[sy * width + sx]);
                    }
                }
                grown[y * w + x] = (byte)best;
            }
        return grown;
    }
}
