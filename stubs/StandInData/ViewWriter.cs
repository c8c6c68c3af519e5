// Writes stand-ins for the original game's proprietary files: window layouts (ViewData's
// records) as ViewReader reads them, with invented placements.
namespace PellaDex.StandIn;

/// <summary>
/// One control of a window layout: its class, its base record, what its class carries after
/// that, and (for windows and groups) its children.
/// </summary>
public sealed class Control(int classId, int id, int left, int top, int width, int height, Action<Bytes>? details = null)
{
    public int ClassId { get; } = classId;
    public int Id { get; } = id;
    public int Left { get; } = left;
    public int Top { get; } = top;
    public int Width { get; } = width;
    public int Height { get; } = height;
    public List<Control> Children { get; } = [];
    public string Title { get; init; } = "";
    public int Background { get; init; }
    public bool Visible { get; init; } = true;

    public Control Add(params Control[] children) { Children.AddRange(children); return this; }

    /// <summary>The object as ViewReader.ReadObject reads it.</summary>
    public void Write(Bytes b)
    {
        // The base record: id, left, top, the two extents, shown and enabled.
        b.I32(ClassId).I32(Id).I32(Left).I32(Top).I32(Width).I32(Height).I32(Visible ? 2 : 0).I32(1);
        switch (ClassId)
        {
            case Views.Window:
                b.I16(Children.Count);
                foreach (var c in Children) c.Write(b);
                b.U8(0).Text(Title);
                break;
            case Views.Group:
                b.I32(Background).I16(Children.Count);
                foreach (var c in Children) c.Write(b);
                break;
            default:
                details?.Invoke(b);
                break;
        }
    }

    public byte[] ToArray() { var b = new Bytes(); Write(b); return b.ToArray(); }
}

/// <summary>Makers of the controls of each class ViewReader knows, with plain settings.</summary>
public static class Views
{
    public const int Window = 8000, Group = 8200;

    public static Control Win(int id, int width, int height, string title, params Control[] children) =>
        new Control(Window, id, 0, 0, width, height) { Title = title }.Add(children);

    public static Control Grp(int id, int l, int t, int w, int h, params Control[] children) =>
        new Control(Group, id, l, t, w, h).Add(children);

    /// <summary>8002, or the animated 8039: align, picture, text, font and colours, sounds, picture place and size, drag offset.</summary>
    public static Control Button(int id, int l, int t, int w, int h, int textList = 0, int textIndex = 0, int picture = 0, bool animated = false) =>
        new(animated ? 8039 : 8002, id, l, t, w, h, b =>
        {
            b.U8(1).I32(picture).I32(textList).I32(textIndex).U8(1).U8(17).U8(18).U8(0).U8(0).U8(0).U8(0)
                .I32(w / 2).I32(h / 2 + 4).I32(1).I32(1).I32(0); // the caption's baseline in the middle; pressed, one pixel down and right
            if (animated) b.I32(0).I32(0);
        });

    /// <summary>8025: a text reference and a five-integer style.</summary>
    public static Control Label(int id, int l, int t, int w, int h, int textList = 0, int textIndex = 0, int color = 18) =>
        new(8025, id, l, t, w, h, b => b.I32(textList).I32(textIndex).I32(0).I32(0).I32(1).I32(color).I32(0));

    /// <summary>8028: a text line with a five-integer style; 8024 the same style in bytes.</summary>
    public static Control Text(int id, int l, int t, int w, int h, int classId = 8028) =>
        new(classId, id, l, t, w, h, b =>
        {
            if (classId == 8024) b.U8(0).U8(0).U8(1).U8(255).U8(0);
            else b.I32(0).I32(0).I32(1).I32(255).I32(0);
        });

    public static Control Picture(int id, int l, int t, int w, int h, int picture) =>
        new(8009, id, l, t, w, h, b => b.I32(picture));

    public static Control CheckBox(int id, int l, int t, int w, int h, int textList = 0, int textIndex = 0) =>
        new(8016, id, l, t, w, h, b => b.I32(textList).I32(textIndex).U8(0).U8(1).U8(17).U8(18).U8(0).I32(0).I32(0));

    public static Control TextEdit(int id, int l, int t, int w, int h, int maxLength = 32) =>
        new(8017, id, l, t, w, h, b => b.I32(maxLength).U8(1).U8(1).U8(255).U8(0).U8(0).U8(0));

    public static Control ListBox(int id, int l, int t, int w, int h, int select = 0, int activate = 0) =>
        new(8019, id, l, t, w, h, b => b.I32(select).I32(activate).U8(1).U8(0));

    public static Control HotSpot(int id, int l, int t, int w, int h) =>
        new(8021, id, l, t, w, h, b => b.I32(0).I32(0));

    /// <summary>8027: change message, value, min, max, three pictures, a sound and a colour.</summary>
    public static Control Spinner(int id, int l, int t, int w, int h, int value = 0, int min = 0, int max = 100) =>
        new(8027, id, l, t, w, h, b => b.I32(id).I32(value).I32(min).I32(max).I32(0).I32(0).I32(0).I32(0).U8(18));

    public static Control ScrollBar(int id, int l, int t, int w, int h, int target) =>
        new(8033, id, l, t, w, h, b => b.I32(0).I32(0).I32(0).I32(0).I32(0).U8(1).I32(target));

    /// <summary>8034: a target and cells of 29 bytes each.</summary>
    public static Control HeaderBar(int id, int l, int t, int w, int h, int target, int textList, int cells)
    {
        return new(8034, id, l, t, w, h, b =>
        {
            b.I32(target).I32(cells);
            for (int i = 0; i < cells; i++)
                b.I16(textList).U8(i).U8(0).I32(w / cells).I32(0).I32(0).I32(i).U8(0).I32(0).U8(1).U8(17).U8(18).U8(0);
        });
    }

    public static Control StateBox(int id, int l, int t, int w, int h, int textList = 0, int textIndex = 0) =>
        new(8035, id, l, t, w, h, b => b.I32(textList).I32(textIndex).U8(0).U8(17).U8(10).U8(0).I32(0).I32(0));

    /// <summary>8037: an animation's seven fields.</summary>
    public static Control Animation(int id, int l, int t, int w, int h) =>
        new(8037, id, l, t, w, h, b => b.I32(0).I32(0).I32(0).U8(0).I32(0).U8(0).U8(0));

    public static Control VolumeSlider(int id, int l, int t, int w, int h, int channel) =>
        new(8041, id, l, t, w, h, b => b.I32(id).I32(50).I32(0).I32(100).I32(channel));

    public static Control EmpireToggle(int id, int l, int t, int w, int h) =>
        new(8042, id, l, t, w, h, b => b.I32(0).I32(0));

    /// <summary>A class that carries one byte after its base (9000, 10002, 10003, 18001).</summary>
    public static Control ByteOption(int classId, int id, int l, int t, int w, int h, int value = 0) =>
        new(classId, id, l, t, w, h, b => b.U8(value));

    /// <summary>A class that carries nothing after its base (8038, 8040, 9002, 18002, 19800, ...).</summary>
    public static Control Panel(int classId, int id, int l, int t, int w, int h) => new(classId, id, l, t, w, h);
}
