/*
 * Shows one planet's surface, colony figures, orbitals and construction queue, and turns the
 * subsidy spinner and plan arrows into commands sent through the game session. The constructor
 * gives the session to the surface and stats panes and records the queue group's and list's
 * designed bounds. It then picks the opening planet before filling every pane. Handle reacts to
 * button and spinner messages. Tick refills the queue whenever a key built from the colony's plan,
 * improvements and structures changes, and resyncs subsidy and income once per 40-tick period.
 * _planet is the state every helper reads, and Own yields its colony only while the local player
 * owns it, so the editing controls go inert for other planets.
 */
using PellaDex.Data.Tables;
using PellaDex.Data.Views;
using PellaDex.Sim;
using PellaDex.Sim.Commands;
using PellaDex.Sim.Galaxy;
using PellaDex.Sim.Players;
using PellaDex.Ui.Widgets;

namespace PellaDex.Ui.Screens;

/// <summary>Planetary Surface: a planet's surface and colony figures, with the colony's subsidy,
/// construction plan, orbitals and construction queue.</summary>
public sealed class PlanetarySurfaceScreen : Screen
{
    /// <summary>
    /// PaletteIndex is a base: ShowPlanet adds the planet's class to it, so a class-3 planet uses
    /// palette 9.
    /// </summary>
    public const int ViewId = 14000, PaletteIndex = 6;
    const int Surface = 14001, PreviousColony = 14002, NextColony = 14003, PlanetName = 14004;
    const int NetIncome = 14013, Stats = 14014, Subsidy = 14029;
    const int Extend = 14031, PreviousProject = 14032, NextProject = 14033, ProjectName = 14034, FirstOrbital = 14036;
    const int QueueGroup = 14100, Queue = 14101;
    /// <summary>
    /// Income and subsidy refresh once per period of this many game ticks: ticks 0 to 39 are period
    /// 0, ticks 40 to 79 are period 1.
    /// </summary>
    const int PeriodTicks = 40;

    readonly GameSession _session;
    Planet _planet;
    bool _extended;
    /// <summary>
    /// Holds -1 until the constructor stores the current period.
    /// </summary>
    long _period = -1;
    /// <summary>
    /// WorkKey's value at the last FillQueue; Tick compares against it to notice queue changes.
    /// </summary>
    string _workKey = "";

    /// <summary>
    /// Entry i drives picture box FirstOrbital + i, so this order fixes which box shows which
    /// orbital kind.
    /// </summary>
    static readonly (int Kind, int Picture)[] _orbitals = [
        (5, 14034), (6, 14030), (7, 14033),
        (9, 14032), (8, 14031), (10, 14035)];

    /// <summary>
    /// Designed bounds, captured once in the constructor; Resize derives every new size from these
    /// rather than from current positions.
    /// </summary>
    readonly (int Left, int Top, int Width, int Height) _group, _list;

    public override WideLayout WideAt { get; } = new([(508, 15)], [(362, 478, 15)], null, 15, false, null, null);

    public PlanetarySurfaceScreen(UiApp app)
        : base(app, new ViewWindow(app.Assets, ViewId, PaletteIndex, ViewId, MakePanel))
    {
        // Throws when the app has no running game.
        _session = app.Session ?? throw new InvalidOperationException("The Planetary Surface window needs a game.");
        var surface = Window.Get<SurfacePane>(Surface);
        surface.Session = _session;
        surface.Animate = app.Preferences.Flag("PlaySurfaceAnim");
        Window.Get<ColonyStatsPane>(Stats).Session = _session;
        var group = Window.Get(QueueGroup);
        _group = (group.Left, group.Top, group.Width, group.Height);
        var list = Window.Get(Queue);
        _list = (list.Left, list.Top, list.Width, list.Height);
        ShowPlanet(PlanetOnOpen());
        FillQueue();
        Enables();
        ShowIncome();
        SyncSubsidy();
        ShowOrbitals();
        _period = Game.Tick / PeriodTicks;
        // Discarding them keeps Handle from treating set-up values as user edits.
        Window.TakeMessages().ToList();  // spinners post their initial values
    }

    /// <summary>
    /// Supplies the surface and colony-stats panes by class id; every other class id gets null.
    /// </summary>
    static Pane MakePanel(ViewNode node, int left, int top) => node.ClassId switch
    {
        14001 => new SurfacePane(node, left, top),
        14900 => new ColonyStatsPane(node, left, top),
        _ => null,
    };

    Player Local => _session.Local;
    Game Game => _session.Game;
    public Planet Planet => _planet;

    /// <summary>The shown planet's colony, while it is the local player's.</summary>
    Colony Own => _planet?.Colony is { } colony && colony.Owner == Local ? colony : null;

    protected override void Widened(int extra, int extraHeight)
    {
        var stats = Window.Get(Stats);
        // Keeps the stats pane centred in a widened window by shifting it half the extra width
        // from its original left: with 100 extra pixels it moves 50 right.
        if (stats.Original is var (left, top, width, height)) stats.Place(left + extra / 2, top, width, height);
    }

    public override string TooltipAt(int x, int y)
    {
        var stats = Window.Get(Stats);
        if (stats.Inside(x, y))
        {
            // The tooltip depends on the pixel offset from the stats pane's top: 0 to 21 is
            // wealth, 22 to 47 is population, and 90 or more is construction.
            var row = y - stats.Top;
            return row switch
            {
                < 22 => "Wealth and habitability\nThe planet's wealth rating multiplies the income its people make. "
                    + "The face shows how well your species can live there.",
                < 48 => "Population\nPeople now and the most the planet holds, and how much they grow in a year. "
                    + "People make the colony's income, research, espionage and construction.",
                < 62 => "Income\nWhat the colony earns in a year, less the upkeep of its orbitals.",
                < 76 => "Espionage\nThe colony's espionage points in a year: they pay for spy missions and guard "
                    + "against other empires' spies. Measured against your empire's people, so it can read below zero.",
                < 90 => "Research\nThe colony's research points in a year, toward new technologies.",
                _ => "Construction\nThe colony's construction points in a year. They go to its shipyard first, "
                    + "then to repairing and building orbitals, then to its improvements in plan order.",
            };
        }
        // Matches any listed box that exists, is shown and contains the point; the first topic
        // whose list matches wins.
        bool Any(params int[] ids) => ids.Any(id => Window.Get(id) is { } pane && pane.Shown && pane.Inside(x, y));
        if (Any(Subsidy, 14030)) return "CP Subsidy\nBuys this colony construction points with money: each point "
            + "adds one construction point a year, on top of what its people make, for 20 credits a year. Its shipyard, "
            + "orbitals and improvements get built sooner. The points do not depend on its population or your "
            + "Construction spending. When money runs short, subsidies are cut first.";
        if (Any(NetIncome, 14028)) return "Annual Income\nYour empire's net income in a year (the Domestic Policy "
            + "screen's Net Income), after this colony's subsidy and all other spending.";
        if (Any(PreviousProject, NextProject, ProjectName)) return "Project\nThe colony's plan: which improvements it "
            + "builds first. The arrows step through Quickest, Population, Construction, Research, Espionage and Finance.";
        if (Any(14035, FirstOrbital, 14037, 14038, 14039, 14040, 14041)) return "Orbitals\nThe defenses and stations "
            + "the colony has: fighter and missile bases, battle stations, mine fields, academies and shipyards. Build "
            + "them from the Sector Display's planet panel.";
        if (Any(QueueGroup, Extend)) return "Construction queue\nWhat the colony builds: its shipyard's ship or "
            + "a repair first, then its improvements in plan order. EXTEND LIST shows the whole list.";
        return Any(PreviousColony, NextColony) ? "Colonies\nStep through your colonies." : null;
    }

    public override void Handle(UiMessage message, long now)
    {
        switch (message.Message)
        {
            case PreviousColony or NextColony:
                StepColony(message.Message == NextColony ? 1 : -1);
                break;
            case Subsidy:
                // Sends only for an owned colony, and only when the spinner's value differs from
                // the colony's funding, so a message carrying the current funding sends nothing.
                if (_planet is { } planet && Own is { } colony && message.Value != colony.Funding)
                    _session.Send(new FundingCommand(Local.Index, planet.ObjectId, message.Value));
                break;
            case Extend:
                _extended = !_extended;
                Resize();
                break;
            case PreviousProject or NextProject:
                if (Own is { } own && _planet is { } here)
                {
                    // Game.StepPlan computes the next plan locally and it is sent as a command;
                    // the plan name and queue are redrawn right away.
                    _session.Send(new ColonyPlanCommand(Local.Index, here.ObjectId, Game.StepPlan(own, message.Message == NextProject ? 1 : -1)));
                    ShowPlanName();
                    FillQueue();
                }
                break;
        }
        // Income and enables are refreshed after every message, whatever its id.
        ShowIncome();
        Enables();
    }

    public override void Tick(long now)
    {
        // Runs on every tick, so the queue, plan name and enables follow work changes without
        // waiting for the period.
        if (WorkKey() != _workKey) { FillQueue(); ShowPlanName(); Enables(); }
        var period = Game.Tick / PeriodTicks;
        // Within one period nothing else refreshes, so subsidy and income update at most once
        // every 40 ticks.
        if (period == _period) return;
        _period = period;
        SyncSubsidy();
        ShowIncome();
        Enables();
    }

    /// <summary>What the queue shows: its shipyard's head, a damaged structure, and the colony's
    /// unfinished improvements.</summary>
    string WorkKey()
    {
        // An unowned planet gives an empty key.
        if (Own is not { } colony) return "";
        var builds = string.Join(",", Game.UnfinishedImprovements(colony).Select(i => i.Tech.Id));
        // Each structure adds its tech id, count, queue length and a damaged flag (1 below 100
        // percent), so queuing a ship or finishing a repair changes the key.
        var yard = string.Join(",", colony.Structures.Select(s => $"{s.Tech.Id}:{s.Count}:{s.Queue.Count}:{(s.Percent < 100 ? 1 : 0)}"));
        return colony.Plan + "|" + builds + "|" + yard;
    }

    /// <summary>The planet the window opens on: the selection, else the look-around star's planet,
    /// else the first colony you have.</summary>
    Planet PlanetOnOpen()
    {
        if (_session.Selection is Planet chosen) return chosen;
        var star = _session.Current;
        // With sight of the current star its habitable planet is used; without sight it tries the
        // first colony, then the star of the first fleet, then the current star anyway.
        var planet = star.Sight[Local.Index] != 0 ? Habitable(star)
            : Local.Colonies.Count > 0 ? Local.Colonies[0].Planet
            : Local.Fleets.Count > 0 ? Habitable(Game.Universe.Stars[Local.Fleets[0].Star])
            : Habitable(star);
        // When that star has only class-5 planets, Habitable gives null and the first colony is
        // used; with no colonies the window opens with no planet.
        return planet ?? (Local.Colonies.Count > 0 ? Local.Colonies[0].Planet : null);
    }

    void ShowPlanet(Planet planet)
    {
        _planet = planet;
        // A null planet leaves every pane's previous content, but _planet is cleared, so Own and
        // the controls report no colony.
        if (planet == null) return;
        _session.Select(planet);
        Window.PaletteIndex = planet.Class + PaletteIndex;
        Window.Get<SurfacePane>(Surface).Planet = planet;
        Window.Get<ColonyStatsPane>(Stats).Planet = planet;
        Window.Get<TextLinePane>(PlanetName).Text = planet.Name;
        ShowPlanName();
    }

    void ShowPlanName()
    {
        var project = Window.Get<TextLinePane>(ProjectName);
        project.Text = Own is { } colony ? UiText.PlanName(App.Assets, Local, colony.Plan) : "";
    }

    void StepColony(int direction)
    {
        var colonies = Local.Colonies;
        if (colonies.Count == 0) return;
        var current = _planet?.Colony is { } colony ? colonies.IndexOf(colony) : -1;
        // Wraps both ways: with 3 colonies, current 0 and direction -1 gives ((0 - 1) % 3 + 3) % 3
        // = 2. When the shown planet is not a colony of the list, it goes to the first colony, or
        // to the last when stepping back.
        var next = current < 0 ? (direction > 0 ? 0 : colonies.Count - 1) : ((current + direction) % colonies.Count + colonies.Count) % colonies.Count;
        ShowPlanet(colonies[next].Planet);
        FillQueue();
        SyncSubsidy();
        ShowOrbitals();
    }

    /// <summary>The construction queue's rows: the shipyard's ship or repair, then the colony's
    /// unfinished improvements in build order.</summary>
    void FillQueue()
    {
        _workKey = WorkKey();
        var queue = Window.Get<ListBoxPane>(Queue);
        queue.Clear();
        if (Own is { } colony)
        {
            var yard = colony.FirstOfKind(5);
            // One head row at most: a shipyard with queued ships wins, and a damaged structure
            // shows only when the yard is absent or idle.
            if (yard is { Queue.Count: > 0 }) queue.Add(WorkRow.Shipbuilding(yard));
            else if (Game.Damaged(colony) is { } structure) queue.Add(WorkRow.Repairing(structure));
            foreach (var build in Game.UnfinishedImprovements(colony)) queue.Add(WorkRow.Building(build));
            queue.Select(queue.Rows.Count > 0 ? queue.Rows[0] : null);
        }
        // Resize runs after every refill because the extended height depends on the row count.
        Resize();
    }

    /// <summary>Collapsed, the group shows its first line; extended with two rows or more, it grows
    /// with the list's content up to 308 pixels. The group keeps its bottom edge.</summary>
    void Resize()
    {
        var queue = Window.Get<ListBoxPane>(Queue);
        // The group's height minus the list's: the frame around the list, kept in every size.
        var collapsed = _group.Item4 - _list.Item4;
        var rows = queue.Rows.Count;
        // Extended with two or more rows, the list takes its content height clamped to 14..308;
        // otherwise one 14-pixel line. With content 400 and a 20-pixel frame the group becomes
        // 328.
        var height = _extended && rows >= 2 ? Math.Clamp(queue.ContentHeight, 14, 308) + collapsed : collapsed + 14;
        // The top moves up as the height grows, keeping the designed bottom edge fixed.
        var top = _group.Top + _group.Height - height;
        Window.Get(QueueGroup).Place(_group.Left, top, _group.Width, height);
        // The list keeps its original offset inside the group.
        queue.Place(_list.Left, top + (_list.Top - _group.Top), _list.Width, height - collapsed);
        queue.Select(queue.Rows.Count > 0 ? queue.Rows[0] : null);
    }

    void Enables()
    {
        var colonies = Local.Colonies;
        // When the shown planet is the only colony both arrows disable; a single colony elsewhere
        // keeps them on so you can jump to it.
        var only = colonies.Count == 1 && colonies[0].Planet == _planet;
        void Set(int id, bool on) => Window.Get(id).Enabled = on;
        Set(PreviousColony, colonies.Count > 0 && !only);
        Set(NextColony, colonies.Count > 0 && !only);
        Set(PreviousProject, Own != null);
        Set(NextProject, Own != null);
        Set(Subsidy, Own != null);
        // EXTEND LIST needs more than one row to show anything more.
        Set(Extend, Own != null && Window.Get<ListBoxPane>(Queue).Rows.Count > 1);
    }

    /// <summary>The empire's net income in a year.</summary>
    void ShowIncome()
    {
        if (_planet == null) return;
        // The income is turned into an int by Sim.Numerics.X87.ToInt and grouped with invariant
        // commas, so 12345 shows as 12,345.
        Window.Get<TextLinePane>(NetIncome).Text = App.Assets.Strings.Get(new(104, 0))
            + Sim.Numerics.X87.ToInt(Game.NetIncome(Local)).ToString("#,0", System.Globalization.CultureInfo.InvariantCulture);
    }

    void SyncSubsidy()
    {
        var subsidy = Window.Get<SpinnerPane>(Subsidy);
        // A planet without an owned colony shows 0.
        subsidy.Value = Own is { } colony ? Sim.Numerics.X87.ToInt(colony.Funding) : 0;
    }

    /// <summary>Picks each orbital's picture from what the colony has; a planet not in view hides them.</summary>
    void ShowOrbitals()
    {
        // Finds the planet's star by scanning every star; First throws if no star lists the
        // planet.
        var star = _planet is { } planet ? Game.Universe.Stars.First(s => s.Planets.Contains(planet)) : null;
        // Orbitals show only when the local player's sight of the star is 2; otherwise every
        // picture is set to 0.
        var colony = star is { Sight: var sight } && sight[Local.Index] == 2 ? _planet?.Colony : null;
        for (var i = 0; i < _orbitals.Length; i++)
            Window.Get<PicturePane>(FirstOrbital + i).Picture = colony?.FirstOfKind(_orbitals[i].Kind) != null ? _orbitals[i].Picture : 0;
    }

    /// <summary>
    /// First planet whose class is not 5, or null when there is none.
    /// </summary>
    internal static Planet Habitable(Star star) => star.Planets.FirstOrDefault(p => p.Class != 5);
}
