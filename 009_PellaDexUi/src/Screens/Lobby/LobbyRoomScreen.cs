using PellaDex.Ui.Forms;

namespace PellaDex.Ui.Screens.Lobby;

/// <summary>
/// The network lobby room screen, read from the game's own form. Its model is ticked with
/// the screen and told when the screen closes.
/// </summary>
public sealed class LobbyRoomScreen : FormScreen
{
    private readonly LobbyRoomModel _model;

    public LobbyRoomScreen(UiApp app) : this(app, new LobbyRoomModel(app))
    {
    }

    /// <summary>
    /// The same model builds the form and is kept for ticking.
    /// </summary>
    private LobbyRoomScreen(UiApp app, LobbyRoomModel model) : base(app, GameForms.Read("LobbyRoom", model))
    {
        _model = model;
        Form.Bind(model);
    }

    public override void Tick(long now) => _model.Tick(now);

    public override void Closed()
    {
        // Unlike the connect screen, the base screen closes first and the model is told
        // afterwards.
        base.Closed();
        _model.Closed();
    }
}
