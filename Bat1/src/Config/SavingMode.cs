/*
 * How samples are saved, stored as a byte: Automatic 0, Manual 1, ManualBySex 2.
 */
namespace Bat1.Config
{
    public enum SavingMode : byte
    {
        Automatic,
        Manual,
        ManualBySex
    }
}
