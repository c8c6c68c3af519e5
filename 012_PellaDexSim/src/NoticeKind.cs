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
    /// <summary>Plain text, shown as it is.</summary>
    Message,
    /// <summary>A technology became known.</summary>
    NewTechKnown,
    /// <summary>A technology is known on loan.</summary>
    NewTechOnLoan,
    /// <summary>A planet's colony was finished.</summary>
    PlanetFinished,
    /// <summary>The races in contact changed.</summary>
    ContactsChanged,
    /// <summary>Contact reached its most.</summary>
    MaxContact,
    /// <summary>Another race holds a rare technology.</summary>
    RareTech,
    /// <summary>A race surrendered.</summary>
    Surrendered,
    /// <summary>Another race's hatred.</summary>
    Hate,
    /// <summary>A race joined a war.</summary>
    WarJoined,
    /// <summary>How a treaty stands.</summary>
    TreatyStanding,
    /// <summary>An ally falls.</summary>
    AllyFalls,
    /// <summary>An ally holds.</summary>
    AllyHolds,
    /// <summary>Peace made by appeasement.</summary>
    MadeAppeasePeace,
    /// <summary>A new race met.</summary>
    NewContact,
    /// <summary>An ally was attacked.</summary>
    AllyAttacked,
    /// <summary>Ships in enemy territory.</summary>
    EnemyTerritory,
    /// <summary>Pirates sighted.</summary>
    Pirates,
    /// <summary>Another race's charm.</summary>
    Charm,
    /// <summary>Hunting a neutral race's ships.</summary>
    HuntNeutral,
    /// <summary>Hunting a friendly race's ships.</summary>
    HuntFriend,
    /// <summary>Trade ended by a killing.</summary>
    KillTrade,
    /// <summary>War was declared.</summary>
    WarDeclared,
}
