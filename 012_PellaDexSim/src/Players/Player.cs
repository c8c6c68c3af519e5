namespace PellaDex.Sim.Players;

/// <summary>One civilization: its tech, money, designs, colonies, fleets, and how it stands with others</summary>
public sealed class Player(int index, bool isAi, string name, int flag, int fleetColor, Species species)
{
    public int Index { get; } = index;
    public bool IsAi { get; } = isAi;
    public string Name { get; } = name;
    public int Flag { get; } = flag;
    public int FleetColor { get; } = fleetColor;
    public Species Species { get; } = species;

    public List<Advisor> Advisors { get; } = [];
    public List<SpyMission> Missions { get; } = [];
    public List<TradePackage> Packages { get; } = [];
    /// <summary>
    /// Every player slot starts at 30 patience.
    /// </summary>
    public double[] Patience { get; } = [.. Enumerable.Repeat(30.0, MaxPlayers)];

    /// <summary>
    /// Starts at the same value as StartingMoney; keep the two in step.
    /// </summary>
    public double Money { get; internal set; } = 5000;
    /// <summary>
    /// One starting allocation of 20 for each of the five research slots.
    /// </summary>
    public int[] Research { get; } = [20, 20, 20, 20, 20];
    public SortedSet<int> KnownTechs { get; } = [];
    public int BestArmor { get; internal set; }
    public Design[] Designs { get; } = new Design[DesignSlots]; // null when a slot is free
    public int[] Relations { get; } = new int[MaxPlayers];
    public double[] RelationScores { get; } = new double[MaxPlayers];
    /// <summary>
    /// These stay -1 until a home is assigned.
    /// </summary>
    public int HomeStar { get; internal set; } = -1;
    public int HomePlanetSlot { get; internal set; } = -1;
    public List<Colony> Colonies { get; } = [];
    public List<Fleet> Fleets { get; } = [];
    public Design? Draft { get; internal set; }  // TempDesign: the one under way, in no slot yet
    public int DraftNumber { get; internal set; }  // TempDesignNumber: its running lot number, which a slot then takes as its own version
    internal int FleetCounter { get; set; }
    public int ResearchTotal { get; internal set; }
    public int[] DesignCounters { get; } = new int[6];  // DTindex: how many of each hull an empire has laid down, to name and number them by
    public double Upkeep { get; internal set; }
    /// <summary>Where the drain on this month's outgo comes from, summed over every ship and structure</summary>
    public double[] StructureUpkeep { get; } = new double[3];
    public double[] ImprovementUpkeep { get; } = new double[5];
    /// <summary>
    /// Each of the three spending levels starts at 100.
    /// </summary>
    public double[] Spending { get; } = [100, 100, 100];
    public double ResearchPoints { get; internal set; }  // research_points: banked across months, like the money
    public double EspionagePoints { get; internal set; }  // glob[349]: the espionage points one month's spending earns
    public double Income { get; internal set; }  // trade_pts: this tick's
    public double Caution { get; internal set; } = 1.1;
    public double Support { get; internal set; } = 100;
    public double Funding { get; internal set; }  // made available, for the gauge

    /// <summary>Trade ramp per player</summary>
    public double[] TradeRamp { get; } = new double[MaxPlayers];
    public double[] TradeReceipts { get; } = new double[MaxPlayers];  // the running mean the ramp is reset from
    /// <summary>The ramp's twin for beakers: raise our spending on science and a partner's trade falls back against what they know their own science is worth</summary>
    public double[] ResearchRamp { get; } = new double[MaxPlayers];
    public double[] ResearchReceipts { get; } = new double[MaxPlayers];

    public EmpireHistory History { get; } = new();
    public ResearchSlot[] ResearchSlots { get; } =
        [new(), new(), new(), new(), new()];
    /// <summary>Beakers put toward a tech but not finished, carried across sessions so a finished save carries nothing</summary>
    public Dictionary<int, int> SavedProgress { get; } = [];
    /// <summary>TechsKnown: recounted after research and whenever a save is checked</summary>
    public int KnownCount { get; internal set; }
    /// <summary>EOT always sets ChooseResearch: the chosen job is finished and Pax picks the next</summary>
    public bool AutoResearch { get; internal set; } = true;

    public bool Knows(int tech) => tech switch
    {
        -1 => false,                       // UNKNOWN: no research
        0 => true,                         // NONE: anyone is assumed to know a tech of 0
        _ => KnownTechs.Contains(tech),
    };

    public const int MaxPlayers = 16;
    public const int DesignSlots = 100;
    public const double StartingMoney = 5000;
    public const int PlanSlots = 10;

    /// <summary>
    /// Slots stay null until a plan is stored; the hash skips null plans.
    /// </summary>
    public int[][] Plans { get; internal set; } = new int[PlanSlots][];
    public string[] PlanNames { get; } = new string[PlanSlots];
    public bool Eliminated { get; internal set; }
    public Treaty[] Treaties { get; } = [.. Enumerable.Range(0, MaxPlayers).Select(_ => new Treaty())];

    public void AddTo(StateHash hash)
    {
        // The order of everything added here is fixed; any reordering changes every hash.
        hash.Add(this.Index).Add(this.IsAi ? 1 : 0).Add(this.Eliminated ? 1 : 0).Add(this.Name).Add(this.Flag).Add(this.FleetColor).Add(this.Species.RaceId);
        foreach (var advisor in this.Advisors) advisor.AddTo(hash);
        hash.Add(this.Money).Add(this.BestArmor);
        foreach (var r in this.Research) hash.Add(r);
        hash.Add(this.KnownTechs.Count);
        foreach (var t in this.KnownTechs) hash.Add(t);
        hash.Add(this.Caution).Add(this.ResearchTotal).Add(this.Upkeep).Add(this.ResearchPoints).Add(this.EspionagePoints).Add(this.Income).Add(this.Support).Add(this.Funding);
        // The seven arrays have fixed lengths and are hashed back to back in this order.
        foreach (var value in this.StructureUpkeep.Concat(this.ImprovementUpkeep).Concat(this.Spending).Concat(this.TradeRamp).Concat(this.TradeReceipts).Concat(this.ResearchRamp).Concat(this.ResearchReceipts)) hash.Add(value);
        hash.Add(this.KnownCount).Add(this.AutoResearch ? 1 : 0);
        this.History.AddTo(hash);
        foreach (var slot in this.ResearchSlots) slot.AddTo(hash);
        hash.Add(this.Missions.Count); foreach (var mission in this.Missions) mission.AddTo(hash);
        hash.Add(this.Packages.Count); foreach (var package in this.Packages) package.AddTo(hash);
        foreach (var p in this.Patience) hash.Add(p);
        foreach (var plan in this.Plans.OfType<int[]>()) foreach (var slot in plan) hash.Add(slot);
        foreach (var count in this.DesignCounters) hash.Add(count);
        // Only occupied slots are hashed, each with its index, so moving a design to another slot
        // changes the hash.
        for (var i = 0; i < DesignSlots; i++) if (this.Designs[i] is { } d) { hash.Add(i); d.AddTo(hash); }
        // Every player slot is hashed, including those with no player in them.
        for (var i = 0; i < MaxPlayers; i++)  // relations and treaties, which several decisions read
        { hash.Add(this.Relations[i]).Add(this.RelationScores[i]); this.Treaties[i].AddTo(hash); }
        hash.Add(this.HomeStar).Add(this.HomePlanetSlot);
        foreach (var colony in this.Colonies) colony.AddTo(hash);
        foreach (var fleet in this.Fleets) fleet.AddTo(hash);
    }
}
