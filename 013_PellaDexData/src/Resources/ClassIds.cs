namespace PellaDex.Data.Resources;

// The first word of every body under the container, numbering what is in it.
public static class ClassIds
{
    /// <summary>
    /// Palette.Parse and Picture.Parse compare these against the first little-endian word of a
    /// body.
    /// </summary>
    public const int Palette = 1000;
    public const int Picture = 1003;
    public const int StringList = 1005;
}
