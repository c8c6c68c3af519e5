namespace PellaDex.Ui;

using System.Collections.Generic;
using PellaDex.Render;
using PellaDex.Render.TrueColor;

/// <summary>A warning triangle with an exclamation mark cut out of it, drawn over a cell.</summary>
internal static class WarningIcon
{
    /// <summary>The fixed orange the icon is drawn in.</summary>
    public static readonly Color Orange = Color.Rgb(255, 152, 0);

    /// <summary>Whether a point of the icon's unit square, <c>u</c> across and <c>v</c> down, lies
    /// inside the triangle that widens from its top point, and outside the exclamation mark.</summary>
    private static bool Inside(double u, double v)
    {
        if (v < 0.06 || v > 0.92)
            return false;
        // The half-width grows from zero at the top point to 0.47 at the base, so the base spans u
        // from 0.03 to 0.97.
        double half = (v - 0.06) / (0.92 - 0.06) * 0.47;
        if (System.Math.Abs(u - 0.5) > half)
            return false;
        // The pole and the dot are holes 0.12 wide that leave a strip of triangle between them.
        bool pole = System.Math.Abs(u - 0.5) < 0.06 && v > 0.36 && v < 0.66;
        bool tip = System.Math.Abs(u - 0.5) < 0.06 && v > 0.73 && v < 0.84;
        return !pole && !tip;
    }

    /// <summary>Paints the icon into a square, sharing the coverage of one size across cells and frames.</summary>
    public static void Draw(Canvas canvas, int x, int y, int size)
    {
        // Below 4 pixels nothing is drawn.
        if (size < 4)
            return;
        // One mask is kept per size for the life of the process.
        if (!_bySize.TryGetValue(size, out byte[]? mask))
            _bySize[size] = mask = Paint(size);
        canvas.Coverage(mask, size, size, x, y, Orange);
    }

    private static readonly Dictionary<int, byte[]> _bySize = [];

    private static byte[] Paint(int size)
    {
        const int Samples = 4;
        const int Limit = Samples * Samples;
        byte[] mask = new byte[size * size];
        for (int py = 0; py < size; py++)
        for (int px = 0; px < size; px++)
        {
            int inside = 0;
            for (int sy = 0; sy < Samples; sy++)
            for (int sx = 0; sx < Samples; sx++)
            {
                // Samples sit at the centres of a 4 by 4 grid within each pixel, at 1/8, 3/8, 5/8
                // and 7/8.
                double u = (px + (sx + 0.5) / Samples) / size;
                double v = (py + (sy + 0.5) / Samples) / size;
                if (Inside(u, v))
                    inside++;
            }

            // Coverage scales the 16 samples to 0–255: all 16 give 255 and 8 give 127.
            mask[py * size + px] = (byte)(inside * 255 / Limit);
        }

        return mask;
    }
}
