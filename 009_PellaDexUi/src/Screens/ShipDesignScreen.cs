/*
 * A ship design window that either browses the player's saved designs or edits a draft design in
 * the same window. The draft, the browsed slot, the chosen category and both list sorts are kept
 * on the game session, so closing and reopening the window restores them. Handle turns button and
 * list messages into browse or edit actions and then calls Refresh to recompute which buttons are
 * enabled. Saving and automatic design are sent as commands whose results arrive later, so Tick
 * polls TakeDraft and TakeSaved until they land. The latched category button decides which panes
 * are visible and which techs the available list offers.
 */
using PellaDex.Sim;
using PellaDex.Sim.Players;
using PellaDex.Ui.Widgets;

namespace PellaDex.Ui.Screens;

// The editor and the browser share the window; the editor's controls are hidden while
// browsing and the browser's while editing.
public sealed class ShipDesignScreen : Screen
{
    public const int ViewId = 26000;
    public const int PaletteIndex = 11;

    private const int Previous = 26001,Next = 26002,Delete = 26003,NewDesign = 26004;
    private const int Clear = 26005,Cancel = 26006,Accept = 26007,Auto = 26008,Add = 26009,
        RemoveButton = 26010;
    /// <summary>
    /// Overview through Special are the category buttons and must stay contiguous: Handle's range
    /// case, Marks' loop and SetBrowse's Enumerable.Range all depend on it. Primary through Point
    /// (26015 to 26018) are the four weapon mounts, indexed 0 to 3 as category minus Primary.
    /// </summary>
    private const int Overview = 26011,Hull = 26012,Star = 26013,Tactical = 26014,
        Primary = 26015,Point = 26018,EcmButton = 26019,Targeting = 26020,ArmorButton = 26021,
        ShieldButton = 26022,Special = 26023;
    private const int SpecialList = 26030,ShipPicture = 26032,Available = 26033,TechStats = 26035,
        NameEdit = 26036,TechPicture = 26037,SlotsLine = 26038,Arcs = 26039,BrowseCover = 26040,
        ButtonsCover = 26041,OverviewPanel = 26042;
    private const int BuildPoints = 26050,Maintenance = 26051,Title = 26052;
    private const int ClassLine = 26090,SpecialLabel = 26095,AvailableActivated = 26133;
    private const int OverviewGroup = 26200,FittedGroup = 26201,AvailableGroup = 26202,
        HullGroup = 26203,ArmorGroup = 26204;
    /// <summary>
    /// Hull latches are FirstHull to FirstHull + 5 (six hulls) and armour latches are FirstArmor to
    /// FirstArmor + 4 (five qualities), so the two ranges meet with no gap.
    /// </summary>
    private const int FirstHull = 26210,FirstArmor = 26216;
    private const int Fitted = 26300,FittedHeadings = 26302,SlotPanel = 26303,
        AvailableHeadings = 26304;
    private const int FittedActivated = 26400;
    /// <summary>
    /// Message ids from the sort headers and the name editor, outside the window's own id range.
    /// </summary>
    private const int SortChanged = 1104,NameFinished = 1106;

    // The tech picture's modes and the tech statistics' hull and armour entries.
    private const int PictureTech = 1,PictureHull = 2,PictureArmour = 3;
    /// <summary>
    /// Pseudo tech ids handed to the tech statistics pane in place of a real tech.
    /// </summary>
    private const int StatsHull = 1000,StatsArmor = 1001;
    private const int SweeperKind = 3;

    private readonly GameSession _session;
    private Design? _shown;
    /// <summary>
    /// The draft number an automatic design request waits for; null when no request is pending.
    /// </summary>
    private int? _draftWanted;

    // The slot a saved design is expected in, until it appears there.
    private int? _savedSlot;
    /// <summary>
    /// The id of the latched category button, or -1 after StartDesign or UnlatchCategory so that
    /// the next SelectCategory call is never skipped.
    /// </summary>
    private int _category;
    private bool _browse;

    public ShipDesignScreen(UiApp app)
        : base(app, new ViewWindow(app.Assets, ViewId, PaletteIndex, ViewId, MakePanel))
    {
        app.Assets.Cursor.Show(50);
        // The window cannot work without a session, because every piece of state it restores and
        // every command it sends goes through the session.
        _session = app.Session ?? throw new InvalidOperationException("The Ship Design window needs a game.");
        var overview = Window.Get<DesignOverviewPane>(OverviewPanel);
        overview.TechById = id => Game.Tables.Tech(id);
        Window.Get<TechPicturePane>(TechPicture).FleetColor = Local.FleetColor;
        Window.Get<HeaderBarPane>(AvailableHeadings).Select(_session.DesignAvailableSort);
        Window.Get<HeaderBarPane>(FittedHeadings).Select(_session.DesignFittedSort);
        // When the session still holds a draft, the window reopens in the editor on the stored
        // category; otherwise it opens in the browser.
        var editing = Editing;
        if (editing is null)
            SetBrowse(true);
        else
        {
            // The session's draft and the category it was left on.
            Window.Get<TextEditPane>(NameEdit).Text = editing.Name;
            SetBrowse(false);
            TechPanels();
            SelectCategory(_session.DesignCategory);
            Panels();
            Figures();
        }
        Refresh();
        Window.TakeMessages().ToList();      // start with no pending messages
        // Until this is set, SortChanged messages are ignored, so header selections made while the
        // window is being built are not written back to the session.
        _ready = true;
    }

    private bool _ready;

    /// <summary>
    /// Maps view node class ids to this screen's custom pane types and returns null for every other
    /// class id.
    /// </summary>
    private static Pane? MakePanel(Data.Views.ViewNode node, int left, int top) => node.ClassId switch
    {
        19500 => new WeaponArcsPane(node, left, top),
        26001 => new DesignOverviewPane(node, left, top),
        26002 => new SlotPanelPane(node, left, top),
        18002 => new TechStatsPane(node, left, top),
        9002 => new TechPicturePane(node, left, top),
        _ => null,
    };

    private Player Local => _session.Local;
    private Game Game => _session.Game;

    // The in-progress design, kept by the session.
    public Design? Editing => _session.DesignInProgress;

    // The design last shown: the browse panes describe it, Previous/Next step from it.
    public Design? Shown => _shown;

    private ListBoxPane AvailableList => Window.Get<ListBoxPane>(Available);
    private ListBoxPane FittedList => Window.Get<ListBoxPane>(Fitted);

    // The mounts and the special list are the list categories.
    private static bool IsList(int category)
        => (category >= Primary && category <= Point) || category == Special;
    /// <summary>
    /// For a mount category, category minus Primary gives the arc index 0 to 3 used by the design
    /// and the arcs pane.
    /// </summary>
    private static bool IsMount(int category) => category >= Primary && category <= Point;

    /// <summary>
    /// Fills the special list and the figure lines from the draft when there is one, otherwise from
    /// the browsed design; with neither, every line is blank. While editing, the class line is the
    /// class name followed by the player's counter for that hull type, such as a name with counter
    /// 4 giving "name4:". Costs use invariant "#,0" formatting, so 12345 shows as "12,345".
    /// </summary>
    private void Figures()
    {
        var design = Editing ?? _shown;
        var specials = Window.Get<ListBoxPane>(SpecialList);
        specials.Clear();
        if (design is not null)
            foreach (var component in design.Specials.Concat(design.Fighters))
                specials.Add(ComponentRow.Special(App.Assets, component, Local));
        Window.Get(SpecialLabel).Visible = specials.Rows.Count > 0;
        var culture = System.Globalization.CultureInfo.InvariantCulture;
        Window.Get<TextLinePane>(ClassLine).Text =
            Editing is { } e ? Game.Tables.ClassNames[e.Type] + Local.DesignCounters[e.Type].ToString(culture) + ":"
            : _shown is { } s ? s.ClassName + ":" : "";
        Window.Get<TextLinePane>(SlotsLine).Text = design is null ? ""
            : design.UsedSpace.ToString(culture) + "/" + design.Hull.Capacity.ToString(culture);
        Window.Get<TextLinePane>(BuildPoints).Text = design is null ? ""
            : design.BuildCost().ToString("#,0", culture);
        Window.Get<TextLinePane>(Maintenance).Text = design is null ? ""
            : Sim.Numerics.X87.ToInt(design.Upkeep()).ToString("#,0", culture);
    }

    // Marks each category button that holds a component with another picture and colour.
    private void Marks()
    {
        var design = Editing;
        if (design is null) return;
        // The loop runs from Star to Special, so the Overview and Hull buttons are never marked;
        // the default arm covers Special, and each mount is checked through ArcArmed with its arc
        // index.
        for (var button = Star; button <= Special; button++)
        {
            bool armed = button switch
            {
                _ when button >= Primary && button <= Point => design.ArcArmed(button - Primary),
                Star => design.StarDrive is not null,
                Tactical => design.TacticalDrive is not null,
                Targeting => design.Targeting is not null,
                ArmorButton => design.Quality != 0,
                EcmButton => design.Ecm is not null,
                ShieldButton => design.Shield is not null,
                _ => design.Specials.Count > 0 || design.Fighters.Count > 0,
            };
            var latch = Window.Get<ButtonPane>(button);
            latch.Picture = armed ? Delete : 26016;
            latch.Color = armed ? (byte)254 : (byte)18;
        }
    }

    public override WideLayout WideAt { get; } = new WideLayout(new[] { (289, 8) }, new[] { (22, 53, 8) });
    /// <summary>
    /// Arcs and TechStats are moved right by the extra width from their original place, while
    /// Maintenance is placed back at its original position with an offset of 0.
    /// </summary>
    protected override void Widened(int extra, int extraHeight)
    {
        foreach (var (id, extended) in new[] { (Arcs, extra), (TechStats, extra), (Maintenance, 0) })
        {
            var pane = Window.Get(id);
            if (pane.Original is var (left, top, width, height))
                pane.Place(left + extended, top, width, height);
        }
    }

    public override void Handle(UiMessage message, long now)
    {
        // Most cases break so that Refresh runs afterwards; NewDesign, SortChanged and unknown
        // messages return without it.
        switch (message.Message)
        {
            case Previous: Step(-1); break;
            case Next: Step(1); break;
            case Delete: AskToDelete(); break;
            case NewDesign: StartDesign(); return;
            case Clear: ClearDesign(); break;
            case Cancel: CancelDesign(); break;
            case Accept: AcceptDesign(); break;
            case Auto: AutoDesign(); Marks(); break;
            case Add: AddPicked(); Marks(); break;
            case RemoveButton: RemovePicked(); break;
            // This range case comes after the specific ids, and none of them lie between Overview
            // and Special.
            case >= Overview and <= Special: SelectCategory(message.Message); break;
            case Available:
                ComponentPicked(AvailableList.Selected as ComponentRow); break;
            case AvailableActivated: AddPicked(); Marks(); break;
            case FittedActivated: RemovePicked(); break;
            // Ids up to FirstArmor - 1 pick a hull, and the rest pick an armour quality. For
            // example, 26212 sets hull 2, and 26218 sets quality 2. A hull change restarts the
            // draft on the new hull through ClearDesign.
            case >= FirstHull and <= FirstArmor + 4:
                var designInProgress = Editing;
                if (designInProgress is null) return;
                if (message.Message <= FirstArmor - 1)
                {
                    designInProgress.SetHull(Game.Tables.Hulls[message.Message - FirstHull]);
                    ClearDesign();
                    HullLatches();
                }
                else
                {
                    designInProgress.SetQuality(message.Message - FirstArmor);
                    ArmorLatches();
                    Marks();
                }
                break;
            case SortChanged when _ready:
                _session.DesignAvailableSort = Window.Get<HeaderBarPane>(AvailableHeadings).Selected;
                _session.DesignFittedSort = Window.Get<HeaderBarPane>(FittedHeadings).Selected;
                return;
            // When no draft exists the guard fails, so the message falls through to default and is
            // dropped.
            case NameFinished when Editing is not null:
                Editing.Name = Window.Get<TextEditPane>(NameEdit).Text;
                break;
            default:
                return;
        }
        Refresh();
    }

    public override void Tick(long now)
    {
        TakeDraft();
        TakeSaved();
        if (Editing is null) return;
        // The known techs can change while the editor is open, so the active list is
        // filled again when its count no longer matches.
        if (_category > Hull && _category != ArmorButton && AvailableList.Rows.Count != Candidates().Count())
            FillAvailable();
    }

    /// <summary>
    /// Range(Clear, 6) covers Clear through RemoveButton, and Range(Hull, 12) covers Hull through
    /// Special. Editing mode shows those controls again but leaves the group panes to
    /// SelectCategory.
    /// </summary>
    private void SetBrowse(bool browse)
    {
        _browse = browse;
        if (browse)
        {
            GoToSlot(_session.DesignSlot);   // remembers where browsing was
            Window.Get(Delete).Enabled = true;
            Window.Get(NewDesign).Enabled = true;
            Window.Get(NameEdit).Enabled = false;
            foreach (var id in Enumerable.Range(Clear, 6).Concat(Enumerable.Range(Hull, 12))
                         .Concat(new[] { AvailableGroup, TechStats, SlotsLine, FittedGroup, SlotPanel, HullGroup, ArmorGroup }))
                Show(id, false);
            foreach (var id in new[] { ShipPicture, BrowseCover, ButtonsCover, Previous, Next, OverviewGroup })
                Show(id, true);
            Window.Get<WeaponArcsPane>(Arcs).Highlighted = -1;
        }
        else
        {
            foreach (var id in new[] { BrowseCover, ButtonsCover, Previous, Next })
                Show(id, false);
            Window.Get(Delete).Enabled = false;
            Window.Get(NewDesign).Enabled = false;
            Window.Get(NameEdit).Enabled = true;
            foreach (var id in Enumerable.Range(Clear, 6).Concat(Enumerable.Range(Hull, 12)).Append(SlotsLine))
                Show(id, true);
        }
    }

    /// <summary>
    /// If the requested slot is already shown, this returns at once; because of that, -1 with
    /// nothing shown does no work. Asking for an empty slot walks forward with Step(1) to the next
    /// live design.
    /// </summary>
    private void GoToSlot(int slot)
    {
        if (slot == (_shown?.Slot ?? -1)) return;
        _session.DesignSlot = slot;
        _shown = slot >= 0 ? Local.Designs[slot] : null;
        if (_shown is null) { Step(1); return; }                 // an empty slot
        ShowDesign();
    }

    // Walk to the next live design slot, wrapping; -1 when there are none.
    private void Step(int direction)
    {
        var designs = Local.Designs;
        int start = _session.DesignSlot;
        int found = -1;
        for (int step = 1; step <= designs.Length; step++)
        {
            // The double modulo keeps negative offsets in range. For example, with 8 slots, start
            // 0 and direction -1: ((0 - 1) % 8 + 8) % 8 = 7. Step reaches the start slot itself
            // last, so a lone design is still found, and a start of -1 begins the search at slot
            // 0. With no slots at all the loop is skipped and found stays -1.
            int slot = ((start + direction * step) % designs.Length + designs.Length) % designs.Length;
            if (designs[slot] is not null)
            {
                found = slot;
                break;
            }
        }

        _session.DesignSlot = found;
        _shown = found >= 0 ? designs[found] : null;
        ShowDesign();
    }

    /// <summary>
    /// Points the browse panes, the name box and the ship picture at the shown design, or clears
    /// them when it is null, and stores its slot on the session.
    /// </summary>
    private void ShowDesign()
    {
        if (_shown is not null)
            _session.DesignSlot = _shown.Slot;
        Window.Get<WeaponArcsPane>(Arcs).Design = _shown;
        Window.Get<DesignOverviewPane>(OverviewPanel).Design = _shown;
        Window.Get<TextEditPane>(NameEdit).Text = _shown?.Name ?? "";
        Window.Get<PicturePane>(ShipPicture).Picture = _shown is null ? 0 : HullPicture(_shown);
        TechPanels();
        Figures();
    }

    // The ship picture: ten entries per fleet colour, one per hull.
    private int HullPicture(Design design)
        => design.Type + ((Local.FleetColor + 1) * 10);

    private void SelectCategory(int id)
    {
        void Set(int[] hide, int[] show)
        {
            foreach (var hidden in hide)
                Show(hidden, false);
            foreach (var shown in show)
                Show(shown, true);
        }

        // Reselecting the latched category does nothing, which is why StartDesign resets _category
        // to -1 first.
        if (id == _category) return;
        int previous = _category;
        // The previous value can be -1 or 0, and neither is a button, so only real categories are
        // unpressed here.
        if (previous >= Overview)
            Window.Get<ButtonPane>(previous).Pressed = false;
        if (IsMount(previous)) Window.Get<WeaponArcsPane>(Arcs).Highlighted = -1;
        _category = id;
        _session.DesignCategory = id;
        Window.Get<ButtonPane>(id).Pressed = true;
        TechPanels();

        // Without a draft, every category falls back to the overview layout.
        if (id == Overview || Editing is null)
        {
            Set(new[] { AvailableGroup, TechStats, SlotPanel, FittedGroup,
                Add, RemoveButton, HullGroup, ArmorGroup }, new[] { OverviewGroup, ShipPicture });
            Window.Get<PicturePane>(ShipPicture).Picture = Editing is null ? 0 : HullPicture(Editing);
            Figures();
        }
        else if (id == Hull)
        {
            Set(new[] { OverviewGroup, FittedGroup, ShipPicture, Add, RemoveButton,
                AvailableGroup, ArmorGroup }, new[] { TechStats, HullGroup });
            HullLatches();
        }
        else if (id == ArmorButton)
        {
            Set(new[] { AvailableGroup, OverviewGroup, FittedGroup, ShipPicture,
                Add, RemoveButton, HullGroup }, new[] { TechStats, ArmorGroup });
            ArmorLatches();
        }
        else if (!IsList(id))   // the drives, targeting, ECM and shields: one unit slots
        {
            Set(new[] { OverviewGroup, FittedGroup, ShipPicture, HullGroup, ArmorGroup },
                new[] { SlotPanel, Add, RemoveButton, AvailableGroup, TechStats });
            FillAvailable();
            FillSlotPanel();
        }
        else        // a mount list or the special list
        {
            Set(new[] { SlotPanel, OverviewGroup, ShipPicture, HullGroup, ArmorGroup },
                new[] { FittedGroup, Add, RemoveButton, AvailableGroup, TechStats });
            // Every mount from Primary up to but not including Point offers the same tech kinds,
            // so moving between them keeps the available list and only redraws the picked tech.
            // Point offers a different set, so moving to or from it refills the list.
            if (id >= Primary && id < Point && previous >= Primary && previous < Point)
                ComponentPicked(AvailableList.Selected as ComponentRow);
            else
                FillAvailable();
            if (IsMount(id)) Window.Get<WeaponArcsPane>(Arcs).Highlighted = id - Primary;
            FillFitted();
        }

        // The title string index is the category's offset from Overview.
        Window.Get<TextLinePane>(Title).Text = App.Assets.Strings.Get(new(26301, id - Overview));
    }

    /// <summary>
    /// In the browser the panes show the hull with no stats. In the editor, Overview and Hull show
    /// hull stats, ArmorButton shows the armour quality, and component categories are blanked until
    /// ComponentPicked fills them.
    /// </summary>
    private void TechPanels()
    {
        var picture = Window.Get<TechPicturePane>(TechPicture);
        var stats = Window.Get<TechStatsPane>(TechStats);
        if (_shown is not null && _browse)
        {
            picture.Mode = PictureHull;
            picture.Value = _shown.Type;
            stats.TechId = -1;
        }
        else if (Editing is { } design)
        {
            if (_category is Overview or Hull)
            {
                picture.Mode = PictureHull;
                picture.Value = design.Type;
                stats.TechId = StatsHull;
                stats.Extra = design.Type;
            }
            else if (_category == ArmorButton)
            {
                picture.Mode = PictureArmour;
                picture.Value = design.Quality;
                picture.ArmorPicture = design.Armor?.Tech.Picture ?? 0;
                stats.TechId = StatsArmor;
                stats.Extra = design.Quality;
            }
            else
            {
                picture.Mode = PictureHull;
                picture.Value = -1;
                stats.TechId = -1;
            }
        }
    }

    // Which tech kinds each category offers.
    private static bool InCategory(int category, TechInfo tech) => category switch
    {
        >= Primary and < Point => tech.Kind is >= 15 and <= 19,
        Point => tech.Kind is 15 or 16,
        EcmButton => tech.Kind == 14,
        Targeting => tech.Kind == 13,
        ShieldButton => tech.Kind is >= 20 and <= 22,
        Special => tech.Kind is (>= 1 and <= 3) or 23,
        Star => tech.Kind == 11,
        Tactical => tech.Kind == 12,
        _ => false,
    };

    /// <summary>
    /// The candidates are the known techs of the category that fit within the hull capacity. Star
    /// drives must also match the hull's drive class: types 0 to 2 map to 2, type 3 to 3, and any
    /// larger type to 5, so type 4 gets class 5. In the special category, only the player's best
    /// orbital of the sweeper kind is offered.
    /// </summary>
    private IEnumerable<TechInfo> Candidates()
    {
        var design = Editing;
        if (design is null) return Array.Empty<TechInfo>();
        int bestSweeper = Game.BestOrbital(Local, SweeperKind);
        int driveClass = design.Type <= 2 ? 2 : design.Type == 3 ? 3 : 5;
        return Game.Tables.Techs.Where(tech => InCategory(_category, tech)
            && Local.Knows(tech.Id)
            && TechLevels.Size(tech, Local) <= design.Hull.Capacity
            && (_category != Star || tech.MaxHullClass == driveClass)
            && (_category != Special || tech.Kind != SweeperKind
                || tech.Id == bestSweeper));
    }

    /// <summary>
    /// Selects the first row and shows its tech at once; an empty list leaves nothing selected.
    /// </summary>
    private void FillAvailable()
    {
        var list = AvailableList;
        list.Clear();
        foreach (var tech in Candidates())
            list.Add(ComponentRow.Available(App.Assets, tech, Local));
        if (list.Rows.Count > 0)
        {
            list.Select(list.Rows[0]);
            ComponentPicked((ComponentRow)list.Rows[0]);
        }
    }
    private void FillFitted()
    {
        var list = FittedList;
        list.Clear();
        var design = Editing;
        if (design is null) return;
        // Mount categories list only the weapons whose Mode equals this arc index; Special lists
        // specials and then fighters.
        var all = _category == Special ? design.Specials.Concat(design.Fighters)
            : design.Weapons.Where(w => w.Mode == _category - Primary);
        foreach (var component in all)
            list.Add(ComponentRow.FittedRow(App.Assets, component, Local));
        list.Select(list.Rows.Count > 0 ? list.Rows[0] : null);
    }

    // A single-unit category's fitted pane shows the component in its slot.
    private void FillSlotPanel()
    {
        // Maps each single-unit category to the slot kind passed to SingleSlot. TechId 0 means the
        // slot is empty or the category has no slot, and RemovePicked and Refresh test for it with
        // > 0.
        int? tech = _category switch
        {
            Star => 0,
            Tactical => 1,
            Targeting => 2,
            EcmButton => 3,
            ShieldButton => 5,
            _ => null,
        };
        var panel = Window.Get<SlotPanelPane>(SlotPanel);
        panel.TechId = tech is { } kind && Editing?.SingleSlot(kind) is { } component ? component.Tech.Id : 0;
    }

    private void ComponentPicked(ComponentRow? row)
    {
        // Overview and Hull (both below Star) and ArmorButton have no component picture, so picks
        // are ignored there.
        if (Editing is null || row is null || _category is < Star or ArmorButton) return;
        var picture = Window.Get<TechPicturePane>(TechPicture);
        picture.Mode = PictureTech;
        picture.Tech = row.Tech;
        Window.Get<TechStatsPane>(TechStats).TechId = row.Tech.Id;
    }

    private void AddPicked()
    {
        if (Editing is not { } design || AvailableList.Selected is not ComponentRow row) return;
        if (IsList(_category))
        {
            // Mounts pass their arc index and specials pass -1; single-unit categories also pass
            // -1.
            design.Add(row.Tech, IsMount(_category) ? _category - Primary : -1);
            FillFitted();
        }
        else
        {
            design.Add(row.Tech, -1);
            FillSlotPanel();
        }
        Figures();
    }

    private void RemovePicked()
    {
        if (Editing is not { } design) return;
        // List categories remove the selected fitted row. Every other category removes whatever
        // tech its slot panel shows.
        if (IsList(_category) && FittedList.Selected is ComponentRow row)
        {
            design.Remove(row.Tech, IsMount(_category) ? _category - Primary : -1);
            FillFitted();
        }
        else
        {
            int fitted = Window.Get<SlotPanelPane>(SlotPanel).TechId;
            if (fitted > 0)
            {
                design.Remove(Game.Tables.Tech(fitted), -1);
                FillSlotPanel();
            }
        }
        Figures();
        Marks();
    }

    // The six hull latches, disabled past the hull limit of the player's best armour.
    private void HullLatches()
    {
        // Without any armour the ceiling is 5, so all six hulls stay enabled; for example, a
        // ceiling of 3 disables hulls 4 and 5. This method only ever disables latches.
        int ceiling = Local.BestArmor > 0 ? Game.Tables.Tech(Local.BestArmor)!.ArmorHullLimit : 5;
        for (int hull = 0; hull < 6; hull++)
        {
            var latch = Window.Get<ButtonPane>(FirstHull + hull);
            latch.Pressed = Editing?.Type == hull;
            if (hull > ceiling) latch.Enabled = false;
        }
        TechPanels();
        Figures();
    }

    private void ArmorLatches()
    {
        // Presses only the latch whose index equals the draft's quality, 0 to 4.
        for (int quality = 0; quality < 5; quality++)
            Window.Get<ButtonPane>(FirstArmor + quality).Pressed = Editing?.Quality == quality;
        TechPanels();
        Figures();
    }

    private void StartDesign()
    {
        // The new draft is built from the shown design, if there is one, and the session owns it
        // from then on.
        var design = Game.StartDesign(Local, _shown, 0);
        design.Name = App.Assets.Strings.Get(new(100, 3));
        _session.DesignInProgress = design;     // the session's draft
        SetBrowse(false);
        Panels();
        // The reset to -1 makes SelectCategory run in full even if Overview was already latched.
        _category = -1;
        SelectCategory(Overview);
        Window.Get<TextEditPane>(NameEdit).Text = design.Name;
    }

    // Starts the draft again on the same hull.
    private void ClearDesign()
    {
        if (Editing is not { } design) return;
        _session.DesignInProgress = Game.StartDesign(Local, null, design.Type);
        Panels();
    }

    private void AcceptDesign()
    {
        // A draft with an empty name is not saved.
        if (Editing is not { } design || Window.Get<TextEditPane>(NameEdit).Text is not { Length: > 0 } name) return;
        design.Name = name;
        UnlatchCategory();
        SetBrowse(true);
        // The first free slot is noted before the command is sent, since the save is applied
        // later. TakeSaved is called at once in case the design is already there; with no free
        // slot, nothing is awaited.
        int slot = Array.IndexOf(Local.Designs, null);
        _session.Send(new Sim.Commands.SaveDesignCommand(Local.Index, Sim.Commands.DesignSpec.Of(design)));
        _savedSlot = slot < 0 ? null : slot;
        TakeSaved();
    }

    private void UnlatchCategory()
    {
        if (_category >= Overview) Window.Get<ButtonPane>(_category).Pressed = false;
        _category = -1;
    }

    /// <summary>
    /// Drops the draft and goes back to browsing whatever design was shown before.
    /// </summary>
    private void CancelDesign()
    {
        _session.DesignInProgress = null;
        UnlatchCategory();
        ShowDesign();
        SetBrowse(true);
        TechPanels();
    }

    // Asks the server for an automatic design; the answer is applied in TakeDraft.
    private void AutoDesign()
    {
        if (Editing is not { } design) return;
        // The request is answered once the player's draft number reaches one more than its current
        // value.
        _draftWanted = Local.DraftNumber + 1;
        _session.Send(new Sim.Commands.AutoDesignCommand(Local.Index, design.Type, Window.Get<TextEditPane>(NameEdit).Text));
        TakeDraft();
    }

    // A draft number at or above the wanted one means the draft has landed, so a copy of it
    // becomes the editor's design.
    private void TakeDraft()
    {
        if (_draftWanted is { } wanted && Local.DraftNumber >= wanted && Local.Draft is { } draft)
        {
            _draftWanted = null;
            // The editor works on draft.Copy() rather than on the player's own draft object.
            _session.DesignInProgress = draft.Copy();
            Panels();
        }
    }

    // Once the saved design appears in its slot, the browser shows it.
    private void TakeSaved()
    {
        if (_savedSlot is not { } slot) return;
        var saved = Local.Designs[slot];
        if (saved is null) return;
        _savedSlot = null;
        _session.DesignInProgress = null;
        _shown = saved;
        ShowDesign();
    }

    // A yes/no prompt before the shown design is deleted.
    private void AskToDelete()
    {
        var design = _shown;
        if (design is null) return;
        var text = App.Assets.Strings;
        string prompt = text.Get(new(84, 0)) + text.Get(new(84, 12))
            + design.Name + "?";
        App.Confirm(prompt, () =>
        {
            // The delete is sent only if the slot still holds this exact design object when the
            // prompt is confirmed. After that, browsing steps to the next live slot.
            if (!ReferenceEquals(Local.Designs[design.Slot], design)) return;   // already replaced
            _session.Send(new Sim.Commands.DeleteDesignCommand(Local.Index, design.Slot));
            Step(1);
            Refresh();
        });
    }

    /// <summary>
    /// Points the arcs and overview panes at the draft, then refreshes only the view that belongs
    /// to the latched category. Hull and -1 fall through to FillSlotPanel, which sets the slot
    /// panel to 0.
    /// </summary>
    private void Panels()
    {
        var editing = Editing;
        Window.Get<WeaponArcsPane>(Arcs).Design = editing;
        Window.Get<DesignOverviewPane>(OverviewPanel).Design = editing;
        if (_category == Overview && editing is not null)
            Window.Get<PicturePane>(ShipPicture).Picture = HullPicture(editing);
        else if (_category == ArmorButton) ArmorLatches();
        else if (IsList(_category))
            FillFitted();
        else
            FillSlotPanel();
        Figures();
        Marks();
    }

    private void Refresh()
    {
        var design = Editing;
        // Only component categories can remove anything, so Overview, Hull, ArmorButton and -1 all
        // give false.
        bool removable = _category is not (Overview or Hull or ArmorButton) && _category >= Overview;
        Window.Get(RemoveButton).Enabled = design is not null && removable
            && (IsList(_category) ? FittedList.Selected is not null : Window.Get<SlotPanelPane>(SlotPanel).TechId > 0);
        Window.Get(Previous).Enabled = _shown is not null;
        Window.Get(Next).Enabled = _shown is not null;
        Window.Get(Add).Enabled = design is not null && AvailableList.Selected is not null && _category != Overview;
        // Accepting needs a draft that fits its hull capacity, has a tactical drive and has a
        // non-empty name.
        Window.Get(Accept).Enabled = design is not null && design.UsedSpace <= design.Hull.Capacity
            && design.TacticalDrive is not null && Window.Get<TextEditPane>(NameEdit).Text.Length > 0;
        // Deleting is only possible while browsing with no draft open, and only for a player who
        // is not eliminated.
        Window.Get(Delete).Enabled = _browse && _shown is not null && !Local.Eliminated && design is null;
        Window.Get<TextLinePane>(Title).Text =
            App.Assets.Strings.Get(new(26301, _category >= Overview ? _category - Overview : 0));
    }

    /// <summary>
    /// A hidden pane is also disabled, so it cannot take input while out of view.
    /// </summary>
    private void Show(int id, bool shown)
    {
        var pane = Window.Get(id);
        pane.Visible = shown;
        pane.Enabled = shown;
    }
}
