namespace PellaDex.Sim.Players;

public sealed class Component
{
    public const int NotWeapon = -1;

    public Component(TechInfo tech, int mode)
    {
        Tech = tech;
        Mode = mode;
        Count = 1;
        // A new component starts with one shot ready and no reload.
        VolleyLeft = 1;
    }

    public TechInfo Tech { get; }

    public int Mode { get; }

    public int Count { get; internal set; }

    public int Damage { get; internal set; }

    public int VolleyLeft { get; internal set; }

    public int ReloadLeft { get; internal set; }

    public bool Ready => ReloadLeft == 0 && Mode != NotWeapon && Condition != 0;

    /// <summary>Fires up to n shots, ending the reload when the volley is spent; a
    /// projector (mode 3) reloads in half its Reload.</summary>
    internal int TakeVolley(int n)
    {
        if (ReloadLeft != 0)
        {
            return 0;
        }

        // For example, VolleyLeft 3 and n 5 fires 3, starts the reload and refills to Operational.
        // With n 2 it fires 2 and leaves 1.
        int left = VolleyLeft;
        if (left <= n)
        {
            // Integer halving, so Reload 5 gives 2.
            ReloadLeft = Mode == 3 ? Tech.Reload / 2 : Tech.Reload;
            VolleyLeft = Operational;
            return left;
        }

        VolleyLeft = left - n;
        return n;
    }

    /// <summary>Percent of the stack still serviceable.</summary>
    public int Condition => 100 - (Damage * 100) / (Count * Tech.HitPoints);

    /// <summary>
    /// Count and HitPoints must be nonzero, since Condition divides by them. For example, Count 4,
    /// HitPoints 10, Damage 15 gives Condition 100 - 1500 / 40 = 63, so 4 * 63 / 100 = 2
    /// operational.
    /// </summary>
    public int Operational => Count * Condition / 100;

    /// <summary>A copy with full ammunition, for stack modification.</summary>
    public Component Copy() => new(Tech, Mode) { Count = Count, Damage = Damage, VolleyLeft = Operational };

    public void AddTo(StateHash hash)
        => hash.Add(Tech.Id).Add(Mode).Add(Count).Add(Damage).Add(VolleyLeft);
}
