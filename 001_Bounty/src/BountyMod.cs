using System;
using System.Collections.Generic;
using System.Globalization;
using PellaDex.Modding;
using PellaDex.Sim;
using PellaDex.Sim.Players;

namespace Bounty;

/// <summary>
/// Pays a prize to whoever destroys another player's ship. The bounty scales with the hull's size, and a small chance doubles it.
/// </summary>
public sealed class BountyMod : IMod
{
    private double _perHull = 50.0;
    private double _doubleChance = 0.10;

    public void Load(ModContext context)
    {
        _context = context;
        var table = context.ReadToml("settings.toml");
        /* Settings missing from the file keep their built-in defaults. */
        _perHull = Number(table, "credits_per_hull", _perHull);
        _doubleChance = Number(table, "double_chance", _doubleChance);

        context.OnShipDestroyed(Paid);
    }

    private ModContext? _context;

    private void Paid(Game game, Design ship, Player? owner, Player? by)
    {
        // No bounty when there is no killer, the owner destroyed their own ship, or Load has not
        // stored the context.
        if (by is null || by == owner || _context is null)
        {
            return;
        }

        var randomiser = _context.Random(game);
        bool doubled = randomiser.Chance(_doubleChance);
        // Type is offset by one so the smallest type still pays; with 50 per hull, Type 2 gives
        // 150, or 300 when doubled.
        double prize = _perHull * (ship.Type + 1) * (doubled ? 2 : 1);
        Game.GiveMoney(by, prize);

        /* The running score lives in this mod's own store for the match. */
        var info = _context.Store(game);
        int kills = info.GetInt("kills." + by.Index, 0) + 1;
        info.SetInt("kills." + by.Index, kills);

        game.Tell(by, string.Format(CultureInfo.InvariantCulture, doubled ? "Bounty: {0} credits, doubled! ({1} kills)" : "Bounty: {0} credits ({1} kills)", prize, kills));
    }

    private static double Number(IReadOnlyDictionary<string, object> table, string key, double fallback)
    {
        // Integer and decimal values are both accepted; a key of any other type keeps the
        // fallback.
        return table.TryGetValue(key, out var value) ? value switch
        {
            long n => n,
            double n => n,
            _ => fallback,
        } : fallback;
    }
}
