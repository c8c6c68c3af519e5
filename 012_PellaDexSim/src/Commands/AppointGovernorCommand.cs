namespace PellaDex.Sim.Commands;

/// <summary>Appoints an advisor to a role.</summary>
public sealed record AppointGovernorCommand(int Player, int Advisor, int Role) : Command(Player);
