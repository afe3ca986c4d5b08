/*
 * Serializes a write command as a little-endian 32-bit command word followed directly by the raw
 * data bytes.
 */
using SpanDex;
using System;

namespace Bat1.Connection
{
    public class UsbCommandWrite
    {
        public uint Cmd { get; internal set; }

        internal static void Write(UsbCommandWrite self, ReadOnlySpan<byte> data, ref SpanWriter writer)
        {
            writer.WriteUInt32LittleEndian(self.Cmd);
            writer.WriteSpan(data);
        }

        /// <summary>
        /// Counts the command word plus Constants.UsbWriteSize data bytes.
        /// </summary>
        internal int Size = 4 + Constants.UsbWriteSize;
    }
}
