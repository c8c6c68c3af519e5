namespace PellaDex.Sim;

/// <summary>
/// The running FNV-1a 64 over the simulation's state.
/// </summary>
public sealed class StateHash {
  private const ulong Prime = 0x100000001b3;

  private ulong _value = 0xcbf29ce484222325;

  /// <summary>The running value, at the offset basis before anything is added.</summary>
  public ulong Value => _value;

  public StateHash Add(int v) => AddBytes((uint)v, 4);

  public StateHash Add(long v) => AddBytes((ulong)v, 8);

  public StateHash Add(double v) => AddBytes((ulong)BitConverter.DoubleToInt64Bits(v), 8);

  /// <summary>A string as its length, then each byte of its UTF-8 form.</summary>
  public StateHash Add(string v) {
    // The char count goes first, so "ab" then "c" hashes unlike "a" then "bc".
    Add(v.Length);
    foreach (byte b in System.Text.Encoding.UTF8.GetBytes(v)) {
      Mix(b);
    }
    return this;
  }

  private StateHash AddBytes(ulong v, int count) {
    for (int i = 0; i < count; i++) {
      // Bytes go in low byte first, so the value does not depend on the platform's byte order.
      Mix((byte)(v >> (8 * i)));
    }
    return this;
  }

  private void Mix(byte b) => _value = unchecked((_value ^ b) * Prime);
}
