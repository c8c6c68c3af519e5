namespace PellaDex.Data.Installer;

/// <summary>
/// The installer's x86 call filter, undone. Before packing, the installer turned the relative
/// address of every near call (E8) and jump (E9) into an absolute one, which packs better.
/// <para>It works through the file in blocks of 64 KiB, each on its own: an opcode is looked
/// for up to the last five bytes of its block, and one whose address would run into the next
/// block is left alone. An address is taken as one only when its high byte is 00 or FF; its
/// low three bytes were given the position of the next instruction (counted from the file's
/// start, modulo 2^24), and the high byte was inverted when bit 23 of the relative address is
/// set, so forward and backward calls both pack as 00. Undoing decides on the bytes as they are
/// stored, left to right.</para>
/// </summary>
internal static class CallFilter
{
  private const int Block = 0x10000;

  /// <summary>Puts <paramref name="data"/>, a whole file, back as it was.</summary>
  public static void Undo(Span<byte> data)
  {
    for (var start = 0; start < data.Length; start += Block)
    {
      var block = data.Slice(start, Math.Min(Block, data.Length - start));
      // The five bytes of an instruction must lie inside the block.
      for (var i = 0; i + 5 <= block.Length; )
      {
        if (block[i] is not (0xE8 or 0xE9))
        {
          i++;
          continue;
        }
        i++;
        if (block[i + 3] is 0x00 or 0xFF)
        {
          // The position after the instruction, as the filter counted it.
          var next = (uint)(start + i + 4) & 0xFFFFFF;
          var relative = (block[i] | (uint)block[i + 1] << 8 | (uint)block[i + 2] << 16) - next;
          block[i] = (byte)relative;
          block[i + 1] = (byte)(relative >> 8);
          block[i + 2] = (byte)(relative >> 16);
          if ((relative & 0x800000) != 0)
            block[i + 3] = (byte)~block[i + 3];
          i += 4;
        }
      }
    }
  }
}
