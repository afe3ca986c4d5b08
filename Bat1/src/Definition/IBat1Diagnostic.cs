/*
 * Read-only access to the scale's last exception and watchdog records.
 */
using System;

namespace Bat1.Definition
{
    public interface IBat1Diagnostic
    {
        DateTime GetExceptionTimestamp();
        uint GetExceptionAddress();
        ushort GetExceptionType();
        ushort GetExceptionStatus();
        DateTime GetWatchDogTimestamp();
        uint GetWatchDogStatus();
    }
}
