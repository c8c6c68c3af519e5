using PellaDex.Data.Tables;
using PellaDex.Data.Views;
using PellaDex.Sim.Commands;
using PellaDex.Ui.Widgets;

namespace PellaDex.Ui.Screens;

/// <summary>
/// The Victory window (view 16000): the verdict over the buttons to quit, start a new game
/// or observe the galaxy.
/// </summary>
public sealed class VictoryScreen : Screen
{
    public const int ViewId = 16000;

    private const int Verdict = 16001, Quit = 16002, NewGame = 16003, Observe = 16004;

    // The Victory text list (640).
    private const int OutcomeList = 110;

    public VictoryScreen(UiApp app)
        : base(app, Make(app))
    {
        // No session counts as a loss.
        bool won = !Lost(app);
        app.Assets.Cursor.Show(won ? 370 : 390);

        // The three buttons keep their own pictures on a loss and take the set from 16005 on a win.
        int first = won ? 16005 : Quit;
        // Quit, NewGame and Observe are the consecutive ids 16002-16004. On a win they take
        // pictures 16005-16007.
        for (int index = 0; index < 3; index++)
            Window.Get<ButtonPane>(Quit + index).Picture = first + index;

        // Entry 1 of the outcome list is shown on a win, entry 0 on a loss.
        Window.Get<TextLinePane>(Verdict).Text =
            app.Assets.Strings.Get(new TextRef(OutcomeList, won ? 1 : 0));

        Window.Get(Observe).Enabled = true;

        app.Sound.Play(36800, loop: false);
    }

    private static bool Lost(UiApp app) => app.Session?.Local.Eliminated ?? true;

    /// <summary>
    /// The window is built before the constructor body runs, so the outcome is read here as well.
    /// </summary>
    private static ViewWindow Make(UiApp app) => Lost(app)
        ? new ViewWindow(app.Assets, ViewId, 14, Verdict)
        : new ViewWindow(app.Assets, ViewId, 13, ViewId);

    public override void Handle(UiMessage message, long now)
    {
        switch (message.Message)
        {
            case Quit:
                App.QuitGame();
                break;
            case NewGame:
                App.NewGame();
                break;
            case Observe:
                // Observing needs a live game session. Without one the button does nothing.
                if (App.Session is GameSession session)
                {
                    session.Send(new ObserveCommand(session.Local.Index));
                    App.Switch(ScreenMode.MainControl, push: false);
                }
                break;
        }
    }
}
