using System;

namespace Bat1.Connection
{
    /// <summary>
    /// Sends and receives the scale's frames: a short frame carries a command and a 32-bit data
    /// word, a data frame carries a payload of at most the sizes given here.
    /// </summary>
    public interface IPacketAdapter : IDisposable
    {
        int MaxReadDataSize { get; }
        int MaxWriteDataSize { get; }
        bool Send(int command, uint data);
        bool SendData(ReadOnlySpan<byte> data);
        CommunicationState Receive(out int? command, out uint? shortData, out byte[] data);
    }
}
