using PellaDex.Data.Views;
using PellaDex.Render;
using PellaDex.Sim;
using PellaDex.Sim.Combat;
using PellaDex.Sim.Galaxy;
using PellaDex.Sim.Numerics;
using PellaDex.Sim.Players;

namespace PellaDex.Ui.Widgets;

/// <summary>
/// Draws a star system, laid out on a 441 by 441 grid, into a map pane
/// scaled to fit, and finds what lies under a point of it.
/// </summary>
internal sealed class SystemView
{
    /// <summary>
    /// Not owned here; the same pane supplies the content rectangle every coordinate conversion
    /// reads.
    /// </summary>
    MapPane pane;
    UiAssets assets;

    // The animations advance with the clock: a frame each 100 ms for a star
    // and 125 ms for a planet.
    const int StarFrameTime = 100;
    const int PlanetFrameTime = 125;
    /// <summary>
    /// A wormhole advances one frame every 66 ms of clock time.
    /// </summary>
    const int WormholeFrameTime = 66;
    const int MarkerFrameTime = 100;
    const int MoonStepTime = 40;
    /// <summary>
    /// The middle of the 441-unit grid, whose cells run 0 to 440; the star sits here.
    /// </summary>
    const int Center = 220;
    const int MineFieldKind = 10;
    public const int FlashDraws = 15;

    /// <summary>
    /// Frames shown once a wormhole has reached frame 0: 0 to 7, then 37 to 44, sixteen in all.
    /// </summary>
    static readonly int[] _idleLoop = [0, 1, 2, 3, 4, 5, 6, 7, 37, 38, 39, 40, 41, 42, 43, 44];

    public SystemView(MapPane pane, UiAssets assets)
    {
        this.pane = pane;
        this.assets = assets;
    }

    /// <summary>
    /// Rounds to the nearest pixel. With a content width of 300, grid x 220 gives 300 * 220 / 441 =
    /// 149.66, drawn at 150 past the left edge.
    /// </summary>
    public (int X, int Y) ToPane(int px, int py) => (
        pane.ContentLeft + (int)(pane.ContentWidth * px / 441.0 + 0.5),
        pane.ContentTop + (int)(pane.ContentHeight * py / 441.0 + 0.5));

    /// <summary>
    /// Truncates, so it does not exactly undo ToPane. Content width and height must not be zero, or
    /// the integer division throws.
    /// </summary>
    public (int X, int Y) FromPane(int x, int y) =>
        ((x - pane.ContentLeft) * 441 / pane.ContentWidth,
         (y - pane.ContentTop) * 441 / pane.ContentHeight);

    /// <summary>
    /// The markers of the battles in the system on view.
    /// </summary>
    static IEnumerable<(int X, int Y)> Markers(GameSession session) =>
        session.Game.Battles.Where(b => b.Star == session.CurrentStar && b.Marker.HasValue)
                            .Select(b => b.Marker!.Value);

    /// <summary>
    /// Tests a 20-unit square, not a circle. The first battle in list order wins, not the nearest,
    /// and battles without a marker are skipped.
    /// </summary>
    public PellaDex.Sim.Combat.Battle? MarkerAt(GameSession session, int px, int py) =>
        session.Game.Battles.FirstOrDefault(b =>
            b.Star == session.CurrentStar &&
            b.Marker is (int x, int y) &&
            Math.Abs(px - x) <= 20 && Math.Abs(py - y) <= 20);

    /// <summary>
    /// Finds the nearest fleet not in combat, planet, wormhole or the star
    /// itself within 20 units of the point; on a tie the one considered
    /// first, fleets before planets, wins.
    /// </summary>
    public object? HitTest(Star star, int px, int py)
    {
        object? best = null;
        // Any candidate inside the 20-unit square is under 29 units away, so the first one that
        // passes always beats this.
        var bestDistance = 1_048_575;
        void Consider(object candidate, int x, int y)
        {
            if (Math.Abs(px - x) > 20 || Math.Abs(py - y) > 20) return;
            // Truncated to whole units, so 3.2 and 3.9 both count as 3 and tie.
            var distance = (int)Math.Sqrt((px - x) * (px - x) +
                                          (py - y) * (py - y));
            // On equal distance the earlier candidate stays, which is why the order of the calls
            // below matters.
            if (distance >= bestDistance) return;
            best = candidate;
            bestDistance = distance;
        }
        foreach (var fleet in star.Fleets.Where(f => !f.InCombat))
            Consider(fleet, fleet.X, fleet.Y);
        foreach (var planet in star.Planets)
            Consider(planet, planet.X, planet.Y);
        // Only the first wormhole inside the square is considered, not the nearest one.
        var hole = star.Wormholes.FirstOrDefault(w =>
            Math.Abs(px - w.X) <= 20 && Math.Abs(py - w.Y) <= 20);
        if (hole is not null) Consider(hole, hole.X, hole.Y);
        // The star comes last, so it loses every tie.
        Consider(star, Center, Center);
        return best;
    }

    public void Draw(Framebuffer target, GameSession session, long now,
                     long since)
    {
        var star = session.Current;
        // 0 means unexplored, 1 means explored without detail, 2 means seen in detail.
        var degree = star.Sight[session.Local.Index];
        var text = assets.Fonts.ForIndex(3);
        var color = degree == 0 ? (byte)25 : (byte)22;
        if (degree == 0)
            text.Draw(target, "Unexplored", pane.Left + pane.Width - 2,
                      pane.Top + 31, 0, 2, 25, 0);
        var (cx, cy) = ToPane(Center, Center);
        // The star is drawn even when unexplored.
        if (pane.BigLook)
        {
            // Fifty pictures a star type, the first fifteen cycled.
            var track = (int)((now / StarFrameTime) % FlashDraws);
            MapPane.DrawCentered(target, assets.Pictures(ImageSet.Universe)
                .Get(5_000 + 50 * star.Type + track), cx, cy);
        }

        // Later draws cover earlier ones: wormholes, then planets, then fleets, then fights, then
        // battle markers.
        if (degree != 0 && pane.BigLook)
        {
            foreach (var hole in star.Wormholes)
                DrawWormhole(target, session, hole, now);
            foreach (var planet in star.Planets)
                DrawPlanet(target, session, star, planet, now, since);

            if (degree == 2)
                foreach (var fleet in star.Fleets.Where(f => !f.InCombat))
                    DrawFleet(target, fleet);

            if (degree == 2)
                DrawFights(target, session.Game.Fights(star), now);

            foreach (var marker in Markers(session))
            {
                var (x, y) = ToPane(marker.X, marker.Y);
                MapPane.DrawCentered(target, assets.Pictures(ImageSet.Universe)
                    .Get(1_000 + (int)((now / MarkerFrameTime) % FlashDraws)),
                    x, y);
            }
        }

        // Explored but not seen in detail: every other pixel row of the pane is covered, over
        // everything drawn so far.
        if (degree == 1)
            for (var y = pane.Top; y < pane.Top + pane.Height; y += 2)
                target.FillRect(pane.Left, y, pane.Width, 1, 181);

        // The name is drawn last so the stripes never cover it.
        text.Draw(target, star.Name, pane.Left + pane.Width - 2,
                  pane.Top + 15, 0, 2, color, 0);
    }

    /// <summary>
    /// Marks the selection when it lies in the system on view.
    /// </summary>
    public void DrawMarker(Framebuffer target, GameSession session, int frame)
    {
        (int X, int Y)? target2 = session.Selection switch
        {
            Planet p when session.Current.Planets.Contains(p) => (p.X, p.Y),
            Fleet f when f.Star == session.CurrentStar => (f.X, f.Y),
            Wormhole w when w.Star == session.CurrentStar => (w.X, w.Y),
            Star s when ReferenceEquals(s, session.Current) => (Center, Center),
            _ => null,
        };
        if (target2 is not (int x, int y)) return;
        var (px, py) = ToPane(x, y);

        // With both the big look and alternate colors on, frame 3 is picture 1_053.
        var at = (pane.BigLook ? 1_000 : 1_050) + (pane.AltColors ? 50 : 0);
        MapPane.DrawCentered(target, assets.Pictures(ImageSet.Infra)
            .Get(at + frame), px, py);
    }

    /// <summary>
    /// Flashes the target of the fleet's last order for the first fifteen
    /// counts, when that target lies in the system on view.
    /// </summary>
    public void DrawOrderFlash(Framebuffer target, GameSession session,
                               Fleet fleet, int count)
    {
        // Only the last order flashes, with count 0 to 14 giving pictures 100 to 114.
        if (fleet.Orders.Count == 0 || count >= FlashDraws) return;
        var order = fleet.Orders[^1];
        int x, y;
        int star;
        switch (order.Target)
        {
            case Wormhole hole:
                // Past the first order, a jump through a paired wormhole flashes at the far end,
                // in the partner's system.
                if (fleet.Orders.Count > 1 && hole.Partner is { } partner)
                    (x, y, star) = (partner.X, partner.Y, partner.Star);
                else
                {
                    star = hole.Star;
                    (x, y) = order.Position;
                }
                break;
            case Planet planet:
                // Throws unless the planet belongs to some star.
                star = session.Game.Universe.Stars.First(s =>
                    s.Planets.Contains(planet)).Index;
                (x, y) = order.Position;
                break;
            case Fleet ship:
                star = ship.Star;
                (x, y) = order.Position;
                break;
            default:
                star = fleet.Star;
                (x, y) = order.Position;
                break;
        }
        if (star != session.CurrentStar) return;
        var (px, py) = ToPane(x, y);
        MapPane.DrawCentered(target, assets.Pictures(ImageSet.Universe)
            .Get(100 + count), px, py);
    }

    /// <summary>
    /// Draws a wormhole's animation and, when it has a partner, the name of
    /// the star at the other end, colored by whether that star is explored.
    /// </summary>
    void DrawWormhole(Framebuffer target, GameSession session,
                      Wormhole hole, long now)
    {
        var (x, y) = ToPane(hole.X, hole.Y);
        // Steps are counted from clock zero, not from when the wormhole appeared.
        var frame = WormholeFrame(hole.AnimationFrame, now / WormholeFrameTime);
        MapPane.DrawCentered(target, assets.Pictures(ImageSet.Universe)
            .Get(8_000 + frame), x, y);

        if (hole.Partner is { } partner)
        {
            var destination = session.Game.Universe.Stars[partner.Star];
            var seen = destination.Sight[session.Local.Index] == 0
                ? (byte)25 : (byte)22;
            assets.Fonts.ForIndex(1).Draw(target, destination.Name, x, y + 16,
                                          0, 1, seen, 0);
        }
    }

    /// <summary>
    /// Steps the animation from its start frame: frame 8 leads to 37, 44 and
    /// above back to 0, and from 0 on the idle loop is followed.
    /// </summary>
    static int WormholeFrame(int start, long steps)
    {
        // From start 42 with 5 steps: 43, 44, then 0 after three steps, then _idleLoop[(5 - 3) %
        // 16], which is 2.
        var frame = start;
        for (long i = 0; i < steps; i++)
        {
            // Once frame 0 is reached the idle loop takes over. For any start of 0 or more this
            // happens within 36 steps, so the loop's cost does not grow with the clock.
            if (frame == 0)
                return _idleLoop[(int)((steps - i) % _idleLoop.Length)];
            frame = frame == 8 ? 37 : frame >= 44 ? 0 : frame + 1;
        }
        return frame;
    }

    /// <summary>
    /// Picks the picture by orbit angle in steps of ten degrees and turns the
    /// planet through twenty frames, one every 125 ms.
    /// </summary>
    void DrawPlanet(Framebuffer target, GameSession session, Star star,
                    Planet planet, long now, long since)
    {
        var (x, y) = ToPane(planet.X, planet.Y);
        // Rounds the angle to the nearest ten degrees, giving 0 to 35: 354 gives 35, and 356 wraps
        // to 1 and gives 0.
        var rotation = (int)(Wrap(planet.Orbit.Angle + 5) / 10);
        // Adding the planet's own start frame keeps planets from turning in step with each other.
        var frame = (int)((planet.AnimationFrame +
                          now / PlanetFrameTime) % 20);
        MapPane.DrawCentered(target, assets.Pictures(ImageSet.Planets)
            .Get(PlanetBase(planet) + 20 * rotation + frame), x, y);

        var seen = star.Sight[session.Local.Index] == 2;
        if (seen && planet.Colony is { } colony)
        {
            if (assets.Pictures(ImageSet.Empire).Get(colony.Owner.Flag + 6_000)
                is { } flag)
                target.Draw(flag, x - 15, y - 15);
            if (colony.FirstOfKind(TechInfo.MissileBaseKind) is not null && // its ground defence
                assets.Pictures(ImageSet.Main).Get(1_100) is { } symbol)
                target.Draw(symbol, x - 15, y + 15 - symbol.Height);
        }

        DrawSatellites(target, session, planet, seen, x, y, since);

        // Gets 255 unless the system is seen in detail and the planet is colonized.
        var nameColor = seen && planet.Colony is { } owned
            ? MapPane.RelationColor(session.Local, owned.Owner)
            : (byte)255;
        var name = assets.Strings.Get(new TextRef(111, planet.Slot));
        assets.Fonts.ForIndex(0).Draw(target, name, x,
                                      y + planet.Size / 2, 0, 1, nameColor, 0);
    }

    /// <summary>
    /// Satellites follow their orbital speed, one step every 40 ms, around
    /// the center of the planet.
    /// </summary>
    void DrawSatellites(Framebuffer target, GameSession session,
                        Planet planet, bool seen, int px, int py, long since)
    {
        // Bases and mine fields count only when the system is seen in detail.
        var bases = 0;
        var fields = 0;
        if (seen && planet.Colony is { } colony)
        {
            // Every structure that is not a mine field counts as a base.
            bases = colony.Structures.Where(s => s.Tech.Kind != MineFieldKind).Sum(s => s.Count);
            fields = colony.Structures.Where(s => s.Tech.Kind == MineFieldKind).Sum(s => s.Count);
        }
        // One orbit step every 40 ms of the given time.
        var climb = since / 40;
        var pictures = assets.Pictures(ImageSet.Universe);
        // Moons come first, then bases, then mine fields, each with its own picture, 28, 29 or 30.
        // With 2 moons, 3 bases, 1 field and 5 satellites, the field is not drawn.
        for (var i = 0; i < planet.Satellites.Count && i < planet.Moons + bases + fields; i++)
        {
            var c = planet.Satellites[i];
            // Wrap keeps the angle in 0 up to 360, so truncating gives a whole-degree index from 0
            // to 359.
            var angle = (int)Wrap(c.Angle + c.Speed * climb);
            var sx = (int)(session.Game.Tables.Cos[angle] * c.Radius + px);
            var sy = (int)(session.Game.Tables.Sin[angle] * c.Radius + py);
            var frame = i < planet.Moons ? 28
                : i < planet.Moons + bases ? 29 : 30;
            MapPane.DrawCentered(target, pictures.Get(frame), sx, sy);
        }
    }

    /// <summary>
    /// Classes below five take 300001 plus ten thousand a class; from five
    /// up, a hundred thousand a type, plus a thousand at -26 degrees or
    /// colder.
    /// </summary>
    internal static int PlanetBase(Planet planet) =>
        planet.Class < 5
            ? 300_001 + 10_000 * planet.Class
            : 1 + 100_000 * planet.Type +
              (planet.Temperature <= -26 ? 1_000 : 0);

    /// <summary>
    /// Draws a fleet turned toward its first order in one of 32 headings,
    /// with its empire's flag and, when intercepting, a mark.
    /// </summary>
    void DrawFleet(Framebuffer target, Fleet fleet)
    {
        var (x, y) = ToPane(fleet.X, fleet.Y);
        var heading = 0;
        if (fleet.Orders.Count > 0)
        {
            var (tx, ty) = fleet.Orders[0].Position;
            // 32 headings of 11.25 degrees each. A direction of 5 degrees gives (5 + 6.625) * 32 /
            // 360 = 1.03, which is heading 1.
            heading = (int)((X87.DirectionDegrees(tx - fleet.X, ty - fleet.Y) + 6.625) * (32 / 360.0));
            if (heading < 0) heading += 32;
            else if (heading >= 32) heading -= 32;
        }
        MapPane.DrawCentered(target, assets.Pictures(ImageSet.Infra)
            .Get((fleet.Owner.FleetColor + 1) * 50 + heading), x, y);
        if (assets.Pictures(ImageSet.Empire).Get(fleet.Owner.Flag + 6_000) is { } flag)
            target.Draw(flag, x - 15, y - 15);
        if (fleet.Intercepting &&
            assets.Pictures(ImageSet.Main).Get(1_101) is { } mark)
            target.Draw(mark, x, y - 15);
    }

    void DrawFights(Framebuffer target, IReadOnlyList<ModFight> fights,
                    long now)
    {
        // Returns before the palette lookups when there is nothing to draw.
        if (fights.Count == 0) return;
        var pixel = target.Nearest(40, 200, 40);
        var medium = target.Nearest(230, 40, 30);
        var bar = target.Nearest(20, 20, 20);
        var moon = target.Nearest(220, 200, 60);

        void Bar(double left, double full, int x, int y, byte color)
        {
            // A bar is 24 pixels wide and rounds up, so 50 of 120 gives 10 pixels. A full value of
            // zero or less gives an empty bar.
            var width = full <= 0 ? 0
                : (int)Math.Ceiling(Math.Clamp(left / full, 0, 1) * 24);
            // A dark frame 26 by 5, one pixel around the fill.
            target.FillRect(x - 12 - 1, y - 1, 26, 5, bar);
            // Below a third, under 8 pixels, the fill turns to the red tone.
            target.FillRect(x - 12, y, width, 3, width * 3 < 24 ? medium : color);
        }

        // An object may appear in several fights, as target or as attacker. Its marker and bars
        // are drawn only once.
        var drawn = new HashSet<ISpaceObject>();
        foreach (var fight in fights)
        {
            var (x, y) = ToPane(fight.Target.X, fight.Target.Y);
            if (drawn.Add(fight.Target))
            {
                MapPane.DrawCentered(target, assets.Pictures(ImageSet.Universe)
                    .Get(1_000 + (int)((now / MarkerFrameTime) % FlashDraws)), x, y);
                if (fight.Target is Fleet fleet)
                    Bar(fleet.Ships.Sum(s => s.Structure),
                        fleet.Ships.Sum(s => s.MaxStructure),
                        x, y + 14, pixel);
                else if (fight.Target is Planet planet && planet.Colony is { } colony)
                {
                    // Kinds 7 to 10 count toward the base bar, mine fields included.
                    var bases = colony.Structures
                        .Where(s => s.Tech.Kind is >= 7 and <= MineFieldKind)
                        .ToList();
                    if (bases.Count > 0)
                        Bar(bases.Sum(s => s.HitPoints), bases.Sum(s => s.MaxHitPoints),
                            x, y - 26, pixel);
                    Bar(colony.CurrentPopulation,
                        Math.Max(colony.MaxPopulation, colony.CurrentPopulation),
                        x, y - 22, moon);
                }
            }

            // Attacking fleets get a health bar but no battle marker.
            if (drawn.Add(fight.Fleet))
            {
                var (fx, fy) = ToPane(fight.Fleet.X, fight.Fleet.Y);
                Bar(fight.Fleet.Ships.Sum(s => s.Structure),
                    fight.Fleet.Ships.Sum(s => s.MaxStructure),
                    fx, fy + 14, pixel);
            }
        }
    }

    static double Wrap(double degrees)
    {
        // C# % keeps the sign of the dividend, so -30 gives -30 here and 330 after the fix-up
        // below.
        var wrapped = degrees % 360;
        return wrapped < 0 ? wrapped + 360 : wrapped;
    }
}
