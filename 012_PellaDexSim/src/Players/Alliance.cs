namespace PellaDex.Sim.Players;

/// <summary>Levels <see cref="Treaty.Level"/> returns, by their diplomatic meaning.</summary>
public static class AllianceLevel
{
    /// <summary>Level 1, neutral: a non-aggression pact.</summary>
    public const int Neutral = Treaty.Neutral, NonAggression = Treaty.Neutral;
    public const int Alliance = Treaty.Allied;
}

/// <summary>Treaty states that carry a pact of their own.</summary>
public static class AllianceUnit
{
    public const int Trade = Treaty.TradeRoutes;
    public const int ResearchPact = Treaty.JointResearch;
}

/// <summary>Treaty states a treaty partner gives.</summary>
public static class TreatyState
{
    public const int SpotResupply = Treaty.Resupply;
}
