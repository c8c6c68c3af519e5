using PellaDex.Sim.Combat;
using PellaDex.Sim.Commands;
using PellaDex.Sim.Galaxy;
using PellaDex.Sim.Numerics;
using PellaDex.Sim.Players;
using PellaDex.Sim.Saving;
using PellaDex.Sim.Setup;

namespace PellaDex.Sim;

/// <summary>
/// The whole game, advanced one command at a time.
///
/// Players change the game through <see cref="Apply"/>, and a running <see cref="Recording"/>
/// keeps every command filed.
/// </summary>
public sealed partial class Game
{
    private const double Plenty = 9.99999999e+08;
    private const double InstantBuild = 9.9999999e+07;
    private const int Center = 8;
    private const double JoinDistance = 50d;
    private const int MissileBlast = 9;
    private const int HitFlash = 10;
    private const int BandSplit = 131;
    private const double FlashSector = 0.022222222222222223;
    private const double DockDistance = 20d;
    private const double FighterReach = 300d;
    private const double FighterHitRadius = 20d;
    private const double AutoLaunchRange = 5000d;
    private const int FighterPower = 50;
    private const int StraightOut = 50;
    private const int OnCarrierHeading = 25;
    private const int FieldMargin = 20;
    private const int FormationSpacing = 100;
    private const double DiagonalStep = 0.8333333333333334;
    private const int MineRingInner = 700;
    private const int MineRingOuter = 2000;
    private const int MineFieldCorner = 3600;
    private const int MineStopDistance = 240;
    private const int MinesPerUnit = 75;
    private const double FieldSize = 3600d;
    private const double FieldCorner = 3600d;
    private const int OrbitalAccuracy = 100;
    private const int OrbitalPower = 150;
    private const int NoPointDefenseTarget = -1000;
    private const int SelectionLimit = 150;
    private const int LeaveAfterRounds = 3;
    private const int MaxRounds = 100000;
    private const int ThinkingSubSteps = 16;
    private const int SubSteps = 20;
    private const int QuietSteps = 1500;
    private const int StillSteps = 250;
    private const double CanMove = 0.001;
    private const int ThinksBeforeActing = 7;
    private const double FireRange = 1500d;
    private const double PointDefenseRange = 350d;
    private const double MissDistance = 500d;
    private const double SetupBuild = 9.99999999e+08;
    private const double HitDamage = 10d;
    private const double RespectRate = 0.05;
    private const int ResearchRate = 0;
    private const int ReproductionRate = 1;
    private const int ConstructionRate = 2;
    private const int EspionageRate = 3;
    private const int FinanceRate = 4;
    private const double TreatyRamp = 0.005;
    private const double FundingCredits = 20d;
    private const double SetupRepair = 9.999999e+06;
    private const string FightsKey = "pelladex.fights";

    [NotSaved]
    private bool _handingOver;

    private const double BoostFactor = 10d;
    private const double PlanetStopDistance = 30d;
    private const double FriendlyFleetStopDistance = 5d;
    private const double FleetStopDistance = 50d;
    private const int GasGiantClass = 5;
    private const int ResearchFields = 5;
    private const int SpaceField = 4;
    private const int ColonialField = 3;
    private const int AcademyKind = 6;

    /// <summary>Lets every player's governors grow in skill.</summary>
    private void RunAdvisorsTask()
    {
        foreach (Player p in Players)
        {
            foreach (Advisor advisor in p.Advisors.ToList())
            {
                GrowGovernor(p, advisor);
            }
        }
    }

    /// <summary>A governor may gain skill in one of his four skills as he governs, faster and
    /// further for the scholarly, up to a limit.</summary>
    private void GrowGovernor(Player p, Advisor advisor)
    {
        // Only governors grow; other advisors are left unchanged.
        if (!advisor.IsGovernor)
        {
            return;
        }

        // Picks one of the four skills to try this time.
        int skill = Random.Next(4);
        // The skill's value times a hundred becomes the bound of the draw below.
        int chance = X87.ToInt(advisor.Skills[skill] * 100);
        // Random.Next returns an integer, so comparing it with 0.3 passes only for a draw of zero.
        // Only then does the governor learn nothing this round.
        if (Random.Next(chance) < 0.3)
        {
            return; // he learns nothing this time
        }

        // Species 2 grows by up to 0.02 per step towards a ceiling of 0.3, and everyone else by up
        // to 0.01 towards 0.25. For example, a species 2 skill of 0.29 gains min(0.01, 0.02) =
        // 0.01 and stops at 0.3.
        double improvement = p.Species.Is(2)
            ? Math.Min(0.3 - advisor.Skills[skill], 0.02)
            : Math.Min(0.25 - advisor.Skills[skill], 0.01);
        // At or above the ceiling the improvement is zero or negative, so a skill is never lowered
        // here.
        if (improvement > 0)
        {
            advisor.Skills[skill] = improvement + advisor.Skills[skill];
        }
    }

    /// <summary>The player fires a governor; a newly created advisor takes over his star.</summary>
    public void FireGovernor(Player p, int advisorId)
    {
        Advisor governor = p.Advisors.FirstOrDefault(a => a.Id == advisorId);
        // Only a governor who holds a star (not -1) can be fired or appointed; anything else is
        // ignored.
        if (governor == null || !governor.IsGovernor || governor.Star == -1)
        {
            return;
        }

        // The fired governor is removed first. His replacement is then put at the front of the
        // list and takes over the same star.
        p.Advisors.Remove(governor);
        p.Advisors.Insert(0, PlayerCreation.NewAdvisor(this, p, 5, governor.Star));
    }

    /// <summary>Promotes a governor to the given role: an advisor of that role without a star
    /// makes way, and a newly created advisor takes over the governor's star.</summary>
    public void AppointGovernor(Player p, int advisorId, int role)
    {
        Advisor chosen = p.Advisors.FirstOrDefault(a => a.Id == advisorId);
        if (chosen == null || !chosen.IsGovernor || chosen.Star == -1)
        {
            return;
        }

        // This may find no advisor, in which case nobody makes way.
        Advisor replace = p.Advisors.FirstOrDefault(a => a.Role == role && a.Star == -1);
        p.Advisors.Remove(replace);
        // The star is read before Promote, so the new advisor gets the star the governor held,
        // whatever promotion does to him.
        int star = chosen.Star;
        chosen.Promote(role);
        p.Advisors.Insert(0, PlayerCreation.NewAdvisor(this, p, 5, star));
    }

    /// <summary>Advisors turned by the eliminated player are no longer turned by anybody.</summary>
    private void ForgetTurnedAdvisors(Player eliminated)
    {
        foreach (Player observer in Players)
        {
            foreach (Advisor advisor in observer.Advisors)
            {
                if (advisor.TurnedBy == eliminated)
                {
                    advisor.TurnedBy = null;
                }
            }
        }
    }

    /// <summary>
    /// Carries out a player's command, after adding it to the running recording, if any, tagged
    /// with the number of hashes recorded so far. A command from a seat that does not exist is
    /// ignored.
    /// <para>Abandoning a colony, treaty and trade commands and cheats return the events they
    /// caused; everything else returns none.</para>
    /// </summary>
    public StepEvents Apply(Command command)
    {
        // The command is recorded before any validity check, so commands that are later ignored
        // are filed too. The tag is the hash count at filing time, which places the command among
        // the recorded hashes.
        Recording?.Commands.Add((Recording.Hashes.Count, command));
        // Commands from an unknown seat change nothing and return no events.
        if (command.Player < 0 || command.Player >= Players.Count)
        {
            return StepEvents.None;
        }

        Player player = Players[command.Player];
        switch (command)
        {
            case FleetOrderCommand move:
                if (OwnFleet(player, move.Fleet) is Fleet fleet)
                {
                    // Toggling intercept carries no destination. Otherwise a non-negative target
                    // is looked up as a space object, and an id that matches nothing gives a null
                    // order rather than a point. A negative target means a point at X, Y.
                    FleetOrder(fleet,
                        move.Kind,
                        move.Kind == FleetOrderKind.ToggleIntercept
                            ? null
                            : move.Target >= 0
                                ? SpaceObject(move.Target) is { } there ? Order.To(there) : null
                                : Order.ToPoint(move.X, move.Y),
                        move.Replace);
                }
                break;
            case FleetRouteCommand route:
                if (OwnFleet(player, route.Fleet) is Fleet routed &&
                    route.Star >= 0 && route.Star < Universe.Stars.Count)
                {
                    FleetRoute(routed, route.Star, route.Kind, route.Replace, route.SplitOff);
                }
                break;
            case SplitFleetCommand divide:
                if (OwnFleet(player, divide.Fleet) is Fleet separated)
                {
                    SplitFleet(separated, divide.Ships);
                }
                break;
            case BattleGroupCommand group:
                foreach (int ship in group.Ships)
                {
                    // Ships that don't exist or belong to someone else are skipped one by one; the
                    // rest of the group is still assigned.
                    if (FindShip(ship) is { } commanded && commanded.Owner == player)
                    {
                        commanded.CombatGroup = group.Group;
                    }
                }
                break;
            case BattleOrderCommand battle:
                // An order that names ships, orbitals or a battle another side has is quietly
                // dropped rather than aimed at somebody unrelated.
                if (MayOrder(player, battle.Order))
                {
                    ApplyBattleOrder(battle.Order);
                }
                break;
            case StopWorkCommand stop:
                if (OwnPlanet(player, stop.Planet) is Planet stopping)
                {
                    StopWork(stopping);
                }
                break;
            case ColonyPlanCommand plan:
                if (OwnPlanet(player, plan.Planet) is Planet planning)
                {
                    SetColonyPlan(planning, plan.Plan);
                }
                break;
            case FundingCommand funding:
                if (OwnPlanet(player, funding.Planet) is Planet funded)
                {
                    ChangeFunding(player, funded, funding.Value);
                }
                break;
            case OrderShipsCommand order:
                if (OwnPlanet(player, order.Planet) is Planet building)
                {
                    OrderShips(player, building, order.DesignSlot, order.Count);
                }
                break;
            case OrbitalCommand orbital:
                if (OwnPlanet(player, orbital.Planet) is Planet orbiting)
                {
                    OrderOrbital(orbiting, orbital.Tech);
                }
                break;
            case ScrapStructureCommand scrap:
                if (OwnPlanet(player, scrap.Planet) is Planet demolished)
                {
                    Scrap(demolished, scrap.Kind);
                }
                break;
            // When the planet is not the player's own colony, no case matches, and the command
            // falls through to return no events.
            case AbandonCommand abandon when OwnPlanet(player, abandon.Planet) is Planet deserted:
                return Abandon(deserted);
            case ScrapShipCommand broken:
                ScrapShip(player, broken.Ship);
                break;
            case RefitCommand upgrade:
                MarkRefit(player, upgrade.Ship, upgrade.DesignSlot);
                break;
            case SaveDesignCommand save:
                SaveDesign(player, save.Design.Build(Tables, player));
                break;
            case DeleteDesignCommand delete:
                DeleteDesign(player, delete.Slot);
                break;
            case AutoDesignCommand auto:
                // An out-of-range hull is ignored. Each accepted auto design replaces the draft
                // and bumps DraftNumber.
                if (auto.Hull >= 0 && auto.Hull < Tables.Hulls.Count)
                {
                    player.Draft = AutoDesign(player, auto.Hull, auto.Name);
                    player.DraftNumber++;
                }
                break;
            case ResearchCommand research:
                ResearchTech(player, research.Tech, research.Field);
                break;
            case StopResearchCommand stopResearch:
                StopResearch(player, stopResearch.Field);
                break;
            case AllocationCommand allocation:
                SetAllocation(player, allocation.Field, allocation.Value);
                break;
            case SpendingCommand spending:
                SetSpending(player, spending.Field, spending.Value);
                break;
            case CopyPlanCommand copy:
                CopyPlan(player, copy.From, copy.To, copy.Name);
                break;
            case RenamePlanCommand rename:
                RenamePlan(player, rename.Slot, rename.Name);
                break;
            case DeletePlanCommand delete:
                DeletePlan(player, delete.Slot);
                break;
            // Each diplomacy case needs a valid seat other than the player's own. Otherwise the
            // command is ignored in the same way.
            case TreatyClickCommand treaty when OtherPlayer(player, treaty.Other) is { } other:
                return TreatyClick(player, other, treaty.State);
            case TreatyReplyCommand reply when OtherPlayer(player, reply.Other) is { } asked:
                return ReplyTreaty(player, asked, reply.State, reply.Value);
            case TradeOfferCommand offer when OtherPlayer(player, offer.Target) is { } target:
                return OfferPackage(Package(player, target, offer.Offered, offer.Asked));
            case TradeAnswerCommand answer when OtherPlayer(player, answer.Proposer) is { } proposer:
                // In an answer the sender is the target and the named player is the proposer, so
                // the package is rebuilt with the roles of the original offer.
                return AnswerPackage(Package(proposer, player, answer.Offered, answer.Asked), answer.Accept);
            case AddMissionCommand add when OtherPlayer(player, add.Target) is { } victim:
                AddMission(player, victim, add.Kind, add.Level);
                break;
            case CancelMissionCommand cancel:
                CancelMission(player, cancel.Mission);
                break;
            case AppointGovernorCommand appoint:
                AppointGovernor(player, appoint.Advisor, appoint.Role);
                break;
            case FireGovernorCommand fire:
                FireGovernor(player, fire.Advisor);
                break;
            case ObserveCommand:
                Observe(player);
                break;
            case CheatCommand cheat:
                return ApplyCheat(player, cheat.Cheat);
        }
        return StepEvents.None;
    }

    /// <summary>Whether a battle order names an existing battle and only the player's own ships
    /// and orbitals in it.</summary>
    private bool MayOrder(Player player, BattleOrder order)
    {
        int side = player.Index;
        // The battle's per-side arrays are indexed by seat, and seats from 16 up are never allowed
        // to order. An unknown battle id also refuses the order.
        if (side >= 16 || Battles.FirstOrDefault(b => b.Id == order.BattleId) is not { } battle)
        {
            return false;
        }

        HashSet<int> ships = battle.Ships[side].Select(ship => ship.Id).ToHashSet();
        // A horizontal move that lists no ships applies to ships chosen by its target, so that
        // target must itself be one of the player's ships in this battle.
        bool wildcardMove = order.Kind == BattleOrderKind.Horizontal && order.ShipIds.Count == 0;
        // An empty ship list passes this check, so an order naming no ships and no orbital (-1)
        // needs only the battle and the seat.
        return order.ShipIds.All(ships.Contains)
            && (order.OrbitalId == -1 || battle.Orbitals[side].Any(orbital => orbital.Id == order.OrbitalId))
            && (!wildcardMove || ships.Contains(order.TargetId));
    }

    /// <summary>The recording being saved, if this game has started one.</summary>
    [field: NotSaved]
    public GameRecording? Recording { get; private set; }

    /// <summary>Starts recording the commands filed from now on, or returns the recording
    /// already running.</summary>
    public GameRecording StartRecording() => Recording ??= new GameRecording();

    /// <summary>A player's own fleet by its object id, or none.</summary>
    private static Fleet? OwnFleet(Player player, int id) =>
        player.Fleets.FirstOrDefault(fleet => fleet.ObjectId == id);

    /// <summary>A colony the player owns, by its object id, or none.</summary>
    private Planet? OwnPlanet(Player player, int id) => Universe.Stars.SelectMany(star => star.Planets)
        .FirstOrDefault(planet => planet.ObjectId == id && planet.Colony?.Owner == player);

    /// <summary>Another player by seat index, or none for an index out of range or the player's
    /// own seat.</summary>
    private Player? OtherPlayer(Player player, int index) =>
        index < 0 || index >= Players.Count || index == player.Index ? null : Players[index];

    /// <summary>The package a proposal carries: who offered it, to whom, on what terms.</summary>
    private static TradePackage Package(Player proposer, Player target, TradeTerms offered, TradeTerms asked)
    {
        TradePackage package = new(proposer, target);
        offered.CopyTo(package.Offered);
        asked.CopyTo(package.Asked);
        return package;
    }

    /// <summary>Any space object in the game by its id, galaxy-wide.</summary>
    public ISpaceObject? SpaceObject(int id)
    {
        foreach (Star star in Universe.Stars)
        {
            // A star's own id resolves to its center. Stars are searched in order, and within a
            // star the first match among planets, wormholes and fleets wins.
            if (star.ObjectId == id)
            {
                return star.Center;
            }
            if (star.Planets.FirstOrDefault(planet => planet.ObjectId == id) is { } planet)
            {
                return planet;
            }
            if (star.Wormholes.FirstOrDefault(wormhole => wormhole.ObjectId == id) is { } wormhole)
            {
                return wormhole;
            }
            if (star.Fleets.FirstOrDefault(fleet => fleet.ObjectId == id) is { } fleet)
            {
                return fleet;
            }
        }
        return null;
    }

    /// <summary>The object id the given space object was given, or -1.</summary>
    public int ObjectIdOf(ISpaceObject target) => target switch
    {
        StarCenter center => Universe.Stars[center.Star].ObjectId,
        Planet planet => planet.ObjectId,
        Wormhole wormhole => wormhole.ObjectId,
        Fleet fleet => fleet.ObjectId,
        _ => -1,
    };

    /// <summary>Carries out a debugging cheat for a player and returns the events it caused.</summary>
    public StepEvents ApplyCheat(Player player, Cheat cheat)
    {
        StepEvents events = StepEvents.None;
        switch (cheat)
        {
            case Cheat.GiveLotsOfMoney:
                // The money is set, not added, so any larger balance is lowered to this.
                player.Money = 9e+08;
                break;
            case Cheat.BuildAll:
                BuildAll(player, ref events);
                break;
            case Cheat.KillPlayer:
                CheckEliminationAndVictory(player, eliminate: true, ref events);
                break;
            case Cheat.ResearchAll:
                ResearchAll(player);
                break;
            case Cheat.EspionageSucceeded:
                // This iterates over a copy because each mission is removed from player.Missions
                // inside the loop. Every mission is tried as forced success and then dropped.
                foreach (SpyMission mission in player.Missions.ToList())
                {
                    TryMission(mission, ref events, forced: true);
                    player.Missions.Remove(mission);
                }
                break;
            case Cheat.MoreShips:
                if (player.Colonies.Count > 0)
                {
                    // The ships go to the first colony; a player with no colonies gets none.
                    MoreShips(player, player.Colonies[0].Planet);
                }
                break;
            case Cheat.ColonizeSectors:
                ColonizeSectors(player, ref events);
                break;
            case Cheat.ExploreAll:
                Observe(player);
                break;
            case Cheat.PlanetCombat:
                PlanetCombat(player, ref events);
                break;
            case Cheat.FleetCombat:
                FleetCombat(player);
                break;
            case Cheat.SpecialTest:
                SyncTests++;
                break;
        }
        return events;
    }

    /// <summary>How many times the special test cheat has been used.</summary>
    public int SyncTests { get; private set; }

    /// <summary>Cheat: every colony gets up to five of each building kind the player can build,
    /// then all of the player's work is finished at once.</summary>
    private void BuildAll(Player player, ref StepEvents events)
    {
        // Building kinds 5 to 10 are each filled up to five.
        int[] buildings = { 5, 6, 7, 8, 9, 10 };
        foreach (Colony colony in player.Colonies.ToList())
        {
            SetColonyResource(colony, 4, 100000, ref events);
            foreach (int kind in buildings)
            {
                // Structures already present count towards the five, so a colony with five or more
                // of a kind gets no more.
                int count = colony.FirstOfKind(kind)?.Count ?? 0;
                while (count < 5)
                {
                    int option = BestOfKind(player, kind);
                    // A negative option means the player has nothing of this kind to build, so the
                    // kind is skipped.
                    if (option < 0)
                    {
                        break;
                    }
                    AddStructure(colony, Tables.Tech(option));
                    count++;
                }
            }
        }
        // Finishing runs after every structure is queued, so the new structures are completed in
        // the same call.
        FinishAll(player, ref events);
    }

    /// <summary>Finishes the structures, ships and improvements of every colony, then runs the
    /// upkeep of every fleet as for an instant build.</summary>
    private void FinishAll(Player player, ref StepEvents events)
    {
        foreach (Colony colony in player.Colonies.ToList())
        {
            // Plenty is passed as the budget so that all pending work completes at once.
            BuildStructures(colony, Plenty, ref events);
            BuildShips(colony, Plenty);
            BuildImprovements(colony, Plenty);
        }
        foreach (Fleet fleet in player.Fleets.ToList())
        {
            // all: true runs the fleet's upkeep as for an instant build.
            FleetUpkeep(fleet, all: true);
        }
    }

    /// <summary>Cheat: the tech in every research slot is learned and the slot cleared, then every
    /// tech not yet known is learned too.</summary>
    private void ResearchAll(Player player)
    {
        foreach (ResearchSlot slot in player.ResearchSlots)
        {
            // -1 marks an empty slot.
            if (slot.Tech != -1)
            {
                TechInfo tech = Tables.Tech(slot.Tech);
                GiveTech(player, tech);
                OnTechLearned(player, tech);
                // The slot is cleared once its tech is learned.
                slot.Clear();
            }
        }
        // Techs already known are skipped. Techs not yet known are given and then handled as newly
        // learned, in table order.
        foreach (TechInfo tech in Tables.Techs)
        {
            if (!player.KnownTechs.Contains(tech.Id))
            {
                GiveTech(player, tech);
                OnTechLearned(player, tech);
            }
        }
    }
}
