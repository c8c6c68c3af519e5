namespace PellaDex.Sim.Players;

/// <summary>One of the five research projects a player is running at once, with how far along it is.</summary>
public sealed class ResearchSlot
{
    public const int None = -1;

    public int Tech { get; internal set; } = None;
    public int Cost { get; internal set; }
    public int Progress { get; internal set; }
    public double Fraction { get; internal set; }

    /// <summary>
    /// A cleared slot counts as done, since its cost and progress are both 0.
    /// </summary>
    public bool Done => this.Cost <= this.Progress;

    /// <summary>
    /// Returns the slot to the same state as a new one.
    /// </summary>
    internal void Clear() { this.Tech = None; this.Cost = 0; this.Progress = 0; this.Fraction = 0; }

    public void AddTo(StateHash hash) => hash.Add(this.Tech).Add(this.Cost).Add(this.Progress).Add(this.Fraction);
}
