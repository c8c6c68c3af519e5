/*
 * Declares the ModApi marker attribute and two positional records that bundle a player, or a fleet
 * and target, with related game objects.
 */
using System;
using PellaDex.Sim.Players;
using PellaDex.Sim.Galaxy;
using PellaDex.Sim.Combat;

namespace PellaDex.Sim
{
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event)]
    public sealed class ModApiAttribute : Attribute { }

    /// <summary>
    /// Only Kind and Player are required; optional fields left unset stay null or 0.
    /// </summary>
    public sealed record ModEvent(
        ModEventKind Kind,
        Player Player,
        Player Other = null,
        ISpaceObject Place = null,
        Design Ship = null,
        TechInfo Tech = null,
        int State = 0,
        int Value = 0);
    public sealed record ModFight(Fleet Fleet, ISpaceObject Target);
}
