/*
 * Finds a display name for a LAN address by trying several steps in turn and returning the first
 * non-empty answer, or null. The order is the local machine's own name, then reverse DNS, then an
 * mDNS PTR query sent from the local IPv4 address whose subnet holds the target, then a NetBIOS
 * node status query. The constructor snapshots local addresses and subnets once, and each
 * ResolveAsync call reads that snapshot. A failing network step is logged and the next one is
 * tried, while cancellation of the caller's token is rethrown.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Numerics;
using System.Security.Cryptography;

namespace TalviBex.Core.NetworkScanning;

// Resolve a device-provided LAN name through reverse DNS, then multicast DNS on the matching adapter,
// then a NetBIOS node status query.
internal sealed class LanHostnameResolver
{
    private readonly HashSet<IPAddress> _localAddresses = [IPAddress.Loopback];
    /// <summary>
    /// Each entry keeps a local address with its network number (address AND mask) and its mask,
    /// used to pick which local address sends the mDNS query.
    /// </summary>
    private readonly List<(IPAddress Address, uint Network, uint Mask)> _interfaces = [];

    public LanHostnameResolver()
    {
        try
        {
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                // A failing adapter is logged and skipped, so the remaining adapters are still
                // collected.
                try
                {
                    foreach (UnicastIPAddressInformation ip in nic.GetIPProperties().UnicastAddresses)
                    {
                        if (ip.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                        _localAddresses.Add(ip.Address);
                        if (ip.IPv4Mask is null) continue;
                        uint mask = Ipv4ScanRange.ToNumber(ip.IPv4Mask);
                        // A zero mask would make every target match this entry, so it is not
                        // recorded.
                        if (mask == 0) continue;
                        _interfaces.Add((ip.Address, Ipv4ScanRange.ToNumber(ip.Address) & mask, mask));
                    }
                }
                catch (Exception ex)
                {
                    Serilog.Log.Debug(ex, "Could not inspect an adapter for scanner names");
                }
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Debug(ex, "Could not enumerate local addresses for scanner names");
        }
    }

    public async Task<string?> ResolveAsync(IPAddress address, CancellationToken ct)
    {
        if (_localAddresses.Contains(address))
            return Environment.MachineName;

        try
        {
            // Capped at 800 ms; a timeout surfaces as an exception, which is logged below, and
            // resolution falls through to mDNS.
            IPHostEntry entry = await Dns.GetHostEntryAsync(address.ToString(), ct)
                .WaitAsync(TimeSpan.FromMilliseconds(800), ct);
            // A host name equal to the address text carries no name, so it and a blank result both
            // fall through.
            if (!string.Equals(entry.HostName, address.ToString(), StringComparison.Ordinal)
                && !string.IsNullOrWhiteSpace(entry.HostName))
                return entry.HostName;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            Serilog.Log.Debug(ex, "Reverse DNS lookup failed for {Address}", address);
        }

        uint number  = Ipv4ScanRange.ToNumber(address);
        IPAddress? localAddress = _interfaces
            .Where(item => (number & item.Mask) == item.Network)
            .OrderByDescending(item=>BitOperations.PopCount(item.Mask))
            .Select(item => item.Address)
            .FirstOrDefault();
        if (localAddress is not null && await MulticastDnsNameResolver.QueryAsync(address, localAddress, ct) is { } mdnsName)
            return mdnsName;

        return await QueryNetBiosNameAsync(address, ct);
    }

    private static async Task<string?> QueryNetBiosNameAsync(IPAddress address, CancellationToken ct)
    {
        // GetInt32's upper bound is exclusive, so adding one covers every value from 0 to 65535.
        ushort transactionId = (ushort)RandomNumberGenerator.GetInt32(ushort.MaxValue + 1);
        try
        {
            using var udp = new UdpClient(AddressFamily.InterNetwork);
            var endpoint  = new IPEndPoint(address, 137);
            await udp.SendAsync(CreateNodeStatusQuery(transactionId), endpoint, ct);
            // Only one datagram is read within 650 ms; a reply from another address or port yields
            // null rather than another wait.
            UdpReceiveResult response = await udp.ReceiveAsync(ct)
                .AsTask().WaitAsync(TimeSpan.FromMilliseconds(650), ct);
            if (!response.RemoteEndPoint.Address.Equals(address) || response.RemoteEndPoint.Port != 137) return null;
            return ParseNodeStatus(response.Buffer, transactionId);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            Serilog.Log.Debug(ex, "NetBIOS name query failed for {Address}", address);
            return null;
        }
    }

    /// <summary>
    /// Builds the fixed 50-byte request: a header holding only the transaction id and a question
    /// count of 1, a length byte of 32, the encoded name, a zero terminator left at byte 45, then
    /// type 0x21 and class 1.
    /// </summary>
    internal static byte[] CreateNodeStatusQuery(ushort transactionId)
    {
        byte[] packet = new byte[50];
        BinaryPrimitives.WriteUInt16BigEndian(packet, transactionId);
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(4), 1);
        packet[12] = 32;
        // Splits each byte into two nibbles added to 'A': '*' (0x2A) becomes "CK" and each of the
        // 15 zero bytes becomes "AA".
        for (int i = 0; i < 16; i++)
        {
            byte value = i == 0 ? (byte)'*' : (byte)0;
            packet[13 + i * 2] = (byte)('A' + (value >> 4));
            packet[14 + i * 2] = (byte)('A' + (value & 15));
        }
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(46), 0x21);
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(48), 1);
        return packet;
    }

    /// <summary>
    /// Rejects short replies, another transaction id, a clear response bit (top of byte 2) or a
    /// nonzero result code (low nibble of byte 3).
    /// </summary>
    internal static string? ParseNodeStatus(ReadOnlySpan<byte> packet, ushort transactionId)
    {
        if (packet.Length < 12 || BinaryPrimitives.ReadUInt16BigEndian(packet) != transactionId
            || (packet[2] & 0x80) == 0 || (packet[3] & 0x0f) != 0)
            return null;
        ushort answers = BinaryPrimitives.ReadUInt16BigEndian(packet[4..]);
        ushort additionals = BinaryPrimitives.ReadUInt16BigEndian(packet[6..]);
        if (answers > 8 || additionals > 8) return null;
        int offset = 12;
        for (int i = 0; i < answers; i++)
        {
            if (!SkipName(packet, ref offset) || packet.Length - offset < 4) return null;
            offset += 4;
        }
        // Records are name, type, class, a skipped four-byte TTL and a data length, ten fixed
        // bytes in all.
        for (int i = 0; i < additionals; i++)
        {
            if (!SkipName(packet, ref offset) || packet.Length - offset < 10) return null;
            ushort type  = BinaryPrimitives.ReadUInt16BigEndian(packet[offset..]);
            ushort cls   = BinaryPrimitives.ReadUInt16BigEndian(packet[(offset + 2)..]);
            ushort rdLen = BinaryPrimitives.ReadUInt16BigEndian(packet[(offset + 8)..]);
            offset += 10;
            if (packet.Length - offset < rdLen) return null;
            // The first type 0x21 class 1 record decides the result; later records are not
            // examined.
            if (type == 0x21 && cls == 1 && rdLen > 0)
            {
                ReadOnlySpan<byte> rdata = packet.Slice(offset, rdLen);
                byte count = rdata[0];
                // Data is a count byte then 18-byte entries (15 name bytes, a suffix byte, two
                // flag bytes), so three entries need at least 55 bytes.
                if (count > 64 || rdLen < 1 + 18 * count) return null;
                string? fallback = null;
                for (int n = 0; n < count; n++)
                {
                    ReadOnlySpan<byte> item = rdata.Slice(1 + n * 18, 18);
                    // Group names (top flag bit set) and names with non-printable bytes are
                    // skipped.
                    if ((BinaryPrimitives.ReadUInt16BigEndian(item[16..]) & 0x8000) != 0) continue;
                    ReadOnlySpan<byte> raw = item[..15];
                    if (raw.IndexOfAnyExceptInRange((byte)0x20, (byte)0x7e) >= 0) continue;
                    string name = System.Text.Encoding.ASCII.GetString(raw).Trim();
                    if (name.Length == 0 || name == "*") continue;
                    // Suffix 0x00 wins at once; the first 0x20 name is kept in case no 0x00 name
                    // follows.
                    if (item[15] == 0x00) return name;
                    if (item[15] == 0x20 && fallback is null) fallback = name;
                }
                return fallback;
            }
            offset += rdLen;
        }
        return null;
    }

    /// <summary>
    /// Moves offset past one encoded name and reports whether it fit; a compression pointer ends
    /// the name after its two bytes without being followed, which is enough to reach the fields
    /// after it.
    /// </summary>
    private static bool SkipName(ReadOnlySpan<byte> packet, ref int offset)
    {
        // A conservative limit avoids compression loops while the caller validates remaining fields.
        for (int i = 0; i < 128; i++)
        {
            if (offset >= packet.Length) return false;
            byte b = packet[offset++];
            if (b == 0) return true;
            if ((b & 0xc0) == 0xc0)
            {
                if (offset >= packet.Length) return false;
                offset++;
                return true;
            }
            if ((b & 0xc0) != 0 || packet.Length - offset < b) return false;
            offset += b;
        }
        return false;
    }
}
