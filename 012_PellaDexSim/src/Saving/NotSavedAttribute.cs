namespace PellaDex.Sim.Saving;

/// <summary>
/// Marks a field that is not written to a saved game.
/// </summary>
[AttributeUsage(AttributeTargets.Field)]
public sealed class NotSavedAttribute : Attribute
{
}
