namespace PellaDex.Sim.Galaxy;

using PellaDex.Sim.Numerics;
using PellaDex.Sim.Setup;

/// <summary>
/// The universe: up to 100 star systems, each with planets
/// and wormhole gates, generated from a seed.
/// </summary>
public sealed class Universe(IReadOnlyList<Star> stars)
{
    public IReadOnlyList<Star> Stars { get; } = stars;

    /// <summary>
    /// Shortest wormhole hop count between two star systems, -1 when
    /// unreachable (<c>galaxy::getHops</c>).
    /// </summary>
    public int Hops(int from, int to) => Search(from)[to].Hops;

    /// <summary>
    /// Star indices along the shortest route between two systems,
    /// <c>from</c> .. <c>to</c> inclusive (<c>galaxy::getRoute</c>).
    /// </summary>
    public List<int> Route(int from, int to)
    {
        var search = Search(from);
        var route = new List<int>();
        // Walks the Via links back from `to` until it reaches `from`, whose Via is -1. Inserting
        // at the front puts `from` first. An unreachable `to` also has Via -1, so it yields just
        // [to].
        for (var i = to; i != -1; i = search[i].Via)
        {
            route.Insert(0, i);
        }

        return route;
    }

    /// <remarks>
    /// Breadth-first: dequeue, then take each linked wormhole's star in list
    /// order, and enqueue on first reach.
    /// </remarks>
    private (int Hops, int Via)[] Search(int from)
    {
        var reached = new (int Hops, int Via)[Stars.Count];
        // A Hops value of -1 marks a star as not yet reached. The `>= 0` test below depends on
        // this.
        Array.Fill(reached, (-1, -1));
        reached[from] = (0, -1);
        Queue<int> queue = new([from]);
        while (queue.TryDequeue(out var index))
        {
            foreach (var wormhole in Stars[index].Wormholes)
            {
                // Relies on every gate having a partner once the universe is built.
                var next = wormhole.Partner!.Star;
                if (reached[next].Hops >= 0)
                {
                    continue;
                }

                // Breadth-first order makes the first reach a shortest one. Among equal routes,
                // the star dequeued first wins, so the order of the gate lists decides which route
                // Route returns.
                reached[next] = (reached[index].Hops + 1, index);
                queue.Enqueue(next);
            }
        }

        return reached;
    }

    /// <summary>
    /// Contributes the universe to the canonical save (<c>galaxy::fileWrite</c>).
    /// </summary>
    public void AddTo(StateHash hash)
    {
        // Each list is preceded by its count, and the field order is fixed. Reordering any Add
        // changes the hash.
        hash.Add(Stars.Count);
        foreach (var star in Stars)
        {
            hash.Add(star.ObjectId).Add(star.X).Add(star.Y)
                .Add(star.Type).Add(star.Name);
            hash.Add(star.Planets.Count);
            foreach (var planet in star.Planets)
            {
                hash.Add(planet.ObjectId).Add(planet.AnimationFrame)
                    .Add(planet.Slot).Add(planet.Name).Add(planet.Temperature)
                    .Add(planet.Type).Add(planet.Size).Add(planet.Rating)
                    .Add(planet.Moons).Add(planet.Class).Add(planet.Score);
                // The suffix is written only when Kind or Breathing is non-zero. A planet with no
                // XML kind therefore hashes the same fields as when no kinds are supplied.
                if (planet.Kind != 0 || planet.Breathing != 0)
                {
                    // Class-variant suffix.
                    hash.Add(planet.Kind).Add(planet.Breathing);
                }

                // The orbit's own state follows.
                hash.Add(planet.Orbit.Radius).Add(planet.Orbit.Angle)
                    .Add(planet.Orbit.Speed).Add(planet.Orbit.X)
                    .Add(planet.Orbit.Y);
                foreach (var satellite in planet.Satellites)
                {
                    hash.Add(satellite.Radius).Add(satellite.Angle)
                        .Add(satellite.Speed);
                }
            }

            hash.Add(star.Wormholes.Count);
            foreach (var wormhole in star.Wormholes)
            {
                // -1 stands for an unlinked gate.
                hash.Add(wormhole.ObjectId).Add(wormhole.AnimationFrame)
                    .Add(wormhole.Partner?.ObjectId ?? -1).Add(wormhole.Name)
                    .Add(wormhole.X).Add(wormhole.Y);
            }
        }
    }
}

/// <summary>
/// Generates the universe (<c>universe::generate</c>): star placement, then
/// each star's planets and the wormholes — all drawn from the random stream,
/// so one seed always serves the same galaxy.
/// </summary>
public static class UniverseGenerator
{
    /// <summary>
    /// Largest galaxy (<c>GALAXY_MAX_STAR_QTY</c>) — the XML validator's bound.
    /// </summary>
    public const int MaxStars = 100;

    /// <summary>
    /// Smallest galaxy <c>galaxy::Universe</c> accepts
    /// (<c>GALAXY_MIN_STAR_QTY</c>) — the XML validator's bound.
    /// </summary>
    public const int MinStars = 2;

    private const int MapDraw = 450;
    private const int MapMin = 20;
    private const int MapMax = 430;

    /// <summary>Stars are 30 pixels across (<c>GALAXY_STAR_SIZE</c>).</summary>
    private const int StarBox = 30;
    private const int SystemCenter = 220;

    /// <summary>Planet slots per star (<c>GALAXY_MAX_PLANET_QTY</c>).</summary>
    private const int OrbitSlots = 6;

    /// <summary>Satellites per planet (<c>PLANET_MAX_SATELLITE_QTY</c>).</summary>
    private const int SatellitesPerPlanet = 18;
    private const int GasGiantType = 4;
    private const int GasGiantClass = 5;

    /// <summary>Distance of each gate from the system's centre (<c>GALAXY_WORMHOLE_SIZE</c>).</summary>
    private const double WormholeRadius = 175;

    /// <summary>Orbit radius of each planet slot.</summary>
    private static readonly int[] OrbitRadii = [38, 64, 90, 116, 152, 178];

    public static Universe Generate(uint seed, int starCount, NameTables names,
        GameRandom random, ObjectIds ids,
        IReadOnlyList<PlanetKind>? kinds = null)
    {
        // Accepts 2 to 100 stars inclusive.
        if (starCount is < MinStars or > MaxStars)
        {
            throw new ArgumentOutOfRangeException(nameof(starCount));
        }

        // PlaceStars reseeds, so every later draw follows the type draws. Keep the order:
        // placement, names, planets per star in index order, then wormholes. Any change yields a
        // different galaxy for the same seed.
        var (xs, ys, types) = PlaceStars(seed, starCount, random);

        // Star names are drawn without repetition from the 102-name table.
        var nameIndices = new int[starCount];
        // The table holds 102 names and at most 100 stars draw from it, so the rejection loop
        // below always finds a free name.
        var withdrawn = new bool[102];
        for (var i = 0; i < starCount; i++)
        {
            int star;
            do
            {
                star = random.Next(102);
            } while (withdrawn[star]);

            withdrawn[star] = true;
            nameIndices[i] = star;
        }

        var stars = new Star[starCount];
        for (var i = 0; i < starCount; i++)
        {
            // Star ids are taken here, before any planet id, so stars get consecutive ids.
            stars[i] = new Star(i, ids.Take(), xs[i], ys[i], types[i],
                names.StarNames[nameIndices[i]]);
        }

        foreach (var star in stars)
        {
            // Null kinds mean only the five classic classes are drawn.
            CreatePlanets(star, names, random, ids,
                kinds ?? Array.Empty<PlanetKind>());
        }

        CreateWormholes(stars, names, random, ids);
        return new Universe(stars);
    }

    /// <summary>
    /// Star positions and types (<c>universe::generate</c>'s first pass):
    /// seeded, placed into a 450x450 map, then re-seeded with the same seed
    /// for the seven-valued type draws.
    /// </summary>
    public static (int[] X, int[] Y, int[] Type) PlaceStars(uint seed,
        int starCount, GameRandom random)
    {
        random.Seed(seed);
        var xs = new int[starCount];
        var ys = new int[starCount];
        for (var i = 0; i < starCount; i++)
        {
            // Coordinates are drawn in 0..449 and redrawn until Fits accepts them.
            do
            {
                xs[i] = random.Next(MapDraw);
                ys[i] = random.Next(MapDraw);
            } while (!Fits(xs, ys, i));
        }

        // Reseeding makes the type draws independent of how many placements were rejected.
        random.Seed(seed);
        var types = new int[starCount];
        for (var i = 0; i < starCount; i++)
        {
            types[i] = random.Next(7);
        }

        return (xs, ys, types);
    }

    /// <summary>
    /// Star <c>i</c> may sit where it was drawn: inside the map margins
    /// (<c>galaxy::shape</c>) and overlapping no earlier star.
    /// </summary>
    private static bool Fits(int[] xs, int[] ys, int i)
    {
        if (xs[i] < MapMin || xs[i] > MapMax || ys[i] < MapMin || ys[i] > MapMax)
        {
            return false;
        }

        for (var j = 0; j < i; j++)
        {
            // The overlap test is a box, not a circle: both axes must be closer than 30 to reject.
            // For example, (100,100) and (129,140) may coexist because dy is 40.
            if (Math.Abs(xs[i] - xs[j]) < StarBox
                && Math.Abs(ys[i] - ys[j]) < StarBox)
            {
                return false;
            }
        }

        return true;
    }

    // ---- Planets ----

    private static void CreatePlanets(Star star, NameTables names,
        GameRandom random, ObjectIds ids, IReadOnlyList<PlanetKind> kinds)
    {
        // Gives 2 to 6 planets, never more than the six slots, so the slot loop below terminates.
        var planetCount = random.Next(3) + random.Next(3) + 2;

        // Each new planet becomes the list's head, so the first-drawn is
        // placed in the highest used slot.
        var planets = new List<Planet>(planetCount);
        for (var i = 0; i < planetCount; i++)
        {
            planets.Insert(0, NewPlanet(random, ids));
        }

        var used = new bool[OrbitSlots];
        for (var i = 0; i < planetCount; i++)
        {
            int slot;
            do
            {
                slot = random.Next(OrbitSlots);
            } while (used[slot]);

            used[slot] = true;
        }

        // force stays true only while every planet placed so far has the gas-giant class. The last
        // planet is then kept from being a gas giant, so no star has only gas giants.
        var listed = 0;
        var force = true;
        for (var slot = 0; slot < OrbitSlots; slot++)
        {
            if (!used[slot])
            {
                continue;
            }

            var planet = planets[listed++];
            var isLastSlot = force && listed == planetCount;
            InitPlanet(planet, star, slot, isLastSlot, names, random, kinds);
            if (planet.Class != GasGiantClass)
            {
                force = false;
            }

            star.Planets.Add(planet);
        }
    }

    /// <summary>
    /// A planet's animation frame and satellites (<c>StarPlanet::StarPlanet</c>):
    /// eighteen random satellites, each with a random direction.
    /// </summary>
    private static Planet NewPlanet(GameRandom random, ObjectIds ids)
    {
        var id = ids.Take();
        var animationFrame = random.Next(20);
        var satellites = new Satellite[SatellitesPerPlanet];
        for (var j = 0; j < SatellitesPerPlanet; j++)
        {
            // Radius is 20..24, so the speed of 25/radius runs from 1.25 down to about 1.04. The
            // angle is 0..359.9 in 0.1 steps.
            var radius = random.Next(5) + 20;
            var angle = random.Next(3600) * 0.1;

            // Rotation speed, faster the closer to the planet, and
            // a 30% chance of running backwards
            // (StarPlanet::StarPlanet).
            var speed = 25d / radius;
            if (random.Next(100) < 30)
            {
                speed = -speed;
            }

            satellites[j] = new Satellite(radius, angle, speed);
        }

        return new Planet(id, animationFrame, satellites);
    }

    private static void InitPlanet(Planet planet, Star star, int slot,
        bool force, NameTables names, GameRandom random,
        IReadOnlyList<PlanetKind> kinds)
    {
        planet.Slot = slot;
        planet.Name = star.Name + ' ' + names.OrbitNumerals[slot];
        // Temperature is (type - slot + 3) × 25. For example, type 0 in slot 5 gives -50, and type
        // 6 in slot 0 gives 225.
        planet.Temperature = (star.Type - slot + 3) * 25;

        int type;
        // The coin is drawn only when the temperature is below 1, because of the short-circuit.
        // Reordering the test shifts the random stream.
        if (planet.Temperature < 1 && random.Next(2) != 0)
        {
            type = GasGiantType;
        }
        else
        {
            type = random.Next(3) + 1;
        }

        // The draw is still consumed, and the forced type becomes 3.
        if (type == GasGiantType && force)
        {
            type = 3;
        }

        planet.Type = type;
        planet.Size = type == GasGiantType ? 53 : 40;
        planet.Rating = random.Next(5) + 1;
        // Moons run 0..type-1, so a gas giant has at most 3.
        planet.Moons = random.Next(planet.Type);
        if (planet.Type == GasGiantType)
        {
            planet.Class = GasGiantClass;
        }
        else if (kinds.Count == 0)
        {
            planet.Class = random.Next(5);
        }
        else
        {
            DrawClass(planet, random, kinds);
        }

        planet.Orbit = Orbit.Draw(random, SystemCenter, SystemCenter,
            OrbitRadii[slot], 5 * 10);
        planet.Orbit.Step(); // the Planet constructor's first getPosition()

        var moonScore = 0d;
        for (var i = 0; i < planet.Moons; i++)
        {
            moonScore = random.Next(3) + moonScore;
        }

        // 101 / 20 is integer 5, so the base is 1..5. Each moon adds 0..2, so two moons give a
        // score of 1..9.
        planet.Score = random.Next(101 / 20) + 1 + moonScore;
    }

    /// <summary>
    /// The XML planet classes (<c>UniverseGenerator::drawPlanetClass</c>):
    /// <c>random(50 + ΣWeight×10)</c> — under 50 is one of the classic five
    /// (class = value/10), ≥50 walks the kinds (threshold += weight×10)
    /// giving the class and the shown kind.
    /// </summary>
    private static void DrawClass(Planet planet, GameRandom random,
        IReadOnlyList<PlanetKind> kinds)
    {
        // Weights are scaled by 10 and rounded half to even. For example, 2.5 becomes 25 and 0.25
        // becomes 2.
        var thresholds = kinds.Select(kind =>
            (int)Math.Round(kind.Weight * 10d)).ToArray();
        // With weights 1 and 2 the draw is 0..79. Values 0..49 give a classic class, 50..59 the
        // first kind, and 60..79 the second.
        var r = random.Next(50 + thresholds.Sum());
        if (r < 50)
        {
            planet.Class = r / 10;
            return;
        }

        r -= 50;
        for (var i = 0; i < kinds.Count; i++)
        {
            if (r < thresholds[i])
            {
                planet.Class = kinds[i].Like;
                // Kind is 1-based, so 0 means no kind. The hash suffix relies on this.
                planet.Kind = i + 1;
                planet.Breathing = kinds[i].Breathing;
                planet.Rating += kinds[i].RatingBonus;
                return;
            }

            r -= thresholds[i];
        }
    }

    // ---- Wormholes (universe::buildWormholes) ----

    /// <summary>
    /// Wormholes form a tree over the stars, grown from the closest pair:
    /// the nearest pair joining a connected star to an unconnected one is
    /// taken next, until everything connects.
    /// </summary>
    private static void CreateWormholes(Star[] stars, NameTables names,
        GameRandom random, ObjectIds ids)
    {
        var count = stars.Length;
        // A galaxy of n stars has n(n-1)/2 pairs, so 2 stars give 1 pair.
        var pairs = new List<(int A, int B, int Dist)>(count * (count - 1) / 2);
        for (var i = 0; i < count; i++)
        {
            for (var j = i + 1; j < count; j++)
            {
                var dx = stars[i].X - stars[j].X;
                var dy = stars[i].Y - stars[j].Y;
                pairs.Add((i, j, X87.ToInt(Math.Sqrt(dx * dx + dy * dy))));
            }
        }

        // Sorted by (int) distance only: pairs with equal distance stay in
        // whatever order this sort leaves them, which decides the gate order
        // on a shared star. Don't change this sort.
        MsvcSort.Sort(System.Runtime.InteropServices.CollectionsMarshal.AsSpan(pairs),
            (x, y) => x.Dist.CompareTo(y.Dist));

        var taken = new bool[pairs.Count];
        var connected = new bool[count];
        var degree = new int[count];
        void Union(int e)
        {
            taken[e] = true;
            connected[pairs[e].A] = connected[pairs[e].B] = true;
            degree[pairs[e].A]++;
            degree[pairs[e].B]++;
        }

        if (pairs.Count > 0)
        {
            Union(0);
            var e = 1;
            while (e < pairs.Count)
            {
                // A pair is joined only when exactly one end is connected. Scanning again from the
                // shortest pair yields n-1 tree links.
                if (connected[pairs[e].A] != connected[pairs[e].B])
                {
                    Union(e);
                    e = 1; // restart, as the original does
                }
                else
                {
                    e++;
                }
            }
        }

        // Each tree wormhole grows an unlinked gate end on its star's list,
        // every one with a random animation frame; then the tree is walked
        // again and each taken pair is linked.
        foreach (var star in stars)
        {
            // Gate ids and frames are drawn in star index order, degree times per star, before any
            // linking.
            for (var i = 0; i < degree[star.Index]; i++)
            {
                star.Wormholes.Add(new Wormhole(ids.Take(), random.Next(45),
                    star.Index));
            }
        }

        // A star's gates are used from the end of its list backward whenever it is the pair's
        // first star. The second star takes its first unlinked gate.
        var n = (int[])degree.Clone();
        for (var e = 0; e < pairs.Count; e++)
        {
            if (!taken[e])
            {
                continue;
            }

            var a = stars[pairs[e].A];
            var b = stars[pairs[e].B];
            Link(a, n[a.Index] - 1, b, names);
            n[a.Index]--;
        }

        foreach (var star in stars)
        {
            foreach (var w in star.Wormholes)
            {
                Place(star, w, stars);
            }
        }
    }

    /// <remarks>
    /// A star pair that is already linked is not linked a second time.
    /// </remarks>
    private static void Link(Star from, int index, Star to, NameTables names)
    {
        if (from.Wormholes.Any(w => w.Partner is not null && w.Partner.Star == to.Index))
        {
            return;
        }

        var partner = to.Wormholes.FirstOrDefault(w => w.Partner is null)
            ?? throw new InvalidOperationException("No free wormhole end to link to");
        var head = from.Wormholes[index];
        head.Partner = partner;
        head.Name = names.JumpPrefix + to.Name;

        partner.Partner = head;
        partner.Name = names.JumpPrefix + from.Name;
    }

    /// <summary>
    /// <c>Wormhole::place</c>: the gate's spot 175 pixels from the system's
    /// centre, in the direction of the far end's star.
    /// </summary>
    private static void Place(Star star, Wormhole w, Star[] stars)
    {
        Star target;
        if (w.Partner is { } link)
        {
            target = stars[link.Star];
        }
        else
        {
            // An unlinked gate aims at its own star, which is a zero offset.
            target = star;
        }

        var angleDeg = X87.DirectionDegrees(target.X - star.X, target.Y - star.Y);
        var angle = X87.DegreesToRadians(angleDeg);
        // A radius of 175 around centre 220 keeps each gate coordinate within 45..395.
        w.X = SystemCenter + X87.ToInt(X87.CosTimes(angle, WormholeRadius));
        w.Y = SystemCenter + X87.ToInt(X87.SinTimes(angle, WormholeRadius));
    }
}
