/*
 * Lazily splits an in-memory Ogg file into the packets of one logical stream, the one whose serial
 * is on the first page. Each page's header and checksum are checked, then its lacing values cut
 * the body into packets, with a packet that spans pages buffered until a value below 255 closes
 * it.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;

namespace PellaDex.Media.Ogg;

public sealed record OggPacket(byte[] Data, long GranulePosition, bool IsLastOfStream);

public static class OggReader
{
    private const int HeaderSize = 27;

    public static IEnumerable<OggPacket> Packets(byte[] file)
    {
        int pos = 0;
        int? serial = null;
        var pending = new List<byte>();
        while (pos < file.Length)
        {
            // A page must begin with the capture pattern "OggS" and structure version 0 before its
            // fixed header fields are read.
            if (file.Length - pos < HeaderSize || !file.AsSpan(pos, 4).SequenceEqual("OggS"u8)
                || file[pos + 4] != 0)
            {
                throw new InvalidDataException(Strings.BadOgg);
            }
            byte flags = file[pos + 5];
            long granule = BinaryPrimitives.ReadInt64LittleEndian(file.AsSpan(pos + 6));
            int pageSerial = BinaryPrimitives.ReadInt32LittleEndian(file.AsSpan(pos + 14));
            uint crc = BinaryPrimitives.ReadUInt32LittleEndian(file.AsSpan(pos + 22));
            byte segments = file[pos + 26];
            if (file.Length - pos < HeaderSize + segments)
            {
                throw new InvalidDataException(Strings.BadOgg);
            }
            var lacing = file.AsSpan(pos + HeaderSize, segments).ToArray();
            int bodySize = 0;
            foreach (byte value in lacing)
            {
                bodySize += value;
            }
            int pageSize = HeaderSize + segments + bodySize;
            // The whole page, from header through body, must fit in the file, and its checksum
            // must match the stored CRC field.
            if (file.Length - pos < pageSize || OggCrc.Compute(file.AsSpan(pos, pageSize)) != crc)
            {
                throw new InvalidDataException(Strings.BadOgg);
            }
            // The first valid page fixes the followed stream, and pages with any other serial are
            // skipped whole.
            serial ??= pageSerial;
            if (pageSerial != serial)
            {
                pos += pageSize;
                continue;
            }
            bool endOfStream = (flags & 0x04) != 0;
            int body = pos + HeaderSize + segments;
            // Only the last packet that ends on this page gets the page's granule position. For
            // lacing 255,100,255,30, packets end at indexes 1 and 3, so lastEnd is 3 and the first
            // packet gets -1.
            int lastEnd = -1;
            for (int i = 0; i < segments; i++)
            {
                if (lacing[i] < 255)
                {
                    lastEnd = i;
                }
            }
            for (int i = 0; i < segments; i++)
            {
                pending.AddRange(file.AsSpan(body, lacing[i]).ToArray());
                body += lacing[i];
                if (lacing[i] < 255)
                {
                    bool last = i == lastEnd;
                    yield return new OggPacket(pending.ToArray(), last ? granule : -1, last && endOfStream);
                    pending.Clear();
                }
            }
            pos += pageSize;
            // The end-of-stream flag stops enumeration even if more pages follow.
            if (endOfStream)
            {
                yield break;
            }
        }
    }
}
