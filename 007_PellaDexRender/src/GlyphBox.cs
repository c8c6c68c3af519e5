namespace PellaDex.Render;

/// <summary>One laid-out glyph box on a line: its position, its width and its rows.</summary>
public readonly record struct GlyphBox(int X, int Y, int Width, int Rows);
