/*
 * Eight date orderings, stored as byte values 0–7 in declaration order.
 */
namespace Bat1.Config
{
    public enum DateFormat : byte
    {
        DDMMYYYY,
        MMDDYYYY,
        YYYYMMDD,
        YYYYDDMM,
        DDMMMYYYY,
        MMMDDYYYY,
        YYYYMMMDD,
        YYYYDDMMM
    }
}
