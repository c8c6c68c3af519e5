using PellaDex.Forms.Layout;
using PellaDex.Render;
using PellaDex.Render.TrueColor;

namespace PellaDex.Forms.Drawing;

/// <summary>
/// The drawing surface: translates the form's unscaled coordinates to pixels (scaled by a whole
/// factor) on a true-colour canvas and draws with the theme's colors, skins and fonts.
/// </summary>
public sealed class DrawContext
{
    private readonly int originX, originY;
    /// <summary>
    /// Fixed for this context's lifetime, so an animated backdrop advances only when a new context
    /// is created.
    /// </summary>
    private readonly long now;

    /// <summary>Creates a context over a canvas with a theme, a scale, an origin and an animation clock.</summary>
    public DrawContext(Canvas canvas, Theme theme, int scale, int originX = 0, int originY = 0,
        long now = 0)
    {
        this.originX = originX; this.originY = originY;
        this.now = now;
        Canvas = canvas; Theme = theme; Scale = scale;
    }

    /// <summary>The canvas.</summary>
    public Canvas Canvas { get; }

    /// <summary>The visual theme: colors, chrome, and skins.</summary>
    public Theme Theme { get; }
    /// <summary>Pixels per UI unit.</summary>
    public int Scale { get; }

    /// <summary>When false, text is drawn in the theme's disabled color.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>Fills a rectangle (unscaled coordinates).</summary>
    public void Fill(Rect r, Color color) =>
        Canvas.FillRect(X(r.X), Y(r.Y), r.Width * Scale, r.Height * Scale, color);

    /// <summary>Outlines a rectangle (unscaled coordinates, 1 unit thick).</summary>
    public void Outline(Rect r, Color color) =>
        Canvas.DrawRect(X(r.X), Y(r.Y), r.Width * Scale, r.Height * Scale, color, Scale);

    /// <summary>Raised (light top/left, shade bottom/right) or sunken bevel for wells and borders.</summary>
    public void Bevel(Rect r, bool sunken)
    {
        var (tl, br) = sunken ? (Theme.Shade, Theme.Light) : (Theme.Light, Theme.Shade);
        Fill(r with { Height = 1 }, tl);
        Fill(r with { Width = 1 }, tl);
        // Bottom and right edges go last, so the top-right and bottom-left corner units take the
        // bottom/right color.
        Fill(new Rect(r.X, r.Bottom - 1, r.Width, 1), br);
        Fill(new Rect(r.Right - 1, r.Y, 1, r.Height), br);
    }

    /// <summary>Draws a skin: whole-stretched without borders, nine-sliced with them.</summary>
    public void Skin(Skin skin, Rect r)
    {
        // A border sum of zero takes the whole-image stretch path.
        if (skin.Left + skin.Top + skin.Right + skin.Bottom == 0)
            Canvas.DrawStretched(skin.Image, 0, 0, skin.Image.Width, skin.Image.Height,
                X(r.X), Y(r.Y), r.Width * Scale, r.Height * Scale);
        else
            Canvas.DrawNine(skin.Image, X(r.X), Y(r.Y), r.Width * Scale, r.Height * Scale,
                skin.Left, skin.Top, skin.Right, skin.Bottom, Scale);
    }

    /// <summary>Skinned chrome, or the fill-and-bevel fallback when the theme has no skin.</summary>
    public void SkinOr(Skin? skin, Rect r, Color fill, bool sunken)
    {
        // With a skin, the fill color and sunken flag are ignored.
        if (skin is not null) { Skin(skin, r); return; }
        Fill(r, fill);
        Bevel(r, sunken);
    }

    /// <summary>Draws an RGBA art image at a form-unit position and the context's integer scale.</summary>
    public void Image(RgbaImage image, int x, int y) =>
        Canvas.DrawImage(image, X(x), Y(y), Scale, 0, 0, -1, -1);

    /// <summary>Draws an RGBA art image centered in a rectangle.</summary>
    public void ImageCentered(RgbaImage image, Rect r) =>
        Image(image, r.X + (r.Width - image.Width) / 2, r.Y + (r.Height - image.Height) / 2);

    /// <summary>Panel chrome: an optional drop shadow and frame outline, then the list well with a panel-colored interior, or a beveled plain fill.</summary>
    public void Panel(Rect r)
    {
        if (Theme.PanelShadow is { } shadow)
        {
            // The frame below sits one unit outside r, so the shadow starts one unit past r's
            // bottom and right edges to clear it. For r = (10,10,100,50) the strips cover y 61–63
            // and x 111–113.
            Fill(new Rect(r.X + 3, r.Bottom + 1, r.Width - 1, 3), shadow);
            Fill(new Rect(r.Right + 1, r.Y + 3, 3, r.Height + 1), shadow);
        }
        if (Theme.PanelFrame is { } frame)
            Outline(new Rect(r.X - 1, r.Y - 1, r.Width + 2, r.Height + 2), frame);
        // The well skin is drawn whole, then its interior inset by 3 units is repainted in the
        // panel color, leaving a 3-unit skinned border. The fallback already fills with the panel
        // color.
        SkinOr(Theme.ListWell, r, Theme.Panel, false);
        if (Theme.ListWell is not null)
            Fill(r.Deflate(new Thickness(3)), Theme.Panel);
    }

    /// <summary>Control-strip chrome: an optional frame outline plus the header strip, or a sunken well fallback.</summary>
    public void Strip(Rect r)
    {
        if (Theme.PanelFrame is { } frame)
            Outline(new Rect(r.X - 1, r.Y - 1, r.Width + 2, r.Height + 2), frame);
        SkinOr(Theme.HeaderStrip, r, Theme.Well, true);
    }

    /// <summary>Behind-window backdrop: the warp field when set (it covers r), else the theme backdrop image tiled, else the form well.</summary>
    public void Backdrop(Rect r)
    {
        if (Theme.Warp is { } warp)
        {
            // The warp draws over black, clipped to r, and the clip is popped before returning.
            Fill(r, Color.Black);
            Canvas.PushClip(X(r.X), Y(r.Y), r.Width * Scale, r.Height * Scale);
            warp.Draw(Canvas, X(r.X), Y(r.Y), r.Width * Scale, r.Height * Scale, now, Scale);
            Canvas.PopClip();
            return;
        }
        var bg = Theme.Backdrop;
        if (bg is null)
        { Fill(r, Theme.Well); return; }
        // Tiles are drawn at scale 1 and step by the image's own pixel size from r's top-left. The
        // clip trims the last row and column.
        var x = X(r.X); var y = Y(r.Y);
        var w = r.Width * Scale; var h = r.Height * Scale;
        Canvas.PushClip(x, y, w, h);
        for (var ty = y; ty < y + h; ty += bg.Height)
            for (var tx = x; tx < x + w; tx += bg.Width)
                Canvas.DrawImage(bg, tx, ty, 1, 0, 0, -1, -1);
        Canvas.PopClip();
    }

    /// <summary>Resolves a font by index through the theme.</summary>
    public BitmapText Font(int index) => Theme.Fonts(index);

    /// <summary>Draws text with its top-left at an unscaled position: the font's internal leading is compensated so lines sit on the intended row. A shadow is a black copy one unit down and right, under the text.</summary>
    public void Text(string text, int x, int y, Color color, int font, bool bold = false, bool shadow = false)
    {
        var f = Font(font);
        int top = Y(y) + Theme.Ascent(font, bold) * Scale;
        if (shadow) Canvas.DrawText(f, text, X(x) + Scale, top + Scale, Color.Black.WithAlpha(color.A), Scale, bold);
        // While Enabled is false, the passed color is ignored.
        Canvas.DrawText(f, text, X(x), top,
            Enabled ? color : Theme.DisabledText, Scale, bold);
    }

    /// <summary>Width of a string in a font, as the theme measures it.</summary>
    public int Measure(string text, int font, bool bold = false) =>
        Theme.Measure(font, text, bold);

    /// <summary>A font's line height, as the theme measures it.</summary>
    public int LineHeight(int font) => Theme.LineHeight(font);

    /// <summary>Restricts drawing to a rectangle (for scrolling lists).</summary>
    public void PushClip(Rect r) => Canvas.PushClip(X(r.X), Y(r.Y), r.Width * Scale, r.Height * Scale);
    /// <summary>Restores the clip.</summary>
    public void PopClip() => Canvas.PopClip();

    /// <summary>Whether a row band at an unscaled y overlaps the canvas's clip rows: lists skip the offscreen majority.</summary>
    public bool RowsVisible(int y, int height)
    {
        var (top, bottom) = Canvas.ClipRows;
        // The bounds are strict, so a band ending exactly at the clip top counts as hidden. At
        // scale 2 and origin 0, y 10 and height 5 cover pixels 20–29.
        return Y(y) + height * Scale > top && Y(y) < bottom;
    }

    /// <summary>
    /// Origins are already pixels and are not scaled: origin 8, scale 3 and x 5 give pixel 23.
    /// </summary>
    private int X(int x) => originX + x * Scale;
    private int Y(int y) => originY + y * Scale;
}
