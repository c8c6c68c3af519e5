namespace PellaDex.Sim.Combat;

/// <summary>
/// Arithmetic shared by the battle code that needs no battle.
/// </summary>
internal static class BattleMath
{
    /// <summary>The whole distance between two points, truncated, as sensors rank contacts by it.</summary>
    public static int DistanceScore(double ax, double ay, double bx, double by)
    {
        double dx = bx - ax;
        return (int)Math.Sqrt((by - ay) * (by - ay) + dx * dx);
    }
}
