/*
 * Draws a background sprite into a wider or taller area by cutting it into pieces along the
 * layout's column spans and row bands, each scaled or tiled to its share of the extra pixels. Draw
 * handles the pieces; Smooth then paints over the unstretched smooth columns of repeated rows with
 * a single colour.
 */
namespace PellaDex.Ui;

using System.Collections.Generic;
using System.Linq;
using PellaDex.Render;

/// <summary>Draws a background at its base size and grows the rectangles between its fixed strips
/// into a larger content area.</summary>
public static class WideDraw
{
    public static void Draw(Framebuffer target, Sprite picture, int x, int y, WideLayout layout, int extra, int extraHeight = 0)
    {
        // With no positive growth in either direction the sprite is drawn once at its base size.
        if (extra <= 0 && extraHeight <= 0)
        {
            target.Draw(picture, x, y);
            return;
        }
        // The column pieces do not depend on the row, so they are computed once and reused for
        // every row band.
        List<(int src, int width, int dst, int dwidth)> pieces =
            WideLayout.Pieces(layout.Spans, layout.Shares(System.Math.Max(0, extra)), picture.Width);
        foreach ((int vsrc, int vheight, int vdst, int vdheight) in
            WideLayout.Pieces(layout.Rows, layout.RowShares(System.Math.Max(0, extraHeight)), picture.Height))
        {
            foreach ((int src, int width, int dst, int dwidth) in pieces)
            {
                if (width <= 0 || vheight <= 0)
                    continue;
                // A repeating band is tiled in whole copies with a clipped last one: a 10-pixel
                // band drawn 25 tall is copied at offsets 0, 10 and 20 with heights 10, 10 and 5.
                if (layout.RepeatRows && vdheight > vheight)
                    for (int offset = 0; offset < vdheight; offset += vheight)
                    {
                        int height = System.Math.Min(vheight, vdheight - offset);
                        target.DrawRegion(picture, src, vsrc, width, height,
                            x + dst, y + vdst + offset, dwidth, height, tiled: layout.Tiled);
                    }
                else
                    target.DrawRegion(picture, src, vsrc, width, vheight,
                        x + dst, y + vdst, dwidth, vdheight, tiled: layout.Tiled);
            }
            // Where rows repeat, each smooth column that was not stretched is filled with the
            // colour most common in its source column over those rows.
            if (layout.RepeatRows && vdheight > vheight &&
                layout.SmoothColumns is { } smooth)
                Smooth(target, picture, x, y, pieces, smooth, vsrc, vheight, vdst, vdheight);
        }
    }

    private static void Smooth(Framebuffer target, Sprite picture, int x, int y,
        List<(int src, int width, int dst, int dwidth)> across, IReadOnlyList<(int start, int width)> smooth,
        int sy, int sh, int dy, int dh)
    {
        int[] counts = new int[256];
        foreach ((int start, int width) in smooth)
            for (int column = System.Math.Max(0, start); column < System.Math.Min(start + width, picture.Width); column++)
            {
                // Only columns lying in a piece whose source and destination widths match are
                // filled; columns in stretched pieces are skipped.
                int piece = across.FindIndex(p => column >= p.src && column < p.src + p.width && p.width == p.dwidth);
                if (piece < 0)
                    continue;
                System.Array.Clear(counts);
                for (int row = sy; row < System.Math.Min(sy + sh, picture.Height); row++)
                    counts[picture.Pixels[row * picture.Width + column]]++;
                // Pixels are byte palette indices, so 256 counters cover every value, and a tie
                // goes to the lowest index.
                byte value = (byte)System.Array.IndexOf(counts, counts.Max());
                target.FillRect(x + across[piece].dst + (column - across[piece].src), y + dy, 1, dh, value);
            }
    }
}
