using PellaDex.Sim.Players;
using PellaDex.Sim.Galaxy;

namespace PellaDex.Sim
{
    // What the game tells its players.
    public enum NoticeKind
    {
        DiplomaticNews,
        CombatResult,
        OutOfMoney,
        Advisor,
        PollutionWarning,
        ColonistsAdvice,
        ProductionCornered,
        ProductionAttack,
        ImproveNow,
        ConstructionReady,
        GrippingNews,
    }

    /// <summary>
    /// Only Kind and Recipient are required; fields a notice leaves unset stay 0, false or null.
    /// </summary>
    public sealed record GameNotice(NoticeKind Kind, Player Recipient,
        int Value = 0, Player Other = null, ISpaceObject Place = null, Design Ship = null,
        int Count = 0, bool Named = false, string Text = null);
}
