using PellaDex.Render;
using PellaDex.Data.Views;

namespace PellaDex.Ui.Widgets;

/// <summary>The player registration screen's fleet colour pane, over scrolling star and
/// planet layers: with option value zero three of the colour's ships in a row; otherwise
/// six of the colour's ships spread over the pane.</summary>
public sealed class FleetColorPane : Pane
{
    /// <summary>
    /// Centres of the six ships, relative to the pane's top-left corner.
    /// </summary>
    private static readonly (int x, int y)[] SixShips =
    [
        (50, 40), (75, 125), (50, 200), (140, 70), (140, 170), (225, 125),
    ];

    public const int Colors = 16;
    private readonly ByteOptionDetails _details;
    private int _scroll;   // the background scroll offset

    public FleetColorPane(ViewNode node, int left, int top, ByteOptionDetails details)
        : base(node, left, top)
    {
        _details = details;
        // A negative value marks the clock as not yet read, so the first Tick sets the baseline
        // without scrolling.
        _lastScroll = -1L;
    }

    /// <summary>The shown colour, 0-15.</summary>
    public int Color { get; private set; }

    /// <summary>Sets the colour, wrapping at the ends of the catalogue.</summary>
    public void Set(int color) => Color = ((color % Colors) + Colors) % Colors;

    /// <summary>Steps the colour by a delta.</summary>
    public void Step(int by) => Set(Color + by);

    private long _lastScroll;   // -1 until the clock is first read
    private const int ScrollPeriod = 10;

    /// <summary>Lets the scroll run with the pane's clock — nothing at the first reading,
    /// then three pixels every ten ticks.</summary>
    protected internal override void Tick(long now)
    {
        if (_lastScroll < 0L)
        {
            _lastScroll = now;
            return;
        }

        // Catches up every whole period missed since the last tick and keeps the remainder. A
        // 35-tick gap scrolls 9 pixels and carries 5 ticks forward.
        while (now - _lastScroll >= ScrollPeriod)
        {
            _lastScroll += ScrollPeriod;
            _scroll += 3;
        }
    }

    protected override void Draw(Framebuffer target)
    {
        var universe = Assets.Pictures(ImageSet.Universe);
        // The star layer moves at half the planet layer's speed, which gives the two layers depth.
        Tile(target, universe.Get(1), _scroll / 4);   // star layer
        Tile(target, universe.Get(8), _scroll / 2);   // planet layer

        var combat = Assets.Pictures(ImageSet.Combat);
        if (_details.Value != 0)
        {
            for (int slot = 0; slot < 6; slot++)
            {
                // Slot s of colour c is sprite c * 1000 + s * 100 + 1001. Colour 2, slot 3 gives
                // 3301.
                var ship = combat.Get((slot + Color * 10) * 100 + 1001);
                if (ship is not null)
                {
                    target.Draw(ship, Left + SixShips[slot].x - ship.Width / 2,
                                Top + SixShips[slot].y - ship.Height / 2);
                }
            }

            return;
        }

        int[] types = [1101, 1301, 1401];
        int[] lefts = [15, 95, 180];
        for (int slot = 0; slot < types.Length; slot++)
        {
            // Colour 2 gives sprites 3101, 3301 and 3401. Each ship is centred vertically at the
            // matching left offset.
            var ship = combat.Get(Color * 1000 + types[slot]);
            if (ship is not null)
            {
                target.Draw(ship, Left + lefts[slot], Top + (Height - ship.Height) / 2);
            }
        }
    }

    private void Tile(Framebuffer target, Sprite? layer, int offset)
    {
        // A zero width would make the modulo below divide by zero and the column step never
        // advance.
        if (layer is null || layer.Width == 0)
        {
            return;
        }

        // The layer shifts left by the remainder of its scroll offset.
        for (int x = Left - offset % layer.Width; x < Left + Width; x += layer.Width)
        {
            for (int y = Top; y < Top + Height; y += layer.Height)
            {
                target.Draw(layer, x, y);
            }
        }
    }
}
