/*
 * Holds one sorting category from the 8.0 block: two four-byte little-endian limits followed by a
 * name of WeighingSortingCategoryNameSize characters. The name is checked on every assignment, and
 * Read assigns it through the same setter. Stored data with a name that is too long, or that has a
 * character outside PermittedInputLeters, therefore makes parsing throw ArgumentException.
 */
using System;
using System.Diagnostics;
using System.Linq;
using SpanDex;
using Bat1.Utils;

namespace Bat1.Config
{
    [DebuggerDisplay("{Name} [{LowLimit}-{HighLimit}]")]
    public class SortingCategory
    {
        private string name;
        internal const int Size = 24;

        /// <summary>
        /// Nothing ties LowLimit to HighLimit, so any pair is stored and written as given.
        /// </summary>
        public int LowLimit { get; set; }
        public int HighLimit { get; set; }
        public string Name
        {
            get => name;
            set
            {
                if (value == null) throw new ArgumentNullException(nameof(value));
                // At most 15 characters are allowed, the width the field is written with.
                if (value.Length > Constants.WeighingSortingCategoryNameSize)
                {
                    throw new ArgumentException(
                        "String is longer than maximum allowed 15 characters.",
                        nameof(value));
                }

                // Checks against PermittedInputLeters whatever the firmware version, unlike the
                // scale name check.
                if (!value.All(ch => Constants.PermittedInputLeters.Contains(ch)))
                    throw new ArgumentException("String contains not allowed characters.", nameof(value));

                name = value;
            }
        }

        internal static SortingCategory Read(ref SpanReader reader)
        {
            return new SortingCategory
            {
                LowLimit = reader.ReadInt32LittleEndian(),
                HighLimit = reader.ReadInt32LittleEndian(),
                Name = reader.ReadAsciiConfigString(Constants.WeighingSortingCategoryNameSize)
            };
        }

        internal static void Write(SortingCategory self, ref SpanWriter writer)
        {
            writer.WriteInt32LittleEndian(self.LowLimit);
            writer.WriteInt32LittleEndian(self.HighLimit);
            writer.WriteAsciiConfigString(self.Name, Constants.WeighingSortingCategoryNameSize);
        }
    }
}
