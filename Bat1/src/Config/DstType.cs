/*
 * Daylight saving rule, stored as a byte: Off 0, EU 1, US 2.
 */
namespace Bat1.Config
{
    public enum DstType : byte
    {
        Off,
        EU,
        US
    }
}
