/*
 * Serializes a write packet as a little-endian 32-bit command followed by the raw data bytes.
 */
using System;
using SpanDex;

namespace Bat1
{
    public class CommandWrite
    {
        public uint Cmd { get; internal set; }

        internal static void Write(CommandWrite self, ReadOnlySpan<byte> data, ref SpanWriter writer)
        {
            writer.WriteUInt32LittleEndian(self.Cmd);
            writer.WriteSpan(data);
        }
    }
}
