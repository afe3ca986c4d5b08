/*
 * Decodes and encodes nine-byte sample records: a four-byte timestamp, a four-byte integer weight
 * and one designation byte. Parse reads exactly samplesCount records back to back from one reader.
 * The timestamp is kept in its raw integer form and is converted only when TimeStamp is read or
 * set.
 */
using System;
using System.Collections.Generic;
using SpanDex;
using Bat1.Utils;

namespace Bat1.Config
{
    public class SdbRecord
    {
        private int timeStamp;
        internal const int Size = 9;

        public DateTime TimeStamp
        {
            get => timeStamp.ConvertTimestamp();
            internal set => timeStamp = value.EncodeToTimestamp();
        }

        public double Weight { get; internal set; }

        public SampleDesignation Flag { get; internal set; }

        internal static SdbRecord[] Parse(ReadOnlySpan<byte> data, int samplesCount)
        {
            var reader = new SpanReader(data);

            var records = new List<SdbRecord>();
            for (var i = 0; i < samplesCount; i++)
            {
                records.Add(Read(ref reader));
            }

            return records.ToArray();
        }

        internal static SdbRecord Read(ref SpanReader reader)
        {
            return new SdbRecord
            {
                timeStamp = reader.ReadInt32LittleEndian(),
                Weight = reader.ReadInt32LittleEndian(),
                Flag = SampleDesignation.SetFromRawValue(reader.ReadByte())
            };
        }

        internal static void Write(SdbRecord self, ref SpanWriter writer)
        {
            writer.WriteInt32LittleEndian(self.timeStamp);
            // Weight is a double in memory and is rounded before writing. Math.Round rounds halves
            // to even by default, so 1234.5 is written as 1234 and 1235.5 as 1236.
            writer.WriteInt32LittleEndian((int) Math.Round(self.Weight));
            writer.WriteByte(self.Flag.MapFrom());
        }

        internal static void Write(SdbRecord[] self, ref SpanWriter writer)
        {
            foreach (var i in self)
            { Write(i, ref writer);

            }
        }
    }
}
