namespace PellaDex.Sim.Galaxy;

/// <summary>
/// The per-game object id counter: every object created takes the next id, so ids only increase.
/// </summary>
public sealed class ObjectIds
{
	public int Next { get; private set; }
	internal void Restore(int next) => Next = next;
	/// <summary>
	/// Returns the current value, then increments it: the first id is 0 unless restored.
	/// </summary>
	public int Take() => Next++;
}
