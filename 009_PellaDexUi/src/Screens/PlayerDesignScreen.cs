/*
 * Edits a custom species: check boxes, temperature buttons and spinners update private fields, and
 * Species rebuilds a RaceTemplate from those fields and the name and description boxes on every
 * read. The constructor loads the app's design template or the defaults, always with the default
 * name. Refresh then recomputes points, value labels and portrait, which atmosphere and
 * temperature boxes show, and whether Accept is enabled. Handle routes each message by id range
 * and refreshes afterward, except for Cancel and an enabled Accept, which leave the screen. Accept
 * saves the species to the app's custom list while fewer than 100 are stored, and always makes it
 * the chosen species.
 */
using System.Globalization;
using PellaDex.Data.Tables;

using PellaDex.Data.Views;
using PellaDex.Ui.Widgets;

namespace PellaDex.Ui.Screens;

/// <summary>Player Design (the Setup group's Personalize Your Species window, view 11300): the
/// species editor. Spinners and toggles edit a <see cref="RaceTemplate"/>; the portrait follows it.</summary>
public sealed class PlayerDesignScreen : Screen
{
    public const int ViewId = 11300, PaletteIndex = 4;
    // Boxes of the loaded view.
    const int Cancel = 11301, Clear = 11302, Accept = 11303;
    const int PreviousPicture = 11304, NextPicture = 11305;
    const int FirstAtmosphere = 11306, FirstPhysical = 11310, FirstCultural = 11315;
    const int FirstRate = 11322, FirstLevel = 11327, FirstTemperature = 11332;
    const int NameEdit = 11341, DescriptionEdit = 11342;
    const int PointsSpent = 11343, PointsLeft = 11344, FirstLevelValue = 11345;
    const int Help = 11350, Portrait = 11351, Marker = 11352;
    const int CostCaption = 11418, FirstAtmosphereCost = 11434, FirstRateValue = 11438;
    const int HelpList = 3500, HelpEntries = 49, HelpDelay = 350;
    const int HelpHover = 3001, HelpLeave = 3002;
    /// <summary>
    /// Given to the spinners as their name lists; ShowHelp also subtracts LevelNames from the
    /// hovered id.
    /// </summary>
    const int RateNames = 11302, LevelNames = 11301;
    const int Pictures = 18;
    const int Rates = 5, TotalPoints = 10, MaxCustomSpecies = 100;
    const int CancelSound = 37000, AcceptSound = 36900, PickUpCursor = 330;
    const byte CostHighlight = 18, CostPlain = 56;

    /// <summary>
    /// One preferred temperature per button from FirstTemperature; a temperature not in this list
    /// presses no button.
    /// </summary>
    static readonly int[] _temperatures = [160, 130, 100, 70, 40, 10];

    int _raceId, _picture, _temperature, _tolerance;
    readonly bool[] _atmospheres = new bool[4], _physical = new bool[5], _cultural = new bool[7];
    /// <summary>
    /// Values of the five rate and five level spinners, kept as sbyte like the template's lists.
    /// </summary>
    readonly sbyte[] _rates = new sbyte[5], _levels = new sbyte[5];
    int _hoverId;
    /// <summary>
    /// When help text was last shown; together with _hoverId it throttles help updates.
    /// </summary>
    long _helpShown;

    public PlayerDesignScreen(UiApp app)
        : base(app, new ViewWindow(app.Assets, ViewId, PaletteIndex, 25000))
    {
        app.Assets.Cursor.Show(PickUpCursor);
        for (var i = 0; i < Rates; i++)
        {
            Window.Get<SpinnerPane>(FirstRate + i).NamesList = RateNames;
            Window.Get<SpinnerPane>(FirstLevel + i).NamesList = LevelNames;
        }
        // The name is always reset to the default name, even when an earlier design is reloaded.
        Take((app.DesignTemplate ?? Defaults()) with { Name = DefaultName });
        Refresh();
        // Discarded so they never reach SpinnerChanged as edits.
        Window.TakeMessages().ToList();  // spinners post their initial values on assembly
    }

    string DefaultName => App.Assets.Strings.Get(new(RaceTemplate.DefaultNameString.Item1, RaceTemplate.DefaultNameString.Item2));

    RaceTemplate Defaults() => RaceTemplate.Defaults(DefaultName, App.Assets.Strings.Get(new(RaceTemplate.DefaultDescriptionString.Item1, RaceTemplate.DefaultDescriptionString.Item2)));

    /// <summary>The species as the boxes give it.</summary>
    public RaceTemplate Species => new(_raceId,
        Window.Get<TextEditPane>(NameEdit).Text, Window.Get<TextEditPane>(DescriptionEdit).Text, _picture,
        _temperature, _tolerance, [.. _atmospheres], [.. _physical], [.. _cultural], [.. _rates], [.. _levels]);

    void Take(RaceTemplate species)
    {
        (_raceId, _picture, _temperature, _tolerance) = (species.RaceId, species.Picture, species.PreferredTemperature, species.TemperatureTolerance);
        // Each Copy sets both the field and its check box, reading as many template entries as the
        // field array holds.
        Copy(species.Atmospheres, _atmospheres, FirstAtmosphere);
        Copy(species.PhysicalTraits, _physical, FirstPhysical);
        Copy(species.CulturalTraits, _cultural, FirstCultural);
        for (var i = 0; i < Rates; i++)
        {
            _rates[i] = species.RateModifiers[i]; _levels[i] = species.ResearchLevels[i];
            Window.Get<SpinnerPane>(FirstRate + i).Value = _rates[i];
            Window.Get<SpinnerPane>(FirstLevel + i).Value = _levels[i];
        }
        LatchTemperature();
        Window.Get<TextEditPane>(NameEdit).Text = species.Name;
        Window.Get<TextEditPane>(DescriptionEdit).Text = species.Description;
    }

    void Copy(IReadOnlyList<bool> from, bool[] to, int firstBox)
    {
        for (var i = 0; i < to.Length; i++) { to[i] = from[i]; Window.Get<CheckBoxPane>(firstBox + i).Set(from[i]); }
    }

    void LatchTemperature()
    {
        // Presses only the button whose temperature matches exactly and releases all the others.
        for (var i = 0; i < _temperatures.Length; i++) Window.Get<ButtonPane>(FirstTemperature + i).Pressed = _temperatures[i] == _temperature;
    }

    public override void Handle(UiMessage message, long now)
    {
        switch (message.Message)
        {
            case Cancel:
                App.Sound.Play(CancelSound);
                App.Switch(ScreenMode.SpeciesSelection);
                return;
            // A message from a disabled Accept fails this case and falls to the default branch,
            // then Refresh.
            case Accept when Window.Get(Accept).Enabled:
                AcceptSpecies();
                return;
            case Clear: Take(Defaults()); break;
            case PreviousPicture or NextPicture:
                // Adding Pictures - 1 steps back without going negative: picture 0 goes to 17.
                _picture = (_picture + (message.Message == NextPicture ? 1 : Pictures - 1)) % Pictures;
                break;
            case >= FirstAtmosphere and < FirstPhysical:
                _atmospheres[message.Message - FirstAtmosphere] = Window.Get<CheckBoxPane>(message.Message).Checked;
                KeepAnAtmosphere(message.Message);
                break;
            case >= FirstPhysical and < FirstCultural:
                _physical[message.Message - FirstPhysical] = Window.Get<CheckBoxPane>(message.Message).Checked;
                break;
            case >= FirstCultural and < FirstRate:
                _cultural[message.Message - FirstCultural] = Window.Get<CheckBoxPane>(message.Message).Checked;
                break;
            // Six temperature buttons, one per _temperatures entry.
            case >= FirstTemperature and < FirstTemperature + 6:
                _temperature = _temperatures[message.Message - FirstTemperature];
                LatchTemperature();
                break;
            case HelpHover:
                ShowHelp(message.Value, now);
                break;
            case HelpLeave:
                ShowHelp(0, now);
                break;
            // Any other id is checked against the spinners' own message ids.
            default:
                SpinnerChanged(message);
                break;
        }
        Refresh();
    }

    /// <summary>Which spinner moved, by its message.</summary>
    void SpinnerChanged(UiMessage message)
    {
        for (var i = 0; i < Rates; i++)
        {
            // Matches by the spinner's Message, not its box id; the value is narrowed to sbyte.
            if (Window.Get<SpinnerPane>(FirstRate + i).Message == message.Message) _rates[i] = (sbyte)message.Value;
            if (Window.Get<SpinnerPane>(FirstLevel + i).Message == message.Message) _levels[i] = (sbyte)message.Value;
        }
    }

    /// <summary>When the last atmosphere is unticked, its partner is ticked instead, so one always
    /// stays chosen.</summary>
    void KeepAnAtmosphere(int box)
    {
        if (Enumerable.Range(0, 4).Any(i => Window.Get<CheckBoxPane>(FirstAtmosphere + i).Checked)) return;
        // XOR 1 pairs atmosphere 0 with 1 and 2 with 3: unticking box 2 when it was the last ticks
        // box 3.
        var other = (box - FirstAtmosphere) ^ 1;
        _atmospheres[other] = true;
        Window.Get<CheckBoxPane>(FirstAtmosphere + other).Set(true);
    }

    void AcceptSpecies()
    {
        var species = Species;
        // With 100 stored the species is not saved, but it is still chosen for the game.
        if (App.CustomSpecies.Count < MaxCustomSpecies) { App.CustomSpecies.Add(species); App.SaveCustomSpecies(); }
        App.ChosenSpecies = species;
        App.Sound.Play(AcceptSound);
        App.Switch(ScreenMode.GameSetup);
    }

    void Refresh()
    {
        var species = Species;
        var spent = species.Points();
        Text(PointsSpent, spent);
        // Goes negative when overspent; Refresh then disables Accept.
        Text(PointsLeft, TotalPoints - spent);
        for (var i = 0; i < Rates; i++) { Text(FirstLevelValue + i, _levels[i]); Text(FirstRateValue + i, _rates[i]); }

        var portrait = Window.Get<PicturePane>(Portrait);
        // Portraits are (picture + 1) * 1000 in the Advisors set, so picture 0 is 1000 and picture
        // 17 is 18000.
        portrait.Set = ImageSet.Advisors; portrait.Picture = (_picture + 1) * 1000;

        // Physical trait 0 hides the atmosphere choices and trait 1 hides the temperature choices;
        // a hidden atmosphere group counts as zero chosen.
        var showAtmospheres = !_physical[0];
        var showTemperatures = !_physical[1];
        var chosen = showAtmospheres ? _atmospheres.Count(a => a) : 0;
        for (var i = 0; i < _atmospheres.Length; i++)
        {
            var pane = Window.Get(FirstAtmosphere + i);
            pane.Visible = showAtmospheres; pane.Enabled = showAtmospheres;
            var cost = Window.Get<LabelPane>(FirstAtmosphereCost + i);
            // Highlights the cost label for the number of chosen atmospheres: two chosen light
            // index 1, while none or one light index 0.
            cost.Visible = showAtmospheres; cost.Color = i == Math.Max(chosen - 1, 0) ? CostHighlight : CostPlain;
        }
        Window.Get(CostCaption).Visible = showAtmospheres;
        for (var i = 0; i < _temperatures.Length; i++) { var box = Window.Get(FirstTemperature + i); box.Visible = showTemperatures; box.Enabled = showTemperatures; }
        var marker = Window.Get(Marker);
        marker.Visible = showTemperatures;
        // The marker's x is 395 + (temperature + 75) * 0.6, truncated: 100 gives 395 + 105 = 500.
        marker.Place(395 + (int)((_temperature + 75d) * 0.6), marker.Top, marker.Width, marker.Height);
        // Accept needs the points within the budget and a non-empty name and description.
        Window.Get(Accept).Enabled = spent <= TotalPoints && species.Name.Length != 0 && species.Description.Length != 0;
    }

    void Text(int id, int value) => Window.Get<TextLinePane>(id).Text = value.ToString(CultureInfo.InvariantCulture);

    void ShowHelp(int id, long now)
    {
        var body = Window.Get<WrappedTextPane>(Help);
        // A new hover id only blanks the help and records the id; text appears on a later message
        // for that same id.
        if (id != _hoverId) { _hoverId = id; body.Text = ""; return; }
        // After that, text updates at most once per HelpDelay since the last shown text.
        if (now - _helpShown < HelpDelay) return;
        _helpShown = now;
        // Hovered ids map to help entries from LevelNames up; entries outside 0 to 48, such as id
        // 0 from HelpLeave, give empty text.
        var entry = id - LevelNames;
        body.Text = entry >= 0 && entry < HelpEntries ? App.Assets.Strings.Get(new(HelpList, entry)) : "";
    }
}
