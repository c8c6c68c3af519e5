using PellaDex.Sim;
using PellaDex.Sim.Players;

namespace PellaDex.Ui;

/// <summary>A saved game as the client keeps it: the game itself plus where the player left each screen.</summary>
public sealed class SavedSession
{
    /// <summary>The game as saved.</summary>
    public required Game Game { get; init; }

    /// <summary>Current star of the user's map window.</summary>
    public int CurrentStar { get; init; }

    /// <summary>What the player had selected, if anything.</summary>
    public object? Selection { get; init; }

    public int BuildSortColumn { get; init; }

    public int LastDesignSlot { get; init; }

    public int ResearchField { get; init; }

    public bool ResearchShowsKnown { get; init; }

    public int ResearchSortColumn { get; init; }

    public bool FleetShowsYards { get; init; }

    public int FleetSortColumn { get; init; }

    public int ShipSortColumn { get; init; }

    public int DesignSortColumn { get; init; }

    public int YardSortColumn { get; init; }

    public int DomesticSortColumn { get; init; }

    /// <summary>The player the foreign affairs screen was showing, if any.</summary>
    public int? ForeignPlayer { get; init; }

    /// <summary>The ship design being worked on, if any.</summary>
    public Design? DesignInProgress { get; init; }

    public int DesignCategory { get; init; }

    public int DesignSlot { get; init; }

    public int DesignAvailableSort { get; init; }

    public int DesignFittedSort { get; init; }

    public bool CheatsOn { get; init; }

    /// <summary>
    /// Empty, not null, when the save sets nothing.
    /// </summary>
    public bool[] DomesticFilters { get; init; } = [];
}

/// <summary>The store saved games are kept in, by slot name.</summary>
public interface ISaveGames
{
    /// <summary>
    /// The slot names that Save, Load and Delete take.
    /// </summary>
    IReadOnlyList<string> Names();

    bool Save(string name, SavedSession session);

    /// <summary>The saved game in a slot; null when it cannot be read.</summary>
    SavedSession? Load(string name);

    void Delete(string name);

    /// <summary>The mods a save names; null when the store does not tell.</summary>
    IReadOnlyList<string>? ModsOf(string name) => null;
}
