namespace PellaDex.Sim.Players;

public sealed class Advisor
{
    public const int GovernorRole = 5;
    public const int NoStar = -1;

    public Advisor(int id, int role, int portrait, double[] skills)
    {
        Id = id;
        Role = role;
        Portrait = portrait;
        Skills = skills;
        Star = NoStar;
    }

    /// <summary>Index within the advisor deck; doubles as the fog bit.</summary>
    public int Id { get; }

    /// <summary>The archetype; changing it reassigns the skill slot and zeroes the rest.</summary>
    public int Role { get; private set; }

    public int Portrait { get; }

    public double[] Skills { get; }

    public int Star { get; internal set; }

    public Player? TurnedBy { get; internal set; }

    public bool IsGovernor => Role == GovernorRole;

    /// <summary>Effective skill toward a task whose skill index is this; governor role
    /// counts for any; a turned advisor's skill counts negative for its owner.</summary>
    public double Value(int field)
    {
        // Skills is indexed by field, so field must be within its length even when the role does
        // not match.
        double raw = IsGovernor || field == Role ? Skills[field] : 0;
        // Negating instead of zeroing lets a turned advisor actively hurt the owner's total.
        return TurnedBy is null ? raw : -raw;
    }

    /// <summary>
    /// Only the skill at the new role's index survives. A role past the end of Skills zeroes them
    /// all.
    /// </summary>
    internal void Promote(int role)
    {
        Role = role;
        for (int i = 0; i < Skills.Length; i++)
        {
            if (i != role)
            {
                Skills[i] = 0;
            }
        }

        Star = NoStar;
    }

    public void AddTo(StateHash hash)
    {
        // -1 stands for no turning player. The order of these values fixes the hash.
        hash.Add(Id).Add(Role).Add(Portrait).Add(Star).Add(TurnedBy?.Index ?? -1);
        foreach (double skill in Skills)
        {
            hash.Add(skill);
        }
    }
}
