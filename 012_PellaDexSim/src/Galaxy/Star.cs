using System.Collections.Generic;
using PellaDex.Sim.Players;

namespace PellaDex.Sim.Galaxy;

/// <summary>
/// A star: its position, type and name, its planets, wormholes and fleets, and each player's
/// sight of it.
/// </summary>
public sealed class Star(int index, int objectId, int x, int y, int type, string name)
{
	public int Index { get; } = index;
	public int ObjectId { get; } = objectId;
	public int X { get; } = x;
	public int Y { get; } = y;

	public int Type { get; } = type;

	public string Name { get; } = name;
	public List<Planet> Planets { get; } = [];
	public List<Wormhole> Wormholes { get; } = [];
	public List<Fleet> Fleets { get; } = [];

	private StarCenter? _center;
	/// <summary>
	/// Created on first use and kept, so every read returns the same instance.
	/// </summary>
	public StarCenter Center => _center ??= new(Index);

	public const int Unseen = 0;
	public const int Remembered = 1;
	public const int InView = 2;

	/// <summary>
	/// One entry per player, each Unseen, Remembered or InView.
	/// </summary>
	public int[] Sight { get; } = new int[16];
}

/// <summary>
/// The center of a star's system, at a fixed position.
/// </summary>
public sealed class StarCenter(int star) : ISpaceObject
{
	/// <summary>
	/// Every system's center sits at (220, 220), whatever the star's X and Y.
	/// </summary>
	public const int Position = 220;

	public int Star { get; } = star;
	public int X => Position;
	public int Y => Position;
}
