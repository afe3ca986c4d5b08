/*
 * Printout kinds, stored as a byte with values 0–4 in declaration order.
 */
namespace Bat1.Config
{
    public enum PrinterProtocol : byte
    {
        StatisticsHistogram,
        Statistics,
        TotalStatistics,
        TotalStatisticsHistogram,
        Samples
    }
}
