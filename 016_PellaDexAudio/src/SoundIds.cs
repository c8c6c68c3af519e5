namespace PellaDex.Audio;

/// <summary>
/// Sounds picked at random for an answer to an order: the voices of the Sound/Voices folder, by the
/// ids SoundBank gives them.
/// </summary>
public static class SoundIds
{
    /// <summary>Accepted, Affirmative, CoordReceived, EnginesEngaged.</summary>
    public static readonly int[] MapAccepted = [33000, 33300, 33900, 34100];

    /// <summary>Negative, No, Declined.</summary>
    public static readonly int[] MapRefused = [35600, 35700, 34000];

    /// <summary>Affirmative, Accepted, CoordReceived.</summary>
    public static readonly int[] BattleAccepted = [33300, 33000, 33900];
}
