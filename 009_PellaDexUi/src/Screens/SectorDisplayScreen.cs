/*
 * Drives the Sector Display: the window is built from view nodes (custom panes come from
 * MakePanel), its maps and panels are tied to the game session, and the side panel shows a set of
 * button groups chosen from the current selection. Handle turns pane messages into screen
 * switches, order modes on both maps, session commands or a change of panel. ShowPanels maps the
 * selection to a state, and ShowState hides every group before showing the ones for that state.
 * _state is shared by these steps, so after a command is sent, ShowState(_state) re-checks which
 * buttons still apply. Tick calls ShowPanels again whenever the session's SelectionVersion moves
 * past the one last seen.
 */
using System.Collections.Generic;
using PellaDex.Data.Views;
using PellaDex.Render;
using PellaDex.Sim;
using PellaDex.Sim.Commands;
using PellaDex.Sim.Combat;
using PellaDex.Sim.Galaxy;
using PellaDex.Sim.Players;
using PellaDex.Ui.Widgets;

namespace PellaDex.Ui.Screens;

/// <summary>Sector Display (view 13000), §4.26: planet and fleet panels with their task buttons.</summary>
public sealed class SectorDisplayScreen : Screen
{
    public const int ViewId = 13000;
    public const int PaletteIndex = 5;
    private const int BigMap = 13100, SmallMap = 13101, Info = 13104, Help = 13105, ShipsPicture = 13900, FleetPanel = 13901;
    private const int PlanetGroup = 13200, ExaminePlanet = 13201, ColonizePlanet = 13202, BuildAShip = 13203,
                      Abandon = 13204, ScrapOrbital = 13205, StopWork = 13206, BuildOrbital = 13207;
    private const int FleetGroup = 13220, ExamineFleet = 13221, MoveButton = 13222, AttackButton = 13223,
                      InterdictButton = 13224, ColonizeButton = 13225, OrbitalGroup = 13230, FirstOrbital = 13231,
                      ScrapGroup = 13240, FirstScrap = 13241, NothingGroup = 13600, EmptyGroup = 13700,
                      GovernorGroup = 13800, GovernorButton = 13103, Fire = 13801, GovernorPortrait = 13802,
                      FirstGovernorValue = 13803, GovernorTitle = 13811;
    private const int BuildGroup = 13920, BuildTitle = 13921, DesignList = 13922, Headings = 13924, Preview = 13925,
                      HowMany = 13926, BuildShip = 13927, ListActivated = 14022;
    /// <summary>
    /// _state holds either one of these three values or a group id such as GovernorGroup,
    /// OrbitalGroup, ScrapGroup or BuildGroup. That works only while these small values differ from
    /// every group id.
    /// </summary>
    private const int NothingState = 0, PlanetState = 1, FleetState = 2;
    /// <summary>
    /// ShowState hides every entry here before it shows the groups for the new state, so a group
    /// missing from this list would stay on screen.
    /// </summary>
    private static readonly int[] _groups =
        [PlanetGroup, FleetGroup, OrbitalGroup, ScrapGroup, NothingGroup, EmptyGroup, GovernorGroup, BuildGroup];
    /// <summary>
    /// Button FirstOrbital + i and button FirstScrap + i both stand for _orbitalKinds[i]. The six
    /// entries match the six-button ranges checked in Handle, HelpText and ShowState.
    /// </summary>
    private static readonly int[] _orbitalKinds = [9, 7, 8, 10, 6, 5];

    /// <summary>The help string for each button that has a fixed one.</summary>
    private static readonly Dictionary<int, int> _help = new()
    {
        [ExaminePlanet] = 0, [ColonizePlanet] = 1, [Abandon] = 2, [BuildAShip] = 3, [BuildOrbital] = 4, [StopWork] = 5,
        [ScrapOrbital] = 18, [ExamineFleet] = 6, [MoveButton] = 7, [AttackButton] = 8,
        [InterdictButton] = 9, [ColonizeButton] = 11,
    };

    /// <summary>
    /// The indices passed to the governor's Value, shown in order in the text lines
    /// FirstGovernorValue + 0 to + 3.
    /// </summary>
    private static readonly int[] _governorFields = [2, 0, 1, 3];

    /// <summary>
    /// The session's SelectionVersion at the last ShowPanels. Tick compares against it to notice a
    /// new selection.
    /// </summary>
    private int _seenSelection;
    private int _state = NothingState;

    /// <summary>
    /// The panel rectangle relative to the window root. DrawPanelSky lengthens it by
    /// Window.ExtraHeight.
    /// </summary>
    const int PanelLeft = 20, PanelTop = 27, PanelWidth = 150, PanelHeight = 422;
    // The panel's own sky, the same each time: a line every 25 pixels from its corner, in a dim green.
    private readonly GridSky _panelSky = new(SystemSky.Seed("Sector Display"), 0, 0, 25, new(0, 96, 0));

    public SectorDisplayScreen(UiApp app) :
        base(app, new ViewWindow(app.Assets, ViewId, PaletteIndex, ViewId, MakePanel))
    {
        Window.OverBackground = DrawPanelSky;
        // The big map is the centrepiece map, its small one the picture in the corner (§4.26).
        var big = Window.Get<MapPane>(BigMap);
        big.ViewMode = 1;
        big.BigLook = true;
        big.MadeSky = app.Preferences.Flag("MadeSkies");
        big.Session = app.Session;
        var small = Window.Get<MapPane>(SmallMap);
        small.ViewMode = 0;
        small.Session = app.Session;
        Window.Get<InfoPanelPane>(Info).Session = app.Session;
        Window.Get<FleetPanelPane>(FleetPanel).Session = app.Session;
        var preview = Window.Get<DesignPreviewPane>(Preview);
        // The preview gets the tech table only when a game exists; without one it is left unset.
        if (app.Session is { } session) preview.TechById = session.Game.Tables.Tech;
        Window.Get<HeaderBarPane>(Headings).Select(app.Session?.BuildSortColumn ?? 0);
        // The build buttons arrive as messages too, but they belong to the build panel.
        Window.TakeMessages().ToList();
        // Without a session, no panels are shown here, since the Session property would throw.
        if (app.Session is not null) ShowPanels();
    }

    /// <summary>
    /// Called by ViewWindow for each view node. Any class id not listed here returns null, and a
    /// 9000 node whose Details are not ByteOptionDetails returns null as well.
    /// </summary>
    private static Pane? MakePanel(ViewNode node, int left, int top) => node.ClassId switch
    {
        9000 when node.Details is ByteOptionDetails details =>
            new MapPane(node, left, top, details),
        19650 => new InfoPanelPane(node, left, top),
        19800 => new AdvisorPortraitPane(node, left, top),
        13002 => new FleetPanelPane(node, left, top),
        8038 => new DesignPreviewPane(node, left, top),
        _ => null,
    };

    private void DrawPanelSky(Framebuffer target)
    {
        // The grid is drawn only when the window has grown taller, and it then fills the panel
        // down to the added height.
        if (Window.ExtraHeight <= 0) return;
        _panelSky.Draw(target, Window.Root.Left + PanelLeft, Window.Root.Top + PanelTop,
            PanelWidth, PanelHeight + Window.ExtraHeight);
    }

    /// <summary>
    /// Both maps, so that SetOrderMode can keep them in the same mode.
    /// </summary>
    private IEnumerable<MapPane> Maps => [Window.Get<MapPane>(BigMap), Window.Get<MapPane>(SmallMap)];
    /// <summary>
    /// Every handler below reads this, so it throws if no game is loaded.
    /// </summary>
    private GameSession Session => App.Session ?? throw new InvalidOperationException("The Sector Display needs a game.");

    public override WideLayout WideAt { get; } = new(
        [(268, 20), (333, 22)],
        [(296, 307, 17), (442, 452, 17)],
        [(227 + 18, 49 - 34), (408 + 18, 49 - 34)],
        2, true,
        [(0, 19), (170, 177), (446, 451), (618, 639)],
        // The build controls move to the bottom margin; the design list grows, the preview does not.
        new Dictionary<int, IReadOnlyList<(int, int)>> { [BuildGroup] = [(227 + 18, 49 - 34)] });

    /// <summary>
    /// The extra width and height are not used here; only the maps' shape is kept.
    /// </summary>
    protected override void Widened(int extra, int extraHeight)
    {
        Window.Get<MapPane>(BigMap).KeepShape();   // a circular galaxy stays round at either bound
        Window.Get<MapPane>(SmallMap).KeepShape();
    }

    public override void Handle(UiMessage message, long now)
    {
        switch (message.Message)
        {
            // A map message with Value 3 is handled exactly like the Examine Planet button: the
            // order mode is reset before the switch, so the mode does not carry into the next
            // screen.
            case BigMap or SmallMap when message.Value == 3:
            case ExaminePlanet:
                SetOrderMode(0);
                App.Switch(ScreenMode.PlanetarySurface, true);
                break;
            case BigMap or SmallMap when message.Value == 2:
            case ExamineFleet:
                SetOrderMode(0);
                App.Switch(ScreenMode.FleetCommand, true);
                break;
            // && binds tighter than ||, so Value 1 always opens combat, while Value 5 opens it
            // only when some battle is at the current star. With no such battle, a Value 5 message
            // matches no case and is ignored.
            case BigMap or SmallMap when message.Value == 1
                || message.Value == 5 && Session.Game.Battles.Any(b => b.Star == Session.CurrentStar):
                SetOrderMode(0);
                App.Switch(ScreenMode.Combat, true);
                break;
            // 3001 puts the help for the button id carried in Value on the help line, and 3002
            // clears it.
            case 3001: Window.Get<TextLinePane>(Help).Text = HelpText(message.Value); break;
            case 3002: Window.Get<TextLinePane>(Help).Text = ""; break;
            case 1014:        // the sector map putting the last order aside
                SetOrderMode(0);
                break;
            // The fleet group's three order pickers leave their mode for the destination
            // the map just chose, which the session will then hand back as Cancel (§4.30).
            case MoveButton: SetOrderMode(1); break;
            case AttackButton: SetOrderMode(2); break;
            case ColonizeButton: SetOrderMode(3); break;
            // This applies only with a fleet selected. The toggle is sent at once, with no map
            // pick, so the mode goes straight back to 0.
            case InterdictButton when Session.Selection is Fleet fleet:
                Session.Send(new FleetOrderCommand(Session.Local.Index, fleet.ObjectId, FleetOrderKind.ToggleIntercept, -1, 0, 0, false));
                SetOrderMode(0);
                break;
            case ColonizePlanet: Colonize(); break;
            // This case must come before the next one: a second press while the governor panel is
            // up returns to the selection's panels. Otherwise the panel opens, unless the local
            // player is eliminated.
            case GovernorButton when _state == GovernorGroup: ShowPanels(); break;   // back to the planet (§4.26 f)
            case GovernorButton when !Session.Local.Eliminated: ShowState(GovernorGroup); break;
            case Fire when Governor() is { } governor:
                Session.Send(new FireGovernorCommand(Session.Local.Index, governor.Id));
                ShowGovernor();
                break;
            case BuildAShip: ShowBuildPanel(); break;
            case BuildOrbital: ShowState(OrbitalGroup); break;
            case ScrapOrbital: ShowState(ScrapGroup); break;
            case StopWork when Session.Selection is Planet planet:
                Session.Send(new StopWorkCommand(Session.Local.Index, planet.ObjectId));
                // Re-running the current state re-checks which planet buttons still apply after
                // the command.
                ShowState(_state);
                break;
            case Abandon when Session.Selection is Planet planet: AskToAbandon(planet); break;
            // For example, message FirstOrbital + 2 picks _orbitalKinds[2], which is 8.
            // Session.Game.BestOrbital is then asked for kind 8, and its result is sent for the
            // selected planet.
            case >= FirstOrbital and < FirstOrbital + 6 when Session.Selection is Planet planet:
                Session.Send(new OrbitalCommand(Session.Local.Index, planet.ObjectId,
                    Session.Game.BestOrbital(Session.Local, _orbitalKinds[message.Message - FirstOrbital])));
                ShowState(_state);
                break;
            case >= FirstScrap and < FirstScrap + 6 when Session.Selection is Planet planet:
                AskToScrap(planet, _orbitalKinds[message.Message - FirstScrap]);
                break;
            case BuildShip: Build(); break;
            // The chosen column is kept in the session, and the constructor reselects it when the
            // screen is built again.
            case 1104: Session.BuildSortColumn = Window.Get<HeaderBarPane>(Headings).Selected; break;
            case DesignList: PreviewSelected(); break;
            // Activating a list row builds, exactly as the Build Ship button does.
            case ListActivated: Build(); break;
        }
    }

    public override void Tick(long now)
    {
        var session = App.Session;
        // A new selection rebuilds everything, which also leaves the governor panel. Only when the
        // selection is unchanged is the governor panel refreshed on each tick.
        if (session is not null && session.SelectionVersion != _seenSelection) ShowPanels();
        else if (_state == GovernorGroup) ShowGovernor();   // the portrait's eyes, the percentages (§5.6)
    }

    /// <summary>One mode for both maps, since the human sees the same map in both (§4.30).</summary>
    private void SetOrderMode(int mode) { foreach (var map in Maps) map.OrderMode = mode; }

    /// <summary>The help line for the button we are over.</summary>
    private string HelpText(int button)
    {
        // For an orbital button, the string is 12 + offset, plus 13 when the planet already has
        // that kind: FirstOrbital + 1 gives 13, or 26 with one present. For a scrap button, it is
        // 19 + offset, plus 12 when more than one of that kind is present: FirstScrap gives 19, or
        // 31. Other buttons come from _help, and -1 there means no text.
        int number = button is >= FirstOrbital and < FirstOrbital + 6
            ? 12 + (Stack(_orbitalKinds[button - FirstOrbital]) is null ? 0 : 13) + (button - FirstOrbital)
            : button is >= FirstScrap and < FirstScrap + 6
                ? 19 + ((Stack(_orbitalKinds[button - FirstScrap])?.Count ?? 0) > 1 ? 12 : 0) + (button - FirstScrap)
                : _help.GetValueOrDefault(button, -1);
        // Help strings are read from the BigMap string group, and a negative number gives an empty
        // line.
        return number is < 0 ? "" : App.Assets.Strings.Get(new TextRef(BigMap, number));
    }

    /// <summary>
    /// This is null when the selection is not a planet, the planet has no colony, or no structure
    /// of that kind exists.
    /// </summary>
    private Structure? Stack(int kind) => (Session.Selection as Planet)?.Colony?.FirstOfKind(kind);

    private void Colonize()
    {
        // Only an uncolonized planet of any class but 5 can be colonized. First throws if no star
        // lists the planet.
        if (Session.Selection is not Planet { Colony: null } planet || planet.Class == 5) return;
        var star = Session.Game.Universe.Stars.First(s => s.Planets.Contains(planet));
        // The first local fleet at that star that carries a colony ship is used; with none,
        // nothing is sent.
        var carrier = star.Fleets.FirstOrDefault(f => f.Owner == Session.Local && Game.ColonyShips(f) > 0);
        if (carrier is null) return;
        // The carrier goes through SplitOff before the colonize order is sent, and the order
        // replaces the fleet's others.
        Session.SplitOff(carrier);
        Session.Send(new FleetOrderCommand(Session.Local.Index, carrier.ObjectId, FleetOrderKind.Colonize,
            planet.ObjectId, 0, 0, Replace: true));
    }

    private void AskToScrap(Planet planet, int kind)
    {
        var strings = App.Assets.Strings;
        // The question is string 84,0 followed by the kind's name at index + 2. For example, kind
        // 7 is at index 1, so string 84,3 is used.
        string name = strings.Get(new TextRef(84, 0)) + strings.Get(new TextRef(84, Array.IndexOf(_orbitalKinds, kind) + 2));
        App.Confirm(name, () =>
        {
            // Nothing is sent unless the player confirms. ShowState(_state) then re-checks the
            // buttons.
            Session.Send(new ScrapStructureCommand(Session.Local.Index, planet.ObjectId, kind));
            ShowState(_state);
        });
    }

    private void AskToAbandon(Planet planet)
    {
        var strings = App.Assets.Strings;
        string name = strings.Get(new TextRef(84, 0)) + strings.Get(new TextRef(84, 1)) + planet.Name + "?";
        App.Confirm(name, () =>
        {
            // The events returned by Send go to App.GameEvents. The panel is redrawn only if this
            // screen is still the current one afterwards.
            App.GameEvents(Session.Send(new AbandonCommand(Session.Local.Index, planet.ObjectId)));
            if (App.Current == this) ShowState(PlanetState);   // the planet just gave way to the rock (§4.45)
        });
    }

    private void ShowBuildPanel()
    {
        ShowState(BuildGroup);
        var list = Window.Get<ListBoxPane>(DesignList);
        list.Clear();
        // OfType keeps only Design entries, so any other entry in Designs is skipped.
        foreach (var design in Session.Local.Designs.OfType<Design>())
            list.Add(new DesignRow(design));
        // The design last previewed is reselected when its slot is still in the list; otherwise
        // nothing is selected and the preview is left as it was.
        var last = list.Rows.OfType<DesignRow>().FirstOrDefault(r => r.Design.Slot == Session.LastDesignSlot);
        if (last is not null)
        {
            list.Select(last);
            Window.Get<DesignPreviewPane>(Preview).Design = last.Design;
        }
        Window.Get<TextLinePane>(BuildTitle).Text = (Session.Selection as Planet)?.Name ?? "";
    }

    /// <summary>At the click; the old game redrew only at its next tick.</summary>
    private void PreviewSelected()
    {
        var row = Window.Get<ListBoxPane>(DesignList).Selected as DesignRow;
        Window.Get<DesignPreviewPane>(Preview).Design = row?.Design;
        // With no row selected, the preview is cleared but the remembered slot is kept.
        Session.LastDesignSlot = row?.Design.Slot ?? Session.LastDesignSlot;
    }

    private void Build()
    {
        // Building needs both a selected design row and a selected planet; if either is missing,
        // nothing is sent.
        if (Window.Get<ListBoxPane>(DesignList).Selected is not DesignRow row
            || Session.Selection is not Planet planet) return;
        Session.Send(new OrderShipsCommand(Session.Local.Index, planet.ObjectId, row.Design.Slot,
            Window.Get<SpinnerPane>(HowMany).Value));
        // Going back to the planet state closes the build panel and re-checks the planet's
        // buttons.
        ShowState(PlanetState);
    }

    /// <summary>The governor over our current system, if we have one (§4.32).</summary>
    private Advisor? Governor() => Session.Local.Advisors.FirstOrDefault(a => a.IsGovernor && a.Star == Session.CurrentStar);

    private void ShowGovernor()
    {
        var portrait = Window.Get<AdvisorPortraitPane>(GovernorPortrait);
        portrait.Player = Session.Local;
        portrait.Role = 5;
        portrait.Star = Session.CurrentStar;
        portrait.Variant = 0;
        var governor = Governor();
        var strings = App.Assets.Strings;
        for (int i = 0; i < _governorFields.Length; i++)
        {
            // Each value is scaled by 100 and truncated by the int cast, so 0.456 shows as "45"
            // followed by string 109,2. With no governor, every line is blank.
            string value = governor is null ? ""
                : ((int)(governor.Value(_governorFields[i]) * 100)).ToString(System.Globalization.CultureInfo.InvariantCulture)
                  + strings.Get(new TextRef(109, 2));
            Window.Get<TextLinePane>(FirstGovernorValue + i).Text = value;
        }
        Window.Get<WrappedTextPane>(GovernorTitle).Text =
            strings.Get(new TextRef(83, 5)) + Session.Current.Name + strings.Get(new TextRef(83, 6));
    }

    /// <summary>The groups not proper to what we select are removed altogether (§4.26 a-c); which
    /// buttons appear depends on what the system holds (§6.11, §6.28; <see cref="Game"/>).</summary>
    private void ShowPanels()
    {
        // The version is recorded first, so Tick does not rebuild again for the same selection.
        _seenSelection = Session.SelectionVersion;
        SetOrderMode(0);
        // The fleet panel gets null for any selection that is not a fleet.
        Window.Get<FleetPanelPane>(FleetPanel).Fleet = Session.Selection as Fleet;
        ShowState(Session.Selection switch
        {
            Planet => PlanetState,
            Fleet => FleetState,
            _ => NothingState,
        });
    }

    private void ShowState(int state)
    {
        _state = state;
        foreach (int group in _groups) Show(group, false);
        bool normal = state != BuildGroup;   // the build panel covers the title and the descriptions (§4.26 e)
        Show(Info, normal);
        Show(Help, normal);
        Show(FleetPanel, state == FleetState);   // the fleet panel is none of the groups'; the build panel covers it too
        if (state != FleetState) Show(ShipsPicture, false);   // proper to the fleet panel alone (§2.4)
        // A case whose when-test fails falls through to default. A planet state without a planet,
        // or an orbital or scrap state whose planet has no colony, shows only the NothingGroup.
        switch (state)
        {
            case PlanetState when Session.Selection is Planet planet:
                ShowPlanetButtons(planet);
                break;
            case FleetState when Session.Selection is Fleet fleet:
                Show(FleetGroup, true);
                // Another player's fleet still gets the fleet group, but with every order button
                // hidden.
                bool ours = fleet.Owner == Session.Local;
                bool hasCarrier = Game.ColonyShips(fleet) > 0;
                Show(ExamineFleet, ours);
                Show(MoveButton, ours);
                Show(AttackButton, ours);
                Show(InterdictButton, ours);
                Show(ColonizeButton, ours && hasCarrier);
                break;
            case OrbitalGroup when Session.Selection is Planet { Colony: { } colony }:
                Show(OrbitalGroup, true);
                for (int i = 0; i < _orbitalKinds.Length; i++)
                    Show(FirstOrbital + i, Session.Game.CanBuildOrbital(colony, _orbitalKinds[i]));
                break;
            case ScrapGroup when Session.Selection is Planet { Colony: { } colony }:
                Show(ScrapGroup, true);
                for (int i = 0; i < _orbitalKinds.Length; i++)
                    Show(FirstScrap + i, colony.FirstOfKind(_orbitalKinds[i]) is not null);
                break;
            case BuildGroup:
                Show(BuildGroup, true);   // the planet's title is also its build title (§4.26 e)
                Show(NothingGroup, true);
                break;
            case GovernorGroup:
                Show(Info, false);        // the flags have no governor to deal with (§4.32)
                Show(NothingGroup, true);
                Show(GovernorGroup, true);
                ShowGovernor();
                break;
            default:
                Show(NothingGroup, true);   // scanned or unowned: the title lines only
                break;
        }
    }

    private void ShowPlanetButtons(Planet planet)
    {
        Show(PlanetGroup, true);
        var star = Session.Game.Universe.Stars.First(s => s.Planets.Contains(planet));
        // Colonize appears only for a planet with no colony when the game allows colonizing from
        // this star for the local player.
        Show(ColonizePlanet, planet.Colony is null && Game.CanColonizeFrom(star, Session.Local));
        // The colony's buildings are only for its own player (§2.4, §6.8); while the system is at war
        // its buildings fight on their own, so no command can reach them (§6.38, §6.40).
        var own = planet.Colony is { } colony && colony.Owner == Session.Local && !planet.InCombat ? colony : null;
        bool building = own is not null && Game.ShipInBuild(own);
        bool damaged = own is not null && Game.Damaged(own) is not null;
        Show(Abandon, own is not null);
        // Build a Ship also needs a structure of kind 5, and it is hidden while a ship is in build
        // or damage is reported. Stop Work shows in exactly those two cases, so an own colony can
        // never show both buttons.
        Show(BuildAShip, own is not null && !building && !damaged && own.FirstOfKind(5) is not null);
        // Build Orbital is shown if at least one of the six kinds can be built; the orbital group
        // then shows only those kinds.
        Show(BuildOrbital, own is not null && !building && _orbitalKinds.Any(k => Session.Game.CanBuildOrbital(own, k)));
        Show(StopWork, own is not null && (building || damaged));
        Show(ScrapOrbital, own is not null && own.Structures.Count > 0);
    }

    private void Show(int id, bool shown)
    {
        var pane = Window.Get(id);
        pane.Visible = shown;
        // Hidden panes are disabled too, so hidden buttons cannot receive input.
        pane.Enabled = shown;   // a removed group's buttons must not swallow keys meant for the map (§4.41)
    }
}
