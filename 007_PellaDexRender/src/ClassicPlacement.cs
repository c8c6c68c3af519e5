namespace PellaDex.Render;

/// <summary>Where the classic surface sits in the window: the largest rectangle of its shape that fits, centred, and the whole-number scale truecolour drawing on top of it uses.</summary>
public readonly record struct ClassicPlacement(int X, int Y, int Width, int Height, int Scale)
{
    /// <summary>Fit a classic surface into an output of the given size, keeping its shape. The bars go left and right, or top and bottom.</summary>
    public static ClassicPlacement For(int outputWidth, int outputHeight, int classicWidth, int classicHeight)
    {
        // For example, 640x480 in 1920x1080 is 1440x1080 at x 240, and the scale is 2.
        int width = outputWidth, height = outputHeight;
        if ((long)outputWidth * classicHeight > (long)outputHeight * classicWidth)
            width = (int)((long)outputHeight * classicWidth / classicHeight);
        else
            height = (int)((long)outputWidth * classicHeight / classicWidth);
        // The scale never falls below one, even in a window smaller than the classic surface.
        return new((outputWidth - width) / 2, (outputHeight - height) / 2, width, height, Math.Max(1, width / classicWidth));
    }

    /// <summary>The classic pixel under an output pixel. Points in the bars land outside 0..size, not clamped.</summary>
    public (int X, int Y) ToClassic(int x, int y, int classicWidth, int classicHeight) =>
        // Floor rather than truncation, so a point just left of the placement maps to -1.
        ((int)Math.Floor((double)(x - X) * classicWidth / Math.Max(1, Width)),
         (int)Math.Floor((double)(y - Y) * classicHeight / Math.Max(1, Height)));
}
