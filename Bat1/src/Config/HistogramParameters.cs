/*
 * Converts the histogram settings to and from eight bytes: a mode byte, a range byte, two reserved
 * bytes and a four-byte little-endian step.
 */
using SpanDex;
using Bat1.Utils;

namespace Bat1.Config
{
    public class HistogramParameters
    {
        internal const int Size = 8;

        public HistogramMode Mode { get; set; }

        public byte Range { get; set; }

        public int Step { get; set; }

        internal static HistogramParameters Read(ref SpanReader reader)
        {
            var self = new HistogramParameters
            {
                Mode = reader.ReadEnum<HistogramMode>(),
                Range = reader.ReadByte()
            };
            // The reserved bytes are skipped on read, and Write fills them with zeros.
            reader.ReadUInt16LittleEndian();
            self.Step = reader.ReadInt32LittleEndian();
            return self;
        }

        internal static void Write(HistogramParameters self, ref SpanWriter writer)
        {
            writer.WriteByte((byte) self.Mode);
            writer.WriteByte(self.Range);
            writer.WriteUInt16LittleEndian(0);
            writer.WriteInt32LittleEndian(self.Step);
        }
    }
}
