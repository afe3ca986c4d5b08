// Stand-in for SpanDex's SpanWriter, which no registry here serves: only the members that the
// libraries call, writing in order into a new buffer of a given size or into a span it is given,
// with System.Buffers.Binary.BinaryPrimitives.
using System;
using System.Buffers.Binary;

namespace SpanDex
{
    public ref struct SpanWriter
    {
        private int position;

        public SpanWriter(int size) : this(new byte[size])
        {
        }

        public SpanWriter(Span<byte> span)
        {
            Span = span;
            position = 0;
        }

        public Span<byte> Span { get; }

        public byte[] ToArray() => Span.ToArray();

        public void WriteSpan(ReadOnlySpan<byte> data)
        {
            data.CopyTo(Next(data.Length));
        }

        public void WriteByte(byte value) => Next(1)[0] = value;

        public void WriteUInt16LittleEndian(ushort value) => BinaryPrimitives.WriteUInt16LittleEndian(Next(2), value);

        public void WriteInt32LittleEndian(int value) => BinaryPrimitives.WriteInt32LittleEndian(Next(4), value);

        public void WriteUInt32LittleEndian(uint value) => BinaryPrimitives.WriteUInt32LittleEndian(Next(4), value);

        private Span<byte> Next(int count)
        {
            var result = Span.Slice(position, count);
            position += count;
            return result;
        }
    }
}
