using PellaDex.Sim.Players;
using PellaDex.Sim.Galaxy;

namespace PellaDex.Sim
{
    // What the game tells its players. Held out: NoticeKind.cs holds the one built copy, with the kinds used.
#if NOTICEKIND_SHORT_COPY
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
#endif

    /// <summary>
    /// Only Kind and Recipient are required; fields a notice leaves unset stay 0, false or null.
    /// </summary>
    public sealed record GameNotice(NoticeKind Kind, Player Recipient,
        int Value = 0, Player Other = null, ISpaceObject Place = null, Design Ship = null,
        int Count = 0, bool Named = false, string Text = null);
}
