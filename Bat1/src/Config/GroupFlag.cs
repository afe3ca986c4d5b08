/*
 * High-bit markers for groups, with the same bit values as in SampleFlag.
 */
namespace Bat1.Config
{
    public enum GroupFlag
    {
        None = 0x00,

        Category = 0x80,
        FleshingScore = 0x40
    }
}
