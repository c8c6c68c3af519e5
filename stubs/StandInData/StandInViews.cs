// Writes stand-ins for the original game's proprietary files: the window layouts of ViewData,
// one per screen and popup, holding the control ids and kinds each screen's code looks up, at
// invented places.
using static PellaDex.StandIn.Views;

namespace PellaDex.StandIn;

public static class StandInViews
{
    /// <summary>The views the screens and popups open; those without a layout below get an empty window.</summary>
    public static readonly int[] ViewIds =
    [
        10000, 11000, 11300, 13000, 14000, 15000, 16000, 17000, 18000, 20000, 20700, 22000, 24000, 25000,
        26000, 27000, 31000, 32000, 39000, 40000, 41000, 42000, 43000, 44000, 44300,
    ];

    /// <summary>Every layout by view id.</summary>
    public static SortedDictionary<int, Control> All()
    {
        var views = new SortedDictionary<int, Control>();
        foreach (int id in ViewIds) views[id] = Win(id, 640, 480, $"View {id}");
        views[31000] = GameStart();
        views[44300] = Win(44300, 320, 180, "Arguments", Label(44315, 10, 4, 200, 14, 44300, 0, color: 18));
        views[18000] = Research();
        UiViews.Add(views);
        return views;
    }

    /// <summary>The title screen: the five main buttons, the single-player three, and the load group with its list.</summary>
    private static Control GameStart()
    {
        var w = Win(31000, 640, 480, "Title");
        for (int i = 0; i < 5; i++) w.Add(Button(31100 + i, 240, 150 + 50 * i, 160, 30, 31000, i));
        for (int i = 0; i < 3; i++) w.Add(new Control(8002, 31105 + i, 240, 200 + 50 * i, 160, 30, ButtonDetails(31000, 5 + i)) { Visible = false });
        w.Add(new Control(Group, 31108, 120, 80, 400, 320) { Visible = false }.Add(
            ListBox(31111, 10, 10, 380, 250, 31111, 31211),
            Button(31109, 10, 280, 120, 30, 31000, 8),
            Button(31110, 270, 280, 120, 30, 31000, 9)));
        return w;
    }

    /// <summary>
    /// The research screen: the five field tabs, the buttons, spinners, the five slots (class
    /// 18001, a byte option, which the screen makes research slots of), the point texts, the name
    /// and description (wrapped text, guessed as class 8024), the technology list and its headings,
    /// the picture (9002), the stats pane (18002) and the advisor (19800).
    /// </summary>
    private static Control Research()
    {
        var w = Win(18000, 640, 480, "Research");
        for (int f = 0; f < 5; f++) w.Add(Button(18001 + f, 10 + 60 * f, 10, 56, 20, 18000, f));
        w.Add(Button(18006, 10, 440, 100, 24, 18000, 6), Button(18007, 120, 440, 100, 24, 18000, 7),
            Button(18008, 330, 40, 100, 20, 18000, 8), Button(18009, 440, 40, 100, 20, 18000, 9));
        for (int f = 0; f < 5; f++) w.Add(Spinner(18020 + f, 10, 40 + 30 * f, 80, 20));
        for (int f = 0; f < 5; f++) w.Add(ByteOption(18001, 18050 + f, 100, 40 + 30 * f, 200, 20, f));
        w.Add(Text(18060, 10, 200, 100, 16), Text(18061, 120, 200, 100, 16), Text(18062, 330, 260, 280, 16, 8024),
            Text(18070, 330, 280, 280, 60, 8024), Panel(18002, 18071, 330, 350, 280, 80));
        w.Add(HeaderBar(18303, 330, 64, 280, 16, 18100, 18303, 3), ListBox(18100, 330, 80, 280, 170, 18100, 18101));
        w.Add(Panel(9002, 18200, 10, 260, 120, 120), Panel(19800, 18304, 140, 260, 120, 120));
        return w;
    }

    private static Action<Bytes> ButtonDetails(int list, int index) => b =>
        b.U8(1).I32(0).I32(list).I32(index).U8(1).U8(17).U8(18).U8(0).U8(0).U8(0).U8(0).I32(0).I32(0).I32(160).I32(30).I32(0);
}
