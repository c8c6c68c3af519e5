namespace PellaDex.Sim;

/// <summary>
/// What a notice reports.
/// </summary>
public enum NoticeKind
{
    /// <summary>A technology finished.</summary>
    ResearchCompleted,
    /// <summary>A breakthrough in science.</summary>
    Breakthrough,
    /// <summary>A ship finished building.</summary>
    ShipFinished,
    /// <summary>A colony was lost.</summary>
    ColonyLost,
    /// <summary>War was declared or ended.</summary>
    WarChanged,
    /// <summary>First contact with another race.</summary>
    FirstContact,
    /// <summary>A race was eliminated.</summary>
    PlayerEliminated,
    /// <summary>Your own spy succeeded.</summary>
    SpySucceeded,
    /// <summary>Your own spy failed.</summary>
    SpyFailed,
    /// <summary>Your agent stopped.</summary>
    SpyStopped,
    /// <summary>Damage done by a spy.</summary>
    SpyDamage,
    /// <summary>Another race offers to trade.</summary>
    TradeOffered,
    /// <summary>An offer to trade failed.</summary>
    TradeFailed,
    /// <summary>An offer of trade was accepted.</summary>
    TradeAccepted,
    /// <summary>An offer of trade was rejected.</summary>
    TradeRejected,
    /// <summary>Text from a registered plugin.</summary>
    ModMessage,
}
