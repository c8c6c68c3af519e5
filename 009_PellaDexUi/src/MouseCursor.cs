/*
 * Draws an animated mouse cursor. The active shape number is the first of its 20 frames in the
 * Main picture set. Show switches shapes, and each Draw first calls Advance, which moves on at
 * most one frame per 50 ms. One Draw overload converts the sprite through a palette and scales
 * both the sprite and its hot spot. The other draws the sprite unscaled into a framebuffer. Both
 * shift the sprite so its hot spot sits on the given position.
 */
using PellaDex.Data.Art;
using PellaDex.Render;
using PellaDex.Render.TrueColor;

namespace PellaDex.Ui;

/// <summary>The mouse cursor: each shape is 20 frames in the Main set starting at its number, cycling every 50 ms.</summary>
public sealed class MouseCursor
{
    public const int Arrow = 50;
    public const int Slide = 90;
    public const int Target = 110;
    public const int Attack = 130;
    public const int ListDrag = 150;
    public const int GameStart = 170;
    public const int Bridge = 190;
    public const int SpeciesSelection = 210;
    public const int Colonize = 230;
    public const int GameStartSecond = 270;
    public const int CannotColonize = 290;
    public const int CannotAttack = 310;
    public const int PlayerDesign = 330;
    public const int Victory = 370;
    public const int Defeat = 390;

    /// <summary>
    /// The frame offset cycles 0–19 and is added to the shape number, so Arrow draws pictures 50
    /// through 69.
    /// </summary>
    private const int Frames = 20;
    private const int FramePeriod = 50;

    /// <summary>Active cursor.</summary>
    public int Set { get; private set; } = Arrow;

    public int Home { get; set; } = Arrow;

    public void Show(int set) => Set = set;

    /// <summary>
    /// Show does not reset this, so a new shape keeps the old frame offset.
    /// </summary>
    private int _frame;
    private long _lastFrame;

    public void Draw(Canvas canvas, UiAssets assets, Palette palette, int x, int y, int scale, long now)
    {
        Advance(now);
        var sprite = assets.Pictures(ImageSet.Main).Get(Set + _frame);
        // A missing picture draws nothing, but the frame has already advanced.
        if (sprite is null) return;
        var (hotX, hotY) = HotSpot(Set);
        // The hot spot is scaled along with the sprite; hot spot (7,2) at scale 2 draws at x-14,
        // y-4.
        canvas.DrawImage(RgbaImage.From(sprite, palette), x - hotX * scale, y - hotY * scale, scale);
    }

    private void Advance(long now)
    {
        // Only one frame is taken however long the gap is; with now 1000 and the last frame at
        // 850, the cursor moves one frame and records 1000.
        if (now - _lastFrame >= FramePeriod)
        {
            _lastFrame = now;
            _frame = (_frame + 1) % Frames;
        }
    }

    public void Draw(Framebuffer target, UiAssets assets, int x, int y, long now)
    {
        Advance(now);
        var sprite = assets.Pictures(ImageSet.Main).Get(Set + _frame);
        if (sprite is null) return;
        var (hotX, hotY) = HotSpot(Set);
        target.Draw(sprite, x - hotX, y - hotY);
    }

    // The pixel of each shape that sits on the actual cursor position.
    public static (int X, int Y) HotSpot(int set) => set switch
    {
        70 or Slide or Target or ListDrag or 350 => (14, 14),
        Attack or Colonize or 250 or CannotColonize or CannotAttack => (15, 15),
        Arrow or GameStart or Bridge or SpeciesSelection or GameStartSecond or PlayerDesign or Victory or Defeat => (7, 2),
        _ => (0, 0),
    };
}
