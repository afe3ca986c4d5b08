/*
 * Shared base for weighing blocks, giving ICloneable a deep copy through the abstract DeepClone
 * that each subclass provides.
 */
using System;

namespace Bat1.Config
{
    public abstract class WeighingBase : ICloneable
    {
        public abstract WeighingBase DeepClone();

        public bool EnableMoreBirds { get; set; }

        public ushort NumberOfBirds { get; set; }

        public SavingParameters Saving { get; set; }

        public object Clone()
        {
            return DeepClone();
        }
    }
}
