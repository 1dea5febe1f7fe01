/*
 * Asks the target itself for the PTR name of its address over mDNS. A single query is multicast
 * from a chosen local address, and replies are read for up to 650 ms. The first reply from the
 * target's port 5353 that holds a matching PTR answer supplies the name. CreateQuery and
 * ParsePtrResponse handle the wire format, and ReadName decodes names, following compression
 * pointers.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace TalviBex.Core.NetworkScanning;

// Minimal mDNS PTR query that asks for a unicast response.
internal static class MulticastDnsNameResolver
{
    private static readonly IPEndPoint MulticastEndpoint = new(IPAddress.Parse("224.0.0.251"), 5353);

    public static async Task<string?> QueryAsync(IPAddress target, IPAddress localAddress, CancellationToken ct)
    {
        try
        {
            // Binding to the given local address with an ephemeral port sends the query with that
            // source address and receives the unicast reply on that port.
            using var udp = new UdpClient(new IPEndPoint(localAddress, 0));
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The 650 ms limit covers sending and every receive together; its expiry ends the loop
            // with null, while caller cancellation is rethrown.
            cts.CancelAfter(650);
            await udp.SendAsync(CreateQuery(target), MulticastEndpoint, cts.Token);
            while (true)
            {
                UdpReceiveResult response = await udp.ReceiveAsync(cts.Token);
                // Datagrams from other hosts or ports, and replies without a usable PTR answer,
                // are ignored and reading continues until the deadline.
                if (!response.RemoteEndPoint.Address.Equals(target) || response.RemoteEndPoint.Port != 5353) continue;
                if (ParsePtrResponse(response.Buffer, target) is { } name) return name;
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (OperationCanceledException) { return null; }
        catch (Exception ex)
        {
            Serilog.Log.Debug(ex, "mDNS reverse lookup failed for {Address}", target);
            return null;
        }
    }

    internal static byte[] CreateQuery(IPAddress address)
    {
        var packet = new List<byte>(64);
        packet.AddRange([0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0]);
        foreach (string label in ReverseName(address).Split('.'))
        {
            byte[] raw = Encoding.ASCII.GetBytes(label);
            packet.Add((byte)raw.Length);
            packet.AddRange(raw);
        }
        packet.AddRange([0, 0, 12, 0x80, 1]); // PTR IN with the unicast-response bit.
        return packet.ToArray();
    }

    internal static string? ParsePtrResponse(ReadOnlySpan<byte> packet, IPAddress address)
    {
        // Requires the response bit and a zero result code, and caps both counts so a malformed
        // packet cannot drive long loops.
        if (packet.Length < 12 || (packet[2] & 0x80) == 0 || (packet[3] & 0x0f) != 0) return null;
        ushort questions = BinaryPrimitives.ReadUInt16BigEndian(packet[4..]);
        ushort answers = BinaryPrimitives.ReadUInt16BigEndian(packet[6..]);
        if (questions > 16 || answers > 32) return null;
        int offset = 12;
        for (int i = 0; i < questions; i++)
        {
            if (ReadName(packet, ref offset) is null || packet.Length - offset < 4) return null;
            offset += 4;
        }
        for (int i = 0; i < answers; i++)
        {
            string? owner = ReadName(packet, ref offset);
            if (owner is null || packet.Length - offset < 10) return null;
            ushort type = BinaryPrimitives.ReadUInt16BigEndian(packet[offset..]);
            ushort cls = BinaryPrimitives.ReadUInt16BigEndian(packet[(offset + 2)..]);
            ushort rdLength = BinaryPrimitives.ReadUInt16BigEndian(packet[(offset + 8)..]);
            offset += 10;
            if (packet.Length - offset < rdLength) return null;
            // The class is compared with its top bit masked off, since mDNS responses may set it
            // as a cache-flush flag; the owner must match the queried reverse name in any letter
            // case.
            if (type == 12 && (cls & 0x7fff) == 1 && owner.Equals(ReverseName(address), StringComparison.OrdinalIgnoreCase))
            {
                // A separate cursor reads the target name because its pointers may lead anywhere
                // in the packet; the name must still end within the record data.
                int rdOffset = offset;
                string? name = ReadName(packet, ref rdOffset);
                if (name is { Length: > 0 } && rdOffset <= offset + rdLength) return name;
            }
            offset += rdLength;
        }
        return null;
    }

    private static string ReverseName(IPAddress address) =>
        string.Join('.', address.GetAddressBytes().Reverse()) + ".in-addr.arpa";

    /// <summary>
    /// Returns the dotted name or null, moving offset past the terminator, or past the first
    /// pointer's two bytes once a jump is taken; a pointer holds a 14-bit position, so C0 0C jumps
    /// to byte 12, just after the header.
    /// </summary>
    private static string? ReadName(ReadOnlySpan<byte> packet, ref int offset)
    {
        var labels = new List<string>();
        int cursor = offset, total = 0;
        bool jumped = false;
        // The 128-step guard stops pointer loops, and total caps the name at 255 bytes counting
        // each label's length byte.
        for (int guard = 0; guard < 128; guard++)
        {
            if (cursor >= packet.Length) return null;
            byte value = packet[cursor++];
            if ((value & 0xc0) == 0xc0)
            {
                if (cursor >= packet.Length) return null;
                int target = ((value & 0x3f) << 8) | packet[cursor++];
                if (target >= packet.Length) return null;
                if (!jumped) offset = cursor;
                jumped = true;
                cursor = target;
                continue;
            }
            if ((value & 0xc0) != 0) return null;
            if (value == 0)
            {
                if (!jumped) offset = cursor;
                return string.Join('.', labels);
            }
            if (packet.Length - cursor < value || total + value + 1 > 255) return null;
            string label = Encoding.UTF8.GetString(packet.Slice(cursor, value));
            // Labels are decoded as UTF-8, and one holding a control character rejects the whole
            // name.
            if (label.Any(char.IsControl)) return null;
            labels.Add(label);
            total += value + 1;
            cursor += value;
        }
        return null;
    }
}
