using PellaDex.Sim.Galaxy;
using PellaDex.Sim.Players;

namespace PellaDex.Sim.Setup;

// Each new player is given a home star and then a home planet, and the home planet is made into the
// world his species lives on best.
//
// The home star is drawn at random from the free stars, keeping the first one that is at least a
// minimum number of jumps from every star already taken; after each miss the minimum falls back, down
// to two jumps, and in the end any free star is taken.
internal static class Homeworlds
{
    private const int Rounds = 10;
    private const int Candidates = 10;
    private const double MinimumHops = 2.0;
    private const int FallbackHops = 2;

    // The number of the free star that a new player is given as his home.
    public static int ChooseHomeStar(Game game, bool[] free, List<int> taken)
    {
        var universe = game.Universe;
        var count = universe.Stars.Count;
        var random = game.Random;

        for (var round = 0; round < Rounds; round++)
        {
            // Integer division: 50 stars and 4 players give 12, not 12.5. Reset at the start of
            // each round.
            double minimum = count / game.Players.Count;
            if (minimum < MinimumHops)
            {
                minimum = MinimumHops;
            }

            for (var candidate = 0; candidate < Candidates; candidate++)
            {
                var star = DrawFree(random, count, free);

                // With nothing taken yet, as for the first player, the first draw is kept.
                if (taken.All(s => universe.Hops(s, star) >= minimum))
                {
                    return Take(star, free);
                }

                // Falls almost at once: 20 becomes (20 - 2) * 0.1 = 1.8, which is raised back to
                // 2.
                minimum = (minimum - MinimumHops) * 0.1;
                if (minimum < MinimumHops)
                {
                    minimum = MinimumHops;
                }
            }
        }

        for (var candidate = 0; candidate < Candidates; candidate++)
        {
            var star = DrawFree(random, count, free);

            if (taken.All(s => universe.Hops(s, star) >= FallbackHops))
            {
                return Take(star, free);
            }
        }

        // Last resort: any free star, however near the others.
        return Take(DrawFree(random, count, free), free);
    }

    // The planet in a star system whose temperature is closest to the species' preferred temperature
    // less its tolerance.
    public static Planet? ChooseHomePlanet(Star star, Species species)
    {
        Planet? best = null;
        var spread = 999999999;

        foreach (var planet in star.Planets)
        {
            // Measured against the preferred temperature minus the tolerance: with preferred 50
            // and tolerance 10, a planet at 40 scores 0.
            var difference = Math.Abs(planet.Temperature - species.PreferredTemperature + species.TemperatureTolerance);
            // Strict less-than keeps the earlier planet on a tie.
            if (difference < spread)
            {
                spread = difference;
                best = planet;
            }
        }

        // Null only when the star has no planets.
        return best;
    }

    // Makes the planet into the player's home: of a fixed type, size and rating, bearing two moons, of
    // the atmosphere the species likes best and at its preferred temperature; and then its score, the
    // full score for a computer player and less for a human player in a harder game.
    public static void MakeHomeworld(Game game, Player player, Planet planet)
    {
        planet.Type = 3;
        planet.Size = 40;
        planet.Rating = 5;
        planet.Moons = 2;
        planet.Orbit.Step();
        planet.Kind = 0;
        planet.Breathing = 0;

        var species = player.Species;
        if (species.Has(0))
        {
            if (planet.Class == 5)
            {
                planet.Class = 3;
            }
        }
        else
        {
            // The lowest-numbered allowed atmosphere wins; if none of the four is allowed, the
            // class stays.
            for (var wanted = 0; wanted < 4; wanted++)
            {
                if (species.Atmospheres[wanted])
                {
                    planet.Class = wanted;
                    break;
                }
            }
        }

        planet.Temperature = species.PreferredTemperature;
        // Humans get 11 at difficulty 1, down to 3 at difficulty 5.
        planet.Score = player.IsAi ? 11.0 : 11.0 - 2.0 * (game.Setup.Difficulty - 1);
    }

    // Draws random stars until one that is still free comes up.
    private static int DrawFree(GameRandom random, int count, bool[] free)
    {
        int star;
        // Never returns if no star is free.
        do
        {
            star = random.Next(count);
        }
        while (!free[star]);
        return star;
    }

    private static int Take(int star, bool[] free)
    {
        free[star] = false;
        return star;
    }
}
