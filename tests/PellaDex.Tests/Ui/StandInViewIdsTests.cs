using PellaDex.Ui;
using PellaDex.Ui.Widgets;

namespace PellaDex.Tests.Ui;

/// <summary>The stations opened from their keys, each in a window wider than its own, with the pointer resting over each of
/// their controls in turn: every id the screens look up on opening, widening, hover and tip is in their layouts.</summary>
public class StandInViewIdsTests
{
    [Fact]
    public void EveryStationTipsOverEachOfItsControls()
    {
        var app = StandIn.InGame();
        static IEnumerable<Pane> All(Pane pane) => pane.Children.SelectMany(All).Prepend(pane);
        var opened = new HashSet<PellaDex.Ui.Screens.ScreenMode>();
        foreach (var key in new[] { UiCommand.Bridge, UiCommand.SectorDisplay, UiCommand.Research, UiCommand.FleetCommand,
            UiCommand.DomesticPolicy, UiCommand.ForeignAffairs, UiCommand.PlanetarySurface, UiCommand.ShipDesign, UiCommand.GameOptions })
        {
            app.Command(key);
            app.FitWindow(1600, 960);
            opened.Add(app.Mode);
            foreach (var pane in All(app.Current.Window.Root).ToList())
            {
                int x = pane.Left + pane.Width / 2, y = pane.Top + pane.Height / 2;
                app.MouseMove(x, y, 0);
                app.CanvasPointer = (x, y);
                app.Step(700);   // past the tip's 600 ms rest
                app.DrawForms();
            }
        }
        Assert.Equal(9, opened.Count);
    }
}
