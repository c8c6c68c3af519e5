/*
 * Builds a new game from its setup and tables. It first checks the player count and the
 * difficulty, then creates the players and their relations and generates the universe. Each player
 * in turn then gets a home star, a home planet and starting assets. Premade designs are handed out
 * only after every player has been placed.
 */
using PellaDex.Sim.Galaxy;
using PellaDex.Sim.Players;

namespace PellaDex.Sim.Setup;

public static class NewGame
{
    public static Game Create(GameSetup setup, GameTables tables, IComputerPlayer? computerPlayers = null)
    {
        if (setup.TotalPlayers is < 1 or > 16 || setup.Humans.Count > setup.TotalPlayers)
        {
            throw new ArgumentOutOfRangeException(nameof(setup));
        }

        if (setup.Difficulty is < 1 or > 5)
        {
            throw new ArgumentOutOfRangeException(nameof(setup));
        }

        var game = new Game(setup, tables, new GameRandom(setup.Seed)) { ComputerPlayers = computerPlayers };
        game.Random.Seed(setup.Seed);

        PlayerCreation.CreatePlayers(game, tables);
        Relations.Set(game);

        game.Universe = UniverseGenerator.Generate(
            setup.Seed,
            setup.StarCount,
            tables.GalaxyNames,
            game.Random,
            game.ObjectIds,
            tables.PlanetKinds);

        // One flag per star: Homeworlds.ChooseHomeStar clears the flag of the star it picks.
        var free = Enumerable.Repeat(true, setup.StarCount).ToArray();
        var taken = new List<int>();

        foreach (var player in game.Players)
        {
            var starNumber = Homeworlds.ChooseHomeStar(game, free, taken);
            // Adding each pick here keeps later players a number of jumps away from the homes
            // already placed.
            taken.Add(starNumber);
            var star = game.Universe.Stars[starNumber];

            var planet = Homeworlds.ChooseHomePlanet(star, player.Species)!;
            player.HomeStar = starNumber;
            player.HomePlanetSlot = planet.Slot;
            Homeworlds.MakeHomeworld(game, player, planet);
            StartingAssets.Give(game, player, star, planet, tables);
        }

        foreach (var player in game.Players)
        {
            game.GivePremadeDesigns(player);
        }

        return game;
    }
}
