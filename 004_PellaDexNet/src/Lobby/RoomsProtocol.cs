namespace PellaDex.Net.Lobby;


/// <summary>
/// A member's pass for the relay: which member it is, and the token that proves it.
/// </summary>
public sealed record RelayTicket(int Member, string Token);

/// <summary>
/// One open table in a <c>Rooms</c> reply.
/// </summary>
public sealed record RoomInfo(int Id, string Name, string Host, int Players, int MaxPlayers, bool Locked, bool InGame, string Mods, RoomSettings Settings);

/// <summary>
/// One human at a table, as others see them on the roster.
/// <c>Mods</c> is this member's mod pack.
/// </summary>
public sealed record RoomMember(int Member, string Name, bool Ready, SeatChoice Choice)
{
  /// <summary>
  /// Starts empty. ModsMatch compares these strings exactly, so an empty pack matches only an empty
  /// host pack.
  /// </summary>
  public string Mods { get; init; } = "";
}

/// <summary>
/// A table in the lobby: its host and the members seated with it.
/// </summary>
internal sealed class Room(int id, string name, string password, int maxPlayers, LobbyMember host)
{
  public int Id { get; } = id;
  public string Name { get; } = name;
  public string Password { get; } = password;
  public int MaxPlayers { get; } = maxPlayers;
  public LobbyMember Host { get; } = host;
  /// <summary>
  /// The host is the first member, so Members.Count and the Players count in Info always include
  /// the host.
  /// </summary>
  public List<LobbyMember> Members { get; } = [host];

  /// <summary>True once the game at this table is running.</summary>
  public bool InGame { get; set; }

  /// <summary>
  /// A new table starts from the shared Default until the host replaces it.
  /// </summary>
  public RoomSettings Settings { get; set; } = RoomSettings.Default;

  /// <summary>
  /// Locked means any non-empty password. The Mods shown are the host's, since ModsMatch requires
  /// every member to carry them.
  /// </summary>
  public RoomInfo Info => new(Id, Name, Host.Name, Members.Count, MaxPlayers, Password.Length > 0, InGame, Host.Mods, Settings);

  /// <summary>
  /// Each call builds a new array. Later changes to Members do not reach a roster already handed
  /// out.
  /// </summary>
  public RoomMember[] Roster => [.. Members.Select(m => new RoomMember(m.Id, m.Name, m.Ready, m.Choice) { Mods = m.Mods })];

  /// <summary>Everyone here shares the host's mods: the gate that makes every name on the roster resolve the same way.</summary>
  public bool ModsMatch => Members.All(m => m.Mods == Host.Mods);
}

/// <summary>
/// Table setup, chosen by the host.
/// </summary>
public sealed record RoomSettings(int Stars, int Opponents, int Difficulty)
{
  /// <summary>Defaults: 30 stars, 2 opponents, difficulty 3.</summary>
  public static RoomSettings Default { get; } = new(30, 2, 3);
}

/// <summary>
/// What one human brings to a battle.
/// <c>Species</c>/<c>Flag</c>/<c>Color</c> pick stock entries; <c>Custom</c> is a player's own roster row, carried compressed.
/// </summary>
public sealed record SeatChoice(int Species, int Flag, int Color, byte[]? Custom = null)
{
  /// <summary>No choice made yet: every index is -1.</summary>
  public static SeatChoice Default { get; } = new(-1, -1, -1);

  /// <summary>
  /// Upper bound, in bytes, for a <c>Custom</c> roster row.
  /// </summary>
  public const int MaxCustom = 16 * 1024;
}
