/*
 * Passes hand-built byte bodies, written with the Bytes helper and wrapped by Bytes.Container
 * where a resource file is involved, to each data parser: string lists, species records, techs,
 * hulls, window layouts, palettes, run-encoded pictures, bitmap fonts and TOML text. Each test
 * checks the parsed values against the bytes written, then checks that a malformed variant throws.
 * TechBaseBytes is internal so that other tests can build stock tech records from it.
 */
using PellaDex.Data.Art;
using PellaDex.Data.Resources;
using PellaDex.Data.Tables;
using PellaDex.Data.Tables.Tech;
using PellaDex.Data.Text;
using PellaDex.Data.Toml;
using PellaDex.Data.Views;

namespace PellaDex.Tests.Data;

public class ReaderTests
{
    /// <summary>
    /// Builds a string-list body: its class id, the string count, the byte length of the text
    /// block, then the block itself.
    /// </summary>
    private static byte[] StringListBody(params string[] strings)
    {
        var text = new Bytes();
        foreach (string s in strings) text.Str(s);
        byte[] block = text.ToArray();
        return new Bytes().I32(ClassIds.StringList, strings.Length, block.Length).U8(block).ToArray();
    }

    /// <summary>A string list read out of its container, Windows-1252 bytes turned to their characters.</summary>
    [Fact]
    public void ReadsStringLists()
    {
        byte[] body = StringListBody("New race", "Good Guys");
        // The body's last byte is the final "s" of Good Guys, so the second string reads back as
        // Good Guy€.
        body[^1] = 0x80; // the euro sign in Windows-1252
        var file = ResourceFile.Read(Bytes.Container(("STRL", 100, body)), "StrData");

        Assert.Equal(["New race", "Good Guy€"], StringList.Parse(file.Get(ResourceType.StringList, 100).Span));
        // A string running past the text block.
        Assert.Throws<ResourceFormatException>(() => StringList.Parse(body[..^1]));
    }

    /// <summary>
    /// Lays out a species record: class id, race id, name, an empty string, then picture, preferred
    /// temperature and tolerance (3, 100 and 40 in ReadsRaces). After those come the atmosphere and
    /// physical-trait flags, seven zero bytes, the signed rate modifiers stored as bytes so that -1
    /// becomes 255, and five closing zero bytes.
    /// </summary>
    private static Bytes Race(int id, string name, byte[] atmospheres, byte[] physical, params sbyte[] rates) =>
        new Bytes().I32(RaceTemplate.ClassId, id).Str(name).Str("").I32(3, 100, 40)
            .U8(atmospheres).U8(physical).U8(new byte[7]).U8([.. rates.Select(r => (byte)r)]).U8(new byte[5]);

    /// <summary>A species record as GameData holds it, and one over the ten-point budget, which reads
    /// back as the defaults.</summary>
    [Fact]
    public void ReadsRaces()
    {
        // Greedy differs from Humans by a rate of 5 and a second physical trait; it is the record
        // that must fall back to the defaults.
        var file = ResourceFile.Read(Bytes.Container(
            ("RACE", 1, Race(7, "Humans", [1, 1, 0, 0], [0, 1, 0, 0, 0], 1, 0, 0, 0, -1).ToArray()),
            ("RACE", 2, Race(8, "Greedy", [1, 0, 0, 0], [0, 1, 1, 0, 0], 5, 0, 0, 0, 0).ToArray())), "GameData");

        // The two strings are defaults handed to Parse; the first, "New race", shows up as the
        // name of the rejected record.
        var races = file.Entries(ResourceType.Race)
            .Select(e => RaceTemplate.Parse(file.Get(ResourceType.Race, e.Id).Span, "New race", "Good Guys")).ToList();

        Assert.Equal((7, "Humans", 3, 100, 40), (races[0].RaceId, races[0].Name, races[0].Picture, races[0].PreferredTemperature, races[0].TemperatureTolerance));
        Assert.Equal([true, true, false, false], races[0].Atmospheres);
        Assert.Equal([1, 0, 0, 0, -1], races[0].RateModifiers);
        Assert.Equal(6, races[0].Points());
        // The rejected record keeps none of its own values: id 0 instead of 8, the default name,
        // temperature 160 instead of 100, and no physical traits.
        Assert.Equal((0, "New race", 160, 0), (races[1].RaceId, races[1].Name, races[1].PreferredTemperature, races[1].PhysicalTraits.Count(t => t)));
        // A record with a byte after it.
        Assert.Throws<ResourceFormatException>(() => RaceTemplate.Parse(Race(7, "x", new byte[4], new byte[5], 0, 0, 0, 0, 0).U8(0).ToArray(), "", ""));
    }

    /// <summary>
    /// Writes the header that every tech class shares: class id, tech id, then fixed fields, where
    /// ReadsTechs shows 12 as the picture, 250 as the research cost and an all-zero prerequisite
    /// list. Callers append the class-specific tail.
    /// </summary>
    internal static Bytes TechBaseBytes(int classId, int techId) =>
        new Bytes().I32(classId, techId, 12, 3, 250, 40, 60, TechKinds.StarDrive, 0, 0, 0, 0, 5, 1, 0, 0);

    /// <summary>A star drive and an armour record, and a record whose length does not fit its class.</summary>
    [Fact]
    public void ReadsTechs()
    {
        // A star-drive tail is an int and a byte (3 and 2), and an armour tail is a byte and a
        // double (4 and 1.5), matching the StarDrive and Armor details asserted below.
        var file = ResourceFile.Read(Bytes.Container(
            ("TECH", 1, TechBaseBytes(6001, 1).I32(3).U8(2).ToArray()),
            ("TECH", 2, TechBaseBytes(6008, 2).U8(4).F64(1.5).ToArray())), "TechData");

        var techs = file.Entries(ResourceType.Tech).Select(e => TechRecord.Parse(file.Get(ResourceType.Tech, e.Id).Span)).ToList();

        Assert.Equal(new StarDrive(3, 2), techs[0].Details);
        Assert.Equal((1, 12, 250, 100001), (techs[0].Base.TechId, techs[0].Base.Picture, techs[0].Base.ResearchCost, techs[0].Base.StringListId));
        Assert.Equal([0, 0, 0, 0], techs[0].Base.Prerequisites);
        Assert.Equal(new Armor(4, 1.5), techs[1].Details);
        // The first record lacks its star-drive byte, and the second has class 6099 with no tail;
        // both are refused.
        Assert.Throws<ResourceFormatException>(() => TechRecord.Parse(TechBaseBytes(6001, 1).I32(3).ToArray()));
        Assert.Throws<ResourceFormatException>(() => TechRecord.Parse(TechBaseBytes(6099, 1).ToArray()));
    }

    [Fact]
    public void ReadsHulls()
    {
        // A hull body is its class id and three ints; the resource id 2000 is passed to Parse
        // separately and becomes the record's first field.
        var file = ResourceFile.Read(Bytes.Container(("HULL", 2000, new Bytes().I32(Hull.ClassId, 100, 6, 900).ToArray())), "HullData");

        Assert.Equal(new Hull(2000, 100, 6, 900), Hull.Parse(2000, file.Get(ResourceType.Hull, 2000).Span));
        // A class id other than Hull.ClassId is refused.
        Assert.Throws<ResourceFormatException>(() => Hull.Parse(2000, new Bytes().I32(7000, 1, 2, 3).ToArray()));
    }

    /// <summary>A window with a button, and a group holding a label, as ViewData holds them.</summary>
    [Fact]
    public void ReadsViews()
    {
        // A 640 by 480 window holds a button (class 8002, id 10) and a group (id 11, background
        // picture 77, one child) that holds a label (class 8025, id 12); the title comes last,
        // after a zero byte.
        var view = new Bytes()
            .I32(ViewReader.WindowClass, 0, 0, 0, 640, 480, 1, 1).I16(2)
            .I32(8002, 10, 20, 30, 80, 24, 1, 1).U8(1).I32(500, 80, 3).U8(2, 0, 15, 14, 7, 0, 1).I32(4, 5, 1, 1, 6)
            .I32(ViewReader.GroupClass, 11, 0, 0, 100, 100, 2, 1).I32(77).I16(1)
            .I32(8025, 12, 5, 5, 50, 10, 2, 1).I32(80, 4).I32(1, 2, 3, 4, 5)
            .U8(0).Str("Options").ToArray();

        var window = ViewReader.Parse(ResourceFile.Read(Bytes.Container(("VIEW", 400, view)), "ViewData").Get(ResourceType.View, 400).Span);

        Assert.Equal(("Options", 640, 480, 2), (window.Title, window.Base.Width, window.Base.Height, window.Base.Visible));
        // Find takes an element id, and it also reaches id 12, which sits inside the group and not
        // directly in the window.
        var button = Assert.IsType<ButtonDetails>(window.Find(10)!.Details);
        Assert.Equal((new TextRef(80, 3), 500, (byte)2, (byte)1, 6, (int?)null), (button.Text, button.Picture, button.Font, button.Latching, button.Sound, button.AnimFirstPicture));
        Assert.Equal(77, window.Find(11)!.BackgroundPicture);
        Assert.Equal(new LabelDetails(new TextRef(80, 4), new TextStyle(1, 2, 3, 4, 5)), window.Find(12)!.Details);
        // A trailing byte, and an unknown class.
        Assert.Throws<ResourceFormatException>(() => ViewReader.Parse([.. view, 0]));
        // The message names the class it did not recognise.
        Assert.Equal("Window layout uses unknown element class 8999", Assert.Throws<ResourceFormatException>(() =>
            ViewReader.Parse(new Bytes().I32(ViewReader.WindowClass, 0, 0, 0, 1, 1, 1, 1).I16(1).I32(8999, 1, 0, 0, 1, 1, 1, 1).ToArray())).Message);
    }

    /// <summary>A PalData palette: the class id, then 256 RGB triples.</summary>
    [Fact]
    public void ReadsPalettes()
    {
        // Byte i is i / 3, so palette entry n is (n, n, n) and entry 200 is Rgb(200, 200, 200).
        var body = new Bytes().I32(ClassIds.Palette).U8([.. Enumerable.Range(0, 768).Select(i => (byte)(i / 3))]).ToArray();
        var palette = Palette.Parse(ResourceFile.Read(Bytes.Container(("PALT", 1000, body)), "PalData").Get(ResourceType.Palette, 1000).Span);

        Assert.Equal(new Rgb(200, 200, 200), palette[200]);
        // 700 bytes falls short of the 4-byte class id plus 768 colour bytes.
        Assert.Equal("Not a palette resource", Assert.Throws<ResourceFormatException>(() => Palette.Parse(body[..700])).Message);
    }

    /// <summary>A picture's rows through the run encoding: 0xC3 0x05 is three pixels of 5, and a
    /// pixel of 0xC0 or above stands behind 0xC1.</summary>
    [Fact]
    public void ReadsPictures()
    {
        // Row 0 is 0xC3 5 then 9, which makes four pixels; row 1 starts at offset 3 with 0xC1
        // 0xD0, one pixel of 0xD0, then three 1s.
        byte[] rows = [0xC3, 5, 9, /* row 1 */ 0xC1, 0xD0, 1, 1, 1];
        // After the class id come 10, 20, 14 and 22, giving left 10, top 20 and a 4 by 2 size;
        // then come the length of the row bytes and the row offsets 0 and 3.
        var body = new Bytes().I32(ClassIds.Picture, 10, 20, 14, 22, rows.Length).I32(0, 3).U8(rows).ToArray();

        var picture = Picture.Parse(ResourceFile.Read(Bytes.Container(("PICT", 3, body)), "Test.img").Get(ResourceType.Picture, 3).Span);

        Assert.Equal((10, 20, 4, 2), (picture.Left, picture.Top, picture.Width, picture.Height));
        Assert.Equal([5, 5, 5, 9, 0xD0, 1, 1, 1], picture.Pixels);
        // A run spilling past its row.
        byte[] spill = (byte[])body.Clone();
        // rows has 8 bytes, so ^8 is its first byte; 0xC5 asks for five pixels of 5 in a row only
        // 4 wide.
        spill[^8] = 0xC5;
        Assert.Equal("Not a valid picture resource", Assert.Throws<ResourceFormatException>(() => Picture.Parse(spill)).Message);
    }

    /// <summary>A font file's regular and bold sets, glyphs as packed 1-bit rows.</summary>
    [Fact]
    public void ReadsBitmapFonts()
    {
        // Glyph 65 is 3 wide and 2 rows high, with its rows read high bit first: 1010_0000 sets
        // pixels 0 and 2 of row 0, and 0100_0000 sets pixel 1 of row 1. Glyph 66 has width 0, and
        // the bytes after it leave no bold set.
        var file = new Bytes().U8((byte)'I', (byte)'I')
            .I16(65, 66).I32(9, 2).I32(3, 2).U8(0b1010_0000, 0b0100_0000).I32(0)
            .I16(-1, -1).I32(9).ToArray();

        var font = BitmapFont.Parse(file);

        var a = font.Regular.Glyphs[0];
        // IsSet takes the column first, then the row.
        Assert.Equal((65, 3, 2, true, false, true), (a.Code, a.Width, a.Rows, a.IsSet(0, 0), a.IsSet(1, 0), a.IsSet(1, 1)));
        Assert.Equal(0, font.Regular.Glyphs[1].Width);
        Assert.Null(font.Bold);
        Assert.Throws<ResourceFormatException>(() => BitmapFont.Parse(file[..^1]));
    }

    [Fact]
    public void ReadsToml()
    {
        // Covers a # inside a string, an escaped backslash ending a string, an array spread over
        // two lines, a table and an array of tables.
        var doc = TomlReader.Parse("""
            title = "a # not a comment" # a comment
            dirs = ["C:\\", "a#b"]
            [table]
            n = -3
            list = [1, 2.5,
              "x"]
            [[entry]]
            on = true
            [[entry]]
            on = false
            """);

        Assert.Equal("a # not a comment", TomlReader.String(doc, "title"));
        // A string ending in an escaped backslash closes there, so the keys after it are read.
        Assert.Equal([@"C:\", "a#b"], (List<object>)doc["dirs"]);
        var table = (Dictionary<string, object>)doc["table"];
        Assert.Equal(-3, TomlReader.Int(table, "n"));
        // Integers come back as long and fractions as double, side by side in one list.
        Assert.Equal([1L, 2.5, "x"], (List<object>)table["list"]);
        Assert.Equal([true, false], TomlReader.Tables(doc, "entry").Select(e => e["on"]));
        // The message gives the 1-based line of the value it could not read.
        Assert.Equal("Cannot read TOML line 2", Assert.Throws<FormatException>(() => TomlReader.Parse("a = 1\nb = nope")).Message);
    }
}
