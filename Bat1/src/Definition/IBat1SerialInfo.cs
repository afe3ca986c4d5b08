/*
 * Gives a device's serial number and its cloud identifier as a Guid.
 */
using System;

namespace Bat1.Definition
{
    public interface IBat1SerialInfo
    {
        ulong GetSerianNumber();
        Guid GetCloudId();
    }
}
