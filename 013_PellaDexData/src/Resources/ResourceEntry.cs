namespace PellaDex.Data.Resources;

/// <summary>One entry in a resource container's index: the identifier it is known by, and
/// where its bytes lie within the container.</summary>
public readonly record struct ResourceEntry(int Id, int Offset, int Length);
