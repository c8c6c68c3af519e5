namespace PellaDex.Sim.Players;

/// <summary>
/// A tech structure (ship, building, troop carrier or governor), possibly a stack of
/// identical ones. Under work when built.
/// </summary>
public sealed class Structure
{
    public const int MaxCount = 5;

    public Structure(TechInfo tech, Colony colony)
    {
        Tech = tech;
        Colony = colony;
        Count = 1;
        // Starts just above zero because zero hit points marks the structure as destroyed.
        HitPoints = 1e-8;
        SubsystemDamage = new double[3];
        // Reload and VolleyLeft are indexed by weapon slot: slots 0 and 1 are WeaponTechs, and
        // slot 2 is SecondEnergyTech.
        Reload = new int[3];
        VolleyLeft = new int[3];
        WeaponTechs = new TechInfo[2];
        FighterTechs = new TechInfo[3];
        Queue = new List<Design>();
    }

    /// <summary>The structure's tech.</summary>
    public TechInfo Tech { get; internal set; }

    /// <summary>The colony it is at.</summary>
    public Colony Colony { get; }

    /// <summary>How many in this stack (1..5).</summary>
    public int Count { get; internal set; }

    /// <summary>Total hit points across the stack; zero is destroyed.</summary>
    public double HitPoints { get; internal set; }

    /// <summary>Maximum hit points.</summary>
    public double MaxHitPoints => Count * Tech.HitPoints;

    /// <summary>True if still being built.</summary>
    public bool UnderWork { get; internal set; }

    /// <summary>Damage taken by each of the three subsystems.</summary>
    public double[] SubsystemDamage { get; }

    /// <summary>Points the shield has absorbed this battle.</summary>
    public double ShieldAbsorbed { get; internal set; }

    /// <summary>Mines laid down.</summary>
    public int MinesDeployed { get; internal set; }

    internal int[] Reload { get; }
    internal int[] VolleyLeft { get; }

    internal void ResetForBattle()
    {
        ShieldAbsorbed = 0;
        Array.Clear(SubsystemDamage);
        Array.Clear(Reload);
        // Every slot starts the battle with Count volleys, slot 2 included, though TakeVolley
        // later refills slot 2 to three times that.
        Array.Fill(VolleyLeft, Count);
    }

    /// <summary>
    /// Any slot of 2 or more reads SecondEnergyTech.
    /// </summary>
    internal TechInfo? WeaponInSlot(int slot) => slot < 2 ? WeaponTechs[slot] : SecondEnergyTech;

    /// <summary>Fires one weapon from the slot's volley budget.</summary>
    internal void TakeVolley(int slot)
    {
        TechInfo? weapon = WeaponInSlot(slot);
        // An empty slot leaves its budget and reload untouched.
        if (weapon is null)
        {
            return;
        }

        // An exhausted budget refills instead of firing and waits half the weapon's reload,
        // shifted down: a reload of 5 gives 2. With Count 2, slot 0 fires on two calls and the
        // third call refills.
        if (VolleyLeft[slot] < 1)
        {
            // A stack of 2 gets 6 volleys in slot 2 and 2 in each other slot.
            VolleyLeft[slot] = slot == 2 ? Count * 3 : Count;
            Reload[slot] = weapon.Reload >> 1;
        }
        else
        {
            Reload[slot] = 0;
            VolleyLeft[slot]--;
        }
    }

    /// <summary>The ship's shield tech, if any.</summary>
    public TechInfo? ShieldTech { get; internal set; }

    /// <summary>The ship's ECM tech, if any.</summary>
    public TechInfo? EcmTech { get; internal set; }

    /// <summary>The ship's sensor tech, if any.</summary>
    public TechInfo? SensorTech { get; internal set; }

    /// <summary>The ship's second item-energy weapon tech, if any.</summary>
    public TechInfo? SecondEnergyTech { get; internal set; }

    /// <summary>The ship's weapon techs in each slot (null = empty).</summary>
    public TechInfo?[] WeaponTechs { get; }

    /// <summary>The ship's fighter techs in each slot (null = empty).</summary>
    public TechInfo?[] FighterTechs { get; }

    /// <summary>Build queue if this is a starbase: everything not yet delivered.</summary>
    public List<Design> Queue { get; }

    /// <summary>Production points put into the current item.</summary>
    public double Progress { get; internal set; }

    /// <summary>Cost of the current item.</summary>
    public double Total { get; internal set; }

    /// <summary>Remaining hit points as a percent of the maximum.</summary>
    public double Percent => HitPoints / MaxHitPoints * 100;

    /// <summary>Folds the structure into a determinism hash.</summary>
    public void AddTo(StateHash hash)
    {
        // Always nine entries in a fixed order, with empty slots as 0, so each position always
        // hashes the same slot.
        List<TechInfo?> all = [ShieldTech, EcmTech, SensorTech, SecondEnergyTech];
        all.AddRange(WeaponTechs);
        all.AddRange(FighterTechs);
        foreach (TechInfo? tech in all.ToArray())
        {
            hash.Add(tech?.Id ?? 0);
        }

        hash.Add(ShieldAbsorbed).Add(MinesDeployed);

        // The queue length goes in ahead of its items, so where the queue ends in the hash stream
        // depends on that length.
        hash.Add(Tech.Id).Add(Count).Add(HitPoints).Add(UnderWork ? 1 : 0).Add(Progress).Add(Total)
            .Add(Queue.Count);
        foreach (Design design in Queue)
        {
            design.AddTo(hash);
        }

        // Changing the order of any of these additions changes the hash.
        foreach (double damage in SubsystemDamage)
        {
            hash.Add(damage);
        }
    }
}
