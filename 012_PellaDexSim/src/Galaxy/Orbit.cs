using PellaDex.Sim.Numerics;

namespace PellaDex.Sim.Galaxy;

/// <summary>
/// The motion state of an object moving on a circle around a center. Each <see cref="Step"/>
/// advances the angle by the speed, wraps it into [0, 360) and publishes the x and y coordinates
/// the step lands on.
/// </summary>
public sealed class Orbit(int centerX, int centerY, int radius, double angle, double speed)
{
	public int CenterX { get; } = centerX;
	public int CenterY { get; } = centerY;
	public int Radius { get; } = radius;
	public double Angle { get; private set; } = angle;
	public double Speed { get; } = speed;
	public int X { get; private set; }
	public int Y { get; private set; }

	/// <summary>
	/// Sets the position without stepping. Until a Step or restore, X and Y are 0.
	/// </summary>
	internal void RestorePosition(int x, int y) { X = x; Y = y; }

	/// <summary>
	/// A random starting angle in tenths of a degree, and the rate divided by the radius as the
	/// speed, reversed in 30 draws out of 100.
	/// </summary>
	public static Orbit Draw(GameRandom random, int centerX, int centerY, int radius, double rate)
	{
		// Times 0.1 turns the draw into degrees: 1234 gives about 123.4.
		var angle = random.Next(3600) * 0.1;
		// Wider orbits turn fewer degrees per step: rate 10 at radius 50 gives 0.2.
		var speed = rate / radius;
		if (random.Next(100) < 30) speed = -speed;
		return new(centerX, centerY, radius, angle, speed);
	}

	public void Step()
	{
		// Wrapped first, so Place always sees an angle in [0, 360).
		Angle = Wrap(Angle + Speed);
		(X, Y) = Place(CenterX, CenterY, Radius, Angle);
	}

	public static double Wrap(double angle)
	{
		while (angle >= 360.0) angle -= 360.0;
		while (angle < 0.0) angle += 360.0;
		return angle;
	}

	/// <summary>The center plus the cosine and sine of the angle times the radius, each through <see cref="X87.ToInt"/>.</summary>
	public static (int X, int Y) Place(int centerX, int centerY, int radius, double angle)
	{
		var rad = X87.DegreesToRadians(angle);
		// The center is added before ToInt, so the whole coordinate is truncated: 100 + 12.7 gives
		// 112.
		return (X87.ToInt(centerX + X87.CosTimes(rad, radius)), X87.ToInt(centerY + X87.SinTimes(rad, radius)));
	}
}
