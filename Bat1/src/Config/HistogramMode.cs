/*
 * Histogram layout, stored as a byte: Range 0, Step 1.
 */
namespace Bat1.Config
{
    public enum HistogramMode : byte
    {
        Range,
        Step
    }
}
