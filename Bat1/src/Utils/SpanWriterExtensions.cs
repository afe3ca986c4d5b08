/*
 * Writes config values to a SpanWriter in the layout SpanReaderExtensions reads: booleans as 1 or
 * 0, and fixed-width zero-padded ASCII strings.
 */
using SpanDex;
using System.Text;

namespace Bat1.Utils
{
    internal static class SpanWriterExtensions
    {
        public static void WriteBoolToByte(this ref SpanWriter writer, bool value)
        {
            writer.WriteByte((byte)(value ? 1 : 0));
        }

        public static void WriteBoolToUInt16(this ref SpanWriter writer, bool value)
        {
            writer.WriteUInt16LittleEndian((ushort)(value ? 1 : 0));
        }

        public static void WriteAsciiConfigString(this ref SpanWriter writer, string value, int maxLen)
        {
            //The extra space is for the terminating zero byte
            byte[] buf = new byte[maxLen + 1];
            System.Array.Clear(buf, 0, buf.Length);
            var bytes = Encoding.ASCII.GetBytes(value);
            // Copies at most maxLen bytes, so the last byte stays zero and the field is always
            // maxLen + 1 bytes. Example: "AB" with maxLen 4 writes 41 42 00 00 00. Non-ASCII
            // characters become '?'.
            System.Array.Copy(bytes, buf, bytes.Length > maxLen ? maxLen : bytes.Length);
            writer.WriteSpan(buf);
        }
    }
}
