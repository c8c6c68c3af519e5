using System.Globalization;
using PellaDex.Sim;
using PellaDex.Sim.Galaxy;
using PellaDex.Sim.Players;
using PellaDex.Sim.Time;
using PellaDex.Ui.Network;

namespace PellaDex.Ui;

/// <summary>
/// One game being played: the simulation, this machine's player, and the
/// local view of that player.
/// </summary>
public sealed class GameSession
{
  /// <param name="game">The simulation.</param>
  /// <param name="now">The monotonic clock reading to start from.</param>
  /// <param name="local">
  /// The player this machine plays; defaults to <c>game.LocalPlayer</c>,
  /// falling back to the first player.
  /// </param>
  /// <param name="clock">The game clock; a new one when omitted.</param>
  public GameSession(Game game, long now, Player? local = null, GameClock? clock = null)
  {
    Game = game;
    // Without a clock, game time starts from the given monotonic reading.
    Clock = clock ?? new GameClock(now);
    Local = local ?? game.LocalPlayer ?? game.Players[0];
    // CurrentStar must be set first: Current reads it, so the initial selection is the home star.
    CurrentStar = Local.HomeStar;
    Selection = Current;
  }

  /// <summary>Equivalent to the constructor, restoring a saved session.</summary>
  public GameSession(SavedSession saved, long now) : this(saved.Game, now)
  {
    CurrentStar = saved.CurrentStar;
    Selection = saved.Selection;
    BuildSortColumn = saved.BuildSortColumn;
    LastDesignSlot = saved.LastDesignSlot;
    ResearchField = saved.ResearchField;
    ResearchShowsKnown = saved.ResearchShowsKnown;
    ResearchSortColumn = saved.ResearchSortColumn;
    FleetShowsYards = saved.FleetShowsYards;
    FleetSortColumn = saved.FleetSortColumn;
    ShipSortColumn = saved.ShipSortColumn;
    DesignSortColumn = saved.DesignSortColumn;
    YardSortColumn = saved.YardSortColumn;
    // Copies only as many filters as both arrays hold. A shorter saved array leaves the rest
    // switched on, and extra saved entries are ignored.
    saved.DomesticFilters.AsSpan(0, Math.Min(saved.DomesticFilters.Length, DomesticFilters.Length))
      .CopyTo(DomesticFilters);
    DomesticSortColumn = saved.DomesticSortColumn;
    ForeignPlayer = saved.ForeignPlayer;
    DesignInProgress = saved.DesignInProgress;
    DesignCategory = saved.DesignCategory;
    DesignSlot = saved.DesignSlot;
    DesignAvailableSort = saved.DesignAvailableSort;
    DesignFittedSort = saved.DesignFittedSort;
  }

  /// <summary>Captures this session for a manual save.</summary>
  public SavedSession Snapshot(bool cheatsOn = false) => new()
  {
    CheatsOn = cheatsOn,
    Game = Game,
    CurrentStar = CurrentStar,
    Selection = Selection,
    BuildSortColumn = BuildSortColumn,
    LastDesignSlot = LastDesignSlot,
    ResearchField = ResearchField,
    ResearchShowsKnown = ResearchShowsKnown,
    ResearchSortColumn = ResearchSortColumn,
    FleetShowsYards = FleetShowsYards,
    FleetSortColumn = FleetSortColumn,
    ShipSortColumn = ShipSortColumn,
    DesignSortColumn = DesignSortColumn,
    YardSortColumn = YardSortColumn,
    DomesticFilters = [.. DomesticFilters],
    DomesticSortColumn = DomesticSortColumn,
    ForeignPlayer = ForeignPlayer,
    DesignInProgress = DesignInProgress,
    DesignCategory = DesignCategory,
    DesignSlot = DesignSlot,
    DesignAvailableSort = DesignAvailableSort,
    DesignFittedSort = DesignFittedSort,
  };

  public Game Game { get; }

  /// <summary>
  /// How this session's commands reach the simulation and this player's
  /// <see cref="GameNotice"/>s come back. Null is a purely local game, where
  /// commands are applied here.
  /// </summary>
  public IGameLink? Link { get; set; }

  /// <summary>
  /// Issues a command and returns who saw what. Local: applied here.
  /// Online: handed to the link, which returns the same events.
  /// </summary>
  public StepEvents Send(Sim.Commands.Command command) =>
    Link is { } link ? link.Send(this, command) : Game.Apply(command) | Game.TakeEvents(Local);

  /// <summary>
  /// Online, notices come from the link; locally they are drawn from the game for this player only.
  /// </summary>
  public IReadOnlyList<GameNotice> TakeNotices() => Link is { } link ? link.TakeNotices(this) : Game.TakeNotices(Local);

  /// <summary>
  /// Advances the game. Online the link does it; locally a step is taken when
  /// the clock says one is due, and none once the game is over.
  /// </summary>
  public StepEvents? Tick(long now)
  {
    // Online the link owns stepping, and the local clock is neither updated nor polled.
    if (Link is { } link) return link.Tick(this, now);
    // Set before polling so the poll sees the current combat state.
    Clock.InCombat = Game.InCombat;
    // Null means no step was taken: either the game is over or no step is due. Once the game is
    // over, the clock is not polled at all.
    if (Game.Over || !Clock.Poll(now)) return null;
    // The step's own result is combined with the events queued for the local player.
    return Game.Step() | Game.TakeEvents(Local);
  }

  /// <summary>
  /// Game time for this session. Locally it is polled by <see cref="Tick"/>,
  /// which also tells it whether combat is on.
  /// </summary>
  public GameClock Clock { get; }

  /// <summary>
  /// Which player this machine is.
  /// </summary>
  public Player Local { get; }

  /// <summary>The star under review, by index.</summary>
  public int CurrentStar { get; private set; }

  /// <summary>
  /// What the report panel below the bulletin shows: a <see cref="Star"/>, a
  /// <see cref="Planet"/>, a <see cref="Wormhole"/> or a <see cref="Fleet"/>.
  /// The star map and the star review screen read and change it, which is
  /// why the two screens track each other.
  /// </summary>
  public object? Selection { get; private set; }

  /// <summary>Bumped every time <see cref="Selection"/> changes; the map's cursor animation watches it.</summary>
  public int SelectionVersion { get; private set; }

  /// <summary>
  /// Changes the selection. Everything that moves the report panel goes
  /// through here rather than assigning <see cref="Selection"/>, so the
  /// version counter stays honest.
  /// </summary>
  public void Select(object? selection)
  {
    Selection = selection;
    // Bumped even when the same object is selected again.
    SelectionVersion++;
  }

  /// <summary>
  /// Moves to another star. A selection that is not a fleet and does not lie
  /// at that star is replaced by the star itself.
  /// </summary>
  public void SetCurrentStar(int star)
  {
    CurrentStar = star;
    Star current = Game.Universe.Stars[star];
    // Fleets and an empty selection are kept across a move; anything else stays only if it lies at
    // the new star.
    if (Selection is not null and not Fleet && !Inside(Selection, current)) Select(current);
  }

  /// <summary>
  /// Wormholes and fleets are matched by star index, planets by membership of the star's planet
  /// list, and stars by equality.
  /// </summary>
  private static bool Inside(object selection, Star star) => selection switch
  {
    Star other => other == star,
    Planet planet => star.Planets.Contains(planet),
    Wormhole wormhole => wormhole.Star == star.Index,
    Fleet fleet => fleet.Star == star.Index,
    _ => false,
  };

  public Star Current => Game.Universe.Stars[CurrentStar];

  /// <summary>
  /// Which column the colony list is sorted on. Held on the session rather
  /// than on the screen because the screen object does not survive a switch
  /// of screens.
  /// </summary>
  public int BuildSortColumn { get; set; }

  /// <summary>
  /// The field the research table shows: 0 Level, 1 Set/Focus, 2 Progress,
  /// 3 Category, 4 Expense.
  /// </summary>
  public int ResearchField { get; set; }

  /// <summary>
  /// Whether the research table lists what this player knows or what other
  /// players know, about the selected star.
  /// </summary>
  public bool ResearchShowsKnown { get; set; }

  /// <summary>
  /// The research table's sort column, independent of the colony list's.
  /// </summary>
  public int ResearchSortColumn { get; set; }

  /// <summary>
  /// Whether the fleet list lists squadrons or starbases.
  /// </summary>
  public bool FleetShowsYards { get; set; }

  /// <summary>Each list screen keeps its own sort.</summary>
  public int FleetSortColumn { get; set; }

  public int ShipSortColumn { get; set; }

  public int DesignSortColumn { get; set; }

  public int YardSortColumn { get; set; }

  /// <summary>
  /// The fleet whose ships in <see cref="LeftOut"/> were marked on the fleet
  /// detail screen.
  /// </summary>
  public Fleet? LeftOutFleet { get; set; }

  /// <summary>
  /// Sends the pending detachment, if the fleet is the one the ships were
  /// marked on, and then clears the marks.
  /// </summary>
  public void SplitOff(Fleet fleet)
  {
    // A fleet other than the marked one leaves the marks in place.
    if (fleet == LeftOutFleet && LeftOut.Count > 0)
    {
      // The set is copied into the command before it is cleared.
      Send(new Sim.Commands.SplitFleetCommand(Local.Index, fleet.ObjectId, [.. LeftOut]));
      LeftOut.Clear();
    }
  }

  /// <summary>
  /// Ships marked for leaving behind, by ship id. Nothing changes the real
  /// fleet until they are sent by <see cref="SplitOff"/>. The set survives
  /// switching screens.
  /// </summary>
  public HashSet<int> LeftOut { get; } = [];

  /// <summary>
  /// Whether the combat turn's fleet manoeuvring controls are shown.
  /// </summary>
  public bool CombatControls { get; set; }

  /// <summary>
  /// The other player whose colony, research and intelligence the Foreign
  /// work screen shows, or null for none yet. Held on the session rather than
  /// the screen, because switching screens discards the screen object.
  /// </summary>
  public int? ForeignPlayer { get; set; }

  /// <summary>
  /// The ship the designer is building. Survives switching screens, so a
  /// half-made ship is not lost the moment you leave to check something.
  /// </summary>
  public Design? DesignInProgress { get; set; }

  /// <summary>The category the designer shows.</summary>
  public int DesignCategory { get; set; } = 26011;

  /// <summary>The hull fittings being edited; -1 none.</summary>
  public int DesignSlot { get; set; }

  /// <summary>-1 is none.</summary>
  public int LastDesignSlot { get; set; } = -1;

  /// <summary>Each side of the fitting screen keeps its own sort.</summary>
  public int DesignAvailableSort { get; set; }
  public int DesignFittedSort { get; set; }

  /// <summary>
  /// The galaxy map's domestic filter toggles, indices 0..4: Dead Worlds,
  /// Infant Encounters, Planetary Encounters, Starbase Encounters, Starships.
  /// </summary>
  public bool[] DomesticFilters { get; } = [true, true, true, true, true];

  /// <summary>One column of the domestic list: 0 Type, 1 Context, 2 Turn created.</summary>
  public int DomesticSortColumn { get; set; } = 1;

  /// <summary>The game date: the year, a dot, and the calendar step in tenths.</summary>
  public string Date =>
    Game.Calendar.Year.ToString(CultureInfo.InvariantCulture) + "."
    + (Game.Calendar.Step / 10).ToString(CultureInfo.InvariantCulture);
}
