/*
 * Draws the side panel for whatever the GameSession has selected. Draw checks the selection's type
 * and sends a planet to two methods: one draws its pictures and defense slots, the other its stat
 * column. A fleet gets its number lines, and a star gets one row per planet. MouseDown uses the
 * same RowHeight as the star view, so a click on a row selects that row's planet. Every position
 * is a pixel offset from the pane's edges. Labels come from numbered string lists, and pictures
 * from numbered sprites. Health gauges narrow the framebuffer clip, and DrawHealth sets it back to
 * the pane before returning.
 */
using PellaDex.Data.Views;
using PellaDex.Render;
using PellaDex.Sim;
using PellaDex.Sim.Galaxy;
using PellaDex.Sim.Players;

namespace PellaDex.Ui.Widgets;

/// <summary>
/// The planet/fleet/star info panel beside the map. Its fields sit at fixed pixel
/// positions and every label string comes from the string lists.
/// </summary>
public sealed class InfoPanelPane(ViewNode node, int left, int top) : Pane(node, left, top)
{
    /// <summary>The game behind the map; set as the selection changes.</summary>
    public GameSession? Session { get; set; }

    /// <summary>
    /// Shorthands for the pane's left and top edges and its bottom edge. Every position in this
    /// pane is measured from these, so moving the pane moves all content with it.
    /// </summary>
    private int L => Left;
    private int T => Top;
    private int B => Top + Height;

    /// <summary>
    /// Runs only while a session is set. The logo is drawn after the selection-specific content, so
    /// it sits on top of anything overlapping the bottom-left corner.
    /// </summary>
    protected override void Draw(Framebuffer target)
    {
        GameSession? session = Session;
        if (session is null)
        {
            // With no session, nothing is drawn, not even the logo.
            return;
        }
        // Any other kind of selection, including none, skips straight to the logo.
        switch (session.Selection)
        {
            case Planet planet:
                DrawPlanetPictures(target, session, planet);
                DrawPlanetText(target, session, planet);
                break;
            case Fleet fleet:
                DrawFleet(target, session, fleet);
                break;
            case Star star:
                DrawStar(target, session, star);
                break;
        }

        // 13012: the logo, pinned to the bottom-left corner.
        Sprite? logo = Assets.Pictures(ImageSet.Main).Get(13012);
        if (logo is not null)
        {
            target.Draw(logo, L, B - logo.Height);
        }
    }

    // ----------------------------------------------------------------- systems

    protected internal override void MouseDown(int x, int y, int clicks)
    {
        // Choosing a planet of a surveyed system selects it.
        GameSession? session = Session;
        if (session is null || session.Selection is not Star star || star.Sight[session.Local.Index] == 0)
        {
            return;
        }
        // Maps a click to a planet row using the same 66-pixel spacing as DrawStar. For example, y
        // = T + 140 gives index 2.
        int index = (y - T) / RowHeight;
        // The y >= T test is needed because integer division truncates toward zero. A click 10
        // pixels above the pane would otherwise give index 0, and one further up a negative index
        // that would throw. Gas giants never become the selection.
        if (y >= T && index < star.Planets.Count && star.Planets[index] is { Class: not GasGiant } chosen)
        {
            session.Select(chosen);
        }
    }

    /// <summary>
    /// Resolves an entry of a numbered string list to its text.
    /// </summary>
    private string Str(int list, int index) => Assets.Strings.Get(new TextRef(list, index));

    /// <summary>
    /// The planet class treated as a gas giant. Such planets get no population, habitability or
    /// score text and cannot be clicked in the star view.
    /// </summary>
    private const int GasGiant = 5;
    /// <summary>
    /// The height of one planet row in the star view. DrawStar and MouseDown must agree on it.
    /// </summary>
    private const int RowHeight = 66;

    /// <summary>
    /// Truncates toward zero rather than rounding: 12.9 gives "12" and -3.7 gives "-3".
    /// </summary>
    private static string Number(double value) => ((int)value).ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Rounds to one decimal in the invariant culture, so 3.14 gives "3.1" whatever the user's
    /// locale.
    /// </summary>
    private static string OneDecimal(double value) => value.ToString("F1", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Whether the planet holds a colony of the local player in a fully surveyed system.
    /// </summary>
    private static bool OwnSeen(GameSession session, Planet planet, Star star)
        => planet.Colony?.Owner == session.Local && star.Sight[session.Local.Index] == 2;

    private void DrawStar(Framebuffer target, GameSession session, Star star)
    {
        // An unsurveyed system shows only one message.
        Player local = session.Local;
        // A sight value of 0 for the local player hides every planet. The message is drawn at the
        // pane's horizontal midpoint.
        if (star.Sight[local.Index] == 0)
        {
            Assets.Fonts.ForIndex(1).Draw(target, Str(83, 7), (L + L + Width) / 2, T + 30, 0, 1, (byte)FontColor.Standard);
            return;
        }

        BitmapText text = Assets.Fonts.ForIndex(0);
        for (int i = 0; i < star.Planets.Count; i++)
        {
            Planet planet = star.Planets[i];
            // Row i starts 66 * i pixels below the top, which is why MouseDown divides by the same
            // height.
            int y = RowHeight * i;
            // The small globe is the planet's map picture offset by 20 in the planet picture set.
            MapPane.DrawCentered(target, Assets.Pictures(ImageSet.Planets).Get(PlanetPicture(planet) + 20), L + 22, T + 24 + y);

            byte color = (byte)FontColor.Standard;
            Colony? colony = planet.Colony;
            // Owner color and flag appear only under full survey (sight 2). Under partial sight,
            // colonized planets look like empty ones.
            if (colony is not null && star.Sight[local.Index] == 2)
            {
                color = MapPane.RelationColor(local, colony.Owner);
                MapPane.DrawCentered(target, Assets.Pictures(ImageSet.Empire).Get(colony.Owner.Flag + 1000), L + 46, T + 18 + y);
            }
            text.Draw(target, planet.Name, L + 36, T + 38 + y, 0, 0, color);
            if (colony is not null && star.Sight[local.Index] == 2)
            {
                // RateColony is an optional delegate. If it is null or returns null, the
                // attack/defense line is left out.
                ColonyRating? rating = session.Game.RateColony?.Invoke(session.Game, colony);
                if (rating is not null)
                {
                    text.Draw(target, string.Create(_invariant, $"+{rating.Attack} ATK  +{rating.Defense} DEF"), L + 36, T + 52 + y, 0, 0, color);
                }
            }

            PictureLibrary main = Assets.Pictures(ImageSet.Main);
            // A gas giant shows picture 17017 in place of population, habitability and score, and
            // continue skips those for this row.
            if (planet.Class == GasGiant)
            {
                MapPane.DrawCentered(target, main.Get(17017), L + 138, T + 34 + y);
                continue;
            }
            // For the local player's own colony under full survey this shows current (truncated)
            // and maximum population. Otherwise it shows list 109 entry 3 followed by what the
            // local player could reach there.
            string population = OwnSeen(session, planet, star)
                ? Number(planet.Colony!.CurrentPopulation) + Str(108, 4) + planet.Colony.MaxPopulation.ToString(_invariant)
                : Str(109, 3) + Colony.MaximumPopulation(local, planet, planet.Colony!).ToString(_invariant);
            text.Draw(target, population, L + 128, T + 38 + y, 0, 2, color);
            // Habitability is added to 17001 to pick the habitability icon.
            MapPane.DrawCentered(target, main.Get(17001 + Colony.Habitability(local.Species, planet)), L + 138, T + 34 + y);
            // Score is 1-based, so a score of 1 reads entry 0 of list 14001.
            text.Draw(target, Str(14001, (int)(planet.Score - 1)), L + 146, T + 18 + y, 0, 2, color);
        }
    }

    private void DrawPlanetPictures(Framebuffer target, GameSession session, Planet planet)
    {
        PictureLibrary universe = Assets.Pictures(ImageSet.Universe);
        // The planet's background is picked by class (22120 + class) and sits on the pane's bottom
        // edge.
        DrawBottomLeft(target, universe.Get(22120 + planet.Class), L, B);
        // The planet must belong to some star, because First throws when nothing matches.
        Star system = session.Game.Universe.Stars.First(s => s.Planets.Contains(planet));

        Colony? colony = planet.Colony;
        // Overlays and defenses are drawn only for a colonized planet whose system the local
        // player has fully surveyed.
        if (colony is null || system.Sight[session.Local.Index] != 2)
        {
            return;
        }
        // Improvements of resource 4 get an overlay, picked by how many are built.
        int enhancements = colony.Improvements.Count(i => i is { Built: > 0 } && i.Tech.Resource == 4);
        if (enhancements > 0)
        {
            // Groups of five built improvements share one overlay. With 7 built, (7 - 1) / 5 = 1,
            // giving 22011, or 22001 for class 4.
            DrawBottomLeft(target, universe.Get((enhancements - 1) / 5 + (planet.Class == 4 ? 22000 : 22010)), L, B);
        }

        // The five fixed defense slots, each with its picture, count and health gauge.
        BitmapText digits = Assets.Fonts.ForIndex(1);
        byte color = MapPane.RelationColor(session.Local, colony.Owner);
        foreach ((int kind, int picture, int x, int bottom, int digitX, int digitY, int healthX, int healthY) in _defenses)
        {
            // A slot whose structure kind the colony lacks is skipped entirely, picture, count and
            // gauge.
            Structure? own = colony.FirstOfKind(kind);
            if (own is null)
            {
                continue;
            }
            // Kinds 5 and 6 use one fixed picture. Other kinds step through pictures by count:
            // kind 9 with 2 built gives (2 + 119) * 100 = 12100.
            int defensePicture = kind switch
            {
                5 => 16000,
                6 => 14000,
                _ => (own.Count + picture) * 100,
            };
            DrawBottomLeft(target, universe.Get(defensePicture), L + x, T + bottom);
            digits.Draw(target, own.Count.ToString(System.Globalization.CultureInfo.InvariantCulture),
                L + digitX, T + digitY, 0, 0, color);
            // Percent is scaled to a 0–1 share, so 75 percent fills 22 of the gauge's 30 pixels.
            DrawHealth(target, L + healthX, T + healthY, own.Percent * 0.01, color);
        }
        // Kind 10 is drawn as a diagonal row of pieces.
        Structure? bunker = colony.FirstOfKind(10);
        if (bunker is not null)
        {
            // Eight copies go down a diagonal, each 15 pixels right of and 12 pixels below the
            // last. All of them use the same count-based picture.
            for (int i = 0; i < _bunkerBricks; i++)
            {
                MapPane.DrawCentered(target, universe.Get((bunker.Count + _bunkerBase) * 100), L + 9 + 15 * i, T + 175 + 12 * i);
            }
            digits.Draw(target, bunker.Count.ToString(System.Globalization.CultureInfo.InvariantCulture), L + 65, T + 210, 0, 0, color);
            DrawHealth(target, L + 75, T + 210, bunker.Percent * 0.01, color);
        }
    }

    /// <summary>
    /// Draws a 30-pixel gauge: the first sprite whole, then the second clipped to the share.
    /// </summary>
    private void DrawHealth(Framebuffer target, int x, int y, double share, byte color)
    {
        PictureLibrary combat = Assets.Pictures(ImageSet.Combat);
        // The frame is drawn inside a 30 by 3 clip.
        target.SetClip(x, y, 30, 3);
        Sprite? frame = combat.Get(20002);
        if (frame is not null)
        {
            target.Draw(frame, x, y);
        }
        // The fill is clipped to share times 30 pixels: a share of 0.5 shows 15 pixels.
        target.SetClip(x, y, (int)(share * 30), 3);
        Sprite? fill = combat.Get(20003);
        if (fill is not null)
        {
            target.Draw(fill, x, y);
        }
        // Restores the clip to the pane's bounds. Without this, everything drawn afterwards would
        // be cut to the last gauge's strip.
        target.SetClip(Left, Top, Width, Height);
    }

    private void DrawPlanetText(Framebuffer target, GameSession session, Planet planet)
    {
        Player local = session.Local;
        Star system = session.Game.Universe.Stars.First(s => s.Planets.Contains(planet));
        // Without a full survey of a colonized planet the text keeps the standard color.
        byte color = system.Sight[local.Index] == 2 && planet.Colony is { } colony
            ? MapPane.RelationColor(local, colony.Owner) : (byte)FontColor.Standard;

        Assets.Fonts.ForIndex(2).Draw(target, planet.Name, L + 22, T + 15, 1, 0, color);
        // Kind is a 1-based index into the planet kinds table. Zero or a value past the end shows
        // no kind name.
        if (planet.Kind > 0 && planet.Kind <= session.Game.Tables.PlanetKinds.Count)
        {
            Assets.Fonts.ForIndex(0).Draw(target, session.Game.Tables.PlanetKinds[planet.Kind - 1].Name, L + Width - 6, T + 18, 0, 2, color);
        }
        if (planet.Class != GasGiant)
        {
            MapPane.DrawCentered(target, Assets.Pictures(ImageSet.Main).Get(17001 + Colony.Habitability(local.Species, planet)), L + 12, T + 10);
        }

        // The row labels sit in fixed places; entries of list 14000.
        BitmapText small = Assets.Fonts.ForIndex(1);
        // Pairs of list 14000 entry and y position. The order 4, 6, 5, 7 matches the value rows
        // drawn below at the same y.
        foreach ((int name, int y) in new[]
        {
            (1, 35), (2, 51), (4, 79), (6, 96), (5, 113), (7, 130), (14, 147),
        })
        {
            small.Draw(target, Str(14000, name), L + 6, T + y, 0, 0, color);
        }
        // The values column that every stat line below is drawn at.
        int x = L + 148;
        small.Draw(target, Str(14001, (int)(planet.Score - 1)), x, T + 35, 0, 2, color);
        // For planets that are not the local player's fully surveyed colony, only the reachable
        // population and a placeholder in each stat row are shown.
        if (!OwnSeen(session, planet, system))
        {
            string population = Str(109, 3) + Colony.MaximumPopulation(local, planet, planet.Colony!).ToString(_invariant);
            small.Draw(target, population, x, T + 64, 0, 2, color);
            foreach (int y in new[] { 79, 96, 113, 130, 147 })
            {
                small.Draw(target, Str(109, 4), x, T + y, 0, 2, color);
            }
            return;
        }
        Colony own = planet.Colony!;
        small.Draw(target, Number(own.CurrentPopulation) + Str(108, 4) + own.MaxPopulation.ToString(_invariant), x, T + 64, 0, 2, color);
        // Growth is shown times ten with a plus sign: 0.25 reads "+2.5".
        small.Draw(target, "+" + OneDecimal(own.Growth * 10), x, T + 51, 0, 2, color);
        // The population bar: background in color 22, the filled share in color 18.
        target.FillRect(L + 6, T + 57, 108, 5, 22);
        // The share is clamped to 0–1, and a maximum of 0 gives an empty bar. For example, 3 of 12
        // fills 26 of the 106 pixels.
        double share = own.MaxPopulation > 0 ? Math.Clamp(own.CurrentPopulation / own.MaxPopulation, 0, 1) : 0;
        target.FillRect(L + 7, T + 58, (int)(106 * share), 3, 18);

        // The first figure is net of the colony's upkeep.
        double upkeep = Game.ColonyUpkeep(own);
        // The first resource is scaled by ten before upkeep is subtracted: 4.2 with upkeep 5 gives
        // 42 - 5 = 37.
        small.Draw(target, Str(104, 0) + Number(own.Resources[0] * 10 - upkeep), x, T + 79, 0, 2, color);
        small.Draw(target, Number(own.Resources[2] * 10), x, T + 96, 0, 2, color);
        small.Draw(target, Number(own.Resources[1] * 10), x, T + 113, 0, 2, color);
        small.Draw(target, Number(own.Resources[3] * 10), x, T + 130, 0, 2, color);
        small.Draw(target, session.Game.ColonyStrength(own).ToString(System.Globalization.CultureInfo.InvariantCulture), x, T + 147, 0, 2, color);

        // The colony's current work, if any.
        string? work = WorkLine(session, own);
        if (work is not null)
        {
            small.Draw(target, work, x, T + 164, 0, 2, color);
        }
    }

    /// <summary>
    /// The line of work beneath a colony's stats: the ship queue first, then a damaged
    /// structure, then the next improvement.
    /// </summary>
    internal string? WorkLine(GameSession session, Colony own)
    {
        // List 109 entry 2 is appended after every percentage in these lines.
        string percent = Str(109, 2);
        // The kind-5 structure's build queue comes first. Its first design is the one shown, along
        // with the queue length and the progress share.
        Structure? spaceport = own.FirstOfKind(5);
        if (spaceport?.Queue is { Count: > 0 } queue)
        {
            Design current = queue[0];
            // A total of 0 gives 0 percent.
            int share = spaceport.Total > 0 ? (int)(spaceport.Progress / spaceport.Total * 100) : 0;
            return string.Create(_invariant, $"{queue.Count} / {current.ClassName}: {current.Name} {share}{percent}");
        }

        Structure? damaged = Game.Damaged(own);
        if (damaged is not null)
        {
            // Maps a structure kind to its name entry in list 101. Kind 5 gives entry 0 and kind 9
            // gives entry 2. Entry 6 is the prefix, and an unlisted kind shows no name.
            int[] names = [5, 6, 9, 7, 8, 10];
            int index = Array.IndexOf(names, damaged.Tech.Kind);
            return string.Create(_invariant, $"{Str(101, 6)}{damaged.Count} {(index >= 0 ? Str(101, index) : string.Empty)} {(int)damaged.Percent}{percent}");
        }

        Improvement? next = session.Game.NextImprovement(own);
        // The improvement's name is entry 0 of list 100000 plus its tech id. With nothing next,
        // the method returns null and no work line is drawn.
        return next is null ? null : string.Create(_invariant, $"{Str(100000 + next.Tech.Id, 0)} {(int)next.Percent}{percent}");
    }

    private void DrawFleet(Framebuffer target, GameSession session, Fleet fleet)
    {
        byte color = MapPane.RelationColor(session.Local, fleet.Owner);
        BitmapText small = Assets.Fonts.ForIndex(1);
        small.Draw(target, fleet.Name, L + 6, T + 15, 0, 0, color);
        // The training note is shown only for the local player's own fleets.
        if (fleet.Owner == session.Local && Game.InTraining(fleet))
        {
            Assets.Fonts.ForIndex(0).Draw(target, Str(20002, 8), L + 60, T + 25, 0, 0, color);
        }
        // The colony ship icon and its "X" count appear only when the fleet carries at least one.
        int colonies = Game.ColonyShips(fleet);
        if (colonies > 0)
        {
            MapPane.DrawCentered(target, Assets.Pictures(ImageSet.Main).Get(13010), L + 115, T + 12);
            small.Draw(target, colonies.ToString(_invariant) + "X", L + 140, T + 15, 0, 2, color);
        }

        // The number lines.
        int condition = fleet.Ships.Count == 0 ? 0 : (int)fleet.Ships.Average(s => s.ConditionPercent());
        // Label and value pairs, one every 15 pixels from y 32. Labels go at L + 6 and values at L
        // + 140.
        foreach ((string text, string value, int y) in new[]
        {
            (Str(20000, 6), OneDecimal(fleet.Speed), 32),
            (Str(20000, 7), condition.ToString(_invariant) + Str(109, 2), 47),
            (Str(20000, 8), fleet.Strength.ToString(_invariant), 62),
            (Str(21000, 9), fleet.JumpsLeft.ToString(_invariant) + "/" + fleet.JumpRange.ToString(_invariant), 77),
            (Str(21000, 12), fleet.Ships.Count.ToString(_invariant), 92),
        })
        {
            small.Draw(target, text, L + 6, T + y, 0, 0, color);
            small.Draw(target, value, L + 140, T + y, 0, 2, color);
        }
    }

    /// <summary>The globe a planet is drawn as on the map.</summary>
    private static int PlanetPicture(Planet planet)
        => planet.Class < 5 ? 300001 + 10000 * planet.Class
            : 1 + 100000 * planet.Type + (planet.Temperature <= -26 ? 1000 : 0);

    /// <summary>Draws a sprite with its bottom-left corner at a point.</summary>
    private static void DrawBottomLeft(Framebuffer target, Sprite? sprite, int x, int bottom)
    {
        // A missing sprite is skipped rather than drawn.
        if (sprite is not null)
        {
            target.Draw(sprite, x, bottom - sprite.Height);
        }
    }

    /// <summary>
    /// The number of pieces in the kind-10 diagonal row.
    /// </summary>
    private const int _bunkerBricks = 8;
    /// <summary>
    /// The kind-10 picture is (count + 149) * 100.
    /// </summary>
    private const int _bunkerBase = 149;

    /// <summary>
    /// Keeps digits and separators the same whatever the user's locale.
    /// </summary>
    private static readonly System.Globalization.CultureInfo _invariant = System.Globalization.CultureInfo.InvariantCulture;

    // The five fixed defense slots of a colony: structure kind, the first picture,
    // the picture's bottom-left corner, where the count goes and where the health
    // gauge goes.
    private static readonly (int Kind, int Picture, int X, int Bottom, int DigitX, int DigitY, int HealthX, int HealthY)[] _defenses =
    [
        (9, 119, 9, 270, 9, 234, 14, 270),
        (7, 169, 21, 313, 19, 293, 24, 313),
        (8, 129, 57, 302, 55, 272, 65, 297),
        (5, -1, 108, 377, 108, 357, 113, 377),
        (6, -1, 105, 330, 100, 310, 105, 335),
    ];
}
