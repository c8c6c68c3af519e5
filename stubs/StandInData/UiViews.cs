// Writes stand-ins for the original game's proprietary files: the string lists and window layouts
// the UI's screens and popups read (PellaDex.Ui), with invented text and places. The control ids and
// kinds are the ones each screen's code looks up.
using static PellaDex.StandIn.Views;

namespace PellaDex.StandIn;

public static class UiViews
{
    /// <summary>The string lists the screens read by number, beyond those Content already writes.</summary>
    public static readonly int[] Lists =
        [.. Enumerable.Range(60, 20), .. Enumerable.Range(101, 15), 172, 203, 3500, 8000, 13100, 14000, 14001, 20000, 26301];

    /// <summary>Puts the UI's layouts over the empty windows.</summary>
    public static void Add(SortedDictionary<int, Control> views)
    {
        views[44000] = Win(44000, 300, 140, "Question",
            Text(44001, 10, 10, 280, 80, 8024), Button(44002, 30, 100, 100, 24, 44000, 0), Button(44003, 170, 100, 100, 24, 44000, 1));
        views[32000] = GameOptions();
        views[11000] = SpeciesSelection();
        views[10000] = GameSetup();
        views[22000] = MainControl();
        views[11300] = PlayerDesign();
    }

    /// <summary>The species editor: its buttons, the trait boxes, the rate and level spinners, the six
    /// temperatures, name and description, the points and values, help, portrait and marker.</summary>
    private static Control PlayerDesign()
    {
        var w = Win(11300, 640, 480, "Design");
        for (int i = 0; i < 5; i++) w.Add(Button(11301 + i, 10 + 90 * i, 450, 80, 24, 11300, i));
        for (int i = 0; i < 16; i++) w.Add(CheckBox(11306 + i, 10 + 150 * (i / 8), 20 + 24 * (i % 8), 140, 20, 11300, 5 + i));
        for (int i = 0; i < 10; i++) w.Add(Spinner(11322 + i, 320 + 150 * (i / 5), 220 + 24 * (i % 5), 100, 20, 4));
        for (int i = 0; i < 6; i++) w.Add(Button(11332 + i, 10 + 50 * i, 220, 46, 20, 11300, 21 + i));
        w.Add(TextEdit(11341, 320, 20, 200, 20), TextEdit(11342, 320, 50, 300, 20), Text(11343, 320, 80, 100, 16), Text(11344, 430, 80, 100, 16));
        for (int i = 0; i < 5; i++) w.Add(Text(11345 + i, 430, 220 + 24 * i, 40, 16), Text(11438 + i, 580, 220 + 24 * i, 40, 16));
        w.Add(Text(11350, 10, 340, 300, 100, 8024), Picture(11351, 320, 110, 100, 100, 0), Panel(8040, 11352, 10, 250, 300, 10),
            Label(11418, 10, 320, 200, 14, 11300, 30));
        for (int i = 0; i < 4; i++) w.Add(Label(11434 + i, 160, 20 + 24 * i, 40, 14, 11300, 31 + i));
        return w;
    }

    /// <summary>Species selection: eight hot spots, the lineup and large figures, the custom
    /// figure, name and description, and the buttons.</summary>
    private static Control SpeciesSelection()
    {
        var w = Win(11000, 640, 480, "Species");
        for (int i = 0; i < 8; i++)
            w.Add(HotSpot(11010 + i, 10 + 78 * i, 300, 70, 120), Animation(11020 + i, 10 + 78 * i, 300, 70, 120),
                Animation(11030 + i, 200, 40, 240, 240));
        w.Add(Animation(11038, 200, 40, 240, 240), Text(11100, 200, 10, 240, 16), Text(11101, 450, 40, 180, 200, 8024));
        for (int i = 0; i < 4; i++) w.Add(Button(11102 + i, 450 + 45 * i, 250, 40, 20, 11000, 2 + i));
        w.Add(Button(11800, 470, 440, 80, 24, 11000, 0), Button(11801, 560, 440, 70, 24, 11000, 1),
            Button(11802, 10, 440, 80, 24, 11000, 6), Button(11803, 100, 440, 80, 24, 11000, 7));
        return w;
    }

    /// <summary>Game setup: the universe preview (10001), star, opponent and difficulty spinners,
    /// the empire's name, the fleet colour (10002) and flag (10003) panes, and the buttons.</summary>
    private static Control GameSetup()
    {
        var w = Win(10000, 640, 480, "Setup");
        w.Add(Panel(10001, 10001, 10, 10, 300, 300),
            Spinner(10002, 330, 20, 100, 20, 100), Spinner(10003, 330, 50, 100, 20, 7), Spinner(10004, 330, 80, 100, 20, 4),
            TextEdit(10005, 330, 110, 200, 20), ByteOption(10002, 10006, 330, 140, 100, 40), ByteOption(10003, 10007, 450, 140, 100, 40));
        for (int i = 0; i < 7; i++) w.Add(Button(10100 + i, 20 + 88 * i, 440, 80, 24, 10000, i));
        return w;
    }

    /// <summary>The bridge: seven stations (with their labels at +100 and animations at +200),
    /// the map (9000), the message line (22002) and the date.</summary>
    private static Control MainControl()
    {
        var w = Win(22000, 640, 480, "Bridge");
        for (int i = 0; i < 7; i++)
            w.Add(Animation(22201 + i, 10 + 90 * i, 380, 80, 60), Button(22001 + i, 10 + 90 * i, 380, 80, 60),
                new Control(8025, 22101 + i, 10 + 90 * i, 360, 80, 16, b => b.I32(22000).I32(i).I32(0).I32(0).I32(1).I32(18).I32(0)) { Visible = false });
        w.Add(ByteOption(9000, 22008, 170, 40, 300, 300), Panel(22002, 22009, 10, 450, 620, 20), Text(22109, 500, 10, 130, 16));
        return w;
    }

    /// <summary>
    /// Game options: the save group (name field 32013, list 32021, button 32025), the load group
    /// (list 32044, buttons), the delete list, the checks, spinners and volume sliders.
    /// </summary>
    private static Control GameOptions()
    {
        // A group's children are placed in the window's frame, not the group's.
        var w = Win(32000, 640, 480, "Game Options");
        for (int i = 0; i < 6; i++) w.Add(Button(32001 + i, 10, 40 + 60 * i, 100, 50, 32000, i), Label(32007 + i, 10, 92 + 60 * i, 100, 12, 32000, 6 + i));
        w.Add(TextEdit(32013, 130, 10, 300, 20), TextEdit(32014, 130, 10, 300, 20), Text(32015, 540, 460, 90, 14));
        w.Add(Grp(32020, 130, 40, 490, 400, ListBox(32021, 140, 50, 300, 300, 32021, 32121),
            Button(32023, 450, 50, 80, 24), Button(32024, 450, 80, 80, 24), Button(32025, 450, 110, 80, 24),
            Button(32026, 450, 140, 80, 24), Button(32027, 450, 170, 80, 24)));
        w.Add(Grp(32030, 130, 40, 490, 400, VolumeSlider(32031, 140, 50, 300, 30, 0), VolumeSlider(32032, 140, 90, 300, 30, 1),
            VolumeSlider(32033, 140, 130, 300, 30, 2)));
        w.Add(Grp(32040, 130, 40, 490, 400, Button(32042, 450, 50, 80, 24), Button(32043, 450, 80, 80, 24),
            ListBox(32044, 140, 50, 300, 300, 32044, 32144)));
        w.Add(Grp(32045, 130, 40, 490, 400, Button(32047, 450, 50, 80, 24), ListBox(32048, 140, 80, 300, 300, 32048, 32148)));
        var options = Grp(32050, 130, 40, 490, 400, Button(32051, 140, 50, 120, 24));
        for (int i = 0; i < 3; i++) options.Add(CheckBox(32052 + i, 140, 80 + 30 * i, 200, 20, 32000, 20 + i));
        for (int i = 0; i < 3; i++) options.Add(Spinner(32056 + i, 140, 180 + 30 * i, 100, 20, 6));
        w.Add(options);
        return w;
    }
}
