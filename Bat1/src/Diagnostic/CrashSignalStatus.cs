/*
 * Crash signal bits with values 1, 2 and 4, which can be OR-ed together.
 */
namespace Bat1.Diagnostic
{
    public enum CrashSignalStatus
    {
        PPR = 1,
        CHG = 2,
        USBON = 4
    }
}
