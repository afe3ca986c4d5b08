/*
 * Months numbered 1–12 as bytes. The count member reuses 12, so it compares equal to DT_DECEMBER.
 */
namespace Bat1.Utils
{
    public enum TDtMonth : byte
    {
        DT_JANUARY = 1,
        DT_FEBRUARY = 2,
        DT_MARCH = 3,
        DT_APRIL = 4,
        DT_MAY = 5,
        DT_JUNE = 6,
        DT_JULE = 7,
        DT_AUGUST = 8,
        DT_SEPTEMBER = 9,
        DT_OCTOBER = 10,   
        DT_NOVEMBER = 11,
        DT_DECEMBER = 12,
        _DT_MONTH_COUNT = 12
    }
}
