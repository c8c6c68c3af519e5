/*
 * Holds a volley's damage in four parts, adds volleys part by part and scales every part by one
 * factor.
 */
namespace SimpleCombat
{
    public record struct Volley(double Beam, double Missile, double Drones, double Bombs)
    {
        /// <summary>
        /// Bombs is left out of this sum.
        /// </summary>
        public double Total => Beam + Missile + Drones;
        public static Volley operator +(Volley a, Volley b) => new(a.Beam + b.Beam, a.Missile + b.Missile, a.Drones + b.Drones, a.Bombs + b.Bombs);
        public Volley Times(double f) => new(Beam * f, Missile * f, Drones * f, Bombs * f);
    }
}
