using System.Collections.Generic;
using PellaDex.Sim.Players;

namespace PellaDex.Sim.Galaxy;

/// <summary>A satellite's orbit: radius, starting angle and speed.</summary>
public sealed record Satellite(int Radius, double Angle, double Speed);

/// <summary>
/// A planet, asteroid or gas giant, with its orbit and satellites; a colonized planet also
/// carries its <see cref="Colony"/> and owner.
/// </summary>
public sealed class Planet(
	int objectId,
	int animationFrame,
	IReadOnlyList<Satellite> satellites) : ISpaceObject
{
	public int Slot { get; internal set; }
	public int Temperature { get; internal set; }
	public int Type { get; internal set; }
	public int Size { get; internal set; }
	public int Rating { get; internal set; }
	public int Moons { get; internal set; }
	public int Class { get; internal set; }

	public int Kind { get; internal set; }
	/// <summary>
	/// The values of Breathing.
	/// </summary>
	public const int BreathingLike = 0;
	public const int BreathingAll = 1;
	public const int BreathingNone = 2;
	public const int BreathingAnaerobic = 3;

	public int Breathing { get; internal set; }

	public double Score { get; internal set; }

	public string Name { get; internal set; } = "";
	public int ObjectId { get; } = objectId;
	public int AnimationFrame { get; } = animationFrame;
	/// <summary>
	/// A placeholder at the origin with zero radius and speed; X and Y stay 0 until a real orbit is
	/// set and stepped.
	/// </summary>
	public Orbit Orbit { get; internal set; } = new(0, 0, 0, 0.0, 0.0);
	/// <summary>
	/// The position comes from Orbit, so replacing Orbit moves the planet.
	/// </summary>
	public int X => Orbit.X;
	public int Y => Orbit.Y;
	public IReadOnlyList<Satellite> Satellites { get; } = satellites;
	public bool InCombat { get; internal set; }
	/// <summary>
	/// Both are null on a planet without a colony.
	/// </summary>
	public Colony? Colony { get; internal set; }
	public Player? Owner { get; internal set; }
}
