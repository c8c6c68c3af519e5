/*
 * Renders the starmap backdrop as fractal light from SystemSky.PaintLight, overlays grid lines
 * every _period logical pixels, and quantizes the result to the target's palette. The last
 * rendering is cached and reused while width, height, scale and the palette instance stay the
 * same.
 */
using PellaDex.Data.Art;
using PellaDex.Render;

namespace PellaDex.Ui.Widgets;

/// <summary>The starmap grid backing — a fractal at a fixed 0.55 light with 
/// grid lines over the halved light. Deterministic for seed, size, and 
/// palette, cached like the space backdrop.</summary> 
public sealed class GridSky 
{ 
    private const float Light = 0.55f; 
    private readonly uint _seed; 
    private readonly int _firstLineX, _firstLineY, _period; 
    private readonly Rgb _lineColor; 
    /// <summary>
    /// A single cache entry, replaced whenever any of its keys differs.
    /// </summary>
    private (int Width, int Height, int Scale, Palette Palette, byte[] Pixels)? _painted; 

    public GridSky(uint seed, int firstLineX, int firstLineY, int period, Rgb lineColor) 
    { 
        _seed = seed; 
        _firstLineX = firstLineX; 
        _firstLineY = firstLineY; 
        _period = period; 
        _lineColor = lineColor; 
    } 

    public void Draw(Framebuffer target, int left, int top, int width, int height) 
    { 
        Palette? palette = target.Palette; 
        if (palette is null || width <= 0 || height <= 0) 
        return; 
        int scale = target.Scale; 
        var painted = _painted; 
        // The palette is compared by reference, so an equal but separate palette object still
        // forces a repaint.
        if (painted is not { } art || art.Width != width || art.Height != height
            || art.Scale != scale || !ReferenceEquals(art.Palette, palette)) 
        art = (_painted = (width, height, scale, palette, Paint(width * scale, height * scale, 
            scale, palette))).Value; 
        target.DrawNative(art.Pixels, width * scale, height * scale, left, top); 
    } 

    private byte[] Paint(int width, int height, int scale, Palette palette) 
    { 
        // The light buffer holds three floats per pixel, as the offset o below shows.
        float[] light = SystemSky.PaintLight(_seed, width, height, 1f, Light); 
        float r = _lineColor.R / 255f, g = _lineColor.G / 255f, b = _lineColor.B / 255f; 
        for (int y = 0; y < height; y++) 
        for (int x = 0; x < width; x++) 
        if (Mod(x / scale - _firstLineX, _period) == 0 || Mod(y / scale - _firstLineY, _period) == 0) 
        { 
            int o = (y * width + x) * 3; 
            // Each channel takes the line color unless the halved background is brighter.
            light[o] = System.Math.Max(r, light[o] * 0.5f); 
            light[o + 1] = System.Math.Max(g, light[o + 1] * 0.5f); 
            light[o + 2] = System.Math.Max(b, light[o + 2] * 0.5f); 
        } 
        return SystemSky.Quantize(light, width, height, palette); 
    } 

    /// <summary>
    /// Gives a non-negative remainder: Mod(-3, 10) is 7, where -3 % 10 is -3. This repeats lines
    /// before the first one too.
    /// </summary>
    private static int Mod(int value, int period) => ((value % period) + period) % period; 
} 
