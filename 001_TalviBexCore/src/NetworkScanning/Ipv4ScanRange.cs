using System.Buffers.Binary;
using System.Net;

namespace TalviBex.Core.NetworkScanning;

internal static class Ipv4ScanRange
{
    /// <summary>
    /// The address as a number in network order, so 192.168.1.0 gives 0xC0A80100.
    /// </summary>
    public static uint ToNumber(IPAddress address) => BinaryPrimitives.ReadUInt32BigEndian(address.GetAddressBytes());
}
