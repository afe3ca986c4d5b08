/*
 * Holds the two-byte trailer that follows a data packet's payload, a checksum byte and then an end
 * marker. Read and Write handle the bytes in that order, and Parse reads only the first two bytes
 * of the array it is given.
 */
using SpanDex;

namespace Bat1.Connection
{
    public class DataPacketEnd
    {
        internal const int Size = 2;

        /// <summary>
        /// Проверочная сумма
        /// </summary>
        public byte Crc { get; set; }

        /// <summary>
        /// Конец пакета
        /// </summary>
        public byte End { get; set; }

        internal static DataPacketEnd Parse(byte[] data)
        {
            SpanReader reader = new SpanReader(data);
            return Read(ref reader);
        }

        internal static DataPacketEnd Read(ref SpanReader reader)
        {
            DataPacketEnd self = new DataPacketEnd();
            self.Crc = reader.ReadByte();
            self.End = reader.ReadByte();
            return self;
        }

        internal static void Write(DataPacketEnd self, ref SpanWriter writer)
        {
            writer.WriteByte(self.Crc);
            writer.WriteByte(self.End);
        }
    }
}
