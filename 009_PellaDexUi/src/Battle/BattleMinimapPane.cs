/*
 * Draws a scaled-down map of the battle and turns mouse input on it into scrolling and move
 * orders. Draw paints the frame, then each owner's living ships, orbitals and undocked fighters
 * tinted by their relation to the local player, then the planet if there is one, then a box
 * marking the scrolled view. Bodies and the box appear only when both Field (with a battle) and
 * Session are set. Moving the mouse without the right button scrolls Field so the box centers on
 * the cursor, and a right click sends the selection a move order.
 */
using PellaDex.Ui.Widgets;
namespace PellaDex.Ui.Battle;

/// <summary>
/// The battle minimap: the 150x87 picture over the 3600x2065 field, each body tinted by the
/// relation of its owner to the local side, the rectangle of the area in view, and a right
/// click there sending every selected ship to that spot.
/// </summary>
public sealed class BattleMinimapPane(PellaDex.Data.Views.ViewNode node, int left, int top) : PellaDex.Ui.Widgets.Pane(node, left, top)
{
    /// <summary>
    /// Up is the reciprocal of the 0.573576436351046 factor in ToMapWorld (their product is about
    /// 1), so MouseDown stretches a clicked map Y back by what ToMapWorld shrank.
    /// </summary>
    const double Up = 1.743446795;
    public PellaDex.Ui.GameSession? Session { get; set; }
    public BattleFieldPane? Field { get; set; }
    (int mx, int my) ToMap(int fx, int fy) => (150 * fx / BattleFieldPane.FieldWidth + Left, 87 * fy / BattleFieldPane.FieldHeight + Top);
    (int mx, int my) ToMapWorld(int x, int y) => ToMap(x, (int)(y * 0.573576436351046 + 0.5));
    protected override void Draw(PellaDex.Render.Framebuffer target)
    {
        var set = Assets.Pictures(PellaDex.Ui.ImageSet.Main);
        var border = set.Get(24002);
        if (border != null) target.Draw(border, Left, Top);
        var battle = Field?.Battle;
        var session = Session;
        if (battle != null && session != null)
        {
            var pip = Assets.Pictures(PellaDex.Ui.ImageSet.Combat).Get(20000);
            for (int owner = 0; owner < PellaDex.Sim.Combat.Battle.Players; owner++)
            {
                var relation = BattleArt.Relation(session.Game.Players, session.Local.Index, owner);
                // Cast lifts living ships to BattleObject so they can be joined with the orbitals;
                // dead ships get no pip.
                foreach (var body in battle.Ships[owner].Where(s => !s.Dead).Cast<PellaDex.Sim.Combat.BattleObject>().Concat(battle.Orbitals[owner]))
                {
                    var (mx, my) = ToMapWorld(body.X, body.Y);
                    if (pip != null) target.DrawTinted(pip, mx - 1, my - 1, relation);
                }
                foreach (var fighter in battle.Fighters[owner].Where(f => !f.Docked))
                {
                    var (mx, my) = ToMapWorld(fighter.X, fighter.Y);
                    // Undocked fighters get a single pixel in the relation colour instead of a
                    // pip.
                    target.FillRect(mx, my, 1, 1, relation);
                }
            }
            if (battle.PlanetObject != null)
            {
                var planet = Assets.Pictures(PellaDex.Ui.ImageSet.Combat).Get(20510);
                if (planet != null)
                {
                    // The fixed world point (3280, 3240) goes through the same Y shrink as the
                    // ships.
                    var (pmx, pmy) = ToMapWorld(3280, 3240);
                    target.Draw(planet, pmx, pmy);
                }
            }
            var (ix, iy) = ToMap(Field.ScrollX, Field.ScrollY);
            // Box height is FullHeight when the pane is that tall, 334 otherwise, scaled by
            // 87/FieldHeight.
            var indicatorH = 87 * (Field.Height == BattleFieldPane.FullHeight ? BattleFieldPane.FullHeight : 334) / BattleFieldPane.FieldHeight;
            const int indicatorW = 25;
            target.DrawLine(ix, iy, ix + indicatorW - 1, iy, 18);
            target.DrawLine(ix, iy + indicatorH - 1, ix + indicatorW - 1, iy + indicatorH - 1, 18);
            target.DrawLine(ix, iy, ix, iy + indicatorH - 1, 18);
            target.DrawLine(ix + indicatorW - 1, iy, ix + indicatorW - 1, iy + indicatorH - 1, 18);
        }
        var hotkey = set.Get(24004);
        if (hotkey != null) target.Draw(hotkey, Left, Top + Height - hotkey.Height);
    }
    protected internal override void MouseDown(int x, int y, int clicks)
    {
        // Acts only on a right click while the field has a battle and at least one selected ship.
        if (Window?.RightButton != true || Field is not { Battle: { } battle } field || field.Selection.Count == 0) return;
        PlaySound(PellaDex.Audio.SoundIds.BattleAccepted[Random.Shared.Next(PellaDex.Audio.SoundIds.BattleAccepted.Length)]);
        int worldX = BattleFieldPane.FieldWidth * (x - Left) / 150;
        // The product is divided by 87 as an integer before being stretched by Up and rounded.
        int worldY = (int)(BattleFieldPane.FieldHeight * (y - Top) / 87 * Up + 0.5);
        field.Send?.Invoke(new PellaDex.Sim.Combat.BattleOrder(
            PellaDex.Sim.Combat.BattleOrderKind.Move, battle.Id, -1, -1, worldX, worldY,
            field.Selection.Select(s => s.Id).ToList()));
    }
    protected internal override void MouseMove(int x, int y, long now)
    {
        if (Window?.RightButton == true || Field is not { } field) return;
        var indicatorW = 25;
        var indicatorH = 87 * (field.Height == BattleFieldPane.FullHeight ? BattleFieldPane.FullHeight : 334) / BattleFieldPane.FieldHeight;
        // Subtracting half the box size centers the box on the cursor, e.g. 25 / 2 = 12 pixels
        // left.
        var boxX = x - Left - indicatorW / 2;
        var boxY = y - Top - indicatorH / 2;
        field.ScrollTo(BattleFieldPane.FieldWidth * boxX / 150, BattleFieldPane.FieldHeight * boxY / 87);
    }
}
