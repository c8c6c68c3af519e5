using PellaDex.Ui.Forms;

namespace PellaDex.Ui.Screens.Lobby;

/// <summary>
/// The lobby name and address screen, read from the game's own form. Its model is ticked
/// with the screen and disposed when the screen closes.
/// </summary>
public sealed class LobbyConnectScreen : FormScreen
{
    private readonly LobbyConnectModel _model;

    public LobbyConnectScreen(UiApp app) : this(app, new LobbyConnectModel(app))
    {
    }

    /// <summary>
    /// The private constructor lets the same model both build the form and be kept for ticking and
    /// disposal.
    /// </summary>
    private LobbyConnectScreen(UiApp app, LobbyConnectModel model) : base(app, GameForms.Read("LobbyConnect", model))
    {
        _model = model;
        // Any previous lobby status is cleared on entering.
        app.LobbyStatus = null;
        Form.Bind(model);
    }

    public override void Tick(long now) => _model.Tick();

    public override void Closed()
    {
        // The model is disposed before the base screen closes.
        _model.Dispose();
        base.Closed();
    }
}
