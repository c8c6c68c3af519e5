using PellaDex.Data.Views;
using PellaDex.Render;
using PellaDex.Sim.Players;

namespace PellaDex.Ui.Widgets;

/// <summary>The WeaponArcsPane: the directional-firepower display of a ship
/// design. Over the ship picture it draws a wedge for every arc the design's
/// weapons cover, the outline of the highlighted arc, the hull in its owner's
/// fleet color, and the firepower numbers of each arc.</summary>
public sealed class WeaponArcsPane : Pane
{
    /// <summary>The wedge pictures per mode and arc, with the offset each is drawn at.</summary>
    static readonly (int Picture, int Left, int Top)[][] _wedges =
    [
        [(26510, 76, 51), (26511, 65, 28), (26512, 51, 1)],
        [(26520, 51, 58), (26521, 27, 37), (26522, 1, 15)],
        [(26530, 98, 58), (26531, 98, 38), (26532, 98, 15)],
        [(26540, 50, 50)],
    ];

    /// <summary>The outline pictures drawn for the highlighted arc.</summary>
    static readonly (int Picture, int Left, int Top)[] _outlines =
    [
        (26513, 50, 2),
        (26523, 1, 14),
        (26533, 97, 14),
        (26543, 49, 50),
    ];

    /// <summary>The index of the arc whose outline is drawn, or -1 for none.</summary>
    public int Highlighted { get; set; } = -1;

    public WeaponArcsPane(ViewNode node, int left, int top) : base(node, left, top)
    {
    }

    /// <summary>The design shown; the host assigns it before each draw.</summary>
    public Design? Design { get; set; }

    protected override void Draw(Framebuffer target)
    {
        PictureLibrary pictures = Assets.Pictures(ImageSet.Main);
        Sprite? silhouette = pictures.Get(26500);
        if (silhouette is not null)
        {
            target.Draw(silhouette, Left, Top);
        }
        // The ship picture is drawn even when no design is assigned.
        if (Design is not { } design)
        {
            return;
        }
        // Every wedge whose arc has firepower.
        for (int mode = 0; mode < _wedges.Length; mode++)
        {
            for (int arc = 0; arc < _wedges[mode].Length; arc++)
            {
                (int picture, int left, int top) = _wedges[mode][arc];
                // Only arcs with firepower above zero get a wedge, so an unarmed arc leaves the
                // picture bare.
                if (design.Firepower(mode, arc) <= 0)
                {
                    continue;
                }
                Sprite? wedge = pictures.Get(picture);
                if (wedge is not null)
                {
                    target.Draw(wedge, Left + left, Top + top);
                }
            }
        }
        // The highlighted arc's outline.
        int index = Highlighted;
        // Only indexes 0 to 3, one for each outline, draw anything; -1 or any other value draws no
        // outline.
        if (index is >= 0 and < 4)
        {
            Sprite? outline = pictures.Get(_outlines[Highlighted].Picture);
            if (outline is not null)
            {
                target.Draw(outline, Left + _outlines[Highlighted].Left, Top + _outlines[Highlighted].Top);
            }
        }
        // The hull over the picture, in the owner's fleet color.
        int fleetColor = design.Owner?.FleetColor ?? 0;
        // Six hull pictures per fleet color, starting at 26300: Type 2 in fleet color 3 is picture
        // 26320. A design with no owner uses color 0.
        MapPane.DrawCentered(target, pictures.Get(design.Type + 26300 + fleetColor * 6), Left + 96, Top + 96);
        // The firepower numbers of each arc.
        BitmapText font = Assets.Fonts.ForIndex(1);

        // Draws nothing for an arc without firepower, matching the wedges above.
        void Number(int mode, int band, int x, int y, int align)
        {
            int strength = design.Firepower(mode, band);
            if (strength > 0)
            {
                // Grouped with invariant separators, so 12345 reads "12,345" under every culture.
                font.Draw(target, strength.ToString("#,0", System.Globalization.CultureInfo.InvariantCulture), Left + x, Top + y, 0, align, 255, 0);
            }
        }

        // Mode 0 and mode 3 are stacked on the center line at x 96; mode 1 runs leftwards from x
        // 50 and mode 2 rightwards from x 139, each on the row at y 102.
        Number(0, 0, 96, 63, 1);
        Number(0, 1, 96, 39, 1);
        Number(0, 2, 96, 13, 1);
        Number(3, 0, 96, 141, 1);
        Number(1, 0, 50, 102, 0);
        Number(1, 1, 28, 102, 0);
        Number(1, 2, 3, 102, 0);
        Number(2, 0, 139, 102, 2);
        Number(2, 1, 165, 102, 2);
        Number(2, 2, 190, 102, 2);
    }
}
