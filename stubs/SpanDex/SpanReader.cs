// Stand-in for SpanDex's SpanReader, which no registry here serves: only the members that the
// libraries call, reading in order from a span with System.Buffers.Binary.BinaryPrimitives.
using System;
using System.Buffers.Binary;
using System.Text;

namespace SpanDex
{
    public ref struct SpanReader
    {
        private readonly ReadOnlySpan<byte> span;
        private int position;

        public SpanReader(ReadOnlySpan<byte> span)
        {
            this.span = span;
            position = 0;
        }

        public ReadOnlySpan<byte> ReadSpan(int count)
        {
            var result = span.Slice(position, count);
            position += count;
            return result;
        }

        public byte ReadByte() => ReadSpan(1)[0];

        public ushort ReadUInt16LittleEndian() => BinaryPrimitives.ReadUInt16LittleEndian(ReadSpan(2));

        public int ReadInt32LittleEndian() => BinaryPrimitives.ReadInt32LittleEndian(ReadSpan(4));

        public uint ReadUInt32LittleEndian() => BinaryPrimitives.ReadUInt32LittleEndian(ReadSpan(4));

        public string ReadAsciiString(int count) => Encoding.ASCII.GetString(ReadSpan(count));
    }
}
