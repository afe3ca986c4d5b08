/*
 * Maps the printer settings to four bytes: paper width, port format and a two-byte little-endian
 * speed. Read and Write use the same order with no padding.
 */
using SpanDex;
using Bat1.Utils;

namespace Bat1.Config
{
    public class Printer
    {
        internal const int Size = 4;

        public byte PaperWidth { get; set; }

        public ComPortSettings CommunicationFormat { get; set; }

        public ushort CommunicationSpeed { get; set; }

        internal static Printer Read(ref SpanReader reader)
        {
            return new Printer
            {
                PaperWidth = reader.ReadByte(),
                CommunicationFormat = reader.ReadEnum<ComPortSettings>(),
                CommunicationSpeed = reader.ReadUInt16LittleEndian()
            };
        }

        internal static void Write(Printer self, ref SpanWriter writer)
        {
            writer.WriteByte(self.PaperWidth);
            writer.WriteByte((byte) self.CommunicationFormat);
            writer.WriteUInt16LittleEndian(self.CommunicationSpeed);
        }
    }
}
