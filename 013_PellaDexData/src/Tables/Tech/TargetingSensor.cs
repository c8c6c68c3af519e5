namespace PellaDex.Data.Tables.Tech;

/// <summary>A sensor suite: its range on the combat grid, the accuracy it lends its
/// fleet, and how many enemy ships it can track at once.</summary>
public sealed record TargetingSensor(
        short Range,
        short AccuracyBonus,
        short TargetsTracked) : TechDetails;
