/*
 * Holds the six-byte header that opens a data packet: a start byte, the payload length written
 * twice as little-endian 16-bit values, and a header byte. Read and Write use the same field
 * order, so a header written here parses back unchanged. Parse starts at index 0, so the start
 * byte must already be at the front of the array.
 */
using SpanDex;

namespace Bat1.Connection
{
    public class DataPacketStart
    {
        internal const int Size = 6;

        /// <summary>
        /// Зачало пакета
        /// </summary>
        public byte Start { get; set; }

        /// <summary>
        /// Размер данных
        /// </summary>
        public ushort Size1 { get; set; }

        /// <summary>
        /// Размер данных (повтор)
        /// </summary>
        public ushort Size2 { get; set; }

        /// <summary>
        /// Заголовок данных
        /// </summary>
        public byte Header { get; set; }

        internal static DataPacketStart Parse(byte[] data)
        {
            SpanReader reader = new SpanReader(data);
            return Read(ref reader);
        }

        internal static DataPacketStart Read(ref SpanReader reader)
        {
            DataPacketStart self = new DataPacketStart();
            self.Start = reader.ReadByte();
            // The receiver rejects the packet unless this and Size2 are equal, which guards
            // against a corrupted length.
            self.Size1 = reader.ReadUInt16LittleEndian();
            self.Size2 = reader.ReadUInt16LittleEndian();
            self.Header = reader.ReadByte();
            return self;
        }

        internal static void Write(DataPacketStart self, ref SpanWriter writer)
        {
            writer.WriteByte(self.Start);
            writer.WriteUInt16LittleEndian(self.Size1);
            writer.WriteUInt16LittleEndian(self.Size2);
            writer.WriteByte(self.Header);
        }
    }
}
