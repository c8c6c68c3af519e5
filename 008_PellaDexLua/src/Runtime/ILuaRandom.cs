namespace PellaDex.Lua.Runtime;

/// <summary>A source of pseudo-random numbers for the <c>math.random</c> library function.</summary>
public interface ILuaRandom
{
    /// <summary>Returns a number in the closed range <c>[1, max]</c>.</summary>
    long Next(long max);

    /// <summary>Returns a number in the half-open range <c>[0.0, 1.0)</c>.</summary>
    double NextDouble();
}
