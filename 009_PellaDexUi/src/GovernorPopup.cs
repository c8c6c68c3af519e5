/*
 * Shows a centred popup that lists this player's current governors with their stars and offers to
 * appoint the selected one to a fixed role. Fill and ShowAdvisor both rebuild their panes from the
 * session's advisors, once at construction and again after every appointment. The appointment
 * itself goes through the session as a command. The popup stays open until Done.
 */
using PellaDex.Data;
using PellaDex.Data.Resources;
using PellaDex.Data.Views;
using PellaDex.Sim.Commands;
using PellaDex.Sim.Players;
using PellaDex.Ui.Screens;
using PellaDex.Ui.Widgets;

namespace PellaDex.Ui;

/// <summary>
/// Appoints a governor of a given role from this player's advisors.
/// </summary>
public sealed class GovernorPopup : IPopup
{
  public const int ViewId = 39000;
  private const int Promote = 39001;
  private const int Done = 39002;
  private const int List = 39003;
  private const int ListActivated = 39103;
  private const int AdvisorLine = 39005;

  private readonly UiApp _app;
  private readonly GameSession _session;
  private readonly int _role;

  public GovernorPopup(UiApp app, GameSession session, int role)
  {
    app.Assets.Cursor.Show(50);
    _app = app;
    _session = session;
    _role = role;
    WidgetBase frame = ViewReader.Parse(app.Assets.Views.Get(ResourceType.View, ViewId).Span).Base;
    // Centres the frame on the classic screen: a 320-wide screen and a 200-wide frame give an x
    // offset of 60.
    Window = new(app.Assets, ViewId, app.PaletteIndex, ViewId,
      offsetX: (app.ClassicWidth - frame.Width) / 2,
      offsetY: (app.ClassicHeight - frame.Height) / 2);
    // Fill must run after the window exists, because it looks up the list pane by id.
    Fill();
    ShowAdvisor();
  }

  public ViewWindow Window { get; }

  public bool Handle(UiMessage message)
  {
    switch (message.Message)
    {
      // Applies only when the list's selected row is a governor row; with no such selection the
      // message falls to default and nothing is sent.
      case Promote or ListActivated when Window.Get<ListBoxPane>(List).Selected is GovernorRow { Governor: var person }:
        _session.Send(new AppointGovernorCommand(_session.Local.Index, person.Id, _role));
        Fill();
        ShowAdvisor();
        // Returning false keeps the popup open with the refreshed list; only Done returns true.
        return false;
      case Done:
        return true;
      default:
        return false;
    }
  }

  /// <summary>
  /// Every key is left unhandled.
  /// </summary>
  public bool Key(UiKey key) => false;

  /// <summary>
  /// Lists the governors, each with the name of the star they are at, and
  /// selects the first.
  /// </summary>
  private void Fill()
  {
    ListBoxPane list = Window.Get<ListBoxPane>(List);
    list.Clear();
    // Only advisors flagged as governors are listed, each with the name of the star its Star index
    // points to.
    foreach (Advisor person in _session.Local.Advisors.Where(a => a.IsGovernor))
      list.Add(new GovernorRow(person, _session.Game.Universe.Stars[person.Star].Name));
    // An empty list leaves nothing selected.
    if (list.Rows.Count > 0) list.Select(list.Rows[0]);
  }

  /// <summary>
  /// Shows the unassigned advisor of this role and their value for it.
  /// </summary>
  private void ShowAdvisor()
  {
    // Takes the first advisor of this role whose Star is -1. When there is none, the line keeps
    // whatever text it already had.
    Advisor? advisor = _session.Local.Advisors.FirstOrDefault(a => a.Role == _role && a.Star == -1);
    if (advisor is not null)
      Window.Get<TextLinePane>(AdvisorLine).Text = _app.Assets.Strings.Get(new TextRef(15050, _role))
        + " " + GovernorRow.Percent(_app.Assets, advisor.Value(_role));
  }
}
