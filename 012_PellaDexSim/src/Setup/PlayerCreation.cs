using PellaDex.Sim.Players;

namespace PellaDex.Sim.Setup;

internal static class PlayerCreation
{
    private const int FlagCount = 30;
    private const int FleetColorCount = 16;
    private const int AiNameCount = 30;
    private const int SpeciesChoices = 8;
    private const int StartingAdvisors = 4;
    private const int GovernorRole = 5;
    private const int AiStartingDesigns = 6;
    private const int HumanStartingDesigns = 3;

    /// <summary>
    /// Tech kinds after whose learning no redesign is done.
    /// </summary>
    private static readonly int[] _noRedesignKinds = { -2, 5, 6, 7, 8, 9, 10 };

    // Every player not set up by a human is an AI: it takes a random race of the first eight table
    // entries and a name, flag and fleet colour no other player has. Each player then gets their
    // advisors and starting techs; an AI also gets its six starting designs, its starting techs and
    // a random research split, a human three designs.
    public static void CreatePlayers(Game game, GameTables tables)
    {
        var setup = game.Setup;
        var random = game.Random;
        var usedFlags = new bool[FlagCount];
        var usedColors = new bool[FleetColorCount];
        var usedNames = new bool[FlagCount];
        foreach (var human in setup.Humans)
        {
            // Humans' flags and colours are marked first, so no AI draws them. Each must be within
            // 0-29 and 0-15, or the array indexer throws.
            usedFlags[human.Flag] = true;
            usedColors[human.FleetColor] = true;
        }

        var playerSetups = new List<HumanPlayerSetup>(setup.Humans);
        for (int k = setup.Humans.Count; k < setup.TotalPlayers; k++)
        {
            // Only the first eight species entries can be drawn, and two players may share a race.
            var race = tables.Species[random.Next(SpeciesChoices)];
            // The draws happen in this fixed order. Reordering them changes every outcome for the
            // same random sequence.
            int fleetColor = random.Next(FleetColorCount);
            int flag = random.Next(FlagCount);
            int name;
            // Each re-draw loop ends only while a free value is left, so the AIs must fit within
            // the 30 names and flags and the 16 colours left by the humans.
            do
                name = random.Next(AiNameCount);
            while (usedNames[name]);
            usedNames[name] = true;
            while (usedFlags[flag])
                flag = random.Next(FlagCount);
            usedFlags[flag] = true;
            while (usedColors[fleetColor])
                fleetColor = random.Next(FleetColorCount);
            usedColors[fleetColor] = true;
            playerSetups.Add(new(tables.AiNames[name], flag, fleetColor, race));
        }
        for (int index = 0; index < playerSetups.Count; index++)
        {
            // Humans take the first indices, and the AIs follow.
            bool ai = index >= setup.Humans.Count;
            var playerSetup = playerSetups[index];
            var player = new Player(index, ai, playerSetup.Name, playerSetup.Flag, playerSetup.FleetColor, playerSetup.Species);
            if (ai)
                for (int d = 0; d < AiStartingDesigns; d++)
                    player.Designs[d] = new(tables.Hulls[d]) { Slot = d };
            // Initialize sets BestArmor, which CreateHumanDesigns reads, so it must come first.
            Initialize(game, player, tables);
            if (ai)
            {
                GiveAiStartingTechs(game, player, tables);
                SplitAiResearch(player, random);
            }
            else
                CreateHumanDesigns(game, player);
            game.Players.Add(player);
        }
    }

    // A new advisor of the given role, pictured after the player's race. A governor gets a small
    // bonus in every field, any other role a larger one in its own; an Aerial race's are higher.
    public static Advisor NewAdvisor(Game game, Player player, int role, int star = -1)
    {
        // Example: Picture 3 gives 4000 to 4009.
        int picture = (player.Species.Picture + 1) * 1_000 + game.Random.Next(10);
        int id = game.SecondaryIds.Take();
        var shift = new double[StartingAdvisors];
        bool aerial = player.Species.Is(Species.Flag.Aerial);
        if (role == GovernorRole)
            Array.Fill(shift, aerial ? 0.04 : 0.02);
        else
            shift[role] = (game.Random.Next(5) + (aerial ? 8 : 6)) * 0.01;
        return new(id, role, picture, shift) { Star = star };
    }

    // An AI re-creates each of its designs for its class whenever it learns a tech of a kind that
    // may change them; each one is rebuilt, then added back in the first free slot.
    public static void RebuildAiDesigns(Game game, Player player, TechInfo? learned)
    {
        // A null tech, as when called at the start, always rebuilds.
        if (learned is not null && _noRedesignKinds.Contains(learned.Kind))
            return;

        for (int slot = 0; slot < 100; slot++)
        {
            var design = player.Designs[slot];
            if (design is null)
                continue;

            // This slot was just emptied, so the first free slot is at or before it. A rebuilt
            // design never lands ahead of the loop and is never rebuilt twice.
            player.Designs[slot] = null;
            var redesigned = new Design(game.Tables.Hulls[design.Type]);
            DesignBuilder.Build(game, design.Type, redesigned, player);
            AddDesign(game, player, redesigned);
        }
    }

    private static void CreateHumanDesigns(Game game, Player player)
    {
        for (int d = 0; d < HumanStartingDesigns; d++)
        {
            var design = new Design(game.Tables.Hulls[d]) { Owner = player };
            if (player.BestArmor > 0)
                design.Add(game.Tables.Tech(player.BestArmor), -1);
            design.Name = game.Tables.DesignNames[27 + d];
            DesignBuilder.Build(game, d, design, player);
            AddDesign(game, player, design);
        }
    }

    internal static void AddDesign(Game game, Player player, Design design)
    {
        // With every slot full the design is dropped, and no counter or id is used up.
        int slot = Array.IndexOf(player.Designs, null);
        if (slot < 0)
            return; // no free slot

        design.Owner = player;
        design.Recalculate();
        design.Slot = slot;
        // The class number is the counter before it is raised. A counter of 2 gives the class name
        // plus "2" and leaves 3. The invariant culture keeps the digits the same under any locale.
        int n = player.DesignCounters[design.Type]++;
        design.ClassName = game.Tables.ClassNames[design.Type] + n.ToString(System.Globalization.CultureInfo.InvariantCulture);
        design.Id = game.SecondaryIds.Take();
        player.Designs[slot] = design;
    }

    private static void Initialize(Game game, Player player, GameTables tables)
    {
        // Four advisors, of every role in turn.
        for (int role = 0; role < StartingAdvisors; role++)
            player.Advisors.Insert(0, NewAdvisor(game, player, role));

        // Techs that cost nothing to research are known at once.
        foreach (var tech in tables.Techs)
        {
            int cost = TechLevels.ResearchCost(tech, player);
            if (cost == 0)
                game.GiveTech(player, tech);
        }

        // Every field picks its first research; a field with nothing left to research is exhausted.
        for (int f = 0; f < player.ResearchSlots.Length; f++)
            game.PickResearch(player, f, false);
        for (int f = 0; f < player.ResearchSlots.Length; f++)
            if (player.ResearchSlots[f].Tech == -1)
                game.FieldExhausted(player, f);

        // Built after the free techs and research picks, so the plans see them.
        player.Plans = ColonyPlans.Build(tables, player);
        // A player starts with the best armour they know.
        player.BestArmor = BestKnown(player, tables, 24);
    }

    // A starting AI knows techs 1 to 3 without paying for them. They are added only while one is
    // missing, so a tech already known is not given twice.
    private static void GiveAiStartingTechs(Game game, Player player, GameTables tables)
    {
        for (int id = 1; id <= 3; id++)
        {
            if (player.Knows(id))
                continue;
            var tech = tables.Tech(id);
            game.GiveTech(player, tech);
            game.OnTechLearned(player, tech);
        }
    }

    // The 100 research points are split across the five fields by the species' research levels;
    // a draw that lands on a field the race does not suit gets 1-3 points instead of 1-7.
    private static void SplitAiResearch(Player player, GameRandom random)
    {
        var species = player.Species;
        var levels = species.ResearchLevels;
        var thresholds = new int[5];
        int sum = 0;
        for (int f = 0; f < 5; f++)
        {
            // The thresholds are running sums of level + 2. Levels {0,1,2,1,0} give 2, 5, 9, 12,
            // 14, and a draw r of 1 to 14 lands in the first field whose threshold is at least r.
            // For example, 6 lands in field 2.
            sum += levels[f] + 2;
            thresholds[f] = sum;
        }

        // Each field starts at 10, so 50 are placed and draws continue until exactly 100.
        var points = new[] { 10, 10, 10, 10, 10 };
        int remaining = 50;
        while (remaining < 100)
        {
            int r = random.Next(thresholds[^1]) + 1;
            int field = 0;
            while (r > thresholds[field])
                field++;
            // A field that suits the race takes up to 7 points, any other up to 3.
            bool suits = field switch
            {
                0 => species.Is(Species.Flag.ImprovedPropulsion) || species.Has(Species.Flag.ExpensiveTech),
                1 => species.Is(Species.Flag.ImprovedPropulsion),
                2 => species.Is(Species.Flag.ImprovedBio),
                3 => species.Is(Species.Flag.Industrious) || species.Is(Species.Flag.ExpensiveTech),
                _ => species.Is(Species.Flag.Industrious),
            };
            int gained = suits ? random.Next(7) + 1 : random.Next(3) + 1;
            // Capping at 100 - remaining makes the total exactly 100, never more.
            gained = Math.Min(gained, 100 - remaining);
            points[field] += gained;
            remaining += gained;
        }

        for (int f = 0; f < 5; f++)
        {
            int others = player.Research.Sum() - player.Research[f];
            // Each field is capped so its sum with the other fields' current values stays at most
            // 100.
            player.Research[f] = Math.Min(points[f], Math.Max(0, 100 - others));
        }
    }

    public static int BestKnown(Player player, GameTables tables, int kind)
    {
        int id = 0;
        foreach (var tech in tables.Techs)
            if (tech.Kind == kind && player.KnownTechs.Contains(tech.Id))
                id = tech.Id;
        return id;
    }
}
