namespace PellaDex.Ui;

/// <summary>
/// What a screen asks the host for that only the host can answer: something
/// that replaces the session rather than mutating it, or that looks at the
/// filesystem or another machine. Everything else goes through
/// <c>GameSession.Send</c>.
/// </summary>
public sealed record HostRequest(
  HostRequestKind Kind, string? Movie = null, NewGameChoices? Choices = null, NetworkChoices? Network = null);
