/*
 * Keeps a player's group of ship designs together with its position, orbit, orders and mode, and
 * derives the group's speed, jump range and strength from its ships. Ships enter and leave through
 * AddShip and RemoveShip. Each of these sets the ship's back-reference, recomputes the stats
 * through UpdateStats and changes the owner's Upkeep by the same per-ship amount, so the two must
 * stay paired. Orbit state comes from EnterOrbit, RestoreOrbit or TakePlaceOf and is advanced by
 * OrbitStep, the only orbit method that recomputes X and Y. AddTo feeds the fleet's state into a
 * StateHash in a fixed order.
 */
namespace PellaDex.Sim.Players;
using PellaDex.Sim.Galaxy;

/// <summary>The harness of all the ships, with a mode and jump range</summary>
public sealed class Fleet(int objectId, string name, Player owner, int star) : ISpaceObject
{
    public const int MaxShips = 21;
    public const int OrbitRadius = 30;
    public const double OrbitRate = 50;
    /// <summary>
    /// These are sentinels for the minimum searches in UpdateStats. If the fleet has no ships they
    /// are never lowered, and UpdateStats then resets them to 0.
    /// </summary>
    const double NoSpeed = 9999;
    const int NoRange = 9999;

    public int ObjectId { get; } = objectId;
    public string Name { get; internal set; } = name;
    public Player Owner { get; } = owner;
    public int Star { get; internal set; } = star;
    public int X { get; private set; }
    public int Y { get; private set; }
    public ISpaceObject? OrbitCenter { get; private set; }
    public double OrbitAngle { get; internal set; }
    public double OrbitSpeed { get; private set; }
    /// <summary>Ships in the fleet</summary>
    public List<Design> Ships { get; } = [];
    public List<Order> Orders { get; } = [];
    public FleetMode Mode { get; internal set; }
    /// <summary>Engine-boost time left, in ticks</summary>
    public int BoostTicks { get; internal set; }
    public bool Retreating { get; internal set; }
    public bool InCombat { get; internal set; }  // set when a battle engaged this fleet on this stop
    public bool Intercepting { get; internal set; }  // drawn at an enemy fleet, waiting on the engagement itself
    public double Speed { get; private set; }
    public int JumpRange { get; private set; }
    public int JumpsUsed { get; private set; }
    public int Strength { get; private set; }

    /// <summary>
    /// Clamped so that a fleet which has used more jumps than its range reports 0 instead of a
    /// negative count.
    /// </summary>
    public int JumpsLeft => Math.Max(0, this.JumpRange - this.JumpsUsed);

    internal void MoveTo(int x, int y)
    { this.X = x; this.Y = y; }

    internal void EnterOrbit(GameRandom random, ISpaceObject? center = null)
    {
        // The orbit is drawn around the origin and only its angle and speed are kept. OrbitStep
        // later places the fleet on that circle around the actual center.
        var orbit = Galaxy.Orbit.Draw(random, 0, 0, OrbitRadius, OrbitRate);
        this.OrbitAngle = orbit.Angle;
        this.OrbitSpeed = orbit.Speed;
        this.OrbitCenter = center;
    }
    internal void RestoreOrbit(ISpaceObject center, double angle, double speed)
    {
        this.OrbitCenter = center;
        this.OrbitAngle = angle;
        this.OrbitSpeed = speed;
    }
    internal void TakePlaceOf(Fleet other)
    {
        // When the other fleet is orbiting, only its orbit is copied, so X and Y stay at their old
        // values until the next OrbitStep.
        if (other.OrbitCenter is { } center)
        {
            RestoreOrbit(center, other.OrbitAngle, other.OrbitSpeed);
            return;
        }
        MoveTo(other.X, other.Y);
    }
    internal void LeaveOrbit() => this.OrbitCenter = null;
    internal void OrbitStep()
    {
        if (this.OrbitCenter is not { } center) return;
        this.OrbitAngle = Galaxy.Orbit.Wrap(this.OrbitAngle + this.OrbitSpeed);
        var (x, y) = Galaxy.Orbit.Place(center.X, center.Y, OrbitRadius, this.OrbitAngle);
        this.X = x; this.Y = y;
    }

    /// <summary>Adds a ship at the front; a warrior race's ships start as veterans</summary>
    internal bool AddShip(Design ship, Func<int, TechInfo> techById)
    {
        // Refuses once MaxShips (21) ships are aboard, so Count reaches at most 21.
        if (this.Ships.Count > MaxShips - 1)
            return false;
        this.Ships.Insert(0, ship);
        ship.Fleet = this;
        // A Warrior owner's new ship gains experience in steps of 2 until it reaches level 2.
        if (this.Owner.Species.Is(Species.Warrior))
            while (ship.ExperienceLevel < 2)
                ship.AddExperience(2);
        UpdateStats(techById);
        // The Nomad factor in Upkeep applies here, so a ship costing 100 adds 80 for a Nomad
        // owner.
        this.Owner.Upkeep += Upkeep(ship);
        return true;
    }
    internal void RemoveShip(Design ship, Func<int, TechInfo> techById)
    {
        // A ship that is not in this fleet changes nothing, so the owner's upkeep is not reduced
        // for it.
        if (!this.Ships.Remove(ship))
            return;
        ship.Fleet = null;
        UpdateStats(techById);
        this.Owner.Upkeep -= Upkeep(ship);
    }

    // lets now compute the speed and jump range variables for the fleet, where we have just one jump range for
    // entire fleet ( the minimum from the ship in the fleet )
    internal void UpdateStats(Func<int, TechInfo> techById)
    {
        // Example: drive ranges of 4 and 6, with 1 and 3 jumps since supply, give JumpRange 4,
        // JumpsUsed 3 and JumpsLeft 1.
        this.Speed = NoSpeed;
        this.Strength = 0;
        this.JumpRange = NoRange;
        this.JumpsUsed = 0;
        foreach (var ship in this.Ships)
        {
            this.Strength += ship.Strength(techById);
            var speed = ship.CombatSpeed();
            if (!(this.Speed <= speed))
                this.Speed = speed;
            this.JumpRange = Math.Min(this.JumpRange, ship.DriveRange()); // min drive_range for fleet
            this.JumpsUsed = Math.Max(this.JumpsUsed, ship.JumpsSinceSupply);
        }

        if (this.Speed == NoSpeed)
            this.Speed = 0;
        if (this.JumpRange == NoRange)
            this.JumpRange = 0;
    }

    /// <summary>A nomad's fleet eats a fifth less</summary>
    double Upkeep(Design ship) => ship.Cost * (this.Owner.Species.Is(Species.Nomad) ? 0.8 : 1);

    public void AddTo(StateHash hash)
    {
        // The orbit center is hashed only as a present-or-absent flag, and each order only as its
        // resolved position.
        hash.Add(this.ObjectId).Add(this.Name).Add(this.Star).Add(this.X).Add(this.Y).Add(this.OrbitAngle).Add(this.OrbitSpeed);
        hash.Add(this.OrbitCenter is not null ? 1 : 0).Add((int)this.Mode).Add(this.BoostTicks).Add(this.Retreating ? 1 : 0).Add(this.InCombat ? 1 : 0).Add(this.Intercepting ? 1 : 0);
        hash.Add(this.Speed).Add(this.JumpRange).Add(this.JumpsUsed).Add(this.Strength);
        hash.Add(this.Orders.Count);
        foreach (var order in this.Orders)
        { var (ox, oy) = order.Position; hash.Add(ox).Add(oy); }
        // The count is hashed before the ship entries so that ship lists of different lengths hash
        // differently.
        hash.Add(this.Ships.Count);
        foreach (var ship in this.Ships) ship.AddTo(hash);
    }
}
