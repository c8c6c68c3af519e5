using PellaDex.Sim.Players;

namespace PellaDex.Sim.Setup;

// The relations between the players: each one's attitude to the others and the score behind
// those standings.
internal static class Relations
{
    /// <summary>
    /// No draw is zero; a zero comes only from the shifts below.
    /// </summary>
    private static readonly int[] _attitudeByDraw = { -3, -2, -1, 1, 2, 3 };

    public static void Set(Game game)
    {
        // All attitudes are set before any score, because SetScores reads Relations.
        foreach (var player in game.Players)
            SetAttitudes(game, player);

        foreach (var player in game.Players)
            SetScores(game, player);
    }

    // Each other player draws one of six attitudes, shifted by half the difficulty (up between two
    // AIs, down otherwise) and by the race's traits. A zero becomes 1 between two AIs and -1
    // otherwise, and the result is kept within -3 to 3.
    private static void SetAttitudes(Game game, Player player)
    {
        var random = game.Random;
        int difficulty = game.Setup.Difficulty;

        // All 16 slots are written: self and slots past the player count get 0.
        for (int index = 0; index < 16; index++)
        {
            if (index >= game.Players.Count || index == player.Index)
                player.Relations[index] = 0;
            else
            {
                int attitude = _attitudeByDraw[random.Next(6)];

                bool bothAi = player.IsAi && game.Players[index].IsAi;
                // Integer halving: difficulty 1 shifts by 0, 3 by 1, 5 by 2.
                attitude += bothAi ? difficulty / 2 : -(difficulty / 2);

                // The traits are this player's own race's, not the other player's.
                var species = player.Species;
                if (species.Is(Species.Flag.ImprovedPropulsion)) attitude -= 2;
                if (species.Is(Species.Flag.ImprovedBio)) attitude -= 1;
                if (species.Has(Species.Flag.ExpensiveTech)) attitude -= 3;
                if (species.Is(Species.Flag.WarLike)) attitude += 3;
                if (species.Is(Species.Flag.Aerial)) attitude += 2;
                if (species.Is(Species.Flag.PacifistExpansionist)) attitude += 1;

                // The zero is replaced before clamping. A draw of 1 from a human at difficulty 2
                // gives 0, then -1.
                if (attitude == 0)
                    attitude = bothAi ? 1 : -1;

                player.Relations[index] = Math.Clamp(attitude, -3, 3);
            }
        }
    }

    // Each other player's score is the attitude towards them plus 10, plus up to 39.
    private static void SetScores(Game game, Player player)
    {
        var random = game.Random;
        for (int index = 0; index < 16; index++)
        {
            if (index != player.Index && index < game.Players.Count)
                player.RelationScores[index] = player.Relations[index] + 10 + random.Next(40);
        }
    }
}
