/*
 * Reads binary config values from a SpanReader: booleans stored as 1, 2 or 4 byte integers,
 * zero-padded ASCII fields and byte-sized enums.
 */
using SpanDex;
using System;
using System.Globalization;

namespace Bat1.Utils
{
    internal static class SpanReaderExtensions
    {
        public static bool ReadBoolFromUInt16(this ref SpanReader reader)
        {
            return ReadBoolFromUint16(reader.ReadUInt16LittleEndian());
        }

        public static bool ReadBoolFromByte(this ref SpanReader reader)
        {
            return (reader.ReadByte() != 0);
        }

        /// <summary>
        /// Only the low 16 bits count, so 0x10000 reads as false.
        /// </summary>
        public static bool ReadBoolFromUint32(this uint value)
        {
            return ReadBoolFromUint16((ushort)value);
        }

        public static bool ReadBoolFromUint16(this UInt16 value)
        {
            return (value != 0);
        }

        public static string ReadAsciiConfigString(this ref SpanReader reader, int maxLen)
        {
            // Consumes maxLen + 1 characters, the field width including its terminator, and keeps
            // only the text before the first NUL.
            string value = reader.ReadAsciiString(maxLen + 1);

            int nulpos = value.IndexOf('\0');
            if (nulpos != -1)
                return value.Substring(0, nulpos);

            return value;
        }

        public static TEnum ReadEnum<TEnum>(this ref SpanReader reader) where TEnum : Enum
        {
            // Enum.Parse still returns a byte value with no named member, as that numeric value.
            return (TEnum)Enum.Parse(typeof(TEnum), reader.ReadByte().ToString(CultureInfo.InvariantCulture));
        }
    }
}
