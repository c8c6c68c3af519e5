// Writes stand-ins for the original game's proprietary files: a stand-in for the game's
// executable, a PE32 image that runs nothing but holds what the importer takes from the real one,
// the sine and cosine tables at the addresses DirectionTables.FromExecutable reads and an icon
// group in its resource tree for ExecutableIcon.
namespace PellaDex.StandIn;

public static class Executable
{
    private const uint ImageBase = 0x00400000;
    // DirectionTables' addresses less the image base; the cosines follow the sines directly.
    private const uint SinRva = 0x004CD4A0 - ImageBase, CosRva = 0x004CDFE0 - ImageBase;
    private const uint DataRva = 0xCD000, DataRaw = 0x400, DataSize = 0x2000;
    private const uint ResourceRva = 0xD0000, ResourceRaw = DataRaw + DataSize;

    /// <summary>The tables a stand-in executable holds: the sine and cosine of each whole degree.</summary>
    public static double Sin(int degree) => Math.Round(Math.Sin(degree * Math.PI / 180), 15);
    public static double Cos(int degree) => Math.Round(Math.Cos(degree * Math.PI / 180), 15);

    /// <summary>The pixel the stand-in's 32x32 icon has at (x, y): a palette index, or -1 where its mask leaves it clear.</summary>
    public static int IconPixel(int x, int y) => (x - 16) * (x - 16) + (y - 16) * (y - 16) > 225 ? -1 : (x / 4 + y / 4) % 16;

    public static byte[] Build()
    {
        var resources = Resources();
        uint resourceSize = (uint)(resources.Length + 0x1FF) & ~0x1FFu;
        var b = new Bytes();
        // The DOS header: "MZ", and the PE header's offset at 0x3C.
        b.Raw("MZ"u8).Zeros(0x3C - 2).I32(0x80).Zeros(0x80 - 0x40);
        b.Raw("PE\0\0"u8);
        // The file header: i386, two sections, a PE32 optional header of 224 bytes, an executable image.
        b.I16(0x14C).I16(2).I32(0).I32(0).I32(0).I16(224).I16(0x010F);
        // The optional header: ImageBase at 28, the section and file alignments, sizes, then 16 data directories.
        b.I16(0x10B).U8(6).U8(0).I32((int)DataSize).I32((int)resourceSize).I32(0).I32(0x1000).I32(0x1000).I32((int)DataRva)
            .I32((int)ImageBase).I32(0x1000).I32(0x200).I16(4).I16(0).I16(0).I16(0).I16(4).I16(0).I32(0)
            .I32((int)(ResourceRva + resourceSize + 0xFFF & ~0xFFFu)).I32(0x400).I32(0).I16(2).I16(0)
            .I32(0x100000).I32(0x1000).I32(0x100000).I32(0x1000).I32(0).I32(16);
        for (int d = 0; d < 16; d++)
            if (d == 2) b.I32((int)ResourceRva).I32(resources.Length); else b.I32(0).I32(0);
        Section(b, ".rdata", DataSize, DataRva, DataSize, DataRaw, 0x40000040);
        Section(b, ".rsrc", (uint)resources.Length, ResourceRva, resourceSize, ResourceRaw, 0x40000040);
        b.Zeros((int)DataRaw - b.Length);

        // The data section: the sine table, then the cosine table, at their addresses.
        var data = new Bytes();
        // Some near calls and jumps, forward and back, for the installer's call filter to turn.
        for (int i = 0; i < 16; i++) data.U8(i % 2 == 0 ? 0xE8 : 0xE9).I32(i % 3 == 0 ? -0x40 * (i + 1) : 0x100 * (i + 1)).U8(0x90);
        data.Zeros((int)(SinRva - DataRva) - data.Length);
        for (int i = 0; i < 360; i++) data.F64(Sin(i));
        for (int i = 0; i < 360; i++) data.F64(Cos(i));
        b.Raw(data.ToArray()).Zeros((int)(DataSize - data.Length));
        b.Raw(resources).Zeros((int)(resourceSize - resources.Length));
        return b.ToArray();
    }

    private static void Section(Bytes b, string name, uint virtualSize, uint rva, uint rawSize, uint raw, uint flags)
    {
        var n = new byte[8];
        System.Text.Encoding.ASCII.GetBytes(name).CopyTo(n, 0);
        b.Raw(n).I32((int)virtualSize).I32((int)rva).I32((int)rawSize).I32((int)raw).I32(0).I32(0).I16(0).I16(0).I32((int)flags);
    }

    /// <summary>
    /// The resource tree: RT_ICON (3) with three images and RT_GROUP_ICON (14) naming them. The
    /// group lists a 16x16 8-bit, a 32x32 4-bit and a 48x48 32-bit image; the largest of at most
    /// 256 colours is the 32x32 one.
    /// </summary>
    private static byte[] Resources()
    {
        byte[][] icons = [Dib(16, 8), Dib(32, 4), Dib(48, 32)];
        var group = new Bytes().I16(0).I16(1).I16(3);
        (int Size, int Depth)[] shapes = [(16, 8), (32, 4), (48, 32)];
        for (int i = 0; i < 3; i++)
            group.U8(shapes[i].Size).U8(shapes[i].Size).U8(shapes[i].Depth == 4 ? 16 : 0).U8(0).I16(1).I16(shapes[i].Depth)
                .I32(icons[i].Length).I16(i + 1);
        byte[][] bodies = [.. icons, group.ToArray()];

        // Fixed sizes: a directory is 16 bytes plus 8 per entry, a data entry 16 bytes.
        // Root (2 types) | icon ids (3) | group ids (1) | 4 language dirs (1 each) | 4 data entries | bodies.
        int iconIds = 16 + 16, groupIds = iconIds + 16 + 24, langs = groupIds + 16 + 8;
        int dataEntries = langs + 4 * 24, start = dataEntries + 4 * 16;
        var b = new Bytes();
        Dir(b, (3, iconIds | int.MinValue), (14, groupIds | int.MinValue));
        Dir(b, (1, langs | int.MinValue), (2, langs + 24 | int.MinValue), (3, langs + 48 | int.MinValue));
        Dir(b, (1, langs + 72 | int.MinValue));
        for (int i = 0; i < 4; i++) Dir(b, (0x409, dataEntries + 16 * i));
        int at = start;
        foreach (var body in bodies)
        {
            b.I32((int)ResourceRva + at).I32(body.Length).I32(0).I32(0);
            at += body.Length + 3 & ~3;
        }
        foreach (var body in bodies) b.Raw(body).Zeros((4 - body.Length % 4) % 4);
        return b.ToArray();
    }

    private static void Dir(Bytes b, params (int Id, int Target)[] entries)
    {
        b.I32(0).I32(0).I16(0).I16(0).I16(0).I16(entries.Length);
        foreach (var (id, target) in entries) b.I32(id).I32(target);
    }

    /// <summary>An icon image: a BITMAPINFOHEADER of twice the height, the palette, the colour rows bottom-up, then the mask.</summary>
    private static byte[] Dib(int size, int depth)
    {
        int entries = depth <= 8 ? 1 << depth : 0;
        int xorRow = (size * depth + 31) / 32 * 4, andRow = (size + 31) / 32 * 4;
        var b = new Bytes().I32(40).I32(size).I32(size * 2).I16(1).I16(depth).I32(0).I32((xorRow + andRow) * size)
            .I32(0).I32(0).I32(0).I32(0);
        // A palette of greys and a few colours, stored blue, green, red, reserved.
        for (int i = 0; i < entries; i++) b.U8(i * 15 % 256).U8(i * 40 % 256).U8(i * 85 % 256).U8(0);
        var xor = new byte[xorRow * size];
        var and = new byte[andRow * size];
        for (int y = 0; y < size; y++)
        {
            int row = size - 1 - y;
            for (int x = 0; x < size; x++)
            {
                int v = IconPixel(x * 32 / size, y * 32 / size);
                if (v < 0) { and[row * andRow + x / 8] |= (byte)(0x80 >> x % 8); v = 0; }
                if (depth == 32) { for (int k = 0; k < 4; k++) xor[row * xorRow + x * 4 + k] = (byte)(v * 16); continue; }
                int bit = x * depth;
                xor[row * xorRow + bit / 8] |= (byte)(v % entries << (8 - depth - bit % 8));
            }
        }
        return b.Raw(xor).Raw(and).ToArray();
    }
}
