using System;
using System.Text;

namespace Syvilin.Bat1.Programmer.Core.Utils
{
    /// <summary>
    /// A byte string with a terminating zero, as the boot loader's text lines are handled: Length
    /// counts up to the first zero, and casts to an int read its leading decimal digits.
    /// </summary>
    public class CString
    {
        private readonly byte[] data;

        public CString(int size)
        {
            data = new byte[size];
        }

        /// <summary>
        /// Takes the first length bytes and adds the terminating zero.
        /// </summary>
        public CString(byte[] bytes, int length)
        {
            data = new byte[length + 1];
            Array.Copy(bytes, data, length);
        }

        public byte this[int index]
        {
            get => data[index];
            set => data[index] = value;
        }

        public int Length
        {
            get
            {
                var zero = Array.IndexOf(data, (byte)0);
                return zero < 0 ? data.Length : zero;
            }
        }

        /// <summary>
        /// The value of the leading decimal digits, 0 when there are none: "15\r\n" gives 15.
        /// </summary>
        public int ToInt()
        {
            var value = 0;
            for (var i = 0; i < Length && data[i] >= '0' && data[i] <= '9'; i++)
                value = value * 10 + (data[i] - '0');
            return value;
        }

        public static explicit operator CString(string text)
        {
            var bytes = Encoding.ASCII.GetBytes(text);
            return new CString(bytes, bytes.Length);
        }

        public static explicit operator CString(byte[] bytes)
        {
            return new CString(bytes, bytes.Length);
        }

        /// <summary>
        /// The bytes up to the terminating zero.
        /// </summary>
        public static explicit operator byte[](CString text)
        {
            return text.data.AsSpan(0, text.Length).ToArray();
        }

        public static explicit operator int(CString text)
        {
            return text.ToInt();
        }

        public static bool operator ==(CString left, CString right)
        {
            if (left is null || right is null)
                return left is null && right is null;
            return ((byte[])left).AsSpan().SequenceEqual((byte[])right);
        }

        public static bool operator !=(CString left, CString right)
        {
            return !(left == right);
        }
    }
}
