/*
 * One-byte command codes numbered from 0x00 to 0x15 with no gaps. The byte base type lets every
 * value fit the single command byte of a short packet.
 */
namespace Bat1.Connection
{
    public enum UsbCommandCode : byte
    {
        Undefined = 0x00,
        Version = 0x01,
        GetStatus = 0x02,   // Get unit status
        PowerOff = 0x03,
        Reload = 0x04,
        GetTime = 0x05,     // Command returns unit time.
        SetTime = 0x06,     // Command sets unit time.
        SetAddress = 0x07,
        GetAddress = 0x08,
        Read = 0x09,
        DirectoryBegin = 0x0A,
        DirectoryNext = 0x0B,
        FileOpen = 0x0C,
        FileClose = 0x0D,
        FileRead = 0x0E,
        Format = 0x0F,
        Write = 0x10,
        FileCreate = 0x11,
 
        FileWrite = 0x12,
        Error = 0x13,
        InSystemProgramming = 0x14, // ISP
        GetSerialInfo = 0x15,
    }
}
