using PellaDex.Ui.Forms;

namespace PellaDex.Ui.Screens.Lobby;

/// <summary>
/// The lobby's room list, read from the game's own form. Its model is ticked with the screen.
/// </summary>
public sealed class LobbyRoomsScreen : FormScreen
{
    private readonly LobbyRoomsModel _model;

    public LobbyRoomsScreen(UiApp app) : this(app, new LobbyRoomsModel(app))
    {
    }

    private LobbyRoomsScreen(UiApp app, LobbyRoomsModel model) : base(app, GameForms.Read("LobbyRooms", model))
    {
        _model = model;
        Form.Bind(model);
    }

    /// <summary>
    /// now is not passed on. This model is neither disposed nor told when the screen closes.
    /// </summary>
    public override void Tick(long now) => _model.Tick();
}
