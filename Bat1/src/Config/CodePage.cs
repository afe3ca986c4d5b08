/*
 * Display character set, stored as a byte: Latin 0, Japanese 1.
 */
namespace Bat1.Config
{
    public enum CodePage : byte
    {
        Latin,
        Japanese
    }
}
