/*
 * Numbers each screen the UI can show; the values are explicit and skip 7, so the number, not the
 * declaration order, identifies a mode.
 */
namespace PellaDex.Ui.Screens;

/// <summary>
/// A screen's mode.
/// </summary>
public enum ScreenMode
{
    Victory = 0,
    GameStart = 1,
    LobbyConnect = 2,
    LobbyRooms = 3,
    LobbyRoom = 4,
    Options = 5,
    Licenses = 6,
    SpeciesSelection = 8,
    PlayerDesign = 9,
    GameSetup = 10,
    MainControl = 11,
    SectorDisplay = 12,
    Research = 13,
    PlanetarySurface = 14,
    ShipDesign = 15,
    DomesticPolicy = 16,
    FleetCommand = 17,
    ForeignAffairs = 18,
    GameOptions = 19,
    Combat = 20,
    Developer = 21,
}
