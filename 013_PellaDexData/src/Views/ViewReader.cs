/*
 * Decodes a window layout body into a ViewNode tree. Parse checks that the body starts with the
 * window class id, then ReadObject reads one object recursively: a 32-bit class id, seven base
 * ints, then a class-specific payload. Windows and groups read a 16-bit child count and nest
 * further objects, and every other class reads a fixed detail layout chosen in ReadDetails. All
 * helpers share one RecordReader by ref, so the order of reads is the byte layout, and the root
 * object must consume the whole body.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using PellaDex.Data.Resources;

namespace PellaDex.Data.Views;

// Parses a window view's self-delimiting object graph from its body.
public static class ViewReader
{
    public const int WindowClass = 8000;
    public const int GroupClass = 8200;

    /// <summary>
    /// Classes with no payload after the base; ReadDetails returns null for them and reads nothing
    /// more.
    /// </summary>
    private static readonly HashSet<int> _plainPanels =
    [
        8038, 8040, 9002, 10001, 13002, 14001, 14900, 18002, 19500, 19650, 19800,
        22002, 24001, 24002, 26001, 26002,
    ];

    /// <summary>
    /// Classes whose whole payload is a single byte, kept as ByteOptionDetails.
    /// </summary>
    private static readonly HashSet<int> _byteOptions = [9000, 10002, 10003, 18001];

    public static ViewNode Parse(ReadOnlySpan<byte> body)
    {
        // Peeks at the first four bytes without advancing, so ReadObject reads the same class id
        // again; a body shorter than four bytes is rejected here.
        if (body.Length < 4 || BinaryPrimitives.ReadInt32LittleEndian(body) != WindowClass)
            throw new ResourceFormatException("Not a valid window layout");

        // The reader is passed by ref to every helper so all of them advance one shared position.
        var r = new RecordReader(body, "Not a valid window layout");
        var node = ReadObject(ref r);

        // Bytes left over after the root object make the body invalid even though the tree itself
        // parsed.
        if (!r.AtEnd)
            throw new ResourceFormatException("Not a valid window layout");

        return node;
    }

    private static ViewNode ReadObject(ref RecordReader r)
    {
        // The class id comes before the base for every object, root or nested, and selects the
        // payload layout below.
        var classId = r.Int32();
        var @base = ReadBase(ref r);

        switch (classId)
        {
            case WindowClass:
            {
                var children = ReadChildren(ref r);
                // One byte between a window's children and its title is read and discarded to keep
                // the title aligned.
                r.Byte();
                var title = r.String();
                return new ViewNode(classId, @base, null, children, title, null);
            }

            case GroupClass:
            {
                // A group stores its background picture before its child count, the opposite of a
                // window, whose extra data follows its children.
                var background = r.Int32();
                var children = ReadChildren(ref r);
                return new ViewNode(classId, @base, null, children, null, background);
            }

            default:
            {
                var details = ReadDetails(classId, ref r);
                // Leaf elements never have children, so each gets an empty array.
                return new ViewNode(classId, @base, details, Array.Empty<ViewNode>(), null, null);
            }
        }
    }

    private static WidgetBase ReadBase(ref RecordReader r)
    {
        var id = r.Int32();
        var left = r.Int32();
        var top = r.Int32();
        var width = r.Int32();
        var height = r.Int32();
        var visible = r.Int32();
        var enabled = r.Int32();

        // 1 is treated the same as 2.
        return new WidgetBase(id, left, top, width, height,
            visible == 1 ? 2 : visible, enabled);
    }

    private static List<ViewNode> ReadChildren(ref RecordReader r)
    {
        // The child count is 16-bit; a negative value is rejected and zero yields an empty list,
        // while each child is a full object read recursively.
        var count = r.Int16();
        if (count < 0)
            throw new ResourceFormatException("Not a valid window layout");

        var children = new List<ViewNode>(count);
        for (var i = 0; i < count; i++)
        {
            children.Add(ReadObject(ref r));
        }
        return children;
    }

    private static WidgetDetails? ReadDetails(int classId, ref RecordReader r)
    {
        if (_plainPanels.Contains(classId))
            return null;

        if (_byteOptions.Contains(classId))
            return new ByteOptionDetails(r.Byte());

        // C# evaluates arguments left to right, so each constructor's argument order is the
        // payload's byte order; for 8016 that is text list, text index, five Byte() reads, then
        // two Int32() reads. Reordering arguments changes the layout read.
        return classId switch
        {
            8002 => ReadButton(ref r, animated: false),
            8039 => ReadButton(ref r, animated: true),

            8009 => new PictureDetails(r.Int32()),
            8016 => new CheckBoxDetails(new TextRef(r.Int32(), r.Int32()),
                        r.Byte(), r.Byte(), r.Byte(), r.Byte(), r.Byte(), r.Int32(), r.Int32()),
            8017 => new TextEditDetails(r.Int32(), r.Byte(), r.Byte(), r.Byte(), r.Byte(), r.Byte(), r.Byte()),
            8019 => new ListBoxDetails(r.Int32(), r.Int32(), r.Byte(), r.Byte()),
            8021 => new HotSpotDetails(r.Int32(), r.Int32()),
            8024 => new TextFieldDetails(new TextStyle(r.Byte(), r.Byte(), r.Byte(), r.Byte(), r.Byte())),
            8025 => new LabelDetails(new TextRef(r.Int32(), r.Int32()),
                        new TextStyle(r.Int32(), r.Int32(), r.Int32(), r.Int32(), r.Int32())),
            8027 => new SpinnerDetails(ReadRange(ref r), r.Int32(), r.Int32(), r.Int32(), r.Int32(), r.Byte()),
            8028 => new TextFieldDetails(new TextStyle(r.Int32(), r.Int32(), r.Int32(), r.Int32(), r.Int32())),
            8033 => new ScrollBarDetails(r.Int32(), r.Int32(), r.Int32(), r.Int32(), r.Int32(), r.Byte(), r.Int32()),
            8034 => ReadHeaderBar(ref r),
            8035 => new StateBoxDetails(new TextRef(r.Int32(), r.Int32()),
                        r.Byte(), r.Byte(), r.Byte(), r.Byte(), r.Int32(), r.Int32()),
            8037 => new AnimationDetails(r.Int32(), r.Int32(), r.Int32(), r.Byte(), r.Int32(), r.Byte(), r.Byte()),
            8041 => new VolumeSliderDetails(ReadRange(ref r), r.Int32()),
            8042 => new EmpireToggleDetails(r.Int32(), r.Int32()),

            _ => throw new ResourceFormatException($"Window layout uses unknown element class {classId}")
        };
    }

    /// <summary>
    /// Static (8002) and animated (8039) buttons share this layout; the locals are read in
    /// declaration order, so reordering them changes the format.
    /// </summary>
    private static ButtonDetails ReadButton(ref RecordReader r, bool animated)
    {
        var align = r.Byte();
        var picture = r.Int32();
        var text = new TextRef(r.Int32(), r.Int32());
        var font = r.Byte();
        var style = r.Byte();
        var color = r.Byte();
        var pressedColor = r.Byte();
        var disabledColor = r.Byte();
        var shadowColor = r.Byte();
        var latching = r.Byte();
        var textX = r.Int32();
        var textY = r.Int32();
        var pressX = r.Int32();
        var pressY = r.Int32();
        var sound = r.Int32();

        // The animation's first picture is read before its frame count; the static variant reads
        // neither and leaves both null.
        int? animFirstPicture = animated ? r.Int32() : null;
        int? animFrames = animated ? r.Int32() : null;

        return new ButtonDetails(align, picture, text, font, style, color, pressedColor,
            disabledColor, shadowColor, latching,
            textX, textY, pressX, pressY, sound, animFirstPicture, animFrames);
    }

    private static ValueRange ReadRange(ref RecordReader r)
    {
        return new ValueRange(r.Int32(), r.Int32(), r.Int32(), r.Int32());
    }

    /// <summary>
    /// A header bar stores its target and a 32-bit cell count, then every cell in the same fixed
    /// layout.
    /// </summary>
    private static HeaderBarDetails ReadHeaderBar(ref RecordReader r)
    {
        var target = r.Int32();
        var count = r.Int32();
        // Unlike the 16-bit count in ReadChildren, this count is 32-bit; negatives are rejected
        // and zero gives an empty header list.
        if (count < 0)
            throw new ResourceFormatException("Not a valid window layout");

        var headers = new List<HeaderCell>(count);
        for (var i = 0; i < count; i++)
        {
            // A header's text reference is packed as a 16-bit list and a one-byte index, unlike
            // the pair of Int32() reads other classes use.
            var list = r.Int16();
            var index = r.Byte();
            var align = r.Byte();
            var left = r.Int32();
            var top = r.Int32();
            var width = r.Int32();
            var height = r.Int32();
            var flag = r.Byte();
            var code = r.Int32();
            var font = r.Byte();
            var style = r.Byte();
            var selectedColor = r.Byte();
            var color = r.Byte();

            headers.Add(new HeaderCell(new TextRef(list, index), align, left, top, width,
                height, flag, code, font, style, selectedColor, color));
        }

        return new HeaderBarDetails(target, headers);
    }
}
