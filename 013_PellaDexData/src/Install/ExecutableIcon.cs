using System.Buffers.Binary;
using PellaDex.Data.Art;
using PellaDex.Data.Png;

namespace PellaDex.Data.Install;

/// <summary>
/// The game's executable icon: the group's largest image of at most 256 colours.
/// </summary>
public static class ExecutableIcon {
    /// <summary>
    /// Slot 2 of the data directories is the resource table; types 3 and 14 are Win32's icon and
    /// group-icon resource types.
    /// </summary>
    private const int ResourceDirectory = 2, IconType = 3, GroupIconType = 14;

    public const string FileName = "icon.png";

    /// <summary>
    /// Returns null when there is no resource tree, no group, no image of at most 8 bits, or an
    /// unsupported depth.
    /// </summary>
    public static IndexedImage Read(byte[] exe) {
        if (Resources(exe) is not { } resources)
            return null;
        var (sections, root) = resources;

        // The group's first entry: GOG's game executables carry one.
        List<(int Id, int Data)> groups = Entries(exe, root, root, GroupIconType);
        if (groups.Count == 0)
            return null;

        byte[] group = Data(exe, sections, root, groups[0]);
        // The group's count sits at byte 4. Its 14-byte entries start at byte 6, and the stride
        // below reuses GroupIconType, which is also 14.
        ushort count = BinaryPrimitives.ReadUInt16LittleEndian(group.AsSpan(4));

        int best = -1, bestArea = -1;
        for (int i = 0; i < count; i++) {
            Span<byte> e = group.AsSpan(6 + i * GroupIconType);
            // A width byte of 0 stands for 256.
            int size = e[0] is 0 ? 256 : e[0];
            // Offset 6 holds bits per pixel, so above 8 means more than 256 colours. With <= on
            // area, a tie keeps the earlier entry.
            int bitsPerPixel = BinaryPrimitives.ReadUInt16LittleEndian(e[6..]);
            if (bitsPerPixel > 8 || size * size <= bestArea)
                continue;
            // Offset 12 is the id of the matching icon resource.
            int id = BinaryPrimitives.ReadUInt16LittleEndian(e[12..]);
            bestArea = size * size;
            best = id;
        }
        (int Id, byte[] Data) pick = Entries(exe, root, root, IconType)
            .Select(e => (e.Id, Data: Data(exe, sections, root, e)))
            .FirstOrDefault(e => e.Id == best);
        // best stays -1 when no entry qualifies, and then no icon matches and null is returned.
        return pick.Data is null ? null : Decode(pick.Data);
    }

    private static IndexedImage Decode(byte[] dib) {
        // The palette begins right after this header, at infoSize.
        int infoSize = BinaryPrimitives.ReadInt32LittleEndian(dib);
        int width = BinaryPrimitives.ReadInt32LittleEndian(dib.AsSpan(4));
        int height = BinaryPrimitives.ReadInt32LittleEndian(dib.AsSpan(8)) / 2;            // the XOR and AND masks are stacked in the one image
        int depth = BinaryPrimitives.ReadUInt16LittleEndian(dib.AsSpan(14));
        if (depth is not 1 and not 4 and not 8 || width <= 0 || height <= 0)
            return null;

        int entries = 1 << depth;
        Rgb[] palette = new Rgb[entries + 1];                    // the mask's set bit has no row of its own
        for (int i = 0; i < entries; i++) {
            Span<byte> quad = dib.AsSpan(infoSize + 4 * i);
            // Palette quads are stored blue, green, red, reserved.
            palette[i] = new Rgb(quad[2], quad[1], quad[0]);
        }
        // The indexed format has no mask channel, so a masked pixel takes a fully transparent entry:
        // the extra one past the palette, or at 8 bits, where no byte reaches it, the last index
        // that no unmasked pixel uses. With all 256 in use the extra entry stays the choice.
        var used = new bool[entries + 1];
        var maskedPixels = new List<int>();

        // Rows pad to 4 bytes: a 32-wide 4-bit image has 16-byte colour rows and 4-byte mask rows.
        int xorRow = (width * depth + 31) / 32 * 4;
        int andRow = (width + 31) / 32 * 4;
        // The 1-bit mask follows the palette and all colour rows.
        int andOffset = infoSize + 4 * entries + xorRow * height;
        var pixels = new byte[checked(width * height)];
        for (int y = 0; y < height; y++) {
            int source = height - 1 - y;                          // rows run bottom-up
            for (int x = 0; x < width; x++) {
                int bit = x * depth;
                // Pixels pack from the high bit down: at 4 bits, x = 1 starts at bit 4, shifts by
                // 8 - 4 - 4 = 0 and takes the low nibble.
                int index = (dib[infoSize + 4 * entries + source * xorRow + bit / 8] >> (8 - depth - bit % 8)) & (entries - 1);
                // A set mask bit marks a transparent pixel.
                bool masked = (dib[andOffset + source * andRow + x / 8] >> (7 - x % 8) & 1) != 0;
                pixels[y * width + x] = (byte)index;
                if (masked) maskedPixels.Add(y * width + x); else used[index] = true;
            }
        }
        int forced = Array.LastIndexOf(used, false, Math.Min(entries, byte.MaxValue));
        if (forced < 0)
            forced = entries;
        foreach (int pixel in maskedPixels)
            pixels[pixel] = (byte)forced;
        byte[] alpha = Enumerable.Repeat<byte>(255, entries).Append<byte>(0).ToArray();
        alpha[forced] = 0;
        return new IndexedImage(width, height, pixels, palette, alpha);
    }

    /// <summary>
    /// The PE resource tree's root, as the section it falls under and its offset within the executable.
    /// </summary>
    private static ((uint Rva, uint Size, uint Offset)[] Sections, int Root)? Resources(byte[] exe) {
        // 64 bytes reach e_lfanew at 0x3C.
        if (exe.Length < 64 || exe is not [0x4D, 0x5A, ..])
            return null;
        int lfanew = BinaryPrimitives.ReadInt32LittleEndian(exe.AsSpan(0x3C));
        // After the 4-byte signature, the file header holds the section count at +6 and the
        // optional header's size at +20.
        int sections = BinaryPrimitives.ReadUInt16LittleEndian(exe.AsSpan(lfanew + 6));
        // The optional header follows the file header; in PE32 its data directories begin 96 bytes in.
        int optional = lfanew + 24;
        int optionalSize = BinaryPrimitives.ReadUInt16LittleEndian(exe.AsSpan(lfanew + 20));
        int resources = BinaryPrimitives.ReadInt32LittleEndian(exe.AsSpan(optional + 96 + 8 * ResourceDirectory));

        var headers = new (uint Rva, uint Size, uint Offset)[sections];
        for (int i = 0; i < sections; i++) {
            // Section headers are 40 bytes each and start right after the optional header.
            Span<byte> s = exe.AsSpan(optional + optionalSize + 40 * i);
            uint virtualSize = BinaryPrimitives.ReadUInt32LittleEndian(s[8..]);
            uint rawSize = BinaryPrimitives.ReadUInt32LittleEndian(s[16..]);
            // The larger of virtual and raw size is taken as the section's extent.
            headers[i] = (BinaryPrimitives.ReadUInt32LittleEndian(s[12..]), Math.Max(virtualSize, rawSize), BinaryPrimitives.ReadUInt32LittleEndian(s[20..]));
        }
        int root = Offset(headers, (uint)resources);
        return root < 0 ? null : (headers, root);
    }

    /// <summary>
    /// Maps an RVA to a file offset, or -1 when no section covers it.
    /// </summary>
    private static int Offset((uint Rva, uint Size, uint Offset)[] sections, uint rva) {
        foreach ((uint start, uint extent, uint offset) in sections)
            if (rva >= start && rva < start + extent)
                return (int)(rva - start + offset);
        return -1;
    }

    /// <summary>
    /// Every (id, data entry) pair of one resource type, taking the first language of each.
    /// </summary>
    private static List<(int Id, int Data)> Entries(byte[] exe, int root, int dir, int type) {
        var pairs = new List<(int Id, int Data)>();
        foreach ((int id, int target) in Directory(exe, dir)) {
            // A negative target has the high bit set and so names a subdirectory, its offset taken
            // from root. Named entries also carry the high bit in their id and never match a type.
            if (id != type || target >= 0)
                continue;
            foreach ((int resource, int to) in Directory(exe, root + (target & 0x7FFFFFFF))) {
                if (to >= 0)
                    continue;
                (int _, int data) = Directory(exe, root + (to & 0x7FFFFFFF)).FirstOrDefault();
                if (data >= 0)
                    pairs.Add((resource, data));
            }
        }
        return pairs;
    }

    private static IEnumerable<(int Id, int Target)> Directory(byte[] exe, int at) {
        // Entry counts sit at 12 and 14, and the 8-byte entries start at 16.
        ushort named = BinaryPrimitives.ReadUInt16LittleEndian(exe.AsSpan(at + 12));
        ushort ids = BinaryPrimitives.ReadUInt16LittleEndian(exe.AsSpan(at + 14));
        for (int i = 0; i < named + ids; i++) {
            Span<byte> entry = exe.AsSpan(at + 16 + 8 * i);                   // the named entries come first, the id entries after
            yield return (BinaryPrimitives.ReadInt32LittleEndian(entry), BinaryPrimitives.ReadInt32LittleEndian(entry[4..]));
        }
    }

    private static byte[] Data(byte[] exe, (uint Rva, uint Size, uint Offset)[] sections, int root, (int Id, int Data) entry) {
        Span<byte> table = exe.AsSpan(root + entry.Data);
        // The data entry holds an RVA and a size, so the data is found through the sections, not
        // relative to root.
        int at = Offset(sections, BinaryPrimitives.ReadUInt32LittleEndian(table));
        int size = BinaryPrimitives.ReadInt32LittleEndian(table[4..]);
        // Empty when the RVA falls outside every section.
        return at < 0 ? [] : exe.AsSpan(at, size).ToArray();
    }
}
