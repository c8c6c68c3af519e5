/*
 * Runs the species choice as a state machine over figure animations: hot spot messages call
 * Select, which starts or reverses a slide, and each animation's end comes back through Handle to
 * Finished, which moves _step on and starts the next animation. _slot, _small and _large are
 * shared by all of these and say which stock slot and panes are in play. The Custom and Stock
 * buttons swap the lineup for a single custom figure along the same path. Accept and Design hand
 * Shown to the app before switching screens.
 */
using PellaDex.Data.Tables;
using PellaDex.Data.Views;
using PellaDex.Ui.Widgets;

namespace PellaDex.Ui.Screens;

/// <summary>
/// The lineup of eight species (view 11000). Choosing a species opens it: the chosen figure
/// slides out of the lineup, its large figure animates in, the text appears. Choosing another
/// reverses it first. OK accepts the species and goes to the game setup; Cancel leaves.
/// </summary>
public sealed class SpeciesSelectionScreen : Screen
{
    public const int ViewId = 11000, PaletteIndex = 3;

    /// <summary>
    /// Stock steps run Idle, SmallOut, LargeOpening, Open and back through LargeClosing and
    /// SmallBack; the three Custom steps are used only while the custom figure is out.
    /// </summary>
    private enum Step { Idle, SmallOut, LargeOpening, Open, LargeClosing, SmallBack, CustomOpening, CustomOpen, CustomClosing }

    private const int Accept = 11800, Cancel = 11801, Stock = 11802, Custom = 11803;
    /// <summary>
    /// Each starts a run of Slots ids, one per slot: hot spot 11010 + slot, lineup figure 11020 +
    /// slot, large figure 11030 + slot.
    /// </summary>
    private const int FirstHotSpot = 11010, FirstLineup = 11020, FirstLarge = 11030;
    private const int NameLine = 11100, Description = 11101;
    private const int Previous = 11102, Next = 11103, Delete = 11104, Design = 11105;
    private const int Slots = 8, CustomFigure = 11038;

    private Step _step = Step.Idle;
    private AnimationPane? _large;
    private AnimationPane? _small;
    /// <summary>
    /// Only -1 until the constructor's Select(0); after that Select keeps it in 0 to 7, which Shown
    /// relies on when indexing the stock list.
    /// </summary>
    private int _slot = -1;
    private bool custom;
    private int customIndex;

    public SpeciesSelectionScreen(UiApp app)
        : base(app, new ViewWindow(app.Assets, ViewId, PaletteIndex, ViewId))
    {
        app.Assets.Cursor.Show(210);
        Window.Get<ButtonPane>(Stock).Pressed = true;
        Window.Get(Custom).Enabled = app.CustomSpecies.Count > 0;
        Window.Get(Delete).Enabled = false;
        app.Sound.Play(45000, loop: true);
        // Starts the first figure sliding out, so a stock species opens as soon as the screen
        // does.
        Select(0);
    }

    /// <summary>The previewed slot, -1 before any has been chosen.</summary>
    public int Slot => _slot;

    /// <summary>Whether the shown species is one of the player's own.</summary>
    public bool ShowsCustom => custom;

    /// <summary>The shown custom species, when <see cref="ShowsCustom"/>.</summary>
    public int CustomIndex => customIndex;

    /// <summary>The species shown in the large window, stock or custom.</summary>
    private RaceTemplate Shown => custom ? App.CustomSpecies[customIndex] : App.StockSpecies[_slot];

    public override void Handle(UiMessage message, long now)
    {
        switch (message.Message)
        {
            // Hot spots pick a slot; the lineup and large figures send their own id here when
            // their animation runs out, and that drives Finished.
            case int id when id >= FirstHotSpot && id < FirstHotSpot + Slots:
                Select(id - FirstHotSpot);
                break;
            case int id when id >= FirstLineup && id < FirstLineup + Slots:
                Finished(id);
                break;
            // Inclusive, so that CustomFigure, 11038, also counts as a large figure.
            case int id when id >= FirstLarge && id <= CustomFigure:
                Finished(id);
                break;
            case Previous:
            case Next:
                if (custom)
                {
                    int count = App.CustomSpecies.Count;
                    // Adding count - 1 instead of subtracting 1 keeps the index non-negative: with
                    // 3 custom species, Previous from 0 gives (0 + 2) % 3 = 2. The text changes at
                    // once, with no animation.
                    customIndex = (customIndex + (message.Message == Next ? 1 : count - 1)) % count;
                    ShowCustom();
                    break;
                }
                // The same wrap over the eight slots: Previous from slot 0 gives (0 + 7) % 8 = 7.
                Select((_slot + (message.Message == Next ? 1 : Slots - 1)) % Slots);
                break;
            case Custom:
                if (App.CustomSpecies.Count > 0) ShowCustomSpecies(on: true);
                break;
            case Stock:
                ShowCustomSpecies(on: false);
                break;
            case Delete:
                if (custom) DeleteCustom();
                break;
            case Design:
                // Design and Accept both do nothing until a slot is set, since Shown indexes the
                // stock list with _slot.
                if (_slot < 0) break;
                App.DesignTemplate = Shown;
                App.Switch(ScreenMode.PlayerDesign, push: false);
                break;
            case Accept:
                if (_slot < 0) break;
                App.Sound.Play(37100, loop: false);
                App.ChosenSpecies = Shown;
                App.Switch(ScreenMode.GameSetup, push: false);
                break;
            case Cancel:
                App.Switch(ScreenMode.GameStart, push: false);
                break;
        }
    }

    /// <summary>The selection music stops when the screen goes.</summary>
    public override void Closed() => App.Sound.Stop(45000);

    /// <summary>Selects a species: opens it, closing the previous one.</summary>
    private void Select(int slot)
    {
        // Choosing the slot already chosen is ignored, so nothing is rewound.
        if (slot == _slot) return;

        // The chosen figure leaves the line while it is open. The previous figure which
        // lay open is closed first; one still sliding is rewound from where it is.
        if (_slot >= 0) Window.Get(FirstHotSpot + _slot).Enabled = true;
        // shown keeps the old slot for the closing sound, while _slot changes now so that the
        // chain in Finished slides out the new figure once the old one is back. In LargeClosing,
        // or SmallBack on another figure, nothing more is needed here.
        int shown = _slot;
        _slot = slot;
        switch (_step)
        {
            case Step.Open:
                // Place maps slots 0 to 7 to 0, 0, 1, 2, 2, 3, 4, 4, so slots 0 and 1, 3 and 4,
                // and 6 and 7 share a sound.
                App.Sound.Play(20200 + Place(shown), loop: false);
                _step = Step.LargeClosing;
                Large.PlayBackward(start: 0, loop: false);
                ClearText();
                break;
            // If the figure sliding back is the one now chosen, it turns round from its current
            // frame instead of finishing the return.
            case Step.SmallBack when _small?.Id == FirstLineup + slot:
                // Out again on the figure which is already sliding back.
                _step = Step.SmallOut;
                _small.Play(_small.Frame, loop: false);
                break;
            case Step.SmallOut:
                _step = Step.SmallBack;
                Small.PlayBackward(start: Small.Frame, loop: false);
                break;
            case Step.LargeOpening:
                _step = Step.LargeClosing;
                Large.PlayBackward(start: Large.Frame, loop: false);
                break;
            case Step.Idle:
                _step = Step.SmallOut;
                _small = Window.Get<AnimationPane>(FirstLineup + slot);
                _small.Play(start: 0, loop: false);
                // On the first selection shown is -1, so the sound for place 0 is used.
                App.Sound.Play(20000 + Place(Math.Max(shown, 0)), loop: false);
                break;
        }
    }

    /// <summary>A figure's animation has run out.</summary>
    private void Finished(int id)
    {
        // Each case starts the next animation, whose end calls Finished again: SmallOut opens the
        // large figure, LargeOpening shows the text, LargeClosing slides the small figure back,
        // and SmallBack slides out the figure for the current _slot.
        switch (_step)
        {
            case Step.LargeOpening:
                App.Sound.Play(20100, loop: false);
                _step = Step.Open;
                ShowText();
                break;
            case Step.LargeClosing:
                _step = Step.SmallBack;
                Small.PlayBackward(start: 0, loop: false);
                break;
            case Step.SmallBack:
                // id is the lineup figure that came back, so its own place picks the sound. In
                // custom mode the chain stops here and the custom figure goes up instead.
                App.Sound.Play(20300 + Place(id - FirstLineup), loop: false);
                if (custom) { _step = Step.Idle; ShowCustomFigure(on: true); break; }
                _step = Step.SmallOut;
                _small = Window.Get<AnimationPane>(FirstLineup + _slot);
                _small.Play(start: 0, loop: false);
                App.Sound.Play(20000 + Place(_slot), loop: false);
                break;
            case Step.SmallOut:
                HideLarge();
                // The open slot's hot spot stays off until Select moves away from it.
                Window.Get(FirstHotSpot + _slot).Enabled = false;
                OpenLarge(FirstLarge + _slot, Step.LargeOpening);
                break;
            default:
                // CustomClosing ends in two ways: with custom still on, a delete is switching
                // entries, so the same figure opens again and ShowCustom fills in the new one;
                // otherwise the stock lineup comes back.
                if (_step == Step.CustomOpening && custom)
                {
                    App.Sound.Play(20100, loop: false);
                    _step = Step.CustomOpen;
                    ShowCustom();
                }
                if (_step == Step.CustomClosing)
                {
                    if (custom) { HideLarge(); OpenLarge(CustomFigure, Step.CustomOpening); }
                    else ShowCustomFigure(on: false);
                }
                break;
        }
    }

    /// <summary>The lineup shows the player's own species, or the stock ones.</summary>
    private void ShowCustomSpecies(bool on)
    {
        if (on == custom) return;

        custom = on;
        Window.Get<ButtonPane>(Stock).Pressed = !on;
        Window.Get<ButtonPane>(Custom).Pressed = on;
        for (int slot = 0; slot < Slots; slot++)
            Window.Get(FirstHotSpot + slot).Enabled = !on;
        Window.Get(Delete).Enabled = on;

        // Turning custom on first lets any stock animation run back; Finished's SmallBack case
        // then calls ShowCustomFigure. In the unlisted steps the figures are already heading back.
        if (on)
        {
            switch (_step)
            {
                case Step.Idle:
                    ShowCustomFigure(on);
                    break;
                case Step.Open:
                    _step = Step.LargeClosing;
                    Large.PlayBackward(start: 0, loop: false);
                    break;
                case Step.LargeOpening:
                    _step = Step.LargeClosing;
                    Large.PlayBackward(start: Large.Frame, loop: false);
                    break;
                case Step.SmallOut:
                    _step = Step.SmallBack;
                    Small.PlayBackward(start: Small.Frame, loop: false);
                    break;
            }
            return;
        }

        // Turning custom off rewinds the custom figure; ShowCustomFigure(on: false) runs from
        // Finished when it is down.
        if (_step == Step.CustomOpen) Large.PlayBackward(start: 0, loop: false);
        else if (_step == Step.CustomOpening) Large.PlayBackward(start: Large.Frame, loop: false);
        _step = Step.CustomClosing;
    }

    /// <summary>Raises or lowers the species given above the lineup.</summary>
    private void ShowCustomFigure(bool on)
    {
        if (on)
        {
            for (int slot = 0; slot < Slots; slot++)
            {
                Pane figure = Window.Get(FirstLineup + slot);
                figure.Enabled = false;
                figure.Visible = false;
            }

            HideLarge();
            OpenLarge(CustomFigure, Step.CustomOpening);
            return;
        }

        custom = false;
        for (int slot = 0; slot < Slots; slot++)
        {
            Pane figure = Window.Get(FirstLineup + slot);
            figure.Enabled = true;
            figure.Visible = true;
        }

        ClearText();
        // When a stock figure had slid out before, it slides out again and the usual chain reopens
        // its large figure.
        if (_small is null) _step = Step.Idle;
        else
        {
            _small.Play(start: 0, loop: false);
            _step = Step.SmallOut;
        }

        HideLarge();
    }

    /// <summary>Takes the given large figure out of the studio and animates it in.</summary>
    private void OpenLarge(int id, Step step)
    {
        _large = Window.Get<AnimationPane>(id);
        _large.Enabled = true;
        _large.Visible = true;
        _step = step;
        _large.Play(start: 0, loop: false);
    }

    /// <summary>Returns the last large figure to the studio.</summary>
    private void HideLarge()
    {
        if (_large is null) return;
        _large.Visible = false;
        _large.Enabled = false;
    }

    /// <summary>
    /// Large and Small throw when no figure is out, so a rewind must only be reached after a figure
    /// was played.
    /// </summary>
    private AnimationPane Large => _large ?? throw new InvalidOperationException("no large figure out");

    private AnimationPane Small => _small ?? throw new InvalidOperationException("no lineup figure out");

    /// <summary>A slot's place among the figures which have a lineup voice line.</summary>
    private static int Place(int slot) => slot - (slot > 0 ? 1 : 0) - (slot > 3 ? 1 : 0) - (slot > 6 ? 1 : 0);

    /// <summary>Fills in the custom species shown over the figure.</summary>
    private void ShowCustom()
    {
        RaceTemplate race = App.CustomSpecies[customIndex];
        Window.Get<TextLinePane>(NameLine).Text = race.Name;
        Window.Get<WrappedTextPane>(Description).Text = race.Description;
    }

    /// <summary>Removes the shown custom species, bringing the next one up.</summary>
    private void DeleteCustom()
    {
        App.CustomSpecies.RemoveAt(customIndex);
        App.SaveCustomSpecies();

        int count = App.CustomSpecies.Count;
        if (count == 0)
        {
            // With none left the screen goes back to stock and the Custom button is turned off.
            ShowCustomSpecies(on: false);
            Window.Get(Custom).Enabled = false;
            return;
        }

        // If the last entry was removed the index steps back: with 3 species at index 2, the count
        // becomes 2 and the index 1.
        if (customIndex == count) customIndex--;
        // A shown figure is rewound; Finished's CustomClosing case, with custom still on, reopens
        // it and shows the new entry's text.
        if (_step == Step.CustomOpen)
        {
            _step = Step.CustomClosing;
            Large.PlayBackward(start: 0, loop: false);
        }
        else if (_step == Step.CustomOpening)
        {
            _step = Step.CustomClosing;
            Large.PlayBackward(start: Large.Frame, loop: false);
        }
    }

    private void ClearText()
    {
        Window.Get<TextLinePane>(NameLine).Text = "";
        Window.Get<WrappedTextPane>(Description).Text = "";
    }

    private void ShowText()
    {
        // Stock text only; the custom text comes from ShowCustom.
        RaceTemplate template = App.StockSpecies[_slot];
        Window.Get<TextLinePane>(NameLine).Text = template.Name;
        Window.Get<WrappedTextPane>(Description).Text = template.Description;
    }
}
