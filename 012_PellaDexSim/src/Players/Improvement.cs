namespace PellaDex.Sim.Players;

/// <summary>A pending building or wonder, built a bit at a time</summary>
public sealed class Improvement(TechInfo tech)
{
    public TechInfo Tech { get; } = tech;
    public double Built { get; internal set; }
    public double Total { get; } = tech.HitPoints;
    /// <summary>
    /// For example, 50 built of 200 gives 25.
    /// </summary>
    public double Percent => this.Built / this.Total * 100;
    public bool Complete => this.Percent >= 100;
}
