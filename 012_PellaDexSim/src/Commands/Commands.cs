namespace PellaDex.Sim.Commands;

/// <summary>Consume a free observe tick to raise the observation level on a galaxy item.</summary>
public sealed record ObserveCommand(int Player) : Command(Player);

/// <summary>Queue a tech's effects for orbital delivery on one chosen planet.</summary>
public sealed record OrbitalCommand(int Player, int Planet, int Tech) : Command(Player);

/// <summary>Add a batch of ships from a design-list slot at a planet.</summary>
public sealed record OrderShipsCommand(int Player, int Planet, int DesignSlot, int Count) : Command(Player);

/// <summary>Upgrade an owned ship to a held design slot (Refit).</summary>
public sealed record RefitCommand(int Player, int Ship, int DesignSlot) : Command(Player);

/// <summary>Set a player's planet name for a plan slot.</summary>
public sealed record RenamePlanCommand(int Player, int Slot, string Name) : Command(Player);

/// <summary>Set the current research target to a tech in a field.</summary>
public sealed record ResearchCommand(int Player, int Tech, int Field) : Command(Player);

/// <summary>Save a new ship design.</summary>
public sealed record SaveDesignCommand(int Player, DesignSpec Design) : Command(Player);

/// <summary>Scrap one owned ship.</summary>
public sealed record ScrapShipCommand(int Player, int Ship) : Command(Player);

/// <summary>Scrap one planet structure.</summary>
public sealed record ScrapStructureCommand(int Player, int Planet, int Kind) : Command(Player);
