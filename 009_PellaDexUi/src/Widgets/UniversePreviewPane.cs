using PellaDex.Data.Views;
using PellaDex.Render;
using PellaDex.Sim;
using PellaDex.Sim.Galaxy;

namespace PellaDex.Ui.Widgets;

/// <summary>
/// The Build-a-Universe map preview: map frame 1 with each star's sector icon
/// drawn at its generated spot in the 450-unit space. The star positions come
/// from UniverseGenerator's placement pass for 100 stars.
/// </summary>
public sealed class UniversePreviewPane(ViewNode node, int left, int top) : Pane(node, left, top)
{
    private int[] _x = [], _y = [], _types = [];

    /// <summary>Stars shown.</summary>
    public int Count { get; set; } = 20;

    /// <summary>The configuration seed behind the placement.</summary>
    public uint Seed { get; private set; }

    /// <summary>Places the stars for a new seed.</summary>
    public void Generate(uint seed)
    {
        // Placement always makes 100 stars from a generator seeded with the same value. Count only
        // limits how many are drawn.
        Seed = seed;
        (_x, _y, _types) = UniverseGenerator.PlaceStars(seed, 100, new GameRandom(seed));
    }

    /// <summary>A fresh seed drawn after a placement pass, preview regenerated.</summary>
    public void NewUniverse()
    {
        // The same pass is replayed so the new seed is drawn from the generator state that
        // placement leaves.
        var placement = new GameRandom(Seed);
        UniverseGenerator.PlaceStars(Seed, 100, placement);
        Generate((uint)placement.Next(10000));
    }

    protected override void Draw(Framebuffer target)
    {
        PictureLibrary map = Assets.Pictures(ImageSet.Universe);
        Sprite? frame = map.Get(1);
        if (frame is not null)
        {
            target.Draw(frame, Left, Top);
        }
        // Before Generate the arrays are empty, so only the frame draws.
        int shown = Math.Min(Count, _x.Length);
        for (int i = 0; i < shown; i++)
        {
            // Sector icons are sprites 2000 + type, and a missing sprite is skipped.
            Sprite? star = map.Get(2000 + _types[i]);
            if (star is null)
            {
                continue;
            }
            // The 450-unit space scales to the pane, and the icon is centred there. With Width
            // 300, x 225 lands at Left+150.
            int x = Left + Width * _x[i] / 450;
            int y = Top + Height * _y[i] / 450;
            target.Draw(star, x - star.Width / 2, y - star.Height / 2);
        }
    }
}
