using PellaDex.Data.Art;

namespace PellaDex.Render.TrueColor;

/// <summary>The output surface of the high-colour renderer: one row-major <see cref="uint"/>
/// per pixel, like <see cref="Framebuffer"/> but in full colour.</summary>
public sealed class Canvas
{
    public int Width { get; private set; }

    public int Height { get; private set; }

    public uint[] Pixels { get; private set; } = [];

    public Canvas(int width, int height) => Resize(width, height);

    /// <summary>Take a new size; the pixels are cleared and the clip reset to the whole canvas.</summary>
    public void Resize(int width, int height)
    {
        // An unchanged size returns here, keeping the existing pixels, clip and clip stack.
        if (width == Width && height == Height) return;
        // Sizes below one are raised to one.
        Width = Math.Max(1, width);
        Height = Math.Max(1, height);
        Pixels = new uint[Width * Height];
        _clips.Clear();
        _clip = (0, 0, Width, Height);
    }

    public void Clear(Color color) => Array.Fill(Pixels, color.Packed);

    // ---------------------------------------------------------------- clipping

    private (int X0, int Y0, int X1, int Y1) _clip;
    private readonly Stack<(int X0, int Y0, int X1, int Y1)> _clips = [];

    /// <summary>Restrict drawing to the given rectangle (intersected with the canvas and any enclosing clip).</summary>
    public void PushClip(int x, int y, int width, int height)
    {
        // The enclosing clip is saved so PopClip can restore it exactly.
        _clips.Push(_clip);
        // Intersecting means a nested clip can only shrink the area. A rectangle wholly outside
        // leaves X1 <= X0 or Y1 <= Y0, so the drawing loops run zero times.
        _clip = (Math.Max(_clip.X0, x), Math.Max(_clip.Y0, y),
                 Math.Min(_clip.X1, x + width), Math.Min(_clip.Y1, y + height));
    }

    /// <summary>Rows a sprite may occupy under the current clip - bounds the cache bake.</summary>
    public (int Top, int Bottom) ClipRows => (_clip.Y0, _clip.Y1);

    /// <summary>
    /// Popping with nothing pushed resets to the whole canvas instead of throwing.
    /// </summary>
    public void PopClip() => _clip = _clips.Count > 0 ? _clips.Pop() : (0, 0, Width, Height);

    /// <summary>Axis-aligned rectangle, alpha-blended when translucent.</summary>
    public void FillRect(int x, int y, int width, int height, Color color)
    {
        int x0 = Math.Max(x, _clip.X0), y0 = Math.Max(y, _clip.Y0);
        int x1 = Math.Min(x + width, _clip.X1), y1 = Math.Min(y + height, _clip.Y1);
        for (int yy = y0; yy < y1; yy++)
        {
            int row = yy * Width;
            // Opaque rows are filled in one call. The Math.Max stops a negative count, which
            // Array.Fill would reject, when the rectangle lies left or right of the clip.
            if (color.A == 255) Array.Fill(Pixels, color.Packed, row + x0, Math.Max(0, x1 - x0));
            else
                for (int xx = x0; xx < x1; xx++) Pixels[row + xx] = color.Over(Pixels[row + xx]);
        }
    }

    public void DrawRect(int x, int y, int width, int height, Color color, int thickness = 1)
    {
        // Top and bottom span the full width. The sides cover only the rows between them, so
        // translucent corners are not blended twice.
        FillRect(x, y, width, thickness, color);                   // top
        FillRect(x, y + height - thickness, width, thickness, color); // bottom
        // When height is under twice the thickness, the side heights go negative and FillRect
        // draws nothing.
        FillRect(x, y + thickness, thickness, height - 2 * thickness, color);              // left
        FillRect(x + width - thickness, y + thickness, thickness, height - 2 * thickness, color); // right
    }

    /// <summary>Blit an RGBA image, optionally integer-scaled. Translucent pixels blend.</summary>
    public void DrawImage(RgbaImage image, int x, int y, int scale = 1,
                          int srcX = 0, int srcY = 0,
                          int srcWidth = -1, int srcHeight = -1)
    {
        // A negative source size means "to the right or bottom edge of the image".
        srcWidth = srcWidth < 0 ? image.Width - srcX : srcWidth;
        srcHeight = srcHeight < 0 ? image.Height - srcY : srcHeight;
        DrawStretched(image, srcX, srcY, srcWidth, srcHeight,
                      x, y, srcWidth * scale, srcHeight * scale);
    }

    /// <summary>Blit a source rectangle into a destination rectangle of any size. The modern renderer
    /// uses this to place scaffold art - fixed-size panels and caps - at logical resolution.</summary>
    public void DrawStretched(RgbaImage image, int srcX, int srcY, int srcWidth, int srcHeight,
                              int x, int y, int width, int height)
    {
        // Empty rectangles draw nothing, and this also keeps the divisions below from dividing by
        // zero.
        if (srcWidth <= 0 || srcHeight <= 0 || width <= 0 || height <= 0) return;
        int x0 = Math.Max(x, _clip.X0), y0 = Math.Max(y, _clip.Y0);
        int x1 = Math.Min(x + width, _clip.X1), y1 = Math.Min(y + height, _clip.Y1);
        for (int yy = y0; yy < y1; yy++)
        {
            // Nearest-neighbour sampling. A 10-row source drawn 25 rows high gives destination row
            // 12 source row 12 * 10 / 25 = 4.
            int sy = srcY + (yy - y) * srcHeight / height;
            int row = yy * Width, srow = sy * image.Width;
            for (int xx = x0; xx < x1; xx++)
            {
                uint px = image.Pixels[srow + srcX + (xx - x) * srcWidth / width];
                byte alpha = (byte)(px >> 24);
                // Opaque pixels are copied without a blend, and fully transparent ones leave the
                // canvas as it was.
                if (alpha == 255) Pixels[row + xx] = px;
                else if (alpha != 0) Pixels[row + xx] = new Color(px).Over(Pixels[row + xx]);
            }
        }
    }

    /// <summary>Nine-slice: corners keep their size, edges and centre stretch. The corner size is in
    /// source pixels, multiplied at draw time by <paramref name="scale"/>, so the border art grows
    /// along with the rest of a scaled layout.</summary>
    public void DrawNine(RgbaImage image, int x, int y, int width, int height,
                         int left, int top, int right, int bottom, int scale = 1)
    {
        // The four source boundaries of the three columns. Edge and centre pieces stretch between
        // them.
        int[] sx = [0, left, image.Width - right, image.Width];
        int[] sy = [0, top, image.Height - bottom, image.Height];
        // Corners take their source size times scale. With left = right = 8, scale 2 and width
        // 100, the boundaries are x, x+16, x+84, x+100, so the centre stretches to 68 pixels.
        int[] dx = [x, x + left * scale, x + width - right * scale, x + width];
        int[] dy = [y, y + top * scale, y + height - bottom * scale, y + height];
        for (int row = 0; row < 3; row++)
            for (int col = 0; col < 3; col++)
                DrawStretched(image, sx[col], sy[row], sx[col + 1] - sx[col], sy[row + 1] - sy[row],
                              dx[col], dy[row], dx[col + 1] - dx[col], dy[row + 1] - dy[row]);
    }

    /// <summary>Draw a legacy bitmap string in a solid colour, every glyph's ink blended through
    /// <see cref="Coverage(byte[], int, int, int, int, Color)"/>, with an outline when the text
    /// settings ask for one.</summary>
    public void DrawText(BitmapText font, string text, int x, int y, Color color, int scale = 1, bool bold = false)
    {
        // Computed once and used by both the outline pass and the fill pass.
        var ink = font.Glyphs(text, x, y, scale, bold);
        var settings = font.Settings;
        if (settings is not null && settings.Outline != TextOutline.None && (settings.Outline != TextOutline.KeepColors || !BitmapText.IsDark(color.R, color.G, color.B)))
        {
            // every glyph behind a black outline; under 'keep colours' a dark fill skips it,
            // and the white mode fills the glyphs in white
            int margin = Math.Max(1, scale);
            // The outline inherits the text's alpha, so translucent text does not get an opaque
            // outline.
            Color outline = Color.Black.WithAlpha(color.A);
            foreach (var glyph in ink)
                Coverage(font.Ring(glyph, margin), glyph.Width + margin * 2, glyph.Height + margin * 2,
                         glyph.X - margin, glyph.Y - margin, outline);
            if (settings.Outline == TextOutline.White) color = Color.White.WithAlpha(color.A);
        }
        // The fill runs after the outline so the ink sits on top of the ring.
        foreach (var glyph in ink)
            Coverage(glyph.Coverage, glyph.Width, glyph.Height, glyph.X, glyph.Y, color);
    }

    /// <summary>Blend an A8 coverage map - alpha per pixel - into the canvas in one colour, the way
    /// the renderer blits a sprite's weights. Callers that store or compute ink clip it first
    /// (<see cref="BitmapText.Glyphs"/>, <see cref="BitmapText.Ring"/>); the clip rectangle stays a
    /// second line of defence.</summary>
    public void Coverage(byte[] coverage, int width, int height, int x, int y, Color color)
    {
        for (int row = 0; row < height; row++)
        {
            int yy = y + row;
            if (yy < _clip.Y0 || yy >= _clip.Y1)
                continue;
            for (int column = 0; column < width; column++)
            {
                int xx = x + column;
                byte alpha = coverage[row * width + column];
                if (alpha == 0 || xx < _clip.X0 || xx >= _clip.X1) continue;
                // Coverage scales the colour's own alpha. Alpha 128 at coverage 128 blends at 128
                // * 128 / 255 = 64.
                Pixels[yy * Width + xx] = color.WithAlpha((byte)(color.A * alpha / 255))
                                               .Over(Pixels[yy * Width + xx]);
            }
        }
    }

    public static int MeasureText(BitmapText font, string text, int scale = 1, bool bold = false)
        => font.Measure(text, bold ? 1 : 0) * scale;

    // ---------------------------------------------------------------- whole layers

    /// <summary>Blend a whole layer over this one, pixel by pixel and each pixel by its own alpha.</summary>
    public void Overlay(Canvas top)
    {
        // Layers are matched by array index, not position. Canvases of different sizes blend only
        // over the shorter array.
        int count = Math.Min(Pixels.Length, top.Pixels.Length);
        for (int i = 0; i < count; i++)
            Pixels[i] = new Color(top.Pixels[i]).Over(Pixels[i]);
    }

    // ---------------------------------------------------------------- classic art

    /// <summary>Blit an indexed framebuffer through its palette: classic scene art in high colour,
    /// stretched to the destination rectangle.</summary>
    public void DrawClassic(Framebuffer frame, Palette palette, int x, int y, int width, int height)
    {
        // resolve the palette once
        var packed = new uint[256];
        // The palette is converted once (256 entries) rather than once per pixel. Every entry is
        // opaque, so the blit below overwrites without blending.
        for (int index = 0; index < packed.Length; index++)
            packed[index] = Color.Of(palette.Colors[index]).Packed;

        int x0 = Math.Max(x, _clip.X0), y0 = Math.Max(y, _clip.Y0);
        int x1 = Math.Min(x + width, _clip.X1), y1 = Math.Min(y + height, _clip.Y1);
        for (int yy = y0; yy < y1; yy++)
        {
            // The row offset into the frame. A 200-row frame drawn 400 high maps destination row
            // 399 to frame row 399 * 200 / 400 = 199.
            int source = (yy - y) * frame.PixelHeight / height * frame.PixelWidth;
            int destination = yy * Width;
            for (int xx = x0; xx < x1; xx++)
                Pixels[destination + xx] = packed[frame.Pixels[source + (xx - x) * frame.PixelWidth / width]];
        }
    }
}

/// <summary>One pixel, packed as red, green, blue, alpha from the low byte up.</summary>
public readonly record struct Color(uint Packed)
{
    public static Color Transparent => new(0);

    public static Color Black => Rgb(0, 0, 0);

    /// <summary>Pure white - the text fill under the white outline mode.</summary>
    public static Color White => Rgb(255, 255, 255);

    /// <summary>
    /// Red is the low byte, matching the layout Rgb builds.
    /// </summary>
    public byte R => (byte)Packed;

    public byte G => (byte)(Packed >> 8);

    public byte B => (byte)(Packed >> 16);

    public byte A => (byte)(Packed >> 24);

    public static Color Rgb(byte r, byte g, byte b, byte a = 255) =>
        new(r | (uint)g << 8 | (uint)b << 16 | (uint)a << 24);

    public static Color Of(PellaDex.Data.Art.Rgb c, byte a = 255) => Rgb(c.R, c.G, c.B, a);

    /// <summary>The same colour under different coverage, keeping the colour bits.</summary>
    public Color WithAlpha(byte a) => new(Packed & 0xFFFFFFu | (uint)a << 24);

    /// <summary>Parse <c>#rrggbb</c> or <c>#rrggbbaa</c> - the themes' colour syntax. False on
    /// anything else.</summary>
    public static bool TryParse(string text, out Color color)
    {
        color = Transparent;
        // Only the length and the leading '#' are checked here. The hex digits are left to
        // uint.TryParse.
        if ((text.Length != 7 && text.Length != 9) || text[0] != '#' ||
            !uint.TryParse(text.AsSpan(1), System.Globalization.NumberStyles.HexNumber,
                           System.Globalization.CultureInfo.InvariantCulture, out uint value))
            return false;
        var alpha = text.Length == 9 ? (byte)value : (byte)255;
        // The alpha digits come last, after blue.
        if (text.Length == 9) value >>= 8;
        color = Rgb((byte)(value >> 16), (byte)(value >> 8), (byte)value, alpha);
        return true;
    }

    /// <summary>Alpha-blend this colour over a pixel already on the canvas.</summary>
    public uint Over(uint below)
    {
        int alpha = A;
        // The two extremes return early and skip the integer blend.
        if (alpha == 255) return Packed;
        if (alpha == 0) return below;
        int missing = 255 - alpha;
        // Straight-alpha source-over per channel, truncated by the integer division.
        int r = (R * alpha + (byte)below * missing) / 255;
        int g = (G * alpha + (byte)(below >> 8) * missing) / 255;
        int b = (B * alpha + (byte)(below >> 16) * missing) / 255;
        // The resulting alpha is a + below * (1 - a). Alpha 128 over an opaque pixel gives 128 +
        // 255 * 127 / 255 = 255.
        int a = alpha + (byte)(below >> 24) * missing / 255;
        return (uint)(r | g << 8 | b << 16 | a << 24);
    }
}
