/*
 * Turns a game notification into a UiNotice. Each NoticeKind picks string-list entries by (list,
 * index) and appends them to a prefix of the session date plus a separator. The notice supplies
 * the other player's name, a count, a tech name, or a ship and star name. Alongside the text goes
 * an action that opens the research or foreign affairs screen, or the sector display with the
 * notice's place selected. Any kind not matched falls back to list 82, entry 11.
 */
using System.Globalization;

using PellaDex.Data.Views;
using PellaDex.Sim;
using PellaDex.Sim.Galaxy;
using PellaDex.Ui.Screens;

namespace PellaDex.Ui;

/// <summary>Render a game notification in the player's words: a dated prefix and the lines of the
/// text lists its kind reads, with the parts that depend on it taken from the notification.</summary>
internal static class NoticeText
{
    /// <summary>
    /// Screen modes given to Open, which casts them to ScreenMode.
    /// </summary>
    private const int ResearchMode = 13;
    private const int ForeignAffairsMode = 18;
    public static UiNotice Make(UiApp app, GameSession session, GameNotice notice)
    {
        // Resolves through the app's StringTable, so an index past the end of a list reads as an
        // empty string.
        string S(int list, int index) => app.Assets.Strings.Get(new TextRef(list, index));
        // Each tech's name is entry 0 of its own list at 100000 plus its id; tech 7 reads list
        // 100007.
        string Tech(int id)
            => S(100000 + id, 0);
        // Wraps a name between entries 7 and 8 of list 104.
        string Paren(string name)
            => S(104, 7) + name + S(104, 8);
        string prefix = session.Date + S(107, 0);
        // Empty when the notice names no other player.
        string other = notice.Other?.Name ?? "";
        // Lists from 200 are keyed by notice.Value, so Value 3 reads list 203; Surrendered, Hate,
        // WarJoined and TreatyStanding use it.
        int list = 200 + notice.Value;
        // For Hate, a Count of 0 uses list 112 entry 22, a Count of 1 uses entry 2 and anything
        // else uses entry 1. For TreatyStanding, Value 3 uses list 203 entry 4; otherwise list 81
        // entry 12 (Count 1) or 13 comes before entry 4 of the value's list, and the name is added
        // only when Named is set.
        return notice.Kind switch
        {
            NoticeKind.Message => new(prefix + notice.Text, 1, false, null),
            NoticeKind.NewTechKnown => new(prefix + S(107, 1) + Tech(notice.Value), 0, false, Open(ResearchMode)),
            NoticeKind.NewTechOnLoan => new(prefix + S(107, 11) + Tech(notice.Value), 0, false, Open(ResearchMode)),
            NoticeKind.ShipFinished => new(prefix + S(107, 2) + notice.Ship?.Name + S(107, 5) + StarOf(session, notice.Place)?.Name + S(107, 6),
                0, false, Show(notice.Place)),
            NoticeKind.PlanetFinished => new(prefix + (notice.Place as Planet)?.Name + " " + S(70, 3), 2,
                false, Show(notice.Place)),
            NoticeKind.ContactsChanged => new(prefix + S(80, 0) + other, 2, false, Open(ForeignAffairsMode)),
            NoticeKind.MaxContact => new(prefix + S(83, 4) + other, 1, false, Open(ForeignAffairsMode)),
            NoticeKind.RareTech => new(prefix + other + S(70, 5), 1, false, Open(ForeignAffairsMode)),
            NoticeKind.Surrendered => new(prefix + S(list, 0) + Count(notice) + " " + Paren(other), 0, false,
                Open(ForeignAffairsMode)),
            NoticeKind.Hate => new(prefix + notice.Count switch { 0 => S(112, 22).TrimStart() + " " + Paren(other),
                1 => S(list, 2) + " " + Paren(other), _ => S(list, 1) + " " + Paren(other) }, 1, false,
                Open(ForeignAffairsMode)),
            NoticeKind.WarJoined => new(prefix + S(list, 3) + " " + Paren(other), 2, false, Open(ForeignAffairsMode)),
            NoticeKind.TreatyStanding => new(prefix + Count(notice)
                + (notice.Value == 3 ? S(203, 4) : S(81, notice.Count == 1 ? 12 : 13) + S(list, 4))
                + (notice.Named ? " " + Paren(other) : ""), 2, false, Open(ForeignAffairsMode)),
            NoticeKind.AllyFalls => new(prefix + S(82, 8) + other, 1, false, Open(ForeignAffairsMode)),
            NoticeKind.AllyHolds => new(prefix + S(82, 10) + other, 1, false, Open(ForeignAffairsMode)),
            NoticeKind.MadeAppeasePeace => new(prefix + S(82, 9) + other, 0, false, Open(ForeignAffairsMode)),
            _ => new(prefix + S(82, 11) + other, 1, false, Open(ForeignAffairsMode)),
        };
    }

    /// <summary>
    /// Invariant culture keeps the digits independent of the machine's locale.
    /// </summary>
    private static string Count(GameNotice notice)
        => notice.Count.ToString(CultureInfo.InvariantCulture);                                  // how many, the bare numeral

    /// <summary>The star a planet or a star center belongs to.</summary>
    private static Star? StarOf(GameSession session, Sim.Galaxy.ISpaceObject? place)
        => place switch
        {
            Planet planet => session.Game.Universe.Stars.FirstOrDefault(s => s.Planets.Contains(planet)),
            StarCenter center => session.Game.Universe.Stars[center.Star],
            _ => null,
        };

    /// <summary>Bring up the screen a notice speaks of.</summary>
    private static Action<UiApp> Open(int mode)
        => app => app.Switch((ScreenMode)mode, true);

    /// <summary>Switch to the Sector Display already showing the thing a notice speaks of.</summary>
    private static Action<UiApp> Show(Sim.Galaxy.ISpaceObject? place)
        => app =>
            {
                GameSession? session = app.Session;
                // Runs when the action is invoked, so it reads whichever session is current then;
                // a place that maps to no star skips the selection.
                if (session is not null && StarOf(session, place) is { } star && place is not null)
                {
                    // The star is made current before the place is selected in it.
                    session.SetCurrentStar(star.Index);
                    session.Select(place);
                }
                // The sector display opens even when nothing could be selected.
                app.Switch(ScreenMode.SectorDisplay, true);
            };
}
