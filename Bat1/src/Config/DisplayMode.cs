/*
 * Display layout, stored as a byte: Basic 0, Advanced 1, Large 2.
 */
namespace Bat1.Config
{
    public enum DisplayMode : byte
    {
        Basic,
        Advanced,
        Large
    }
}
