/*
 * Lists the numeric codes that SimpleCommand casts from the reply's first digit. Only CmdSuccess
 * (0) counts as success, and after a failed command ErrorCode keeps the cast value.
 */
namespace Syvilin.Bat1.Programmer.Core.LpcProcesor.Enums
{
    public enum ReturnCode
    {
        CmdSuccess = 0,
        InvalidCommand = 1,
        SrcAddrError = 2,
        DstAddrError = 3,
        SrcAddrNotMapped = 4,
        DstAddrNotMapped = 5,
        CountError = 6,
        InvalidSector = 7,
        SectorNotBlank = 8,
        SectorNotPreparedForWriteOperation = 9,
        CompareError = 10,
        Busy = 11,
        ParamError = 12,
        AddrError = 13,
        AddrNotMapped = 14,
        CmdLocked = 15,
        InvalidCode = 16,
        InvalidBaudRate = 17,
        InvalidStopBit = 18,
        CodeReadPropectionEnabled = 19
    }
}
