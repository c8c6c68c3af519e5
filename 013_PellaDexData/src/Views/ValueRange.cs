/*
 * Four ints that ReadRange reads in this order for classes 8027 and 8041.
 */
namespace PellaDex.Data.Views;

public sealed record ValueRange(int ChangeMessage, int Value, int Min, int Max);
