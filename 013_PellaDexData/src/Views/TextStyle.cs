/*
 * Five style values, read with Byte() for class 8024 and with Int32() for 8025 and 8028.
 */
namespace PellaDex.Data.Views;

public sealed record TextStyle(int Style, int Align, int Font, int Color, int ShadowColor);
