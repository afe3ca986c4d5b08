/*
 * Byte-level helpers for the BFW and hex code: 8-bit and 16-bit wrapping byte sums, a reverse list
 * search, a repeating-key XOR, and fixed-width zero-terminated ASCII strings read and written
 * through SpanDex readers and writers.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.CompilerServices;
using SpanDex;

namespace Syvilin.FirmwareUtils
{
  static class Extensions
  {

    public static byte CalculateChecksum(this ReadOnlySpan<byte> self)
    {
      // The sum wraps modulo 256; for example, 0xFF plus 0x02 gives 0x01.
      byte sum = 0;
      foreach (var b in self)
        sum += b;
      return sum;
    }

    public static byte CalculateChecksum(this Span<byte> self) => ((ReadOnlySpan<byte>)self).CalculateChecksum();

    public static ushort CalculateCrc(this ReadOnlySpan<byte> self)
    {
      // Adds the bytes and wraps the total modulo 65536.
      ushort sum = 0;
      foreach (var b in self)
        sum += b;
      return sum;
    }

    public static ushort CalculateCrc(this Span<byte> self) => ((ReadOnlySpan<byte>)self).CalculateCrc();

    public static int LastIndexOf<T>(this IReadOnlyList<T> self, Func<T, bool> predicate)
    {
      for (var i = self.Count - 1; i >= 0; i--)
        if (predicate(self[i]))
          return i;
      return -1;
    }

    /// <summary>
    /// XORs length bytes from offset with the key, repeated as often as needed.
    /// </summary>
    public static void Xor(this Span<byte> self, int offset, int length, byte[] key)
    {
      for (var i = 0; i < length; i++)
        self[offset + i] ^= key[i % key.Length];
    }

    public static string ReadAsciiNativeString(this ref SpanReader reader, int maxLen)
    {
      // Always consumes maxLen + 1 bytes and cuts the text at the first NUL, so the reader ends at
      // the same offset whatever the text length.
      var str = reader.ReadAsciiString(maxLen + 1);
      var zeroPos = str.IndexOf('\0');
      return zeroPos == -1 ? str : str.Substring(0, zeroPos);
    }
    public static void WriteAsciiNativeString(this ref SpanWriter writer, string value, int maxLen)
    {
      var src = new byte[maxLen + 1];
      Array.Clear(src, 0, src.Length);
      var val = Encoding.ASCII.GetBytes(value);
      // At most maxLen bytes are copied, so the last byte stays zero; "abc" with maxLen 63 becomes
      // 3 bytes followed by 61 zeros.
      Array.Copy(val, src, val.Length > maxLen ? maxLen : val.Length);
      writer.WriteSpan(src);
    }
  }
}
