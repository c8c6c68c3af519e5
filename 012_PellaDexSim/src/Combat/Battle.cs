using PellaDex.Sim.Galaxy;

namespace PellaDex.Sim.Combat;

/// <summary>
/// One battle at a star: the per-player object lists and the occupancy grid of 20-pixel cells.
/// </summary>
public sealed class Battle
{
    /// <summary>The number of player slots every per-player table has.</summary>
    public const int Players = 16;

    /// <summary>The highest cell index along each side of the grid.</summary>
    public const int GridSize = 180;

    /// <summary>The size in pixels of one grid cell.</summary>
    public const int CellSize = 20;

    public int Star { get; }

    public Commander[] Commanders { get; } = new Commander[Players];

    public List<BattleShip>[] Ships { get; } = new List<BattleShip>[Players];

    public List<Orbital>[] Orbitals { get; } = new List<Orbital>[Players];

    public List<Shot>[] Shots { get; } = new List<Shot>[Players];

    public List<Shot>[] Missiles { get; } = new List<Shot>[Players];

    public List<Fighter>[] Fighters { get; } = new List<Fighter>[Players];

    public List<Mine>[] Mines { get; } = new List<Mine>[Players];

    public List<BattleShip> Graveyard { get; } = new();

    public int Bands { get; internal set; } = -1;

    public List<PlanetBlock> Blocks { get; } = new();

    public List<Effect> OrbitalEffects { get; } = new();

    public List<Effect> ShipEffects { get; } = new();

    /// <summary>
    /// 0 means free, -1 means covered by a footprint, and any other value is an id stored at a
    /// footprint's corner. An id of 0 or -1 would make its corner look free or merely covered.
    /// </summary>
    internal int[] Grid { get; } = new int[(GridSize + 1) * (GridSize + 1)];

    public Battle(int star)
    {
        Star = star;
        // Every player slot gets its own empty list, so any of the 16 can be indexed without a
        // null check. Commanders are not filled here and stay null until assigned.
        for (var i = 0; i < Players; i++)
        {
            Ships[i] = new();
            Orbitals[i] = new();
            Shots[i] = new();
            Missiles[i] = new();
            Fighters[i] = new();
            Mines[i] = new();
        }
    }

    // ---------------------------------------------- per-battle scratch fields
    internal int LiveShots { get; set; }

    public Planet? Planet { get; internal set; }

    public int Humans { get; internal set; }

    public int Steps { get; internal set; }

    public int Id { get; internal set; }

    public int SubStep { get; internal set; }

    public int LastHit { get; internal set; }

    public int LastShot { get; internal set; }

    public bool AutoEngaged { get; internal set; }

    internal bool MarkerOrbits { get; set; }

    public (int, int)? Marker { get; internal set; }

    // --------------------------------------------------------------- grid

    /// <summary>
    /// The cells a square of half size covers, from (x - s, y - s) to (x + s, y + s) inclusive,
    /// clamped to 0 to <see cref="GridSize"/>. An edge that reaches less than half a cell into a
    /// cell is pulled back so that cell is not counted.
    /// </summary>
    internal static (int X0, int Y0, int X1, int Y1) Footprint(int x, int y, int half)
    {
        var x0 = x - half;
        var y0 = y - half;
        var x1 = x + half;
        var y1 = y + half;
        // Edges more than half a cell into a cell are pushed in by 10 so partly covered cells drop
        // out. For x = 50 and half = 15: x0 = 35 becomes 45 (cell 2), and x1 = 65 becomes 55 (cell
        // 2), so one column is used instead of cells 1 to 3. A negative edge keeps a negative
        // remainder, so it is never pushed in, and the clamp brings it to 0.
        if (x0 % CellSize > 9)
        {
            x0 += 10;
        }

        if (y0 % CellSize > 9)
        {
            y0 += 10;
        }

        if (x1 % CellSize < 11)
        {
            x1 -= 10;
        }

        if (y1 % CellSize < 11)
        {
            y1 -= 10;
        }

        return (Math.Clamp(x0 / CellSize, 0, GridSize), Math.Clamp(y0 / CellSize, 0, GridSize),
            Math.Clamp(x1 / CellSize, 0, GridSize), Math.Clamp(y1 / CellSize, 0, GridSize));
    }

    /// <summary>
    /// Fill every cell of the footprint with -1 and put the id in the corner
    /// cell it starts at, so <see cref="Cell"/> answers with one read.
    /// </summary>
    internal void MarkFootprint(int x, int y, int half, int id)
    {
        var (x0, y0, x1, y1) = Footprint(x, y, half);
        Fill(x0, y0, x1, y1, -1);
        // This must come after Fill, which would otherwise overwrite the id with -1.
        Grid[x0 * (GridSize + 1) + y0] = id;
    }

    /// <summary>Clear a footprint to 0.</summary>
    internal void ClearFootprint(int x, int y, int half)
    {
        var (x0, y0, x1, y1) = Footprint(x, y, half);
        Fill(x0, y0, x1, y1, 0);
    }

    /// <summary>How many footprint cells are currently not 0.</summary>
    internal int Taken(int x, int y, int half)
    {
        var (x0, y0, x1, y1) = Footprint(x, y, half);
        var count = 0;
        for (var cx = x0; cx <= x1; cx++)
        {
            for (var cy = y0; cy <= y1; cy++)
            {
                // Covered cells (-1) and corner ids count the same here.
                if (Grid[cx * (GridSize + 1) + cy] != 0)
                {
                    count++;
                }
            }
        }

        return count;
    }

    private void Fill(int x0, int y0, int x1, int y1, int value)
    {
        for (var x = x0; x <= x1; x++)
        {
            for (var y = y0; y <= y1; y++)
            {
                Grid[x * (GridSize + 1) + y] = value;
            }
        }
    }

    /// <summary>Cell(x, y): the index is x * (GridSize + 1) + y.</summary>
    public int Cell(int cx, int cy) => Grid[cx * (GridSize + 1) + cy];

    /// <summary>An index out of range counts as free.</summary>
    internal bool Free(int cx, int cy)
    {
        var i = cx * (GridSize + 1) + cy;
        return i < 0 || i >= Grid.Length || Grid[i] == 0;
    }

    // ------------------------------------------------------- combat planet

    public CombatPlanet? PlanetObject { get; internal set; }
}
