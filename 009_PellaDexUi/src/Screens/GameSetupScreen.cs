/*
 * Sets up a new game: the constructor fills in the empire name, flag and fleet colour from the
 * player's name and preferences, and seeds the universe preview from the clock. Handle sends
 * spinner and button messages to the preview, flag and colour panes. Start packs the current
 * values into NewGameChoices and sends a StartGame request, but only once a species has been
 * chosen. Cancel goes back to species selection. MakePanel supplies the custom panes when
 * ViewWindow builds the view.
 */
using System;
using PellaDex.Data;
using PellaDex.Data.Tables;
using PellaDex.Data.Views;
using PellaDex.Ui.Widgets;

namespace PellaDex.Ui.Screens;

/// <summary>
/// The universe generator: pick a seed, set its size and how many rivals there
/// are, name your empire, choose your flag and fleet colour, preview what the
/// sky will look like, and start the game.
/// </summary>
public sealed class GameSetupScreen : Screen
{
    public const int ViewId = 10000;

    public const int PaletteIndex = 5;

    private const int Preview = 10001;
    private const int Stars = 10002;
    private const int Opponents = 10003;
    private const int Difficulty = 10004;
    private const int EmpireName = 10005;
    private const int Fleet = 10006;
    private const int FlagPanel = 10007;
    private const int Start = 10100;
    private const int Cancel = 10101;
    private const int NewUniverse = 10102;
    private const int FleetPrevious = 10103;
    private const int FleetNext = 10104;
    private const int FlagPrevious = 10105;
    private const int FlagNext = 10106;

    public GameSetupScreen(UiApp app) : base(app,
        new ViewWindow(app.Assets, ViewId, PaletteIndex, ViewId, MakePanel))
    {
        app.Assets.Cursor.Show(50);

        // An empty player name falls back to string 8 of this view's table.
        Window.Get<TextEditPane>(EmpireName).Text = app.PlayerName.Length > 0
            ? app.PlayerName : app.Assets.Strings.Get(new TextRef(ViewId, 8));
        Window.Get<FlagPane>(FlagPanel).Set(app.Preferences.Get("FlagID"));
        Window.Get<FleetColorPane>(Fleet).Set(app.Preferences.Get("FleetID"));

        // Ticks count 100 ns units, so dividing by 10000 gives milliseconds. For example,
        // 123,456,789 ms modulo 25000 gives seed 6789, so every seed lies between 0 and 24999.
        PreviewPane.Generate(DefaultSeed());
        PreviewPane.Count = Window.Get<SpinnerPane>(Stars).Value;
    }

    private UniversePreviewPane PreviewPane => Window.Get<UniversePreviewPane>(Preview);

    /// <summary>
    /// The starting seed comes from the clock in milliseconds, folded below 25000.
    /// </summary>
    private static uint DefaultSeed() => (uint)(DateTime.Now.Ticks / 10000 % 25000);

    private static Pane? MakePanel(ViewNode node, int left, int top)
    {
        // Keyed by the node's class id rather than the control ids above. The flag and colour
        // panes need ByteOptionDetails, and anything else gets null.
        return node.ClassId switch
        {
            10001 => new UniversePreviewPane(node, left, top),
            10002 => node.Details is ByteOptionDetails fleetOptions
                ? new FleetColorPane(node, left, top, fleetOptions) : null,
            10003 => node.Details is ByteOptionDetails flagOptions
                ? new FlagPane(node, left, top, flagOptions) : null,
            _ => null,
        };
    }

    public override void Handle(UiMessage message, long now)
    {
        switch (message.Message)
        {
            case Stars:
                // No more than 100 stars.
                PreviewPane.Count = Math.Min(message.Value, 100);
                break;

            case NewUniverse:
                PreviewPane.NewUniverse();
                break;

            case FleetPrevious:
            case FleetNext:
                Window.Get<FleetColorPane>(Fleet).Step(message.Message == FleetNext ? 1 : -1);
                break;

            case FlagPrevious:
            case FlagNext:
                Window.Get<FlagPane>(FlagPanel).Step(message.Message == FlagNext ? 1 : -1);
                break;

            case Start:
                // With no species chosen, Start does nothing.
                if (App.ChosenSpecies is RaceTemplate species)
                    App.Request(new HostRequest(HostRequestKind.StartGame, null,
                        new NewGameChoices(
                            Seed: PreviewPane.Seed,
                            Stars: PreviewPane.Count,
                            Opponents: Window.Get<SpinnerPane>(Opponents).Value,
                            Difficulty: Window.Get<SpinnerPane>(Difficulty).Value,
                            Name: Window.Get<TextEditPane>(EmpireName).Text,
                            Flag: Window.Get<FlagPane>(FlagPanel).Flag,
                            FleetColor: Window.Get<FleetColorPane>(Fleet).Color,
                            Species: species)));
                break;

            case Cancel:
                // Cancel changes screen without sending any request.
                App.Switch(ScreenMode.SpeciesSelection);
                break;
        }
    }
}
