namespace PellaDex.Ui;

/// <summary>One installed modification.</summary>
public sealed record ModListing(string Id, string Name, string Version, string Description);
