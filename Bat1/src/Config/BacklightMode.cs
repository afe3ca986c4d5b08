/*
 * Backlight behaviour, stored as a byte: Auto 0, On 1, Off 2.
 */
namespace Bat1.Config
{
    public enum BacklightMode : byte
    {
        Auto,
        On,
        Off
    }
}
