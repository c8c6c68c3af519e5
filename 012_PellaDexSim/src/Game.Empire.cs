namespace PellaDex.Sim;

using Numerics;
using Galaxy;
using Players;
using Time;
using Setup;

public sealed partial class Game
{
    /// <summary>Bit-identical checkpoint of the whole state - the replay sentinel.</summary>
    public ulong Hash()
    {
        var h = new StateHash();
        // The order of Add calls is part of the hash; reordering them changes every checkpoint.
        h.Add(Setup.Seed).Add(Setup.Difficulty).Add(Random.State)
         .Add(ObjectIds.Next).Add(SecondaryIds.Next).Add(NextMissionId);
        h.Add(Battles.Count);                       // battle cursor: the engine keys on this
        h.Add(Tick).Add(ComputerPlayerCursor).Add(Over ? 1 : 0);
        // The flags are hashed only when some are set, so games with Fixes.None never include this
        // term.
        if (Fixes != Fixes.None)
            h.Add((int)Fixes);                      // a fix changes the trajectory

        // Mods, in registration order: two games replaying the same mods in the
        // same order hash equal; a divergent mod set is itself a divergence.
        foreach (var id in Mods)
            h.Add(id);
        // Mod state: a mod that mutates Game (a relay counter, a flag) must show
        // in the hash - otherwise two games that diverged in mod decisions over
        // the same seed would compare equal, which defeats the sentinel.
        foreach (var (key, value) in ModState.OrderBy(kv => kv.Key, StringComparer.Ordinal))
            h.Add(key).Add(value);

        // Full state in canonical order: the clock, the event queue, the star
        // graph, then each player in index order with their colonies, fleets,
        // designs, reports and settings. "We got the same seed" is then not a
        // claim but a sentence a test can assert.
        Calendar.AddTo(h);
        Scheduler.AddTo(h);
        Universe.AddTo(h);
        foreach (var star in Universe.Stars)
        {
            // Prefixing each list with its count keeps two states from hashing equal when fleets
            // move from one star's list to a neighbouring one.
            h.Add(star.Fleets.Count);
            foreach (var f in star.Fleets) h.Add(f.ObjectId);    // membership and order, not just count
            foreach (var w in star.Wormholes) h.Add(w.Known ? 1 : 0);
            foreach (var s in star.Sight) h.Add(s);
        }
        // The count goes first for the same reason: a player more or fewer cannot be masked by
        // shifted per-player data.
        h.Add(Players.Count);
        foreach (var p in Players)
        {
            p.AddTo(h);
        }

        return h.Value;
    }

    // --- designs -----------------------------------------------------------

    /// <summary>New working design for a player (TREK24, case 0x9E3A).</summary>
    public Design StartDesign(Player player, Design? from, int hull = 0)
    {
        // The hull argument is used only when no design is passed in to start from.
        var d = from?.Copy() ?? new Design(Tables.Hulls[hull]);
        d.Owner = player;
        d.Recalculate();
        // YOURIGAR: fresh design starts out at the player's best tech (shifted
        // into both computer-armor lanes).
        if (player.BestArmor > 0)
            d.Add(Tables.Tech(player.BestArmor), -1);   // shift -1: both computer-armor lanes
        return d;
    }

    /// <summary>GLSAVSHP/TESTSHIP: fill the four weapon years with the best ones.</summary>
    public Design AutoDesign(Player player, int hull, string name)
    {
        var d = StartDesign(player, null, hull);
        DesignBuilder.Build(this, hull, d, player);
        d.Name = name;
        return d;
    }

    /// <summary>A valid design (weapon present, rules satisfied) saves into a slot.</summary>
    public int SaveDesign(Player player, Design design)
    {
        var copy = design.Copy();
        // The slot is cleared before AddDesign, and the return value is whatever slot AddDesign
        // left on the copy.
        copy.Slot = -1;
        PlayerCreation.AddDesign(this, player, copy);
        return copy.Slot;
    }

    /// <summary>Clears a design slot; a slot out of range is ignored.</summary>
    public static void DeleteDesign(Player player, int slot)
    {
        // Negative or too-large slots fall through without effect.
        if (slot >= 0 && slot < player.Designs.Length)
            player.Designs[slot] = null;
    }

    // The diplomacy task.

    // TREATY.C:1743 - the per-tick disposition update: for each pair of players
    // not in alliance, the weaker one's score toward the stronger one rises by
    // 5% of the gap in average strength, and each one's disposition toward the
    // other is added to its score.
    void RunDiplomacyTask()
    {
        foreach (var a in Players)
            foreach (var b in Players)
            {
                // Every ordered pair is visited, so each pair is processed twice, once from each
                // side. For these kinds Incident(b, a, ...) writes a's score toward b.
                if (a == b || a.Treaties[b.Index].Level() == AllianceLevel.Alliance) continue;
                var strengthGap = (AverageStrength(b) - AverageStrength(a)) * RespectRate;
                // Only the weaker side gains respect. Example: average strengths of 300 for b and
                // 100 for a give a gap of 200 × RespectRate, added to a's score toward b.
                if (strengthGap > 0) Incident(b, a, IncidentKind.Stronger, strengthGap);
                Incident(b, a, IncidentKind.Disposition, a.Relations[b.Index]);
            }
    }

    // Average military strength: an equal mix of planet and fleet strength,
    // summed across all colonies and fleets and divided by colony count.
    // TREATY.C:2034.
    internal double AverageStrength(Player p)
    {
        var strength = 0.0;
        foreach (var c in p.Colonies) strength += ColonyStrength(c);
        foreach (var f in p.Fleets) strength += f.Strength;
        // A player with no colonies averages 0 even when it has fleets, which avoids dividing by
        // zero.
        return p.Colonies.Count == 0 ? 0 : strength / p.Colonies.Count;
    }

    // INC.C:389 - adjusts two players' dispositions and relationship scores
    // for one of the diplomacy incidents enumerated in IncidentKind.
    internal static void Incident(Player a, Player b, IncidentKind kind, double amount = 0)
    {
        switch (kind)
        {
            case IncidentKind.TradeRoutes:
            case IncidentKind.JointResearch:
                AddScore(b, a, 0.1); break;
            case IncidentKind.Disposition:
            case IncidentKind.Stronger:
            case IncidentKind.ShipsGiven:
            case IncidentKind.PlanetsGiven:
            case IncidentKind.TechsGiven:
            case IncidentKind.CreditsGiven:
            case IncidentKind.MapGiven:
                AddScore(b, a, amount); break;
            case IncidentKind.ShipsReceived:
            case IncidentKind.PlanetsReceived:
            case IncidentKind.TechsReceived:
            case IncidentKind.CreditsReceived:
            case IncidentKind.MapReceived:
                AddScore(a, b, amount); break;
            case IncidentKind.EnemyAttacked:    // "B attacked one of A's enemies"
                AddScore(b, a, 20); break;
            case IncidentKind.FriendAttacked:
                AddScore(b, a, -20); break;
            case IncidentKind.SpyCaught:
                AddScore(b, a, -5); break;
            case IncidentKind.ColonyTaken:      // "A captured one of B's colonies"
                AddScore(a, b, amount);
                AddScore(b, a, -amount); break;
            case IncidentKind.ShipDestroyed:    // "A destroyed one of B's ships"
                AddScore(a, b, 2);
                AddScore(b, a, -5); break;
            case IncidentKind.StructureDestroyed:   // "A demolished one of B's structures"
                AddScore(a, b, 1);
                AddScore(b, a, -3); break;
            case IncidentKind.PlanetAttacked:   // "A attacked B's planet"
                AddScore(b, a, -40); break;
            case IncidentKind.FleetAttacked:    // "A attacked B's fleet"
                AddScore(b, a, -20); break;
            case IncidentKind.TradeRejected:    // "A offered a trade agreement and B rebuked"
                AddScore(a, b, -5);
                AddScore(b, a, -5); break;
        }
    }

    // TREATY.C:284 - shared tail of Incident: p treats toward's behaviour as x.
    static void AddScore(Player p, Player toward, double amount)
    {
        // Scores are clamped to -250..250, and a result of exactly 0 is replaced by 1 or -1, so a
        // stored score is never zero. Example: a score of 3 plus -3 gives 0, which becomes 1 if
        // Relations toward that player is positive, otherwise -1 (including when it is 0).
        var score = Math.Max(Math.Min(p.RelationScores[toward.Index] + amount, 250), -250);
        if (score == 0)
            score = p.Relations[toward.Index] > 0 ? 1 : -1;
        p.RelationScores[toward.Index] = score;
    }

    // INC.C:782 - "A attacked B's planet/fleet/colony/ship/structure" aftermath:
    // every player other than the victim and the attacker whose treaty with the
    // victim is above neutral gets a supplementary FriendAttacked incident
    // (allies excepted under StrangersIndifferent); every such player at war
    // with the victim gets EnemyAttacked.
    // TREATY.C:2237.
    void ReactToAttack(Player attacker, Player victim)
    {
        foreach (var other in Players)
        {
            if (other == victim) continue;
            // The level read is the victim's treaty toward the bystander. Incident(attacker,
            // other, ...) adjusts other's score toward the attacker: -20 for a friend, +20 for a
            // player at war with the victim.
            var status = victim.Treaties[other.Index].Level();
            if (status > AllianceLevel.Neutral && other != attacker
                && !(status == AllianceLevel.Alliance && Fixed(Fixes.StrangersIndifferent)))
                Incident(attacker, other, IncidentKind.FriendAttacked);
            if (status < AllianceLevel.NonAggression && other != attacker)
                Incident(attacker, other, IncidentKind.EnemyAttacked);
        }
    }

    // --- Treaties ----------------------------------------------------------

    /// <summary>TREATY.C:1709 HandleProposals.</summary>
    // TREATY.C:681 HandleProposals (strings) / :762 EvaluateTreaty (ratings) -
    // the two negotiation verbs write the proposal byte both ways (a proposal
    // imposes itself; an acceptance must match the proposer's value exactly).
    public StepEvents OfferTreaty(Player from, Player to, int state)
    {
        var events = StepEvents.None;
        // States outside 0..6 are rejected and nothing is written. An offer writes 2 on the
        // proposer's side and 3 on the receiver's.
        if (state is < 0 or > 6) return events;
        SetTreaty(from, to, state, 2, ref events);
        SetTreaty(to, from, state, 3, ref events);
        return events;
    }

    /// <summary>The counter-proposal or acceptance: states authored, flows to both.</summary>
    public StepEvents ReplyTreaty(Player me, Player other, int state, int value)
    {
        var events = StepEvents.None;
        if (state is < 0 or > 6) return events;
        // A reply writes the same value on both sides.
        SetTreaty(other, me, state, value, ref events);
        SetTreaty(me, other, state, value, ref events);
        return events;
    }

    // TSEASOFF task itself: treaty income first, then every colony's economy, in player order on each pass.
    void RunEmpireTask(ref StepEvents events)
    {
        // All treaty incomes are computed before any economy runs. Every player's receipts
        // therefore read partners' Income and ResearchPoints from the previous economy pass,
        // whatever the player order. ToList snapshots the players so the economy pass can change
        // the list.
        foreach (var p in Players) TreatyIncome(p);
        foreach (var p in Players.ToList()) RunEconomy(p, ref events);
    }

    // Treaty income.

    // TCODE 2=trade / 5=research: capped at half the gap, ramping in.
    // MONEY.C:1304, RESEARCH.C:844: trade gives each trading partner 10% of the player's income above the total trade received; research takes half the gap to the smallest balance, resetting on breach.
    void TreatyIncome(Player p)
    {
        foreach (var partner in Players)
        {
            if (partner == p) continue;
            var o = partner.Index;
            if (p.Treaties[o].Has(AllianceUnit.Trade))
            {
                // Example: partner Income 500 with 100 in trade receipts from others gives 40.
                // Mercantile doubles that to 80, and a ramp of 0.5 halves it to 40.
                var allowance = (partner.Income - OthersSum(partner.TradeReceipts, partner.Index)) * 0.10;
                if (p.Species.Is(SpeciesTrait.Mercantile)) allowance += allowance;
                // The ramp climbs by TreatyRamp each pass up to 1. It resets to 0 when the treaty
                // lapses, so a renewed treaty ramps in again from zero.
                p.TradeRamp[o] = Math.Min(p.TradeRamp[o] + TreatyRamp, 1.0);
                if (p.TradeRamp[o] < 1.0) allowance *= p.TradeRamp[o];
                p.TradeReceipts[o] = allowance;
                Incident(partner, p, IncidentKind.TradeRoutes);
            }
            else
            {
                p.TradeRamp[o] = 0;
                p.TradeReceipts[o] = 0;
            }

            if (p.Treaties[o].Has(AllianceUnit.ResearchPact))
            {
                var gap = partner.ResearchPoints
                          - OthersSum(partner.ResearchReceipts, partner.Index);
                var other = p.ResearchPoints
                            - OthersSum(p.ResearchReceipts, p.Index);
                // The smaller of the two net research figures is used, then halved. Example:
                // partner 80 and own 60 give 30 before the ramp.
                if (other < gap) gap = other;
                gap *= 0.5;
                p.ResearchRamp[o] = Math.Min(p.ResearchRamp[o] + TreatyRamp, 1.0);
                if (p.ResearchRamp[o] < 1.0) gap *= p.ResearchRamp[o];
                p.ResearchReceipts[o] = gap;
                Incident(partner, p, IncidentKind.JointResearch);
            }
            else
            {
                p.ResearchRamp[o] = 0;
                p.ResearchReceipts[o] = 0;
            }
        }
    }

    // Sum of a fixed 16-slot receipt array, skipping the receiving player's own slot: the receipt never pays itself.
    static double OthersSum(double[] values, int skip)
    {
        var sum = 0.0;
        // Both receipt arrays must hold at least Player.MaxPlayers entries.
        for (var q = 0; q < Player.MaxPlayers; q++) if (q != skip) sum += values[q];
        return sum;
    }

    // The colony economy.

    // MONEY.C:1090: one colony's food, then its industry, then its science, then its espionage drain, in that order every turn.
    void RunEconomy(Player p, ref StepEvents events)
    {
        // The research and espionage pools are recounted from scratch each
        // turn - but once per TURN, not once per sub-step: the economy runs
        // in both passes, and accumulating into the last pass's totals rather
        // than recomputing for the current pass would credit every colony's
        // science and espionage twice a turn.
        p.ResearchPoints = 0;
        p.EspionagePoints = 0;
        // Income is rebuilt from scratch here as well, so treaty income is never counted twice.
        p.Income = 0;

        // Food first: it may grow the population.
        foreach (var c in p.Colonies.ToList())
        {
            if (c.Destroyed) continue;
            var factor = HabitabilityFactor(c);
            // Rate(p, m) is 1 + 0.1 × the species modifier; a modifier of 2 gives 1.2, and -1
            // gives 0.9.
            var foodPool = (c.Flat[0] + c.CurrentPopulation * c.PerPopulation[0])
                         * c.Planet.Score * Rate(p, 4) * 0.10;
            SetColonyResource(c, 0, foodPool, ref events);
            // Income is rebuilt each pass, starting from each colony's food resource. Trade
            // receipts are added after this loop.
            p.Income += c.Resources[0];

            // Growth: affected by environment and the player's growth rate -
            // recomputed EVERY step from the TOTAL population and the TOTAL ten
            // steps of growth since the last turn ran: each step the colony
            // ADVANCES its total population toward the maximum and drains that
            // growth out of its food pool. A half-built colony grows its built
            // capacity at half speed.
            // CAPACITY.C:271 (Compute_Colony_Food): the growth term is computed every STEP, from the colony's TOTAL population and the global growth rate scaled to the step; the food pool feeds the colony's total population one step at a time, and the colony stops growing once its total reaches its maximum.
            var rateGap = Rate(p, 1) * 0.10;
            c.Growth = c.CurrentPopulation * ((c.PerPopulation[4] + rateGap) * factor) * 0.10;
            // Growth is capped so that population plus growth never exceeds MaxPopulation. A
            // colony already above its maximum gets negative growth.
            if (c.MaxPopulation < c.CurrentPopulation + c.Growth)
                c.Growth = c.MaxPopulation - c.CurrentPopulation;

            // The screen figure Save_Popul(4) is the resource being accumulated (population plus the growth counter).
            SetColonyResource(c, 4, c.Growth + c.CurrentPopulation, ref events);
        }

        // PAYRECVS/MONEY: only TRADE income above the total trade received pays
        // for treaties - research and espionage receipts do not pool as money.
        for (var q = 0; q < Player.MaxPlayers; q++)
            if (q != p.Index) p.Income += p.TradeReceipts[q];

        // The treasury is fixed-16 (REAL(4,16)); the tax budget later reads
        // only the first eight currency slots, which zeroes the treaty
        // payments in real runs (datum 2935).
        p.Money = Math.Max(0, p.Money + p.Income);

        // PAYBILLS: the feed constants (590/625/160 half-credits per turn,
        // TIMING 253/278/295), charged per sub-step; what cannot be paid
        // cuts support instead.
        var im = (p.StructureUpkeep[2] + p.StructureUpkeep[1] + p.StructureUpkeep[0] + p.Upkeep) * 0.10; // INVTYPE_MFCTRY/FARM/BANK = 2/1/0
        // Shortfall/100 support -- full payment is 100.
        if (im <= p.Money) { p.Money = Math.Max(0, p.Money - im); p.Support = 100; }
        else { p.Support = (p.Money / im) * 100; p.Money = 0; }

        // Budget runs after upkeep and before colony production, so the spending percentages it
        // rewrites apply to this pass's output.
        Budget(p);

        // Industry, science and espionage next.
        foreach (var c in p.Colonies.ToList())
        {
            if (c.Destroyed) continue;
            // Each pool is Spending% × base output × (advisor sum + 1) × the matching rates ×
            // 0.10. Example: Spending 50, output 40, no advisors and rates of 1 give 50 × 0.01 ×
            // 40 × 1 × 0.10 = 2. The money line's "- -1" is the same +1 offset.
            var factor = HabitabilityFactor(c);

            // The production term is base (flat grant plus per-population output) times the sector's score times the empire's matching rate divided by ten -- a ten-percent treasury output. Money per turn keeps the old exemplar's leftover ten-times scaling.
            // MONEY.C:1141: money output is ten times the colony's DESIRED/FUNDING amount for that sector - here the sector's base resource (money from footprint quality and people, factories from their own yield) scaled by the allocation, so spending that sector more money puts more money into it. Science and espionage stay quality-independent (plain base product, spending-weighted and advisor-scaled), and the leftover food pool grants bonus factories.
            var moneyPool = p.Spending[0] * 0.01 * Output(c, 1)
                            * (AdvisorSum(p, c.Star, 0) - -1) * Rate(p, 0) * 0.10;
            SetColonyResource(c, 1, moneyPool, ref events);

            var researchPool = p.Spending[1] * 0.01 * Output(c, 2)
                               * (AdvisorSum(p, c.Star, 1) + 1) * 0.10;
            SetColonyResource(c, 2, researchPool, ref events);

            var industryPool = p.Spending[2] * 0.01 * Output(c, 3) * factor
                               * (AdvisorSum(p, c.Star, 2) + 1) * Rate(p, 2) * 0.10;
            SetColonyResource(c, 3, industryPool, ref events);
            // The colony's funding adds to its industry pool.
            SetColonyResource(c, 3, c.Funding * 0.10 + c.Resources[3], ref events);
            // Construction points take the industry resource after funding has been added to it.
            c.ConstructionPoints = c.Resources[3];
            // The running totals are clamped at zero after each colony, so a negative colony value
            // cannot pull the empire pool below zero.
            p.ResearchPoints = Math.Max(0, c.Resources[1] + p.ResearchPoints);

            // The empire espionage pool sums each colony's espionage output.
            p.EspionagePoints = Math.Max(0, c.Resources[2] + p.EspionagePoints);
        }

        // The espionage score is the pool per head of population, scaled by
        // the species' espionage rate; each colony's espionage resource is then
        // reset to its own rate-scaled share per head less that score.
        var colonies = 0.0;
        foreach (var colony in p.Colonies) colonies += colony.CurrentPopulation;
        var espionageRating = Rate(p, 3);
        // A total population under 1 gives a score of 0, which avoids dividing by a near-zero head
        // count.
        p.EspionagePoints = colonies < 1 ? 0 : Math.Max(0, p.EspionagePoints / colonies * espionageRating);
        foreach (var colony in p.Colonies.ToList())
            SetColonyResource(colony, 2,
                colony.Resources[2] * espionageRating / colony.CurrentPopulation - p.EspionagePoints, ref events);

        // PICKRESX/PICKREST: the income pass first - each player sums the
        // research their treaty partners have received (research receipts
        // only, unlike the treasury), then pools that into research before
        // the loop below runs any player's spending.
        for (var q = 0; q < Player.MaxPlayers; q++)
            if (q != p.Index) p.ResearchPoints = Math.Max(0, p.ResearchReceipts[q] + p.ResearchPoints);

        // PIKRESPP/PIKRESST: THIS player's own spending - who gets the
        // research before any structure can absorb it.
        foreach (var c in p.Colonies.ToList())
        {
            // Destroyed colonies are skipped.
            if (!c.Destroyed) ConstructColony(c, false, ref events);
        }

        // FLEETADV/FLEETCST: fleet accounting - supply decay, repair and the
        // strength average feed next turn's defences and upkeep.
        foreach (var f in p.Fleets.ToList()) FleetUpkeep(f, false);
    }

    /// <summary>PAYRATIO: the running feed spend adopts the player's priority vector.</summary>
    // PAYRATIO.C:34-114: the vector-weighted feed; a shortfall cuts funding toward colonies with funding above the target first.
    static void Budget(Player p)
    {
        double Charge(int q) => p.ImprovementUpkeep[q + 1] * p.Spending[q] * CanMove;
        var left = p.Money;
        var want0 = Charge(0); var want1 = Charge(1); var want2 = Charge(2);
        // Funding is taken off the top first; it is the first thing cut.
        var spendFunding = p.Funding * 20 * 0.10;
        var surplus = left - want0 - want1 - want2;

        // The structures have first claim on the treasury.
        // PAYRATIO.C:54-68: candidates' funding cut back toward the target; spend flips to vector mode only when nothing is left to cut.
        if (surplus - spendFunding < 0 && spendFunding > 0)
        {
            // Example: surplus 100, spendFunding 140 and Funding 70 give ((−40)/20 − 1) × 10 + 70
            // = 40 as the new funding target.
            var target = Math.Max(0, ((surplus - spendFunding) / 20 - 1) * 10 + p.Funding);
            CutFunding(p, target);
            spendFunding = p.Funding * 20 * 0.10;
        }

        // If the treasury covers every charge plus funding, all of it is paid and the priority
        // vector stays unchanged.
        if (surplus - spendFunding >= 0)
        {
            p.Money = Math.Max(0, left - want0 - want1 - want2 - spendFunding);
            return;
        }

        // Not enough to go round: re-apportion the feeds to the ledger's outstanding demands in their standing proportions, splitting what is left of the treasury.
        // PAYRATIO.C:86-114: demands recovered from the ledger; each pays in the standing proportion, split over what the treasury has left.
        var total = spendFunding + want2 + want1 + want0;
        var demand = new[] { want0, want1, want2 };
        for (var q = 0; q < 3; q++)
        {
            var unitUpkeep = p.ImprovementUpkeep[q + 1];
            // Upkeep of zero or less is skipped, which avoids a division by zero and leaves that
            // Spending entry as it was.
            if (unitUpkeep * 0.10 <= 0) continue;
            // Each sector's spending percent is rescaled to its share of what the treasury holds,
            // then clamped to 0..100.
            var paid = X87.ToInt(demand[q] * left / total / (unitUpkeep * 0.10) * 100);
            p.Spending[q] = Math.Clamp(paid, 0, 100);
        }

        // Charges are recomputed from the new percentages before the treasury is debited.
        want0 = Charge(0); want1 = Charge(1); want2 = Charge(2);
        p.Money = Math.Max(0, left - want0 - want1 - want2 - spendFunding);
    }

    // PAYRATIO.C:43-49: passing-funding-income subtraction - cut each positive-funding colony in proportion to its share of total positive funding.
    static void CutFunding(Player p, double target)
    {
        var diff = p.Funding;
        var sum = 0d;
        foreach (var c in p.Colonies) if (c.Funding > 0) sum += c.Funding;
        foreach (var c in p.Colonies)
        {
            if (c.Funding <= 0) continue;
            // Shares come from the funding totals taken before the loop. Example: colonies at 30
            // and 10 with Funding 40 and target 20 are cut by 15 and 5, ending at 15 and 5.
            // Colonies with funding of 0 or less are neither counted nor cut. If none has positive
            // funding, the division is never reached.
            var cutback = c.Funding / sum * (diff - target) * -1;
            c.Funding += cutback;
            p.Funding = Math.Max(p.Funding + cutback, 0);
            c.Funding = Math.Max(c.Funding, 0);
        }
    }

    // POPSIZE.C:1100: the growth factor from the planet's habitability for the owner's species.
    static double HabitabilityFactor(Colony c) =>
        Colony.Habitability(c.Owner.Species, c.Planet) switch
        {
            1 => 0.5,                 // adequate
            2 => 1.0,                 // perfect
            _ => RespectRate,         // hostile
        };

    // POPNRAIS.C:892-922: the per-turn growth scaling - three 'the species' rates shift food, research and growth by constant factors.
    static double Rate(Player p, int modifier) =>
        1.0 - p.Species.RateModifiers[modifier] * -0.10;

    /// <summary>
    /// Example: flat 5, population 10 and per-head 2 give 25.
    /// </summary>
    static double Output(Colony c, int resource) =>
        c.Flat[resource] + c.CurrentPopulation * c.PerPopulation[resource];

    /// <summary>ADVSUM: the sum over the player's advisors for the field, restricted to the matching colony by star number.</summary>
    static double AdvisorSum(Player p, int star, int field)
    {
        // Advisors with any role other than Star count at every colony; Star advisors count only
        // at their own star.
        double sum = 0;
        foreach (var a in p.Advisors)
            if (a.Role != AdvisorRole.Star || a.Star == star)
                sum += a.Value(field);
        return sum;
    }

    // --- Fleets: encounters ------------------------------------------------

    // ENCNTR.C: an intercepting fleet that meets a hostile fleet at a star turns to attack it.
    internal void Encounter(Galaxy.Star star, Fleet fleet)
    {
        foreach (var other in star.Fleets.ToList())
        {
            if (other == fleet) continue;
            if (!fleet.Intercepting || fleet.InCombat || other.Owner == fleet.Owner) continue;
            // The first hostile fleet in list order wins, and the method returns at once. ToList
            // keeps new orders from disturbing the enumeration.
            if (Hostile(fleet.Owner, other))
            {
                // Attack - fleet or planet, whichever it is.
                ClearOrders(fleet);
                // Entering orbit draws from Random, so the order of fleets in star.Fleets affects
                // the replay.
                fleet.EnterOrbit(Random);
                GiveOrder(fleet, Order.To(other));
                return;
            }
            // Not hostile: a fleet chasing another player's fleet breaks off.
            if (fleet.Orders.FirstOrDefault()?.Target is Fleet dest && dest.Owner != fleet.Owner)
            {
                // There is no return here, so each further non-hostile fleet in the list can
                // repeat the break-off and its random draw.
                ClearOrders(fleet);
                fleet.EnterOrbit(Random);
            }
        }
    }

    // TREATY.C:2112: hostile at level 0 (War), or at level 1 (NAP) while the other fleet's first order targets something of the player's.
    bool Hostile(Player player, Fleet other)
    {
        var level = player.Treaties[other.Owner.Index].Level();
        if (level < AllianceLevel.NonAggression) return true;  // At War is always hostile
        if (level != AllianceLevel.NonAggression) return false;
        // At exactly NonAggression, hostility depends on the other fleet's first order. With no
        // orders, the fleet is not hostile.
        return other.Orders.FirstOrDefault()?.Target switch
        {
            Planet planet => planet.Colony?.Owner == player,
            Fleet g => g.Owner == player,
            Wormhole { Partner: { } partner } =>
                Universe.Stars[partner.Star].Planets.Any(p => p.Colony?.Owner == player),
            _ => false,
        };
    }


    // --- Espionage missions ------------------------------------------------

    // TCODE 7..15 mission text.
    public SpyMission AddMission(Player owner, Player target, int kind, int level)
    {
        // Ids are taken by post-increment, so each one is unique and increasing. NextMissionId is
        // part of the hash.
        var mission = new SpyMission(NextMissionId++, owner, target, kind, level);
        owner.Missions.Add(mission);
        return mission;
    }

    /// <summary>
    /// An unknown id removes nothing.
    /// </summary>
    public void CancelMission(Player owner, int missionId)
        => owner.Missions.RemoveAll(m => m.Id == missionId);

    void RunEspionageTask(ref StepEvents events)
    {
        foreach (var p in Players) SpendEspionage(p, ref events);
    }

    // Funds the player's missions from the empire espionage pool father down: each accrues to its cost, and a resolved mission is tried and removed.
    // MISSIONS.C:392: the espionage pool funds the missions father down - each accrues to its cost, and a resolved mission is tried and removed.
    internal void SpendEspionage(Player p, ref StepEvents events)
    {
        // A local copy is spent, so EspionagePoints itself is not reduced. Missions are filled in
        // list order, and later ones get nothing until earlier ones are covered.
        var pool = p.EspionagePoints;
        foreach (var m in p.Missions.ToList())
        {
            // Written as !(0 < pool) so that a NaN pool also stops funding.
            if (!(0 < pool)) break;
            var shortfall = m.Cost - m.Progress;
            // Example: pool 30 against cost 50 with progress 10 leaves progress at 40 and the pool
            // at 0.
            if (pool <= shortfall) { m.Progress = pool + m.Progress; pool = 0; }
            else { pool -= shortfall; m.Progress = m.Cost + m.Progress; }
            if (m.Paid)
            {
                TryMission(m, ref events);
                // Removing the mission is safe here because the loop walks a ToList snapshot.
                p.Missions.Remove(m);
            }
        }
    }

    // MISSIONS.C:262: roll the chance and the target defence; a successful mission carries out and reports both ways, a failed one may be spotted.
    void TryMission(SpyMission m, ref StepEvents events, bool forced = false)
    {
        var owner = m.Owner;
        var target = m.Target;
        var chance = m.Chance;
        if (owner.Species.Is(SpeciesTrait.Stealthy)) chance += chance;
        var defence = target.EspionagePoints * 10;
        if (target.Species.Has(SpeciesTrait.AlternativeLifeSupport)) defence += defence;
        Raise(owner, StepEvents.EspionageReport);

        var kind = m.Kind;
        // The chance roll is drawn before forced is tested, so a forced mission consumes the same
        // random numbers as a rolled one. Chance is a fraction: 0.3 succeeds on rolls 1..30 of
        // 100.
        if (Random.Next(100) + 1 <= chance * 100 || forced)
        {
            // Defence is read as a percent: a defence of 25 lets the mission through on rolls
            // 26..100. A defence of 100 or more always stops an unforced mission.
            if (defence < Random.Next(100) + 1 || forced)
            {
                var carried = Carry(m);
                Notify(carried != 0
                    ? new GameNotice(NoticeKind.SpySucceeded, owner, kind, target, null, null, carried, false)
                    : new GameNotice(NoticeKind.SpyFailed, owner, kind, target, null, null, 0, false));
                // Kinds 4, 5, 7 and 8 never tell the target. The caught roll is drawn only when
                // the target is told.
                if (carried != 0 && kind is not (4 or 5 or 7 or 8))
                {
                    var killed = Random.Next(100) + 1 <= defence;
                    Notify(new GameNotice(NoticeKind.SpyDamage, target, kind, owner, null, null, carried, killed));
                    Raise(target, StepEvents.EspionageReport);
                }
                return;
            }
            // The mission passed its chance roll but not the defence roll. Both sides are told,
            // but no incident is raised.
            Notify(new GameNotice(NoticeKind.SpyFailed, owner, kind, target, null, null, (int)SpyAborted.Damaged, false));
            Notify(new GameNotice(NoticeKind.SpyStopped, target, kind, owner, null, null, 0, false));
            Raise(target, StepEvents.EspionageReport);
            return;
        }
        // This branch is reached only when the chance roll failed. Only here is the spy caught,
        // and only here does the target's score toward the owner drop, by 5, through SpyCaught.
        if (Random.Next(100) + 1 <= defence)
        {
            Notify(new GameNotice(NoticeKind.SpyFailed, owner, kind, target, null, null, (int)SpyAborted.Damaged, false));
            Notify(new GameNotice(NoticeKind.SpyStopped, target, kind, owner, null, null, 0, false));
            Raise(target, StepEvents.EspionageReport);
            Incident(owner, target, IncidentKind.SpyCaught);
            return;
        }
        // ESPIONAG.C:410-415 / MISSIONS.C:397-431: the agent is not seen at all:
        // the owner gets a bare "no information" outcome, with no notice to the
        // target.
        Notify(new GameNotice(NoticeKind.SpyFailed, owner, kind, target, null, null, (int)SpyAborted.Unseen, false));
    }

    // MISSIONS.C:985-1770: each kind carries out for real - ships stolen, colonies poisoned, technology copied, fleets revealed.
    int Carry(SpyMission m) => m.Kind switch
    {
        0 => StealShips(m.Owner, m.Target),
        1 => DestroyShips(m.Target),
        2 => Sabotage(m.Target),
        3 => PickColony(m.Target) is null ? 0 : 1,
        4 => TurnAdvisors(m.Owner, m.Target, false),
        5 => TurnAdvisors(m.Owner, m.Target, true),
        6 => Assassinate(m.Target),
        7 => RevealSystems(m.Owner, m.Target),
        _ => StealTechs(m.Owner, m.Target),
    };

    // MISSIONS.C:1017-1087: steal-ships - each ship stolen by a ten percent roll.
    int StealShips(Player owner, Player target)
    {
        int stolen = 0;
        foreach (var f in target.Fleets.ToList())
        {
            foreach (var ship in f.Ships.ToList())
            {
                // A roll of 1..10 out of 100 gives the 10% chance; 651 in Sabotage uses below 51
                // for 50%.
                if (Random.Next(100) + 1 < 11)        // 10% chance to steal ship
                {
                    stolen++;
                    // The ship leaves the target even when no planet is found to receive it. Every
                    // removed ship is counted as stolen.
                    f.RemoveShip(ship, Tables.Tech);
                    // MISSIONS.C: the stolen ship re-appears on the owner's
                    // first colony's star (or on the universe origin - page 0
                    // slot 0 - for a player with none), under the owner's
                    // STOLEN_FLEET_NAME text.
                    Colony? delivery = owner.Colonies.Count > 0 ? owner.Colonies[0] : null;
                    var star = delivery is not null ? Universe.Stars[delivery.Star] : Universe.Stars[0];
                    var where = delivery is not null
                        ? delivery.Planet
                        : Universe.Stars[0].Planets.FirstOrDefault();
                    if (where is not null)
                    {
                        // Each stolen ship gets its own new fleet. For a computer player without
                        // ComputerKeepsShips, that fleet stays empty.
                        var fleet = CreateFleet(owner, star, where);
                        fleet.Name = Tables.StolenFleetName;
                        // MISSIONS.C:1014: the stolen ship joins the spy's NEW
                        // fleet for a human spy, and for a computer player only
                        // under the ComputerKeepsShips fix.
                        if (!owner.IsAi || Fixed(Fixes.ComputerKeepsShips))
                            fleet.AddShip(ship, Tables.Tech);
                    }
                }
            }
        }
        return stolen;
    }

    // MISSIONS.C:1103-1143: destroy-ships - each ship destroyed by a ten percent roll, fleet by fleet.
    int DestroyShips(Player target)
    {
        int killed = 0;
        foreach (var f in target.Fleets.ToList())
            foreach (var ship in f.Ships.ToList())
                if (Random.Next(100) + 1 < 11)
                {
                    killed++;
                    f.RemoveShip(ship, Tables.Tech);
                }
        return killed;
    }

    // MISSIONS.C:1319-1450: 'sabotage' - structures and improvements each take a fifty percent roll of damage, never one another.
    int Sabotage(Player target)
    {
        var colony = PickColony(target);
        if (colony is null) return 0;
        int killed = 0;
        foreach (var unit in colony.Structures.ToList())
            if (Random.Next(100) + 1 < 51)
            {
                killed++;
                RemoveStructureUnit(unit);
            }
        // MISSIONS.C:1358-1408: each improvement the colony built takes the
        // same fifty percent roll.
        foreach (var tech in Tables.OfKind(TechKind.Improvement))
        {
            var improvement = colony.Improvements[ImprovementSlot(tech)];
            // Missing improvements are skipped without a roll, so the number of random draws
            // depends on what was built.
            if (improvement is null) continue;
            if (Random.Next(100) + 1 < 51)
            {
                killed++;
                DamageImprovement(colony, improvement, InstantBuild);
            }
        }
        return killed;
    }

    Colony? PickColony(Player target)
    {
        if (target.Colonies.Count == 0) return null;
        var index = 0;
        while (!(Random.Next(100) + 1 < ThinkingSubSteps)) index = ++index % target.Colonies.Count;
        return target.Colonies[index];
    }
}
