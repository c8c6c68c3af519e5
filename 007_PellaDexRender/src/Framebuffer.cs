namespace PellaDex.Render;

using PellaDex.Data.Art;

/// <summary>An indexed-colour drawing surface. Palette index 1 is the blit transparency key. Soft edges are answered by the nearest palette colour; no colour is ever added to the palette.</summary>
public sealed class Framebuffer
{
    public Framebuffer(int width, int height, int scale = 1)
    {
        Width = width;
        Height = height;
        // A scale of zero or below is treated as one, and the pixel buffer is sized from the
        // clamped value.
        Scale = Math.Max(1, scale);
        // Pixels are stored at palette resolution. For example, 320×200 at scale 2 is 640×400, or
        // 256,000 bytes.
        Pixels = new byte[width * Scale * height * Scale];
        ResetClip();
    }

    public int Width { get; }

    public int Height { get; }

    /// <summary>Palette pixels per framebuffer pixel; the HD staging surface uses 2.</summary>
    public int Scale { get; }

    public int PixelWidth => Width * Scale;

    public PellaDex.Data.Art.Palette? Palette
    {
        get => field;
        // The cached blends and nearest colours were found against the old colours, so assigning a
        // different palette object empties the cache. Setting the same object again keeps it.
        set { if (!ReferenceEquals(field, value)) { field = value; _blends.Clear(); } }
    }

    public int PixelHeight => Height * Scale;

    public byte[] Pixels { get; }

    public void Clear(byte index) => Array.Fill(Pixels, index);

    /// <summary>
    /// The clip is in framebuffer pixels and is cut to the surface. A rectangle lying wholly
    /// outside leaves right at or before left, so nothing draws.
    /// </summary>
    public void SetClip(int x, int y, int width, int height)
    {
        _clipLeft = Math.Max(x, 0);
        _clipTop = Math.Max(y, 0);
        _clipRight = Math.Min(x + width, Width);
        _clipBottom = Math.Min(y + height, Height);
    }

    public (int, int, int, int) Clip => (_clipLeft, _clipTop, _clipRight - _clipLeft, _clipBottom - _clipTop);

    public void ResetClip() { _clipLeft = 0; _clipTop = 0; _clipRight = Width; _clipBottom = Height; }

    private int _clipLeft, _clipTop, _clipRight, _clipBottom;

    public void Draw(Sprite sprite, int x, int y)
    {
        // The loop below addresses rows by Width, which matches the buffer only at scale 1.
        if (Scale > 1) { DrawScaled(sprite, x, y, null); return; }
        for (var row = 0; row < sprite.Height; row++)
        {
            var dstY = y + row;
            if (dstY < _clipTop || dstY >= _clipBottom) continue;
            for (var col = 0; col < sprite.Width; col++)
            {
                var dstX = x + col;
                var pixel = sprite.Pixels[row * sprite.Width + col];
                // Index 1 is skipped so the pixel underneath shows through.
                if (dstX >= _clipLeft && dstX < _clipRight && pixel != Sprite.TransparentIndex) Pixels[dstY * Width + dstX] = pixel;
            }
        }
    }

    /// <summary>Draw a sprite with every opaque pixel in the given colour, keeping its transparency.</summary>
    public void DrawTinted(Sprite sprite, int x, int y, byte color)
    {
        if (Scale > 1) { DrawScaled(sprite, x, y, color); return; }
        for (var row = 0; row < sprite.Height; row++)
        {
            var dstY = y + row;
            if (dstY < _clipTop || dstY >= _clipBottom) continue;
            for (var col = 0; col < sprite.Width; col++)
            {
                var dstX = x + col;
                if (dstX >= _clipLeft && dstX < _clipRight && sprite.Pixels[row * sprite.Width + col] != Sprite.TransparentIndex)
                    Pixels[dstY * Width + dstX] = color;
            }
        }
    }

    /// <summary>Draw a region of a 1bpp mask in a single colour at the position given. Only set bits draw. Used for bitmap text.</summary>
    public void DrawMask(byte[] mask, int maskStride, int maskX, int maskY, int width, int height, int x, int y, byte color)
    {
        if (Scale > 1)
        {
            // HD: the coarse mask scales up pixel by pixel into palette resolution.
            for (var row = 0; row < height; row++)
                for (var col = 0; col < width; col++)
                    if (mask[(maskY + row) * maskStride + maskX + col] == 1) Plot(x + col, y + row, color);
            return;
        }
        for (var row = 0; row < height; row++)
        {
            var dstY = y + row;
            if (dstY < _clipTop || dstY >= _clipBottom) continue;
            for (var col = 0; col < width; col++)
            {
                var dstX = x + col;
                if (dstX < _clipLeft || dstX >= _clipRight) continue;
                if (mask[(maskY + row) * maskStride + maskX + col] == 1) Pixels[dstY * Width + dstX] = color;
            }
        }
    }

    /// <summary>Bresenham line in framebuffer pixels, one framebuffer pixel thick.</summary>
    public void DrawLine(int x0, int y0, int x1, int y1, byte color)
    {
        var dx = Math.Abs(x1 - x0);
        // dy is kept negative so that one error term tracks both axes. For (0,0) to (3,1), the
        // error starts at 3 + -1 = 2.
        var dy = -Math.Abs(y1 - y0);
        var sx = x0 < x1 ? 1 : -1;
        var sy = y0 < y1 ? 1 : -1;
        var error = dx + dy;
        while (true)
        {
            Plot(x0, y0, color);
            if (x0 == x1 && y0 == y1) break;
            var twoError = 2 * error;
            // Both tests can pass in one step, which gives a diagonal move.
            if (twoError >= dy) { error += dy; x0 += sx; }
            if (twoError <= dx) { error += dx; y0 += sy; }
        }
    }

    /// <summary>
    /// Clipped in framebuffer pixels, then filled as a Scale×Scale block of palette pixels.
    /// </summary>
    private void Plot(int x, int y, byte color)
    {
        if (x < _clipLeft || x >= _clipRight || y < _clipTop || y >= _clipBottom) return;
        for (var sy = 0; sy < Scale; sy++)
            Pixels.AsSpan((y * Scale + sy) * PixelWidth + x * Scale, Scale).Fill(color);
    }

    /// <summary>Fill a rectangle given in framebuffer pixels, clipped, at this surface's scale.</summary>
    public void FillRect(int x, int y, int width, int height, byte color)
    {
        // Clipping happens before scaling. For example, x 10 and width 5 at scale 2 fill columns
        // 20 to 29. When x1 is not past x0, no row is filled.
        var x0 = Math.Max(x, _clipLeft) * Scale;
        var x1 = Math.Min(x + width, _clipRight) * Scale;
        for (var py = Math.Max(y, _clipTop) * Scale; py < Math.Min(y + height, _clipBottom) * Scale; py++)
            if (x1 > x0) Pixels.AsSpan(py * PixelWidth + x0, x1 - x0).Fill(color);
    }

    /// <summary>Draw a one-bit mask at this surface's resolution, the clip rectangle in framebuffer pixels — outlined text's ink on the HD surface.</summary>
    public void DrawPixelMask(byte[] mask, int stride, int maskX, int maskY, int width, int height, int px, int py, byte color)
    {
        // The mask and its position are already in palette pixels, so only the clip is scaled up
        // to match.
        var (left, top) = (_clipLeft * Scale, _clipTop * Scale);
        var (right, bottom) = (_clipRight * Scale, _clipBottom * Scale);
        for (var row = 0; row < height; row++)
        {
            var dstY = py + row;
            if (dstY < top || dstY >= bottom) continue;
            for (var col = 0; col < width; col++)
            {
                var dstX = px + col;
                if (dstX < left || dstX >= right) continue;
                if (mask[(maskY + row) * stride + maskX + col] == 1) Pixels[dstY * PixelWidth + dstX] = color;
            }
        }
    }

    /// <summary>The mean spread between the brightest and dullest channel over every second pixel of a region, in palette pixels; 0 without a palette.</summary>
    public int Chroma(int px, int py, int width, int height)
    {
        if (Palette is null) return 0;
        long total = 0;
        var count = 0;
        // Only every second row and column is sampled, which is a quarter of the pixels. The
        // region is cut to the surface, and a region with nothing left gives 0.
        for (var y = Math.Max(0, py); y < Math.Min(PixelHeight, py + height); y += 2)
            for (var x = Math.Max(0, px); x < Math.Min(PixelWidth, px + width); x += 2)
            {
                var c = Palette.Colors[Pixels[y * PixelWidth + x]];
                // For example, (200,100,50) adds 150. A grey adds 0.
                total += Math.Max(c.R, Math.Max(c.G, c.B)) - Math.Min(c.R, Math.Min(c.G, c.B));
                count++;
            }
        return count == 0 ? 0 : (int)(total / count);
    }

    private readonly Dictionary<int, byte> _blends = [];

    /// <summary>Soft text edge: the ink mixed over the colour under it at one of eight coverage levels, answered by the nearest palette colour and cached. Index 1 is never chosen.</summary>
    private byte Blend(byte ink, byte under, int coverage)
    {
        // The ink is blended at eight steps of its coverage against the colour it covers, and the result answered by the palette colour it sits nearest.
        var code = (ink << 16) | (under << 8) | ((coverage * 8) / 256);
        if (_blends.TryGetValue(code, out var cached)) return cached;
        var palette = Palette!.Colors;
        var c = palette[ink];
        var u = palette[under];
        var (r, g, b) = (u.R, u.G, u.B);
        var (fr, fg, fb) = (c.R, c.G, c.B);
        // The level is mixed at the middle of its band: level 3 gives (3 + 0.5) / 8 = 0.4375 ink.
        var alpha = ((coverage * 8) / 256 + 0.5) / 8;
        var (mr, mg, mb) = (fr * alpha + r * (1 - alpha), fg * alpha + g * (1 - alpha), fb * alpha + b * (1 - alpha));
        byte best = under; var bestError = double.MaxValue;
        for (var i = 0; i < palette.Count; i++)
        {
            // Index 1 is never chosen, so a blended edge can never become the transparency key.
            if (i == Sprite.TransparentIndex) continue;
            var e = palette[i];
            // The squared channel errors are weighted 2, 4 and 3, so green differences count the
            // most. The same weights are used in Nearest.
            var error = 2 * Math.Pow(e.R - mr, 2) + 4 * Math.Pow(e.G - mg, 2) + 3 * Math.Pow(e.B - mb, 2);
            // A strict comparison keeps the lowest index when two colours tie.
            if (error < bestError) { bestError = error; best = (byte)i; }
        }
        _blends[code] = best;
        return best;
    }

    /// <summary>Draw an 8-bit coverage raster at this surface's resolution: coverage below 24 is skipped; with a palette, full ink from 232 and a blended palette colour below; without one, the ink from 128.</summary>
    public void DrawCoverage(byte[] coverage, int width, int height, int px, int py, byte color)
    {
        var (left, top) = (_clipLeft * Scale, _clipTop * Scale);
        var (right, bottom) = (_clipRight * Scale, _clipBottom * Scale);
        for (var y = 0; y < height; y++)
        {
            var dstY = py + y;
            if (dstY < top || dstY >= bottom) continue;
            for (var x = 0; x < width; x++)
            {
                var dstX = px + x;
                var a = coverage[y * width + x];
                // Coverage below 24 leaves the pixel untouched.
                if (dstX < left || dstX >= right || a < 24) continue;
                ref var dst = ref Pixels[dstY * PixelWidth + dstX];
                // Without a palette nothing can be mixed, so the ink is drawn at half coverage or
                // more.
                if (Palette is null) dst = a >= 128 ? color : dst;
                else dst = a >= 232 ? color : Blend(color, dst, a);
            }
        }
    }

    /// <summary>Nearest palette index by weighted RGB distance, index 1 passed over, the lowest index on a tie; cached. Without a palette, black or white by brightness.</summary>
    public byte Nearest(byte r, byte g, byte b)
    {
        // For example, (128,128,128) sums to exactly 384 and gives 255.
        if (Palette is null) return r + g + b >= 384 ? (byte)255 : (byte)0;
        // Bit 30 keeps these keys apart from blend keys, which stay below 1 << 24.
        var code = 0x4000_0000 | (r << 16) | (g << 8) | b;
        if (_blends.TryGetValue(code, out var cached)) return cached;
        var colors = Palette.Colors;
        var (best, bestError) = (0, int.MaxValue);
        for (var i = 0; i < colors.Count; i++)
        {
            if (i == Sprite.TransparentIndex) continue;
            var e = colors[i].R - r;
            var f = colors[i].G - g;
            var h = colors[i].B - b;
            var error = 2 * e * e + 4 * f * f + 3 * h * h;
            if (error < bestError) (best, bestError) = (i, error);
        }
        _blends[code] = (byte)best;
        return (byte)best;
    }

    /// <summary>Draw a source rectangle of a sprite resized to a destination rectangle, rows inside a tiled band repeated at their tile size rather than stretched, optionally mirrored horizontally. Index 1 stays transparent.</summary>
    public void DrawRegion(Sprite sprite, int srcX, int srcY, int srcWidth, int srcHeight, int x, int y, int width, int height, IReadOnlyList<(int First, int After, int Size)>? tiled = null, bool mirror = false)
    {
        // Empty rectangles draw nothing. This also keeps the divisions by height and width below
        // from ever dividing by zero.
        if (srcWidth <= 0 || srcHeight <= 0 || width <= 0 || height <= 0) return;
        // The staging HD surface draws its sprites' ×2 HD variants where one exists covering the sprite exactly.
        var (source, reach) = Source(sprite);
        var (left, top) = (_clipLeft * Scale, _clipTop * Scale);
        var (right, bottom) = (_clipRight * Scale, _clipBottom * Scale);
        (x, y, width, height) = (x * Scale, y * Scale, width * Scale, height * Scale);
        (srcX, srcY, srcWidth, srcHeight) = (srcX * reach, srcY * reach, srcWidth * reach, srcHeight * reach);
        // Destination coordinates are now in palette pixels, and source coordinates are in pixels
        // of the chosen source surface.
        for (var dstY = 0; dstY < height; dstY++)
        {
            var screenY = y + dstY;
            if (screenY < top || screenY >= bottom) continue;
            // Nearest-row sampling, with the product done in long. For example, a source height of
            // 10 drawn at 20 repeats each source row twice.
            var sampleY = srcY + (int)((long)dstY * srcHeight / height);
            if (sampleY < 0 || sampleY >= source.Height) continue;
            var tileSize = 0;
            // Tiling applies only when the width actually changes. The band limits are compared in
            // original-sprite rows, so they stay valid when the HD twin is drawn.
            if (tiled is not null && width / Scale != srcWidth / reach)
                foreach (var (first, after, size) in tiled)
                    if (sampleY / reach >= first && sampleY / reach < after) { tileSize = size * reach; break; }
            var rowSource = sampleY * source.Width;
            for (var dstX = 0; dstX < width; dstX++)
            {
                var screenX = x + dstX;
                if (screenX < left || screenX >= right) continue;
                // A tiled row steps one source pixel per 1/reach framebuffer pixel and wraps at
                // the tile size counted from srcX. For example, tile 8 with the twin wraps every
                // 16 source pixels.
                var sampleX = srcX + (tileSize > 0 ? (int)((long)dstX * reach / Scale) % tileSize : (int)((long)dstX * srcWidth / width));
                // Mirroring reflects the sample within the source rectangle, so the flipped image
                // keeps its place.
                if (mirror) sampleX = srcX + (srcWidth - 1) - (sampleX - srcX);
                // Samples falling outside the source surface are skipped rather than wrapped.
                if (sampleX < 0 || sampleX >= source.Width) continue;
                var pixel = source.Pixels[rowSource + sampleX];
                if (pixel != Sprite.TransparentIndex) Pixels[screenY * PixelWidth + screenX] = pixel;
            }
        }
    }

    /// <summary>Copy an 8-bit image already at this surface's resolution, clipped, the key colour included.</summary>
    public void DrawNative(byte[] pixels, int width, int height, int x, int y)
    {
        var (left, top) = (_clipLeft * Scale, _clipTop * Scale);
        var (right, bottom) = (_clipRight * Scale, _clipBottom * Scale);
        (x, y) = (x * Scale, y * Scale);
        // Rows start below the top clip, and index 1 is copied like any other value.
        for (var row = Math.Max(0, top - y); row < height && y + row < bottom; row++)
        {
            var from = Math.Max(0, left - x);
            var to = Math.Min(width, right - x);
            if (to > from) Array.Copy(pixels, row * width + from, Pixels, (y + row) * PixelWidth + x + from, to - from);
        }
    }

    /// <summary>The surface to draw this sprite from and its palette-pixel reach — the ×2 HD twin where an even-scaled surface has one covering the sprite exactly, else the sprite itself at reach one.</summary>
    private (Sprite Sprite, int Reach) Source(Sprite sprite)
    {
        // The twin is used only on an even scale and only when it is exactly twice the sprite's
        // size. Otherwise the base sprite is used at reach 1.
        if (Scale % 2 == 0 && sprite.Hd is { } hd && hd.Width == sprite.Width * 2 && hd.Height == sprite.Height * 2)
            return (hd, 2);
        return (sprite, 1);
    }

    /// <summary>Draw a sprite, or its tint, enlarged to this surface's scale, from the HD twin where there is one.</summary>
    private void DrawScaled(Sprite sprite, int x, int y, byte? tint)
    {
        var (left, top) = (_clipLeft * Scale, _clipTop * Scale);
        var (right, bottom) = (_clipRight * Scale, _clipBottom * Scale);
        var (source, reach) = Source(sprite);
        // At scale 2 the twin draws one-to-one (step 1), while a sprite without a twin becomes 2×2
        // blocks. At scale 4, the twin is drawn as 2×2 blocks.
        var step = Scale / reach;
        (x, y) = (x * Scale, y * Scale);
        for (var row = 0; row < source.Height * step; row++)
        {
            var dstY = y + row;
            if (dstY < top || dstY >= bottom) continue;
            var rowOffset = dstY * PixelWidth;
            var srcRow = row / step * source.Width;
            for (var col = 0; col < source.Width * step; col++)
            {
                var dstX = x + col;
                var pixel = source.Pixels[srcRow + col / step];
                if (dstX < left || dstX >= right || pixel == Sprite.TransparentIndex) continue;
                Pixels[rowOffset + dstX] = tint ?? pixel;
            }
        }
    }

    /// <summary>Expand the whole surface through the palette to opaque RGBA for upload.</summary>
    public void ToRgba(PellaDex.Data.Art.Palette palette, byte[] rgba)
    {
        var colors = palette.Colors;
        // rgba must hold at least four bytes per pixel, and the palette needs an entry for every
        // index present.
        for (var i = 0; i < Pixels.Length; i++)
        {
            var color = colors[Pixels[i]];
            rgba[i * 4] = color.R;
            rgba[i * 4 + 1] = color.G;
            rgba[i * 4 + 2] = color.B;
            rgba[i * 4 + 3] = 255;
        }
    }
}
