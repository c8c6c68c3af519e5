namespace PellaDex.Sim.Saving;

/// <summary>
/// The codes a saved game's writer and reader use to set value types apart in the byte
/// stream.
/// </summary>
internal enum SaveTag : byte
{
    Null,
    Bool, Byte, SByte, Int16, UInt16, Int32, UInt32, Int64, UInt64,
    Double, Single, Char, String,
    Enum,
    /// <summary>
    /// Bytes 15 to 19 are unused; explicit values, not declaration order, fix these tags.
    /// </summary>
    Reference = 20,
    Object,
    Array = 23,
    Struct = 22,
    Collection = 24,
    Dictionary,
    Table,
}
