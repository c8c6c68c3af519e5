/*
 * Draws an empire's tab in a list. It draws a backing picture that changes when the tab is
 * selected, then the empire's small flag, and a burning overlay on that flag once the empire is
 * eliminated. Last it adds a relation glyph picked from the viewer's treaty level with that
 * empire.
 */
using System;
using PellaDex.Render;
using PellaDex.Data.Views;
using PellaDex.Sim.Players;

namespace PellaDex.Ui.Widgets;

/// <summary>An empire-window portrait tab — a 37x25 backing at sprite 15001/15002 with
/// the empire flag small at (+8,+5) and the relation glyph at (+4,+3).</summary>
public sealed class EmpireTab : ListRow
{
    private const int NoRelation = 200;

    private Player _viewer;

    public EmpireTab(Player player, Player viewer)
    {
        _viewer = viewer;
        Player = player;
    }

    public Player Player { get; }

    public override int Height => 25;
    public override int Width => 37;

    public override void Draw(Framebuffer target, UiAssets assets, int x, int y, int width, bool selected)
    {
        var main = assets.Pictures(ImageSet.Main);
        var backing = main.Get(selected ? 15002 : 15001);
        if (backing is not null)
        {
            target.Draw(backing, x, y);
        }

        // A selected tab draws its flag, overlay and glyph one pixel right and down.
        int nudge = selected ? 1 : 0;   // NO_DEPRESS_PIC_DRAW_X_OFFSET / Y_OFFSET
        var flag = assets.Pictures(ImageSet.Empire).Get(Player.Flag + 1000);
        if (flag is not null)
        {
            target.Draw(flag, x + 8 + nudge, y + 5 + nudge);
        }

        if (Player.Eliminated)
        {
            var burning = assets.Pictures(ImageSet.Infra).Get(20);
            if (burning is not null)
            {
                target.Draw(burning, x + 8 + nudge, y + 5 + nudge);
            }
        }

        // A dead empire has no relation glyph.
        int level = Player.Eliminated ? NoRelation : _viewer.Treaties[Player.Index].Level();
        // A level below 1 picks 15501, and a level from 1 to 3 picks 15503. Level 200 (NoRelation)
        // picks no glyph. Any other level, such as 4, picks 15505.
        int? glyph = level switch
        {
            < 1 => 15501,
            <= 3 => 15503,
            NoRelation => null,
            _ => 15505,
        };
        // If the glyph picture is missing, nothing is drawn here.
        if (glyph is { } g && main.Get(g) is { } icon)
        {
            target.Draw(icon, x + 4 + nudge, y + 3 + nudge);
        }
    }

    /// <summary>
    /// Tabs have no ordering, so every pair compares equal.
    /// </summary>
    public override int Compare(ListRow other, int sortCode) => 0;
}
