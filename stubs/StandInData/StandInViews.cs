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
        foreach (var (id, spec) in Specs) views[id] = FromSpec(id, spec);
        views[31000] = GameStart();
        views[44300] = Win(44300, 320, 180, "Arguments", Label(44315, 10, 4, 200, 14, 44300, 0, color: 18));
        // The layouts the UI's tests were written against stand over the generated ones.
        UiViews.Add(views);
        return views;
    }

    /// <summary>
    /// The controls of each view, as the screen's code looks them up: "id kind" or "first-last
    /// kind", comma separated. The kinds: B button, A animation, L list (activated at id + 100,
    /// L1 at id + 1, L2 at id + 200), T text line (8028), W wrapped text (8024), Lb label, P
    /// picture, S spinner (S#/#/# with its value, least and most), C check box, St state box, E text edit, H heading bar over the list
    /// after it (or, with none after, the last before it), Vs volume slider, Et empire toggle, Hs hot spot, G group, X#### a control of that
    /// class with nothing after its base, Y#### one with a byte option.
    /// </summary>
    private static readonly (int View, string Spec)[] Specs =
    [
        (10000, "10001 X10001, 10002 S30/2/100, 10003 S3/1/7, 10004 S2/1/5, 10005 E, 10006 Y10002, 10007 Y10003, 10100-10106 B"),
        (11000, "11010-11017 Hs, 11020-11027 A, 11030-11038 A, 11100 T, 11101 W, 11102-11105 B, 11800-11803 B"),
        (11300, "11301-11305 B, 11306-11321 C, 11322-11331 S, 11332-11340 B, 11341-11342 E, 11343-11349 T, 11350 W, " +
            "11351-11352 P, 11418 T, 11434-11437 Lb, 11438-11442 T"),
        (13000, "13100 Y9000, 13101 Y9000, 13103 B, 13104 X19650, 13105 T, 13200 G, 13201-13207 B, 13220 G, 13221-13225 B, " +
            "13230 G, 13231-13236 B, 13240 G, 13241-13246 B, 13600 G, 13700 G, 13800 G, 13801 B, 13802 X19800, 13803-13810 T, " +
            "13811 W, 13900 P, 13901 X13002, 13920 G, 13921 T, 13924 H, 13922 L, 13925 X8038, 13926 S, 13927 B"),
        (14000, "14001 X14001, 14002-14003 B, 14004 T, 14013 T, 14014 X14900, 14028 Lb, 14029 S, 14030 Lb, 14031-14033 B, 14034 T, " +
            "14035 Lb, 14036-14041 P, 14100 G, 14101 L"),
        (15000, "15001-15010 B, 15012-15018 St, 15019-15020 T, 15023-15028 T, 15029 X19800, 15031 P, 15032 L, 15033 L, 15034 L, " +
            "15037-15041 Lb, 15053-15054 Lb"),
        (16000, "16001 T, 16002-16004 B"),
        (17000, "17002 H, 17001 L, 17003-17007 C, 17013 H, 17014 X19800, 17015-17022 S, 17023-17032 T, " +
            "17033 Y9000, 17034-17037 Lb, 17038-17040 B"),
        (18000, "18001-18005 B, 18006-18009 B, 18020-18024 S, 18050-18054 Y18001, 18060-18061 T, 18062 W, 18070 W, 18071 X18002, " +
            "18303 H, 18100 L1, 18200 X9002, 18304 X19800"),
        (20000, "20001 Y9000, 20002 X19800, 20003-20009 B, 20010 S, 20020 G, 20049 H, 20021 L, 20040 G, 20046 H, 20041 L, " +
            "20045 H, 20043 L, 20050 H, 20047 X8038, 20048 T"),
        (20700, "20701-20702 B, 20703-20704 L, 20707 T"),
        (22000, "22001-22007 B, 22101-22107 T, 22201-22207 A, 22008 Y9000, 22009 X22002, 22109 T"),
        (24000, "24001 X24001, 24002 P, 24003 X24002, 24004 W, 24100-24115 B, 24150-24151 B, 24501-24508 P"),
        (26000, "26001-26010 B, 26011-26023 B, 26030 L, 26032 P, 26304 H, 26033 L, 26035 X18002, 26036 E, 26037 X9002, 26038 T, " +
            "26039 X19500, 26040-26041 G, 26042 X26001, 26050-26052 T, 26090 T, 26095 T, 26200-26204 G, 26210-26215 B, " +
            "26216-26220 B, 26302 H, 26300 L, 26303 X26002"),
        (27000, "27001 L, 27003-27013 B"),
        (32000, "32001-32006 B, 32007-32012 T, 32013-32014 E, 32015 T, 32020 G, 32021 L, 32023-32027 B, 32030 G, 32031-32034 Vs, " +
            "32040 G, 32042-32043 B, 32044 L, 32045 G, 32047 B, 32048 L, 32050 G, 32051 B, 32052-32055 C, 32056-32059 S"),
        (39000, "39001-39002 B, 39003 L, 39005 T"),
        (40000, "40001-40008 B, 40009 L, 40011-40012 T"),
        (41000, "41200 G, 41201-41206 B, 41207-41208 L2, 41300 G, 41301-41307 B, 41308 S, 41309 L2"),
        (42000, "42001 B, 42002 X8040, 42003-42004 B, 42010-42017 Et"),
        (43000, "43001-43003 B, 43005 L"),
        (44000, "44001 W, 44002-44003 B"),
    ];

    /// <summary>A window of the controls a spec names, laid out left to right in rows, each kind at a size of its own.</summary>
    public static Control FromSpec(int view, string spec)
    {
        var window = Win(view, 640, 480, $"View {view}");
        // Rows start under the 20-pixel top bar the game screens carry over their window.
        int x = 4, y = 24, rowHeight = 0, target = 0;
        foreach (string item in spec.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            string[] parts = item.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string[] range = parts[0].Split('-');
            int first = int.Parse(range[0]), last = int.Parse(range[^1]);
            string kind = parts[1];
            for (int id = first; id <= last; id++)
            {
                var (w, h) = kind switch
                {
                    "L" or "L1" or "L2" => (150, 72),
                    "G" => (8, 8),
                    _ when kind.StartsWith('X') || kind.StartsWith('Y') => (96, 64),
                    "W" => (120, 28),
                    _ => (48, 14),
                };
                if (x + w > 636) { x = 4; y += rowHeight + 2; rowHeight = 0; }
                // A heading bar sorts the list that follows it.
                if (kind == "H") target = NextList(spec, item);
                window.Add(Make(kind, id, x, y, w, h, view, id - first, target));
                x += w + 2;
                rowHeight = Math.Max(rowHeight, h);
            }
        }
        return window;
    }

    /// <summary>The first list after the heading bar in the spec, or the last before it when none follows.</summary>
    private static int NextList(string spec, string heading)
    {
        var items = spec.Split(',', StringSplitOptions.TrimEntries);
        int at = Array.IndexOf(items, heading);
        static bool IsList(string i) => i.Split(' ')[1] is "L" or "L1" or "L2";
        static int Id(string i) => int.Parse(i.Split(' ')[0].Split('-')[0]);
        return items.Skip(at + 1).Where(IsList).Select(Id).FirstOrDefault(items.Take(at).Where(IsList).Select(Id).LastOrDefault());
    }

    private static Control Make(string kind, int id, int x, int y, int w, int h, int view, int index, int target) => kind switch
    {
        "B" => Button(id, x, y, w, h, view, index % 40),
        "A" => Animation(id, x, y, w, h),
        "L" => ListBox(id, x, y, w, h, id, id + 100),
        "L1" => ListBox(id, x, y, w, h, id, id + 1),
        "L2" => ListBox(id, x, y, w, h, id, id + 200),
        "T" => Text(id, x, y, w, h),
        "W" => Text(id, x, y, w, h, 8024),
        "Lb" => Label(id, x, y, w, h, view, index % 40),
        "P" => Picture(id, x, y, w, h, 0),
        "S" => Spinner(id, x, y, w, h),
        _ when kind.StartsWith('S') && kind[1..].Split('/') is [var v, var min, var max] =>
            Spinner(id, x, y, w, h, int.Parse(v), int.Parse(min), int.Parse(max)),
        "C" => CheckBox(id, x, y, w, h, view, index % 40),
        "St" => StateBox(id, x, y, w, h, view, index % 40),
        "E" => TextEdit(id, x, y, w, h),
        "H" => HeaderBar(id, x, y, w, h, target, view, 3),
        "Vs" => VolumeSlider(id, x, y, w, h, index),
        "Et" => EmpireToggle(id, x, y, w, h),
        "Hs" => HotSpot(id, x, y, w, h),
        "G" => Grp(id, x, y, w, h),
        _ when kind.StartsWith('X') => Panel(int.Parse(kind[1..]), id, x, y, w, h),
        _ when kind.StartsWith('Y') => ByteOption(int.Parse(kind[1..]), id, x, y, w, h),
        _ => throw new ArgumentException($"no control kind {kind}"),
    };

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

    /// <summary>A title button's details; its sound is 32000, the plain click SoundBank maps to BTNIN/BTNOUT.</summary>
    private static Action<Bytes> ButtonDetails(int list, int index) => b =>
        b.U8(1).I32(0).I32(list).I32(index).U8(1).U8(17).U8(18).U8(0).U8(0).U8(0).U8(0).I32(80).I32(19).I32(1).I32(1).I32(32000);
}
