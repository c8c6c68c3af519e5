namespace PellaDex.Sim.Numerics;


/// <summary>
/// An unevaluated sum of two doubles, <see cref="Hi"/> plus <see cref="Lo"/>: about 106 bits of
/// significand, more than the 64-bit significand of the x87's extended precision.
/// </summary>
/// <remarks>
/// A value is propagated with <see cref="Hi"/> and <see cref="Lo"/> nonoverlapping; the arithmetic
/// follows Bailey and Hida's QD library.
/// </remarks>
public readonly record struct DoubleDouble(double Hi, double Lo)
{
	/// <summary>2^27 + 1, Veltkamp's split of a double.</summary>
	private const double Splitter = 134217729.0;

	/// <summary>
	/// Exact: Lo is zero.
	/// </summary>
	public static implicit operator DoubleDouble(double v) => new(v, 0.0);

	public static DoubleDouble operator +(DoubleDouble a, DoubleDouble b)
	{
		var (s, e) = TwoSum(a.Hi, b.Hi);
		// The low parts are folded into the rounding error before one renormalization.
		e += a.Lo + b.Lo;
		return QuickTwoSum(s, e);
	}

	public static DoubleDouble operator -(DoubleDouble a) => new(-a.Hi, -a.Lo);
	public static DoubleDouble operator -(DoubleDouble a, DoubleDouble b) => a + -b;

	public static DoubleDouble operator *(DoubleDouble a, DoubleDouble b)
	{
		var (p, e) = TwoProduct(a.Hi, b.Hi);
		// a.Lo * b.Lo is dropped; it lies below the precision kept.
		e += a.Hi * b.Lo + a.Lo * b.Hi;
		return QuickTwoSum(p, e);
	}

	public static DoubleDouble operator /(DoubleDouble a, DoubleDouble b)
	{
		var q1 = a.Hi / b.Hi;
		var r = a - b * (DoubleDouble)q1;
		// Each quotient term is taken from the residual left by the one before; q3 corrects the
		// first two.
		var q2 = r.Hi / b.Hi;
		r -= b * (DoubleDouble)q2;
		var q3 = r.Hi / b.Hi;
		return QuickTwoSum(q1, q2) + (DoubleDouble)q3;
	}

	/// <summary>Error-free addition: s + e = a + b exactly (Knuth).</summary>
	public static (double s, double e) TwoSum(double a, double b)
	{
		var s = a + b;
		var bb = s - a;
		// Unlike QuickTwoSum, this holds whatever the magnitudes of a and b.
		var e = (a - (s - bb)) + (b - bb);
		return (s, e);
	}

	/// <summary>Error-free multiplication: p + e = a * b exactly (Dekker/Veltkamp, two splits).</summary>
	public static (double p, double e) TwoProduct(double a, double b)
	{
		var p = a * b;
		var (aHi, aLo) = Split(a);
		var (bHi, bLo) = Split(b);
		// The split halves multiply exactly, so each partial product is exact and e recovers what
		// p lost.
		var e = ((aHi * bHi - p) + aHi * bLo + aLo * bHi) + aLo * bLo;
		return (p, e);
	}

	/// <summary>Requires |a| >= |b| or a = 0.</summary>
	private static DoubleDouble QuickTwoSum(double a, double b)
	{
		var s = a + b;
		// Without |a| >= |b| the error term b - (s - a) is not exact.
		return new(s, b - (s - a));
	}

	private static (double Hi, double Lo) Split(double a)
	{
		// Splitting with 2^27 + 1 leaves hi and lo each short enough for their products to be
		// exact.
		var t = Splitter * a;
		var hi = t - (t - a);
		return (hi, a - hi);
	}
}
