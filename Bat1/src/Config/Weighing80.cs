/*
 * Version 8.0 weighing configuration: the bird-count settings, a Sorting80 block and the saving
 * parameters, in that binary order. Read turns any failure while parsing into
 * CorruptedFilesystemException. Serialize writes into a buffer of Size bytes. DeepClone builds new
 * sorting objects, so edits to the clone do not reach the original's categories or fleshing
 * scores.
 */
using Bat1.Exceptions;
using Bat1.Utils;
using SpanDex;

namespace Bat1.Config
{
    public class Weighing80: WeighingBase
    {
        /// <summary>
        /// Byte length of the serialized configuration; Serialize sizes its writer with it.
        /// </summary>
        internal const int Size = 668;

        public Sorting80 Sorting { get; set; }

        internal static Weighing80 Read(ref SpanReader reader)
        {
            try
            {
                return new Weighing80
                {
                    EnableMoreBirds = reader.ReadBoolFromUInt16(),
                    NumberOfBirds = reader.ReadUInt16LittleEndian(),
                    Sorting = Sorting80.Read(ref reader),
                    Saving = SavingParameters.Read(ref reader)
                };
            }
            catch
            {
                throw new CorruptedFilesystemException("Weighing configuration (8.0) is corrupted!");
            }
        }

        internal static void Write(Weighing80 self, ref SpanWriter writer)
        {
            // Field order here must match Read exactly, or the two will not round-trip.
            writer.WriteBoolToUInt16(self.EnableMoreBirds);
            writer.WriteUInt16LittleEndian(self.NumberOfBirds);
            Sorting80.Write(self.Sorting, ref writer);
            SavingParameters.Write(self.Saving, ref writer);
        }

        internal static byte[] Serialize(Weighing80 self)
        {
            var writer = new SpanWriter(Size);
            Write(self, ref writer);
            return writer.ToArray();
        }

        /// <summary>
        /// Copies the scalar fields. Saving is cloned through its own DeepClone, and the sorting
        /// data is rebuilt field by field. Sorting and Saving must be non-null when this is called.
        /// </summary>
        public override WeighingBase DeepClone()
        {
            var clone = new Weighing80
            {
                EnableMoreBirds = EnableMoreBirds,
                NumberOfBirds = NumberOfBirds,
                Saving = Saving.DeepClone(),
                Sorting = new Sorting80
                {
                    Mode = Sorting.Mode,
                    LowLimit = Sorting.LowLimit,
                    HighLimit = Sorting.HighLimit
                }
            };

            for (var i = 0; i < Sorting.Categories.Length; i++)
            {
                var category = Sorting.Categories[i];
                if (category == null)
                {
                    // Stops at the first empty category slot, so any categories after a gap are
                    // not copied and stay null in the clone.
                    break;
                }

                clone.Sorting.Categories[i] = new SortingCategory
                {
                    Name = category.Name,
                    LowLimit = category.LowLimit,
                    HighLimit = category.HighLimit
                };
            }

            for (var i = 0; i < Sorting.FleshingScores.Length; i++)
            {
                var fleshingScore = Sorting.FleshingScores[i];
                if (fleshingScore == null)
                {
                    break;
                }

                // Only Name is copied for fleshing scores; copying stops at the first null entry,
                // as for categories.
                clone.Sorting.FleshingScores[i] = new FleshingScore
                {
                    Name = fleshingScore.Name
                };
            }

            return clone;
        }
    }
}
