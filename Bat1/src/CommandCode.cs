/*
 * Byte-sized codes for device commands. Values after Undefined are numbered implicitly, so Version
 * is 1 and GetSerialInfo is 21.
 */
namespace Bat1
{
    public enum CommandCode : byte
    {
        Undefined = 0x00,

        Version,
        GetStatus,

        PowerOff,
        Reload,

        GetTime,
        SetTime,

        SetAddress,
        GetAddress,

        Read,

        DirectoryBegin,
        DirectoryNext,

        FileOpen,
        FileClose,
        FileRead,

        Format,

        Write,

        FileCreate,
        FileWrite,

        /// <summary>
        /// The explicit 0x13 (19) equals the value that implicit numbering would give after
        /// FileWrite (18). Inserting a member above this line would make two names share 19.
        /// </summary>
        Error = 0x13,
        InSystemProgramming,

        GetSerialInfo
    }
}
