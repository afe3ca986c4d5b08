/*
 * Describes a file-creation request made of a 32-bit command word, a 16-bit file class and two
 * text fields. Write serializes them in that order, numbers little-endian, followed by the two
 * strings. Name and Note accept only non-null text of at most 15 characters, each of which must
 * appear in Constants.PermittedInputLeters; anything else throws. An empty string passes these
 * checks.
 */
using System;
using System.Linq;
using Bat1.Utils;
using SpanDex;

namespace Bat1.Connection
{
    public class UsbCommandFileCreate
    {
        private const int MaxTextLength = 15;

        /// <summary>
        /// Команда
        /// </summary>
        public uint Cmd { get; set; }

        /// <summary>
        /// Тип файла
        /// </summary>
        public ushort Class { get; set; }

        /// <summary>
        /// Stays null until Name is assigned, because the setter is the only code that writes it.
        /// </summary>
        string name;

        /// <summary>
        /// Имя файла
        /// </summary>
        public string Name
        {
            get => name;

            set
            {
                if (value == null) throw new ArgumentNullException(nameof(value));

                if (value.Length > MaxTextLength)
                    throw new ArgumentException(
                        $"String is longer than maximum allowed { MaxTextLength } characters.",
                        nameof(value));

                // Each character is checked on its own, so a single disallowed character rejects
                // the whole value and leaves the previous name in place.
                bool validLetters = value.All(ch => Constants.PermittedInputLeters.Contains(ch));
                if (!validLetters)
                    throw new ArgumentException("String contains not allowed characters.",
                        nameof(value));

                name = value;
            }
        }

        string note;

        public string Note
        {
            get => note;

            set
            {
                if (value == null) throw new ArgumentNullException(nameof(value));

                if (value.Length > MaxTextLength)
                    throw new ArgumentException(
                        $"String is longer than maximum allowed { MaxTextLength } characters.",
                        nameof(value));

                bool validLetters = value.All(ch => Constants.PermittedInputLeters.Contains(ch));
                if (!validLetters)
                    throw new ArgumentException("String contains not allowed characters.",
                        nameof(value));

                note = value;
            }
        }

        internal static void Write(UsbCommandFileCreate self, ref SpanWriter writer)
        {
            writer.WriteUInt32LittleEndian(self.Cmd);
            writer.WriteUInt16LittleEndian(self.Class);
            writer.WriteAsciiConfigString(self.Name, MaxTextLength);
            writer.WriteAsciiConfigString(self.Note, MaxTextLength);
        }

        /// <summary>
        /// 4 + 2 + 2 × 16 = 38 bytes: the command word, the class, and two text fields of 15
        /// characters plus one byte each.
        /// </summary>
        internal const int Size = 4 + 2 + 2 * (MaxTextLength + 1);
    }
}
