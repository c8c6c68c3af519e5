using PellaDex.Sim.Galaxy;
using PellaDex.Sim.Players;

namespace PellaDex.Sim.Setup;

// What a player begins with once they have a home planet: a colony on it with their best
// structures of two kinds, and the fleets an empire may start with at the game's difficulty.
internal static class StartingAssets
{
    // Colony ships a human starts with, by difficulty (1 to 5).
    private static readonly int[] _humanColonyShips = { 2, 2, 1, 1, 0 };

    private const int AiFleetDesignSlot = 2;
    private const int HumanColonyShipSlot = 2;
    private const int HumanScoutSlot = 0;

    public static void Give(Game game, Player player, Star star, Planet planet, GameTables tables)
    {
        if (player.IsAi)
            PlayerCreation.RebuildAiDesigns(game, player, null);

        // The same value is passed by ref to every founding call below.
        var none = StepEvents.None; // these founding calls log nothing
        var colony = game.Colonize(player, planet, 1, ref none);
        TechInfo shipyard = tables.Tech(PlayerCreation.BestKnown(player, tables, 5));
        TechInfo missileBase = tables.Tech(PlayerCreation.BestKnown(player, tables, 7));
        game.AddStructure(colony, shipyard);
        game.AddStructure(colony, missileBase);

        if (player.IsAi)
        {
            // An AI gets one fleet for each difficulty level, each of a single ship.
            for (int i = 0; i < game.Setup.Difficulty; i++)
                AddFleet(game, player, star, planet, new[] { AiFleetDesignSlot });
        }
        else
        {
            // A human gets a fleet of colony ships, then a scout.
            int cols = _humanColonyShips[game.Setup.Difficulty - 1];
            var designs = Enumerable.Repeat(HumanColonyShipSlot, cols).ToArray();
            AddFleet(game, player, star, planet, designs);
            AddFleet(game, player, star, planet, new[] { HumanScoutSlot });
        }

        // Built only after its structures and fleets are in place; the resource is then set to the
        // colony's maximum population.
        game.ConstructColony(colony, all: true, ref none);
        game.SetColonyResource(colony, 4, colony.MaxPopulation, ref none);
    }

    private static void AddFleet(Game game, Player player, Star star, Planet planet, int[] designSlots)
    {
        var fleet = game.CreateFleet(player, star, planet);
        foreach (int wanted in designSlots)
        {
            var design = player.Designs[wanted];
            // An empty design slot adds no ship, but the fleet is still created.
            if (design is not null)
                fleet.AddShip(game.NewShip(design), game.Tables.Tech);
        }
    }
}
