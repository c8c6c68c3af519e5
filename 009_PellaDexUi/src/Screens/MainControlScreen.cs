/*
 * Shows the main control view: seven station animations around a map and a message line, with each
 * station opening its own screen when clicked. Pointer messages 3001 and 3002 drive the station
 * highlight frames and delayed labels through Hover, which keeps the hovered station and when it
 * was entered. Tick copies the session date, the app notice and the current log priority into
 * their panes. Sound 45100 starts in the constructor and stops in Closed.
 */
using PellaDex.Data;
using PellaDex.Data.Views;
using PellaDex.Ui.Widgets;

namespace PellaDex.Ui.Screens;

public sealed class MainControlScreen : Screen
{
    public const int ViewId = 22000;
    public const int PaletteIndex = 0;

    /// <summary>
    /// Stations are ids 22001 to 22007. A station's label is its id plus 100 and its animation its
    /// id plus 200, so 22003 uses 22103 and 22203.
    /// </summary>
    private const int FirstStation = 22001;
    private const int Stations = 7;
    private const int Map = 22008;
    private const int MessageLine = 22009;
    private const int Date = 22109;
    private const int LabelOffset = 100;
    private const int AnimationOffset = 200;
    private const int HighlightFrames = 50;
    private const int LabelDelay = 100;

    private int _hovered;
    private long _hoverSince;

    public MainControlScreen(UiApp app)
        : base(app, new ViewWindow(app.Assets, ViewId, PaletteIndex, ViewId, MakePanel))
    {
        app.Assets.Cursor.Show(190);
        for (int i = 0; i < Stations; i++)
            Window.Get<AnimationPane>(FirstStation + AnimationOffset + i).Play(0, true);
        MapPane map = Window.Get<MapPane>(Map);
        map.Session = app.Session;
        map.AltColors = true;
        app.Sound.Play(45100, true);
    }

    public override void Closed() => App.Sound.Stop(45100);

    /// <summary>
    /// Builds custom panes for the view: a MapPane for class 9000 carrying ByteOptionDetails, a
    /// MessageLinePane for class 22002, and null for every other node.
    /// </summary>
    private static Pane MakePanel(ViewNode node, int left, int top)
        => node.ClassId switch
        {
            9000 when node.Details is ByteOptionDetails details =>
                new MapPane(node, left, top, details),
            22002 => new MessageLinePane(node, left, top),
            _ => null
        };

    public override void Handle(UiMessage message, long now)
    {
        switch (message.Message)
        {
            case 3001:
                // Map is excluded, so only the seven station ids get highlighted.
                if (message.Value is >= FirstStation and < Map)
                {
                    Hover(message.Value, now);
                    Window.Get<AnimationPane>(message.Value + AnimationOffset)
                        .PictureOffset = HighlightFrames;
                }
                break;
            case 3002:
                // Leaving clears every highlight frame and the station label.
                for (int i = 0; i < Stations; i++)
                    Window.Get<AnimationPane>(FirstStation + AnimationOffset + i).PictureOffset = 0;
                // Hover(0) hides the last station's label and resets the tracked station.
                Hover(0, now);
                break;
            case Map:
                App.Switch(ScreenMode.SectorDisplay, true);
                break;
            case MessageLine:
                App.Log.Current?.Action?.Invoke(App);
                break;
            case FirstStation: App.Switch(ScreenMode.FleetCommand, true); break;
            case FirstStation + 1: App.Switch(ScreenMode.Research, true); break;
            case FirstStation + 2: App.Switch(ScreenMode.ForeignAffairs, true); break;
            case FirstStation + 3: App.Switch(ScreenMode.DomesticPolicy, true); break;
            case FirstStation + 4: App.Switch(ScreenMode.ShipDesign, true); break;
            case FirstStation + 5: App.Switch(ScreenMode.PlanetarySurface, true); break;
            case FirstStation + 6: App.Switch(ScreenMode.GameOptions, true); break;
        }
    }

    private void Hover(int station, long now)
    {
        // A station's label shows once the pointer has stayed on it for
        // LabelDelay ticks; moving to another station hides the previous
        // label and restarts the clock.
        if (station != _hovered)
        {
            if (_hovered != 0) Window.Get(_hovered + LabelOffset).Visible = false;
            _hovered = station;
            _hoverSince = now;
            return;
        }
        // The label appears only on a later hover message, not on Tick: entered at 1000, a message
        // at 1050 shows nothing and one at 1100 shows the label.
        if (station != 0 && now - _hoverSince >= LabelDelay)
            Window.Get(station + LabelOffset).Visible = true;
    }

    public override void Tick(long now)
    {
        if (App.Session is { } session)
            Window.Get<TextLinePane>(Date).Text = session.Date;
        var view = Window.Get<MessageLinePane>(MessageLine);
        view.Text = App.Notice;
        // With no current log entry the priority falls back to 0.
        view.Priority = App.Log.Current?.Priority ?? 0;
    }
}
