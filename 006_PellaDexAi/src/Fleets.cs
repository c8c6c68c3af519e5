using PellaDex.Sim;
using PellaDex.Sim.Galaxy;
using PellaDex.Sim.Players;

namespace PellaDex.Ai;

/// <summary>
/// The fleet utilities the AI shares between its parts — colony fleets, treaty checks,
/// upkeep, the safe-send-a-fleet machinery.
/// </summary>
internal static class Fleets
{
    private const int NoPeace = 1;            // treaty levels below this are war
    private const int Share = 3;              // treaty levels above this count as friendly

    /// <summary>The design carries a colonizing special.</summary>
    public static bool HasColonizer(Design? ship)
        => ship?.Specials.Any(c => c.Tech.Kind == ComponentKind.Colonizing) == true;

    /// <summary>A fleet holding a colony ship.</summary>
    public static bool IsColonyFleet(Fleet fleet) => fleet.Ships.Any(HasColonizer);

    /// <summary>The colony fleets that still hold ships.</summary>
    public static IEnumerable<Fleet> ColonyFleets(Player p)
        => p.Fleets.Where(f => IsColonyFleet(f) && f.Ships.Count > 0).ToList();

    /// <summary>
    /// Colony ships at the front of a shipyard queue plus the ships of every colony fleet.
    /// </summary>
    public static int ColonyShipCount(Player p)
    {
        // Only the front of each shipyard queue is checked, so a colony ship queued behind another
        // item is not counted.
        int count = p.Colonies.Count(c => c.FirstOfKind(ComponentKind.Shipyard) is { Queue: { Count: > 0 } queue }
            && HasColonizer(queue[0]));
        // Every ship in a colony fleet counts, other ships included, as long as one of its ships
        // colonizes.
        foreach (Fleet f in p.Fleets)
            if (IsColonyFleet(f))
                count += f.Ships.Count;
        return count;
    }

    /// <summary>At war with even one empire.</summary>
    public static bool AtWar(Game game, Player p)
        => game.Players.Any(o => o != p && p.Treaties[o.Index].Level() < NoPeace);

    /// <summary>
    /// A design's upkeep — its cost; a species with the reduced-upkeep flag pays 80 percent.
    /// </summary>
    public static double Upkeep(Player p, Design? design)
    {
        if (design is null) return 0;
        double k = design.Cost;
        // For example, a cost of 100 gives an upkeep of 80 for such a species.
        if (p.Species.Is(Species.Nomad)) k *= 0.8;
        return k;
    }

    /// <summary>A fleet of an empire we are at war with sits here.</summary>
    public static bool HostileHere(Player p, Star star)
        => star.Fleets.Any(f => f.Owner != p && p.Treaties[f.Owner.Index].Level() < NoPeace);

    /// <summary>
    /// One of the fleet's orders leads into a hostile system. A wormhole's far end counts
    /// in its place.
    /// </summary>
    public static bool Danger(Game game, Fleet fleet)
    {
        foreach (Order order in fleet.Orders)
        {
            // A wormhole without a partner counts as its own star. Targets other than wormholes,
            // planets and fleets give -1 and are skipped.
            int star = order.Target switch
            {
                Wormhole w => w.Partner?.Star ?? w.Star,
                Planet or Fleet => StarOf(game, order.Target),
                _ => -1,
            };
            if (star >= 0 && HostileHere(fleet.Owner, game.Universe.Stars[star])) return true;
        }
        return false;
    }

    /// <summary>
    /// The strength of friendly idle fleets already orbiting a planet, plus the planet's own
    /// colony strength when the colony is friendly.
    /// </summary>
    public static double FriendlyStrength(Game game, Player p, Planet planet)
    {
        // Friendly means ourselves or a treaty level of 4 or more. Levels 1 to 3 are neither
        // hostile nor counted here.
        bool Friendly(Player o) => o == p || p.Treaties[o.Index].Level() > Share;

        double strength = 0;
        Colony? colony = planet.Colony;
        if (colony is not null && Friendly(colony.Owner))
            strength = game.ColonyStrength(colony);

        // First throws when no star holds the planet.
        Star star = game.Universe.Stars.First(s => s.Planets.Contains(planet));
        // Only fleets without orders that orbit this very planet count. Other fleets at the same
        // star add nothing.
        foreach (Fleet f in star.Fleets)
            if (f.OrbitCenter == planet && f.Orders.Count == 0 && Friendly(f.Owner))
                strength = f.Strength + strength;
        return strength;
    }

    /// <summary>
    /// Send a fleet somewhere. Within its own star the order is simply given; otherwise a
    /// route is planned first. `false`: no route — or the route passes hostile space, and
    /// the fleet was stopped.
    /// </summary>
    public static bool SendSafely(Game game, Fleet fleet, ISpaceObject place, int star)
    {
        // Within the same star there is no route to plan and no danger check.
        if (fleet.Star == star)
        {
            game.GiveOrder(fleet, Order.To(place));
            return true;
        }
        if (!game.PlanRoute(fleet, star)) return false;
        game.GiveOrder(fleet, Order.To(place));
        // Danger is judged on the fleet's orders after the route was planned and the new order
        // given.
        if (!Danger(game, fleet)) return true;
        // Stop clears every order, so the planned route is dropped as well.
        Stop(game, fleet);       // too dangerous
        return false;
    }

    // -------------------------------------------------------------------------

    /// <summary>The star a space object is in.</summary>
    public static int StarOf(Game game, ISpaceObject place) => place switch
    {
        Fleet f => f.Star,
        Wormhole w => w.Star,
        StarCenter c => c.Star,
        _ => game.Universe.Stars.First(s => s.Planets.Contains((Planet)place)).Index,
    };

    /// <summary>Clear the orders and go back into orbit.</summary>
    public static void Stop(Game game, Fleet fleet)
    {
        game.ClearOrders(fleet);
        fleet.EnterOrbit(game.Random);
    }
}
