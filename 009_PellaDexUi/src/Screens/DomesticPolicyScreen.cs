/*
 * Shows the player's budget, display filters and a filtered list of known planets, built from view
 * 17000 with MakePanel supplying the map and advisor panes. The constructor fills the filter
 * boxes, sort caption, spinners and budget lines from the session and the local player. Handle
 * turns pane messages into session changes: a filter toggle refills the list, a spinner sends a
 * SpendingCommand, the plan arrows send a ColonyPlanCommand, and picking a column selects its star
 * and planet. Tick animates the planet columns, refreshes spinners and budget once per game
 * period, and refills the list when the known planets or colony owners change.
 */
using PellaDex.Data.Views;
using PellaDex.Sim;
using PellaDex.Sim.Commands;
using PellaDex.Sim.Galaxy;
using PellaDex.Sim.Numerics;
using PellaDex.Sim.Players;
using PellaDex.Ui.Widgets;

namespace PellaDex.Ui.Screens;

/// <summary>The Domestic policy screen (F5, view 17000): the budget, the display filters, the per-planet
/// list.</summary>
public sealed class DomesticPolicyScreen : Screen
{
  public const int ViewId = 17000;
  public const int PaletteIndex = 5;

  const int Columns = 17001;
  const int FirstFilter = 17003;
  /// <summary>
  /// Count of filter check boxes starting at FirstFilter, so ids 17003..17007; Handle and the
  /// constructor index DomesticFilters 0..4 by the same offset.
  /// </summary>
  const int Filters = 5;
  const int Captions = 17013;
  const int Advisor = 17014;
  /// <summary>
  /// Three spinners follow from here (17015..17017), one per spending field 0..2; their costs sit
  /// at FirstCost + field (17023..17025).
  /// </summary>
  const int FirstSpinner = 17015;
  const int FirstCost = 17023;
  const int Subsidy = 17026;
  const int Income = 17027;
  const int Net = 17028;
  const int Treasury = 17029;
  const int FleetCost = 17030;
  const int Map = 17033;
  const int Replace = 17038;
  const int PreviousPlan = 17039;
  const int NextPlan = 17040;

  const int ColumnActivated = 17101;

  const int FrameTime = 66; // 66 ms: the draw tick
  /// <summary>
  /// The budget refreshes when game tick / PeriodTicks changes: going from tick 79 to tick 80 moves
  /// the period from 1 to 2 and triggers a refresh.
  /// </summary>
  const int PeriodTicks = 40;

  /// <summary>
  /// Class 9000 gets a MapPane only when its details are ByteOptionDetails; any other class id, or
  /// 9000 with other details, gets null.
  /// </summary>
  static Pane? MakePanel(ViewNode node, int left, int top) => node.ClassId switch
  {
    9000 when node.Details is ByteOptionDetails details
      => new MapPane(node, left, top, details),
    19800 => new AdvisorPortraitPane(node, left, top),
    _ => null,
  };

  readonly GameSession _session;
  readonly string[] _planNames;
  /// <summary>
  /// Time of the last animation step, in the units Tick receives as now.
  /// </summary>
  long _lastFrame;
  long _period;
  /// <summary>
  /// Last PlanetsKey result; Tick refills the list only when a new key differs from it.
  /// </summary>
  string _planetsKey = "";

  Player Local => _session.Local;
  ListBoxPane List => Window.Get<ListBoxPane>(Columns);
  /// <summary>
  /// Null when nothing is selected or the selected row is not a PlanetColumn.
  /// </summary>
  PlanetColumn? Picked => List.Selected as PlanetColumn;

  public override WideLayout WideAt { get; }

  public DomesticPolicyScreen(UiApp app)
    : base(app, new ViewWindow(app.Assets, ViewId, PaletteIndex, ViewId, MakePanel))
  {
    app.Assets.Cursor.Show(50);
    _session = app.Session ?? throw new InvalidOperationException("The Domestic Policy window needs a game.");
    // The planet list and its caption strip stretch with the window; the map keeps its shape.
    var list = Window.Get(Columns);
    // The width split point is the list's horizontal midpoint relative to the root: a list at left
    // 20 with width 600 under a root at 0 gives 320.
    WideAt = new WideLayout(list.Left + list.Width / 2 - Window.Root.Left, 2);
    // The plans' names are read once; a name the player typed wins over the built-in one.
    _planNames = [.. Enumerable.Range(0, Local.PlanNames.Length).Select(slot => UiText.PlanName(app.Assets, Local, slot))];
    var advisor = Window.Get<AdvisorPortraitPane>(Advisor);
    advisor.Player = Local;
    advisor.Role = AdvisorRole.Production;
    // Check boxes are set in index order from the session, so they show what an earlier visit to
    // the screen left.
    for (int filter = 0; filter < Filters; filter++)
      Window.Get<CheckBoxPane>(FirstFilter + filter).Set(_session.DomesticFilters[filter]);
    Window.Get<HeaderBarPane>(Captions).Select(_session.DomesticSortColumn);
    Window.Get<MapPane>(Map).Session = _session;
    SyncSpinners();
    ShowBudget();
    // The key is stored before the first Fill, so the first Tick does not fill the list again.
    _planetsKey = PlanetsKey();
    Fill();
    PlanArrows();
    // Seeding the period here keeps the first Tick from syncing the spinners a second time.
    _period = _session.Game.Tick / PeriodTicks;
  }

  protected override void Widened(int extra, int extraHeight)
  {
    // Held at its proportions horizontally too, else a 4:3 screen stretches the equator into a lens.
    Window.Get<MapPane>(Map).KeepShape();
  }

  public override string? TooltipAt(int x, int y)
  {
    // Budget tips are tried first, in array order, and count only for shown panes under the point;
    // the first match wins.
    foreach (var (ids, tip) in _budgetTips)
      if (ids.Any(id => Window.Get(id) is { Shown: true } pane && pane.Inside(x, y))) return tip;
    var columnHeader = Window.Get<HeaderBarPane>(Captions);
    // Over the caption strip the code comes from the point; over the list body the header maps the
    // row position to a code; anywhere else there is no code and the switch returns null.
    int? code = columnHeader.Inside(x, y) ? columnHeader.CodeAt(x, y)
              : Window.Get(Columns).Inside(x, y) ? columnHeader.CodeOnRow(y) : null;
    // What each column shows, and the arrows that step the plan.
    return code switch
    {
      100 => "Empire\nWho the colony belongs to. Click a caption to sort the planets by it.",
      101 => "Planet\nThe planet's name. Click a column to pick its planet; double click to see its surface.",
      102 => "Habitability\nHow well your species can live there: good with breathable air and a tolerable temperature, fair with one of the two, bad with neither. It sets how many people the planet holds and how fast they grow.",
      103 => "Wealth Rating\nThe planet's riches: the income its people make is multiplied by it.",
      104 => "Population\nPeople now and the most the planet holds, and how much they grow in a year. People make the colony's income, research, espionage and construction.",
      105 => "Income\nWhat the colony earns in a year, less the upkeep of its orbitals.",
      106 => "Espionage\nThe colony's espionage points in a year: they pay for spy missions and guard against other empires' spies. Measured against your empire's people, so it can read below zero.",
      107 => "Research\nThe colony's research points in a year, toward new technologies.",
      108 => "Construction\nThe colony's construction points in a year. They go to its shipyard first, then to repairing and building orbitals, then to its improvements in plan order.",
      109 => "CP Subsidy\nBuys this colony construction points with money: each point adds one construction point a year, on top of what its people make, for 20 credits a year. Its shipyard, orbitals and improvements get built sooner. The points do not depend on its population or your Construction spending. When money runs short, subsidies are cut first.",
      110 => "Project\nThe colony's plan: which improvements it builds first. The arrows step through Quickest, Population, Construction, Research, Espionage and Finance.",
      _ => null,
    };
  }

  public override void Handle(UiMessage message, long now)
  {
    switch (message.Message)
    {
      // They keep the chosen column and return to the surface view.
      case ColumnActivated:
        // The pick is stored in the session before the switch, so the surface view opens on that
        // planet.
        ColumnPicked(); App.Switch(ScreenMode.PlanetarySurface, push: true); break;
      case >= FirstFilter and < FirstFilter + Filters:
        // A nonzero value means checked; the list is rebuilt at once.
        _session.DomesticFilters[message.Message - FirstFilter] = message.Value != 0; Fill(); break;
      case >= FirstSpinner and < FirstSpinner + 3:
        Spend(message.Message - FirstSpinner, message.Value); break;
      // For an eliminated player this case does not match, so the button does nothing.
      case Replace when !Local.Eliminated:
        App.Open(new GovernorPopup(App, _session, 2)); break;
      case PreviousPlan or NextPlan:
        StepPlan(message.Message == NextPlan ? 1 : -1); break;
      case Columns: ColumnPicked(); break;
      // The header's sort column is kept in the session.
      case 1104:
        _session.DomesticSortColumn = Window.Get<HeaderBarPane>(Captions).Selected; break;
      // The orbit display relays it here, with the view it came from.
      case Map when message.Value == 5: App.Switch(ScreenMode.SectorDisplay, push: true); break;
    }
  }

  public override void Tick(long now)
  {
    // One step per call at most: a late call advances the animation once and restarts the interval
    // from now.
    if (now - _lastFrame >= FrameTime)
    {
      _lastFrame = now;
      // One count of frames for every planet, so they keep in step.
      foreach (var planet in List.Rows.OfType<PlanetColumn>())
        planet.Advance(planet == List.Selected);
    }
    var period = _session.Game.Tick / PeriodTicks;
    if (period != _period)
    {
      _period = period;
      SyncSpinners();
      ShowBudget();
    }
    // The list follows the player's knowledge: a change of what is known, or of who holds a colony,
    // fills it again.
    string key = PlanetsKey();
    // Rebuilding on every Tick would clear the selection state each time; comparing keys limits it
    // to real changes.
    if (key != _planetsKey) { _planetsKey = key; Fill(); }
  }

  // Which planets the player knows, and whose colonies they hold.
  string PlanetsKey() => string.Join(",",
    _session.Game.Universe.Stars.Select(star => $"{star.Sight[Local.Index]}:{
      string.Join('.', star.Planets.Select(planet => planet.Colony?.Owner.Index ?? -1))}"));

  /// <summary>
  /// Clears and rebuilds the list in star order, then planet order within each star, and reselects
  /// the session's selected planet if it is listed again. A planet must pass both a habitability
  /// filter and a status filter.
  /// </summary>
  void Fill()
  {
    var filters = _session.DomesticFilters;
    var list = List;
    list.Clear();
    foreach (var star in _session.Game.Universe.Stars)
    {
      int seen = star.Sight[Local.Index];
      if (seen == 0) continue;                            // what the empire has visited
      foreach (var planet in star.Planets)
      {
        if (planet.Class == 5) continue;                  // nebulae are never listed
        // Habitability 2, 1 and 0 pair with filters 0, 1 and 2; a planet of habitability 1 shows
        // only while filters[1] is on.
        int habitability = Colony.Habitability(Local.Species, planet);
        bool detail                                        // the habitability filters
          = filters[0] && habitability == 2
          || filters[1] && habitability == 1
          || filters[2] && habitability == 0;
        var colony = seen == 2 ? planet.Colony : null;    // colonies on unexplored planets are never shown
        // filters[4] admits planets with no visible colony, filters[3] the local player's
        // colonies; colonies of other empires pass neither. A habitability-2 planet without a
        // colony needs both filters[0] and filters[4].
        bool status = filters[4] && colony is null
                      || filters[3] && colony?.Owner == Local;
        if (detail && status)
        {
          var column = new PlanetColumn(planet, star, Local) { PlanNames = _planNames };
          list.Add(column);
          // The session's selected planet is selected again in the rebuilt list.
          if (planet == _session.Selection) list.Select(column);
        }
      }
    }
  }

  void ColumnPicked()
  {
    // Without a planet column picked, nothing changes.
    if (Picked is not { } column) return;
    _session.SetCurrentStar(column.Star.Index);
    _session.Select(column.Planet);
    // The arrows follow the new pick.
    PlanArrows();
  }

  // REPLACE is always there; the arrows step the selected colony's plan, and need a colony of yours.
  void PlanArrows()
  {
    // False when nothing is picked, the planet has no colony, or another empire owns it.
    bool own = Picked?.Planet.Colony?.Owner == Local;
    Window.Get(PreviousPlan).Enabled = own;
    Window.Get(NextPlan).Enabled = own;
  }

  void StepPlan(int step)
  {
    var planet = Picked?.Planet;
    // Same ownership test as PlanArrows, so a stale enabled arrow still cannot change another
    // empire's plan.
    if (planet?.Colony is not { } colony || colony.Owner != Local) return;
    // Game.StepPlan gives the plan one step forward or back from the colony's current one; the
    // change goes through the session as a command rather than being set on the colony.
    _session.Send(new ColonyPlanCommand(Local.Index, planet.ObjectId, Game.StepPlan(colony, step)));
  }

  void Spend(int field, int value)
  {
    // An unchanged value sends no command.
    if (value == Local.Spending[field]) return;
    _session.Send(new SpendingCommand(Local.Index, field, value));
    ShowBudget();
  }

  void SyncSpinners()
  {
    for (int field = 0; field < 3; field++)
    {
      var spinner = Window.Get<SpinnerPane>(FirstSpinner + field);
      // Each spinner is written only when its value differs from the player's spending, converted
      // with X87.ToInt.
      int percent = X87.ToInt(Local.Spending[field]);
      if (spinner.Value != percent) spinner.Value = percent;
    }
  }

  // The costs are printed as whole credits, with the ledger's ",".
  void ShowBudget()
  {
    var local = Local;
    Money(Treasury, local.Money);
    Money(Income, Game.AnnualIncome(local));
    for (int field = 0; field < 3; field++)
      Money(FirstCost + field, Game.SpendingCost(local, field));
    Money(Subsidy, Game.SubsidyCost(local));
    Money(FleetCost, local.Upkeep);
    Money(Net, Game.NetIncome(local));
  }

  /// <summary>
  /// Prefixes string (104, 0) to the value converted with X87.ToInt and formatted with invariant
  /// group separators, so 12345 prints as "12,345".
  /// </summary>
  void Money(int id, double value)
    => Window.Get<TextLinePane>(id).Text = App.Assets.Strings.Get(new TextRef(104, 0))
      + X87.ToInt(value).ToString("#,0", System.Globalization.CultureInfo.InvariantCulture);
  // The budget window's costs: the rows 17019..17032 and the strip below the map (17034..17038).
  static readonly (int[] Ids, string Tip)[] _budgetTips =
  {
    (new[] { 17036, 17029 }, "Imperial Treasury\nYour money. Each year it gains your net income. If it runs out, construction subsidies are cut first, then research, espionage and construction spending, and upkeep left unpaid damages your ships and orbitals."),
    (new[] { 17034, 17027 }, "Annual Income\nWhat your colonies earn in a year, less the upkeep of your orbitals and shipyards. It grows with population, wealth rating and finance improvements, and with trade treaties."),
    (new[] { 17019, 17015, 17023 }, "Research spending\nHow much of the upkeep of your research improvements you pay, 0 to 100%. Your colonies make that share of their research points, which discover new technologies."),
    (new[] { 17020, 17016, 17024 }, "Espionage spending\nHow much of the upkeep of your espionage improvements you pay, 0 to 100%. Your colonies make that share of their espionage points, which pay for spy missions and guard against other empires' spies."),
    (new[] { 17021, 17017, 17025 }, "Construction spending\nHow much of the upkeep of your construction improvements you pay, 0 to 100%. Your colonies make that share of their construction points, which build ships, orbitals and improvements."),
    (new[] { 17022, 17026 }, "CP Subsidy Cost\nWhat you pay in a year to buy construction points at your colonies, 20 credits for each point. Bought points build that colony's ships, orbitals and improvements sooner. Set it for a colony on its planet screen (F7). When money runs short, subsidies are cut first."),
    (new[] { 17032, 17030 }, "Fleet Cost\nThe yearly upkeep of your ships. When the treasury cannot pay it, ships are damaged and can be lost."),
    (new[] { 17035, 17028 }, "Net Income\nWhat the treasury gains, or loses when negative, in a year: income less spending, subsidies and all upkeep."),
    (new[] { 17037, 17003, 17004, 17005, 17006, 17007 }, "Display Filters\nWhich planets the list below shows: by how well your species can live there (Good, Fair, Bad) and by status (your Colonized planets, Explored planets with no colony)."),
    (new[] { 17014, 17038 }, "Domestic advisor\nTheir skill raises every colony's construction. REPLACE picks another."),
    (new[] { 17039, 17040 }, "Project\nThe colony's plan: which improvements it builds first. The arrows step through Quickest, Population, Construction, Research, Espionage and Finance."),
  };
}
