using PellaDex.Data;
using PellaDex.Data.Views;
using PellaDex.Sim;
using PellaDex.Sim.Commands;
using PellaDex.Sim.Galaxy;
using PellaDex.Sim.Players;
using PellaDex.Ui.Widgets;

namespace PellaDex.Ui.Screens;

/// <summary>
/// The Fleet Control screen: this side's fleets and their ships, or its starship yards and the designs
/// they can build. When widened, only the galaxy map panel and its strips grow.
/// </summary>
public sealed class FleetCommandScreen : Screen
{
    public const int ViewId = 20000;
    public const int PaletteIndex = 5;

    // Button ids.
    private const int Map = 20001;
    private const int Advisor = 20002;
    private const int Replace = 20003;
    private const int ScrapButton = 20004;
    private const int UpgradeButton = 20005;
    private const int BuildButton = 20006;
    private const int StopButton = 20007;
    private const int FleetListButton = 20008;
    private const int YardListButton = 20009;
    private const int HowMany = 20010;

    // Group and list ids.
    private const int YardGroup = 20020;
    private const int YardList = 20021;
    private const int FleetGroup = 20040;
    private const int FleetList = 20041;
    private const int ShipList = 20043;
    private const int ShipHeadings = 20045;
    private const int FleetHeadings = 20046;
    private const int Preview = 20047;
    private const int Title = 20048;
    private const int YardHeadings = 20049;
    private const int DesignHeadings = 20050;

    // Row activation, which the lists report as the list's id + 100.
    private const int YardActivated = YardList + 100;
    private const int FleetActivated = FleetList + 100;
    private const int ShipActivated = ShipList + 100;

    /// <summary>One frame of the fleet rows' animation, in milliseconds.</summary>
    private const int RowFrameTime = 66;

    private readonly GameSession _session;

    private bool _yards;

    // A fill in progress must not read as a choice.
    private bool _ready;
    private long _lastFrame;

    // The keys the lists were last built from, so the tick refills on a change the server made
    // behind the window's back - a battle starting, a yard finishing - without doing it every frame.
    private string? _fleetsKey, _shipsKey, _yardsKey;

    public override WideLayout? WideAt { get; } = new(
        [(70, 25)],
        [ // The stars and planets strips stretch with the map.
            (299, 311, 17),
            (445, 453, 17),
        ]);

    public FleetCommandScreen(UiApp app) : base(app,
        new ViewWindow(app.Assets, ViewId, PaletteIndex, ViewId, MakePanel))
    {
        app.Assets.Cursor.Show(50);
        // The cursor is shown before the session check, so it is changed even when construction
        // throws.
        _session = app.Session ?? throw new InvalidOperationException("The Fleet Control window needs a game.");

        var map = Window.Get<MapPane>(Map);
        map.ViewMode = 0; // fleet control
        map.Session = _session;
        Window.Get<DesignPreviewPane>(Preview).TechById = _session.Game.Tables.Tech;

        // The headings open on the column each list last showed.
        Window.Get<HeaderBarPane>(DesignHeadings).Select(_session.DesignSortColumn);
        Window.Get<HeaderBarPane>(ShipHeadings).Select(_session.ShipSortColumn);
        Window.Get<HeaderBarPane>(FleetHeadings).Select(_session.FleetSortColumn);
        Window.Get<HeaderBarPane>(YardHeadings).Select(_session.YardSortColumn);

        // The portrait's mode follows the job it is doing, so it is set once and left.
        var advisor = Window.Get<AdvisorPortraitPane>(Advisor);
        advisor.Player = Local;
        advisor.Role = 3; // fleet
        advisor.Variant = 0; // neutral

        SetListMode(_session.FleetShowsYards);
        FillFleets();
        FillShips();
        FillYards();
        Refresh();

        // Nothing the user could have done yet, and the fills above did not come from one.
        Window.TakeMessages().ToList();
        // RememberHeadings is skipped until now, so the headings restored above are not written
        // straight back.
        _ready = true;
        // Taking the keys now stops the first tick from refilling lists that were just built.
        TakeKeys();
    }

    private static Pane? MakePanel(ViewNode node, int left, int top) => node switch
    {
        { ClassId: 9000, Details: ByteOptionDetails byteOption } => new MapPane(node, left, top, byteOption),
        { ClassId: 8038 } => new DesignPreviewPane(node, left, top),
        { ClassId: 19800 } => new AdvisorPortraitPane(node, left, top),
        _ => null,
    };

    private Player Local => _session.Local;

    private ListBoxPane Fleets => Window.Get<ListBoxPane>(FleetList);
    private ListBoxPane Yards => Window.Get<ListBoxPane>(YardList);
    private ListBoxPane Ships => Window.Get<ListBoxPane>(ShipList);

    private Fleet? PickedFleet => (Fleets.Selected as FleetRow)?.Fleet;
    private YardRow? PickedYard => Yards.Selected as YardRow;

    /// <summary>
    /// Only the map reshapes on widening, in line with the WideAt blits.
    /// </summary>
    protected override void Widened(int extra, int extraHeight) => Window.Get<MapPane>(Map).KeepShape();

    public override void Handle(UiMessage message, long now)
    {
        switch (message.Message)
        {
            case FleetListButton or YardListButton:
                SetListMode(message.Message == YardListButton);
                if (_yards)
                {
                    FillYards();
                }
                else
                {
                    FillFleets();
                }

                FillShips();
                Refresh();
                break;

            case FleetList:
                // The fleet group is hidden in yard mode, and its messages are ignored there.
                if (!_yards)
                {
                    FleetPicked();
                    FillShips();
                }

                break;

            case FleetActivated:
                if (message.Value >= 0 && message.Value < Fleets.Rows.Count)
                {
                    // The bounds check guards the row index reported by the list. The cast assumes
                    // the fleet list holds only FleetRow rows.
                    FleetActivatedAt((FleetRow)Fleets.Rows[message.Value]);
                }

                break;

            case YardList:
                if (_yards)
                {
                    YardPicked();
                }

                break;

            case YardActivated:
                if (message.Value >= 0 && message.Value < Yards.Rows.Count)
                {
                    PlanetToSector(((YardRow)Yards.Rows[message.Value]).Colony.Planet);
                }

                break;

            case ShipList:
                ShipPicked();
                break;

            case BuildButton or ShipActivated:
                Build();
                break;

            case StopButton:
                Stop();
                break;

            case Replace:
                if (!Local.Eliminated)
                {
                    App.Open(new GovernorPopup(App, _session, 3)); // government
                }

                break;

            case ScrapButton:
                AskToScrap();
                break;

            case UpgradeButton:
                if (PickedFleet is { } ship)
                {
                    _session.Select(ship);
                    App.Open(new UpgradePopup(App, _session));
                }

                break;

            case 1104: // a heading was picked
                if (_ready)
                {
                    RememberHeadings(message.Value);
                }

                break;

            // Sector View, from the map's mode buttons.
            case Map when message.Value == 5:
                App.Switch(ScreenMode.SectorDisplay);
                break;
        }
    }

    public override void Tick(long now)
    {
        // The fleet rows' animation advances every 66 ms; the lists are checked against the game every tick.
        if (now - _lastFrame >= RowFrameTime)
        {
            _lastFrame = now;
            foreach (var row in Fleets.Rows.OfType<FleetRow>())
            {
                row.Advance();
            }
        }

        // Only one branch runs per tick, checked in this order. FillFleets ends in Refresh, which
        // refills the ships, so a fleet change covers a ship change seen in the same tick.
        // TakeKeys below then records all three keys, so the skipped branches do not fire on the
        // next tick.
        var (fleets, ships, yards) = Keys();
        if (fleets != _fleetsKey)
        {
            FillFleets();
        }
        else if (ships != _shipsKey)
        {
            // The yard list does not show ships, and refilling it would move the pick.
            if (!_yards)
            {
                FillShips();
            }
        }
        else if (yards != _yardsKey)
        {
            // In yard mode, Refresh recomputes the yard buttons, but the yard rows themselves are
            // not rebuilt here.
            Refresh();
        }

        TakeKeys();
    }

    // The last thing the lists were built from: the fleets this side owns, where each is and what is in
    // it and in combat, and the colonies' structures and what each is doing. A change to any of it is
    // one they were not built from, whoever made it.
    private (string Fleets, string Ships, string Yards) Keys()
    {
        // The star is part of the key, so a fleet moving between stars rebuilds the list.
        var fleets = string.Join(",", Local.Fleets.Select(f => $"{f.ObjectId}@{f.Star}"));
        var ships = string.Join(",", Local.Fleets.Select(f =>
            (f.InCombat ? "!" : "") + string.Join(".", f.Ships.Select(s => s.ShipId))));
        var yards = string.Join(",", Local.Colonies.Select(
            c => $"{c.Structures.Count}:" + string.Join(".", c.Structures.Select(s =>
                $"{s.Count}/{s.Queue.Count}/{(s.Percent >= 100 ? 1 : 0)}"))));
        return (fleets, ships, yards);
    }

    private void TakeKeys() => (_fleetsKey, _shipsKey, _yardsKey) = Keys();

    private void RememberHeadings(int code)
    {
        // The codes 700-704 only flag the headings for re-sorting, so only a column the user chose
        // is written back.
        if (code is >= 700 and <= 704)
        {
            return;
        }

        // All four columns are saved together, including those of the hidden list, so each list
        // reopens on its own column.
        _session.ShipSortColumn = Window.Get<HeaderBarPane>(ShipHeadings).Selected;
        _session.DesignSortColumn = Window.Get<HeaderBarPane>(DesignHeadings).Selected;
        _session.FleetSortColumn = Window.Get<HeaderBarPane>(FleetHeadings).Selected;
        _session.YardSortColumn = Window.Get<HeaderBarPane>(YardHeadings).Selected;
    }

    /// <summary>The fleet list and the yard list share the screen.</summary>
    private void SetListMode(bool yards)
    {
        _yards = yards;
        // The mode is stored in the session, so the screen reopens in the same mode.
        _session.FleetShowsYards = yards;
        Window.Get(FleetGroup).Visible = !yards;
        Window.Get(YardGroup).Visible = yards;
        Window.Get<ButtonPane>(FleetListButton).Pressed = !yards;
        Window.Get<ButtonPane>(YardListButton).Pressed = yards;
    }

    // ---- The lists ------------------------------------------------------------------------------

    /// <summary>This side's fleets, keeping the selected one across the rebuild.</summary>
    private void FillFleets()
    {
        var picked = _session.Selection as Fleet;
        var list = Fleets;
        list.Clear();
        foreach (var fleet in Local.Fleets)
        {
            var row = new FleetRow(fleet);
            list.Add(row);
            // Matching is by reference to the session's selected object, not by value.
            if (ReferenceEquals(fleet, picked))
            {
                list.Select(row);
            }
        }

        // Always a row selected - the title names one - and the first is the fallback.
        if (list.Selected is null)
        {
            // If the list is empty, nothing is selected. The fleet is only treated as picked in
            // fleet mode, because picking changes the title and the session's selection.
            list.Select(list.Rows.Count > 0 ? list.Rows[0] : null);
            if (!_yards)
            {
                FleetPicked();
                FillShips();
            }
        }

        // Refresh also refills the ship list, so the ships always follow the fleet picked here.
        Refresh();
    }

    /// <summary>The colonies with a starship yard, one row each.</summary>
    private void FillYards()
    {
        var picked = _session.Selection as Planet;
        var list = Yards;
        list.Clear();
        foreach (var colony in Local.Colonies)
        {
            // A colony without a starship yard gets no row.
            if (colony.FirstOfKind(StructureKind.Shipyard) is { } yard)
            {
                var row = new YardRow(colony, yard);
                list.Add(row);
                if (ReferenceEquals(colony.Planet, picked))
                {
                    list.Select(row);
                }
            }
        }

        if (list.Selected is null)
        {
            list.Select(list.Rows.Count > 0 ? list.Rows[0] : null);
            if (_yards)
            {
                YardPicked();
            }
        }
    }

    /// <summary>
    /// A fleet's ships, or in yard mode this side's designs, keeping the last design chosen.
    /// </summary>
    private void FillShips()
    {
        var list = Ships;
        list.Clear();

        if (!_yards)
        {
            // The sort column is set ahead of the fill, so the headings and the list agree on the order.
            Window.Get<HeaderBarPane>(ShipHeadings).Select(_session.ShipSortColumn);
            foreach (var ship in PickedFleet?.Ships ?? [])
            {
                list.Add(new ShipRow(ship));
            }
        }
        else
        {
            Window.Get<HeaderBarPane>(DesignHeadings).Select(_session.DesignSortColumn);
            // OfType skips null slots in the designs collection.
            foreach (var design in Local.Designs.OfType<Design>())
            {
                var row = new DesignRow(design);
                list.Add(row);
                // Where several designs share the slot, the last matching row stays selected.
                if (design.Slot == _session.LastDesignSlot)
                {
                    list.Select(row);
                }
            }
        }

        if (list.Selected is null)
        {
            list.Select(list.Rows.Count > 0 ? list.Rows[0] : null);
            // In yard mode, ShipPicked writes the fallback design back to LastDesignSlot.
            ShipPicked();
        }
    }

    // ---- The panels -----------------------------------------------------------------------------

    /// <summary>
    /// The preview panel, the list headings and the control buttons.
    /// </summary>
    private void Refresh()
    {
        var preview = Window.Get<DesignPreviewPane>(Preview);

        // The two groups share one canvas; only the one showing has its headings.
        Show(ShipHeadings, !_yards);
        Show(DesignHeadings, _yards);
        // Every refresh rebuilds the ship or design list from scratch.
        FillShips();

        // The preview shows a design in yard mode and a starship otherwise.
        preview.Mode = _yards ? 1 : 0;
        if (Ships.Selected is { } row)
        {
            preview.Design = Shown(row);
        }

        if (!_yards)
        {
            var fleet = PickedFleet;
            var eliminated = Local.Eliminated;
            Window.Get(UpgradeButton).Enabled = !eliminated && fleet is not null && Game.AtShipyard(fleet);
            Window.Get(BuildButton).Enabled = false;
            Window.Get(StopButton).Enabled = false;
            Window.Get(HowMany).Enabled = false;

            // An eliminated side's screen is read-only, and a lone ship in the only fleet cannot be scrapped.
            Window.Get(ScrapButton).Enabled = !eliminated && fleet is not null && !fleet.InCombat
                && (Fleets.Rows.Count != 1 || Ships.Rows.Count != 1);
            return;
        }

        // Yard mode: the fleet buttons are off and the yard decides the rest.
        Window.Get(UpgradeButton).Enabled = false;
        Window.Get(ScrapButton).Enabled = false;
        YardButtons();
    }

    /// <summary>
    /// The yard's buttons and the How Many? field: building only when the yard is idle and ready,
    /// stopping otherwise.
    /// </summary>
    private void YardButtons()
    {
        var yard = PickedYard?.Yard;
        // An empty queue is not enough; the yard must also be at 100%.
        var buildable = yard is not null && yard.Queue.Count == 0 && yard.Percent >= 100;
        Window.Get(BuildButton).Enabled = buildable;
        Window.Get(HowMany).Enabled = buildable;
        // A yard that is not ready to build gets Stop, even when its queue is empty.
        Window.Get(StopButton).Enabled = yard is not null && !buildable;
    }

    private static Design? Shown(ListRow row) => row switch
    {
        ShipRow ship => ship.Ship,
        DesignRow design => design.Design,
        _ => null,
    };

    /// <summary>A fleet was picked: the title, the current star, the upgrade availability.</summary>
    private void FleetPicked()
    {
        if (PickedFleet is not { } fleet)
        {
            return;
        }

        Window.Get<TextLinePane>(Title).Text = fleet.Name;
        // Picking a fleet moves the session's current star and selection, and other screens use
        // both.
        _session.SetCurrentStar(fleet.Star);
        _session.Select(fleet);

        // An eliminated side's screen is read-only.
        Window.Get(UpgradeButton).Enabled = !Local.Eliminated && Game.AtShipyard(fleet);
    }

    /// <summary>A yard was picked: the title and the yard's buttons.</summary>
    private void YardPicked()
    {
        if (PickedYard is not { } row)
        {
            return;
        }

        var planet = row.Colony.Planet;

        // " Starship Yard" after the name.
        Window.Get<TextLinePane>(Title).Text =
            planet.Name + App.Assets.Strings.Get(new TextRef(82, 0));
        _session.SetCurrentStar(row.Colony.Star);
        _session.Select(planet);

        YardButtons();
    }

    /// <summary>A ship or design was picked: the preview's repaint.</summary>
    private void ShipPicked()
    {
        // An empty list leaves no row, and the preview is cleared.
        var design = Ships.Selected is { } row ? Shown(row) : null;
        Window.Get<DesignPreviewPane>(Preview).Design = design;

        // In yard mode, which starship a yard now builds.
        if (_yards && design is not null)
        {
            _session.LastDesignSlot = design.Slot;
        }
    }

    /// <summary>
    /// A double-clicked fleet goes to the Combat View while the fleet fights, and is put in full view
    /// in Sector View otherwise.
    /// </summary>
    private void FleetActivatedAt(FleetRow row)
    {
        _session.SetCurrentStar(row.Fleet.Star);
        if (row.Fleet.InCombat)
        {
            App.Switch(ScreenMode.Combat);
            return;
        }

        _session.Select(row.Fleet);
        App.Switch(ScreenMode.SectorDisplay);
    }

    /// <summary>Sector View, at the star the colony is in.</summary>
    private void PlanetToSector(Planet planet)
    {
        // First throws if no star holds the planet.
        _session.SetCurrentStar(_session.Game.Universe.Stars.First(s => s.Planets.Contains(planet)).Index);
        _session.Select(planet);
        App.Switch(ScreenMode.SectorDisplay);
    }

    /// <summary>Orders ships from the yard's planet with the chosen design and count.</summary>
    private void Build()
    {
        // The queue is checked again because a double-clicked design row arrives as ShipActivated
        // and never passes through the disabled Build button.
        if (!_yards || PickedYard is not { Yard.Queue.Count: 0 } row || Ships.Selected is not DesignRow design)
        {
            return;
        }

        _session.Send(new OrderShipsCommand(Local.Index, row.Colony.Planet.ObjectId, design.Design.Slot,
            Window.Get<SpinnerPane>(HowMany).Value));
        Refresh();
    }

    /// <summary>Stops the picked yard's work.</summary>
    private void Stop()
    {
        if (PickedYard is not { } row)
        {
            return;
        }

        _session.Send(new StopWorkCommand(Local.Index, row.Colony.Planet.ObjectId));
        Refresh();
    }

    /// <summary>Asks whether to scrap the picked ship, then scraps it.</summary>
    private void AskToScrap()
    {
        if (Ships.Selected is not ShipRow { Ship: { } ship } || PickedFleet is not { } fleet
            || fleet.InCombat || fleet.Owner != Local)
        {
            return;
        }

        var strings = App.Assets.Strings;
        var text = strings.Get(new TextRef(84, 0))
            + strings.Get(new TextRef(84, 8))
            + ship.Name + "?";

        App.Confirm(text, () =>
        {
            // The ship was captured when the question was asked, so the command names that ship
            // even if the pick has changed since.
            _session.Send(new ScrapShipCommand(Local.Index, ship.ShipId));
            // The confirmation returns later. By then the screen may have been replaced or
            // switched to yard mode, and refilling the ship list then would show the wrong
            // content.
            if (ReferenceEquals(App.Current, this) && !_yards)
            {
                FillShips();
            }
        });
    }

    private void Show(int id, bool shown)
    {
        var pane = Window.Get(id);
        pane.Visible = shown;
        // A hidden heading is disabled as well, so it takes no input.
        pane.Enabled = shown;
    }
}
