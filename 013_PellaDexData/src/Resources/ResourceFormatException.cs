namespace PellaDex.Data.Resources;

/// <summary>A game data file, or a record in one, that is not laid out as its reader expects.</summary>
public sealed class ResourceFormatException(string message) : Exception(message);
