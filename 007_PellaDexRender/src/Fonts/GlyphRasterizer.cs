namespace PellaDex.Render.Fonts;

/// <summary>Scan-convert closed vector glyph contours to an 8-bit coverage map.
/// Edges are drawn with signed weights deposited on adjacent pixel boundaries;
/// the running sum along each row is then the antialiased fill amount. Holes
/// fall out of the nonzero winding rule the glyph data already follows.</summary>
public static class GlyphRasterizer
{
    public static byte[] Fill(IEnumerable<IReadOnlyList<(float X, float Y)>> contours, int w, int h)
    {
        // Each row has one slack cell at its end, where a crossing at the right edge writes.
        var area = new float[(w + 1) * h + 4];
        foreach (var contour in contours)
            for (int i = 0; i < contour.Count; i++)
                Line(area, w, h, contour[i], contour[(i + 1) % contour.Count]);
        var coverage = new byte[w * h];
        for (int y = 0; y < h; y++)
        {
            float sum = 0;
            for (int x = 0; x < w; x++)
            {
                // The running sum is the signed winding coverage. Abs inks both winding
                // directions, and the clamp caps overlapping contours at full.
                sum += area[y * (w + 1) + x];
                coverage[y * w + x] = (byte)Math.Min(255, (int)(Math.Abs(sum) * 255 + 0.5f));
            }
        }
        return coverage;
    }

    private static void Line(float[] a, int w, int h, (float X, float Y) p0, (float X, float Y) p1)
    {
        // Horizontal edges add nothing to any row.
        if (Math.Abs(p0.Y - p1.Y) <= float.Epsilon) return;
        float sign = 1;
        // Edges are always walked downward, and sign keeps their original direction for the
        // winding.
        if (p0.Y > p1.Y) { (p0, p1) = (p1, p0); sign = -1; }
        float dx = (p1.X - p0.X) / (p1.Y - p0.Y);
        // An edge starting above the top begins at the x where it crosses y = 0.
        float x = p0.X + (p0.Y < 0 ? -p0.Y * dx : 0);
        for (int y = Math.Max(0, (int)p0.Y); y < Math.Min(h, (int)Math.Ceiling(p1.Y)); y++)
        {
            int row = y * (w + 1);
            // The edge's height inside this row. An edge starting at y 2.5 contributes dy 0.5 to
            // row 2.
            float dy = Math.Min(y + 1, p1.Y) - Math.Max((float)y, p0.Y);
            float xNext = x + dx * dy;
            float dir = dy * sign;
            float x0 = x < xNext ? x : xNext, x1 = x < xNext ? xNext : x;
            float floor = MathF.Floor(x0);
            int ix = (int)floor, ix1 = (int)MathF.Ceiling(x1);
            // Clamping keeps the writes within the row, plus the one slack cell at its end.
            if (ix < 0 || ix1 >= w + 1) { ix = Math.Clamp(ix, 0, w - 1); ix1 = Math.Clamp(ix1, 0, w); }
            if (ix1 <= ix + 1)
            {
                // crossing inside one pixel: weight by where it lands in that pixel
                float mid = 0.5f * (x + xNext) - floor;
                // The row's weight dir is split by position. With mid at 0.25, three quarters go
                // to ix and one quarter to ix + 1.
                a[row + ix] += dir - dir * mid;
                a[row + ix + 1] += dir * mid;
                x = xNext;
                continue;
            }
            // triangle clipped at the two pixel boundaries, whatever is left in the middle
            float inv = 1 / (x1 - x0);
            float left = x0 - floor;
            float atLeft = 0.5f * inv * (1 - left) * (1 - left);
            float right = x1 - MathF.Ceiling(x1) + 1;
            float atRight = 0.5f * inv * right * right;
            a[row + ix] += dir * atLeft;
            if (ix1 == ix + 2)
                a[row + ix + 1] += dir * (1 - atLeft - atRight);
            else
            {
                // Partial weight for the first pixel past the left boundary. Each full middle
                // pixel then adds inv.
                float step = inv * (1.5f - left);
                a[row + ix + 1] += dir * (step - atLeft);
                for (int p = ix + 2; p < ix1 - 1; p++)
                    a[row + p] += dir * inv;
                float inner = step + (ix1 - ix - 3) * inv;
                a[row + ix1 - 1] += dir * (1 - inner - atRight);
            }
            a[row + ix1] += dir * atRight;
            x = xNext;
        }
    }
}

/// <summary>One glyph's antialiased ink: an A8 coverage map of the given size, blitted in the text
/// colour at its position.</summary>
public sealed record InkGlyph(byte[] Coverage, int Width, int Height, int X, int Y)
{
}
