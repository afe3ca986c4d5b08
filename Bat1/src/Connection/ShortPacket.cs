/*
 * Holds an eight-byte short packet: start marker, one command byte, a little-endian 32-bit value,
 * checksum and end marker. Read and Write handle the bytes in that order. Parse reads from index
 * 0, so a receiver must put the start byte in front of the other seven bytes before parsing.
 */
using SpanDex;

namespace Bat1.Connection
{
    public class ShortPacket
    {
        internal const int Size = 8;

        /// <summary>
        /// Зачало пакета
        /// </summary>
        public byte Start { get; set; }

        /// <summary>
        /// Команда
        /// </summary>
        public byte Cmd { get; set; }

        /// <summary>
        /// Данные
        /// </summary>
        public uint Data { get; set; }

        /// <summary>
        /// Проверочная сумма
        /// </summary>
        public byte Crc { get; set; }

        /// <summary>
        /// Конец пакета
        /// </summary>
        public byte End { get; set; }

        internal static ShortPacket Parse(byte[] data)
        {
            SpanReader reader = new SpanReader(data);
            return Read(ref reader);
        }

        internal static ShortPacket Read(ref SpanReader reader)
        {
            ShortPacket self = new ShortPacket();
            self.Start = reader.ReadByte();
            self.Cmd = reader.ReadByte();
            // Data takes bytes 2 to 5, which leaves the checksum at byte 6 and the end marker at
            // byte 7.
            self.Data = reader.ReadUInt32LittleEndian();
            self.Crc = reader.ReadByte();
            self.End = reader.ReadByte();
            return self;
        }

        internal static void Write(ShortPacket self, ref SpanWriter writer)
        {
            writer.WriteByte(self.Start);
            writer.WriteByte(self.Cmd);
            writer.WriteUInt32LittleEndian(self.Data);
            writer.WriteByte(self.Crc);
            writer.WriteByte(self.End);
        }
    }
}
