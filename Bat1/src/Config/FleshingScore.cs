/*
 * Holds one fleshing-score label from the 8.0 sorting block and checks it on every assignment.
 * Read passes the decoded text through the same Name setter. A stored label that is too long, or
 * that has a character outside PermittedInputLeters, therefore makes parsing throw
 * ArgumentException.
 */
using System;
using System.Diagnostics;
using System.Linq;
using SpanDex;
using Bat1.Utils;


namespace Bat1.Config
{
    [DebuggerDisplay("{Name}")]
    public class FleshingScore
    {
        private string name;
        internal const int Size = 16;

        public string Name
        {
            get => name;
            set
            {
                if (value == null) throw new ArgumentNullException(nameof(value));
                // At most 15 characters are accepted, and null throws.
                if (value.Length > 15)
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

        internal static FleshingScore Read(ref SpanReader reader)
        {
            return new FleshingScore
            {
                Name = reader.ReadAsciiConfigString(15)
            };
        }

        internal static void Write(FleshingScore self, ref SpanWriter writer)
        {
            writer.WriteAsciiConfigString(self.Name, 15);
        }
    }
}
