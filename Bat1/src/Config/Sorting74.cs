/*
 * Writes the 7.x sorting settings as twelve bytes: a mode byte, three pad bytes and two four-byte
 * little-endian limits.
 */
using SpanDex;
using Bat1.Utils;

namespace Bat1.Config
{
    public class Sorting74
    {
        internal const int Size = 12;

        public SortingMode Mode { get; set; }

        public int LowLimit { get; set; }

        public int HighLimit { get; set; }

        internal static Sorting74 Read(ref SpanReader reader)
        {
            var self = new Sorting74 {Mode = reader.ReadEnum<SortingMode>()};
            // Skips the three pad bytes, which Write fills with zeros.
            reader.ReadSpan(3);
            self.LowLimit = reader.ReadInt32LittleEndian();
            self.HighLimit = reader.ReadInt32LittleEndian();
            return self;
        }

        internal static void Write(Sorting74 self, ref SpanWriter writer)
        {
            writer.WriteByte((byte) self.Mode);
            writer.WriteSpan(new byte[] {0x00, 0x00, 0x00});
            writer.WriteInt32LittleEndian(self.LowLimit);
            writer.WriteInt32LittleEndian(self.HighLimit);
        }
    }
}
