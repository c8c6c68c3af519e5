/*
 * Builds containers with Bytes.Container and checks ResourceFile.Read's lookups by type, id and
 * position within a type. Malformed directories must each throw ResourceFormatException, with a
 * message that starts with the file name given to Read.
 */
using PellaDex.Data.Resources;

namespace PellaDex.Tests.Data;

public class ResourceFileTests
{
    private static readonly byte[] A = [1, 2], B = [3], C = [4, 5, 6];

    /// <summary>A container's entries come back per type in file order, Get returns the first of
    /// repeated ids, and a missing type or id is told apart.</summary>
    [Fact]
    public void ReadsEntriesAndBodies()
    {
        // Id 5 appears twice under PICT, and STRL reuses body B.
        var file = ResourceFile.Read(Bytes.Container(("PICT", 5, A), ("PICT", 5, B), ("PICT", 9, C), ("STRL", 1, B)), "Image/Test.img");

        Assert.Equal([5, 5, 9], file.Entries(ResourceType.Picture).Select(e => e.Id));
        Assert.Equal(A, file.Get(ResourceType.Picture, 5).ToArray());
        // GetByIndex counts positions within the type, so index 1 reaches the second id-5 body,
        // which Get(5) never returns.
        Assert.Equal(B, file.GetByIndex(ResourceType.Picture, 1).ToArray());
        Assert.Equal(C, file.Get(ResourceType.Picture, 9).ToArray());
        Assert.Empty(file.Entries(ResourceType.View));
        Assert.False(file.TryGet(ResourceType.StringList, 2, out _));
        Assert.True(file.TryGet(ResourceType.StringList, 1, out var body) && body.Span.SequenceEqual(B));
        Assert.Equal("Image/Test.img: no resources of type VIEW",
            Assert.Throws<ResourceFormatException>(() => file.Get(ResourceType.View, 5)).Message);
        Assert.Equal("Image/Test.img: no resource PICT 6",
            Assert.Throws<ResourceFormatException>(() => file.Get(ResourceType.Picture, 6)).Message);
    }

    public static TheoryData<byte[], string> BadContainers()
    {
        byte[] good = Bytes.Container(("PICT", 1, A), ("PICT", 2, B));
        byte[] badOffset = (byte[])good.Clone();
        // After the 8-byte header and the one 8-byte type row, entries take 12 bytes each with the
        // offset 4 bytes in; 200 lies past the end of this small file.
        badOffset[8 + 8 + 12 + 4] = 200; // the second entry's offset
        return new()
        {
            { "PDRX\0\0\0\0"u8.ToArray(), "f: not a resource file" },
            { good[..20], "f: file ends inside the directory" },
            { new Bytes().U8("PDRS"u8.ToArray()).I32(2).U8("PICT"u8.ToArray()).I32(0).U8("PICT"u8.ToArray()).I32(0).ToArray(),
                "f: type PICT appears twice" },
            { badOffset, "f: resource PICT 2 points outside the file" },
            { Bytes.Container(("PICT", 2, A), ("PICT", 1, B)), "f: resource ids of type PICT are not in increasing order" },
        };
    }

    /// <summary>Each thing wrong with a directory is refused with its own message.</summary>
    [Theory]
    [MemberData(nameof(BadContainers))]
    public void RefusesBadDirectories(byte[] bytes, string message) =>
        Assert.Equal(message, Assert.Throws<ResourceFormatException>(() => ResourceFile.Read(bytes, "f")).Message);

    /// <summary>
    /// ResourceType's constructor checks its name and names the parameter in the ArgumentException
    /// it throws.
    /// </summary>
    [Fact]
    public void TypeNamesAreFourAsciiCharacters() =>
        Assert.Equal("Resource type must be four ASCII characters: 'PIC' (Parameter 'name')",
            Assert.Throws<ArgumentException>(() => new ResourceType("PIC")).Message);
}
