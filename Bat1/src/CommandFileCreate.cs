/*
 * Holds the fields of a file-create request and serializes them for BatDevice.FileCreate into a
 * SpanWriter of Size bytes. Setters reject null, overlong, or disallowed name and note strings
 * before they can be written.
 */
using System;
using System.Linq;
using Bat1.Utils;
using SpanDex;

namespace Bat1
{
    public class CommandFileCreate
    {
        /// <summary>
        /// The SpanWriter in FileCreate is created with this many bytes, so Write's output must fit
        /// in it.
        /// </summary>
        internal const int Size = 38;

        private string name;
        public uint Cmd { get; set; }
        public ushort Class { get; set; }
        public string Name
        {
            get => name;
            set
            {
                if (value is null)
                    throw new ArgumentNullException(nameof(value));
                if (value.Length > Constants.FileNameLength)
                    throw new ArgumentException($"String is longer than maximum allowed {Constants.FileNameLength} characters.", nameof(value));
                // The allowed set is uppercase letters, digits, space, some punctuation, and ';',
                // ',' and '_'; lowercase letters are rejected.
                if (!value.All(ch => Constants.PermittedInputLetersOldScales.Contains(ch)))
                    throw new ArgumentException("String contains not allowed characters.", nameof(value));
                name = value;
            }
        }

        private string note;
        public string Note
        {
            get => note;
            set
            {
                if (value is null)
                    throw new ArgumentNullException(nameof(value));
                if (value.Length > Constants.FileNoteLength)
                    throw new ArgumentException($"String is longer than maximum allowed {Constants.FileNoteLength} characters.", nameof(value));
                if (!value.All(ch => Constants.PermittedInputLetersOldScales.Contains(ch)))
                    throw new ArgumentException("String contains not allowed characters.", nameof(value));
                note = value;
            }
        }

        /// <summary>
        /// Writes the little-endian command, then the class, then name and note as ASCII fields
        /// sized by their length limits.
        /// </summary>
        internal static void Write(CommandFileCreate self, ref SpanWriter writer)
        {
            writer.WriteUInt32LittleEndian(self.Cmd);
            writer.WriteUInt16LittleEndian(self.Class);
            writer.WriteAsciiConfigString(self.Name, Constants.FileNameLength);
            writer.WriteAsciiConfigString(self.Note, Constants.FileNoteLength);
        }
    }
}
