/*
 * Rebuilds a saved game by reading its stream strictly in file order: a game block, the universe
 * of stars with their planets and wormholes, every player with all nested data, and then the id
 * counters. ReadHeader consumes the leading mark and numbers, so it runs before ReadGame on the
 * same stream. Cross-references that may point at objects later in the file are queued as closures
 * in _relinks. These cover wormhole partners, fleet orbit centres and orders, spy mission victims,
 * trade package parties and advisor turncoats. ReadGame runs them once everything is read.
 * _objects and _planetStars are filled during reading and looked up by colonies, fleets and those
 * closures.
 */
using PellaDex.Sim.Galaxy;
using PellaDex.Sim.Players;
using PellaDex.Sim.Setup;

namespace PellaDex.Sim.Saving.Original;

/// <summary>
/// Reads one original PellaDex save into the same headless <see cref="Game"/> a new game builds.
/// </summary>
internal sealed class OriginalSaveReader
{
    private const int HumanTag = 898;
    /// <summary>
    /// Player records with this tag become AI players; any other tag value reads as a human.
    /// </summary>
    private const int ComputerTag = 989;
    /// <summary>
    /// Each planet has this many satellites, so the angle draws and the stored radius and speed
    /// pairs both loop this many times.
    /// </summary>
    private const int SatellitesPerPlanet = 18;
    /// <summary>
    /// Tech ids scanned in the known-tech bitset; the 113 bytes read hold 904 bits, so the top four
    /// bits are never looked at.
    /// </summary>
    private const int KnownTechBits = 900;

    /// <summary>
    /// Sequential reader: every call advances it, so the order of reads in each method must match
    /// the saved layout exactly.
    /// </summary>
    private readonly OriginalStream _in;
    private readonly GameTables _tables;
    private readonly IComputerPlayer? _computerPlayers;
    /// <summary>
    /// Replaced in ReadGame by a generator seeded from the saved value before any planet or
    /// wormhole draws from it.
    /// </summary>
    private GameRandom _random = new(0);
    /// <summary>
    /// Set only by a relink closure from ReadMissions; since closures run in order, the last
    /// player's value is the one Settle copies into the game.
    /// </summary>
    private int _nextMission;

    /// <summary>
    /// Saved object id to the built object. Filled by star centres, planets, wormholes and fleets;
    /// Find and the relink closures resolve ids here.
    /// </summary>
    private readonly Dictionary<int, ISpaceObject> _objects = [];
    /// <summary>
    /// Deferred link steps, run once and in insertion order after every player has been read.
    /// </summary>
    private readonly List<Action> _relinks = [];
    /// <summary>
    /// Planet object id to its star's index, so ReadColony can give a colony its star.
    /// </summary>
    private readonly Dictionary<int, int> _planetStars = [];
    /// <summary>
    /// Players in read order; PlayerAt searches them by Index from inside the relink closures.
    /// </summary>
    private readonly List<Player> _players = [];

    /// <summary>The star the imported game opened on.</summary>
    public int CurrentStar { get; private set; }

    /// <summary>The object whose detail window was open.</summary>
    public int SelectionId { get; private set; } = -1;

    /// <summary>
    /// Only wraps the stream; nothing is read until ReadHeader and ReadGame are called.
    /// </summary>
    public OriginalSaveReader(Stream stream, GameTables tables, IComputerPlayer? computerPlayers)
    {
        _in = new OriginalStream(stream);
        _tables = tables;
        _computerPlayers = computerPlayers;
    }

    /// <summary>The mark and the build number.</summary>
    public bool ReadHeader() =>
        _in.ReadMark() && _in.Int32() == 1350059885 && _in.Int32() == 1072;

    /// <summary>
    /// Reads the remaining blocks in file order and then assembles the Game. The relinks run before
    /// Settle because Settle reads _nextMission, which a relink sets.
    /// </summary>
    public Game ReadGame()
    {
        _in.Byte();
        int secondaryIds = _in.Int32();
        _in.Int32();
        uint rnd = (uint)_in.Int32();
        int difficulty = _in.Int32();
        // Reseeded before ReadUniverse because ReadPlanet and ReadWormhole draw from this
        // generator while reading.
        _random = new GameRandom(rnd);
        int year = _in.Int32();
        byte step = _in.Byte();
        _in.End();

        Universe universe = ReadUniverse();

        _in.Byte();
        bool over = _in.Bool();
        int playerCount = _in.Int32();
        var players = new List<Player>();
        var remembered = new List<HumanPlayerSetup>();
        for (int i = 0; i < playerCount; i++)
        {
            int tag = _in.Int32();
            // Only the exact computer tag gives an AI; ReadPlayer needs this before reading the
            // species and the rest of the record.
            Player player = ReadPlayer(tag == ComputerTag);
            players.Add(player);
            _players.Add(player);
            _in.End();
            // Only human players are kept as setups for the GameSetup below.
            if (!player.IsAi)
                remembered.Add(new HumanPlayerSetup(player.Name, player.Flag, player.FleetColor, player.Species));
        }

        _in.Byte();
        _in.End();
        int objectIds = _in.Int32();
        _in.End();

        // The game is handed the same generator object, so it continues from wherever the planet
        // and wormhole draws left it.
        var game = new Game(new GameSetup(
            rnd, universe.Stars.Count, players.Count, difficulty, remembered), _tables, _random)
        { ComputerPlayers = _computerPlayers };
        game.Universe = universe;
        game.Players.AddRange(players);
        // Run only now because a closure may name a player or object that was read after the one
        // that queued it.
        foreach (Action link in _relinks) link();
        // Settle needs the universe already assigned, because it inserts fleets into the stars'
        // lists.
        Settle(game, players, over);
        game.Calendar.Restore(year, step);
        game.ObjectIds.Restore(objectIds);
        game.SecondaryIds.Restore(secondaryIds);
        return game;
    }

    /// <summary>
    /// The head every placed object opens with: the screen spot, the name, the id, then the centre, star,
    /// radius and the orbit's angle and speed.
    /// </summary>
    private SpaceObject ReadSpaceObject()
    {
        int x = _in.Int32();
        int y = _in.Int32();
        // Four values after the screen spot are read and dropped; two doubles and an int are
        // dropped the same way after the id.
        for (int i = 0; i < 4; i++) _in.Int32();
        string name = _in.String();
        int id = _in.Int32();
        _in.Double();
        _in.Double();
        _in.Int32();
        int center = _in.Int32();
        int star = _in.Int32();
        int radius = _in.Int32();
        double angle = _in.Double();
        double speed = _in.Double();
        _in.End();
        return new SpaceObject(x, y, name, id, center, star, radius, angle, speed);
    }

    /// <summary>
    /// Reads the star count and the stars, then the current star and the selected id, which go to
    /// the public properties rather than into the Universe.
    /// </summary>
    private Universe ReadUniverse()
    {
        _in.Int32();
        int count = _in.Int32();
        var stars = new List<Star>();
        for (int i = 0; i < count; i++) stars.Add(ReadStar());
        CurrentStar = _in.Int32();
        SelectionId = _in.Int32();
        _in.End();
        return new Universe(stars);
    }

    private Star ReadStar()
    {
        // The record opens with four dropped ints and the star's own map position, then a full
        // object head whose id and name the star uses.
        for (int i = 0; i < 4; i++) _in.Int32();
        int x = _in.Int32();
        int y = _in.Int32();
        SpaceObject head = ReadSpaceObject();
        int type = _in.Int32();
        _in.End();
        var planets = new List<Planet>();
        int planetCount = _in.Int32();
        for (int i = 0; i < planetCount; i++) planets.Add(ReadPlanet());
        var wormholes = new List<(Wormhole, int)>();
        int holes = _in.Int32();
        for (int i = 0; i < holes; i++) wormholes.Add(ReadWormhole());
        var sight = new int[16];
        for (int i = 0; i < sight.Length; i++) sight[i] = _in.Int32();
        int index = _in.Int32();
        _in.End();

        // The star's index comes from the stored value, not from its position in the loop.
        var star = new Star(index, head.Id, x, y, type, head.Name);
        // Registering the centre under the head id lets a fleet orbiting the star resolve its
        // centre through Find.
        _objects[head.Id] = star.Center;
        // Recorded here so that colonies read later inside players can look up which star their
        // planet is in.
        foreach (Planet planet in planets) _planetStars[planet.ObjectId] = index;
        star.Planets.AddRange(planets);
        Array.Copy(sight, star.Sight, sight.Length);
        foreach ((Wormhole hole, int partner) in wormholes)
        {
            star.Wormholes.Add(hole);
            // Deferred because the partner may sit in a later star. A negative partner, an unknown
            // id or a non-wormhole object all leave Partner null.
            _relinks.Add(() => hole.Partner = partner >= 0 ? _objects.GetValueOrDefault(partner) as Wormhole : null);
        }
        return star;
    }

    private Planet ReadPlanet()
    {
        // These draws happen before any field is read, and the discarded draws still advance the
        // generator. The middle draw becomes the satellite's start angle: a draw of 1234 gives
        // 123.4.
        int animationFrame = _random.Next(20);
        var angles = new double[SatellitesPerPlanet];
        for (int i = 0; i < SatellitesPerPlanet; i++)
        {
            _random.Next(5);
            angles[i] = _random.Next(3600) * 0.1;
            _random.Next(100);
        }

        SpaceObject head = ReadSpaceObject();
        int temperature = _in.Int32();
        int @class = _in.Int32();
        int moons = _in.Int32();
        int size = _in.Int32();
        int type = _in.Int32();
        int rating = _in.Int32();
        double score = _in.Double();
        // The stored slot is one-based; subtracting one gives the zero-based slot, so a stored 3
        // becomes 2.
        int slot = _in.Int32() - 1;
        var satellites = new Satellite[SatellitesPerPlanet];
        for (int i = 0; i < SatellitesPerPlanet; i++)
        {
            int radius = _in.Int32();
            double speed = _in.Double();
            satellites[i] = new Satellite(radius, angles[i], speed);
        }
        _in.End();

        var planet = new Planet(head.Id, animationFrame, satellites)
        {
            Name = head.Name, Temperature = temperature, Class = @class, Moons = moons, Size = size,
            Type = type, Rating = rating, Score = score, Slot = slot,
            Orbit = new Orbit(220, 220,
                head.Radius, head.Angle, head.Speed),
        };
        // The orbit is built from the head's radius, angle and speed, then placed at the saved
        // screen position.
        planet.Orbit.RestorePosition(head.X, head.Y);
        _objects[head.Id] = planet;
        return planet;
    }

    private (Wormhole, int) ReadWormhole()
    {
        // A wormhole makes one draw for its frame before its record is read, keeping the generator
        // in the same sequence as planets.
        int animationFrame = _random.Next(45);
        SpaceObject head = ReadSpaceObject();
        int partner = _in.Int32();
        int star = _in.Int32();
        _in.End();
        // The star here comes from the wormhole's own field after the partner, not from the head.
        var wormhole = new Wormhole(head.Id, animationFrame, star) { Name = head.Name, X = head.X, Y = head.Y };
        _objects[head.Id] = wormhole;
        return (wormhole, partner);
    }

    /// <summary>
    /// Negative ids and ids never registered both give null.
    /// </summary>
    private ISpaceObject? Find(int id) => id >= 0 && _objects.TryGetValue(id, out ISpaceObject? o) ? o : null;

    /// <summary>
    /// Enumerable.First throws if no player has that index; because it is called inside relinks,
    /// that failure surfaces while ReadGame runs them.
    /// </summary>
    private Player PlayerAt(int index) => _players.First(p => p.Index == index);

    /// <summary>
    /// Ids are treated as one-based. With 200 techs, 0 and 201 give null, while 200 gives the last
    /// tech.
    /// </summary>
    private TechInfo? TechOrNone(int id) => id <= 0 || id > _tables.Techs.Count ? null : _tables.Tech(id);

    // ── Finishing ─────────────────────────────────────────────────────────
    private void Settle(Game game, List<Player> players, bool over)
    {
        // Each fleet is inserted at the front of its star's list, so a star's fleets end up in
        // reverse read order. The home star and planet slot come from the player's last-read
        // colony.
        foreach (Player player in players)
        {
            foreach (Fleet fleet in player.Fleets) game.Universe.Stars[fleet.Star].Fleets.Insert(0, fleet);
            if (player.Colonies.Count > 0)
            {
                Colony home = player.Colonies[^1];
                player.HomeStar = home.Star;
                player.HomePlanetSlot = home.Planet.Slot;
            }
        }

        game.Over = over;
        game.NextMissionId = _nextMission;
    }

    // ── Players ───────────────────────────────────────────────────────────
    private Player ReadPlayer(bool isAi)
    {
        // The fixed head holds name, colour, flag and id, then 16 per-player rows.
        string name = _in.String();
        int color = _in.Int32();
        int flag = _in.Int32();
        int id = _in.Int32();
        // Each row has seven treaty values closed by a block end, then five doubles; they are
        // buffered because the Player needs the species read first.
        int[][] treaties = new int[16][];
        double[] relationScores = new double[16];
        double[] tradeRamp = new double[16];
        double[] tradeReceipts = new double[16];
        double[] researchRamp = new double[16];
        double[] researchReceipts = new double[16];
        for (int i = 0; i < 16; i++)
        {
            treaties[i] = new int[7];
            for (int j = 0; j < 7; j++) treaties[i][j] = _in.Int32();
            _in.End();
            relationScores[i] = _in.Double();
            tradeRamp[i] = _in.Double();
            tradeReceipts[i] = _in.Double();
            researchRamp[i] = _in.Double();
            researchReceipts[i] = _in.Double();
        }
        var spending = new double[] { _in.Double(), _in.Double(), _in.Double() };
        var improvementUpkeep = new double[] { _in.Double(), _in.Double(), _in.Double(), _in.Double(), _in.Double() };
        double income = _in.Double();
        bool eliminated = _in.Bool();
        _in.End();

        // The species record follows the fixed head, so the Player can only be built here; the
        // buffered values are then copied into its own arrays.
        var player = new Player(id, isAi, name, flag, color, ReadSpecies());
        for (int i = 0; i < 16; i++)
            for (int j = 0; j < 7; j++)
                player.Treaties[i].Restore(j, treaties[i][j]);
        relationScores.CopyTo(player.RelationScores, 0);
        tradeRamp.CopyTo(player.TradeRamp, 0);
        tradeReceipts.CopyTo(player.TradeReceipts, 0);
        researchRamp.CopyTo(player.ResearchRamp, 0);
        researchReceipts.CopyTo(player.ResearchReceipts, 0);
        spending.CopyTo(player.Spending, 0);
        improvementUpkeep.CopyTo(player.ImprovementUpkeep, 0);
        player.Income = income;
        player.Eliminated = eliminated;

        // The number of counters read is set by the player's array length, not by the file.
        for (int i = 0; i < player.DesignCounters.Length; i++) player.DesignCounters[i] = _in.Int32();
        player.BestArmor = _in.Int32();
        player.Money = _in.Double();
        player.ResearchPoints = _in.Double();
        player.EspionagePoints = _in.Double();

        ReadPlans(player);

        ReadResearch(player);
        ReadMissions(player);

        player.FleetCounter = _in.Int32();
        player.Upkeep = _in.Double();
        for (int i = 0; i < 3; i++) player.StructureUpkeep[i] = _in.Double();
        player.Support = _in.Double();
        player.Funding = _in.Double();
        // The file stores 50 rows of 10 values, and each value is restored with the column index
        // first and the row second.
        for (int i = 0; i < 50; i++)
            for (int j = 0; j < 10; j++)
                player.History.Restore(j, i, _in.Int32());

        // Trade packages ride with the player, then the advisors, colonies, fleets and designs.
        int packages = _in.Int32();
        // The packages need both parties resolved, so each one is queued as a relink inside
        // ReadPackage.
        for (int i = 0; i < packages; i++) ReadPackage(player);
        int advisors = _in.Int32();
        for (int i = 0; i < advisors; i++) player.Advisors.Add(ReadAdvisor());
        int colonies = _in.Int32();
        for (int i = 0; i < colonies; i++) player.Colonies.Add(ReadColony(player));
        int fleets = _in.Int32();
        for (int i = 0; i < fleets; i++) player.Fleets.Add(ReadFleet(player));
        int designs = _in.Int32();
        // Each design is stored at its explicit index, and its Slot is overwritten with that index
        // after ReadDesign sets it from the record.
        for (int i = 0; i < designs; i++)
        {
            int index = _in.Int32();
            Design design = ReadDesign(player);
            design.Slot = index;
            player.Designs[index] = design;
        }
        // A value other than -1 means one more design follows; it is read to move past it and then
        // dropped.
        if (_in.Int32() != -1) ReadDesign(player);

        ReadInterfaceSettings();
        _in.Byte();
        player.Caution = _in.Double();
        for (int i = 0; i < 16; i++) player.Relations[i] = _in.Int32();
        _in.End();
        return player;
    }

    private Species ReadSpecies()
    {
        // The local helpers read n values in sequence, since ToArray walks the range in order.
        bool[] Flags(int n) => Enumerable.Range(0, n).Select(_ => _in.Bool()).ToArray();
        sbyte[] Signed(int n) => Enumerable.Range(0, n).Select(_ => _in.SByte()).ToArray();

        int raceId = _in.Int32();
        string name = _in.String();
        // A second string is read and dropped.
        _ = _in.String();
        int picture = _in.Int32();
        int preferredTemperature = _in.Int32();
        int temperatureTolerance = _in.Int32();
        bool[] atmospheres = Flags(4);
        bool[] physicalTraits = Flags(5);
        bool[] culturalTraits = Flags(7);
        sbyte[] rateModifiers = Signed(5);
        sbyte[] researchLevels = Signed(5);
        return new Species(raceId, name, picture, preferredTemperature, temperatureTolerance,
            atmospheres, physicalTraits, culturalTraits, rateModifiers, researchLevels);
    }

    /// <summary>
    /// Reads a count of plans, each with a name, 50 ids and a dropped int. Plans are written into
    /// the player's arrays by position.
    /// </summary>
    private void ReadPlans(Player player)
    {
        int count = _in.Int32();
        for (int i = 0; i < count; i++)
        {
            string name = _in.String();
            int[] block = new int[50];
            for (int b = 0; b < block.Length; b++) block[b] = _in.Int32();
            _in.Int32();
            _in.End();
            // Zero and negative ids are dropped, so a block starting 5, 12, 0, 0 becomes [5, 12].
            player.Plans[i] = block.Where(id => id > 0).ToArray();
            // The first six plans take their names from the fixed table; only the stored ones come back.
            player.PlanNames[i] = i < 6 ? null : name;
        }
        _in.End();
    }

    /// <summary>
    /// Every slot record in the file is read, but only those that fit the player's ResearchSlots
    /// are kept.
    /// </summary>
    private void ReadResearch(Player player)
    {
        int count = _in.Int32();
        for (int i = 0; i < count; i++)
        {
            int tech = _in.Int32();
            int cost = _in.Int32();
            int progress = _in.Int32();
            double fraction = _in.Double();
            _in.End();
            if (i < player.ResearchSlots.Length)
                (player.ResearchSlots[i].Tech, player.ResearchSlots[i].Cost,
                    player.ResearchSlots[i].Progress, player.ResearchSlots[i].Fraction) = (tech, cost, progress, fraction);
        }
        int savedCount = _in.Int32();
        for (int i = 0; i < savedCount; i++)
        {
            int progress = _in.Int32();
            // A zero leaves the player's existing entry untouched rather than writing over it.
            if (progress != 0) player.SavedProgress[i] = progress;
        }
        byte[] known = _in.Bytes(113);
        for (int id = 0; id < KnownTechBits; id++)
            if ((known[id >> 3] & (1 << (id & 7))) != 0) player.KnownTechs.Add(id);
        for (int i = 0; i < player.Research.Length; i++) player.Research[i] = _in.Int32();
        player.KnownCount = _in.Int32();
        player.ResearchTotal = _in.Int32();
        player.AutoResearch = _in.Bool();
        _in.End();
    }

    /// <summary>
    /// Each mission's end and duration are read and discarded; the paid amount becomes its
    /// Progress.
    /// </summary>
    private void ReadMissions(Player player)
    {
        int count = _in.Int32();
        for (int i = 0; i < count; i++)
        {
            int target = _in.Int32();
            int end = _in.Int32();
            int kind = _in.Int32();
            double duration = _in.Double();
            double paid = _in.Double();
            int level = _in.Int32();
            int id = _in.Int32();
            _in.End();
            _ = (end, duration);
            // The victim may sit later in the file, so the mission is added once every player is read.
            _relinks.Add(() => player.Missions.Add(new SpyMission(id, player, PlayerAt(target), kind, level) { Progress = paid }));
        }
        int next = _in.Int32();
        // This is also deferred, so it runs in order with the other closures and the last player's
        // value wins.
        _relinks.Add(() => _nextMission = next);
        _in.End();
    }

    /// <summary>The player's window settings, read and dismissed.</summary>
    private void ReadInterfaceSettings()
    {
        for (int i = 0; i < 5; i++) _in.Byte();
        for (int i = 0; i < 11; i++) _in.Int32();
        _in.Byte();
        for (int i = 0; i < 4; i++) _in.Int32();
        _in.Bytes(16);
        _in.End();
    }

    /// <summary>
    /// The package is attached to the player being read; the proposer and target indices are
    /// resolved only in the relink.
    /// </summary>
    private void ReadPackage(Player target)
    {
        int proposer = _in.Int32();
        TradeHalf offered = ReadHalf();
        int targetIndex = _in.Int32();
        TradeHalf asked = ReadHalf();
        _relinks.Add(() =>
        {
            TradePackage package = new(PlayerAt(proposer), PlayerAt(targetIndex));
            Copy(offered, package.Offered);
            Copy(asked, package.Asked);
            target.Packages.Add(package);
        });
    }

    private TradeHalf ReadHalf()
    {
        TradeHalf half = new();
        // Planets, techs and ships are each read as a count followed by that many ids, in this
        // fixed order.
        foreach (List<int> list in new[] { half.Planets, half.Techs, half.Ships })
        {
            int n = _in.Int32();
            for (int i = 0; i < n; i++) list.Add(_in.Int32());
        }
        half.Map = _in.Bool();
        half.Credits = _in.Int32();
        return half;
    }

    /// <summary>
    /// Fills the package's own halves from the buffered ones, since the package is created only in
    /// the relink.
    /// </summary>
    private static void Copy(TradeHalf from, TradeHalf to)
    {
        to.Planets.AddRange(from.Planets);
        to.Techs.AddRange(from.Techs);
        to.Ships.AddRange(from.Ships);
        to.Map = from.Map;
        to.Credits = from.Credits;
    }

    private Advisor ReadAdvisor()
    {
        double[] skills =
        [
            _in.Double(),
            _in.Double(),
            _in.Double(),
            _in.Double(),
        ];
        int star = _in.Int32();
        int role = _in.Int32();
        int portrait = _in.Int32();
        int turnedBy = _in.Int32();
        int id = _in.Int32();
        _in.End();

        // Any negative star is normalised to -1.
        var advisor = new Advisor(id, role, portrait, skills) { Star = star < 0 ? -1 : star };
        // A negative value means the advisor was never turned, so no relink is queued.
        if (turnedBy >= 0) _relinks.Add(() => advisor.TurnedBy = PlayerAt(turnedBy));
        return advisor;
    }

    private Colony ReadColony(Player owner)
    {
        // Reads five doubles in order; it is used for the three resource arrays below.
        double[] Five() => [_in.Double(), _in.Double(), _in.Double(), _in.Double(), _in.Double()];

        int maxPopulation = _in.Int32();
        double impacted = _in.Double();
        double techBoost = _in.Double();
        double demand = _in.Double();
        double structureUpkeep = _in.Double();
        double growth = _in.Double();
        double[] resources = Five();
        double[] perPopulation = Five();
        double[] flat = Five();

        var improvements = new List<(int index, Improvement improvement)>();
        int count = _in.Int32();
        for (int i = 0; i < count; i++)
        {
            int index = _in.Int32();
            double built = _in.Double();
            _in.Double();
            int attribute = _in.Int32();
            _in.Int32();
            _in.End();
            // Unlike the structure and design reads, this passes the attribute straight to the
            // tech table with no range check.
            improvements.Add((index, new Improvement(_tables.Tech(attribute)) { Built = built }));
        }

        double funding = _in.Double();
        double points = _in.Double();
        int plan = _in.Int32();
        // The colony's planet must already be registered; an unknown id throws here, and a
        // non-planet object fails the cast.
        Planet planet = (Planet)(Find(_in.Int32()) ?? throw new InvalidDataException("Not a PellaDex saved game."));

        var colony = new Colony(owner, planet, _planetStars[planet.ObjectId], 50)
        {
            MaxPopulation = maxPopulation, StructureUpkeep = structureUpkeep, Growth = growth,
            Funding = funding, ConstructionPoints = points, Plan = plan,
        };
        // The three upkeep values fill slots 2, 1 and 3, not the order in which they are read.
        colony.ImprovementUpkeep[2] = impacted;
        colony.ImprovementUpkeep[1] = techBoost;
        colony.ImprovementUpkeep[3] = demand;
        resources.CopyTo(colony.Resources, 0);
        perPopulation.CopyTo(colony.PerPopulation, 0);
        flat.CopyTo(colony.Flat, 0);
        foreach ((int index, Improvement improvement) in improvements) colony.Improvements[index] = improvement;
        int structureCount = _in.Int32();
        for (int i = 0; i < structureCount; i++) colony.Structures.Add(ReadStructure(colony));
        _in.End();
        // The planet is pointed back at its colony and owner so both sides agree.
        planet.Colony = colony;
        planet.Owner = owner;
        return colony;
    }

    private Structure ReadStructure(Colony colony)
    {
        // Of the seven part values, only the third is kept, as ShieldAbsorbed.
        int[] parts = new int[7];
        for (int i = 0; i < parts.Length; i++) parts[i] = _in.Int32();
        _in.Byte();
        double hitPoints = _in.Double();
        _in.Double();
        double[] damage = [_in.Double(), _in.Double(), _in.Double()];
        TechInfo?[] techs = new TechInfo?[9];
        // Nine tech ids; out-of-range ones become null. Positions 0–2 and 8 go to named fields,
        // 3–5 to fighters and 6–7 to weapons.
        for (int i = 0; i < techs.Length; i++) techs[i] = TechOrNone(_in.Int32());
        int count = _in.Int32();
        // A structure must have a valid main tech, or the file is rejected.
        TechInfo tech = TechOrNone(_in.Int32()) ?? throw new InvalidDataException("Not a PellaDex saved game.");
        _in.Int32();
        // C# runs object initializers in written order, so Progress, Total and UnderWork are read
        // from the stream in that order. Reordering these assignments would misread the record.
        var structure = new Structure(tech, colony)
        {
            Count = count, HitPoints = hitPoints,
            ShieldAbsorbed = parts[2], ShieldTech = techs[0], EcmTech = techs[1], SensorTech = techs[2],
            SecondEnergyTech = techs[8],
            Progress = _in.Double(), Total = _in.Double(),
            UnderWork = _in.Bool(),
        };
        damage.CopyTo(structure.SubsystemDamage, 0);
        structure.FighterTechs[0] = techs[3];
        structure.FighterTechs[1] = techs[4];
        structure.FighterTechs[2] = techs[5];
        structure.WeaponTechs[0] = techs[6];
        structure.WeaponTechs[1] = techs[7];
        int queued = _in.Int32();
        // Queued builds are full design records owned by the colony's owner.
        for (int i = 0; i < queued; i++) structure.Queue.Add(ReadDesign(colony.Owner));
        _in.End();
        return structure;
    }

    private Fleet ReadFleet(Player owner)
    {
        SpaceObject head = ReadSpaceObject();
        var ships = new List<Design>();
        int designCount = _in.Int32();
        for (int i = 0; i < designCount; i++) ships.Add(ReadDesign(owner));
        var orders = new List<(int id, int x, int y)>();
        int orderCount = _in.Int32();
        for (int i = 0; i < orderCount; i++)
        {
            int target = _in.Int32();
            int x = _in.Int32();
            int y = _in.Int32();
            // Each order record closes two nested blocks.
            _in.End(); // order
            _in.End(); // move order
            orders.Add((target, x, y));
        }
        _ = _in.Int32();
        bool intercept = _in.Bool();
        int mode = _in.Int32();
        int star = _in.Int32();
        _ = _in.Double();
        _ = _in.Int32();
        _ = _in.Int32();
        _ = _in.Int32();
        _in.End();

        var fleet = new Fleet(head.Id, head.Name, owner, star)
        {
            Intercepting = intercept, Mode = (FleetMode)mode,
        };
        // The fleet is moved to its saved screen position before its ships are attached.
        fleet.MoveTo(head.X, head.Y);
        foreach (Design ship in ships)
        {
            fleet.Ships.Add(ship);
            ship.Fleet = fleet;
        }
        // Stats are recomputed only after every ship has been added.
        fleet.UpdateStats(_tables.Tech);

        _objects[head.Id] = fleet;
        // The orbit centre and order targets may be objects read later, so they are resolved in a
        // relink. A target that cannot be found falls back to a point order at the saved
        // coordinates.
        _relinks.Add(() =>
        {
            fleet.RestoreOrbit(Find(head.CenterId), head.Angle, head.Speed);
            foreach ((int target, int x, int y) in orders)
                fleet.Orders.Add(Find(target) is { } spot ? Order.To(spot) : Order.ToPoint(x, y));
        });
        return fleet;
    }

    /// <summary>
    /// Reads a ship or design record. It calls itself for a refit, which may nest further.
    /// </summary>
    private Design ReadDesign(Player owner)
    {
        _in.Byte();
        string name = _in.String();
        string className = _in.String();
        int quality = _in.Int32();
        byte experienceLevel = _in.Byte();
        int experiencePoints = _in.Int32();
        _in.Int32();
        int structure = _in.Int32();
        int enemiesInFight = _in.Int32();
        int playersInFight = _in.Int32();
        int mode = _in.Int32();
        int shipId = _in.Int32();
        int slot = _in.Int32();
        int id = _in.Int32();
        int jumps = _in.Int32();
        _in.Byte();
        _in.Int32();
        _ = (enemiesInFight, playersInFight, mode);
        _in.Int32();
        _in.Int32();
        int hull = _in.Int32();

        // The hull value indexes the hull table directly.
        var design = new Design(_tables.Hulls[hull])
        {
            Owner = owner, Name = name, ClassName = className,
            ShipId = shipId, Slot = slot, Id = id, JumpsSinceSupply = jumps,
        };
        design.SetQuality(quality);
        int componentCount = _in.Int32();
        for (int i = 0; i < componentCount; i++)
        {
            TechInfo? tech = TechOrNone(_in.Int32());
            int damage = _in.Int32();
            int componentMode = _in.Int32();
            int count = _in.Int32();
            _in.End();
            // Components whose tech id is out of range are read and then skipped.
            if (tech is not null) design.AddLoaded(new Component(tech, componentMode) { Count = count, Damage = damage });
        }

        bool hasRefit = _in.Int32() != -1;
        if (hasRefit) design.Refit = ReadDesign(owner);

        _in.End();
        // This runs after all components and any refit are in place, using the stored structure
        // value.
        design.RecalculateKeeping(structure);
        design.RestoreExperience(experienceLevel, experiencePoints);
        return design;
    }

    /// <summary>
    /// The common object head, kept only long enough for each reader to take the fields it needs.
    /// </summary>
    private readonly record struct SpaceObject(int X, int Y, string Name, int Id, int CenterId, int Star, int Radius, double Angle, double Speed);
}
