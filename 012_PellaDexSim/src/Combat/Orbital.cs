/*
 * Wraps a structure as a battle object owned by one player. It starts with an empty tracked list
 * and auto-launch on, and its launch countdown starts at 8, the same values a BattleShip starts
 * with. Its size, tracking limit and targets are set later by code in this assembly.
 */
using PellaDex.Sim.Players;

namespace PellaDex.Sim.Combat;

/// <summary>Orbitals are battle objects, so missiles can seek them and shots can hit them.</summary>
public sealed class Orbital : BattleObject
{
    public Orbital(Structure structure, int owner)
    {
        Structure = structure;
        Owner = owner;
        Count = structure.Count;
        Tracked = new List<BattleObject>();
        AutoLaunch = true;
        LaunchCountdown = 8;
    }

    public Structure Structure { get; }

    public int Owner { get; }

    public int Size { get; internal set; }

    public int Count { get; }

    internal List<BattleObject> Tracked { get; }

    public int TrackLimit { get; internal set; }

    public BattleObject? Ordered { get; internal set; }

    internal BattleObject? LastTarget { get; set; }

    internal BattleObject? TargetBefore { get; set; }

    internal int OrderState { get; set; }

    public bool AutoLaunch { get; internal set; }

    internal int LaunchCountdown { get; set; }

    /// <summary>The damage of the orbital's guns and of its fighters' weapons.</summary>
    public int Damage(Func<int, TechInfo> techById)
    {
        var structure = Structure;
        var gun = 0;
        var a = structure.WeaponTechs[0];
        if (a != null)
        {
            gun = Count * a.Damage[0];
        }

        var b = structure.WeaponTechs[1];
        if (b != null)
        {
            gun += Count * b.Damage[0];
        }

        var fighter = 0;
        foreach (var tech in structure.FighterTechs.OfType<TechInfo>())
        {
            foreach (var id in new[] { tech.FighterWeapon1, tech.FighterWeapon2 })
            {
                if (id != 0)
                {
                    fighter += techById(id).Damage.Sum();
                }
            }
        }

        return Count * fighter + gun;
    }
}
