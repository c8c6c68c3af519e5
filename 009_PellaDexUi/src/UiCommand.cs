/*
 * Numeric codes the bridge buttons send, grouped by range (300s for screens, 1100s for saves,
 * 1200s for speed), so each value must stay as given.
 */
namespace PellaDex.Ui;

/// <summary>
/// The command codes the bridge buttons send.
/// </summary>
public enum UiCommand
{
    Bridge = 300,
    SectorDisplay = 301,
    Research = 302,
    FleetCommand = 303,
    DomesticPolicy = 304,
    ForeignAffairs = 305,
    PlanetarySurface = 306,
    ShipDesign = 307,
    GameOptions = 308,
    Mode20 = 310,
    SpeedUp = 1200,
    SlowDown = 1201,
    Pause = 1202,
    QuickSave = 1102,
    QuickLoad = 1103,
    LoadAutoSave = 1104,
    Quit = 10,
    NewGame = 2,
    Console = 2000,
}
