/*
 * Integer kind codes for technology records, named so that table code can compare against them.
 * The two non-item kinds are negative, and no constant here takes the value 0 or 4.
 */
namespace PellaDex.Data.Tables.Tech;

public static class TechKinds
{
    /// <summary>
    /// Only these two constants are negative, so a test of value &lt; 0 picks them out from all the
    /// others.
    /// </summary>
    public const int PlanetaryImprovement = -2;
    public const int Theory = -1;
    public const int Repair = 1;
    public const int Colonizer = 2;
    public const int Minesweeper = 3;
    public const int Shipyard = 5;
    public const int Academy = 6;
    public const int MissileBase = 7;
    public const int BattleStation = 8;
    public const int FighterBase = 9;
    public const int Minefield = 10;
    public const int StarDrive = 11;
    public const int TacticalDrive = 12;
    public const int Sensor = 13;
    public const int Ecm = 14;
    public const int EnergyWeapon = 15;
    public const int ProjectileWeapon = 16;
    public const int Missile = 17;
    public const int PlanetBomb = 18;
    public const int AreaWeapon = 19;
    public const int Screen = 20;
    public const int Shield = 21;
    public const int Field = 22;
    public const int Fighter = 23;
    public const int Armor = 24;
}
