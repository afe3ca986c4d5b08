/*
 * Decodes the one-byte flag stored with each sample into a flag and an optional index, and encodes
 * it back. MapTo tests the fleshing-score bits first and the category bits second, and takes the
 * low four bits as the index. Any other byte is cast straight to SampleFlag and keeps Index at -1.
 * MapFrom reverses this by OR-ing the index into the flag.
 */
using System;

namespace Bat1.Config
{
    public class SampleDesignation
    {
        public SampleFlag Flag { get; set; }

        /// <summary>
        /// -1 marks a designation that carries no category or score index.
        /// </summary>
        public int Index { get; set; } = -1;

        public static SampleDesignation SetFromRawValue(byte value)
        {
            return value.MapTo();
        }
    }

    public static class SampleDesignationExtensions
    {
        private const byte InvalidFlag = 0xFF;

        public static SampleDesignation MapTo(this byte value)
        {
            // When a byte shares bits with both flags, the fleshing-score branch wins.
            if ((value & (byte) SampleFlag.FleshingScore) != 0)
            {
                return new SampleDesignation
                {
                    Flag = SampleFlag.FleshingScore, 
                    Index = value & 0x0F
                };
            }
            else if ((value & (byte) SampleFlag.Category) != 0)
            {
                return new SampleDesignation
                {
                    Flag = SampleFlag.Category, 
                    Index = value & 0x0F
                };
            }
            else
                return new SampleDesignation
                {
                    Flag = (SampleFlag) value
                };
        }

        public static byte MapFrom(this SampleDesignation self)
        {
            if (self == null) throw new ArgumentNullException(nameof(self));

            return self switch
            {
                SampleDesignation s when s.Flag == SampleFlag.Category ||
                                         s.Flag == SampleFlag.FleshingScore =>
                    (byte) (
                        (int) s.Flag | s.Index
                    ),
                _ => (byte) self.Flag
            };
        }
    }
}
