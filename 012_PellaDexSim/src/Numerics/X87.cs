namespace PellaDex.Sim.Numerics;

/// <summary>
/// Angle arithmetic in software, computed in about 106 significant bits and rounded to the x87's
/// 64-bit significand where the game's results pass through it.
/// </summary>
public static class X87
{
	/// <summary>The game's pi, to six decimal places.</summary>
	public const double GamePi = 3.141593;

	/// <summary>1/180, the nearest double.</summary>
	public const double InverseOf180 = 0.005555555555555556;

	/// <summary>1/<see cref="GamePi"/>.</summary>
	public const double InverseOfGamePi = 0.3183098510851024;

	/// <summary>The third part of pi/2 after <see cref="_halfPi"/>.</summary>
	private const double HalfPiTail = -1.4973849048591698E-33;

	/// <summary>pi/2 as a double-double; with <see cref="HalfPiTail"/>, the reduction constant of
	/// <see cref="SinCos"/>.</summary>
	private static readonly DoubleDouble _halfPi = new(1.5707963267948966, 6.123233995736766e-17);

	/// <summary>
	/// 27 matches the highest power that SeriesSinCos uses.
	/// </summary>
	private static readonly DoubleDouble[] _inverseFactorial = BuildInverseFactorials(27);

	/// <remarks>
	/// Degrees times <see cref="GamePi"/>, then times <see cref="InverseOf180"/>, each product rounded
	/// to double.
	/// </remarks>
	public static double DegreesToRadians(double degrees) => degrees * GamePi * InverseOf180;

	/// <summary>
	/// cos(<paramref name="rad"/>) * <paramref name="m"/>, the cosine rounded to 64 bits first.
	/// </summary>
	public static double CosTimes(double rad, double m) => Multiply(RoundTo64Bits(SinCos(rad).Cos), m);

	/// <summary>sin(<paramref name="rad"/>) * <paramref name="m"/>, the sine rounded to 64 bits first.</summary>
	public static double SinTimes(double rad, double m) => Multiply(RoundTo64Bits(SinCos(rad).Sin), m);

	/// <summary>
	/// The angle of the vector (<paramref name="dx"/>, <paramref name="dy"/>), in degrees within
	/// [0, 360); the atan2 is rounded to 64 bits first.
	/// </summary>
	public static double DirectionDegrees(int dx, int dy)
	{
		// Along the axes the exact angle is returned and atan2 is skipped; (0, 0) gives 0.
		if (dy == 0) return dx < 0 ? 180.0 : 0.0;
		if (dx == 0) return dy < 0 ? 270.0 : 90.0;
		// Multiplying by 180 comes before the multiplication by 1/GamePi, each step rounded, in
		// that order.
		var degrees = Multiply(RoundTo64Bits(Atan2(dy, dx)), 180.0) * InverseOfGamePi;
		return degrees < 0.0 ? degrees + 360.0 : degrees;
	}

	/// <inheritdoc cref="DirectionDegrees(int, int)"/>
	public static double DirectionDegrees(double dx, double dy)
	{
		// Here -0.0 counts as nonnegative, so dx = -0.0 with dy = 0 gives 0, not 180.
		if (dy == 0.0) return dx >= 0.0 ? 0.0 : 180.0;
		if (dx == 0.0) return dy >= 0.0 ? 90.0 : 270.0;
		var degrees = Multiply(RoundTo64Bits(Atan2(dy, dx)), 180.0) * InverseOfGamePi;
		return degrees < 0.0 ? degrees + 360.0 : degrees;
	}

	/// <summary>
	/// Converts to int by truncation, after taking one off a negative value.
	/// </summary>
	public static int ToInt(this double v) => (int)(v - (v < 0.0 ? 1.0 : 0.0));

	/// <summary>
	/// Rounds <paramref name="v"/> to a 64-bit significand, half to even, as the x87's extended
	/// register holds it.
	/// </summary>
	internal static DoubleDouble RoundTo64Bits(DoubleDouble v)
	{
		// Zero has no exponent to round against and is kept as it is.
		if (v.Hi == 0.0) return v;
		var e = Math.ILogB(v.Hi);
		// A power-of-two Hi with Lo of the other sign puts the sum just below 2^e. Take Hi = 1 and
		// Lo = -2^-70: the sum lies in [0.5, 1), so the unit is 2^-64, not 2^-63.
		if (Math.ScaleB(1.0, e) == Math.Abs(v.Hi) && v.Lo != 0.0 && Math.Sign(v.Lo) != Math.Sign(v.Hi)) e--;
		// The unit in the last place of a 64-bit significand whose top bit is 2^e.
		var scale = Math.ScaleB(1.0, e - 63);
		// Hi is a multiple of 2^(e-52), an even multiple of the unit, so rounding Lo alone to even
		// multiples also rounds the sum half to even.
		var delta = Math.Round(v.Lo / scale, MidpointRounding.ToEven) * scale;
		var (hi, lo) = DoubleDouble.TwoSum(v.Hi, delta);
		return new(hi, lo);
	}

	/// <summary>
	/// The double product of <paramref name="m"/> and <paramref name="v"/>'s sum.
	/// </summary>
	internal static double Multiply(DoubleDouble v, double m)
	{
		// The product of Hi is exact, so the only roundings are in the final additions.
		var (hi, lo) = DoubleDouble.TwoProduct(v.Hi, m);
		return hi + (lo + v.Lo * m);
	}

	/// <remarks>
	/// Reduces by multiples of pi/2 (a three-part Cody-Waite) and takes the series its quadrant wants.
	/// </remarks>
	internal static (DoubleDouble Sin, DoubleDouble Cos) SinCos(DoubleDouble x)
	{
		// The quadrant comes from Hi alone; Lo cannot move it across a multiple of pi/2 except at
		// exact ties.
		var q = Math.Round(x.Hi / _halfPi.Hi, MidpointRounding.ToEven);
		// pi/2 is subtracted in three parts so the reduced argument keeps its precision as q
		// grows.
		var (s, c) = SeriesSinCos(x - (_halfPi * (DoubleDouble)q) - (DoubleDouble)(HalfPiTail * q));
		// & 3 gives q mod 4 for negative q as well: -1 gives 3.
		return ((long)q & 3) switch
		{
			0 => (s, c),
			1 => (c, -s),
			2 => (-s, -c),
			_ => (-c, s),
		};
	}

	/// <remarks>
	/// The double atan2, refined by two Newton steps on this sine and cosine.
	/// </remarks>
	internal static DoubleDouble Atan2(double y, double x)
	{
		// The double atan2 holds about 53 bits. Each Newton step roughly doubles that, so two
		// steps reach the double-double's precision.
		var p = (DoubleDouble)Math.Atan2(y, x);
		for (var _ = 0; _ < 2; _++)
		{
			var (s, c) = SinCos(p);
			var dy = (c * (DoubleDouble)y) - (s * (DoubleDouble)x); // f(p), zero at the angle of (x, y)
			var dx = -(s * (DoubleDouble)y) - (c * (DoubleDouble)x); // f'(p)
			p -= dy / dx;
		}
		return p;
	}

	/// <summary>
	/// The Taylor sums of <see cref="SinCos"/>'s reduced argument, up to the 27th power.
	/// </summary>
	private static (DoubleDouble Sin, DoubleDouble Cos) SeriesSinCos(DoubleDouble r)
	{
		var sq = r * r;
		// Horner from the top term down: the sine takes the odd inverse factorials and the cosine
		// the even ones.
		var inverseSin = _inverseFactorial[27];
		var inverseCos = _inverseFactorial[26];
		for (var k = 25; k >= 1; k -= 2)
		{
			inverseSin = _inverseFactorial[k] - (sq * inverseSin);
			inverseCos = _inverseFactorial[k - 1] - (sq * inverseCos);
		}
		// The sine sum ran in powers of r squared and needs one more factor of r.
		return (inverseSin * r, inverseCos);
	}

	private static DoubleDouble[] BuildInverseFactorials(int max)
	{
		var table = new DoubleDouble[max + 1];
		var factorial = (DoubleDouble)1.0;
		table[0] = (DoubleDouble)1.0;
		// Each entry is a double-double quotient, not a rounded double.
		for (var k = 1; k <= max; k++) { factorial *= (DoubleDouble)k; table[k] = (DoubleDouble)1.0 / factorial; }
		return table;
	}
}
