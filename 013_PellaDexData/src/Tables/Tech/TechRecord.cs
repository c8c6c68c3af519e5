/*
 * Parses a whole technology record: a leading 32-bit class id, the shared TechBase header, then
 * fields chosen by that id. One RecordReader is passed by reference through each step, so every
 * read starts where the last stopped, and the body must be consumed exactly.
 */
using System.Buffers.Binary;
using PellaDex.Data.Resources;
using PellaDex.Data.Text;

namespace PellaDex.Data.Tables.Tech;

/// <summary>A technology's entry in the <c>Tech</c> table: the generic portion every
/// technology shares, then the specifics of its kind.</summary>
public sealed record TechRecord(
        int ClassId,
        TechBase Base,
        TechDetails Details)
{
        public static TechRecord Parse(ReadOnlySpan<byte> body)
        {
                // The class id is read directly, so a body shorter than four bytes, such as a
                // 3-byte one, fails here.
                if (body.Length < 4) {
                        throw new ResourceFormatException(
                                "Not a valid technology record");
                }

                int class_id = BinaryPrimitives.ReadInt32LittleEndian(body);
                // The reader covers only the bytes after the class id, so TechBase starts at
                // offset 4 of body.
                var r = new RecordReader(body[4..]);

                TechBase tech = TechBase.Read(ref r);

                // C# evaluates arguments left to right, so each argument list follows the field
                // order in the body. Ids outside 6001–6010 are rejected.
                TechDetails details = class_id switch {
                        6001 => new StarDrive(r.Int32(), r.Byte()),
                        6002 => new TacticalDrive(r.Int32(),
                                r.Int16()),
                        6003 => new TargetingSensor(r.Int16(),
                                r.Int16(), r.Int16()),
                        6004 => new Ecm(r.Int32()),
                        6005 => new ShipWeapon(r.Int32(), r.Int32(),
                                [r.Int16(), r.Int16(), r.Int16(), r.Int16()], r.Byte(),
                                r.Int32(), r.Int32(), r.Int32(), r.Byte(), r.Byte(),
                                r.Byte(), r.Byte()),
                        6006 => new Shield(r.Int32(), r.Int32(), r.Int32(),
                                r.Byte(), r.Int32()),
                        6007 => new Fighter(r.Int16(), r.Int16(),
                                r.Int16(), r.Int16(), r.Int16(), r.Int16(), r.Int16()),
                        6008 => new Armor(r.Byte(), r.Double()),
                        6009 => new Installation(r.Int32(), r.Int32()),
                        6010 => ReadImprovement(ref r),
                        _ => throw new ResourceFormatException(
                                "Not a valid technology record")
                };

                // Leftover bytes mean the body is longer than its kind's layout, so the record is
                // rejected.
                if (!r.AtEnd) {
                        throw new ResourceFormatException(
                                "Not a valid technology record");
                }

                return new TechRecord(class_id, tech, details);
        }

        private static PlanetImprovement ReadImprovement(scoped ref RecordReader r)
        {
                var gigantic = new double[5];
                var normal = new double[5];

                // The doubles are interleaved, a gigantic then a normal value for each of five
                // indices, 80 bytes in all.
                for (int i = 0; i < 5; i++) {
                        gigantic[i] = r.Double();
                        normal[i] = r.Double();
                }

                return new PlanetImprovement(gigantic, normal);
        }
}
