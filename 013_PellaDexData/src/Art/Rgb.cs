namespace PellaDex.Data.Art;

// One colour of a palette, a byte per channel.
public readonly record struct Rgb(byte R, byte G, byte B);
