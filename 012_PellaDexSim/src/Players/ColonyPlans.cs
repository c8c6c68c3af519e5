using PellaDex.Sim.Setup;

namespace PellaDex.Sim.Players;

/// <summary>Default colony plans: six orderings of the colony tech ids per player, held in
/// ten slots; the first balances all resources by cost and the rest put one favored
/// resource first, then order by cost.</summary>
internal static class ColonyPlans
{
    public const int Count = 6;

    // Resource preference on equal cost: construction, research, credits, population, espionage.
    private static readonly int[] _balancedRanks = [3, 1, 0, 4, 2];

    // Favored resource per plan; the first plan balances them all.
    private static readonly int[] _favored = [-1, 4, 3, 1, 2, 0];

    public static int[][] Build(GameTables tables, Player player)
    {
        // Only the first Count slots are filled; the remaining four stay null.
        var result = new int[Player.PlanSlots][];

        for (int plan = 0; plan < Count; plan++)
        {
            // The entries are rebuilt for each plan, so every sort starts from the table's order.
            // Otherwise ties would depend on the previous plan's sort.
            var entries = tables.OfKind(TypeKind.Colony)
                .Select(t => new Entry(Cost: TechLevels.BuildCost(t, player), Id: t.Id, Resource: t.Resource,
                    HasFlat: t.Flat.Any(f => f > 0)))
                .ToArray();

            Comparison<Entry> order = plan == 0 ? CompareBalanced
                : (a, b) => CompareFavoring(a, b, _favored[plan]);

            MsvcSort.Sort<Entry>(entries, order);

            result[plan] = entries.Select(e => e.Id).ToArray();
        }

        return result;
    }

    private static int CompareBalanced(Entry a, Entry b)
    {
        if (a.Cost != b.Cost)
        {
            return a.Cost < b.Cost ? -1 : 1;
        }

        if (a.Resource != b.Resource)
        {
            // The first rank that either resource matches decides the order. Resources not in the
            // list compare equal.
            foreach (int rank in _balancedRanks)
            {
                if (a.Resource == rank)
                {
                    return -1;
                }

                if (b.Resource == rank)
                {
                    return 1;
                }
            }

            return 0;
        }

        if (a.HasFlat && !b.HasFlat)
        {
            return -1;
        }

        return b.HasFlat && !a.HasFlat ? 1 : 0;
    }

    private static int CompareFavoring(Entry a, Entry b, int resource)
    {
        // The favored resource always sorts first, whatever the cost. Cost only orders entries
        // within the same group.
        if (a.Resource == resource && b.Resource != resource)
        {
            return -1;
        }

        if (b.Resource == resource && a.Resource != resource)
        {
            return 1;
        }

        if (a.Cost != b.Cost)
        {
            return a.Cost < b.Cost ? -1 : 1;
        }

        // No id tie-break, so equal entries keep whatever order the sort leaves them in.
        return 0;
    }

    private readonly record struct Entry(int Cost, int Id, int Resource, bool HasFlat);
}
